/*
 * Reads the results of an electronic document chip read through the RealPassSDK: check statuses,
 * MRZ text lines and a portrait, gathered into a TorvinixEDocResult. Read first passes a component
 * guard, then fills status, MRZ and portrait in that order. Each SDK failure it catches becomes a
 * short KEY=value entry in Diagnostic rather than an exception. The portrait comes from the first
 * source that yields bytes: an image found inside DG2, the SDK's own JPEG export, or the bitmap
 * passed in. The last portrait is kept in static properties shared with AdoptWorkerPortrait and
 * reset by ClearSessionCache.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ImageMagick;
using Torvinix;

namespace DALVALIX;

/// <summary>
/// Holds one read's outcome; all flags start false and all MRZ lines start empty, so a result
/// returned early reports nothing as passed.
/// </summary>
internal sealed class TorvinixEDocResult
{
    public bool BacOk { get; set; }
    public bool PassiveAuthOk { get; set; }
    public bool Dg1Ok { get; set; }
    public bool Dg2Ok { get; set; }
    public string Mrz1 { get; set; } = string.Empty;
    public string Mrz2 { get; set; } = string.Empty;
    public string Mrz3 { get; set; } = string.Empty;
    public byte[] PortraitJpeg { get; set; }
    public string PortraitSource { get; set; } = "none";
    public string Diagnostic { get; set; } = string.Empty;

    /// <summary>
    /// Requires at least 10 characters in both of the first two lines; the third line is not
    /// required.
    /// </summary>
    public bool HasMrz => Mrz1.Length >= 10 && Mrz2.Length >= 10;
    public bool HasPortrait => PortraitJpeg is { Length: > 0 };
}

internal static class TorvinixEDoc
{
    private const int DgBufferMax = 64 * 1024;
    private const int PortraitBufferMax = 4 * 1024 * 1024;
    private const int JpegQuality = 95;

    /// <summary>
    /// Static, so the last portrait outlives each Read call; only a Read that yields a portrait,
    /// AdoptWorkerPortrait or ClearSessionCache change these.
    /// </summary>
    internal static string LastPortraitBase64 { get; private set; }
    internal static string LastPortraitMime { get; private set; }
    internal static string LastPortraitSource { get; private set; } = "none";

    internal static void ClearSessionCache()
    {
        LastPortraitBase64 = null;
        LastPortraitMime = null;
        LastPortraitSource = "none";
    }

    internal static void AdoptWorkerPortrait(byte[] dg2Jpeg)
    {
        // Null or empty input leaves the cache untouched; otherwise it overwrites any portrait
        // stored by Read.
        if (dg2Jpeg is not { Length: > 0 }) return;
        LastPortraitBase64 = Convert.ToBase64String(dg2Jpeg);
        LastPortraitMime = "image/jpeg";
        LastPortraitSource = "DG2_WORKER";
        Console.WriteLine($"TORVINIX EDOC: portret DG2 din worker ({dg2Jpeg.Length} B).");
    }

    internal static TorvinixEDocResult Read(RealPassSDK sdk, Bitmap sdkPhoto)
    {
        TorvinixEDocResult result = new TorvinixEDocResult();
        try
        {
            Protection.DalviViaComponentGuard.EnsureAuthorized("Torvinix.RealPassSDK");
        }
        catch (Exception ex)
        {
            // On a guard failure the result carries only GUARD plus the exception type name, and
            // no SDK call is made.
            result.Diagnostic = "GUARD=" + ex.GetType().Name;
            return result;
        }

        ReadStatus(sdk, result);
        ReadMrz(result);
        ReadPortrait(sdk, sdkPhoto, result);
        // Without a portrait, the previously cached portrait stays as it was.
        if (result.HasPortrait)
        {
            LastPortraitBase64 = Convert.ToBase64String(result.PortraitJpeg);
            LastPortraitMime = "image/jpeg";
            LastPortraitSource = result.PortraitSource;
        }

        // MRZ_LINII logs 3 when the third line also has 10 or more characters, 2 when only HasMrz
        // holds, and 0 otherwise.
        Console.WriteLine(
            $"TORVINIX EDOC: BAC={result.BacOk}; PA={result.PassiveAuthOk}; DG1={result.Dg1Ok}; " +
            $"DG2={result.Dg2Ok}; MRZ_LINII={(result.HasMrz ? (result.Mrz3.Length >= 10 ? 3 : 2) : 0)}; " +
            $"PORTRET={result.PortraitSource}" +
            (result.HasPortrait ? $" ({result.PortraitJpeg.Length} B)" : string.Empty) +
            (result.Diagnostic.Length > 0 ? "; " + result.Diagnostic : string.Empty));
        return result;
    }

    private static void ReadStatus(RealPassSDK sdk, TorvinixEDocResult result)
    {
        // The SDK fills this array; RP_DG1 and RP_DG2 select the entries read below.
        int[] dgStatus = new int[16];
        int bac = -1, pa = -1, aa = -1, ca = -1, ta = -1;

        try
        {
            int code = RealPassSDK.RP_eDoc_GetResult(dgStatus, ref bac, ref aa,
                ref ca, ref pa, ref ta);
            // On success the flags come from the returned values and the method stops. Any other
            // code, or a caught SDK exception, falls through to the cached RFID result on sdk.
            if (code == RealPassSDK.RP_SUCCESS)
            {
                result.BacOk = bac == RealPassSDK.RP_E_PASS_SUCCESS;
                result.PassiveAuthOk = pa == RealPassSDK.RP_E_PASS_SUCCESS;
                result.Dg1Ok = dgStatus[RealPassSDK.RP_DG1] == RealPassSDK.RP_E_PASS_SUCCESS;
                result.Dg2Ok = dgStatus[RealPassSDK.RP_DG2] == RealPassSDK.RP_E_PASS_SUCCESS;
                return;
            }
            // The code is logged in hex, e.g. a return of 255 appears as GET_RESULT=0xFF.
            result.Diagnostic = Append(result.Diagnostic, $"GET_RESULT=0x{code:X}");
        }
        catch (Exception ex) when (IsSdkFailure(ex))
        {
            result.Diagnostic = Append(result.Diagnostic, "GET_RESULT=" + ex.GetType().Name);
        }

        if (sdk == null) return;
        try
        {
            result.BacOk = sdk.m_sRFIDResult.eBAC == RealPassSDK.RFIDResult.SUCCESS;
            result.PassiveAuthOk = sdk.m_sRFIDResult.ePA == RealPassSDK.RFIDResult.SUCCESS;
            RealPassSDK.RFIDResult[] cache = sdk.m_sRFIDResult.eDGx;
            // The cache holds DG1 at index 0 and DG2 at index 1; with fewer than two entries both
            // DG flags keep their earlier values.
            if (cache != null && cache.Length > 1)
            {
                result.Dg1Ok = cache[0] == RealPassSDK.RFIDResult.SUCCESS;
                result.Dg2Ok = cache[1] == RealPassSDK.RFIDResult.SUCCESS;
            }
        }
        catch (Exception ex) when (IsSdkFailure(ex))
        {
            result.Diagnostic = Append(result.Diagnostic, "RFID_RESULT=" + ex.GetType().Name);
        }
    }

    private static void ReadMrz(TorvinixEDocResult result)
    {
        // These are 64-byte buffers that the SDK fills with NUL-padded lines; they are zeroed in
        // finally whatever the outcome.
        byte[] line1 = new byte[64];
        byte[] line2 = new byte[64];
        byte[] line3 = new byte[64];
        try
        {
            int code = RealPassSDK.RP_eDoc_GetMRZEx(line1, line2, line3);
            // On a failing code all three MRZ strings stay empty, so HasMrz is false.
            if (code != RealPassSDK.RP_SUCCESS)
            {
                result.Diagnostic = Append(result.Diagnostic, $"GET_MRZ=0x{code:X}");
                return;
            }

            result.Mrz1 = Ascii(line1);
            result.Mrz2 = Ascii(line2);
            result.Mrz3 = Ascii(line3);
        }
        catch (Exception ex) when (IsSdkFailure(ex))
        {
            result.Diagnostic = Append(result.Diagnostic, "GET_MRZ=" + ex.GetType().Name);
        }
        finally
        {
            Array.Clear(line1, 0, line1.Length);
            Array.Clear(line2, 0, line2.Length);
            Array.Clear(line3, 0, line3.Length);
        }
    }

    private static void ReadPortrait(RealPassSDK sdk, Bitmap sdkPhoto, TorvinixEDocResult result)
    {
        // DG2 = rasterul cert al foto-ului din circuitul electronic al pasaportului.
        byte[] dg2 = ReadDg2Raw(sdk, result);
        // DG2 is tried first; both the raw DG2 bytes and the extracted image are zeroed in finally
        // blocks once used.
        if (dg2 is { Length: > 0 })
        {
            try
            {
                if (TryExtractBiometricImage(dg2, out byte[] image, out string kind))
                {
                    try
                    {
                        // A null conversion falls through to the SDK image paths below, with the
                        // decode failure already noted in Diagnostic.
                        byte[] normalized = ToJpeg(image, kind, result);
                        if (normalized is { Length: > 0 })
                        {
                            result.PortraitJpeg = normalized;
                            result.PortraitSource = "DG2_" + kind.ToUpperInvariant();
                            // A usable DG2 image marks DG2 as passed even when the status read
                            // said otherwise.
                            result.Dg2Ok = true;
                            return;
                        }
                    }
                    finally
                    {
                        Array.Clear(image, 0, image.Length);
                    }
                }
                else
                {
                    // A DG2 with no known signature also falls through to the SDK paths.
                    result.Diagnostic = Append(result.Diagnostic, "DG2_NO_IMAGE_SIGNATURE");
                }
            }
            finally
            {
                Array.Clear(dg2, 0, dg2.Length);
            }
        }

        // The second source is the SDK's own JPEG export of the document photo.
        byte[] sdkJpeg = ReadSdkFaceImage(result);
        if (sdkJpeg is { Length: > 0 })
        {
            result.PortraitJpeg = sdkJpeg;
            result.PortraitSource = "SDK_E_PHOTO_JPEG";
            return;
        }

        // The last source is the caller's bitmap, encoded here at quality 95 when a GDI+ JPEG
        // encoder exists.
        if (sdkPhoto == null) return;
        try
        {
            using MemoryStream ms = new MemoryStream();
            ImageCodecInfo jpegCodec = JpegCodec();
            if (jpegCodec != null)
            {
                using EncoderParameters ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)JpegQuality);
                sdkPhoto.Save(ms, jpegCodec, ep);
            }
            else
            {
                // Without that encoder, the default JPEG settings are used.
                sdkPhoto.Save(ms, ImageFormat.Jpeg);
            }
            result.PortraitJpeg = ms.ToArray();
            result.PortraitSource = "SDK_E_PHOTO_BITMAP";
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException
            or OutOfMemoryException or IOException or InvalidOperationException)
        {
            // An encoding failure leaves PortraitJpeg null and PortraitSource at none.
            result.Diagnostic = Append(result.Diagnostic, "E_PHOTO_ENCODE=" + ex.GetType().Name);
        }
    }

    // DG2 brut: cache-ul RFID al SDK-ului (m_armsRFIDData, index 1 = DG2) sau o
    // citire directa RP_eDoc_GetData. Acceptat doar cu lungime pozitiva si nu mai
    // mare decat buffer-ul alocat.
    private static byte[] ReadDg2Raw(RealPassSDK sdk, TorvinixEDocResult result)
    {
        try
        {
            // A null sdk skips the cache and goes straight to RP_eDoc_GetData.
            MemoryStream[] cache = sdk == null ? null : sdk.m_armsRFIDData;
            if (cache is { Length: > 1 })
            {
                MemoryStream stream = cache[1];
                // A missing or empty stream, like a caught stream exception, falls back to the
                // direct read.
                if (stream != null && stream.Length > 0)
                {
                    byte[] buf = stream.ToArray();
                    if (buf.Length > 0) return buf;
                }
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or NotSupportedException
            or InvalidOperationException or OutOfMemoryException)
        {
            result.Diagnostic = Append(result.Diagnostic, "DG2_CACHE=" + ex.GetType().Name);
        }

        byte[] buffer = new byte[DgBufferMax];
        // length goes in as the buffer capacity and comes back as the byte count. Only 1 to 65536
        // is accepted; e.g. a reported 20000 yields a 20000-byte copy.
        int length = buffer.Length;
        try
        {
            int code = RealPassSDK.RP_eDoc_GetData(RealPassSDK.RP_DG2, buffer, ref length);
            if (code == RealPassSDK.RP_SUCCESS && length > 0 && length <= buffer.Length)
            {
                byte[] raw = new byte[length];
                Buffer.BlockCopy(buffer, 0, raw, 0, length);
                return raw;
            }
            // Both the return code and the reported length are logged, so a too-large or zero
            // length is visible.
            result.Diagnostic = Append(result.Diagnostic, $"DG2_GETDATA=0x{code:X}/{length}");
            return null;
        }
        catch (Exception ex) when (IsSdkFailure(ex))
        {
            result.Diagnostic = Append(result.Diagnostic, "DG2_GETDATA=" + ex.GetType().Name);
            return null;
        }
        finally
        {
            // The 64 KB working buffer is zeroed after the needed bytes have been copied out.
            Array.Clear(buffer, 0, buffer.Length);
        }
    }

    // Portretul furnizat direct de SDK: cale suplimentara cand DG2 brut lipseste
    // sau nu contine o imagine.
    private static byte[] ReadSdkFaceImage(TorvinixEDocResult result)
    {
        byte[] buffer = new byte[PortraitBufferMax];
        int length = buffer.Length;
        try
        {
            // This uses the same contract of capacity in, count out as ReadDg2Raw, here with a 4
            // MB buffer and quality 95 requested.
            int code = RealPassSDK.RP_GetImage(RealPassSDK.RP_IMG_E_PHOTO, RealPassSDK.RP_IMG_FORMAT_JPEG, buffer, ref length, JpegQuality);
            if (code == RealPassSDK.RP_SUCCESS && length > 0 && length <= buffer.Length)
            {
                byte[] raw = new byte[length];
                Buffer.BlockCopy(buffer, 0, raw, 0, length);
                return raw;
            }
            result.Diagnostic = Append(result.Diagnostic, $"E_PHOTO_GETIMAGE=0x{code:X}/{length}");
            return null;
        }
        catch (Exception ex) when (IsSdkFailure(ex))
        {
            result.Diagnostic = Append(result.Diagnostic, "E_PHOTO_GETIMAGE=" + ex.GetType().Name);
            return null;
        }
        finally
        {
            Array.Clear(buffer, 0, buffer.Length);
        }
    }

    // Cauta prima semnatura de imagine cunoscuta in DG2: JP2, codestream
    // JPEG-2000 (FF 4F FF 51), JPEG de la SOI pana la ultimul EOI, PNG.
    // Cautarea evita o analiza ASN.1 completa.
    private static bool TryExtractBiometricImage(byte[] data, out byte[] image, out string kind)
    {
        // The outputs start empty, so a false return still leaves non-null values.
        image = Array.Empty<byte>();
        kind = string.Empty;
        // Under 16 bytes nothing is searched.
        if (data.Length < 16) return false;

        // Stopping 12 bytes before the end keeps every index up to i + 11 in range. At each offset
        // the formats are tested in the order below, and the earliest matching offset wins.
        for (int i = 0; i < data.Length - 12; i++)
        {
            // JP2 — semnatura de 12 octeti 00 00 00 0C 6A 50 20 20 0D 0A 87 0A
            if (data[i] == 0x00 && data[i + 1] == 0x00 && data[i + 2] == 0x00 && data[i + 3] == 0x0C &&
                data[i + 4] == 0x6A && data[i + 5] == 0x50 && data[i + 6] == 0x20 && data[i + 7] == 0x20 &&
                data[i + 8] == 0x0D && data[i + 9] == 0x0A && data[i + 10] == 0x87 && data[i + 11] == 0x0A)
            {
                // JP2, J2K and PNG take all bytes from the signature to the end of DG2.
                image = Slice(data, i, data.Length - i);
                kind = "jp2";
                return true;
            }
            // JPEG-2000 codestream brut: SOC (FF 4F) urmat imediat de SIZ (FF 51)
            if (data[i] == 0xFF && data[i + 1] == 0x4F && data[i + 2] == 0xFF && data[i + 3] == 0x51)
            {
                image = Slice(data, i, data.Length - i);
                kind = "j2k";
                return true;
            }
            // JPEG — de la SOI pana la ultimul punct EOI
            if (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF)
            {
                int end = -1;
                // Scans backwards for the last FF D9. For example, with SOI at 20 and the last EOI
                // at 90 in 100 bytes, end is 92 and the image is 72 bytes.
                for (int j = data.Length - 2; j > i + 3; j--)
                {
                    if (data[j] == 0xFF && data[j + 1] == 0xD9) { end = j + 2; break; }
                }
                // With no EOI after the SOI, the JPEG match is dropped and the scan moves on.
                if (end > i)
                {
                    image = Slice(data, i, end - i);
                    kind = "jpeg";
                    return true;
                }
            }
            // PNG — semnatura completa de 8 octeti
            if (data[i] == 0x89 && data[i + 1] == 0x50 && data[i + 2] == 0x4E && data[i + 3] == 0x47 &&
                data[i + 4] == 0x0D && data[i + 5] == 0x0A && data[i + 6] == 0x1A && data[i + 7] == 0x0A)
            {
                image = Slice(data, i, data.Length - i);
                kind = "png";
                return true;
            }
        }
        return false;
    }

    // JPEG-ul se returneaza ca atare (copie); celelalte formate se convertesc
    // in JPEG sRGB.
    private static byte[] ToJpeg(byte[] encoded, string kind, TorvinixEDocResult result)
    {
        // The clone matters: ReadPortrait zeroes the extracted image in finally, which would wipe
        // a returned reference to it.
        if (string.Equals(kind, "jpeg", StringComparison.Ordinal)) return (byte[])encoded.Clone();

        try
        {
            using MagickImage image = new MagickImage(encoded);
            image.ColorSpace = ColorSpace.sRGB;
            image.Format = MagickFormat.Jpeg;
            image.Quality = JpegQuality;
            return image.ToByteArray();
        }
        catch (Exception ex) when (ex is MagickException or ArgumentException
            or OutOfMemoryException or InvalidOperationException)
        {
            // Failures are recorded under the kind, such as DG2_PNG_DECODE with the exception type
            // name, and null is returned.
            result.Diagnostic = Append(result.Diagnostic, "DG2_" + kind.ToUpperInvariant() +
                "_DECODE=" + ex.GetType().Name);
            return null;
        }
    }

    internal static Bitmap DecodePortrait(byte[] jpeg)
    {
        // Null or empty input gives null.
        if (jpeg is not { Length: > 0 }) return null;
        try
        {
            using MemoryStream ms = new MemoryStream(jpeg, false);
            using Bitmap bitmap = new Bitmap(ms);
            // Copying into a new Bitmap detaches the image from the stream, which GDI+ otherwise
            // needs kept open; the stream and the first bitmap are both disposed on return.
            return new Bitmap(bitmap);
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException
            or OutOfMemoryException or IOException or InvalidOperationException)
        {
            Console.WriteLine("TORVINIX EDOC DG2: decodare UI " + ex.GetType().Name);
            return null;
        }
    }

    private static byte[] Slice(byte[] data, int offset, int count)
    {
        byte[] slice = new byte[count];
        Buffer.BlockCopy(data, offset, slice, 0, count);
        return slice;
    }

    /// <summary>
    /// Returns null when no installed encoder matches the JPEG format GUID.
    /// </summary>
    private static ImageCodecInfo JpegCodec()
    {
        foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
            if (codec.FormatID == ImageFormat.Jpeg.Guid) return codec;
        return null;
    }

    // Marker strings sunt NUL-padded in buffer-ul MRZEx de 64 octeti.
    private static string Ascii(byte[] raw)
    {
        // Text ends at the first NUL, or at the buffer end if there is none, and is then trimmed;
        // e.g. ABC followed by NULs gives ABC.
        int end = Array.IndexOf(raw, (byte)0);
        if (end < 0) end = raw.Length;
        return Encoding.ASCII.GetString(raw, 0, end).Trim();
    }

    /// <summary>
    /// Joins entries with a semicolon and space, e.g. A then B gives A; B.
    /// </summary>
    private static string Append(string current, string entry) =>
        current.Length == 0 ? entry : current + "; " + entry;

    /// <summary>
    /// Used as an exception filter on SDK calls: the listed interop and argument failures become
    /// diagnostics, and any other exception propagates to the caller.
    /// </summary>
    private static bool IsSdkFailure(Exception ex) =>
        ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or
        SEHException or AccessViolationException or ArgumentException or
        InvalidOperationException or ExternalException;
}
