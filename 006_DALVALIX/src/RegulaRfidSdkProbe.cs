/*
 * Checks that the native RFID library loads and enumerates readers, without asking about a
 * document chip. It searches the same list of paths for PasspR40.dll, binds three exports,
 * initializes the SDK, reads the reader count and the current reader, and asks for reader 0 when
 * none is current. SdkLoaded is false only for a non-64-bit process, a missing DLL or one of the
 * caught load exceptions, and ReaderAvailable becomes true once at least one reader is counted.
 * The SDK is freed only if this call initialized it, and a loaded library is unloaded in the
 * finally block.
 */
using System.Runtime.InteropServices;

namespace DALVALIX
{
    /// <summary>
    /// Sonda doar infrastructura SDK a cititorului RFID. Ea confirma incarcarea lui PasspR40.dll
    /// si enumerarea cititoarelor, dar NU confirma cipul din document.
    /// </summary>
    internal static class RegulaRfidSdkProbe
    {
        /// <summary>
        /// Already-done means another caller initialized the SDK, so this call must not free it.
        /// </summary>
        private const uint NoError = 1;
        private const uint AlreadyDone = 2;
        /// <summary>
        /// Command codes passed unchanged to _RFID_ExecuteCommand.
        /// </summary>
        private const int GetDeviceCount = 1;
        private const int GetCurrentDevice = 2;
        private const int SetCurrentDevice = 3;

        /// <summary>
        /// Status is a diagnostic text that carries native codes in hexadecimal and usually the DLL
        /// path.
        /// </summary>
        internal sealed record Result(bool SdkLoaded, bool ReaderAvailable, int ReaderCount, string Status);

        internal static Result Probe()
        {
            if (!Environment.Is64BitProcess)
                return new Result(false, false, 0, "Procesul DalvaLix nu este x64.");

            string appDir = AppContext.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(appDir, "PasspR40.dll"),
                Path.Combine(appDir, "Regula", "PasspR40.dll"),
                Path.Combine(appDir, "NativeDependencies", "Regula", "PasspR40.dll"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                             "Regula", "Document Reader SDK", "PasspR40.dll"),
            };
            string? dll = Array.Find(candidates, File.Exists);
            // The first existing path in the list wins, so an application-local copy shadows the
            // Program Files one.
            if (dll is null) return new Result(false, false, 0, "PasspR40.dll nu a fost gasit in locatiile configurate.");

            nint module = 0;
            RfidFree? free = null;
            // Set only when init returns NoError, and the outer finally reads it to decide whether
            // to call free.
            bool initialized = false;
            try
            {
                module = NativeLibrary.Load(dll);
                var init = Marshal.GetDelegateForFunctionPointer<RfidInitialize>(NativeLibrary.GetExport(module, "_RFID_Initialize"));
                free = Marshal.GetDelegateForFunctionPointer<RfidFree>(NativeLibrary.GetExport(module, "_RFID_Free"));
                var command = Marshal.GetDelegateForFunctionPointer<RfidExecuteCommand>(NativeLibrary.GetExport(module, "_RFID_ExecuteCommand"));

                uint status = init(0);
                // A failed initialize still reports SdkLoaded true, because the library loaded and
                // its exports were bound.
                if (status != NoError && status != AlreadyDone)
                    return new Result(true, false, 0, $"RFID_Initialize=0x{status:X8}; DLL={dll}");
                initialized = status == NoError;

                // This is the shared output buffer, released by the inner finally before the outer
                // one frees the SDK and unloads the library.
                nint result = Marshal.AllocHGlobal(8);
                try
                {
                    Marshal.WriteInt64(result, 0);
                    uint countStatus = command(GetDeviceCount, 0, result);
                    if (countStatus != NoError) return new Result(true, false, 0, $"GetDeviceCount=0x{countStatus:X8}; DLL={dll}");
                    int count = Marshal.ReadInt32(result);
                    // The range check runs before the zero check, so a negative count gets the
                    // invalid-count message.
                    if (count < 0 || count > 128) return new Result(true, false, 0, "SDK a returnat un numar de cititoare invalid.");
                    if (count == 0) return new Result(true, false, 0, $"SDK incarcat, niciun cititor RFID enumerat; DLL={dll}");

                    Marshal.WriteInt64(result, 0);
                    uint current = command(GetCurrentDevice, 0, result);
                    // Once readers are counted, a failure here still reports ReaderAvailable true
                    // along with the count.
                    if (current != NoError)
                        return new Result(true, true, count, $"SDK enumerat {count} cititoare; GetCurrentDevice=0x{current:X8}; DLL={dll}");
                    int index = Marshal.ReadInt32(result);
                    if (index < 0)
                    {
                        // A negative index means no reader is current; SetCurrentDevice with
                        // parameters 0 requests reader 0.
                        uint setStatus = command(SetCurrentDevice, 0, 0);
                        if (setStatus != NoError)
                            return new Result(true, true, count, $"{count} cititoare enumerate, activare cititor 0 esuata: 0x{setStatus:X8}");
                        Marshal.WriteInt64(result, 0);
                        // If this re-read fails, index keeps its negative value and the success
                        // result below reports it unchanged.
                        if (command(GetCurrentDevice, 0, result) == NoError)
                            index = Marshal.ReadInt32(result);
                    }
                    // Reaching this point confirms only the SDK and its readers, which the message
                    // states.
                    return new Result(true, true, count,
                        $"SDK RFID disponibil prin PasspR40.dll; cititoare={count}; index_activ={index}; " +
                        "cipul documentului NU a fost verificat.");
                }
                finally { Marshal.FreeHGlobal(result); }
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException or SEHException or FileLoadException)
            {
                // Only these exception types are caught; any other propagates after the finally
                // block runs.
                return new Result(false, false, 0, $"Eroare incarcare RFID din PasspR40.dll: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Exceptions from _RFID_Free are swallowed so the library is still unloaded.
                if (initialized && free != null) { try { free(); } catch { } }
                if (module != 0) NativeLibrary.Free(module);
            }
        }

        /// <summary>
        /// StdCall signatures matching the three exports bound in Probe.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint RfidInitialize(uint startUpOption);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint RfidFree();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint RfidExecuteCommand(int command, nint parameters, nint result);
    }
}
