/*
 * Exercises the Torvinix (ScanModel 7) path: the main window, the RealPassSDK class, and the MRZ,
 * visual-zone and device helpers. Each window test builds a document folder with Document, points
 * REALPASS_DOCUMENT at it, and calls Scan. Scan resets the static scan result and waits until the
 * window's torvinixStatus text shows the expected state. Folders are recorded in dirs and deleted
 * by Dispose, which also clears REALPASS_DOCUMENT. Pointing the variable at another folder while a
 * window is open is how one document is taken off and another laid on.
 */
extern alias DalviVia;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Torvinix;
using Xunit;

namespace Tests.TorvinixReader;

using DalviVia::DALVALIX;

/// <summary>The Torvinix scan (ScanModel 7) through the RealPassSDK stand-in, whose document is the REALPASS_DOCUMENT folder.</summary>
public class TorvinixTests : IDisposable
{
	/// <summary>
	/// Every folder made by Document, for Dispose to delete; xUnit creates a new instance per test,
	/// so the list holds only one test's folders.
	/// </summary>
	readonly System.Collections.Generic.List<string> dirs = new();

	/// <summary>After each test (its finally): no document left for later tests, no temp folders.</summary>
	public void Dispose()
	{
		Environment.SetEnvironmentVariable("REALPASS_DOCUMENT", null);
		dirs.ForEach(d => Directory.Delete(d, true));
	}

	/// <summary>
	/// A passport whose personal-number field is the CNP 1850312400012, and an ID card whose number
	/// field reads RX123456 followed by a filler, giving number 123456 and expiry 310704.
	/// </summary>
	const string PassportL1 = "P<ROUPOPESCU<<ION<MIHAI<<<<<<<<<<<<<<<<<<<<<";
	const string PassportL2 = "0512345673ROU8503127M30011561850312400012<74";
	static readonly string[] IdCard = { "IDROURX123456<92920704123455<<", "9207042F3107047ROU<<<<<<<<<<<8", "IONESCU<<MARIA<<<<<<<<<<<<<<<<" };

	/// <summary>
	/// Encodes tag, length and value: lengths under 0x80 take one byte, longer ones 0x82 and then
	/// two big-endian bytes, e.g. a 200-byte value gets 82 00 C8.
	/// </summary>
	static byte[] Tlv(byte[] tag, byte[] value) =>
		tag.Concat(value.Length < 0x80 ? new[] { (byte)value.Length } : new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length }).Concat(value).ToArray();

	/// <summary>
	/// A blank 40x50 bitmap encoded in the requested format; BMP for the page images, JPEG for DG2
	/// and ePhoto.
	/// </summary>
	static byte[] Image(ImageFormat format)
	{
		using var bitmap = new Bitmap(40, 50);
		using var stream = new MemoryStream();
		bitmap.Save(stream, format);
		return stream.ToArray();
	}

	/// <summary>A document folder: MRZ lines, page images, and with a chip DG1 (its MRZ) and DG2 (its face image or none).</summary>
	string Document(string[] mrz, bool chip = true, bool dg2Image = true, bool ePhoto = false, byte[] dg2 = null)
	{
		string dir = Path.Combine(Path.GetTempPath(), "torvinix-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		dirs.Add(dir);
		// No MRZ lines means an empty folder, which the window reports as no document.
		if (mrz.Length == 0) return dir;
		File.WriteAllLines(Path.Combine(dir, "mrz.txt"), mrz);
		// The wh, uv and photo pages, all 40x50, are written before the chip check, so a chipless
		// document still has images.
		foreach (string name in new[] { "wh", "uv", "photo" }) File.WriteAllBytes(Path.Combine(dir, name + ".bmp"), Image(ImageFormat.Bmp));
		if (!chip) return dir;
		// DG1 wraps the MRZ lines joined without separators in the nested tags shown; DG2 wraps
		// the given dg2 bytes, a JPEG, or 64 zero bytes when dg2Image is false.
		File.WriteAllBytes(Path.Combine(dir, "dg1.bin"), Tlv(new byte[] { 0x61 }, Tlv(new byte[] { 0x5F, 0x1F }, Encoding.ASCII.GetBytes(string.Concat(mrz)))));
		File.WriteAllBytes(Path.Combine(dir, "dg2.bin"), Tlv(new byte[] { 0x75 }, Tlv(new byte[] { 0x5F, 0x2E }, dg2 ?? (dg2Image ? Image(ImageFormat.Jpeg) : new byte[64]))));
		if (ePhoto) File.WriteAllBytes(Path.Combine(dir, "ephoto.jpg"), Image(ImageFormat.Jpeg));
		return dir;
	}

	/// <summary>
	/// DoEvents every 20 ms until done is true or the limit passes; no failure on timeout, so the
	/// caller's asserts decide.
	/// </summary>
	static void WaitFor(Func<bool> done, int seconds = 10)
	{
		for (DateTime end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
	}

	/// <summary>MainForm with ScanModel 7 on the given document; returns once the window's status contains <paramref name="status"/>.</summary>
	static MainForm Scan(string dir, string status, string exportFolder = null)
	{
		Environment.SetEnvironmentVariable("REALPASS_DOCUMENT", dir);
		// SaveScann is on only when an export folder is given, so most scans export nothing.
		Program.cfgScan = new Program.Config { ScanModel = TorvinixScanner.ScanModel, UVScann = true, RFIDScann = true, VisibleWindows = true,
			SaveScann = exportFolder != null, AutoExport = true, Folder = exportFolder, FileName = "scann", Format = "JSON", Method = "MULTIPLE" };
		// scann and UVImage are static; they are reset so that waits and asserts see only this
		// window's read.
		MainForm.scann = new MainForm.ID();
		MainForm.UVImage = null;
		var form = new MainForm();
		form.Show();
		// The limit is the window's no-document interval plus 10 s, long enough for even the
		// no-document status to appear.
		WaitFor(() => form.torvinixStatus.Text.Contains(status), MainForm.TorvinixNoDocumentSeconds + 10);
		return form;
	}

	[Fact]
	public void PassportFillsTheWindowFromTheChip()
	{
		using MainForm form = Scan(Document(new[] { PassportL1, PassportL2 }), "cip citite");
		Assert.Equal(("POPESCU", "ION MIHAI", "PE", "051234567", "1850312400012"),
			(MainForm.scann.Numele, MainForm.scann.Prenumele, MainForm.scann.Tip, MainForm.scann.ID_Nr, MainForm.scann.CNP));
		Assert.Equal(new DateTime(1985, 3, 12), MainForm.scann.Data_Nasterii);
		Assert.NotNull(MainForm.UVImage);
		Assert.NotNull(form.portraitBox.Image);
		// Static record of where the last portrait came from; with a decodable JPEG in DG2 it is
		// DG2_JPEG.
		Assert.Equal("DG2_JPEG", TorvinixEDoc.LastPortraitSource);
		form.Close();
	}

	[Fact]
	public void Jpeg2000ChipPortraitShowsAndTheProgramGoesOn()
	{
		Program.cfgScan = new Program.Config { ScanModel = TorvinixScanner.ScanModel };
		DalviViaNativeRuntime.Warmup(); // as Program.Main before the window
		// A gray 40x50 image encoded as JPEG 2000 becomes DG2, so the portrait must be decoded
		// from that format and the scan still has to reach the chip-read status.
		using var jp2 = new ImageMagick.MagickImage(ImageMagick.MagickColors.Gray, 40, 50) { Format = ImageMagick.MagickFormat.Jp2 };
		using MainForm form = Scan(Document(new[] { PassportL1, PassportL2 }, dg2: jp2.ToByteArray()), "cip citite");
		Assert.Equal("DG2_JP2", TorvinixEDoc.LastPortraitSource);
		Assert.NotNull(form.portraitBox.Image);
		form.Close();
	}

	[Fact]
	public void IdCardFillsTheWindow()
	{
		using MainForm form = Scan(Document(IdCard), "cip citite");
		Assert.Equal(("IONESCU", "MARIA", "ID", "RX", "123456", "2920704123455"),
			(MainForm.scann.Numele, MainForm.scann.Prenumele, MainForm.scann.Tip, MainForm.scann.ID_Seria, MainForm.scann.ID_Nr, MainForm.scann.CNP));
		Assert.Equal(new DateTime(2031, 7, 4), MainForm.scann.Data_Expirarii);
		Assert.Empty(Application.OpenForms.OfType<InvalidAlert>());
		bool opened = false; // a click on the document's image opens the image window, as with the Regula reader
		using var timer = new System.Windows.Forms.Timer { Interval = 100 };
		// Closes every image window it finds by setting its DialogResult to Cancel, and records
		// that one was opened.
		timer.Tick += (_, _) => Application.OpenForms.OfType<ID_image>().ToList().ForEach(image => (opened, image.DialogResult) = (true, DialogResult.Cancel));
		timer.Start();
		// OnClick is protected, so reflection raises the Click event on docImage as a user click
		// would; Invoke returns only after the handler does.
		typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
			.Invoke(form.Controls.Find("docImage", false)[0], new object[] { EventArgs.Empty });
		Assert.True(opened);
		form.Close();
	}

	[Fact]
	public void ExpiredDocumentOpensInvalidAlert()
	{
		using MainForm form = Scan(Document(new[] { IdCard[0], "9207042F2107040ROU<<<<<<<<<<<0", IdCard[2] }), "cip citite");
		Assert.True(MainForm.scann.Doc_Expirat);
		var alert = Application.OpenForms.OfType<InvalidAlert>().Single();
		Assert.Equal("Documentul este expirat.", alert.messageAllert.Text);
		alert.Close();
		form.Close();
	}

	[Fact]
	public void LargerImageAfterASmallerOneIsRead()
	{
		string dir = Document(IdCard);
		// Overwrites uv.bmp with an 80x100 image, so the UV page is larger than the 40x50 image
		// read before it; UVImage must take the new size.
		using (var uv = new Bitmap(80, 100)) uv.Save(Path.Combine(dir, "uv.bmp"), ImageFormat.Bmp); // after the 40x50 white image
		using MainForm form = Scan(dir, "cip citite");
		Assert.Equal(new Size(80, 100), MainForm.UVImage?.Size);
		form.Close();
	}

	[Fact]
	public void ConnectWithoutReaderFails()
	{
		Environment.SetEnvironmentVariable("REALPASS_DOCUMENT", null);
		// With no REALPASS_DOCUMENT set, Connect to reader 0 must not return RP_SUCCESS; logging
		// is turned off.
		Assert.NotEqual(RealPassSDK.RP_SUCCESS, new RealPassSDK { m_bLog = false }.Connect(0));
	}

	[Fact]
	public void EmptyFolderReportsNoDocument()
	{
		using MainForm form = Scan(Document(new string[0]), "niciun document");
		Assert.Contains("niciun document", form.torvinixStatus.Text);
		Assert.Null(MainForm.scann.Numele);
		form.Close();
	}

	[Fact]
	public void UnreadDocumentIsShownButNotExported()
	{
		// The folder with an unreadable MRZ is both the second document and the export folder, so
		// scann.json is written beside it.
		string dir = Document(new[] { "XXXXXXXXXX", "1234567890" });
		using MainForm form = Scan(Document(IdCard), "cip citite", dir);
		Control export = form.Controls.Find("exportButton", false)[0];
		// After the ID card read, export is enabled and the automatic export has already written
		// one entry.
		Assert.True(export.Enabled);
		Environment.SetEnvironmentVariable("REALPASS_DOCUMENT", Document(new string[0])); // the read document is taken off, the unread one laid on
		WaitFor(() => form.torvinixStatus.Text.Contains("niciun document"), MainForm.TorvinixNoDocumentSeconds + 10);
		Environment.SetEnvironmentVariable("REALPASS_DOCUMENT", dir);
		// MRZ necitit is the status for a page whose MRZ could not be read.
		WaitFor(() => form.torvinixStatus.Text.Contains("MRZ necitit"));
		Assert.NotNull(((PictureBox)form.Controls.Find("docImage", false)[0]).Image);
		// The unread page is shown, export is disabled, and scann.json still holds only the card's
		// entry.
		Assert.False(export.Enabled);
		Assert.Single(Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(Path.Combine(dir, "scann.json"))));
		form.Close();
	}

	[Fact]
	public void TryDetectReadsSerialAndSensors()
	{
		Environment.SetEnvironmentVariable("REALPASS_DOCUMENT", null);
		// With no document variable set, no reader is detected.
		Assert.False(TorvinixScanner.TryDetect());
		Environment.SetEnvironmentVariable("REALPASS_DOCUMENT", Document(new string[0]));
		Environment.SetEnvironmentVariable("REALPASS_SERIAL", "RPN-TEST-42");
		Assert.True(TorvinixScanner.TryDetect());
		// The serial is cleared right after detection; Info must keep the value that was read,
		// with UV and RFID both reported by the SDK.
		Environment.SetEnvironmentVariable("REALPASS_SERIAL", null);
		Assert.Equal(("RPN-TEST-42", true, true), (TorvinixScanner.Info.Serial, TorvinixScanner.Info.SdkUv, TorvinixScanner.Info.SdkRfid));
	}

	[Theory]
	[InlineData(PassportL1, PassportL2, true)]
	[InlineData("P<ROUPOPESCU<<ION<MIHAI(((<<<<<<<<<<<<<<<<<<", "O5I2345673ROU85O3127M30011561850312400012<74", true)]
	[InlineData("p< rou popescu << ion < mihai", "0512345673 ROU 8503127 M 3001156 1850312400012 < 74", true)]
	[InlineData("IDROURX123456<92920704123455<<", "9207042F3107047ROU<<<<<<<<<<<8", false)]
	[InlineData("P<ROUPOPESCU<IONESCU<<ION<MIHAI<<<<<<<<<<<<<", PassportL2, true, "P<ROUPOPESCU<IONESCU<<ION<MIHAI<<<<<<<<<<<<<")]
	[InlineData(PassportL1, "0512345673ROU8503121M30011561850312400012<75", true, null, "0512345673ROU8503121M30011561850312400012<75")]   // nothing closes the composite: read as is
	public void TryBuildRepairsPassportLines(string read1, string read2, bool passport, string? expected1 = null, string? expected2 = null)
	{
		Assert.Equal(passport, TorvinixMrzTd3.TryBuild(new[] { read1, read2 }, out string line1, out string line2));
		if (passport) Assert.Equal((expected1 ?? PassportL1, expected2 ?? PassportL2), (line1, line2));
	}

	/// <summary>
	/// The birth place may have a comma before JUD. or not; diacritics are removed, so SĂCELE and
	/// BRAȘOV give SACELE and BRASOV, and the issue date 15.01.2020 is taken from after its label.
	/// </summary>
	[Theory]
	[InlineData("SĂCELE JUD. BRAȘOV")]
	[InlineData("SĂCELE, JUD. BRAȘOV")]
	public void VizFieldsComeFromTheirLabels(string birthPlace)
	{
		TorvinixVisFields viz = TorvinixPassportVisFields.Parse(new[]
		{
			"Nume/Surname POPESCU", "Locul nașterii/Place of birth", birthPlace,
			"Data eliberării/Date of issue 15.01.2020", "Autoritatea/Authority SPCEP BRASOV", "12.03.1985",
		}, new DateTime(1985, 3, 12), new DateTime(2030, 1, 15), "POPESCU", "ION MIHAI");
		Assert.Equal(("SACELE", "BRASOV", "SPCEP BRASOV", new DateTime(2020, 1, 15)), (viz.BirthPlace, viz.BirthCounty, viz.Authority, viz.IssueDate));
	}

	/// <summary>
	/// A device counts only with vendor 16D1: product 1101 is enough even with an empty name,
	/// product 2000 needs a name such as Torvinix RealPass-N, and another vendor is refused even
	/// when the name is RealPass.
	/// </summary>
	[Theory]
	[InlineData(@"USB\VID_16D1&PID_1101\5&2A", "", true)]
	[InlineData(@"USB\VID_16D1&PID_2000\1", "Torvinix RealPass-N", true)]
	[InlineData(@"USB\VID_16D1&PID_2000\1", "Camera", false)]
	[InlineData(@"USB\VID_0000&PID_1101\1", "RealPass", false)]
	public void IsRealPassDeviceByVendorAndProduct(string id, string name, bool expected) =>
		Assert.Equal(expected, TorvinixScanner.IsRealPassDevice(id, name));

	/// <summary>
	/// Drives RealPassSDK directly: a DG2 JPEG wins, then the ePhoto, then the photo bitmap passed
	/// to Read; HasPortrait holds in every case.
	/// </summary>
	[Theory]
	[InlineData(true, false, "DG2_JPEG")]
	[InlineData(false, true, "SDK_E_PHOTO_JPEG")]
	[InlineData(false, false, "SDK_E_PHOTO_BITMAP")]
	public void PortraitPrefersDg2ThenEPhotoThenSdkPhoto(bool dg2Image, bool ePhoto, string source)
	{
		Environment.SetEnvironmentVariable("REALPASS_DOCUMENT", Document(new[] { PassportL1, PassportL2 }, true, dg2Image, ePhoto));
		var sdk = new RealPassSDK { m_bLog = false };
		var done = new ManualResetEventSlim();
		// Create takes the event callback; the wait ends on DOCUMENT_READING_COMPLETE, so Read
		// runs only after the document has been read.
		sdk.Create(e => { if (e == RealPassSDK.EventType.DOCUMENT_READING_COMPLETE) done.Set(); }, (_, _) => { });
		sdk.Connect(0);
		sdk.ReadDocument();
		Assert.True(done.Wait(10000));
		// This 30x40 bitmap is the SDK photo, used when there is neither a DG2 image nor an
		// ePhoto.
		using var photo = new Bitmap(30, 40);
		TorvinixEDocResult result = TorvinixEDoc.Read(sdk, photo);
		sdk.Disconnect();
		sdk.Destroy();
		Assert.Equal(source, result.PortraitSource);
		Assert.True(result.HasPortrait);
	}
}
