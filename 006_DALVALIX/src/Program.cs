/*
 * Holds the application's shared static state: the scanner configuration read from settings.ini,
 * the network export settings, the license objects and flags that Main fills during startup, and
 * the single client slot used by the WebSocket echo server. Small INI helpers turn missing or
 * blank keys into fallback values. Two helpers read and delete machine-scope environment variables
 * that steer registration. ReportUnlicensedPiracyAttemptAsync builds a report from the shared
 * license objects and hands it to the protection layer. TrusaRaw keeps its dates as text and
 * parses them on demand into DateTime values.
 */
using DALVALIX.Protection;
using IniParser;
using IniParser.Model;
using GarmeRa;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZXing;

namespace DALVALIX
{
    internal static partial class Program
    {
        #region Private Methods

        /// <summary>
        /// Main installs this as the startup piracy reporter. It fills any missing public IP and
        /// hardware IDs, then writes a fixed title and a message with MAC, disk serial, IP, host
        /// name and executable path into the shared infrg object. It passes that object to the
        /// protection layer with the image file name, server link, decoder and backup-server
        /// mapping. The two lambdas defer both hash computations to the callee, which picks either
        /// the certificate-subject hash or the hash of licc.Enc.
        /// </summary>
        private static async Task ReportUnlicensedPiracyAttemptAsync()
        {
            // Any exception, including one from the send, is logged here and never reaches the
            // caller, so startup code can call this without a guard of its own.
            try
            {
                // Main's online branch may already have set PIP, so the IP is fetched only while
                // it is blank. A failed lookup stores the literal "n/a", so the message never
                // carries an empty IP.
                if (string.IsNullOrWhiteSpace(PIP))
                {
                    try { PIP = await GetPublicIpAsync(); } catch { PIP = "n/a"; }
                }

                DALVALIX.Protection.DalviViaPiracyNotify.EnsureHardwareIds(infrg, licc);
                // An IP already stored on infrg, such as the one Main copies from the local
                // license in its online path, takes precedence over the looked-up public IP.
                infrg.ipaddr = string.IsNullOrWhiteSpace(infrg.ipaddr) ? PIP : infrg.ipaddr;
                infrg.appname = "QS2000 - Piratare LICENȚĂ - program nelicențiat";
                infrg.message =
                    $"Tentativă de piratare / pornire fără licență validă ({appName}).\n" +
                    $"Destinatar: office@vendor.example\n\n" +
                    $"MAC: {infrg.macaddr}\nHDD: {infrg.hddsn}\nIP: {PIP}\n" +
                    $"Host: {Environment.MachineName}\nExe: {Environment.ProcessPath}";

                await DALVALIX.Protection.DalviViaPiracyNotify.TrySendToLicenseServersAsync(
                    infrg,
                    appName,
                    imagefile,
                    serverlink,
                    GarmeRa.Licensing.DecodeString,
                    Program.LicenseBackupServer,
                    () => licc.ComputeHash(GarmeRa.Licensing.subjectName(GarmeRa.Licensing.crtCertificate)),
                    () => licc.ComputeHash(licc.Enc));
            }
            catch (Exception ex)
            {
                DALVALIX.Protection.DalviViaPiracyNotify.Log("ReportUnlicensedPiracy: " + ex.Message);
            }
        }

        /// <summary>
        /// Passing null at Machine scope removes the variable from the machine environment. That
        /// scope is written through the registry and throws without administrative rights. Main
        /// uses this to clear the IDScann and NetLic markers once a local license file has been
        /// written.
        /// </summary>
        private static void DeleteLocalEnv(string VarName)
        {
            Environment.SetEnvironmentVariable(VarName, null, EnvironmentVariableTarget.Machine);
        }

        /// <summary>
        /// A key that is present but blank or whitespace counts as missing; for example, "Format =
        /// " with fallback "JSON" gives "JSON".
        /// </summary>
        private static string IniGet(IniData data, string section, string key, string fallback = "")
        {
            string value = data[section][key];
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// bool.TryParse recognises only "true" and "false" in any letter case, so "1" or "yes"
        /// gives the fallback.
        /// </summary>
        private static bool IniBool(IniData data, string section, string key, bool fallback = false)
        {
            return bool.TryParse(IniGet(data, section, key), out bool value) ? value : fallback;
        }

        /// <summary>
        /// Non-numeric text, or a number beyond int range, returns the fallback instead of
        /// throwing.
        /// </summary>
        private static int IniInt(IniData data, string section, string key, int fallback = 0)
        {
            return int.TryParse(IniGet(data, section, key), out int value) ? value : fallback;
        }

        /// <summary>
        /// Builds the backup license server address by inserting "2" before the first dot, so
        /// "a.b.c" becomes "a2.b.c". An address with no dot has no parts[1] and throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string LicenseBackupServer(string addr)
        {
            string[] parts = addr.Split(new[] { '.' }, 2);
            return parts[0] + "2." + parts[1];
        }

        /// <summary>
        /// Reads a machine-scope environment variable as an integer. An absent or empty variable
        /// gives 0, while non-numeric text makes Convert.ToInt32 throw FormatException. Main
        /// compares the NetLic and IDScann results with 1.
        /// </summary>
        private static int RetriveLocalEnv(string VarName)
        {
            string d = Environment.GetEnvironmentVariable(VarName, EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrEmpty(d))
            {
                string var = Convert.ToString(d);
                return Convert.ToInt32(var);
            }
            return 0;
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Scanner and export settings. ReadIniFile overwrites most of these values, and its
        /// fallbacks differ from these initializers (B1/C1 become 60 and B2/C2 become 80 when the
        /// keys are missing). The initializers therefore matter only before the first read.
        /// </summary>
        public class Config
        {
            public bool SaveScanData { get; set; } = true;
            public bool SaveScann { get; set; }
            public bool SaveImage { get; set; } = false;
            public bool AutoExport { get; set; }
            public string Folder { get; set; }
            public string Format { get; set; }
            public string FileName { get; set; }
            public string Method { get; set; }
            public string Encoding { get; set; }
            public string ComPort { get; set; }
            /// <summary>
            /// 0 means "detect automatically". ReadIniFile then calls DetectedScanner, which stores
            /// a model number, or -69 when nothing is found.
            /// </summary>
            public int ScanModel { get; set; } = 0;
            public bool SaveID { get; set; } = false;
            public string ImageFolder { get; set; }
            public bool VisibleWindows { get; set; } = true;
            public bool ShowInTray { get; set; } = false;
            public string ActivateWindow { get; set; }
            public string QuitShortcut { get; set; }
            /// <summary>
            /// Main derives these virtual key codes from ActivateWindow and QuitShortcut; for
            /// example, "F2" gives 113.
            /// </summary>
            public int ActiveWindowKeyCode { get; set; }
            public int ActiveQuitKeyCode { get; set; }
            public string[] templateNames { get; set; }
            public bool LocalLicense { get; set; } = false;
            public bool NetworkUsage { get; set; } = false;
            public bool UVScann { get; set; }
            public bool RFIDScann { get; set; }
            public bool NetLic { get; set; }
            public bool SagaC { get; set; } = false;
            public string SagaPath { get; set; }
            public string DocSAGA { get; set; }
            public bool DataGram { get; set; } = false;
            public int B1 { get; set; } = 90;
            public int C1 { get; set; } = 90;
            public int B2 { get; set; } = 50;
            public int C2 { get; set; } = 50;
            public int B3 { get; set; } = 10;
            public int C3 { get; set; } = 10;
            public bool Vatech { get; set; } = false;
            public bool DSPIR { get; set; } = false;
            public bool idocStoma { get; set; } = false;
            public bool Renteon { get; set; } = false;
        }

        /// <summary>
        /// ReadNetworkIni fills this from the encrypted netsettings.ini. wsStatus and wsPort decide
        /// whether ReadIniFile starts the WebSocket server.
        /// </summary>
        public class netSettings
        {
            public bool StatusDB { get; set; }
            public string ServerType { get; set; }
            public string Host { get; set; }
            public int Port { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string Database { get; set; }
            public string Table { get; set; }
            public string Fields { get; set; }
            public string Values { get; set; }
            public bool wsStatus { get; set; }
            public int wsPort { get; set; }
        }

        #endregion

        #region Licensing

        public const string appName = "QS2000";
        private const string imagefile = "image.dat";
        private const string localimg = "load.dat";

        #endregion

        #region Properties

        /// <summary>
        /// Base address of the license server. Main replaces it with the address decoded from
        /// image.dat, and with the LicenseBackupServer variant when that server does not answer.
        /// </summary>
        public static string serverlink = "";
        /// <summary>
        /// The only client slot of the WebSocket server. It is set when a handshake is accepted and
        /// reset to null by HandleClientConnection or by a failed send.
        /// </summary>
        public static WebSocket connectedWebSocket;
        public static bool webSocketStatus = false;
        /// <summary>
        /// True while StartWebSocketServer's accept loop runs; it both blocks a second start and
        /// serves as the loop condition.
        /// </summary>
        public static bool wsocketConection = false;

        public static string SSN = "";
        public static netSettings nS = new netSettings();
        public static bool exportWS = false;
        public static bool exportDB = false;

        public static GarmeRa.Licensing.RegData rD = new GarmeRa.Licensing.RegData();

        #endregion

        #region Fields

        public const string netFile = "netsettings.ini";
        public static string numeleScaner = string.Empty;
        public static string access = "";

        /// <summary>
        /// Only Main's successful license branches set this. While it stays false, Main returns
        /// without opening the main window.
        /// </summary>
        public static bool readytoStart = false;
        public static Config cfgScan;

        public static Dictionary<string, string> country;
        public static string SNF;
        public static FileIniDataParser parser = new FileIniDataParser();
        public static bool reloadApp = false;
        public static string serviceName;

        public static GarmeRa.Licensing.CertInfo stat2 = new GarmeRa.Licensing.CertInfo();
        /// <summary>
        /// Created once for the app name and shared by every license step and by DecodeNetworkFile
        /// and EncodeNetworkFile.
        /// </summary>
        public static GarmeRa.Licensing licc = new GarmeRa.Licensing(appName);
        public static GarmeRa.Licensing.Infrigement infrg = new GarmeRa.Licensing.Infrigement();
        public static GarmeRa.Licensing.currentStatus actual = new GarmeRa.Licensing.currentStatus();
        public static GarmeRa.Licensing.ServerMessage sm = new GarmeRa.Licensing.ServerMessage();
        /// <summary>
        /// Public IP used in license reports. Main fills it in the online path, or
        /// ReportUnlicensedPiracyAttemptAsync fills it lazily.
        /// </summary>
        public static string PIP = "";
        /// <summary>
        /// Guards the accept loop's check of connectedWebSocket.
        /// </summary>
        private static object lockObject = new object();

        #endregion

        #region Inner types
        public class TrusaProcesata
        {
            public string Seria { get; set; }
            public string Descriere { get; set; }
            public DateTime DataSterilizare { get; set; }
            public DateTime DataExpirarii { get; set; }
            public string AutoclavID { get; set; }
            public int Sarja { get; set; }
            public string IO { get; set; }
        }

        /// <summary>
        /// Keeps both date fields as text; the Parsed* properties return null instead of throwing
        /// on bad input.
        /// </summary>
        public class TrusaRaw
        {
            public string Seria { get; set; }
            public string Descriere { get; set; }
            public string DataSterilizare { get; set; }
            public string DataExpirarii { get; set; }
            public string AutoclavID { get; set; }
            public int Sarja { get; set; }
            public string IO { get; set; }
            public DateTime? ParsedSterilizare => ParseCustomDate(DataSterilizare);
            public DateTime? ParsedExpirare => ParseCustomDate(DataExpirarii);

            /// <summary>
            /// Accepts only "dd.MM.yyyy HH:mm" under the invariant culture, optionally with the
            /// word " ora " between date and time. The word is replaced by a single space before
            /// parsing, so "dd.MM.yyyy ora HH:mm" parses, while seconds, other separators or blank
            /// input give null.
            /// </summary>
            private DateTime? ParseCustomDate(string input)
            {
                if (string.IsNullOrWhiteSpace(input)) return null;
                input = input.Replace(" ora ", " ").Trim();
                if (!DateTime.TryParseExact(input, "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime result))
                    return null;
                return result;
            }
        }
        #endregion
    }
}
