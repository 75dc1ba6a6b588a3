/*
 * Finds likely ad regions in a PDF, lets the user pick which to remove, and writes the cleaned
 * result to a temporary copy. On load, and after each keyword change, PdfCleaner.Scan runs on a
 * background thread; its candidates become Row items, and cropped thumbnails and QR checks are
 * added to them later. Cleaning applies the selected occurrences to the temporary path, compares
 * renders with FindDamagedPages, and re-applies with the failed pages left as they were. Results
 * are exposed through the public properties, and DialogResult is set to true only after this whole
 * sequence succeeds. _busy and the window-wide _cts coordinate scanning, cleaning, cancellation
 * and closing.
 */
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator.AdClean;

/// <summary>
/// 清除广告：找出可能是广告的区域，用户确认后删除这些内容。
/// 原文件不被写入——先生成完整副本再校验（见 PdfCleaner.Apply / FindDamagedPages）。
/// </summary>
public partial class AdCleanWindow : Window
{
    private readonly string _pdfPath;
    private readonly string _tempPath;            // Apply 写出的结果副本；取消/失败时删除
    /// <summary>
    /// Cancelled when the window closes. Each scan token is linked to it, and cleaning uses it
    /// directly, so closing the window stops all background work.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private CleanScanResult? _scan;
    private List<Row> _rows = [];
    /// <summary>
    /// True only while Clean_Click is running. It blocks keyword edits, the clean button and
    /// closing the window.
    /// </summary>
    private bool _busy;
    private readonly List<string> _keywords;
    /// <summary>
    /// Each scan gets its own source, so a new scan can stop an older scan and its thumbnail loop
    /// without cancelling the window token.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    // --- 结果，Cleaned 之后可读 ---
    public IReadOnlyCollection<int> ModifiedPages { get; private set; } = [];
    public IReadOnlyList<int> SkippedPages { get; private set; } = [];   // 校验没过、按原样保留的页
    public IReadOnlyList<string> Keywords => _keywords;                    // 用户手动加的查找词
    public string? ResultPath { get; private set; }                       // 清除好的临时副本；调用方决定落盘
    public bool SaveAsNew { get; private set; }
    public int RemovedCount { get; private set; }

    public AdCleanWindow(string pdfPath, string tempPath, IEnumerable<string>? keywords = null)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        _pdfPath = pdfPath;
        _tempPath = tempPath;
        // Blank entries are dropped. Distinct here is case-sensitive, whereas AddKeyword_Click
        // ignores case when checking for duplicates.
        _keywords = (keywords ?? []).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
        RefreshKeywordChips();
        // The first scan waits for Loaded so the status and progress controls already exist.
        Loaded += async (_, _) => await ScanAsync();
        // Prevents closing only while cleaning is still running. Both the success path and
        // Cancel_Click clear _busy before setting DialogResult, so their own closes go through.
        Closing += (_, e) => { if (_busy && ResultPath == null) e.Cancel = true; };
        Closed += (_, _) => _cts.Cancel();
    }

    // ---------- 分析 ----------

    private async Task ScanAsync()
    {
        // Cancelling the previous scan stops a stale result or thumbnail pass from overwriting the
        // new one.
        _scanCts?.Cancel();
        _scanCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var token = _scanCts.Token;
        // 重新分析前记住每一行的勾选/缩略图，避免加关键词后选择全丢
        var previous = _rows.ToDictionary(r => r.Candidate.Key, r => (r.Selected, r.Thumb, r.QrChecked));
        // A copy is taken so the background scan and the progress text both use the keyword list
        // as it was at the start.
        var keywords = _keywords.ToList();

        CleanButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Progress.Value = 0;

        CleanScanResult scan;
        try
        {
            // Progress<T> is created on the UI thread, so its callback runs there and can update
            // controls. For example, 3 of 12 pages gives a value of 0.25, and a total of 0 gives 0
            // instead of NaN.
            var progress = new Progress<(int Done, int Total)>(p =>
            {
                StatusText.Text = Loc.F("正在分析第 {0} / {1} 页", p.Done, p.Total)
                                  + (keywords.Count > 0 ? Loc.F("（含关键词 {0}）…", string.Join("、", keywords)) : "…");
                Progress.Value = p.Total == 0 ? 0 : (double)p.Done / p.Total;
            });
            scan = await Task.Run(() => PdfCleaner.Scan(_pdfPath,
                (d, t) => ((IProgress<(int, int)>)progress).Report((d, t)), token, keywords), token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // Cancellation returns quietly because a newer scan or the window close now owns the
            // UI. Any other error shows its message and hides the bar.
            StatusText.Text = Loc.T("分析失败：") + ex.Message;
            Progress.Visibility = Visibility.Collapsed;
            return;
        }

        Progress.Visibility = Visibility.Collapsed;
        _scan = scan;
        // A new Row starts with Selected equal to the candidate's Suggested flag.
        _rows = scan.Candidates.Select(c => new Row(c, scan.PageCount)).ToList();
        foreach (var row in _rows)
        {
            // The user's earlier tick, thumbnail and QR result override those defaults for
            // candidates that have the same key.
            if (previous.TryGetValue(row.Candidate.Key, out var prev))
            {
                row.Selected = prev.Selected;
                row.Thumb = prev.Thumb;
                row.QrChecked = prev.QrChecked;    // 含上一次判出的二维码，重分析不必再扫
            }
            // The button count is recomputed on every tick change, including the one made by
            // MarkQr.
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Row.Selected)) UpdateButton(); };
        }
        CandidateList.ItemsSource = _rows;
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var preselected = _rows.Count(r => r.Selected);
        StatusText.Text = _rows.Count == 0
            ? Loc.F("共 {0} 页，没有发现可清除的内容。", scan.PageCount)
            : Loc.F("共 {0} 页，找到 {1} 处可能是广告的内容", scan.PageCount, _rows.Count)
              + (preselected > 0 ? Loc.F("，其中 {0} 处像广告或水印，已默认勾上。", preselected) : "。")
              + Loc.T("页眉里的书名、章节名等正常内容请不要勾；没找到的可以在上面按文字查找。");
        UpdateButton();

        // Thumbnails load after the list is shown. Rows that got a thumbnail back from the
        // previous scan are skipped.
        await LoadThumbsAsync(token);
    }

    /// <summary>缩略图只截出区域本身，不带同一页上的别的内容。每个样本页渲一遍。</summary>
    private async Task LoadThumbsAsync(CancellationToken token)
    {
        if (_scan == null || _rows.Count == 0) return;
        // The local copy keeps this pass on one scan result even if a rescan replaces _scan
        // meanwhile.
        var scan = _scan;
        try
        {
            await Task.Run(() =>
            {
                // Opens its own document instance for use on the worker thread.
                using var doc = PdfEngine.Open(_pdfPath);
                // Each sample page is rendered only once, however many rows point to it.
                var cache = new Dictionary<int, PdfRawBitmap>();
                foreach (var row in _rows.ToList())
                {
                    token.ThrowIfCancellationRequested();
                    if (row.Thumb != null) continue;
                    var c = row.Candidate;
                    if (!cache.TryGetValue(c.SamplePage, out var bmp))
                    {
                        var b = doc.GetPageBounds(c.SamplePage);
                        // Scales the longer page side to about 1700 px. A 600×800 page gives a
                        // scale of 2.125 and about 1275×1700 px. The Max with 1 avoids dividing by
                        // zero on an empty page.
                        var scale = 1700.0 / Math.Max(1f, Math.Max(b.Width, b.Height));
                        bmp = doc.RenderPage(c.SamplePage, scale);
                        cache[c.SamplePage] = bmp;
                    }
                    // If there is no rotation entry for this page, it is treated as unrotated.
                    var rotation = c.SamplePage < scan.Rotations.Length ? scan.Rotations[c.SamplePage] : 0;
                    // The box is converted to fractions of the displayed page, which is why it is
                    // multiplied by the bitmap size below.
                    var (l, t, r, btm) = PdfCleaner.ToDisplay(
                        c.SampleBox.XMin, c.SampleBox.YMin, c.SampleBox.XMax, c.SampleBox.YMax, rotation);
                    // Adds 1.2% of the page on each side, about 20 px at 1700 px.
                    const double margin = 0.012;
                    var x0 = Math.Clamp((int)((l - margin) * bmp.Width), 0, bmp.Width - 1);
                    var y0 = Math.Clamp((int)((t - margin) * bmp.Height), 0, bmp.Height - 1);
                    // The clamps keep the crop inside the bitmap and at least 1 px wide and tall.
                    // For example, l=0.1, r=0.3 on a 1000 px width gives x0=88 and x1=313.
                    var x1 = Math.Clamp((int)Math.Ceiling((r + margin) * bmp.Width), x0 + 1, bmp.Width);
                    var y1 = Math.Clamp((int)Math.Ceiling((btm + margin) * bmp.Height), y0 + 1, bmp.Height);

                    // BitmapSource.Create 在这里就是立刻拷贝 Bgra；CroppedBitmap 只在拷贝上裁剪。
                    var source = BitmapSource.Create(bmp.Width, bmp.Height, 96, 96,
                        PixelFormats.Bgra32, null, bmp.Bgra, bmp.Width * 4);
                    BitmapSource thumb = new CroppedBitmap(source,
                        new System.Windows.Int32Rect(x0, y0, x1 - x0, y1 - y0));
                    // Freezing lets the image, built on a worker thread, be used by the UI thread.
                    thumb.Freeze();

                    // 有二维码就默认勾上。已检测过的行不再检测，免得用户取消后又被勾回去。
                    var qr = !row.QrChecked && c.Kind != "链接"
                             && QrDetector.LooksLikeQr(bmp, x0, y0, x1, y1);
                    // Row updates are sent to the UI thread because they raise bound property
                    // changes. QrChecked is set on every row, hit or not, so later scans restore
                    // it and never re-tick a row the user cleared.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        row.Thumb = thumb;
                        if (qr)
                        {
                            row.MarkQr();
                            UpdateButton();
                        }
                        row.QrChecked = true;
                    }));
                }
            }, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Logger.Log("[清除广告] 缩略图失败: " + ex.Message); }
    }

    private void KeywordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking the key handled stops Enter from being processed any further.
        e.Handled = true;
        AddKeyword_Click(sender, e);
    }

    private async void AddKeyword_Click(object sender, RoutedEventArgs e)
    {
        var kw = KeywordBox.Text.Trim();
        if (kw.Length == 0 || _busy) return;
        KeywordBox.Text = "";
        // A keyword that differs only in case is not added again, but a rescan still runs.
        if (!_keywords.Contains(kw, StringComparer.OrdinalIgnoreCase)) _keywords.Add(kw);
        RefreshKeywordChips();
        await ScanAsync();
    }

    private void RefreshKeywordChips()
    {
        KeywordChips.Children.Clear();
        KeywordChips.Visibility = _keywords.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each chip's handler captures its own keyword, and removing it triggers a rescan.
        foreach (var kw in _keywords.ToList())
        {
            var chip = new Button
            {
                Content = kw + "  ✕",
                Style = (Style)FindResource("LearnSecondaryButton"),
                Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(0, 0, 6, 0),
                FontSize = (double)FindResource("FontSizeCaption"),
                ToolTip = Loc.T("去掉这个关键词")
            };
            chip.Click += async (_, _) =>
            {
                if (_busy) return;
                _keywords.Remove(kw);
                RefreshKeywordChips();
                await ScanAsync();
            };
            KeywordChips.Children.Add(chip);
        }
    }

    private void UpdateButton()
    {
        var n = _rows.Count(r => r.Selected);
        // Disabled while cleaning even if rows are ticked.
        CleanButton.IsEnabled = n > 0 && !_busy;
        CleanButton.Content = n > 0 ? Loc.F("清除所选（{0}）", n) : Loc.T("清除");
    }

    // ---------- 保存方式 ----------

    public void ForceSaveAs(string reason)
    {
        // Once a reason is set, the checkbox stays ticked and disabled, and SaveAsNew_Changed
        // always shows that reason instead of the usual hint.
        SaveAsNewCheck.IsChecked = true;
        SaveAsNewCheck.IsEnabled = false;
        _saveAsReason = reason;
        SaveHint.Text = reason;
    }
    private string? _saveAsReason;

    private void SaveAsNew_Changed(object sender, RoutedEventArgs e)
    {
        if (_saveAsReason != null) { SaveHint.Text = _saveAsReason; return; }
        SaveHint.Text = SaveAsNewCheck.IsChecked == true
            ? Loc.T("在原文件旁边生成「（去广告）」副本并打开；标记、想法不会带过去")
            : Loc.T("直接改当前文件：原文件放进 Windows 回收站，标记、想法、阅读记录都保留");
    }

    // ---------- 清除 ----------

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        if (_scan == null || _busy) return;
        // Every occurrence of every ticked candidate becomes a target.
        var targets = _rows.Where(r => r.Selected).SelectMany(r => r.Candidate.Occurrences).ToList();
        if (targets.Count == 0) return;

        _busy = true;
        UpdateButton();
        CandidateList.IsEnabled = false;
        SaveAsNewCheck.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Progress.Value = 0;
        StatusText.Text = Loc.T("正在清除…");

        // This token is cancelled only by Cancel_Click or by the window closing, not by rescans.
        var token = _cts.Token;
        var scan = _scan;
        try
        {
            var progress = new Progress<(int Done, int Total)>(p =>
            {
                StatusText.Text = Loc.F("正在校验第 {0} / {1} 页（前后渲染比对，确保没改坏正文）…", p.Done, p.Total);
                Progress.Value = p.Total == 0 ? 0 : (double)p.Done / p.Total;
            });
            var (removed, skipped) = await Task.Run(() =>
            {
                // The first pass excludes no pages. Its second value lists pages that Apply itself
                // skipped.
                var first = PdfCleaner.Apply(_pdfPath, _tempPath, targets, [], Logger.Log);
                var removedCount = first.Removed;
                // Render comparison is done page by page against the original, using the scan's
                // rotations.
                var damaged = PdfCleaner.FindDamagedPages(_pdfPath, _tempPath, targets, scan.Rotations,
                    (d, t) => ((IProgress<(int, int)>)progress).Report((d, t)), token);
                if (damaged.Count > 0)
                {
                    Logger.Log("[清除广告] 校验没过的页：" + string.Join(",", damaged.Select(p => p + 1)) + "，按原样保留");
                    // Page numbers are zero-based, and the log shows them plus one. This second
                    // pass rewrites the copy with the failed pages left as they were, and its
                    // count replaces the first one.
                    removedCount = PdfCleaner.Apply(_pdfPath, _tempPath, targets, [.. damaged], Logger.Log).Removed;
                }
                // The skipped list combines both sources without duplicates, in ascending order.
                // For example, damaged {7, 2} and Apply-skipped {2, 5} give [2, 5, 7].
                return (removedCount, damaged.Concat(first.Item2).Distinct().OrderBy(p => p).ToList());
            }, token);

            RemovedCount = removed;
            SkippedPages = skipped;
            // Annotation occurrences and skipped pages are not counted as modified page content.
            ModifiedPages = targets.Where(t => !t.IsAnnot && !skipped.Contains(t.Page))
                                   .Select(t => t.Page).ToHashSet();
            SaveAsNew = SaveAsNewCheck.IsChecked == true;
            ResultPath = _tempPath;
            // _busy is cleared first so the Closing handler lets this close through.
            _busy = false;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // The window is already closing or closed, so only the partial copy needs removing.
            TryDelete(_tempPath);
        }
        catch (Exception ex)
        {
            TryDelete(_tempPath);
            Logger.Log($"[清除广告] 失败: {ex}");
            _busy = false;
            StatusText.Text = Loc.T("清除失败：") + ex.Message + Loc.T("（原文件没有改动）");
            Progress.Visibility = Visibility.Collapsed;
            CandidateList.IsEnabled = true;
            SaveAsNewCheck.IsEnabled = true;
            UpdateButton();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Clearing _busy lets the close go through. The cancelled task then reaches the
        // OperationCanceledException branch, which deletes the copy.
        if (_busy) { _cts.Cancel(); _busy = false; }
        DialogResult = false;
    }

    private static void TryDelete(string path)
    {
        // Errors are ignored here, since leaving a temporary file behind should not replace the
        // status being shown.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>列表行。Selected 由用户勾选维护，重新分析后按候选键一一对应回来。</summary>
    private sealed class Row(CleanCandidate candidate, int pageCount) : INotifyPropertyChanged
    {
        private bool _selected = candidate.Suggested;
        private ImageSource? _thumb;
        private string? _reason = candidate.Reason;   // 判定理由

        public CleanCandidate Candidate { get; } = candidate;
        public string Title => Candidate.Title;
        // 判断候选是什么的依据：来源、出现面、位置。
        public string Meta { get; } = Loc.F("{0} · 出现在 {1}/{2} 页 · {3}",
            Loc.T(candidate.Kind), candidate.PageCount, pageCount, candidate.Position);

        /// <summary>判定理由，帮助用户判断要不要删。</summary>
        public string? Reason => _reason;
        public Visibility ReasonVisibility => string.IsNullOrEmpty(_reason) ? Visibility.Collapsed : Visibility.Visible;

        public bool Selected
        {
            get => _selected;
            // A change is reported only on a real change, so setting the same value does not
            // trigger UpdateButton.
            set { if (_selected == value) return; _selected = value; OnChanged(nameof(Selected)); }
        }

        /// <summary>这一行是否已由二维码检测跑过（无论判没判出二维码）。</summary>
        public bool QrChecked { get; set; }

        /// <summary>缩略图里判到二维码，给这一行补一个理由。</summary>
        public void MarkQr()
        {
            // Each call adds the text again, so callers run it only for rows not yet QR-checked.
            _reason = string.IsNullOrEmpty(_reason) ? Loc.T("含二维码") : _reason + Loc.T(" · 含二维码");
            OnChanged(nameof(Reason));
            OnChanged(nameof(ReasonVisibility));
            Selected = true;
        }

        public ImageSource? Thumb
        {
            get => _thumb;
            // This always raises a change, even when the same image is set again.
            set { _thumb = value; OnChanged(nameof(Thumb)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
