/*
 * Reads the photo data group (DG2) from an ICAO eMRTD over a contactless link by running PACE with
 * the six-digit CAN and then exchanging every command through AES secure messaging. ReadDg2 and
 * Establish check the CAN, then call Authenticate. Authenticate reads EF.CardAccess in clear, runs
 * the four General Authenticate steps (nonce, generic mapping, key agreement, token exchange) and
 * sets kEnc, kMac and the zeroed send sequence counter. After that, Transmit and ReadEmrtdDg2 send
 * commands through Protected, which increments the shared counter once per command and once per
 * response. Plain, Tlv, ParseTlv, Pad and Join are the byte-level helpers used by both phases.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;

namespace DALVALIX.CT700;

internal sealed partial class IcaoPace : IDisposable
{
    /// <summary>
    /// Sends one raw APDU and returns the status word as four uppercase hex digits (for example
    /// "9000") along with the response data.
    /// </summary>
    private readonly Func<byte[], (string Sw, byte[] Data)> transmit;
    /// <summary>
    /// Session keys stay empty until Authenticate derives them. The 16-byte counter starts at zero,
    /// and Protected increments it before both the MAC and the IV are computed.
    /// </summary>
    private byte[] kEnc = []; private byte[] kMac = []; private readonly byte[] ssc = new byte[16];
    private readonly SecureRandom random = new();
    /// <summary>
    /// KeySize is in bytes (16, 24 or 32). OidDer is the full DER encoding, including the 06 tag
    /// and the length byte.
    /// </summary>
    private sealed record PaceInfo(string Oid, int ParameterId, byte[] OidDer, int KeySize);
    /// <summary>
    /// Holds the EF.CardAccess bytes used for the last authentication, so a caller can pass them
    /// back later as knownCardAccess.
    /// </summary>
    public byte[]? CardAccessCopy { get; private set; }
    private IcaoPace(Func<byte[], (string, byte[])> send) => transmit = send;
    /// <summary>
    /// Covers the whole session in one call: the keys are wiped in finally whether the read
    /// succeeds or throws. The CAN check compares ASCII codes, so the digits must be the bytes
    /// '0'..'9', not the values 0..9.
    /// </summary>
    public static byte[] ReadDg2(Func<byte[], (string Sw, byte[] Data)> sender, byte[] can, byte[]? knownCardAccess = null, bool selectAppInClear = false)
    {
        if (can.Length != 6 || can.Any(b => b < '0' || b > '9')) throw new InvalidOperationException("CAN must consist of exactly six digits");
        var pace = new IcaoPace(sender);
        try { pace.Authenticate(can, knownCardAccess); return pace.ReadEmrtdDg2(selectAppInClear); }
        finally { pace.Dispose(); }
    }
    /// <summary>
    /// Returns an authenticated session, which the caller must dispose. The instance is disposed
    /// here only when authentication throws.
    /// </summary>
    public static IcaoPace Establish(Func<byte[], (string Sw, byte[] Data)> sender, byte[] can, byte[]? knownCardAccess = null)
    {
        if (can.Length != 6 || can.Any(b => b < '0' || b > '9')) throw new InvalidOperationException("CAN must consist of exactly six digits");
        var pace = new IcaoPace(sender);
        try { pace.Authenticate(can, knownCardAccess); return pace; }
        catch { pace.Dispose(); throw; }
    }
    /// <summary>
    /// Wipes the session keys and counter in place. After this, any call to Protected runs with the
    /// cleared keys.
    /// </summary>
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(kEnc);
        CryptographicOperations.ZeroMemory(kMac);
        Array.Clear(ssc);
    }

    /// <summary>
    /// Accepts a plain short APDU and resends it under secure messaging. The CLA byte is ignored.
    /// Length 4 is case 1, length 5 is case 2 (Le only), 5+Lc is case 3, and 6+Lc is case 4. For
    /// example, 00 B0 00 00 10 gives le=0x10 and no data. Status words come from the protected
    /// DO99, and an unprotected error status is passed back rather than thrown.
    /// </summary>
    public (string Sw, byte[] Data) Transmit(byte[] apdu)
    {
        if (apdu.Length < 4) throw new ArgumentException("APDU too short", nameof(apdu));
        byte[]? data = null; int? le = null;
        if (apdu.Length == 5) le = apdu[4];
        else if (apdu.Length > 5)
        {
            int l = apdu[4];
            if (apdu.Length == 5 + l) { data = [.. apdu.AsSpan(5, l)]; }
            else if (apdu.Length == 6 + l) { data = [.. apdu.AsSpan(5, l)]; le = apdu[^1]; }
            else throw new ArgumentException("Unsupported APDU case", nameof(apdu));
        }
        try { return Protected(apdu[1], apdu[2], apdu[3], data, le, false); }
        finally { if (data is not null) CryptographicOperations.ZeroMemory(data); }
    }

    /// <summary>
    /// A provided EF.CardAccess is used only when preferKnown is set or the card read returns
    /// nothing. If neither source is available, fixed brainpool/AES-128 parameters are assumed
    /// without being checked against the card.
    /// </summary>
    private void Authenticate(byte[] can, byte[]? knownCardAccess = null, bool preferKnown = false)
    {
        var cardAccess = preferKnown && knownCardAccess?.Length > 0 ? null : ReadCardAccess();
        if (cardAccess is null && knownCardAccess?.Length > 0) { cardAccess = (byte[])knownCardAccess.Clone(); Console.WriteLine("PACE.CARDACCESS=PROVIDED"); }
        PaceInfo paceInfo;
        if (cardAccess is not null)
        {
            CardAccessCopy = (byte[])cardAccess.Clone();
            try { paceInfo = SelectPaceInfo(cardAccess); } finally { Array.Clear(cardAccess); }
        }
        else
        {
            // EF.CardAccess unavailable: fall back to the brainpoolP256r1/AES-128 descriptor.
            paceInfo = new PaceInfo("0.4.0.127.0.7.2.2.4.2.2", 13, new DerObjectIdentifier("0.4.0.127.0.7.2.2.4.2.2").GetDerEncoded(), 16);
            Console.WriteLine("PACE.CARDACCESS=UNREADABLE; PARAMS=DEFAULT_UNVERIFIED");
        }
        Console.WriteLine($"PACE.ALGORITHM={paceInfo.Oid}; PARAMETER_ID={paceInfo.ParameterId}; AES_BITS={paceInfo.KeySize * 8}");
        // MSE:Set AT data. OidDer[2..] drops the 06 tag and the one-byte length to give the bare
        // OID value. Reference 2 under tag 83 selects the CAN as the password.
        var set = Join(Tlv(0x80, paceInfo.OidDer[2..]), Tlv(0x83, [2]), Tlv(0x84, [(byte)paceInfo.ParameterId]));
        Plain(0x00, 0x22, 0xC1, 0xA4, set);
        // Step 1 sends an empty 7C and receives the encrypted nonce in DO80. CLA 0x10 marks every
        // step except the last as chained.
        var encChallenge = GeneralAuth(0x00, [], 0x80, true);
        // K_pi is derived from the CAN with counter 3. The nonce is decrypted with an all-zero IV
        // and no padding.
        var piccenc = Kdf(can, 3, paceInfo.KeySize);
        byte[] nonce;
        try { nonce = AesCbc(piccenc, new byte[16], encChallenge, false); } finally { CryptographicOperations.ZeroMemory(piccenc); Array.Clear(encChallenge); }
        var ec = GetCurve(paceInfo.ParameterId); var n = ec.N;
        // Generic mapping: the terminal's mapping key is sk·G and the card's is peerMap. The new
        // generator is s·G + sk·peerMap, where s is the nonce reduced mod n. A point at infinity
        // is rejected.
        var sk = RandomPrivate(n); var pubMap = ec.G.Multiply(sk).Normalize().GetEncoded(false);
        var peerMapEnc = GeneralAuth(0x81, pubMap, 0x82, true);
        var peerMap = DecodePoint(ec, peerMapEnc); var s = new BigInteger(1, nonce).Mod(n);
        var mapped = ec.G.Multiply(s).Add(peerMap.Multiply(sk)).Normalize();
        if (mapped.IsInfinity) throw new InvalidOperationException("PACE invalid mapped generator");
        CryptographicOperations.ZeroMemory(nonce);
        var ephemeral = RandomPrivate(n); var ephPub = mapped.Multiply(ephemeral).Normalize().GetEncoded(false);
        var peerEphEnc = GeneralAuth(0x83, ephPub, 0x84, true);
        var peerEph = DecodePoint(ec, peerEphEnc);
        // The shared secret is only the x-coordinate, left-padded to the field byte length. For
        // brainpoolP256r1 that is (256+7)/8 = 32 bytes.
        var shared = ToFixed(peerEph.Multiply(ephemeral).Normalize().AffineXCoord.ToBigInteger(), (ec.Curve.FieldSize + 7) / 8);
        kEnc = Kdf(shared, 1, paceInfo.KeySize); kMac = Kdf(shared, 2, paceInfo.KeySize);
        CryptographicOperations.ZeroMemory(shared);
        // Each side's token is a MAC over the other side's ephemeral key. The terminal's token
        // covers peerEphEnc, and the card's expected token covers ephPub. The last step is sent
        // unchained (CLA 00).
        var pcdToken = Cmac8(kMac, AuthTokenInput(paceInfo.OidDer, peerEphEnc));
        var piccToken = GeneralAuth(0x85, pcdToken, 0x86, false);
        var expectedPiccToken = Cmac8(kMac, AuthTokenInput(paceInfo.OidDer, ephPub));
        // A mismatch at this point means the keys differ, usually because of a wrong CAN or wrong
        // parameters.
        if (!CryptographicOperations.FixedTimeEquals(piccToken, expectedPiccToken)) throw new InvalidOperationException("PACE mutual authentication token mismatch; CAN or PACE variant incorrect. No retry.");
        Array.Clear(piccToken); Array.Clear(expectedPiccToken); Array.Clear(pcdToken);
        Console.WriteLine("PACE.AUTHENTICATION=SUCCESS");
    }

    /// <summary>
    /// Works in one of two modes. With appAlreadySelected, it tries several SELECT variants in turn
    /// and accepts a DG2 only if it is longer than 1024 bytes. Otherwise, it makes a single strict
    /// attempt: SELECT the application with P2=00, SELECT EF.DG2, then read, throwing on the first
    /// rejected step.
    /// </summary>
    public byte[] ReadEmrtdDg2(bool appAlreadySelected = false, bool inApp = false)
    {
        if (appAlreadySelected)
        {
            var emrtd = Convert.FromHexString("A0000002471001"); var dg2 = Convert.FromHexString("0102");
            // Only the already secure-selected application may use DG2 P2=0C
            // in-app fallback. Root/raw selector variants are standalone attempts.
            if (inApp)
            {
                var selectDg2 = Protected(0xA4, 0x02, 0x0C, dg2, null, false).Sw;
                Console.WriteLine($"PHOTO.RF.IN_APP.DG2_SELECT=SW_{selectDg2}");
                if (selectDg2 == "9000") { var direct = ReadKnownDg2(); Console.WriteLine($"PHOTO.DG2.BYTES={direct.Length}"); if (direct.Length > 1024) return direct; Array.Clear(direct); }
            }
            // The variants are tried in order: the application with P2=0C (no FCI), then P2=00
            // with Le=0, then a MF 3F00 select followed by P2=0C. A variant that fails or returns
            // a short DG2 moves on to the next, and the short data is cleared first.
            var selectors = new[] { ("APP_0C", (byte)0x0C, false), ("APP_00", (byte)0x00, false), ("MF+APP_0C", (byte)0x0C, true) };
            foreach (var (name, p2, prefixMf) in selectors)
            {
                if (prefixMf)
                {
                    var mf = Protected(0xA4, 0x00, 0x0C, Convert.FromHexString("3F00"), null, false).Sw; Console.WriteLine($"PHOTO.RF.MF_SELECT=SW_{mf}");
                }
                var appSw = Protected(0xA4, 0x04, p2, emrtd, p2 == 0 ? 0 : null, false).Sw;
                Console.WriteLine($"PHOTO.RF.{name}=SW_{appSw}");
                if (appSw != "9000") continue;
                var dg2Sw = Protected(0xA4, 0x02, 0x0C, dg2, null, false).Sw;
                Console.WriteLine($"PHOTO.RF.{name}.DG2_SELECT=SW_{dg2Sw}");
                if (dg2Sw != "9000") continue;
                var direct = ReadKnownDg2();
                Console.WriteLine($"PHOTO.DG2.BYTES={direct.Length}");
                if (direct.Length > 1024) return direct;
                Array.Clear(direct);
            }
            throw new InvalidOperationException("RF eMRTD/DG2 SELECT rejected by card");
        }
        Console.WriteLine("PHOTO.STAGE=SM_SELECT_EMRTD");
        Console.WriteLine("PHOTO.SM_SELECT.P2=00; MODE=SINGLE_CONTROLLED_TEST");
        // Uses the default throwOnOuter, so an unprotected error status from the card throws here
        // instead of being returned.
        var app = Protected(0xA4, 0x04, 0x00, Convert.FromHexString("A0000002471001"), null).Sw;
        Console.WriteLine($"PHOTO.APP.EMRTD.SECURE_SELECT=SW_{app}");
        if (app != "9000") throw new InvalidOperationException($"PACE secure application SELECT failed SW={app}");
        Console.WriteLine("PHOTO.STAGE=SM_SELECT_DG2");
        var select = Protected(0xA4, 0x02, 0x0C, Convert.FromHexString("0102"), null).Sw;
        Console.WriteLine($"PHOTO.EF_DG2.SELECT=SW_{select}");
        if (select != "9000") throw new InvalidOperationException($"PACE secure EF.DG2 SELECT failed SW={select}");
        using var output = new MemoryStream();
        // 208 bytes per read keeps the protected response under 256 bytes: 208 pads to 224, DO87
        // then encodes as 87 81 E1 01 plus 224 bytes (228 in total), and with DO99 (4) and DO8E
        // (10) the response is 242. The 32768 limit keeps P1 below 0x80, so the offset is never
        // read as an SFI. For example, offset 416 gives P1=01 and P2=A0.
        for (int offset = 0; offset < 32768; offset += 208)
        {
            if (offset == 0) Console.WriteLine("PHOTO.STAGE=SM_READ_DG2");
            var item = Protected(0xB0, (byte)(offset >> 8), (byte)offset, null, 208, false);
            if (item.Sw is not ("9000" or "6282")) { if (item.Sw == "6B00" && output.Length > 0) break; throw new InvalidOperationException($"Secure READ BINARY returned SW={item.Sw}"); } // 6B00: offset at end of file (DG2 length a multiple of 208)
            output.Write(item.Data, 0, item.Data.Length);
            // Reading stops on 6282 (end of file before Le) or on a short chunk.
            if (item.Sw == "6282" || item.Data.Length < 208 || item.Data.Length == 0) break;
        }
        var bytes = output.ToArray();
        if (bytes.Length == 0) throw new InvalidOperationException("ICAO DG2 empty after PACE");
        Console.WriteLine($"PHOTO.DG2.BYTES={bytes.Length}");
        return bytes;
    }

    /// <summary>
    /// Same chunked read as ReadEmrtdDg2, but an error status ends the loop and returns whatever
    /// was collected, even if that is empty.
    /// </summary>
    private byte[] ReadKnownDg2()
    {
        using var output = new MemoryStream();
        for (int offset = 0; offset < 32768; offset += 208)
        {
            var item = Protected(0xB0, (byte)(offset >> 8), (byte)offset, null, 208, false);
            if (item.Sw is not ("9000" or "6282")) { Console.WriteLine($"PHOTO.RF.READ=SW_{item.Sw}"); break; }
            output.Write(item.Data, 0, item.Data.Length);
            if (item.Sw == "6282" || item.Data.Length < 208) break;
        }
        return output.ToArray();
    }

    /// <summary>
    /// Runs before secure messaging, so the commands go in clear. It first tries READ BINARY by SFI
    /// 1C (P1=0x9C, which is 0x80|0x1C), then SELECT by path 011C. Then, for each of four ways to
    /// select the MF, it tries the SFI read and then SELECT EF 011C followed by reading from offset
    /// 0. Le 00 asks for up to 256 bytes. Every status word is recorded in the logged trace.
    /// </summary>
    private byte[] ReadCardAccess()
    {
        var trace = new List<string>();
        bool Select(byte[] cmd, string label) { var r = transmit(cmd); trace.Add(label + "=" + r.Sw); Array.Clear(r.Data); return r.Sw == "9000"; }
        byte[]? Read(byte[] cmd, string label) { var r = transmit(cmd); trace.Add(label + "=" + r.Sw); if (r.Sw is "9000" or "6282" && r.Data.Length > 0) return r.Data; Array.Clear(r.Data); return null; }
        var sfi = new byte[] { 0x00, 0xB0, 0x9C, 0x00, 0x00 };
        var root = new byte[][] { new byte[]{0x00,0xA4,0x00,0x0C}, new byte[]{0x00,0xA4,0x00,0x0C,0x02,0x3F,0x00}, new byte[]{0x00,0xA4,0x00,0x00,0x02,0x3F,0x00,0x00}, new byte[]{0x00,0xA4,0x03,0x0C} };
        var path = new byte[] { 0x00, 0xA4, 0x08, 0x0C, 0x02, 0x01, 0x1C };
        var efSelect = new byte[] { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0x01, 0x1C };
        var rb = new byte[] { 0x00, 0xB0, 0x00, 0x00, 0x00 };
        var bytes = Read(sfi, "SFI");
        if (bytes is null && Select(path, "PATH")) bytes = Read(rb, "RB");
        for (int i = 0; bytes is null && i < root.Length; i++)
        {
            if (!Select(root[i], $"MF{i}")) continue;
            bytes = Read(sfi, $"SFI{i}");
            if (bytes is null && Select(efSelect, $"EF{i}")) bytes = Read(rb, $"RB{i}");
        }
        Console.WriteLine("PACE.CARDACCESS: " + string.Join("; ", trace) + (bytes is null ? "; NOT_FOUND" : "; OK"));
        // Returns null when every attempt fails. Authenticate relies on that null to fall back to
        // knownCardAccess or the defaults.
        return bytes!;
    }

    private static bool SupportedCurve(int id) => id is >= 8 and <= 18;
    /// <summary>
    /// Maps the standardized PACE parameter IDs 8–18 to named curves, looking in the TeleTrusT
    /// registry first and then the SEC registry.
    /// </summary>
    private static X9ECParameters GetCurve(int id) { string name = id switch { 8=>"secp192r1",9=>"brainpoolP192r1",10=>"secp224r1",11=>"brainpoolP224r1",12=>"secp256r1",13=>"brainpoolP256r1",14=>"brainpoolP320r1",15=>"secp384r1",16=>"brainpoolP384r1",17=>"brainpoolP512r1",18=>"secp521r1",_=>throw new NotSupportedException($"Unsupported curve parameterId={id}") }; return TeleTrusTNamedCurves.GetByName(name) ?? SecNamedCurves.GetByName(name) ?? throw new NotSupportedException($"Curve unavailable: {name}"); }
    /// <summary>
    /// Reduces mod n−1 and adds one, so the key always falls in [1, n−1] and is never zero.
    /// </summary>
    private BigInteger RandomPrivate(BigInteger n) => new BigInteger(n.BitLength, random).Mod(n.Subtract(BigInteger.One)).Add(BigInteger.One);
    /// <summary>
    /// Rejects the point at infinity and points that are not on the curve before they are used in
    /// any multiplication.
    /// </summary>
    private static Org.BouncyCastle.Math.EC.ECPoint DecodePoint(X9ECParameters ec, byte[] data) { var p = ec.Curve.DecodePoint(data).Normalize(); if (p.IsInfinity || !p.IsValid()) throw new InvalidOperationException("Invalid ICC PACE public key"); return p; }
    /// <summary>
    /// Left-pads with zeros to a fixed width. For example, a 31-byte coordinate becomes 32 bytes
    /// with a leading 00.
    /// </summary>
    private static byte[] ToFixed(BigInteger i, int len) { var b = i.ToByteArrayUnsigned(); if (b.Length > len) throw new InvalidOperationException("ECDH coordinate too long"); var r = new byte[len]; Buffer.BlockCopy(b, 0, r, len - b.Length, b.Length); return r; }

    /// <summary>
    /// Hashes the input followed by a 32-bit big-endian counter (1 = encryption, 2 = MAC, 3 =
    /// password). 16-byte keys use SHA-1 truncated to 16 bytes. Other key lengths use SHA-256
    /// truncated to keyLength.
    /// </summary>
    private static byte[] Kdf(byte[] input, int counter, int keyLength)
    {
        var buffer = Join(input, [0, 0, 0, (byte)counter]);
        var hash = keyLength == 16 ? SHA1.HashData(buffer) : SHA256.HashData(buffer);
        var result = hash[..keyLength];
        CryptographicOperations.ZeroMemory(buffer);
        CryptographicOperations.ZeroMemory(hash);
        return result;
    }
    /// <summary>
    /// No padding is applied, so data must be a whole number of 16-byte blocks. Callers pad with
    /// Pad first.
    /// </summary>
    private static byte[] AesCbc(byte[] key, byte[] iv, byte[] data, bool encrypt) { using var aes = Aes.Create(); aes.Key = key; aes.IV = iv; aes.Padding = PaddingMode.None; aes.Mode = CipherMode.CBC; using var t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor(); return t.TransformFinalBlock(data, 0, data.Length); }
    /// <summary>
    /// Encrypts one block. Secure messaging uses E(kEnc, SSC) as the CBC IV for both commands and
    /// responses.
    /// </summary>
    private static byte[] AesEcbBlock(byte[] key, byte[] block) { using var aes = Aes.Create(); aes.Key = key; aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; using var t = aes.CreateEncryptor(); return t.TransformFinalBlock(block, 0, block.Length); }
    /// <summary>
    /// AES-CMAC with the full 16-byte tag truncated to its first 8 bytes.
    /// </summary>
    private static byte[] Cmac8(byte[] key, byte[] data) { var mac = new CMac(new AesEngine()); mac.Init(new KeyParameter(key)); mac.BlockUpdate(data, 0, data.Length); var outp = new byte[16]; mac.DoFinal(outp, 0); return outp[..8]; }
    /// <summary>
    /// Builds 7F49 { 06 OID, 86 public point }, the input that both authentication tokens are MACed
    /// over.
    /// </summary>
    private static byte[] AuthTokenInput(byte[] oidDer, byte[] publicKey) => Tlv(new byte[]{0x7F,0x49}, Join(oidDer, Tlv(0x86,publicKey)));

    /// <summary>
    /// Wraps the request in 7C and sends it with Le 00. It returns the value of the first response
    /// object carrying responseTag, and throws if that object is missing or if the outer 7C is not
    /// the only element.
    /// </summary>
    private byte[] GeneralAuth(byte requestTag, byte[] content, byte responseTag, bool chaining)
    {
        // A request tag of 0 means an empty 7C body, which is used only by the first step.
        var body = requestTag == 0 ? [] : Tlv(requestTag, content);
        var response = Plain(chaining ? (byte)0x10 : (byte)0x00, 0x86, 0, 0, Tlv(0x7C, body), 0);
        var outer = ParseTlv(response); if (outer.Count != 1 || outer[0].Tag != 0x7C) throw new InvalidOperationException("PACE unexpected 7C response");
        var inner = ParseTlv(outer[0].Value); var item = inner.FirstOrDefault(t => t.Tag == responseTag) ?? throw new InvalidOperationException($"PACE expected response DO {responseTag:X2} missing");
        Array.Clear(response); return item.Value;
    }

    private byte[] Plain(byte cla, byte ins, byte p1, byte p2, byte[] data, byte? le = null)
    {
        if (data.Length > 255) throw new ArgumentOutOfRangeException(nameof(data));
        // Builds a short APDU for case 1 (no data, no Le), case 2 (Le only), or case 3/4 (data
        // with optional Le).
        byte[] apdu = data.Length == 0 && le is null ? [cla, ins, p1, p2] : data.Length == 0 ? [cla, ins, p1, p2, le!.Value] : Join([cla, ins, p1, p2, (byte)data.Length], data, le is null ? [] : [le.Value]);
        var resp = transmit(apdu);
        // 6282 is allowed only for READ BINARY, where it means the end of the file was reached.
        // Any other non-9000 status throws.
        if (resp.Sw != "9000" && !(ins == 0xB0 && resp.Sw == "6282")) throw new InvalidOperationException($"PACE/ICAO APDU INS={ins:X2} returned SW={resp.Sw}");
        return resp.Data;
    }
    private (string Sw, byte[] Data) Protected(byte ins, byte p1, byte p2, byte[]? data, int? le, bool throwOnOuter = true)
    {
        // The command header uses CLA 0C to mark secure messaging with the header included in the
        // MAC.
        var header = new byte[] { 0x0C, ins, p1, p2 }; byte[] do87 = [], do97 = [], outer;
        IncrementSsc();
        // Data is padded, encrypted with IV = E(kEnc, SSC), and prefixed with the padding
        // indicator 01 inside DO87. An Le of 0 becomes DO97 00, which asks for up to 256 bytes.
        if (data is not null && data.Length > 0) { var iv = AesEcbBlock(kEnc, ssc); var encrypted = AesCbc(kEnc, iv, Pad(data), true); do87 = Tlv(0x87, Join([1], encrypted)); }
        if (le is not null) do97 = Tlv(0x97, [(byte)le.Value]);
        // Pad always adds the 0x80 byte, so a 4-byte header pads to 16 bytes and a 16-byte input
        // pads to 32. The MAC input is SSC || padded header || DO87 || DO97, padded once more.
        var m = Pad(Join(ssc, Pad(header), do87, do97)); var do8e = Tlv(0x8E, Cmac8(kMac, m));
        var body = Join(do87, do97, do8e); if (body.Length > 255) throw new InvalidOperationException("SM command too large");
        outer = Join(header, [(byte)body.Length], body, [0]);
        var response = transmit(outer);
        CryptographicOperations.ZeroMemory(outer);
        if (response.Sw != "9000" && throwOnOuter) throw new InvalidOperationException($"Secure APDU INS={ins:X2} outer SW={response.Sw}");
        // When throwOnOuter is false, an error status without protected data is returned as-is
        // with empty data, and the counter is not incremented for a response.
        if (response.Sw != "9000" && (response.Data is null || response.Data.Length == 0)) return (response.Sw, []);
        if (response.Data is null || response.Data.Length == 0) throw new InvalidOperationException($"Secure APDU INS={ins:X2}: SW=9000 but protected response is empty (DO99/DO8E absent)");
        // The counter is incremented again before the response is checked, so each exchange
        // advances it by two. If the card and terminal counters get out of step, every later MAC
        // fails.
        IncrementSsc(); var entries = ParseTlv(response.Data);
        var status = entries.FirstOrDefault(t => t.Tag == 0x99);
        var mac = entries.FirstOrDefault(t => t.Tag == 0x8E);
        if (status is null || status.Value.Length != 2 || mac is null || mac.Value.Length != 8) throw new InvalidOperationException($"Secure APDU INS={ins:X2}: unexpected response TLV structure; bytes={response.Data.Length}; tags={string.Join(',', entries.Select(t=>$"{t.Tag:X2}"))}");
        // The response MAC covers SSC followed by every response object except DO8E, each in its
        // original encoded form, padded.
        var checkInput = Pad(Join(ssc, [.. entries.Where(t => t.Tag != 0x8E).SelectMany(t => t.Encoded)])); var expected = Cmac8(kMac, checkInput);
        if (!CryptographicOperations.FixedTimeEquals(expected, mac.Value)) throw new InvalidOperationException("Secure messaging response MAC mismatch");
        var protectedSw = $"{status.Value[0]:X2}{status.Value[1]:X2}"; byte[] plain = [];
        var enc = entries.FirstOrDefault(t => t.Tag == 0x87);
        // Encrypted response data is decrypted with IV = E(kEnc, SSC), using the
        // already-incremented counter. DO87 must start with padding indicator 01.
        if (enc is not null && enc.Value.Length > 1) { if (enc.Value[0] != 1) throw new InvalidOperationException("Unsupported SM padding indicator"); var iv = AesEcbBlock(kEnc, ssc); plain = Unpad(AesCbc(kEnc, iv, enc.Value[1..], false)); }
        Array.Clear(response.Data); return (protectedSw, plain);
    }
    /// <summary>
    /// Big-endian increment with carry. For example, a counter ending 00 FF becomes 01 00.
    /// </summary>
    private void IncrementSsc() { for (int i = ssc.Length - 1; i >= 0; i--) if (++ssc[i] != 0) break; }
    private static byte[] Pad(byte[] b) { int n=((b.Length/16)+1)*16; var r=new byte[n]; b.CopyTo(r,0); r[b.Length]=0x80; return r; }
    /// <summary>
    /// Strips trailing zeros and then requires a 0x80 byte. Input that is all zeros, or empty,
    /// throws.
    /// </summary>
    private static byte[] Unpad(byte[] b) { int i=b.Length; while(i>0 && b[i-1]==0)i--; if(i==0 || b[i-1]!=0x80) throw new InvalidOperationException("SM plaintext padding invalid"); return b[..(i-1)]; }
    private static byte[] Join(params byte[][] a) { int n=a.Sum(b=>b.Length); var r=new byte[n]; int p=0; foreach(var b in a){b.CopyTo(r,p);p+=b.Length;} return r; }
    /// <summary>
    /// BER length encoding: 0x7F is one byte, 0xE1 becomes 81 E1, and 0x1234 becomes 82 12 34.
    /// </summary>
    private static byte[] Len(int len) => len < 0x80 ? [(byte)len] : len < 0x100 ? [0x81,(byte)len] : [0x82,(byte)(len>>8),(byte)len];
    private static byte[] Tlv(byte tag, byte[] data) => Join([tag], Len(data.Length), data);
    private static byte[] Tlv(byte[] tag, byte[] data) => Join(tag, Len(data.Length), data);
    private sealed record Item(int Tag, byte[] Value, byte[] Encoded);
    /// <summary>
    /// Parses a flat list of BER TLVs. A tag whose low five bits are 1F takes exactly one more tag
    /// byte, and long lengths may use one to three bytes. Each item keeps its full encoding in
    /// Encoded so that MAC checks can reproduce the exact bytes. Any truncation throws
    /// FormatException.
    /// </summary>
    private static List<Item> ParseTlv(byte[] source)
    {
        var result = new List<Item>(); int p = 0;
        while (p < source.Length)
        {
            int start=p; int tag=source[p++]; if ((tag & 0x1F)==0x1F) { if (p>=source.Length) throw new FormatException("Truncated TLV tag"); tag=(tag<<8)|source[p++];}
            if (p>=source.Length) throw new FormatException("Truncated TLV length");
            int l=source[p++]; if ((l&0x80)!=0){int c=l&0x7F;if(c is <1 or >3 || p+c>source.Length) throw new FormatException("Invalid TLV length"); l=0; for(int i=0;i<c;i++)l=(l<<8)|source[p++];}
            if (l>source.Length-p) throw new FormatException("Truncated TLV value"); result.Add(new Item(tag, [.. source.AsSpan(p,l)], [.. source.AsSpan(start,p+l-start)])); p+=l;
        }
        return result;
    }
}
