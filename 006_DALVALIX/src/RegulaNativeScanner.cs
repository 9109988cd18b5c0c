/*
 * Wraps the native PasspR40.dll document-scanner SDK for a 64-bit process. Initialize binds the
 * SDK to a window and to the calling thread, Connect opens a device, and later public calls check
 * that they run on that same thread. ScanDocument sets the output format and lights and runs one
 * Process pass. It then writes raw images, XML results and graphic fields to files in a folder,
 * and collects parsed text fields and diagnostic messages in a ScanResult. ScanDocumentInMemory
 * runs a similar pass but keeps images as Bitmap objects and XML as strings in a disposable
 * MemoryScanResult. Suspend and restore pairs release the device or the whole SDK and bring it
 * back, and a native notification callback raises disconnect and document-presence events while
 * notifications are enabled.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace DALVALIX;

/// <summary>
/// Every operation is gated by the _initialized and _connected flags; Dispose resets _initialized
/// in its finally path, so any later use must start again with Initialize.
/// </summary>
public sealed class RegulaNativeScanner : IDisposable
{
    /// <summary>
    /// One entry from GetDevices: the four numbers are raw 32-bit words read from the SDK's
    /// per-device feature block, and Index is the position to pass to Connect.
    /// </summary>
    public sealed class Device
    {
        public int Index { get; init; }
        public uint ModelId { get; init; }
        public uint InternalSerial { get; init; }
        /// <summary>
        /// Read from byte offset 4 of the feature block, between ModelId at 0 and InternalSerial at
        /// 8, so the property order here differs from the read order.
        /// </summary>
        public uint Lights { get; init; }
        public uint Features { get; init; }
    }

    /// <summary>
    /// Collects everything one ScanDocument call produced; each path stays null when that output
    /// was not written, so callers must test for null rather than assume a file exists.
    /// </summary>
    public sealed class ScanResult
    {
        public string Directory { get; init; } = "";
        /// <summary>
        /// These three paths keep the first image of each light kind in index order; later images
        /// of the same kind are still written to disk but not recorded here.
        /// </summary>
        public string? VisPath { get; set; }
        public string? IrPath { get; set; }
        public string? UvPath { get; set; }
        public string? MrzXmlPath { get; set; }
        public string? VisualOcrXmlPath { get; set; }
        public string? PortraitPath { get; set; }
        public uint SdkCapabilities { get; set; }
        public string? DocumentTypeXmlPath { get; set; }
        /// <summary>
        /// ScanDocument sets OcrRequested to true at creation; OcrProcessed is true only when the
        /// combined OCR Process call returned Success or AlreadyDone, and only then are the XML
        /// paths and Fields filled.
        /// </summary>
        public bool OcrRequested { get; set; }
        public bool OcrProcessed { get; set; }
        public List<string> Messages { get; } = new();
        /// <summary>
        /// Keys are case-insensitive; when a field name appears in both the MRZ and visual XML
        /// files, the visual value is parsed last and overwrites the MRZ value.
        /// </summary>
        public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Registers the notify function with a zero result-receiving pointer; Dispose passes null here
    /// before freeing the SDK.
    /// </summary>
    [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_SetCallbackFunc")]
    private static extern void SetCallbackNative(IntPtr resultReceivingFunc, NotifyCallback? notifyFunc);

    /// <summary>
    /// The native side keeps only a function pointer to this delegate, so the instance must stay
    /// referenced in _notifyCallback while registered, or the garbage collector could reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void NotifyCallback(IntPtr code, IntPtr value);
    private NotifyCallback? _notifyCallback;
    /// <summary>
    /// Volatile so that a write on the UI thread is seen by the callback whatever thread invokes
    /// it; it switches events off during RFID suspension and teardown without unregistering the
    /// callback.
    /// </summary>
    private volatile bool _acceptNotifications;
    /// <summary>
    /// Raised with true when the value argument of notification code 2 is non-zero and false when
    /// it is zero; handlers run synchronously on the thread that invokes the native callback.
    /// </summary>
    public event Action<bool>? DocumentPresenceChanged;
    public event Action? DeviceDisconnected;
    /// <summary>
    /// Maps the SDK's notify codes: 1 raises DeviceDisconnected, 2 raises DocumentPresenceChanged,
    /// and any other code is ignored.
    /// </summary>
    private void OnNativeNotify(IntPtr code, IntPtr value)
    {
        if (!_acceptNotifications) return;
        // Exceptions from event handlers are caught and logged so none propagate back through the
        // native caller.
        try
        {
            switch (code.ToInt64())
            {
                case 1: DeviceDisconnected?.Invoke(); break;
                case 2: DocumentPresenceChanged?.Invoke(value != IntPtr.Zero); break;
            }
        }
        catch (Exception ex) { Console.WriteLine("REGULA callback: " + ex); }
    }

    /// <summary>
    /// _connected is set only by Connect and cleared by the disconnect paths; _uiThread holds the
    /// managed thread id that ran Initialize.
    /// </summary>
    private bool _initialized, _connected;
    private int _uiThread;
    private const int DeviceCountCommand = 1;
    private const int DeviceFeaturesCommand = 2;
    private const int DeviceConnectCommand = 5;
    private const int DeviceDisconnectCommand = 6;
    private const int DevicePlaySoundCommand = 15;
    private const int LightScanClearCommand = 7;
    private const int LightScanAddCommand = 8;
    /// <summary>
    /// Process mode flags, combined with bitwise OR into one Process argument; GetImages is also
    /// used alone as the image-only fallback.
    /// </summary>
    private const int LocateDocumentMode = 16;
    private const int DetectDocumentTypeMode = 32;
    private const int OcrMrzMode = 64;
    private const int OcrVisualGraphicsMode = 4;
    private const int OcrVisualTextMode = 128;
    private const int OcrBarcodeMode = 256;
    /// <summary>
    /// Light values added to the scan list; VisLight, IrFull and Uv are also matched when
    /// classifying captured images in memory.
    /// </summary>
    private const int VisLight = 6;
    private const int IrFull = 24;
    private const int Uv = 128;
    private const int LightScanDefaultCommand = 22;
    private const int LightScanCountCommand = 23;
    private const int LightScanItemCommand = 24;
    private const int ProcessCommand = 25;
    private const int GetSDKCapabilitiesCommand = 30;
    /// <summary>
    /// Bits tested in the GetSDKCapabilities word; they are only reported in messages.
    /// </summary>
    private const uint CapabilityVisualOCR = 0x00000010;
    private const uint CapabilityVisualGraphics = 0x00004000;
    /// <summary>
    /// Result-type codes passed to _ResultTypeAvailable and _CheckResult.
    /// </summary>
    private const int MrzResult = 3;
    private const int VisualTextResult = 17;
    private const int GraphicsResult = 6;
    private const int PortraitFieldType = 201;
    private const int GraphicFileOutput = 4;
    private const int GraphicFormatCountCommand = 26;
    private const int GraphicFormatNameCommand = 27;
    private const int GraphicFormatSelectCommand = 28;
    private const int SetCheckResultHeightCommand = 46;
    private const int GetImages = 8;
    private const int RawImage = 1;
    /// <summary>
    /// With FileBufferFile and XmlFileOutput, the path passed as the last _CheckResult argument is
    /// where the result file is expected; GraphicFileOutput is used the same way for list entries.
    /// </summary>
    private const int FileBufferFile = 0x20004;
    private const int DocumentTypeResult = 9;
    private const int XmlFileOutput = 0x10004;
    /// <summary>
    /// Every status check in this class treats both values as success.
    /// </summary>
    private const int Success = 0, AlreadyDone = 1;

    /// <summary>
    /// Mirror of the SDK's result container used by the in-memory path. With Pack=4 on x64 the
    /// pointer fields sit at offsets 12 and 24 and the struct is 40 bytes, which
    /// VerifyResultContainerLayout checks before use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct RegulaResultContainer
    {
        public uint ResultType, Light, BufferLength; public IntPtr Buffer;
        public uint XmlLength; public IntPtr XmlBuffer; public uint ListIndex, PageIndex;
    }

    [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_Initialize")]
    private static extern int InitializeNative(IntPtr reserved, IntPtr parentWindow);
    [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_Free")]
    private static extern int FreeNative();
    [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ExecuteCommand")]
    private static extern int ExecuteNative(int command, IntPtr parameters, IntPtr result);
    [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_ResultTypeAvailable")]
    private static extern uint ResultTypeAvailableNative(int resultType);
    [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_CheckResult")]
    private static extern IntPtr CheckResultNative(int type, int index, int output, IntPtr parameters);
    [DllImport("PasspR40.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_CheckResultFromList")]
    private static extern int CheckResultFromListNative(IntPtr container, int output, IntPtr param);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateDIBitmap(IntPtr hdc, IntPtr header, uint init, IntPtr bits, IntPtr bmi, uint colorUsage);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr handle);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    /// <summary>
    /// Throws when the SDK is initialized and the caller is on a different managed thread than
    /// Initialize; before Initialize, any thread passes.
    /// </summary>
    private void VerifyThread() { if (_initialized && Environment.CurrentManagedThreadId != _uiThread) throw new InvalidOperationException("Regula API must run on the UI thread used for Initialize."); }
    /// <summary>
    /// Turns any status other than Success or AlreadyDone into an exception carrying the code in
    /// hex and decimal; for example, code 5 gives 0x00000005 (5).
    /// </summary>
    private static void Check(int code, string operation) { if (code != Success && code != AlreadyDone) throw new InvalidOperationException($"Regula {operation}: SDK error 0x{code:X8} ({code})."); }
    /// <summary>
    /// Requires a 64-bit process, and a repeat call only checks the thread. _initialized is set
    /// before the callback is registered, so if registration throws, the catch undoes _Initialize
    /// with FreeNative and leaves the object uninitialized.
    /// </summary>
    public void Initialize(IntPtr windowHandle)
    {
        if (nint.Size != 8) throw new PlatformNotSupportedException("This adapter is intended for the x64 SDK.");
        if (_initialized) { VerifyThread(); return; }
        // The thread id is recorded only after _Initialize succeeds, so a failing Check leaves
        // _uiThread and _initialized unchanged.
        var code = InitializeNative(nint.Zero, windowHandle); Check(code, "_Initialize"); _uiThread = Environment.CurrentManagedThreadId; _initialized = true;
        // Notifications are accepted as soon as the callback is registered; on failure, the flag
        // and delegate are cleared and the SDK is freed before rethrowing.
        try { _notifyCallback = OnNativeNotify; _acceptNotifications = true; SetCallbackNative(nint.Zero, _notifyCallback); } catch { _acceptNotifications = false; _notifyCallback = null; FreeNative(); _initialized = false; throw; }
    }
    /// <summary>
    /// Reads the device count through a 4-byte out buffer, then asks for each index's feature-block
    /// pointer and reads four 32-bit values from it. A count below 0 or above 64 is rejected, and a
    /// NULL feature pointer aborts the whole enumeration.
    /// </summary>
    public IReadOnlyList<Device> GetDevices()
    {
        VerifyThread();
        if (!_initialized) throw new InvalidOperationException("Call Initialize first.");
        // Unmanaged out buffer for the count, freed in the outer finally.
        var count = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(count, 0); Check(ExecuteNative(DeviceCountCommand, nint.Zero, count), "Device_Count");
            int total = Marshal.ReadInt32(count); if (total is < 0 or > 64) throw new InvalidOperationException($"Unexpected device count: {total}.");
            var devices = new List<Device>(total);
            for (int i = 0; i < total; i++)
            {
                // A pointer-sized out slot per device, zeroed first so that a call which writes
                // nothing reads back as NULL.
                var slot = Marshal.AllocHGlobal(nint.Size);
                try
                {
                    Marshal.WriteIntPtr(slot, nint.Zero); Check(ExecuteNative(DeviceFeaturesCommand, new IntPtr(i), slot), $"Device_Features({i})");
                    var features = Marshal.ReadIntPtr(slot); if (features == nint.Zero) throw new InvalidOperationException("Device_Features returned NULL.");
                    devices.Add(new Device
                    {
                        Index = i,
                        ModelId = unchecked((uint)Marshal.ReadInt32(features, 0)),
                        Lights = unchecked((uint)Marshal.ReadInt32(features, 4)),
                        InternalSerial = unchecked((uint)Marshal.ReadInt32(features, 8)),
                        Features = unchecked((uint)Marshal.ReadInt32(features, 12)),
                    });
                }
                finally { Marshal.FreeHGlobal(slot); }
            }
            return devices;
        }
        finally { Marshal.FreeHGlobal(count); }
    }

    /// <summary>
    /// Does nothing when already connected, even for a different index. -1 is accepted and passed
    /// as is, while anything lower is rejected; the index travels as the value of the parameters
    /// pointer, not as an address.
    /// </summary>
    public void Connect(int index)
    {
        VerifyThread();
        if (!_initialized) throw new InvalidOperationException("Call Initialize first.");
        if (_connected) return;
        if (index < -1) throw new ArgumentOutOfRangeException(nameof(index));
        var code = ExecuteNative(DeviceConnectCommand, new IntPtr(index), nint.Zero);
        Check(code, $"Device_Connect({index})"); _connected = true;
    }
    /// <summary>
    /// Disconnects the device but keeps the SDK initialized, returning false when not connected.
    /// Notifications are turned off first; if the disconnect fails, they are turned back on, the
    /// exception is rethrown and _connected stays true.
    /// </summary>
    public bool SuspendOpticalForRfid()
    {
        VerifyThread(); if (!_initialized) throw new InvalidOperationException("Regula optical SDK not initialized."); if (!_connected) return false;
        _acceptNotifications = false;
        try { var code = ExecuteNative(DeviceDisconnectCommand, nint.Zero, nint.Zero); Check(code, "Device_Disconnect [RFID transfer]"); _connected = false; Console.WriteLine("REGULA RFID STAGE4: OPTICAL_DISCONNECT=OK"); return true; }
        catch { _acceptNotifications = true; throw; }
    }
    /// <summary>
    /// Reconnects only when asked, initialized and not connected. The finally re-enables
    /// notifications whenever the SDK is still initialized, even if Connect threw, and leaves them
    /// off after a full Dispose.
    /// </summary>
    public void RestoreOpticalAfterRfid(int deviceIndex, bool reconnect)
    {
        VerifyThread();
        try
        {
            if (reconnect && _initialized && !_connected)
            {
                Connect(deviceIndex);
                Console.WriteLine("REGULA RFID STAGE4: OPTICAL_RECONNECT=OK");
            }
        }
        finally { _acceptNotifications = _initialized; }
    }
    /// <summary>
    /// Releases the whole SDK through Dispose, so restoring needs RestoreOpticalSdkAfterRfid with a
    /// window handle. The initialization test comes before VerifyThread, so a call when already
    /// stopped returns false on any thread.
    /// </summary>
    public bool SuspendOpticalSdkForRfid()
    {
        if (!_initialized) return false; VerifyThread();
        Console.WriteLine("REGULA RFID STAGE5: OPTICAL_FULL_STOP=BEGIN");
        Dispose();
        Console.WriteLine("REGULA RFID STAGE5: OPTICAL_FULL_STOP=OK");
        return true;
    }
    /// <summary>
    /// VerifyThread passes at entry after a full stop because _initialized is false; Initialize
    /// then assigns _uiThread to the current thread before Connect runs.
    /// </summary>
    public void RestoreOpticalSdkAfterRfid(IntPtr formHandle, int deviceIndex)
    {
        VerifyThread();
        if (!_initialized) { Initialize(formHandle); Console.WriteLine("REGULA RFID STAGE5: OPTICAL_REINIT=OK"); }
        if (!_connected) { Connect(deviceIndex); Console.WriteLine("REGULA RFID STAGE5: OPTICAL_RECONNECT=OK"); }
    }
    /// <summary>
    /// Returns false instead of throwing when not connected, when the SDK returns a failing status,
    /// or when the call throws; no Check is used here.
    /// </summary>
    public bool TryHardwareBeep()
    {
        VerifyThread();
        if (!_connected) return false;
        try
        {
            int code = ExecuteNative(DevicePlaySoundCommand, nint.Zero, nint.Zero);
            return code is Success or AlreadyDone;
        }
        catch (Exception ex) { Console.WriteLine("REGULA: Device_PlaySound: " + ex.Message); return false; }
    }
    // Manual camera test: no OCR/document auto, one VIS frame to a chosen .bmp.
    public string CaptureVisBmp(string filePath)
    {
        VerifyThread();
        if (!_connected) throw new InvalidOperationException("Conectati scannerul Regula inainte de scanare.");
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Cale fisier invalida.", nameof(filePath));
        string fullPath = Path.GetFullPath(filePath);
        if (!string.Equals(Path.GetExtension(fullPath), ".bmp", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Fisierul trebuie sa aiba extensia .bmp", nameof(filePath));
        string dir = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(dir);
        // Selects BMP output and sets the check-result height option to zero, then replaces the
        // light list with VIS only and runs an image-only Process.
        int bmp = FindBmpFormatIndex();
        Check(ExecuteNative(GraphicFormatSelectCommand, new IntPtr(bmp), nint.Zero), "GraphicFormat_Select(BMP)");
        Check(ExecuteNative(SetCheckResultHeightCommand, nint.Zero, nint.Zero), "Options_Set_CheckResultHeight(0)");
        Check(ExecuteNative(LightScanClearCommand, nint.Zero, nint.Zero), "Device_Light_ScanList_Clear");
        Check(ExecuteNative(LightScanAddCommand, new IntPtr(VisLight), nint.Zero), "Device_Light_ScanList_AddTo(WhiteFull)");
        Check(ExecuteNative(ProcessCommand, new IntPtr(GetImages), nint.Zero), "Process(GetImages)");
        // Only image index 0 is saved; the count serves only to reject zero or more than 64
        // results.
        uint visCount = ResultTypeAvailableNative(RawImage);
        if (visCount == 0) throw new InvalidOperationException("SDK-ul nu a returnat nicio imagine RawImage.");
        if (visCount > 64) throw new InvalidOperationException($"Numar de imagini invalid: {visCount}.");
        IntPtr path = IntPtr.Zero;
        try
        {
            // The SDK receives the path as NUL-terminated UTF-8 bytes in unmanaged memory, freed
            // in finally.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(fullPath + "\0");
            path = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, path, bytes.Length);
            // Any old file is deleted first, so the existence and non-zero-length checks after the
            // call show this call wrote it.
            if (File.Exists(fullPath)) File.Delete(fullPath);
            IntPtr container = CheckResultNative(RawImage, 0, FileBufferFile, path);
            if (container == IntPtr.Zero || !File.Exists(fullPath) || new FileInfo(fullPath).Length == 0)
                throw new InvalidOperationException("_CheckResult nu a salvat imaginea. Verificati licenta, formatul si logul SDK.");
            return fullPath;
        }
        finally { if (path != IntPtr.Zero) Marshal.FreeHGlobal(path); }
    }

    /// <summary>
    /// Order matters: BMP format and height option first, then light and capability diagnostics
    /// that only add messages, then the light list, then one combined Process call. If that Process
    /// fails, the lights are reset to VIS only, an image-only Process runs and OCR outputs are
    /// skipped. It throws only when setup fails, the image count is out of range or no VIS image
    /// was saved; other shortfalls become Messages.
    /// </summary>
    public ScanResult ScanDocument(string outputDirectory)
    {
        VerifyThread();
        if (!_connected) throw new InvalidOperationException("Regula nu este conectat.");
        if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("Director invalid", nameof(outputDirectory));
        string dir = Path.GetFullPath(outputDirectory); Directory.CreateDirectory(dir);
        var report = new ScanResult { Directory = dir, OcrRequested = true };
        int bmp = FindBmpFormatIndex(); Check(ExecuteNative(GraphicFormatSelectCommand, new IntPtr(bmp), nint.Zero), "GraphicFormat_Select(BMP)"); Check(ExecuteNative(SetCheckResultHeightCommand, nint.Zero, nint.Zero), "Options_Set_CheckResultHeight");
        LogDefaultLightingSchemes(report);
        ReadSdkCapabilities(report);
        ConfigureLights(report, requestExtraLights: true);
        // 64|256|4|128|16|32|8 gives 508, logged as 0x1FC.
        const int OcrMrzAndVisualModes = OcrMrzMode | OcrBarcodeMode | OcrVisualGraphicsMode | OcrVisualTextMode | LocateDocumentMode | DetectDocumentTypeMode | GetImages;
        Console.WriteLine($"REGULA RAM [PROCESS]: start modes=0x{OcrMrzAndVisualModes:X}");
        int ocrStatus = ExecuteNative(ProcessCommand, new IntPtr(OcrMrzAndVisualModes), nint.Zero);
        Console.WriteLine($"REGULA RAM [PROCESS]: status=0x{ocrStatus:X8}");
        report.OcrProcessed = ocrStatus is Success or AlreadyDone;
        if (!report.OcrProcessed) { report.Messages.Add($"Process OCR/MRZ: 0x{ocrStatus:X8}. Se incearca doar imagini VIS."); ConfigureLights(report, requestExtraLights: false); Check(ExecuteNative(ProcessCommand, new IntPtr(GetImages), nint.Zero), "Process(GetImages) fallback"); }
        Console.WriteLine("REGULA RAM [VIS]: _ResultTypeAvailable");
        uint visCount = ResultTypeAvailableNative(RawImage);
        Console.WriteLine($"REGULA RAM [VIS]: count={visCount}");
        // The limit here is 32 images, tighter than the 64 accepted by CaptureVisBmp.
        if (visCount == 0 || visCount > 32) throw new InvalidOperationException($"Numar invalid de imagini RawImage: {visCount}");
        for (int i = 0; i < visCount; i++)
        {
            Console.WriteLine($"REGULA RAM [VIS]: _CheckResult index={i}");
            var container = CheckResultNative(RawImage, i, 0, nint.Zero);
            Console.WriteLine($"REGULA RAM [VIS]: returned=0x{container.ToInt64():X}");
            if (container == nint.Zero) { report.Messages.Add($"Imaginea {i} nu are container valid."); continue; }
            // Reads the Light field at byte offset 4 of the returned container, the same offset
            // RegulaResultContainer uses.
            uint light = unchecked((uint)Marshal.ReadInt32(container, 4));
            // Any unlisted light value keeps its hex code in the label; for example, 0x20 becomes
            // LIGHT_00000020, and that image is saved but assigned to no path.
            string type = light switch { 0x02 or 0x04 or 0x06 or 0x00400000 => "VIS", 0x08 or 0x10 or 0x18 => "IR", 0x80 => "UV", _ => $"LIGHT_{light:X8}" };
            // File names carry the index, so two VIS images give Regula_VIS_0.bmp and
            // Regula_VIS_1.bmp, and a file of the same name from an earlier scan is replaced.
            string file = Path.Combine(dir, $"Regula_{type}_{i}.bmp");
            if (!TrySaveResult(RawImage, i, FileBufferFile, file, report.Messages)) continue;
            if (type == "VIS") report.VisPath ??= file; if (type == "IR") report.IrPath ??= file; if (type == "UV") report.UvPath ??= file;
        }
        // The collected messages are joined into the exception text so that save failures stay
        // visible.
        if (report.VisPath == null) throw new InvalidOperationException("Captura nu a returnat o imagine VIS. " + string.Join("; ", report.Messages));
        if (report.OcrProcessed)
        {
            report.MrzXmlPath = TrySaveXml(MrzResult, "Regula_MRZ.xml", dir, report);
            report.VisualOcrXmlPath = TrySaveXml(VisualTextResult, "Regula_VisualOCR.xml", dir, report);
            report.DocumentTypeXmlPath = TrySaveXml(DocumentTypeResult, "Regula_DocumentType.xml", dir, report);
            TryExportGraphics(report);
            // Only the MRZ and visual OCR files are parsed into Fields, in that order; the
            // document-type XML is saved but not parsed.
            foreach (var xml in new[] { report.MrzXmlPath, report.VisualOcrXmlPath }.Where(x => x != null)) ParseNamedFields(xml!, report.Fields, report.Messages);
        }
        // These notes are added whether OCR ran or not, so a failed OCR Process also reports
        // missing MRZ and visual OCR.
        if (report.MrzXmlPath == null) report.Messages.Add("MRZ: niciun rezultat OCR disponibil (document sau licenta OCR). ");
        if (report.VisualOcrXmlPath == null) report.Messages.Add("Visual OCR: niciun rezultat disponibil (document, OCR sau licenta). ");
        if (report.IrPath == null) report.Messages.Add("IR: SDK nu a returnat o imagine."); if (report.UvPath == null) report.Messages.Add("UV: SDK nu a returnat o imagine.");
        return report;
    }

    /// <summary>
    /// Reads one 32-bit capability word; a failing status becomes a message and leaves
    /// SdkCapabilities at 0, and nothing else in the scan depends on the value.
    /// </summary>
    private void ReadSdkCapabilities(ScanResult report)
    {
        var output = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(output, 0);
            int status = ExecuteNative(GetSDKCapabilitiesCommand, IntPtr.Zero, output);
            if (status != Success && status != AlreadyDone)
            {
                report.Messages.Add($"GetSDKCapabilities: eroare 0x{status:X8}");
                return;
            }

            uint capabilities = unchecked((uint)Marshal.ReadInt32(output));
            report.SdkCapabilities = capabilities;
            report.Messages.Add(
                $"SDK capabilities=0x{capabilities:X8}; VisualOCR={(capabilities & CapabilityVisualOCR) != 0}; VisualGraphics={(capabilities & CapabilityVisualGraphics) != 0}");
        }
        finally
        {
            Marshal.FreeHGlobal(output);
        }
    }

    /// <summary>
    /// Fetches the graphics list once, then has the SDK write each next entry to a temporary
    /// Regula_Graphic_i.bmp and renames it by field type, with portraits becoming
    /// Regula_Portrait_i.bmp and the first one setting PortraitPath. At most 32 entries are read, a
    /// negative field type ends the loop, and any exception stops the export with a message instead
    /// of failing the scan.
    /// </summary>
    private void TryExportGraphics(ScanResult result)
    {
        uint count = ResultTypeAvailableNative(GraphicsResult);
        result.Messages.Add($"Graphics: ResultTypeAvailable={count}");
        // A count of 0 or above 16 skips the export entirely.
        if (count == 0 || count > 16) return;
        Console.WriteLine("REGULA RAM [PHOTO]: _CheckResult(Graphics)");
        var list = CheckResultNative(GraphicsResult, 0, 0, IntPtr.Zero);
        Console.WriteLine($"REGULA RAM [PHOTO]: list=0x{list.ToInt64():X}");
        if (list == IntPtr.Zero || list.ToInt64() < 0) { result.Messages.Add("Graphics: _CheckResult nu a furnizat lista."); return; }
        for (int i = 0; i < 32; i++)
        {
            string file = Path.Combine(result.Directory, $"Regula_Graphic_{i}.bmp");
            IntPtr path = IntPtr.Zero;
            try
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(file + "\0");
                path = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, path, bytes.Length);
                if (File.Exists(file)) File.Delete(file);
                int fieldType = CheckResultFromListNative(list, GraphicFileOutput, path);
                if (fieldType < 0) { result.Messages.Add($"Graphics: lista terminata/status={fieldType}."); return; }
                // An entry that wrote no file is noted, and the loop goes on to the next entry.
                if (!File.Exists(file) || new FileInfo(file).Length == 0) { result.Messages.Add($"Graphics: fieldType={fieldType}, fara fisier."); continue; }
                var target = Path.Combine(result.Directory, fieldType == PortraitFieldType ? $"Regula_Portrait_{i}.bmp" : $"Regula_GraphicType_{fieldType}_{i}.bmp");
                // Moving with overwrite replaces a target left by an earlier scan in the same
                // directory.
                File.Move(file, target, true);
                result.Messages.Add($"Graphics: fieldType={fieldType}, fisier={Path.GetFileName(target)}");
                if (fieldType == PortraitFieldType) result.PortraitPath ??= target;
            }
            catch (Exception ex) { result.Messages.Add("Graphics: export nereusit: " + ex.Message); return; }
            finally { if (path != IntPtr.Zero) Marshal.FreeHGlobal(path); }
        }
    }

    /// <summary>
    /// Issues the default-light command, then reads the light count and each light value into a
    /// single message. Every failure, returned or thrown, becomes a message and the scan goes on;
    /// ConfigureLights sends the clear command afterwards.
    /// </summary>
    private void LogDefaultLightingSchemes(ScanResult report)
    {
        var buffer = Marshal.AllocHGlobal(4);
        try
        {
            var status = ExecuteNative(LightScanDefaultCommand, nint.Zero, nint.Zero);
            if (status != Success && status != AlreadyDone)
            {
                report.Messages.Add($"Lumini implicite: comanda 0x{status:X8}");
                return;
            }

            // Zeroed before the call so that a call which writes nothing reads back as 0.
            Marshal.WriteInt32(buffer, 0);
            status = ExecuteNative(LightScanCountCommand, nint.Zero, buffer);
            if (status != Success && status != AlreadyDone) { report.Messages.Add($"Lumini implicite: count 0x{status:X8}"); return; }
            var count = Marshal.ReadInt32(buffer);
            if (count is < 0 or > 64) { report.Messages.Add($"Lumini implicite: numar invalid {count}"); return; }
            var lights = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // Reset before each item for the same reason; a failing item is recorded with its
                // status instead of aborting the list.
                Marshal.WriteInt32(buffer, 0);
                status = ExecuteNative(LightScanItemCommand, new IntPtr(i), buffer);
                if (status == Success || status == AlreadyDone) lights.Add($"0x{unchecked((uint)Marshal.ReadInt32(buffer)):X8}");
                else lights.Add($"item[{i}]=ERROR 0x{status:X8}");
            }
            report.Messages.Add("Lumini acceptate implicit de SDK: " + string.Join(", ", lights));
        }
        catch (Exception ex) { report.Messages.Add("Diagnostic lumini implicite: " + ex.Message); }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Clears the light list and adds VIS, throwing if either is refused. With requestExtraLights
    /// it also adds IR and UV, where a refusal only adds a message and scanning goes on with the
    /// accepted lights.
    /// </summary>
    private void ConfigureLights(ScanResult report, bool requestExtraLights)
    {
        Check(ExecuteNative(LightScanClearCommand, nint.Zero, nint.Zero), "LightScanClear");
        Check(ExecuteNative(LightScanAddCommand, new IntPtr(VisLight), nint.Zero), "LightScanAdd VIS");
        if (!requestExtraLights) return;
        foreach (var (name, light) in new[] { ("IR", IrFull), ("UV", Uv) })
        {
            int status = ExecuteNative(LightScanAddCommand, new IntPtr(light), nint.Zero);
            if (status != Success && status != AlreadyDone) report.Messages.Add($"Iluminare {name} refuzata de SDK: 0x{status:X8}");
        }
    }

    /// <summary>
    /// Returns the saved path, or null when no result of that type exists or the file could not be
    /// written; only result index 0 is saved.
    /// </summary>
    private string? TrySaveXml(int type, string filename, string dir, ScanResult result)
    {
        if (ResultTypeAvailableNative(type) == 0) return null;
        string file = Path.Combine(dir, filename);
        return TrySaveResult(type, 0, XmlFileOutput, file, result.Messages) ? file : null;
    }

    /// <summary>
    /// Looks at every element for a direct child named FieldName and a direct child named Buf_Text,
    /// Text or Value, matched by local name ignoring case. Each pair with non-empty trimmed key and
    /// text is stored; for example, FieldName Surname with Buf_Text " DOE " stores Surname=DOE.
    /// Load or parse errors become a message.
    /// </summary>
    private static void ParseNamedFields(string xmlPath, Dictionary<string, string> fields, List<string> messages)
    {
        try
        {
            var document = XDocument.Load(xmlPath);
            int count = 0;
            foreach (var element in document.Descendants())
            {
                var name = element.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("FieldName", StringComparison.OrdinalIgnoreCase));
                // When several value children match, the first in document order is taken.
                var value = element.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Buf_Text", StringComparison.OrdinalIgnoreCase) || e.Name.LocalName.Equals("Text", StringComparison.OrdinalIgnoreCase) || e.Name.LocalName.Equals("Value", StringComparison.OrdinalIgnoreCase));
                if (name == null || value == null) continue;
                string key = name.Value.Trim(), text = value.Value.Trim();
                if (key.Length == 0 || text.Length == 0) continue;
                // count also counts overwrites of an existing key, so it can exceed the number of
                // distinct fields.
                fields[key] = text; count++;
            }
            messages.Add($"{Path.GetFileName(xmlPath)}: {count} campuri text gasite.");
        }
        catch (Exception ex) { messages.Add("XML OCR nu a putut fi interpretat: " + ex.Message); }
    }

    /// <summary>
    /// Shared by image and XML saves: it deletes any old file, then counts success only when the
    /// container is non-zero and a non-empty file now exists. Failure adds a message and returns
    /// false, while exceptions from file or SDK calls propagate to the caller.
    /// </summary>
    private static bool TrySaveResult(int type, int idx, int output, string file, List<string> messages)
    {
        IntPtr path = IntPtr.Zero;
        try
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(file + "\0");
            path = Marshal.AllocHGlobal(bytes.Length); Marshal.Copy(bytes, 0, path, bytes.Length);
            if (File.Exists(file)) File.Delete(file);
            IntPtr container = CheckResultNative(type, idx, output, path);
            if (container == IntPtr.Zero || !File.Exists(file) || new FileInfo(file).Length == 0) { messages.Add($"Nu s-a putut salva {Path.GetFileName(file)} (tip {type}, index {idx})."); return false; }
            return true;
        }
        finally { if (path != IntPtr.Zero) Marshal.FreeHGlobal(path); }
    }

    /// <summary>
    /// Enumerates the SDK's graphic format names and returns the index of the first equal to .BMP,
    /// ignoring case. Each name arrives as an ANSI string pointer in a pointer-sized slot, and NULL
    /// entries are skipped. Throws when the count is outside 1 to 64 or no BMP entry exists.
    /// </summary>
    private int FindBmpFormatIndex()
    {
        var count = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(count, 0);
            Check(ExecuteNative(GraphicFormatCountCommand, IntPtr.Zero, count), "GraphicFormat_Count");
            int total = Marshal.ReadInt32(count);
            if (total is < 1 or > 64) throw new InvalidOperationException($"Numar invalid formate: {total}");
            var name = Marshal.AllocHGlobal(nint.Size);
            try
            {
                for (int i = 0; i < total; i++)
                {
                    Marshal.WriteIntPtr(name, nint.Zero);
                    Check(ExecuteNative(GraphicFormatNameCommand, new IntPtr(i), name), $"GraphicFormat_Name({i})");
                    var ptr = Marshal.ReadIntPtr(name);
                    string? value = ptr == nint.Zero ? null : Marshal.PtrToStringAnsi(ptr);
                    if (string.Equals(value, ".BMP", StringComparison.OrdinalIgnoreCase)) return i;
                }
            }
            finally { Marshal.FreeHGlobal(name); }
            throw new InvalidOperationException("SDK Regula nu ofera formatul BMP.");
        }
        finally { Marshal.FreeHGlobal(count); }
    }
    /// <summary>
    /// No-op when not initialized, and notifications are switched off first. Nested finally blocks
    /// make FreeNative run even if the disconnect or unregistration throws, and the delegate
    /// reference is dropped only after unregistering. The disconnect status is not checked.
    /// </summary>
    public void Dispose()
    {
        if (!_initialized) return; VerifyThread(); _acceptNotifications = false;
        try { if (_connected) { ExecuteNative(DeviceDisconnectCommand, nint.Zero, nint.Zero); _connected = false; } }
        finally { try { SetCallbackNative(nint.Zero, null); } finally { FreeNative(); _initialized = false; _notifyCallback = null; } }
    }
    /// <summary>
    /// Owns the bitmaps produced by ScanDocumentInMemory; Dispose releases them and sets the
    /// properties to null, so a second call does nothing. The XML strings need no disposal.
    /// </summary>
    public sealed class MemoryScanResult : IDisposable
    {
        public Bitmap? Vis { get; internal set; }
        public Bitmap? Ir { get; internal set; }
        public Bitmap? Uv { get; internal set; }
        public Bitmap? Portrait { get; internal set; }
        public string? MrzXml { get; internal set; }
        public string? VisualOcrXml { get; internal set; }
        public string? DocumentTypeXml { get; internal set; }
        public void Dispose() { Vis?.Dispose(); Ir?.Dispose(); Uv?.Dispose(); Portrait?.Dispose(); Portrait = Uv = Ir = Vis = null; }
    }

    /// <summary>
    /// Confirms at runtime, in a 64-bit process, that the struct is 40 bytes before any container
    /// is read as RegulaResultContainer.
    /// </summary>
    private static void VerifyResultContainerLayout()
    {
        int actual = Marshal.SizeOf<RegulaResultContainer>();
        Console.WriteLine($"REGULA RAM [ABI]: sizeof(TResultContainer)={actual}; așteptat=40 (Pack=4, Buffer@12, XmlBuffer@24).");
        if (IntPtr.Size != 8 || actual != 40) throw new InvalidOperationException("Regula TResultContainer ABI invalid; așteptat x64 Pack=4, size=40.");
    }

    /// <summary>
    /// The container buffer must be exactly 16 bytes holding two pointers: first to a bitmap info
    /// header, then to the pixel bits. Width is read at header offset 4 and height at offset 8;
    /// height may be negative (a top-down DIB) but not zero, and both are capped at 20000.
    /// CreateDIBitmap on the screen DC builds a GDI bitmap, which is copied into a managed Bitmap
    /// so the handle and DC can be released in finally.
    /// </summary>
    private static Bitmap CopyDibToBitmap(IntPtr resultContainer)
    {
        Console.WriteLine($"REGULA RAM [VIS]: TResultContainer ptr=0x{resultContainer.ToInt64():X}");
        var container = Marshal.PtrToStructure<RegulaResultContainer>(resultContainer);
        Console.WriteLine($"REGULA RAM [VIS]: type={container.ResultType}, light=0x{container.Light:X}, len={container.BufferLength}, buffer=0x{container.Buffer.ToInt64():X}");
        if (container.BufferLength != 16) throw new InvalidOperationException($"Regula RawImage: TRawImageContainer invalid, dimensiune {container.BufferLength} (asteptat 16).");
        // Besides zero, any pointer below 0x10000 is rejected.
        if (container.Buffer == IntPtr.Zero || container.Buffer.ToInt64() < 0x10000) throw new InvalidOperationException($"Regula RawImage: pointer invalid 0x{container.Buffer.ToInt64():X}; verificati ABI-ul native.");
        Console.WriteLine("REGULA RAM [VIS]: citire TRawImageContainer ...");
        IntPtr bmi = Marshal.ReadIntPtr(container.Buffer, 0);
        IntPtr bits = Marshal.ReadIntPtr(container.Buffer, IntPtr.Size);
        if (bmi == IntPtr.Zero || bits == IntPtr.Zero) throw new InvalidOperationException("Regula RawImage: DIB incomplet.");
        Console.WriteLine($"REGULA RAM [VIS]: bmi=0x{bmi.ToInt64():X}, bits=0x{bits.ToInt64():X}");
        int width = Marshal.ReadInt32(bmi, 4), height = Marshal.ReadInt32(bmi, 8);
        if (width is < 1 or > 20000 || height == 0 || Math.Abs((long)height) > 20000)
            throw new InvalidOperationException("Regula RawImage: dimensiuni DIB invalide.");
        Console.WriteLine($"REGULA RAM [VIS]: DIB {width}x{height}; CreateDIBitmap urmeaza.");
        IntPtr hdc = GetDC(IntPtr.Zero);
        if (hdc == IntPtr.Zero) throw new InvalidOperationException("Regula: GetDC a esuat.");
        IntPtr hbitmap = IntPtr.Zero;
        try
        {
            Console.WriteLine("REGULA RAM [VIS]: apel CreateDIBitmap");
            hbitmap = CreateDIBitmap(hdc, bmi, 0x00000004 /* CBM_INIT */, bits, bmi, 0 /* DIB_RGB_COLORS */);
            Console.WriteLine($"REGULA RAM [VIS]: CreateDIBitmap result=0x{hbitmap.ToInt64():X}");
            if (hbitmap == IntPtr.Zero) throw new InvalidOperationException($"Regula: CreateDIBitmap a esuat ({Marshal.GetLastWin32Error()}).");
            using var temporary = Image.FromHbitmap(hbitmap);
            // The copy detaches the returned Bitmap from the temporary image disposed at the end
            // of this scope.
            return new Bitmap(temporary);
        }
        finally { if (hbitmap != IntPtr.Zero) DeleteObject(hbitmap); ReleaseDC(IntPtr.Zero, hdc); }
    }

    /// <summary>
    /// Copies the encoded image buffer, capped at 100,000,000 bytes, into a managed array and
    /// decodes it. A Bitmap built from a stream needs that stream to stay open, so the image is
    /// copied into a second Bitmap before the stream is disposed.
    /// </summary>
    private static Bitmap DecodeGraphicBuffer(IntPtr container)
    {
        Console.WriteLine($"REGULA RAM [PHOTO]: TResultContainer ptr=0x{container.ToInt64():X}");
        var result = Marshal.PtrToStructure<RegulaResultContainer>(container);
        Console.WriteLine($"REGULA RAM [PHOTO]: len={result.BufferLength} buffer=0x{result.Buffer.ToInt64():X}");
        if (result.Buffer == IntPtr.Zero || result.BufferLength == 0 || result.BufferLength > 100_000_000)
            throw new InvalidOperationException("Regula Graphics: buffer absent/invalid.");
        var bytes = new byte[result.BufferLength];
        Marshal.Copy(result.Buffer, bytes, 0, bytes.Length);
        using var stream = new MemoryStream(bytes, writable: false);
        using var image = new Bitmap(stream);
        return new Bitmap(image);
    }
    /// <summary>
    /// Requests result index 0 as an XML buffer and decodes XmlLength bytes as UTF-8, trimming
    /// trailing NUL characters. Returns null when the type is unavailable, the container pointer is
    /// zero or negative, or the XML buffer is missing, empty or over 10,000,000 bytes.
    /// </summary>
    private static string? ReadXmlResult(int resultType)
    {
        if (ResultTypeAvailableNative(resultType) == 0) return null;
        Console.WriteLine($"REGULA RAM [XML]: _CheckResult type={resultType}");
        IntPtr container = CheckResultNative(resultType, 0, 0x00010000 /* XmlBuffer */, IntPtr.Zero);
        Console.WriteLine($"REGULA RAM [XML]: result ptr=0x{container.ToInt64():X}");
        if (container == IntPtr.Zero || container.ToInt64() < 0) return null;
        var result = Marshal.PtrToStructure<RegulaResultContainer>(container);
        Console.WriteLine($"REGULA RAM [XML]: len={result.XmlLength}, ptr=0x{result.XmlBuffer.ToInt64():X}");
        if (result.XmlBuffer == IntPtr.Zero || result.XmlLength == 0 || result.XmlLength > 10_000_000) return null;
        var bytes = new byte[result.XmlLength]; Marshal.Copy(result.XmlBuffer, bytes, 0, bytes.Length);
        return System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0');
    }

    /// <summary>
    /// Walks up to 32 graphics list entries, letting the SDK fill a fresh container for each, and
    /// decodes only the first entry whose field type is the portrait type. A negative field type
    /// ends the walk.
    /// </summary>
    private static void ReadPortraitFromMemory(MemoryScanResult report)
    {
        if (ResultTypeAvailableNative(GraphicsResult) == 0) return;
        var list = CheckResultNative(GraphicsResult, 0, 0, IntPtr.Zero);
        if (list == IntPtr.Zero || list.ToInt64() < 0) return;
        for (int i = 0; i < 32; i++)
        {
            var container = Marshal.AllocHGlobal(Marshal.SizeOf<RegulaResultContainer>());
            try
            {
                // Zeroing means an entry the SDK leaves unfilled has a null Buffer, which
                // DecodeGraphicBuffer rejects.
                for (int offset = 0; offset < Marshal.SizeOf<RegulaResultContainer>(); offset++) Marshal.WriteByte(container, offset, 0);
                Console.WriteLine($"REGULA RAM [PHOTO]: _CheckResultFromList iteration={i}");
                int type = CheckResultFromListNative(list, 0x00020000 /* GraphicContainer */, container);
                Console.WriteLine($"REGULA RAM [PHOTO]: fieldType={type}");
                if (type < 0) return;
                if (type == PortraitFieldType && report.Portrait == null)
                {
                    report.Portrait = DecodeGraphicBuffer(container);
                    Console.WriteLine("REGULA: portret extras direct din memoria SDK.");
                }
            }
            finally { Marshal.FreeHGlobal(container); }
        }
    }
    /// <summary>
    /// Uses VIS as the only light and drops barcode and visual-text modes from Process. Images are
    /// copied into bitmaps by light value, keeping the first of each kind. OCR results are read
    /// only after a successful combined Process; visual text and portrait errors are logged and
    /// ignored, while MRZ and document-type errors propagate. Any exception disposes the partial
    /// report before rethrowing, releasing bitmaps already made.
    /// </summary>
    public MemoryScanResult ScanDocumentInMemory()
    {
        VerifyThread();
        // The layout check runs before the connection check, so a wrong struct size fails even
        // when not connected.
        VerifyResultContainerLayout();
        if (!_connected) throw new InvalidOperationException("Regula nu este conectat.");
        var report = new MemoryScanResult();
        try
        {
            int bmp = FindBmpFormatIndex(); Check(ExecuteNative(GraphicFormatSelectCommand, new IntPtr(bmp), nint.Zero), "GraphicFormat_Select(BMP)"); Check(ExecuteNative(SetCheckResultHeightCommand, nint.Zero, nint.Zero), "Options_Set_CheckResultHeight"); Check(ExecuteNative(LightScanClearCommand, nint.Zero, nint.Zero), "LightScanClear"); Check(ExecuteNative(LightScanAddCommand, new IntPtr(VisLight), nint.Zero), "LightScanAdd VIS");
            // 4|8|16|32|64 gives 124, or 0x7C.
            const int DirectOcrModes = OcrVisualGraphicsMode | GetImages | LocateDocumentMode | DetectDocumentTypeMode | OcrMrzMode;
            int status = ExecuteNative(ProcessCommand, new IntPtr(DirectOcrModes), nint.Zero);
            if (status != Success && status != AlreadyDone) { Console.WriteLine($"REGULA: Process OCR/MRZ 0x{status:X8}; fallback VIS."); Check(ExecuteNative(ProcessCommand, new IntPtr(GetImages), nint.Zero), "Process(GetImages)"); }
            uint count = ResultTypeAvailableNative(RawImage);
            if (count == 0 || count > 32) throw new InvalidOperationException("Regula: captura VIS lipseste.");
            for (int i = 0; i < count; i++)
            {
                IntPtr container = CheckResultNative(RawImage, i, 0, nint.Zero);
                if (container == nint.Zero || container.ToInt64() < 0) continue;
                uint light = unchecked((uint)Marshal.ReadInt32(container, 4));
                // Light values 6, 2, 4 and 0x00400000 count as VIS, 24, 8 and 16 as IR, and 128 as
                // UV; any other image is skipped without a message.
                if (light is VisLight or 2 or 4 or 0x00400000) report.Vis ??= CopyDibToBitmap(container);
                else if (light is IrFull or 8 or 16) report.Ir ??= CopyDibToBitmap(container);
                else if (light == Uv) report.Uv ??= CopyDibToBitmap(container);
            }
            if (report.Vis == null) throw new InvalidOperationException("Regula nu a returnat imagine VIS in memorie.");
            // status still holds the combined Process result, because the fallback's status goes
            // only through Check.
            if (status is Success or AlreadyDone)
            {
                report.MrzXml = ReadXmlResult(MrzResult);
                try { report.VisualOcrXml = ReadXmlResult(VisualTextResult /* VisualText */); }
                catch (Exception ex) { Console.WriteLine("REGULA VISUAL SDK: " + ex.GetType().Name); }
                report.DocumentTypeXml = ReadXmlResult(DocumentTypeResult);
                try { ReadPortraitFromMemory(report); }
                catch (Exception ex) { Console.WriteLine("REGULA: portret RAM indisponibil: " + ex.Message); }
            }
            Console.WriteLine($"REGULA RAM: VIS={report.Vis.Width}x{report.Vis.Height}; " +
                              $"MRZ={report.MrzXml != null}; portret={report.Portrait != null}; " +
                              $"IR={report.Ir != null}; UV={report.Uv != null}.");
            return report;
        }
        catch { report.Dispose(); throw; }
    }
}
