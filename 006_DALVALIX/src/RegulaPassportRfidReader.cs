/*
 * Helpers that read passport and ID-card chips through a native SDK driven by one command
 * delegate, Execute, which takes a command number, a parameter pointer and a result pointer and
 * returns a status. One group derives access keys from MRZ XML: two 44-character TD3 lines for
 * passports or a 90-character TD1 key, each through a chain of fallbacks that also builds a
 * diagnostic string. Another group drives the hardware: choosing a reader, polling for a chip,
 * retrying the key and opening an eID session with PACE. The rest walks native result lists to
 * copy out DG1 text, EF.COM tags and the DG2 portrait.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace DALVALIX;

internal static class RegulaPassportRfidReader
{
    /// <summary>
    /// ChipFields maps field-type codes to text. ExtraFields defaults to an empty map and the
    /// portrait properties default to null, so a result can be built without them.
    /// </summary>
    internal sealed record Result(bool Success, string Stage, string Diagnostic, IReadOnlyDictionary<int, string> ChipFields)
    {
        /// <summary>
        /// Returns an empty string rather than throwing when the type code is absent, so callers
        /// can test Length instead of presence.
        /// </summary>
        internal string Field(int type) => ChipFields.TryGetValue(type, out var value) ? value : "";

        internal IReadOnlyDictionary<int, string> ExtraFields { get; init; } = new Dictionary<int, string>();

        internal string? PortraitBase64 { get; init; }

        internal string? PortraitMime { get; init; }
    }

    /// <summary>
    /// Ok is the success status. Many steps also accept Already, for example SetCurrent,
    /// SetCryptKey and the session key and setup calls, but GetCurrent, IsDocument and the
    /// access-control steps require Ok.
    /// </summary>
    private const uint Ok = 1;
    private const uint Already = 2;
    private const uint NoChipDetected = 0x80010001;
    /// <summary>
    /// Command numbers passed as the first Execute argument. GetCurrent and IsDocument write a
    /// 32-bit answer through the result pointer, and SetCurrent takes the reader index directly as
    /// the parameter pointer value.
    /// </summary>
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
    /// Data-group read masks for ReadProtocol4. DG n is bit n-1, so DG1|DG2 is 3 and DG11 is
    /// 1&lt;&lt;10 = 0x400.
    /// </summary>
    private const int Dg1Flag = 1;
    private const int Dg2Flag = 2;
    private const int Dg1Dg2Flag = Dg1Flag | Dg2Flag;
    private const int Dg11Flag = 0x400;
    private const int Dg12Flag = 0x800;
    private const int Dg13Flag = 0x1000;
    /// <summary>
    /// Result-container type codes checked while walking native result lists: 103 is opened as
    /// decoded bitmaps, 105 as encoded image bytes and 102 as visual text fields.
    /// </summary>
    private const uint RfidOriginalGraphicsType = 105;
    private const uint RfidDecodedGraphicsType = 103;
    private const int RfidTextDataType = 102;
    /// <summary>
    /// OriginDG values matched on text and image fields. ReadSdkDg2Photo is asked for origin 2
    /// first and then for 102.
    /// </summary>
    private const int PassportDg1 = 1;
    private const int IdDg1Origin = 101;
    private const int IdDg2Origin = 102;
    /// <summary>
    /// (1 &lt;&lt; 17) - 1 = 0x1FFFF, the bits for DG1 through DG17 under the bit n-1 rule.
    /// </summary>
    private const int EidDgThrough17Mask = (1 << 17) - 1;
    private const uint RfidLayer6SecurityManager = 0x86000000;
    /// <summary>
    /// Session command numbers for the eID path. The access-type, password-type, procedure and
    /// terminal values below are written into the native structs and parameter blocks that these
    /// commands read.
    /// </summary>
    private const int CmdSessionOpen = 0x1000;
    private const int CmdSessionClose = 0x1006;
    private const int CmdSessionAccessControl = 0x1002;
    private const int CmdSessionSetAccessKey = 0x1008;
    private const int CmdSessionSetTerminal = 0x1009;
    private const int CmdSessionSetProcedure = 0x100A;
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
    private const uint TarAtFuncCanAllowed = 0x08;
    private const uint TarAtFuncFull = 0xFF;
    // Provider returns success but reports no junction for this inspection cycle (distinct from a Regula error code).
    private const uint ChipNotObservedCode = 0x80000002;

    // Extracts the two TD3 passport MRZ lines used as the BAC key.
    internal static bool TryGetBacMrzLine(string? mrzXml, out string line)
    {
        return TryGetBacMrzLine(mrzXml, out line, out _);
    }

    /// <summary>
    /// Returns true only when the XML yields exactly one distinct TD3 first line and exactly one
    /// distinct valid second line, joined into 88 characters. The diagnostic counts what was seen,
    /// so a failure can be traced. Null or blank input reports MRZ_XML_EMPTY, and unparsable XML
    /// reports MRZ_XML_INVALID.
    /// </summary>
    internal static bool TryGetBacMrzLine(string? mrzXml, out string line, out string diagnostic)
    {
        line ="";
        diagnostic ="MRZ_XML_EMPTY";
        if (string.IsNullOrWhiteSpace(mrzXml)) return false;
        XDocument doc;
        try{doc = XDocument.Parse(mrzXml);}
        catch (System.Xml.XmlException){diagnostic ="MRZ_XML_INVALID";return false;}
        // Only leaf elements with non-blank text are scanned. A wrapper element's Value
        // concatenates its children's text, so scanning it could create false matches.
        var allLeaves = doc.Descendants()
            .Where(x => !x.HasElements && !string.IsNullOrWhiteSpace(x.Value))
            .Select(x => x.Value)
            .ToArray();
        // The sets remove repeats of the same line found in several leaves. The counters below
        // only feed the diagnostic.
        var firstLines =new HashSet<string>(StringComparer.Ordinal);
        var secondLines =new HashSet<string>(StringComparer.Ordinal);
        int firstExact=0, firstTrimmed=0, firstRejected=0, secondValid=0;
        foreach(var value in allLeaves)
        {
            // MRZ_Strings: use field-explicit physical lines, but never join adjacent text blocks into a new 44-char window.
            foreach(var rawPhysicalLine in System.Text.RegularExpressions.Regex.Split(value.ToUpperInvariant(),@"[\r\n]+"))
            {
                // Whitespace inside a physical line is dropped, so an OCR line broken by spaces
                // still forms one 44-character run.
                var compact=System.Text.RegularExpressions.Regex.Replace(rawPhysicalLine,@"\s+","");
                if(compact.Length==0)continue;
                // Finds non-overlapping 44-character runs of MRZ characters. A run may qualify as
                // a first line, as a second line, or as neither.
                foreach(System.Text.RegularExpressions.Match match in
                    System.Text.RegularExpressions.Regex.Matches(compact,@"[A-Z0-9<]{44}"))
                {
                    var candidate=match.Value;
                    if(IsTd3FirstLine(candidate)){firstLines.Add(candidate);firstExact++;}
                    if(IsTd3SecondLine(candidate)){secondLines.Add(candidate);secondValid++;}
                }
                // Only accept trailing '<' restoration when it runs through the exact physical-line end.
                foreach(System.Text.RegularExpressions.Match match in
                    System.Text.RegularExpressions.Regex.Matches(compact,@"P[A-Z<][A-Z]{3}[A-Z<]{12,39}"))
                {
                    // The pattern is P, a type letter or '<', three letters, then 12 to 39 letters
                    // or '<', so a match is 17 to 44 characters long.
                    var fragment=match.Value;
                    if(fragment.Length==44)
                    {
                        if(IsTd3FirstLine(fragment)){firstLines.Add(fragment);firstExact++;}else firstRejected++;
                        continue;
                    }
                    // Fragments shorter than 20 characters are rejected outright. A 44-character
                    // fragment was already handled above.
                    if(fragment.Length<20||fragment.Length>=44){firstRejected++;continue;}
                    // Example: a 25-character fragment gets 19 '<' appended to reach 44. It must
                    // still pass the first-line shape test.
                    var restored=fragment.PadRight(44,'<');
                    if(!IsTd3FirstLine(restored)){firstRejected++;continue;}
                    if(match.Index+match.Length!=compact.Length){firstRejected++;continue;}
                    firstLines.Add(restored);firstTrimmed++;
                }
            }
        }
        // The diagnostic is built before the uniqueness check, so the caller gets the counts on
        // both success and failure.
        diagnostic =$"MRZ_XML_LEAVES={allLeaves.Length}; "+
            $"TD3_FIRST={firstLines.Count}; FIRST_EXACT={firstExact}; "+
            $"FIRST_TRAILING_FILL_RESTORED={firstTrimmed}; "+
            $"FIRST_REJECTED={firstRejected}; SECOND_CHECKSUM_OK={secondLines.Count}";
        // Two distinct first lines or two distinct second lines leave the key undecided, so
        // nothing is returned.
        if(firstLines.Count!=1||secondLines.Count!=1)return false;
        line=firstLines.Single()+secondLines.Single();
        return true;
    }

    internal static bool TryGetTd1MrzKey(string? mrzXml, out string key)
    {
        return TryGetTd1MrzKey(mrzXml, out key, out _);
    }

    /// <summary>
    /// Tries each source in order and returns on the first that yields a key. The order is
    /// structured fields, lines built from identity fields, loose 30-character lines, a single
    /// 90-character block, permutations with scoring, and finally the tag-stripped XML. The
    /// diagnostic gains one token per stage passed, so its tail shows where the search stopped.
    /// </summary>
    internal static bool TryGetTd1MrzKey(string? mrzXml, out string key, out string diagnostic)
    {
        key = "";
        diagnostic = "MRZ_XML_EMPTY";
        if (string.IsNullOrWhiteSpace(mrzXml)) return false;
        XDocument doc;
        try { doc = XDocument.Parse(mrzXml); }
        catch (System.Xml.XmlException) { diagnostic = "MRZ_XML_INVALID"; return false; }
        // Declared outside the call so the structured-stage hint can be appended to the final
        // diagnostic even after later stages overwrite it.
        var structHint = "TD1_STRUCTURED_ABSENT";
        if (TryGetTd1FromRegulaStructured(doc, out key, out structHint))
        {
            diagnostic = structHint;
            return true;
        }
        if (TryBuildTd1KeyFromRegulaIdentity(doc, out key, out var buildHint))
        {
            diagnostic = buildHint;
            return true;
        }
        // Collects every distinct run of exactly 30 MRZ characters from each physical line of each
        // leaf. Runs within one line do not overlap.
        var lines = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in doc.Descendants().Where(x => !x.HasElements && !string.IsNullOrWhiteSpace(x.Value)).Select(x => x.Value))
        {
            foreach (var rawPhysicalLine in System.Text.RegularExpressions.Regex.Split(value.ToUpperInvariant(), @"[\r\n]+"))
            {
                var compact = System.Text.RegularExpressions.Regex.Replace(rawPhysicalLine, @"\s+", "");
                if (compact.Length == 0) continue;
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(compact, "[A-Z0-9<]{30}"))
                {
                    var line = match.Value;
                    if (IsTd1CandidateLine(line)) lines.Add(line);
                }
            }
        }
        diagnostic = $"TD1_LINES={lines.Count}";
        // Every candidate is made only of MRZ characters, so the 20-character test in
        // IsTd1SecondLine always passes here. Non-first lines therefore split on digit count: five
        // or more digits go to second, fewer go to third.
        var ordered = lines.Where(IsTd1FirstLine).ToList();
        var second = lines.Where(s => IsTd1SecondLine(s) && !IsTd1FirstLine(s) && !IsTd1ThirdLine(s)).ToList();
        var third = lines.Where(s => IsTd1ThirdLine(s) && !IsTd1FirstLine(s)).ToList();
        // This stage is accepted only when each role has exactly one line.
        if (ordered.Count == 1 && second.Count == 1 && third.Count == 1)
        {
            key = ordered[0] + second[0] + third[0];
            diagnostic += "; TD1_ORDERED=1";
            return true;
        }

        // A single leaf holding all three lines back to back: exact 30+30+30 in original order, no combinatorics.
        string? rfidBlock = null;
        var rfidBlocks = 0;
        // Slides a 90-character window over each whitespace-free leaf, one character at a time. It
        // counts every offset where the three 30-character slices take the first, second and third
        // roles.
        foreach (var value in doc.Descendants().Where(x => !x.HasElements && !string.IsNullOrWhiteSpace(x.Value)).Select(x => x.Value))
        {
            var block = System.Text.RegularExpressions.Regex.Replace(value.ToUpperInvariant(), @"\s+", "");
            for (var o = 0; o + 90 <= block.Length; o++)
            {
                var l0 = block.Substring(o, 30);
                var l1 = block.Substring(o + 30, 30);
                var l2 = block.Substring(o + 60, 30);
                if (!IsTd1FirstLine(l0) || !IsTd1SecondLine(l1) || !IsTd1ThirdLine(l2)) continue;
                rfidBlocks++;
                rfidBlock = l0 + l1 + l2;
            }
        }
        diagnostic += $"; TD1_BLOCKS={rfidBlocks}";
        // A second matching offset, in the same leaf or another, makes the block ambiguous, and
        // the stage is skipped.
        if (rfidBlocks == 1 && rfidBlock != null)
        {
            key = rfidBlock;
            return true;
        }

        // With fewer than three distinct lines the method returns here, before the denuded-XML
        // stage.
        if (lines.Count < 3) return false;
        // Sorting fixes the iteration order. pickFirst only records that some triplet matched; the
        // set rebuilt below decides which key is used.
        var arr = lines.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        string? pickFirst = null;
        var tripletMatches = 0;
        // Tries every ordered choice of three different lines. With n lines that is n(n-1)(n-2)
        // checks, for example 60 for n = 5.
        for (var ia = 0; ia < arr.Length; ia++)
            for (var ib = 0; ib < arr.Length; ib++)
                for (var ic = 0; ic < arr.Length; ic++)
                {
                    if (ia == ib || ia == ic || ib == ic) continue;
                    var a = arr[ia];
                    var b = arr[ib];
                    var c = arr[ic];
                    if (!IsTd1FirstLine(a) || !IsTd1SecondLine(b) || !IsTd1ThirdLine(c))
                        continue;
                    tripletMatches++;
                    pickFirst = a + b + c;
                }
        diagnostic += $"; TD1_TRIPLETS={tripletMatches}";
        if (tripletMatches >= 1 && pickFirst != null)
        {
            var tripleSet = new HashSet<string>(StringComparer.Ordinal);
            for (var ia = 0; ia < arr.Length; ia++)
                for (var ib = 0; ib < arr.Length; ib++)
                    for (var ic = 0; ic < arr.Length; ic++)
                    {
                        if (ia == ib || ia == ic || ib == ic) continue;
                        if (IsTd1FirstLine(arr[ia]) && IsTd1SecondLine(arr[ib]) && IsTd1ThirdLine(arr[ic]))
                            tripleSet.Add(arr[ia] + arr[ib] + arr[ic]);
                    }
            // One distinct triple is taken directly. Several triples go to scoring, which needs a
            // clear winner.
            if (tripleSet.Count == 1)
            {
                key = tripleSet.Single();
                diagnostic += "; TD1_TRIPLETS_UNIQ=1";
                return true;
            }
            if (TryPickBestTd1Key(tripleSet, out var tripleBest))
            {
                key = tripleBest;
                diagnostic += "; TD1_TRIPLETS_SCORED";
                return true;
            }
        }

        // This pass is looser than the triplet pass. TryOrderTd1Triplet only needs one of the
        // three to look like a first line, or the first to start with 'I', so more combos qualify.
        if (lines.Count >= 3)
        {
            var unordered = lines.ToArray();
            var combos = new HashSet<string>(StringComparer.Ordinal);
            for (var ia = 0; ia < unordered.Length; ia++)
                for (var ib = 0; ib < unordered.Length; ib++)
                    for (var ic = 0; ic < unordered.Length; ic++)
                    {
                        if (ia == ib || ia == ic || ib == ic) continue;
                        if (!TryOrderTd1Triplet(unordered[ia], unordered[ib], unordered[ic], out var tripleKey)) continue;
                        combos.Add(tripleKey);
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

        // Last resort, run on the raw XML string instead of the parsed leaves. On success its
        // diagnostic replaces the accumulated one.
        if (TryGetTd1FromDenudedXml(mrzXml, out key, out var denuded))
        {
            diagnostic = denuded + "; " + structHint;
            return true;
        }

        diagnostic += "; " + structHint;
        return false;
    }

    private static bool TryGetTd1FromDenudedXml(string mrzXml, out string key, out string diagnostic)
    {
        key = "";
        // Removes every character outside A-Z, 0-9 and '<' from the whole upper-cased XML,
        // including tag and attribute names. MRZ text split across elements or lines thus becomes
        // contiguous.
        var denuded = System.Text.RegularExpressions.Regex.Replace(mrzXml.ToUpperInvariant(), @"[^A-Z0-9<]", "");
        diagnostic = $"TD1_DENUDED_LEN={denuded.Length}";
        if (denuded.Length < 90) return false;
        var hits = new HashSet<string>(StringComparer.Ordinal);
        // Each 90-character window that starts with 'I' and has ROU in its first 30 characters is
        // a candidate. The string holds only MRZ characters, so the All check always passes, and
        // the set only removes repeats.
        for (var i = 0; i + 90 <= denuded.Length; i++)
        {
            var w0 = denuded.Substring(i, 30);
            if (w0[0] != 'I') continue;
            if (w0.Length >= 5 && w0.Substring(2, 3) != "ROU" && !w0.Contains("ROU", StringComparison.Ordinal)) continue;
            var cand = denuded.Substring(i, 90);
            if (cand.All(IsTd1MrzChar)) hits.Add(cand);
        }
        diagnostic += $"; TD1_DENUDED_HITS={hits.Count}";
        if (hits.Count == 0) return false;
        if (hits.Count == 1)
        {
            key = hits.Single();
            return true;
        }
        // Several hits go to scoring. With no clear winner the stage fails as ambiguous rather
        // than picking one.
        if (TryPickBestTd1Key(hits, out key))
        {
            diagnostic += "; TD1_DENUDED_SCORED";
            return true;
        }
        diagnostic += "; TD1_DENUDED_AMBIGUOUS";
        return false;
    }

    // Picks the candidate whose score (issuer ROU, ID prefix, valid CNP in the first line's optional data) clearly beats the runner-up.
    private static bool TryPickBestTd1Key(IEnumerable<string> keys, out string key)
    {
        // Scores of zero are dropped. Without a valid CNP the best possible score is 8 + 4 = 12,
        // so both thresholds (20 for a lone candidate, 25 for the leader) require the 25-point CNP
        // bonus. Example: a leader of 37 against 12 passes with a gap of 25, but 37 against 33
        // fails because the gap is under 8. The score reads only the first line, so candidates
        // that share a first line always tie.
        key = "";
        var scored = keys
            .Select(k => (k, s: ScoreTd1Key(k)))
            .Where(x => x.s > 0)
            .OrderByDescending(x => x.s)
            .ToList();
        if (scored.Count == 0) return false;
        if (scored.Count == 1)
        {
            key = scored[0].k;
            // key is filled even when this returns false, so callers must go by the return value.
            return scored[0].s >= 20;
        }
        if (scored[0].s < 25) return false;
        if (scored[0].s - scored[1].s < 8) return false;
        key = scored[0].k;
        return true;
    }

    /// <summary>
    /// Returns the first element, in document order, whose FieldType child equals the code as text,
    /// ignoring case. The value is the first non-empty of Buf_Text, Field_Visual, Buf_String and
    /// Value. An element with a matching type but all values empty is skipped, and the search
    /// continues.
    /// </summary>
    private static bool TryRegulaMrzField(XDocument xml, string fieldType, out string value)
    {
        value = "";
        foreach (var el in xml.Descendants())
        {
            var ft = el.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("FieldType", StringComparison.OrdinalIgnoreCase));
            if (ft == null || !string.Equals(ft.Value.Trim(), fieldType, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var child in new[] { "Buf_Text", "Field_Visual", "Buf_String", "Value" })
            {
                var v = el.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(child, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? "";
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
    /// Computes a weighted 7, 3, 1 sum mod 10, counting '&lt;' as 0, digits as themselves and A-Z
    /// as 10-35. Any other character counts as 0. Example: 740812 gives 49+12+0+56+3+2 = 122, so
    /// the check digit is '2'.
    /// </summary>
    private static char ComputeMrzCheckDigit(string data)
    {
        var weights = new[] { 7, 3, 1 };
        int sum = 0;
        for (var i = 0; i < data.Length; i++)
        {
            char c = data[i];
            int v = c == '<' ? 0 : c is >= '0' and <= '9' ? c - '0' : c is >= 'A' and <= 'Z' ? c - 'A' + 10 : 0;
            sum += v * weights[i % 3];
        }
        return (char)('0' + sum % 10);
    }

    /// <summary>
    /// Converts a name to MRZ form. FormD splits accented letters so their combining marks can be
    /// dropped. Letters and digits are kept upper-cased; spaces, hyphens and other characters
    /// become '&lt;'. Example: 'Ștefan-Ion' becomes STEFAN&lt;ION. Leading and trailing '&lt;' are
    /// trimmed.
    /// </summary>
    private static string MrzNameToken(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new StringBuilder();
        foreach (var ch in raw.Normalize(NormalizationForm.FormD).ToUpperInvariant())
        {
            if (ch is >= 'A' and <= 'Z' or >= '0' and <= '9') sb.Append(ch);
            else if (ch is ' ' or '-') sb.Append('<');
            else if (char.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append('<');
        }
        return sb.ToString().Trim('<');
    }

    /// <summary>
    /// Truncates to 30 characters or pads with '&lt;' to 30. It does not check the characters.
    /// </summary>
    private static string FitTd1Line(string raw) => raw.Length >= 30 ? raw[..30] : raw.PadRight(30, '<');

    /// <summary>
    /// Accepts a blob that already holds 90 MRZ characters starting with a first line. Otherwise it
    /// fits each physical line to 30 and takes the first first-line plus the two lines after it,
    /// whatever their shape.
    /// </summary>
    private static bool TryParseTd1Blob(string blob, out string key90)
    {
        key90 = "";
        if (string.IsNullOrWhiteSpace(blob)) return false;
        var compact = System.Text.RegularExpressions.Regex.Replace(blob.ToUpperInvariant(), @"\s+", "");
        if (compact.Length == 90 && compact.All(IsTd1MrzChar) && IsTd1FirstLine(compact[..30])) { key90 = compact; return true; }
        // Use explicit physical lines only; never splice text across adjacent blocks.
        var lines = new List<string>();
        foreach (var rawPhysicalLine in System.Text.RegularExpressions.Regex.Split(
            blob.ToUpperInvariant(),@"[\r\n]+"))
        {
            var fitted=FitTd1Line(System.Text.RegularExpressions.Regex.Replace(
                rawPhysicalLine,@"\s+",""));
            // A physical line is kept only if, after whitespace removal and fitting, it holds
            // nothing but MRZ characters.
            if(fitted.Length==30&&fitted.All(IsTd1MrzChar)) lines.Add(fitted);
        }
        if (lines.Count < 3) return false;
        for (var i = 0; i <= lines.Count - 3; i++)
        {
            if (!IsTd1FirstLine(lines[i])) continue;
            key90 = lines[i] + lines[i + 1] + lines[i + 2];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Maps integer FieldType codes to the first non-empty value child of each element. When
    /// several elements share a code, the last one in document order wins, unlike the single-field
    /// lookup above, which keeps the first.
    /// </summary>
    private static Dictionary<int, string> CollectRegulaFieldMap(XDocument xml)
    {
        var map = new Dictionary<int, string>();
        foreach (var f in xml.Descendants())
        {
            var ft = f.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("FieldType", StringComparison.OrdinalIgnoreCase));
            if (ft == null || !int.TryParse(ft.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                continue;
            }

            foreach (var child in new[] { "Buf_Text", "Field_Visual", "Buf_String", "Value" })
            {
                var val = f.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(child, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? "";
                if (val.Length <= 0)
                    continue;
                map[code] = val;
                break;
            }
        }
        return map;
    }

    private static bool TryBuildTd1KeyFromRegulaIdentity(XDocument xml, out string key, out string diagnostic)
    {
        key = "";
        diagnostic = "TD1_BUILD_SKIP";
        if (!TryRegulaMrzField(xml, "2", out var documentNumber)
            || !TryRegulaMrzField(xml, "8", out var surnameRaw)
            || !TryRegulaMrzField(xml, "5", out var birthYmd)
            || !TryRegulaMrzField(xml, "3", out var expYmd))
            return false;
        TryRegulaMrzField(xml, "9", out var givenNamesRaw);
        TryRegulaMrzField(xml, "7", out var personalNumber);
        TryRegulaMrzField(xml, "12", out var genderRaw);
        TryRegulaMrzField(xml, "26", out var nationalityMrz);
        TryRegulaMrzField(xml, "1", out var issuingRaw);
        if (birthYmd.Length != 6 || expYmd.Length != 6 || !birthYmd.All(char.IsDigit) || !expYmd.All(char.IsDigit))
            return false;
        // Codes shorter than three characters are padded with '<'. Longer codes are cut to three
        // where they are used.
        issuingRaw = string.IsNullOrWhiteSpace(issuingRaw) ? "ROU" : issuingRaw.ToUpperInvariant();
        if (issuingRaw.Length < 3) issuingRaw = issuingRaw.PadRight(3, '<');
        nationalityMrz = string.IsNullOrWhiteSpace(nationalityMrz) ? issuingRaw[..3] : nationalityMrz.ToUpperInvariant();
        if (nationalityMrz.Length < 3) nationalityMrz = nationalityMrz.PadRight(3, '<');
        // The document number loses its whitespace, is cut to 9 and padded with '<'. Its check
        // digit therefore covers exactly nine positions.
        documentNumber = System.Text.RegularExpressions.Regex.Replace(documentNumber.ToUpperInvariant(), @"\s+", "");
        if (documentNumber.Length > 9) documentNumber = documentNumber[..9];
        documentNumber = documentNumber.PadRight(9, '<');
        var docCheck = ComputeMrzCheckDigit(documentNumber);
        var optional = string.IsNullOrWhiteSpace(personalNumber)
            ? ""
            : System.Text.RegularExpressions.Regex.Replace(personalNumber, @"\D", "");
        optional = (optional.Length > 15 ? optional[..15] : optional).PadRight(15, '<');
        var line1 = FitTd1Line($"ID{issuingRaw[..3]}{documentNumber}{docCheck}{optional}");
        var birthCheck = ComputeMrzCheckDigit(birthYmd);
        var expCheck = ComputeMrzCheckDigit(expYmd);
        char gender = genderRaw.Length > 0 && genderRaw[0] is '<' or 'F' or 'M' or 'X'
            ? char.ToUpperInvariant(genderRaw[0]) : '<';
        var docClean = personalNumber.Length > 0
            ? System.Text.RegularExpressions.Regex.Replace(personalNumber.ToUpperInvariant(), @"[^0-9A-Z<]", "").PadRight(11, '<')
            : new string('<', 11);
        if (docClean.Length > 11) docClean = docClean[..11];
        var row2 = $"{birthYmd}{birthCheck}{gender}{expYmd}{expCheck}{nationalityMrz[..3]}{docClean}";
        var compositeForCheck = line1[5..] + row2[..7] + row2[8..15] + row2[18..];
        var compCheck = ComputeMrzCheckDigit(compositeForCheck);
        var line2 = FitTd1Line(row2 + compCheck);
        var surname = MrzNameToken(surnameRaw);
        var given = MrzNameToken(givenNamesRaw);
        var line3 = FitTd1Line(string.IsNullOrEmpty(given) ? $"{surname}<<" : $"{surname}<<{given}");
        // Fails when the issuer's three characters are not all letters, such as RO padded to RO<.
        if (!IsTd1FirstLine(line1))
        {
            diagnostic = "TD1_BUILD_L1";
            return false;
        }
        key = line1 + line2 + line3;
        diagnostic = "TD1_BUILT_IDENTITY";
        return true;
    }

    private static int ScoreTd1Key(string key90)
    {
        if (key90.Length != 90) return 0;
        int score = 0;
        var row1 = key90[..30];
        var optional = key90[15..30];
        if (row1.Contains("ROU", StringComparison.Ordinal)) score += 8;
        if (row1.StartsWith("ID", StringComparison.Ordinal) || row1.StartsWith("I<", StringComparison.Ordinal)) score += 4;
        // Digits are gathered across filler, so 13 digits separated by '<' still count.
        var digits = new StringBuilder(13);
        foreach (var ch in optional)
        {
            if (char.IsDigit(ch)) digits.Append(ch);
            if (digits.Length >= 13) break;
        }
        if (digits.Length == 13 && ValidRomanianCnpChecksum(digits.ToString())) score += 25;
        return score;
    }

    /// <summary>
    /// Each of the first 12 digits is multiplied by the matching digit of the weight string, and
    /// the sum is taken mod 11, with 10 mapped to 1. The result must equal the 13th digit. Example:
    /// a sum of 136 gives 136 mod 11 = 4, so the last digit must be 4.
    /// </summary>
    private static bool ValidRomanianCnpChecksum(string cnp)
    {
        if (cnp.Length != 13 || !cnp.All(char.IsDigit)) return false;
        const string weights = "279146358279";
        int sum = 0;
        for (var i = 0; i < 12; i++) sum += (cnp[i] - '0') * (weights[i] - '0');
        int check = sum % 11;
        if (check == 10) check = 1;
        return check == cnp[12] - '0';
    }

    /// <summary>
    /// Tries these sources in order: elements whose FieldName mentions MRZ or ICAO_RFID;
    /// whole-block fields 172, 464, 51 and 35; the three line fields 32, 33 and 34; and finally
    /// block fields 464, 51 and 172 split into physical lines. The diagnostic records which source
    /// succeeded or, on failure, which codes were present.
    /// </summary>
    private static bool TryGetTd1FromRegulaStructured(XDocument xml, out string key, out string diagnostic)
    {
        key = "";
        var map = CollectRegulaFieldMap(xml);
        // A string-keyed copy of the same field values, used when a type code is looked up as
        // text. Here too the last value per code wins.
        var byTypeString = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in xml.Descendants())
        {
            var t = f.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("FieldType", StringComparison.OrdinalIgnoreCase))?.Value?.Trim();
            if (string.IsNullOrEmpty(t)) continue;
            foreach (var child in new[] { "Buf_Text", "Field_Visual", "Buf_String", "Value" })
            {
                var v = f.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(child, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? "";
                if (v.Length == 0) continue;
                byTypeString[t] = v;
                break;
            }
        }

        foreach (var f in xml.Descendants())
        {
            var fieldName = f.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("FieldName", StringComparison.OrdinalIgnoreCase))?.Value;
            if (string.IsNullOrEmpty(fieldName)
                || (!fieldName.Contains("MRZ", StringComparison.OrdinalIgnoreCase)
                    && !fieldName.Contains("ICAO_RFID", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            foreach (var child in new[] { "Buf_Text", "Field_Visual", "Buf_String", "Value" })
            {
                var val = f.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(child, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? "";
                if (val.Length > 0 && TryParseTd1Blob(val, out key))
                {
                    diagnostic = "TD1_FIELDNAME_" + fieldName;
                    return true;
                }
            }
        }

        diagnostic = $"TD1_STRUCTURED; map={map.Count}; mapS={byTypeString.Count}; F32={map.ContainsKey(32)}; F33={map.ContainsKey(33)}; F34={map.ContainsKey(34)}; "
                     +$"F51={map.ContainsKey(51)}; F172={map.ContainsKey(172)}; F464={map.ContainsKey(464)}";
        // Block fields go through TryParseTd1Blob, which also accepts a single unbroken
        // 90-character run.
        foreach (var tryNum in new[] { 172, 464, 51, 35 })
        {
            if (!map.TryGetValue(tryNum, out var block)) continue;
            if (TryParseTd1Blob(block, out key))
            {
                diagnostic = $"TD1_STRUCTURED_FT{tryNum}";
                return true;
            }
        }

        string FromType(int fieldType) => map.TryGetValue(fieldType, out var value) ? Td1LineOrEmpty(value) : "";
        string FromTypeString(string code) => byTypeString.TryGetValue(code, out var value) ? Td1LineOrEmpty(value) : "";

        // Each line is looked up in the integer map, then in the string map, then through
        // Document_Text_Data_Field elements. The lookup stops at the first non-empty 30-character
        // result.
        var l1 = FromType(32);
        if (l1.Length == 0) l1 = FromTypeString("32");
        if (l1.Length == 0) l1 = Td1LineOrEmpty(RegulaTextField(xml, "32"));
        var l2 = FromType(33);
        if (l2.Length == 0) l2 = FromTypeString("33");
        if (l2.Length == 0) l2 = Td1LineOrEmpty(RegulaTextField(xml, "33"));
        var l3 = FromType(34);
        if (l3.Length == 0) l3 = FromTypeString("34");
        if (l3.Length == 0) l3 = Td1LineOrEmpty(RegulaTextField(xml, "34"));
        if (l1.Length == 30 && l2.Length == 30 && l3.Length == 30 && IsTd1FirstLine(l1))
        {
            key = l1 + l2 + l3;
            diagnostic = "TD1_STRUCTURED_F32_33_34";
            return true;
        }

        // Here each line is compacted with Td1LineOrEmpty, and the first three-line window that
        // starts with a first line wins.
        foreach (var t in new[] { "464", "51", "172" })
        {
            var raw = RegulaTextField(xml, t);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var physical = new List<string>();
            foreach (var part in System.Text.RegularExpressions.Regex.Split(raw.ToUpperInvariant(), @"[\r\n]+"))
            {
                var s = Td1LineOrEmpty(part);
                if (s.Length == 30) physical.Add(s);
            }
            if (physical.Count < 3) continue;
            for (var i = 0; i + 2 < physical.Count; i++)
            {
                var a = physical[i];
                var b = physical[i + 1];
                var c = physical[i + 2];
                if (!IsTd1FirstLine(a)) continue;
                key = a + b + c;
                diagnostic = "TD1_STRUCTURED_F" + t + "_SEQ";
                return true;
            }
        }
        return false;
    }

    // Text of a Document_Text_Data_Field matched by type, or by MRZ line field name for 32/33/34/464.
    internal static string RegulaTextField(XDocument doc, string fieldType)
    {
        // Scans only Document_Text_Data_Field elements, in document order. Returns the first match
        // with a non-empty Buf_Text or, failing that, Field_Visual; Buf_String and Value are not
        // consulted.
        foreach (var el in doc.Descendants())
        {
            if (!el.Name.LocalName.Equals("Document_Text_Data_Field", StringComparison.OrdinalIgnoreCase)) continue;
            var type = el.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("FieldType", StringComparison.OrdinalIgnoreCase))?.Value;
            var name = el.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("FieldName", StringComparison.OrdinalIgnoreCase))?.Value;
            // A FieldType match is exact text, ignoring case. The name match is a fallback only
            // for the four codes listed; any other code matches only by type.
            var matches = string.Equals(type, fieldType, StringComparison.OrdinalIgnoreCase) || fieldType switch
            {
                "32" => name != null && name.Contains("MRZ_String1", StringComparison.OrdinalIgnoreCase),
                "33" => name != null && name.Contains("MRZ_String2", StringComparison.OrdinalIgnoreCase),
                "34" => name != null && name.Contains("MRZ_String3", StringComparison.OrdinalIgnoreCase),
                "464" => name != null && (name.Contains("ICAO_RFID", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("MRZ_Strings", StringComparison.OrdinalIgnoreCase)),
                _ => false
            };
            if (!matches) continue;
            var text = (el.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("Buf_Text", StringComparison.OrdinalIgnoreCase))?.Value ?? "").Trim();
            if (text.Length == 0)
                text = el.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("Field_Visual", StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? "";
            if (text.Length > 0) return text;
        }
        return "";
    }

    // Compacts a raw line to exactly 30 MRZ characters, or returns "" when it holds anything else.
    internal static string Td1LineOrEmpty(string raw)
    {
        // Example: 'IDROU 12345' compacts to 10 characters and gets 20 '<'. Lowercase letters are
        // upper-cased first, but any punctuation makes the whole line empty.
        var compact = System.Text.RegularExpressions.Regex.Replace(raw.ToUpperInvariant(), @"\s+", "");
        if (compact.Length == 0) return "";
        if (compact.Length > 30) compact = compact[..30];
        if (compact.Length < 30) compact = compact.PadRight(30, '<');
        return compact.All(IsTd1MrzChar) ? compact : "";
    }

    /// <summary>
    /// Puts whichever of the three looks like a first line in front and keeps the other two in
    /// their given order. The caller's permutation loops supply the other orders.
    /// </summary>
    private static bool TryOrderTd1Triplet(string a, string b, string c, out string key)
    {
        key = "";
        if (IsTd1FirstLine(a)) { key = a + b + c; return key.Length == 90; }
        if (IsTd1FirstLine(b)) { key = b + a + c; return key.Length == 90; }
        if (IsTd1FirstLine(c)) { key = c + a + b; return key.Length == 90; }
        // Last resort: keep the given order when the first line at least starts with 'I'.
        if (a[0] == 'I') { key = a + b + c; return true; }
        return false;
    }

    private static bool IsTd1MrzChar(char c) => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '<';

    /// <summary>
    /// True for exactly 30 MRZ characters.
    /// </summary>
    private static bool IsTd1CandidateLine(string s)
    {
        if (s.Length != 30) return false;
        var a = s.All(IsTd1MrzChar);
        return a && s.ToCharArray().All(IsTd1MrzChar);
    }

    /// <summary>
    /// TD1 first-line shape: document code A, C or I, then a letter or '&lt;', a three-letter
    /// issuer, and at least one digit anywhere in the line.
    /// </summary>
    private static bool IsTd1FirstLine(string s)
    {
        if (s.Length != 30) return false;
        if (s[0] != 'A' && s[0] != 'C' && s[0] != 'I') return false;
        if (s[1] != '<' && s[1] is not (>= 'A' and <= 'Z')) return false;
        return s.Substring(2, 3).All(c => c is >= 'A' and <= 'Z') && s.Any(char.IsDigit);
    }

    /// <summary>
    /// Beyond not being a first line, the only check is at least 20 MRZ characters.
    /// </summary>
    private static bool IsTd1SecondLine(string s) => s.Length == 30 && !IsTd1FirstLine(s) && s.Count(IsTd1MrzChar) >= 20;

    /// <summary>
    /// Fewer than five digits, as in a name line made of letters and '&lt;'.
    /// </summary>
    private static bool IsTd1ThirdLine(string s) => s.Length == 30 && !IsTd1FirstLine(s) && s.Count(char.IsDigit) < 5;

    /// <summary>
    /// TD3 first-line shape: P, then a type letter or '&lt;', then three issuer letters. A
    /// '&lt;&lt;' must follow a non-empty surname and be followed by a character other than '&lt;'.
    /// From position 5 on, only letters or '&lt;' are allowed.
    /// </summary>
    private static bool IsTd3FirstLine(string s)
    {
        if(s.Length!=44||s[0]!='P'||(s[1]!='<'&&s[1]is<'A'or>'Z')) return false;
        if(!s.Substring(2,3).All(c=>c>='A'&&c<='Z')) return false;
        int sep=s.IndexOf("<<",5,StringComparison.Ordinal);
        if(sep<=5||sep+2>=s.Length||s[sep+2]=='<') return false;
        return s.Skip(5).All(c=>c=='<'||(c>='A'&&c<='Z'));
    }

    /// <summary>
    /// Checks the document number (0-8 against 9), birth date (13-18 against 19) and expiry (21-26
    /// against 27). Both dates must be all digits. The composite digit and the other positions are
    /// not checked.
    /// </summary>
    private static bool IsTd3SecondLine(string s)
    {
        if(s.Length!=44||!s.Substring(13,6).All(char.IsDigit)||!s.Substring(21,6).All(char.IsDigit)) return false;
        return ValidCheckDigit(s.Substring(0,9),s[9])
            &&ValidCheckDigit(s.Substring(13,6),s[19])
            &&ValidCheckDigit(s.Substring(21,6),s[27]);
    }

    /// <summary>
    /// Uses the same weighting as ComputeMrzCheckDigit. Here, though, a character outside A-Z, 0-9
    /// and '&lt;', or a non-digit check character, fails the test instead of counting as 0.
    /// Example: L898902C3 sums to 316, so its check digit must be 6.
    /// </summary>
    private static bool ValidCheckDigit(string value, char digit)
    {
        if(digit<'0'||digit>'9') return false;
        int[] weights={7,3,1}; int sum=0;
        for(int i=0;i<value.Length;i++)
        {
            char c=value[i];
            int number=c=='<'?0:c>='0'&&c<='9'?c-'0':c>='A'&&c<='Z'?c-'A'+10:-1000;
            if(number<0) return false;
            sum+=number*weights[i%3];
        }
        return sum%10==digit-'0';
    }

    /// <summary>
    /// Keeps the current reader if the SDK reports a valid index; a failing first GetCurrent
    /// returns its status at once. Otherwise readers are tried round robin from the preferred index
    /// (count 3 with preferred 2 gives 2, 0, 1). A reader is chosen once it accepts SetCurrent and
    /// reads back as current. ptr must hold at least 8 bytes because it is cleared with a 64-bit
    /// write.
    /// </summary>
    private static uint TrySelectRfidReader(Execute execute, IntPtr ptr, int count, int preferredIndex, out int reader, out string diagnostic)
    {
        reader = -1;
        diagnostic = $"count={count}; preferred={preferredIndex}";
        // Clearing first keeps a stale index from being read back.
        Marshal.WriteInt64(ptr, 0);
        var result = execute(GetCurrent, IntPtr.Zero, ptr);
        if (result != Ok)
        {
            return result;
        }
        reader = Marshal.ReadInt32(ptr);
        if (reader >= 0 && reader < count)
        {
            diagnostic += $"; current={reader}";
            return Ok;
        }
        var firstReader = preferredIndex >= 0 && preferredIndex < count ? preferredIndex : 0;
        for (var offset = 0; offset < count; offset++)
        {
            var index = (firstReader + offset) % count;
            // SetCurrent is retried only on status 0x80020001, up to 21 calls with 250 ms pauses
            // between them, about 5 s per reader. Any other failure moves on to the next reader.
            for (var attempt = 0; attempt < 21; attempt++)
            {
                result = execute(SetCurrent, new IntPtr(index), IntPtr.Zero);
                if (result is Ok or Already)
                {
                    break;
                }
                if (result != 0x80020001)
                {
                    break;
                }
                if (attempt < 20)
                {
                    Thread.Sleep(250);
                }
            }
            if (result is not (Ok or Already))
            {
                continue;
            }
            Marshal.WriteInt64(ptr, 0);
            if (execute(GetCurrent, IntPtr.Zero, ptr) == Ok)
            {
                reader = Marshal.ReadInt32(ptr);
                if (reader == index && reader >= 0 && reader < count)
                {
                    diagnostic = $"count={count}; selected={reader}";
                    return Ok;
                }
            }
        }
        diagnostic = $"count={count}; current={reader}; preferred={preferredIndex}";
        // Generic failure status when no reader could be confirmed.
        return 0x80000001;
    }

    /// <summary>
    /// Selects each reader in turn, the same way TrySelectRfidReader does, then switches it to
    /// detection mode and polls IsDocument. A failing SetDetectionMode or IsDocument aborts the
    /// whole wait with that code. If every reader runs out of polls, the method returns
    /// ChipNotObservedCode with the last reader tried.
    /// </summary>
    private static bool TryWaitForDocumentChip(Execute execute, IntPtr ptr, int count, int preferredIndex,
        out int reader, out string diagnostic, out uint errorCode)
    {
        reader = -1;
        diagnostic = "";
        errorCode = Ok;
        // With several readers each antenna gets a shorter poll window; a single reader waits about 30 s.
        var pollsPerAntenna = count > 1 ? 25 : 61;
        // Each reader gets pollsPerAntenna + 1 polls with a sleep between them. One reader polls
        // 62 times with 61 × 500 ms ≈ 30.5 s. With several readers each polls 26 times, about 12.5
        // s.
        const int pollMs = 500;
        var polls = 0;
        var triedReaders = new List<int>();
        var firstReader = preferredIndex >= 0 && preferredIndex < count ? preferredIndex : 0;
        for (var offset = 0; offset < count; offset++)
        {
            var index = (firstReader + offset) % count;
            var result = Ok;
            for (var attempt = 0; attempt < 21; attempt++)
            {
                result = execute(SetCurrent, new IntPtr(index), IntPtr.Zero);
                if (result is Ok or Already)
                {
                    break;
                }
                if (result != 0x80020001)
                {
                    break;
                }
                if (attempt < 20)
                {
                    Thread.Sleep(250);
                }
            }
            if (result is not (Ok or Already))
            {
                continue;
            }
            Marshal.WriteInt64(ptr, 0);
            if (execute(GetCurrent, IntPtr.Zero, ptr) != Ok)
            {
                continue;
            }
            reader = Marshal.ReadInt32(ptr);
            if (reader != index || reader < 0 || reader >= count)
            {
                continue;
            }
            // Only readers confirmed as current are listed in the diagnostic and can become the
            // final reader value.
            triedReaders.Add(index);
            result = execute(SetDetectionMode, IntPtr.Zero, IntPtr.Zero);
            if (result != Ok)
            {
                errorCode = result;
                diagnostic = $"SetDetectionMode=0x{result:X8}; reader={reader}; count={count}";
                return false;
            }
            for (var poll = 0; poll <= pollsPerAntenna; poll++)
            {
                polls++;
                Marshal.WriteInt64(ptr, 0);
                result = execute(IsDocument, IntPtr.Zero, ptr);
                if (result != Ok)
                {
                    errorCode = result;
                    diagnostic = $"IsDocument=0x{result:X8}; reader={reader}; poll={poll}; count={count}";
                    return false;
                }
                // Any non-zero answer counts as a document present.
                if (Marshal.ReadInt32(ptr) != 0)
                {
                    diagnostic = $"count={count}; reader={reader}; polls={polls}; tried=[{string.Join(',', triedReaders)}]";
                    return true;
                }
                if (poll != pollsPerAntenna)
                {
                    Thread.Sleep(pollMs);
                }
            }
        }
        // The reported reader is the last one polled, or -1 when none could be selected. The
        // diagnostic ends with a fixed text.
        reader = triedReaders.Count > 0 ? triedReaders[^1] : -1;
        errorCode = ChipNotObservedCode;
        diagnostic = $"count={count}; preferred={preferredIndex}; "
            + $"tried=[{string.Join(',', triedReaders)}]; polls={polls}; "
            + "pastrati FATA pe antena.";
        return false;
    }

    /// <summary>
    /// Copies the secret as NUL-terminated ASCII into native memory and points an access-key struct
    /// at it; the length excludes the terminator. Both blocks are added to heap, which the caller
    /// frees only after the session calls that read them.
    /// </summary>
    private static uint SessionSetPasswordKey(Execute execute, uint accessType, uint keyType, string secret, List<IntPtr> heap)
    {
        var secretBytes = System.Text.Encoding.ASCII.GetBytes(secret + '\0');
        var dataPtr = Marshal.AllocHGlobal(secretBytes.Length);
        heap.Add(dataPtr);
        Marshal.Copy(secretBytes, 0, dataPtr, secretBytes.Length);
        // The managed byte copy is cleared as soon as it has been copied out.
        Array.Clear(secretBytes);

        var keyPtr = Marshal.AllocHGlobal(Marshal.SizeOf<RfidAccessKeyNative>());
        heap.Add(keyPtr);
        var key = new RfidAccessKeyNative
        {
            AccessType = accessType,
            KeyType = keyType,
            FtDataLength = (uint)secret.Length,
            FtDataPtr = dataPtr,
        };
        Marshal.StructureToPtr(key, keyPtr, false);
        return execute(CmdSessionSetAccessKey, keyPtr, IntPtr.Zero);
    }

    // Ends the previous document cycle, then retries the key while the card is busy or not yet detected.
    private static uint SetCryptKeyWithRetry(Execute execute, IntPtr mrzPtr)
    {
        // Exceptions from DocumentDone are swallowed so the key is still attempted. The loop makes
        // at most 20 calls, with a 400 ms pause after each busy or no-chip answer, so a card that
        // stays busy costs about 8 s before that status is returned.
        try{execute(DocumentDone,IntPtr.Zero,IntPtr.Zero);}catch{}
        var result=CardIsBusy;
        for(var attempt=0;attempt<20;attempt++)
        {
            result=execute(SetCryptKey,mrzPtr,IntPtr.Zero);
            if(result is Ok or Already) return result;
            if(result!=CardIsBusy&&result!=NoChipDetected) return result;
            Thread.Sleep(400);
        }
        return result;
    }

    /// <summary>
    /// Tries up to 12 times to obtain a portrait. Each attempt reads DG1+DG2 and then DG2 alone,
    /// and asks ReadSdkDg2Photo about each list for origin 2, then origin 102. A zero mrzPtr skips
    /// re-applying the key. On failure the diagnostic carries every step's status in order.
    /// </summary>
    private static byte[]? TryRecoverPassportDg2Portrait(Execute execute, IntPtr presencePtr,
        IntPtr mrzPtr, IntPtr resultListPtr, out string? mime, out string diagnostic)
    {
        mime = null;
        diagnostic = "DG2_NOT_READ";
        var trail = new List<string>();
        for (var attempt = 0; attempt < 12; attempt++)
        {
            // Later attempts end the document cycle, re-apply the key and confirm presence before reading again.
            if (attempt > 0)
            {
                // Pauses grow with the attempt: 400 ms for attempts 1-3, 650 ms for 4-7 and 900 ms
                // for 8-11, about 7.4 s of sleep in all.
                Thread.Sleep(attempt <= 3 ? 400 : attempt <= 7 ? 650 : 900);
                try{execute(DocumentDone,IntPtr.Zero,IntPtr.Zero);}catch{}
                if(mrzPtr!=IntPtr.Zero)
                {
                    var key=SetCryptKeyWithRetry(execute,mrzPtr);
                    trail.Add($"BAC=0x{key:X8}");
                    // If the key is not accepted, this attempt ends without reading.
                    if(key!=Ok&&key!=Already) continue;
                }
                Marshal.WriteInt64(presencePtr,0);
                var confirm=execute(IsDocument,IntPtr.Zero,presencePtr);
                if(confirm!=Ok||Marshal.ReadInt32(presencePtr)==0)
                {
                    trail.Add($"PRES=0x{confirm:X8}");
                    continue;
                }
            }
            // DG1+DG2 first, then DG2 alone.
            foreach (var mask in new[]{Dg1Dg2Flag,Dg2Flag})
            {
                // The result slot is cleared before each read so a failed read cannot leave an
                // earlier list pointer to be parsed.
                Marshal.WriteIntPtr(resultListPtr,IntPtr.Zero);
                var portraitProtocol=execute(ReadProtocol4,new IntPtr(mask),resultListPtr);
                trail.Add($"M{mask:X}=0x{portraitProtocol:X8}");
                if(portraitProtocol!=Ok) continue;
                var portraitList=Marshal.ReadIntPtr(resultListPtr);
                if(portraitList==IntPtr.Zero) continue;
                var portrait=ReadSdkDg2Photo(portraitList,Dg2Flag,out mime,out diagnostic)
                    ??ReadSdkDg2Photo(portraitList,IdDg2Origin,out mime,out diagnostic);
                if(portrait!=null)
                {
                    diagnostic += $"; RECOVER_OK; tries={attempt+1}";
                    return portrait;
                }
            }
        }
        diagnostic=$"0x{NoChipDetected:X8}; RECOVER_FAIL; {string.Join(",",trail)}";
        return null;
    }

    // Runs one access-control step; PACE gets a zeroed user-data block.
    private static uint RunSessionAccessControl(Execute execute, uint acType, List<IntPtr> heap, out string stepDiag)
    {
        // The 12-byte parameter block holds the 32-bit access type at offset 0 and the user-data
        // pointer at offset 4, which is null for non-PACE types. Allocations go into heap so they
        // outlive this call; the caller frees them.
        stepDiag = "";
        IntPtr userPtr = IntPtr.Zero;
        if (acType == AcptPace)
        {
            userPtr = Marshal.AllocHGlobal(8);
            heap.Add(userPtr);
            Marshal.WriteInt32(userPtr, 0);
            Marshal.WriteInt32(IntPtr.Add(userPtr, 4), 0);
        }

        var params_=Marshal.AllocHGlobal(12);
        heap.Add(params_);
        Marshal.WriteInt32(params_, (int)acType);
        Marshal.WriteIntPtr(IntPtr.Add(params_, 4), userPtr);
        var ac=execute(CmdSessionAccessControl, params_, IntPtr.Zero);
        stepDiag=$"ac{acType}=0x{ac:X8}";
        return ac;
    }

    /// <summary>
    /// Writes the procedure type into a 4-byte native block kept in heap and passes it to the
    /// session.
    /// </summary>
    private static uint SessionSetProcedure(Execute execute, uint apt, List<IntPtr> heap)
    {
        var p=Marshal.AllocHGlobal(4);
        heap.Add(p);
        Marshal.WriteInt32(p,(int)apt);
        return execute(CmdSessionSetProcedure, p, IntPtr.Zero);
    }

    /// <summary>
    /// Marshals the terminal struct into native memory kept in heap. Its unset certificate fields
    /// go out as zero or null.
    /// </summary>
    private static uint SessionSetTerminal(Execute execute, RfidTerminalNative term, List<IntPtr> heap)
    {
        var tp=Marshal.AllocHGlobal(Marshal.SizeOf<RfidTerminalNative>());
        heap.Add(tp);
        Marshal.StructureToPtr(term,tp,false);
        return execute(CmdSessionSetTerminal, tp, IntPtr.Zero);
    }

    // Tries specified terminal/procedure combinations until the SDK accepts them.
    private static uint TryConfigureEidSession(Execute execute, List<IntPtr> heap, out string diagnostic)
    {
        // Tries the combos in order, setting the terminal then the procedure, or the reverse when
        // the flag is true. The first combo where both calls return Ok or Already wins. Otherwise
        // the last error is returned, and the diagnostic describes the last combo tried. Every
        // attempt allocates into heap, so failed combos keep their blocks until the caller frees
        // heap.
        diagnostic="";
        var combos=new[]
        {
            // 1) inspection system, AuthReq=3
            (AptStandard, new RfidTerminalNative
            {
                TermType=TetInspectionSystem,
                AuthReq=TarEidReadDg1Dg2,
            }, false),
            // 2) same terminal, procedure set first
            (AptStandard, new RfidTerminalNative
            {
                TermType=TetInspectionSystem,
                AuthReq=TarEidReadDg1Dg2,
            }, true),
            // 3) auth-terminal + AuthReq2=0xFF
            (AptStandard, new RfidTerminalNative
            {
                TermType=TetAuthTerminal,
                AuthReq2=TarAtFuncFull,
            }, false),
            (AptStandard, new RfidTerminalNative
            {
                TermType=TetAuthTerminal,
                AuthReq2=TarAtFuncFull,
            }, true),
            // 4) fallback on apt=2
            (AptAdvanced, new RfidTerminalNative
            {
                TermType=TetInspectionSystem,
                AuthReq=TarEidReadDg1Dg2,
            }, false),
        };
        uint last=0x80010004;
        foreach(var (apt,term,procFirst) in combos)
        {
            uint code;
            if(procFirst)
            {
                code=SessionSetProcedure(execute,apt,heap);
                if(code==Ok||code==Already) code=SessionSetTerminal(execute,term,heap);
            }
            else
            {
                code=SessionSetTerminal(execute,term,heap);
                if(code==Ok||code==Already) code=SessionSetProcedure(execute,apt,heap);
            }
            if(code==Ok||code==Already)
            {
                diagnostic=$"term={term.TermType}; authReq={term.AuthReq}; authReq2={term.AuthReq2}; "+
                           $"apt={apt}; procFirst={procFirst}";
                return Ok;
            }
            last=code;
            diagnostic=$"term={term.TermType}; apt={apt}; procFirst={procFirst}; err=0x{code:X8}";
        }
        return last;
    }

    // Opens a session, configures the terminal, then runs PACE with the CAN (MRZ as fallback) and the PIN step.
    private static uint TryEidSessionPaceCanPin(Execute execute, string can, string pin,
        string? mrzFallback, out string diagnostic, out bool sessionOpen)
    {
        // sessionOpen turns true once Session_Open succeeds and stays true if a later step fails,
        // signalling that a session exists. Each failing step returns its own status with a
        // step-specific diagnostic. Every native block allocated here or by the helpers is
        // collected in heap and freed in the finally, after all steps that read them.
        diagnostic="";
        sessionOpen=false;
        var heap=new List<IntPtr>();
        // Receives the session handle from Session_Open. It is pointer-sized, so it fits both
        // 32-bit and 64-bit processes.
        var sessionIdPtr=Marshal.AllocHGlobal(IntPtr.Size);
        heap.Add(sessionIdPtr);
        try
        {
            Marshal.WriteIntPtr(sessionIdPtr,IntPtr.Zero);
            var sessionOptions=Marshal.AllocHGlobal(4);
            heap.Add(sessionOptions);
            Marshal.WriteInt32(sessionOptions,0);
            var open=execute(CmdSessionOpen,sessionOptions,sessionIdPtr);
            if(open!=Ok&&open!=Already)
            {
                diagnostic=$"Session_Open=0x{open:X8}";
                return open;
            }
            sessionOpen=true;

            var terminal=TryConfigureEidSession(execute,heap,out var termDiag);
            if(terminal!=Ok)
            {
                diagnostic=termDiag;
                return terminal;
            }

            var k1=SessionSetPasswordKey(execute,AcptPace,PptCan,can,heap);
            if(k1!=Ok&&k1!=Already)
            {
                diagnostic=$"SetKey_CAN=0x{k1:X8}";
                return k1;
            }
            var ac1=RunSessionAccessControl(execute,AcptPace,heap,out var acStep);
            // PACE is rerun only when the MRZ key is accepted with Ok. The step text gets the
            // fallback prefix whenever the fallback is tried.
            if(ac1!=Ok&&!string.IsNullOrEmpty(mrzFallback))
            {
                ac1=SessionSetPasswordKey(execute,AcptPace,PptMrz,mrzFallback,heap);
                if(ac1==Ok)
                    ac1=RunSessionAccessControl(execute,AcptPace,heap,out acStep);
                acStep="PACE_MRZ_FALLBACK;"+acStep;
            }
            if(ac1!=Ok)
            {
                diagnostic=acStep;
                return ac1;
            }

            var k3=SessionSetPasswordKey(execute,AcptPace,PptPin,pin,heap);
            if(k3!=Ok&&k3!=Already)
            {
                diagnostic=$"SetKey_PIN=0x{k3:X8}";
                return k3;
            }
            // The PIN step first runs an access-control call of type card-info and repeats it as
            // PACE only if that fails. This last status is the method's result.
            var ca=RunSessionAccessControl(execute,AcptCardInfo,heap,out var caStep);
            if(ca!=Ok)
                ca=RunSessionAccessControl(execute,AcptPace,heap,out caStep);
            diagnostic=$"{termDiag}; PACE_CAN; {acStep}; {caStep}";
            return ca;
        }
        finally
        {
            foreach(var p in heap)
            {
                try{Marshal.FreeHGlobal(p);}catch{}
            }
        }
    }

    /// <summary>
    /// Walks from the list to its containers to their visual text fields. It copies the text of
    /// each field whose OriginDG equals originDg, keyed by field type. Out-of-range sizes are
    /// skipped: 1-128 containers, 1-512 fields and 1-8192 text bytes. Text is decoded as UTF-8 with
    /// trailing NUL, CR and LF removed, and the first non-empty value for a type wins.
    /// </summary>
    private static IReadOnlyDictionary<int, string> ReadSdkTextDg1(IntPtr sdkListAddress, int originDg,
        out string diagnostic)
    {
        var output = new Dictionary<int, string>();
        diagnostic = "LIST_NOT_READ";
        var results = Marshal.PtrToStructure<ResultList>(sdkListAddress);
        diagnostic =
            $"RESULT_CONTAINERS={results.Count}; RESULT_LIST_PRESENT={(results.Items == IntPtr.Zero ? 0 : 1)}";
        // An unusable list header returns an empty map, with the header counts as the diagnostic.
        if (results.Count is < 1 or > 128 || results.Items == IntPtr.Zero) return output;

        var containerSize = Marshal.SizeOf<ResultContainer>();
        var visualFieldSize = Marshal.SizeOf<VisualField>();
        var textContainers = 0;
        var visualFields = 0;
        var dg1Fields = 0;
        var resultTypes = new SortedSet<uint>();
        for (var i = 0; i < (int)results.Count; i++)
        {
            var container = Marshal.PtrToStructure<ResultContainer>(IntPtr.Add(results.Items, i * containerSize));
            resultTypes.Add(container.ResultType);
            if (container.ResultType != RfidTextDataType || container.Buffer == IntPtr.Zero) continue;
            textContainers++;
            var info = Marshal.PtrToStructure<VisualInfo>(container.Buffer);
            if (info.Count is < 1 or > 512 || info.Fields == IntPtr.Zero) continue;
            visualFields += (int)info.Count;
            for (var f = 0; f < (int)info.Count; f++)
            {
                var field = Marshal.PtrToStructure<VisualField>(IntPtr.Add(info.Fields, f * visualFieldSize));
                if (field.OriginDG != originDg) continue;
                dg1Fields++;
                if (field.Text == IntPtr.Zero || field.TextLength is < 1 or > 8192) continue;
                // The temporary byte buffer is wiped in finally; the decoded string stays in the
                // returned map.
                var bytes = new byte[field.TextLength];
                try
                {
                    Marshal.Copy(field.Text, bytes, 0, bytes.Length);
                    var value = Encoding.UTF8.GetString(bytes).TrimEnd('\0', '\r', '\n').Trim();
                    if (value.Length > 0 && !output.ContainsKey(field.Type)) output.Add(field.Type, value);
                }
                finally
                {
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
        }

        // The final diagnostic lists every container type seen and the field types kept. A missing
        // DG1 field can thus be told apart from a missing text container.
        diagnostic = $"RESULT_CONTAINERS={results.Count}; "
            + $"RESULT_TYPES={string.Join(",", resultTypes)}; "
            + $"TEXT_CONTAINERS={textContainers}; VISUAL_FIELDS={visualFields}; "
            + $"DG1_ORIGIN_FIELDS={dg1Fields}; "
            + $"FIELD_TYPES={string.Join(",", output.Keys.OrderBy(k => k))}";
        return output;
    }

    /// <summary>
    /// Adds text fields of origin dg to the caller's map without replacing existing entries, so
    /// values already there keep priority. Returns how many were added. Containers of type 101 and
    /// 104 are also opened as binary-field lists, but only to record their group numbers (1-64,
    /// non-empty) in the diagnostic.
    /// </summary>
    private static int ReadSdkAdditionalText(IntPtr address, int dg,
        Dictionary<int, string> output, out string diagnostic)
    {
        diagnostic = "RESULT_LIST_EMPTY";
        var list = Marshal.PtrToStructure<ResultList>(address);
        // An unusable list header returns 0 with RESULT_LIST_EMPTY and leaves output unchanged.
        if (list.Count is < 1 or > 128 || list.Items == IntPtr.Zero) return 0;
        var imported = 0;
        var types = new SortedSet<uint>();
        var visualCount = 0;
        var origins = new SortedSet<int>();
        var rawGroups = new SortedSet<int>();
        var binaryGroups = new SortedSet<int>();
        for (var i = 0; i < (int)list.Count; i++)
        {
            var container = Marshal.PtrToStructure<ResultContainer>(
                IntPtr.Add(list.Items, i * Marshal.SizeOf<ResultContainer>()));
            types.Add(container.ResultType);
            if ((container.ResultType == IdDg1Origin || container.ResultType == 104)
                && container.Buffer != IntPtr.Zero)
            {
                var inner=Marshal.PtrToStructure<ResultList>(container.Buffer);
                if(inner.Count is >=1 and <=128&&inner.Items!=IntPtr.Zero)
                {
                    for(var f=0;f<(int)inner.Count;f++)
                    {
                        var field=Marshal.PtrToStructure<BinaryField>(
                            IntPtr.Add(inner.Items,f*Marshal.SizeOf<BinaryField>()));
                        if(field.FieldType is <1 or >64||field.Length<=0) continue;
                        if(container.ResultType==IdDg1Origin) rawGroups.Add(field.FieldType);
                        else binaryGroups.Add(field.FieldType);
                    }
                }
            }
            if (container.ResultType != RfidTextDataType || container.Buffer == IntPtr.Zero) continue;
            var visual = Marshal.PtrToStructure<VisualInfo>(container.Buffer);
            if (visual.Count is < 1 or > 512 || visual.Fields == IntPtr.Zero) continue;
            var fieldSize = Marshal.SizeOf<VisualField>();
            for (var f = 0; f < (int)visual.Count; f++)
            {
                var field = Marshal.PtrToStructure<VisualField>(IntPtr.Add(visual.Fields, f * fieldSize));
                visualCount++;
                origins.Add(field.OriginDG);
                if (field.OriginDG != dg || field.Text == IntPtr.Zero
                    || field.TextLength is < 1 or > 8192) continue;
                var raw = new byte[field.TextLength];
                try
                {
                    Marshal.Copy(field.Text, raw, 0, raw.Length);
                    var value = Encoding.UTF8.GetString(raw).TrimEnd('\0', '\r', '\n').Trim();
                    if (value.Length > 0 && !output.ContainsKey(field.Type))
                    {
                        output.Add(field.Type, value);
                        imported++;
                    }
                }
                finally
                {
                    Array.Clear(raw, 0, raw.Length);
                }
            }
        }
        diagnostic = $"RESULT_TYPES={string.Join(",", types)}; VISUAL_COUNT={visualCount}; "
            + $"TEXT_ORIGINS={string.Join(",", origins)}; RAW_GROUPS={string.Join(",", rawGroups)}; "
            + $"BINARY_GROUPS={string.Join(",", binaryGroups)}; "
            + $"FIELD_TYPES={string.Join(",", output.Keys.OrderBy(k => k))}";
        return imported;
    }

    /// <summary>
    /// Finds the first binary field of type 23 inside a type-104 container. It reads a group count
    /// from byte 10 and that many tag bytes from byte 11 on. The switch maps tags: 0x61 → DG1, 0x75
    /// → DG2, and 0x6B → 0x6B - 0x60 = DG11; unknown tags appear as TAG_xx. Counts outside 1-20 are
    /// reported instead of read.
    /// </summary>
    private static string ReadSdkCom(IntPtr address)
    {
        var list=Marshal.PtrToStructure<ResultList>(address);
        if(list.Count is <1 or >128||list.Items==IntPtr.Zero) return "EF_COM=NOT_RETURNED";
        for(var i=0;i<(int)list.Count;i++)
        {
            var container=Marshal.PtrToStructure<ResultContainer>(
                IntPtr.Add(list.Items,i*Marshal.SizeOf<ResultContainer>()));
            if(container.ResultType!=104||container.Buffer==IntPtr.Zero) continue;
            var containerList=Marshal.PtrToStructure<ResultList>(container.Buffer);
            if(containerList.Count is <1 or >128||containerList.Items==IntPtr.Zero) continue;
            for(var f=0;f<(int)containerList.Count;f++)
            {
                var field=Marshal.PtrToStructure<BinaryField>(
                    IntPtr.Add(containerList.Items,f*Marshal.SizeOf<BinaryField>()));
                if(field.FieldType!=23) continue;
                if(field.Buffer==IntPtr.Zero) return "EF_COM=NULL_BUFFER";
                var count=Marshal.ReadByte(field.Buffer,10);
                if(count is <1 or >20) return $"EF_COM=INVALID_COUNT_{count}; SDK_BUF_LENGTH={field.Length}";
                var groups=new List<string>();
                for(var g=0;g<count;g++)
                {
                    var tag=Marshal.ReadByte(field.Buffer,11+g);
                    var dg=tag switch
                    {
                        0x61 => 1,
                        0x63 => 3,
                        >=0x65 and <=0x70 => tag-0x60,
                        0x75 => 2,
                        0x76 => 4,
                        _ => 0
                    };
                    groups.Add(dg==0?$"TAG_{tag:X2}":$"DG{dg}");
                }
                return $"EF_COM=OK; PRESENT_DGS={string.Join(",",groups)}; SDK_BUF_LENGTH={field.Length}";
            }
        }
        return "EF_COM=NOT_RETURNED";
    }

    /// <summary>
    /// Looks for a portrait of the given origin with field type 201. Among encoded images only
    /// graphics types 2 (JPEG) and 4 (PNG) are copied, each later match overwriting earlier ones.
    /// Type 3 only sets a diagnostic. Encoded buffers must be from 64 bytes to 25,000,000 bytes.
    /// </summary>
    private static byte[]? ReadSdkDg2Photo(IntPtr address, int originDg,
        out string? mime, out string diagnostic)
    {
        mime = null;
        diagnostic = "IMAGE_NOT_PRESENT";
        var list = Marshal.PtrToStructure<ResultList>(address);
        if (list.Count is < 1 or > 128 || list.Items == IntPtr.Zero) return null;
        byte[]? original = null;
        string? originalMime = null;
        // A decoded BMP is returned as soon as it is found; original JPEG/PNG bytes are kept as the fallback.
        for (var i = 0; i < (int)list.Count; i++)
        {
            var container=Marshal.PtrToStructure<ResultContainer>(
                IntPtr.Add(list.Items,i*Marshal.SizeOf<ResultContainer>()));
            if(container.Buffer==IntPtr.Zero) continue;
            if(container.ResultType==RfidDecodedGraphicsType)
            {
                var graphics=Marshal.PtrToStructure<DecodedGraphicsInfo>(container.Buffer);
                if(graphics.Count is <1 or >64||graphics.Fields==IntPtr.Zero) continue;
                for(var f=0;f<(int)graphics.Count;f++)
                {
                    var field=Marshal.PtrToStructure<DecodedGraphic>(
                        IntPtr.Add(graphics.Fields,f*Marshal.SizeOf<DecodedGraphic>()));
                    if(field.OriginDG!=originDg||field.FieldType!=201
                        ||field.Bmi==IntPtr.Zero||field.Bits==IntPtr.Zero) continue;
                    var bmp=TryBuildBmp(field.Bmi,field.Bits);
                    if(bmp==null) continue;
                    mime="image/bmp";
                    diagnostic=$"DECODED_BMP_BYTES={bmp.Length}";
                    return bmp;
                }
            }
            if(container.ResultType==RfidOriginalGraphicsType)
            {
                var graphics=Marshal.PtrToStructure<OriginalGraphicsInfo>(container.Buffer);
                if(graphics.Count is <1 or >64||graphics.Fields==IntPtr.Zero) continue;
                for(var f=0;f<(int)graphics.Count;f++)
                {
                    var field=Marshal.PtrToStructure<OriginalGraphic>(
                        IntPtr.Add(graphics.Fields,f*Marshal.SizeOf<OriginalGraphic>()));
                    if(field.OriginDG!=originDg||field.FieldType!=201
                        ||field.Buffer==IntPtr.Zero||field.Length is <64 or >25_000_000) continue;
                    if(field.GraphicsType==2||field.GraphicsType==4)
                    {
                        var raw=new byte[field.Length];
                        Marshal.Copy(field.Buffer,raw,0,raw.Length);
                        original=raw;
                        originalMime=field.GraphicsType==2?"image/jpeg":"image/png";
                    }
                    else if(field.GraphicsType==3)
                        diagnostic="ORIGINAL_JPEG2000_REQUIRES_DECODED_IMAGE";
                }
            }
        }
        // With no bitmap built, the last JPEG or PNG copy is returned. With none, the method
        // returns null with the diagnostic left by the scan.
        if(original!=null){mime=originalMime;diagnostic=$"ORIGINAL_{(mime=="image/png"?"PNG":"JPEG")}_BYTES={original.Length}";}
        return original;
    }

    // Wraps an uncompressed DIB (8/24/32 bpp, header up to BITMAPV5) into a BMP file; sizes are checked before allocating.
    private static byte[]? TryBuildBmp(IntPtr bmi,IntPtr bits)
    {
        // The DIB header is read by offset: size at 0, width at 4, height at 8, planes in the low
        // and bit count in the high 16 bits at 12, compression at 16, and colours used at 32.
        var headerSize=Marshal.ReadInt32(bmi,0);
        if(headerSize<40||headerSize>124) return null;
        var width=Marshal.ReadInt32(bmi,4);
        var height=Marshal.ReadInt32(bmi,8);
        var packedPixelFormat=Marshal.ReadInt32(bmi,12);
        var bpp=(ushort)(packedPixelFormat>>16);
        var planes=(ushort)(packedPixelFormat&0xFFFF);
        var compression=Marshal.ReadInt32(bmi,16);
        // Negative heights (top-down rows) are allowed and copied as they are. int.MinValue is
        // excluded because Math.Abs would overflow on it.
        if(width is <1 or >10000||height==0||height==int.MinValue||Math.Abs(height)>10000
            ||planes!=1||bpp is not(8 or 24 or 32)
            ||compression!=0) return null;
        // 8-bit images carry a palette of 4 bytes per colour, 256 colours when the header says 0.
        // The other accepted depths have no palette here.
        int colors=bpp==8?Marshal.ReadInt32(bmi,32):0;
        if(bpp==8&&colors==0) colors=256;
        if(colors<0||colors>256) return null;
        // Example: width 100 at 24 bpp gives a stride of ((2400 + 31) / 32) × 4 = 300 bytes.
        // Height -120 then gives 36,000 image bytes. With a 40-byte header the file is 14 + 40 +
        // 36,000 = 36,054 bytes, with pixels at offset 54. Checked arithmetic throws on overflow
        // instead of wrapping.
        var offBits=checked(headerSize+colors*4);
        var stride=checked(((width*bpp+31)/32)*4);
        var imageBytes=checked(stride*Math.Abs(height));
        // Caps header plus pixels at 40,000,000 bytes before allocating.
        if((long)imageBytes+offBits>40_000_000L) return null;
        var file=new byte[checked(14+offBits+imageBytes)];
        // The 14-byte file header holds 'BM', the total size at offset 2 and the pixel offset at
        // offset 10. The reserved bytes stay zero.
        file[0]=(byte)'B';file[1]=(byte)'M';
        BitConverter.GetBytes(file.Length).CopyTo(file,2);
        BitConverter.GetBytes(14+offBits).CopyTo(file,10);
        // Header and palette are copied straight from bmi, then imageBytes from bits, so both
        // native blocks must be at least that long.
        Marshal.Copy(bmi,file,14,offBits);
        Marshal.Copy(bits,file,14+offBits,imageBytes);
        return file;
    }

    /// <summary>
    /// Builds a failure result with an empty field map, so Field still works on it.
    /// </summary>
    private static Result Failure(string stage, string message) =>
        new(false, stage, message, new Dictionary<int, string>());

    // Reads DG1; when no chip is seen yet, waits for the document to be present and tries once more.
    private static uint ReadDg1WaitingForChip(Execute execute, IntPtr resultListPtr, IntPtr presencePtr)
    {
        // If the first read reports no chip, presence is polled every 500 ms up to 10 times, about
        // 5 s. An IsDocument error ends the wait, and the first poll that sees a document triggers
        // exactly one more read. The status returned is from the last read made.
        Marshal.WriteIntPtr(resultListPtr, IntPtr.Zero);
        var result = execute(ReadProtocol4, new IntPtr(Dg1Flag), resultListPtr);
        if (result == NoChipDetected)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                Thread.Sleep(500);
                Marshal.WriteInt64(presencePtr, 0);
                if (execute(IsDocument, IntPtr.Zero, presencePtr) != Ok) break;
                if (Marshal.ReadInt32(presencePtr) == 0) continue;
                Marshal.WriteIntPtr(resultListPtr, IntPtr.Zero);
                result = execute(ReadProtocol4, new IntPtr(Dg1Flag), resultListPtr);
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Native layouts are sequential with 4-byte packing. Field order and types decide every offset
    /// read through PtrToStructure and the element sizes used to step through arrays. ResultList is
    /// a count plus a pointer to an array of ResultContainer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ResultList{public uint Count;public IntPtr Items;}
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ResultContainer
    {
        /// <summary>
        /// Only ResultType and Buffer are read. The other fields keep the struct size right for
        /// stepping from one container to the next.
        /// </summary>
        public uint ResultType;public uint Light;public uint BufferLength;public IntPtr Buffer;
        public uint XmlLength;public IntPtr XmlBuffer;public uint ListIndex;public uint PageIndex;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct VisualInfo{public uint Count;public IntPtr Fields;}
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct VisualField
    {
        /// <summary>
        /// FieldName is an inline 256-byte array, so Marshal.SizeOf includes it and the per-field
        /// stride stays correct. Text points to TextLength bytes of UTF-8.
        /// </summary>
        public int Type;public int OriginDG;public int OriginTag;public int OriginEntry;public int OriginView;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst=256)]public byte[] FieldName;public int StringsCount;
        public IntPtr StringsResult;public int TextLength;public IntPtr Text;public IntPtr FieldMask;
        public int Validity;public int InComparison;public uint Reserved2;public uint Reserved3;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct OriginalGraphicsInfo{public uint Count;public IntPtr Fields;}
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct OriginalGraphic
    {
        /// <summary>
        /// GraphicsType selects the encoding handled in ReadSdkDg2Photo. Buffer holds Length
        /// encoded bytes.
        /// </summary>
        public int FieldType;public int GraphicsType;public int OriginDG;public int OriginTag;
        public int OriginEntry;public int OriginView;public int Length;public IntPtr Buffer;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct DecodedGraphicsInfo{public uint Count;public IntPtr Fields;}
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct DecodedGraphic
    {
        public int FieldType;public int OriginDG;public int OriginTag;public int OriginEntry;
        public int OriginView;[MarshalAs(UnmanagedType.ByValArray,SizeConst=256)]public byte[] FieldName;
        /// <summary>
        /// Bmi points to the bitmap header and palette, and Bits points to the pixel rows;
        /// TryBuildBmp joins the two into a file.
        /// </summary>
        public IntPtr Bmi;public IntPtr Bits;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct BinaryField
    {
        /// <summary>
        /// Read both for the EF.COM bytes and for the group listing in ReadSdkAdditionalText.
        /// Length is the byte count at Buffer.
        /// </summary>
        public int FieldType;[MarshalAs(UnmanagedType.ByValArray,SizeConst=256)]public byte[] FieldName;
        public int Length;public IntPtr Buffer;
    }
    // Minimal RFIDv3 access-key / terminal structs for chip eID.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct RfidAccessKeyNative
    {
        /// <summary>
        /// FtDataLength is the secret's length without the terminating NUL. Fields not set by
        /// SessionSetPasswordKey go out as zero.
        /// </summary>
        public uint AccessType;public uint KeyType;public int FtType;public uint FtStatus;
        public uint FtDataLength;public IntPtr FtDataPtr;public ushort CheckFullKeyMatching;public ushort DeprecatedPaceOption;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct RfidTerminalNative
    {
        /// <summary>
        /// Only TermType, AuthReq and AuthReq2 are set by TryConfigureEidSession. The certificate
        /// fields stay zero or null.
        /// </summary>
        public uint TermType;public uint AuthReq;public uint AuthReq2;
        public int CertDataType;public uint CertDataStatus;public uint CertDataLength;public IntPtr CertDataPtr;public IntPtr CertFileName;
    }
    /// <summary>
    /// Cdecl signatures for native entry points. Execute carries every command issued in this
    /// class.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint Initialize(uint controlRf);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint Execute(int command, IntPtr parameters, IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint Free();
}
