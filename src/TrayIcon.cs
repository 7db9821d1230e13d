using System;
using System.IO;
using System.Windows;
using WpfApp = System.Windows.Application;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace ZenneTro;

/// <summary>
/// User-friendly tray presence: double-click the tray icon to restore the
/// window, right-click for a menu with "Open" and "Exit". The tray icon
/// stays visible while the app is running — users can see the app is alive
/// and quit on demand.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _notify;
    private readonly Window _window;
    /// <summary>
    /// Defaults to Normal, and only Normal or Maximized is ever stored, so Restore never brings the
    /// window back minimized.
    /// </summary>
    private WindowState _lastShownState;

    public TrayIcon(Window window)
    {
        _window = window;

        // Remember an initial maximized state so Restore returns to it even
        // if the window never goes through Minimize first.
        if (window.WindowState == WindowState.Maximized)
        {
            _lastShownState = window.WindowState;
        }

        _notify = new NotifyIcon
        {
            Text = "Личный кабинет",
            Icon = LoadIcon(),
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => Restore());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) =>
        {
            // Shutdown is routed through the window's dispatcher so it runs on the thread that
            // owns the window.
            _window.Dispatcher.Invoke(() =>
            {
                WpfApp.Current.Shutdown();
            });
        });
        _notify.ContextMenuStrip = menu;

        // Double-click to restore.
        _notify.DoubleClick += (_, _) => Restore();

        _notify.Visible = true;

        _window.StateChanged += OnStateChanged;
        // Closing the window also removes the tray icon, so the icon does not outlive the window.
        _window.Closed += (_, _) => Dispose();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (_window.WindowState != WindowState.Minimized)
        {
            _lastShownState = _window.WindowState;
        }
    }

    public void Restore()
    {
        // Invoke lets Restore be called from tray events or any other thread, and it blocks until
        // the window is shown.
        _window.Dispatcher.Invoke(() =>
        {
            _window.Show();
            // Restore the user's last shown state — maximized or normal —
            // instead of forcing Normal, which would shrink a maximized window.
            _window.WindowState = _lastShownState;
            _window.ShowInTaskbar = true;
            _window.Activate();
        });
    }

    public void Notify(string title, string message)
    {
        // A failed balloon is dropped silently, because notices are best effort and never throw to
        // the caller.
        try
        {
            _notify.BalloonTipTitle = title;
            _notify.BalloonTipText = message;
            _notify.BalloonTipIcon = ToolTipIcon.Info;
            _notify.ShowBalloonTip(5_000);
        }
        catch
        {
        }
    }

    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            // Prefer the app's own icon if we ship one, otherwise fall back
            // to the executable's icon or a generic Windows icon.
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "app.ico");
            if (File.Exists(iconPath))
            {
                return new System.Drawing.Icon(iconPath);
            }
            // .NET 8: pull the embedded icon from the executable itself.
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
            {
                var extracted = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (extracted is not null)
                {
                    return extracted;
                }
            }
        }
        catch
        {
        }
        // Reached when no icon was found or any step threw, so LoadIcon never returns null.
        return System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        try
        {
            // Hiding first removes the icon from the notification area before its handle is
            // released.
            _notify.Visible = false;
            _notify.Dispose();
        }
        catch
        {
        }
    }
}
