/*
 * Runs a dialog that analyses a PDF's text, optionally waiting for OCR words first, and lets the
 * user choose heading candidates for a new outline. There are two modes: a book-table-of-contents
 * mode driven by a page offset, and a font mode driven by size, keyword, bold and numbering
 * filters plus a level count. Every control change leads to ApplyFilter, which either rebuilds the
 * table-of-contents list or re-filters the font candidates into fresh rows. Each row writes its
 * tick straight into its candidate. On generate, the ticked candidates become the outline tree,
 * and the filter state is kept so a later run can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class OutlineGenerateWindow : Window
    {
        /// <summary>
        /// Path handed to the background analysis; the window does not read the file itself.
        /// </summary>
        private readonly string _pdfPath;
        /// <summary>
        /// May be null when no OCR manager is passed; AnalyzeAsync then skips the OCR wait
        /// entirely.
        /// </summary>
        private readonly OcrManager _ocr;
        /// <summary>
        /// Stays null until analysis finishes, so ApplyMode, UpdateStatus and ApplyFilter return
        /// early, and CanFilter is false, before then.
        /// </summary>
        private OutlineGenerator.Analysis? _analysis;
        private readonly OutlineGenerator.GenSettings? _saved;
        private readonly string _defaultExclude;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Rows currently bound to the list. ApplyToc compares them with the book contents entries
        /// to decide whether existing ticks can be kept.
        /// </summary>
        private List<CandidateRow> _rows = new List<CandidateRow>();
        private readonly System.Collections.ObjectModel.ObservableCollection<SizeOption> _sizeOptions = new System.Collections.ObjectModel.ObservableCollection<SizeOption>();
        /// <summary>
        /// Set when the size popup closes while the mouse is over its toggle; the next mouse-down
        /// on the toggle is then swallowed once.
        /// </summary>
        private bool _suppressSizeToggle;
        private bool _tocMode;
        /// <summary>
        /// The offset box shows this value plus 2. For example, if book page 1 sits on PDF page 7,
        /// the box reads 7 and this field holds 5.
        /// </summary>
        private int _tocOffset;          // 书上第 1 页所在的 PDF 页码 − 2
        /// <summary>
        /// Upper bound used by SetOffset. It stays 1 unless a book table of contents was found.
        /// </summary>
        private int _pageCount = 1;
        /// <summary>
        /// True while saved settings are pushed into controls. CanFilter is false then, so those
        /// control events do not each re-filter the list.
        /// </summary>
        private bool _restoring;

        // 关键词敲一笔就重排/重选候选是整列表，那是真的慢。结果照常更新，只是等你停一下手。
        private readonly DispatcherTimer _keywordTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };

        /// <summary>Selected items in document order. Null if cancelled.</summary>
        public List<PdfOutlineNode>? Result { get; private set; }

        /// <summary>The filter in effect when the user clicked 生成 — saved so a document map can be rebuilt later.</summary>
        public OutlineGenerator.GenSettings? UsedSettings { get; private set; }

        public OutlineGenerateWindow(string pdfPath, bool hasExistingOutline, OutlineGenerator.GenSettings? savedSettings = null, string? defaultExclude = null, OcrManager? ocr = null)
        {
            InitializeComponent();
            WindowChromeHelper.Attach(this);
            _pdfPath = pdfPath;
            // Null is allowed despite the assertion; every use is behind the null check in
            // AnalyzeAsync.
            _ocr = ocr!;
            _saved = savedSettings;
            _defaultExclude = defaultExclude ?? string.Empty;
            SizeList.ItemsSource = _sizeOptions;
            // Stopping before filtering makes the timer one-shot. Each keystroke restarts it, so
            // the filter runs only after 300 ms without typing.
            _keywordTimer.Tick += (_, _) => { _keywordTimer.Stop(); ApplyFilter(); };
            SizeToggle.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (_suppressSizeToggle)
                {
                    _suppressSizeToggle = false;
                    e.Handled = true;
                }
            };
            // 菜单是用鼠标点关掉的：记下来，吃掉紧跟着来的那一下 Toggle（否则会被重新打开）。用键盘关掉的任何时候都能再打开
            SizeToggle.Unchecked += (_, _) =>
            {
                _suppressSizeToggle = SizeToggle.IsMouseOver;
            };
            ReplaceHint.Visibility = hasExistingOutline ? Visibility.Visible : Visibility.Collapsed;
            // Analysis starts only once the window is shown, so status text and progress are
            // visible while it runs.
            Loaded += async (_, _) => await AnalyzeAsync();
            // Closing the dialog cancels any OCR wait or analysis still running; AnalyzeAsync
            // swallows the resulting cancellation.
            Closed += (_, _) => _cts.Cancel();
        }

        /// <summary>
        /// Waits for OCR if present, analyses the PDF off the UI thread, builds the font-size
        /// options, restores saved settings, then shows the first list through ApplyMode. Any other
        /// exception ends up as a status-line message instead of propagating.
        /// </summary>
        private async Task AnalyzeAsync()
        {
            try
            {
                Dictionary<int, IReadOnlyList<OcrWord>>? ocrPages = null;
                if (_ocr != null)
                {
                    StatusText.Text = Loc.T("正在等待 OCR 识别完成…");
                    // Progress is created on the UI thread, so reports raised from the OCR wait
                    // are marshalled back before the status text is touched.
                    IProgress<(int done, int total)> ocrProgress = new Progress<(int done, int total)>(p => StatusText.Text = Loc.F("正在等待 OCR{0}识别… 第 {1}/{2} 页", _ocr.IsFastPhase ? Loc.T("快速") : Loc.T("精确"), p.done, p.total));
                    await _ocr.WaitAccurateAsync((d, t) => ocrProgress.Report((d, t)), _cts.Token);
                    ocrPages = _ocr.SnapshotWords();
                    // An empty snapshot is passed to Analyze as null, the same as having no OCR at
                    // all.
                    if (ocrPages.Count == 0) ocrPages = null;
                }
                IProgress<(int done, int total)> progress = new Progress<(int done, int total)>(p => StatusText.Text = Loc.F("正在分析文档文本… 第 {0}/{1} 页", p.done, p.total));
                var token = _cts.Token;
                // The token goes both to Analyze and to Task.Run, so a close before or during the
                // work cancels it.
                _analysis = await Task.Run(() => OutlineGenerator.Analyze(_pdfPath, ocrPages, (d, t) => progress.Report((d, t)), token), token);
                // Gives up only when there is neither a font candidate nor a book table of
                // contents; either one alone is enough to continue.
                if (_analysis.Candidates.Count == 0 && _analysis.BookToc == null)
                {
                    StatusText.Text = Loc.T("没有找到候选标题");
                    EmptyText.Visibility = Visibility.Visible;
                    return;
                }
                if (_analysis.BookToc != null)
                    _pageCount = _analysis.BookToc.PageCount;
                // One option per distinct font size, largest first. For example, sizes 18, 14 and
                // 11 give options in that order, and by default the first two (18 and 14) are
                // ticked.
                var sizeGroups = _analysis.Candidates
                    .GroupBy(c => c.FontSize)
                    .OrderByDescending(g => g.Key)
                    .ToList();
                var savedSizes = _saved == null ? null : new HashSet<float>(_saved.Sizes);
                for (int i = 0; i < sizeGroups.Count; i++)
                {
                    // 默认勾起最大的两档（前两组）；恢复上次时按上次保存的字号勾选
                    bool isChecked = savedSizes != null
                        ? savedSizes.Contains(sizeGroups[i].Key)
                        : i < 2;
                    // The initial tick goes straight into the option's field, so building the list
                    // does not trigger filtering; the summary is refreshed once afterwards.
                    _sizeOptions.Add(new SizeOption(sizeGroups[i].Key, sizeGroups[i].Count(), isChecked, OnSizeOptionChanged));
                }
                UpdateSizeSummary();
                // From here until _restoring is cleared, control changes only store values; the
                // single ApplyMode call at the end does the filtering.
                _restoring = true;
                if (_saved != null)
                {
                    IncludeBox.Text = _saved.Include;
                    ExcludeBox.Text = _saved.Exclude;
                    IncludeBoldCheck.IsChecked = _saved.IncludeBold;
                    IncludeNumberedCheck.IsChecked = _saved.IncludeNumbered;
                    // Maps the saved level count to a combo index within range. For example, a
                    // saved 5 with three items selects index 2; a saved 0 selects index 0.
                    LevelCountCombo.SelectedIndex = Math.Clamp(_saved.LevelCount, 1, LevelCountCombo.Items.Count) - 1;
                    // 按页码和文本恢复上次取消勾选的候选
                    var uncheckedSet = _saved.Unchecked.Select(u => (u.Page, u.Text)).ToHashSet();
                    // Saved unticks match on both page index and text, so identical heading text
                    // on another page stays ticked.
                    foreach (var c in _analysis.Candidates)
                    {
                        if (uncheckedSet.Contains((c.PageIndex, c.Text))) c.Selected = false;
                    }
                }
                else
                {
                    ExcludeBox.Text = _defaultExclude;
                }
                // Drops any pending keyword tick so the only filtering pass is the ApplyMode call
                // below.
                _keywordTimer.Stop();
                if (_analysis.BookToc != null)
                {
                    var toc = _analysis.BookToc;
                    // A saved offset wins over the detected one. The offset panel is shown only
                    // when some printed page numbers lack a link target.
                    _tocOffset = _saved?.TocOffset ?? toc.Offset;
                    OffsetBox.Text = (_tocOffset + 2).ToString();
                    OffsetPanel.Visibility = toc.PrintedCount > toc.LinkedCount ? Visibility.Visible : Visibility.Collapsed;
                    ModeBar.Visibility = Visibility.Visible;
                    ModeToc.Content = Loc.F("按书中目录（{0} 条）", toc.Entries.Count);
                    // Contents mode is the default whenever a book table of contents exists,
                    // unless the saved mode is explicitly font mode.
                    _tocMode = _saved?.Mode != "font";
                    (_tocMode ? ModeToc : ModeFont).IsChecked = true;
                }
                _restoring = false;
                OptionsPanel.IsEnabled = true;
                ApplyMode();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                StatusText.Text = Loc.F("分析失败：{0}", ex.Message);
            }
        }

        /// <summary>
        /// Checking one mode button also fires for the other, but _tocMode is taken only from the
        /// contents button, so both calls agree.
        /// </summary>
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            _tocMode = ModeToc.IsChecked == true;
            if (CanFilter) ApplyMode();
        }

        /// <summary>
        /// Swaps the contents panel and the font options panel, then rebuilds the status line and
        /// the list for the current mode.
        /// </summary>
        private void ApplyMode()
        {
            if (_analysis == null) return;
            TocPanel.Visibility = _tocMode ? Visibility.Visible : Visibility.Collapsed;
            OptionsPanel.Visibility = _tocMode ? Visibility.Collapsed : Visibility.Visible;
            UpdateStatus();
            ApplyFilter();
        }

        /// <summary>
        /// In font mode the status line still mentions the skipped contents pages and how many
        /// pages came from OCR.
        /// </summary>
        private void UpdateStatus()
        {
            if (_analysis == null) return;
            var toc = _analysis.BookToc;
            var restored = _saved != null ? Loc.T("（已恢复上次的筛选条件）") : "";
            if (_tocMode && toc != null)
            {
                StatusText.Text = Loc.F("从书中目录（{0}）读出 {1} 条", PageRange(toc.TocPages), toc.Entries.Count)
                                   + (toc.LinkedCount > 0 ? Loc.F("，{0} 条按目录里的链接定位", toc.LinkedCount) : "") + restored;
            }
            else
            {
                StatusText.Text = Loc.F("正文字号约 {0:0.#} pt，找到 {1} 个候选标题行", _analysis.BodyFontSize, _analysis.Candidates.Count)
                                   + (toc != null ? Loc.F("（已跳过目录页：{0}）", PageRange(toc.TocPages)) : "")
                                   + (_analysis.OcrPageCount > 0 ? Loc.F("（{0} 页取自 OCR，字号为估算值）", _analysis.OcrPageCount) : "")
                                   + restored;
            }
        }

        /// <summary>
        /// Takes 0-based page indices and formats them 1-based for display.
        /// </summary>
        private static string PageRange(List<int> pages)
        {
            if (pages.Count == 1) return Loc.F("第 {0} 页", pages[0] + 1);
            // A run with no gaps is shown as a range. For example, [4,5,6] gives pages 5–7, while
            // [4,6] falls through to the list "5, 7".
            if (pages[^1] - pages[0] == pages.Count - 1) return Loc.F("第 {0}–{1} 页", pages[0] + 1, pages[^1] + 1);
            return Loc.F("第 {0} 页", string.Join(", ", pages.Select(p => p + 1)));
        }

        // —— 按书中目录 ——

        /// <summary>按书中目录列出候选；只改了页码偏移时保留各行的勾选。</summary>
        private void ApplyToc()
        {
            var toc = _analysis!.BookToc!;
            // The list is treated as the same contents list only if the counts match and every row
            // has a printed page, which font candidates lack.
            List<bool>? keep = _rows.Count == toc.Entries.Count && _rows.All(r => r.Candidate.PrintedPage != null)
                ? _rows.Select(r => r.Selected).ToList()
                : null;                         // 当前列表不是目录条目：按默认勾选
            // Resolve recomputes each entry's PDF page from the current offset, producing new
            // candidates each time, so ticks must be copied over by position.
            var resolved = BookTocParser.Resolve(toc, _tocOffset, toc.RomanOffset);
            if (keep != null)
            {
                for (int i = 0; i < resolved.Count; i++) resolved[i].Selected = keep[i];
            }
            else if (_saved?.Mode == "toc")
            {
                // In contents mode, saved unticks match on text only, because the pages shift
                // whenever the offset changes.
                var uncheckedSet = _saved.Unchecked.Select(u => u.Text).ToHashSet();
                foreach (var c in resolved)
                {
                    if (uncheckedSet.Contains(c.Text)) c.Selected = false;
                }
            }
            _rows = resolved.Select(c => new CandidateRow(c, UpdateGenerateButton)).ToList();
            CandidateList.ItemsSource = _rows;
            EmptyText.Visibility = Visibility.Collapsed;
            // The hint is empty when no printed page numbers exist. It names the detected page
            // when the user has moved away from it, and otherwise says whether the detected offset
            // was confirmed in the body text.
            OffsetHint.Text = toc.PrintedCount == 0 ? ""
                : _tocOffset != toc.Offset ? Loc.F("（自动核对的是第 {0} 页）", toc.Offset + 2)
                : toc.OffsetVerified ? Loc.T("（已在正文里核对）") : Loc.T("（没能在正文里核对，请翻到对应页确认）");
            UpdateGenerateButton();
        }

        private void SetOffset(int pdfPageOfPrintedOne)
        {
            // Limits the PDF page of book page 1 to between 2 − pageCount and pageCount. For
            // example, with 100 pages, 150 becomes 100 and the offset 98.
            var next = Math.Clamp(pdfPageOfPrintedOne, 2 - _pageCount, _pageCount);
            _tocOffset = next - 2;
            if (OffsetBox.Text != next.ToString()) OffsetBox.Text = next.ToString();   // 文本框回写会再触发一次同一个值，这里自行跳过
            if (CanFilter && _tocMode) ApplyToc();
        }

        /// <summary>
        /// Both buttons step the displayed page number by one and reuse SetOffset's clamping and
        /// write-back.
        /// </summary>
        private void OffsetMinus_Click(object sender, RoutedEventArgs e) => SetOffset(_tocOffset + 2 - 1);
        private void OffsetPlus_Click(object sender, RoutedEventArgs e) => SetOffset(_tocOffset + 2 + 1);

        private void OffsetBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!CanFilter) return;
            // Text that does not parse is ignored, and the current value is skipped, so the
            // write-back from SetOffset does not loop.
            if (int.TryParse(OffsetBox.Text.Trim(), out var page) && page != _tocOffset + 2) SetOffset(page);
        }

        /// <summary>
        /// False until analysis finishes, before load, and while restoring, so control events
        /// arriving in those windows are ignored.
        /// </summary>
        private bool CanFilter => _analysis != null && IsLoaded && !_restoring;

        private void Filter_Changed(object sender, RoutedEventArgs e) { if (CanFilter) ApplyFilter(); }

        private void Keyword_Changed(object sender, TextChangedEventArgs e)
        {
            if (!CanFilter) return;
            _keywordTimer.Stop();
            _keywordTimer.Start();
        }

        /// <summary>
        /// Passed into every SizeOption and called on each real tick change. The summary updates
        /// even when filtering is not yet allowed.
        /// </summary>
        private void OnSizeOptionChanged()
        {
            UpdateSizeSummary();
            if (CanFilter) ApplyFilter();
        }

        /// <summary>
        /// Shows "none" or "all" labels, or the picked sizes such as "18 / 14 pt".
        /// </summary>
        private void UpdateSizeSummary()
        {
            var picked = _sizeOptions.Where(o => o.IsChecked).Select(o => $"{o.Size:0.#}").ToList();
            SizeSummary.Text = picked.Count == 0 ? Loc.T("（未选）")
                : picked.Count == _sizeOptions.Count ? Loc.T("全部字号")
                : string.Join(" / ", picked) + " pt";
        }

        /// <summary>
        /// Builds a filter from the current controls, keeps the matching candidates in document
        /// order, assigns levels, and rebinds the list.
        /// </summary>
        private void ApplyFilter()
        {
            if (_analysis == null) return;
            // In contents mode the font filters are ignored and the list comes from the book table
            // of contents.
            if (_tocMode && _analysis.BookToc != null) { ApplyToc(); return; }
            var filter = new OutlineGenerator.Filter
            {
                Sizes = _sizeOptions.Where(o => o.IsChecked).Select(o => o.Size).ToHashSet(),
                Include = OutlineGenerator.Filter.ParseKeywords(IncludeBox.Text),
                Exclude = OutlineGenerator.Filter.ParseKeywords(ExcludeBox.Text),
                IncludeBold = IncludeBoldCheck.IsChecked == true,
                IncludeNumbered = IncludeNumberedCheck.IsChecked == true
            };
            // The combo index is zero-based, so the first item means one level.
            var levelCount = LevelCountCombo.SelectedIndex + 1;

            var selected = _analysis.Candidates.Where(filter.Matches).ToList();
            // Levels are assigned only among the candidates that passed the filter, so narrowing
            // the filter can change a candidate's level.
            OutlineGenerator.AssignLevels(selected, levelCount);
            _rows = selected.Select(c => new CandidateRow(c, UpdateGenerateButton)).ToList();
            CandidateList.ItemsSource = _rows;
            EmptyText.Text = Loc.T("当前筛选条件下没有候选标题，试试多勾几个字号或放宽关键词。");
            EmptyText.Visibility = selected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateGenerateButton();
        }

        /// <summary>
        /// Called after every list rebuild and every row tick, so the count on the button always
        /// matches the current rows.
        /// </summary>
        private void UpdateGenerateButton()
        {
            int count = _rows.Count(r => r.Selected);
            GenerateButton.IsEnabled = count > 0;
            GenerateButton.Content = count > 0 ? Loc.F("生成（{0} 条）", count) : Loc.T("生成");
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows) r.Selected = true; UpdateGenerateButton(); }
        private void SelectNone_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows) r.Selected = false; UpdateGenerateButton(); }

        /// <summary>
        /// Builds the outline from the ticked rows in list order and records everything needed to
        /// restore this dialog later.
        /// </summary>
        private void Generate_Click(object sender, RoutedEventArgs e)
        {
            // Only the rows currently shown count; candidates hidden by the filter are left out
            // whatever their tick.
            Result = OutlineGenerator.BuildTree(_rows.Where(r => r.Selected).Select(r => r.Candidate));
            UsedSettings = new OutlineGenerator.GenSettings
            {
                Sizes = _sizeOptions.Where(o => o.IsChecked).Select(o => o.Size).ToList(),
                Include = IncludeBox.Text.Trim(),
                Exclude = ExcludeBox.Text.Trim(),
                IncludeBold = IncludeBoldCheck.IsChecked == true,
                IncludeNumbered = IncludeNumberedCheck.IsChecked == true,
                LevelCount = LevelCountCombo.SelectedIndex + 1,
                Mode = _tocMode ? "toc" : "font",
                TocOffset = _tocMode ? _tocOffset : _saved?.TocOffset,
                Unchecked = _rows.Where(r => !r.Selected).Select(r => new OutlineGenerator.GenSettings.UncheckedItem { Page = r.Candidate.PageIndex, Text = r.Candidate.Text }).ToList()
            };
            // Setting DialogResult closes the modal dialog; Result and UsedSettings are set first
            // so the caller can read them.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// One font-size choice in the size popup. The count is how many candidates have that size.
        /// </summary>
        private sealed class SizeOption : System.ComponentModel.INotifyPropertyChanged
        {
            private readonly Action _onChanged;
            private bool _isChecked;

            public SizeOption(float size, int count, bool isChecked, Action onChanged)
            {
                Size = size;
                Count = count;
                _isChecked = isChecked;
                _onChanged = onChanged;
            }

            public float Size { get; }
            public int Count { get; }
            public string Label => $"{Size:0.#} pt（{Count}）";

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    // Setting the same value does nothing, so the re-filter callback runs only on
                    // a real change.
                    if (_isChecked == value) return;
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
                    _onChanged();
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Binds one candidate to a list row. The tick lives on the candidate, so it survives a
        /// rebuild only when the same candidate objects are reused.
        /// </summary>
        private sealed class CandidateRow : System.ComponentModel.INotifyPropertyChanged
        {
            private readonly Action _onSelectionChanged;
            public CandidateRow(OutlineGenerator.Candidate candidate, Action onSelectionChanged) { Candidate = candidate; _onSelectionChanged = onSelectionChanged; }
            public OutlineGenerator.Candidate Candidate { get; }
            public string Text => Candidate.Text;
            public string PageLabel => Loc.F("第 {0} 页", Candidate.PageIndex + 1);
            /// <summary>
            /// Contents entries show their printed page, or nothing when it is empty. Font
            /// candidates show size plus the first matching flag, checked in the order bold, title,
            /// numbered.
            /// </summary>
            public string SizeLabel => Candidate.PrintedPage != null
                ? (Candidate.PrintedPage.Length > 0 ? Loc.F("书上 {0}", Candidate.PrintedPage) : "")
                : $"{Candidate.FontSize:0.#}pt{(Candidate.IsBold ? Loc.T(" 粗") : Candidate.IsTitle ? Loc.T(" 标题区") : Candidate.IsNumbered ? Loc.T(" 编号") : "")}";
            /// <summary>
            /// Indents 18 px per level; for example, level 2 gives a 36 px left margin.
            /// </summary>
            public Thickness Indent => new Thickness(Candidate.Level * 18, 0, 0, 0);
            public System.Windows.FontWeight Weight => Candidate.Level == 0 ? FontWeights.SemiBold : FontWeights.Normal;

            public bool Selected
            {
                get => Candidate.Selected;
                set
                {
                    // Unchanged values return early, so select-all on already ticked rows raises
                    // no events; SelectAll then refreshes the button once itself.
                    if (Candidate.Selected == value) return;
                    Candidate.Selected = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected)));
                    _onSelectionChanged();
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
