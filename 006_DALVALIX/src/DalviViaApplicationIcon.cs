/*
 * Loads an icon file from the application folder into cached 32x32 and 16x16 copies and applies
 * them to a form, both through WinForms properties and directly on the native window. ApplyTo sets
 * the form's Icon to a clone of the large copy, then calls Push at once or when the handle is
 * created. Push sends WM_SETICON for both sizes and also replaces the window class icons.
 * EnsureLoaded fills the two shared static fields on first need, and failures inside the try
 * blocks are swallowed, leaving the form as it was.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DALVALIX;

internal static class DalviViaApplicationIcon
{
    private const int WmSetIcon = 0x0080;
    private const int IconSmall = 0;
    private const int IconBig = 1;

    // GCLP_* indice pentru SetClassLongPtr.
    private const int GclpHIcon = -14;
    private const int GclpHIconSm = -34;

    private static Icon? _small;
    private static Icon? _big;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern nint SetClassLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    internal static void ApplyTo(Form? form)
    {
        if (form is null) return;
        EnsureLoaded();
        if (_big is null) return;
        try
        {
            form.ShowInTaskbar = true;
            form.ShowIcon = true;
            // A clone, so the form's Icon is a separate object from the cached icon that Push
            // keeps handing to native calls.
            form.Icon = (Icon)_big.Clone();

            // Push needs a native handle. If none exists yet, it runs on HandleCreated, which also
            // fires again whenever the handle is re-created.
            if (form.IsHandleCreated) Push(form);
            else form.HandleCreated += (_, _) => Push(form);
        }
        catch
        {
        }
    }

    internal static void Push(Form? form)
    {
        if (form is null || form.IsDisposed || !form.IsHandleCreated) return;
        EnsureLoaded();
        if (_big is null || _small is null) return;
        try
        {
            SendMessage(form.Handle, WmSetIcon, IconBig, _big.Handle);
            SendMessage(form.Handle, WmSetIcon, IconSmall, _small.Handle);
            // The class icon is shared by every window of the same window class, not only this
            // form.
            SetClassLongPtr(form.Handle, GclpHIcon, _big.Handle);
            SetClassLongPtr(form.Handle, GclpHIconSm, _small.Handle);
        }
        catch
        {
        }
    }

    private static void EnsureLoaded()
    {
        // The cache counts as loaded only when both sizes exist, so after a failed load each call
        // tries the file again.
        if (_big is not null && _small is not null) return;
        var path = ResolvePath();
        if (path is null) return;
        try
        {
            _big = new Icon(path, new System.Drawing.Size(32, 32));
            _small = new Icon(path, new System.Drawing.Size(16, 16));
        }
        catch
        {
            // Fallback: opens the file at its default size and derives both sizes from that icon,
            // which is disposed once they are made.
            try
            {
                using var src = new Icon(path);
                _big = new Icon(src, new System.Drawing.Size(32, 32));
                _small = new Icon(src, new System.Drawing.Size(16, 16));
            }
            catch
            {
                _big = null;
                _small = null;
            }
        }
    }

    private static string? ResolvePath()
    {
        var root = AppContext.BaseDirectory;
        // The base folder is checked before its Resources subfolder. The first existing file wins,
        // and null means no icon is applied.
        string[] candidates = [
            Path.Combine(root, "icon.ico"),
            Path.Combine(root, "Resources", "icon.ico")
        ];
        foreach (var p in candidates)
            if (File.Exists(p)) return p;
        return null;
    }
}
