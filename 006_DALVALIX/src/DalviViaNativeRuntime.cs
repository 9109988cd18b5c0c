using System.IO;

namespace DALVALIX;

/// <summary>
/// Încarcă din timp SDK-ul Regula (PasspR40.dll) din folderul în care este instalat, ca apelurile DllImport ale
/// scanerului să îl găsească și în subfolderele Regula.
/// </summary>
internal static class DalviViaNativeRuntime
{
    public static void Warmup()
    {
        if (Program.cfgScan?.ScanModel != 6) return;
        string app = AppContext.BaseDirectory;
        foreach (string dll in new[] { Path.Combine(app, "PasspR40.dll"), Path.Combine(app, "Regula", "PasspR40.dll"), Path.Combine(app, "NativeDependencies", "Regula", "PasspR40.dll") })
        {
            if (!File.Exists(dll)) continue;
            try
            {
                NativeLibrary.Load(dll);
                Console.WriteLine("REGULA SDK: " + dll);
            }
            catch (Exception ex)
            {
                Console.WriteLine("REGULA SDK: " + ex.Message);
            }
            return;
        }
    }
}
