/*
 * Sends one failure report as JSON to an HTTP endpoint, with local throttling and copies kept on
 * disk. Under one lock, Send reads an attempts ledger and refuses the report if its region:game_id
 * was already tried in the last 24 hours. It also refuses if three attempts fall in that window or
 * one falls in the last 15 minutes. Otherwise it shrinks oversized diagnostics, saves the report,
 * records the attempt and then posts it, expecting a short acknowledgement that echoes the report
 * id. Every path ends by setting LastOutcome and writing last-status.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class OverlayFailureDelivery {
    /// <summary>
    /// Byte limit on the UTF-8 request body: 524288 bytes.
    /// </summary>
    internal const int MaximumBytes = 512 * 1024;
    internal static string LastOutcome = "idle";
    /// <summary>
    /// Serializes Send calls in this process so two calls cannot interleave the ledger's read,
    /// prune and rewrite.
    /// </summary>
    private static readonly object deliveryGate = new object();
    internal static void Send(Dictionary<string, object> report, string directory, string endpoint) {
        lock (deliveryGate) {
        string destination = null;
        try {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
            Directory.CreateDirectory(directory);
            var ledger = Path.Combine(directory, "attempts.json");
            var attempts = File.Exists(ledger) ? (object[])serializer.DeserializeObject(File.ReadAllText(ledger, Encoding.UTF8)) : new object[0];
            // Current time as Unix seconds; the ledger's "at" values use the same scale.
            var now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // 86400 seconds is 24 hours; entries older than that are dropped here and vanish from
            // the ledger when it is rewritten below.
            var recent = attempts.Cast<Dictionary<string, object>>().Where(attempt => Convert.ToDouble(attempt["at"]) > now - 86400).ToArray();
            if (recent.Any(attempt => Convert.ToString(attempt["game"]) == report["region"] + ":" + report["game_id"])) { LastOutcome = "already-attempted"; return; }
            // A report at now=10000 is refused if any recent attempt has at > 9100, because 900
            // seconds is 15 minutes.
            if (recent.Length >= 3 || recent.Any(attempt => Convert.ToDouble(attempt["at"]) > now - 900)) { LastOutcome = "local-rate-limit"; return; }
            var diagnostics = (Dictionary<string, string>)report["diagnostics"];
            var bounded = new Dictionary<string, string>();
            // The bounded copy is put into the report first, so each Serialize below measures the
            // report as it grows; the caller's dictionary is changed too.
            report["diagnostics"] = bounded;
            // Entries are added in order, and any entry that pushes the whole report past the
            // limit is swapped for a small marker holding its length; later, smaller entries can
            // still fit.
            foreach (var pair in diagnostics) { bounded.Add(pair.Key, pair.Value); if (Encoding.UTF8.GetByteCount(serializer.Serialize(report)) > MaximumBytes) bounded[pair.Key] = serializer.Serialize(new { troncated = true, reason = "report-size-limit", originalCharacters = pair.Value.Length }); }
            var encoded = Encoding.UTF8.GetBytes(serializer.Serialize(report));
            // Even with markers the report can stay too large, for example with many keys.
            if (encoded.Length > MaximumBytes) throw new InvalidDataException("Failure report exceeded its byte budget");
            destination = Path.Combine(directory, "report-" + report["report_id"] + ".json");
            // Keeps the two most recently written report files and deletes older ones before the
            // new file is written.
            foreach (var stale in Directory.GetFiles(directory, "report-*.json").OrderByDescending(File.GetLastWriteTimeUtc).Skip(2)) File.Delete(stale);
            File.WriteAllBytes(destination, encoded);
            // The attempt is recorded before sending, so a failed send still counts against the
            // limits.
            File.WriteAllText(ledger + ".tmp", serializer.Serialize(recent.Concat(new[] { new Dictionary<string, object> { { "game", report["region"] + ":" + report["game_id"] }, { "at", now } } }).ToArray()), Encoding.UTF8);
            // File.Replace needs an existing target, so the first ledger is moved into place
            // instead.
            if (File.Exists(ledger)) File.Replace(ledger + ".tmp", ledger, null); else File.Move(ledger + ".tmp", ledger);
            LastOutcome = "sending";

            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.Timeout = 5000;
            request.ReadWriteTimeout = 5000;
            request.ContentType = "application/json";
            request.ContentLength = encoded.Length;
            // The timer caps the whole exchange at 5 seconds by aborting the request, which
            // surfaces as a WebException.
            var connectionAbort = new Timer(_ => request.Abort(), null, 5000, Timeout.Infinite);
            try {
                using (var body = request.GetRequestStream()) body.Write(encoded, 0, encoded.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    using (var body = response.GetResponseStream()) using (var received = new MemoryStream()) {
                        // The buffer is one byte larger than the limit, so an acknowledgement of
                        // 1025 bytes or more is caught by the size check.
                        var chunk = new byte[1025];
                        int count;
                        while ((count = body.Read(chunk, 0, chunk.Length)) > 0) {
                            received.Write(chunk, 0, count);
                            if (received.Length > 1024) throw new InvalidDataException("Diagnostic acknowledgement too large");
                        }
                        // A reply that is not a JSON object fails this cast and ends as a local
                        // error.
                        var acknowledgement = (Dictionary<string, object>)serializer.DeserializeObject(Encoding.UTF8.GetString(received.ToArray()));
                        if ((response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created) || !acknowledgement.ContainsKey("stored") || !(acknowledgement["stored"] is bool) || !(bool)acknowledgement["stored"] || !acknowledgement.ContainsKey("report_id") || Convert.ToString(acknowledgement["report_id"]) != Convert.ToString(report["report_id"])) throw new InvalidDataException("Server did not acknowledge this diagnostic report");
                        LastOutcome = "stored";
                    }
                }
            } finally { connectionAbort.Dispose(); }
        } catch (WebException failure) {
            // A WebException carrying a response gives its status code; otherwise the transport
            // status, such as an abort, is recorded.
            using (var response = failure.Response as HttpWebResponse) LastOutcome = response == null ? "transport-error:" + failure.Status : "http-error:" + (int)response.StatusCode;
        } catch (Exception failure) { LastOutcome = "local-error:" + failure.GetType().Name; }
        finally { try { File.WriteAllText(Path.Combine(directory, "last-status.json"), new JavaScriptSerializer().Serialize(new { at = DateTime.UtcNow.ToString("O"), reportId = report["report_id"], gameId = report["game_id"], outcome = LastOutcome, file = destination == null ? null : Path.GetFileName(destination) }), Encoding.UTF8); } catch (Exception failure) { LastOutcome += "; status-write-error:" + failure.GetType().Name; } }
        }
    }
}
