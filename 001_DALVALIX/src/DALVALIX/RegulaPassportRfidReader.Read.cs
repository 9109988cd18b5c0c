using System.Runtime.InteropServices;
using nint = System.IntPtr;

namespace DALVALIX;

internal static partial class RegulaPassportRfidReader
{
    /// <summary>
    /// Pașaport: cheia BAC din MRZ TD-3, DG1, apoi portretul DG2 (prin TryRecoverPassportDg2Portrait).
    /// </summary>
    internal static Result ReadDg1(string mrzXml, int readerIndex)
    {
        if (!TryGetBacMrzLine(mrzXml, out var line, out var mrzDiagnostic))
        {
            return EarlyFailure("MRZ", "MRZ TD-3 pentru cheia BAC lipsa; " + mrzDiagnostic);
        }

        return WithRfidSdk(readerIndex, (execute, checkResult, presencePtr, reader, diagnostic) =>
        {
            var mrzPtr = Marshal.StringToHGlobalAnsi(line);
            var resultListPtr = Marshal.AllocHGlobal(nint.Size);
            try
            {
                var code = SetCryptKeyWithRetry(execute, mrzPtr);
                if (code is not (Ok or Already))
                {
                    return Failure("BAC", $"{diagnostic}; SetCryptKey=0x{code:X8}");
                }

                code = ReadDg1WithPresenceRetry(execute, resultListPtr, presencePtr);
                var list = Marshal.ReadIntPtr(resultListPtr);
                if (code != Ok || list == nint.Zero)
                {
                    return Failure("READ_DG1", $"{diagnostic}; DG1=0x{code:X8}");
                }

                var fields = ReadSdkTextDg1(list, PassportDg1, out var textDiagnostic);
                if (!fields.ContainsKey(8) || !fields.ContainsKey(2))
                {
                    return Failure("PARSE_DG1", $"{diagnostic}; {textDiagnostic}");
                }

                var dg2 = TryRecoverPassportDg2Portrait(execute, presencePtr, mrzPtr, resultListPtr, out var mime,
                    out var portraitDiagnostic);
                return new Result(true, "PASSPORT_CHIP",
                    $"PASSPORT RFID; {diagnostic}; {textDiagnostic}; DG2={portraitDiagnostic}", fields)
                {
                    PortraitBase64 = dg2 == null ? null : Convert.ToBase64String(dg2),
                    PortraitMime = dg2 == null ? null : mime
                };
            }
            finally
            {
                Marshal.FreeHGlobal(resultListPtr);
                Marshal.ZeroFreeGlobalAllocAnsi(mrzPtr);
            }
        });
    }

    /// <summary>
    /// CEI: sesiune PACE cu CAN (MRZ TD-1 ca rezervă), DG1, DG11-13 ca ExtraFields și portretul DG2.
    /// </summary>
    internal static Result ReadEidDg1(string mrzXml, string? td1Key, string? pin, string? can, int readerIndex)
    {
        if (string.IsNullOrWhiteSpace(can))
        {
            return EarlyFailure("NEED_CAN", "CAN CEI lipsa (6 cifre).");
        }

        var mrzFallback = !string.IsNullOrEmpty(td1Key) ? td1Key : TryGetTd1MrzKey(mrzXml, out var key) ? key : "";
        return WithRfidSdk(readerIndex, (execute, checkResult, presencePtr, reader, diagnostic) =>
        {
            var session = nint.Zero;
            try
            {
                var code = TryEidSessionPaceCan(execute, can, mrzFallback, out var sessionDiagnostic, out session);
                if (code != Ok)
                {
                    return Failure("PACE", $"{diagnostic}; {sessionDiagnostic}; PACE=0x{code:X8}");
                }

                return ReadEmrtdInSession(execute, checkResult, session, reader, $"{diagnostic}; {sessionDiagnostic}");
            }
            finally
            {
                if (session != nint.Zero)
                {
                    execute(CmdSessionClose, nint.Zero, session);
                }

                ReleaseSessionSecrets();
            }
        });
    }

    private delegate Result ChipRead(Execute execute, CheckResult checkResult, nint presencePtr, int reader, string diagnostic);

    /// <summary>
    /// Încarcă PasspR40.dll ca RegulaRfidChipDetector, inițializează, așteaptă cipul pe cititor, citește, eliberează.
    /// </summary>
    private static Result WithRfidSdk(int readerIndex, ChipRead read)
    {
        if (!Environment.Is64BitProcess)
        {
            return Failure("SDK", "Procesul nu ruleaza x64.");
        }

        var app = AppContext.BaseDirectory;
        string[] candidates =
        {
            Path.Combine(app, "PasspR40.dll"), Path.Combine(app, "Regula", "PasspR40.dll"),
            Path.Combine(app, "NativeDependencies", "Regula", "PasspR40.dll"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Regula",
                "Document Reader SDK", "PasspR40.dll")
        };
        var dll = Array.Find(candidates, File.Exists);
        if (dll is null)
        {
            return Failure("SDK", "PasspR40.dll indisponibil.");
        }

        nint module = nint.Zero, ptr = nint.Zero;
        Free? free = null;
        Execute? execute = null;
        var initialized = false;
        try
        {
            module = NativeLibrary.Load(dll);
            var initialize = Marshal.GetDelegateForFunctionPointer<Initialize>(NativeLibrary.GetExport(module, "_RFID_Initialize"));
            free = Marshal.GetDelegateForFunctionPointer<Free>(NativeLibrary.GetExport(module, "_RFID_Free"));
            execute = Marshal.GetDelegateForFunctionPointer<Execute>(NativeLibrary.GetExport(module, "_RFID_ExecuteCommand"));
            var checkResult = Marshal.GetDelegateForFunctionPointer<CheckResult>(NativeLibrary.GetExport(module, "_RFID_CheckResult"));
            var code = initialize(0);
            if (code is not (Ok or Already))
            {
                return Failure("SDK", $"RFID_Initialize=0x{code:X8}");
            }

            initialized = code == Ok;
            ptr = Marshal.AllocHGlobal(8);
            Marshal.WriteInt64(ptr, 0);
            code = execute(GetCount, nint.Zero, ptr);
            var count = Marshal.ReadInt32(ptr);
            if (code != Ok || count is < 1 or > 128)
            {
                return Failure("NO_READER", $"GetDeviceCount=0x{code:X8}; count={count}");
            }

            if (!TryWaitForDocumentChip(execute, ptr, count, readerIndex, out var reader, out var diagnostic, out code))
            {
                return Failure("NO_CHIP", $"0x{code:X8}; {diagnostic}");
            }

            return read(execute, checkResult, ptr, reader, diagnostic);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException
                                       or SEHException or FileLoadException)
        {
            return Failure("SDK", $"RFID SDK: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (execute != null)
            {
                try { execute(DocumentDone, nint.Zero, nint.Zero); } catch { }
            }

            if (ptr != nint.Zero)
            {
                Marshal.FreeHGlobal(ptr);
            }

            if (initialized && free != null)
            {
                try { free(); } catch { }
            }

            if (module != nint.Zero)
            {
                NativeLibrary.Free(module);
            }
        }
    }
}
