using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DALVALIX;

/// <summary>
/// Hardware identity and capabilities of a connected Torvinix engine.
/// </summary>
public sealed class TorvinixScannerInfo
{
	/// <summary>
	/// Model of the detected engine.
	/// </summary>
	public int DeviceType { get; set; }

	/// <summary>
	/// Model name of the engine.
	/// </summary>
	public string Name { get; set; } = string.Empty;

	/// <summary>
	/// Serial read from the scanner by the SDK.
	/// </summary>
	public string Serial { get; set; } = string.Empty;

	/// <summary>
	/// OCR SDK.
	/// </summary>
	public bool SdkOcr { get; set; }

	/// <summary>
	/// Scanner SDK.
	/// </summary>
	public bool SdkScan { get; set; }

	/// <summary>
	/// SDK infrared.
	/// </summary>
	public bool SdkIr { get; set; }

	/// <summary>
	/// SDK white light.
	/// </summary>
	public bool SdkWhite { get; set; }

	/// <summary>
	/// SDK ultraviolet.
	/// </summary>
	public bool SdkUv { get; set; }

	/// <summary>
	/// SDK RFID.
	/// </summary>
	public bool SdkRfid { get; set; }

	/// <summary>
	/// SDK barcode.
	/// </summary>
	public bool SdkBarcode { get; set; }
}

/// <summary>
/// Wrapper for the native RealPassSDK.dll module, supplied with the device.
/// </summary>
public static class TorvinixScanner
{
	/// <summary>
	/// The ScanModel of settings.ini that selects the Torvinix reader.
	/// </summary>
	public const int ScanModel = 7;

	/// <summary>
	/// DLL return code for a successful operation.
	/// </summary>
	private const int RpSuccess = 0;

	private const int RpEnable = 1;

	private const int RpDeviceTypeUnknown = 0;

	private const int RpDeviceTypeRps = 0x0B;

	private const int RpDeviceTypeRpv = 0x15;

	private const int RpDeviceTypeRpf = 0x1F;

	private const int RpDeviceTypeRpn = 0x29;

	private const int RpDeviceTypeRpnV03 = 0x2A;

	private const int RpConfigOcrEnable = 0x0301;
	private const int RpConfigScanEnable = 0x0401;
	private const int RpConfigScanLightIr = 0x0411;
	private const int RpConfigScanLightWh = 0x0412;
	private const int RpConfigScanLightUv = 0x0413;
	private const int RpConfigEdocEnable = 0x0501;
	private const int RpConfigBarcodeEnable = 0x0601;

	/// <summary>
	/// Adds a directory to the search path used to load dynamic-link libraries.
	/// </summary>
	/// <param name="path">Full path to the directory containing the SDK files, or null to restore the default search order.</param>
	/// <returns>true if the directory has been registered, false otherwise.</returns>
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool SetDllDirectory(string path);

	/// <summary>
	/// Starts RealPassSDK.dll. Must be called before Connect.
	/// </summary>
	/// <param name="reserved">Reserved, 0.</param>
	/// <param name="deviceType">Model found, RP_DEVICE_TYPE_*.</param>
	/// <returns>RP_SUCCESS or one of the CONFIG_ERROR_* values.</returns>
	[DllImport("RealPassSDK.dll", CallingConvention = CallingConvention.StdCall)]
	private static extern int RP_InitSDK(int reserved, out int deviceType);

	/// <summary>
	/// Releases the SDK resources. No connection may be in use.
	/// </summary>
	/// <returns>RP_SUCCESS or RP_ERROR_COMMUNICATION.</returns>
	[DllImport("RealPassSDK.dll", CallingConvention = CallingConvention.StdCall)]
	private static extern int RP_ReleaseSDK();

	/// <summary>
	/// Connects to the scanner.
	/// </summary>
	/// <param name="reserved">Reserved, NULL.</param>
	/// <param name="parent">Parent form handle, or NULL.</param>
	/// <returns>RP_SUCCESS or one of the RP_ERROR_* values.</returns>
	[DllImport("RealPassSDK.dll", CallingConvention = CallingConvention.StdCall)]
	private static extern int RP_Connect(int reserved, nint parent);

	/// <summary>
	/// Disconnects the SDK from the scanner.
	/// </summary>
	/// <returns>RP_SUCCESS or RP_ERROR_COMMUNICATION.</returns>
	[DllImport("RealPassSDK.dll", CallingConvention = CallingConvention.StdCall)]
	private static extern int RP_Disconnect();

	/// <summary>
	/// Reads the serial number of the connected scanner.
	/// </summary>
	/// <param name="deviceSn">Buffer of at least 64 bytes, receives the ASCII code of the serial.</param>
	/// <returns>RP_SUCCESS or RP_ERROR_COMMUNICATION.</returns>
	[DllImport("RealPassSDK.dll", CallingConvention = CallingConvention.StdCall)]
	private static extern int RP_GetDeviceSN([Out] byte[] deviceSn);

	/// <summary>
	/// Reads one sensor configuration from the engine.
	/// </summary>
	/// <param name="type">RP_CONFIG_* identifier.</param>
	/// <param name="value">Current value of the setting.</param>
	/// <returns>RP_SUCCESS or RP_ERROR_COMMUNICATION.</returns>
	[DllImport("RealPassSDK.dll", CallingConvention = CallingConvention.StdCall)]
	private static extern int RP_GetConfiguration(int type, out int value);

	/// <summary>
	/// True once RealPassSDK.dll has been loaded and the device found.
	/// </summary>
	public static bool IsDetected { get; private set; }

	/// <summary>
	/// Loads RealPassSDK.dll from the program's folder and looks for an engine: on success reads its model,
	/// serial and sensors into <see cref="Info"/>, then releases the SDK for the scanner to start it again.
	/// </summary>
	/// <returns>true if an engine was found.</returns>
	public static bool TryDetect()
	{
		if (IsDetected) return true; // a second init/release would close the scanner's open session
		try
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				SetDllDirectory(AppContext.BaseDirectory);
			}

			int result = RP_InitSDK(0, out int deviceType);
			if (result != RpSuccess || deviceType == RpDeviceTypeUnknown)
			{
				Console.WriteLine($"TORVINIX: RP_InitSDK={result}, device={deviceType}");
				if (result == RpSuccess) RP_ReleaseSDK();
				IsDetected = false;
				return false;
			}

			IsDetected = true;
			Info.DeviceType = deviceType;
			Info.Name = ModelName(deviceType);
			result = RP_Connect(0, 0);
			if (result == RpSuccess)
			{
				RefreshDeviceInfo();
				RP_Disconnect();
			}
			else
			{
				Console.WriteLine($"TORVINIX: RP_Connect={result}");
			}

			RP_ReleaseSDK();
			return true;
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
		{
			Console.WriteLine("TORVINIX: " + ex.Message);
			IsDetected = false;
			return false;
		}
	}

	/// <summary>
	/// Returns true for a Torvinix RealPass device: vendor id 16D1 with a
	/// RealPass product id or a RealPass friendly name.
	/// </summary>
	/// <param name="deviceId">Instance identifier of the device.</param>
	/// <param name="deviceName">Friendly name of the device.</param>
	/// <returns>true if the device is a Torvinix RealPass.</returns>
	public static bool IsRealPassDevice(string deviceId, string deviceName)
	{
		if (string.IsNullOrWhiteSpace(deviceId) || deviceId.IndexOf("VID_16D1", StringComparison.OrdinalIgnoreCase) < 0)
		{
			return false;
		}

		bool realPass = deviceId.IndexOf("PID_110", StringComparison.OrdinalIgnoreCase) >= 0
			|| deviceId.IndexOf("PID_111", StringComparison.OrdinalIgnoreCase) >= 0
			|| deviceName?.Contains("RealPass", StringComparison.OrdinalIgnoreCase) == true;
		if (!realPass)
		{
			return false;
		}

		if (!string.IsNullOrWhiteSpace(deviceName))
		{
			PresentName = deviceName.Trim();
		}

		return true;
	}

	/// <summary>
	/// Full name of the physically present engine, read from the
	/// operating system. This is what a user recognises on the device; the
	/// SDK identifier reported by the module does not identify the device.
	/// </summary>
	public static string PresentName { get; private set; } = string.Empty;

	/// <summary>
	/// Hardware identity and capabilities, read after detection.
	/// </summary>
	public static TorvinixScannerInfo Info { get; } = new();

	/// <summary>
	/// Model name for an SDK device type.
	/// </summary>
	private static string ModelName(int deviceType)
		=> deviceType switch
		{
			RpDeviceTypeRps => "Torvinix RealPass-S",
			RpDeviceTypeRpv => "Torvinix RealPass-V",
			RpDeviceTypeRpf => "Torvinix RealPass-F",
			RpDeviceTypeRpn => "Regula RealPass-N",
			RpDeviceTypeRpnV03 => "Torvinix RealPass-N V3",
			_ => string.Empty,
		};

	/// <summary>
	/// Reads the serial and the sensor packages of the engine found.
	/// </summary>
	public static void RefreshDeviceInfo()
	{
		if (!IsDetected)
		{
			return;
		}

		Info.Serial = ReadSerial();
		ReadConfiguration(Info);
		Console.WriteLine(
			$"TORVINIX: SN={Info.Serial}; OCR={Info.SdkOcr} SCAN={Info.SdkScan} " +
			$"IR={Info.SdkIr} WH={Info.SdkWhite} UV={Info.SdkUv} RFID={Info.SdkRfid}");
	}

	/// <summary>
	/// Reads the device serial number.
	/// </summary>
	private static string ReadSerial()
	{
		byte[] buffer = new byte[64];
		int result = RP_GetDeviceSN(buffer);
		if (result != RpSuccess)
		{
			Console.WriteLine($"TORVINIX: RP_GetDeviceSN={result}");
			return string.Empty;
		}

		int length = Array.IndexOf(buffer, (byte)0);
		if (length < 0)
		{
			length = buffer.Length;
		}

		return Encoding.ASCII.GetString(buffer, 0, length).Trim();
	}

	/// <summary>
	/// Reads the capabilities of the engine as declared by the SDK.
	/// </summary>
	private static void ReadConfiguration(TorvinixScannerInfo info)
	{
		info.SdkOcr = ReadEnabled(RpConfigOcrEnable);
		info.SdkScan = ReadEnabled(RpConfigScanEnable);
		info.SdkIr = ReadEnabled(RpConfigScanLightIr);
		info.SdkWhite = ReadEnabled(RpConfigScanLightWh);
		info.SdkUv = ReadEnabled(RpConfigScanLightUv);
		info.SdkRfid = ReadEnabled(RpConfigEdocEnable);
		info.SdkBarcode = ReadEnabled(RpConfigBarcodeEnable);
	}

	/// <summary>
	/// true if the engine reports the sensor as usable.
	/// </summary>
	private static bool ReadEnabled(int type)
	{
		int result = RP_GetConfiguration(type, out int value);
		if (result != RpSuccess)
		{
			Console.WriteLine($"TORVINIX: RP_GetConfiguration 0x{type:X}={result}");
			return false;
		}

		return value == RpEnable;
	}
}
