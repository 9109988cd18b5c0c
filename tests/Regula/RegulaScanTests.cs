/*
 * Drives the main window's Regula scan (ScanModel 6) end to end and checks the helper classes it
 * relies on. Each window test writes a document folder (mrz.txt, page images, optionally dg1.txt)
 * and names it through PASSPR40_DOCUMENT. It then sets Program.cfgScan and resets the static
 * MainForm.scann before building the window, and pumps the message loop until that static result
 * changes. The PIN/CAN dialogs and any message window are answered from a WinForms timer, which
 * ticks on the UI thread while those windows are open. The remaining tests call RegulaMrzMapper,
 * MainForm.ApplyRegulaChip, RegulaRfidExpectation and RegulaCeiPinCanPrompt directly, with XML
 * built by MrzXml.
 */
extern alias DalviVia;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Tests.Regula;

using DalviVia::DALVALIX;

/// <summary>The Regula scan of the main window (ScanModel 6) with the PasspR40 stand-in, the MRZ rules, the chip's place, the PIN/CAN prompt.</summary>
public class RegulaScanTests
{
    /// <summary>
    /// A three-line TD1 card and a two-line TD3 passport, each line ending in a newline as the
    /// reader's mrz.txt; the card yields series RX, number 1234567 and CNP 2900512401238 in the
    /// first theory case.
    /// </summary>
    const string IdCard = "IDROURX123456762900512401238<<\n9005123F3105124ROU<<<<<<<<<<<3\nIONESCU<<MARIA<ELENA<<<<<<<<<<\n";
    const string Passport = "P<ROUPOPESCU<<ION<ANDREI<<<<<<<<<<<<<<<<<<<<\n0512345673ROU8503172M30010191850317401237<28\n";

    /// <summary>
    /// Smallest real JPEG the window can decode: a blank 8x6 bitmap encoded in memory, written out
    /// as vis.jpg and uv.jpg.
    /// </summary>
    static byte[] Jpeg()
    {
        using var image = new Bitmap(8, 6);
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }

    /// <summary>
    /// Runs Application.DoEvents every 20 ms until done is true or 30 s pass; it never fails on
    /// timeout, so the asserts after it are what report a scan that didn't finish.
    /// </summary>
    static void Pump(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
    }

    /// <summary>
    /// The third case is the card with its expiry changed to 150512, so 2015-05-12 has passed and
    /// an InvalidAlert must open; for the passport the type maps to PE and series and number both
    /// hold the document number 051234567.
    /// </summary>
    [Theory]
    [InlineData(IdCard, "IONESCU MARIA ELENA", "2900512401238", "ID", "RX", "1234567", "1990-05-12", "2031-05-12", false)]
    [InlineData(Passport, "POPESCU ION ANDREI", "1850317401237", "PE", "051234567", "051234567", "1985-03-17", "2030-01-01", false)]
    [InlineData("IDROURX123456762900512401238<<\n9005123F1505124ROU<<<<<<<<<<<3\nIONESCU<<MARIA<ELENA<<<<<<<<<<\n",
        "IONESCU MARIA ELENA", "2900512401238", "ID", "RX", "1234567", "1990-05-12", "2015-05-12", true)]
    public void MainForm_ScansTheDocumentPutOnTheReader(string mrz, string name, string cnp, string type, string series, string number, string birth, string expiry, bool alert)
    {
        // A GUID-named folder per run, so no mrz.txt from another run can be read; it doubles as
        // the export folder for scann.json.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "regula-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(dir, "mrz.txt"), mrz);
        foreach (var image in new[] { "vis.jpg", "uv.jpg" }) File.WriteAllBytes(Path.Combine(dir, image), Jpeg());
        Environment.SetEnvironmentVariable("PASSPR40_DOCUMENT", dir);
        Program.cfgScan = new Program.Config { ScanModel = 6, UVScann = true, VisibleWindows = false, // ascunsă: cititorul pornește și așa
            SaveScann = true, AutoExport = true, Folder = dir, FileName = "scann", Format = "JSON", Method = "MULTIPLE" };
        // scann is static and shared by every window, so it is reset here; otherwise the Pump
        // condition below could already hold from an earlier test.
        MainForm.scann = new MainForm.ID();
        using (var form = new MainForm())
        {
            form.Show();
            Pump(() => MainForm.scann.Numele != null);
            var s = MainForm.scann;
            Assert.Equal((name, cnp, type, series, number), (s.Numele + " " + s.Prenumele, s.CNP, s.Tip, s.ID_Seria, s.ID_Nr));
            Assert.Equal((birth, expiry), (s.Data_Nasterii.ToString("yyyy-MM-dd"), s.Data_Expirarii.ToString("yyyy-MM-dd")));
            // field0 shows only the surname and field2 the CNP, so the visible window is checked
            // as well as the static result.
            Assert.Equal((s.Numele, cnp), (form.Controls.Find("field0", false)[0].Text, form.Controls.Find("field2", false)[0].Text));
            Assert.NotNull(MainForm.UVImage);
            // Any open alert counts; they are closed so that the second read below starts with
            // none open.
            var alerts = Application.OpenForms.OfType<InvalidAlert>().ToList();
            Assert.Equal(alert, alerts.Any());
            alerts.ForEach(a => a.Close());
            Environment.SetEnvironmentVariable("PASSPR40_DOCUMENT", Path.Combine(dir, "none")); // the read document taken off, a page without MRZ laid on
            Thread.Sleep(300); // the reader sees the glass empty
            // Without mrz.txt the same folder becomes a page that still has images but no MRZ.
            File.Delete(Path.Combine(dir, "mrz.txt"));
            Environment.SetEnvironmentVariable("PASSPR40_DOCUMENT", dir);
            // A read without an MRZ clears the name, which is what ends this wait.
            Pump(() => MainForm.scann.Numele == null);
            Assert.Null(MainForm.scann.Numele);
            // The page image stays displayed, but export is disabled and scann.json keeps only the
            // first, successful read: the unread page is not added.
            Assert.NotNull(((PictureBox)form.Controls.Find("docImage", false)[0]).Image);
            Assert.False(form.Controls.Find("exportButton", false)[0].Enabled);
            Assert.Single(Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(Path.Combine(dir, "scann.json"))));
            Assert.Empty(Application.OpenForms.OfType<InvalidAlert>());
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MainForm_CeiChipReadAsksPinAndCanAndReportsTheWorkersRefusalKeepingTheSeriesSplit()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "regula-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var file in new[] { "mrz.txt", "dg1.txt" }) File.WriteAllText(Path.Combine(dir, file), IdCard);
        File.WriteAllBytes(Path.Combine(dir, "vis.jpg"), Jpeg());
        Environment.SetEnvironmentVariable("PASSPR40_DOCUMENT", dir);
        Program.cfgScan = new Program.Config { ScanModel = 6, RFIDScann = true };
        MainForm.scann = new MainForm.ID();
        string report = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Tag marks a dialog already answered, so the same dialog isn't filled and clicked
            // twice while it stays open across several ticks.
            var dialog = Application.OpenForms.OfType<pincan>().FirstOrDefault(d => d.Tag == null);
            var message = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not pincan and not MainForm and not splashscreen);
            if (dialog != null)
            {
                dialog.Tag = 1;
                (dialog.Controls["CAN"].Text, dialog.Controls["PIN"].Text) = ("123456", "1234");
                // The click is posted with BeginInvoke, so it runs after this tick returns, inside
                // the dialog's own message loop rather than inside the timer handler.
                dialog.BeginInvoke(new Action(((Button)dialog.Controls["savepincan"]).PerformClick));
            }
            else if (message != null) { report = message.Text; message.Close(); }
        };
        timer.Start();
        // Mono's form context posts to the thread of the process's first control (an earlier test's thread, where nothing
        // pumps): the await after the worker comes back to this thread through the window instead.
        var (context, autoInstall) = (SynchronizationContext.Current, WindowsFormsSynchronizationContext.AutoInstall);
        WindowsFormsSynchronizationContext.AutoInstall = false;
        try
        {
            using var form = new MainForm();
            SynchronizationContext.SetSynchronizationContext(new WindowContext(form));
            // Waits for both the refusal message and field4 showing the series RX, which the
            // window keeps apart from the number.
            Pump(() => report != null && form.Controls.Find("field4", false)[0].Text == "RX");
            // report holds the message window's title, RFID; scann keeps RX and 1234567 as
            // separate series and number rather than one RX1234567.
            Assert.Equal(("RFID", "RX", "1234567"), (report, MainForm.scann.ID_Seria, MainForm.scann.ID_Nr));
        }
        finally
        {
            // Both values are restored so that later tests in the process get the default WinForms
            // context behaviour again.
            WindowsFormsSynchronizationContext.AutoInstall = autoInstall;
            SynchronizationContext.SetSynchronizationContext(context);
        }
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Only Post is routed to the window's thread; Send keeps the base behaviour of running the
    /// callback directly on the calling thread.
    /// </summary>
    sealed class WindowContext(Control window) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object state) => window.BeginInvoke(callback, state);
    }

    /// <summary>
    /// Builds a DocVisualExtendedInfo element with one Document_Text_Data_Field per (FieldType,
    /// Buf_Text) pair, the XML shape that ApplyXml and ApplyRegulaChip are given here.
    /// </summary>
    static string MrzXml(params (int Type, string Text)[] fields) => new XElement("DocVisualExtendedInfo", fields.Select(f =>
        new XElement("Document_Text_Data_Field", new XElement("FieldType", f.Type), new XElement("Buf_Text", f.Text)))).ToString();

    /// <summary>
    /// Fields passed: 0 document class, 2 document number, 7 CNP, 5 birth date as YYMMDD, and 3 an
    /// expiry of 300101. A wrong CNP check digit empties the CNP; birth 990101 becomes 1899-01-01
    /// because that CNP begins with 3.
    /// </summary>
    [Theory]
    [InlineData("ID", "RX1234567", "2900512401238", "900512", "ID", "RX", "1234567", "2900512401238", "1990-05-12")]
    [InlineData("ID", "RX1234567", "2900512401239", "900512", "ID", "RX", "1234567", "", "1990-05-12")]   // CNP checksum wrong
    [InlineData("P", "051234567", "1850317401237", "850317", "PE", "051234567", "051234567", "1850317401237", "1985-03-17")]
    [InlineData("ID", "RX1234567", "3990101401230", "990101", "ID", "RX", "1234567", "3990101401230", "1899-01-01")] // century from the CNP
    public void MrzMapper_SplitsTheSeriesChecksTheCnpAndTakesTheCenturyFromIt(string docClass, string docNumber, string cnp, string birth,
        string type, string series, string number, string mappedCnp, string birthDate)
    {
        var id = new MainForm.ID();
        RegulaMrzMapper.ApplyXml(id, MrzXml((0, docClass), (2, docNumber), (7, cnp), (5, birth), (3, "300101")));
        Assert.Equal((type, series, number, mappedCnp, birthDate), (id.Tip, id.ID_Seria, id.ID_Nr, id.CNP, id.Data_Nasterii.ToString("yyyy-MM-dd")));
    }

    [Fact]
    public void ChipRead_FillsTheCountiesFromDg11()
    {
        MainForm.scann = new MainForm.ID();
        // A successful EID_CHIP result with no fields of its own: extra field 6 feeds Jud_Nastere
        // and 17 feeds Judet, e.g. JUD. BRASOV gives BRASOV and JUD. CLUJ gives CLUJ, while the
        // surname comes from field 8 of the page XML.
        var chip = new RegulaPassportRfidReader.Result(true, "EID_CHIP", "", new System.Collections.Generic.Dictionary<int, string>())
        {
            ExtraFields = new System.Collections.Generic.Dictionary<int, string> { [6] = "SACELE, JUD. BRASOV", [17] = "JUD. CLUJ, MUN. CLUJ-NAPOCA, STR. EXEMPLU NR.1" },
        };
        MainForm.ApplyRegulaChip(chip, MrzXml((0, "ID"), (2, "RX1234567"), (8, "IONESCU")), null);
        Assert.Equal(("IONESCU", "BRASOV", "CLUJ"), (MainForm.scann.Numele, MainForm.scann.Jud_Nastere, MainForm.scann.Judet));
    }

    /// <summary>
    /// The chip's place is read from an RFID_Presence number or an RFIDPresence name; two
    /// conflicting elements, and XML that doesn't parse, both give Unknown rather than an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData("<d><RFID_Presence>2</RFID_Presence></d>", "ExpectedOnBack")]
    [InlineData("<d><RFIDPresence>rfpMainPage</RFIDPresence></d>", "ExpectedOnFront")]
    [InlineData("<d><RFID_Presence>0</RFID_Presence></d>", "NotExpected")]
    [InlineData("<d><RFID_Presence>0</RFID_Presence><RFID_Presence>1</RFID_Presence></d>", "Unknown")]
    [InlineData("<d>", "Unknown")]
    public void RfidExpectation_ReadsWhereTheChipIs(string xml, string expected)
    {
        Assert.Equal(expected, RegulaRfidExpectation.FromDocumentTypeXml(xml).ToString());
    }

    /// <summary>
    /// A five-digit CAN is refused with a message, and TryPrompt returns false once the dialog is
    /// closed; six digits with a four-digit PIN are accepted and handed back unchanged.
    /// </summary>
    [Theory]
    [InlineData("12345", "1234", false)]
    [InlineData("123456", "1234", true)]
    public void PinCanPrompt_TakesASixDigitCanAndAFourDigitPin(string can, string pin, bool accepted)
    {
        bool refused = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Any window other than the dialog is taken as the refusal message; it is checked
            // first, so the dialog is closed only after a refusal has been seen.
            var message = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not pincan);
            var dialog = Application.OpenForms.OfType<pincan>().FirstOrDefault();
            if (message != null) { refused = true; message.Close(); }
            else if (dialog != null && refused) dialog.Close();
            else if (dialog != null && dialog.Tag == null)
            {
                dialog.Tag = 1;
                (dialog.Controls["CAN"].Text, dialog.Controls["PIN"].Text) = (can, pin);
                dialog.BeginInvoke(new Action(((Button)dialog.Controls["savepincan"]).PerformClick));
            }
        };
        timer.Start();
        // Called on the test thread with no owner; it returns only when the dialog closes, which
        // is why the timer has to answer it.
        bool result = RegulaCeiPinCanPrompt.TryPrompt(null, out var givenPin, out var givenCan);
        Assert.Equal((accepted, !accepted), (result, refused));
        if (accepted) Assert.Equal((pin, can), (givenPin, givenCan));
    }
}
