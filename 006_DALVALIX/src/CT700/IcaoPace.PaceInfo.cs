using Org.BouncyCastle.Asn1;

namespace DALVALIX.CT700;

internal sealed partial class IcaoPace
{
    // id-PACE-ECDH-GM-AES-CBC-CMAC-128/192/256 (ICAO 9303-11 / BSI TR-03110): the mapping and cipher this class runs.
    private const string PaceEcdhGmAes = "0.4.0.127.0.7.2.2.4.2.";

    // EF.CardAccess is a SET OF SecurityInfo; a PACEInfo is SEQUENCE { protocol OID, version INTEGER, parameterId INTEGER OPTIONAL }.
    // Picks the first PACEInfo with ECDH generic mapping, AES and a standardized curve this class knows.
    private static PaceInfo SelectPaceInfo(byte[] cardAccess)
    {
        var set = Asn1Set.GetInstance(new Asn1InputStream(cardAccess).ReadObject());
        var seen = new List<string>();
        foreach (Asn1Encodable entry in set)
        {
            if (entry.ToAsn1Object() is not Asn1Sequence seq || seq.Count < 2 || seq[0] is not DerObjectIdentifier oid || !oid.Id.StartsWith("0.4.0.127.0.7.2.2.4.")) continue;
            int parameterId = seq.Count > 2 && seq[2] is DerInteger p ? p.Value.IntValue : -1;
            seen.Add($"{oid.Id}/{parameterId}");
            int keySize = oid.Id.StartsWith(PaceEcdhGmAes) ? oid.Id.Substring(PaceEcdhGmAes.Length) switch { "2" => 16, "3" => 24, "4" => 32, _ => 0 } : 0;
            if (keySize == 0 || !SupportedCurve(parameterId)) continue;
            Console.WriteLine($"PACE.CARDACCESS.PACEINFO={string.Join(",", seen)}; SELECTED={oid.Id}");
            return new PaceInfo(oid.Id, parameterId, oid.GetDerEncoded(), keySize);
        }
        throw new NotSupportedException($"EF.CardAccess has no PACE-ECDH-GM-AES entry with a supported curve (PACEInfo: {(seen.Count == 0 ? "none" : string.Join(",", seen))})");
    }
}
