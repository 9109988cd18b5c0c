/*
 * Pulls readable text out of a byte buffer by walking it as nested BER tag-length-value data and,
 * when that yields no text, scanning it for runs of printable bytes. Decode drives ParseTlv, which
 * recurses into constructed values and into likely-wrapped primitives, calling TryText on payloads
 * that may hold text. The texts and shape lists are shared accumulators passed down every call.
 * Results are filtered again by LooksHumanReadable, deduplicated ordinally, and the shape summary
 * is capped at 50 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DALVALIX.CT700;

/// <summary>Decodes printable DG6 text candidates.</summary>
internal static class Dg06Decoder {
    /// <summary>
    /// Encoders that throw on invalid bytes make a wrong decoding fail with
    /// DecoderFallbackException, which TryText swallows, instead of yielding replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly UnicodeEncoding Utf16Be = new(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true);
    private static readonly UnicodeEncoding Utf16Le = new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);
    internal sealed record Result(string Structure, string Mode, List<string> Texts);

    internal static Result Decode(byte[] data) {
        var texts = new List<string>();
        var shape = new List<string>();
        // The mode is BER_TLV only if the whole buffer parses exactly to its end; texts gathered
        // before a failed parse are still kept.
        var mode = ParseTlv(data, 0, data.Length, 0, texts, shape) ? "BER_TLV" : "FALLBACK_TEXT_SCAN";
        if (texts.Count == 0) { ScanTextRuns(data, texts); if (texts.Count > 0) mode += "+UTF8_RUNS"; }
        var keep = texts.Where(LooksHumanReadable).Distinct(StringComparer.Ordinal).ToList();
        var structure = shape.Count > 0 ? string.Join(" ", shape.Take(50)) : "not-a-recognized-TLV";
        return new Result(structure, mode, keep);
    }

    private static bool ParseTlv(byte[] bytes, int begin, int end, int depth, List<string> texts, List<string> shape) {
        // The depth limit of 12 and the limit of 100 elements per level bound the work spent on
        // deeply nested or endless input.
        if (depth > 12 || begin >= end || end > bytes.Length) return false;
        int offset = begin; int iterations = 0;
        while (offset < end) {
            if (++iterations > 100) return false;
            int tagStart = offset, first = bytes[offset++];
            // High-tag-number form: subsequent tag bytes continue while bit 0x80 is set, with at
            // most 4 allowed.
            if ((first & 0x1f) == 0x1f) { int tagByte = 0; while (true) { if (offset >= end || ++tagByte > 4) return false; if ((bytes[offset++] & 0x80) == 0) break; } }
            if (offset >= end) return false;
            int lengthByte = bytes[offset++]; long length;
            if (lengthByte < 0x80) length = lengthByte;
            else {
                // Long form: the low 7 bits give the count of length bytes, so 0x82 0x01 0x00
                // means length 256; count 0 (indefinite length) and counts over 4 are rejected.
                int bytesCount = lengthByte & 0x7f; if (bytesCount == 0 || bytesCount > 4 || offset + bytesCount > end) return false;
                length = 0; for (int i = 0; i < bytesCount; i++) length = (length << 8) | bytes[offset++];
            }
            if (length < 0 || length > end - offset) return false;
            int valueStart = offset, valueEnd = offset + (int)length;
            var tagHex = Convert.ToHexString(bytes.AsSpan(tagStart, valueStart - tagStart));
            if (shape.Count < 50) shape.Add($"[d{depth}:T{tagHex}:L{length}]");
            var tagClass = first & 0xc0; bool construct = (first & 0x20) != 0;
            if (construct) {
                if (!ParseTlv(bytes, valueStart, valueEnd, depth + 1, texts, shape)) TryText(bytes, valueStart, (int)length, 0, texts);
            } else {
                int tagNumber = first & 0x1f;
                // Universal string types: UTF8String, Numeric, Printable, T61, IA5, Visible,
                // General, UniversalString and BMPString.
                bool universalNamed = tagClass == 0 && tagNumber is 12 or 18 or 19 or 20 or 22 or 26 or 27 or 28 or 30;
                if (universalNamed || tagClass == 0x80) TryText(bytes, valueStart, (int)length, first, texts);
                // OCTET STRING and context-class primitives of 3 or more bytes may wrap encoded
                // TLV, so they are parsed, with text decoding as the fallback.
                if (first == 0x04 || (tagClass == 0x80 && length >= 3)) {
                    if (!ParseTlv(bytes, valueStart, valueEnd, depth + 1, texts, shape)) TryText(bytes, valueStart, (int)length, first, texts);
                }
            }
            offset = valueEnd;
        }
        // True only when the last element ends exactly at the range end.
        return offset == end;
    }
    private static void TryText(byte[] data, int offset, int length, int tag, List<string> found) {
        if (length is < 3 or > 4096) return;
        int before = found.Count;
        try {
            // BMPString decodes as UTF-16BE and UniversalString as UTF-32BE; every other tag,
            // including the 0 that callers pass for untagged data, decodes as UTF-8.
            string text = (tag & 0x1f) switch { 30 when (tag & 0xc0) == 0 => Utf16Be.GetString(data, offset, length), 28 when (tag & 0xc0) == 0 => new UTF32Encoding(true, false, true).GetString(data, offset, length), _ => Utf8.GetString(data, offset, length) };
            if (LooksHumanReadable(text)) found.Add(text.Trim('\0', ' ', '\t', '\r', '\n'));
        } catch (DecoderFallbackException) {}
        // If nothing was added, even lengths of 8 or more are retried as UTF-16 in both byte
        // orders.
        if (found.Count == before && length % 2 == 0 && length >= 8) foreach (var encoding in new[] { Utf16Be, Utf16Le }) {
            try { var text = encoding.GetString(data, offset, length); if (LooksHumanReadable(text)) found.Add(text.Trim('\0', ' ', '\t', '\r', '\n')); } catch (DecoderFallbackException) {}
        }
    }
    private static bool LooksHumanReadable(string value) {
        var text = value.Trim('\0', ' ', '\t', '\r', '\n');
        if (text.Length < 3 || !text.Any(char.IsLetter)) return false;
        int ordinary = 0;
        foreach (var ch in text) { if (char.IsControl(ch) || ch == '\uFFFD' || ch == '\0') return false; if (char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch) || ",.-/\\#;:()'\"".Contains(ch)) ordinary++; }
        // At least 85% of characters must be ordinary, so a 20-character text needs 17.
        return ordinary * 100 >= text.Length * 85;
    }
    private static void ScanTextRuns(byte[] data, List<string> found) {
        int start = -1;
        for (int i = 0; i < data.Length; i++) {
            // Bytes of 0x80 and above count as printable so multibyte UTF-8 sequences stay inside
            // one run.
            byte b = data[i]; bool printable = (b is >= 32 and <= 126) || b >= 0x80;
            if (printable && start < 0) { start = i; continue; }
            if (!printable && start >= 0) { Keep(i); start = -1; }
        }
        if (start >= 0) Keep(data.Length);
        void Keep(int end) {
            if (start < 0 || end - start < 4) return;
            TryText(data, start, end - start, 0, found);
        }
    }
}
