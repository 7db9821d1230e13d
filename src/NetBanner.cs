using System;

namespace ZenneTro;

/// <summary>
/// One place that turns raw connectivity signals into a calm status-bar
/// message. Availability notifications can be jittery, so a debounce window
/// coalesces every flip inside <see cref="SettleMs"/> around it. "Lost"
/// surfaces at once; "restored" waits out the settle period first, then
/// confirms for a while. When the page itself failed to navigate while the
/// net was gone, we reload it.
/// </summary>
internal sealed class NetBanner
{
    internal const string NoNetText = "// нет сети";
    internal const string RestoredText = "// сеть восстановлена";
    internal const string ReloadText = "// сеть восстановлена · загружаем...";

    /// <summary>Window over which further availability flips are absorbed.</summary>
    internal const int SettleMs = 2000;
    /// <summary>How long "// сеть восстановлена" stays before we restore status.</summary>
    internal const int RestoredMs = 4000;

    private readonly Action<string, bool> _setStatus;
    private readonly Func<string> _getStatus;
    private readonly Action<int, Action> _after;
    private readonly Func<bool> _ready;
    private readonly Func<bool> _navFailed;
    private readonly Action _reload;
    private readonly Func<string> _normalText;
    /// <summary>
    /// Bumped on every flip, including flips ignored while not ready, so a pending settle callback
    /// from an earlier flip sees a mismatch and does nothing.
    /// </summary>
    private int _gen;

    public NetBanner(
        Action<string, bool> setStatus,
        Func<string> getStatus,
        Action<int, Action> after,
        Func<bool> ready,
        Func<bool> navFailed,
        Action reload,
        Func<string> normalText)
    {
        _setStatus = setStatus;
        _getStatus = getStatus;
        _after = after;
        _ready = ready;
        _navFailed = navFailed;
        _reload = reload;
        _normalText = normalText;
    }

    /// <summary>
    /// The gen counter and its read inside the deferred block assume the
    /// scheduler marshals to the UI thread, serialising the read-modify-write.
    /// </summary>
    public void OnAvailabilityChanged(bool available)
    {
        var gen = ++_gen;
        if (!_ready())
        {
            return;
        }
        if (!available)
        {
            Logger.Info("Network lost");
            _setStatus(NoNetText, true);
            return;
        }
        // Example: restored at 0 ms, lost at 1500 ms; the callback at 2000 ms finds a newer gen,
        // so NoNetText stays shown.
        _after(SettleMs, () =>
        {
            if (gen != _gen || !_ready())
            {
                return; // a newer flip arrived while we waited
            }
            if (_navFailed())
            {
                Logger.Info("Network restored — reloading page");
                _setStatus(ReloadText, false);
                try
                {
                    _reload();
                }
                catch (Exception ex)
                {
                    // Reload failures are logged here so they never escape the scheduled callback.
                    Logger.Warn("Reload after network restore: " + ex.Message);
                }
                return;
            }
            Logger.Info("Network restored");
            _setStatus(RestoredText, false);
            _after(RestoredMs, () =>
            {
                // Checked against the text rather than gen, so a status set by a later flip during
                // these 4000 ms is not overwritten.
                if (_getStatus() == RestoredText)
                {
                    _setStatus(_normalText(), false);
                }
            });
        });
    }
}
