using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace PdfAnnotator;

public partial class MainWindow
{
#if REPEAT // UpdateTitleBarLayout(): built from MainWindow.CaptionButtons.cs
    private void UpdateTitleBarLayout()
    {
        if (_chrome is null) return;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;

        // A maximized window reaches past the visible area; pull the content
        // back in by the part that lies off screen.
        var overhang = WindowState == WindowState.Maximized
            ? OffscreenOverhang(hwnd, fullscreen: _isFullscreen) : default(Thickness);
        WindowContentGrid.Margin = overhang;
        var hasBar = !_isFullscreen;
        TitleBar.Visibility = hasBar ? Visibility.Visible : Visibility.Collapsed;
        // In fullscreen the bar collapses, so caption height and glass frame both drop to zero;
        // otherwise the bar grows by the top overhang so its visible part keeps TitleBarHeight.
        var barHeight = hasBar ? TitleBarHeight + overhang.Top : 0;
        _chrome.CaptionHeight = barHeight;
        _chrome.GlassFrameThickness = new Thickness(0, barHeight, 0, 0);
        // Below here the measurements only matter when the bar is shown.
        if (!hasBar) return;

        // Falls back to the column's declared width when the caption button bounds or the window
        // rect can't be read.
        var buttonsWidth = TitleBarButtonsColumn.Width.Value;
        if (WindowChromeHelper.CaptionButtonBounds(hwnd) is { } rect && GetWindowRect(hwnd, out var window))
        {
            // `rect` is physical screen px, measured against the real caption
            // area. Reserve everything to the right of the buttons (less the
            // content margin), or the title overlaps them once it's wide
            // enough to reach there.
            var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Window width minus the buttons' left edge, in DIPs; e.g. a 2000 px window with
            // buttons at x 1820 and DPI scale 1.5 gives 120.
            var bandRight = (window.Right - window.Left - rect.X) / dpi;
            // Subtract the right overhang because the content grid is already inset by it; clamped
            // so a large overhang can't go negative.
            buttonsWidth = Math.Max(0, bandRight - overhang.Right);
        }
        TitleBarButtonsColumn.Width = new GridLength(buttonsWidth);
        // Reserve the wider of the toggle and the caption buttons on both
        // sides so the title stays centered.
        var toggleWidth = TitleBarSidebarButton.ActualWidth + TitleBarSidebarButton.Margin.Left;
        // The extra 8 is spacing between the title text and whichever side element is wider.
        var sideSpace = Math.Max(toggleWidth, buttonsWidth) + 8;
        TitleBarText.Margin = new Thickness(sideSpace, 0, sideSpace, 0);
    }
#endif

    /// <summary>
    /// Returns, in DIPs, how far the window rect sticks out past the monitor's work area, or past
    /// the whole monitor when fullscreen; zero on any side that lies inside.
    /// </summary>
    private Thickness OffscreenOverhang(IntPtr hwnd, bool fullscreen)
    {
        if (!GetWindowRect(hwnd, out var window)) return default;
        // 2 asks for the nearest monitor, so a handle is expected even when the window straddles
        // screens.
        var monitor = MonitorFromWindow(hwnd, 2u);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // cbSize must be set before GetMonitorInfo or the call fails; on failure no margin is
        // applied.
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return default;
        var area = fullscreen ? info.rcMonitor : info.rcWork;
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Thickness(
            Math.Max(0, area.Left - window.Left) / dpi.DpiScaleX,
            Math.Max(0, area.Top - window.Top) / dpi.DpiScaleY,
            Math.Max(0, window.Right - area.Right) / dpi.DpiScaleX,
            Math.Max(0, window.Bottom - area.Bottom) / dpi.DpiScaleY);
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
}
