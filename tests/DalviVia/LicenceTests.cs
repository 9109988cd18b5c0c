/*
 * Tests DalviVia's licence pieces: the registration form writing its fields into Program.rD, the
 * private rule naming the backup licence host, and the path an incident report takes. For the
 * report, two RefusingLicenseServer instances on free loopback ports play primary and backup, each
 * appending what it receives to its own record file. The assertions check which record, or the
 * program's incident.log, gained the unique message.
 */
extern alias DalviVia;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using LicenseServer;
using Xunit;

namespace Tests.DalviViaApp;

using DalviVia::DALVALIX;
using DalviVia::DALVALIX.Protection;
using Licensing = global::GarmeRa.Licensing;

/// <summary>006's licence classes: registerApp, the backup licence host, the incident report's way to the servers.</summary>
public class LicenceTests
{
    static int FreePort()
    {
        // Port 0 lets the system pick a free port; the probe is stopped at once so a server can
        // bind it.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void RegisterApp_fills_Program_rD_from_its_fields()
    {
        // Fields are found as field0 to field7, in the order Program.rD's properties are compared
        // below.
        using var form = new registerApp();
        form.Show();
        string[] values = { "Firma SRL", "RO123", "J40/1/2020", "Str. Lungă 1", "București", "Ilfov", "a@firma.ro", "0722000000" };
        for (int i = 0; i < values.Length; i++)
            form.Controls.Find("field" + i, false)[0].Text = values[i];
        ((Button)form.Controls.Find("register", false)[0]).PerformClick();
        var r = Program.rD;
        Assert.Equal(values, new[] { r.Compania, r.CIF, r.RegCom, r.Adresa, r.Localitatea, r.Judetul, r.Email, r.Mobil });
    }

    [Fact]
    public void The_backup_licence_host_adds_2_to_the_first_name_of_the_host()
    {
        var rule = typeof(Program).GetMethod("LicenseBackupServer", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal("https://licente2.vendor.example/api/", rule.Invoke(null, new object[] { "https://licente.vendor.example/api/" }));
    }

    // The report goes to the server given, else to the backup host; when neither takes it (or no server is known:
    // no image.dat), it is logged in incident.log beside the program.
    [Theory]
    [InlineData(true, true, false, "primary")]
    [InlineData(true, false, true, "backup")]
    [InlineData(true, false, false, "log")]
    [InlineData(false, true, true, "log")]
    public async Task The_incident_report_goes_to_the_server_else_the_backup_else_the_log(bool linkKnown, bool primaryUp, bool backupUp, string reaches)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        string log = Path.Combine(AppContext.BaseDirectory, "incident.log");
        // The log may hold entries from earlier runs, so only growth past this length counts as a
        // new entry.
        long logged = File.Exists(log) ? new FileInfo(log).Length : 0;
        var primary = new RefusingLicenseServer(FreePort(), Path.Combine(dir, "primary"));
        var backup = new RefusingLicenseServer(FreePort(), Path.Combine(dir, "backup"));
        // A disposed server has closed its listener, so sending to it fails as an unreachable host
        // would.
        if (!primaryUp) primary.Dispose();
        if (!backupUp) backup.Dispose();
        string message = "Raport " + Guid.NewGuid();
        try
        {
            // With linkKnown false the primary link is empty; the backup resolver maps only the
            // primary's URL, so the (false, true, true) case reaches neither server.
            await DalviViaPiracyNotify.TrySendToLicenseServersAsync(new Licensing.Infrigement { appname = Program.appName, message = message },
                Program.appName, Path.Combine(dir, "image.dat"), linkKnown ? primary.Url : "", Licensing.DecodeString,
                s => s == primary.Url ? backup.Url : null, () => "", () => "");
            string Read(string f) => File.Exists(f) ? File.ReadAllText(f) : "";
            // The message carries a fresh GUID, so an earlier run's record cannot match it.
            Assert.Equal(reaches == "primary", Read(primary.RecordFile).Contains(message));
            Assert.Equal(reaches == "backup", Read(backup.RecordFile).Contains(message));
            Assert.Equal(reaches == "log", File.Exists(log) && new FileInfo(log).Length > logged);
        }
        finally
        {
            primary.Dispose();
            backup.Dispose();
            Directory.Delete(dir, true);
        }
    }
}
