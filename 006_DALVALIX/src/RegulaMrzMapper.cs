/*
 * Copies machine-readable-zone text fields from Regula XML onto an existing MainForm.ID, matching
 * fields by their FieldType code. Apply reads the files and hands their text to ApplyXml, which
 * builds a code-to-value lookup and then fills names, countries, series and number, CNP, dates and
 * document type. Dates go through TryParseMrzDate, which uses a CNP that passes IsValidRomanianCnp
 * to fix the birth century when it can. An optional document-type XML supplies a DocumentName that
 * helps classify the document.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DALVALIX
{
    /// <summary>Maps Regula DotMRZ XML data to the existing ID object.</summary>
    internal static class RegulaMrzMapper
    {
        /// <summary>
        /// A missing MRZ file throws, but a missing or absent document-type file is passed on as
        /// null and only weakens type detection.
        /// </summary>
        public static void Apply(MainForm.ID target, string mrzXmlPath, string documentTypeXmlPath = null) {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (!File.Exists(mrzXmlPath)) throw new FileNotFoundException("Fișierul MRZ lipsește", mrzXmlPath);
            ApplyXml(target, File.ReadAllText(mrzXmlPath),
                documentTypeXmlPath is not null && File.Exists(documentTypeXmlPath) ? File.ReadAllText(documentTypeXmlPath) : null);
        }
        public static void ApplyXml(MainForm.ID target, string mrzXml, string documentTypeXml = null) {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (string.IsNullOrWhiteSpace(mrzXml)) throw new ArgumentException("MRZ XML gol", nameof(mrzXml));
            // Fields with blank Buf_Text are dropped before grouping. For a repeated FieldType the
            // first non-blank value wins, and a missing FieldType becomes the "" key.
            var fields = XDocument.Parse(mrzXml).Descendants("Document_Text_Data_Field")
                .Select(e => new { Type = (string)e.Element("FieldType"), Name = ((string)e.Element("FieldName") ?? "").Trim(), Value = ((string)e.Element("Buf_Text") ?? "").Trim() })
                .Where(x => !string.IsNullOrWhiteSpace(x.Value))
                .GroupBy(x => x.Type ?? "", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);
            // Absent codes yield "" rather than null, so the later Length, StartsWith and
            // Substring calls are safe to make.
            string Get(string code) => fields.TryGetValue(code, out var v) ? v : "";
            // Țara și naționalitatea cu numele din countrycodes.dat (ambele cititoare), codul când lipsește.
            string Country(string code) => Program.country != null && Program.country.TryGetValue(code, out string name) ? name : code;
            target.Numele = Get("8"); target.Prenumele = Get("9"); target.Nationalitatea = Country(Get("26")); target.Tara = Country(Get("1")); target.Sex = Get("12");
            string rawDocNumber = Get("2");
            // The series is split off only for types starting with "I" whose number begins with
            // two letters, so "AB123456" gives series "AB" and number "123456".
            if (Get("0").StartsWith("I", StringComparison.OrdinalIgnoreCase) && rawDocNumber.Length >= 3 && char.IsLetter(rawDocNumber[0]) && char.IsLetter(rawDocNumber[1]))
            {
                target.ID_Seria = rawDocNumber[..2];
                target.ID_Nr = rawDocNumber[2..];
            }
            else
            {
                target.ID_Seria = "";
                target.ID_Nr = rawDocNumber;
            }
            string cnp = Get("7");
            bool validCnp = IsValidRomanianCnp(cnp);
            // A CNP that fails the checksum is cleared rather than copied.
            target.CNP = validCnp ? cnp : "";
            if (!validCnp && cnp.Length != 0) Console.WriteLine("REGULA MRZ: CNP cu checksum invalid; nu este transferat.");
            // Age subtracts one when this year's birthday has not yet come. A failed parse leaves
            // the earlier birth date and age unchanged.
            if (TryParseMrzDate(Get("5"), true, cnp, out var birth)) { target.Data_Nasterii = birth; var now = DateTime.Today; target.Varsta = now.Year - birth.Year - (birth.Date > now.AddYears(-(now.Year - birth.Year)) ? 1 : 0); }
            // Expired is judged against today's date only, and validity is simply its inverse.
            if (TryParseMrzDate(Get("3"), false, cnp, out var expiry)) { target.Data_Expirarii = expiry; target.Doc_Expirat = expiry.Date < DateTime.Today; target.ID_Valid = !target.Doc_Expirat; }
            string rawType = Get("0").Trim().ToUpperInvariant();
            string documentClassName = "";
            if (!string.IsNullOrWhiteSpace(documentTypeXml))
            {
                // Unparseable type XML is ignored. The first element named DocumentName is used,
                // whatever its namespace.
                try { documentClassName = XDocument.Parse(documentTypeXml).Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("DocumentName", StringComparison.OrdinalIgnoreCase))?.Value ?? ""; }
                catch (XmlException) { }
            }
            // Passport tests run first, so a type starting with "P" wins even if the class name
            // mentions an ID card.
            if (rawType.StartsWith("P") || documentClassName.Contains("Passport", StringComparison.OrdinalIgnoreCase) || documentClassName.Contains("PASAPORT", StringComparison.OrdinalIgnoreCase)) target.Tip = "PE";
            else if (rawType.StartsWith("I") || documentClassName.Contains("Id Card", StringComparison.OrdinalIgnoreCase) || documentClassName.Contains("Identity Card", StringComparison.OrdinalIgnoreCase)) target.Tip = "ID";
            else target.Tip = string.IsNullOrWhiteSpace(documentClassName) ? rawType : documentClassName;
            // For passports the whole number goes into both series and number, and both county
            // fields are cleared.
            if (target.Tip == "PE") { target.ID_Seria = rawDocNumber; target.ID_Nr = rawDocNumber; target.Jud_Nastere = ""; target.Judet = ""; }
            // Only presence flags are logged, never the personal values themselves.
            Console.WriteLine("REGULA MRZ: mapare OK; " +
                $"nume={!string.IsNullOrWhiteSpace(target.Numele)}, " +
                $"prenume={!string.IsNullOrWhiteSpace(target.Prenumele)}, " +
                $"serie/numar={!string.IsNullOrWhiteSpace(rawDocNumber)}, " +
                $"CNP_valid={validCnp}, " +
                $"data_nasterii={target.Data_Nasterii != default}, " +
                $"expirare={target.Data_Expirarii != default}, " +
                $"tip_document={!string.IsNullOrWhiteSpace(target.Tip)}");
        }
        static bool TryParseMrzDate(string yymmdd, bool isBirth, string cnp, out DateTime date) {
            date = default; if (yymmdd.Length != 6 || !yymmdd.All(char.IsDigit)) return false;
            int yy = int.Parse(yymmdd[..2]), mm = int.Parse(yymmdd.Substring(2, 2)), dd = int.Parse(yymmdd.Substring(4, 2)); int year;
            // Only a valid CNP whose first digit is below '7' fixes the century. A leading '0'
            // reaches the switch and fails.
            if (isBirth && IsValidRomanianCnp(cnp) && cnp[0] < '7')
            {
                int century = cnp[0] switch { '1' or '2' => 1900, '3' or '4' => 1800, '5' or '6' => 2000, _ => -1 }; if (century < 0) return false;
                // The CNP's birth digits must equal the MRZ date, or the date is rejected.
                if (cnp.Substring(1, 6) != yymmdd) return false; year = century + yy;
            }
            else if (isBirth)
            {
                // MRZ has no better century source. Accept a unique plausible century; ambiguity is not guessed.
                var matches = new[] { 1900 + yy, 2000 + yy }.Where(y => y <= DateTime.Today.Year && y >= DateTime.Today.Year - 120 &&
                    (y < DateTime.Today.Year || mm < DateTime.Today.Month || (mm == DateTime.Today.Month && dd <= DateTime.Today.Day))).ToArray();
                // When both 19yy and 20yy are past dates within 120 years, the date is rejected
                // rather than guessed.
                if (matches.Length != 1) return false; year = matches[0];
            }
            else
            {
                // Document expiry can be a near future date.
                int current = DateTime.Today.Year; int century = 2000 + yy; while (century < current - 20) century += 100; while (century > current + 80) century -= 100; year = century;
            }
            // Impossible dates such as month 13 or February 30 throw here and are reported as
            // failure.
            try { date = new DateTime(year, mm, dd); return true; }
            catch (ArgumentOutOfRangeException) { return false; }
        }
        /// <summary>
        /// Each of the first 12 digits is multiplied by its digit in weights and the products are
        /// summed mod 11. A remainder of 10 counts as 1, and the result must equal the 13th digit.
        /// </summary>
        static bool IsValidRomanianCnp(string cnp) { if (cnp.Length != 13 || !cnp.All(char.IsDigit)) return false; int sum = 0; const string weights = "279146358279"; for (int i = 0; i < weights.Length; i++) sum += (cnp[i] - '0') * (weights[i] - '0'); int c = sum % 11; if (c == 10) c = 1; return c == cnp[12] - '0'; }
    }
}
