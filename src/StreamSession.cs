/*
 * Tracks the current player's profile and which Arena rating results count toward a stream, and
 * persists that state to stream-session.json. Observe switches the profile when the player or game
 * changes. Reset, Broadcast and SuspendBroadcast decide which results count: excluded holds full
 * match keys that are ignored, and eligible holds keys made from a match ID's numeric part that
 * still count while tracking is off. Refresh reads the results file, posts unacknowledged match
 * IDs to the rating service outside the lock, and applies the receipt. State builds the snapshot.
 * Mutations happen under gate and are followed by Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections;

class StreamSession
{
    readonly object gate = new object();
    readonly string path;
    readonly string resultsPath;
    Dictionary<string, object> profile;
    Dictionary<string, object>[] results = new Dictionary<string, object>[0];
    string startedAt;
    string observedGame;
    /// <summary>
    /// Entries have the form region|riotId|matchId, using the normalized identity from Key.
    /// </summary>
    HashSet<string> excluded = new HashSet<string>();
    /// <summary>
    /// Match keys already confirmed by a rating receipt, in the same identity|matchId form.
    /// </summary>
    HashSet<string> acknowledged = new HashSet<string>();
    string requestSignature;
    DateTime nextReceipt;
    string pendingStatus = "Waiting for player";
    bool receiptReady;
    bool broadcasting;
    bool tracking;
    /// <summary>
    /// Entries have the form region|riotId|number, where number is the part of a match ID after the
    /// underscore, the same shape Observe builds from gameId.
    /// </summary>
    HashSet<string> eligible = new HashSet<string>();

    internal StreamSession(string directory)
    {
        path = Path.Combine(directory, "stream-session.json");
        resultsPath = Path.Combine(directory, "plugins", "arenasweats", "rating-results.json");
        if (File.Exists(path))
        {
            Dictionary<string, object> saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            profile = (Dictionary<string, object>)saved["profile"];
            // The broadcasting, tracking and eligible keys are optional and default to false or
            // empty, while profile, startedAt, excluded and acknowledged must be present.
            broadcasting = saved.ContainsKey("broadcasting") && Convert.ToBoolean(saved["broadcasting"]);
            tracking = saved.ContainsKey("tracking") && Convert.ToBoolean(saved["tracking"]);
            if (saved.ContainsKey("eligible")) eligible = new HashSet<string>(((IEnumerable)saved["eligible"]).Cast<object>().Select<object, string>(Convert.ToString));
            startedAt = (string)saved["startedAt"];
            excluded = new HashSet<string>(((IEnumerable)saved["excluded"]).Cast<object>().Select<object, string>(Convert.ToString));
            acknowledged = new HashSet<string>(((IEnumerable)saved["acknowledged"]).Cast<object>().Select<object, string>(Convert.ToString));
        }
    }

    /// <summary>
    /// Region plus riotId normalized with NFKC, trimmed and lowercased, so differently cased or
    /// full-width spellings compare equal. For example, region "EUW" and " Name#TAG" give
    /// "EUW|name#tag".
    /// </summary>
    static string Key(Dictionary<string, object> row) { return Convert.ToString(row["region"]) + "|" + Convert.ToString(row["riotId"]).Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant(); }

    void Save()
    {
        string temp = path + ".tmp";
        File.WriteAllText(temp, new JavaScriptSerializer().Serialize(new { profile, startedAt, excluded = excluded.ToArray(), acknowledged = acknowledged.ToArray(), broadcasting, tracking, eligible = eligible.ToArray() }));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    internal void Observe(Dictionary<string, object> state)
    {
        lock (gate)
        {
            // When the game is unchanged, only a newly added eligible entry is saved and the
            // profile is left as it is.
            string next = Key(state) + "|" + Convert.ToString(state["gameId"]);
            bool added = tracking && eligible.Add(next);
            if (next == observedGame) { if (added) Save(); return; }
            observedGame = next;
            profile = new Dictionary<string, object>();
            // Seven fields are copied from the state; a missing one throws from the indexer.
            foreach (string field in new[] { "region", "riotId", "rating", "playerRank", "division", "badges", "playerHash" }) profile.Add(field, state[field]);
            // A new player or game clears the receipt, so State hides delta and gameCount until
            // Refresh completes again.
            receiptReady = false; requestSignature = null; pendingStatus = "Checking published rating";
            Save();
        }
    }

    internal void ClearProfile()
    {
        lock (gate) { profile = null; observedGame = requestSignature = null; receiptReady = false; pendingStatus = "Player card hidden by Streamer Mode"; Save(); }
    }

    Dictionary<string, object>[] ReadResults()
    {
        if (!File.Exists(resultsPath)) return new Dictionary<string, object>[0];
        using (FileStream stream = new FileStream(resultsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (StreamReader reader = new StreamReader(stream))
        {
            return new JavaScriptSerializer().Deserialize<object[]>(reader.ReadToEnd()).Cast<Dictionary<string, object>>().Select(row =>
            {
                // Each row needs an int placing from 1 to 6, an int change and a match ID such as
                // "EUW1_7001234"; any bad row rejects the whole file, and only five fields are
                // kept.
                if (!(row["placing"] is int) || (int)row["placing"] < 1 || (int)row["placing"] > 6 || !(row["change"] is int) || !System.Text.RegularExpressions.Regex.IsMatch((string)row["matchId"], "^[A-Z0-9]{2,4}_[0-9]{1,20}$")) throw new InvalidDataException("Invalid saved Arena result");
                return new Dictionary<string, object> { { "region", row["region"] }, { "riotId", row["riotId"] }, { "matchId", row["matchId"] }, { "placing", row["placing"] }, { "change", row["change"] } };
            }).ToArray();
        }
    }

    internal void Reset(bool manual = true)
    {
        // Every result already on disk is excluded, so only later matches count. Tracking turns on
        // for a manual reset or while broadcasting, and startedAt uses the round-trip ISO format.
        lock (gate) { results = ReadResults(); excluded = new HashSet<string>(results.Select(row => Key(row) + "|" + row["matchId"])); eligible.Clear(); tracking = manual || broadcasting; startedAt = DateTime.UtcNow.ToString("o"); Save(); }
    }

    internal void SuspendBroadcast()
    {
        lock (gate)
        {
            if (!broadcasting || !tracking) return;
            // Before tracking stops, results that currently count are recorded in eligible by
            // match number, so State still counts them while tracking is off.
            foreach (Dictionary<string, object> row in ReadResults()) if (!excluded.Contains(Key(row) + "|" + row["matchId"])) eligible.Add(Key(row) + "|" + Convert.ToString(row["matchId"]).Split('_')[1]);
            tracking = false; Save();
        }
    }

    internal void Broadcast(bool live, bool newStream = false)
    {
        lock (gate)
        {
            // Going live for the first time, or with newStream set, starts a fresh session through
            // Reset, which also turns tracking on.
            if (live && (!broadcasting || newStream)) Reset();
            // This is reached only when resuming a broadcast that is not tracking: results whose
            // match number is not eligible, such as games played while off air, are excluded.
            if (live && !tracking) foreach (Dictionary<string, object> row in ReadResults()) if (!eligible.Contains(Key(row) + "|" + Convert.ToString(row["matchId"]).Split('_')[1])) excluded.Add(Key(row) + "|" + row["matchId"]);
            // Going off air while tracking keeps the results counted so far as eligible.
            if (!live && tracking) foreach (Dictionary<string, object> row in ReadResults()) if (!excluded.Contains(Key(row) + "|" + row["matchId"])) eligible.Add(Key(row) + "|" + Convert.ToString(row["matchId"]).Split('_')[1]);
            // No state change means no write.
            if (broadcasting == live && tracking == live) return;
            broadcasting = tracking = live; Save();
        }
    }

    // Do not touch the network while holding the lock. The request carries only region,
    // player hash and match IDs.
    internal void Refresh(Func<object, Dictionary<string, object>> fetch)
    {
        string identity;
        string signature;
        object request;
        string[] checkedMatches;
        Dictionary<string, object>[] currentResults;
        lock (gate)
        {
            currentResults = ReadResults();
            // Results are refreshed even when there is no profile, so State sees current rows.
            results = currentResults;
            if (profile == null) return;
            identity = Key(profile);
            // Match IDs of the current player that no receipt has yet acknowledged.
            checkedMatches = currentResults.Where(row => Key(row) == identity && !acknowledged.Contains(identity + "|" + row["matchId"])).Select(row => (string)row["matchId"]).Distinct().ToArray();
            if (checkedMatches.Length == 0)
            {
                receiptReady = true; pendingStatus = "No pending rating changes"; return;
            }
            ulong playerHash;
            // The player hash must parse as a nonzero unsigned 64-bit number before anything is
            // sent.
            if (!ulong.TryParse(Convert.ToString(profile["playerHash"]), out playerHash) || playerHash == 0)
            { receiptReady = false; pendingStatus = "Waiting for a published player profile"; return; }
            signature = identity + "|" + string.Join(",", checkedMatches);
            // The same pending set is requested at most once per 60 seconds unless a fetch
            // delegate is supplied.
            if (fetch == null && signature == requestSignature && DateTime.UtcNow < nextReceipt) return;
            // The signature is recorded before the request so that a reply to an older request can
            // be recognized and dropped.
            requestSignature = signature; nextReceipt = DateTime.UtcNow.AddSeconds(60); receiptReady = false; pendingStatus = "Checking published rating";
            request = new { region = profile["region"], playerHash = profile["playerHash"], matchIds = checkedMatches };
        }
        try
        {
            Dictionary<string, object> receipt;
            if (fetch != null)
                receipt = fetch(request);
            else
            {
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(Program.RatingsService + "/api/desktop/rating-receipts");
                http.Method = "POST";
                http.ContentType = "application/json";
                http.Timeout = 5000; http.ReadWriteTimeout = 5000;
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(request));
                http.ContentLength = body.Length;
                using (Stream output = http.GetRequestStream()) output.Write(body, 0, body.Length);
                using (WebResponse response = http.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    receipt = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            lock (gate)
            {
                // The reply is ignored if the profile was cleared or switched, or if a newer
                // request replaced this one while the request was in flight.
                if (profile == null || identity != Key(profile) || signature != requestSignature) return;
                if (!Convert.ToBoolean(receipt["available"])) { pendingStatus = "Waiting for rating publication"; return; }
                // This exception is not a WebException, so it escapes the catch below to the
                // caller.
                if (Convert.ToString(receipt["player_hash"]) != Convert.ToString(profile["playerHash"])) throw new InvalidDataException("Rating receipt belongs to another player");
                foreach (object matchId in (IEnumerable)receipt["rating_match_ids"]) acknowledged.Add(identity + "|" + Convert.ToString(matchId));
                profile["rating"] = Convert.ToInt32(receipt["rating"]);
                profile["playerRank"] = receipt["player_rank"];
                // Only the first word of the league rank is kept, lowercased; for example, "Gold
                // II" becomes "gold".
                profile["division"] = Convert.ToString(receipt["league_rank"]).Split(' ')[0].ToLowerInvariant();
                receiptReady = true; pendingStatus = "Published rating checked"; Save();
            }
        }
        catch (WebException error) { lock (gate) if (profile != null && identity == Key(profile)) pendingStatus = "Rating check failed: " + error.Status; }
    }

    internal object State()
    {
        lock (gate)
        {
            // Results for the current player only; with no profile, every list is empty.
            Dictionary<string, object>[] account = profile == null ? new Dictionary<string, object>[0] : results.Where(row => Key(row) == Key(profile)).ToArray();
            // Counted rows need a started session and a key that is not excluded, plus either
            // active tracking or an eligible match number.
            Dictionary<string, object>[] rows = startedAt == null ? new Dictionary<string, object>[0] : account.Where(row => !excluded.Contains(Key(row) + "|" + row["matchId"]) && (tracking || eligible.Contains(Key(row) + "|" + Convert.ToString(row["matchId"]).Split('_')[1]))).ToArray();
            Dictionary<string, object>[] pending = account.Where(row => !acknowledged.Contains(Key(row) + "|" + row["matchId"])).ToArray();
            // A copy of the top-level profile dictionary, so callers cannot change the stored one.
            Dictionary<string, object> player = profile == null ? null : new Dictionary<string, object>(profile);
            // At most 20 rows, taken from the end of the file order and reversed.
            var recent = rows.Reverse().Take(20).Select(row => new { placing = row["placing"], change = row["change"] }).ToArray();
            // Delta sums the changes of unacknowledged rows only once a receipt is ready. For
            // example, pending changes of +12 and -8 give a delta of 4 and a gameCount of 2.
            var delta = receiptReady ? (int?)pending.Sum(row => (int)row["change"]) : null;
            var gameCount = receiptReady ? (int?)pending.Length : null;
            // Broadcasting is reported only while tracking is also on.
            return new { player, startedAt, broadcasting = broadcasting && tracking, rowCount = rows.Length, recent, delta, gameCount, status = pendingStatus };
        }
    }
}
