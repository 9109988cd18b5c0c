/*
 * Builds the start info for the RFID worker executable beside the program, with no window and
 * standard input and output redirected (output read as UTF-8); the host session then adds its own
 * settings.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using DALVALIX.Protection;

namespace DALVALIX;

/// <summary>Pornirea worker-ului RFID (DalvaLix.RegulaRFID.Worker.exe, alături de program).</summary>
internal static class RegulaRfidWorkerLaunch
{
    private const string WorkerExeName = "DalvaLix.RegulaRFID.Worker.exe";

    public static bool TryCreateStartInfo(out ProcessStartInfo psi, out string diag)
    {
        string path = Path.Combine(AppContext.BaseDirectory, WorkerExeName);
        // A missing exe gives false, a null psi and a message in diag; on success diag is empty.
        if (!File.Exists(path))
        {
            psi = null;
            diag = $"Worker RFID lipsa: {path}";
            return false;
        }
        psi = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        DalviViaHostSession.ApplyToWorkerStart(psi);
        diag = "";
        return true;
    }
}
