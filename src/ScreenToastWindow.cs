/*
 * Shows notifications in the bottom-right corner of the host window's screen while that window is
 * hidden or minimized. A single borderless, transparent, topmost window is created on first use
 * and re-anchored to whichever host asks. The window hides once its ToastHost has no visible
 * cards, and closing it clears the instance so the next request builds a new one.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace PdfAnnotator;

/// <summary>
/// 屏幕级提示：宿主窗口看不见（最小化、藏到托盘）时，提示改在它所在屏幕的右下角浮出。
/// 一块透明、置顶、不抢焦点的小窗口，里面是一个屏幕用的 <see cref="ToastHost"/>；最后一条提示消失后自己藏起来。
/// </summary>
public sealed class ScreenToastWindow : Window
{
    private static ScreenToastWindow? _instance;
    private readonly ToastHost _host = new(screenHost: true);

    /// <summary>宿主窗口现在看不见，提示得放到屏幕上才有人看到。</summary>
    public static bool ShouldUseScreen(Window host) =>
        !host.IsVisible || host.WindowState == WindowState.Minimized;

    /// <summary>放在 host 所在屏幕上的那个提示宿主（只有一个，跟着 host 换屏幕）。</summary>
    public static ToastHost HostFor(Window host)
    {
        _instance ??= new ScreenToastWindow();
        _instance._anchor = host;
        // Shown before placement, so the window has a presentation source for the device-unit
        // conversion below.
        if (!_instance.IsVisible) _instance.Show();
        _instance.PlaceBottomRight();
        return _instance._host;
    }

    private Window? _anchor;

    private ScreenToastWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = _host;
        // The window grows as cards stack up, so it is re-anchored to the corner on every resize.
        SizeChanged += (_, _) => PlaceBottomRight();
        _host.Changed += () => { if (_host.VisibleCount == 0) Hide(); };
        Closed += (_, _) => _instance = null;
    }

    private void PlaceBottomRight()
    {
        var handle = _anchor is null ? IntPtr.Zero : new WindowInteropHelper(_anchor).Handle;
        // Falls back to the primary screen when there is no anchor or the anchor has no window
        // handle yet.
        var screen = handle != IntPtr.Zero ? WinForms.Screen.FromHandle(handle) : WinForms.Screen.PrimaryScreen!;
        // WorkingArea is in device pixels, and this matrix scales it to WPF units. Without a
        // presentation source the identity is used.
        var m = PresentationSource.FromVisual(this)?.CompositionTarget.TransformFromDevice ?? Matrix.Identity;
        var work = screen.WorkingArea;
        Left = work.Right * m.M11 - ActualWidth;
        Top = work.Bottom * m.M22 - ActualHeight;
    }
}
