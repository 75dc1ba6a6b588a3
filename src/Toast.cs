/*
 * Static front for notifications. Calls go to the one registered ToastHost and are marshalled onto
 * its dispatcher when made from another thread. Without a host, Show falls back to a modal message
 * box, Grouped to plain Show, and Progress to an inert ProgressTask. Once stores shown ids in
 * settings so that each notice is shown a single time.
 */
using System.Windows;

namespace PdfAnnotator;

/// <summary>Ready: a finished state that is neither success nor warning (e.g. a cancelled conversion).</summary>
public enum ToastKind { Info, Success, Warning, Error, Ready }

public static class Toast
{
    /// <summary>
    /// Register overwrites the field, so the most recently registered host receives all calls.
    /// </summary>
    private static ToastHost? _host;

    internal static void Register(ToastHost host) => _host = host;

    /// <param name="durationMs">自动消失毫秒数；0 = 带操作默认 6s，否则 4s（带操作的多停留一会儿）</param>
    public static void Show(string message, ToastKind kind = ToastKind.Info, string? actionText = null, Action? action = null, int durationMs = 0, string? secondaryText = null, Action? secondary = null)
    {
        // With an action and durationMs 0 a toast stays 6000 ms, and without one 4000 ms.
        if (durationMs <= 0) durationMs = actionText != null ? 6000 : 4000;   // 带操作的多留一会儿
        var host = _host;
        if (host is null)                                                   // 还没有承载窗口：改用弹窗
        { ThemedMessageBox.Show(message, Localization.Loc.T("提示"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Calls from another thread are queued with BeginInvoke, so Show returns before the toast
        // appears.
        if (!host.Dispatcher.CheckAccess())
        { host.Dispatcher.BeginInvoke((Action)(() => host.Show(message, kind, actionText, action, durationMs, secondaryText, secondary)), System.Array.Empty<object>()); return; }
        host.Show(message, kind, actionText, action, durationMs, secondaryText, secondary);
    }

    /// <summary>同组提示合并：组里一句话总结 + 逐条明细。</summary>
    public static void Grouped(string group, string message, string row, Func<int, string> title,
        ToastKind kind = ToastKind.Success, string? actionText = null, Action? action = null)
    {
        var host = _host;
        if (host is null) { Show(message, kind, actionText, action); return; }
        // Grouped takes no duration parameter; it always uses the same 6 s / 4 s defaults.
        int duration = actionText != null ? 6000 : 4000;
        if (!host.Dispatcher.CheckAccess())
        { host.Dispatcher.BeginInvoke((Action)(() => host.Show(message, kind, actionText, action, duration, null, null, group, row, title)), System.Array.Empty<object>()); return; }
        host.Show(message, kind, actionText, action, duration, null, null, group, row, title);
    }

    public static void Success(string message, string? actionText = null, Action? action = null) => Show(message, ToastKind.Success, actionText, action);
    /// <summary>进度卡；没有承载窗口时返回空实现</summary>
    public static ProgressTask Progress(string title, bool cancellable = true)
    {
        var host = _host;
        if (host is null) return new ProgressTask(null, null);      // 无承载窗口 → 空实现
        var card = new ProgressCard(title, cancellable);
        host.AddCard(card);
        // RemoveCard is handed over as a callback, so the ProgressTask can take its card out of
        // this host.
        return new ProgressTask(card, host.RemoveCard);
    }

    public static void Warning(string message) => Show(message, ToastKind.Warning);

    /// <summary>同一条提示只弹一次（记在设置里）</summary>
    public static void Once(string id, string message)
    {
        var s = SettingsManager.Instance;
        var key = "notice:" + id;
        // TipsShown is created on first use, and the key is saved before the notice is shown.
        if ((s.TipsShown ??= new()).Contains(key)) return;
        s.TipsShown.Add(key);
        SettingsManager.Save();
        Show(message);
    }
}
