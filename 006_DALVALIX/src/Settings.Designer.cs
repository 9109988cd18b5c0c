using System.Drawing;
using System.Windows.Forms;
using Guna.UI2.WinForms;

namespace DALVALIX
{
    partial class Settings
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges1 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges2 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges3 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges4 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges5 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges6 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges7 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges8 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges9 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges10 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges11 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges12 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges13 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges14 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges15 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges16 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges17 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges18 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges19 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges20 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges21 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges22 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges23 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges24 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges25 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges26 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges27 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges28 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges29 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges30 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges31 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges32 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges33 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges34 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges35 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges36 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges37 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges38 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges39 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges40 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges41 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges42 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges43 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges44 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges45 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges46 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges47 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges48 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges49 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges50 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges51 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges52 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges53 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges54 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges55 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges56 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges57 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Settings));
            this.Method = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.BFSETT = new Guna.UI2.WinForms.Guna2BorderlessForm(this.components);
            this.fotoid = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.SAVEDATA = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.format = new Guna.UI2.WinForms.Guna2Panel();
            this.netexport = new Guna.UI2.WinForms.Guna2CustomRadioButton();
            this.xlsxctrl = new Guna.UI2.WinForms.Guna2CustomRadioButton();
            this.csvctrl = new Guna.UI2.WinForms.Guna2CustomRadioButton();
            this.txtctrl = new Guna.UI2.WinForms.Guna2CustomRadioButton();
            this.jsonctrl = new Guna.UI2.WinForms.Guna2CustomRadioButton();
            this.VisibleWindows = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.ShowInTray = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.saveSettings = new Guna.UI2.WinForms.Guna2Button();
            this.anulareSettings = new Guna.UI2.WinForms.Guna2Button();
            this.Folder = new Guna.UI2.WinForms.Guna2TextBox();
            this.ImageFolderdlg = new Guna.UI2.WinForms.Guna2TextBox();
            this.ActivateWindow = new Guna.UI2.WinForms.Guna2ComboBox();
            this.QuitShortcut = new Guna.UI2.WinForms.Guna2ComboBox();
            this.tipScanner = new Guna.UI2.WinForms.Guna2ComboBox();
            this.comPort = new Guna.UI2.WinForms.Guna2TextBox();
            this.settingsdialog = new Guna.UI2.WinForms.Guna2CircleButton();
            this.autoExport = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.DataPath = new Guna.UI2.WinForms.Guna2CircleButton();
            this.ImagePath = new Guna.UI2.WinForms.Guna2CircleButton();
            this.EnableUV = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.EnableRF = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.datagram = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.label1 = new System.Windows.Forms.Label();
            this.sagaC = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.vatechExport = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.label4 = new System.Windows.Forms.Label();
            this.dspir = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.dspBtn = new Guna.UI2.WinForms.Guna2CircleButton();
            this.trimestru = new Guna.UI2.WinForms.Guna2ComboBox();
            this.idocstoma = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.renteon = new Guna.UI2.WinForms.Guna2ToggleSwitch();
            this.format.SuspendLayout();
            this.SuspendLayout();
            // 
            // Method
            // 
            this.Method.BackColor = System.Drawing.Color.Transparent;
            this.Method.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.Method.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.Method.CheckedState.InnerBorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.Method.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.Method.Cursor = System.Windows.Forms.Cursors.Hand;
            this.Method.CustomizableEdges = customizableEdges1;
            this.Method.Location = new System.Drawing.Point(379, 141);
            this.Method.Name = "Method";
            this.Method.ShadowDecoration.CustomizableEdges = customizableEdges2;
            this.Method.ShadowDecoration.Depth = 50;
            this.Method.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.Method.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.Method.Size = new System.Drawing.Size(45, 22);
            this.Method.TabIndex = 2;
            this.Method.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.Method.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.Method.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.Method.UncheckedState.InnerBorderRadius = 6;
            this.Method.UncheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.Method.CheckedChanged += new System.EventHandler(this.Method_CheckedChanged);
            // 
            // BFSETT
            // 
            this.BFSETT.BorderRadius = 20;
            this.BFSETT.ContainerControl = this;
            this.BFSETT.DockIndicatorColor = System.Drawing.Color.Transparent;
            this.BFSETT.DockIndicatorTransparencyValue = 0.6D;
            this.BFSETT.DragStartTransparencyValue = 0.6D;
            this.BFSETT.TransparentWhileDrag = true;
            // 
            // fotoid
            // 
            this.fotoid.BackColor = System.Drawing.Color.Transparent;
            this.fotoid.Checked = true;
            this.fotoid.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.fotoid.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.fotoid.CheckedState.InnerBorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.fotoid.CheckedState.InnerBorderRadius = 6;
            this.fotoid.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.fotoid.Cursor = System.Windows.Forms.Cursors.Hand;
            this.fotoid.CustomizableEdges = customizableEdges3;
            this.fotoid.Location = new System.Drawing.Point(387, 234);
            this.fotoid.Name = "fotoid";
            this.fotoid.ShadowDecoration.CustomizableEdges = customizableEdges4;
            this.fotoid.ShadowDecoration.Depth = 50;
            this.fotoid.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.fotoid.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.fotoid.Size = new System.Drawing.Size(45, 21);
            this.fotoid.TabIndex = 6;
            this.fotoid.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.fotoid.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.fotoid.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.fotoid.UncheckedState.InnerBorderRadius = 6;
            this.fotoid.UncheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.fotoid.CheckedChanged += new System.EventHandler(this.fotoid_CheckedChanged);
            // 
            // SAVEDATA
            // 
            this.SAVEDATA.BackColor = System.Drawing.Color.Transparent;
            this.SAVEDATA.Checked = true;
            this.SAVEDATA.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.SAVEDATA.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.SAVEDATA.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.SAVEDATA.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.SAVEDATA.Cursor = System.Windows.Forms.Cursors.Hand;
            this.SAVEDATA.CustomizableEdges = customizableEdges5;
            this.SAVEDATA.Location = new System.Drawing.Point(726, 18);
            this.SAVEDATA.Name = "SAVEDATA";
            this.SAVEDATA.ShadowDecoration.CustomizableEdges = customizableEdges6;
            this.SAVEDATA.ShadowDecoration.Depth = 50;
            this.SAVEDATA.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.SAVEDATA.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.SAVEDATA.Size = new System.Drawing.Size(45, 22);
            this.SAVEDATA.TabIndex = 9;
            this.SAVEDATA.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.SAVEDATA.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.SAVEDATA.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.SAVEDATA.UncheckedState.InnerBorderRadius = 6;
            this.SAVEDATA.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.SAVEDATA.CheckedChanged += new System.EventHandler(this.SAVEDATA_CheckedChanged);
            // 
            // format
            // 
            this.format.BackColor = System.Drawing.Color.Transparent;
            this.format.Controls.Add(this.netexport);
            this.format.Controls.Add(this.xlsxctrl);
            this.format.Controls.Add(this.csvctrl);
            this.format.Controls.Add(this.txtctrl);
            this.format.Controls.Add(this.jsonctrl);
            this.format.CustomizableEdges = customizableEdges7;
            this.format.Location = new System.Drawing.Point(189, 108);
            this.format.Name = "format";
            this.format.ShadowDecoration.CustomizableEdges = customizableEdges8;
            this.format.Size = new System.Drawing.Size(550, 28);
            this.format.TabIndex = 11;
            // 
            // netexport
            // 
            this.netexport.CheckedState.BorderColor = System.Drawing.Color.Transparent;
            this.netexport.CheckedState.BorderThickness = 0;
            this.netexport.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.netexport.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.netexport.Cursor = System.Windows.Forms.Cursors.Hand;
            this.netexport.Enabled = false;
            this.netexport.Location = new System.Drawing.Point(472, 4);
            this.netexport.Name = "netexport";
            this.netexport.ShadowDecoration.CustomizableEdges = customizableEdges9;
            this.netexport.Size = new System.Drawing.Size(58, 20);
            this.netexport.TabIndex = 4;
            this.netexport.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(44)))), ((int)(((byte)(48)))), ((int)(((byte)(54)))));
            this.netexport.UncheckedState.BorderThickness = 0;
            this.netexport.UncheckedState.FillColor = System.Drawing.Color.Transparent;
            this.netexport.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.netexport.UseTransparentBackground = true;
            this.netexport.CheckedChanged += new System.EventHandler(this.netexport_CheckedChanged);
            // 
            // xlsxctrl
            // 
            this.xlsxctrl.CheckedState.BorderColor = System.Drawing.Color.Transparent;
            this.xlsxctrl.CheckedState.BorderThickness = 0;
            this.xlsxctrl.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.xlsxctrl.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.xlsxctrl.Cursor = System.Windows.Forms.Cursors.Hand;
            this.xlsxctrl.Location = new System.Drawing.Point(350, 4);
            this.xlsxctrl.Name = "xlsxctrl";
            this.xlsxctrl.ShadowDecoration.CustomizableEdges = customizableEdges10;
            this.xlsxctrl.Size = new System.Drawing.Size(58, 20);
            this.xlsxctrl.TabIndex = 3;
            this.xlsxctrl.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(44)))), ((int)(((byte)(48)))), ((int)(((byte)(54)))));
            this.xlsxctrl.UncheckedState.BorderThickness = 0;
            this.xlsxctrl.UncheckedState.FillColor = System.Drawing.Color.Transparent;
            this.xlsxctrl.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.xlsxctrl.UseTransparentBackground = true;
            this.xlsxctrl.CheckedChanged += new System.EventHandler(this.xlsxctrl_CheckedChanged);
            // 
            // csvctrl
            // 
            this.csvctrl.CheckedState.BorderColor = System.Drawing.Color.Transparent;
            this.csvctrl.CheckedState.BorderThickness = 0;
            this.csvctrl.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.csvctrl.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.csvctrl.Cursor = System.Windows.Forms.Cursors.Hand;
            this.csvctrl.Location = new System.Drawing.Point(232, 4);
            this.csvctrl.Name = "csvctrl";
            this.csvctrl.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.csvctrl.ShadowDecoration.CustomizableEdges = customizableEdges11;
            this.csvctrl.Size = new System.Drawing.Size(58, 20);
            this.csvctrl.TabIndex = 2;
            this.csvctrl.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(44)))), ((int)(((byte)(48)))), ((int)(((byte)(54)))));
            this.csvctrl.UncheckedState.BorderThickness = 0;
            this.csvctrl.UncheckedState.FillColor = System.Drawing.Color.Transparent;
            this.csvctrl.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.csvctrl.UseTransparentBackground = true;
            // 
            // txtctrl
            // 
            this.txtctrl.CheckedState.BorderColor = System.Drawing.Color.Transparent;
            this.txtctrl.CheckedState.BorderThickness = 0;
            this.txtctrl.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.txtctrl.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.txtctrl.Cursor = System.Windows.Forms.Cursors.Hand;
            this.txtctrl.Location = new System.Drawing.Point(123, 4);
            this.txtctrl.Name = "txtctrl";
            this.txtctrl.ShadowDecoration.CustomizableEdges = customizableEdges12;
            this.txtctrl.Size = new System.Drawing.Size(58, 20);
            this.txtctrl.TabIndex = 1;
            this.txtctrl.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(44)))), ((int)(((byte)(48)))), ((int)(((byte)(54)))));
            this.txtctrl.UncheckedState.BorderThickness = 0;
            this.txtctrl.UncheckedState.FillColor = System.Drawing.Color.Transparent;
            this.txtctrl.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            // 
            // jsonctrl
            // 
            this.jsonctrl.CheckedState.BorderColor = System.Drawing.Color.Transparent;
            this.jsonctrl.CheckedState.BorderThickness = 0;
            this.jsonctrl.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.jsonctrl.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.jsonctrl.Cursor = System.Windows.Forms.Cursors.Hand;
            this.jsonctrl.Location = new System.Drawing.Point(6, 4);
            this.jsonctrl.Name = "jsonctrl";
            this.jsonctrl.ShadowDecoration.CustomizableEdges = customizableEdges13;
            this.jsonctrl.Size = new System.Drawing.Size(58, 20);
            this.jsonctrl.TabIndex = 0;
            this.jsonctrl.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(44)))), ((int)(((byte)(48)))), ((int)(((byte)(54)))));
            this.jsonctrl.UncheckedState.BorderThickness = 0;
            this.jsonctrl.UncheckedState.FillColor = System.Drawing.Color.Transparent;
            this.jsonctrl.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            // 
            // VisibleWindows
            // 
            this.VisibleWindows.BackColor = System.Drawing.Color.Transparent;
            this.VisibleWindows.Checked = true;
            this.VisibleWindows.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.VisibleWindows.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.VisibleWindows.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.VisibleWindows.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.VisibleWindows.Cursor = System.Windows.Forms.Cursors.Hand;
            this.VisibleWindows.CustomizableEdges = customizableEdges14;
            this.VisibleWindows.Location = new System.Drawing.Point(325, 329);
            this.VisibleWindows.Name = "VisibleWindows";
            this.VisibleWindows.ShadowDecoration.CustomizableEdges = customizableEdges15;
            this.VisibleWindows.ShadowDecoration.Depth = 50;
            this.VisibleWindows.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.VisibleWindows.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.VisibleWindows.Size = new System.Drawing.Size(45, 22);
            this.VisibleWindows.TabIndex = 5;
            this.VisibleWindows.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.VisibleWindows.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.VisibleWindows.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.VisibleWindows.UncheckedState.InnerBorderRadius = 6;
            this.VisibleWindows.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.VisibleWindows.CheckedChanged += new System.EventHandler(this.VisibleWindows_CheckedChanged);
            // 
            // ShowInTray
            // 
            this.ShowInTray.BackColor = System.Drawing.Color.Transparent;
            this.ShowInTray.Checked = true;
            this.ShowInTray.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.ShowInTray.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.ShowInTray.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.ShowInTray.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.ShowInTray.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ShowInTray.CustomizableEdges = customizableEdges16;
            this.ShowInTray.Location = new System.Drawing.Point(325, 359);
            this.ShowInTray.Name = "ShowInTray";
            this.ShowInTray.ShadowDecoration.CustomizableEdges = customizableEdges17;
            this.ShowInTray.ShadowDecoration.Depth = 50;
            this.ShowInTray.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.ShowInTray.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.ShowInTray.Size = new System.Drawing.Size(45, 22);
            this.ShowInTray.TabIndex = 13;
            this.ShowInTray.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.ShowInTray.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.ShowInTray.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.ShowInTray.UncheckedState.InnerBorderRadius = 6;
            this.ShowInTray.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.ShowInTray.CheckedChanged += new System.EventHandler(this.ShowInTray_CheckedChanged);
            // 
            // saveSettings
            // 
            this.saveSettings.AutoRoundedCorners = true;
            this.saveSettings.BackColor = System.Drawing.Color.Transparent;
            this.saveSettings.BorderRadius = 29;
            this.saveSettings.Cursor = System.Windows.Forms.Cursors.Hand;
            this.saveSettings.CustomizableEdges = customizableEdges18;
            this.saveSettings.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
            this.saveSettings.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
            this.saveSettings.DisabledState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(169)))), ((int)(((byte)(169)))), ((int)(((byte)(169)))));
            this.saveSettings.DisabledState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(141)))), ((int)(((byte)(141)))), ((int)(((byte)(141)))));
            this.saveSettings.FillColor = System.Drawing.Color.Transparent;
            this.saveSettings.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.saveSettings.ForeColor = System.Drawing.Color.Transparent;
            this.saveSettings.HoverState.Image = global::DALVALIX.Properties.Resources.salvare_O;
            this.saveSettings.Image = global::DALVALIX.Properties.Resources.salvare_N;
            this.saveSettings.ImageSize = new System.Drawing.Size(146, 60);
            this.saveSettings.Location = new System.Drawing.Point(253, 462);
            this.saveSettings.Name = "saveSettings";
            this.saveSettings.ShadowDecoration.CustomizableEdges = customizableEdges19;
            this.saveSettings.Size = new System.Drawing.Size(144, 60);
            this.saveSettings.TabIndex = 14;
            this.saveSettings.Click += new System.EventHandler(this.saveSettings_Click);
            // 
            // anulareSettings
            // 
            this.anulareSettings.AutoRoundedCorners = true;
            this.anulareSettings.BackColor = System.Drawing.Color.Transparent;
            this.anulareSettings.BorderRadius = 29;
            this.anulareSettings.Cursor = System.Windows.Forms.Cursors.Hand;
            this.anulareSettings.CustomizableEdges = customizableEdges20;
            this.anulareSettings.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
            this.anulareSettings.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
            this.anulareSettings.DisabledState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(169)))), ((int)(((byte)(169)))), ((int)(((byte)(169)))));
            this.anulareSettings.DisabledState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(141)))), ((int)(((byte)(141)))), ((int)(((byte)(141)))));
            this.anulareSettings.FillColor = System.Drawing.Color.Transparent;
            this.anulareSettings.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.anulareSettings.ForeColor = System.Drawing.Color.Transparent;
            this.anulareSettings.HoverState.Image = global::DALVALIX.Properties.Resources.Anulare_O;
            this.anulareSettings.Image = global::DALVALIX.Properties.Resources.Anulare_N;
            this.anulareSettings.ImageSize = new System.Drawing.Size(146, 60);
            this.anulareSettings.Location = new System.Drawing.Point(405, 462);
            this.anulareSettings.Name = "anulareSettings";
            this.anulareSettings.ShadowDecoration.CustomizableEdges = customizableEdges21;
            this.anulareSettings.Size = new System.Drawing.Size(144, 60);
            this.anulareSettings.TabIndex = 15;
            this.anulareSettings.Click += new System.EventHandler(this.anulareSettings_Click);
            // 
            // Folder
            // 
            this.Folder.BackColor = System.Drawing.Color.Transparent;
            this.Folder.BorderColor = System.Drawing.Color.Transparent;
            this.Folder.BorderRadius = 8;
            this.Folder.BorderThickness = 0;
            this.Folder.CustomizableEdges = customizableEdges22;
            this.Folder.DefaultText = "";
            this.Folder.DisabledState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(208)))), ((int)(((byte)(208)))), ((int)(((byte)(208)))));
            this.Folder.DisabledState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(226)))), ((int)(((byte)(226)))), ((int)(((byte)(226)))));
            this.Folder.DisabledState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(138)))), ((int)(((byte)(138)))), ((int)(((byte)(138)))));
            this.Folder.DisabledState.PlaceholderForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(138)))), ((int)(((byte)(138)))), ((int)(((byte)(138)))));
            this.Folder.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.Folder.FocusedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.Folder.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Folder.ForeColor = System.Drawing.Color.Gray;
            this.Folder.HoverState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.Folder.Location = new System.Drawing.Point(298, 168);
            this.Folder.Name = "Folder";
            this.Folder.PlaceholderText = "";
            this.Folder.SelectedText = "";
            this.Folder.ShadowDecoration.CustomizableEdges = customizableEdges23;
            this.Folder.Size = new System.Drawing.Size(299, 22);
            this.Folder.TabIndex = 17;
            this.Folder.TextOffset = new System.Drawing.Point(10, 0);
            // 
            // ImageFolderdlg
            // 
            this.ImageFolderdlg.BackColor = System.Drawing.Color.Transparent;
            this.ImageFolderdlg.BorderColor = System.Drawing.Color.Transparent;
            this.ImageFolderdlg.BorderRadius = 8;
            this.ImageFolderdlg.BorderThickness = 0;
            this.ImageFolderdlg.CustomizableEdges = customizableEdges24;
            this.ImageFolderdlg.DefaultText = "";
            this.ImageFolderdlg.DisabledState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(208)))), ((int)(((byte)(208)))), ((int)(((byte)(208)))));
            this.ImageFolderdlg.DisabledState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(226)))), ((int)(((byte)(226)))), ((int)(((byte)(226)))));
            this.ImageFolderdlg.DisabledState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(138)))), ((int)(((byte)(138)))), ((int)(((byte)(138)))));
            this.ImageFolderdlg.DisabledState.PlaceholderForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(138)))), ((int)(((byte)(138)))), ((int)(((byte)(138)))));
            this.ImageFolderdlg.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.ImageFolderdlg.FocusedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.ImageFolderdlg.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.ImageFolderdlg.ForeColor = System.Drawing.Color.Gray;
            this.ImageFolderdlg.HoverState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.ImageFolderdlg.Location = new System.Drawing.Point(296, 261);
            this.ImageFolderdlg.Name = "ImageFolderdlg";
            this.ImageFolderdlg.PlaceholderText = "";
            this.ImageFolderdlg.SelectedText = "";
            this.ImageFolderdlg.ShadowDecoration.CustomizableEdges = customizableEdges25;
            this.ImageFolderdlg.Size = new System.Drawing.Size(299, 22);
            this.ImageFolderdlg.TabIndex = 16;
            this.ImageFolderdlg.TextOffset = new System.Drawing.Point(10, 0);
            // 
            // ActivateWindow
            // 
            this.ActivateWindow.AutoRoundedCorners = true;
            this.ActivateWindow.BackColor = System.Drawing.Color.Transparent;
            this.ActivateWindow.BorderColor = System.Drawing.Color.Black;
            this.ActivateWindow.BorderRadius = 11;
            this.ActivateWindow.CustomizableEdges = customizableEdges26;
            this.ActivateWindow.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.ActivateWindow.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ActivateWindow.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.ActivateWindow.FocusedColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.ActivateWindow.FocusedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.ActivateWindow.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.ActivateWindow.ForeColor = System.Drawing.Color.White;
            this.ActivateWindow.ItemHeight = 19;
            this.ActivateWindow.Items.AddRange(new object[] {
            "F1",
            "F2",
            "F3",
            "F4",
            "F5",
            "F6"});
            this.ActivateWindow.Location = new System.Drawing.Point(510, 328);
            this.ActivateWindow.Margin = new System.Windows.Forms.Padding(0);
            this.ActivateWindow.Name = "ActivateWindow";
            this.ActivateWindow.ShadowDecoration.CustomizableEdges = customizableEdges27;
            this.ActivateWindow.Size = new System.Drawing.Size(85, 25);
            this.ActivateWindow.TabIndex = 19;
            this.ActivateWindow.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.ActivateWindow.SelectedIndexChanged += new System.EventHandler(this.ActivateWindow_SelectedIndexChanged);
            // 
            // QuitShortcut
            // 
            this.QuitShortcut.AutoRoundedCorners = true;
            this.QuitShortcut.BackColor = System.Drawing.Color.Transparent;
            this.QuitShortcut.BorderColor = System.Drawing.Color.Black;
            this.QuitShortcut.BorderRadius = 11;
            this.QuitShortcut.CustomizableEdges = customizableEdges28;
            this.QuitShortcut.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.QuitShortcut.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.QuitShortcut.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.QuitShortcut.FocusedColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.QuitShortcut.FocusedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.QuitShortcut.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.QuitShortcut.ForeColor = System.Drawing.Color.White;
            this.QuitShortcut.ItemHeight = 19;
            this.QuitShortcut.Items.AddRange(new object[] {
            "F7",
            "F8",
            "F9",
            "F10",
            "F11",
            "F12"});
            this.QuitShortcut.Location = new System.Drawing.Point(510, 359);
            this.QuitShortcut.Margin = new System.Windows.Forms.Padding(0);
            this.QuitShortcut.Name = "QuitShortcut";
            this.QuitShortcut.ShadowDecoration.CustomizableEdges = customizableEdges29;
            this.QuitShortcut.Size = new System.Drawing.Size(85, 25);
            this.QuitShortcut.TabIndex = 20;
            this.QuitShortcut.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.QuitShortcut.SelectedIndexChanged += new System.EventHandler(this.QuitShortcut_SelectedIndexChanged);
            // 
            // tipScanner
            // 
            this.tipScanner.AutoRoundedCorners = true;
            this.tipScanner.BackColor = System.Drawing.Color.Transparent;
            this.tipScanner.BorderColor = System.Drawing.Color.Black;
            this.tipScanner.BorderRadius = 11;
            this.tipScanner.CustomizableEdges = customizableEdges30;
            this.tipScanner.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.tipScanner.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.tipScanner.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.tipScanner.FocusedColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.tipScanner.FocusedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.tipScanner.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.tipScanner.ForeColor = System.Drawing.Color.White;
            this.tipScanner.ItemHeight = 19;
            this.tipScanner.Items.AddRange(new object[] {
            "Auto Detect",
            "Thales AT9000 MK2",
            "Thales QS2000",
            "DESKO IDentyChrom®",
            "Thales CR100M",
            "ARH-PRMC 233",
            "Regula 70x7",
            "Torvinix RealPass"});
            this.tipScanner.Location = new System.Drawing.Point(377, 401);
            this.tipScanner.Margin = new System.Windows.Forms.Padding(0);
            this.tipScanner.Name = "tipScanner";
            this.tipScanner.ShadowDecoration.CustomizableEdges = customizableEdges31;
            this.tipScanner.Size = new System.Drawing.Size(197, 25);
            this.tipScanner.StartIndex = 1;
            this.tipScanner.TabIndex = 20;
            this.tipScanner.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tipScanner.SelectedIndexChanged += new System.EventHandler(this.tipScanner_SelectedIndexChanged);
            // 
            // comPort
            // 
            this.comPort.BackColor = System.Drawing.Color.Transparent;
            this.comPort.BorderColor = System.Drawing.Color.Transparent;
            this.comPort.BorderRadius = 8;
            this.comPort.BorderThickness = 0;
            this.comPort.CustomizableEdges = customizableEdges32;
            this.comPort.DefaultText = "COM8";
            this.comPort.DisabledState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.comPort.DisabledState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.comPort.DisabledState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(138)))), ((int)(((byte)(138)))), ((int)(((byte)(138)))));
            this.comPort.DisabledState.PlaceholderForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(138)))), ((int)(((byte)(138)))), ((int)(((byte)(138)))));
            this.comPort.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.comPort.FocusedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.comPort.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.comPort.ForeColor = System.Drawing.Color.White;
            this.comPort.HoverState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.comPort.Location = new System.Drawing.Point(324, 430);
            this.comPort.Name = "comPort";
            this.comPort.PlaceholderText = "";
            this.comPort.SelectedText = "";
            this.comPort.ShadowDecoration.CustomizableEdges = customizableEdges33;
            this.comPort.Size = new System.Drawing.Size(73, 22);
            this.comPort.TabIndex = 17;
            this.comPort.TextOffset = new System.Drawing.Point(10, 0);
            this.comPort.TextChanged += new System.EventHandler(this.comPort_TextChanged);
            // 
            // settingsdialog
            // 
            this.settingsdialog.BackColor = System.Drawing.Color.Transparent;
            this.settingsdialog.Cursor = System.Windows.Forms.Cursors.Hand;
            this.settingsdialog.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
            this.settingsdialog.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
            this.settingsdialog.DisabledState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(169)))), ((int)(((byte)(169)))), ((int)(((byte)(169)))));
            this.settingsdialog.DisabledState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(141)))), ((int)(((byte)(141)))), ((int)(((byte)(141)))));
            this.settingsdialog.FillColor = System.Drawing.Color.Transparent;
            this.settingsdialog.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.settingsdialog.ForeColor = System.Drawing.Color.Transparent;
            this.settingsdialog.HoverState.Image = global::DALVALIX.Properties.Resources.settings_O;
            this.settingsdialog.Image = global::DALVALIX.Properties.Resources.settings_N;
            this.settingsdialog.ImageSize = new System.Drawing.Size(48, 48);
            this.settingsdialog.Location = new System.Drawing.Point(733, 98);
            this.settingsdialog.Name = "settingsdialog";
            this.settingsdialog.ShadowDecoration.CustomizableEdges = customizableEdges34;
            this.settingsdialog.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.settingsdialog.Size = new System.Drawing.Size(48, 48);
            this.settingsdialog.TabIndex = 47;
            this.settingsdialog.Visible = false;
            this.settingsdialog.Click += new System.EventHandler(this.settingsdialog_Click);
            // 
            // autoExport
            // 
            this.autoExport.BackColor = System.Drawing.Color.Transparent;
            this.autoExport.Checked = true;
            this.autoExport.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.autoExport.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.autoExport.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.autoExport.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.autoExport.Cursor = System.Windows.Forms.Cursors.Hand;
            this.autoExport.CustomizableEdges = customizableEdges35;
            this.autoExport.Location = new System.Drawing.Point(726, 46);
            this.autoExport.Name = "autoExport";
            this.autoExport.ShadowDecoration.CustomizableEdges = customizableEdges36;
            this.autoExport.ShadowDecoration.Depth = 50;
            this.autoExport.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.autoExport.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.autoExport.Size = new System.Drawing.Size(45, 22);
            this.autoExport.TabIndex = 48;
            this.autoExport.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.autoExport.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.autoExport.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.autoExport.UncheckedState.InnerBorderRadius = 6;
            this.autoExport.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            // 
            // DataPath
            // 
            this.DataPath.BackColor = System.Drawing.Color.Transparent;
            this.DataPath.Cursor = System.Windows.Forms.Cursors.Hand;
            this.DataPath.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
            this.DataPath.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
            this.DataPath.DisabledState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(169)))), ((int)(((byte)(169)))), ((int)(((byte)(169)))));
            this.DataPath.DisabledState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(141)))), ((int)(((byte)(141)))), ((int)(((byte)(141)))));
            this.DataPath.FillColor = System.Drawing.Color.Transparent;
            this.DataPath.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.DataPath.ForeColor = System.Drawing.Color.Transparent;
            this.DataPath.HoverState.Image = global::DALVALIX.Properties.Resources.settings_O;
            this.DataPath.Image = global::DALVALIX.Properties.Resources.settings_N;
            this.DataPath.ImageSize = new System.Drawing.Size(48, 48);
            this.DataPath.Location = new System.Drawing.Point(603, 155);
            this.DataPath.Name = "DataPath";
            this.DataPath.ShadowDecoration.CustomizableEdges = customizableEdges37;
            this.DataPath.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.DataPath.Size = new System.Drawing.Size(48, 48);
            this.DataPath.TabIndex = 49;
            this.DataPath.Click += new System.EventHandler(this.DataPath_Click);
            // 
            // ImagePath
            // 
            this.ImagePath.BackColor = System.Drawing.Color.Transparent;
            this.ImagePath.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ImagePath.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
            this.ImagePath.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
            this.ImagePath.DisabledState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(169)))), ((int)(((byte)(169)))), ((int)(((byte)(169)))));
            this.ImagePath.DisabledState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(141)))), ((int)(((byte)(141)))), ((int)(((byte)(141)))));
            this.ImagePath.FillColor = System.Drawing.Color.Transparent;
            this.ImagePath.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.ImagePath.ForeColor = System.Drawing.Color.Transparent;
            this.ImagePath.HoverState.Image = global::DALVALIX.Properties.Resources.settings_O;
            this.ImagePath.Image = global::DALVALIX.Properties.Resources.settings_N;
            this.ImagePath.ImageSize = new System.Drawing.Size(48, 48);
            this.ImagePath.Location = new System.Drawing.Point(603, 248);
            this.ImagePath.Name = "ImagePath";
            this.ImagePath.ShadowDecoration.CustomizableEdges = customizableEdges38;
            this.ImagePath.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.ImagePath.Size = new System.Drawing.Size(48, 48);
            this.ImagePath.TabIndex = 50;
            this.ImagePath.Click += new System.EventHandler(this.ImagePath_Click);
            // 
            // EnableUV
            // 
            this.EnableUV.BackColor = System.Drawing.Color.Transparent;
            this.EnableUV.Checked = true;
            this.EnableUV.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.EnableUV.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.EnableUV.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.EnableUV.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.EnableUV.Cursor = System.Windows.Forms.Cursors.Hand;
            this.EnableUV.CustomizableEdges = customizableEdges39;
            this.EnableUV.Enabled = false;
            this.EnableUV.Location = new System.Drawing.Point(446, 430);
            this.EnableUV.Name = "EnableUV";
            this.EnableUV.ShadowDecoration.CustomizableEdges = customizableEdges40;
            this.EnableUV.ShadowDecoration.Depth = 50;
            this.EnableUV.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.EnableUV.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.EnableUV.Size = new System.Drawing.Size(45, 22);
            this.EnableUV.TabIndex = 48;
            this.EnableUV.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.EnableUV.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.EnableUV.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.EnableUV.UncheckedState.InnerBorderRadius = 6;
            this.EnableUV.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.EnableUV.CheckedChanged += new System.EventHandler(this.EnableUV_CheckedChanged);
            // 
            // EnableRF
            // 
            this.EnableRF.BackColor = System.Drawing.Color.Transparent;
            this.EnableRF.Checked = true;
            this.EnableRF.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.EnableRF.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.EnableRF.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.EnableRF.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.EnableRF.Cursor = System.Windows.Forms.Cursors.Hand;
            this.EnableRF.CustomizableEdges = customizableEdges41;
            this.EnableRF.Enabled = false;
            this.EnableRF.Location = new System.Drawing.Point(549, 430);
            this.EnableRF.Name = "EnableRF";
            this.EnableRF.ShadowDecoration.CustomizableEdges = customizableEdges42;
            this.EnableRF.ShadowDecoration.Depth = 50;
            this.EnableRF.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.EnableRF.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.EnableRF.Size = new System.Drawing.Size(45, 22);
            this.EnableRF.TabIndex = 48;
            this.EnableRF.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.EnableRF.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.EnableRF.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.EnableRF.UncheckedState.InnerBorderRadius = 6;
            this.EnableRF.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.EnableRF.CheckedChanged += new System.EventHandler(this.EnableRF_CheckedChanged);
            // 
            // datagram
            // 
            this.datagram.BackColor = System.Drawing.Color.Transparent;
            this.datagram.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.datagram.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.datagram.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.datagram.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.datagram.Cursor = System.Windows.Forms.Cursors.Hand;
            this.datagram.CustomizableEdges = customizableEdges43;
            this.datagram.Location = new System.Drawing.Point(726, 478);
            this.datagram.Name = "datagram";
            this.datagram.ShadowDecoration.CustomizableEdges = customizableEdges44;
            this.datagram.ShadowDecoration.Depth = 50;
            this.datagram.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.datagram.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.datagram.Size = new System.Drawing.Size(45, 22);
            this.datagram.TabIndex = 48;
            this.datagram.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.datagram.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.datagram.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.datagram.UncheckedState.InnerBorderRadius = 6;
            this.datagram.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.datagram.CheckedChanged += new System.EventHandler(this.datagram_CheckedChanged);
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.ForeColor = System.Drawing.Color.Gray;
            this.label1.Location = new System.Drawing.Point(619, 478);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 23);
            this.label1.TabIndex = 51;
            this.label1.Text = "Datagram XML";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // sagaC
            // 
            this.sagaC.BackColor = System.Drawing.Color.Transparent;
            this.sagaC.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.sagaC.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.sagaC.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.sagaC.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.sagaC.Cursor = System.Windows.Forms.Cursors.Hand;
            this.sagaC.CustomizableEdges = customizableEdges45;
            this.sagaC.Location = new System.Drawing.Point(726, 450);
            this.sagaC.Name = "sagaC";
            this.sagaC.ShadowDecoration.CustomizableEdges = customizableEdges46;
            this.sagaC.ShadowDecoration.Depth = 50;
            this.sagaC.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.sagaC.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.sagaC.Size = new System.Drawing.Size(45, 22);
            this.sagaC.TabIndex = 48;
            this.sagaC.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.sagaC.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.sagaC.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.sagaC.UncheckedState.InnerBorderRadius = 6;
            this.sagaC.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.sagaC.CheckedChanged += new System.EventHandler(this.SagaC_Click);
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.ForeColor = System.Drawing.Color.Gray;
            this.label2.Location = new System.Drawing.Point(619, 450);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(100, 23);
            this.label2.TabIndex = 51;
            this.label2.Text = "Sag C";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label3
            // 
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.ForeColor = System.Drawing.Color.Gray;
            this.label3.Location = new System.Drawing.Point(619, 422);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(100, 23);
            this.label3.TabIndex = 53;
            this.label3.Text = "Vatech";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // vatechExport
            // 
            this.vatechExport.BackColor = System.Drawing.Color.Transparent;
            this.vatechExport.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.vatechExport.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.vatechExport.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.vatechExport.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.vatechExport.Cursor = System.Windows.Forms.Cursors.Hand;
            this.vatechExport.CustomizableEdges = customizableEdges47;
            this.vatechExport.Location = new System.Drawing.Point(726, 422);
            this.vatechExport.Name = "vatechExport";
            this.vatechExport.ShadowDecoration.CustomizableEdges = customizableEdges48;
            this.vatechExport.ShadowDecoration.Depth = 50;
            this.vatechExport.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.vatechExport.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.vatechExport.Size = new System.Drawing.Size(45, 22);
            this.vatechExport.TabIndex = 52;
            this.vatechExport.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.vatechExport.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.vatechExport.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.vatechExport.UncheckedState.InnerBorderRadius = 6;
            this.vatechExport.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.vatechExport.CheckedChanged += new System.EventHandler(this.vatechExport_CheckedChanged);
            // 
            // label4
            // 
            this.label4.BackColor = System.Drawing.Color.Transparent;
            this.label4.ForeColor = System.Drawing.Color.Gray;
            this.label4.Location = new System.Drawing.Point(67, 449);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(47, 23);
            this.label4.TabIndex = 55;
            this.label4.Text = " DSP-IR";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // dspir
            // 
            this.dspir.BackColor = System.Drawing.Color.Transparent;
            this.dspir.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.dspir.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.dspir.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.dspir.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.dspir.Cursor = System.Windows.Forms.Cursors.Hand;
            this.dspir.CustomizableEdges = customizableEdges49;
            this.dspir.Location = new System.Drawing.Point(16, 449);
            this.dspir.Name = "dspir";
            this.dspir.ShadowDecoration.CustomizableEdges = customizableEdges50;
            this.dspir.ShadowDecoration.Depth = 50;
            this.dspir.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.dspir.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.dspir.Size = new System.Drawing.Size(45, 22);
            this.dspir.TabIndex = 54;
            this.dspir.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.dspir.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.dspir.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.dspir.UncheckedState.InnerBorderRadius = 6;
            this.dspir.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.dspir.CheckedChanged += new System.EventHandler(this.dspir_CheckedChanged);
            // 
            // dspBtn
            // 
            this.dspBtn.BackColor = System.Drawing.Color.Transparent;
            this.dspBtn.Cursor = System.Windows.Forms.Cursors.Hand;
            this.dspBtn.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
            this.dspBtn.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
            this.dspBtn.DisabledState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(169)))), ((int)(((byte)(169)))), ((int)(((byte)(169)))));
            this.dspBtn.DisabledState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(141)))), ((int)(((byte)(141)))), ((int)(((byte)(141)))));
            this.dspBtn.FillColor = System.Drawing.Color.Transparent;
            this.dspBtn.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.dspBtn.ForeColor = System.Drawing.Color.Transparent;
            this.dspBtn.HoverState.Image = ((System.Drawing.Image)(resources.GetObject("resource.Image")));
            this.dspBtn.Image = ((System.Drawing.Image)(resources.GetObject("dspBtn.Image")));
            this.dspBtn.ImageSize = new System.Drawing.Size(62, 62);
            this.dspBtn.Location = new System.Drawing.Point(148, 460);
            this.dspBtn.Name = "dspBtn";
            this.dspBtn.ShadowDecoration.CustomizableEdges = customizableEdges51;
            this.dspBtn.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.dspBtn.Size = new System.Drawing.Size(62, 62);
            this.dspBtn.TabIndex = 56;
            this.dspBtn.Visible = false;
            this.dspBtn.Click += new System.EventHandler(this.dspBtn_Click);
            // 
            // trimestru
            // 
            this.trimestru.AutoRoundedCorners = true;
            this.trimestru.BackColor = System.Drawing.Color.Transparent;
            this.trimestru.BorderColor = System.Drawing.Color.Black;
            this.trimestru.BorderRadius = 11;
            this.trimestru.CustomizableEdges = customizableEdges52;
            this.trimestru.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.trimestru.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.trimestru.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(46)))), ((int)(((byte)(52)))));
            this.trimestru.FocusedColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.trimestru.FocusedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.trimestru.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.trimestru.ForeColor = System.Drawing.Color.White;
            this.trimestru.ItemHeight = 19;
            this.trimestru.Items.AddRange(new object[] {
            "Trim I",
            "Trim II",
            "Trim III",
            "Trim IV",
            "ExP-"});
            this.trimestru.Location = new System.Drawing.Point(13, 478);
            this.trimestru.Margin = new System.Windows.Forms.Padding(0);
            this.trimestru.Name = "trimestru";
            this.trimestru.ShadowDecoration.CustomizableEdges = customizableEdges53;
            this.trimestru.Size = new System.Drawing.Size(132, 25);
            this.trimestru.TabIndex = 57;
            this.trimestru.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.trimestru.Visible = false;
            // 
            // idocstoma
            // 
            this.idocstoma.BackColor = System.Drawing.Color.Transparent;
            this.idocstoma.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.idocstoma.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.idocstoma.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.idocstoma.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.idocstoma.Cursor = System.Windows.Forms.Cursors.Hand;
            this.idocstoma.CustomizableEdges = customizableEdges54;
            this.idocstoma.Location = new System.Drawing.Point(726, 394);
            this.idocstoma.Name = "idocstoma";
            this.idocstoma.ShadowDecoration.CustomizableEdges = customizableEdges55;
            this.idocstoma.ShadowDecoration.Depth = 50;
            this.idocstoma.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.idocstoma.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.idocstoma.Size = new System.Drawing.Size(45, 22);
            this.idocstoma.TabIndex = 52;
            this.idocstoma.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.idocstoma.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.idocstoma.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.idocstoma.UncheckedState.InnerBorderRadius = 6;
            this.idocstoma.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.idocstoma.CheckedChanged += new System.EventHandler(this.idocstoma_CheckedChanged);
            // 
            // label5
            // 
            this.label5.BackColor = System.Drawing.Color.Transparent;
            this.label5.ForeColor = System.Drawing.Color.Gray;
            this.label5.Location = new System.Drawing.Point(619, 394);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(100, 23);
            this.label5.TabIndex = 53;
            this.label5.Text = "idocStoma";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label6
            // 
            this.label6.BackColor = System.Drawing.Color.Transparent;
            this.label6.ForeColor = System.Drawing.Color.Gray;
            this.label6.Location = new System.Drawing.Point(619, 366);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(100, 23);
            this.label6.TabIndex = 59;
            this.label6.Text = "Renteon";
            this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // renteon
            // 
            this.renteon.BackColor = System.Drawing.Color.Transparent;
            this.renteon.CheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(94)))), ((int)(((byte)(148)))), ((int)(((byte)(255)))));
            this.renteon.CheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.renteon.CheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.renteon.CheckedState.InnerColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(122)))), ((int)(((byte)(84)))));
            this.renteon.Cursor = System.Windows.Forms.Cursors.Hand;
            this.renteon.CustomizableEdges = customizableEdges56;
            this.renteon.Location = new System.Drawing.Point(726, 366);
            this.renteon.Name = "renteon";
            this.renteon.ShadowDecoration.CustomizableEdges = customizableEdges57;
            this.renteon.ShadowDecoration.Depth = 50;
            this.renteon.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
            this.renteon.ShadowDecoration.Shadow = new System.Windows.Forms.Padding(1);
            this.renteon.Size = new System.Drawing.Size(45, 22);
            this.renteon.TabIndex = 58;
            this.renteon.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(125)))), ((int)(((byte)(137)))), ((int)(((byte)(149)))));
            this.renteon.UncheckedState.FillColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(40)))), ((int)(((byte)(46)))));
            this.renteon.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
            this.renteon.UncheckedState.InnerBorderRadius = 6;
            this.renteon.UncheckedState.InnerColor = System.Drawing.Color.Silver;
            this.renteon.CheckedChanged += new System.EventHandler(this.renteon_CheckedChanged);
            // 
            // Settings
            // 
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(800, 524);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.renteon);
            this.Controls.Add(this.trimestru);
            this.Controls.Add(this.dspBtn);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.dspir);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.idocstoma);
            this.Controls.Add(this.vatechExport);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ImagePath);
            this.Controls.Add(this.DataPath);
            this.Controls.Add(this.EnableRF);
            this.Controls.Add(this.EnableUV);
            this.Controls.Add(this.sagaC);
            this.Controls.Add(this.datagram);
            this.Controls.Add(this.autoExport);
            this.Controls.Add(this.settingsdialog);
            this.Controls.Add(this.tipScanner);
            this.Controls.Add(this.QuitShortcut);
            this.Controls.Add(this.ActivateWindow);
            this.Controls.Add(this.comPort);
            this.Controls.Add(this.Folder);
            this.Controls.Add(this.ImageFolderdlg);
            this.Controls.Add(this.anulareSettings);
            this.Controls.Add(this.saveSettings);
            this.Controls.Add(this.ShowInTray);
            this.Controls.Add(this.format);
            this.Controls.Add(this.SAVEDATA);
            this.Controls.Add(this.fotoid);
            this.Controls.Add(this.VisibleWindows);
            this.Controls.Add(this.Method);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Settings";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Settings";
            this.Load += new System.EventHandler(this.Settings_Load);
            this.format.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        private Guna2ToggleSwitch Method;
        private Guna.UI2.WinForms.Guna2BorderlessForm BFSETT;
        private Guna2ToggleSwitch fotoid;
        private Guna2ToggleSwitch SAVEDATA;
        private Guna2Panel format;
        private Guna2CustomRadioButton jsonctrl;
        private Guna2CustomRadioButton txtctrl;
        private Guna2CustomRadioButton csvctrl;
        private Guna2CustomRadioButton xlsxctrl;
        private Guna2ToggleSwitch VisibleWindows;
        private Guna2ToggleSwitch ShowInTray;
        private Guna2Button saveSettings;
        private Guna2Button anulareSettings;
        private Guna2TextBox Folder;
        private Guna2TextBox ImageFolderdlg;
        private Guna2ComboBox ActivateWindow;
        private Guna2ComboBox QuitShortcut;
        private Guna2ComboBox tipScanner;
        private Guna2TextBox comPort;

        private Guna2CustomRadioButton netexport;

        private Guna2CircleButton settingsdialog;
        private Guna2ToggleSwitch autoExport;
        private Guna2CircleButton ImagePath;
        private Guna2CircleButton DataPath;
        private Guna2ToggleSwitch EnableUV;
        private Guna2ToggleSwitch EnableRF;

        private Guna2ToggleSwitch datagram;
        private System.Windows.Forms.Label label1;
        private Guna2ToggleSwitch sagaC;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private Guna2ToggleSwitch vatechExport;
        private System.Windows.Forms.Label label4;
        private Guna2ToggleSwitch dspir;
        private Guna2ComboBox trimestru;
        private Guna2CircleButton dspBtn;
        private System.Windows.Forms.Label label5;
        private Guna2ToggleSwitch idocstoma;
        private System.Windows.Forms.Label label6;
        private Guna2ToggleSwitch renteon;
    }
}
