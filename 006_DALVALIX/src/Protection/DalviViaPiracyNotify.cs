using System;
using System.IO;
using System.Threading.Tasks;
using GarmeRa;

namespace DALVALIX.Protection;

/// <summary>
/// Raportul de incident (pornire fără licență validă): către serverul de licențiere din image.dat, apoi către serverul
/// de rezervă; când niciunul nu îl primește, în jurnal (incident.log) se scrie doar că a rămas netrimis.
/// </summary>
internal static class DalviViaPiracyNotify
{
    private const string LogFile = "incident.log";

    /// <summary>
    /// Completează MAC-ul și seria HDD din datele mașinii când raportul nu le are. Infrigement este struct: se
    /// completează raportul pe care îl trimite programul (Program.infrg).
    /// </summary>
    public static void EnsureHardwareIds(Licensing.Infrigement report, Licensing licensing)
    {
        if (string.IsNullOrWhiteSpace(report.macaddr)) Program.infrg.macaddr = licensing.localLicense.macaddr;
        if (string.IsNullOrWhiteSpace(report.hddsn)) Program.infrg.hddsn = licensing.localLicense.hddsn;
    }

    public static async Task TrySendToLicenseServersAsync(Licensing.Infrigement report, string appName, string imageFile,
        string serverLink, Func<string, string, string, string> decode, Func<string, string> backupServer,
        Func<string> frnlAccess, Func<string> l2cAccess)
    {
        string server = string.IsNullOrWhiteSpace(serverLink) ? ServerFromImage(appName, imageFile, decode, frnlAccess, l2cAccess) : serverLink;
        if (string.IsNullOrWhiteSpace(server))
        {
            Log($"Raport incident netrimis: adresa serverului de licențiere lipsește ({imageFile}).");
            return;
        }
        if (Delivered(await Licensing.SendData(report, server)))
            return;
        string backup;
        try { backup = backupServer(server); }
        catch (Exception) { backup = null; }
        if (backup != null && Delivered(await Licensing.SendData(report, backup)))
            return;
        Log($"Raport incident netrimis: serverele {server} și {backup} nu răspund.");
    }

    public static void Log(string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
        Console.WriteLine(line);
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, LogFile), line + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>SendData dă -12 (răspuns de eroare) sau -13 (server inaccesibil) când raportul nu a ajuns.</summary>
    private static bool Delivered(int result) => result != -12 && result != -13;

    /// <summary>Adresa serverului din image.dat, decodată cu cheia certificatului FRNL sau L2C.</summary>
    private static string ServerFromImage(string appName, string imageFile, Func<string, string, string, string> decode,
        Func<string> frnlAccess, Func<string> l2cAccess)
    {
        if (!File.Exists(imageFile))
            return null;
        foreach (Func<string> access in new[] { frnlAccess, l2cAccess })
        {
            try
            {
                string text = decode(access(), imageFile, appName);
                // Un text de 3 caractere este codul de eroare al decodării.
                if (!string.IsNullOrWhiteSpace(text) && text.Length != 3)
                    return text.Split('|')[0].Trim();
            }
            catch (Exception)
            {
            }
        }
        return null;
    }
}
