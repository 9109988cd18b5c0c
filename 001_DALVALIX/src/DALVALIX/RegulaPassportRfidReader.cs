using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using nint = System.IntPtr;

namespace DALVALIX;

internal static partial class RegulaPassportRfidReader
{
    /// <summary>
    /// Return and command codes for the native Execute entry point; most callers accept Ok and
    /// Already alike as success, and NoChipDetected and CardIsBusy are the codes the retry loops
    /// wait out.
    /// </summary>
    private const uint Ok = 1;
    private const uint Already = 2;
    private const uint NoChipDetected = 0x80010001;
    private const int GetCount = 1;
    private const int GetCurrent = 2;
    private const int SetCurrent = 3;
    private const int SetCryptKey = 8;
    private const int IsDocument = 11;
    private const int SetDetectionMode = 129;
    private const int DocumentDone = 10;
    private const uint CardIsBusy = 0x80020005;
    private const int ReadProtocol4 = 5;
    /// <summary>
    /// Bit flags passed as the parameter of ReadProtocol4 to choose data groups; Dg1Dg2Flag is
    /// Dg1Flag | Dg2Flag (1 | 2 = 3), and the DG11 to DG13 flags follow the same power-of-two
    /// pattern.
    /// </summary>
    private const int Dg1Flag = 1;
    private const int Dg2Flag = 2;
    private const int Dg1Dg2Flag = 3;
    private const int Dg11Flag = 1024;
    private const int Dg12Flag = 2048;
    private const int Dg13Flag = 4096;
    private const uint RfidOriginalGraphicsType = 105;
    private const uint RfidDecodedGraphicsType = 103;
    private const int RfidTextDataType = 102;
    /// <summary>
    /// OriginDG values matched against fields in the SDK result containers; the passport paths ask
    /// for origin 1 or 2 first and fall back to IdDg1Origin or IdDg2Origin when that yields
    /// nothing.
    /// </summary>
    private const int PassportDg1 = 1;
    private const int IdDg1Origin = 101;
    private const int IdDg2Origin = 102;
    private const int EidDgThrough17Mask = 0x1FFFF;
    private const uint RfidLayer6SecurityManager = 0x86000000;
    /// <summary>
    /// Session command codes; each of these calls passes the session handle as the Execute result
    /// argument, except Session_Open, which receives a pointer cell to fill with the new handle.
    /// </summary>
    private const int CmdSessionOpen = 4096;
    private const int CmdSessionClose = 4102;
    private const int CmdSessionAccessControl = 4098;
    private const int CmdSessionSetAccessKey = 4104;
    private const int CmdSessionSetTerminal = 4105;
    private const int CmdSessionSetProcedure = 4106;
    private const int CmdSetProcessingAmendment = 120;
    private const string AmendmentSelectMasterFile = "SelectMasterFile";
    /// <summary>
    /// Lazily allocated ANSI copy of AmendmentSelectMasterFile; it is created once by
    /// TryEidSessionPaceCan and reused on later calls instead of being freed each time.
    /// </summary>
    private static nint _amendmentSelectMf;
    /// <summary>
    /// Access-control, password, procedure and terminal type values written into
    /// RfidAccessKeyNative, RfidTerminalNative and the access-control block.
    /// </summary>
    private const uint AcptPace = 2;
    private const uint AcptCardInfo = 10;
    private const uint PptMrz = 1;
    private const uint PptCan = 2;
    private const uint PptPin = 3;
    private const uint AptStandard = 1;
    private const uint AptAdvanced = 2;
    private const uint TetInspectionSystem = 1;
    private const uint TetAuthTerminal = 2;
    private const uint TarEidReadDg1Dg2 = 3;
    private const uint TarAtFuncCanAllowed = 8;
    private const uint TarAtFuncFull = 0xFF;
    private const uint ChipNotObservedCode = 0x80000002;
    private const int CmdSessionSelectApplication = 4097;
    private const int CmdSessionReadFile = 4099;
    private const uint FidtDfFullName = 3;
    /// <summary>
    /// Byte offsets into the native session, application and data-file structures that
    /// ReadSessionFile and ReadSessionCardAccessHex read directly; those methods use them only
    /// after the SDK version and status check passes.
    /// </summary>
    private const int SessionSdkVersionOffset = 4;
    private const int SessionRootFilesOffset = 308;
    private const int SessionApplicationsOffset = 316;
    private const int SessionStatusOffset = 344;
    private const int ApplicationFilesOffset = 88;
    private const int DataFileTypeOffset = 20;
    private const int DataFileLengthOffset = 40;
    private const int DataFileDataOffset = 44;
    /// <summary>
    /// Unmanaged password and key buffers handed to the session; entries stay allocated after the
    /// session call returns and are only zeroed and freed by ReleaseSessionSecrets, so every
    /// SessionSetPasswordKey call grows this list until then.
    /// </summary>
    private static readonly List<(nint ptr, int len)> _sessionSecrets = new();

    /// <summary>
    /// Application identifier selected by ReadEmrtdInSession before any data group is read; it is
    /// copied behind a 4-byte length into a 32-byte native block.
    /// </summary>
    private static readonly byte[] EpassportAid = { 0xA0, 0x00, 0x00, 0x02, 0x47, 0x10, 0x01 };

    /// <summary>
    /// Overwrites each stored secret buffer with zeros of its recorded length and then frees it.
    /// </summary>
    private static void ReleaseSessionSecrets()
    {
        foreach (var (ptr, len) in _sessionSecrets)
        {
            // The try is per entry, so one failing buffer does not stop the remaining ones from
            // being zeroed and freed.
            try
            {
                // Zero secrets before freeing.
                Marshal.Copy(new byte[len], 0, ptr, len);
                Marshal.FreeHGlobal(ptr);
            }
            catch
            {
            }
        }

        // Clearing after the loop keeps a second call from zeroing or freeing the same addresses
        // again.
        _sessionSecrets.Clear();
    }

    /// <summary>
    /// Same search as the three-argument overload, with the diagnostic thrown away.
    /// </summary>
    internal static bool TryGetBacMrzLine(string mrzXml, out string line)
    {
        return TryGetBacMrzLine(mrzXml, out line, out _);
    }

    /// <summary>
    /// Finds the two 44-character TD3 MRZ lines in the SDK XML and returns them joined as one
    /// 88-character string; it fails unless exactly one distinct first line and one distinct second
    /// line are found, and the diagnostic counts what each search step saw.
    /// </summary>
    internal static bool TryGetBacMrzLine(string mrzXml, out string line, out string diagnostic)
    {
        // The out values start at the empty-input result, so a blank string returns false with
        // MRZ_XML_EMPTY and only a parse error replaces it with MRZ_XML_INVALID.
        line = "";
        diagnostic = "MRZ_XML_EMPTY";
        if (string.IsNullOrWhiteSpace(mrzXml))
        {
            return false;
        }

        XDocument xml;
        try
        {
            xml = XDocument.Parse(mrzXml);
        }
        catch (System.Xml.XmlException)
        {
            diagnostic = "MRZ_XML_INVALID";
            return false;
        }

        // Only leaf elements with non-blank text are searched, so MRZ text nested under wrapper
        // elements is still found while container elements are not scanned twice.
        var values = xml.Descendants()
            .Where(x => !x.HasElements && !String.IsNullOrWhiteSpace(x.Value))
            .Select(x => x.Value)
            .ToArray();
        var first = new HashSet<string>(StringComparer.Ordinal);
        var second = new HashSet<string>(StringComparer.Ordinal);
        var exactFirst = 0;
        var forcedFirst = 0;
        var rejectedFirst = 0;
        var secondChecksumValid = 0;
        foreach (var value in values)
        {
            // Each leaf is uppercased and split on line breaks, then all whitespace inside a line
            // is removed, so "P<ROU AB" becomes "P<ROUAB" before matching.
            foreach (var piece in Regex.Split(value.ToUpperInvariant(), @"[\r\n]+"))
            {
                var item = Regex.Replace(piece, @"\s+", "");
                if (item is null || item.Length == 0)
                {
                    continue;
                }

                // Regex matches do not overlap, so an 88-character run holding both lines back to
                // back yields windows at 0 and 44; each window is tested as a first line and as a
                // second line independently.
                foreach (Match match in Regex.Matches(item, @"[A-Z0-9<]{44}"))
                {
                    var candidate = match.Value;
                    if (IsTd3FirstLine(candidate))
                    {
                        first.Add(candidate);
                        exactFirst++;
                    }
                    if (IsTd3SecondLine(candidate))
                    {
                        second.Add(candidate);
                        secondChecksumValid++;
                    }
                }

                // Looks for a first line that may have lost its trailing filler: P, a letter or
                // '<', three letters, then 12 to 39 letters or fillers, so matches run from 17 to
                // 44 characters.
                foreach (Match match in Regex.Matches(item, @"P[A-Z<][A-Z]{3}[A-Z<]{12,39}"))
                {
                    var candidate = match.Value;
                    // A full-length 44-character match is taken as is or counted as rejected; it
                    // is never padded.
                    if (candidate.Length == 44)
                    {
                        if (IsTd3FirstLine(candidate))
                        {
                            first.Add(candidate);
                            exactFirst++;
                        }
                        else
                        {
                            rejectedFirst++;
                        }
                        continue;
                    }
                    // A shorter match of at least 20 characters is padded with '<' to 44 only if
                    // the padded line passes IsTd3FirstLine and the match ends at the very end of
                    // the piece, so text followed by more characters is not treated as truncated.
                    // Example: a 30-character match at the end of its piece gets 14 fillers.
                    if (candidate.Length >= 20
                        && candidate.Length < 44
                        && IsTd3FirstLine(candidate.PadRight(44, '<'))
                        && match.Index + match.Length == item.Length)
                    {
                        first.Add(candidate.PadRight(44, '<'));
                        forcedFirst++;
                        continue;
                    }
                    rejectedFirst++;
                }
            }
        }

        // The counters report raw hits while TD3_FIRST and SECOND_CHECKSUM_OK report distinct
        // lines, so the same line found in several leaves raises FIRST_EXACT but not TD3_FIRST.
        diagnostic =
            $"MRZ_XML_LEAVES={values.Length}; " +
            $"TD3_FIRST={first.Count}; FIRST_EXACT={exactFirst}; " +
            $"FIRST_TRAILING_FILL_RESTORED={forcedFirst}; " +
            $"FIRST_REJECTED={rejectedFirst}; SECOND_CHECKSUM_OK={second.Count}";

        // Duplicates collapse in the sets, so repeated copies of the same line still pass, while
        // two different candidates for either line make the result ambiguous and return false.
        if (first.Count != 1 || second.Count != 1)
        {
            return false;
        }

        line = first.Single() + second.Single();
        return true;
    }

    /// <summary>
    /// Caute cheia TD-1 (MRZ_String1-3) în raportul SDK Regula.
    /// </summary>
    internal static bool TryGetTd1MrzKey(string mrzXml, out string key)
    {
        // Same search as the three-argument overload, with the diagnostic thrown away.
        return TryGetTd1MrzKey(mrzXml, out key, out _);
    }

    /// <summary>
    /// Builds the 90-character TD1 key (three 30-character lines) from the SDK XML by trying, in
    /// order, structured fields, a key rebuilt from identity fields, classified leaf lines,
    /// contiguous 90-character blocks, scored permutations, reordered triplets and finally a scan
    /// of the whole stripped XML text. The first step that settles on one key wins, and the
    /// diagnostic names that step.
    /// </summary>
    internal static bool TryGetTd1MrzKey(string mrzXml, out string key, out string diagnostic)
    {
        key = "";
        diagnostic = "MRZ_XML_EMPTY";
        if (string.IsNullOrWhiteSpace(mrzXml))
        {
            return false;
        }

        XDocument xml;
        try
        {
            xml = XDocument.Parse(mrzXml);
        }
        catch (System.Xml.XmlException)
        {
            diagnostic = "MRZ_XML_INVALID";
            return false;
        }

        // structuredDiag keeps the result of the structured step so it can be appended to the
        // final diagnostic on the later paths.
        var structuredDiag = "TD1_STRUCTURED_ABSENT";
        if (TryGetTd1FromRegulaStructured(xml, out key, out structuredDiag))
        {
            diagnostic = structuredDiag;
            return true;
        }

        if (TryBuildTd1KeyFromRegulaIdentity(xml, out key, out var buildDiag))
        {
            diagnostic = buildDiag;
            return true;
        }

        // Collects every distinct 30-character run of MRZ characters from the leaf text, using the
        // same uppercase, line split and whitespace removal as the TD3 search; matches do not
        // overlap, so a 90-character run gives exactly three candidates.
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in xml.Descendants()
                     .Where(x => !x.HasElements && !String.IsNullOrWhiteSpace(x.Value))
                     .Select(x => x.Value))
        {
            foreach (var piece in Regex.Split(value.ToUpperInvariant(), @"[\r\n]+"))
            {
                var item = Regex.Replace(piece, @"\s+", "");
                if (item.Length == 0)
                {
                    continue;
                }

                foreach (Match match in Regex.Matches(item, @"[A-Z0-9<]{30}"))
                {
                    var candidate = match.Value;
                    if (IsTd1CandidateLine(candidate))
                    {
                        candidates.Add(candidate);
                    }
                }
            }
        }

        diagnostic = $"TD1_LINES={candidates.Count}";

        // A line with few digits passes both the second and third line tests, so the third list
        // excludes first lines and the second list excludes both, making each candidate land in at
        // most one list; the key is used only when each list has exactly one entry.
        var line1List = candidates.Where(IsTd1FirstLine).ToList();
        var line3List = candidates.Where(s => IsTd1ThirdLine(s) && !IsTd1FirstLine(s)).ToList();
        var line2List = candidates.Where(s => IsTd1SecondLine(s) && !IsTd1FirstLine(s) && !IsTd1ThirdLine(s)).ToList();
        if (line1List.Count == 1 && line2List.Count == 1 && line3List.Count == 1)
        {
            key = line1List[0] + line2List[0] + line3List[0];
            diagnostic += "; TD1_ORDERED=1";
            return true;
        }

        string? best = null;
        var blockMatches = 0;
        foreach (var value in xml.Descendants()
                     .Where(x => !x.HasElements && !String.IsNullOrWhiteSpace(x.Value))
                     .Select(x => x.Value))
        {
            var blob = Regex.Replace(value.ToUpperInvariant(), @"\s+", "");
            for (int i = 0; i + 90 <= blob.Length; i++)
            {
                var l1 = blob.Substring(i, 30);
                var l2 = blob.Substring(i + 30, 30);
                var l3 = blob.Substring(i + 60, 30);
                if (IsTd1FirstLine(l1) && IsTd1SecondLine(l2) && IsTd1ThirdLine(l3))
                {
                    blockMatches++;
                    best = l1 + l2 + l3;
                }
            }
        }

        diagnostic += $"; TD1_BLOCKS={blockMatches}";
        if (blockMatches == 1 && best is not null)
        {
            key = best;
            return true;
        }

        // Every later step combines three different candidates, so fewer than three leaves nothing
        // to try before the stripped-XML scan.
        if (candidates.Count < 3)
        {
            return false;
        }

        // Tries every ordered choice of three distinct candidates; sorting fixes the order they
        // are tried in, and tripleMatches counts ordered hits, so one valid arrangement counts
        // once while lines that fit several roles can count many times.
        var sorted = candidates.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        string? tripleBest = null;
        var tripleMatches = 0;
        for (int i1 = 0; i1 < sorted.Length; i1++)
        {
            for (int i2 = 0; i2 < sorted.Length; i2++)
            {
                for (int i3 = 0; i3 < sorted.Length; i3++)
                {
                    if (i1 == i2 || i1 == i3 || i2 == i3)
                    {
                        continue;
                    }

                    var a = sorted[i1];
                    var b = sorted[i2];
                    var c = sorted[i3];
                    if (IsTd1FirstLine(a) && IsTd1SecondLine(b) && IsTd1ThirdLine(c))
                    {
                        tripleMatches++;
                        tripleBest = a + b + c;
                    }
                }
            }
        }

        diagnostic += $"; TD1_TRIPLETS={tripleMatches}";
        if (tripleMatches >= 1 && tripleBest is not null)
        {
            // The permutations are walked again to collect distinct keys; one distinct key is
            // taken as is, several go to scoring.
            var unique = new HashSet<string>(StringComparer.Ordinal);
            for (int i1 = 0; i1 < sorted.Length; i1++)
            {
                for (int i2 = 0; i2 < sorted.Length; i2++)
                {
                    for (int i3 = 0; i3 < sorted.Length; i3++)
                    {
                        if (i1 == i2 || i1 == i3 || i2 == i3)
                        {
                            continue;
                        }

                        if (IsTd1FirstLine(sorted[i1]) && IsTd1SecondLine(sorted[i2]) && IsTd1ThirdLine(sorted[i3]))
                        {
                            unique.Add(sorted[i1] + sorted[i2] + sorted[i3]);
                        }
                    }
                }
            }

            if (unique.Count == 1)
            {
                key = unique.Single();
                diagnostic += "; TD1_TRIPLETS_UNIQ=1";
                return true;
            }

            if (TryPickBestTd1Key(unique, out key))
            {
                diagnostic += "; TD1_TRIPLETS_SCORED";
                return true;
            }
        }

        // TryOrderTd1Triplet moves whichever candidate is a first line to the front, so this step
        // can assemble keys the strict role tests above rejected; the results are deduplicated and
        // resolved the same way, one key or a clear scoring winner.
        if (candidates.Count >= 3)
        {
            var arr = candidates.ToArray();
            var combos = new HashSet<string>(StringComparer.Ordinal);
            for (int i1 = 0; i1 < arr.Length; i1++)
            {
                for (int i2 = 0; i2 < arr.Length; i2++)
                {
                    for (int i3 = 0; i3 < arr.Length; i3++)
                    {
                        if (i1 == i2 || i1 == i3 || i2 == i3)
                        {
                            continue;
                        }

                        if (TryOrderTd1Triplet(arr[i1], arr[i2], arr[i3], out var ordered))
                        {
                            combos.Add(ordered);
                        }
                    }
                }
            }

            diagnostic += $"; TD1_COMBOS={combos.Count}";
            if (combos.Count == 1)
            {
                key = combos.Single();
                return true;
            }

            if (combos.Count > 1 && TryPickBestTd1Key(combos, out key))
            {
                diagnostic += "; TD1_COMBOS_SCORED";
                return true;
            }
        }

        // The stripped-XML scan runs last and works on the raw string, not on parsed leaves, so it
        // can find lines that were split across elements.
        if (TryGetTd1FromDenudedXml(mrzXml, out key, out var denudedDiag))
        {
            diagnostic = denudedDiag + "; " + structuredDiag;
            return true;
        }

        diagnostic += "; " + structuredDiag;
        return false;
    }

    /// <summary>
    /// Removes every character that is not an uppercase letter, digit or '&lt;' from the uppercased
    /// XML, tag names included, and slides a 90-character window over the rest, keeping blocks
    /// whose first line starts with 'I' and contains "ROU".
    /// </summary>
    private static bool TryGetTd1FromDenudedXml(string mrzXml, out string key, out string diagnostic)
    {
        key = "";
        var raw = Regex.Replace(mrzXml.ToUpperInvariant(), @"[^A-Z0-9<]", "");
        diagnostic = $"TD1_DENUDED_LEN={raw.Length}";
        // A stripped text shorter than 90 characters cannot hold a full key.
        if (raw.Length < 90)
        {
            return false;
        }

        var hits = new HashSet<string>(StringComparer.Ordinal);
        for (int start = 0; start + 90 <= raw.Length; start++)
        {
            var line1 = raw.Substring(start, 30);
            if (line1[0] != 'I')
            {
                continue;
            }

            // Preferă blocuri care conțin ROU
            if (line1.Length >= 5 && line1.Substring(2, 3) != "ROU"
                && !line1.Contains("ROU", StringComparison.Ordinal))
            {
                continue;
            }

            var block = raw.Substring(start, 90);
            // After stripping every character is already a valid MRZ character, so the set only
            // deduplicates windows.
            if (block.All(IsTd1MrzChar))
            {
                hits.Add(block);
            }
        }

        diagnostic += $"; TD1_DENUDED_HITS={hits.Count}";
        if (hits.Count == 0)
        {
            return false;
        }

        if (hits.Count == 1)
        {
            key = hits.Single();
            return true;
        }

        if (TryPickBestTd1Key(hits, out key))
        {
            diagnostic += "; TD1_DENUDED_SCORED";
            return true;
        }

        diagnostic += "; TD1_DENUDED_AMBIGUOUS";
        return false;
    }

    /// <summary>
    /// Scores each key with ScoreTd1Key, drops zero scores and picks the best. A lone scored key
    /// must reach 20; with several, the top must reach 25 and lead the runner-up by at least 8.
    /// Example: scores 37 and 12 give a lead of 25, so 37 wins; 12 and 8 fail the 25 floor.
    /// </summary>
    private static bool TryPickBestTd1Key(IEnumerable<string> keys, out string key)
    {
        key = "";
        var scored = keys
            .Select(k => (k, score: ScoreTd1Key(k)))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .ToList();

        if (scored.Count == 0)
        {
            return false;
        }

        if (scored.Count == 1)
        {
            key = scored[0].k;
            // key is already set to the lone candidate even when this returns false, but callers
            // only use it after a true result.
            return scored[0].score >= 20;
        }

        if (scored[0].score >= 25 && (scored[0].score - scored[1].score) >= 8)
        {
            key = scored[0].k;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the text of the first element in document order that has a FieldType child equal to
    /// fieldType, taking the first non-empty of Buf_Text, Field_Visual, Buf_String or Value; an
    /// element whose children are all empty is skipped and the search goes on.
    /// </summary>
    private static bool TryRegulaMrzField(XDocument xml, string fieldType, out string value)
    {
        value = "";
        foreach (var record in xml.Descendants())
        {
            var ft = record.Elements()
                .FirstOrDefault(x => x.Name.LocalName.Equals("FieldType", StringComparison.OrdinalIgnoreCase));
            if (ft is null || !String.Equals(ft.Value.Trim(), fieldType, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var child in new[] { "Buf_Text", "Field_Visual", "Buf_String", "Value" })
            {
                var v = record.Elements()
                    .FirstOrDefault(x => x.Name.LocalName.Equals(child, StringComparison.OrdinalIgnoreCase))
                    ?.Value?.Trim() ?? "";
                if (v.Length > 0)
                {
                    value = v;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Computes the MRZ check digit with repeating weights 7, 3, 1; '&lt;' and any other
    /// non-alphanumeric character count 0, digits their value and A to Z 10 to 35. Example:
    /// "520727" gives 35 + 6 + 0 + 49 + 6 + 7 = 103, so the check digit is '3'.
    /// </summary>
    private static char ComputeMrzCheckDigit(string data)
    {
        var weights = new[] { 7, 3, 1 };
        var sum = 0;
        for (var i = 0; i < data.Length; i++)
        {
            var c = data[i];
            var val = c == '<'
                ? 0
                : (c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'Z' ? c - 'A' + 10 : 0);
            sum += val * weights[i % 3];
        }

        return (char)('0' + (sum % 10));
    }

    /// <summary>
    /// Turns a name into MRZ form: FormD decomposition splits accented letters into a base letter
    /// plus combining marks, the marks are dropped, letters and digits are kept uppercase, and
    /// every other character becomes '&lt;'. Example: "Ana-Maria Pop" gives "ANA&lt;MARIA&lt;POP";
    /// fillers at either end are trimmed, but inner runs are not collapsed.
    /// </summary>
    private static string MrzNameToken(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        var sb = new StringBuilder();
        var normalized = raw.Normalize(NormalizationForm.FormD).ToUpperInvariant();
        foreach (var c in normalized)
        {
            if (c is >= 'A' and <= 'Z' || c is >= '0' and <= '9')
            {
                sb.Append(c);
            }
            else if (c is ' ' or '-')
            {
                sb.Append('<');
            }
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append('<');
            }
        }

        return sb.ToString().Trim('<');
    }

    /// <summary>
    /// Forces a string to exactly 30 characters by padding with '&lt;' or cutting the tail; an
    /// empty string becomes thirty fillers.
    /// </summary>
    private static string FitTd1Line(string raw)
    {
        if (raw.Length < 30)
        {
            return raw.PadRight(30, '<');
        }

        return raw.Substring(0, 30);
    }

    /// <summary>
    /// Reads a TD1 key from a text value either as one 90-character run or as separate lines,
    /// requiring the first of the three to pass IsTd1FirstLine.
    /// </summary>
    private static bool TryParseTd1Blob(string blob, out string key90)
    {
        key90 = "";
        if (string.IsNullOrWhiteSpace(blob))
        {
            return false;
        }

        var flat = Regex.Replace(blob.ToUpperInvariant(), @"\s+", "");
        // The single-run form needs exactly 90 characters after whitespace removal; 89 or 91 falls
        // through to the line form.
        if (flat.Length == 90 && flat.All(IsTd1MrzChar) && IsTd1FirstLine(flat[..30]))
        {
            key90 = flat;
            return true;
        }

        // Each line is fitted to 30 characters, so short lines are padded and long ones cut; a
        // blank line also becomes thirty fillers and is kept as a line.
        var lines = new List<string>();
        foreach (var piece in Regex.Split(blob.ToUpperInvariant(), @"[\r\n]+"))
        {
            var clean = Regex.Replace(piece, @"\s+", "");
            var line = FitTd1Line(clean);
            if (line.Length == 30 && line.All(IsTd1MrzChar))
            {
                lines.Add(line);
            }
        }

        if (lines.Count >= 3)
        {
            for (var start = 0; start + 3 <= lines.Count; start++)
            {
                if (!IsTd1FirstLine(lines[start]))
                {
                    continue;
                }

                key90 = lines[start] + lines[start + 1] + lines[start + 2];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps each numeric FieldType found anywhere in the XML to the first non-empty value among
    /// Buf_Text, Field_Visual, Buf_String and Value; when the same type appears in several elements
    /// the later element overwrites the earlier one, unlike TryRegulaMrzField, where the first
    /// match wins.
    /// </summary>
    private static Dictionary<int, string> CollectRegulaFieldMap(XDocument xml)
    {
        var map = new Dictionary<int, string>();
        foreach (var record in xml.Descendants())
        {
            var ft = record.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("FieldType", StringComparison.OrdinalIgnoreCase));
            if (ft is null || !int.TryParse(ft.Value.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var type))
            {
                continue;
            }

            foreach (var child in new[] { "Buf_Text", "Field_Visual", "Buf_String", "Value" })
            {
                var v = record.Elements()
                    .FirstOrDefault(x => x.Name.LocalName.Equals(child, StringComparison.OrdinalIgnoreCase))
                    ?.Value?.Trim() ?? "";
                if (v.Length > 0)
                {
                    map[type] = v;
                    break;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Rebuilds a TD1 key from separate identity fields instead of finding MRZ text: field 2 gives
    /// the document number, 8 the surname, 5 and 3 six-digit birth and expiry dates, and 9, 7, 12,
    /// 26 and 1 the optional given names, personal number, sex, nationality and issuing country.
    /// All check digits are computed here rather than read.
    /// </summary>
    private static bool TryBuildTd1KeyFromRegulaIdentity(XDocument xml, out string key, out string diagnostic)
    {
        key = "";
        diagnostic = "TD1_BUILD_SKIP";
        if (!TryRegulaMrzField(xml, "2", out var docRaw)
            || !TryRegulaMrzField(xml, "8", out var surnameRaw)
            || !TryRegulaMrzField(xml, "5", out var birthYmd)
            || !TryRegulaMrzField(xml, "3", out var expiryYmd))
        {
            return false;
        }

        // The optional lookups leave an empty string when absent, which the code below replaces
        // with fillers or defaults.
        TryRegulaMrzField(xml, "9", out var firstNamesRaw);
        TryRegulaMrzField(xml, "7", out var personalNrRaw);
        TryRegulaMrzField(xml, "12", out var sexRaw);
        TryRegulaMrzField(xml, "26", out var nation);
        TryRegulaMrzField(xml, "1", out var country);

        // Dates must be exactly six digits, so a formatted date such as "1990-01-01" stops the
        // build.
        if (birthYmd.Length != 6 || expiryYmd.Length != 6
            || !birthYmd.All(char.IsDigit)
            || !expiryYmd.All(char.IsDigit))
        {
            return false;
        }

        // A missing issuing country defaults to "ROU", short codes are padded with '<', and the
        // nationality defaults to the first three characters of the country.
        country = string.IsNullOrWhiteSpace(country) ? "ROU" : country.ToUpperInvariant();
        if (country.Length < 3)
        {
            country = country.PadRight(3, '<');
        }

        nation = string.IsNullOrWhiteSpace(nation) ? country[..3] : nation.ToUpperInvariant();
        if (nation.Length < 3)
        {
            nation = nation.PadRight(3, '<');
        }

        // The document number loses its whitespace, is cut to nine characters and padded with '<'
        // to nine before its check digit is computed over all nine.
        var docNum = Regex.Replace(docRaw.ToUpperInvariant(), @"\s+", "");
        if (docNum.Length > 9)
        {
            docNum = docNum[..9];
        }

        docNum = docNum.PadRight(9, '<');
        var docCheck = ComputeMrzCheckDigit(docNum);
        var personalDigits = string.IsNullOrWhiteSpace(personalNrRaw)
            ? ""
            : Regex.Replace(personalNrRaw, @"\D", "");
        if (personalDigits.Length > 15)
        {
            personalDigits = personalDigits[..15];
        }

        personalDigits = personalDigits.PadRight(15, '<');

        var l1 = FitTd1Line($"ID{country[..3]}{docNum}{docCheck}{personalDigits}");

        var birthCheck = ComputeMrzCheckDigit(birthYmd);
        var expiryCheck = ComputeMrzCheckDigit(expiryYmd);
        // Sex is kept only when its first character is F, M, X or '<'; anything else, including an
        // empty value, becomes '<'.
        char sex = sexRaw.Length > 0 && (sexRaw[0] == '<' || sexRaw[0] == 'F' || sexRaw[0] == 'M' || sexRaw[0] == 'X')
            ? char.ToUpperInvariant(sexRaw[0])
            : '<';
        var optional = personalNrRaw.Length > 0
            ? Regex.Replace(personalNrRaw.ToUpperInvariant(), @"[^0-9A-Z<]", "").PadRight(11, '<')
            : new string('<', 11);
        if (optional.Length > 11)
        {
            optional = optional[..11];
        }

        var l2body = $"{birthYmd}{birthCheck}{sex}{expiryYmd}{expiryCheck}{nation[..3]}{optional}";
        var compositeCheck = ComputeMrzCheckDigit(l1[5..] + l2body[..7] + l2body[8..15] + l2body[18..]);
        var l2 = FitTd1Line(l2body + compositeCheck);

        var surName = MrzNameToken(surnameRaw);
        var givenNames = MrzNameToken(firstNamesRaw);
        var l3 = FitTd1Line(string.IsNullOrEmpty(givenNames)
            ? surName + "<<"
            : surName + "<<" + givenNames);

        if (!IsTd1FirstLine(l1))
        {
            diagnostic = "TD1_BUILD_L1";
            return false;
        }

        key = l1 + l2 + l3;
        diagnostic = "TD1_BUILT_IDENTITY";
        return true;
    }

    private static int ScoreTd1Key(string key90)
    {
        if (key90.Length != 90)
        {
            return 0;
        }

        var score = 0;
        var l1 = key90[..30];
        var optional = key90[15..30];
        if (l1.Contains("ROU", StringComparison.Ordinal))
        {
            score += 8;
        }

        if (l1.StartsWith("ID", StringComparison.Ordinal) || l1.StartsWith("I<", StringComparison.Ordinal))
        {
            score += 4;
        }

        var digits = new System.Text.StringBuilder(13);
        // Digits are collected across fillers and letters until 13 are found, so "12345<67890123"
        // still yields one 13-digit number.
        foreach (var c in optional)
        {
            if (char.IsDigit(c))
            {
                digits.Append(c);
            }

            if (digits.Length >= 13)
            {
                break;
            }
        }

        if (digits.Length == 13 && ValidRomanianCnpChecksum(digits.ToString()))
        {
            score += 25;
        }

        return score;
    }

    /// <summary>
    /// Checks a 13-digit number by weighting its first 12 digits with 2,7,9,1,4,6,3,5,8,2,7,9 and
    /// comparing the sum modulo 11 with the last digit, where a remainder of 10 counts as 1.
    /// Example: twelve 1s sum to 63, 63 mod 11 is 8, so "1111111111118" passes.
    /// </summary>
    private static bool ValidRomanianCnpChecksum(string cnp)
    {
        if (cnp.Length != 13 || !cnp.All(char.IsDigit))
        {
            return false;
        }

        var weights = "279146358279";
        var sum = 0;
        for (var i = 0; i < 12; i++)
        {
            sum += (cnp[i] - '0') * (weights[i] - '0');
        }

        var remainder = sum % 11;
        if (remainder == 10)
        {
            remainder = 1;
        }

        return remainder == cnp[12] - '0';
    }

    /// <summary>
    /// Looks for TD1 lines in specific SDK XML fields: first MRZ blobs named by FieldName, then
    /// blob field types 172, 464, 51 and 35, then separate line fields 32, 33 and 34, and last the
    /// multi-line fields 464, 51 and 172 split into lines.
    /// </summary>
    private static bool TryGetTd1FromRegulaStructured(XDocument xml, out string key, out string diagnostic)
    {
        // Searches only Document_Text_Data_Field elements, matching by FieldType or, for the four
        // known codes, by a FieldName substring, and returns the first trimmed non-empty Buf_Text
        // or Field_Visual value.
        static string ReadField(XDocument doc, string fieldType)
        {
            // <Document_Text_Data_Field><FieldType>32</FieldType><Buf_Text>...
            foreach (var record in doc.Descendants())
            {
                if (!record.Name.LocalName.Equals("Document_Text_Data_Field", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var ft = record.Elements()
                    .FirstOrDefault(x => x.Name.LocalName.Equals("FieldType", StringComparison.OrdinalIgnoreCase))
                    ?.Value;
                var fn = record.Elements()
                    .FirstOrDefault(x => x.Name.LocalName.Equals("FieldName", StringComparison.OrdinalIgnoreCase))
                    ?.Value;

                var match = String.Equals(ft, fieldType, StringComparison.OrdinalIgnoreCase)
                    || (fieldType == "32" && fn is not null && fn.Contains("MRZ_String1", StringComparison.OrdinalIgnoreCase))
                    || (fieldType == "33" && fn is not null && fn.Contains("MRZ_String2", StringComparison.OrdinalIgnoreCase))
                    || (fieldType == "34" && fn is not null && fn.Contains("MRZ_String3", StringComparison.OrdinalIgnoreCase))
                    || (fieldType == "464" && fn is not null && (fn.Contains("ICAO_RFID", StringComparison.OrdinalIgnoreCase)
                        || fn.Contains("MRZ_Strings", StringComparison.OrdinalIgnoreCase)));

                if (!match)
                {
                    continue;
                }

                var value = record.Elements()
                    .FirstOrDefault(x => x.Name.LocalName.Equals("Buf_Text", StringComparison.OrdinalIgnoreCase))
                    ?.Value ?? "";

                if (value.Trim().Length == 0)
                {
                    value = record.Elements()
                        .FirstOrDefault(x => x.Name.LocalName.Equals("Field_Visual", StringComparison.OrdinalIgnoreCase))
                        ?.Value?.Trim() ?? "";
                }

                if (value.Trim().Length > 0)
                {
                    return value.Trim();
                }
            }

            return "";
        }

        // Removes whitespace, cuts or pads to 30 characters and returns "" when any character is
        // not a letter, digit or '<'. Example: "ID ROU 12" becomes "IDROU12" followed by 23
        // fillers.
        static string NormalizeTd1Line(string raw)
        {
            var flat = Regex.Replace(raw.ToUpperInvariant(), @"\s+", "");
            if (flat.Length == 0)
            {
                return "";
            }

            if (flat.Length > 30)
            {
                flat = flat[..30];
            }

            if (flat.Length < 30)
            {
                flat = flat.PadRight(30, '<');
            }

            return flat.All(IsTd1MrzChar) ? flat : "";
        }

        key = "";
        var map = CollectRegulaFieldMap(xml);
        // String-keyed map built from the same records as CollectRegulaFieldMap but keeping
        // FieldType text that does not parse as an integer; later records overwrite earlier ones
        // here too.
        var byTypeString = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string FromType(int ft) => map.TryGetValue(ft, out var v) ? NormalizeTd1Line(v) : "";

        string FromTypeString(string code) => byTypeString.TryGetValue(code, out var v) ? NormalizeTd1Line(v) : "";

        foreach (var details in xml.Descendants())
        {
            var fieldTypeRaw = details.Elements()
                .FirstOrDefault(x => x.Name.LocalName.Equals("FieldType", StringComparison.OrdinalIgnoreCase))
                ?.Value?.Trim();
            if (string.IsNullOrEmpty(fieldTypeRaw))
            {
                continue;
            }

            foreach (var child in new[] { "Buf_Text", "Field_Visual", "Buf_String", "Value" })
            {
                var v = details.Elements()
                    .FirstOrDefault(x => x.Name.LocalName.Equals(child, StringComparison.OrdinalIgnoreCase))
                    ?.Value?.Trim() ?? "";
                if (v.Length > 0)
                {
                    byTypeString[fieldTypeRaw] = v;
                    break;
                }
            }
        }

        // Înregistrări Regula: FieldName poate fi MRZ_Strings / MRZ_StringsRFID.
        foreach (var record in xml.Descendants())
        {
            // Any record whose FieldName mentions MRZ or ICAO_RFID is handed to TryParseTd1Blob,
            // and the first that parses returns at once with that FieldName in the diagnostic.
            var fieldName = record.Elements()
                .FirstOrDefault(x => x.Name.LocalName.Equals("FieldName", StringComparison.OrdinalIgnoreCase))
                ?.Value;
            if (string.IsNullOrEmpty(fieldName))
            {
                continue;
            }

            if (!fieldName.Contains("MRZ", StringComparison.OrdinalIgnoreCase)
                && !fieldName.Contains("ICAO_RFID", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var child in new[] { "Buf_Text", "Field_Visual", "Buf_String", "Value" })
            {
                var v = record.Elements()
                    .FirstOrDefault(x => x.Name.LocalName.Equals(child, StringComparison.OrdinalIgnoreCase))
                    ?.Value?.Trim() ?? "";
                if (v.Length > 0 && TryParseTd1Blob(v, out key))
                {
                    diagnostic = "TD1_FIELDNAME_" + fieldName;
                    return true;
                }
            }
        }

        // This summary becomes the diagnostic for every later outcome unless one of the following
        // steps replaces it.
        diagnostic =
            $"TD1_STRUCTURED; map={map.Count}; mapS={byTypeString.Count}; " +
            $"F32={map.ContainsKey(32)}; F33={map.ContainsKey(33)}; F34={map.ContainsKey(34)}; " +
            $"F51={map.ContainsKey(51)}; F172={map.ContainsKey(172)}; F464={map.ContainsKey(464)}";

        // Blob fields are tried in the fixed order 172, 464, 51, 35, so when several hold a valid
        // key the earliest in this list wins.
        foreach (var ft in new[] { 172, 464, 51, 35 })
        {
            if (map.TryGetValue(ft, out var blob) && TryParseTd1Blob(blob, out key))
            {
                diagnostic = "TD1_STRUCTURED_FT" + ft;
                return true;
            }
        }

        var l32 = FromType(32);
        if (l32.Length == 0)
        {
            l32 = FromTypeString("32");
        }

        if (l32.Length == 0)
        {
            l32 = NormalizeTd1Line(ReadField(xml, "32"));
        }

        var l33 = FromType(33);
        if (l33.Length == 0)
        {
            l33 = FromTypeString("33");
        }

        if (l33.Length == 0)
        {
            l33 = NormalizeTd1Line(ReadField(xml, "33"));
        }

        var l34 = FromType(34);
        if (l34.Length == 0)
        {
            l34 = FromTypeString("34");
        }

        if (l34.Length == 0)
        {
            l34 = NormalizeTd1Line(ReadField(xml, "34"));
        }

        if (l32.Length == 30 && l33.Length == 30 && l34.Length == 30 && IsTd1FirstLine(l32))
        {
            key = l32 + l33 + l34;
            diagnostic = "TD1_STRUCTURED_F32_33_34";
            return true;
        }

        foreach (var fieldType in new[] { "464", "51", "172" })
        {
            var raw = ReadField(xml, fieldType);
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var lines = new List<string>();
            foreach (var piece in Regex.Split(raw.ToUpperInvariant(), @"[\r\n]+"))
            {
                var line = NormalizeTd1Line(piece);
                if (line.Length == 30)
                {
                    lines.Add(line);
                }
            }

            if (lines.Count >= 3)
            {
                for (var index = 0; index < lines.Count - 2; index++)
                {
                    var l1 = lines[index];
                    var l2 = lines[index + 1];
                    var l3 = lines[index + 2];
                    if (!IsTd1FirstLine(l1))
                    {
                        continue;
                    }

                    key = l1 + l2 + l3;
                    diagnostic = "TD1_STRUCTURED_F" + fieldType + "_SEQ";
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Moves whichever of three lines passes IsTd1FirstLine to the front, keeping the other two in
    /// their given order, and checks that the result is 90 characters; when none passes, a line a
    /// starting with 'I' is accepted in place without the length check.
    /// </summary>
    private static bool TryOrderTd1Triplet(string a, string b, string c, out string key)
    {
        key = "";
        if (IsTd1FirstLine(a))
        {
            key = a + b + c;
            return key.Length == 90;
        }

        if (IsTd1FirstLine(b))
        {
            key = b + a + c;
            return key.Length == 90;
        }

        if (IsTd1FirstLine(c))
        {
            key = c + a + b;
            return key.Length == 90;
        }

        if (a[0] == 'I')
        {
            key = a + b + c;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The TD1 alphabet: uppercase A to Z, digits and the '&lt;' filler.
    /// </summary>
    private static bool IsTd1MrzChar(char c) =>
        (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c == '<';

    /// <summary>
    /// A candidate is any 30-character string built only from TD1 characters, with no role check.
    /// </summary>
    private static bool IsTd1CandidateLine(string s)
    {
        if (s.Length != 30)
        {
            return false;
        }

        return s.All(IsTd1MrzChar);
    }

    /// <summary>L1 TD-1: A/C/I + &lt; sau literă + 3 litere țară; numărul documentului are cifre (rândul numelor nu).</summary>
    private static bool IsTd1FirstLine(string s)
    {
        if (s.Length != 30)
        {
            return false;
        }

        if (s[0] is not ('A' or 'C' or 'I'))
        {
            return false;
        }

        if (s[1] != '<' && (s[1] is < 'A' or > 'Z'))
        {
            return false;
        }

        return s.Substring(2, 3).All(c => c is >= 'A' and <= 'Z') && s.Any(char.IsDigit);
    }

    /// <summary>
    /// A second line is any 30-character line that is not a first line and has at least 20 TD1
    /// characters.
    /// </summary>
    private static bool IsTd1SecondLine(string s)
    {
        if (s.Length != 30 || IsTd1FirstLine(s))
        {
            return false;
        }

        return s.Count(IsTd1MrzChar) >= 20;
    }

    /// <summary>
    /// A third line is any 30-character line that is not a first line and has fewer than 5 digits,
    /// which fits a name line; a line can pass both this and the second-line test.
    /// </summary>
    private static bool IsTd1ThirdLine(string s)
    {
        if (s.Length != 30 || IsTd1FirstLine(s))
        {
            return false;
        }

        return s.Count(char.IsDigit) < 5;
    }

    /// <summary>L1 TD-3 / pașaport: P + &lt; sau literă + 3 litere țară.</summary>
    private static bool IsTd3FirstLine(string s)
    {
        if (s.Length != 44 || s[0] != 'P')
        {
            return false;
        }

        if (s[1] != '<' && (s[1] is < 'A' or > 'Z'))
        {
            return false;
        }

        if (!s.Substring(2, 3).All(static c => c is >= 'A' and <= 'Z'))
        {
            return false;
        }

        // The surname separator must come after position 5, so "<<" right after the country code
        // (no surname) fails, and the character after it must not be '<', so "SMITH<<<..." with no
        // given name also fails.
        var nameStart = s.IndexOf("<<", 5, StringComparison.Ordinal);
        if (nameStart <= 5 || nameStart + 2 >= s.Length)
        {
            return false;
        }

        if (s[nameStart + 2] == '<')
        {
            return false;
        }

        // From position 5 on only letters and '<' may appear, so a digit anywhere in the name area
        // rejects the line.
        return s.Skip(5).All(static c => c == '<' || (c is >= 'A' and <= 'Z'));
    }

    /// <summary>
    /// Checks a TD3 second line by its fixed fields: document number 0 to 8 with check digit at 9,
    /// six-digit birth date 13 to 18 with check at 19, and six-digit expiry 21 to 26 with check at
    /// 27.
    /// </summary>
    private static bool IsTd3SecondLine(string s)
    {
        if (s.Length != 44)
        {
            return false;
        }

        return s.Substring(13, 6).All(char.IsDigit)
            && s.Substring(21, 6).All(char.IsDigit)
            && ValidCheckDigit(s.Substring(0, 9), s[9])
            && ValidCheckDigit(s.Substring(13, 6), s[19])
            && ValidCheckDigit(s.Substring(21, 6), s[27]);
    }

    /// <summary>
    /// Same weighting as ComputeMrzCheckDigit, but any character outside A to Z, 0 to 9 and '&lt;'
    /// makes the check fail instead of counting 0, as does a check character that is not a digit.
    /// </summary>
    private static bool ValidCheckDigit(string value, char digit)
    {
        if (digit is < '0' or > '9')
        {
            return false;
        }

        var weights = new[] { 7, 3, 1 };
        var sum = 0;
        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];
            var characterValue = current == '<' ? 0
                : current is >= '0' and <= '9' ? current - '0'
                : current is >= 'A' and <= 'Z' ? current - 'A' + 10
                : -1000;
            if (characterValue < 0)
            {
                return false;
            }
            sum += characterValue * weights[index % 3];
        }
        return sum % 10 == digit - '0';
    }

    /// <summary>
    /// Outcome of one read: Stage names where it ended, Diagnostic carries the joined step codes,
    /// and ChipFields maps SDK field types to text from the first data group.
    /// </summary>
    internal sealed record Result(
        bool Success,
        string Stage,
        string Diagnostic,
        IReadOnlyDictionary<int, string> ChipFields)
    {
        /// <summary>
        /// Returns "" for a missing field type rather than throwing, so callers can read optional
        /// fields directly.
        /// </summary>
        internal string Field(int type) => ChipFields.TryGetValue(type, out var value) ? value : "";
        internal IReadOnlyDictionary<int, string> ExtraFields { get; init; } = new Dictionary<int, string>();
        internal string? PortraitBase64 { get; init; }
        internal string? PortraitMime { get; init; }
    }

    /// <summary>
    /// Removes whitespace, cuts or pads to 30 characters and returns "" if any character is outside
    /// the TD1 alphabet; an empty input returns "".
    /// </summary>
    internal static string NormalizeTd1Row(string raw)
    {
        var flat = Regex.Replace(raw.ToUpperInvariant(), @"\s+", "");
        if (flat.Length == 0)
        {
            return "";
        }

        if (flat.Length > 30)
        {
            flat = flat[..30];
        }

        if (flat.Length < 30)
        {
            flat = flat.PadRight(30, '<');
        }

        return flat.All(IsTd1MrzChar) ? flat : "";
    }

    internal static string NormalizeMappedTd1Row(string raw) => NormalizeTd1Row(raw);

    /// <summary>
    /// Both factories build the same unsuccessful Result with an empty field map; they differ only
    /// in name.
    /// </summary>
    internal static Result Failure(string stage, string message) => new(false, stage, message, new Dictionary<int, string>());
    internal static Result EarlyFailure(string stage, string message) => new(false, stage, message, new Dictionary<int, string>());

    /// <summary>
    /// Reads DG1 once; if the SDK reports NoChipDetected, polls presence up to 10 times at 500 ms
    /// intervals and repeats the read once as soon as a document is reported. A failing presence
    /// call ends the wait, and the code of the last read is returned.
    /// </summary>
    private static uint ReadDg1WithPresenceRetry(Execute execute, nint resultListPtr, nint presencePtr)
    {
        // The result cell is cleared before every read so a stale list pointer from an earlier
        // call cannot be mistaken for new output.
        Marshal.WriteIntPtr(resultListPtr, nint.Zero);
        var checkCode = execute(ReadProtocol4, new nint(Dg1Flag), resultListPtr);
        if (checkCode == NoChipDetected)
        {
            for (var i = 0; i < 10; i++)
            {
                Thread.Sleep(500);
                Marshal.WriteInt64(presencePtr, 0);
                var presence = execute(IsDocument, nint.Zero, presencePtr);
                if (presence != Ok)
                {
                    break;
                }

                if (Marshal.ReadInt32(presencePtr) != 0)
                {
                    Marshal.WriteIntPtr(resultListPtr, nint.Zero);
                    checkCode = execute(ReadProtocol4, new nint(Dg1Flag), resultListPtr);
                    break;
                }
            }
        }

        return checkCode;
    }

    /// <summary>
    /// Native entry points called with the cdecl convention; Execute takes a command code, a
    /// parameter pointer or value, and a result pointer or session handle.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint Execute(int command, nint parameters, nint result);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint Free();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint Initialize(uint controlRf);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CheckResult(uint type, uint output, nint param);

    /// <summary>
    /// Managed mirrors of SDK structures read with PtrToStructure; Pack = 4 aligns pointer fields
    /// on 4-byte boundaries, so field order and packing must match the native layout exactly or
    /// every later offset shifts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ResultList
    {
        public uint Count;
        public nint Items;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ResultContainer
    {
        public uint ResultType;
        public uint Light;
        public uint BufferLength;
        public nint Buffer;
        public uint XmlLength;
        public nint XmlBuffer;
        public uint ListIndex;
        public uint PageIndex;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct VisualInfo { public uint Count; public nint Fields; }

    /// <summary>
    /// The 256-byte FieldName array is marshalled inline, so Marshal.SizeOf of this struct, used as
    /// the array stride, includes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct VisualField
    {
        public int Type;
        public int OriginDG;
        public int OriginTag;
        public int OriginEntry;
        public int OriginView;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] FieldName;
        public int StringsCount;
        public nint StringsResult;
        public int TextLength;
        public nint Text;
        public nint FieldMask;
        public int Validity;
        public int InComparison;
        public uint Reserved2;
        public uint Reserved3;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct BinaryField
    {
        public int FieldType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] FieldName;
        public int Length;
        public nint Buffer;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct OriginalGraphicsInfo { public uint Count; public nint Fields; }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct OriginalGraphic
    {
        public int FieldType;
        public int GraphicsType;
        public int OriginDG;
        public int OriginTag;
        public int OriginEntry;
        public int OriginView;
        public int Length;
        public nint Buffer;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct DecodedGraphicsInfo { public uint Count; public nint Fields; }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct DecodedGraphic
    {
        public int FieldType;
        public int OriginDG;
        public int OriginTag;
        public int OriginEntry;
        public int OriginView;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] FieldName;
        public nint Bmi;
        public nint Bits;
    }

    /// <summary>
    /// Access key passed to Session_SetAccessKey; SessionSetPasswordKey fills only the type fields
    /// and the data length and pointer, leaving the rest zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct RfidAccessKeyNative
    {
        public uint AccessType;
        public uint KeyType;
        public int FtType;
        public uint FtStatus;
        public uint FtDataLength;
        public nint FtDataPtr;
        public ushort CheckFullKeyMatching;
        public ushort DeprecatedPaceOption;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct RfidTerminalNative
    {
        public uint TermType;
        public uint AuthReq;
        public uint AuthReq2;
        public int CertDataType;
        public uint CertDataStatus;
        public uint CertDataLength;
        public nint CertDataPtr;
        public nint CertFileName;
    }

    /// <summary>
    /// Returns Ok when the SDK's current reader index already lies in [0, count). Otherwise it
    /// tries each reader once, starting at preferredIndex when that is in range and wrapping round,
    /// and keeps the first one that GetCurrent confirms was selected. Example: count 3, preferred 2
    /// tries 2, 0, 1.
    /// </summary>
    private static uint TrySelectRfidReader(Execute execute, nint ptr, int count, int preferredIndex,
        out int reader, out string diagnostic)
    {
        reader = -1;
        diagnostic = $"count={count}; preferred={preferredIndex}";
        // The 8-byte cell is cleared before GetCurrent, and only its low 32 bits are read back as
        // the reader index.
        Marshal.WriteInt64(ptr, 0);
        var code = execute(GetCurrent, nint.Zero, ptr);
        if (code != Ok)
        {
            return code;
        }

        reader = Marshal.ReadInt32(ptr);
        if (reader >= 0 && reader < count)
        {
            diagnostic += $"; current={reader}";
            return Ok;
        }

        var start = preferredIndex >= 0 && preferredIndex < count ? preferredIndex : 0;
        for (var offset = 0; offset < count; offset++)
        {
            var index = (start + offset) % count;
            // SetCurrent is retried up to 21 times, 250 ms apart, while it returns 0x80020001,
            // which waits at most 20 × 250 ms = 5 s per reader; no sleep follows the last try.
            for (var attempt = 0; attempt < 21; attempt++)
            {
                code = execute(SetCurrent, new nint(index), nint.Zero);
                if (code != 0x80020001u)
                {
                    break;
                }

                if (attempt < 20)
                {
                    Thread.Sleep(250);
                }
            }

            if (code is Ok or Already)
            {
                Marshal.WriteInt64(ptr, 0);
                if (execute(GetCurrent, nint.Zero, ptr) == Ok)
                {
                    reader = Marshal.ReadInt32(ptr);
                    if (reader == index && reader >= 0 && reader < count)
                    {
                        diagnostic = $"count={count}; selected={reader}";
                        return Ok;
                    }
                }
            }
        }

        // When no reader can be confirmed the method returns 0x80000001 with the last observed
        // index in the diagnostic.
        diagnostic = $"count={count}; current={reader}; preferred={preferredIndex}";
        return 0x80000001u;
    }

    /// <summary>
    /// Selects each reader in turn, starting at preferredIndex, switches it to detection mode and
    /// polls for a document. It returns true on the first reader that reports a chip and false at
    /// once when SetDetectionMode or IsDocument fails, passing that code out.
    /// </summary>
    private static bool TryWaitForDocumentChip(Execute execute, nint ptr, int count, int preferredIndex,
        out int reader, out string diagnostic, out uint errorCode)
    {
        reader = -1;
        diagnostic = "";
        errorCode = Ok;
        // Polls run from 0 to maxPoll inclusive with 500 ms between them: 26 polls (about 12.5 s)
        // per reader when several are attached, 62 polls (about 30.5 s) with one.
        var maxPoll = count > 1 ? 25 : 61;
        var polls = 0;
        var tried = new List<int>();
        var start = preferredIndex >= 0 && preferredIndex < count ? preferredIndex : 0;
        for (var offset = 0; offset < count; offset++)
        {
            var index = (start + offset) % count;
            uint code = 0;
            for (var attempt = 0; attempt < 21; attempt++)
            {
                code = execute(SetCurrent, new nint(index), nint.Zero);
                if (code != 0x80020001u)
                {
                    break;
                }

                if (attempt < 20)
                {
                    Thread.Sleep(250);
                }
            }

            if (code is not (Ok or Already))
            {
                continue;
            }

            Marshal.WriteInt64(ptr, 0);
            if (execute(GetCurrent, nint.Zero, ptr) != Ok)
            {
                continue;
            }

            reader = Marshal.ReadInt32(ptr);
            if (reader != index || reader < 0 || reader >= count)
            {
                continue;
            }

            tried.Add(index);
            code = execute(SetDetectionMode, nint.Zero, nint.Zero);
            if (code != Ok)
            {
                errorCode = code;
                diagnostic = $"SetDetectionMode=0x{code:X8}; reader={reader}; count={count}";
                return false;
            }

            for (var poll = 0; poll <= maxPoll; poll++)
            {
                polls++;
                Marshal.WriteInt64(ptr, 0);
                code = execute(IsDocument, nint.Zero, ptr);
                if (code != Ok)
                {
                    errorCode = code;
                    diagnostic = $"IsDocument=0x{code:X8}; reader={reader}; poll={poll}; count={count}";
                    return false;
                }

                if (Marshal.ReadInt32(ptr) != 0)
                {
                    diagnostic = $"count={count}; reader={reader}; polls={polls}; tried=[{string.Join(',', tried)}]";
                    return true;
                }

                if (poll != maxPoll)
                {
                    Thread.Sleep(500);
                }
            }
        }

        // When no reader shows a chip, reader is the last one polled, or -1 if none could be
        // selected, and the code is ChipNotObservedCode.
        reader = tried.Count > 0 ? tried[tried.Count - 1] : -1;
        errorCode = ChipNotObservedCode;
        diagnostic = $"count={count}; preferred={preferredIndex}; tried=[{string.Join(',', tried)}]; polls={polls}; pastrati FATA pe antena.";
        return false;
    }

    /// <summary>
    /// Sends a password access key to the session. The password is copied as null-terminated ASCII
    /// into unmanaged memory while FtDataLength gives its length without the terminator; both
    /// buffers are registered in _sessionSecrets instead of heap, so they outlive this call and are
    /// only released by ReleaseSessionSecrets.
    /// </summary>
    private static uint SessionSetPasswordKey(Execute execute, uint accessType, uint keyType,
        string secret, List<nint> heap, nint session)
    {
        var raw = Encoding.ASCII.GetBytes(secret + "\0");
        var dataPtr = Marshal.AllocHGlobal(raw.Length);
        _sessionSecrets.Add((dataPtr, raw.Length));
        Marshal.Copy(raw, 0, dataPtr, raw.Length);
        // The managed byte copy is zeroed right after copying, so only the unmanaged buffer holds
        // the password afterwards.
        Array.Clear(raw, 0, raw.Length);
        var keySize = Marshal.SizeOf<RfidAccessKeyNative>();
        var keyPtr = Marshal.AllocHGlobal(keySize);
        _sessionSecrets.Add((keyPtr, keySize));
        Marshal.StructureToPtr(new RfidAccessKeyNative
        {
            AccessType = accessType,
            KeyType = keyType,
            FtDataLength = (uint)secret.Length,
            FtDataPtr = dataPtr
        }, keyPtr, false);
        return execute(CmdSessionSetAccessKey, keyPtr, session);
    }

    /// <summary>
    /// Ends the current document with DocumentDone, ignoring any exception, then sends the MRZ key
    /// up to 20 times, 400 ms apart, while the SDK answers CardIsBusy or NoChipDetected. Ok or
    /// Already returns at once, any other code returns without retry, and after 20 busy answers the
    /// last code is returned.
    /// </summary>
    private static uint SetCryptKeyWithRetry(Execute execute, nint mrzPtr)
    {
        try
        {
            execute(DocumentDone, nint.Zero, nint.Zero);
        }
        catch
        {
        }

        var result = CardIsBusy;
        for (var attempt = 0; attempt < 20; attempt++)
        {
            result = execute(SetCryptKey, mrzPtr, nint.Zero);
            if (result is Ok or Already)
            {
                return result;
            }

            if (result != CardIsBusy && result != NoChipDetected)
            {
                return result;
            }

            Thread.Sleep(400);
        }

        return result;
    }

    /// <summary>
    /// Retries the portrait read up to 12 times. Every attempt after the first ends the document,
    /// sends the MRZ key again when mrzPtr is set and checks presence, skipping the read when
    /// either fails. Each read asks for DG1 and DG2 together, then DG2 alone, and looks for the
    /// image under origin 2, then IdDg2Origin.
    /// </summary>
    private static byte[]? TryRecoverPassportDg2Portrait(Execute execute, nint presencePtr,
        nint mrzPtr, nint resultListPtr, out string? mime, out string diagnostic)
    {
        mime = null;
        diagnostic = "DG2_NOT_READ";
        var attempts = new List<string>();
        for (var attempt = 0; attempt < 12; attempt++)
        {
            if (attempt > 0)
            {
                // Waits grow with the attempt number: 400 ms for attempts 1 to 3, 650 ms for 4 to
                // 7 and 900 ms for 8 to 11.
                Thread.Sleep(attempt <= 3 ? 400 : attempt <= 7 ? 650 : 900);
                try { execute(DocumentDone, nint.Zero, nint.Zero); } catch { }
                if (mrzPtr != nint.Zero)
                {
                    var bac = SetCryptKeyWithRetry(execute, mrzPtr);
                    attempts.Add($"BAC=0x{bac:X8}");
                    if (bac is not (Ok or Already)) continue;
                }
                Marshal.WriteInt64(presencePtr, 0);
                var presence = execute(IsDocument, nint.Zero, presencePtr);
                if (presence != Ok || Marshal.ReadInt32(presencePtr) == 0)
                {
                    attempts.Add($"PRES=0x{presence:X8}");
                    continue;
                }
            }
            foreach (var protocol in new[] { Dg1Dg2Flag, Dg2Flag })
            {
                Marshal.WriteIntPtr(resultListPtr, nint.Zero);
                var code = execute(ReadProtocol4, new nint(protocol), resultListPtr);
                attempts.Add($"M{protocol:X}=0x{code:X8}");
                if (code != Ok) continue;
                var list = Marshal.ReadIntPtr(resultListPtr);
                if (list == nint.Zero) continue;
                var dg2 = ReadSdkDg2Photo(list, 2, out mime, out diagnostic)
                    ?? ReadSdkDg2Photo(list, IdDg2Origin, out mime, out diagnostic);
                if (dg2 != null)
                {
                    diagnostic += $"; RECOVER_OK; tries={attempt + 1}";
                    return dg2;
                }
            }
        }

        // On failure every code seen is listed in order in the diagnostic, prefixed by the
        // NoChipDetected code.
        diagnostic = $"0x{NoChipDetected:X8}; RECOVER_FAIL; {string.Join(",", attempts)}";
        return null;
    }

    /// <summary>
    /// Builds the access-control block: the access type as 32 bits at offset 0 and a pointer at
    /// offset 4, which is why 12 bytes hold it when pointers are 8 bytes. Only PACE gets a zeroed
    /// 8-byte block attached; other types pass a null pointer. Both blocks go into heap, so the
    /// caller frees them.
    /// </summary>
    private static uint RunSessionAccessControl(Execute execute, uint acType, List<nint> heap, nint session, out string stepDiag)
    {
        stepDiag = "";
        nint cnPtr = nint.Zero;
        if (acType == AcptPace)
        {
            cnPtr = Marshal.AllocHGlobal(8);
            heap.Add(cnPtr);
            Marshal.WriteInt32(cnPtr, 0);
            Marshal.WriteInt32(cnPtr + 4, 0);
        }

        var acPtr = Marshal.AllocHGlobal(12);
        heap.Add(acPtr);
        Marshal.WriteInt32(acPtr, (int)acType);
        Marshal.WriteIntPtr(acPtr + 4, cnPtr);
        var code = execute(CmdSessionAccessControl, acPtr, session);
        stepDiag = $"ac{acType}=0x{code:X8}";
        return code;
    }

    /// <summary>
    /// The procedure type is passed by value in the parameter slot, so nothing is allocated.
    /// </summary>
    private static uint SessionSetProcedure(Execute execute, uint apt, nint session)
    {
        return execute(CmdSessionSetProcedure, new nint(apt), session);
    }

    /// <summary>
    /// The terminal struct is marshalled into memory owned by heap, which the caller frees after
    /// the session work is done.
    /// </summary>
    private static uint SessionSetTerminal(Execute execute, RfidTerminalNative term, List<nint> heap, nint session)
    {
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<RfidTerminalNative>());
        heap.Add(ptr);
        Marshal.StructureToPtr(term, ptr, false);
        return execute(CmdSessionSetTerminal, ptr, session);
    }

    /// <summary>
    /// Încearcă pe rând combinații terminal/procedură (în ambele ordini) până când sesiunea le acceptă.
    /// </summary>
    private static uint TryConfigureEidSession(Execute execute, List<nint> heap, nint session, out string diagnostic)
    {
        diagnostic = "";
        // (apt, term, procedureFirst)
        var tries = new[]
        {
            (AptStandard, new RfidTerminalNative { TermType = TetInspectionSystem }, false),
            (AptStandard, new RfidTerminalNative { TermType = TetInspectionSystem, AuthReq = 3 }, false),
            (AptStandard, new RfidTerminalNative { TermType = TetInspectionSystem, AuthReq = 3 }, true),
            (AptStandard, new RfidTerminalNative { TermType = TetAuthTerminal, AuthReq2 = 0xFF }, false),
            (AptStandard, new RfidTerminalNative { TermType = TetAuthTerminal, AuthReq2 = 0xFF }, true),
            (AptAdvanced, new RfidTerminalNative { TermType = TetInspectionSystem, AuthReq = 3 }, false)
        };
        // Each pair of calls stops at the first step the session rejects, and the diagnostic and
        // returned code reflect only the last combination tried.
        var lastCode = 0x80010004u;
        foreach (var (apt, term, procFirst) in tries)
        {
            uint code;
            if (procFirst)
            {
                code = SessionSetProcedure(execute, apt, session);
                if (code is Ok or Already)
                {
                    code = SessionSetTerminal(execute, term, heap, session);
                }
            }
            else
            {
                code = SessionSetTerminal(execute, term, heap, session);
                if (code is Ok or Already)
                {
                    code = SessionSetProcedure(execute, apt, session);
                }
            }

            if (code is Ok or Already)
            {
                diagnostic = $"term={term.TermType}; authReq={term.AuthReq}; authReq2={term.AuthReq2}; " +
                             $"apt={apt}; procFirst={procFirst}";
                return Ok;
            }

            lastCode = code;
            diagnostic = $"term={term.TermType}; apt={apt}; procFirst={procFirst}; err=0x{code:X8}";
        }

        return lastCode;
    }

    /// <summary>
    /// Ordinea: setCurrentProcessingAmendment("SelectMasterFile"), apoi Session_Open, configurarea sesiunii,
    /// SetAccessKey (CAN), Session_AccessControl (PACE) — toate pe aceeasi sesiune. Daca CAN esueaza,
    /// se reia SetAccessKey si Session_AccessControl cu MRZ ca parola (PIN-ul nu se trimite).
    /// </summary>
    private static uint TryEidSessionPaceCan(Execute execute, string can, string mrzFallback, out string diagnostic, out nint session)
    {
        diagnostic = "";
        session = nint.Zero;
        var heap = new List<nint>();
        // One pointer-sized cell receives the session handle from Session_Open; it is in heap, so
        // it is freed on every exit while the handle itself is returned through session.
        var sessionPtr = Marshal.AllocHGlobal(nint.Size);
        heap.Add(sessionPtr);
        try
        {
            if (_amendmentSelectMf == nint.Zero)
            {
                _amendmentSelectMf = Marshal.StringToHGlobalAnsi(AmendmentSelectMasterFile);
            }

            // The amendment result is only reported in the diagnostic; a failing amendment does
            // not stop the session from being opened.
            var amendCode = execute(CmdSetProcessingAmendment, _amendmentSelectMf, nint.Zero);

            Marshal.WriteIntPtr(sessionPtr, nint.Zero);
            var code = execute(CmdSessionOpen, nint.Zero, sessionPtr);
            session = Marshal.ReadIntPtr(sessionPtr);
            if (code is not (Ok or Already) || session == nint.Zero)
            {
                diagnostic = $"amend=0x{amendCode:X8}; Session_Open=0x{code:X8}; session={session != nint.Zero}";
                // An Ok answer with a null handle is turned into 0x80010004 so callers never see
                // success without a session.
                return code is Ok or Already ? 0x80010004u : code;
            }

            code = TryConfigureEidSession(execute, heap, session, out var termDiag);
            if (code is not (Ok or Already))
            {
                diagnostic = $"amend=0x{amendCode:X8}; {termDiag}";
                return code;
            }

            code = SessionSetPasswordKey(execute, AcptPace, PptCan, can, heap, session);
            if (code is not (Ok or Already))
            {
                diagnostic = $"{termDiag}; SetKey_CAN=0x{code:X8}";
                return code;
            }

            code = RunSessionAccessControl(execute, AcptPace, heap, session, out var acDiag);
            // The MRZ fallback runs only when PACE with the CAN did not return exactly Ok and a
            // fallback string was given; it reuses the same session, and its access-control code
            // replaces the CAN result.
            if (code != Ok && !String.IsNullOrEmpty(mrzFallback))
            {
                code = SessionSetPasswordKey(execute, AcptPace, PptMrz, mrzFallback, heap, session);
                if (code is Ok or Already)
                {
                    code = RunSessionAccessControl(execute, AcptPace, heap, session, out acDiag);
                }

                acDiag = "PACE_MRZ_FALLBACK;" + acDiag;
            }

            diagnostic = $"amend=0x{amendCode:X8}; {termDiag}; {acDiag}; PIN_NOT_SENT";
            return code;
        }
        finally
        {
            // The finally frees only heap entries; the password and key buffers live in
            // _sessionSecrets and are left for ReleaseSessionSecrets.
            foreach (var a in heap)
            {
                try { Marshal.FreeHGlobal(a); } catch { }
            }
        }
    }

    /// <summary>
    /// Reads one file by identifier inside the session. The file address block holds a pointer to
    /// the identifier bytes, then 32-bit fields for the identifier length, FidtDfFullName and the
    /// values 1 and 0. Both allocations go into the caller's heap.
    /// </summary>
    private static uint SessionReadFile(Execute execute, nint session, byte[] fid, List<nint> heap)
    {
        var fidPtr = Marshal.AllocHGlobal(fid.Length);
        heap.Add(fidPtr);
        Marshal.Copy(fid, 0, fidPtr, fid.Length);

        var fileAddr = Marshal.AllocHGlobal(nint.Size + 16);
        heap.Add(fileAddr);
        Marshal.WriteIntPtr(fileAddr, fidPtr);
        Marshal.WriteInt32(fileAddr, nint.Size, fid.Length);
        Marshal.WriteInt32(fileAddr, nint.Size + 4, (int)FidtDfFullName);
        Marshal.WriteInt32(fileAddr, nint.Size + 8, 1);
        Marshal.WriteInt32(fileAddr, nint.Size + 12, 0);
        return execute(CmdSessionReadFile, fileAddr, session);
    }

    /// <summary>
    /// Looks through containers of result type 101 for a binary field whose FieldType equals
    /// dataFileType and copies its bytes; lengths outside 4 to 4,000,000 and null buffers are
    /// skipped, and the first match is returned.
    /// </summary>
    private static byte[]? ReadRawDataGroup(nint listAddress, int dataFileType)
    {
        var root = Marshal.PtrToStructure<ResultList>(listAddress);
        var containerSize = Marshal.SizeOf<ResultContainer>();
        var fieldSize = Marshal.SizeOf<BinaryField>();

        for (var i = 0; i < (int)root.Count; i++)
        {
            var container = Marshal.PtrToStructure<ResultContainer>(nint.Add(root.Items, i * containerSize));
            if (container.ResultType != 101u || container.Buffer == nint.Zero)
            {
                continue;
            }

            var group = Marshal.PtrToStructure<ResultList>(container.Buffer);
            if (group.Count is < 1 or > 128 || group.Items == nint.Zero)
            {
                continue;
            }

            for (var j = 0; j < (int)group.Count; j++)
            {
                var binary = Marshal.PtrToStructure<BinaryField>(nint.Add(group.Items, j * fieldSize));
                if (binary.FieldType != dataFileType || binary.Buffer == nint.Zero ||
                    binary.Length is < 4 or > 4_000_000)
                {
                    continue;
                }

                var raw = new byte[binary.Length];
                Marshal.Copy(binary.Buffer, raw, 0, raw.Length);
                return raw;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the root file list of the native session by fixed offsets and returns the first entry
    /// of file type 200 as hex. The layout is used only when the high 16 bits of the SDK version
    /// field are 3 and the status field equals the last command code; otherwise it reports
    /// LAYOUT_MISMATCH.
    /// </summary>
    private static string ReadSessionCardAccessHex(nint session, uint lastCommandCode)
    {
        var sdkVersion = Marshal.ReadInt32(session, SessionSdkVersionOffset);
        var status = unchecked((uint)Marshal.ReadInt32(session, SessionStatusOffset));
        if (((uint)sdkVersion >> 16) != 3 || status != lastCommandCode)
        {
            return "CARDACCESS=LAYOUT_MISMATCH";
        }

        var root = Marshal.ReadIntPtr(session, SessionRootFilesOffset);
        if (root == nint.Zero)
        {
            return "CARDACCESS=NO_ROOT";
        }

        var count = Marshal.ReadInt32(root);
        var buffer = Marshal.ReadIntPtr(root + 4);
        // At most 64 entries are examined, and an out-of-range length of the matching entry ends
        // the search with its value in the result.
        for (var i = 0; i < count && i < 64 && buffer != nint.Zero; i++)
        {
            var file = Marshal.ReadIntPtr(buffer + (i * nint.Size));
            if (file == nint.Zero || Marshal.ReadInt32(file, DataFileTypeOffset) != 200)
            {
                continue;
            }

            var length = Marshal.ReadInt32(file, DataFileLengthOffset);
            var data = Marshal.ReadIntPtr(file, DataFileDataOffset);
            if (data == nint.Zero || length is < 1 or > 512)
            {
                return $"CARDACCESS=LEN_{length}";
            }

            var raw = new byte[length];
            Marshal.Copy(data, raw, 0, raw.Length);
            return "CARDACCESS=" + Convert.ToHexString(raw);
        }

        return $"CARDACCESS=NOT_IN_ROOT({count})";
    }

    /// <summary>
    /// Walks the session's applications (at most 16) and each one's files (at most 64) by fixed
    /// offsets and copies the first file whose type equals dataFileType with a length of 4 to
    /// 4,000,000 bytes. It uses the same version and status check as ReadSessionCardAccessHex, and
    /// on a miss lists every file type it saw.
    /// </summary>
    private static byte[]? ReadSessionFile(nint session, int dataFileType, uint lastCommandCode, out string diagnostic)
    {
        var sdkVersion = Marshal.ReadInt32(session, SessionSdkVersionOffset);
        var status = unchecked((uint)Marshal.ReadInt32(session, SessionStatusOffset));
        if (((uint)sdkVersion >> 16) != 3 || status != lastCommandCode)
        {
            diagnostic = $"SESSION_LAYOUT_MISMATCH(sdk=0x{(uint)sdkVersion:X8},status=0x{status:X8})";
            return null;
        }

        var applications = Marshal.ReadIntPtr(session, SessionApplicationsOffset);
        if (applications == nint.Zero)
        {
            diagnostic = "SESSION_APPS=NULL";
            return null;
        }

        var applicationCount = Marshal.ReadInt32(applications);
        var applicationArray = Marshal.ReadIntPtr(applications + 4);
        var foundTypes = new List<int>();
        for (var appIndex = 0; appIndex < applicationCount && appIndex < 16 && applicationArray != nint.Zero; appIndex++)
        {
            var application = Marshal.ReadIntPtr(applicationArray + (appIndex * nint.Size));
            if (application == nint.Zero)
            {
                continue;
            }

            var files = Marshal.ReadIntPtr(application + ApplicationFilesOffset);
            if (files == nint.Zero)
            {
                continue;
            }

            var fileCount = Marshal.ReadInt32(files);
            var fileArray = Marshal.ReadIntPtr(files + 4);
            for (var fileIndex = 0; fileIndex < fileCount && fileIndex < 64 && fileArray != nint.Zero; fileIndex++)
            {
                var file = Marshal.ReadIntPtr(fileArray + (fileIndex * nint.Size));
                if (file == nint.Zero)
                {
                    continue;
                }

                var fileType = Marshal.ReadInt32(file, DataFileTypeOffset);
                foundTypes.Add(fileType);
                if (fileType != dataFileType)
                {
                    continue;
                }

                var length = Marshal.ReadInt32(file, DataFileLengthOffset);
                var data = Marshal.ReadIntPtr(file, DataFileDataOffset);
                if (data == nint.Zero || length is < 4 or > 4_000_000)
                {
                    continue;
                }

                var raw = new byte[length];
                Marshal.Copy(data, raw, 0, raw.Length);
                diagnostic = $"SESSION_FILE_{dataFileType}={length}";
                return raw;
            }
        }

        diagnostic = $"SESSION_APPS={applicationCount}; SESSION_FILE_TYPES={string.Join(",", foundTypes)}";
        return null;
    }

    /// <summary>TD-1 (ICAO): L1 tip+tara+document, L2 nastere+sex+expirare+nationalitate, L3 nume.</summary>
    private static int ParseTd1Dg1(byte[] dg1, Dictionary<int, string> fields)
    {
        // Put turns '<' into spaces, trims, and writes only when the key is absent, so fields
        // already read from the SDK are never overwritten by values parsed here.
        void Put(int key, string value)
        {
            value = value.Replace('<', ' ').Trim();
            if (value.Length > 0 && !fields.ContainsKey(key))
            {
                fields[key] = value;
            }
        }

        var mrzOffset = -1;
        // The MRZ is found by scanning for the two-byte tag 5F 1F; the first occurrence is used.
        for (var scan = 0; scan + 1 < dg1.Length; scan++)
        {
            if (dg1[scan] == 0x5F && dg1[scan + 1] == 0x1F)
            {
                mrzOffset = scan + 2;
                break;
            }
        }

        if (mrzOffset < 0 || mrzOffset >= dg1.Length)
        {
            return 0;
        }

        // A length byte of 0x81 means the next byte is the length, 0x82 means the next two bytes
        // form it big-endian; any other value is the length itself. Example: 5F 1F 5A gives 0x5A =
        // 90.
        int tagLength = dg1[mrzOffset++];
        if (tagLength == 0x81 && mrzOffset < dg1.Length)
        {
            tagLength = dg1[mrzOffset++];
        }
        else if (tagLength == 0x82 && mrzOffset + 1 < dg1.Length)
        {
            tagLength = dg1[mrzOffset] << 8 | dg1[mrzOffset + 1];
            mrzOffset += 2;
        }

        // Only a 90-character TD1 MRZ that fits inside the buffer is accepted; a TD3 MRZ of 88
        // characters returns 0.
        if (tagLength != 90 || mrzOffset + tagLength > dg1.Length)
        {
            return 0;
        }

        var all = Encoding.ASCII.GetString(dg1, mrzOffset, tagLength);
        if (!all.All(IsTd1MrzChar))
        {
            return 0;
        }

        var l1 = all.Substring(0, 30);
        var l2 = all.Substring(30, 30);
        var l3 = all.Substring(60, 30);
        var before = fields.Count;
        Put(1, l1.Substring(2, 3));
        Put(2, l1.Substring(5, 9));
        Put(5, l2.Substring(0, 6));
        if (l2[7] is 'F' or 'M')
        {
            Put(12, l2[7].ToString());
        }

        Put(3, l2.Substring(8, 6));
        Put(26, l2.Substring(15, 3));
        var nameParts = l3.Split(new[] { "<<" }, 2, StringSplitOptions.None);
        Put(8, nameParts[0]);
        if (nameParts.Length > 1)
        {
            Put(9, nameParts[1]);
        }

        var cnpMatch = Regex.Match(l1[15..] + "<" + l2[18..29], @"(?<!\d)\d{13}(?!\d)");
        if (cnpMatch.Success)
        {
            Put(7, cnpMatch.Value);
        }

        // Returns how many fields were added, which is 0 when every key was already present.
        return fields.Count - before;
    }

    /// <summary>Find and trim the JPEG inside DG2 (face image)</summary>
    private static byte[]? ExtractJpeg(byte[] dg2, out string diagnostic)
    {
        var start = -1;
        for (var i = 0; i + 2 < dg2.Length; i++)
        {
            if (dg2[i] == 0xFF && dg2[i + 1] == 0xD8 && dg2[i + 2] == 0xFF)
            {
                start = i;
                break;
            }
        }

        if (start < 0)
        {
            // Without a JPEG start marker the data is checked for the "jP  " signature or the FF4F
            // FF51 marker pair, only to choose the diagnostic; no image is returned either way.
            var looksJpeg2000 = false;
            for (var i = 0; i + 3 < dg2.Length && !looksJpeg2000; i++)
            {
                looksJpeg2000 =
                    (dg2[i] == 0x6A && dg2[i + 1] == 0x50 && dg2[i + 2] == 0x20 && dg2[i + 3] == 0x20) ||
                    (dg2[i] == 0xFF && dg2[i + 1] == 0x4F && dg2[i + 2] == 0xFF && dg2[i + 3] == 0x51);
            }

            diagnostic = looksJpeg2000 ? "RAW_DG2_JPEG2000_UNSUPPORTED" : "RAW_DG2_NO_IMAGE";
            return null;
        }

        // The end is the last FF D9 after the start, scanning backwards, so trailing bytes after
        // the image are dropped; with no end marker the copy runs to the end of the array.
        var end = dg2.Length;
        for (var i = dg2.Length - 2; i > start; i--)
        {
            if (dg2[i] == 0xFF && dg2[i + 1] == 0xD9)
            {
                end = i + 2;
                break;
            }
        }

        var jpg = dg2.AsSpan(start, end - start).ToArray();
        diagnostic = $"RAW_DG2_JPEG_BYTES={jpg.Length}";
        return jpg;
    }

    /// <summary>
    /// Reads an opened, authenticated session: selects the ePassport application, reads DG1, DG2,
    /// DG11, DG12 and DG13, gathers the SDK result containers into one list and extracts text
    /// fields, extra fields and a portrait, with raw data groups as fallbacks. DG1 must supply
    /// field 8 and field 2 or 7, or the result fails at PARSE_DG1.
    /// </summary>
    private static Result ReadEmrtdInSession(Execute execute, CheckResult checkResult, nint session,
        int reader, string sessionDiag)
    {
        var heap = new List<nint>();
        var diag = new List<string> { sessionDiag };
        Result Failed(string stage) => new(false, stage, string.Join("; ", diag), new Dictionary<int, string>());
        try
        {
            // The application block is 32 zeroed bytes, a 32-bit length at offset 0 and the
            // identifier bytes from offset 4.
            var aidPtr = Marshal.AllocHGlobal(32);
            heap.Add(aidPtr);
            Marshal.Copy(new byte[32], 0, aidPtr, 32);
            Marshal.WriteInt32(aidPtr, EpassportAid.Length);
            Marshal.Copy(EpassportAid, 0, aidPtr + 4, EpassportAid.Length);
            var select = execute(CmdSessionSelectApplication, aidPtr, session);
            diag.Add($"SELECT_EPASSPORT=0x{select:X8}");
            if (select is not (Ok or Already))
            {
                return Failed("SESSION_SELECT");
            }

            uint dg1Code = 0;
            var lastCode = select;
            // Files are addressed by the two-byte identifier 01 followed by the group number;
            // every read is attempted, but only DG1's code decides whether to continue, and
            // lastCode ends up holding the DG13 read code for the layout check in ReadSessionFile.
            foreach (byte dg in new byte[] { 0x01, 0x02, 0x0B, 0x0C, 0x0D })
            {
                var code = SessionReadFile(execute, session, new byte[] { 0x01, dg }, heap);
                diag.Add($"DG{dg}=0x{code:X8}");
                if (dg == 0x01)
                {
                    dg1Code = code;
                }

                lastCode = code;
            }

            if (dg1Code != Ok)
            {
                return Failed("READ_DG1");
            }

            diag.Add(ReadSessionCardAccessHex(session, lastCode));

            var containerSize = Marshal.SizeOf<ResultContainer>();
            var found = new List<nint>();
            foreach (var type in new[] { 101u, 102u, RfidDecodedGraphicsType, 104u, RfidOriginalGraphicsType })
            {
                // Asks the SDK for five result types and keeps only pointers whose value is
                // positive.
                var pointer = checkResult(type, 0, nint.Zero);
                if (pointer.ToInt64() > 0)
                {
                    found.Add(pointer);
                }
            }

            diag.Add($"CHECKRESULT={found.Count}");
            // Each found container is copied into one contiguous array and wrapped in a
            // ResultList, giving the list-walking helpers the same shape they get from
            // ReadProtocol4; at least one container's worth is allocated so the pointer is valid
            // even when none were found.
            var reportPtr = Marshal.AllocHGlobal(containerSize * Math.Max(1, found.Count));
            heap.Add(reportPtr);
            for (var i = 0; i < found.Count; i++)
            {
                Marshal.StructureToPtr(Marshal.PtrToStructure<ResultContainer>(found[i]), reportPtr + (i * containerSize), false);
            }

            var listPtr = Marshal.AllocHGlobal(Marshal.SizeOf<ResultList>());
            heap.Add(listPtr);
            Marshal.StructureToPtr(new ResultList { Count = (uint)found.Count, Items = reportPtr }, listPtr, false);
            var parsed = ReadSdkTextDg1(listPtr, PassportDg1, out var diagnostic).ToDictionary(p => p.Key, p => p.Value);
            // Origin 1 is read first; IdDg1Origin values only fill keys still missing, so a
            // passport reading keeps precedence.
            if (!parsed.ContainsKey(8) || (!parsed.ContainsKey(2) && !parsed.ContainsKey(7)))
            {
                foreach (var item in ReadSdkTextDg1(listPtr, IdDg1Origin, out _))
                {
                    if (!parsed.ContainsKey(item.Key))
                    {
                        parsed[item.Key] = item.Value;
                    }
                }
            }

            diag.Add(diagnostic);

            // Raw DG1 parsing is tried only while the required fields are still missing, first
            // from the binary containers, then from the session's own file list.
            if (!parsed.ContainsKey(8) || (!parsed.ContainsKey(2) && !parsed.ContainsKey(7)))
            {
                var rawDg1 = ReadRawDataGroup(listPtr, PassportDg1);
                diag.Add("RAW_DG1=" + (rawDg1 != null ? rawDg1.Length.ToString() : "NONE"));
                if (rawDg1 == null)
                {
                    rawDg1 = ReadSessionFile(session, PassportDg1, lastCode, out var readDiagnostic);
                    diag.Add(readDiagnostic);
                }

                if (rawDg1 != null)
                {
                    try
                    {
                        var rawFields = ParseTd1Dg1(rawDg1, parsed);
                        diag.Add($"RAW_DG1_MRZ_FIELDS={rawFields}");
                    }
                    finally
                    {
                        // The raw DG1 copy is zeroed once parsed, whether parsing succeeded or
                        // threw.
                        Array.Clear(rawDg1, 0, rawDg1.Length);
                    }
                }
            }

            if (!parsed.ContainsKey(8) || (!parsed.ContainsKey(2) && !parsed.ContainsKey(7)))
            {
                return Failed("PARSE_DG1");
            }

            var extra = new Dictionary<int, string>();
            // Text from DG11, DG12 and DG13 goes into one shared dictionary; a field type already
            // filled by an earlier group is kept.
            foreach (var originDg in new[] { 11, 12, 13 })
            {
                diag.Add($"DG{originDg}_FIELDS={ReadSdkAdditionalText(listPtr, originDg, extra, out var extraDiag)}");
            }

            // The portrait is taken from the SDK graphics for origin 2, then IdDg2Origin, and only
            // then by cutting a JPEG out of the raw DG2 bytes; a raw JPEG 2000 image leaves the
            // portrait empty with a diagnostic.
            var dg2 = ReadSdkDg2Photo(listPtr, 2, out var portraitMime, out var portraitDiag)
                ?? ReadSdkDg2Photo(listPtr, IdDg2Origin, out portraitMime, out portraitDiag);
            if (dg2 == null)
            {
                var rawDg2 = ReadRawDataGroup(listPtr, 2);
                if (rawDg2 == null)
                {
                    rawDg2 = ReadSessionFile(session, 2, lastCode, out var readDiagnostic);
                    diag.Add(readDiagnostic);
                }

                dg2 = rawDg2 == null ? null : ExtractJpeg(rawDg2, out portraitDiag);
                if (dg2 != null)
                {
                    portraitMime = "image/jpeg";
                }
                else if (rawDg2 == null)
                {
                    portraitDiag += "; RAW_DG2=NONE";
                }
            }

            diag.Add("DG2=" + portraitDiag);

            // The Result holds managed copies only (strings and a Base64 string), so freeing heap
            // afterwards does not affect it.
            return new Result(
                true,
                "EID_CHIP",
                $"CEI RFID SESSION; reader={reader}; DG1_fields={parsed.Count}; extras={extra.Count}; " +
                string.Join("; ", diag),
                parsed)
            {
                ExtraFields = extra,
                PortraitBase64 = dg2 == null ? null : Convert.ToBase64String(dg2),
                PortraitMime = portraitMime
            };
        }
        finally
        {
            foreach (var pointer in heap)
            {
                try
                {
                    Marshal.FreeHGlobal(pointer);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Collects text for one origin group from containers of type RfidTextDataType; container
    /// counts outside 1 to 128, field counts outside 1 to 512 and text lengths outside 1 to 8192
    /// bytes are skipped. Text is decoded as UTF-8 with trailing nulls and line breaks removed, and
    /// the first non-empty value per field type wins.
    /// </summary>
    private static IReadOnlyDictionary<int, string> ReadSdkTextDg1(nint sdkListAddress, int originDg,
        out string diagnostic)
    {
        var values = new Dictionary<int, string>();
        diagnostic = "LIST_NOT_READ";
        var root = Marshal.PtrToStructure<ResultList>(sdkListAddress);
        diagnostic = $"RESULT_CONTAINERS={root.Count}; RESULT_LIST_PRESENT={(root.Items == nint.Zero ? 0 : 1)}";
        // An empty or oversized list returns an empty map, with the container count in the
        // diagnostic.
        if (root.Count is < 1 or > 128 || root.Items == nint.Zero)
        {
            return values;
        }

        var containerSize = Marshal.SizeOf<ResultContainer>();
        var fieldSize = Marshal.SizeOf<VisualField>();
        var textContainers = 0;
        var visualFields = 0;
        var dg1OriginFields = 0;
        var resultTypes = new SortedSet<uint>();
        for (var c = 0; c < (int)root.Count; c++)
        {
            // checked makes an overflowing offset throw instead of wrapping to a wrong address.
            var container = Marshal.PtrToStructure<ResultContainer>(nint.Add(root.Items, checked(c * containerSize)));
            resultTypes.Add(container.ResultType);
            if (container.ResultType != RfidTextDataType || container.Buffer == nint.Zero)
            {
                continue;
            }

            textContainers++;
            var visual = Marshal.PtrToStructure<VisualInfo>(container.Buffer);
            if (visual.Count is < 1 or > 512 || visual.Fields == nint.Zero)
            {
                continue;
            }

            visualFields += (int)visual.Count;
            for (var f = 0; f < (int)visual.Count; f++)
            {
                var field = Marshal.PtrToStructure<VisualField>(nint.Add(visual.Fields, checked(f * fieldSize)));
                if (field.OriginDG != originDg)
                {
                    continue;
                }

                dg1OriginFields++;
                if (field.Text == nint.Zero || field.TextLength is < 1 or > 8192)
                {
                    continue;
                }

                var raw = new byte[field.TextLength];
                try
                {
                    Marshal.Copy(field.Text, raw, 0, raw.Length);
                    var text = Encoding.UTF8.GetString(raw).TrimEnd('\0', '\r', '\n').Trim();
                    if (text.Length > 0 && !values.ContainsKey(field.Type))
                    {
                        values.Add(field.Type, text);
                    }
                }
                finally
                {
                    Array.Clear(raw, 0, raw.Length);
                }
            }
        }

        diagnostic = $"RESULT_CONTAINERS={root.Count}; " +
                     $"RESULT_TYPES={string.Join(",", resultTypes)}; " +
                     $"TEXT_CONTAINERS={textContainers}; VISUAL_FIELDS={visualFields}; " +
                     $"DG1_ORIGIN_FIELDS={dg1OriginFields}; FIELD_TYPES=" +
                     $"{string.Join(",", values.Keys.OrderBy(k => k))}";
        return values;
    }

    /// <summary>
    /// Adds text fields of origin group dg into output and returns how many new keys it added; keys
    /// already present are kept. It also records which binary groups appear in containers 101 and
    /// 104, for the diagnostic only.
    /// </summary>
    private static int ReadSdkAdditionalText(nint address, int dg, Dictionary<int, string> output,
        out string diagnostic)
    {
        diagnostic = "RESULT_LIST_EMPTY";
        var root = Marshal.PtrToStructure<ResultList>(address);
        if (root.Count is < 1 or > 128 || root.Items == nint.Zero)
        {
            return 0;
        }

        var added = 0;
        var containerSize = Marshal.SizeOf<ResultContainer>();
        var resultTypes = new SortedSet<uint>();
        var visualOrigins = new SortedSet<int>();
        var rawGroups = new SortedSet<int>();
        var binaryGroups = new SortedSet<int>();
        var visualCount = 0;
        for (var c = 0; c < (int)root.Count; c++)
        {
            var container = Marshal.PtrToStructure<ResultContainer>(nint.Add(root.Items, c * containerSize));
            resultTypes.Add(container.ResultType);
            if (container.ResultType is 101 or 104 && container.Buffer != nint.Zero)
            {
                var group = Marshal.PtrToStructure<ResultList>(container.Buffer);
                if (group.Count is >= 1 and <= 128 && group.Items != nint.Zero)
                {
                    for (var j = 0; j < (int)group.Count; j++)
                    {
                        var binary = Marshal.PtrToStructure<BinaryField>(nint.Add(group.Items,
                            j * Marshal.SizeOf<BinaryField>()));
                        if (binary.FieldType is >= 1 and <= 64 && binary.Length > 0)
                        {
                            (container.ResultType == 101 ? rawGroups : binaryGroups).Add(binary.FieldType);
                        }
                    }
                }
            }

            if (container.ResultType != RfidTextDataType || container.Buffer == nint.Zero)
            {
                continue;
            }

            var visual = Marshal.PtrToStructure<VisualInfo>(container.Buffer);
            if (visual.Count is < 1 or > 512 || visual.Fields == nint.Zero)
            {
                continue;
            }

            for (var index = 0; index < (int)visual.Count; index++)
            {
                var field = Marshal.PtrToStructure<VisualField>(nint.Add(visual.Fields,
                    index * Marshal.SizeOf<VisualField>()));
                visualCount++;
                visualOrigins.Add(field.OriginDG);
                if (field.OriginDG != dg || field.Text == nint.Zero || field.TextLength is < 1 or > 8192)
                {
                    continue;
                }

                var raw = new byte[field.TextLength];
                try
                {
                    Marshal.Copy(field.Text, raw, 0, raw.Length);
                    var text = Encoding.UTF8.GetString(raw).TrimEnd('\0', '\r', '\n').Trim();
                    if (text.Length > 0 && !output.ContainsKey(field.Type))
                    {
                        output.Add(field.Type, text);
                        added++;
                    }
                }
                finally
                {
                    Array.Clear(raw, 0, raw.Length);
                }
            }
        }

        diagnostic = $"RESULT_TYPES={string.Join(",", resultTypes)}; VISUAL_COUNT={visualCount}; " +
                     $"TEXT_ORIGINS={string.Join(",", visualOrigins)}; RAW_GROUPS={string.Join(",", rawGroups)}; " +
                     $"BINARY_GROUPS={string.Join(",", binaryGroups)}; FIELD_TYPES=" +
                     $"{string.Join(",", output.Keys.OrderBy(k => k))}";
        return added;
    }

    /// <summary>
    /// Finds the binary field of type 0x17 in containers of type 104 and lists the data groups it
    /// names. The byte at offset 10 is the tag count (1 to 20 accepted) and the tags follow from
    /// offset 11.
    /// </summary>
    private static string ReadSdkCom(nint address)
    {
        var root = Marshal.PtrToStructure<ResultList>(address);
        if (root.Count is < 1 or > 128 || root.Items == nint.Zero)
        {
            return "EF_COM=NOT_RETURNED";
        }

        var containerSize = Marshal.SizeOf<ResultContainer>();
        var fieldSize = Marshal.SizeOf<BinaryField>();
        for (var c = 0; c < (int)root.Count; c++)
        {
            var container = Marshal.PtrToStructure<ResultContainer>(nint.Add(root.Items, checked(c * containerSize)));
            if (container.ResultType != 104u || container.Buffer == nint.Zero)
            {
                continue;
            }

            var group = Marshal.PtrToStructure<ResultList>(container.Buffer);
            if (group.Count is < 1 or > 128 || group.Items == nint.Zero)
            {
                continue;
            }

            for (var i = 0; i < (int)group.Count; i++)
            {
                var binary = Marshal.PtrToStructure<BinaryField>(nint.Add(group.Items,
                    checked(i * fieldSize)));
                if (binary.FieldType != 0x17)
                {
                    continue;
                }

                if (binary.Buffer == nint.Zero)
                {
                    return "EF_COM=NULL_BUFFER";
                }

                var count = Marshal.ReadByte(binary.Buffer, 10);
                if (count is < 1 or > 20)
                {
                    return $"EF_COM=INVALID_COUNT_{count}; SDK_BUF_LENGTH={binary.Length}";
                }

                var tags = new List<string>();
                for (var j = 0; j < count; j++)
                {
                    var tag = Marshal.ReadByte(binary.Buffer, 11 + j);
                    // Tags 0x65 to 0x70 map to DG5 to DG16 by subtracting 0x60; 0x61, 0x75, 0x63
                    // and 0x76 map to DG1, DG2, DG3 and DG4, and anything else is shown as its hex
                    // tag.
                    var index = tag switch { >= 0x65 and <= 0x70 => tag - 0x60, 0x75 => 2, 0x76 => 4, 0x63 => 3, 0x61 => 1, _ => 0 };
                    tags.Add(index == 0 ? $"TAG_{tag:X2}" : $"DG{index}");
                }

                return $"EF_COM=OK; PRESENT_DGS={string.Join(",", tags)}; SDK_BUF_LENGTH={binary.Length}";
            }
        }

        return "EF_COM=NOT_RETURNED";
    }

    /// <summary>
    /// Returns the portrait of one origin group. A decoded field of type 201 is rebuilt as a BMP
    /// and returned at once, so it takes precedence over any original image; otherwise the last
    /// original field of type 201 with GraphicsType 2 (JPEG) or 4 (PNG) and a length of 64 bytes to
    /// 25,000,000 is returned.
    /// </summary>
    private static byte[]? ReadSdkDg2Photo(nint address, int originDg, out string? mime, out string diagnostic)
    {
        mime = null;
        diagnostic = "IMAGE_NOT_PRESENT";
        var root = Marshal.PtrToStructure<ResultList>(address);
        if (root.Count is < 1 or > 128 || root.Items == nint.Zero)
        {
            return null;
        }

        byte[]? original = null;
        string? originalMime = null;
        var containerSize = Marshal.SizeOf<ResultContainer>();
        for (var c = 0; c < (int)root.Count; c++)
        {
            var container = Marshal.PtrToStructure<ResultContainer>(nint.Add(root.Items, c * containerSize));
            if (container.Buffer == nint.Zero)
            {
                continue;
            }

            if (container.ResultType == RfidDecodedGraphicsType)
            {
                var info = Marshal.PtrToStructure<DecodedGraphicsInfo>(container.Buffer);
                if (info.Count is < 1 or > 64 || info.Fields == nint.Zero)
                {
                    continue;
                }

                for (var i = 0; i < (int)info.Count; i++)
                {
                    var field = Marshal.PtrToStructure<DecodedGraphic>(nint.Add(info.Fields,
                        i * Marshal.SizeOf<DecodedGraphic>()));
                    if (field.OriginDG != originDg || field.FieldType != 201 || field.Bmi == nint.Zero ||
                        field.Bits == nint.Zero)
                    {
                        continue;
                    }

                    var bmp = TryBuildBmp(field.Bmi, field.Bits);
                    if (bmp != null)
                    {
                        mime = "image/bmp";
                        diagnostic = $"DECODED_BMP_BYTES={bmp.Length}";
                        return bmp;
                    }
                }
            }

            if (container.ResultType != RfidOriginalGraphicsType)
            {
                continue;
            }

            var graphics = Marshal.PtrToStructure<OriginalGraphicsInfo>(container.Buffer);
            if (graphics.Count is < 1 or > 64 || graphics.Fields == nint.Zero)
            {
                continue;
            }

            for (var i = 0; i < (int)graphics.Count; i++)
            {
                var field = Marshal.PtrToStructure<OriginalGraphic>(nint.Add(graphics.Fields,
                    i * Marshal.SizeOf<OriginalGraphic>()));
                if (field.OriginDG != originDg || field.FieldType != 201 || field.Buffer == nint.Zero ||
                    field.Length is < 64 or > 25_000_000)
                {
                    continue;
                }

                // GraphicsType 3 is not copied; it only leaves a diagnostic saying a decoded image
                // is needed, which a later JPEG or PNG match replaces.
                if (field.GraphicsType is 2 or 4)
                {
                    var raw = new byte[field.Length];
                    Marshal.Copy(field.Buffer, raw, 0, raw.Length);
                    original = raw;
                    originalMime = field.GraphicsType == 2 ? "image/jpeg" : "image/png";
                }
                else if (field.GraphicsType == 3)
                {
                    diagnostic = "ORIGINAL_JPEG2000_REQUIRES_DECODED_IMAGE";
                }
            }
        }

        if (original != null)
        {
            mime = originalMime;
            diagnostic = $"ORIGINAL_{(mime == "image/png" ? "PNG" : "JPEG")}_BYTES={original.Length}";
        }

        return original;
    }

    /// <summary>
    /// Wraps the SDK's bitmap header and pixel buffer into a BMP file: the 14-byte file header,
    /// then the info header and palette copied from bmi, then the pixels. Only uncompressed 8, 24
    /// or 32-bit images up to 10000 pixels per side are accepted, and a negative height (top-down
    /// rows) is allowed.
    /// </summary>
    private static byte[]? TryBuildBmp(nint bmi, nint bits)
    {
        var headerSize = Marshal.ReadInt32(bmi, 0);
        if (headerSize is < 40 or > 124)
        {
            return null;
        }

        var width = Marshal.ReadInt32(bmi, 4);
        var height = Marshal.ReadInt32(bmi, 8);
        var planes = Marshal.ReadInt16(bmi, 12);
        var bitCount = Marshal.ReadInt16(bmi, 14);
        var compression = Marshal.ReadInt32(bmi, 16);
        if (width is < 1 or > 10000 || height is 0 or int.MinValue || Math.Abs(height) > 10000 ||
            planes != 1 || bitCount is not (8 or 24 or 32) || compression != 0)
        {
            return null;
        }

        // For 8-bit images the colour count at header offset 32 sets the palette size, with 0
        // meaning 256; the other depths have no palette.
        var colors = bitCount == 8 ? Marshal.ReadInt32(bmi, 32) : 0;
        if (bitCount == 8 && colors == 0)
        {
            colors = 256;
        }
        if (colors is < 0 or > 256)
        {
            return null;
        }
        var paletteSize = checked(headerSize + colors * 4);
        // Rows are padded to 4 bytes. Example: width 100 at 24 bits gives (2400 + 31) / 32 = 75
        // words, 300 bytes per row; height 80 gives 24,000 bytes, and with a 40-byte header the
        // file is 14 + 40 + 24,000 = 24,054 bytes.
        var rowSize = checked(((width * bitCount + 31) / 32) * 4);
        var imageSize = checked(rowSize * Math.Abs(height));
        if (imageSize + paletteSize > 40_000_000)
        {
            return null;
        }

        var bmp = new byte[checked(14 + paletteSize + imageSize)];
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        // Offset 2 holds the file size and offset 10 the pixel data start (14 + header + palette,
        // 54 in the example); bytes 6 to 9 stay zero.
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2, 4), bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10, 4), 14 + paletteSize);
        Marshal.Copy(bmi, bmp, 14, paletteSize);
        Marshal.Copy(bits, bmp, 14 + paletteSize, imageSize);
        return bmp;
    }
}
