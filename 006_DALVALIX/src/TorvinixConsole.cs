/*
 * Writes log lines to the console after reducing text to mostly ASCII. Romanian letters and
 * typographic punctuation are mapped explicitly, then other accents are stripped.
 */
using System;
using System.Text;

namespace DALVALIX;

internal static class TorvinixConsole
{
    internal static void WriteLine(string message = null)
    {
        // A null message prints an empty line.
        if (message == null) { Console.WriteLine(); return; }
        Console.WriteLine(ToAsciiLog(message));
    }

    internal static string ToAsciiLog(string text)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        StringBuilder transliterated = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            transliterated.Append(ch switch
            {
                'Ă' or 'Â' => 'A', 'ă' or 'â' => 'a', 'Î' => 'I', 'î' => 'i',
                'Ș' => 'S', 'ș' => 's', 'Ț' => 'T', 'ț' => 't',
                '–' or '—' => '-', '«' or '»' or '“' or '”' or '„' => '"',
                '…' => '.', '°' => ' ', '’' => '\'', _ => ch
            });
        }
        // FormD splits the remaining accented letters into a base letter plus marks, so dropping
        // non-spacing marks turns é into e; characters with no decomposition pass through
        // unchanged.
        string normalized = transliterated.ToString().Normalize(NormalizationForm.FormD);
        StringBuilder sb = new StringBuilder(normalized.Length);
        foreach (char ch in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(ch);
        }
        return sb.ToString();
    }
}
