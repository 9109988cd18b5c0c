/*
 * Defines a topmost borderless window that shows only a stretched background image with a wait
 * cursor. It has no controls, and its Load handler does nothing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using DALVALIX.Properties;

namespace DALVALIX;

public class flipID : Form
{
	private Guna2BorderlessForm guna2BorderlessForm1;

	private IContainer components;

	public flipID()
	{
		InitializeComponent();
	}

	private void flipID_Load(object sender, EventArgs e)
	{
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
		guna2BorderlessForm1 = new Guna.UI2.WinForms.Guna2BorderlessForm(components);
		SuspendLayout();
		guna2BorderlessForm1.BorderRadius = 20;
		guna2BorderlessForm1.ContainerControl = this;
		guna2BorderlessForm1.DockIndicatorTransparencyValue = 0.6;
		guna2BorderlessForm1.DragStartTransparencyValue = 0.5;
		guna2BorderlessForm1.TransparentWhileDrag = true;
		base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		BackColor = System.Drawing.Color.FromArgb(28, 31, 34);
		BackgroundImage = Resources.fata_verso;
		BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
		base.ClientSize = new System.Drawing.Size(600, 495);
		base.ControlBox = false;
		Cursor = System.Windows.Forms.Cursors.WaitCursor;
		DoubleBuffered = true;
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
		base.Name = "flipID";
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "flipID";
		base.TopMost = true;
		Load += new System.EventHandler(flipID_Load);
		ResumeLayout(false);
	}
}
