/*
 * Runs as a one-shot worker: it checks the host session, reads one JSON request line from standard
 * input, reads DG1 through either the passport or the eID path, and writes one JSON response line
 * to standard output. All outcomes, including exceptions, go through Send, which returns exit code
 * 0 on success and 2 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DALVALIX;
using DALVALIX.Protection;

internal static class Program
{
    private static int Main()
    {
        try
        {
            if (!DalviViaHostSession.ValidateWorkerEntry())
                return Send(new Response(false, "HOST", "Worker RFID: acces neautorizat (lipsă DalviVia.exe).", new()));

            DalviViaComponentGuard.MarkLicensedWorkerHost();

            var input = Console.In.ReadLine();
            // Case-insensitive matching accepts property names in any letter case, such as mrzXml
            // or MrzXml.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // An empty or whitespace-only line gives a null request, which the next check reports
            // as missing MRZ XML.
            var request = string.IsNullOrWhiteSpace(input)
                ? null
                : JsonSerializer.Deserialize<Request>(input, options);
            if (request is null || string.IsNullOrWhiteSpace(request.MrzXml))
                return Send(new Response(false, "INPUT", "MRZ XML lipsa", new()));

            // Mode PASSPORT always takes ReadDg1. Otherwise ReadEidDg1 is used when the mode is
            // CEI, a TD1 key is supplied, or a TD1 key can be taken from the MRZ XML. For example,
            // an empty mode with no key goes to ReadDg1 when no TD1 key can be taken from the MRZ.
            var result = !string.Equals(request.Mode, "PASSPORT", StringComparison.OrdinalIgnoreCase) &&
                         (string.Equals(request.Mode, "CEI", StringComparison.OrdinalIgnoreCase) ||
                          !string.IsNullOrEmpty(request.Td1Key) ||
                          RegulaPassportRfidReader.TryGetTd1MrzKey(request.MrzXml, out _, out _))
                ? RegulaPassportRfidReader.ReadEidDg1(
                    request.MrzXml,
                    request.Td1Key,
                    request.Pin,
                    request.Can,
                    request.ReaderIndex)
                : RegulaPassportRfidReader.ReadDg1(
                    request.MrzXml,
                    request.ReaderIndex);
            return Send(new Response(
                result.Success, result.Stage, result.Diagnostic,
                result.ChipFields.ToDictionary(pair => pair.Key, pair => pair.Value),
                result.ExtraFields.ToDictionary(pair => pair.Key, pair => pair.Value),
                result.PortraitBase64, result.PortraitMime));
        }
        catch (Exception ex)
        {
            // The exception's type name and message are sent as a failed WORKER-stage response.
            return Send(new Response(false, "WORKER", ex.GetType().Name + ": " + ex.Message, new()));
        }
    }

    private static int Send(Response response)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(response));
        Console.Out.Flush();
        // The caller can tell success from failure by the exit code alone, without parsing the
        // JSON.
        return response.Success ? 0 : 2;
    }

    private sealed record Request(
        string MrzXml,
        string Mode,
        string? Td1Key,
        string? Pin,
        string? Can,
        int ReaderIndex);

    private sealed record Response(
        bool Success,
        string Stage,
        string Diagnostic,
        Dictionary<int, string> ChipFields,
        Dictionary<int, string>? ExtraFields = null,
        string? PortraitBase64 = null,
        string? PortraitMime = null);
}
