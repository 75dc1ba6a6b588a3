using System.Windows;

namespace PdfAnnotator;

/// <summary>
/// 主窗口最小化或不可见时，提示改到屏幕右下角的一个透明置顶小窗里显示
/// （里面是一个屏幕级 <see cref="ToastHost"/>），提示都消失后小窗自己关。
/// </summary>
internal static class ScreenToastWindow
{
    private static Window? _window;
    private static ToastHost? _host;

    /// <summary>宿主窗口看不见（最小化或隐藏）时需要屏幕级提示。</summary>
    public static bool ShouldUseScreen(Window hostWindow) =>
        hostWindow.WindowState == WindowState.Minimized || !hostWindow.IsVisible;

    public static ToastHost HostFor(Window hostWindow)
    {
        if (_window is { } existing && _host is { } host) return host;
        host = new ToastHost(screenHost: true);
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = host,
        };
        void Place()
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth;
            window.Top = area.Bottom - window.ActualHeight;
        }
        window.SizeChanged += (_, _) => Place();
        // The last notice gone: close the window; the next one builds a fresh window.
        host.Changed += () => { if (host.VisibleCount == 0) window.Close(); };
        window.Closed += (_, _) => { if (_window == window) { _window = null; _host = null; } };
        _window = window;
        _host = host;
        window.Show();
        return host;
    }
}
