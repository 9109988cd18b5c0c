/*
 * Shows a topmost borderless alert and closes it when its only button is clicked. On load, the
 * message given to the constructor replaces the label's text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using DALVALIX.Properties;

namespace DALVALIX;

public class InvalidAlert : Form
{
	private Guna2BorderlessForm bf3;

	public Guna2HtmlLabel messageAllert;

	private Guna2Button Anulare;

	private string message = "";

	private IContainer components;

	public InvalidAlert(string message)
	{
		InitializeComponent();
		// Kept until Load, where it replaces the default label text set by InitializeComponent.
		this.message = message;
	}

	private void InvalidAlert_Load(object sender, EventArgs e)
	{
		messageAllert.Text = message;
	}

	private void Anulare_Click(object sender, EventArgs e)
	{
		Close();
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
		bf3 = new Guna.UI2.WinForms.Guna2BorderlessForm(components);
		messageAllert = new Guna.UI2.WinForms.Guna2HtmlLabel();
		Anulare = new Guna.UI2.WinForms.Guna2Button();
		SuspendLayout();
		bf3.BorderRadius = 20;
		bf3.ContainerControl = this;
		bf3.DockIndicatorTransparencyValue = 0.6;
		bf3.DragStartTransparencyValue = 0.5;
		bf3.TransparentWhileDrag = true;
		messageAllert.AutoSize = false;
		messageAllert.BackColor = System.Drawing.Color.Transparent;
		messageAllert.Font = new System.Drawing.Font("Poppins ExtraLight", 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
		messageAllert.ForeColor = System.Drawing.Color.Red;
		messageAllert.Location = new System.Drawing.Point(12, 114);
		messageAllert.Name = "messageAllert";
		messageAllert.Size = new System.Drawing.Size(376, 17);
		messageAllert.TabIndex = 48;
		messageAllert.Text = "Certificările: IR și UV au eșuat. ";
		messageAllert.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
		Anulare.AutoRoundedCorners = true;
		Anulare.BackColor = System.Drawing.Color.Transparent;
		Anulare.BorderRadius = 29;
		Anulare.CheckedState.Image = Resources.Anulare_O1;
		Anulare.Cursor = System.Windows.Forms.Cursors.Hand;
		Anulare.CustomizableEdges = customizableEdges;
		Anulare.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
		Anulare.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
		Anulare.DisabledState.FillColor = System.Drawing.Color.FromArgb(169, 169, 169);
		Anulare.DisabledState.ForeColor = System.Drawing.Color.FromArgb(141, 141, 141);
		Anulare.FillColor = System.Drawing.Color.Transparent;
		Anulare.Font = new System.Drawing.Font("Segoe UI", 9f);
		Anulare.ForeColor = System.Drawing.Color.White;
		Anulare.HoverState.Image = Resources.Anulare_O2;
		Anulare.Image = Resources.Anulare_N1;
		Anulare.ImageSize = new System.Drawing.Size(146, 60);
		Anulare.Location = new System.Drawing.Point(127, 139);
		Anulare.Name = "Anulare";
		Anulare.ShadowDecoration.CustomizableEdges = customizableEdges2;
		Anulare.Size = new System.Drawing.Size(146, 60);
		Anulare.TabIndex = 49;
		Anulare.Click += new System.EventHandler(Anulare_Click);
		base.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
		BackColor = System.Drawing.Color.White;
		BackgroundImage = Resources.invalid2;
		BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
		base.ClientSize = new System.Drawing.Size(400, 200);
		base.Controls.Add(Anulare);
		base.Controls.Add(messageAllert);
		DoubleBuffered = true;
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
		base.Name = "InvalidAlert";
		base.ShowIcon = false;
		base.ShowInTaskbar = false;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "Document Invalid";
		base.TopMost = true;
		base.Load += new System.EventHandler(InvalidAlert_Load);
		ResumeLayout(false);
	}
}
