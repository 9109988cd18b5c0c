/*
 * Tests the PACE and secure-messaging client against SimChip, an in-memory chip whose Send answers
 * each APDU as a (status hex, data) pair, the transport IcaoPace takes. IcaoPace.ReadDg2 or
 * Establish drives the whole exchange through that delegate, and the chip records the protocol OID
 * and parameter id the terminal chose so the tests can check the choice. Between APDUs the chip
 * keeps the nonce, mapped generator, both ephemeral keys, session keys and send sequence counter,
 * so commands must come in protocol order. The last test checks Dg06Decoder's two modes on their
 * own.
 */
extern alias DalviVia;
using System.Security.Cryptography;
using System.Text;
using DalviVia::DALVALIX.CT700;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Xunit;

namespace Tests.CT700;

// A simulated eMRTD chip (ICAO 9303-11), the transport handed to IcaoPace: EF.CardAccess by SFI, PACE-ECDH-GM with
// the CAN on brainpoolP256r1 (AES-128 or AES-256 as the terminal picks), then AES secure messaging for SELECT and READ BINARY.
// Its DG2 is 5 x 208 bytes long: the read that ends it meets the end of the file (6B00).
sealed class SimChip
{
    public byte[] CardAccess = PaceInfos(("0.4.0.127.0.7.2.2.4.2.2", 13));
    /// <summary>
    /// Tag 0x75, then long-form length 0x82 0x040C = 1036 content bytes, so the file is 4 + 1036 =
    /// 1040 bytes: five full 208-byte reads.
    /// </summary>
    public readonly byte[] Dg2 = [0x75, 0x82, 0x04, 0x0C, .. Enumerable.Range(0, 1036).Select(i => (byte)(i * 7))];
    /// <summary>
    /// Oid and ParameterId are written by MSE:Set AT; BadMac corrupts every later response MAC.
    /// </summary>
    public string Can = "123456", Oid; public int ParameterId; public bool BadMac;
    readonly SecureRandom rnd = new();
    readonly Org.BouncyCastle.Asn1.X9.X9ECParameters ec = TeleTrusTNamedCurves.GetByName("brainpoolP256r1");
    /// <summary>
    /// ssc is the 16-byte big-endian send sequence counter, zeroed again whenever session keys are
    /// derived.
    /// </summary>
    byte[] nonce, pcdEph, chipEph, kEnc, kMac, file, ssc = new byte[16];
    Org.BouncyCastle.Math.EC.ECPoint g;

    /// <summary>
    /// Each entry becomes SEQUENCE { OID, INTEGER 2, INTEGER parameter id }, all in one DER SET,
    /// which the terminal reads back as EF.CardAccess.
    /// </summary>
    public static byte[] PaceInfos(params (string Oid, int Param)[] infos) =>
        new DerSet(infos.Select(i => (Asn1Encodable)new DerSequence(new DerObjectIdentifier(i.Oid), new DerInteger(2), new DerInteger(i.Param))).ToArray()).GetEncoded();

    public (string, byte[]) Send(byte[] a)
    {
        if (a[0] == 0x0C) return Secure(a);
        // READ BINARY with P1 0x9C addresses the file by short identifier; the whole of CardAccess
        // comes back whatever P2 or Le say.
        if (a[1] == 0xB0 && a[2] == 0x9C) return ("9000", CardAccess);
        if (a[1] != 0x22 && a[1] != 0x86) return ("6A82", []);
        // Lc is a[4] with the data from a[5]: only short APDUs are parsed.
        var d = Tlvs(a.AsSpan(5, a[4]).ToArray());
        // The value under tag 0x80 is wrapped back into a DER OID (tag 6 plus length) to get its
        // dotted form; tag 0x84 gives the parameter id.
        if (a[1] == 0x22) { Oid = ((DerObjectIdentifier)Asn1Object.FromByteArray([6, (byte)d[0x80].Length, .. d[0x80]])).Id; ParameterId = d[0x84][0]; return ("9000", []); }
        // An OID ending in .2 gives 16-byte keys (SHA-1 KDF), any other 32 (SHA-256). sk is fresh
        // on every General Authenticate, so the mapping key and the ephemeral key are different
        // scalars.
        int keyLen = Oid.EndsWith(".2") ? 16 : 32; var inner = Tlvs(d[0x7C]); var sk = new BigInteger(255, rnd);
        if (inner.Count == 0)
        {
            // Step 1: a random nonce encrypted under the CAN-derived key (counter 3) with AES-CBC
            // and a zero IV; a wrong CAN makes the terminal decrypt a different nonce.
            nonce = rnd.GenerateSeed(16);
            return ("9000", Tlv(0x7C, Tlv(0x80, Aes(Kdf(Encoding.ASCII.GetBytes(Can), 3, keyLen), new byte[16], nonce, true))));
        }
        if (inner.TryGetValue(0x81, out var pcdMap))
        {
            // Generic mapping: G' = nonce·G + sk·(terminal mapping key), while sk·G goes back
            // under tag 0x82.
            g = ec.G.Multiply(new BigInteger(1, nonce)).Add(ec.Curve.DecodePoint(pcdMap).Multiply(sk)).Normalize();
            return ("9000", Tlv(0x7C, Tlv(0x82, ec.G.Multiply(sk).GetEncoded(false))));
        }
        if (inner.TryGetValue(0x83, out var eph))
        {
            // The chip's ephemeral key lies on G'; the shared secret is the x coordinate of sk
            // times the terminal's key, and counters 1 and 2 give kEnc and kMac.
            pcdEph = eph; chipEph = g.Multiply(sk).GetEncoded(false);
            var shared = ec.Curve.DecodePoint(pcdEph).Multiply(sk).Normalize().AffineXCoord.GetEncoded();
            kEnc = Kdf(shared, 1, keyLen); kMac = Kdf(shared, 2, keyLen); ssc = new byte[16];
            return ("9000", Tlv(0x7C, Tlv(0x84, chipEph)));
        }
        // With a wrong CAN the generators differ, so the terminal's token cannot match and the
        // chip answers 6300 here.
        if (!inner[0x85].SequenceEqual(Token(chipEph))) return ("6300", []);
        return ("9000", Tlv(0x7C, Tlv(0x86, Token(pcdEph))));
    }

    (string, byte[]) Secure(byte[] a)
    {
        // The counter goes up once before checking the command and again before building the
        // response, so each exchange uses two values.
        Inc(); var d = Tlvs(a.AsSpan(5, a[4]).ToArray());
        byte[] do87 = d.TryGetValue(0x87, out var e) ? Tlv(0x87, e) : [], do97 = d.TryGetValue(0x97, out var le) ? Tlv(0x97, le) : [];
        // The command MAC covers ssc, the padded 4-byte header (CLA 0x0C included), then DO 0x87
        // and DO 0x97 as sent; a mismatch answers 6988.
        if (!d[0x8E].SequenceEqual(Mac([.. ssc, .. Pad(a.AsSpan(0, 4).ToArray()), .. do87, .. do97]))) return ("6988", []);
        // The IV is ssc encrypted under kEnc; the first byte of DO 0x87 is the padding indicator
        // and is skipped.
        var data = e is null ? [] : Unpad(Aes(kEnc, Aes(kEnc, new byte[16], ssc, true), e.AsSpan(1).ToArray(), false));
        string sw = "9000"; byte[] resp = [];
        if (a[1] == 0xA4 && a[2] == 0x04) sw = Convert.ToHexString(data) == "A0000002471001" ? "9000" : "6A82";
        else if (a[1] == 0xA4) { file = Convert.ToHexString(data) == "0102" ? Dg2 : null; sw = file is null ? "6A82" : "9000"; }
        else
        {
            // Offset is P1P2, Le 0 means 256. Offset 832 with Le 208 returns bytes 832-1039 with
            // 9000; offset 1040 then gives 6B00, and a read running past the end returns what is
            // left with 6282.
            int off = a[2] << 8 | a[3], n = le[0] == 0 ? 256 : le[0];
            resp = off < file.Length ? file.AsSpan(off, Math.Min(n, file.Length - off)).ToArray() : [];
            sw = off >= file.Length ? "6B00" : resp.Length < n ? "6282" : "9000";
        }
        Inc();
        byte[] r87 = resp.Length == 0 ? [] : Tlv(0x87, [1, .. Aes(kEnc, Aes(kEnc, new byte[16], ssc, true), Pad(resp), true)]), r99 = Tlv(0x99, Convert.FromHexString(sw));
        var mac = Mac([.. ssc, .. r87, .. r99]); if (BadMac) mac[0] ^= 1;
        // 6282 is reported outside as 9000, so the terminal only sees that warning in DO 0x99.
        return (sw == "9000" || sw == "6282" ? "9000" : sw, [.. r87, .. r99, .. Tlv(0x8E, mac)]);
    }

    /// <summary>
    /// Token: an unpadded MAC over a 0x7F49 object holding the protocol OID and the other side's
    /// point under tag 0x86.
    /// </summary>
    byte[] Token(byte[] point) => Mac(Tlv(0x7F49, [.. new DerObjectIdentifier(Oid).GetEncoded(), .. Tlv(0x86, point)]), false);
    /// <summary>
    /// AES-CMAC under kMac, cut to its first 8 bytes.
    /// </summary>
    byte[] Mac(byte[] m, bool pad = true) { var c = new CMac(new AesEngine()); c.Init(new KeyParameter(kMac)); var p = pad ? Pad(m) : m; c.BlockUpdate(p, 0, p.Length); var o = new byte[16]; c.DoFinal(o, 0); return o.AsSpan(0, 8).ToArray(); }
    void Inc() { for (int i = 15; i >= 0 && ++ssc[i] == 0; i--) { } }
    /// <summary>
    /// Hash of the secret followed by the 32-bit big-endian counter, truncated to the key length.
    /// </summary>
    static byte[] Kdf(byte[] k, int c, int len) { byte[] m = [.. k, 0, 0, 0, (byte)c]; return (len == 16 ? SHA1.Create().ComputeHash(m) : SHA256.Create().ComputeHash(m)).AsSpan(0, len).ToArray(); }
    static byte[] Aes(byte[] key, byte[] iv, byte[] data, bool enc)
    {
        using var aes = System.Security.Cryptography.Aes.Create(); aes.Key = key; aes.IV = iv; aes.Padding = PaddingMode.None;
        using var t = enc ? aes.CreateEncryptor() : aes.CreateDecryptor(); return t.TransformFinalBlock(data, 0, data.Length);
    }
    /// <summary>
    /// Always adds 0x80 then zeros to the next 16-byte boundary: 4 bytes become 16, 16 bytes become
    /// 32.
    /// </summary>
    static byte[] Pad(byte[] b) => [.. b, 0x80, .. new byte[15 - b.Length % 16]];
    static byte[] Unpad(byte[] b) => b.AsSpan(0, Array.LastIndexOf(b, (byte)0x80)).ToArray();
    /// <summary>
    /// Tags above 0xFF are written high byte first; lengths 128 to 255 take the 0x81 form.
    /// </summary>
    static byte[] Tlv(int tag, byte[] v) => [.. (tag > 0xFF ? new[] { (byte)(tag >> 8) } : []), (byte)tag, .. v.Length < 0x80 ? new[] { (byte)v.Length } : [0x81, (byte)v.Length], .. v];
    static Dictionary<int, byte[]> Tlvs(byte[] b)
    {
        var r = new Dictionary<int, byte[]>();
        // Only one-byte tags are read; a repeated tag keeps its last value.
        for (int p = 0; p < b.Length;) { int t = b[p++], l = b[p++]; if (l == 0x81) l = b[p++]; r[t] = b.AsSpan(p, l).ToArray(); p += l; }
        return r;
    }
}

public class IcaoPaceTests
{
    static readonly byte[] Can = Encoding.ASCII.GetBytes("123456");

    [Fact]
    public void RightCanReadsDg2OverPace()
    {
        var chip = new SimChip();
        Assert.Equal(chip.Dg2, IcaoPace.ReadDg2(chip.Send, Can));
        Assert.Equal(("0.4.0.127.0.7.2.2.4.2.2", 13), (chip.Oid, chip.ParameterId));
    }

    [Fact]
    public void WrongCanIsRefusedAtMutualAuthentication()
    {
        var e = Assert.Throws<InvalidOperationException>(() => IcaoPace.ReadDg2(new SimChip().Send, Encoding.ASCII.GetBytes("123457")));
        Assert.Contains("INS=86 returned SW=6300", e.Message);
    }

    [Fact]
    public void SelectPaceInfoTakesTheGmAesEntryWithAKnownCurve()
    {
        // DH-GM, ECDH-IM, ECDH-GM-3DES, ECDH-GM-AES on a reserved parameter id, a Chip Authentication info, then the runnable ECDH-GM-AES-256
        var chip = new SimChip { CardAccess = SimChip.PaceInfos(("0.4.0.127.0.7.2.2.4.1.2", 0), ("0.4.0.127.0.7.2.2.4.4.2", 13), ("0.4.0.127.0.7.2.2.4.2.1", 13),
            ("0.4.0.127.0.7.2.2.4.2.2", 5), ("0.4.0.127.0.7.2.2.3.2.4", 1), ("0.4.0.127.0.7.2.2.4.2.4", 13)) };
        // Only the last entry is generic-mapping ECDH with AES and parameter id 13, so it is the
        // one recorded.
        Assert.Equal(chip.Dg2, IcaoPace.ReadDg2(chip.Send, Can));
        Assert.Equal(("0.4.0.127.0.7.2.2.4.2.4", 13), (chip.Oid, chip.ParameterId));
        chip.CardAccess = SimChip.PaceInfos(("0.4.0.127.0.7.2.2.4.2.1", 13));
        Assert.Throws<NotSupportedException>(() => IcaoPace.ReadDg2(chip.Send, Can));
    }

    [Fact]
    public void SecureMessagingReadsTheProtectedStatusAndRefusesABadMac()
    {
        var chip = new SimChip();
        using var pace = IcaoPace.Establish(chip.Send, Can);
        // Selecting file 0105 fails inside secure messaging; the status returned is the one
        // carried in DO 0x99.
        Assert.Equal("6A82", pace.Transmit(Convert.FromHexString("00A4020C020105")).Sw);
        chip.BadMac = true;
        var e = Assert.Throws<InvalidOperationException>(() => pace.Transmit(Convert.FromHexString("00A4040C07A0000002471001")));
        Assert.Contains("MAC mismatch", e.Message);
    }

    [Theory]
    [InlineData("662330210C054D617269611E0E0049006F006E00650073006300758008506C6F6965737469", "BER_TLV", "Maria|Ionescu|Ploiesti")]
    [InlineData("", "FALLBACK_TEXT_SCAN+UTF8_RUNS", "Str. Lungă 12, Brașov")]
    public void Dg06DecoderFindsTheTexts(string hex, string mode, string texts)
    {
        // An empty hex string feeds the expected text itself as UTF-8 with no TLV structure,
        // forcing the fallback scan.
        var r = Dg06Decoder.Decode(hex.Length > 0 ? Convert.FromHexString(hex) : Encoding.UTF8.GetBytes(texts));
        Assert.Equal(mode, r.Mode);
        Assert.Equal(texts.Split('|'), r.Texts);   // no UTF-16 misreading of a text already read
    }
}
