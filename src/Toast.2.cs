/*
 * Static entry point for non-modal notifications, which forwards to the single ToastHost that
 * registered itself. Before any host exists, messages fall back to a themed message box and
 * progress requests get a handle with no card. Calls made on other threads are posted
 * asynchronously to the host's dispatcher.
 */
using System.Windows;
using System.Windows.Threading;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

public enum ToastKind { Info, Success, Warning, Error }

/// <summary>底部轻提示 (Office Toast / VS InfoBar 样式): 非模态、自动消失, 可带一个行内操作链接。
/// 后台线程调用会自动转到 UI 线程。</summary>
public static class Toast
{
    /// <summary>
    /// Register overwrites this field, so the most recently registered host receives everything.
    /// </summary>
    private static ToastHost? _host;

    internal static void Register(ToastHost host) => _host = host;

    public static void Show(string message, ToastKind kind = ToastKind.Info,
        string? actionText = null, Action? action = null, int durationMs = 4000,
        string? secondaryText = null, Action? secondary = null)
    {
        var host = _host;
        // The fallback shows only the message text; the kind, action links and duration are
        // dropped.
        if (host == null)
        {
            // 主窗口还没加载完时借 MessageBox 兜底。
            ThemedMessageBox.Show(message, Loc.T("提示"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!host.Dispatcher.CheckAccess())
        {
            // BeginInvoke queues the call, so Show returns before the toast is on screen.
            host.Dispatcher.BeginInvoke(new Action(() =>
                host.Show(message, kind, actionText, action, durationMs, secondaryText, secondary)));
            return;
        }
        host.Show(message, kind, actionText, action, durationMs, secondaryText, secondary);
    }

    /// <summary>操作结果轻提示 (绿), 约 4s 消失且不占焦点。</summary>
    public static void Success(string message, string? actionText = null, Action? action = null)
        => Show(message, ToastKind.Success, actionText, action);

    /// <summary>进度提示: 返回一个控制句柄, 不计时且不出现在轻提示列表。</summary>
    public static ProgressTask Progress(string title, bool cancellable = true)
    {
        var host = _host;
        // Without a host the handle gets null for both the card and the remover, and nothing is
        // displayed.
        if (host == null) return new ProgressTask(null!, null!);
        var card = new ProgressCard(title, cancellable);
        host.AddCard(card);
        // RemoveCard is handed to the task so it can take its card down with the host's fade-out.
        return new ProgressTask(card, host.RemoveCard);
    }

    public static void Warning(string message)
        => Show(message, ToastKind.Warning);
}
