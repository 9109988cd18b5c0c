/*
 * Builds and checks a signed environment variable that ties a worker process to the host process
 * that started it. Before starting the worker, the host calls ApplyToWorkerStart with the worker's
 * ProcessStartInfo, which writes "pid|minuteBucket|pathHash|signature" into the worker's
 * environment. The worker calls ValidateWorkerEntry, which parses that value and recomputes the
 * HMAC-SHA256 with the shared key. It then rejects timestamps more than three buckets away. Last,
 * it uses a Toolhelp process snapshot to confirm that its real parent has the stated pid, the host
 * file name, the worker's own directory and the same path hash.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DALVALIX.Protection;

/// <summary>
/// Session token for DalvaLix.RegulaRFID.Worker. Set by DalviVia.exe before starting the worker;
/// the worker refuses to run without a matching signed parent (DalviVia.exe).
/// </summary>
internal static class DalviViaHostSession
{
    public const string EnvironmentVariableName = "DALVIVIA_HOST_SESSION_V1";
    private const string HostExeName = "DalviVia.exe";
    private const string WorkerExeName = "DalvaLix.RegulaRFID.Worker.exe";

    /// <summary>
    /// Host and worker must hold identical key bytes, or every signature check fails.
    /// </summary>
    private static readonly byte[] HmacKey = Encoding.UTF8.GetBytes("REPLACE_WITH_HOST_SESSION_KEY");

    /// <summary>
    /// Mirrors the native PROCESSENTRY32W layout, so field order and the 260-character name buffer
    /// must match the native struct; dwSize is computed from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32First(nint hSnapshot, ref ProcessEntry32 lppe);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(nint hSnapshot, ref ProcessEntry32 lppe);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    private const uint Th32CsSnapProcess = 0x00000002;
    /// <summary>
    /// Returns the parent id recorded in the snapshot for processId, or 0 when the snapshot fails
    /// or no entry matches.
    /// </summary>
    private static int GetParentProcessId(int processId)
    {
        var snap = CreateToolhelp32Snapshot(Th32CsSnapProcess, 0);
        // Treats both a null handle and INVALID_HANDLE_VALUE (-1) as failure.
        if (snap == IntPtr.Zero || snap == new IntPtr(-1))
            return 0;
        try
        {
            // Process32First requires dwSize to be set before the call.
            var pe = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (!Process32First(snap, ref pe))
                return 0;
            do
            {
                if ((int)pe.th32ProcessID == processId)
                    return (int)pe.th32ParentProcessID;
            } while (Process32Next(snap, ref pe));
            return 0;
        }
        finally
        {
            // Runs on every exit, including the early return from inside the loop.
            CloseHandle(snap);
        }
    }

    /// <summary>Called by DalviVia just before starting the worker.</summary>
    public static void ApplyToWorkerStart(ProcessStartInfo psi)
    {
        var hostPid = Environment.ProcessId;
        // Integer division gives the minute bucket, e.g. Unix time 1,700,000,125 s becomes bucket
        // 28,333,335.
        var bucket = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
        var hostPath = (Process.GetCurrentProcess().MainModule?.FileName) ?? AppContext.BaseDirectory;
        var pathHash = ShortPathHash(hostPath);
        var payload = $"{hostPid}|{bucket}|{pathHash}";
        var sig = Sign(payload);
        // Only the child's environment receives the value; the host's own environment is left
        // unchanged.
        psi.Environment[EnvironmentVariableName] = payload + "|" + sig;
    }

    /// <summary>Worker entry — returns false if the session is not valid.</summary>
    public static bool ValidateWorkerEntry()
    {
        var raw = Environment.GetEnvironmentVariable(EnvironmentVariableName);
        if (string.IsNullOrWhiteSpace(raw) || !TryParseSession(raw, out var hostPid, out var bucket, out var pathHash, out var sig))
            return false;
        if (!VerifySignature($"{hostPid}|{bucket}|{pathHash}", sig))
            return false;
        var nowBucket = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
        // Accepts a skew of up to three buckets either way, e.g. signed bucket 100 passes for
        // current buckets 97 through 103.
        if (Math.Abs(nowBucket - bucket) > 3)
            return false;
        // The process walk runs only after the signature and time checks have passed.
        if (!ValidateParentChain(hostPid, pathHash))
            return false;
        return true;
    }

    private static bool TryParseSession(string raw, out int hostPid, out long bucket, out string pathHash, out string sig)
    {
        hostPid = 0;
        bucket = 0;
        pathHash = "";
        sig = "";
        // Splits off the signature at the last pipe, so lastPipe <= 0 rejects both a missing pipe
        // and an empty payload.
        var lastPipe = raw.LastIndexOf('|');
        if (lastPipe <= 0)
            return false;
        sig = raw[(lastPipe + 1)..];
        var payload = raw[..lastPipe];
        var parts = payload.Split('|');
        // The payload must have exactly pid, bucket and hash.
        if (parts.Length != 3)
            return false;
        if (!int.TryParse(parts[0], out hostPid) || !long.TryParse(parts[1], out bucket))
            return false;
        pathHash = parts[2];
        return pathHash.Length > 0;
    }

    private static bool ValidateParentChain(int expectedHostPid, string pathHash)
    {
        var parentPid = GetParentProcessId(Environment.ProcessId);
        // A valid value works only in a process whose actual parent has the stated pid.
        if (parentPid != expectedHostPid)
            return false;
        try
        {
            using var hostProcess = Process.GetProcessById(expectedHostPid);
            var hostFile = hostProcess.MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(hostFile))
                return false;
            if (!hostFile.EndsWith(HostExeName, StringComparison.OrdinalIgnoreCase))
                return false;
            var workerDir = Path.GetFullPath(AppContext.BaseDirectory);
            var hostDir = Path.GetFullPath(Path.GetDirectoryName(hostFile) ?? "");
            // Trimming trailing backslashes lets "C:\App\" match "C:\App", and the worker must sit
            // in the host's directory.
            if (!string.Equals(workerDir.TrimEnd('\\'), hostDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return false;
            var actualHash = ShortPathHash(hostFile);
            // The hash is recomputed from the live host path and compared with the hash in the
            // token.
            return string.Equals(actualHash, pathHash, StringComparison.Ordinal);
        }
        catch
        {
            // GetProcessById throws when the pid no longer exists, and MainModule can throw when
            // the module list cannot be read; both count as rejection.
            return false;
        }
    }

    private static string ShortPathHash(string path)
    {
        // Uppercasing the full path makes paths that differ only in letter case hash the same.
        var full = Path.GetFullPath(path).ToUpperInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(full));
        // Keeps the first 8 bytes of the digest as 16 uppercase hex characters.
        return Convert.ToHexString(bytes, 0, 8);
    }

    private static string Sign(string payload)
    {
        var bytes = new HMACSHA256(HmacKey).ComputeHash(Encoding.UTF8.GetBytes(payload));
        // ToHexString yields 64 uppercase characters, which VerifySignature relies on.
        return Convert.ToHexString(bytes);
    }

    private static bool VerifySignature(string payload, string sigHex)
    {
        if (string.IsNullOrWhiteSpace(sigHex))
            return false;
        var expected = Sign(payload);
        // Uppercasing the incoming signature lets lowercase hex match, and FixedTimeEquals returns
        // false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(sigHex.ToUpperInvariant()));
    }
}
