extern alias DalviVia;
using System.IO;
using System.Net.Sockets;
using WebSocketSharp;
using Xunit;

namespace Tests.PrintLabels;

using DalviVia::DALVALIX;

/// <summary>DalviVia's main window (created behind the licence check) starts the label-print server with idocStoma on.</summary>
public class StartFromDalviViaTests
{
    [Fact]
    public void MainForm_starts_PrintLabels_on_its_default_port_when_idocStoma_is_on()
    {
        string cwd = Directory.GetCurrentDirectory();
        try
        {
            // The program's folder as built: DalviVia.exe with idocStoma/PrintLabels.exe and melviRio/.
            Directory.SetCurrentDirectory(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "out"));
            Program.cfgScan = new Program.Config { idocStoma = true };
            using var form = new MainForm();
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }
        bool listening = false;
        for (int i = 0; i < 40 && !listening; i++)
        {
            try { new TcpClient("127.0.0.1", 9001).Close(); listening = true; }
            catch (SocketException) { Thread.Sleep(250); }
        }
        Assert.True(listening);
        // The server outlives DalviVia: the test ends it.
        using var ws = new WebSocket("ws://127.0.0.1:9001");
        var replies = new System.Collections.Concurrent.BlockingCollection<string>();
        ws.OnMessage += (s, e) => replies.Add(e.Data);
        ws.Connect();
        ws.Send("{\"Command\":\"exit\"}");
        Assert.True(replies.TryTake(out _, 10000));
    }
}
