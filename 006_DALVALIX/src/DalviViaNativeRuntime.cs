using System.IO;
using System.Runtime.InteropServices;

namespace DALVALIX;

/// <summary>
/// Încarcă din timp SDK-ul Regula (PasspR40.dll) din folderul în care este instalat, ca apelurile DllImport ale
/// scanerului să îl găsească și în subfolderele Regula. Pentru Torvinix, în afara Windows, motorul Magick.NET (portretele
/// JPEG 2000 din cip) se încarcă după GDI+ și cu simbolurile lui (RTLD_NOW | RTLD_DEEPBIND), ca GLib-ul lui să nu se
/// lovească de cel al sistemului, încărcat de libgdiplus.
/// </summary>
internal static class DalviViaNativeRuntime
{
    public static void Warmup()
    {
        string app = AppContext.BaseDirectory;
        if (Environment.OSVersion.Platform != PlatformID.Win32NT && Program.cfgScan?.ScanModel == TorvinixScanner.ScanModel)
        {
            new Bitmap(1, 1).Dispose();
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            NativeLibrary.Load(Path.Combine(app, $"libMagick.Native-Q8-{arch}.dll.so"), 0x2 | 0x8);
        }
        if (Program.cfgScan?.ScanModel != 6) return;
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
