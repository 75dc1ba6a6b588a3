/*
 * Shows progress for long tasks as a card with a 2px bar and drives the main window's taskbar
 * progress. ProgressTask is the handle callers hold: its Report and Dispose move to the UI thread
 * when needed and update its ProgressCard through SetProgress or the removal callback. They also
 * recompute the taskbar from a static list of live tasks, where the newest entry wins. The card's
 * cancel button cancels the task's CancellationTokenSource through CancelRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 长任务进度卡：复用 <see cref="NoticeCard"/> 的卡片形态（纯文字
/// 主卡），正文下方一条 2px 细进度带——轨道用 NoticeChipBackground，填充为
/// TextColor。确定进度时填充宽度随完成度增长；不定进度时填充在轨道内
/// 循环滑动。可取消时角上放一个「取消」文字按钮。
/// </summary>
public sealed class ProgressCard : Grid
{
    private readonly NoticeCard _card = new(tinted: false);
    private readonly Border _fill;
    private readonly Grid _track;
    private string _titleText;
    /// <summary>
    /// -1 marks indeterminate progress; any other value lies between 0 and 1.
    /// </summary>
    private double _ratio = -1;
    private string? _detail;

    /// <summary>请求取消的回调。进入「正在取消」后不再触发第二次。</summary>
    public event Action? CancelRequested;

    public ProgressCard(string title, bool cancellable)
    {
        Margin = new Thickness(0, 6, 0, 0);
        HorizontalAlignment = HorizontalAlignment.Right;
        UseLayoutRounding = true;
        _titleText = title;
        _card.SetBusy();
        _card.Show(title, Array.Empty<string>(), null);

        // ClipToBounds hides the fill while it slides partly outside the track.
        _track = new Grid { Height = 2, Margin = new Thickness(0, 8, 6, 2), ClipToBounds = true };
        var trackBack = new Border { CornerRadius = new CornerRadius(1) };
        trackBack.SetResourceReference(Border.BackgroundProperty, "NoticeChipBackground");
        _fill = new Border { CornerRadius = new CornerRadius(1), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _fill.SetResourceReference(Border.BackgroundProperty, "TextColor");
        _track.Children.Add(trackBack);
        _track.Children.Add(_fill);
        // The fill width depends on ActualWidth, which is 0 until layout, so the fill is
        // recomputed on every resize.
        _track.SizeChanged += (_, _) => UpdateFill();
        _card.Extra.Children.Add(_track);

        if (cancellable)
        {
            var cancel = NoticeCard.TextButton(Loc.T("取消"));
            cancel.Margin = new Thickness(4, -2, 0, 0);
            cancel.Click += (_, _) =>
            {
                // Disabling the button blocks a second click, and the new title is stored so that
                // later SetProgress calls keep showing it.
                cancel.IsEnabled = false;
                _titleText = Loc.T("正在取消");
                _card.Show(_titleText, Array.Empty<string>(), _detail);
                CancelRequested?.Invoke();
            };
            _card.SetCorner(cancel);
        }
        Children.Add(_card);
        UpdateFill();
    }

    /// <summary>
    /// 报告进度。<paramref name="total"/> &gt; 0 时走确定进度（<paramref name="done"/>
    /// 截到 [0, total]）；否则轨道内滑动。
    /// </summary>
    public void SetProgress(int done, int total)
    {
        _ratio = total > 0 ? Math.Clamp((double)done / total, 0, 1) : -1;
        // Example: done 3, total 12 gives ratio 0.25 and detail "3 / 12". The text is not clamped,
        // so done 15 shows "15 / 12" with a full bar.
        _detail = total > 0 ? $"{done} / {total}" : null;
        _card.Show(_titleText, Array.Empty<string>(), _detail);
        UpdateFill();
    }

    private void UpdateFill()
    {
        double trackWidth = _track.ActualWidth;
        if (_ratio >= 0)
        {
            // Dropping the transform stops any running slide once progress becomes determinate; a
            // 200px track at 0.25 gets a 50px fill.
            _fill.RenderTransform = null;
            _fill.Width = trackWidth * _ratio;
            return;
        }
        // Waits for a laid-out width and does not restart a slide that is already running.
        if (trackWidth <= 0 || _fill.RenderTransform is TranslateTransform) return;
        // 不定进度：30% 宽的填充循环滑过轨道。
        _fill.Width = trackWidth * 0.3;
        var slide = new TranslateTransform();
        _fill.RenderTransform = slide;
        // The fill moves from fully left of the track to fully right of it every 1.4 seconds, e.g.
        // 60px wide from -60 to 200 on a 200px track.
        slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
            -trackWidth * 0.3, trackWidth, TimeSpan.FromSeconds(1.4))
        { RepeatBehavior = RepeatBehavior.Forever });
    }
}

/// <summary>
/// 进度任务句柄：<see cref="Token"/> 给业务代码，<see cref="Report"/> 推送
/// 进度，<see cref="Dispose"/> 一次性移除卡片。任务栏进度不依赖卡片，
/// 由全部活跃任务共同决定。
/// </summary>
public sealed class ProgressTask : IDisposable
{
    private readonly ProgressCard? _card;
    private readonly Action<ProgressCard>? _remove;
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;
    private double _fraction = -1;

    // 全局活跃任务；主窗任务栏进度反映最后加入的任务。
    private static readonly List<ProgressTask> _active = new();

    internal ProgressTask(ProgressCard? card, Action<ProgressCard>? remove)
    {
        _card = card;
        _remove = remove;
        if (_card is not null) _card.CancelRequested += () => _cts.Cancel();
        _active.Add(this);
        UpdateTaskbar();
    }

    public CancellationToken Token => _cts.Token;
    public bool IsCanceled => _cts.IsCancellationRequested;

    /// <summary>报告进度。<paramref name="total"/> &lt;= 0 时轨道滑动。</summary>
    public void Report(int done, int total)
    {
        var app = Application.Current;
        if (app is null) return;
        if (!app.Dispatcher.CheckAccess())
        {
            // Calls from other threads are queued to the UI thread and rerun there; with no
            // Application the report is dropped.
            app.Dispatcher.BeginInvoke(() => Report(done, total));
            return;
        }
        // Reports that arrive after Dispose, including queued ones, are ignored.
        if (_disposed) return;
        _fraction = total > 0 ? Math.Clamp((double)done / total, 0, 1) : -1;
        _card?.SetProgress(done, total);
        UpdateTaskbar();
    }

    public void Dispose()
    {
        // 业务 Task 在 worker 线程持有本句柄时可能在后台线程 Dispose。
        // WPF 卡片和任务栏状态只能在 UI 线程读写。
        var app = Application.Current;
        if (app is not null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(Dispose);
            return;
        }
        if (_disposed) return;
        _disposed = true;
        // Removed before UpdateTaskbar so the taskbar falls back to the next newest task, or to
        // None.
        _active.Remove(this);
        if (_card is not null) _remove?.Invoke(_card);
        UpdateTaskbar();
        _cts.Dispose();
    }

    // 主窗 TaskbarItemInfo 反映集合中最后一个任务：确定进度 → Normal +
    // 其进度值；不定 → Indeterminate；集合空 → None。
    private static void UpdateTaskbar()
    {
        if (Application.Current?.MainWindow is not { } window) return;
        // TaskbarItemInfo is created on the window the first time it is needed.
        var taskbar = window.TaskbarItemInfo ?? (window.TaskbarItemInfo = new TaskbarItemInfo());
        if (_active.Count == 0)
        {
            taskbar.ProgressState = TaskbarItemProgressState.None;
            return;
        }
        double fraction = _active[^1]._fraction;
        taskbar.ProgressState = fraction < 0
            ? TaskbarItemProgressState.Indeterminate
            : TaskbarItemProgressState.Normal;
        // ProgressValue keeps its old value while indeterminate. Example: a task at 0.5 followed
        // by an indeterminate one shows Indeterminate, and disposing the second shows Normal at
        // 0.5.
        if (fraction >= 0) taskbar.ProgressValue = fraction;
    }
}
