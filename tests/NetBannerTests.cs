namespace ZenneTro.Tests;

public class NetBannerTests
{
    // The banner as MainWindow wires it, with the scheduler run by hand.
    string _status = "// https://cabinet.example";
    bool _error, _ready = true, _navFailed;
    int _reloads;
    Action _reload;
    /// <summary>
    /// Delayed actions are queued here with their delay and run only by RunPending, so the test
    /// controls time.
    /// </summary>
    readonly List<(int Ms, Action Act)> _pending = new();
    readonly NetBanner _net;

    public NetBannerTests()
    {
        _reload = () => _reloads++;
        _net = new NetBanner((t, e) => { _status = t; _error = e; }, () => _status,
            (ms, act) => _pending.Add((ms, act)), () => _ready, () => _navFailed, () => _reload(), () => "normal");
    }

    void RunPending()
    {
        // Take a snapshot, then clear, so actions scheduled during this pass wait for the next
        // call.
        var now = _pending.ToList();
        _pending.Clear();
        foreach (var p in now) p.Act();
    }

    [Fact]
    public void LostAtOnce_RestoredAfterSettle_ThenNormal()
    {
        _net.OnAvailabilityChanged(false);
        Assert.Equal((NetBanner.NoNetText, true), (_status, _error));
        // Loss is shown at once, with no settle delay.
        Assert.Empty(_pending);

        _net.OnAvailabilityChanged(true);
        // Restore waits SettleMs, and the no-network text stays until then.
        Assert.Equal(NetBanner.NoNetText, _status);
        Assert.Equal(NetBanner.SettleMs, Assert.Single(_pending).Ms);
        RunPending();
        Assert.Equal((NetBanner.RestoredText, false), (_status, _error));
        Assert.Equal(NetBanner.RestoredMs, Assert.Single(_pending).Ms);
        RunPending();
        Assert.Equal("normal", _status);
        Assert.Equal(0, _reloads);
    }

    [Fact]
    public void FlipInsideSettleWindowWins()
    {
        _net.OnAvailabilityChanged(true);
        // The pending settle action runs after this loss but changes nothing and schedules
        // nothing.
        _net.OnAvailabilityChanged(false);
        RunPending();
        Assert.Equal(NetBanner.NoNetText, _status);
        Assert.Empty(_pending);
    }

    [Fact]
    public void PageFailedOffline_IsReloaded_AndAThrowingReloadIsOnlyLogged()
    {
        // A page that failed to load offline is reloaded on restore instead of showing
        // RestoredText.
        _navFailed = true;
        _net.OnAvailabilityChanged(true);
        RunPending();
        Assert.Equal(NetBanner.ReloadText, _status);
        Assert.Equal(1, _reloads);
        Assert.Empty(_pending);

        // A throwing reload must not escape RunPending, and the status stays on ReloadText.
        _reload = () => throw new InvalidOperationException("gone");
        _net.OnAvailabilityChanged(true);
        RunPending();
        Assert.Equal(NetBanner.ReloadText, _status);
    }

    [Fact]
    public void FlipsBeforeViewIsReady_ChangeNothing()
    {
        // Until the view is ready, changes neither touch the status nor schedule work.
        _ready = false;
        _net.OnAvailabilityChanged(false);
        _net.OnAvailabilityChanged(true);
        Assert.Equal("// https://cabinet.example", _status);
        Assert.Empty(_pending);
    }
}
