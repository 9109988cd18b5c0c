/*
 * A small dialog builds one text box per caption and, on Înregistrare or Enter, copies the trimmed
 * texts into Program.rD and closes with OK; closing it any other way leaves Program.rD untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Guna.UI2.WinForms;

namespace DALVALIX;

/// <summary>Datele firmei pentru înregistrarea licenței: completează Program.rD.</summary>
public class registerApp : Form
{
	private readonly Guna2TextBox[] boxes;
	private readonly Guna2Button register;

	/// <summary>
	/// The caption order fixes the box index: register_Click reads boxes[0] to boxes[7] by
	/// position, so reordering captions sends texts to other rD fields.
	/// </summary>
	private static readonly string[] captions = { "Compania", "CIF", "Nr. Reg. Com.", "Adresa", "Localitatea", "Județul", "Email", "Mobil" };

	public registerApp()
	{
		boxes = new Guna2TextBox[captions.Length];
		// Row i sits at y = 20 + i * 40; with 8 captions the button lands at y = 340 and the
		// client height is 74 + 320 = 394.
		for (int i = 0; i < captions.Length; i++)
		{
			boxes[i] = new Guna2TextBox { Name = "field" + i, PlaceholderText = captions[i], Location = new Point(20, 20 + i * 40), Size = new Size(360, 30) };
			Controls.Add(boxes[i]);
		}
		register = new Guna2Button { Name = "register", Text = "Înregistrare", FillColor = Color.FromArgb(60, 66, 72), ForeColor = Color.White, Location = new Point(260, 20 + captions.Length * 40), Size = new Size(120, 34) };
		register.Click += register_Click;
		Controls.Add(register);
		// Enter clicks register.
		AcceptButton = register;
		BackColor = Color.FromArgb(28, 31, 34);
		ClientSize = new Size(400, 74 + captions.Length * 40);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		Text = "Înregistrare licență";
	}

	private void register_Click(object sender, EventArgs e)
	{
		Program.rD.Compania = boxes[0].Text.Trim();
		Program.rD.CIF = boxes[1].Text.Trim();
		Program.rD.RegCom = boxes[2].Text.Trim();
		Program.rD.Adresa = boxes[3].Text.Trim();
		Program.rD.Localitatea = boxes[4].Text.Trim();
		Program.rD.Judetul = boxes[5].Text.Trim();
		Program.rD.Email = boxes[6].Text.Trim();
		Program.rD.Mobil = boxes[7].Text.Trim();
		// Set before Close so that ShowDialog returns OK.
		DialogResult = DialogResult.OK;
		Close();
	}
}
