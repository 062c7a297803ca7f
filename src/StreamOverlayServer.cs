/*
 * Runs a small HTTP/1.1 server on the loopback interface for a stream overlay. It serves embedded
 * pages, optional asset files, a JSON state feed, settings and a few POST actions. Static members
 * (Publish, SetVisibility, ClearProfile, RoundCardsRequested) let other code push the latest data
 * and read requests, but only while an instance is Running; the constructor points them at its own
 * session. Two background threads run here: an accept loop that hands each connection to the
 * thread pool, with at most eight at once, and a session loop that refreshes configuration about
 * once a second and suspends broadcasting when the status lease lapses. Each request is read up to
 * its blank line, checked against Host and Origin, routed, answered once and closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Text;
using System.Web.Script.Serialization;
[assembly: AssemblyVersion("0.0.0.0")]

internal sealed class StreamOverlayServer : IDisposable
{
    /// <summary>
    /// Holds the latest published value, already serialized; /state treats it as absent once
    /// Expires has passed.
    /// </summary>
    private static volatile Snapshot snapshot;
    /// <summary>
    /// Copied from configuration.RoundsEnabled on every pass of the session loop.
    /// </summary>
    private static volatile bool roundsEnabled = true;
    /// <summary>
    /// Static handle so the static ClearProfile and Publish can reach this instance's session; null
    /// when no data directory was given.
    /// </summary>
    private static volatile StreamSession currentSession;
    private readonly StreamSession session;
    private static readonly byte[] inactive = Encoding.UTF8.GetBytes("{\"active\":false}");
    internal const int Port = 18763;
    internal static volatile bool Running;
    internal static bool RoundCardsRequested
    {
        // True only while a "?rounds=1" state request came in under 3 seconds ago and rounds are
        // enabled; a request at T reads true at T+2s but false at T+3s, because the comparison is
        // strict.
        get { return Running && roundsEnabled && DateTime.UtcNow.Ticks - Interlocked.Read(ref roundsRequestedAt) < TimeSpan.FromSeconds(3).Ticks; }
    }
    private readonly StreamConfiguration configuration;
    /// <summary>
    /// Guards obsClient, obsSequence and obsLease, which both the request handler and the session
    /// loop touch; obsLease starts at DateTime.MinValue, so the lease counts as expired until a
    /// status arrives.
    /// </summary>
    private readonly object obsGate = new object();
    private string obsClient;
    private long obsSequence;
    private DateTime obsLease;
    private static volatile Interaction visibility;

    internal static void SetVisibility(bool tab, object[] players)
    {
        // A whole new object is swapped in, so a reader never sees Tab, Players and At from
        // different calls.
        if (Running) visibility = new Interaction(tab, players);
    }

    internal static void ClearProfile()
    {
        StreamSession current = currentSession;
        if (Running && current != null) current.ClearProfile();
    }

    private sealed class Interaction
    {
        internal readonly bool Tab;
        internal readonly object[] Players;
        internal readonly long At = DateTime.UtcNow.Ticks;
        internal Interaction(bool tab, object[] players)
        {
            Tab = tab;
            Players = players;
        }
    }

    internal static void Publish(object value)
    {
        if (!Running) return;
        // A null value clears the snapshot, so /state falls back to the inactive payload.
        Snapshot next = value == null ? null : new Snapshot(value);
        snapshot = next; StreamSession current = currentSession;
        if (value != null && current != null)
            current.Observe(new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(next.Json)));
    }

    private sealed class Snapshot
    {
        internal readonly byte[] Json;
        /// <summary>
        /// A snapshot lives 10 seconds, so a publisher must call again within that time to keep the
        /// overlay active.
        /// </summary>
        internal readonly DateTime Expires = DateTime.UtcNow.AddSeconds(10);
        internal Snapshot(object value) { Json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)); }
    }

    private readonly Thread sessionWorker;
    private static long roundsRequestedAt;
    private readonly TcpListener listener;
    private readonly Thread worker;
    private volatile bool stopping;
    private readonly Dictionary<string, byte[]> pages = new Dictionary<string, byte[]>();
    /// <summary>
    /// Allows at most eight requests in flight; the accept loop closes any extra connection at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim clients = new SemaphoreSlim(8);
    internal readonly int BoundPort;
    internal StreamOverlayServer(int port, string assetsDirectory = null, string dataDirectory = null)
    {
        // Every embedded resource is required; a missing one throws before the listener is bound.
        foreach (string file in new[] { "setup.html", "overlay.html", "stream.css", "stream.js", "setup.js", "arenasweats-logo.png", "layout.js" })
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("stream." + file))
            using (MemoryStream copy = new MemoryStream())
            {
                if (stream == null) throw new InvalidDataException("Missing stream overlay resource: " + file);
                stream.CopyTo(copy); pages.Add("/" + file, copy.ToArray());
            }
        }
        if (assetsDirectory != null)
        {
            // These files are read from disk only when a directory is given; File.ReadAllBytes
            // throws if any listed name is missing, so construction fails.
            foreach (string asset in new[] { "corner.png", "top-edge.png", "side-edge.png", "Montserrat-Regular.ttf", "Montserrat-Bold.ttf" }.Concat(new[] { "unranked", "iron", "bronze", "silver", "gold", "platinum", "emerald", "diamond", "master", "grandmaster", "challenger" }.Select(rank => "rank-" + rank + ".png")).Concat(new[] { "pr", "ot", "tt", "tht", "vr", "fb", "ae", "ag-ch", "ag-gm", "ag-m", "ag-d", "ag-e", "ag-p", "ag-g", "ag-s", "ag-b", "ag-i" }.Select(badge => "badge-" + badge + ".png")))
                pages.Add("/assets/" + asset, File.ReadAllBytes(Path.Combine(assetsDirectory, asset)));
        }
        configuration = new StreamConfiguration(dataDirectory);
        // Without a data directory there is no session: POST actions answer 409 and /state omits
        // "session".
        session = dataDirectory == null ? null : new StreamSession(dataDirectory);
        currentSession = session;
        sessionWorker = new Thread(delegate() {
            while (!stopping) {
                configuration.Refresh(); roundsEnabled = configuration.RoundsEnabled;
                if (session != null) {
                    bool lockTaken = false;
                    // If no accepted status arrived within the 6-second lease, broadcasting is
                    // suspended; holding the lock keeps this from interleaving with a status
                    // update in progress.
                    try { Monitor.Enter(obsGate, ref lockTaken); if (DateTime.UtcNow > obsLease) session.SuspendBroadcast(); }
                    finally { if (lockTaken) Monitor.Exit(obsGate); }
                    session.Refresh(null);
                }
                // Sleeps in 100 ms slices so Dispose's stopping flag is seen within about 100 ms,
                // not after a full second.
                for (int waited = 0; waited < 10 && !stopping; waited++) Thread.Sleep(100);
            }
        });
        sessionWorker.IsBackground = true;
        sessionWorker.Name = "ArenaSweats stream results";
        // Bound to loopback only; BoundPort reads the real port, which differs from the argument
        // when 0 lets the system choose.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.ExclusiveAddressUse = true;
        listener.Start(16);
        BoundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        worker = new Thread(delegate() {
            while (!stopping)
            {
                // Polling Pending instead of blocking in AcceptTcpClient lets the loop check
                // stopping every 25 ms, so Dispose can Join it.
                if (!listener.Pending()) { Thread.Sleep(25); continue; }
                TcpClient client = listener.AcceptTcpClient();
                // Wait(0) never blocks: when all eight slots are taken, the connection is dropped.
                if (!clients.Wait(0)) { client.Close(); continue; }
                ThreadPool.QueueUserWorkItem(delegate(object unused) {
                    // IOException from timeouts or dropped peers is swallowed; the finally always
                    // closes the client and frees the slot.
                    try { Serve(client); }
                    catch (IOException) { }
                    finally { client.Close(); clients.Release(); }
                });
            }
        });
        worker.IsBackground = true;
        worker.Name = "ArenaSweats OBS";
        // Running is set before the threads start, so the static entry points work as soon as
        // requests can be served.
        Running = true; worker.Start(); sessionWorker.Start();
    }
    private void Serve(TcpClient client)
    {
        // Two-second timeouts limit how long a slow client can hold one of the eight slots.
        client.ReceiveTimeout = 2000;
        client.SendTimeout = 2000;
        using (NetworkStream stream = client.GetStream())
        {
            byte[] buffer = new byte[8192];
            int used = 0;
            while (used < buffer.Length)
            {
                // Reading one byte at a time stops exactly at the blank line, so a POST body stays
                // unread in the stream for the handler below.
                int next = stream.ReadByte();
                // If the peer closes before the headers end, no response is sent.
                if (next < 0) return;
                buffer[used++] = (byte)next;
                if (used >= 4 && buffer[used - 4] == 13 && buffer[used - 3] == 10 && buffer[used - 2] == 13 && buffer[used - 1] == 10) break;
            }

            string[] lines = Encoding.ASCII.GetString(buffer, 0, used).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] request = lines[0].Split(' ');
            string host = null, origin = null;
            int contentLength = -1;
            // A full buffer means the terminator was not seen, or it ended on the very last byte;
            // both count as malformed.
            bool malformed = used == buffer.Length || request.Length != 3;
            for (int i = 1; i < lines.Length && lines[i].Length > 0; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0) { malformed = true; break; }
                string name = lines[i].Substring(0, colon), value = lines[i].Substring(colon + 1).Trim();
                // Only Content-Length bodies are read, so any Transfer-Encoding header makes the
                // request malformed.
                if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) malformed = true;
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int parsedLength;
                    // A second Content-Length, a non-number, or a value outside 0..8192 is
                    // malformed.
                    if (contentLength != -1 || !int.TryParse(value, out parsedLength) || parsedLength < 0 || parsedLength > 8192) malformed = true;
                    else contentLength = parsedLength;
                }
                // A repeated Host or Origin header is malformed.
                if (name.Equals("Host", StringComparison.OrdinalIgnoreCase)) { if (host != null) malformed = true; host = value; }
                if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase)) { if (origin != null) malformed = true; origin = value; }
            }
            string expectedHost = "127.0.0.1:" + BoundPort;
            int status = malformed ? 400 :
                host != expectedHost || (origin != null && origin != "http://" + expectedHost) ? 403 :
                request[0] != "GET" && request[0] != "POST" ? 405 : 200;
            byte[] body = new byte[0];
            string contentType = "text/plain; charset=utf-8";
            if (status == 200)
            {
                // The query is stripped for routing only; /state still looks at the raw target.
                string path = request[1].Split('?')[0];
                if (request[0] == "POST")
                {
                    string[] actions = { "/session/start", "/layout/save", "/layout/reset", "/obs/status" };
                    if (!actions.Contains(path)) status = 405;
                    else if (origin != "http://" + expectedHost) status = 403;
                    else if (session == null) status = 409;
                    else try
                    {
                        if (path == "/session/start") session.Reset(false);
                        else if (path == "/layout/reset") configuration.Reset();
                        else
                        {
                            // Only /layout/save and /obs/status read a body, and they need at
                            // least one byte.
                            if (contentLength < 1) throw new InvalidDataException("A JSON body is required");
                            byte[] json = new byte[contentLength]; int total = 0;
                            while (total < json.Length)
                            {
                                int count = stream.Read(json, total, json.Length - total);
                                if (count == 0) throw new InvalidDataException("Incomplete request");
                                total += count;
                            }
                            string text = Encoding.UTF8.GetString(json);
                            if (path == "/layout/save") configuration.Save(text);
                            else
                            {
                                Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                                Guid clientId;
                                // JavaScriptSerializer gives int for whole JSON numbers that fit
                                // Int32; sequence must be such an int of 1 or more, and streaming
                                // must be a bool.
                                if (data == null || !data.ContainsKey("clientId") || !Guid.TryParse(Convert.ToString(data["clientId"]), out clientId) ||
                                    !data.ContainsKey("streaming") || !(data["streaming"] is bool) ||
                                    !data.ContainsKey("sequence") || !(data["sequence"] is int) || (int)data["sequence"] < 1)
                                    throw new InvalidDataException("Invalid OBS status");
                                bool lockTaken = false;
                                try
                                {
                                    Monitor.Enter(obsGate, ref lockTaken);
                                    string id = clientId.ToString();
                                    // A status counts only from no client yet, the current client,
                                    // or any client once the lease has expired; another client is
                                    // ignored while a lease is live.
                                    if (obsClient == null || obsClient == id || DateTime.UtcNow > obsLease)
                                    {
                                        // Switching clients resets the sequence, so the new
                                        // client's sequence 1 is accepted.
                                        if (obsClient != id) { obsClient = id; obsSequence = 0; }
                                        // Repeated or older sequences are ignored: with
                                        // obsSequence at 5, a 5 is dropped, while a 6 is taken and
                                        // extends the lease to now plus 6 seconds.
                                        if ((int)data["sequence"] > obsSequence)
                                        {
                                            obsSequence = (int)data["sequence"];
                                            obsLease = DateTime.UtcNow.AddSeconds(6);
                                            // "started" is optional, but if present it must be a
                                            // bool or the request gets 400.
                                            if (data.ContainsKey("started") && !(data["started"] is bool)) throw new InvalidDataException("Invalid OBS start flag");
                                            session.Broadcast((bool)data["streaming"], data.ContainsKey("started") && (bool)data["started"]);
                                        }
                                    }
                                }
                                finally { if (lockTaken) Monitor.Exit(obsGate); }
                            }
                        }
                        // Also reached when a status is ignored, so the client sees ok either way.
                        body = Encoding.UTF8.GetBytes("{\"ok\":true}"); contentType = "application/json";
                    }
                    catch (ArgumentException error) { status = 400; body = Encoding.UTF8.GetBytes(error.Message); }
                    catch (InvalidDataException error) { status = 400; body = Encoding.UTF8.GetBytes(error.Message); }
                }
                else if (path == "/settings")
                {
                    body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(configuration.State()));
                    contentType = "application/json";
                }
                else if (path == "/state")
                {
                    // Only a target ending exactly in "?rounds=1" stamps the time that
                    // RoundCardsRequested reads.
                    if (request[1].EndsWith("?rounds=1", StringComparison.Ordinal)) Interlocked.Exchange(ref roundsRequestedAt, DateTime.UtcNow.Ticks);
                    Snapshot current = snapshot;
                    // A missing or expired snapshot yields {"active":false}; decoding into a
                    // dictionary lets extra fields be added before the payload is serialized
                    // again.
                    Dictionary<string,object> payload = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(current != null && current.Expires > DateTime.UtcNow ? current.Json : inactive));
                    Interaction interaction = visibility;
                    // tab is true only when the last SetVisibility call was under a second ago and
                    // asked for the tab.
                    payload["tab"] = interaction != null && DateTime.UtcNow.Ticks - interaction.At < TimeSpan.FromSeconds(1).Ticks && interaction.Tab;
                    // Players are sent only when tab is shown and the snapshot is active; tab
                    // being true means interaction is not null here.
                    payload["roundPlayers"] = Convert.ToBoolean(payload["tab"]) && Convert.ToBoolean(payload["active"]) ? interaction.Players : new object[0];
                    if (session != null) payload["session"] = session.State();
                    payload["settings"] = configuration.State();
                    body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
                    contentType = "application/json; charset=utf-8";
                }
                else
                {
                    // "/" and "/overlay" are aliases for the two embedded HTML pages.
                    if (path == "/") path = "/setup.html";
                    if (path == "/overlay") path = "/overlay.html";
                    if (!pages.TryGetValue(path, out body)) { status = 404; body = new byte[0]; }
                    else contentType = path.EndsWith(".js") ? "text/javascript; charset=utf-8" : path.EndsWith(".css") ? "text/css; charset=utf-8" : path.EndsWith(".png") ? "image/png" : path.EndsWith(".ttf") ? "font/ttf" : "text/html; charset=utf-8";
                }
            }
            // Any status not listed, which can only be 404, is reported as "Not Found".
            string reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 403 ? "Forbidden" : status == 405 ? "Method Not Allowed" : status == 409 ? "Conflict" : "Not Found";
            // Connection: close means each connection carries exactly one request and response.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nCross-Origin-Resource-Policy: same-origin\r\nX-Frame-Options: SAMEORIGIN\r\nContent-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; connect-src 'self'; frame-ancestors 'self'; base-uri 'none'; form-action 'none'\r\n\r\n");
            stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length);
        }
    }
    public void Dispose()
    {
        Running = false;
        // Running is cleared first so static calls stop at once; both threads are joined, each
        // seeing stopping within about 100 ms, before the listener stops.
        stopping = true; worker.Join(); sessionWorker.Join(); listener.Stop();
        // Clears the statics so they keep no data or session from this instance.
        snapshot = null; visibility = null; currentSession = null;
    }
}
