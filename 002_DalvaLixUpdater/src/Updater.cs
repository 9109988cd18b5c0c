/*
 * Installs a release zip embedded in the running assembly, either fresh or over one older
 * registered installation, and can later uninstall it. Detect scans the Windows Uninstall registry
 * keys in both hives and both views. It returns one qualifying older installation or null, and
 * RunAsync takes that value. RunAsync audits the old install, extracts into a sibling staging
 * folder and moves the old folder aside as a backup. It then moves staging into place, carries
 * protected configuration files over with hash checks, copies the running executable in as the
 * uninstaller and writes a new registry entry, rolling back on failure. Uninstall validates the
 * folder and its registry entry, refuses on links, then deletes the folder, matching desktop
 * shortcuts and the entry.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace DalvaLixUpdater;

public static class Updater
{
    /// <summary>
    /// Configuration files an existing installation must hold exactly once. They are hashed, moved
    /// into the new tree and verified.
    /// </summary>
    private static readonly string[] RequiredProtected = ["publickey.pem","certificate.crt","certificate.pfx","image.dat","settings.ini"];
    /// <summary>
    /// May be absent, but is still rejected if it appears more than once.
    /// </summary>
    private static readonly string[] OptionalProtected = ["netsettings.ini"];
    /// <summary>
    /// Union used by the extraction filter, the backup scan and the installed-files list, so
    /// package copies of these names never reach the install folder.
    /// </summary>
    private static readonly string[] Protected = RequiredProtected.Concat(OptionalProtected).ToArray();
    private static readonly StringComparison PathCmp = StringComparison.OrdinalIgnoreCase;
    /// <summary>
    /// Only these final folder names are accepted for migration or uninstall, and only under a
    /// parent folder with the expected name.
    /// </summary>
    private static readonly string[] AllowedLegacyFolders = ["DalvaLix", "DalviVia"];
    /// <summary>
    /// Tried in this order before falling back to scanning all top-level executables.
    /// </summary>
    private static readonly string[] KnownAppExeNames = ["DalvaLix.exe", "DalviVia.exe", "IDScaner.exe"];
    private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string? replacement, int flags);
    /// <summary>
    /// Registry subkey name and version of the release built into this updater. Target is the upper
    /// bound Detect compares against.
    /// </summary>
    private static string NewEntry => ReleasePackage.RegistryKeyName;
    private static Version Target => ReleasePackage.Version;

    /// <summary>
    /// Finds the application executable in folder. It first tries the registry DisplayIcon of app,
    /// then the known names, then a single unambiguous .exe. It throws rather than guess, so
    /// callers can use it as a validity check.
    /// </summary>
    private static string ResolveMainExecutable(string folder, InstalledApp? app = null)
    {
        folder = Canon(folder);
        if (app is not null)
        {
            using var b = RegistryKey.OpenBaseKey(app.Hive, app.View);
            using var k = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + app.SubKeyName);
            string icon = (k?.GetValue("DisplayIcon") as string ?? "").Trim();
            // Accepts a quoted or unquoted .exe path with an optional icon index. For example,
            // "\"C:\\P\\a.exe\",-1" captures C:\P\a.exe in group p.
            var m = Regex.Match(icon, @"^""(?<p>[^""]+\.exe)""(?:,\s*-?\d+)?$|^(?<p>[^,]+\.exe)(?:,\s*-?\d+)?$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string full = Path.GetFullPath(m.Groups["p"].Value.Trim());
                // The icon target is used only if it lies strictly inside folder, exists, and does
                // not look like an uninstaller.
                if (Below(full, folder) && File.Exists(full) && !Path.GetFileName(full).Contains("uninstall", StringComparison.OrdinalIgnoreCase)) return full;
            }
        }
        foreach (string name in KnownAppExeNames)
        {
            string candidate = Path.Combine(folder, name);
            if (File.Exists(candidate)) return candidate;
        }
        // Installer-like names are excluded by substring, so "MyUpdater.exe" and "unins000.exe"
        // are both dropped.
        var files = Directory.EnumerateFiles(folder, "*.exe", SearchOption.TopDirectoryOnly)
            .Where(file => !Regex.IsMatch(Path.GetFileName(file), @"(?:unins|uninstall|setup|updat|repair|remove)", RegexOptions.IgnoreCase)).ToArray();
        // Exactly one remaining candidate is required. Zero and several both throw, with different
        // messages.
        return files.Length == 1 ? files[0] : throw new InvalidOperationException(files.Length == 0
            ? "Nu am gasit executabilul aplicatiei in directorul identificat."
            : "Mai multe executabile candidate; identificarea aplicatiei este ambigua. Instalarea a fost oprita.");
    }
    /// <summary>
    /// Normalises a path for comparison. It trims whitespace and surrounding quotes, expands
    /// environment variables, makes the path absolute and removes one trailing separator. For
    /// example, " \"%TEMP%\\x\\\" " becomes the full temp path plus "\x".
    /// </summary>
    private static string Canon(string path) => Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))).TrimEnd(Path.DirectorySeparatorChar);
    private static bool SamePath(string a, string b) => string.Equals(Canon(a), Canon(b), PathCmp);
    /// <summary>
    /// Strict descendant test. Appending the separator stops "...\App2" matching root "...\App",
    /// and makes a path equal to root return false, which is why callers pair it with SamePath.
    /// </summary>
    private static bool Below(string candidate, string root)
    {
        return Canon(candidate).StartsWith(Canon(root)+Path.DirectorySeparatorChar, PathCmp);
    }

    /// <summary>
    /// Returns the single older installation eligible for migration, or null when there is none. It
    /// throws when the release or a newer one is already registered, or when several candidates
    /// exist.
    /// </summary>
    public static InstalledApp? Detect()
    {
        var found = new List<InstalledApp>();
        foreach (var hive in new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser})
            foreach (var view in new[]{RegistryView.Registry64,RegistryView.Registry32})
            {
                using var b = RegistryKey.OpenBaseKey(hive,view);
                using var root = b.OpenSubKey(UninstallRoot);
                if (root is null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    using var key = root.OpenSubKey(name);
                    if (key is null) continue;
                    string display = key.GetValue("DisplayName") as string ?? "";
                    // Display name must start with the scanner name, optionally with whitespace
                    // between the words.
                    if (!Regex.IsMatch(display,@"^ID\s*Scanner(?:\b|$)",RegexOptions.IgnoreCase)) continue;
                    string version = (key.GetValue("DisplayVersion") as string ?? "").Trim().TrimStart('v','V');
                    // A leading "v" is stripped first. Unparseable versions, versions at or above
                    // Target, and major versions below 3 are skipped.
                    if(!Version.TryParse(version,out var v) || v>=Target || v.Major<3) continue;
                    string location=key.GetValue("InstallLocation") as string ?? "";
                    if(string.IsNullOrWhiteSpace(location) || !Directory.Exists(location)) continue;
                    string canon=Canon(location);
                    // The install location must exist and sit inside one of the Program Files
                    // folders. Other locations are silently ignored.
                    if(!Below(canon,Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) && !Below(canon,Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))) continue;
                    found.Add(new InstalledApp(hive,view,name,display,version,canon));
                }
            }

        // Second pass ignores location. Any matching entry at or above Target throws, so the
        // updater never reinstalls or downgrades.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var b = RegistryKey.OpenBaseKey(hive, view);
                using var root = b.OpenSubKey(UninstallRoot);
                if (root is null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    using var key = root.OpenSubKey(name);
                    string display = key?.GetValue("DisplayName") as string ?? "";
                    if (!Regex.IsMatch(display, @"^ID\s*Scanner(?:\b|$)", RegexOptions.IgnoreCase)) continue;
                    string installed = (key?.GetValue("DisplayVersion") as string ?? "").Trim().TrimStart('v', 'V');
                    if (Version.TryParse(installed, out var installedVersion) && installedVersion >= Target)
                        throw new InvalidOperationException($"DalvaLix {installedVersion} este deja înregistrat în Windows. Installerul offline {ReleasePackage.DisplayWithV} nu execută downgrade/reinstalare.");
                }
            }

        // The 64-bit and 32-bit views of the current-user hive collapse to one key for
        // deduplication. LocalMachine views stay distinct, so the same subkey seen through both
        // machine views still counts twice.
        var apps = found.DistinctBy(x=>(x.Hive,x.Hive==RegistryHive.CurrentUser?RegistryView.Default:x.View,x.SubKeyName)).ToArray();
        // Several candidates block migration. An empty result yields null, which RunAsync treats
        // as a fresh install.
        if(apps.Length>1) throw new InvalidOperationException("Mai multe instalări DalvaLix găsite. Migrarea automată este blocată până la clarificare.");
        return apps.SingleOrDefault();
    }

    /// <summary>
    /// Installs the embedded release and returns the full path of the installed main executable.
    /// Progress is reported at 25, 45, 55 and 100.
    /// </summary>
    public static async Task<string> RunAsync(InstalledApp? app, UpdaterSettings settings, IProgress<string> log, IProgress<int> progress)
    {
        // With no detected app, the default target is the application folder under Program Files.
        string install = Canon(app?.InstallPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"SolmeMex","DalvaLix"));
        // The updater's own folder must not be the target or lie inside it, because the target
        // folder is moved and replaced.
        if (Below(AppContext.BaseDirectory, install) || SamePath(AppContext.BaseDirectory, install)) throw new InvalidOperationException("Updaterul trebuie lansat din afara directorului DalvaLix.");
        // An existing install whose executable name matches a running process blocks the update.
        if (app is not null && Directory.Exists(install) && IsRunning(ResolveMainExecutable(install, app))) throw new InvalidOperationException("Închideți DalvaLix înainte de actualizare.");
        string parent = Directory.GetParent(install)!.FullName; Directory.CreateDirectory(parent);
        // A fresh install may only reuse an empty folder, which is removed again before staging
        // moves in.
        if (app is null && Directory.Exists(install) && Directory.EnumerateFileSystemEntries(install).Any()) throw new InvalidOperationException("Există un director DalvaLix fără instalare înregistrată; intervenție manuală necesară.");
        log.Report("Verificări preliminare ale instalării...");
        if (app is not null) LegacyAudit(app, log);
        log.Report("Verificările preliminare au trecut.");
        // Stage and backup are siblings of the target under one random suffix, so Directory.Move
        // stays on one volume and parallel runs cannot collide.
        string guid = Guid.NewGuid().ToString("N");
        string stage = Path.Combine(parent, ".DalvaLix_stage_" + guid), backup = Path.Combine(parent, ".DalvaLix_backup_" + guid);
        string temp = Path.Combine(Path.GetTempPath(), "DalvaLixUpdater_"+guid), zip = Path.Combine(temp,ReleasePackage.FileName);
        // backedUp, moved and registered record how far the swap got, and the rollback handler
        // checks them. backedFiles maps each protected file's relative path to its hash.
        bool backedUp=false,moved=false,registered=false; string? mainExePath=null; var backedFiles=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Stage and temp are deleted in the finally block whatever happens. A failed deletion
            // there is ignored.
            Directory.CreateDirectory(temp); Directory.CreateDirectory(stage);
            using (var rs=Assembly.GetExecutingAssembly().GetManifestResourceStream(ReleasePackage.ResourceName) ?? throw new InvalidDataException("Resursa ZIP lipsește. Rulați build-release.ps1."))
            using (var fs=File.Create(zip)) { await rs.CopyToAsync(fs); if(fs.Length>12_000_000_000L) throw new InvalidDataException("Pachetul depășește 12 GB."); }
            progress.Report(25); ExtractSafely(zip, stage, log);
            // The executable is resolved in staging without registry data. Its relative path gives
            // both the returned path and the DisplayIcon.
            string exe=ResolveMainExecutable(stage);
            string exeRel=Path.GetRelativePath(stage,exe);
            mainExePath=Path.Combine(install,exeRel);
            progress.Report(45);
            if(app is not null)
            {
                // Protected names are searched in every subfolder of the old install, not only at
                // the top level.
                var existing=Directory.EnumerateFiles(install,"*",SearchOption.AllDirectories).Where(p=>Protected.Contains(Path.GetFileName(p),StringComparer.OrdinalIgnoreCase)).ToList();
                foreach(string name in Protected)
                {
                    var matches=existing.Where(p=>Path.GetFileName(p).Equals(name,StringComparison.OrdinalIgnoreCase)).ToArray();
                    // A required name found zero times, or any name found more than once, aborts
                    // before anything is moved.
                    if(matches.Length>1 || (RequiredProtected.Contains(name,StringComparer.OrdinalIgnoreCase) && matches.Length==0)) throw new InvalidDataException("Verificarea configurației instalate nu a reușit.");
                    if(matches.Length==0) continue;
                    string rel=Path.GetRelativePath(install,matches[0]);
                    // Stores the relative path with the SHA-256 hex of the original, so the copy
                    // can be checked after it is moved.
                    backedFiles.Add(rel,await HashAsync(matches[0]));
                }
            }
            log.Report("Verificarea configurației locale a fost finalizată.");
            progress.Report(55);
            // Migration moves the whole old folder to backup. A fresh install deletes the empty
            // folder non-recursively so the stage can take its name.
            if(app is not null) { Directory.Move(install,backup); backedUp=true; } else if(Directory.Exists(install)) Directory.Delete(install);
            // If anything below throws, the handler deletes the new registry entry if it was
            // written. It moves protected files back into backup, renames the new folder to a
            // ".DalvaLix_failed_" sibling, moves backup back into place and rethrows.
            try
            {
                Directory.Move(stage,install); moved=true;
                // Each protected file is moved, not copied, from backup to the same relative path
                // and re-hashed. A mismatch triggers the rollback.
                foreach(var (rel,hash) in backedFiles){ string src=Path.Combine(backup,rel), dst=Path.Combine(install,rel); Directory.CreateDirectory(Path.GetDirectoryName(dst)!); File.Move(src,dst); if(!string.Equals(await HashAsync(dst),hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Verificarea integrității instalării nu a reușit."); }
                if(File.Exists(Path.Combine(install,"DalvaLixUninstall.exe"))) throw new InvalidDataException("Pachetul nu trebuie să conțină DalvaLixUninstall.exe.");
                // The running updater executable becomes the uninstaller that the new registry
                // UninstallString calls with --uninstall. Overwrite is off.
                File.Copy(Environment.ProcessPath!,Path.Combine(install,"DalvaLixUninstall.exe"),false);
                // The file list is built before it is written, so it names the uninstaller but not
                // itself. Protected files are left out, and entries are relative paths sorted
                // case-insensitively.
                string[] rels=Directory.EnumerateFiles(install,"*",SearchOption.AllDirectories).Select(file=>Path.GetRelativePath(install,file)).Where(rel=>!Protected.Contains(Path.GetFileName(rel),StringComparer.OrdinalIgnoreCase)).OrderBy(rel=>rel,StringComparer.OrdinalIgnoreCase).ToArray();
                File.WriteAllLines(Path.Combine(install,"updater-installed-files.txt"),rels);
                // The old uninstall key is exported into the backup folder before Register deletes
                // it. A failed export throws inside this try and rolls back.
                if(app is not null) ExportLegacyRegistry(app,backup,log);
                Register(app, install, exeRel); registered=true; log.Report($"Installed apps actualizat: DalvaLix {ReleasePackage.DisplayWithV}.");
            }
            catch{ if(registered) RemoveNewEntry(app?.Hive ?? RegistryHive.LocalMachine,app?.View ?? RegistryView.Registry64,install); if(moved&&Directory.Exists(install)){ if(backedUp&&Directory.Exists(backup)) { foreach(string rel in backedFiles.Keys){string dst=Path.Combine(install,rel),src=Path.Combine(backup,rel); if(File.Exists(dst)&&!File.Exists(src)) { Directory.CreateDirectory(Path.GetDirectoryName(src)!); File.Move(dst,src);} } } string failed=Path.Combine(parent,".DalvaLix_failed_"+guid); Directory.Move(install,failed); } if(Directory.Exists(backup)) Directory.Move(backup,install); throw; }
            // Once the new install is live, a failed backup deletion is only reported and does not
            // fail the run.
            if(backedUp && Directory.Exists(backup)) { try { Directory.Delete(backup,true); log.Report("Curățarea versiunii anterioare a fost finalizată."); } catch(Exception ex){ log.Report($"Actualizarea este reușită, dar curățarea backupului a eșuat: {ex.GetType().Name}. Verificați permisiunile și fișierele blocate."); } }
            // Confirms the path computed from staging still exists after the move.
            if(mainExePath is null || !File.Exists(mainExePath)) throw new InvalidOperationException("Instalarea este finalizată, dar executabilul principal nu este disponibil.");
            progress.Report(100); return mainExePath;
        }
        finally{ try{if(Directory.Exists(stage))Directory.Delete(stage,true);}catch{} try{if(Directory.Exists(temp))Directory.Delete(temp,true);}catch{} }
    }

    /// <summary>
    /// Matches by file name without extension against every running process, whatever its path. If
    /// the lookup itself fails, it reports running so callers refuse to continue.
    /// </summary>
    private static bool IsRunning(string file){ try{return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file)).Any();}catch{return true;}}
    /// <summary>
    /// Extracts archive into destination and rejects unsafe or oversized content. Files with
    /// protected, uninstaller or file-list names are skipped rather than written.
    /// </summary>
    private static void ExtractSafely(string archive,string destination,IProgress<string> log)
    {
        // More than 30,000 entries are refused. seen holds full target paths case-insensitively.
        using var zip=ZipFile.OpenRead(archive); if(zip.Entries.Count>30000) throw new InvalidDataException("Prea multe intrări ZIP."); long total=0; var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var entry in zip.Entries)
        {
            // Forward slashes become backslashes. Drive colons, rooted names and "." or ".."
            // segments throw, so "a/../b" fails before any path is built.
            string name=entry.FullName.Replace('/','\\'); if(name.Contains(':')||name.StartsWith('\\')||name.Split('\\').Any(p=>p==".."||p==".")) throw new InvalidDataException("Cale ZIP nesigură: "+name);
            // Names ending in a separator are directories. The upper 16 bits of ExternalAttributes
            // carry the Unix mode, and a symbolic-link file type is refused.
            bool directory=name.EndsWith('\\'); if(string.IsNullOrWhiteSpace(name)) continue; if(((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("Symlink interzis.");
            string last=Path.GetFileName(name.TrimEnd('\\')); if(!directory && (Protected.Contains(last,StringComparer.OrdinalIgnoreCase) || last.Equals("DalvaLixUninstall.exe",StringComparison.OrdinalIgnoreCase) || last.Equals("updater-installed-files.txt",StringComparison.OrdinalIgnoreCase)))continue;
            // The resolved path must stay strictly under destination. Names differing only in
            // case, such as "A.txt" and "a.txt", count as duplicates. Declared uncompressed sizes
            // are summed against the 12,000,000,000-byte cap.
            string full=Path.GetFullPath(Path.Combine(destination,name)); if(!Below(full,destination))throw new InvalidDataException("Zip Slip detectat."); if(!seen.Add(full))throw new InvalidDataException("Intrare ZIP duplicată."); total+=entry.Length; if(total>12_000_000_000L)throw new InvalidDataException("Arhivă decomprimată prea mare.");
            // Extraction never overwrites, so an existing file at the target path throws.
            if(directory) Directory.CreateDirectory(full); else { Directory.CreateDirectory(Path.GetDirectoryName(full)!); entry.ExtractToFile(full,false); }
        }
        log.Report("Arhiva a fost extrasă în staging.");
    }
    /// <summary>
    /// Returns upper-case hex, and callers compare it case-insensitively.
    /// </summary>
    private static async Task<string> HashAsync(string file){ using var stream=File.OpenRead(file); return Convert.ToHexString(await SHA256.HashDataAsync(stream)); }
    /// <summary>
    /// Writes the new uninstall entry in the old app's hive and view, or in 64-bit LocalMachine for
    /// a fresh install. The old entry is removed only after every value is written.
    /// </summary>
    private static void Register(InstalledApp? old,string folder,string exeRelative)
    {
        using var b=RegistryKey.OpenBaseKey(old?.Hive ?? RegistryHive.LocalMachine,old?.View ?? RegistryView.Registry64);
        using var root=b.OpenSubKey(UninstallRoot,true) ?? throw new UnauthorizedAccessException("Nu se poate edita Installed apps.");
        // A pre-existing entry with the new name aborts instead of being overwritten.
        if(root.OpenSubKey(NewEntry) is not null) throw new InvalidOperationException($"Înregistrarea DalvaLix {ReleasePackage.DisplayWithV} există deja. Migrarea este oprită.");
        try
        {
            using var k=root.CreateSubKey(NewEntry,true);
            k!.SetValue("DisplayName","DalvaLix"); k.SetValue("DisplayVersion",ReleasePackage.DisplayVersion); k.SetValue("Publisher","Tortalia CORE LLC");
            k.SetValue("InstallLocation",folder); k.SetValue("DisplayIcon",Path.Combine(folder,exeRelative));
            k.SetValue("UninstallString","\""+Path.Combine(folder,"DalvaLixUninstall.exe")+"\" --uninstall"); k.SetValue("NoModify",1,RegistryValueKind.DWord); k.SetValue("NoRepair",1,RegistryValueKind.DWord);
            // The old entry is deleted only when its name differs, since an equal name would
            // delete the entry just written. Any failure in this block removes the new entry and
            // rethrows.
            if(old is not null && old.SubKeyName!=NewEntry) root.DeleteSubKeyTree(old.SubKeyName,false);
        }
        catch{ try{root.DeleteSubKeyTree(NewEntry,false);}catch{} throw; }
    }

    /// <summary>
    /// Saves the old uninstall key to a .reg file with reg.exe export. /y allows overwriting, and
    /// the /reg switch matches the view where the key was found.
    /// </summary>
    private static void ExportLegacyRegistry(InstalledApp app,string backup,IProgress<string> log)
    {
        string hiveName=app.Hive==RegistryHive.LocalMachine?"HKEY_LOCAL_MACHINE":"HKEY_CURRENT_USER";
        string keyPath=$@"{hiveName}\{UninstallRoot}\{app.SubKeyName}";
        string exportPath=Path.Combine(backup,"DalvaLix-legacy-uninstall-backup.reg");
        var psi=new ProcessStartInfo("reg.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};
        psi.ArgumentList.Add("export"); psi.ArgumentList.Add(keyPath); psi.ArgumentList.Add(exportPath); psi.ArgumentList.Add("/y");
        psi.ArgumentList.Add(app.View==RegistryView.Registry32 ? "/reg:32" : "/reg:64");
        using var process=Process.Start(psi) ?? throw new InvalidOperationException("Nu pot porni reg.exe.");
        // Waits up to 15 seconds. On timeout it tries to kill the process and throws.
        if(!process.WaitForExit(15_000)){ try{process.Kill();}catch{} throw new TimeoutException("Backup Registry timeout."); }
        // A nonzero exit code or a missing output file both count as failure.
        if(process.ExitCode!=0 || !File.Exists(exportPath)) throw new InvalidOperationException("Backup Registry nereușit; nu modificăm Installed apps.");
        log.Report("Copie de siguranță a cheii Installed apps creată în backup.");
    }
    /// <summary>
    /// Pre-migration checks that throw on the first problem. They cover folder layout, reparse
    /// points, a resolvable executable, an unchanged non-MSI registry entry, and Windows services
    /// or COM servers that point into the folder.
    /// </summary>
    private static void LegacyAudit(InstalledApp app,IProgress<string> log)
    {
        string folder=Canon(app.InstallPath); string folderName=Path.GetFileName(folder); var parent=Directory.GetParent(folder);
        if(parent is null || !AllowedLegacyFolders.Contains(folderName,StringComparer.OrdinalIgnoreCase) || !parent.Name.Equals("SolmeMex",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Directorul versiunii 3.x nu este în structura SolmeMex\\DalviVia/DalvaLix validată.");
        if(File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidOperationException("Directorul versiunii 3.x este reparse point/symlink; mutarea este blocată.");
        // Called only for its exceptions. The result is unused, but the call proves exactly one
        // main executable can be found.
        ResolveMainExecutable(folder, app);
        // The key must still exist, must not mark a Windows Installer install, and must still
        // point at the same folder as when it was detected.
        using(var b=RegistryKey.OpenBaseKey(app.Hive,app.View)) using(var k=b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\"+app.SubKeyName))
        { if(k is null) throw new InvalidOperationException("Înregistrarea veche a dispărut."); if(k.GetValue("WindowsInstaller") is { } msi && Convert.ToInt32(msi)==1) throw new InvalidOperationException("Instalare MSI detectată. Necesită migrare prin Windows Installer, fără ștergerea manuală a înregistrării."); if(!SamePath(k.GetValue("InstallLocation") as string ?? "",folder)) throw new InvalidOperationException("Registry InstallLocation s-a modificat."); }
        // Any service or driver whose ImagePath contains the folder followed by a backslash blocks
        // migration.
        using(var svcRoot=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")) if(svcRoot is not null) foreach(string svc in svcRoot.GetSubKeyNames()) using(var svcKey=svcRoot.OpenSubKey(svc)){string image=svcKey?.GetValue("ImagePath") as string ?? "";if(image.Contains(folder+"\\",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Serviciu/driver Windows '{svc}' referă instalarea veche. Migrarea automată este blocată.");}
        // Checks the default value of InprocServer32 and LocalServer32 for every CLSID in both
        // hives and both views.
        foreach(var hive in new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser}) foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32}){
            using var b=RegistryKey.OpenBaseKey(hive,view); using var root=b.OpenSubKey(@"SOFTWARE\Classes\CLSID"); if(root is null) continue;
            foreach(string clsid in root.GetSubKeyNames()) { using var k=root.OpenSubKey(clsid); foreach(string server in new[]{"InprocServer32","LocalServer32"}){ using var s=k?.OpenSubKey(server); string image=s?.GetValue(null) as string ?? ""; if(image.Contains(folder+"\\",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Componentă COM ({clsid}) referă instalarea veche. Este necesară migrare specifică."); } }
        }
        log.Report("Audit conservator complet: fără instalare MSI sau legături directe către servicii/COM cunoscute.");
        log.Report("Driverele și SDK-urile instalate global NU vor fi dezinstalate sau modificate.");
    }
    /// <summary>
    /// Rollback helper. It deletes the new entry only when its InstallLocation is this folder, so
    /// an entry for another location survives.
    /// </summary>
    private static void RemoveNewEntry(RegistryHive hive,RegistryView view,string folder)
    {
        using var b=RegistryKey.OpenBaseKey(hive,view); using var root=b.OpenSubKey(UninstallRoot,true); using var k=root?.OpenSubKey(NewEntry);
        if(k is not null && SamePath(k.GetValue("InstallLocation") as string ?? "",folder)) { k.Close(); root?.DeleteSubKeyTree(NewEntry,false); }
    }
    /// <summary>
    /// Passes a null replacement to MoveFileEx for an existing file. A missing file is ignored.
    /// </summary>
    public static void ScheduleDeleteOnReboot(string file){ if(File.Exists(file)) MoveFileEx(file,null,4); }

    /// <summary>
    /// Deletes the two known desktop shortcuts whose target lies inside installFolder. It returns
    /// counts of removed shortcuts and of those that could not be read or deleted, and does not
    /// throw per shortcut.
    /// </summary>
    private static (int Removed, int Failed) RemoveDesktopShortcuts(string installFolder)
    {
        // Desktop folders are deduplicated by full path, case-insensitively, so an overlapping
        // folder is checked once.
        var desktops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) desktops.Add(Path.GetFullPath(path));
        }

        Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
        // Cloud-synced desktop folders are found through their environment variables, and only
        // those that exist are added.
        foreach (string envName in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            string? oneDrive = Environment.GetEnvironmentVariable(envName);
            if (!string.IsNullOrWhiteSpace(oneDrive)) Add(Path.Combine(oneDrive, "Desktop"));
        }

        // Without the WScript.Shell ProgID, nothing can be inspected. One failure is reported if
        // there was any desktop to check.
        if (Type.GetTypeFromProgID("WScript.Shell") is not { } type)
        {
            return (0, desktops.Count > 0 ? 1 : 0);
        }

        object shell = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Windows Script Host indisponibil.");

        int removed = 0;
        int failed = 0;
        try
        {
            foreach (string desktop in desktops)
            {
                foreach (string shortcutName in new[] { "DalvaLix.lnk", "ScanData.lnk" })
                {
                    string shortcut = Path.Combine(desktop, shortcutName);
                    if (!File.Exists(shortcut)) continue;

                    object? link = null;
                    try
                    {
                        // CreateShortcut on an existing .lnk path loads it, so its TargetPath can
                        // be read through late-bound COM.
                        link = type.InvokeMember(
                            "CreateShortcut",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            shell,
                            new object[] { shortcut });
                        if (link is null) { failed++; continue; }

                        string? target = link.GetType().InvokeMember(
                            "TargetPath",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            link,
                            null) as string;
                        // Empty or relative targets are skipped without counting as failures.
                        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target)) continue;

                        // Accept only shortcuts that point somewhere below the
                        // uninstalled application directory.
                        if (!Below(target, installFolder)) continue;
                        File.Delete(shortcut);
                        removed++;
                    }
                    catch (Exception)
                    {
                        failed++;
                    }
                    finally
                    {
                        // Each shortcut COM object is released inside the loop, and the shell
                        // object after it.
                        if (link is not null && Marshal.IsComObject(link))
                            Marshal.FinalReleaseComObject(link);
                    }
                }
            }
        }
        finally
        {
            if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }

        return (removed, failed);
    }

    /// <summary>
    /// Removes the installation at folder after proving it matches exactly one registry entry of
    /// this release. It then reports the result in a message box.
    /// </summary>
    public static void Uninstall(string folder)
    {
        folder=Canon(folder); var dir=new DirectoryInfo(folder);
        // The folder must have an allowed name, a parent with the expected name, and lie inside a
        // Program Files folder.
        if(!AllowedLegacyFolders.Contains(dir.Name,StringComparer.OrdinalIgnoreCase) || dir.Parent is null || !dir.Parent.Name.Equals("SolmeMex",StringComparison.OrdinalIgnoreCase) || !(Below(folder,Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))||Below(folder,Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)))) throw new InvalidOperationException("Locatia instalarii nu a trecut verificarea de siguranta.");
        var matched=new List<(RegistryHive Hive,RegistryView View)>();
        // Every hive and view holding the new entry must name this folder and this folder's
        // uninstaller. A single mismatch aborts the uninstall.
        foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine}) foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32})
        {
            using var b=RegistryKey.OpenBaseKey(hive,view); using var root=b.OpenSubKey(UninstallRoot); using var key=root?.OpenSubKey(NewEntry); if(key is null) continue;
            string location=key.GetValue("InstallLocation") as string ?? "", uninstall=key.GetValue("UninstallString") as string ?? "", dedicated=Path.Combine(folder,"DalvaLixUninstall.exe");
            if(!SamePath(location,folder)||!uninstall.StartsWith("\""+dedicated+"\" --uninstall",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Inregistrarea instalarii nu corespunde dezinstalatorului.");
            matched.Add((hive,view));
        }
        // Collapses the current-user views as Detect does. Exactly one location must remain.
        matched=matched.DistinctBy(m=>(m.Hive,m.Hive==RegistryHive.CurrentUser?RegistryView.Default:m.View)).ToList();
        if(matched.Count!=1) throw new InvalidOperationException("Identificarea instalarii este ambigua sau lipseste. Stergerea a fost blocata."); if(!Directory.Exists(folder))throw new DirectoryNotFoundException("Directorul aplicatiei nu exista.");
        // A synthetic record lets ResolveMainExecutable use the entry's DisplayIcon for the
        // running check.
        if(IsRunning(ResolveMainExecutable(folder, new InstalledApp(matched[0].Hive,matched[0].View,NewEntry,"DalvaLix",ReleasePackage.DisplayVersion,folder)))) throw new InvalidOperationException("Inchideti DalvaLix si reluati dezinstalarea.");
        if(File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))throw new InvalidOperationException("Directorul este un reparse point; stergerea a fost blocata.");
        // Walks the whole tree with a stack before deleting anything. Any reparse point aborts, so
        // the recursive delete never runs while a link is present in the tree.
        var pending=new Stack<string>(); pending.Push(folder);
        while(pending.Count > 0) foreach(var path in Directory.EnumerateFileSystemEntries(pending.Pop())) { if(File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))throw new InvalidOperationException("A fost gasita o legatura simbolica/junction. Stergerea a fost blocata.");if(Directory.Exists(path))pending.Push(path); }
        Directory.Delete(folder,true);
        // Shortcut problems are counted, not thrown, so the registry entry is still removed.
        int shortcutsRemoved = 0, shortcutsFailed = 0;
        try
        {
            (shortcutsRemoved, shortcutsFailed) = RemoveDesktopShortcuts(folder);
        }
        catch (Exception)
        {
            shortcutsFailed++;
        }
        // Deletes the entry from every matched location. An unwritable Uninstall key throws.
        foreach(var m in matched){using var b=RegistryKey.OpenBaseKey(m.Hive,m.View); using var k=(b.OpenSubKey(UninstallRoot,true) ?? throw new UnauthorizedAccessException("Nu se poate actualiza Windows Installed apps.")); k.DeleteSubKeyTree(NewEntry,false);}
        // The message lists removed shortcuts, and any failure switches the icon to a warning.
        string shortcutStatus = shortcutsFailed == 0
            ? $"Au fost eliminate {shortcutsRemoved} scurtaturi DalvaLix de pe Desktop (daca existau)."
            : $"Scurtaturi eliminate: {shortcutsRemoved}. Unele scurtaturi nu au putut fi verificate sau eliminate.";
        System.Windows.Forms.MessageBox.Show(
            $"DalvaLix {ReleasePackage.DisplayWithV} a fost dezinstalat complet din directorul aplicației.\n{shortcutStatus}",
            "Dezinstalare finalizata",
            System.Windows.Forms.MessageBoxButtons.OK,
            shortcutsFailed == 0 ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
    }
}
