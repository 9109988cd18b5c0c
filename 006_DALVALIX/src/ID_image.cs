/*
 * Shows a scanned document image in a borderless window with the holder's name. A button saves the
 * image as PNG or JPEG through the native Save As dialog, and a switch swaps in the UV image held
 * by MainForm. On load, the switch and its labels appear only when UV scanning is enabled and
 * ScanModel is not 5. The switch is enabled only if the constructor allows it and a UV image
 * exists. Turning it on remembers the shown image and size mode, and turning it off restores them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using DALVALIX.Properties;

namespace DALVALIX;

public class ID_image : Form
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public class OPENFILENAME
	{
		/// <summary>
		/// GetSaveFileName reads this size to recognise the struct layout, so it must match the
		/// marshaled size of this class.
		/// </summary>
		public int lStructSize = Marshal.SizeOf(typeof(OPENFILENAME));

		public IntPtr hwndOwner;

		public IntPtr hInstance;

		public string lpstrFilter;

		public string lpstrCustomFilter;

		public int nMaxCustFilter;

		public int nFilterIndex;

		public string lpstrFile;

		public int nMaxFile = 260;

		public string lpstrFileTitle;

		public int nMaxFileTitle = 260;

		public string lpstrInitialDir;

		public string lpstrTitle;

		public int flags;

		public short nFileOffset;

		public short nFileExtension;

		public string lpstrDefExt;

		public IntPtr lCustData;

		public IntPtr lpfnHook;

		public string lpTemplateName;

		public IntPtr pvReserved;

		public int dwReserved;

		public int flagsEx;
	}

	private Image transfer;

	private bool strechImage;

	private readonly bool _allowUv;

	private Image documentImage;

	private PictureBoxSizeMode documentSizeMode;

	private bool _uvToggleGuard;

	private Guna2BorderlessForm docid;

	private Guna2PictureBox ID_Img;

	private Guna2CircleButton guna2CircleButton1;

	private Guna2HtmlLabel numele2;

	private Guna2CircleButton guna2CircleButton2;

	private Guna2ToggleSwitch UVImageToggle;

	public Guna2HtmlLabel UV1;

	public Guna2HtmlLabel UV2;

	[DllImport("comdlg32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool GetSaveFileName([In][Out] OPENFILENAME lpofn);

	private IContainer components;

	public ID_image(Image img, bool strech, bool allowUv = true)
	{
		InitializeComponent();
		transfer = img;
		strechImage = strech;
		_allowUv = allowUv;
	}

	private void guna2CircleButton1_Click(object sender, EventArgs e)
	{
		// Hides the window instead of closing it, so this button does not dispose the form.
		Visible = false;
	}

	private void ID_image_Load(object sender, EventArgs e)
	{
		if (strechImage)
		{
			ID_Img.SizeMode = PictureBoxSizeMode.Zoom;
		}
		else
		{
			ID_Img.SizeMode = PictureBoxSizeMode.Zoom;
		}
		ID_Img.Image = transfer;
		numele2.Text = MainForm.scann.Numele + " " + MainForm.scann.Prenumele;
		bool visible = Program.cfgScan.UVScann && Program.cfgScan.ScanModel != 5;
		UV1.Visible = visible;
		UVImageToggle.Visible = visible;
		UV2.Visible = visible;
		UVImageToggle.Enabled = visible && _allowUv && MainForm.UVImage != null;
	}

	private void guna2CircleButton2_Click(object sender, EventArgs e)
	{
		OPENFILENAME saveFileName = new OPENFILENAME
		{
			lpstrFilter = "Images (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0",
			lpstrFile = new string('\0', 260),
			nMaxFile = 260,
			lpstrFileTitle = null,
			nMaxFileTitle = 0,
			lpstrInitialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
			lpstrTitle = "Save File As",
			lpstrDefExt = "png",
			flags = 2050
		};
		if (GetSaveFileName(saveFileName))
		{
			string path = saveFileName.lpstrFile;
			string extension = Path.GetExtension(path).ToLowerInvariant();
			// The format follows the lowercased extension. For example, "scan.JPG" becomes ".jpg"
			// and is saved as JPEG, while any other extension, including the default "png", is
			// saved as PNG.
			ID_Img.Image.Save(path, extension == ".jpg" || extension == ".jpeg" ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
		}
	}

	private void UVImage_CheckedChanged(object sender, EventArgs e)
	{
		// The guard stops this handler from reacting to its own reset of Checked below.
		if (_uvToggleGuard) return;
		if (UVImageToggle.Checked)
		{
			// The UV image can be missing even when the switch is on, so the switch is snapped
			// back off and the document image stays.
			if (MainForm.UVImage == null)
			{
				_uvToggleGuard = true;
				UVImageToggle.Checked = false;
				_uvToggleGuard = false;
				return;
			}
			// Saved here so the branch below can put back the exact image and size mode that were
			// showing.
			documentImage = ID_Img.Image;
			documentSizeMode = ID_Img.SizeMode;
			ID_Img.SizeMode = PictureBoxSizeMode.Zoom;
			ID_Img.Image = MainForm.UVImage;
		}
		if (!UVImageToggle.Checked)
		{
			ID_Img.SizeMode = documentSizeMode;
			ID_Img.Image = documentImage;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		components = new System.ComponentModel.Container();
		Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges = new Guna.UI2.WinForms.Suite.CustomizableEdges();
		Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges2 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
		Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges3 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
		Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges4 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
		Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges5 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
		Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges6 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
		docid = new Guna.UI2.WinForms.Guna2BorderlessForm(components);
		ID_Img = new Guna.UI2.WinForms.Guna2PictureBox();
		guna2CircleButton1 = new Guna.UI2.WinForms.Guna2CircleButton();
		numele2 = new Guna.UI2.WinForms.Guna2HtmlLabel();
		guna2CircleButton2 = new Guna.UI2.WinForms.Guna2CircleButton();
		UVImageToggle = new Guna.UI2.WinForms.Guna2ToggleSwitch();
		UV1 = new Guna.UI2.WinForms.Guna2HtmlLabel();
		UV2 = new Guna.UI2.WinForms.Guna2HtmlLabel();
		((System.ComponentModel.ISupportInitialize)ID_Img).BeginInit();
		SuspendLayout();
		docid.BorderRadius = 20;
		docid.ContainerControl = this;
		docid.DockIndicatorTransparencyValue = 0.6;
		docid.DragStartTransparencyValue = 0.5;
		docid.ResizeForm = false;
		docid.TransparentWhileDrag = true;
		ID_Img.BackColor = System.Drawing.Color.Transparent;
		ID_Img.CustomizableEdges = customizableEdges;
		ID_Img.FillColor = System.Drawing.Color.Transparent;
		ID_Img.ImageRotate = 0f;
		ID_Img.Location = new System.Drawing.Point(12, 47);
		ID_Img.Name = "ID_Img";
		ID_Img.ShadowDecoration.CustomizableEdges = customizableEdges2;
		ID_Img.Size = new System.Drawing.Size(756, 519);
		ID_Img.SizeMode = PictureBoxSizeMode.Zoom;
		ID_Img.TabIndex = 0;
		ID_Img.TabStop = false;
		guna2CircleButton1.BackColor = System.Drawing.Color.Transparent;
		guna2CircleButton1.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
		guna2CircleButton1.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
		guna2CircleButton1.DisabledState.FillColor = System.Drawing.Color.FromArgb(169, 169, 169);
		guna2CircleButton1.DisabledState.ForeColor = System.Drawing.Color.FromArgb(141, 141, 141);
		guna2CircleButton1.FillColor = System.Drawing.Color.Transparent;
		guna2CircleButton1.Font = new System.Drawing.Font("Segoe UI", 9f);
		guna2CircleButton1.ForeColor = System.Drawing.Color.Transparent;
		guna2CircleButton1.HoverState.Image = Resources.close_btn_Over;
		guna2CircleButton1.Image = Resources.close_btn_Normal;
		guna2CircleButton1.ImageSize = new System.Drawing.Size(62, 62);
		guna2CircleButton1.Location = new System.Drawing.Point(706, 582);
		guna2CircleButton1.Name = "guna2CircleButton1";
		guna2CircleButton1.ShadowDecoration.CustomizableEdges = customizableEdges3;
		guna2CircleButton1.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
		guna2CircleButton1.Size = new System.Drawing.Size(62, 62);
		guna2CircleButton1.TabIndex = 1;
		guna2CircleButton1.Click += new System.EventHandler(guna2CircleButton1_Click);
		numele2.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom;
		numele2.AutoSize = false;
		numele2.BackColor = System.Drawing.Color.Transparent;
		numele2.Font = new System.Drawing.Font("Lato", 28f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
		numele2.ForeColor = System.Drawing.Color.FromArgb(242, 122, 84);
		numele2.Location = new System.Drawing.Point(80, 599);
		numele2.Name = "numele2";
		numele2.Size = new System.Drawing.Size(384, 42);
		numele2.TabIndex = 18;
		numele2.Text = null;
		numele2.TextAlignment = System.Drawing.ContentAlignment.MiddleLeft;
		guna2CircleButton2.BackColor = System.Drawing.Color.Transparent;
		guna2CircleButton2.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
		guna2CircleButton2.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
		guna2CircleButton2.DisabledState.FillColor = System.Drawing.Color.FromArgb(169, 169, 169);
		guna2CircleButton2.DisabledState.ForeColor = System.Drawing.Color.FromArgb(141, 141, 141);
		guna2CircleButton2.FillColor = System.Drawing.Color.Transparent;
		guna2CircleButton2.Font = new System.Drawing.Font("Segoe UI", 9f);
		guna2CircleButton2.ForeColor = System.Drawing.Color.Transparent;
		guna2CircleButton2.HoverState.Image = Resources.Save_O;
		guna2CircleButton2.Image = Resources.Save_N;
		guna2CircleButton2.ImageSize = new System.Drawing.Size(62, 62);
		guna2CircleButton2.Location = new System.Drawing.Point(12, 582);
		guna2CircleButton2.Name = "guna2CircleButton2";
		guna2CircleButton2.ShadowDecoration.CustomizableEdges = customizableEdges4;
		guna2CircleButton2.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
		guna2CircleButton2.Size = new System.Drawing.Size(62, 62);
		guna2CircleButton2.TabIndex = 19;
		guna2CircleButton2.Click += new System.EventHandler(guna2CircleButton2_Click);
		UVImageToggle.BackColor = System.Drawing.Color.Transparent;
		UVImageToggle.CheckedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
		UVImageToggle.CheckedState.FillColor = System.Drawing.Color.FromArgb(37, 40, 46);
		UVImageToggle.CheckedState.InnerBorderColor = System.Drawing.Color.White;
		UVImageToggle.CheckedState.InnerColor = System.Drawing.Color.FromArgb(242, 122, 84);
		UVImageToggle.Cursor = System.Windows.Forms.Cursors.Hand;
		UVImageToggle.CustomizableEdges = customizableEdges5;
		UVImageToggle.Location = new System.Drawing.Point(384, 571);
		UVImageToggle.Name = "UVImageToggle";
		UVImageToggle.ShadowDecoration.CustomizableEdges = customizableEdges6;
		UVImageToggle.ShadowDecoration.Depth = 50;
		UVImageToggle.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
		UVImageToggle.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
		UVImageToggle.Size = new System.Drawing.Size(45, 22);
		UVImageToggle.TabIndex = 49;
		UVImageToggle.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(125, 137, 149);
		UVImageToggle.UncheckedState.FillColor = System.Drawing.Color.FromArgb(37, 40, 46);
		UVImageToggle.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
		UVImageToggle.UncheckedState.InnerBorderRadius = 6;
		UVImageToggle.UncheckedState.InnerColor = System.Drawing.Color.Silver;
		UVImageToggle.CheckedChanged += new System.EventHandler(UVImage_CheckedChanged);
		UV1.BackColor = System.Drawing.Color.Transparent;
		UV1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 0);
		UV1.ForeColor = System.Drawing.Color.Gray;
		UV1.Location = new System.Drawing.Point(327, 575);
		UV1.Name = "UV1";
		UV1.Size = new System.Drawing.Size(51, 14);
		UV1.TabIndex = 50;
		UV1.Text = "Document :";
		UV2.BackColor = System.Drawing.Color.Transparent;
		UV2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 0);
		UV2.ForeColor = System.Drawing.Color.Gray;
		UV2.Location = new System.Drawing.Point(432, 575);
		UV2.Name = "UV2";
		UV2.Size = new System.Drawing.Size(22, 14);
		UV2.TabIndex = 50;
		UV2.Text = ": UV";
		base.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
		BackColor = System.Drawing.Color.White;
		BackgroundImage = Resources.det_bk3;
		BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
		base.ClientSize = new System.Drawing.Size(780, 655);
		base.Controls.Add(UV2);
		base.Controls.Add(UV1);
		base.Controls.Add(UVImageToggle);
		base.Controls.Add(guna2CircleButton2);
		base.Controls.Add(numele2);
		base.Controls.Add(guna2CircleButton1);
		base.Controls.Add(ID_Img);
		DoubleBuffered = true;
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
		base.Name = "ID_image";
		base.ShowIcon = false;
		base.ShowInTaskbar = false;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "Documentul Complet";
		base.Load += new System.EventHandler(ID_image_Load);
		((System.ComponentModel.ISupportInitialize)ID_Img).EndInit();
		ResumeLayout(false);
		PerformLayout();
	}
}
