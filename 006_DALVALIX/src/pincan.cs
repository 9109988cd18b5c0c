/*
 * Collects a six-digit CAN in a modal dialog, and also a four-digit PIN unless the PIN is typed on
 * the reader's own keypad. Both are checked before the dialog accepts them. On accept, the digits
 * are stored as ASCII byte arrays that the caller collects once through TakeCan and TakePin, which
 * hand them over and null the fields. Cancelling zeroes any stored bytes, whether by button,
 * Escape or closing the window. UseReaderPinPad must run before the dialog is shown.
 */
using System.Security.Cryptography;
using System.Text;
using Guna.UI2.WinForms;
using Guna.UI2.WinForms.Suite;

namespace DALVALIX
{
    /// <summary>Dialog pentru CAN (și PIN, dacă nu se tastează pe cititor), cerute înainte de operația cu cardul.</summary>
    public class pincan : Form
    {
        byte[]? _acceptedCan;
        byte[]? _acceptedPin;
        /// <summary>
        /// When true, the PIN is neither validated nor stored, so TakePin returns null.
        /// </summary>
        bool _pinOnReader;

        private System.ComponentModel.IContainer? components = null;
        private Guna2BorderlessForm bf2 = null!;
        private Guna2TextBox CAN = null!;
        private Guna2TextBox PIN = null!;
        private Guna2Button cancedlpincan = null!;
        private Guna2Button savepincan = null!;

        public pincan()
        {
            InitializeComponent();
            KeyPreview = true;
            CAN.MaxLength = 6;   PIN.MaxLength = 4;
            CAN.KeyPress += DigitOnly;   PIN.KeyPress += DigitOnly;
            // Focus jumps to PIN as soon as the sixth CAN digit arrives, but only while PIN is
            // shown.
            CAN.TextChanged    += (_, _) => { if (CAN.Text.Length == 6 && PIN.Visible) PIN.Focus(); };
            savepincan.Click   += (_, _) => AcceptBoth();
            cancedlpincan.Click += (_, _) => CancelBoth();
            AcceptButton = savepincan;
            CancelButton = cancedlpincan;
            Shown += (_, _) => CAN.Focus();
            // șterge Text-urile și securizează bufferele dacă anularea a fost prin X
            FormClosed += (_, _) => { CAN.Text = ""; PIN.Text = ""; if (DialogResult != DialogResult.OK) ClearAccepted(); };
        }

        /// <summary>PIN-ul îl introduce titularul pe PIN-pad-ul cititorului. De chemat înainte de Show().</summary>
        public void UseReaderPinPad()
        {
            _pinOnReader = true;
            PIN.Enabled = false; PIN.Visible = false;
        }

        /// <summary>
        /// Rejects non-digit keystrokes but lets control keys such as Backspace through; AcceptBoth
        /// still re-checks the whole text.
        /// </summary>
        private static void DigitOnly(object? sender, KeyPressEventArgs e)
        { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; }

        private void AcceptBoth()
        {
            string can = CAN.Text.Trim(), pin = _pinOnReader ? "" : PIN.Text.Trim();
            bool pinOk = _pinOnReader || (pin.Length == 4 && pin.All(char.IsDigit));
            if (can.Length != 6 || !can.All(char.IsDigit) || !pinOk)
            {
                // Focus returns to CAN when the CAN is wrong or PIN is hidden, otherwise to PIN;
                // e.g. CAN "12345" sends focus to CAN.
                MessageBox.Show(this, _pinOnReader
                        ? "CAN trebuie să aibă exact 6 cifre."
                        : "CAN trebuie să aibă exact 6 cifre, iar PIN exact 4 cifre.",
                    "CAN / PIN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                (can.Length != 6 || !PIN.Visible ? CAN : PIN).Focus();
                return;
            }
            // Zeroes any buffers from an earlier accept before replacing them.
            ClearAccepted();
            _acceptedCan = Encoding.ASCII.GetBytes(can);
            if (!_pinOnReader) _acceptedPin = Encoding.ASCII.GetBytes(pin);
            // Clears the boxes so the digits survive only in the byte arrays.
            CAN.Text = ""; PIN.Text = "";
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Setting Cancel makes the FormClosed handler clear the buffers again, which is harmless.
        /// </summary>
        private void CancelBoth() { ClearAccepted(); DialogResult = DialogResult.Cancel; Close(); }

        /// <summary>Preia CAN-ul și îl șterge (transferul de posesie). Apelantul zero-uiește copia.</summary>
        public byte[]? TakeCan() { var b = _acceptedCan; _acceptedCan = null; return b; }
        /// <summary>Preia PIN-ul (null dacă e pe cititor și n-a fost tastat aici).</summary>
        public byte[]? TakePin() { var b = _acceptedPin; _acceptedPin = null; return b; }

        private void ClearAccepted()
        {
            // Arrays already handed out by TakeCan or TakePin are no longer referenced here, so
            // the caller must zero them.
            if (_acceptedCan != null) CryptographicOperations.ZeroMemory(_acceptedCan);
            if (_acceptedPin != null) CryptographicOperations.ZeroMemory(_acceptedPin);
            _acceptedCan = null; _acceptedPin = null;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is routed through CancelBoth so the buffers are always zeroed.
            if (keyData == Keys.Escape) { CancelBoth(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var canEdges = new CustomizableEdges();
            var canShadowEdges = new CustomizableEdges();
            var pinEdges = new CustomizableEdges();
            var pinShadowEdges = new CustomizableEdges();
            var cancelEdges = new CustomizableEdges();
            var cancelShadowEdges = new CustomizableEdges();
            var saveEdges = new CustomizableEdges();
            var saveShadowEdges = new CustomizableEdges();
            bf2 = new Guna2BorderlessForm(components);
            CAN = new Guna2TextBox();
            PIN = new Guna2TextBox();
            cancedlpincan = new Guna2Button();
            savepincan = new Guna2Button();
            SuspendLayout();
            // bf2
            bf2.BorderRadius = 20;
            bf2.ContainerControl = this;
            bf2.DockIndicatorTransparencyValue = 0.6;
            bf2.DragStartTransparencyValue = 0.5;
            bf2.TransparentWhileDrag = true;
            // CAN
            CAN.AutoRoundedCorners = true;
            CAN.BackColor = Color.Transparent;
            CAN.BorderColor = Color.Transparent;
            CAN.BorderRadius = 10;
            CAN.BorderThickness = 0;
            CAN.CustomizableEdges = canEdges;
            CAN.DefaultText = "";
            CAN.DisabledState.BorderColor = Color.FromArgb(208, 208, 208);
            CAN.DisabledState.FillColor = Color.FromArgb(226, 226, 226);
            CAN.DisabledState.ForeColor = Color.FromArgb(138, 138, 138);
            CAN.DisabledState.PlaceholderForeColor = Color.FromArgb(138, 138, 138);
            CAN.FillColor = Color.FromArgb(24, 28, 34);
            CAN.FocusedState.BorderColor = Color.FromArgb(94, 148, 255);
            CAN.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Pixel);
            CAN.ForeColor = Color.White;
            CAN.HoverState.BorderColor = Color.FromArgb(94, 148, 255);
            CAN.Location = new Point(107, 222);
            CAN.Margin = new Padding(9, 7, 9, 7);
            CAN.Name = "CAN";
            CAN.PasswordChar = '*';
            CAN.PlaceholderForeColor = Color.DimGray;
            CAN.PlaceholderText = "CAN - 6 cifre";
            CAN.SelectedText = "";
            CAN.ShadowDecoration.CustomizableEdges = canShadowEdges;
            CAN.Size = new Size(235, 23);
            CAN.Style = Guna.UI2.WinForms.Enums.TextBoxStyle.Material;
            CAN.TabIndex = 4;
            CAN.TextAlign = HorizontalAlignment.Center;
            CAN.TextOffset = new Point(0, -1);
            // PIN
            PIN.AutoRoundedCorners = true;
            PIN.BackColor = Color.FromArgb(24, 28, 34);
            PIN.BorderColor = Color.Transparent;
            PIN.BorderRadius = 10;
            PIN.BorderThickness = 0;
            PIN.CustomizableEdges = pinEdges;
            PIN.DefaultText = "";
            PIN.DisabledState.BorderColor = Color.FromArgb(208, 208, 208);
            PIN.DisabledState.FillColor = Color.FromArgb(226, 226, 226);
            PIN.DisabledState.ForeColor = Color.FromArgb(138, 138, 138);
            PIN.DisabledState.PlaceholderForeColor = Color.FromArgb(138, 138, 138);
            PIN.FillColor = Color.FromArgb(24, 28, 34);
            PIN.FocusedState.BorderColor = Color.FromArgb(94, 148, 255);
            PIN.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Pixel);
            PIN.ForeColor = Color.White;
            PIN.HoverState.BorderColor = Color.FromArgb(94, 148, 255);
            PIN.Location = new Point(107, 263);
            PIN.Margin = new Padding(9, 7, 9, 7);
            PIN.Name = "PIN";
            PIN.PasswordChar = '*';
            PIN.PlaceholderForeColor = Color.DimGray;
            PIN.PlaceholderText = "PIN- 4 cifre";
            PIN.SelectedText = "";
            PIN.ShadowDecoration.CustomizableEdges = pinShadowEdges;
            PIN.Size = new Size(243, 23);
            PIN.Style = Guna.UI2.WinForms.Enums.TextBoxStyle.Material;
            PIN.TabIndex = 5;
            PIN.TextAlign = HorizontalAlignment.Center;
            PIN.TextOffset = new Point(0, -1);
            // cancedlpincan
            cancedlpincan.AutoRoundedCorners = true;
            cancedlpincan.BackColor = Color.Transparent;
            cancedlpincan.BorderRadius = 29;
            cancedlpincan.Cursor = Cursors.Hand;
            cancedlpincan.CustomizableEdges = cancelEdges;
            cancedlpincan.DisabledState.BorderColor = Color.DarkGray;
            cancedlpincan.DisabledState.CustomBorderColor = Color.DarkGray;
            cancedlpincan.DisabledState.FillColor = Color.FromArgb(169, 169, 169);
            cancedlpincan.DisabledState.ForeColor = Color.FromArgb(141, 141, 141);
            cancedlpincan.FillColor = Color.Transparent;
            cancedlpincan.Font = new Font("Segoe UI", 9F);
            cancedlpincan.ForeColor = Color.Transparent;
            cancedlpincan.HoverState.Image = Properties.Resources.Anulare_O;
            cancedlpincan.Image = Properties.Resources.Anulare_N;
            cancedlpincan.ImageSize = new Size(146, 60);
            cancedlpincan.Location = new Point(198, 361);
            cancedlpincan.Name = "cancedlpincan";
            cancedlpincan.ShadowDecoration.CustomizableEdges = cancelShadowEdges;
            cancedlpincan.Size = new Size(144, 60);
            cancedlpincan.TabIndex = 18;
            // savepincan
            savepincan.AutoRoundedCorners = true;
            savepincan.BackColor = Color.Transparent;
            savepincan.BorderRadius = 29;
            savepincan.Cursor = Cursors.Hand;
            savepincan.CustomizableEdges = saveEdges;
            savepincan.DisabledState.BorderColor = Color.DarkGray;
            savepincan.DisabledState.CustomBorderColor = Color.DarkGray;
            savepincan.DisabledState.FillColor = Color.FromArgb(169, 169, 169);
            savepincan.DisabledState.ForeColor = Color.FromArgb(141, 141, 141);
            savepincan.FillColor = Color.Transparent;
            savepincan.Font = new Font("Segoe UI", 9F);
            savepincan.ForeColor = Color.Transparent;
            savepincan.HoverState.Image = Properties.Resources.salvare_O;
            savepincan.Image = Properties.Resources.salvare_N;
            savepincan.ImageSize = new Size(146, 60);
            savepincan.Location = new Point(46, 361);
            savepincan.Name = "savepincan";
            savepincan.ShadowDecoration.CustomizableEdges = saveShadowEdges;
            savepincan.Size = new Size(144, 60);
            savepincan.TabIndex = 17;
            // pincan
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackgroundImage = Properties.Resources.pin_can3;
            ClientSize = new Size(400, 433);
            Controls.Add(cancedlpincan);
            Controls.Add(savepincan);
            Controls.Add(PIN);
            Controls.Add(CAN);
            FormBorderStyle = FormBorderStyle.None;
            Name = "pincan";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "pincan";
            TopMost = true;
            ResumeLayout(false);
        }
    }
}
