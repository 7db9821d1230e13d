using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenneTro;

/// <summary>
/// Rules and store of the silent stable update: stage in the background, install at exit, at the
/// next start or by the button. No WPF type here, so the rules run anywhere.
/// </summary>
internal static class AutoUpdate
{
    /// <summary>Installs tried per staged version before the user is asked instead.</summary>
    internal const int MaxAttempts = 3;
    /// <summary>Input within this time means someone is at the machine to confirm the installer.</summary>
    internal const uint HumanIdleMs = 60_000;
    /// <summary>A ready release that waited this long is offered to the user.</summary>
    internal static readonly TimeSpan AskAfter = TimeSpan.FromDays(1);

    internal static bool StartProcess(ProcessStartInfo psi)
    {
        try
        {
            Process.Start(psi)?.Dispose();
            return true;
        }
        catch (Exception e)
        {
            // Например, пользователь отказал в правах администратора.
            Logger.Warn("Updater: запуск не удался: " + e.Message);
            return false;
        }
    }

    internal static string DefaultDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneTro", "update");

    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    internal static uint IdleMs()
    {
        try
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info)) return uint.MaxValue;
            // Both are tick counts that wrap together, so the unsigned difference stays right.
            return unchecked((uint)Environment.TickCount - info.dwTime);
        }
        catch { return uint.MaxValue; }
    }

    internal static bool IsHuman(uint idleMs) => idleMs < HumanIdleMs;

    internal record Staged(string Version, string Sha256, int Attempts);

    /// <summary>Staging folder: the installer, the download in progress and its metadata.</summary>
    internal sealed class Store(string dir)
    {
        public string Dir { get; } = dir;
        public string ExePath => Path.Combine(Dir, "ZenneTro_Setup.exe");
        public string PartPath => ExePath + ".part";
        string MetaPath => Path.Combine(Dir, "staged.json");

        public void Save(Staged staged)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(MetaPath, JsonSerializer.Serialize(staged));
        }

        public Staged? LoadMeta()
        {
            try
            {
                var s = JsonSerializer.Deserialize<Staged>(File.ReadAllText(MetaPath));
                return s is null || s.Version is null || s.Sha256 is null ? null : s;
            }
            catch { return null; }
        }

        /// <summary>The metadata, only while the installer file is there too.</summary>
        public Staged? Load() => File.Exists(ExePath) ? LoadMeta() : null;

        public int AttemptsFor(string version) => LoadMeta() is { } s && s.Version == version ? s.Attempts : 0;

        public void Clear()
        {
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, recursive: true); }
            catch (Exception e) { Logger.Warn("Updater clear: " + e.Message); }
        }
    }

    /// <summary>Plain numeric release version, as the store keeps it: 1.2.3.</summary>
    internal static bool TryVer(string? s, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrEmpty(s) || !s.All(c => char.IsAsciiDigit(c) || c == '.')
            || !Version.TryParse(s, out var v)) return false;
        // Same three parts as Updater.CurrentVersion, so the two compare.
        version = new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        return true;
    }

    internal static bool IsSha(string s) => s.Length == 64 && s.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    /// <summary>Open for reading with no writer or delete allowed while open; null unless the SHA-256 matches.</summary>
    internal static FileStream? OpenVerified(string path, string sha256)
    {
        FileStream? fs = null;
        try
        {
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var got = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            if (got != sha256) { fs.Dispose(); return null; }
            fs.Position = 0;
            return fs;
        }
        catch { fs?.Dispose(); return null; }
    }

    /// <summary>Copy into path; returns the lower-case hex SHA-256 of what was written.</summary>
    internal static async Task<string> CopyHashedAsync(Stream src, string path, long total)
    {
        using var dst = File.Create(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[65536]; long got = 0; long lastQuarter = 0;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            hash.AppendData(buf, 0, n);
            got += n;
            // At most one progress line per 25 %.
            if (total > 0 && got * 4 / total > lastQuarter)
            {
                lastQuarter = got * 4 / total;
                Logger.Info($"Updater: скачано {Math.Min(lastQuarter * 25, 100)}%");
            }
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Silent installer through the shell, so that Windows asks for admin rights.</summary>
    internal static ProcessStartInfo InstallerStart(string path, bool relaunch) => new()
    {
        FileName = path,
        Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART" + (relaunch ? " /LAUNCH=1" : ""),
        UseShellExecute = true,
    };

    internal enum StablePlan { None, Stage, Ask }

    internal static StablePlan ForStable(int attempts, bool readyThis, DateTime? readySince, DateTime now, bool askedThisRun)
    {
        // Silent installs failed too often: the user decides, once per run.
        if (attempts >= MaxAttempts) return askedThisRun ? StablePlan.None : StablePlan.Ask;
        if (!readyThis) return StablePlan.Stage;
        return readySince is { } since && now - since >= AskAfter && !askedThisRun ? StablePlan.Ask : StablePlan.None;
    }

    internal enum StartAct { None, Discard, AskServer, Install }

    internal static StartAct AtStart(Staged? staged, Version current, bool human, bool serverAsked, string? serverVersion, string? serverSha256)
    {
        if (staged is null) return StartAct.None;
        if (!TryVer(staged.Version, out var v) || v <= current) return StartAct.Discard;
        if (staged.Attempts >= MaxAttempts || !human) return StartAct.None;
        if (!serverAsked) return StartAct.AskServer;
        if (serverVersion is null) return StartAct.None;   // оффлайн
        // The server's sha256 is normalised as Updater normalises it before staging.
        return serverVersion == staged.Version && (serverSha256 ?? "").Trim().ToLowerInvariant() == staged.Sha256
            ? StartAct.Install : StartAct.Discard;
    }

    internal static bool AtExit(bool hasReady, Staged? staged, string? readyVersion, bool sessionEnding, bool launched) =>
        hasReady && staged is not null && staged.Version == readyVersion && staged.Attempts < MaxAttempts
        && !sessionEnding && !launched;
}
