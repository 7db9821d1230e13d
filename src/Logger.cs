using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZenneTro;

/// <summary>
/// Log file in the program's data folder and telemetry to the server. Never throws to the caller.
/// </summary>
public static class Logger
{
    static readonly object Sync = new();
    /// <summary>
    /// One shared client with a 15 s timeout serves every telemetry post.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>Internal delegate so tests can replace the network.</summary>
    internal static Func<HttpRequestMessage, Task<HttpResponseMessage>> Send = r => Http.SendAsync(r);

    static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneTro", "app.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    static void Write(string level, string message)
    {
        try
        {
            var path = LogPath;
            // The lock keeps appends from several threads from interleaving within this process.
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { /* лог не должен ронять приложение */ }
    }

    /// <summary>Отправка в фоне; ошибка только пишется в лог.</summary>
    public static Task SendTelemetry(string level, string message, string? token) => Task.Run(async () =>
    {
        try
        {
            // The version is cut to three parts. Without an assembly version it is sent as null.
            var body = JsonSerializer.Serialize(new
            {
                level,
                message,
                version = typeof(Logger).Assembly.GetName().Version?.ToString(3),
                platform = "windows",
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{App.ServerBase}/api/app/telemetry")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            // No Authorization header is sent for a null or empty token.
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Send(req);
            // A failed status is only logged. Everything is caught, so the returned task never
            // faults.
            if (!resp.IsSuccessStatusCode) Warn($"Telemetry: HTTP {(int)resp.StatusCode}");
        }
        catch (Exception e) { Warn("Telemetry: " + e.Message); }
    });
}
