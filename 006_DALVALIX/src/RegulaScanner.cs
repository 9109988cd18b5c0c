/*
 * Wraps the native Regula passport reader library in a managed object that moves through
 * initialize, enumerate, connect and dispose steps. Initialize records the calling thread and
 * loads the SDK. GetDevices and Connect both reach the SDK through _ExecuteCommand, passing a
 * command code and an index carried as a pointer value. The initialized and connected flags gate
 * each step. Dispose disconnects if needed and then frees the SDK, after which Initialize can run
 * again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DALVALIX
{
    /// <summary>
    /// Wrapper pentru PasspR40.dll (Regula).
    /// Necesita proces x64.
    /// Toate apelurile trebuie facute pe thread-ul UI care a initializat SDK-ul.
    /// </summary>
    public sealed class RegulaScanner : IDisposable
    {
        /// <summary>
        /// Command codes passed as the first argument of _ExecuteCommand.
        /// </summary>
        private const int DeviceCount = 1;
        private const int DeviceFeatures = 2;
        private const int DeviceConnect = 5;
        private const int DeviceDisconnect = 6;

        /// <summary>
        /// Set only after a successful native initialize and cleared by Dispose; every public
        /// method except Initialize checks it.
        /// </summary>
        private bool initialized;
        private bool connected;
        /// <summary>
        /// Managed thread id captured by the first successful Initialize; EnsureOwnerThread
        /// compares the current thread against it.
        /// </summary>
        private int ownerThread;

        [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl,
                   EntryPoint = "_Initialize")]
        private static extern int NativeInitialize(IntPtr parameters, IntPtr parentWindow);

        [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl,
                   EntryPoint = "_Free")]
        private static extern int NativeFree();

        [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl,
                   EntryPoint = "_ExecuteCommand")]
        private static extern int NativeExecuteCommand(int command, IntPtr parameters,
                                                       IntPtr result);

        private void EnsureOwnerThread()
        {
            // The thread check applies only once the SDK is initialized, so calls made before
            // Initialize pass from any thread.
            if (initialized && ownerThread != Environment.CurrentManagedThreadId)
                throw new InvalidOperationException(
                    "Apelurile SDK Regula trebuie sa ruleze pe thread-ul UI care a initializat SDK-ul.");
        }

        private static void Check(int result, string operation)
        {
            // Zero means success; for example, a result of -1 is reported as 0xFFFFFFFF (-1).
            if (result != 0)
                throw new InvalidOperationException(
                    $"Regula {operation}: eroare SDK 0x{result:X8} ({result}).");
        }

        public void Initialize(IntPtr parentWindow)
        {
            // IntPtr.Size is 8 only in a 64-bit process, so this check runs before any native call
            // is attempted.
            if (IntPtr.Size != 8)
                throw new PlatformNotSupportedException("Acest adaptor necesita proces x64.");
            // A repeated Initialize does nothing except confirm that it runs on the owner thread.
            if (initialized)
            {
                EnsureOwnerThread();
                return;
            }
            // This is recorded before the native call; if that call fails, initialized stays false
            // and the next attempt overwrites it.
            ownerThread = Environment.CurrentManagedThreadId;

            int result = NativeInitialize(IntPtr.Zero, parentWindow);
            // Results 0 and 1 are both accepted; any other value reaches Check, which throws.
            if (result != 0 && result != 1)
                Check(result, "_Initialize");
            initialized = true;
        }

        /// <summary>Enumereaza dispozitivele recunoscute de Device_Features(command=2), x64:
        /// offset 0 ModelID, 4 Lights, 8 SerialNumber(intern), 12 Capabilities, 56 SerialOnLabel(ulong).</summary>
        public IReadOnlyList<DeviceInfo> GetDevices()
        {
            EnsureOwnerThread();
            if (!initialized)
                throw new InvalidOperationException("Apelati Initialize() inainte de GetDevices().");

            IntPtr countBuf = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                // The buffer is zeroed first, so a success that writes nothing reads back as zero
                // devices.
                Marshal.WriteInt32(countBuf, 0);
                Check(NativeExecuteCommand(DeviceCount, IntPtr.Zero, countBuf), "Device_Count");
                int count = Marshal.ReadInt32(countBuf);
                // The accepted range is 0 to 128, which also bounds the list capacity below.
                if (count < 0 || count > 128)
                    throw new InvalidOperationException($"Device_Count a returnat {count} (invalid).");

                var infos = new List<DeviceInfo>(count);
                for (int i = 0; i < count; i++)
                {
                    // This buffer receives a pointer written by the SDK; only the buffer is freed
                    // here, not the memory it points to.
                    IntPtr featPtrBuf = Marshal.AllocHGlobal(IntPtr.Size);
                    try
                    {
                        Marshal.WriteIntPtr(featPtrBuf, IntPtr.Zero);
                        // The device index is sent as the pointer value itself, not as the address
                        // of an int.
                        Check(NativeExecuteCommand(DeviceFeatures, new IntPtr(i), featPtrBuf),
                              "Device_Features(" + i + ")");
                        IntPtr feats = Marshal.ReadIntPtr(featPtrBuf);
                        if (feats == IntPtr.Zero)
                            throw new InvalidOperationException("Device_Features returned NULL.");

                        // The unchecked casts keep the raw bits, so a stored -1 becomes
                        // 0xFFFFFFFF.
                        uint modelId = unchecked((uint)Marshal.ReadInt32(feats, 0));
                        uint lights = unchecked((uint)Marshal.ReadInt32(feats, 4));
                        uint internalSerial = unchecked((uint)Marshal.ReadInt32(feats, 8));
                        uint capabilities = unchecked((uint)Marshal.ReadInt32(feats, 12));
                        ulong labelSerial = unchecked((ulong)Marshal.ReadInt64(feats, 56));

                        // LabelSerialText is uppercase hex with no leading zeros; for example, 255
                        // becomes "FF".
                        infos.Add(new DeviceInfo
                        {
                            Index = i,
                            ModelId = modelId,
                            InternalSerial = internalSerial,
                            LabelSerial = labelSerial,
                            LabelSerialText = labelSerial.ToString("X"),
                            Lights = lights,
                            Features = capabilities,
                            Capabilities = capabilities
                        });
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(featPtrBuf);
                    }
                }
                return infos;
            }
            finally
            {
                Marshal.FreeHGlobal(countBuf);
            }
        }

        public void Connect(int index)
        {
            EnsureOwnerThread();
            if (!initialized)
                throw new InvalidOperationException("SDK Regula nu este initializat.");
            // A second Connect returns early even when called with a different index.
            if (connected) return;
            // Like Initialize, the connect result accepts 1 as well as 0.
            int result = NativeExecuteCommand(DeviceConnect, new IntPtr(index), IntPtr.Zero);
            if (result != 0 && result != 1)
                throw new InvalidOperationException($"Regula Device_Connect({index}): " +
                    $"0x{result:X8} ({result})");
            connected = true;
        }

        public void Dispose()
        {
            // Because the thread check comes first, Dispose called from a different thread throws
            // instead of freeing the SDK.
            EnsureOwnerThread();
            if (!initialized) return;
            try
            {
                if (connected)
                {
                    NativeExecuteCommand(DeviceDisconnect, IntPtr.Zero, IntPtr.Zero);
                    connected = false;
                }
            }
            finally
            {
                // The finally block makes sure the SDK is freed and the flag is cleared even if
                // the disconnect call throws.
                NativeFree();
                initialized = false;
            }
        }

        /// <summary>
        /// Plain data holder filled by GetDevices; Name is never set from device data and keeps its
        /// fixed default.
        /// </summary>
        public sealed class DeviceInfo
        {
            public int Index { get; set; }
            public uint ModelId { get; set; }
            public uint InternalSerial { get; set; }
            public ulong LabelSerial { get; set; }
            /// <summary>Hex fara 0x.</summary>
            public string LabelSerialText { get; set; } = "";
            public uint Lights { get; set; }
            public uint Features { get; set; }
            public uint Capabilities { get; set; }
            public string Name { get; set; } = "Regula Document Reader";
        }
    }
}
