/*
 * Drives DalviVia's start-up pieces directly: the licence decision in an empty folder, ReadIniFile
 * and ReadCountryCodes, and MainForm and Settings shown as real WinForms windows. Program keeps
 * its configuration, country table and reload flag in static fields, so each test resets what it
 * touches, such as Program.cfgScan, and puts back any current directory it changes. Where a modal
 * window blocks the test's own code, a WinForms timer ticking inside that window's loop does the
 * closing.
 */
extern alias DalviVia;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests.DalviViaApp;

// Inside the namespace, so that 006's Program comes before the other programs' and Tests.GarmeRa.
using DalviVia::DALVALIX;
using Licensing = global::GarmeRa.Licensing;

/// <summary>The start of DalviVia (006) behind the licence check: licence decision, settings, country codes, main window.</summary>
public class StartupTests
{
    [Fact]
    public void Without_certificate_and_licence_files_the_start_is_refused()
    {
        string cwd = Directory.GetCurrentDirectory();
        string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            // The licence code looks in the current directory, so an empty temporary folder means
            // no certificate or licence file at all.
            Directory.SetCurrentDirectory(empty);
            var licc = new Licensing(Program.appName);
            Assert.False(DalviViaLicenseStartup.TryReadLicenseStatus(licc, out _));
            Assert.False(DalviViaLicenseStartup.HasAnyLicenseArtifactInAppFolder());
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(empty, true);
        }
    }

    [Fact]
    public void ReadIniFile_reads_the_values_and_fills_the_defaults()
    {
        string ini = Path.GetTempFileName();
        // Values are written in other cases and spellings (csv, f9, key UV) to check that reading
        // normalises them: Format becomes CSV, QuitShortcut F9, and UV sets UVScann.
        File.WriteAllText(ini, "[EXPORT]\nSaveScann = True\nFormat = csv\nFolder = /tmp/scan\n\n[OPTIONS]\nScanModel = 6\nUV = true\nB1 = 70\n\n" +
            "[APPLICATION]\nVisibleWindows = false\nQuitShortcut = f9\n");
        try
        {
            Program.cfgScan = new Program.Config();
            Program.ReadIniFile(ini);
            var c = Program.cfgScan;
            Assert.Equal((true, "CSV", "/tmp/scan", 6, true, 70, false, "F9"), (c.SaveScann, c.Format, c.Folder, c.ScanModel, c.UVScann, c.B1, c.VisibleWindows, c.QuitShortcut));
            // None of these keys is in the file, so each must come out as its default.
            Assert.Equal(("SINGLE", "scann", "N/A", 60, 80, 10, "F2", false, false), (c.Method, c.FileName, c.ComPort, c.C1, c.B2, c.C3, c.ActivateWindow, c.ShowInTray, c.RFIDScann));
        }
        finally
        {
            File.Delete(ini);
        }
    }

    [Fact]
    public void ReadCountryCodes_maps_each_code_of_the_shipped_file_to_its_country()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "countrycodes.dat");
        Program.country = new();
        Program.ReadCountryCodes(file);
        // One entry per line of the shipped file, so no line is skipped or merged with another.
        Assert.Equal(File.ReadAllLines(file).Length, Program.country.Count);
        Assert.Equal(("România", "Germania", "Moldova"), (Program.country["ROU"], Program.country["D"], Program.country["MDA"]));
    }

    [Theory]
    [InlineData(false, "Valid")]
    [InlineData(true, "Expirat")]
    public void MainForm_shows_the_fields_of_the_scanned_document(bool expired, string state)
    {
        Program.cfgScan = new Program.Config();
        MainForm.scann = new MainForm.ID { Tip = "ID", Numele = "POPESCU", Prenumele = "ION", CNP = "1800101221144", ID_Seria = "XV", ID_Nr = "123456",
            Data_Nasterii = new DateTime(1980, 1, 1), Varsta = 46, Data_Expirarii = new DateTime(expired ? 2020 : 2030, 1, 1), Doc_Expirat = expired, ID_Valid = !expired };
        using var image = new Bitmap(40, 30);
        using var form = new MainForm();
        form.Show();
        form.ShowScan(image);
        string Field(int i) => form.Controls.Find("field" + i, false)[0].Text;
        Assert.Equal(("POPESCU", "ION", "1800101221144", "XV", "123456"), (Field(0), Field(1), Field(2), Field(4), Field(5)));
        Assert.Equal(("01.01.1980", "46", state), (Field(7), Field(8), Field(14)));
        // The same Bitmap object is expected, not a copy.
        Assert.Same(image, ((PictureBox)form.Controls.Find("docImage", false)[0]).Image);
        Assert.False(form.portraitBox.Visible);
        // Closes any InvalidAlert windows left open by showing the scan so they don't outlive the
        // test.
        Application.OpenForms.OfType<InvalidAlert>().ToList().ForEach(alert => alert.Close());
    }

    [Fact]
    public void Settings_opened_unchanged_asks_no_restart_a_new_scanner_or_quit_key_does()
    {
        string cwd = Directory.GetCurrentDirectory();
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // The copy changes the scanner model and COM port, so the form opens with saved values
        // that are not the defaults.
        File.WriteAllText(Path.Combine(dir, "settings.ini"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.ini"))
            .Replace("ScanModel = 0", "ScanModel = 3").Replace("ComPort = N/A", "ComPort = COM5"));
        try
        {
            Directory.SetCurrentDirectory(dir);
            Program.cfgScan = new Program.Config();
            using var main = new MainForm();
            using var settings = new Settings(main);
            settings.Show();
            // Loading the saved values into the controls must not count as a change.
            Assert.False(Program.reloadApp);
            ((ComboBox)settings.Controls.Find("tipScanner", false)[0]).SelectedIndex = 6;
            Assert.True(Program.reloadApp);
            // Reset so the next assertion sees only the quit-key change.
            Program.reloadApp = false;
            ((ComboBox)settings.Controls.Find("QuitShortcut", false)[0]).SelectedIndex = 4;
            Assert.True(Program.reloadApp);
        }
        finally
        {
            Program.reloadApp = false;
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void MainForm_gets_its_window_back_when_the_image_window_closes()
    {
        Program.cfgScan = new Program.Config();
        MainForm.scann = new MainForm.ID { Tip = "ID", ID_Valid = true };
        using var form = new MainForm();
        form.Show();
        form.ShowScan(new Bitmap(40, 30));
        bool stuck = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Runs inside the image window's modal loop: a visible window is closed with its own
        // button; a hidden one that still blocks is marked stuck and ended with Cancel so the test
        // can finish.
        timer.Tick += (_, _) =>
        {
            var image = Application.OpenForms.OfType<ID_image>().FirstOrDefault();
            if (image?.Visible == true) ((Button)image.Controls.Find("guna2CircleButton1", true)[0]).PerformClick();
            else if (image != null) (stuck, image.DialogResult) = (true, DialogResult.Cancel);
        };
        timer.Start();
        // Returns only once the image window is gone; MainForm must then be enabled again.
        form.ShowDocumentImage();
        Assert.False(stuck);
        Assert.True(form.Enabled);
    }

    [Fact]
    public void MainForm_starts_hidden_without_VisibleWindows_keeps_its_loop_running_until_ActivateWindow()
    {
        Program.cfgScan = new Program.Config { VisibleWindows = false };
        bool hidden = false, shown = false;
        // Its own thread: a message loop that stops running leaves the thread behind and fails the test, instead of hanging the run.
        var thread = new System.Threading.Thread(() =>
        {
            using var form = new MainForm();
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, _) =>
            {
                // While hidden the tick asks for ActivateWindow; once visible it closes the form,
                // ending Application.Run, so both flags set means the loop kept running while
                // hidden.
                if (form.Visible) (shown, _) = (true, form.BeginInvoke(new Action(form.Close))); // BeginInvoke: the loop runs too
                else (hidden, _) = (true, form.BeginInvoke(new Action(form.ActivateWindow)));
            };
            timer.Start();
            Application.Run(form);
        }) { IsBackground = true };
        thread.Start();
        // Thirty seconds is the limit for the whole hidden-then-shown cycle.
        Assert.True(thread.Join(30000));
        Assert.True(hidden && shown);
    }
}
