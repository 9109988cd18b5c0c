/*
 * Drives the network settings dialog against live MariaDB and PostgreSQL servers and a scratch
 * working folder. The constructor switches into that folder, writes a certificate there, sets the
 * static config, and starts a UI timer that records and closes every message box. It then builds
 * the main window and the dialog. Tests set controls by name and call the dialog's private
 * DropDown handlers by reflection. The last test reruns itself in a child process, because the
 * dialog ends the process.
 */
extern alias DalviVia;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Tests.NetSettings;

using DalviVia::DALVALIX;

/// <summary>
/// The network settings dialog (006) behind the licence check: a scratch working folder holds a throwaway certificate
/// with no licence stage and the password GarmeRa derives; the network licence is on as the licence check leaves it.
/// Message boxes are read and closed as they open. Databases: MariaDB and PostgreSQL on loopback (.ci/databases.sh).
/// </summary>
public class NetSettingsTests : IDisposable
{
    /// <summary>
    /// Binding flags for the private message-box text field and the dialog's private _DropDown
    /// handlers.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Restored in Dispose before the scratch folder is deleted.
    /// </summary>
    readonly string cwd = Directory.GetCurrentDirectory();
    // The refusal's child process works in its parent's folder.
    readonly string dir = Environment.GetEnvironmentVariable("NETSET_CHILD") ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "netset-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Filled by the timer; the tests assert on these texts.
    /// </summary>
    readonly List<string> messages = new();
    /// <summary>
    /// A WinForms timer ticks on the UI thread, including inside a modal box's message loop, so it
    /// can close the box and let the blocked call return.
    /// </summary>
    readonly System.Windows.Forms.Timer closer = new() { Interval = 100 };
    readonly MainForm main;
    readonly networksettings dlg;

    public NetSettingsTests()
    {
        // netsettings.ini and the certificate use relative names, so the working folder is
        // switched first.
        Directory.SetCurrentDirectory(dir);
        GarmeRa.LicensingTests.MakeCertificate(Program.licc); // in the working folder, with the password the program derives

        Program.cfgScan = new Program.Config { NetLic = true };
        Program.nS = new Program.netSettings();
        closer.Tick += (_, _) =>
        {
            // ToList copies the list first, because closing a box changes OpenForms while it is
            // being walked.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                messages.Add((string)box.GetType().GetField("msgbox_text", Private).GetValue(box));
                // Printed so the child process in the last test can pass the text to its parent
                // through redirected output.
                Console.WriteLine(messages.Last());
                box.Close();
            }
        };
        closer.Start();
        main = new MainForm();
        dlg = new networksettings(null, main);
    }

    public void Dispose()
    {
        // Stopped first, so no tick runs while the forms are disposed.
        closer.Dispose();
        dlg.Dispose();
        main.Dispose();
        Directory.SetCurrentDirectory(cwd);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Controls[name] finds only direct children of the form, by Name.
    /// </summary>
    T Ctl<T>(networksettings form, string name) where T : Control => (T)form.Controls[name];
    T Ctl<T>(string name) where T : Control => Ctl<T>(dlg, name);
    void Set(string box, string text) => Ctl<TextBox>(box).Text = text;
    /// <summary>
    /// A missing item is added first, so the selection works without a server.
    /// </summary>
    void Pick(string combo, string item) { var c = Ctl<ComboBox>(combo); if (!c.Items.Contains(item)) c.Items.Add(item); c.SelectedItem = item; }
    /// <summary>
    /// Calls the private handler, e.g. "dbs" gives dbs_DropDown, just as opening the list would.
    /// </summary>
    void DropDown(string combo) => typeof(networksettings).GetMethod(combo + "_DropDown", Private).Invoke(dlg, [dlg, EventArgs.Empty]);
    string[] Items(string combo) => Ctl<ComboBox>(combo).Items.Cast<object>().Select(i => i.ToString()).ToArray();

    [Fact]
    public void Load_makes_the_default_file_Save_writes_it_encrypted_ReadNetworkIni_and_a_second_opening_read_it_back()
    {
        // Showing the dialog raises Load, which writes the default netsettings.ini.
        dlg.Show();
        Assert.True(File.Exists("netsettings.ini"));
        Assert.Equal(("3306", false, Color.Gray), (Ctl<TextBox>("hostPort").Text, Ctl<CheckBox>("dirDB").Checked, main.DBStatus.ForeColor));
        Ctl<CheckBox>("dirDB").Checked = true;
        Ctl<CheckBox>("websocket").Checked = true;
        Assert.Equal((Color.Lime, Color.Lime), (main.DBStatus.ForeColor, main.wSStatus.ForeColor));
        // Index 3 is PostgreSQL, and choosing it sets the port text to 5432.
        Ctl<ComboBox>("ServerType").SelectedIndex = 3;
        Assert.Equal(("PostgreSQL", "5432"), (Ctl<ComboBox>("ServerType").Text, Ctl<TextBox>("hostPort").Text));
        Set("host", "127.0.0.1"); Set("username", "ana"); Set("passConnection", "parola#1"); Set("wsPort", "7900");
        Set("DBFields", "cnp,nume"); Set("DBValues", "CNP,Numele");
        // The schema "public" and the table "exposure" come back below as Table "public.exposure".
        Pick("dbs", "vatech"); Pick("tbs", "public"); Pick("tablesSchema", "exposure");
        Ctl<Button>("saveNet").PerformClick();

        Assert.Empty(messages);
        // The password must not appear in the file as plain text.
        Assert.DoesNotContain("parola", File.ReadAllText("netsettings.ini"));
        // Cleared so the values checked below come only from the file.
        Program.nS = new Program.netSettings();
        Program.ReadNetworkIni();
        var n = Program.nS;
        Assert.Equal((true, "PostgreSQL", "127.0.0.1", 5432, "ana", "parola#1", "vatech", "public.exposure", "cnp,nume", "CNP,Numele", true, 7900),
            (n.StatusDB, n.ServerType, n.Host, n.Port, n.Username, n.Password, n.Database, n.Table, n.Fields, n.Values, n.wsStatus, n.wsPort));

        // A second dialog's Load must fill the controls from the saved file.
        using var again = new networksettings(null, main);
        again.Show();
        Assert.Equal(("PostgreSQL", "parola#1", "vatech", "public", "exposure"), (Ctl<ComboBox>(again, "ServerType").Text,
            Ctl<TextBox>(again, "passConnection").Text, Ctl<ComboBox>(again, "dbs").Text, Ctl<ComboBox>(again, "tbs").Text, Ctl<ComboBox>(again, "tablesSchema").Text));
        Ctl<Button>(again, "cancelNet").PerformClick();
        Assert.False(again.Visible);
    }

    [Theory]
    [InlineData(1, "dalvivia", "persoane", null)] // MariaDB: databases, then tables
    [InlineData(3, "vatech", "public", "exposure")] // PostgreSQL: databases, the database's schemas, the schema's tables
    public void The_database_and_table_lists_fill_from_the_server(int serverType, string database, string table, string schemaTable)
    {
        // For MariaDB, a table is created so the table list has one to show.
        if (serverType == 1)
        {
            using var my = new MySqlConnector.MySqlConnection("Server=127.0.0.1;Uid=dalvivia;Pwd=dalvivia;Database=dalvivia");
            my.Open();
            new MySqlConnector.MySqlCommand("CREATE TABLE IF NOT EXISTS persoane (cnp varchar(13))", my).ExecuteNonQuery();
        }
        dlg.Show();
        Ctl<CheckBox>("dirDB").Checked = true;
        Ctl<ComboBox>("ServerType").SelectedIndex = serverType;
        Set("host", "127.0.0.1"); Set("username", "dalvivia"); Set("passConnection", "dalvivia");
        // Opening the list fetches the database names from the server.
        DropDown("dbs");
        Assert.Contains(database, Items("dbs"));
        Pick("dbs", database);
        DropDown("tbs");
        Assert.Contains(table, Items("tbs"));
        if (schemaTable != null)
        {
            Pick("tbs", table);
            DropDown("tablesSchema");
            Assert.Contains(schemaTable, Items("tablesSchema"));
        }
        Assert.Empty(messages);
    }

    [Theory]
    [InlineData(1, "3306", "gresit", "Access denied for user 'dalvivia'")] // wrong password
    [InlineData(3, "1", "dalvivia", "Exception while connecting")] // no server on the port
    public void A_failed_connection_shows_the_message_and_leaves_the_list_empty(int serverType, string port, string password, string message)
    {
        dlg.Show();
        Ctl<CheckBox>("dirDB").Checked = true;
        Ctl<ComboBox>("ServerType").SelectedIndex = serverType;
        // Nothing listens on port 1. The MariaDB case keeps the default port 3306 and uses a wrong
        // password.
        Set("host", "127.0.0.1"); Set("hostPort", port); Set("username", "dalvivia"); Set("passConnection", password);
        DropDown("dbs");
        // Only the start is compared, because the rest of the text carries server details.
        Assert.Contains(messages, m => m.StartsWith(message));
        Assert.Empty(Items("dbs"));
    }

    [Fact]
    public void Without_the_network_licence_Load_refuses_and_ends_the_program()
    {
        if (Environment.GetEnvironmentVariable("NETSET_CHILD") != null)
        {
            Program.cfgScan.NetLic = false; // as the licence check leaves it when the server refuses the network licence
            Program.sm.errcode = -100;
            dlg.Show(); // ends the process
            return;
        }
        // The child reruns only this test through the same runner that started this process.
        string runner = Environment.GetCommandLineArgs()[0], tests = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tests.dll");
        var psi = new ProcessStartInfo("mono", $"\"{runner}\" \"{tests}\" -method {GetType().FullName}.{nameof(Without_the_network_licence_Load_refuses_and_ends_the_program)}")
            { UseShellExecute = false, RedirectStandardOutput = true };
        // The child uses the parent's folder. The child's process ends inside Show, so its Dispose
        // never deletes the folder; the parent's Dispose does.
        psi.EnvironmentVariables["NETSET_CHILD"] = dir;
        using var child = Process.Start(psi);
        // All output is read before WaitForExit, so a full pipe cannot block the child.
        string output = child.StandardOutput.ReadToEnd();
        child.WaitForExit();
        // -100 as an unsigned byte is 256 − 100 = 156.
        Assert.Equal(156, child.ExitCode); // Environment.Exit(-100)
        // The text reaches the output through the timer's Console.WriteLine.
        Assert.Contains("Utilizarea de software piratat este ilegală", output);
    }
}
