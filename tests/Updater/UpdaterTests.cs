/*
 * Tests the DalvaLix updater on four fronts: extracting a release zip, the embedded package's
 * version, a full install with its uninstall registry entry, and detection of installed programs
 * from the uninstall keys. Each instance owns a fresh temp folder that Dispose deletes. Extraction
 * goes through the private static ExtractSafely by reflection. RunAsync and Detect run against the
 * real registry API, so every test that writes a key removes it in a finally.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.ExceptionServices;
using DalvaLixUpdater;
using Microsoft.Win32;
using Xunit;

namespace Tests.Updater;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// A temp folder per test; xUnit creates a new instance for each test, so no test sees
    /// another's files.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater_" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Always p.zip in that folder; every entry holds the text new, so an overwritten file can be
    /// told apart from one that was kept.
    /// </summary>
    private string Zip(params string[] entries)
    {
        string zip = Path.Combine(dir, "p.zip");
        using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            foreach (string entry in entries)
                using (var w = new StreamWriter(archive.CreateEntry(entry).Open())) w.Write("new");
        return zip;
    }

    /// <summary>
    /// Unwraps the TargetInvocationException that reflection adds and rethrows the inner exception
    /// with its stack, so Assert.Throws sees the real InvalidDataException.
    /// </summary>
    private static void Extract(string zip, string destination)
    {
        var method = typeof(DalvaLixUpdater.Updater).GetMethod("ExtractSafely", BindingFlags.NonPublic | BindingFlags.Static)!;
        try { method.Invoke(null, [zip, destination, new Progress<string>()]); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
    }

    [Fact]
    public void Extract_WritesThePayload_ButNoProtectedFile()
    {
        // settings.ini already exists with old: it must survive, certificate.crt must not be
        // created, and the nested idocStoma folder is created.
        File.WriteAllText(Path.Combine(dir, "settings.ini"), "old");
        Extract(Zip("DalviVia.exe", "settings.ini", "certificate.crt", "idocStoma/PrintLabels.exe"), dir);
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "settings.ini")));
        Assert.False(File.Exists(Path.Combine(dir, "certificate.crt")));
        Assert.True(File.Exists(Path.Combine(dir, "DalviVia.exe")) && File.Exists(Path.Combine(dir, "idocStoma", "PrintLabels.exe")));
    }

    /// <summary>
    /// A path leaving the destination, and two names that differ only in case, must both throw;
    /// nothing may reach the parent folder.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("a.txt", "A.TXT")]
    public void Extract_RefusesUnsafeEntries(params string[] entries)
    {
        string stage = Directory.CreateDirectory(Path.Combine(dir, "stage")).FullName;
        Assert.Throws<InvalidDataException>(() => Extract(Zip(entries), stage));
        Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
    }

    [Fact]
    public void ReleasePackage_TakesTheVersionFromTheOneEmbeddedZip()
    {
        // Exactly one .zip resource exists, the one named by ResourceName.
        Assert.Equal([ReleasePackage.ResourceName], typeof(ReleasePackage).Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".zip")));
        // FileName is updatev, digits, .zip, so 7 cuts the prefix and 11 the prefix plus suffix;
        // e.g. updatev1203.zip gives 1203, Version 12.3 and DisplayWithV v12.03, the last two
        // digits being the minor part.
        string digits = ReleasePackage.FileName.Substring(7, ReleasePackage.FileName.Length - 11);
        Assert.Equal($"updatev{digits}.zip", ReleasePackage.FileName);
        Assert.Equal(new Version(int.Parse(digits[..^2]), int.Parse(digits[^2..])), ReleasePackage.Version);
        Assert.Equal($"v{int.Parse(digits[..^2])}.{digits[^2..]}", ReleasePackage.DisplayWithV);
    }

    [Fact]
    public async Task RunAsync_InstallsThePayload_WithTheUpdaterAsUninstaller_AndRegistersIt()
    {
        // Under Mono Program Files is an empty path: the install goes to SolmeMex/DalvaLix in the current folder, the entry
        // to HKEY_LOCAL_MACHINE under build.sh's scratch MONO_REGISTRY_PATH.
        string cwd = Directory.GetCurrentDirectory(), install = Path.Combine(dir, "SolmeMex", "DalvaLix");
        string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ReleasePackage.RegistryKeyName;
        Directory.SetCurrentDirectory(dir);
        try
        {
            // With a null first argument and default settings, it installs into the folder named
            // above and returns the installed DalviVia.exe path.
            string exe = await DalvaLixUpdater.Updater.RunAsync(null, new UpdaterSettings(), new Progress<string>(), new Progress<int>());
            Assert.Equal(Path.Combine(install, "DalviVia.exe"), exe);
            Assert.True(File.Exists(exe));
            // The uninstaller is a byte-for-byte copy of the updater assembly.
            Assert.True(File.ReadAllBytes(typeof(ReleasePackage).Assembly.Location).SequenceEqual(File.ReadAllBytes(Path.Combine(install, "DalvaLixUninstall.exe"))));
            using var k = Registry.LocalMachine.OpenSubKey(key);
            Assert.Equal("DalvaLix", k.GetValue("DisplayName"));
            Assert.Equal(install, k.GetValue("InstallLocation"));
        }
        finally { Directory.SetCurrentDirectory(cwd); Registry.LocalMachine.DeleteSubKeyTree(key, false); }
    }

    /// <summary>
    /// An entry named ID Scanner at 2.9, and any other program, make Detect return null; ID Scanner
    /// at v99.0 is refused with a message about no downgrade or reinstall.
    /// </summary>
    [Theory]
    [InlineData("ID Scanner", "2.9", false)]
    [InlineData("Alt Program", "99.0", false)]
    [InlineData("ID Scanner", "v99.0", true)]
    public void Detect_ReadsTheUninstallEntries(string name, string version, bool refused)
    {
        // A GUID-suffixed key under HKEY_CURRENT_USER, deleted in finally, so repeated runs don't
        // collide.
        string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Test_" + Guid.NewGuid().ToString("N");
        using (var k = Registry.CurrentUser.CreateSubKey(key)) { k.SetValue("DisplayName", name); k.SetValue("DisplayVersion", version); k.SetValue("InstallLocation", dir); }
        try
        {
            if (refused) Assert.Contains("nu execută downgrade/reinstalare", Assert.Throws<InvalidOperationException>(() => DalvaLixUpdater.Updater.Detect()).Message);
            else Assert.Null(DalvaLixUpdater.Updater.Detect());
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
    }
}
