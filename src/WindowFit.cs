using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ZenneTro;

/// <summary>
/// A borderless (WindowStyle=None) window maximizes over the taskbar. On WM_GETMINMAXINFO the
/// maximized bounds become the work area of the window's monitor, or the whole monitor while
/// <see cref="Fullscreen"/> is set.
/// </summary>
public sealed class WindowFit
{
    const int WM_GETMINMAXINFO = 0x0024;
    const uint MONITOR_DEFAULTTONEAREST = 2;
    const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct MINMAXINFO { public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize; }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    private readonly Window _window;
    private readonly IntPtr _hwnd;

    public bool Fullscreen { get; set; }

    private WindowFit(Window window)
    {
        _window = window;
        _hwnd = new WindowInteropHelper(window).Handle;
    }

    public static WindowFit Attach(Window window)
    {
        var fit = new WindowFit(window);
        HwndSource.FromHwnd(fit._hwnd)?.AddHook(fit.WndProc);
        return fit;
    }

    /// <summary>Applies the fit to a window that is already maximized and so gets no state change.</summary>
    public void FitNow()
    {
        if (_window.WindowState != WindowState.Maximized || !TryArea(out var area, out _)) return;
        SetWindowPos(_hwnd, IntPtr.Zero, area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top,
            SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Not marked handled: WPF still applies MinWidth/MinHeight to the same structure.
        if (msg == WM_GETMINMAXINFO && TryArea(out var area, out var monitor))
        {
            var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            // The maximized position is relative to the monitor.
            mmi.ptMaxPosition.X = area.Left - monitor.Left;
            mmi.ptMaxPosition.Y = area.Top - monitor.Top;
            mmi.ptMaxSize.X = area.Right - area.Left;
            mmi.ptMaxSize.Y = area.Bottom - area.Top;
            Marshal.StructureToPtr(mmi, lParam, true);
        }
        return IntPtr.Zero;
    }

    private bool TryArea(out RECT area, out RECT monitor)
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        var ok = GetMonitorInfo(MonitorFromWindow(_hwnd, MONITOR_DEFAULTTONEAREST), ref info);
        monitor = info.rcMonitor;
        area = Fullscreen ? info.rcMonitor : info.rcWork;
        return ok;
    }
}
