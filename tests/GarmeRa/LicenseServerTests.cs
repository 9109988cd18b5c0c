/*
 * Runs GarmeRa's four server calls against a local licence server on a free port, which writes
 * what it receives to a record file. The first test checks the codes returned while the server
 * refuses. The second stops the server first and checks the codes each call gives when nothing
 * answers.
 */
using GarmeRa;
using LicenseServer;
using Xunit;

namespace Tests.GarmeRa;

// GarmeRa's server calls against the licence-server stand-in, which always refuses, and against it stopped.
public class LicenseServerTests : IDisposable
{
    /// <summary>
    /// The server writes incidents here; the first test reads the file back.
    /// </summary>
    readonly string record = Path.GetTempFileName();
    readonly RefusingLicenseServer server;

    public LicenseServerTests()
    {
        // Binding to port 0 and stopping again yields a free port number for the server to use.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new RefusingLicenseServer(port, record);
    }

    public void Dispose()
    {
        server.Dispose();
        File.Delete(record);
    }

    [Fact]
    public async Task ServerCallsAreRefusedAndIncidentRecorded()
    {
        var lic = new Licensing("QS2000");
        // OnlineServer gives 1 when the server answers, even though it refuses.
        Assert.Equal(1, await Licensing.OnlineServer(server.Url));
        // A refusal gives -30 from both RegisterLicense and VerifyData.
        Assert.Equal(-30, await lic.RegisterLicense(new Licensing.RegData { appname = "QS2000", Compania = "Firma SRL" }, server.Url));
        var login = await Licensing.VerifyData(lic.localLicense, server.Url);
        Assert.Equal(-30, login.errcode);
        Assert.False(string.IsNullOrEmpty(login.message));
        // SendData gives 1, and the message text must show up in the record file.
        Assert.Equal(1, await Licensing.SendData(new Licensing.Infrigement { appname = "QS2000", message = "Piratare licenta" }, server.Url));
        Assert.Contains("Piratare licenta", File.ReadAllText(record));
    }

    [Fact]
    public async Task StoppedServerGivesTheErrorCodes()
    {
        server.Dispose();
        var lic = new Licensing("QS2000");
        // With no server, each call has its own code: -1, -23, -15 and -13.
        Assert.Equal(-1, await Licensing.OnlineServer(server.Url));
        Assert.Equal(-23, await lic.RegisterLicense(new Licensing.RegData(), server.Url));
        Assert.Equal(-15, (await Licensing.VerifyData(lic.localLicense, server.Url)).errcode);
        Assert.Equal(-13, await Licensing.SendData(new Licensing.Infrigement(), server.Url));
    }
}
