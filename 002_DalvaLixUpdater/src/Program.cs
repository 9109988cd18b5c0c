/*
 * Starts either the updater window or a two-stage uninstall, and takes the release version from
 * the single embedded update archive. With --uninstall the user confirms twice; the executable is
 * then copied to the temp folder and that copy is started elevated with --uninstall-worker and the
 * install directory, so Updater.Uninstall runs from outside that directory. ReleasePackage parses
 * the resource name once, lazily, and its display and registry-key strings all come from that
 * version.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.InteropServices;
namespace DalvaLixUpdater;
static class Program
{
 [STAThread]
 static void Main(string[] args)
 {
  ApplicationConfiguration.Initialize();
  if(args.Length > 0 && args[0]=="--uninstall")
  {if(MessageBox.Show($"Dezinstalați DalvaLix {ReleasePackage.DisplayWithV}?","DalvaLix",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
   if(MessageBox.Show("ATENTIE: Dezinstalarea completa sterge definitiv aplicatia, setarile, licentele si certificatele din directorul DalvaLix. Nu exista recuperare automata. Continuati?","Confirmare stergere definitiva",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
   string copy=Path.Combine(Path.GetTempPath(),$"DalvaLixUninstall_{Guid.NewGuid():N}.exe");
   File.Copy(Environment.ProcessPath!,copy);
   try{Process.Start(new ProcessStartInfo(copy){Arguments="--uninstall-worker \""+AppContext.BaseDirectory.TrimEnd('\\')+"\"",UseShellExecute=true,Verb="runas"});}
   catch(System.ComponentModel.Win32Exception ex){File.Delete(copy);if(ex.NativeErrorCode!=1223)MessageBox.Show(ex.Message,"Dezinstalare eșuată");}
   return;
  }
  if(args.Length > 1 && args[0]=="--uninstall-worker")
  {try{Updater.Uninstall(args[1]);}catch(Exception ex){MessageBox.Show(ex.Message,"Dezinstalare eșuată");}finally{Updater.ScheduleDeleteOnReboot(Environment.ProcessPath!);}return;}
  Application.Run(new UpdaterForm());
 }
}
public static class ReleasePackage
{
 private static readonly Lazy<(string Name,string FileName,Version Version)> LazyInfo=new(() =>
 {
  var candidates=Assembly.GetExecutingAssembly().GetManifestResourceNames()
   .Select(name=>new{Name=name,Match=Regex.Match(name,@"(?:^|\.)updatev(?<digits>\d{3,})\.zip$",RegexOptions.IgnoreCase)})
   .Where(x=>x.Match.Success).ToArray();
  if(candidates.Length!=1) throw new InvalidDataException("Pachet offline invalid: este necesară exact o arhivă Payload/updatevNNN.zip inclusă în executabil.");
  var digits=candidates[0].Match.Groups["digits"].Value;
  // The last two digits are the minor version and the rest the major, which must be at least 1:
  // updatev305.zip gives 3.5, which DisplayVersion shows as 3.05; the regex's three-digit minimum
  // guarantees a major part.
  if(!int.TryParse(digits[..^2],out int major) || major<1 || !int.TryParse(digits[^2..],out int minor)) throw new InvalidDataException("Versiunea arhivei offline este invalidă.");
  return(candidates[0].Name,$"updatev{digits}.zip",new Version(major,minor));
 });
 public static string ResourceName=>LazyInfo.Value.Name;
 public static string FileName=>LazyInfo.Value.FileName;
 public static Version Version=>LazyInfo.Value.Version;
 public static string DisplayVersion=>$"{Version.Major}.{Version.Minor:00}";
 public static string DisplayWithV=>"v"+DisplayVersion;
 public static string RegistryKeyName=>"DalvaLix_"+DisplayVersion;
}

public sealed class UpdaterSettings
 {
 }public sealed record InstalledApp(RegistryHive Hive,RegistryView View,string SubKeyName,string DisplayName,string Version,string InstallPath);
