using System.Windows;

namespace ZenneTro;

public partial class App : Application
{
    /// <summary>Origin of the cabinet: update API, downloads and telemetry. A const, so reading it loads no WPF type.</summary>
    public const string ServerBase = ZenneTro.MainWindow.AppUrl;

    const string InstanceName = "ZenneTro.SingleInstance";
    const string ActivateName = "ZenneTro.Activate";

    // Held for the whole run: they keep the single-instance mutex and the wake-up event alive.
    Mutex? _instance;
    EventWaitHandle? _activate;
    bool _sessionEnding;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _instance = new Mutex(true, InstanceName, out var first);
        _activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateName);
        if (!first)
        {
            // Already running: the running window comes forward, this start quits.
            _activate.Set();
            Shutdown();
            return;
        }
        ThreadPool.RegisterWaitForSingleObject(_activate,
            (_, _) => Dispatcher.InvokeAsync(() => (MainWindow as MainWindow)?.BringToFront()), null, -1, false);
        new MainWindow().Show();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        _sessionEnding = !e.Cancel;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Updater.OnAppExit(_sessionEnding);
        base.OnExit(e);
    }
}
