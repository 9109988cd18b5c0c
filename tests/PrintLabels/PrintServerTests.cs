// Label-print server (005): PrintLabels.exe started as DalviVia starts it (port argument, melviRio/ in its working
// folder), driven by a WebSocket client on localhost; the b-PAC stand-in writes the labels to a temp folder.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using WebSocketSharp;
using Xunit;

namespace Tests.PrintLabels
{
    /// <summary>
    /// A shared fixture that starts PrintLabels.exe on a free port, waits for its start line, and
    /// connects one WebSocket client. Each Send is one request followed by one reply.
    /// </summary>
    public sealed class PrintServer : IDisposable
    {
        /// <summary>
        /// A folder unique to each fixture, passed to the server as BPAC_LABEL_DIR; the printed
        /// labels are read from there.
        /// </summary>
        readonly string labels = Path.Combine(Path.GetTempPath(), "labels-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// OnMessage runs on the client library's thread, and this collection hands each reply to
        /// the test thread.
        /// </summary>
        readonly BlockingCollection<string> replies = new();
        public readonly Process Proc;
        readonly WebSocket ws;

        public PrintServer()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var ready = new ManualResetEventSlim();
            // Data is null when the output ends, hence the ?. and the == true.
            Proc = Start(port.ToString(), labels, line => { if (line?.StartsWith("LabelPrint server pornit") == true) ready.Set(); });
            Assert.True(ready.Wait(20000), "serverul nu a pornit");
            ws = new WebSocket($"ws://127.0.0.1:{port}");
            ws.OnMessage += (s, e) => replies.Add(e.Data);
            ws.Connect();
        }

        public static Process Start(string args, string labelDir, Action<string> output)
        {
            // The working folder is the test output folder, so the relative melviRio/ template
            // paths resolve from there.
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PrintLabels.exe"), args)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables["BPAC_LABEL_DIR"] = labelDir;
            // Both variables are set so the server runs under one fixed locale on any machine.
            psi.EnvironmentVariables["LC_ALL"] = psi.EnvironmentVariables["LANG"] = "ro_RO.UTF-8";
            var p = new Process { StartInfo = psi };
            // The handler is attached before Start, so no line is missed; lines arrive on a pool
            // thread.
            p.OutputDataReceived += (s, e) => output(e.Data);
            p.Start();
            p.BeginOutputReadLine();
            return p;
        }

        // Sends one command; returns the reply and the labels printed for it.
        public (string Reply, string[] Labels) Send(string message)
        {
            // The folder is cleared first, so any files found afterwards belong to this command
            // alone, and a command that prints nothing yields an empty array.
            if (Directory.Exists(labels)) Directory.Delete(labels, true);
            ws.Send(message);
            // The labels are read only after the reply arrives, at most 20 s later.
            Assert.True(replies.TryTake(out var reply, 20000), "niciun raspuns");
            // Sorting by name keeps the label order stable.
            var files = Directory.Exists(labels) ? Directory.GetFiles(labels).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
            return (reply, files);
        }

        public void Dispose()
        {
            ws.Close();
            // The exit test's server has already stopped, so Kill is skipped for it.
            if (!Proc.HasExited) Proc.Kill();
            if (Directory.Exists(labels)) Directory.Delete(labels, true);
        }
    }

    /// <summary>
    /// One server serves every test in this class; Send clears the labels before each command.
    /// </summary>
    public class PrintServerTests : IClassFixture<PrintServer>
    {
        const string Ok2 = "{\"success\":true,\"message\":\"2 truse procesate.\"}";
        readonly PrintServer server;
        public PrintServerTests(PrintServer server) => this.server = server;

        /// <summary>
        /// Builds one kit's JSON with fixed AutoclavID, Sarja and IO; extra is added just before
        /// the closing brace.
        /// </summary>
        static string Label(string seria, string ds, string de, string extra = "") =>
            $"{{\"Seria\":\"{seria}\",\"Descriere\":\"Trusa {seria}\",\"DataSterilizare\":\"{ds}\",\"DataExpirarii\":\"{de}\",\"AutoclavID\":\"AC1\",\"Sarja\":12,\"IO\":\"IO-5\"{extra}}}";

        [Fact]
        public void Print_writes_one_label_per_kit_from_the_template()
        {
            var (reply, labels) = server.Send("{\"Command\":\"print\",\"Payload\":[" + Label("ST-1", "2025-07-30T13:53:00", "2025-08-30T13:53:00") + "," + Label("ST-2", "2025-07-31T09:05:00", "2025-08-31T09:05:00") + "]}");
            Assert.Equal(Ok2, reply);
            Assert.Equal(2, labels.Length);
            Assert.Contains("template: melviRio/template.lbx", labels[0]);
            // Carriage returns are removed, so the check holds with either line ending.
            Assert.Contains("seriaQR: ST-1\n", labels[0].Replace("\r", ""));
            // DataSterilizare "2025-07-30T13:53:00" must show as "30.07.2025, ora 13:53".
            Assert.Contains("QR: Seria: ST-1, IO:IO-5, SJ:12, AutoclavID:AC1, DS:30.07.2025, ora 13:53, DE:30.08.2025, ora 13:53, Trusa ST-1", labels[0]);
            Assert.Contains("QR: Seria: ST-2, IO:IO-5, SJ:12, AutoclavID:AC1, DS:31.07.2025, ora 09:05, DE:31.08.2025, ora 09:05, Trusa ST-2", labels[1]);
        }

        [Fact]
        public void Duplicate_prints_with_the_duplicate_template()
        {
            // The payload is a single object, not an array, and carries the three extra fields.
            var (reply, labels) = server.Send("{\"Command\":\"duplicate\",\"Payload\":" + Label("ST-1", "2025-07-30T13:53:00", "2025-08-30T13:53:00", ",\"DataUtilizarii\":\"2025-08-02T10:15:00\",\"FisaNr\":77,\"Pacinet\":\"Popescu Ion\"") + "}");
            Assert.Equal("{\"success\":true,\"message\":\"1 truse procesate.\"}", reply);
            var label = Assert.Single(labels);
            Assert.Contains("template: melviRio/duplicate.lbx", label);
            Assert.Contains("FisaNr: 77", label);
            Assert.Contains("Pacient: Popescu Ion", label);
            // "2025-08-02T10:15:00" must show as "02.08.2025, ora 10:15".
            Assert.Contains("DU: 02.08.2025, ora 10:15", label);
        }

        /// <summary>
        /// An empty message, an unknown command and text that is not JSON get plain-text replies. A
        /// missing payload or an empty array gets a JSON failure reply.
        /// </summary>
        [Theory]
        [InlineData("", "Comandă invalidă.")]
        [InlineData("{\"Command\":\"scan\"}", "Comandă necunoscută.")]
        [InlineData("nu e json", "Eroare la procesare mesaj")]
        [InlineData("{\"Command\":\"print\"}", "{\"success\":false,\"message\":\"Payload invalid sau null.\"}")]
        [InlineData("{\"Command\":\"duplicate\",\"Payload\":[]}", "{\"success\":false,\"message\":\"Payload invalid sau null.\"}")]
        public void Bad_commands_get_the_server_reply_and_print_nothing(string message, string expected)
        {
            var (reply, labels) = server.Send(message);
            Assert.Equal(expected, reply);
            Assert.Empty(labels);
        }

        /// <summary>
        /// An already formatted date is kept as it is; an empty or unreadable one shows "N/A".
        /// </summary>
        [Theory]
        [InlineData("05.08.2025, ora 07:40", "05.08.2025, ora 07:40")]
        [InlineData("", "N/A")]
        [InlineData("necunoscut", "N/A")]
        public void Label_dates_show_day_month_year_and_hour(string input, string shown)
        {
            // "PRINT" in capitals must be treated as print.
            var (_, labels) = server.Send("{\"Command\":\"PRINT\",\"Payload\":" + Label("ST-3", input, input) + "}");
            var label = Assert.Single(labels);
            Assert.Contains($"DS: {shown}", label);
            Assert.Contains($"DE: {shown}", label);
        }
    }

    /// <summary>
    /// Without the fixture, each test here starts its own process.
    /// </summary>
    public class PrintServerStartTests
    {
        [Fact]
        public void Exit_stops_the_server()
        {
            using var server = new PrintServer();
            Assert.Equal("Serverul se închide.", server.Send("{\"Command\":\"exit\"}").Reply);
            Assert.True(server.Proc.WaitForExit(10000));
            Assert.Equal(0, server.Proc.ExitCode);
        }

        [Fact]
        public void Without_a_port_it_refuses_to_run()
        {
            var output = new ConcurrentQueue<string>();
            using var p = PrintServer.Start("", Path.GetTempPath(), output.Enqueue);
            Assert.True(p.WaitForExit(20000));
            // The second wait has no timeout, so the redirected output is fully drained before it
            // is checked.
            p.WaitForExit();
            // Only the low byte is compared, so an exit code of -1 or 255 passes on any platform.
            Assert.Equal(255, p.ExitCode & 0xFF);
            Assert.Contains("Aplicatia nu poate rula standalone.", output);
        }
    }
}
