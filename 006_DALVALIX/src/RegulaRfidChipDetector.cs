/*
 * Probes for a document chip through the native RFID library. It loads the first PasspR40.dll
 * found in a fixed list of paths, binds three exports by name, initializes the SDK, selects a
 * reader and then polls the IsDocument command a bounded number of times. Every outcome, including
 * each failing native status, comes back as a ChipProbe whose text records the hexadecimal status
 * codes and reader indices. The finally block frees the result buffer, ends the SDK session only
 * if this call started it, and unloads the library.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
namespace DALVALIX
{
    /// <summary>
    /// Verifica fizic prezenta cipului din document prin PasspR40.dll, pe cititorul RFID activ sau pe cel solicitat.
    /// </summary>
    internal static class RegulaRfidChipDetector
    {
        /// <summary>
        /// Native status codes: Already means the SDK was initialized before this call, so this
        /// call does not own that session.
        /// </summary>
        private const uint Ok = 1, Already = 2;
        /// <summary>
        /// Command codes passed as the first argument of _RFID_ExecuteCommand.
        /// </summary>
        private const int GetCount = 1, GetCurrent = 2, SetCurrent = 3, SetDetectionMode = 129, IsDocument = 11;

        /// <summary>
        /// readerIndex -1 keeps the SDK's current reader. For example, attempts 4 and delayMs 250
        /// poll up to four times with about 750 ms of sleep in total.
        /// </summary>
        internal static ChipProbe Check(int readerIndex = -1, int attempts = 4, int delayMs = 250)
        {
            // The delegates and the 8-byte buffer assume a 64-bit native library, so a 32-bit
            // process stops here with Unknown.
            if (!Environment.Is64BitProcess) return new(ChipState.Unknown, "Procesul nu ruleaza x64.");
            string app = AppContext.BaseDirectory;
            string[] candidates = { Path.Combine(app, "PasspR40.dll"), Path.Combine(app, "Regula", "PasspR40.dll"), Path.Combine(app, "NativeDependencies", "Regula", "PasspR40.dll"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Regula", "Document Reader SDK", "PasspR40.dll") };
            string? dll = Array.Find(candidates, File.Exists); if (dll is null) return new(ChipState.Unknown, "PasspR40.dll indisponibil.");
            // These are declared before the try so the finally block can release whatever was
            // acquired before a failure.
            nint module = 0, parameters = 0; Free? free = null; bool initialized = false;
            try
            {
                module = NativeLibrary.Load(dll);
                var initialize = Marshal.GetDelegateForFunctionPointer<Initialize>(NativeLibrary.GetExport(module, "_RFID_Initialize"));
                free = Marshal.GetDelegateForFunctionPointer<Free>(NativeLibrary.GetExport(module, "_RFID_Free"));
                var execute = Marshal.GetDelegateForFunctionPointer<Execute>(NativeLibrary.GetExport(module, "_RFID_ExecuteCommand"));
                // Only Ok marks the session as owned. After Already, the SDK stays initialized
                // when this method returns.
                uint value = initialize(0); if (value != Ok && value != Already) return new(ChipState.Unknown, $"RFID_Initialize=0x{value:X8}"); initialized = value == Ok;
                // One buffer is reused for every output and zeroed before each call, so a command
                // that writes nothing reads back as 0.
                parameters = Marshal.AllocHGlobal(8); Marshal.WriteInt64(parameters, 0);
                value = execute(GetCount, 0, parameters); if (value != Ok) return new(ChipState.Unknown, $"GetDeviceCount=0x{value:X8}");
                // Zero readers maps to NoReader. Counts outside 0..128 are treated as unusable
                // output.
                int count = Marshal.ReadInt32(parameters); if (count == 0) return new(ChipState.NoReader, "Niciun cititor enumerat."); if (count < 0 || count > 128) return new(ChipState.Unknown, "Numar cititoare invalid.");
                Marshal.WriteInt64(parameters, 0); value = execute(GetCurrent, 0, parameters); if (value != Ok) return new(ChipState.Unknown, $"GetCurrentDevice=0x{value:X8}"); int before = Marshal.ReadInt32(parameters); int current = before;
                if (readerIndex >= count) return new(ChipState.Unknown, $"Index RFID solicitat invalid: {readerIndex}; count={count}.");
                // An explicit index wins; otherwise the current reader is used if it is in range,
                // else reader 0. For example, count 2, before -1 and readerIndex -1 give active 0,
                // so SetCurrent is sent.
                int active = readerIndex >= 0 ? readerIndex : (before >= 0 && before < count ? before : 0);
                if (current != active)
                {
                    // SetCurrent takes the index in the parameters argument rather than through
                    // the buffer.
                    value = execute(SetCurrent, new IntPtr(active), 0); if (value != Ok) return new(ChipState.Unknown, $"SetCurrentDevice({active})=0x{value:X8}; current_before={before}; count={count}");
                    Marshal.WriteInt64(parameters, 0); value = execute(GetCurrent, 0, parameters); if (value != Ok) return new(ChipState.Unknown, $"GetCurrentDevice(after SetCurrentDevice)=0x{value:X8}"); current = Marshal.ReadInt32(parameters);
                }
                // The reader is checked again because the SDK may keep a different reader than
                // requested or report one outside 0..count-1.
                if (current != active || current < 0 || current >= count) return new(ChipState.Unknown, $"Cititor RFID activ invalid dupa selectie: before={before}; requested={active}; actual={current}; count={count}");
                value = execute(SetDetectionMode, 0, 0); if (value != Ok) return new(ChipState.Unknown, $"SetDetectionMode=0x{value:X8}");
                // Values below 1 become 1 and values above 20 become 20.
                attempts = Math.Clamp(attempts, 1, 20);
                for (int i = 0; i < attempts; i++)
                {
                    Marshal.WriteInt64(parameters, 0);
                    value = execute(IsDocument, 0, parameters); if (value != Ok) return new(ChipState.Unknown, $"IsDocument=0x{value:X8}; reader={current}");
                    // Any non-zero value from IsDocument counts as a chip, and polling stops at
                    // the first one.
                    if (Marshal.ReadInt32(parameters) != 0) return new(ChipState.Present, $"ChipPresent; reader={current}; before={before}; totalReaders={count}; attempt={i + 1}");
                    // No sleep follows the last attempt, and a negative delay becomes zero.
                    if (i + 1 < attempts) Thread.Sleep(Math.Max(0, delayMs));
                }
                // A chip that was not seen within the attempts is reported separately from one
                // proven absent.
                return new(ChipState.NotObserved, $"ChipNotObserved; reader={current}; before={before}; attempts={attempts}; nu inseamna ChipAbsent");
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException or SEHException or FileLoadException) { return new(ChipState.Unknown, $"RFID SDK: {ex.GetType().Name}: {ex.Message}"); }
            finally { if (parameters != 0) Marshal.FreeHGlobal(parameters); if (initialized && free != null) { try { free(); } catch { } } if (module != 0) NativeLibrary.Free(module); }
        }

        /// <summary>
        /// NotObserved comes only after every attempt reads zero, and NoReader only when no reader
        /// is enumerated; other failures map to Unknown.
        /// </summary>
        internal enum ChipState { Present, NotObserved, Unknown, NoReader }
        internal sealed record ChipProbe(ChipState State, string Diagnostic);
        /// <summary>
        /// StdCall signatures bound to the exports through GetDelegateForFunctionPointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Initialize(uint startup);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Free();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Execute(int command, nint parameters, nint result);
    }
}
