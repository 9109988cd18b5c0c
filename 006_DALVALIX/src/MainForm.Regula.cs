using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DALVALIX;

/// <summary>
/// Scanarea cu cititorul Regula (ScanModel 6): la punerea documentului pe sticlă se citesc imaginile și MRZ-ul,
/// se completează <see cref="scann"/>, iar cu RFID activ se citește cipul prin worker. Evenimentele SDK-ului vin
/// pe firul lui și sunt trecute pe firul ferestrei.
/// </summary>
public partial class MainForm
{
	private RegulaNativeScanner regula;
	private int regulaDevice;
	private bool regulaBusy;
	private RegulaNativeScanner.ScanResult regulaFlipPending;
	private flipID regulaFlip;
	private Image regulaVis;

	/// <summary>Pornește cititorul (cu splashscreen cât durează) și conectează primul dispozitiv.</summary>
	private void StartRegula()
	{
		using var splash = new splashscreen();
		splash.Show(this);
		splash.Refresh();
		try
		{
			regula = new RegulaNativeScanner();
			regula.DocumentPresenceChanged += present => BeginInvoke(new Action(() => OnRegulaDocument(present)));
			regula.Initialize(Handle);
			var devices = regula.GetDevices();
			if (devices.Count == 0) throw new InvalidOperationException("Niciun cititor Regula conectat.");
			regulaDevice = devices[0].Index;
			regula.Connect(regulaDevice);
			Disposed += (_, _) => regula?.Dispose();
		}
		catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException)
		{
			regula?.Dispose();
			regula = null;
			splash.Close();
			MessageBox.Show(this, "Cititorul Regula nu a putut fi pornit: " + ex.Message, "Regula", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private void OnRegulaDocument(bool present)
	{
		if (!present)
		{
			RegulaCeiPinCanPrompt.CloseIfOpen();
			return;
		}
		if (regula == null || regulaBusy) return;
		if (regulaFlipPending != null)
		{
			// Documentul a fost întors: cipul este acum pe antenă.
			var pending = regulaFlipPending;
			regulaFlipPending = null;
			regulaFlip?.Close();
			regulaFlip = null;
			ReadRegulaChip(pending);
			return;
		}
		ScanRegula();
	}

	private async void ScanRegula()
	{
		regulaBusy = true;
		try
		{
			var result = regula.ScanDocument(Path.Combine(Path.GetTempPath(), "DalviVia", "Regula"));
			scann = new ID();
			RegulaCeiRfidProcess.ClearSessionCache();
			if (result.MrzXmlPath != null) RegulaMrzMapper.Apply(scann, result.MrzXmlPath, result.DocumentTypeXmlPath);
			UVImage = Program.cfgScan.UVScann && result.UvPath != null ? LoadImage(result.UvPath) : null;
			regulaVis = LoadImage(result.VisPath);
			var chip = Program.cfgScan.RFIDScann && result.MrzXmlPath != null
				? RegulaRfidExpectation.FromDocumentTypeXml(result.DocumentTypeXmlPath == null ? null : File.ReadAllText(result.DocumentTypeXmlPath))
				: RegulaRfidExpectation.Status.NotExpected;
			if (chip == RegulaRfidExpectation.Status.NotExpected) ShowRegulaScan(result.MrzXmlPath != null); // fără MRZ: arătat, necitit
			else if (chip != RegulaRfidExpectation.Status.ExpectedOnBack) await ReadRegulaChip(result); // ocupat până se termină citirea cipului
			else
			{
				regulaFlipPending = result;
				regulaFlip = new flipID();
				regulaFlip.Show(this);
			}
		}
		catch (InvalidOperationException ex)
		{
			MessageBox.Show(this, ex.Message, "Regula", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
		finally
		{
			regulaBusy = false;
		}
	}

	/// <summary>Citește cipul prin worker (CEI cu PIN și CAN, pașaport cu cheia MRZ) și ia câmpurile lui în <see cref="scann"/>.</summary>
	private async Task ReadRegulaChip(RegulaNativeScanner.ScanResult result)
	{
		bool cei = scann.Tip == "ID";
		string pin = "", can = "";
		if (cei && !RegulaCeiPinCanPrompt.TryPrompt(this, out pin, out can))
		{
			ShowRegulaScan();
			return;
		}
		regulaBusy = true;
		string mrzXml = File.ReadAllText(result.MrzXmlPath);
		bool reconnect = regula.SuspendOpticalForRfid();
		RegulaPassportRfidReader.Result chip;
		try
		{
			chip = await Task.Run(() => RegulaCeiRfidProcess.ReadChip(mrzXml, pin, can, 0, cei ? "CEI" : "PASSPORT"));
		}
		finally
		{
			regula.RestoreOpticalAfterRfid(regulaDevice, reconnect);
			regulaBusy = false;
		}
		if (chip.Success) ApplyRegulaChip(chip, mrzXml, result.DocumentTypeXmlPath == null ? null : File.ReadAllText(result.DocumentTypeXmlPath));
		else
		{
			MessageBox.Show(this, $"Cipul nu a putut fi citit ({chip.Stage}): {chip.Diagnostic}", "RFID", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
		ShowRegulaScan();
	}

	/// <summary>
	/// Câmpurile cipului peste cele optice (cele lipsă din cip și tipul documentului rămân cele optice) și, din DG11-13,
	/// județul nașterii și al adresei, ca în fluxul Torvinix: județul după „JUD.”, altfel locul întreg.
	/// </summary>
	internal static void ApplyRegulaChip(RegulaPassportRfidReader.Result chip, string mrzXml, string documentTypeXml)
	{
		var fields = new XElement("DocVisualExtendedInfo", chip.ChipFields.Select(f =>
			new XElement("Document_Text_Data_Field", new XElement("FieldType", f.Key), new XElement("Buf_Text", f.Value))),
			XDocument.Parse(mrzXml).Descendants("Document_Text_Data_Field"));
		RegulaMrzMapper.ApplyXml(scann, fields.ToString(), documentTypeXml);
		string County(int type) => !chip.ExtraFields.TryGetValue(type, out string place) ? ""
			: Regex.Match(place, @"JUD\.?\s*([^,]+)", RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value.Trim() : place;
		(scann.Jud_Nastere, scann.Judet) = (County(6), County(17));
	}

	/// <summary>Arată (și, citit, exportă) documentul, cu portretul din cip când a fost citit.</summary>
	private void ShowRegulaScan(bool read = true)
	{
		portraitBox.Image = TorvinixEDoc.DecodePortrait(RegulaCeiRfidProcess.LastPortraitBase64 is { } chipPortrait ? Convert.FromBase64String(chipPortrait) : null);
		ShowScan(regulaVis, read);
	}

	internal void ShowDocumentImage()
	{
		if (docImage.Image == null) return;
		using var image = new ID_image(docImage.Image, true);
		image.VisibleChanged += (_, _) => { if (!image.Visible) image.Close(); }; // butonul ei doar o ascunde: închisă, redă fereastra principală
		image.ShowDialog(this);
	}

	private static Image LoadImage(string path)
	{
		using var image = Image.FromFile(path);
		return new Bitmap(image);
	}
}
