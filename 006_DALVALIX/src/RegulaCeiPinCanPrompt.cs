/*
 * Shows a modal dialog that asks for a PIN and a CAN, checks what was entered, and lets other code
 * find or close that dialog while it is up. The static field `_open` links the methods:
 * `TryPrompt` sets it before `ShowDialog` and clears it afterwards, while `IsOpen` and
 * `CloseIfOpen` read it, possibly from another thread. After OK, the byte buffers taken from the
 * dialog are decoded as ASCII and checked, then zeroed on every path.
 */
namespace DALVALIX
{
    internal static class RegulaCeiPinCanPrompt
    {
        /// <summary>
        /// Set only while `TryPrompt`'s dialog is showing, and read without locking.
        /// </summary>
        private static pincan? _open;

        /// <summary>
        /// <c>True</c> doar dacă dialogul PIN+CAN Diaspora este deschis și vizibil.
        /// </summary>
        internal static bool IsOpen
        {
            get
            {
                // Copying to a local first means a concurrent reset to null cannot happen between
                // the null check and the property reads.
                var f = _open;
                return f != null && !f.IsDisposed && f.Visible;
            }
        }

        /// <summary>
        /// Închide dialogul PIN dacă este deschis (ex.: CEI-ul a fost scos), cu rezultat Cancel.
        /// Thread-safe prin BeginInvoke dacă apelat de pe alt thread.
        /// </summary>
        internal static void CloseIfOpen()
        {
            var f = _open;
            if (f is null || f.IsDisposed) return;
            // Forms must be touched on their UI thread, and `BeginInvoke` queues the close without
            // blocking the caller.
            if (f.InvokeRequired) f.BeginInvoke(new Action(() => CloseForm(f)));
            else CloseForm(f);
        }

        private static void CloseForm(pincan f)
        {
            // Checked again because a queued call can run after the dialog was already disposed.
            if (f.IsDisposed) return;
            // Cancel makes `ShowDialog` in `TryPrompt` return Cancel, so `TryPrompt` returns
            // false.
            f.DialogResult = DialogResult.Cancel;
            f.Close();
        }

        internal static bool TryPrompt(IWin32Window? owner, out string pin, out string can)
        {
            pin = "";
            can = "";
            using var dlg = new pincan();
            _open = dlg;
            DialogResult res;
            try
            {
                res = dlg.ShowDialog(owner);
            }
            finally
            {
                // The field is cleared only if it still refers to this dialog, so a newer dialog
                // registered meanwhile stays reachable.
                if (ReferenceEquals(_open, dlg))
                    _open = null;
            }
            if (res != DialogResult.OK) return false;

            byte[]? canB = dlg.TakeCan();
            byte[]? pinB = dlg.TakePin();
            try
            {
                if (canB is null || pinB is null) return false;
                can = System.Text.Encoding.ASCII.GetString(canB);
                pin = System.Text.Encoding.ASCII.GetString(pinB);
                // For example, CAN "123456" with PIN "1234" passes, while PIN "12345" fails; on
                // failure `pin` and `can` still hold the decoded text.
                return can.Length == 6 && can.All(char.IsDigit)
                       && pin.Length == 4 && pin.All(char.IsDigit);
            }
            finally
            {
                // The buffers are zeroed even on the early null return; the decoded strings are
                // separate objects and are not cleared.
                if (canB is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(canB);
                if (pinB is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(pinB);
            }
        }
    }
}
