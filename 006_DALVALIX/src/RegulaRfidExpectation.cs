using System.Linq;
using System.Xml.Linq;

namespace DALVALIX
{
    /// <summary>
    /// Citeste din XML-ul tipului de document valoarea RFID_Presence: 0 inseamna
    /// ca documentul nu contine cip; 1 inseamna cip pe prima pagina; 2 inseamna cip pe pagina secundara.
    /// </summary>
    internal static class RegulaRfidExpectation
    {
        internal enum Status
        {
            Unknown,
            NotExpected,
            ExpectedOnFront,
            ExpectedOnBack,
        }

        internal static Status FromDocumentTypeXml(string? documentTypeXml)
        {
            if (string.IsNullOrWhiteSpace(documentTypeXml)) return Status.Unknown;

            try
            {
                XDocument document = XDocument.Parse(documentTypeXml);
                string[] values = document.Descendants()
                    .Where(x => x.Name.LocalName.Equals("RFID_Presence", StringComparison.OrdinalIgnoreCase)
                             || x.Name.LocalName.Equals("RFIDPresence", StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Value.Trim())
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Only a single distinct RFID value gives a known expectation.
                if (values.Length != 1) return Status.Unknown;
                return values[0].ToLowerInvariant() switch
                {
                    "0" or "rfpnone" => Status.NotExpected,
                    "1" or "rfpmainpage" => Status.ExpectedOnFront,
                    "2" or "rfpbackpage" => Status.ExpectedOnBack,
                    _ => Status.Unknown,
                };
            }
            catch (System.Xml.XmlException)
            {
                return Status.Unknown;
            }
        }
    }
}
