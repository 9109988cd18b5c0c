// Stand-in for the licence server whose address lives in image.dat (never made here). It listens on loopback only
// (http://127.0.0.1:PORT/, the port given by the caller) and answers as GarmeRa.Licensing expects, always refusing:
//   GET (any path)   -> 404 "404 - Not Found", the page OnlineServer takes for a live server;
//   POST .../register, .../login -> ServerMessage { errcode = -30 }, which the program shows and exits on;
//   POST .../send    -> the incident report is appended as one line to the record file; answers 1 (received).
// Start: mono LicenseServer.exe PORT [RECORD_FILE]   (RECORD_FILE defaults to incidents.log)
using System.Net;
using System.Text;

namespace LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly object fileLock = new object();
        public string Url { get; }
        public string RecordFile { get; }

        public RefusingLicenseServer(int port, string recordFile)
        {
            Url = $"http://127.0.0.1:{port}/";
            RecordFile = recordFile;
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Answer(ctx); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath, body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            int status = 200;
            string answer;
            if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/register"))
                answer = Refusal("Serverul de licențiere nu înregistrează licențe noi.");
            else if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/login"))
                answer = Refusal("Licența nu este recunoscută de serverul de licențiere.");
            else if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/send"))
            {
                lock (fileLock)
                    File.AppendAllText(RecordFile, DateTime.Now.ToString("s") + " " + body + Environment.NewLine);
                answer = "1";
            }
            else
            {
                status = 404;
                answer = "404 - Not Found";
            }
            Console.WriteLine($"{ctx.Request.HttpMethod} {path} -> {status} {answer}");
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = answer.StartsWith("{") ? "application/json" : "text/plain";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string Refusal(string message) =>
            "{\"errcode\":-30,\"message\":\"" + message + "\",\"datainreg\":null,\"dataexp\":null}";

        public void Dispose() => listener.Close();

        private static void Main(string[] args)
        {
            using var server = new RefusingLicenseServer(int.Parse(args[0]), args.Length > 1 ? args[1] : "incidents.log");
            Console.WriteLine("Licence server stand-in (always refuses) at " + server.Url + ", incidents to " + server.RecordFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
