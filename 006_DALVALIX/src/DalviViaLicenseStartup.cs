using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarmeRa;

namespace DALVALIX;

/// <summary>
/// Decizia de pornire: fără certificat și fără fișiere de licență în folderul programului, programul nu pornește.
/// </summary>
internal static class DalviViaLicenseStartup
{
    /// <summary>Fișierele pe care le lasă înregistrarea licenței în folderul programului.</summary>
    private static readonly string[] LicenseArtifacts = { "certificate.crt", "certificate.pfx", "publickey.pem", "image.dat", "load.dat" };

    /// <summary>Raportează pornirea fără licență (setat de Main).</summary>
    public static Func<Task> PiracyReporter { get; set; }

    /// <summary>Stadiul licenței din certificate.crt; false când certificatul lipsește sau nu se poate citi.</summary>
    public static bool TryReadLicenseStatus(Licensing licensing, out int status)
    {
        try
        {
            status = Licensing.LicenseStatus();
            return true;
        }
        catch (Exception)
        {
            status = -1;
            return false;
        }
    }

    /// <summary>true dacă în folderul programului există măcar un fișier de licență.</summary>
    public static bool HasAnyLicenseArtifactInAppFolder()
    {
        foreach (string file in LicenseArtifacts)
        {
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, file)))
                return true;
        }
        return false;
    }

    /// <summary>Raportează incidentul, anunță utilizatorul și închide programul.</summary>
    public static void ShowUnlicensedAndExit(string detail)
    {
        try
        {
            PiracyReporter?.Invoke().Wait(TimeSpan.FromSeconds(15));
        }
        catch (Exception)
        {
        }
        MessageBox.Show("Programul nu este licențiat pe acest calculator. Err: -6\nLuați legătura cu dezvoltatorul." +
            (string.IsNullOrWhiteSpace(detail) ? "" : "\n" + detail),
            "Licență inexistentă", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Environment.Exit(-6);
    }
}
