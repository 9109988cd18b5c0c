using System.Drawing;

namespace DALVALIX.Properties;

/// <summary>
/// The program's images. The art is not in the repository: each is a blank placeholder.
/// </summary>
internal static class Resources
{
    private static Bitmap Blank() => new Bitmap(1, 1);

    internal static Bitmap Anulare_N => Blank();
    internal static Bitmap Anulare_N1 => Blank();
    internal static Bitmap Anulare_O => Blank();
    internal static Bitmap Anulare_O1 => Blank();
    internal static Bitmap Anulare_O2 => Blank();
    internal static Bitmap Save_N => Blank();
    internal static Bitmap Save_O => Blank();
    internal static Bitmap close_btn_Normal => Blank();
    internal static Bitmap close_btn_Over => Blank();
    internal static Bitmap det_bk3 => Blank();
    internal static Bitmap fata_verso => Blank();
    internal static Bitmap invalid2 => Blank();
    internal static Bitmap pin_can3 => Blank();
    internal static Bitmap salvare_N => Blank();
    internal static Bitmap salvare_O => Blank();
    internal static Bitmap settings_N => Blank();
    internal static Bitmap settings_O => Blank();
}
