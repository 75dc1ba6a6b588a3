using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Shell;

namespace PdfAnnotator;

/// One background operation surfaced to the user: a card above the toasts
/// (when there is a host to put it on) and the taskbar button's progress. Many
/// may run at once.
public sealed class ProgressTask : IDisposable
{
    /// The taskbar shows the newest task's progress while any run.
    private static readonly List<ProgressTask> _active = new();
    private readonly ProgressCard? _card;
    private readonly Action<ProgressCard>? _remove;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Minus one stands for unknown progress and shows as indeterminate on the taskbar.
    /// </summary>
    private double _fraction = -1;
    private bool _disposed;

    internal ProgressTask(ProgressCard? card, Action<ProgressCard>? remove)
    {
        _card = card;
        _remove = remove;
        // The card's cancel button only sets the token; the worker must watch Token and stop
        // itself.
        if (_card != null) _card.CancelRequested += () => _cts.Cancel();
        _active.Add(this);
        UpdateTaskbar();
    }

    public CancellationToken Token => _cts.Token;
    public bool IsCanceled => _cts.IsCancellationRequested;

    /// Safe to call from background threads; the update is marshalled to the
    /// dispatcher.
    public void Report(int done, int total)
    {
        Application? app = Application.Current;
        if (app == null) return;
        if (!app.Dispatcher.CheckAccess())
        {
            // Re-entered on the UI thread because the card and taskbar can only be touched there.
            app.Dispatcher.BeginInvoke(new Action(() => Report(done, total)));
            return;
        }
        // Reports queued before a dispose are dropped, so a removed task cannot bring its progress
        // back.
        if (_disposed) return;
        _fraction = total > 0 ? Math.Clamp((double)done / total, 0d, 1d) : -1;
        _card?.SetProgress(done, total);
        UpdateTaskbar();
    }

    public void Dispose()
    {
        Application? app = Application.Current;
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            // Marshalled like Report; when no application exists it runs on the calling thread.
            app.Dispatcher.BeginInvoke(new Action(Dispose));
            return;
        }
        // Second and later calls do nothing, so disposing twice keeps the card and list
        // consistent.
        if (_disposed) return;
        _disposed = true;
        _active.Remove(this);
        if (_card != null) _remove?.Invoke(_card);
        UpdateTaskbar();
        _cts.Dispose();
    }

    private static void UpdateTaskbar()
    {
        Window? window = Application.Current?.MainWindow;
        if (window == null) return;
        TaskbarItemInfo info = window.TaskbarItemInfo ?? (window.TaskbarItemInfo = new TaskbarItemInfo());
        if (_active.Count == 0) { info.ProgressState = TaskbarItemProgressState.None; return; }
        // The last-added task still running drives the taskbar; when it ends the one before takes
        // over.
        double fraction = _active[^1]._fraction;
        info.ProgressState = fraction < 0 ? TaskbarItemProgressState.Indeterminate : TaskbarItemProgressState.Normal;
        if (fraction >= 0) info.ProgressValue = fraction;
    }
}
