/*
 * Shows the shared conversion queue as a notice card and redraws it each time the queue raises
 * Changed. While the queue runs it shows a running view with a position title, the current file
 * name, elapsed seconds and, for several files, a progress line. Once the run stops it shows a
 * summary view with counts, up to three failure lines and open actions. One corner button cancels
 * during a run and closes the card afterwards. After a run with no failures, a four-second timer
 * dismisses the card unless the mouse is over it. Dismissing collapses the card, clears the
 * queue's finished entries and raises Dismissed.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 转换队列的状态卡片，走和划词工具条、翻译加载中同一套提示卡片（<see cref="NoticeCard"/>），
/// 只是多一条进度线。
/// 常驻窗口（<see cref="WordConvertWindow"/>）的内容区和转换中提示框的达成状态共用这一张卡片。
/// 转换结束后过几秒自己关；鼠标停在卡片上就等鼠标离开再关，有失败的文件时不自己关。
/// </summary>
public sealed class WordConvertCard : Border
{
    private readonly WordConvertQueue _queue;
    private readonly Button _actionButton;
    private readonly Grid _track;
    private readonly Border _fill;
    private readonly NoticeCard _card = new(false);
    private readonly DispatcherTimer _autoClose =
        new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Whether the queue was running at the previous Update. ShowRunning uses it to reset the card
    /// only on the first update of a run, and Update uses it to start the close timer only when
    /// running turns into stopped.
    /// </summary>
    private bool _wasRunning;
    /// <summary>
    /// Fraction of entries that are done or failed, from 0 to 1. It is kept so the fill width can
    /// be recomputed whenever the track changes size.
    /// </summary>
    private double _ratio;

    /// <summary>卡片自己关掉时触发（托管在悬浮面板里时由面板收起来）。短暂提示在外面自己建的
    /// 卡片没人订阅，照旧自己折叠自己。</summary>
    public event Action? Dismissed;

    /// <summary>成功卡上那个打开按钮点了，交给调用方真正打开，
    /// 卡片上只发这一个信号，别把启动进程的那套逻辑也搬过来。</summary>
    public event Action<string>? OpenRequested;

    public WordConvertCard(WordConvertQueue queue)
    {
        _queue = queue;
        Visibility = Visibility.Collapsed;
        HorizontalAlignment = HorizontalAlignment.Right;
        SnapsToDevicePixels = true;

        _actionButton = NoticeCard.TextButton(Loc.T("取消"));
        _actionButton.Margin = new Thickness(4, -2, 0, 0);
        _actionButton.Click += (_, _) =>
        {
            // During a run the click cancels and disables the button, so a second click cannot
            // dismiss the card while cancellation is still in progress. ShowSummary enables it
            // again once the run stops.
            if (_queue.IsRunning)
            {
                _queue.Cancel();
                _actionButton.IsEnabled = false;
            }
            else Dismiss();
        };
        _card.SetCorner(_actionButton);
        _card.CloseRequested += Dismiss;

        // 进度线贴着卡片底边，多个文件时才显示。
        _track = new Grid
        {
            Height = 2,
            Margin = new Thickness(0, 8, 6, 2),
            ClipToBounds = true,
            Visibility = Visibility.Collapsed,
        };
        var bgTrack = new Border { CornerRadius = new CornerRadius(1) };
        bgTrack.SetResourceReference(BackgroundProperty, "NoticeChipBackground");
        _fill = new Border { CornerRadius = new CornerRadius(1), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _fill.SetResourceReference(BackgroundProperty, "TextColor");
        _track.Children.Add(bgTrack);
        _track.Children.Add(_fill);
        // ActualWidth is 0 until layout has run, so the fill width is set again once the track has
        // its real width.
        _track.SizeChanged += (_, _) => _fill.Width = _track.ActualWidth * _ratio;
        _card.Extra.Children.Add(_track);

        Child = _card;

        // 鼠标进来就停掉计时，离开后转换已经结束又没有失败的话再开始计时关卡片。
        MouseEnter += (_, _) => _autoClose.Stop();
        MouseLeave += (_, _) =>
        {
            if (ShouldAutoClose()) _autoClose.Start();
        };
        _autoClose.Tick += (_, _) => Dismiss();
        _queue.Changed += Update;

        Update();
    }

    /// <summary>折叠卡片并通过 <see cref="Dismissed"/> 让托管方把整块收起来。</summary>
    private void Dismiss()
    {
        _autoClose.Stop();
        // Only a visible card clears the queue and raises Dismissed, so a repeated dismiss does
        // nothing.
        if (Visibility != Visibility.Visible) return;
        Visibility = Visibility.Collapsed;
        // ClearFinished raises Changed, which calls Update. With no entries left, Update returns
        // at once, so the card stays collapsed.
        _queue.ClearFinished();
        Dismissed?.Invoke();
    }

    /// <summary>
    /// True only when the queue is stopped, has at least one entry and has no failed entry.
    /// Canceled entries do not block closing on its own.
    /// </summary>
    private bool ShouldAutoClose()
        => !_queue.IsRunning && _queue.Entries.Count > 0
           && _queue.Entries.All(e => e.State != WordConvertQueue.State.Failed);

    private void Update()
    {
        // An empty queue leaves the card as it is, including the collapsed state set by Dismiss.
        if (_queue.Entries.Count == 0) return;
        Visibility = Visibility.Visible;

        if (_queue.IsRunning)
        {
            _autoClose.Stop();
            ShowRunning();
        }
        else
        {
            ShowSummary();
            // 转换一结束、鼠标不在卡片上就过几秒自己收起来；鼠标在上面就等它离开再开始计时。
            if (_wasRunning && ShouldAutoClose() && !IsMouseOver) _autoClose.Start();
        }
        // Recorded last, so the next Update compares against the state this update saw.
        _wasRunning = _queue.IsRunning;
    }

    private void ShowRunning()
    {
        var entries = _queue.Entries;
        if (!_wasRunning)
        {
            // 一进转换就先换成忙碌状态，清掉上一轮的按钮。
            _card.SetBusy();
            _card.SetActions();
            _actionButton.Content = Loc.T("取消");
            _actionButton.ToolTip = null;
            _actionButton.IsEnabled = true;
        }

        // The current entry is the first Converting one, else the first Queued one. Example: with
        // three entries where the first is done and the second converting, index is 2 and the
        // title reads 2/3. With no such entry, index falls back to the total count.
        var current = entries.FirstOrDefault(e => e.State == WordConvertQueue.State.Converting)
            ?? entries.FirstOrDefault(e => e.State == WordConvertQueue.State.Queued);
        int index = current == null ? entries.Count : entries.ToList().IndexOf(current) + 1;
        string title = entries.Count == 1
            ? Loc.T("正在转换为 PDF")
            : Loc.F("正在转换 {0}/{1}", index, entries.Count);

        // 单个文件转换太快的话只显示文件名就够了，超过 3 秒才显示计时（和划词翻译里那行思考计时是同一个规则）。
        string file = current == null ? "" : Path.GetFileName(current.Path);
        // StartedAt is set by the queue when a conversion begins. The queue's one-second ticker
        // raises Changed, so this count refreshes every second.
        int elapsed = current?.StartedAt is DateTime started ? (int)(DateTime.Now - started).TotalSeconds : 0;
        _card.Show(title, [], elapsed >= 3 ? Loc.F("{0} · {1} 秒", file, elapsed) : file);

        _track.Visibility = entries.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Example: four entries with one done and one failed give 2/4 = 0.5, so the fill covers
        // half of the track.
        _ratio = entries.Count > 0
            ? (double)entries.Count(e => e.State is WordConvertQueue.State.Done or WordConvertQueue.State.Failed) / entries.Count
            : 0;
        _fill.Width = _track.ActualWidth * _ratio;
    }

    private void ShowSummary()
    {
        var entries = _queue.Entries;
        var done = entries.Where(e => e.State == WordConvertQueue.State.Done).ToList();
        var failed = entries.Where(e => e.State == WordConvertQueue.State.Failed).ToList();
        bool canceled = _queue.WasCanceled;

        _track.Visibility = Visibility.Collapsed;
        // Any failure gives Warning, otherwise a cancel gives Ready, otherwise Success.
        _card.SetKind(failed.Count > 0 ? ToastKind.Warning : canceled ? ToastKind.Ready : ToastKind.Success);
        _actionButton.IsEnabled = true;
        _actionButton.Content = ToastHost.CloseGlyph(12);
        _actionButton.Padding = new Thickness(3);
        _actionButton.ToolTip = Loc.T("关闭");

        string text;
        string? detail = null;
        if (canceled)
        {
            text = Loc.F("已取消，转换好 {0} 个", done.Count);
        }
        else if (failed.Count == 0 && done.Count == 1)
        {
            // 单个文件成功：细节行写转出来的 PDF 文件名。
            text = Loc.T("已转换为 PDF");
            detail = Path.GetFileName(done[0].Pdf);
        }
        else if (failed.Count == 0)
        {
            text = Loc.F("已转换 {0} 个文件", done.Count);
        }
        else
        {
            text = done.Count == 0 ? Loc.T("转换失败") : Loc.F("{0} 个成功，{1} 个失败", done.Count, failed.Count);
        }

        // Failure lines replace any detail set above. Example: five failures show the first three
        // file names with their errors, plus a line counting the other 2.
        if (failed.Count > 0)
        {
            var lines = failed.Take(3).Select(e => Path.GetFileName(e.Path) + "：" + e.Error).ToList();
            if (failed.Count > 3) lines.Add(Loc.F("另有 {0} 个", failed.Count - 3));
            detail = string.Join("\n", lines);
        }

        _card.Show(text, [], detail);

        var pdfs = done.Select(e => e.Pdf).ToList();
        // The Open button appears only for exactly one success with no failures and no cancel. Any
        // other run with successes gets only the folder action, and a run with no successes gets
        // no actions.
        if (done.Count == 1 && failed.Count == 0 && !canceled)
        {
            _card.SetActions(
                Loc.T("打开"), () => OpenRequested?.Invoke(pdfs[0]),
                Loc.T("打开所在文件夹"), () => ShellReveal.Select(pdfs));
        }
        else if (done.Count > 0)
        {
            _card.SetActions(Loc.T("打开所在文件夹"), () => ShellReveal.Select(pdfs));
        }
        else
        {
            _card.SetActions();
        }
    }
}
