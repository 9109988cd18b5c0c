/*
 * Runs the DSP-IR quarterly report end to end: a temporary working folder gets copies of the
 * shipped settings, database ini, queries and Excel template, a Settings form is opened from a
 * MainForm there, a quarter is picked and the DSP button pressed. A WinForms timer answers each
 * message box and records its title and text, which, with the files written under DSP/Based and
 * DSP/Final, is what the tests check. The database tests reach a PostgreSQL server through the
 * shipped vatech.ini, creating a throwaway database from schema.sql and dropping it afterwards.
 */
extern alias DalviVia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using ClosedXML.Excel;
using IniParser;
using Npgsql;
using Xunit;

namespace Tests.Dsp;

using DalviVia::DALVALIX;

/// <summary>DSP-IR quarterly report (Settings, DSP button) from the Vatech stand-in database: PostgreSQL started by
/// .ci/databases.sh, reached with the connection of the shipped vatech.ini.</summary>
public class DspReportTests
{
    static readonly string Bin = AppContext.BaseDirectory;
    static readonly FileIniDataParser Ini = new();

    [Theory]
    [InlineData("Trim II", 2024, "01.04.2024-30.06.2024")]
    [InlineData("ExP", 2025, "Invalid trimester")]
    public void A_quarter_gives_its_first_and_last_day(string quarter, int year, string range)
    {
        // GetUninitializedObject gives a Settings without running its constructor, so no window is
        // built just to call the private GetDateRange.
        var settings = FormatterServices.GetUninitializedObject(typeof(Settings));
        var getDateRange = typeof(Settings).GetMethod("GetDateRange", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.Equal(range, getDateRange.Invoke(settings, new object[] { quarter, year }));
    }

    [Fact]
    public void After_a_failed_run_the_DSP_button_writes_the_reports_of_the_last_quarter_from_the_database()
    {
        // A random name keeps runs sharing one server apart; the dot GetRandomFileName includes is
        // removed.
        string db = "vatech_" + Path.GetRandomFileName().Replace(".", "");
        Admin($"CREATE DATABASE {db}");
        string dir = Folder(db);
        try
        {
            using (var c = new NpgsqlConnection(Connection(db)))
            {
                c.Open();
                new NpgsqlCommand(File.ReadAllText(Path.Combine(Bin, "VatechDb/schema.sql")), c).ExecuteNonQuery();
            }
            // A failed run (template missing) of the quarter before, with its own numbers.
            File.Move($"{dir}/DSP/DSP-IR.xlsx", $"{dir}/DSP-IR.xlsx");
            // Quarter index 1 fails with the template moved out of DSP; the run after it, on the
            // newest quarter, must then succeed.
            Assert.Contains("Raport generat: Raportul NU a fost generat!", PressDsp(dir, 1).Messages);
            File.Move($"{dir}/DSP-IR.xlsx", $"{dir}/DSP/DSP-IR.xlsx");
            var (messages, quarters) = PressDsp(dir);
            // The five quarters before this one, newest first (the seeded rows fall in the first).
            string[] names = { "Trim I", "Trim II", "Trim III", "Trim IV" };
            // Each step goes three months back and (month − 1) / 3 picks the name: month 5 gives
            // index 1, Trim II.
            Assert.Equal(Enumerable.Range(1, 5).Select(i => DateTime.Today.AddMonths(-3 * i)).Select(d => $"{names[(d.Month - 1) / 3]}-{d.Year}"), quarters.Take(5));
            Assert.Equal(new[] { "Raport generat: Raportul a fost generat cu succes!", "Export email: Doriti sa exportati raportul pe email?" }, messages);
            // quarters[0] is the newest quarter, the one whose text report is read here.
            Assert.Contains("Modalitate: Panoramic, SEX: M, Grupa: >15, Pacienti: 2", File.ReadAllText($"{dir}/DSP/Based/Raportare-{quarters[0]}.txt"));
            using var book = new XLWorkbook($"{dir}/DSP/Final/Raport-{quarters[0]}.xlsx");
            // Patients (modality x sex rows, age-group columns), then doses (modality rows), as in schema.sql's comment.
            string[] cells = { "G3", "D4", "G4", "F5", "G5", "E6", "G7", "G8", "C3", "D12", "F12", "E13", "F13", "F14", "C14" };
            Assert.Equal(new[] { 1, 1, 1, 1, 2, 1, 1, 1, 0, 0.75, 4.75, 0.13, 0.22, 1.2, 0 }, cells.Select(a => book.Worksheet("Dentare").Cell(a).GetDouble()));
            Assert.Equal((quarters[0].Split('-')[0], 1.0, 1.0), (book.Worksheet("Unitate").Cell("B2").GetString(),
                book.Worksheet("Dispozitive").Cell("B2").GetDouble(), book.Worksheet("Dispozitive").Cell("B4").GetDouble()));
        }
        finally
        {
            Directory.Delete(dir, true);
            // WITH (FORCE) ends connections still open to the database, which would otherwise
            // block the drop.
            Admin($"DROP DATABASE {db} WITH (FORCE)");
        }
    }

    // A wrong database password, and the last entry of the quarter list (ExP, no date range).
    [Theory]
    [InlineData("wrong", 0, "28P01: password authentication failed")]
    [InlineData(null, 5, "String was not recognized as a valid DateTime")]
    public void A_failing_run_shows_the_error_and_writes_no_report(string password, int quarter, string error)
    {
        string dir = Folder("vatech", password);
        try
        {
            // The error arrives in a single message box, and nothing but the template may be left
            // under DSP.
            Assert.Contains("Eroare generală: Eroare: " + error, Assert.Single(PressDsp(dir, quarter).Messages));
            Assert.Equal(new[] { "DSP-IR.xlsx" }, Directory.GetFiles($"{dir}/DSP", "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    static string Connection(string db)
    {
        var s = Ini.ReadFile(Path.Combine(Bin, "vatech.ini"))["SERVER"];
        return $"Host={s["Host"]};Port={s["Port"]};User Id={s["UserID"]};Password={s["Password"]};Database={db}";
    }

    static void Admin(string sql)
    {
        // Creating and dropping the per-test databases is done from the postgres database, since a
        // database cannot be dropped while connected to it.
        using var c = new NpgsqlConnection(Connection("postgres"));
        c.Open();
        new NpgsqlCommand(sql, c).ExecuteNonQuery();
    }

    // A working folder laid out as out/: settings.ini with DSPIR on, vatech.ini naming the database, queries, template.
    static string Folder(string db, string password = null)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Directory.CreateDirectory($"{dir}/DSP/Based");
        Directory.CreateDirectory($"{dir}/DSP/Final");
        foreach (string f in new[] { "settings.ini", "vatech.ini", "count.sql", "dose.sql", "DSP/DSP-IR.xlsx" })
            File.Copy(Path.Combine(Bin, f), Path.Combine(dir, f));
        var settings = Ini.ReadFile($"{dir}/settings.ini");
        settings["EXPORT"]["DSPIR"] = "True";
        settings["OPTIONS"]["ScanModel"] = "6";
        Ini.WriteFile($"{dir}/settings.ini", settings);
        var vatech = Ini.ReadFile($"{dir}/vatech.ini");
        vatech["SERVER"]["Database"] = db;
        // A null password keeps the shipped one.
        vatech["SERVER"]["Password"] = password ?? vatech["SERVER"]["Password"];
        Ini.WriteFile($"{dir}/vatech.ini", vatech);
        return dir;
    }

    // Settings of a MainForm, in `dir`: the quarter numbered `quarter` (0: the newest), the DSP button; the message boxes
    // are answered OK and No (no e-mail) and given back as "title: text", with the quarters offered.
    static (List<string> Messages, string[] Quarters) PressDsp(string dir, int quarter = 0)
    {
        string cwd = Directory.GetCurrentDirectory();
        var messages = new List<string>();
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (s, e) =>
        {
            // Only boxes still without a DialogResult are taken, so each is recorded and answered
            // once even if it takes more than one tick to close.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None).ToList())
            {
                // The box text is read from its private msgbox_text field.
                messages.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                // Export email is answered No so no e-mail is sent; every other box gets OK.
                box.DialogResult = box.Text == "Export email" ? DialogResult.No : DialogResult.OK;
            }
        };
        try
        {
            Directory.SetCurrentDirectory(dir);
            Program.cfgScan = new Program.Config();
            using var main = new MainForm();
            using var settings = new Settings(main);
            settings.Show();
            var quarters = (ComboBox)settings.Controls.Find("trimestru", false)[0];
            quarters.SelectedIndex = quarter;
            answer.Start();
            ((Button)settings.Controls.Find("dspBtn", false)[0]).PerformClick();
            return (messages, quarters.Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }
        finally
        {
            // The current directory is process-wide and the form reads its files from it, so it is
            // put back whatever happens.
            Directory.SetCurrentDirectory(cwd);
        }
    }
}
