/*
 * Reads an identity chip through a separate worker process: one JSON request line goes to its
 * standard input, and one JSON response line is read from its standard output. Inputs are checked
 * first; in "CEI" mode a PIN and a 6-digit CAN are required. On success, the extra fields and the
 * portrait are kept in static properties that serve as a session cache. That cache is cleared at
 * the start of every read and by `ClearSessionCache`, and `CachePortraitFromJpeg` can fill the
 * portrait on its own. Each handled failure becomes a Result with `Success` false and a stage
 * code, built by `Fail`.
 */
using System.Text.Json;
using DALVALIX.Protection;

namespace DALVALIX
{
    /// <summary>
    /// Citirea cipului prin worker (CEI cu PIN și CAN, pașaport cu cheia MRZ, după mod); extra și portretul ultimei citiri reușite rămân cachate (per-sesiune).
    /// </summary>
    internal static class RegulaCeiRfidProcess
    {
        /// <summary>
        /// Serialized with default System.Text.Json options, so the JSON property names are exactly
        /// these parameter names.
        /// </summary>
        private sealed record Request(string MrzXml, string Mode, string? Td1Key, string Pin, string Can, int ReaderIndex);

        /// <summary>
        /// Deserialized from the worker's single output line; default options match property names
        /// case-sensitively, so the worker must use these exact names.
        /// </summary>
        private sealed record Response(
            bool Success,
            string Stage,
            string Diagnostic,
            Dictionary<int, string> ChipFields,
            Dictionary<int, string> ExtraFields,
            string? PortraitBase64,
            string? PortraitMime);

        /// <summary>
        /// Replaced rather than mutated, and it starts as an empty dictionary.
        /// </summary>
        internal static IReadOnlyDictionary<int, string> LastExtraFields { get; private set; } =
            new Dictionary<int, string>();

        /// <summary>Portret din chip (base64) — cache sesiune; nu se salvează pe disc.</summary>
        internal static string? LastPortraitBase64 { get; private set; }
        /// <summary>
        /// Paired with `LastPortraitBase64`; the two are set or cleared together.
        /// </summary>
        internal static string? LastPortraitMime { get; private set; }

        internal static void ClearSessionCache()
        {
            LastExtraFields = new Dictionary<int, string>();
            LastPortraitBase64 = null;
            LastPortraitMime = null;
        }

        /// <summary>
        /// Chip-side portrait captured in the most recent DalviVia session, convenience base64 string.
        /// </summary>
        internal static void CachePortraitFromJpeg(byte[] jpeg)
        {
            // A null or empty input leaves any cached portrait unchanged.
            if (jpeg is null || jpeg.Length == 0) return;
            LastPortraitBase64 = Convert.ToBase64String(jpeg);
            LastPortraitMime = "image/jpeg";
        }

        internal static RegulaPassportRfidReader.Result ReadChip(
            string mrzXml, string pin, string can, int readerIndex, string mode = "CEI")
        {
            // Clearing first means a failed or rejected read never exposes data left from an
            // earlier read.
            LastExtraFields = new Dictionary<int, string>();
            LastPortraitBase64 = null;
            LastPortraitMime = null;

            if (string.IsNullOrWhiteSpace(mrzXml)) return Fail("INPUT", "MRZ XML lipsa (TD1).");
            // These PIN and CAN checks apply only when the mode is "CEI"; other modes go straight
            // on.
            if (mode == "CEI" && string.IsNullOrWhiteSpace(pin)) return Fail("NEED_PIN", "PIN CEI lipsa.");
            if (mode == "CEI" && (string.IsNullOrWhiteSpace(can) || can.Length != 6 || !can.All(char.IsDigit)))
                return Fail("NEED_CAN", "CAN CEI lipsa (6 cifre).");

            string? td1Key = null;
            // The key is sent only if extraction succeeds and yields exactly 90 characters;
            // otherwise null is sent, and the worker still receives the full MRZ XML.
            if (RegulaPassportRfidReader.TryGetTd1MrzKey(mrzXml, out var key, out _) && key.Length == 90)
                td1Key = key;

            try
            {
                if (!RegulaRfidWorkerLaunch.TryCreateStartInfo(out var psi, out var launchDiag) || psi is null)
                    return Fail("WORKER_MISSING", launchDiag);

                using var proc = System.Diagnostics.Process.Start(psi);
                if (proc is null) return Fail("PROCESS", "Nu s-a putut porni worker-ul RFID.");

                var req = new Request(mrzXml, mode, td1Key, pin, can, readerIndex);
                // The whole request is written as one line, and closing stdin marks the end of
                // input for the worker.
                proc.StandardInput.WriteLine(JsonSerializer.Serialize(req));
                proc.StandardInput.Close();

                var readTask = proc.StandardOutput.ReadLineAsync();
                // Only the first output line is awaited, for up to 180 seconds. On timeout the
                // whole process tree is killed, and any exception from killing it is ignored.
                if (!readTask.Wait(TimeSpan.FromSeconds(180)))
                {
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    return Fail("TIMEOUT", "RFID CEI depaseste 180 secunde.");
                }

                var line = readTask.Result;
                // Once the line has arrived, the worker gets a further 5 seconds to exit before it
                // is killed.
                if (!proc.WaitForExit(5000))
                {
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    return Fail("WORKER_EXIT_TIMEOUT", "Worker RFID CEI nu s-a terminat.");
                }
                if (string.IsNullOrWhiteSpace(line))
                    return Fail("PROTOCOL", "Worker CEI fara raspuns JSON.");

                var resp = JsonSerializer.Deserialize<Response>(line);
                if (resp is null) return Fail("PROTOCOL", "Raspuns CEI invalid.");
                // The cache is filled only on success; on failure it stays as it was cleared at
                // the top.
                if (resp.Success)
                {
                    LastExtraFields = resp.ExtraFields ?? new Dictionary<int, string>();
                    LastPortraitBase64 = resp.PortraitBase64;
                    LastPortraitMime = resp.PortraitMime;
                }

                // Null fields from the JSON are replaced with defaults, so the Result always has a
                // stage, a diagnostic and non-null dictionaries.
                return new RegulaPassportRfidReader.Result(
                    resp.Success,
                    resp.Stage ?? "UNKNOWN",
                    resp.Diagnostic ?? "",
                    resp.ChipFields ?? new Dictionary<int, string>())
                {
                    ExtraFields = resp.ExtraFields ?? new Dictionary<int, string>(),
                    PortraitBase64 = resp.PortraitBase64,
                    PortraitMime = resp.PortraitMime,
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                System.ComponentModel.Win32Exception or JsonException or AggregateException or
                InvalidOperationException)
            {
                // Only the filtered exception types become PROCESS failures; any other exception
                // propagates. `AggregateException` can come from `readTask.Wait` when the read
                // faults.
                return Fail("PROCESS", $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Failure results carry an empty chip-field dictionary and no extra fields or portrait.
        /// </summary>
        internal static RegulaPassportRfidReader.Result Fail(string stage, string diagnostic) =>
            new(false, stage, diagnostic, new Dictionary<int, string>());
    }
}
