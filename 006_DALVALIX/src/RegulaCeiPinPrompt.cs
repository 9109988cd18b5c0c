/*
 * Builds a small fixed-size password dialog in code and returns the trimmed PIN if OK is pressed
 * and the result has 4 to 12 characters.
 */
namespace DALVALIX
{
    internal static class RegulaCeiPinPrompt
    {
        internal static bool TryPrompt(IWin32Window? owner, out string pin)
        {
            pin = "";
            // `using` disposes the form and its child controls when the method returns, so
            // `txt.Text` is still readable after `ShowDialog`.
            using var prompt = new Form
            {
                Text = "PIN carte electronică",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new Size(380, 130),
                ShowInTaskbar = false,
            };

            var lbl = new Label
            {
                AutoSize = false,
                Bounds = new Rectangle(12, 12, 356, 40),
                Text = "Carte electronică românească detectată (MRZ OK). Introduceți PIN-ul (tastatura PC).",
            };

            // `MaxLength` 12 matches the upper bound checked after the dialog closes. With
            // `UseSystemPasswordChar` true, the system mask is shown instead of `PasswordChar`.
            var txt = new TextBox
            {
                Bounds = new Rectangle(12, 58, 240, 27),
                MaxLength = 12,
                PasswordChar = '●',
                UseSystemPasswordChar = true,
            };

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(268, 56, 100, 30) };
            var cancel = new Button { Text = "Anulare", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(268, 92, 100, 30) };
            prompt.Controls.AddRange([lbl, txt, ok, cancel]);
            // Enter triggers OK and Esc triggers Cancel.
            prompt.AcceptButton = ok;
            prompt.CancelButton = cancel;

            var res = prompt.ShowDialog(owner);
            if (res != DialogResult.OK) return false;

            // For example, " 1234 " trims to "1234" and passes, while "123" fails; characters are
            // not checked to be digits here.
            pin = txt.Text.Trim();
            return pin.Length >= 4 && pin.Length <= 12;
        }
    }
}
