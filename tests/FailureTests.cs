using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

public class FailureTests
{
    static Dictionary<string, object> Report(string gameId, string log)
    {
        return new Dictionary<string, object> { { "report_id", Guid.NewGuid().ToString("N") }, { "region", "euw" }, { "game_id", gameId }, { "reason", "capture-timeout" },
            { "diagnostics", new Dictionary<string, string> { { "game_log", log }, { "tab_log", "" } } } };
    }

    // A failure-report endpoint on this machine that answers each report with the given acknowledgement.
    static string Endpoint(Func<string, string> acknowledge, out HttpListener listener)
    {
        // A random port from 18900 to 19399, so two endpoints are unlikely to share one;
        // HttpListener.Start throws if the port is taken.
        int port = 18900 + new Random().Next(500);
        var server = listener = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        new Thread(() => {
            while (server.IsListening)
                try {
                    HttpListenerContext context = server.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes(acknowledge(body));
                    context.Response.StatusCode = 201;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
        }) { IsBackground = true }.Start();
        return "http://127.0.0.1:" + port + "/api/desktop/arena-failure-reports";
    }

    [Fact]
    public void AReportIsSentOncePerGameWithinItsSizeAndTheDailyLimits()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), received = null;
        HttpListener listener;
        // The acknowledgement echoes the report_id of the body it got, so Send sees its own report
        // acknowledged.
        string endpoint = Endpoint(body => { received = body; return "{\"stored\":true,\"report_id\":\"" + body.Split(new[] { "\"report_id\":\"" }, StringSplitOptions.None)[1].Split('"')[0] + "\"}"; }, out listener);
        try {
            // A 614,400-character log is over the size limit; the report is still stored, marked
            // report-size-limit in the body sent.
            OverlayFailureDelivery.Send(Report("1", new string('x', 600 * 1024)), folder, endpoint);
            Assert.Equal("stored", OverlayFailureDelivery.LastOutcome);
            Assert.Contains("report-size-limit", received);
            Assert.Contains("\"outcome\":\"stored\"", File.ReadAllText(Path.Combine(folder, "last-status.json")));
            // The same game again is not sent a second time.
            OverlayFailureDelivery.Send(Report("1", ""), folder, endpoint);
            Assert.Equal("already-attempted", OverlayFailureDelivery.LastOutcome);
            // After one stored report, another game's report is refused locally.
            OverlayFailureDelivery.Send(Report("2", ""), folder, endpoint);
            Assert.Equal("local-rate-limit", OverlayFailureDelivery.LastOutcome);
        } finally { listener.Stop(); }
    }

    [Fact]
    public void AnAcknowledgementOfAnotherReportIsAnError()
    {
        HttpListener listener;
        // The echoed id never matches, so Send must reject the acknowledgement.
        string endpoint = Endpoint(body => "{\"stored\":true,\"report_id\":\"another\"}", out listener);
        try {
            OverlayFailureDelivery.Send(Report("3", "log"), Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), endpoint);
            Assert.Equal("local-error:InvalidDataException", OverlayFailureDelivery.LastOutcome);
        } finally { listener.Stop(); }
    }

    [Fact]
    public void MissingArtIsRestoredFromTheEmbeddedAssets()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // A fresh folder gets every embedded asset, at least 40 files.
        int restored = OverlayForm.RestoreMissingAssets(folder);
        Assert.True(restored >= 40);
        Assert.True(File.Exists(Path.Combine(folder, "rank-challenger.png")));
        File.Delete(Path.Combine(folder, "Montserrat-Bold.ttf"));
        // Only the deleted font is missing, so only it is written; files already there are not
        // counted.
        Assert.Equal(1, OverlayForm.RestoreMissingAssets(folder));
    }
}
