using System.Drawing;

namespace DALVALIX.Properties;

/// <summary>
/// The program's images. The art is not in the repository: each is a blank placeholder of the size the forms draw it
/// at, opaque so that the forms show: a form background dark (the forms' text is light), a button lighter.
/// </summary>
internal static class Resources
{
    private static Bitmap Blank(int width, int height, Color color)
    {
        var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
            g.Clear(color);
        return bitmap;
    }

    private static Bitmap Background(int width, int height) => Blank(width, height, Color.FromArgb(30, 32, 36));
    private static Bitmap Button(int width, int height) => Blank(width, height, Color.FromArgb(112, 116, 122));

    internal static Bitmap Anulare_N => Button(146, 60);
    internal static Bitmap Anulare_N1 => Button(146, 60);
    internal static Bitmap Anulare_O => Button(146, 60);
    internal static Bitmap Anulare_O1 => Button(146, 60);
    internal static Bitmap Anulare_O2 => Button(146, 60);
    internal static Bitmap Save_N => Button(62, 62);
    internal static Bitmap Save_O => Button(62, 62);
    internal static Bitmap close_btn_Normal => Button(62, 62);
    internal static Bitmap close_btn_Over => Button(62, 62);
    internal static Bitmap det_bk3 => Background(780, 655);
    internal static Bitmap fata_verso => Background(600, 495);
    internal static Bitmap invalid2 => Background(400, 200);
    internal static Bitmap pin_can3 => Background(400, 433);
    internal static Bitmap salvare_N => Button(146, 60);
    internal static Bitmap salvare_O => Button(146, 60);
    internal static Bitmap settings_N => Button(48, 48);
    internal static Bitmap settings_O => Button(48, 48);
}
