using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ZenneTro.Tests;

public class LoggerTests
{
    static string Log => File.ReadAllText(Path.Combine(DataFolder.Program, "app.log"));

    [Fact]
    public void Lines_AreAppendedToTheLogFile()
    {
        // A unique id lets the match find this test's lines in a log that keeps growing.
        var id = Guid.NewGuid().ToString("N");
        Logger.Info("info " + id);
        Logger.Error("error " + id);
        Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[INFO\] info " + id, Log);
        Assert.Contains("[ERROR] error " + id, Log);
    }

    [Fact]
    public async Task Telemetry_PostsJson_BearerOnlyWithToken_FailureOnlyLogged()
    {
        var sent = new List<(HttpRequestMessage Req, string Body)>();
        // Send is static and shared by every test, so the finally block puts the real sender back.
        var real = Logger.Send;
        Logger.Send = async r =>
        {
            // Request and body are captured so they can be checked after SendTelemetry returns.
            sent.Add((r, await r.Content!.ReadAsStringAsync()));
            return new HttpResponseMessage(HttpStatusCode.OK);
        };
        try
        {
            await Logger.SendTelemetry("error", "WebView2 ProcessFailed", null);
            await Logger.SendTelemetry("info", "x", "a.b.c");
            Assert.Equal("https://cabinet.example/api/app/telemetry", sent[0].Req.RequestUri!.ToString());
            Assert.Equal(HttpMethod.Post, sent[0].Req.Method);
            // A null token sends no Authorization header; a token goes out as a Bearer value.
            Assert.Null(sent[0].Req.Headers.Authorization);
            Assert.Equal("Bearer a.b.c", sent[1].Req.Headers.Authorization!.ToString());
            var body = JsonDocument.Parse(sent[0].Body).RootElement;
            Assert.Equal("error", body.GetProperty("level").GetString());
            Assert.Equal("WebView2 ProcessFailed", body.GetProperty("message").GetString());
            // The test expects "windows" whatever OS the tests run on.
            Assert.Equal("windows", body.GetProperty("platform").GetString());
            Assert.Matches(@"^\d+\.\d+\.\d+$", body.GetProperty("version").GetString());

            var id = Guid.NewGuid().ToString("N");
            // A throwing sender must not escape SendTelemetry; the failure shows only as a WARN
            // line in the log.
            Logger.Send = _ => throw new HttpRequestException("offline " + id);
            await Logger.SendTelemetry("error", "y", null);
            Assert.Contains("[WARN] Telemetry: offline " + id, Log);
        }
        finally { Logger.Send = real; }
    }
}
