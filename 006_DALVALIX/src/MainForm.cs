/*
 * Shows the last read document: a static table pairs each caption with a function that reads its
 * value from the shared static scann. ShowScan, moved onto the UI thread when called from
 * elsewhere, fills one label per entry, then exports a read document and alerts on an expired or
 * invalid one. Global hotkeys come back through WndProc and, like keys pressed in the form, end in
 * HotKey. With VisibleWindows off, the window hides once shown until a hotkey or the tray icon
 * brings it back.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using DALVALIX.Properties;

namespace DALVALIX;

/// <summary>
/// Fereastra principală: câmpurile ultimului document citit (<see cref="scann"/>), imaginea lui, indicatorii
/// exportului în baza de date și prin WebSocket și butonul de setări. Fluxurile de scanare și export își adaugă
/// părțile în MainForm.*.cs.
/// </summary>
public partial class MainForm : Form
{
	/// <summary>Datele documentului citit.</summary>
	public class ID
	{
		public string Numele { get; set; }
		public string Prenumele { get; set; }
		public string Nationalitatea { get; set; }
		public string Tara { get; set; }
		public string Sex { get; set; }
		public string ID_Seria { get; set; }
		public string ID_Nr { get; set; }
		public string CNP { get; set; }
		public string Tip { get; set; }
		public string Jud_Nastere { get; set; }
		public string Judet { get; set; }
		/// <summary>
		/// An unset date stays default(DateTime); the fields table then shows an empty birth date,
		/// age and expiry instead of 01.01.0001.
		/// </summary>
		public DateTime Data_Nasterii { get; set; }
		public DateTime Data_Expirarii { get; set; }
		public int Varsta { get; set; }
		public bool Doc_Expirat { get; set; }
		public bool ID_Valid { get; set; }
	}

	/// <summary>Documentul citit ultima dată.</summary>
	public static ID scann = new ID();

	/// <summary>Imaginea UV a documentului citit ultima dată (null fără UV).</summary>
	public static Image UVImage;

	/// <summary>
	/// Windows posts WM_HOTKEY for a registered hotkey, with the id passed to RegisterHotKey in
	/// WParam; 1 and 2 are those ids.
	/// </summary>
	private const int WmHotKey = 0x0312;
	private const int HotKeyActivate = 1;
	private const int HotKeyQuit = 2;

	[DllImport("user32.dll")]
	private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

	/// <summary>
	/// Entry i fills values[i] at y = 20 + i * 22, so Stare, the 15th, sits at 328. Stare must stay
	/// last, as ShowScan colours values[fields.Length - 1].
	/// </summary>
	private static readonly (string Caption, Func<ID, string> Value)[] fields =
	{
		("Nume", s => s.Numele),
		("Prenume", s => s.Prenumele),
		("CNP", s => s.CNP),
		("Tip document", s => s.Tip),
		("Seria", s => s.ID_Seria),
		("Număr", s => s.ID_Nr),
		("Sex", s => s.Sex),
		("Data nașterii", s => s.Data_Nasterii == default ? "" : s.Data_Nasterii.ToString("dd.MM.yyyy")),
		("Vârsta", s => s.Data_Nasterii == default ? "" : s.Varsta.ToString()),
		("Naționalitatea", s => s.Nationalitatea),
		("Țara", s => s.Tara),
		("Județ naștere", s => s.Jud_Nastere),
		("Județ", s => s.Judet),
		("Data expirării", s => s.Data_Expirarii == default ? "" : s.Data_Expirarii.ToString("dd.MM.yyyy")),
		("Stare", s => s.Tip == null ? "" : s.Doc_Expirat ? "Expirat" : s.ID_Valid ? "Valid" : "Invalid"),
	};

	private IContainer components;
	private PictureBox docImage;
	/// <summary>Portretul documentului (din cip), peste imaginea lui; îl completează fluxurile de scanare.</summary>
	internal PictureBox portraitBox;
	private Label[] values;
	public Label DBStatus;
	public Label wSStatus;
	private Guna2Button settingsButton;
	private NotifyIcon tray;
	/// <summary>
	/// Set by ActivateWindow so that OnShown does not hide a window that was asked for before its
	/// first showing.
	/// </summary>
	private bool showRequested;

	public MainForm()
	{
		// InitializeComponent creates the labels that ShowScan(null) then fills, here from the
		// empty scann.
		InitializeComponent();
		InitializeExport();
		ShowScan(null);
		if (Program.cfgScan.ScanModel == TorvinixScanner.ScanModel) StartTorvinix();
		if (Program.cfgScan.idocStoma) Program.StartPrintServer(9001);
		if (Program.cfgScan.ScanModel == 6) StartRegula();
	}

	/// <summary>
	/// Arată câmpurile din <see cref="scann"/> și imaginea documentului; un document citit (imagine dată, <paramref name="read"/>)
	/// se și exportă, iar unul expirat sau invalid deschide InvalidAlert.
	/// </summary>
	public void ShowScan(Image document, bool read = true)
	{
		// Invoke runs the same call on the UI thread and waits for it.
		if (InvokeRequired)
		{
			Invoke(new Action(() => ShowScan(document, read)));
			return;
		}
		for (int i = 0; i < fields.Length; i++)
		{
			values[i].Text = fields[i].Value(scann) ?? "";
		}
		values[fields.Length - 1].ForeColor = scann.ID_Valid ? Color.Lime : Color.Red;
		docImage.Image = document;
		// ShowScan never sets the portrait; it only hides the box while no image has been put in
		// it.
		portraitBox.Visible = portraitBox.Image != null;
		if (document == null || !read)
		{
			lastDocument = null; // un document arătat, dar necitit, nu lasă nimic de exportat
			exportButton.Enabled = false;
			return;
		}
		// Export comes before the checks, so an expired or invalid document is exported too; the
		// alert is modeless and owned by this form.
		ScanExport(document);
		if (scann.Doc_Expirat) new InvalidAlert("Documentul este expirat.").Show(this);
		else if (!scann.ID_Valid) new InvalidAlert("Documentul nu este valid.").Show(this);
	}

	/// <summary>Aduce fereastra în față (tasta ActivateWindow sau dublu-clic pe pictograma din tray).</summary>
	public void ActivateWindow()
	{
		showRequested = true;
		Show();
		WindowState = FormWindowState.Normal;
		Activate();
	}

	private void HotKey(int keyCode)
	{
		// If both keys are configured the same, activation wins and Quit never fires.
		if (keyCode == Program.cfgScan.ActiveWindowKeyCode)
		{
			ActivateWindow();
		}
		else if (keyCode == Program.cfgScan.ActiveQuitKeyCode)
		{
			Close();
		}
	}

	private void settingsButton_Click(object sender, EventArgs e)
	{
		using Settings settings = new Settings(this);
		settings.ShowDialog();
	}

	private void MainForm_KeyDown(object sender, KeyEventArgs e)
	{
		HotKey(e.KeyValue);
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// VisibleWindows=false: se ascunde odată arătată (bucla de mesaje merge mai departe); o aduce tasta ActivateWindow sau tray-ul.
		if (!Program.cfgScan.VisibleWindows && !showRequested) Hide();
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// Only on Windows NT are the keys registered; elsewhere HotKey is reached only through
		// KeyDown while the form has focus.
		if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
		// Tastele rapide globale: funcționează și cu fereastra ascunsă.
		RegisterHotKey(Handle, HotKeyActivate, 0, (uint)Program.cfgScan.ActiveWindowKeyCode);
		RegisterHotKey(Handle, HotKeyQuit, 0, (uint)Program.cfgScan.ActiveQuitKeyCode);
	}

	protected override void WndProc(ref Message m)
	{
		if (m.Msg == WmHotKey)
		{
			// The id is turned back into the configured key code so both paths share HotKey's
			// dispatch.
			HotKey((int)m.WParam == HotKeyActivate ? Program.cfgScan.ActiveWindowKeyCode : Program.cfgScan.ActiveQuitKeyCode);
		}
		base.WndProc(ref m);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// portraitBox is a child of docImage, so its location lies inside the 480×320 image.
	/// </summary>
	private void InitializeComponent()
	{
		components = new Container();
		docImage = new PictureBox();
		DBStatus = new Label();
		wSStatus = new Label();
		settingsButton = new Guna2Button();
		tray = new NotifyIcon(components);
		SuspendLayout();
		docImage.BackColor = Color.FromArgb(40, 44, 48);
		docImage.Location = new Point(20, 20);
		docImage.Name = "docImage";
		docImage.Size = new Size(480, 320);
		docImage.SizeMode = PictureBoxSizeMode.Zoom;
		docImage.Click += (_, _) => ShowDocumentImage();
		Controls.Add(docImage);
		portraitBox = new PictureBox { Location = new Point(380, 180), Size = new Size(90, 120), SizeMode = PictureBoxSizeMode.Zoom, Name = "portraitBox" };
		docImage.Controls.Add(portraitBox);
		values = new Label[fields.Length];
		for (int i = 0; i < fields.Length; i++)
		{
			Controls.Add(new Label { AutoSize = false, Location = new Point(520, 20 + i * 22), Size = new Size(130, 20), Text = fields[i].Caption, ForeColor = Color.Silver });
			values[i] = new Label { AutoSize = false, Location = new Point(650, 20 + i * 22), Size = new Size(230, 20), Name = "field" + i };
			Controls.Add(values[i]);
		}
		DBStatus.AutoSize = true;
		DBStatus.ForeColor = Program.exportDB ? Color.Lime : Color.Gray;
		DBStatus.Location = new Point(20, 360);
		DBStatus.Name = "DBStatus";
		DBStatus.Text = "● DB";
		Controls.Add(DBStatus);
		wSStatus.AutoSize = true;
		wSStatus.ForeColor = Program.webSocketStatus ? Color.Lime : Color.Gray;
		wSStatus.Location = new Point(80, 360);
		wSStatus.Name = "wSStatus";
		wSStatus.Text = "● WS";
		Controls.Add(wSStatus);
		settingsButton.BorderRadius = 10;
		settingsButton.Cursor = Cursors.Hand;
		settingsButton.FillColor = Color.FromArgb(60, 66, 72);
		settingsButton.ForeColor = Color.White;
		settingsButton.HoverState.Image = Resources.settings_O;
		settingsButton.Image = Resources.settings_N;
		settingsButton.Location = new Point(780, 352);
		settingsButton.Name = "settingsButton";
		settingsButton.Size = new Size(100, 34);
		settingsButton.Text = "Setări";
		settingsButton.Click += settingsButton_Click;
		Controls.Add(settingsButton);
		tray.Icon = SystemIcons.Application;
		tray.Text = "DalviVia";
		tray.Visible = Program.cfgScan.ShowInTray;
		tray.DoubleClick += (_, _) => ActivateWindow();
		AutoScaleMode = AutoScaleMode.Font;
		BackColor = Color.FromArgb(28, 31, 34);
		ClientSize = new Size(900, 400);
		ForeColor = Color.White;
		FormBorderStyle = FormBorderStyle.FixedSingle;
		KeyPreview = true;
		MaximizeBox = false;
		Name = "MainForm";
		StartPosition = FormStartPosition.CenterScreen;
		Text = "DalviVia";
		KeyDown += MainForm_KeyDown;
		ResumeLayout(false);
		PerformLayout();
	}
}
