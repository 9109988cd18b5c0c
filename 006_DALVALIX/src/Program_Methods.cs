/*
 * Supplies the settings and device side of startup. ReadIniFile fills cfgScan from settings.ini
 * and falls back to DetectedScanner when no scanner model is set. For network export, it reads the
 * encrypted netsettings.ini through ReadNetworkIni and may start the WebSocket server. The
 * encrypted network file is read and written through licc only, via DecodeNetworkFile and
 * EncodeNetworkFile. ReadCountryCodes fills the country map, and StartPrintServer launches a
 * helper process for label printing.
 */
using DALVALIX.Protection;
using GarmeRa;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows.Forms;
using ZXing;
using IniParser;
using IniParser.Model;

namespace DALVALIX
{
    internal static partial class Program
    {
        #region Network & Data

        /// <summary>
        /// Sets access to the licc.Enc hash as a side effect before decoding. The decoded text is
        /// INI content that ReadNetworkIni parses in memory.
        /// </summary>
        public static string DecodeNetworkFile(string file)
        {
            access = licc.ComputeHash(licc.Enc);
            return licc.DecodeNetString(file);
        }

        /// <summary>
        /// Builds a default network INI with database and WebSocket export both off, empty
        /// connection fields and port 3306, then stores it encrypted through EncodeNetworkFile.
        /// </summary>
        public static void SaveDefaultNetworkIni()
        {
            string defaultIni = "[SERVER]\r\nStatus = False\r\nServerType = \r\nHost = \r\nPort = 3306\r\nUsername = \r\nPassword = \r\nDatabase = \r\nTable = \r\n\r\n[DATA]\r\nFIELDS = \r\nVALUES = \r\n\r\n[WS]\r\nStatus = False\r\nPort = ";
            if (Program.EncodeNetworkFile(defaultIni, Program.netFile))
            {
                MessageBox.Show("Eroare salvare date de conectare", "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Scanner Detection

        /// <summary>
        /// Enumerates Plug and Play devices through WMI and returns the first USB device whose name
        /// matches a known reader rule. It stores the model number in cfgScan, along with the COM
        /// port when the device has one; WMI enumeration order decides the winner when several
        /// readers are attached.
        /// </summary>
        public static int DetectedScanner()
        {
            using (var searcher = new System.Management.ManagementObjectSearcher(
                @"SELECT DeviceID, Description, Name, Manufacturer
          FROM Win32_PnPEntity"))
            {
                foreach (var outputScanner in searcher.Get())
                {
                    string deviceId = outputScanner["DeviceID"]?.ToString() ?? "";
                    string description = outputScanner["Description"]?.ToString() ?? "";
                    string name = outputScanner["Name"]?.ToString() ?? "";
                    string manufacturer = outputScanner["Manufacturer"]?.ToString() ?? "";

                    // Non-USB entries are skipped, so the name rules below see only USB devices.
                    if (!deviceId.Contains("USB", StringComparison.OrdinalIgnoreCase)) continue;

                    if (name.Contains("QS2000 Document Reader", StringComparison.OrdinalIgnoreCase))
                    {
                        cfgScan.ScanModel = 2;
                        return 2;
                    }

                    if (name.Contains("3M CR", StringComparison.OrdinalIgnoreCase))
                    {
                        // Model 4 needs a COM port in the device name; for example, "... (COM5)"
                        // yields ComPort "COM5". Without one, the device is not taken and the
                        // remaining rules run.
                        var match = System.Text.RegularExpressions.Regex.Match(name, @"\((COM\d+)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            cfgScan.ScanModel = 4;
                            cfgScan.ComPort = match.Groups[1].Value;
                            return 4;
                        }
                    }

                    if (name.Contains("AT9000 MK2", StringComparison.OrdinalIgnoreCase))
                    {
                        cfgScan.ScanModel = 1;
                        return 1;
                    }

                    if (name.Contains("PRMC", StringComparison.OrdinalIgnoreCase))
                    {
                        cfgScan.ScanModel = 5;
                        return 5;
                    }

                    // Model 6 needs both a vendor mark in the name, description or manufacturer,
                    // and a reader mark ("Reader" or "7027") in the name or description.
                    bool isRegula =
                        name.Contains("Regula", StringComparison.OrdinalIgnoreCase) ||
                        description.Contains("Regula", StringComparison.OrdinalIgnoreCase) ||
                        manufacturer.Contains("Regula", StringComparison.OrdinalIgnoreCase);
                    bool isRegulaProduct =
                        name.Contains("Reader", StringComparison.OrdinalIgnoreCase) ||
                        description.Contains("Reader", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("7027", StringComparison.OrdinalIgnoreCase) ||
                        description.Contains("7027", StringComparison.OrdinalIgnoreCase);
                    if (isRegula && isRegulaProduct)
                    {
                        cfgScan.ScanModel = 6;
                        cfgScan.ComPort = "N/A";
                        Console.WriteLine($"REGULA detected: {name} | {deviceId}");
                        return 6;
                    }

                    // TorvinixScanner decides from the device ID and name, and TryDetect runs
                    // before its model number is returned.
                    if (TorvinixScanner.IsRealPassDevice(deviceId, name))
                    {
                        cfgScan.ScanModel = TorvinixScanner.ScanModel;
                        cfgScan.ComPort = "N/A";
                        Console.WriteLine($"TORVINIX PnP: {name} | {deviceId}");
                        TorvinixScanner.TryDetect();
                        return TorvinixScanner.ScanModel;
                    }
                }
            }

            // Fallbacks after the USB scan: the HID check gives 3, then TorvinixScanner.TryDetect
            // is tried, and -69 means nothing was found. -69 lies outside 0..7, so ReadIniFile
            // shows its warning.
            if (SearchDesko())
            {
                cfgScan.ScanModel = 3;
                return 3;
            }

            if (TorvinixScanner.TryDetect())
            {
                cfgScan.ScanModel = TorvinixScanner.ScanModel;
                cfgScan.ComPort = "N/A";
                return TorvinixScanner.ScanModel;
            }

            return -69;
        }

        /// <summary>
        /// Returns true when any device described as HID has an ID containing a fixed device ID
        /// string; the comparison is case-sensitive.
        /// </summary>
        private static bool SearchDesko()
        {
            string deskoDeviceId = "HID\\VID_0744&PID_001D&MI_02";
            string query = "SELECT * FROM Win32_PnPEntity WHERE Description LIKE '%HID%'";
            using (var searcher = new System.Management.ManagementObjectSearcher(query))
            {
                foreach (var device in searcher.Get())
                {
                    string deviceId = device["DeviceID"]?.ToString();
                    if (deviceId.Contains(deskoDeviceId))
                        return true;
                }
            }
            return false;
        }

        #endregion

        #region License & Security

        /// <summary>
        /// Encrypts data into outputFile via licc. A non-null return from EncodeNetString is shown
        /// in a message box and reported as true; a null return is reported as false.
        /// </summary>
        public static bool EncodeNetworkFile(string data, string outputFile)
        {
            string ath = licc.EncodeNetString(data, outputFile);
            if (ath != null)
            {
                MessageBox.Show(ath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes and parses netsettings.ini into nS. Both Status keys go through bool.Parse, so a
        /// missing or blank value throws; the message is shown, and nS keeps whatever was set
        /// before the failure.
        /// </summary>
        public static void ReadNetworkIni()
        {
            try
            {
                string iniText = DecodeNetworkFile(netFile);

                var parser = new FileIniDataParser();
                IniData data = parser.Parser.Parse(iniText);

                nS.StatusDB = bool.Parse(data["SERVER"]["Status"]);
                nS.ServerType = data["SERVER"]["ServerType"];
                nS.Host = data["SERVER"]["Host"];
                // A blank Port gives 0 instead of an exception, but non-numeric text still throws
                // into the catch.
                nS.Port = data["SERVER"]["Port"] != "" ? int.Parse(data["SERVER"]["Port"]) : 0;
                nS.Username = data["SERVER"]["Username"];
                nS.Password = data["SERVER"]["Password"];
                nS.Database = data["SERVER"]["Database"];
                nS.Table = data["SERVER"]["Table"];
                nS.Fields = data["DATA"]["FIELDS"];
                nS.Values = data["DATA"]["VALUES"];
                nS.wsStatus = bool.Parse(data["WS"]["Status"]);
                nS.wsPort = data["WS"]["Port"] != "" ? int.Parse(data["WS"]["Port"]) : 0;
                serviceName = "Free";

                // The export flags mirror the file, so other code can read them without going
                // through nS.
                exportWS = nS.wsStatus;
                exportDB = nS.StatusDB;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Reloads cfgScan from an INI file. Main calls it again after each license step that
        /// rewrites settings.ini, and every call repeats scanner detection when ScanModel is 0. A
        /// missing file, or any error while reading, ends the process with exit code 0 after a
        /// message.
        /// </summary>
        public static void ReadIniFile(string filename)
        {
            if (File.Exists(filename))
            {
                IniData data = parser.ReadFile(filename);
                try
                {
                    cfgScan.SaveScann = IniBool(data, "EXPORT", "SaveScann");
                    cfgScan.AutoExport = IniBool(data, "EXPORT", "AutoExport");
                    cfgScan.Folder = IniGet(data, "EXPORT", "Folder");
                    // Format and Method are upper-cased, so "net" in the file still matches the
                    // "NET" check below.
                    cfgScan.Format = IniGet(data, "EXPORT", "Format", "JSON").ToUpperInvariant();
                    cfgScan.Method = IniGet(data, "EXPORT", "Method", "SINGLE").ToUpperInvariant();
                    cfgScan.FileName = IniGet(data, "EXPORT", "FileName", "scann");
                    cfgScan.DataGram = IniBool(data, "EXPORT", "DG");
                    cfgScan.SagaC = IniBool(data, "EXPORT", "SagaC");
                    cfgScan.SagaPath = IniGet(data, "EXPORT", "SagaCPath");
                    cfgScan.Vatech = IniBool(data, "EXPORT", "Vatech");
                    cfgScan.DSPIR = IniBool(data, "EXPORT", "DSPIR");
                    cfgScan.idocStoma = IniBool(data, "EXPORT", "idocStoma");
                    cfgScan.Renteon = IniBool(data, "EXPORT", "Renteon");

                    cfgScan.ScanModel = IniInt(data, "OPTIONS", "ScanModel");
                    cfgScan.ComPort = IniGet(data, "OPTIONS", "ComPort", "N/A");

                    if (cfgScan.ScanModel == 0)
                    {
                        cfgScan.ScanModel = DetectedScanner();
                        // When detection finds model 3 and no port is configured, COM8 is assumed.
                        if (cfgScan.ScanModel == 3 && cfgScan.ComPort == "N/A")
                        {
                            cfgScan.ComPort = "COM8";
                        }
                    }

                    if (cfgScan.ScanModel == TorvinixScanner.ScanModel)
                        TorvinixScanner.TryDetect();

                    cfgScan.RFIDScann = IniBool(data, "OPTIONS", "RFID");
                    cfgScan.UVScann = IniBool(data, "OPTIONS", "UV");
                    // Capabilities reported by the TorvinixScanner SDK override the INI, turning
                    // UV and RFID on even when the file says false.
                    if (cfgScan.ScanModel == TorvinixScanner.ScanModel)
                    {
                        if (TorvinixScanner.Info.SdkUv) cfgScan.UVScann = true;
                        if (TorvinixScanner.Info.SdkRfid) cfgScan.RFIDScann = true;
                    }
                    // Models 2 and 5 always have UV and RFID turned off, while model 1 keeps the
                    // INI values.
                    if ((cfgScan.ScanModel == 1 || cfgScan.ScanModel == 2) || cfgScan.ScanModel == 5)
                    {
                        if (cfgScan.ScanModel == 2 || cfgScan.ScanModel == 5)
                        {
                            cfgScan.UVScann = false;
                            cfgScan.RFIDScann = false;
                        }
                    }
                    // These fallbacks apply to missing or non-numeric keys and replace the Config
                    // initializers on every read.
                    cfgScan.B1 = IniInt(data, "OPTIONS", "B1", 60);
                    cfgScan.C1 = IniInt(data, "OPTIONS", "C1", 60);
                    cfgScan.B2 = IniInt(data, "OPTIONS", "B2", 80);
                    cfgScan.C2 = IniInt(data, "OPTIONS", "C2", 80);
                    cfgScan.B3 = IniInt(data, "OPTIONS", "B3", 10);
                    cfgScan.C3 = IniInt(data, "OPTIONS", "C3", 10);
                    cfgScan.SaveID = IniBool(data, "OPTIONS", "SaveID");
                    cfgScan.ImageFolder = IniGet(data, "OPTIONS", "ImageFolder");
                    cfgScan.VisibleWindows = IniBool(data, "APPLICATION", "VisibleWindows", true);
                    cfgScan.ShowInTray = IniBool(data, "APPLICATION", "ShowInTray");
                    cfgScan.ActivateWindow = IniGet(data, "APPLICATION", "ActivateWindow", "F2").ToUpperInvariant();
                    cfgScan.QuitShortcut = IniGet(data, "APPLICATION", "QuitShortcut", "F10").ToUpperInvariant();
                    cfgScan.LocalLicense = IniBool(data, "APPLICATION", "Load");
                    cfgScan.NetworkUsage = IniBool(data, "APPLICATION", "Network");

                    Console.WriteLine($"B1-C1: {cfgScan.B1},{cfgScan.C1}");
                    Console.WriteLine($"B2-C2: {cfgScan.B2},{cfgScan.C2}");
                    Console.WriteLine($"B3-C3: {cfgScan.B3},{cfgScan.C3}");

                    // Valid models are 0..7. A -69 from failed detection lands here and only
                    // triggers a warning; startup goes on.
                    if ((cfgScan.ScanModel < 0 || cfgScan.ScanModel > 7))
                    {
                        MessageBox.Show("Nu am detectat niciun scanner atașat !\nVă rugăm să-l selectați manual din meniul de setări. ", "Detecție scaner eșuată.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    // Network export needs both the Network flag and Format NET. When
                    // netsettings.ini exists, its settings are loaded and the WebSocket server is
                    // started if enabled.
                    if (cfgScan.NetworkUsage && cfgScan.Format == "NET")
                    {
                        if (File.Exists(netFile))
                        {
                            ReadNetworkIni();
                            if (nS.wsStatus == true)
                            {
                                // The task is not awaited, so its accept loop keeps running after
                                // this method returns. The server's own guard stops later reloads
                                // from starting a second listener, while webSocketStatus is set on
                                // every pass.
                                StartWebSocketServer(nS.wsPort);
                                webSocketStatus = true;
                            }
                        }
                        else
                        {
                            // When there is no network file, a default one is written only if the
                            // license status reads as 1.
                            int licenseStatus = -1;
                            if (DalviViaLicenseStartup.TryReadLicenseStatus(licc, out licenseStatus) && licenseStatus == 1)
                                SaveDefaultNetworkIni();
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("S-a strecurat o eroare în fișierul de configurare ! " + e.Message, "Eroare fisier de configurare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Environment.Exit(0);
                }
            }
            else
            {
                MessageBox.Show("Fisierul de configurare lipseste.", "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(0);
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Reads "key=value" lines into country with the mapping reversed, from value to key.
        /// Trailing whitespace is trimmed from the value, lines without exactly one '=' are
        /// skipped, and a repeated value keeps the key from its last line. Only IOException is
        /// caught.
        /// </summary>
        public static void ReadCountryCodes(string filename)
        {
            if (!File.Exists(Directory.GetCurrentDirectory() + filename))
            {
                try
                {
                    var lines = File.ReadAllLines(filename);

                    foreach (var line in lines)
                    {
                        var parts = line.Split('=');
                        if (parts.Length == 2)
                        {
                            var value = parts[1].TrimEnd();
                            var key = parts[0];
                            country[value] = key;
                        }
                    }
                }
                catch (IOException e)
                {
                    MessageBox.Show("Eroare: " + e.Message);
                }
            }
            else
            {
                MessageBox.Show("Fișierul cu codurile de țară nu există");
            }
        }

        /// <summary>
        /// Launches the label-printing helper from a path relative to the current directory, which
        /// Main sets to the app folder, passing the port as its only argument. The process runs
        /// hidden, and the app neither waits for it nor tracks it.
        /// </summary>
        public static void StartPrintServer(int port)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "idocStoma/PrintLabels.exe",
                Arguments = $"{port}",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            System.Diagnostics.Process.Start(startInfo);
            Console.WriteLine($"PrintLabel Server started on port {port}.");
        }
        #endregion
    }
}
