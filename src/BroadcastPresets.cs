using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenneTro;

/// <summary>
/// Broadcast presets of the program, kept in broadcast.json in the data folder and handed to the
/// cabinet pages. No WPF type here.
/// </summary>
public sealed class BroadcastPresets
{
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public bool Hq { get; set; }
    public string Codec { get; set; } = "auto";
    /// <summary>The program has saved presets before.</summary>
    [JsonIgnore]
    public bool Configured { get; private set; }

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneTro", "broadcast.json");

    public static BroadcastPresets Load()
    {
        if (!File.Exists(FilePath)) return new BroadcastPresets();
        try
        {
            var p = JsonSerializer.Deserialize<BroadcastPresets>(File.ReadAllText(FilePath), Json);
            if (p is not null && p.Codec is not null) { p.Configured = true; return p; }
        }
        catch (Exception e) { Logger.Warn("BroadcastPresets: " + e.Message); }
        return new BroadcastPresets();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, ToJs());
        Configured = true;
    }

    /// <summary>JSON object for the page scripts; the default encoder escapes quotes and &lt;, so no value leaves the script.</summary>
    public string ToJs() => JsonSerializer.Serialize(this, Json);
}
