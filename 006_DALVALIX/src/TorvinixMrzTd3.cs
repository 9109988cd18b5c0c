using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DALVALIX;

/// <summary>
/// Builds the two ICAO 9303 TD3 MRZ lines from OCR reads of a passport's machine-readable zone.
/// Confusable characters inside a field are resolved against that field's own check digit,
/// and the chosen combination must close the composite check digit.
/// </summary>
internal static class TorvinixMrzTd3
{
    internal const int LineLength = 44;    // ICAO 9303 TD3, the passport data-page size

    private static readonly Dictionary<char, char> ToDigit = new()
    {
        ['O'] = '0', ['Q'] = '0', ['D'] = '0', ['U'] = '0',
        ['I'] = '1', ['L'] = '1', ['T'] = '1', ['|'] = '1', ['!'] = '1',
        ['Z'] = '2', ['R'] = '2',
        ['A'] = '4', ['S'] = '5', ['G'] = '6', ['C'] = '6', ['B'] = '8',
        ['P'] = '9',
    };
    private static readonly Dictionary<char, char> ToLetter = new()
    {
        ['0'] = 'O', ['1'] = 'I', ['2'] = 'Z', ['4'] = 'A',
        ['5'] = 'S', ['6'] = 'G', ['8'] = 'B', ['9'] = 'G',
    };

    internal static string Compact(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return string.Empty;
        var up = line.ToUpperInvariant();
        var sb = new StringBuilder(up.Length);
        foreach (var c in up)
        {
            if (c is '<' or '(' or '[' or '{' or '«' or '‹' or '⟨' or '〈' or '＜') sb.Append('<');
            else if (c is ' ' or '\t' or '\u00A0') continue;
            else if ((c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9')) sb.Append(c);
        }
        return sb.ToString();
    }

    internal static char CheckDigit(string data)
    {
        int[] weights = { 7, 3, 1 };
        int sum = 0;
        for (int i = 0; i < data.Length; i++)
        {
            char c = data[i];
            int value = c == '<' ? 0 : (c >= '0' && c <= '9') ? c - '0' : (c >= 'A' && c <= 'Z') ? c - 'A' + 10 : 0;
            sum += value * weights[i % 3];
        }
        return (char)('0' + sum % 10);
    }

    private static char AsDigit(char c) => c is >= '0' and <= '9' ? c : ToDigit.TryGetValue(c, out var d) ? d : c;
    private static char AsLetter(char c) => c is >= 'A' and <= 'Z' ? c : ToLetter.TryGetValue(c, out var l) ? l : c;

    // ---------------------------------------------------------------- line 1
    // P< ISSUING NAME<<GIVEN<
    internal static string? CoerceLine1(string compact)
    {
        if (compact.Length < 10) return null;
        if (compact.StartsWith("ID", StringComparison.Ordinal)) return null;

        // "P<" is the readable anchor; a missing or damaged filler must not cost a valid strip.
        var m = Regex.Match(compact, @"[P1I][A-Z0-9<][A-Z0-9]{3}");
        if (!m.Success) return null;

        var body = compact[m.Index..];
        var type = body.Length > 1 && body[1] >= 'A' && body[1] <= 'Z' && body[1] != 'K' && body[1] != 'C'
            ? body[1] : '<';

        var country = new char[3];
        for (int i = 0; i < 3; i++)
        {
            if (body.Length <= 2 + i) return null;
            country[i] = AsLetter(body[2 + i]);
            if (country[i] is < 'A' or > 'Z') return null;
        }

        var name = new StringBuilder();
        for (int i = 5; i < body.Length && name.Length < LineLength; i++)
        {
            char c = body[i];
            if (c == '<') { name.Append('<'); continue; }
            var l = AsLetter(c);
            name.Append(l is >= 'A' and <= 'Z' ? l : '<');
        }
        var tokens = name.ToString().Split('<', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2) return null;

        // The surname ends at the first double filler; a surname of several parts keeps them all.
        var names = name.ToString().TrimStart('<');
        int sep = names.IndexOf("<<", StringComparison.Ordinal);
        int count = sep > 0 ? names[..sep].Split('<').Length : 1;
        var surname = string.Join("<", tokens.Take(count));
        var given = string.Join("<", tokens.Skip(count));
        var line = $"P{type}{new string(country)}{surname}<<{given}";
        line = line.Length >= LineLength ? line[..LineLength] : line.PadRight(LineLength, '<');
        return IsFirstLineShapeOk(line) ? line : null;
    }

    /// <summary>Shape check for a TD3 line 1: type, issuing state and a surname/given-name split.</summary>
    internal static bool IsFirstLineShapeOk(string s)
    {
        if (s.Length != LineLength || s[0] != 'P') return false;
        if (s[1] != '<' && !(s[1] is >= 'A' and <= 'Z')) return false;
        if (!s.Substring(2, 3).All(c => c is >= 'A' and <= 'Z')) return false;
        int sep = s.IndexOf("<<", 5, StringComparison.Ordinal);
        if (sep <= 5 || sep + 2 >= LineLength || s[sep + 2] == '<') return false;
        return s.Skip(5).All(c => c == '<' || c is >= 'A' and <= 'Z');
    }

    // ---------------------------------------------------------------- line 2
    // document number + check, nationality, birth date + check, sex, expiry + check,
    // personal number + check, composite check
    internal static string? CoerceLine2(string compact)
    {
        if (compact.Length < 28) return null;

        var sb = new StringBuilder(compact.PadRight(LineLength, '<')[..LineLength]);

        for (int i = 0; i <= 8; i++)
            if (sb[i] != '<' && !(sb[i] is >= '0' and <= '9' or >= 'A' and <= 'Z')) sb[i] = '<';

        sb[9] = AsDigit(sb[9]);                         // document number check digit
        for (int i = 10; i <= 12; i++) sb[i] = sb[i] == '<' ? '<' : AsLetter(sb[i]);
        for (int i = 13; i <= 19; i++) sb[i] = AsDigit(sb[i]);   // birth date + its check digit
        // Sex: M, F or "<"; other reads collapse to M, F or "<".
        sb[20] = sb[20] switch { 'M' or 'F' or '<' => sb[20], 'H' or 'N' => 'M', 'E' or 'P' or 'T' => 'F', _ => '<' };
        for (int i = 21; i <= 27; i++) sb[i] = AsDigit(sb[i]);   // expiry + its check digit
        for (int i = 28; i <= 41; i++)
            if (sb[i] != '<' && !(sb[i] is >= '0' and <= '9' or >= 'A' and <= 'Z')) sb[i] = '<';
        sb[42] = sb[42] == '<' ? '<' : AsDigit(sb[42]);  // personal number check digit
        sb[43] = AsDigit(sb[43]);                         // composite check digit

        var valid = ResolveFields(sb);
        // An emitted TD3 line 2 must at minimum have the right shape and plausible dates.
        if (!Regex.IsMatch(valid, @"^[A-Z0-9<]{9}[0-9][A-Z<]{3}[0-9]{6}[0-9][MF<][0-9]{6}[0-9]")) return null;
        if (!DatePlausible(valid.Substring(13, 6))) return null;
        if (!DatePlausible(valid.Substring(21, 6))) return null;
        return valid;
    }

    // ---------------------------------------------------------------- field resolution
    // ICAO 9303: every TD3 field is followed by its own check digit. Candidate repairs of the
    // document number, birth date and expiry are combined, and the cheapest combination whose
    // composite check digit matches is kept.
    private static string ResolveFields(StringBuilder sb)
    {
        // Personal number, its check digit and the composite check digit.
        string personal = sb.ToString(28, 14);
        char personalCd = sb[42];
        char compositeCd = sb[43];

        var docFixes = FieldCandidates(sb.ToString(0, 9), sb[9], digitsOnly: false);
        var bDateFixes = FieldCandidates(sb.ToString(13, 6), sb[19], digitsOnly: true);
        var eDateFixes = FieldCandidates(sb.ToString(21, 6), sb[27], digitsOnly: true);

        FieldFix? doc = null, bDate = null, eDate = null;
        int best = int.MaxValue;
        foreach (var d in docFixes)
            foreach (var b in bDateFixes)
            {
                if (!DatePlausible(b.Value)) continue;
                foreach (var e in eDateFixes)
                {
                    if (!DatePlausible(e.Value)) continue;
                    int cost = d.Cost + b.Cost + e.Cost;
                    if (cost >= best) continue;
                    string direct = d.Value + d.CheckDigitChar + b.Value + b.CheckDigitChar
                        + e.Value + e.CheckDigitChar + personal + personalCd;
                    if (CheckDigit(direct) != compositeCd) continue;
                    doc = d; bDate = b; eDate = e; best = cost;
                }
            }

        if (doc == null)
        {
            // Nothing closed the composite: keep the fields and their check digits as read, so the error still shows.
            return sb.ToString();
        }
        Write(sb, 0, doc.Value.Value); sb[9] = doc.Value.CheckDigitChar;
        Write(sb, 13, bDate!.Value.Value); sb[19] = bDate.Value.CheckDigitChar;
        Write(sb, 21, eDate!.Value.Value); sb[27] = eDate.Value.CheckDigitChar;
        return sb.ToString();
    }

    // Cost 0 = read checks out, 1 = one substitution, 2 = two substitutions, 3 = kept as read
    private static List<FieldFix> FieldCandidates(string field, char storedCd, bool digitsOnly)
    {
        var result = new List<FieldFix>();
        if (CheckDigit(field) == storedCd)
        {
            result.Add(new FieldFix(field, storedCd, 0));
            return result;
        }

        // Positions holding a character with a plausible charset alternative, in field order.
        var confusable = new List<int>();
        for (int i = 0; i < field.Length; i++)
            if (Alternatives(field[i], digitsOnly, wide: true).Any()) confusable.Add(i);

        // One substitution.
        foreach (var i in confusable)
            foreach (var alt in Alternatives(field[i], digitsOnly, wide: true))
            {
                var chars = field.ToCharArray();
                chars[i] = alt;
                var cand = new string(chars);
                if (CheckDigit(cand) == storedCd) result.Add(new FieldFix(cand, storedCd, 1));
            }

        // Then two.
        foreach (var i in confusable)
            foreach (var j in confusable)
            {
                if (j <= i) continue;
                foreach (var a in Alternatives(field[i], digitsOnly, wide: false))
                    foreach (var b in Alternatives(field[j], digitsOnly, wide: false))
                    {
                        var chars = field.ToCharArray();
                        chars[i] = a;
                        chars[j] = b;
                        var cand = new string(chars);
                        if (CheckDigit(cand) == storedCd) result.Add(new FieldFix(cand, storedCd, 2));
                    }
            }

        // Last resort: keep as read.
        result.Add(new FieldFix(field, CheckDigit(field), 3));
        return result;
    }

    private static IEnumerable<char> Alternatives(char c, bool digitsOnly, bool wide)
    {
        if (digitsOnly)
        {
            if (ToDigit.TryGetValue(c, out var d)) yield return d;
            if (wide) foreach (char alt in DigitNeighbours(c)) yield return alt;
        }
        else
        {
            if (ToLetter.TryGetValue(c, out var l)) yield return l;
            if (ToDigit.TryGetValue(c, out var dd)) yield return dd;
        }
    }

    // Near-miss digit glyphs.
    private static IEnumerable<char> DigitNeighbours(char c) => c switch
    {
        '0' => new[] { '8', '9', '6' },
        '1' => new[] { '7', '4' },
        '2' => new[] { '7' },
        '3' => new[] { '8', '9' },
        '5' => new[] { '6', '8' },
        '6' => new[] { '5', '8', '0' },
        '7' => new[] { '1', '2' },
        '8' => new[] { '0', '6', '9', '3' },
        '9' => new[] { '0', '8', '4' },
        _ => Array.Empty<char>(),
    };

    private static void Write(StringBuilder sb, int from, string value)
    {
        for (int i = 0; i < value.Length; i++) sb[from + i] = value[i];
    }

    // YYMMDD: a real calendar month (01-12) and day (01-31), digits only.
    private static bool DatePlausible(string yymmdd)
    {
        if (yymmdd.Length != 6 || !yymmdd.All(char.IsDigit)) return false;
        int mm = (yymmdd[2] - '0') * 10 + (yymmdd[3] - '0');
        int dd = (yymmdd[4] - '0') * 10 + (yymmdd[5] - '0');
        return mm is >= 1 and <= 12 && dd is >= 1 and <= 31;
    }

    // ---------------------------------------------------------------- pairing
    internal static bool TryBuild(IEnumerable<string> candidates, out string line1, out string line2)
    {
        line1 = line2 = string.Empty;
        var compact = candidates.Select(Compact).Where(l => l.Length >= 8).Distinct().ToArray();
        if (compact.Length == 0) return false;

        // A read that looks like an ID-card zone means this is no passport strip.
        if (compact.Any(c => c.StartsWith("IDRO", StringComparison.Ordinal)
                          || (c.StartsWith("ID", StringComparison.Ordinal) && c.Contains('<')))) return false;

        var line2Pool = compact.Where(l => l.Length >= 30).ToArray();

        // Preferred: a full-length line 1 read paired with a separate line 2 read.
        if (TryPair(compact.Where(l => l.Length >= 40), line2Pool, out line1, out line2)) return true;

        // Then joined reads, cut into two 44-character lines.
        foreach (var blob in Blobs(compact))
        {
            var m = Regex.Match(blob, @"[P1I][A-Z0-9<][A-Z0-9]{3}");
            if (!m.Success) continue;
            // Never the ID-card zone.
            if (blob.AsSpan(m.Index).StartsWith("ID", StringComparison.Ordinal)) continue;
            var body = blob[m.Index..];
            if (body.Length < 70) continue;

            var l1 = CoerceLine1(body.Length >= LineLength ? body[..LineLength] : body);
            if (l1 == null) continue;

            string tail = body.Length > LineLength ? body[LineLength..] : string.Empty;
            var l2 = CoerceLine2(tail);
            if (l2 == null) continue;

            line1 = l1; line2 = l2; return true;
        }
        return TryPair(compact.Where(l => l.Length >= 14), line2Pool, out line1, out line2);
    }

    private static bool TryPair(IEnumerable<string> line1Pool, string[] line2Pool, out string line1, out string line2)
    {
        // Longest reads first.
        foreach (var l1src in line1Pool.OrderByDescending(l => l.Length))
        {
            var l1 = CoerceLine1(l1src);
            if (l1 == null) continue;

            foreach (var l2src in line2Pool)
            {
                // One read cannot serve as both lines.
                if (string.Equals(l1src, l2src, StringComparison.Ordinal)) continue;

                var l2 = CoerceLine2(l2src);
                if (l2 == null) continue;
                line1 = l1; line2 = l2; return true;
            }
        }
        line1 = line2 = string.Empty;
        return false;
    }

    /// <summary>All reads joined in order, then joined longest first, then each long read alone.</summary>
    private static IEnumerable<string> Blobs(string[] compact)
    {
        yield return string.Concat(compact);
        yield return string.Concat(compact.OrderByDescending(l => l.Length));
        foreach (var single in compact.Where(l => l.Length >= 70)) yield return single;
    }

    /// <summary>
    /// One candidate reading of a field, its check digit and the cost of the repair.
    /// </summary>
    private readonly record struct FieldFix(string Value, char CheckDigitChar, int Cost);
}
