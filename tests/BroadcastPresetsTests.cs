namespace ZenneTro.Tests;

public class BroadcastPresetsTests
{
    /// <summary>
    /// The test overwrites this file directly, so it has to be the file Save writes.
    /// </summary>
    static string FilePath => Path.Combine(DataFolder.Program, "broadcast.json");

    [Fact]
    public void Saved_ComeBackConfigured_AndReachThePageAsJson()
    {
        new BroadcastPresets { Hq = true, Codec = "vp9" }.Save();
        var p = BroadcastPresets.Load();
        Assert.True(p.Configured);
        Assert.Equal("{\"hq\":true,\"codec\":\"vp9\"}", p.ToJs());

        // No value breaks out of the page script.
        Assert.Equal("{\"hq\":false,\"codec\":\"\\u0027\\u003C/script\\u003E\\u0022\"}",
            new BroadcastPresets { Codec = "'</script>\"" }.ToJs());

        // Unparsable JSON loads as defaults marked unconfigured instead of throwing.
        File.WriteAllText(FilePath, "{ damaged");
        var d = BroadcastPresets.Load();
        Assert.Equal((false, "auto", false), (d.Hq, d.Codec, d.Configured));
    }
}
