/*
 * Runs startup. Main prepares the process, closes other running copies, checks the license either
 * from a local file or against the online license server, may register a new license, and only
 * then starts MainForm on its own STA thread. Whenever a license step rewrites the Network or Load
 * keys of settings.ini, Main reloads the settings through ReadIniFile so cfgScan matches the file.
 * The rest of the code is a single-client WebSocket echo server: StartWebSocketServer accepts one
 * connection at a time and awaits HandleClientConnection, which reassembles messages and replies
 * through SendMessage, and all three share the static connectedWebSocket slot. GetPublicIpAsync
 * supplies the IP used in license reports.
 */
using DALVALIX.Protection;
using IniParser.Model;
using GarmeRa;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DALVALIX
{
    internal static partial class Program
    {
        /// <summary>
        /// Queries a public plain-text IP lookup service and returns the trimmed body. A
        /// non-success status throws; in Main's online path that exception reaches Main's outer
        /// catch, which shows it instead of starting the app.
        /// </summary>
        private static async Task<string> GetPublicIpAsync()
        {
            using (var httpClient = new HttpClient())
            {
                var response = await httpClient.GetAsync("https://ipinfo.io/ip");

                if (response.IsSuccessStatusCode)
                {
                    var publicIP = await response.Content.ReadAsStringAsync();
                    return publicIP.Trim();
                }
                else
                {
                    throw new Exception($"Failed to retrieve public IP. Status code: {response.StatusCode}");
                }
            }
        }

        /// <summary>
        /// Reads from the shared connectedWebSocket until it closes. Because the accept loop awaits
        /// this method, the server handles one client at a time.
        /// </summary>
        public static async Task HandleClientConnection()
        {
            // Frames arrive in chunks of at most 4096 bytes. The MemoryStream collects them so a
            // message split over several frames is decoded once, as a whole.
            var buffer = new byte[4096];
            var received = new MemoryStream();

            try
            {
                while (connectedWebSocket?.State == WebSocketState.Open)
                {
                    var result = await connectedWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // A close frame is answered with a normal close before the loop ends; without
                    // it, the client would be left waiting for the close handshake.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Console.WriteLine("Client requested close");
                        await connectedWebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed", CancellationToken.None);
                        break;
                    }

                    received.Write(buffer, 0, result.Count);
                    // While the message is still partial, reading continues, because decoding now
                    // could split a multi-byte UTF-8 character.
                    if (!result.EndOfMessage)
                        continue;

                    if (received.Length > 0)
                    {
                        var message = Encoding.UTF8.GetString(received.ToArray());
                        // Empties the buffer for the next message while keeping its capacity.
                        received.SetLength(0);
                        Console.WriteLine("Received from client: " + message);

                        // Replies with a JSON echo whose timestamp uses the "o" round-trip format.
                        await SendMessage(new { Status = "Message Received", EchoedMessage = message, Timestamp = DateTime.Now.ToString("o") });
                    }
                }
            }
            catch (WebSocketException ex)
            {
                Console.WriteLine($"WebSocket exception: {ex.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Client error: {ex.Message}");
            }
            finally
            {
                // Disposing and clearing the slot lets the accept loop take a new client, and
                // makes SendMessage a no-op until one connects.
                try { connectedWebSocket?.Dispose(); } catch { }
                connectedWebSocket = null;
            }
        }

        /// <summary>
        /// Serialises any object to JSON with Newtonsoft and sends it as one complete UTF-8 text
        /// message. Nothing is sent while no client is open.
        /// </summary>
        public static async Task SendMessage(object message)
        {
            if (connectedWebSocket?.State == WebSocketState.Open)
            {
                try
                {
                    string json = JsonConvert.SerializeObject(message);
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    await connectedWebSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (WebSocketException ex)
                {
                    // A socket-level failure drops the client, so the receive loop stops on its
                    // next pass when it sees the null slot. Other errors keep the connection open.
                    Console.WriteLine("WebSocket send error: " + ex.Message);
                    try { connectedWebSocket?.Dispose(); } catch { }
                    connectedWebSocket = null;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Send error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns at once when the WebSocket option is off or a server loop is already running, so
        /// repeated ReadIniFile calls never open a second listener.
        /// </summary>
        public static async Task StartWebSocketServer(int port)
        {
            if (!nS.wsStatus || wsocketConection)
                return;

            // The flag is set before the listener starts so a concurrent call returns at the check
            // above; the finally block clears it on every exit path.
            wsocketConection = true;
            HttpListener listener = new HttpListener();
            try
            {
                try
                {
                    // The "+" host binds every host name on the port. An https prefix needs a
                    // certificate bound to that port, plus a URL reservation or administrative
                    // rights; otherwise Start throws and the startup error below is logged.
                    listener.Prefixes.Add($"https://+:{port}/");
                    listener.Start();
                    Console.WriteLine($"WebSocket Server listening on port {port}");

                    while (wsocketConection)
                    {
                        HttpListenerContext context = null;
                        try
                        {
                            // Stopping or disposing the listener makes this wait throw
                            // ObjectDisposedException, which ends the loop.
                            context = await listener.GetContextAsync();
                            if (context.Request.IsWebSocketRequest)
                            {
                                lock (lockObject)
                                {
                                    // A request that arrives while a client socket is still open
                                    // is refused with 400, so only one client is served.
                                    if (connectedWebSocket != null && connectedWebSocket.State == WebSocketState.Open)
                                    {
                                        context.Response.StatusCode = 400;
                                        context.Response.Close();
                                        continue;
                                    }
                                }

                                try
                                {
                                    // Passing null accepts the handshake without negotiating a
                                    // subprotocol.
                                    HttpListenerWebSocketContext wsContext = await context.AcceptWebSocketAsync(null);
                                    connectedWebSocket = wsContext.WebSocket;
                                    Console.WriteLine($"✅ Client connected from {context.Request.RemoteEndPoint}");
                                    // Awaited inside the loop, so no further request is taken
                                    // until this client disconnects.
                                    await HandleClientConnection();
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("WebSocket acceptance error: " + ex.Message);
                                    try
                                    {
                                        // The handshake may fail before any response is sent. A
                                        // 500 close is attempted, and any error from that attempt
                                        // is ignored.
                                        context.Response.StatusCode = 500;
                                        context.Response.Close();
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                // Plain HTTP requests on the WebSocket port are rejected with 400.
                                context.Response.StatusCode = 400;
                                context.Response.Close();
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Other per-request errors are logged, and the loop moves on to the
                            // next request.
                            Console.WriteLine("Context error: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("WebSocket Server startup error: " + ex.Message);
                }
            }
            finally
            {
                try
                {
                    // Stop and Close release the port. Errors here are ignored so the flag below
                    // is still cleared.
                    listener.Stop();
                    listener.Close();
                }
                catch { }
                wsocketConection = false;
                Console.WriteLine("WebSocket Server stopped");
            }
        }

        /// <summary>
        /// Startup sequence. Each failing license check shows a message and calls Environment.Exit
        /// with its own exit code, so later steps run only after the earlier ones have passed.
        /// </summary>
        [STAThread]
        private static async Task Main(string[] args)
        {
            DalviViaProcessConsole.Prepare(args);
            try
            {
                try
                {
                    // Relative names used later (settings.ini, image.dat, load.dat,
                    // countrycodes.dat, netsettings.ini and the print helper) resolve against the
                    // current directory, so it is moved to the executable's folder. A failure here
                    // is only logged.
                    string bootDir = AppContext.BaseDirectory;
                    if (!string.IsNullOrWhiteSpace(bootDir))
                        Directory.SetCurrentDirectory(bootDir);
                }
                catch (Exception exSetDir)
                {
                    Console.WriteLine("SetCurrentDirectory: " + exSetDir.Message);
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ApplicationConfiguration.Initialize();
                // Registers the report routine that the protection startup code calls on an
                // unlicensed start.
                DalviViaLicenseStartup.PiracyReporter = ReportUnlicensedPiracyAttemptAsync;

                string processName = Process.GetCurrentProcess().ProcessName;

                // Every other process with this name is asked to close its main window and is
                // killed if still running after one second, so only this instance continues.
                Process[] processes = Process.GetProcessesByName(processName);
                foreach (Process p in processes)
                {
                    if (p.Id != Process.GetCurrentProcess().Id)
                    {
                        p.CloseMainWindow();
                        if (!p.WaitForExit(1000))
                        {
                            p.Kill();
                        }
                    }
                }

                // This local hides the static Program.stat2, so the license information read below
                // stays inside Main.
                GarmeRa.Licensing.CertInfo stat2 = null;
                infrg.appname = appName;
                // A missing local license object ends startup through the unlicensed path before
                // its MAC and disk serial are read.
                if (licc?.localLicense == null) DalviViaLicenseStartup.ShowUnlicensedAndExit(null);
                // The same MAC and disk serial go into the report (infrg), registration (rD) and
                // verification (actual) objects, so the server sees identical hardware IDs in
                // each.
                infrg.macaddr = licc.localLicense.macaddr;
                infrg.hddsn = licc.localLicense.hddsn;

                rD.appname = appName;
                rD.macaddr = licc.localLicense.macaddr;
                rD.hddsn = licc.localLicense.hddsn;

                actual.appname = appName;
                actual.macaddr = licc.localLicense.macaddr;
                actual.hddsn = licc.localLicense.hddsn;

                // Startup continues if the license status is readable or if any license file
                // exists in the app folder. It exits as unlicensed only when both checks fail.
                if (!DalviViaLicenseStartup.TryReadLicenseStatus(licc, out int startupLicenseStatus)
                    && !DalviViaLicenseStartup.HasAnyLicenseArtifactInAppFolder())
                {
                    DalviViaLicenseStartup.ShowUnlicensedAndExit(null);
                }

                Console.WriteLine("ArgumentS: " + args.Length);
                // With exactly the two arguments "log <url>", the app only posts the hardware IDs
                // and app name as JSON to that URL and exits. The exit code is -9999 after a
                // success status, -2000 after any other status, and -1000 on a network error.
                if (args.Length == 2)
                {
                    if (args[0] == "log")
                    {
                        string CALLBACK_URL = args[1];

                        var payload = new
                        {
                            macaddr = licc.localLicense.macaddr,
                            hddsn = licc.localLicense.hddsn,
                            Denumire = infrg.appname
                        };

                        string json = JsonConvert.SerializeObject(payload);
                        var content = new StringContent(json, Encoding.UTF8, "application/json");

                        using (var client = new HttpClient())
                        {
                            try
                            {
                                var response = await client.PostAsync(CALLBACK_URL, content);

                                if (response.IsSuccessStatusCode)
                                {
                                    var responseBody = await response.Content.ReadAsStringAsync();
                                    Environment.Exit(-9999);
                                }
                                else
                                {
                                    Console.WriteLine($"Failed to send POST request. Status code: {response.StatusCode}");
                                    Environment.Exit(-2000);
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("An error occurred: " + ex.Message);
                                Environment.Exit(-1000);
                            }
                        }
                    }
                }
                // Both objects must exist before ReadIniFile and ReadCountryCodes fill them.
                cfgScan = new Config();
                country = new Dictionary<string, string>();
                DalviViaComponentGuard.MarkLicensedApplicationHost();
                // Settings must be loaded before the key codes below, because the shortcut names
                // come from settings.ini.
                ReadIniFile("settings.ini");
                ReadCountryCodes("countrycodes.dat");
                // Converts a function-key name to a Windows virtual key code: "F2" yields "2", and
                // 111 + 2 = 113, which is Keys.F2; likewise "F10" gives 121. A shortcut with no
                // number after its first letter makes int.Parse throw into the outer catch.
                cfgScan.ActiveWindowKeyCode = 111 + int.Parse(cfgScan.ActivateWindow.Substring(1, cfgScan.ActivateWindow.Length - 1));
                cfgScan.ActiveQuitKeyCode = 111 + int.Parse(cfgScan.QuitShortcut.Substring(1, cfgScan.QuitShortcut.Length - 1));

                // Local-license path, taken only when load.dat exists and settings.ini has Load
                // set to true; otherwise the online path below runs.
                if (File.Exists(localimg) && cfgScan.LocalLicense)
                {
                    // access is the hash derived from licc.Enc. It serves both as the lookup key
                    // for GetInfo and as the key for decoding load.dat.
                    access = licc.ComputeHash(licc.Enc);
                    stat2 = licc.GetInfo(access);
                    if (stat2.Valid)
                    {
                        //Verific daca cheia de licenta  corespunde cu programul curent
                        if (stat2.AppName != appName)
                        {
                            MessageBox.Show("Licența nu aparține acestui program. Err: -1\nLuați legătura cu dezvoltatorul.", "Licență inexistentă", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Environment.Exit(-1);
                        }
                        //verific daca licenta este valida
                        if (!stat2.Valid)
                        {
                            MessageBox.Show("Licența nu este validă.- Err: -2\nLuați legătura cu dezvoltatorul.", "Licență invalidă", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Environment.Exit(-2);
                        }
                        try
                        {
                            // load.dat decodes to a service letter followed by an expiry date.
                            // This is the same shape the registration branch writes: "E" or "S"
                            // plus a date one year ahead.
                            string avi = GarmeRa.Licensing.DecodeString(access, localimg, appName);
                            char service = avi[0];

                            IniData data = parser.ReadFile("settings.ini");
                            // 'E' turns network licensing on. 'S' and any other letter turn it
                            // off, so a readable but unexpected value falls back to non-network
                            // mode instead of failing.
                            if (service == 'E')
                            {
                                cfgScan.NetLic = true;
                                data["APPLICATION"]["Network"] = "true";
                            }
                            if (service == 'S')
                            {
                                cfgScan.NetLic = false;
                                data["APPLICATION"]["Network"] = "false";
                            }
                            // Protects initial app startup if the key is valid but corrupt.
                            if (service != 'S' && service != 'E')
                            {
                                cfgScan.NetLic = false;
                                data["APPLICATION"]["Network"] = "false";
                            }

                            // The Network key is written back and the file re-read, so
                            // cfgScan.NetworkUsage matches the license letter.
                            parser.WriteFile("settings.ini", data);
                            ReadIniFile("settings.ini");


                            // The text after the letter is parsed as a date in the current
                            // culture. Text that does not parse exits with -21, and any exception
                            // in this block, such as an empty decoded string, exits with -31.
                            if (DateTime.TryParse(avi.Substring(1, avi.Length - 1), out DateTime expire))
                            {
                                DateTime today = DateTime.Today;
                                int result = DateTime.Compare(expire, today);
                                var diff = expire.Subtract(today);
                                // An expiry on or before today exits with -29. For example, an
                                // expiry 10 days ahead gives diff.Days 10, which is within 14, so
                                // a warning with the expiry date appears before startup continues.
                                if (result <= 0)
                                {
                                    MessageBox.Show("Licența este expirată.Err: -29\nLuați legătura cu dezvoltatorul.", "Licență expirată", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    Environment.Exit(-29);
                                }
                                else
                                    if (result > 0)
                                {
                                    if (diff.Days <= 14)
                                        MessageBox.Show($"Mai aveți: {diff.Days} zile până la expirarea licenței.\nData expirării licenței este: {expire.ToString("dd.MM.yyyy")}", "Expirare licență", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    readytoStart = true;
                                }

                            }
                            else
                            {
                                MessageBox.Show("Licența nu este validă.Err: -21\nLuați legătura cu dezvoltatorul.", "Licență invalidă", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Environment.Exit(-21);
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show("Licența nu este validă.Err: -31\nLuați legătura cu dezvoltatorul.", "Licență invalidă", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Environment.Exit(-31);
                        }
                    }
                    else
                    {
                        Environment.Exit(-5);
                    }
                }
                else
                {
                    // Online path. The public IP is fetched first; a failed lookup throws to the
                    // outer catch, and startup stops there.
                    PIP = await GetPublicIpAsync();
                    infrg.ipaddr = licc.localLicense.ipaddr;
                    rD.ipaddr = licc.localLicense.ipaddr;
                    actual.ipaddr = licc.localLicense.ipaddr;

                    // Status 0 is certificate-based activation. The hash of the certificate
                    // subject name keys both GetInfo2 and the decoding of image.dat.
                    if (startupLicenseStatus == 0)
                    {
                        access = licc.ComputeHash(GarmeRa.Licensing.subjectName(GarmeRa.Licensing.crtCertificate));
                        stat2 = licc.GetInfo2(access);
                        infrg.SerialCertificat = stat2.sn;
                        if (stat2.Valid)
                        {
                            //Verific daca cheia de licenta  corespunde cu programul curent
                            if (stat2.AppName != appName)
                            {
                                // A certificate that carries another app name is reported to the
                                // server, and startup exits with -1.
                                infrg.appname = $"QS2000 - Piratare LICENȚĂ - {stat2.AppName}";
                                infrg.message = $"Piratare licenta {appName}.\nCertificat copiat de la alta aplicatie.\n\nMAC ADDR: {infrg.macaddr}\nHDD Serial Number: {infrg.hddsn}\nCertificat Number: {infrg.SerialCertificat}\nPublic IP: {PIP}";
                                await GarmeRa.Licensing.SendData(infrg, serverlink);
                                Environment.Exit(-1);
                            }
                            //verific daca licenta este valida
                            if (!stat2.Valid)
                            {
                                MessageBox.Show("Licență invalidă sau expirată. -2", "Eroare licență.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Environment.Exit(-2);
                            }
                            // image.dat decodes either to the server address or to a
                            // three-character string that int.Parse turns into the exit code after
                            // a report.
                            string aon = GarmeRa.Licensing.DecodeString(access, imagefile, appName);
                            if (aon.Length == 3)
                            {
                                infrg.appname = $"QS2000 - Piratare LICENȚĂ - {stat2.AppName}";
                                infrg.message = $"Piratare licenta {appName}.\nDecodare image.dat nereusita\n\nMAC ADDR: {infrg.macaddr}\nHDD Serial Number: {infrg.hddsn}\nCertificat Number: {infrg.SerialCertificat}\nPublic IP: {PIP}";
                                await GarmeRa.Licensing.SendData(infrg, serverlink);
                                Environment.Exit(int.Parse(aon));
                            }
                            // OnlineServer returning 1 means the server is reachable. Any other
                            // result tries the backup address, and if that also fails, startup
                            // exits with -8.
                            serverlink = aon;
                            int ser = await GarmeRa.Licensing.OnlineServer(serverlink);
                            if (ser != 1)
                            {
                                string backupServerlink = LicenseBackupServer(serverlink);
                                int backuser = await GarmeRa.Licensing.OnlineServer(backupServerlink);
                                if (backuser == 1)
                                {
                                    serverlink = backupServerlink;
                                }
                                else
                                {
                                    MessageBox.Show("Server-ul de licențiere nu este activ.\nÎncercați mai târziu.", "Server nefuncțional.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    Environment.Exit(-8);
                                }
                            }
                            //Inceperea procesului de inregistrare

                            registerApp registerInfo = new registerApp();
                            // The registration dialog is shown modally and closes before rD is
                            // sent.
                            registerInfo.ShowDialog();
                            rD.statusLicenta = "T";
                            // The CIF gets an "E_" prefix when the machine variable NetLic is 1
                            // and "S_" otherwise, matching the E/S letters of the local license.
                            if (RetriveLocalEnv("NetLic") == 1)
                            {
                                rD.CIF = "E_" + rD.CIF;
                            }
                            else rD.CIF = "S_" + rD.CIF;

                            // A positive result means success. -30 means the server is not
                            // accepting registrations, and any other value is shown as an existing
                            // active license; in both failure cases the value becomes the exit
                            // code.
                            var result = await licc.generateNew(rD, serverlink, appName);

                            var rs = result;

                            if (rs > 0)
                            {
                                // image.dat is rewritten as "<server>|<access hash>", the shape
                                // that the status-1 branch splits on '|'.
                                if (!licc.EncodeString(aon + "|" + access.Trim(), imagefile))
                                {
                                    MessageBox.Show("Eroare înregistrare licență: -4", "Eroare licentiere", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    Environment.Exit(-4);
                                }
                                // A local license file is created only if none exists and the
                                // machine variable IDScann is 1. It stores the service letter and
                                // a date one year from today; then Load is set to True and both
                                // machine variables are removed, so this step does not repeat.
                                if (!File.Exists(localimg) && RetriveLocalEnv("IDScann") == 1)
                                {
                                    DateTime today = DateTime.Today;
                                    DateTime oneYearFromToday = today.AddYears(1);
                                    string localValue = "";
                                    if (RetriveLocalEnv("NetLic") == 1)
                                        localValue = $"E" + oneYearFromToday;
                                    else localValue = $"S" + oneYearFromToday;

                                    if (!licc.EncodeString(localValue, localimg))
                                    {
                                        MessageBox.Show("Nu se poate înregistra licența. Eroare: -4", "Eroare licență.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        Environment.Exit(-4);
                                    }
                                    IniData data = parser.ReadFile("settings.ini");
                                    data["APPLICATION"]["Load"] = "True";

                                    parser.WriteFile("settings.ini", data);
                                    DeleteLocalEnv("IDScann");
                                    DeleteLocalEnv("NetLic");

                                    ReadIniFile("settings.ini");

                                }
                                //Trimit mail cu activare licenta noua

                                infrg.appname = $"QS2000 - Activare licență nouă - {rD.Compania}";
                                infrg.message = $"S-a activat o licență nouă de {appName}.\n\nClient: {rD.Compania}\nCIF: {rD.CIF}\nMobil: {rD.Mobil}\nEmail: {rD.Email}\nIp Addr: {PIP}";
                                await GarmeRa.Licensing.SendData(infrg, serverlink);

                                MessageBox.Show("Aplicația a fost licențiată.\nReporniți aplicația.", "Activare finalizată", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                // Application.Restart starts a new copy of the executable, which
                                // runs these checks against the files just written.
                                Application.Restart();

                            }
                            else
                            {
                                if (rs == -30)
                                {
                                    MessageBox.Show("Server-ul de licențiere NU este functional.\nMomentan NU se pot înregistra licențe noi.\nVă rugăm să reveniți mai târziu.", "Eroare înregistrare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                                else MessageBox.Show("Nu se poate inregistra licenta. Exista deja o alta licenta activa.", $"Eroare licență: ${rs}", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Environment.Exit(rs);
                            }
                        }
                        else
                        {
                            Environment.Exit(-5);
                        }
                    }
                    else if (startupLicenseStatus == 1)
                    {
                        //Trebuie verificata licenta online
                        access = licc.ComputeHash(licc.Enc);
                        // Status 1 checks an existing activation. The hash of licc.Enc keys both
                        // GetInfo and the decoding of image.dat, and an invalid result exits with
                        // -2.
                        stat2 = licc.GetInfo(access);
                        infrg.SerialCertificat = stat2.sn;
                        if (!stat2.Valid)
                        {
                            MessageBox.Show("Licența locală este expirată", "Licență expirată", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Environment.Exit(-2);
                        }
                        // Without image.dat there is no server address, so the branch below
                        // reports to the current serverlink and exits with -25.
                        if (File.Exists(imagefile))
                        {
                            string tr;
                            tr = GarmeRa.Licensing.DecodeString(access, imagefile, appName);
                            if (tr.Length == 3)
                            {
                                infrg.appname = $"QS2000 - Piratare LICENȚĂ - {stat2.AppName}";
                                infrg.message = $"Piratare licenta {appName}.\nDecodare image.dat nereusita\n\nMAC ADDR: {infrg.macaddr}\nHDD Serial Number: {infrg.hddsn}\nCertificat Number: {infrg.SerialCertificat}\nPublic IP: {PIP}";
                                await GarmeRa.Licensing.SendData(infrg, serverlink);

                                MessageBox.Show($"Eroare: {int.Parse(tr)}\nLicență neconformă.", "Eroare licență.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Environment.Exit(int.Parse(tr));
                            }
                            else
                            {
                                // image.dat holds "<server>|<hash>" as written at activation; only
                                // the server part is used here.
                                serverlink = tr.Split('|')[0].Trim();
                                int ser = await GarmeRa.Licensing.OnlineServer(serverlink);
                                if (ser != 1)
                                {
                                    // Unlike the activation branch, this one switches serverlink
                                    // to the backup before checking it, so the reports below go to
                                    // whichever address was tried last.
                                    serverlink = LicenseBackupServer(serverlink);
                                    int backuser = await GarmeRa.Licensing.OnlineServer(serverlink);
                                    if (backuser != 1)
                                    {
                                        MessageBox.Show("Serverele de licențiere nu sunt active.\nÎncercați mai târziu.", "Servere nefuncționale.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        Environment.Exit(-8);
                                    }
                                }
                                if (stat2.AppName != appName)
                                {
                                    infrg.appname = $"QS2000 - Piratare LICENȚĂ - {stat2.AppName}";
                                    infrg.message = $"Piratare licenta {appName}.\n\nMAC ADDR: {infrg.macaddr}\nHDD Serial Number: {infrg.hddsn}\nCertificat Number: {infrg.SerialCertificat}\nPublic IP: {PIP}";
                                    await GarmeRa.Licensing.SendData(infrg, serverlink);
                                    MessageBox.Show("Utilizarea de software piratat este ilegală conform legii nr. 8/1996 \nactualizată privind protecţia drepturilor de autor.\nIncidentul a fost raportat către dezvoltator.", "Raportare incident.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    Environment.Exit(-1);
                                }


                                actual.SerialCertificat = stat2.sn;
                                // The server's answer decides startup: 0 enables network mode and
                                // -100 starts without it. -29 and -30 show the server's message,
                                // -1 and -24 count as server outages, and any other negative code
                                // is reported as piracy; all of these except 0 and -100 exit with
                                // the code itself.
                                GarmeRa.Licensing.ServerMessage result = await GarmeRa.Licensing.VerifyData(actual, serverlink);

                                sm = result;

                                IniData data = parser.ReadFile("settings.ini");
                                if (sm.errcode == 0)
                                {
                                    readytoStart = true;
                                    cfgScan.NetLic = true;

                                    data["APPLICATION"]["Network"] = "True";
                                }

                                if (sm.errcode == -100)
                                {
                                    readytoStart = true;
                                    cfgScan.NetLic = false;
                                    data["APPLICATION"]["Network"] = "False";
                                }

                                // settings.ini is written and re-read before the error checks,
                                // even when the answer was neither 0 nor -100.
                                parser.WriteFile("settings.ini", data);
                                ReadIniFile("settings.ini");

                                if (sm.errcode == -29 || sm.errcode == -30)
                                {
                                    MessageBox.Show(sm.message, "Eroare licență", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    Environment.Exit(sm.errcode);
                                }
                                // A positive code passes these checks but leaves readytoStart
                                // false, so Main ends without opening a window.
                                if (sm.errcode < 0 && sm.errcode != -100)
                                {
                                    if (sm.errcode == -1 || sm.errcode == -24)
                                    {
                                        MessageBox.Show($"Server-ul de licențiere este nefuncțional.\nVă rugăm reveniți.", $"Eroare Server.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        Environment.Exit(sm.errcode);
                                    }
                                    else
                                    {
                                        infrg.appname = $"QS2000 - Piratare LICENȚĂ - {stat2.AppName}";
                                        infrg.message = $"Piratare licenta {appName}.\n\nMAC ADDR: {infrg.macaddr}\nHDD Serial Number: {infrg.hddsn}\nCertificat Number: {infrg.SerialCertificat}\nPublic IP: {PIP}";
                                        await GarmeRa.Licensing.SendData(infrg, serverlink);
                                        MessageBox.Show("Utilizarea de software piratat este ilegală conform legii nr. 8/1996 actualizată privind protecţia drepturilor de autor.\nIncidentul a fost raportat către dezvoltator.", $"Raportare incident: {sm.errcode}", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        Environment.Exit(sm.errcode);
                                    }
                                }
                            }
                        }
                        else
                        {
                            infrg.appname = $"QS2000 - Piratare LICENȚĂ - {stat2.AppName}";
                            infrg.message = $"Piratare licenta {appName}.\nFisier image.dat lipseste.\nMAC ADDR: {infrg.macaddr}\nHDD Serial Number: {infrg.hddsn}\nCertificat Number: {infrg.SerialCertificat}\nPublic IP: {PIP}";
                            await GarmeRa.Licensing.SendData(infrg, serverlink);
                            MessageBox.Show("Licența este coruptă", "Eroare licență", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Environment.Exit(-25);
                        }
                    }

                    else
                    {
                        // Any other status is reported as a modified certificate and exits with
                        // -7. stat2 is still null in this branch, so the app name in the title is
                        // empty.
                        infrg.appname = $"QS2000 - Piratare LICENȚĂ - {stat2?.AppName}";
                        infrg.message = $"Piratare licenta {appName}.\nCertificat modificat. Nu este nici FRNL nici L2C\nMAC ADDR: {infrg.macaddr}\nHDD Serial Number: {infrg.hddsn}\nCertificat Number: {infrg.SerialCertificat}\nPublic IP: {PIP}";
                        await GarmeRa.Licensing.SendData(infrg, serverlink);
                        MessageBox.Show("Utilizarea de software piratat este ilegală conform legii nr. 8/1996 \nactualizată privind protecţia drepturilor de autor.\nIncidentul a fost raportat către dezvoltator.", "Raportare incident.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Environment.Exit(-7);
                    }
                }

                if (readytoStart)
                {
                    DalviViaComponentGuard.MarkLicensedApplicationHost();
                    DalviViaNativeRuntime.Warmup();
                    // [STAThread] does not reach an async Main, and after the awaits above this is a pool (MTA) thread:
                    // the window gets an STA thread of its own; what it throws goes on to the catch below.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo uiError = null;
                    var ui = new Thread(() =>
                    {
                        try
                        {
                            var app = new MainForm();
                            DalviViaApplicationIcon.ApplyTo(app);
                            Application.Run(app);
                        }
                        catch (Exception ex) { uiError = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
                    });
                    ui.SetApartmentState(ApartmentState.STA);
                    ui.Start();
                    ui.Join();
                    // Rethrows a UI-thread exception on this thread with its original stack, so it
                    // reaches the catch below.
                    uiError?.Throw();
                }
            }
            catch (Exception ex)
            {
                // A NullReferenceException whose stack trace names LicenseStatus is treated as a
                // missing license and routed to the unlicensed screen. Any other exception is
                // shown as full text, and Main returns.
                if (ex is NullReferenceException
                    && ex.StackTrace != null
                    && ex.StackTrace.Contains("LicenseStatus", StringComparison.Ordinal))
                {
                    DalviViaLicenseStartup.ShowUnlicensedAndExit(null);
                    return;
                }
                MessageBox.Show(ex.ToString());
            }
        }
    }
}
