/*
 * Drives a Torvinix reader through RealPassSDK callbacks and turns each read into the shared scann
 * record. The SDK calls TorvinixEvent for detection and reading stages and TorvinixData for each
 * piece of data. Both fill one TorvinixRead object, which is replaced at reading start, so each
 * document begins from an empty record. At reading complete the MRZ is taken from the chip when
 * the chip has one, otherwise from the optical read, and is parsed into an ID. The UI update is
 * posted through BeginInvoke, and detection is restarted after each timeout.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Torvinix;

namespace DALVALIX;

/// <summary>
/// Scanarea cu cititorul Torvinix (ScanModel 7): RealPassSDK detectează documentul așezat și îl citește (MRZ,
/// imagini, cu RFID și cipul); la sfârșitul citirii, pe firul SDK-ului, se completează <see cref="scann"/>, iar
/// fereastra se actualizează pe firul UI.
/// </summary>
public partial class MainForm
{
	/// <summary>Secunde fără document după care cititorul anunță că nu are niciun document.</summary>
	internal const int TorvinixNoDocumentSeconds = 3;

	private RealPassSDK torvinix;
	/// <summary>
	/// Initialised so that TorvinixData has a target even if data arrives before the first
	/// reading-start event.
	/// </summary>
	private TorvinixRead torvinixRead = new();
	internal Label torvinixStatus;

	/// <summary>Ce a dat SDK-ul pentru documentul citit acum.</summary>
	private sealed class TorvinixRead
	{
		public RealPassSDK.DocType Type;
		/// <summary>
		/// Empty strings rather than nulls, so length checks and parsing still work when an MRZ
		/// line never arrives; TD3 documents fill only two lines.
		/// </summary>
		public readonly string[] Mrz = { "", "", "" };
		public Bitmap White, Uv, Photo, ChipPhoto;
		public TorvinixEDocResult Chip;
	}

	private void StartTorvinix()
	{
		torvinixStatus = new Label { AutoSize = true, Location = new Point(140, 360), ForeColor = Color.Silver, Name = "torvinixStatus" };
		Controls.Add(torvinixStatus);
		// BeginInvoke from the SDK callbacks needs the form's handle, so it is created before the
		// SDK starts.
		if (!IsHandleCreated) CreateHandle();
		torvinix = new RealPassSDK { m_bLog = false };
		if (torvinix.Create(TorvinixEvent, TorvinixData) != RealPassSDK.RP_SUCCESS)
		{
			torvinix = null;
			torvinixStatus.Text = "Torvinix: cititorul nu a fost găsit";
			return;
		}
		torvinix.Connect(0);
		torvinix.m_sConfig.sDocDetectInfo.nTimeout = TorvinixNoDocumentSeconds;
		// Teardown runs in reverse of startup: stop detection, disconnect, then destroy.
		Disposed += (_, _) => { torvinix.StopDocDetect(); torvinix.Disconnect(); torvinix.Destroy(); };
		int result = torvinix.StartDocDetect();
		torvinixStatus.Text = result == RealPassSDK.RP_SUCCESS ? "Torvinix: așezați documentul pe cititor" : $"Torvinix: cititorul nu pornește ({result})";
	}

	/// <summary>
	/// Every label change and the optional update are marshalled to the UI thread, and update runs
	/// before the status text is set.
	/// </summary>
	private void TorvinixShow(string status, Action update = null) =>
		BeginInvoke(new Action(() => { update?.Invoke(); torvinixStatus.Text = "Torvinix: " + status; }));

	private void TorvinixEvent(RealPassSDK.EventType e)
	{
		switch (e)
		{
			case RealPassSDK.EventType.DOC_DETECT_ON:
				// A detected document starts a read, and the stages of that read arrive as later
				// events.
				torvinix.ReadDocument();
				break;
			case RealPassSDK.EventType.DOC_DETECT_TIMEOUT:
				TorvinixShow("niciun document pe cititor");
				// Detection is restarted so the reader waits for the next document.
				torvinix.StartDocDetect();
				break;
			case RealPassSDK.EventType.DOCUMENT_READING_START:
				torvinixRead = new TorvinixRead();
				TorvinixEDoc.ClearSessionCache();
				TorvinixShow("se citește documentul...");
				break;
			// The chip is read only when RFID scanning is on; ChipPhoto is whatever IMAGE_E_PHOTO
			// delivered before this event, possibly null.
			case RealPassSDK.EventType.EDOC_SUCCESS when Program.cfgScan.RFIDScann:
				torvinixRead.Chip = TorvinixEDoc.Read(torvinix, torvinixRead.ChipPhoto);
				break;
			case RealPassSDK.EventType.DOCUMENT_READING_COMPLETE:
				TorvinixComplete(torvinixRead);
				break;
		}
	}

	private void TorvinixData(RealPassSDK.DataType type, object data)
	{
		// The field is read once into a local, so all writes of one call go to the same object.
		TorvinixRead read = torvinixRead;
		if (data is Bitmap sdkImage) data = new Bitmap(sdkImage); // Mono nu desenează imaginile SDK-ului (citite din fluxul lui) în fereastră; copiile da
		switch (type)
		{
			case RealPassSDK.DataType.DOC_TYPE: read.Type = (RealPassSDK.DocType)data; break;
			case RealPassSDK.DataType.TEXT_MRZ1: read.Mrz[0] = (string)data; break;
			case RealPassSDK.DataType.TEXT_MRZ2: read.Mrz[1] = (string)data; break;
			case RealPassSDK.DataType.TEXT_MRZ3: read.Mrz[2] = (string)data; break;
			case RealPassSDK.DataType.IMAGE_WH: read.White = (Bitmap)data; break;
			case RealPassSDK.DataType.IMAGE_UV: read.Uv = (Bitmap)data; break;
			case RealPassSDK.DataType.IMAGE_PHOTO: read.Photo = (Bitmap)data; break;
			case RealPassSDK.DataType.IMAGE_E_PHOTO: read.ChipPhoto = (Bitmap)data; break;
		}
	}

	private void TorvinixComplete(TorvinixRead read)
	{
		// No white image and no first MRZ line means nothing was read, so the form is left as it
		// was.
		if (read.White == null && read.Mrz[0].Length == 0)
		{
			TorvinixShow("niciun document pe cititor");
			return;
		}
		ID id = TorvinixMap(read);
		// The chip portrait is preferred; if there is none or it decodes to null, the SDK photo is
		// used.
		Image portrait = (read.Chip?.HasPortrait == true ? TorvinixEDoc.DecodePortrait(read.Chip.PortraitJpeg) : null) ?? read.Photo;
		TorvinixConsole.WriteLine($"TORVINIX: document {read.Type}; MRZ={(id != null ? "da" : "nu")}; cip={read.Chip?.HasMrz == true}; portret={(portrait != null ? read.Chip?.PortraitSource ?? "SDK" : "nu")}");
		TorvinixShow(id == null ? "MRZ necitit" : read.Chip?.HasMrz == true ? "document și cip citite" : "document citit", () =>
		{
			// With no MRZ the images are still shown over an empty ID, and ShowScan is told the
			// document was not read.
			scann = id ?? new ID();
			UVImage = Program.cfgScan.UVScann ? read.Uv : null;
			portraitBox.Image = portrait;
			ShowScan(read.White, id != null);
		});
	}

	/// <summary>
	/// Câmpurile documentului din MRZ-ul cipului sau, fără el, din cel citit optic; un pașaport al cărui MRZ nu
	/// trece cifrele de control se reface cu <see cref="TorvinixMrzTd3"/>. null fără MRZ.
	/// </summary>
	private static ID TorvinixMap(TorvinixRead read)
	{
		string[] lines = read.Chip?.HasMrz == true ? new[] { read.Chip.Mrz1, read.Chip.Mrz2, read.Chip.Mrz3 } : read.Mrz;
		bool parsed = TorvinixParse(lines, out var m);
		bool passport = lines[0].StartsWith("P", StringComparison.Ordinal) || read.Type is RealPassSDK.DocType.PASSPORT or RealPassSDK.DocType.E_PASSPORT;
		// The passport is rebuilt only when parsing failed or a check digit failed; the rebuild
		// uses the non-empty optical lines, not the chip's, and is reparsed as two lines plus an
		// empty third.
		if (passport && !(parsed && m.bPassNumCDR && m.bBirthCDR && m.bExpiryCDR && m.bCompositeCDR)
			&& TorvinixMrzTd3.TryBuild(read.Mrz.Where(l => l.Length > 0), out string line1, out string line2))
		{
			parsed = TorvinixParse(new[] { line1, line2, "" }, out m);
		}
		if (!parsed) return null;

		// SDK fields are NUL-padded ASCII, so trailing NULs and then spaces are removed.
		string Text(byte[] b) => Encoding.ASCII.GetString(b).TrimEnd('\0').Trim();
		// Old-card example: optional 1234567 with birth 850315 gives 1850315234567; the first
		// 13-digit candidate wins, otherwise the CNP is empty.
		string birth = Text(m.strBirth), optional = Text(m.strOptional);
		// CNP: numărul personal întreg sau, pe cartea de identitate veche, prima cifră și ultimele șase.
		string cnp = new[] { optional, Text(m.strOptional2), optional.Length == 7 ? optional[0] + birth + optional.Substring(1) : "" }
			.FirstOrDefault(c => c.Length == 13 && c.All(char.IsDigit)) ?? "";
		// Fields are packed in the same FieldType/Buf_Text XML that RegulaMrzMapper reads, so one
		// mapper fills the ID for both readers.
		var xml = new XElement("Torvinix", new (string Type, string Value)[]
		{
			("0", Text(m.strDocType)), ("1", Text(m.strIssuingState)), ("2", Text(m.strDocNum)), ("3", Text(m.strExpiry)),
			("5", birth), ("7", cnp), ("8", Text(m.strSurname)), ("9", Text(m.strGivenNames)), ("12", Text(m.strSex)),
			("26", Text(m.strNationality)),
		}.Select(f => new XElement("Document_Text_Data_Field", new XElement("FieldType", f.Type), new XElement("Buf_Text", f.Value))));
		ID id = new ID();
		RegulaMrzMapper.ApplyXml(id, xml.ToString());
		if (id.Tip == "PE")
		{
			// For a passport the birth county comes from the optical lines, falling back to the
			// whole birthplace.
			TorvinixVisFields viz = TorvinixPassportVisFields.Parse(read.Mrz, id.Data_Nasterii, id.Data_Expirarii, id.Numele, id.Prenumele);
			id.Jud_Nastere = viz.BirthCounty.Length > 0 ? viz.BirthCounty : viz.BirthPlace;
		}
		return id;
	}

	private static bool TorvinixParse(string[] lines, out RealPassSDK.RP_MRZ_INFO_STRUCT info)
	{
		info = new RealPassSDK.RP_MRZ_INFO_STRUCT();
		// Each line becomes NUL-terminated ASCII bytes for the native parser, and a null line
		// becomes an empty one.
		byte[] Line(int i) => Encoding.ASCII.GetBytes((lines[i] ?? "") + "\0");
		return RealPassSDK.RP_ParsingMRZ(Line(0), Line(1), Line(2), ref info) == RealPassSDK.RP_SUCCESS;
	}
}
