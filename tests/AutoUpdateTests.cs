using System.Security.Cryptography;
using System.Text;
using static ZenneTro.AutoUpdate;

namespace ZenneTro.Tests;

public class AutoUpdateTests
{
    const string Sha = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08"; // SHA-256 of "test"
    /// <summary>
    /// A fixed clock keeps the ready-hour cases deterministic.
    /// </summary>
    static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
    static readonly Version Current = new(1, 2, 3);
    /// <summary>
    /// Each test instance gets its own directory, so tests never share files.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zennetro-update-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void ForStable_Plans()
    {
        StablePlan Plan(int attempts, bool readyThis, int readyHours, bool asked) =>
            ForStable(attempts, readyThis, readyThis ? Now.AddHours(-readyHours) : null, Now, asked);
        Assert.Equal(StablePlan.Ask, Plan(MaxAttempts, true, 0, false));     // attempts used up: ask once per run
        Assert.Equal(StablePlan.None, Plan(MaxAttempts, false, 0, true));
        Assert.Equal(StablePlan.Stage, Plan(0, false, 0, false));            // not ready yet
        // 24 hours ready gives Ask while 23 gives None, so the cutoff lies between them.
        Assert.Equal(StablePlan.Ask, Plan(2, true, 24, false));              // ready for a day
        Assert.Equal(StablePlan.None, Plan(2, true, 24, true));
        Assert.Equal(StablePlan.None, Plan(0, true, 23, false));             // ready: waits for exit or next start
    }

    [Fact]
    public void AtStart_Acts()
    {
        var staged = new Staged("1.3.0", Sha, 0);
        Assert.Equal(StartAct.None, AtStart(null, Current, true, false, null, null));
        // A "v" prefix is not accepted as a version.
        Assert.Equal(StartAct.Discard, AtStart(staged with { Version = "v1.3.0" }, Current, true, false, null, null));
        // A staged version equal to the running one is discarded.
        Assert.Equal(StartAct.Discard, AtStart(staged with { Version = "1.2.3" }, Current, true, false, null, null));
        // Spent attempts leave the staged file in place rather than discarding it.
        Assert.Equal(StartAct.None, AtStart(staged with { Attempts = MaxAttempts }, Current, true, false, null, null));
        Assert.Equal(StartAct.None, AtStart(staged, Current, false, false, null, null));
        Assert.Equal(StartAct.AskServer, AtStart(staged, Current, true, false, null, null));
        Assert.Equal(StartAct.None, AtStart(staged, Current, true, true, null, null));
        // The hash compare ignores case and surrounding spaces.
        Assert.Equal(StartAct.Install, AtStart(staged, Current, true, true, "1.3.0", " " + Sha.ToUpperInvariant() + " "));
        Assert.Equal(StartAct.Discard, AtStart(staged, Current, true, true, "1.4.0", Sha));
        Assert.Equal(StartAct.Discard, AtStart(staged, Current, true, true, "1.3.0", new string('0', 64)));
    }

    [Fact]
    public void AtExit_InstallsOnlyTheReadyVersionWithAttemptsLeft()
    {
        // One attempt remains.
        var staged = new Staged("1.3.0", Sha, MaxAttempts - 1);
        Assert.True(AtExit(true, staged, "1.3.0", false, false));
        Assert.False(AtExit(false, staged, null, false, false));
        Assert.False(AtExit(true, null, "1.3.0", false, false));
        Assert.False(AtExit(true, staged, "1.4.0", false, false));
        Assert.False(AtExit(true, staged with { Attempts = MaxAttempts }, "1.3.0", false, false));
        Assert.False(AtExit(true, staged, "1.3.0", true, false));
        Assert.False(AtExit(true, staged, "1.3.0", false, true));
    }

    [Fact]
    public void Store_SavesLoadsAndClears()
    {
        var store = new Store(_dir);
        store.Save(new Staged("1.3.0", Sha, 2));
        Assert.Equal(new Staged("1.3.0", Sha, 2), store.LoadMeta());
        // Metadata alone is not enough; the installer file must exist.
        Assert.Null(store.Load());                           // no installer file yet
        File.WriteAllText(store.ExePath, "test");
        Assert.Equal(new Staged("1.3.0", Sha, 2), store.Load());
        Assert.Equal(2, store.AttemptsFor("1.3.0"));
        Assert.Equal(0, store.AttemptsFor("1.4.0"));

        // Damaged JSON yields null instead of throwing.
        File.WriteAllText(Path.Combine(_dir, "staged.json"), "{ damaged");
        Assert.Null(store.LoadMeta());
        store.Clear();
        Assert.False(Directory.Exists(_dir));
        store.Clear();                                       // nothing left: no throw
    }

    [Fact]
    public void OpenVerified_OnlyAMatchingFile()
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "setup.exe");
        File.WriteAllText(path, "test");
        // The stream is disposed before the file is rewritten below.
        using (var fs = OpenVerified(path, Sha))
        {
            Assert.NotNull(fs);
            // The stream comes back rewound after hashing.
            Assert.Equal(0, fs.Position);
        }
        File.WriteAllText(path, "changed");
        Assert.Null(OpenVerified(path, Sha));
        Assert.Null(OpenVerified(Path.Combine(_dir, "missing.exe"), Sha));
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task CopyHashedAsync_WritesAndReturnsSha256()
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "setup.exe.part");
        var data = Encoding.ASCII.GetBytes("test");
        // The result is lowercase hex, matching Sha exactly.
        Assert.Equal(Sha, await CopyHashedAsync(new MemoryStream(data), path, data.Length));
        Assert.Equal(data, File.ReadAllBytes(path));
        Directory.Delete(_dir, true);
    }
}
