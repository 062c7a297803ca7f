/*
 * Exercises the stream overlay's configuration, its local HTTP server and its rating session, each
 * against a fresh temporary folder that has a plugins/arenasweats subfolder. The configuration
 * test drives settings and layout through files and direct calls. The server test sends raw HTTP
 * requests over TCP. The session test feeds a saved results file and a stubbed lookup function
 * into Refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class StreamTests
{
    static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(folder, "plugins", "arenasweats"));
        return folder;
    }

    static string State(StreamConfiguration configuration) { return new JavaScriptSerializer().Serialize(configuration.State()); }

    /// <summary>
    /// Eight boxes, each given as three numbers. Save accepts this full set. It rejects the set
    /// when the player box moves to x 1900, and it rejects a layout that holds only the player box.
    /// </summary>
    const string Layout = "{\"player\":[1000,20,1],\"projections\":[20,910,1],\"round0\":[0,357,1],\"round1\":[0,483,1],\"round2\":[0,609,1],\"round3\":[1684,357,1],\"round4\":[1684,483,1],\"round5\":[1684,609,1]}";

    [Fact]
    public void TheDesktopAppsStreamSettingsChooseTheBoxesAndTheLayoutIsValidated()
    {
        string folder = Folder();
        var configuration = new StreamConfiguration(folder);
        // With no settings file present, mirror is on.
        Assert.Contains("\"mirror\":true", State(configuration));
        // The desktop app's settings file changes the state only after Refresh reads it again.
        File.WriteAllText(Path.Combine(folder, "stream-settings-v1.json"), "{\"player\":true,\"projections\":false,\"rounds\":false,\"mirror\":false}");
        configuration.Refresh();
        Assert.Contains("\"player\":true,\"projections\":false,\"rounds\":false,\"mirror\":false", State(configuration));
        Assert.False(configuration.RoundsEnabled);
        configuration.Save(Layout);
        Assert.Contains("\"player\":[1000,20,1]", State(configuration));
        Assert.Throws<InvalidDataException>(() => configuration.Save(Layout.Replace("[1000,20,1]", "[1900,20,1]")));
        Assert.Throws<InvalidDataException>(() => configuration.Save("{\"player\":[0,0,1]}"));
        configuration.Reset();
        Assert.False(File.Exists(Path.Combine(folder, "obs-layout-v1.json")));
    }

    /// <summary>
    /// Sends a hand-built HTTP/1.1 request. The default origin sends the server's own address as
    /// Origin, and null sends no Origin header. Content-Length is the UTF-8 byte count, not the
    /// character count. ReadToEnd returns only once the server closes the connection.
    /// </summary>
    static string Request(int port, string method, string path, string body = null, string origin = "auto")
    {
        using (var client = new TcpClient("127.0.0.1", port))
        using (NetworkStream stream = client.GetStream())
        {
            string head = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n"
                + (origin == null ? "" : "Origin: http://127.0.0.1:" + port + "\r\n")
                + (body == null ? "" : "Content-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n") + "\r\n" + body;
            byte[] bytes = Encoding.UTF8.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    [Fact]
    public void TheStreamServerServesThePagesStateAndActionsOnlyToItsOwnOrigin()
    {
        string folder = Folder();
        // With port 0 passed, the test learns the real listening port from BoundPort.
        using (var server = new StreamOverlayServer(0, null, folder))
        {
            int port = server.BoundPort;
            // Pages and state answer requests that carry no Origin, while POST /session/start
            // without one gets 403.
            Assert.Contains("200 OK", Request(port, "GET", "/overlay", origin: null));
            Assert.Contains("text/javascript", Request(port, "GET", "/stream.js", origin: null));
            // Publish is static and takes effect without any request. The next /state reply
            // carries its fields, and asking with rounds=1 sets the static RoundCardsRequested
            // flag.
            StreamOverlayServer.Publish(new { active = true, region = "euw", gameId = "42", riotId = "Velkar#EUW", rating = 2400, playerRank = 1, division = "challenger",
                badges = new string[0], playerHash = "1000003", projectedChanges = new[] { 30, 10, 0, -5, -15, -25 }, possiblePlacements = new[] { true, true, true, true, true, false } });
            string state = Request(port, "GET", "/state?rounds=1", origin: null);
            Assert.Contains("\"projectedChanges\":[30,10,0,-5,-15,-25]", state);
            Assert.Contains("\"riotId\":\"Velkar#EUW\"", state);
            Assert.True(StreamOverlayServer.RoundCardsRequested);
            Assert.Contains("403 Forbidden", Request(port, "POST", "/session/start", origin: null));
            Assert.Contains("400 Bad Request", Request(port, "POST", "/layout/save", "{\"player\":[0,0,1]}"));
            Assert.Contains("200 OK", Request(port, "POST", "/layout/save", Layout));
            Assert.True(File.Exists(Path.Combine(folder, "obs-layout-v1.json")));
            // After this status report with streaming true, /state reports broadcasting.
            Assert.Contains("200 OK", Request(port, "POST", "/obs/status", "{\"clientId\":\"" + Guid.NewGuid() + "\",\"streaming\":true,\"sequence\":1,\"started\":true}"));
            Assert.Contains("\"broadcasting\":true", Request(port, "GET", "/state", origin: null));
        }
        // Disposing the server stops it, as the static Running flag shows.
        Assert.False(StreamOverlayServer.Running);
    }

    [Fact]
    public void PublishedRatingsAreCheckedForTheSessionsSavedMatches()
    {
        string folder = Folder();
        var session = new StreamSession(folder);
        session.Reset();
        session.Observe(new Dictionary<string, object> { { "region", "euw" }, { "riotId", "Velkar#EUW" }, { "gameId", "42" }, { "rating", 2400 }, { "playerRank", 1 },
            { "division", "challenger" }, { "badges", new object[0] }, { "playerHash", "1000003" } });
        // Two saved rows for the same player whose riotId differs only in letter case. Both are
        // counted, as rowCount 2 and both match ids in the request show.
        File.WriteAllText(Path.Combine(folder, "plugins", "arenasweats", "rating-results.json"),
            "[{\"region\":\"euw\",\"riotId\":\"Velkar#EUW\",\"matchId\":\"EUW1_43\",\"placing\":2,\"change\":15},{\"region\":\"euw\",\"riotId\":\"velkar#euw\",\"matchId\":\"EUW1_44\",\"placing\":5,\"change\":-12}]");
        object sent = null;
        // The stub stands in for the lookup: it records the request and answers with a published
        // rating that already includes EUW1_43 only.
        session.Refresh(request => { sent = request; return new Dictionary<string, object> { { "available", true }, { "player_hash", "1000003" }, { "rating_match_ids", new object[] { "EUW1_43" } }, { "rating", 2415 }, { "player_rank", 1 }, { "league_rank", "Challenger I" } }; });
        Assert.Contains("\"matchIds\":[\"EUW1_43\",\"EUW1_44\"]", new JavaScriptSerializer().Serialize(sent));
        var state = new JavaScriptSerializer().Serialize(session.State());
        Assert.Contains("\"status\":\"Published rating checked\"", state);
        Assert.Contains("\"rowCount\":2", state);
        // EUW1_44 is the one saved match missing from rating_match_ids, so its -12 is the single
        // pending game.
        Assert.Contains("\"delta\":-12,\"gameCount\":1", state);
        Assert.Contains("\"rating\":2415", state);
        // A reply whose player_hash differs from the observed 1000003 is rejected.
        Assert.Throws<InvalidDataException>(() => session.Refresh(request => new Dictionary<string, object> { { "available", true }, { "player_hash", "999" } }));
    }
}
