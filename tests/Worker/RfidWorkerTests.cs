/*
 * Tests chip reading in the RFID worker and in DalviVia's copy of RegulaPassportRfidReader. It
 * covers chip reads from a document folder named in PASSPR40_DOCUMENT, the worker process refusing
 * to serve without a DalviVia session, and building MRZ keys from Regula XML. The MrzXml overloads
 * build the Document_MRZ_Data XML the reader takes, either as typed fields or as all lines in
 * field type 51. TryGetTd1MrzKey runs on both copies, one unaliased and one through the DalviVia
 * alias, and their keys must match.
 */
extern alias DalviVia;
using System.Diagnostics;
using System.Xml.Linq;
using DALVALIX;
using DALVALIX.Protection;
using Xunit;

namespace Tests.Worker;

/// <summary>The RFID worker (001): chip reads through the PasspR40 stand-in, host check, MRZ keys.</summary>
public class RfidWorkerTests
{
    const string Td3Line1 = "P<ROUPOPESCU<<ION<ANDREI<<<<<<<<<<<<<<<<<<<<";
    const string Td3Line2 = "0512345673ROU8503172M30010191850317401237<28";
    const string OtherTd3Line2 = "0599999992ROU8503172M3001019<<<<<<<<<<<<<<06";
    const string Td1Line1 = "IDROURX123456762900512401238<<";
    const string Td1Line2 = "9005123F3105124ROU<<<<<<<<<<<3";
    const string Td1Line3 = "IONESCU<<MARIA<ELENA<<<<<<<<<<";
    /// <summary>
    /// A small fixed byte array that the reader must hand back unchanged as the portrait, in base64
    /// and as image/jpeg.
    /// </summary>
    static readonly byte[] Jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }.Concat(new byte[80]).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();

    static string MrzXml(params (int Type, string Text)[] fields) => new XElement("Document_MRZ_Data",
        fields.Select(f => new XElement("Document_Text_Data_Field", new XElement("FieldType", f.Type), new XElement("Buf_Text", f.Text)))).ToString();

    /// <summary>
    /// All lines joined by newlines in a single field of type 51.
    /// </summary>
    static string MrzXml(params string[] lines) => MrzXml((51, string.Join("\n", lines)));

    // A document folder of the stand-in (stubs/PasspR40/README.md), named to it through PASSPR40_DOCUMENT.
    static void UseDocument(params (string Name, object Content)[] files)
    {
        // A new folder on each call; the variable names the latest, so each test calls UseDocument
        // before reading.
        var dir = Path.Combine(Path.GetTempPath(), "passpr40-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var (name, content) in files)
        {
            // byte[] content is written raw, anything else as text.
            if (content is byte[] bytes) File.WriteAllBytes(Path.Combine(dir, name), bytes);
            else File.WriteAllText(Path.Combine(dir, name), (string)content);
        }
        Environment.SetEnvironmentVariable("PASSPR40_DOCUMENT", dir);
    }

    [Theory]
    [InlineData(Td3Line2, true, "PASSPORT_CHIP")]
    [InlineData(OtherTd3Line2, false, "BAC")]
    public void ReadDg1_ReadsThePassportChipOpenedByItsMrz(string line2, bool success, string stage)
    {
        UseDocument(("dg1.txt", Td3Line1 + "\n" + Td3Line2 + "\n"), ("dg2.jpg", Jpeg));
        var result = RegulaPassportRfidReader.ReadDg1(MrzXml(Td3Line1, line2), 0);
        Assert.Equal((success, stage), (result.Success, result.Stage));
        if (!success) return;
        // Field 8 is the surname, 9 the given names, 2 the number, 5 the birth date and 3 the
        // expiry, the dates as YYMMDD.
        Assert.Equal(("POPESCU", "ION ANDREI", "051234567", "850317", "300101"),
            (result.Field(8), result.Field(9), result.Field(2), result.Field(5), result.Field(3)));
        Assert.Equal((Convert.ToBase64String(Jpeg), "image/jpeg"), (result.PortraitBase64, result.PortraitMime));
    }

    [Theory]
    [InlineData("123456", true, true, "EID_CHIP")]
    [InlineData("654321", true, true, "EID_CHIP")]   // wrong CAN: PACE again with the MRZ
    [InlineData("654321", false, false, "PACE")]
    public void ReadEidDg1_ReadsTheCeiChipThroughPace(string can, bool withMrz, bool success, string stage)
    {
        // can.txt gives the chip's CAN 123456, and dg11.txt one extra field, 17, written as
        // number=text.
        UseDocument(("dg1.txt", $"{Td1Line1}\n{Td1Line2}\n{Td1Line3}\n"), ("can.txt", "123456\n"), ("dg2.jpg", Jpeg),
            ("dg11.txt", "17=BUCURESTI SEC.1 STR. EXEMPLU NR.1\n"));
        var xml = withMrz ? MrzXml(Td1Line1, Td1Line2, Td1Line3) : MrzXml((8, "IONESCU"));
        // After the XML come null, the PIN 1234, the CAN under test and reader 0.
        var result = RegulaPassportRfidReader.ReadEidDg1(xml, null, "1234", can, 0);
        Assert.Equal((success, stage), (result.Success, result.Stage));
        if (!success) return;
        // On the card's chip, field 2 holds series and number together as RX1234567, and field 7
        // the CNP.
        Assert.Equal(("IONESCU", "MARIA ELENA", "RX1234567", "2900512401238", "310512"),
            (result.Field(8), result.Field(9), result.Field(2), result.Field(7), result.Field(3)));
        Assert.Equal("BUCURESTI SEC.1 STR. EXEMPLU NR.1", result.ExtraFields[17]);
        Assert.Equal(Convert.ToBase64String(Jpeg), result.PortraitBase64);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("4242|{0}|0123456789ABCDEF|00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF")]
    public void Worker_AnswersHostWithoutASessionFromDalviVia(string? session)
    {
        // Runs the worker executable under mono as a separate process, with its input and output
        // redirected.
        var psi = new ProcessStartInfo("mono", '"' + Path.Combine(AppContext.BaseDirectory, "DalvaLix.RegulaRFID.Worker.exe") + '"')
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        // Removed first, so a session inherited from the test's own environment can't count.
        psi.Environment.Remove(DalviViaHostSession.EnvironmentVariableName);
        if (session != null)
            psi.Environment[DalviViaHostSession.EnvironmentVariableName] = string.Format(session, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60);
        using var worker = Process.Start(psi)!;
        // One JSON request, then stdin is closed so the worker sees the end of its input.
        worker.StandardInput.WriteLine("{\"MrzXml\": \"<x/>\", \"Mode\": \"PASSPORT\", \"ReaderIndex\": 0}");
        worker.StandardInput.Close();
        var answer = worker.StandardOutput.ReadToEnd();
        worker.WaitForExit();
        // Either way the answer reports stage HOST and the process exits with code 2.
        Assert.Contains("\"Stage\":\"HOST\"", answer);
        Assert.Equal(2, worker.ExitCode);
    }

    [Theory]
    [InlineData("MRZ_String1-3", true)]
    [InlineData("MRZ_Strings", true)]
    [InlineData("separate fields", true)]
    [InlineData("two readings of line 1", true)]   // the one whose CNP checks wins
    [InlineData("no MRZ", false)]
    public void TryGetTd1MrzKey_FindsTheThreeTd1Lines(string kind, bool found)
    {
        var xml = kind switch
        {
            "MRZ_String1-3" => MrzXml((32, Td1Line1), (33, Td1Line2), (34, Td1Line3)),
            "MRZ_Strings" => MrzXml(Td1Line1, Td1Line2, Td1Line3),
            "separate fields" => MrzXml((0, Td1Line1), (0, Td1Line2), (0, Td1Line3)),
            "two readings of line 1" => MrzXml((0, Td1Line1), (0, Td1Line1[..^3] + "9<<"), (0, Td1Line2), (0, Td1Line3)),
            _ => MrzXml((8, "IONESCU"), (2, "RX1234567"))
        };
        Assert.Equal(found, RegulaPassportRfidReader.TryGetTd1MrzKey(xml, out var key));
        // The key is the three lines joined without separators, and empty when none is found.
        Assert.Equal(found ? Td1Line1 + Td1Line2 + Td1Line3 : "", key);
        Assert.Equal(found, DalviVia::DALVALIX.RegulaPassportRfidReader.TryGetTd1MrzKey(xml, out var mainKey));   // 006's copy
        Assert.Equal(key, mainKey);
    }

    // Without the MRZ lines the key is built from the fields; the composite digit leaves out sex and nationality (ICAO 9303).
    [Fact]
    public void TryGetTd1MrzKey_BuildsTheKeyFromTheIdentityFields()
    {
        var xml = MrzXml((2, "RX1234567"), (8, "IONESCU"), (9, "ION"), (5, "900512"), (3, "310512"), (12, "M"), (26, "ROU"));
        Assert.True(RegulaPassportRfidReader.TryGetTd1MrzKey(xml, out var key));
        // Built from the fields: RX1234567 with weights 7-3-1, R=27 and X=33 sums to 376, giving
        // check digit 6; 900512 gives 3 and 310512 gives 4, and missing parts are filled with <.
        Assert.Equal("IDROURX12345676<<<<<<<<<<<<<<<" + "9005123M3105124ROU<<<<<<<<<<<6" + "IONESCU<<ION<<<<<<<<<<<<<<<<<<", key);
        Assert.True(DalviVia::DALVALIX.RegulaPassportRfidReader.TryGetTd1MrzKey(xml, out var mainKey));
        Assert.Equal(key, mainKey);
    }

    // The BAC key rests on the MRZ check digits (weights 7-3-1, letters A=10...): ICAO 9303 specimen and an altered digit.
    [Theory]
    [InlineData("L898902C36UTO7408122F1204159ZE184226B<<<<<10", true)]
    [InlineData("L898902C37UTO7408122F1204159ZE184226B<<<<<10", false)]
    public void TryGetBacMrzLine_AcceptsOnlyValidCheckDigits(string line2, bool valid)
    {
        const string line1 = "P<UTOERIKSSON<<ANNA<MARIA<<<<<<<<<<<<<<<<<<<";
        // On success the key is both lines joined; an altered check digit in the document number
        // gives false and an empty line.
        Assert.Equal(valid, RegulaPassportRfidReader.TryGetBacMrzLine(MrzXml(line1, line2), out var line));
        Assert.Equal(valid ? line1 + line2 : "", line);
    }
}
