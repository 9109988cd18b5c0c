/*
 * Checks that each scan shown in DalviVia's main window reaches the export target chosen in the
 * settings. The targets are a file in four formats with the ID images beside it, a table on three
 * database servers, and a WebSocket client. ScanTwice drives every test: it stores the settings in
 * Program.cfgScan, builds one MainForm and passes the two sample scans through ShowScan in order.
 * Each test prepares its target, runs ScanTwice, then reads the target back and compares it with
 * the scans array.
 */
extern alias DalviVia;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Export;

using DalviVia::DALVALIX;

/// <summary>Export of each scan from DalviVia's main window (006), behind the licence check: files, ID image, databases, WebSocket.</summary>
public class ExportTests
{
    // The second name holds a quote (SQL) and a comma (CSV).
    private static readonly MainForm.ID[] scans =
    {
        new() { Numele = "POPESCU", Prenumele = "ION", CNP = "1800101221144", ID_Seria = "XV", ID_Nr = "123456", Data_Nasterii = new DateTime(1980, 1, 1) },
        new() { Numele = "O'NEIL", Prenumele = "MARIA, ANA", CNP = "2900202400011", ID_Seria = "RX", ID_Nr = "654321", Data_Nasterii = new DateTime(1990, 2, 2), Doc_Expirat = true },
    };

    /// <summary>Settings as ReadIniFile sets them, then two scans shown in a new main window, as the scan flows do.</summary>
    private static void ScanTwice(Program.Config settings, Action<MainForm.ID> afterEach = null)
    {
        // Set before the MainForm is built, so the form already sees the test's settings, whether
        // it reads them at construction or in ShowScan.
        Program.cfgScan = settings;
        using var form = new MainForm();
        foreach (var scan in scans)
        {
            // ShowScan receives only the image, so the scan's data has to be placed in this static
            // field first.
            MainForm.scann = scan;
            form.ShowScan(new Bitmap(40, 30));
            // Runs between scans, so the WebSocket test can read each message before the next scan
            // is sent.
            afterEach?.Invoke(scan);
        }
        System.Windows.Forms.Application.OpenForms.OfType<InvalidAlert>().ToList().ForEach(alert => alert.Close()); // opened by the invalid scans
    }

    [Theory]
    [InlineData("JSON", "SINGLE")]
    [InlineData("JSON", "MULTIPLE")]
    [InlineData("TXT", "SINGLE")]
    [InlineData("TXT", "MULTIPLE")]
    [InlineData("CSV", "SINGLE")]
    [InlineData("CSV", "MULTIPLE")]
    [InlineData("XLSX", "SINGLE")]
    [InlineData("XLSX", "MULTIPLE")]
    public void AutoExport_writes_each_scan_to_the_file_SINGLE_keeps_the_last_MULTIPLE_adds_each_and_the_ID_image(string format, string method)
    {
        // A random folder keeps runs apart, and the finally block removes it even when an
        // assertion fails.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            // Folder and ImageFolder are the same, so the ID images land next to the export file;
            // the *.jpg filter below keeps the export file out of that check.
            ScanTwice(new Program.Config { SaveScann = true, AutoExport = true, Folder = dir, FileName = "scann", Format = format, Method = method, SaveID = true, ImageFolder = dir });
            // The name is FileName plus the format in lower case, e.g. "XLSX" gives "scann.xlsx".
            string file = Path.Combine(dir, "scann." + format.ToLowerInvariant());
            IEnumerable<(string Name, string Cnp)> rows;
            if (format == "JSON")
            {
                JToken json = JToken.Parse(File.ReadAllText(file));
                Assert.Equal(method == "MULTIPLE", json is JArray);
                // SINGLE leaves a lone object, which is wrapped in a one-element array so both
                // shapes are read the same way.
                rows = (json as JArray ?? new JArray(json)).Select(t => ((string)t["Numele"], (string)t["CNP"]));
            }
            else if (format == "XLSX")
            {
                using var book = new XLWorkbook(file);
                // Skip(1) drops the header row; column 1 holds Numele and column 8 holds CNP.
                rows = book.Worksheet(1).RowsUsed().Skip(1).Select(r => (r.Cell(1).GetString(), r.Cell(8).GetString())).ToList();
            }
            else
            {
                string[] lines = File.ReadAllLines(file);
                // TXT pairs the "Numele: " and "CNP: " lines in order and cuts those 8- and
                // 5-character prefixes. CSV skips the header, trims the outer quotes and splits
                // only on "," between quotes, so "MARIA, ANA" stays one field; fields 0 and 7 are
                // read.
                rows = format == "TXT"
                    ? lines.Where(l => l.StartsWith("Numele: ")).Zip(lines.Where(l => l.StartsWith("CNP: ")), (n, c) => (n.Substring(8), c.Substring(5)))
                    : lines.Skip(1).Select(l => l.Trim('"').Split(new[] { "\",\"" }, StringSplitOptions.None)).Select(f => (f[0], f[7]));
            }
            // SINGLE is expected to hold only the second scan, because each scan replaces the
            // file.
            var expected = (method == "MULTIPLE" ? scans : scans.Skip(1)).Select(s => (s.Numele, s.CNP));
            Assert.Equal(expected, rows);
            // Both images are kept under either method, named Numele_Prenumele_ID_SeriaID_Nr.jpg.
            Assert.Equal(new[] { "O'NEIL_MARIA, ANA_RX654321.jpg", "POPESCU_ION_XV123456.jpg" }, Directory.GetFiles(dir, "*.jpg").Select(Path.GetFileName).OrderBy(n => n));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Theory]
    [InlineData("MySQL (MySql, MariaDb)", 3306, "dalvivia", "scan_export")]
    [InlineData("PostgreSQL", 5432, "vatech", "public.scan_export")]
    [InlineData("SQLite", 0, "", "scan_export")]
    public void NET_inserts_each_scan_into_the_table_the_named_values_as_parameters(string server, int port, string database, string table)
    {
        // For SQLite, one temp file is both the test's Data Source and the Host given to the
        // program, so both open the same database.
        string host = server == "SQLite" ? Path.GetTempFileName() : "127.0.0.1";
        using DbConnection db = server switch
        {
            "SQLite" => new System.Data.SQLite.SQLiteConnection($"Data Source={host};Version=3;"),
            "PostgreSQL" => new Npgsql.NpgsqlConnection("Host=127.0.0.1;Port=5432;Username=dalvivia;Password=dalvivia;Database=vatech"),
            _ => new MySqlConnector.MySqlConnection("Server=127.0.0.1;Port=3306;Database=dalvivia;Uid=dalvivia;Pwd=dalvivia"),
        };
        db.Open();
        using DbCommand command = db.CreateCommand();
        // The table is recreated so rows from earlier runs cannot match. It has a text, a date and
        // a boolean column.
        command.CommandText = $"DROP TABLE IF EXISTS {table}; CREATE TABLE {table} (nume varchar(60), cnp varchar(20), nascut date, expirat boolean)";
        command.ExecuteNonQuery();
        // Fields and Values are paired by position: nume with Numele, cnp with CNP, nascut with
        // Data_Nasterii, expirat with Doc_Expirat. The quote in O'NEIL must arrive unchanged.
        Program.nS = new Program.netSettings { StatusDB = true, ServerType = server, Host = host, Port = port, Username = "dalvivia", Password = server == "SQLite" ? "" : "dalvivia",
            Database = database, Table = table, Fields = "nume, cnp, nascut, expirat", Values = "Numele, CNP, Data_Nasterii, Doc_Expirat" };

        ScanTwice(new Program.Config { Format = "NET", NetLic = true, NetworkUsage = true });

        // Ordering by cnp puts 1800… before 2900…, the order of the scans array.
        command.CommandText = $"SELECT nume, cnp, nascut, expirat FROM {table} ORDER BY cnp";
        var rows = new List<(string, string, DateTime, bool)>();
        using (DbDataReader reader = command.ExecuteReader())
        {
            while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1), Convert.ToDateTime(reader[2]), Convert.ToBoolean(reader[3])));
        }
        // Data_Nasterii has no time part, so the stored date must come back as midnight of the
        // same day.
        Assert.Equal(scans.Select(s => (s.Numele, s.CNP, s.Data_Nasterii, s.Doc_Expirat)), rows);
        if (server == "SQLite") File.Delete(host);
    }

    [Fact]
    public void NET_with_WS_sends_each_scan_to_the_connected_client_and_echoes_what_it_sends()
    {
        // Mono's HttpListener accepts no WebSocket: the connection StartWebSocketServer would accept is made here, over loopback.
        static WebSocket Socket(Stream s, bool server) => (WebSocket)typeof(WebSocket).GetMethod("CreateFromStream").Invoke(null, new object[] { s, server, null, TimeSpan.FromSeconds(30) });
        static string Receive(WebSocket ws)
        {
            var buffer = new byte[8192];
            // The token cancels after 10 s, so a message that never comes fails the test instead
            // of hanging it. Only one receive is read, so each message must arrive whole.
            var result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(10000).Token).Result;
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }
        // Port 0 lets the OS pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var tcp = new TcpClient();
        // The connection waits in the listener's backlog, so the AcceptTcpClient call on the next
        // line returns at once on the same thread.
        tcp.Connect((IPEndPoint)listener.LocalEndpoint);
        Program.connectedWebSocket = Socket(listener.AcceptTcpClient().GetStream(), true);
        listener.Stop();
        // Both ends are made over the raw TCP stream with no HTTP handshake. The server flag
        // differs between the two ends so each side frames data as its role requires.
        WebSocket client = Socket(tcp.GetStream(), false);
        // The handler runs on a pool thread until the client closes; the test waits for it at the
        // end.
        Task serving = Task.Run(Program.HandleClientConnection);
        Program.nS = new Program.netSettings { wsStatus = true };

        ScanTwice(new Program.Config { Format = "NET", NetLic = true, NetworkUsage = true },
            scan =>
            {
                JObject sent = JObject.Parse(Receive(client));
                Assert.Equal((scan.Numele, scan.CNP), ((string)sent["Numele"], (string)sent["CNP"]));
            });

        client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("salut")), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        // The reply is a JSON object whose EchoedMessage holds the text that was sent.
        Assert.Equal("salut", (string)JObject.Parse(Receive(client))["EchoedMessage"]);
        // After the close frame the handler's task must finish within 10 s.
        client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
        Assert.True(serving.Wait(10000));
    }
}
