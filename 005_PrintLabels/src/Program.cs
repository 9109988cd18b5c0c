/*
 * Runs a local WebSocket server that turns JSON commands into printed labels through the bpac
 * label SDK. Main reads the port from the first argument, listens on the loopback address and
 * dispatches each message by its Command field. The "print" and "duplicate" commands share one
 * parse-then-loop path and differ only in the flag they pass to PrintLabel, which picks the
 * template and the fields to fill. The only shared state is the shouldExit flag: the "exit"
 * command sets it, and the main thread polls it before disposing the server and ending the
 * process.
 */
using bpac;
using Fleck;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;


namespace PrintLabels
{
    class Program
    {
        /// <summary>
        /// One label record as it arrives in JSON. Dates stay as strings and are parsed on demand
        /// by the Parsed* properties.
        /// </summary>
        public class LabelData
        {
            public string Seria { get; set; }
            public string Descriere { get; set; }
            public string DataSterilizare { get; set; }
            public string DataExpirarii { get; set; }
            public string AutoclavID { get; set; }
            public int Sarja { get; set; }
            public string IO { get; set; }
            public string DataTerminarii { get; set; }
            public int? Temperatura { get; set; }
            public string OperatorID { get; set; }
            public bool? Used { get; set; }
            public string DataUtilizarii { get; set; }
            public int? FisaNr { get; set; }
            public string Pacinet { get; set; }
            public string clinicaID { get; set; }
            public string DataAnularii { get; set; }
            public string OperatorAnulareID { get; set; }

            /// <summary>
            /// Each of these is recomputed on every read, so an unparseable date yields null
            /// instead of throwing, and PrintLabel shows it as "N/A".
            /// </summary>
            public DateTime? ParsedSterilizare => ParseCustomDate(DataSterilizare);
            public DateTime? ParsedExpirare => ParseCustomDate(DataExpirarii);
            public DateTime? ParsedUtilizare => ParseCustomDate(DataUtilizarii);
            public DateTime? ParsedTerminare => ParseCustomDate(DataTerminarii);
            public DateTime? ParsedAnulare => ParseCustomDate(DataAnularii);

            private DateTime? ParseCustomDate(string input)
            {
                // Blank input returns null. Otherwise " ora " becomes a single space, so
                // "30.07.2025, ora 13:53" becomes "30.07.2025, 13:53". The exact ISO pattern is
                // tried first; anything else goes to DateTime.TryParse with the current culture,
                // so the accepted day/month order depends on the machine's settings.
                if (string.IsNullOrWhiteSpace(input))
                    return null;

                // Elimină 'ora' dacă există
                input = input.Replace(" ora ", " ").Trim();

                // Încearcă mai întâi formatul ISO: "2025-07-30T13:53:00"
                if (DateTime.TryParseExact(input, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var isoParsed))
                    return isoParsed;

                // Încearcă formatul custom: "dd.MM.yyy, ora HH:mm"
                if (DateTime.TryParse(input, out var customParsed))
                    return customParsed;

                return null;
            }
        }

        /// <summary>
        /// Envelope for every incoming message. Command selects the handler, and Payload is left
        /// untyped, so Newtonsoft fills it with the raw parsed JSON value.
        /// </summary>
        public class WsCommand
        {
            public string Command { get; set; }
            public object Payload { get; set; }
        }

        /// <summary>
        /// A socket callback writes this and the polling loop in Main reads it on another thread;
        /// volatile keeps the loop from using a stale false.
        /// </summary>
        private static volatile bool shouldExit = false;

        static void Main(string[] args)
        {
            int port = 9001;

            // A missing or non-numeric first argument ends the process with code -1 before any
            // server starts, so the initial 9001 is never used as a fallback.
            if (args.Length == 0 || !int.TryParse(args[0], out port))
            {
                Console.WriteLine("Aplicatia nu poate rula standalone.");
                Environment.Exit(-1);
            }

            string wsUrl = $"ws://127.0.0.1:{port}";
            WebSocketServer server = new WebSocketServer(wsUrl, true);

            // Handlers are attached per connection, and every connection shares the same static
            // command handling and exit flag.
            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    Console.WriteLine("Client conectat.");
                };

                socket.OnClose = () =>
                {
                    Console.WriteLine("Client deconectat.");
                };

                socket.OnMessage = message =>
                {
                    Console.WriteLine("Comanda primita:\n" + message);

                    try
                    {
                        // Deserialize the incoming message to our WsCommand class
                        var cmd = JsonConvert.DeserializeObject<WsCommand>(message);

                        // A message with no Command, or the JSON literal null, gets a plain-text
                        // reply rather than ErrSocket's JSON shape. Malformed JSON throws and
                        // lands in the catch below.
                        if (cmd == null || string.IsNullOrWhiteSpace(cmd.Command))
                        {
                            
                            socket.Send("Comandă invalidă.");
                            return;
                        }

                        // Matching ignores case, so "PRINT" and "Print" both reach HandlePrint.
                        switch (cmd.Command.ToLower())
                        {
                            case "print":
                                HandlePrint(cmd.Payload, socket);
                                break;
                            case "duplicate":
                                HandlePrintDuplicate(cmd.Payload, socket);
                                break;
                            // This only raises the flag; the server keeps running until the main
                            // loop's next poll, up to about 500 ms later.
                            case "exit":
                                socket.Send("Serverul se închide.");
                                shouldExit = true;
                                break;
                            default:
                               
                                socket.Send("Comandă necunoscută.");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception not handled inside a handler ends here, and the client
                        // gets a generic plain-text error.
                        Console.WriteLine("Eroare WS: " + ex.Message);
                        socket.Send("Eroare la procesare mesaj");
                    }
                };
            });

            Console.WriteLine("LabelPrint server pornit pe " + wsUrl);

            // Sleeps in 500 ms steps until a client sends "exit".
            while (!shouldExit)
            {
                Thread.Sleep(500);
            }
            Console.WriteLine("Server oprit la comanda clientului.");
            server.Dispose();
            Environment.Exit(0);
        }

        /// <summary>
        /// Turns the payload into one or more LabelData, prints each with the normal template, and
        /// replies with a JSON success object or, through ErrSocket, a failure object.
        /// </summary>
        private static void HandlePrint(object payload, IWebSocketConnection socket)
        {
            try
            {
                // Payload could be JSON string or object — let's handle both robustly

                string json = JsonConvert.SerializeObject(payload);

                // Try to parse payload as JSON array of LabelData
                List<LabelData> datalist = null;

                // The payload was re-serialized above so it can be read as a list first. A single
                // JSON object makes the list read throw, and the inner fallback wraps it in a
                // one-item list. If both reads fail, the error is swallowed and datalist stays
                // null.
                try
                {
                    datalist = JsonConvert.DeserializeObject<List<LabelData>>(json);
                }
                catch
                {
                    // If not a list, try to parse single object
                    try
                    {
                        var single = JsonConvert.DeserializeObject<LabelData>(json);
                        if (single != null)
                            datalist = new List<LabelData> { single };
                    }
                    catch { /* ignore */ }
                }

                // Covers a null payload (serialized as "null", which deserializes to null), both
                // reads failing, and an empty array.
                if (datalist == null || datalist.Count == 0)
                {
                   
                    ErrSocket(socket, "Payload invalid sau null.");
                    
                    return;
                }

                // Imprimă fiecare etichetă
                foreach (var data in datalist)
                {
                    // Printing stops at the first failed label. Labels already printed stay
                    // printed, and the client sees only the error, not how many succeeded.
                    var success = PrintLabel(data);
                    if (!success)
                    {
                        
                        ErrSocket(socket, "Eroare la tiparire ");
                        return;

                    }
                }

                // Blocks this handler's thread for two seconds after the last label before
                // replying.
                Thread.Sleep(2000);

                // For three records the reply is {"success":true,"message":"3 truse procesate."}.
                var result = new { success = true, message = $"{datalist.Count} truse procesate." };
                
                socket.Send(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                ErrSocket(socket, "Eroare la procesarea comenzii: " + ex.Message);
                
            }
        }

        /// <summary>
        /// Same flow as HandlePrint, but each record goes through the duplicate template; keep the
        /// two methods in step when changing payload handling.
        /// </summary>
        private static void HandlePrintDuplicate(object payload, IWebSocketConnection socket)
        {
            try
            {
                // Payload could be JSON string or object — let's handle both robustly

                string json = JsonConvert.SerializeObject(payload);

                // Try to parse payload as JSON array of LabelData
                List<LabelData> datalist = null;

                try
                {
                    datalist = JsonConvert.DeserializeObject<List<LabelData>>(json);
                }
                catch
                {
                    // If not a list, try to parse single object
                    try
                    {
                        var single = JsonConvert.DeserializeObject<LabelData>(json);
                        if (single != null)
                            datalist = new List<LabelData> { single };
                    }
                    catch { /* ignore */ }
                }

                if (datalist == null || datalist.Count == 0)
                {
                    ErrSocket(socket, "Payload invalid sau null.");
                    return;
                }

                // Imprimă fiecare etichetă
                foreach (var data in datalist)
                {
                    var success = PrintLabel(data, true);
                    if (!success)
                    {

                        ErrSocket(socket, "Eroare la tiparire ");
                        return;

                    }
                }

                Thread.Sleep(2000);

                var result = new { success = true, message = $"{datalist.Count} truse procesate." };

                socket.Send(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                ErrSocket(socket, "Eroare la procesarea comenzii: " + ex.Message);

            }
        }

        /// <summary>
        /// Sends the failure shape, e.g. {"success":false,"message":"Payload invalid sau null."},
        /// which mirrors the success reply with success set to false.
        /// </summary>
        static public void ErrSocket(IWebSocketConnection socket, string mess)
        {
            var resultobj = new { success = false, message = mess };
            socket.Send(JsonConvert.SerializeObject(resultobj));
        }

        /// <summary>
        /// Prints one label and returns success as a bool; failures are logged to the console and
        /// returned as false rather than thrown. Each call opens, fills and closes its own
        /// document, so no SDK state carries over between labels.
        /// </summary>
        public static bool PrintLabel(LabelData data, bool duplicate = false)
        {

            if (!duplicate)
            {
                // The path is relative, so it resolves against the process's working directory.
                string filePath = "melviRio/template.lbx";
                string printerName = "Brother QL-700";

                Document doc = new Document();

                // A failed open returns before the try, so Close is not called for a document that
                // never opened.
                if (!doc.Open(filePath))
                {
                    Console.WriteLine("Nu s-a putut deschide fișierul .lbx");
                    return false;
                }

                doc.SetPrinter(printerName, true);

                try
                {

                    // Template objects are looked up by name; a name the template lacks returns
                    // null, and that field is skipped without error.
                    var seria = doc.GetObject("seriaQR");
                    if (seria != null) seria.Text = data.Seria;

                    var io = doc.GetObject("io");
                    if (io != null) io.Text = data.IO;

                    var sarja = doc.GetObject("sarja");
                    if (sarja != null) sarja.Text = data.Sarja.ToString();
                    
                    var autoclavId = doc.GetObject("autoclavID");
                    if (autoclavId != null) autoclavId.Text = data.AutoclavID;


                    // For example, DataExpirarii "2025-07-30T13:53:00" matches the ISO pattern and
                    // prints as "30.07.2025, ora 13:53" where the culture's time separator is a
                    // colon; a missing date prints "N/A".
                    string sterilizareStr = data.ParsedSterilizare.HasValue ? data.ParsedSterilizare.Value.ToString("dd.MM.yyy, ora HH:mm") : "N/A";
                    string expirareStr = data.ParsedExpirare.HasValue ? data.ParsedExpirare.Value.ToString("dd.MM.yyyy, ora HH:mm") : "N/A";

                    var ds = doc.GetObject("DS");
                    if (ds != null) ds.Text = sterilizareStr;

                    var de = doc.GetObject("DE");
                    if (de != null) de.Text = expirareStr;

                    var descriere = doc.GetObject("Descriere");
                    if (descriere != null) descriere.Text = data.Descriere;

                    var arhiva = doc.GetObject("arh");
                    if (arhiva != null) arhiva.Text = "";

                    var qr = doc.GetObject("QR");
                    if (qr != null)
                    {
                        // The QR text repeats the label fields on one line and reuses the
                        // formatted date strings, so it shows "N/A" wherever the printed dates do.
                        qr.Text = $"Seria: {data.Seria}, IO:{data.IO}, SJ:{data.Sarja}, AutoclavID:{data.AutoclavID}, DS:{sterilizareStr}, DE:{expirareStr}, {data.Descriere}";
                    }


                    // When the job cannot start, false is returned and the finally block still
                    // closes the document.
                    if (!doc.StartPrint("Etichetă Trusă", PrintOptionConstants.bpoDefault))
                        return false;

                    doc.PrintOut(1, PrintOptionConstants.bpoDefault);
                    doc.EndPrint();

                    
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Eroare la tipărire: " + ex.Message);
                    return false;
                }
                finally
                {
                    doc.Close();
                }
            }

            else
            {
                // Same open, fill, print and close sequence, using the duplicate template, which
                // adds the sheet number, the patient and the use date.
                string filePath = "melviRio/duplicate.lbx";
                string printerName = "Brother QL-700";

                Document doc = new Document();

                if (!doc.Open(filePath))
                {
                    Console.WriteLine("Nu s-a putut deschide fișierul .lbx");
                    return false;
                }

                doc.SetPrinter(printerName, true);

                try
                {

                    var seria = doc.GetObject("seriaQR");
                    if (seria != null) seria.Text = data.Seria;

                    var fisa = doc.GetObject("FisaNr");
                    // FisaNr is nullable, and a null value prints as an empty string.
                    if (fisa != null) fisa.Text = data.FisaNr.ToString();

                    var pacient = doc.GetObject("Pacient");
                    if (pacient != null) pacient.Text = data.Pacinet;



                    // expirareStr has no field of its own on this template and appears only inside
                    // the QR text.
                    string sterilizareStr = data.ParsedSterilizare.HasValue ? data.ParsedSterilizare.Value.ToString("dd.MM.yyy, ora HH:mm") : "N/A";
                    string expirareStr = data.ParsedExpirare.HasValue ? data.ParsedExpirare.Value.ToString("dd.MM.yyyy, ora HH:mm") : "N/A";
                    string utilizareStr = data.ParsedUtilizare.HasValue ? data.ParsedUtilizare.Value.ToString("dd.MM.yyyy, ora HH:mm") : "N/A";

                    var ds = doc.GetObject("DS");
                    if (ds != null) ds.Text = sterilizareStr;

                    var du = doc.GetObject("DU");
                    if (du != null) du.Text = utilizareStr;

                    var descriere = doc.GetObject("Descriere");
                    if (descriere != null) descriere.Text = data.Descriere;

                    var arhiva = doc.GetObject("arh");
                    if (arhiva != null) arhiva.Text = "";

                    var qr = doc.GetObject("QR");
                    if (qr != null)
                    {
                        // Same QR content as the normal template, so both labels for a record
                        // encode identical text.
                        qr.Text = $"Seria: {data.Seria}, IO:{data.IO}, SJ:{data.Sarja}, AutoclavID:{data.AutoclavID}, DS:{sterilizareStr}, DE:{expirareStr}, {data.Descriere}";
                    }


                    if (!doc.StartPrint("Etichetă Trusă", PrintOptionConstants.bpoDefault))
                        return false;

                    doc.PrintOut(1, PrintOptionConstants.bpoDefault);
                    doc.EndPrint();


                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Eroare la tipărire: " + ex.Message);
                    return false;
                }
                finally
                {
                    doc.Close();
                }
            }
        }
    }
}
