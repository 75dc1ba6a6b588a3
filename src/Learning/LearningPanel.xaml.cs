/*
 * Hosts the side panel's three tabs and the chapter mind-map workflow. The host supplies book,
 * page, outline, page-text, OCR and page-change data through provider delegates, and receives
 * navigation, settings, outline and pop-out requests through events. ReloadChapters splits the
 * outline into chapter rows at a chosen depth. BuildChapterRows then attaches cached mind maps,
 * page-change tallies and read progress, and the single MindmapWindow is kept in step with those
 * rows. Mind maps are generated, merged or marked for key points through the mindmap LLM client
 * and saved by book hash, title and start page. Results are copied to the live row because rows
 * can be rebuilt while a request runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// 右侧学习面板：
    ///  · 「笔记」——按页汇总想法与问 AI 的回答，可筛选、限定范围、排序；
    ///  ·「思维导图」——按大纲列出各章，可针对任意章节生成思维导图（逐章，缓存到数据库）；
    ///  ·「问 AI」——停靠在侧栏的提问窗口。
    ///
    /// AI 参数不在本面板调整。
    /// </summary>
    public partial class LearningPanel : UserControl
    {
        public LearningPanel()
        {
            InitializeComponent();
            // Both item sources are bound here or in InitNotebook before any data loads, so later
            // refreshes only change the backing collections.
            ChapterList.ItemsSource = _chapters;
            InitNotebook();
            SetActiveTab(PanelView.Notebook);
        }

        /// <summary>
        /// Tab identities for SetActiveTab; Ask can only be shown while a composer is docked.
        /// </summary>
        private enum PanelView
        {
            Notebook = 0,
            Mindmap = 1,
            Ask = 2
        }

        // ------------------------------------------------------------------
        // 对外状态
        // ------------------------------------------------------------------
        public AppSettings? Settings { get; set; }
        /// <summary>
        /// Returns a 0-based page index. When this provider is missing, callers here fall back to
        /// -1 or 0 depending on the use.
        /// </summary>
        public Func<int>? CurrentPageProvider { get; set; }
        /// <summary>
        /// Called with a 0-based page index; chapter text collection and text search both read
        /// pages through it.
        /// </summary>
        public Func<int, CancellationToken, Task<string>>? PageTextProvider { get; set; }
        public Func<bool>? EnsureLlmConfigured { get; set; }
        public Func<bool>? CanUseLlmSilently { get; set; }
        public LearningDatabase? Db { get; set; }
        public Func<BookRecord?>? CurrentBookProvider { get; set; }
        public Func<IReadOnlyList<PdfOutlineNode>>? OutlineProvider { get; set; }

        /// <summary>页面变动（插入 / 删除 / 旋转 / 移动）记录。</summary>
        public Func<IReadOnlyList<PageChange>>? PageChangesProvider { get; set; }

        /// <summary>某页范围内尚待 OCR 的页数。</summary>
        public Func<int, int, int>? PendingOcrProvider { get; set; }

        /// <summary>某页范围内的变动已处理。</summary>
        public Action<int, int>? PageChangesHandled { get; set; }

        /// <summary>
        /// Receives a 0-based page and a vertical position fraction. Callers pass 0 for the top of
        /// the page, or a chapter's YFraction.
        /// </summary>
        public Action<int, double>? NavigateToPageRequested { get; set; }

        /// <summary>框选区域截图（回调里拿到图片字节）。</summary>
        public Action<Action<byte[]>>? RegionCaptureProvider;

        /// <summary>视觉模型是否可用（用于框选截图）。</summary>
        public bool VisionAvailable => Settings != null && Settings.LlmEnableVision && Settings.ResolveLlm("vision").HasValue;
        public event EventHandler? CloseRequested;
        public event EventHandler? SettingsRequested;
    /// <summary>请求弹出为独立窗口 / 收回到侧栏。</summary>
    public event EventHandler? PopOutRequested;
        public event EventHandler? GenerateOutlineRequested;
        public event EventHandler<ChapterRow>? ChapterOutlineUpdateRequested;

        internal bool CanCaptureRegion => RegionCaptureProvider != null;

        internal void CaptureRegion(Action<byte[]> onCaptured) => RegionCaptureProvider?.Invoke(onCaptured);

    /// <summary>
    /// Swaps the icon and tooltip to match the popped-out state, and hides the close button while
    /// popped out.
    /// </summary>
    public void SetPoppedOut(bool poppedOut)
        {
            PopOutIcon.Data = (Geometry)FindResource(poppedOut ? "PopInIcon" : "ExternalLinkIcon");
            PopOutButton.ToolTip = poppedOut ? Loc.T("收回到侧栏") : Loc.T("弹出为独立窗口");
            CloseButton.Visibility = poppedOut ? Visibility.Collapsed : Visibility.Visible;
        }

        private void PopOutButton_Click(object sender, RoutedEventArgs e) =>
            PopOutRequested?.Invoke(this, EventArgs.Empty);

        private void CloseButton_Click(object sender, RoutedEventArgs e)
            => CloseRequested?.Invoke(this, EventArgs.Empty);

        public void RequestSettings() => SettingsRequested?.Invoke(this, EventArgs.Empty);

        public void OpenPromptSettings()
        {
            // The owner falls back to the application's main window when the panel is not inside a
            // window.
            var win = new PromptSettingsWindow { Owner = Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow };
            win.ShowDialog();
        }

        public void OpenLlmHistory()
        {
            // Without a database there is no record to show, so a message box appears instead.
            if (Db == null)
            {
                ThemedMessageBox.Show(Loc.T("学习数据库尚未就绪。"), Loc.T("AI 收发记录"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var book = CurrentBookProvider?.Invoke();
            var win = new LlmHistoryWindow(Db, book?.FileHash, book?.Title)
            {
                Owner = Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow
            };
            win.ShowDialog();
        }

        // ------------------------------------------------------------------
        // AI 配置 / 来源标签
        // ------------------------------------------------------------------
        private bool EnsureConfigured() => EnsureLlmConfigured == null || EnsureLlmConfigured();

        public static string NotConfiguredMessage =>
            Loc.T("尚未设置 AI。登录账号即可使用官方 AI，或选择服务商并填入 API Key。");

        /// <summary>
        /// EnsureConfigured treats a missing EnsureLlmConfigured delegate as configured; otherwise
        /// the delegate's result decides.
        /// </summary>
        public bool OpenLlmSetup() => EnsureConfigured();

        /// <summary>
        /// A missing page provider gives -1, which yields the document name alone.
        /// </summary>
        public string CurrentSourceTag() => SourceTag(CurrentPageProvider?.Invoke() ?? -1);

        public string SourceTagFor(IReadOnlyCollection<int> pages)
        {
            if (pages.Count == 0) return CurrentSourceTag();
            if (pages.Count == 1) return SourceTag(pages.First());
            // Several pages are sorted and shown 1-based after the document name: pages {4, 1}
            // become pages 2 and 5, joined with the list separator.
            return Loc.F("{0} 第 {1} 页", SourceTag(-1), string.Join(Loc.T("、"), pages.OrderBy(p => p).Select(p => p + 1)));
        }

        private string SourceTag(int page)
        {
            var book = CurrentBookProvider?.Invoke();
            var name = Loc.T("未知文档");
            if (book != null)
            {
                // The file name is preferred over the title. A missing book gives the
                // unknown-document label.
                if (!string.IsNullOrWhiteSpace(book.FilePath)) name = Path.GetFileName(book.FilePath);
                else if (!string.IsNullOrWhiteSpace(book.Title)) name = book.Title;
            }
            if (page < 0) return name;
            return Loc.F("{0} 第 {1} 页", name, page + 1);
        }

        // ------------------------------------------------------------------
        // 浮动窗口
        // ------------------------------------------------------------------
        private readonly List<Window> _floatingWindows = new();

        private void SetupFloating(Window win, bool centerOverMain = true)
        {
            if (centerOverMain)
            {
                var main = Window.GetWindow(this);
                if (main != null)
                {
                    win.WindowStartupLocation = WindowStartupLocation.Manual;
                    // Centres the child, using its Width and Height, over the main window's actual
                    // size. With no owning window, the child keeps its own startup location.
                    win.Left = main.Left + (main.ActualWidth - win.Width) / 2;
                    win.Top = main.Top + (main.ActualHeight - win.Height) / 2;
                }
            }
            _floatingWindows.Add(win);
            // Each tracked window removes itself from the list when closed.
            win.Closed += (_, _) => _floatingWindows.Remove(win);
        }

        public void CloseAllFloatingWindows()
        {
            // Iterates a copy because each Close raises Closed, which removes the window from the
            // list. Close failures are ignored so the remaining windows still close.
            foreach (var win in _floatingWindows.ToArray())
            {
                try { win.Close(); }
                catch { }
            }
        }

        // Tab 按钮处理函数：
        private void NotebookTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(PanelView.Notebook);
            // Switching to the notebook re-reads history from the database.
            ReloadHistory();
        }

        private void MindmapTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(PanelView.Mindmap);
            // Switching to the mind-map tab rebuilds the chapter list from the current outline.
            ReloadChapters();
        }

        private void AskTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(PanelView.Ask);
        }

        private void SetActiveTab(PanelView tab)
        {
            // When no composer is docked, a request for the Ask tab shows the notebook instead.
            if (tab == PanelView.Ask && AskView.Children.Count == 0) tab = PanelView.Notebook;
            NotebookView.Visibility = tab == PanelView.Notebook ? Visibility.Visible : Visibility.Collapsed;
            MindmapView.Visibility = tab == PanelView.Mindmap ? Visibility.Visible : Visibility.Collapsed;
            AskView.Visibility     = tab == PanelView.Ask     ? Visibility.Visible : Visibility.Collapsed;

            NotebookTab.IsChecked = tab == PanelView.Notebook;
            MindmapTab.IsChecked = tab == PanelView.Mindmap;
            AskTab.IsChecked = tab == PanelView.Ask;
        }

        /// <summary>「问 AI」面板是否已停靠在侧栏。</summary>
        public bool HasDockedAsk => AskView.Children.Count > 0;

        /// <summary>「问 AI」标签是否正显示。</summary>
        public bool IsAskTabActive => AskView.Visibility == Visibility.Visible && HasDockedAsk;

        /// <summary>把「问 AI」提问窗口嵌进侧栏并切到此标签。</summary>
        public void DockAsk(UIElement composer)
        {
            // Docking the same composer again keeps it; a different composer replaces whatever was
            // docked.
            if (!AskView.Children.Contains(composer))
            {
                AskView.Children.Clear();
                AskView.Children.Add(composer);
            }
            AskTab.Visibility = Visibility.Visible;
            SetActiveTab(PanelView.Ask);
        }

        /// <summary>把它从侧栏摘下，标签自动藏起。</summary>
        public void UndockAsk()
        {
            // Records whether the Ask tab was showing before clearing, because IsAskTabActive is
            // false afterwards. Only in that case does it switch back to the notebook.
            bool wasShowing = IsAskTabActive;
            AskView.Children.Clear();
            AskTab.Visibility = Visibility.Collapsed;
            if (wasShowing)
            {
                SetActiveTab(PanelView.Notebook);
                ReloadHistory();
            }
        }

        /// <summary>回到嵌入的「问 AI」。</summary>
        public void ShowAskTab()
        {
            if (HasDockedAsk) SetActiveTab(PanelView.Ask);
        }

        // ------------------------------------------------------------------
        // 目录 / 章节导图
        // ------------------------------------------------------------------
        private readonly ObservableCollection<ChapterRow> _chapters = new();
        /// <summary>
        /// The number of outline entries with a page at each depth, filled by ReloadChapters.
        /// </summary>
        private List<int> _levelCounts = new();
        /// <summary>
        /// Set while LevelCombo is refilled, so the selection handler neither saves a level nor
        /// rebuilds rows.
        /// </summary>
        private bool _suppressLevelEvent;

        /// <summary>当前文档的章节（系在目录项上）。</summary>
        internal IReadOnlyList<ChapterRow> Chapters => _chapters;

        /// <summary>
        /// -1 when no page provider is set.
        /// </summary>
        internal int CurrentPage => CurrentPageProvider?.Invoke() ?? -1;

        public void ShowMindmapTab()
        {
            SetActiveTab(PanelView.Mindmap);
            ReloadChapters();
        }

        /// <summary>按大纲重新列出章节。</summary>
        public void ReloadChapters()
        {
            var book = CurrentBookProvider?.Invoke();
            // A book without a file hash is treated as no book, because stored chapters and levels
            // are keyed by that hash.
            bool hasBook = book != null && !string.IsNullOrEmpty(book.FileHash);
            var outline = hasBook ? OutlineProvider?.Invoke() : null;
            _chapters.Clear();
            // An outline with no paged entries at any level counts as no outline, and the empty
            // panel is shown.
            _levelCounts = outline != null ? CountPerLevel(outline) : new List<int>();
            bool hasOutline = _levelCounts.Any(c => c > 0);
            LevelBar.Visibility = hasOutline ? Visibility.Visible : Visibility.Collapsed;
            EmptyPanel.Visibility = hasOutline ? Visibility.Collapsed : Visibility.Visible;
            GenerateOutlineButton.Visibility = hasBook ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = !hasBook
                ? Loc.T("打开 PDF 后，此处按大纲列出章节，可逐章生成思维导图。")
                : Loc.T("本文档没有大纲。思维导图按大纲章节生成，可点击下方按钮自动生成大纲，或在左侧「大纲」中手动添加。");
            OpenBookMapButton.Visibility = hasOutline ? Visibility.Visible : Visibility.Collapsed;
            if (!hasOutline)
            {
                ChapterCountText.Text = string.Empty;
                SyncMapWindow();
                return;
            }

            // A saved level of -1, or having no database, means automatic.
            int saved = Db?.GetOutlineLevel(book!.FileHash) ?? -1;
            _suppressLevelEvent = true;
            try
            {
                LevelCombo.Items.Clear();
                LevelCombo.Items.Add(Loc.F("自动（第 {0} 级）", AutoLevel() + 1));
                for (int i = 0; i < _levelCounts.Count; i++)
                    LevelCombo.Items.Add(Loc.F("第 {0} 级（{1} 章）", i + 1, _levelCounts[i]));
                // Combo index 0 is the automatic choice and index i+1 is level i, so saved level 1
                // selects index 2. A saved level deeper than the current outline falls back to
                // index 0.
                LevelCombo.SelectedIndex = saved >= 0 && saved < _levelCounts.Count ? saved + 1 : 0;
            }
            finally { _suppressLevelEvent = false; }
            // EffectiveLevel turns an automatic or out-of-range level into AutoLevel.
            BuildChapterRows(book!, outline!, EffectiveLevel(saved));
        }

        /// <summary>自动层级：第一个至少有两章的层级，否则第一个非空层级。</summary>
        private int AutoLevel()
        {
            // For counts [1, 5, 12] the result is level 1, the first level with two or more
            // chapters. For [1, 0] it is level 0, and with no levels it is 0.
            for (int i = 0; i < _levelCounts.Count; i++)
                if (_levelCounts[i] >= 2) return i;
            for (int i = 0; i < _levelCounts.Count; i++)
                if (_levelCounts[i] > 0) return i;
            return 0;
        }

        private int EffectiveLevel(int saved) =>
            saved < 0 || saved >= _levelCounts.Count ? AutoLevel() : saved;

        private void LevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressLevelEvent) return;
            var book = CurrentBookProvider?.Invoke();
            var outline = OutlineProvider?.Invoke();
            if (book == null || outline == null) return;
            // Index 0 becomes -1, which is stored as automatic and resolved by EffectiveLevel.
            int level = LevelCombo.SelectedIndex - 1;
            Db?.SetOutlineLevel(book.FileHash, level);
            BuildChapterRows(book, outline, EffectiveLevel(level));
        }

        private static List<int> CountPerLevel(IReadOnlyList<PdfOutlineNode> outline)
        {
            var counts = new List<int>();
            void Walk(IReadOnlyList<PdfOutlineNode> nodes, int depth)
            {
                foreach (var node in nodes)
                {
                    while (counts.Count <= depth) counts.Add(0);
                    // Depth slots are added even for entries without a page, so a level can exist
                    // with a count of 0. Children are walked either way.
                    if (node.PageIndex >= 0) counts[depth]++;
                    Walk(node.Children, depth + 1);
                }
            }
            Walk(outline, 0);
            return counts;
        }

        private void BuildChapterRows(BookRecord book, IReadOnlyList<PdfOutlineNode> outline, int level)
        {
            // Flattens the outline depth-first in document order, so each chapter's end can be
            // found by scanning forward.
            var flat = new List<(PdfOutlineNode Node, int Depth)>();
            void Walk(IReadOnlyList<PdfOutlineNode> nodes, int depth)
            {
                foreach (var node in nodes)
                {
                    flat.Add((node, depth));
                    Walk(node.Children, depth + 1);
                }
            }
            Walk(outline, 0);

            // Math.Max keeps lastPage at 0 for a book reporting no pages.
            int lastPage = Math.Max(0, book.PageCount - 1);
            var maps = Db?.GetChapterMindmaps(book.FileHash) ?? new Dictionary<(string, int), string>();
            _chapters.Clear();
            for (int i = 0; i < flat.Count; i++)
            {
                var (node, depth) = flat[i];
                // Only paged entries at the chosen depth become chapters.
                if (depth != level || node.PageIndex < 0) continue;
                // A chapter with no later paged entry at its depth or above runs to the book's
                // last page.
                int end = lastPage;
                for (int j = i + 1; j < flat.Count; j++)
                {
                    // A chapter ends just before the next paged entry at the same or a shallower
                    // depth; deeper entries belong to it. Math.Max keeps every range at least one
                    // page long: when two chapters both start on page 10, the first spans only
                    // page 10.
                    if (flat[j].Depth <= level && flat[j].Node.PageIndex >= 0)
                    {
                        end = Math.Max(node.PageIndex, flat[j].Node.PageIndex - 1);
                        break;
                    }
                }
                // The end is clamped to the last page in case outline pages lie beyond the book.
                var row = new ChapterRow(node.Title, node.PageIndex, Math.Min(end, lastPage), node.YFraction);
                // Cached maps are keyed by title and start page, the same key used when saving and
                // by LiveRow.
                if (maps.TryGetValue((row.Title, row.StartPage), out var md)) row.MindmapMarkdown = md;
                _chapters.Add(row);
            }
            // Read progress is refreshed with allowGrow false, so reloading rows never starts
            // automatic generation.
            ApplyPageChanges();
            RefreshReadProgress(false);
            RefreshChapterCount();
            SyncMapWindow();
        }

        private void RefreshChapterCount()
        {
            int withMap = _chapters.Count(r => r.HasMindmap);
            int affected = AffectedChapterCount;
            ChapterCountText.Text = _chapters.Count == 0
                ? ""
                : Loc.F("{0}/{1} 章已有导图", withMap, _chapters.Count) + (affected > 0 ? Loc.F(" · {0} 章待更新", affected) : "");
        }

        // ------------------------------------------------------------------
        // 页面变动
        // ------------------------------------------------------------------
        public int AffectedChapterCount => _chapters.Count(c => c.HasPageChanges);

        /// <summary>把页面变动记录按章节汇总到各行。</summary>
        private void ApplyPageChanges()
        {
            var changes = PageChangesProvider?.Invoke();
            // Every row is cleared first, so handled changes disappear even when no changes
            // remain.
            foreach (var row in _chapters) row.SetPageChanges(null, null);
            if (changes == null || changes.Count == 0 || _chapters.Count == 0) return;

            var tallies = new Dictionary<ChapterRow, (int Inserted, int Deleted, int Rotated, int Moved, SortedSet<int> Pages)>();

            ChapterRow? ChapterOf(int page)
            {
                if (page < 0) return null;
                ChapterRow? found = null;
                // Scans all rows and keeps the last one containing the page, so where ranges
                // overlap the later chapter wins.
                foreach (var row in _chapters)
                    if (row.StartPage <= page && page <= row.EndPage) found = row;
                return found;
            }

            void Tally(ChapterRow? row, string kind, int page)
            {
                if (row == null) return;
                // Each row starts with zero counts and an empty sorted page set. The tuple is a
                // copy, so it is written back at the end.
                if (!tallies.TryGetValue(row, out var t))
                    t = (0, 0, 0, 0, new SortedSet<int>());
                switch (kind)
                {
                    case "insert": t.Inserted++; break;
                    case "delete": t.Deleted++; break;
                    case "rotate": t.Rotated++; break;
                    // Any kind other than insert, delete or rotate counts as a move.
                    default: t.Moved++; break;
                }
                // Deleted pages, and pages passed as -1, are not listed as changed pages.
                if (page >= 0 && kind != "delete") t.Pages.Add(page);
                tallies[row] = t;
            }

            foreach (var change in changes)
            {
                if (change.Kind == "move")
                {
                    var from = ChapterOf(change.PageIndex);
                    var to = ChapterOf(change.RefIndex);
                    // A move within one chapter needs no update. Otherwise the source chapter
                    // counts the moved page and the destination counts a move without a page; a
                    // side that lies outside every chapter is skipped by Tally.
                    if (from == null || !ReferenceEquals(from, to))
                    {
                        Tally(from, change.Kind, change.PageIndex);
                        Tally(to, change.Kind, -1);
                    }
                }
                else
                {
                    Tally(ChapterOf(change.PageIndex), change.Kind, change.PageIndex);
                }
            }

            foreach (var (row, t) in tallies)
            {
                var parts = new List<string>();
                if (t.Inserted > 0) parts.Add(Loc.F("插入 {0} 页", t.Inserted));
                if (t.Deleted > 0) parts.Add(Loc.F("删除 {0} 页", t.Deleted));
                if (t.Rotated > 0) parts.Add(Loc.F("旋转 {0} 页", t.Rotated));
                if (t.Moved > 0) parts.Add(Loc.T("有页面移入 / 移出"));
                // The summary includes only non-zero counts. Moves appear as one phrase without a
                // number.
                row.SetPageChanges(Loc.T("页面有变动：") + string.Join("，", parts), t.Pages.ToList());
            }
            // Pending OCR counts are fetched only for rows that now have changes.
            RefreshChangeState();
            RefreshChapterCount();
        }

        public void RefreshChangeState()
        {
            foreach (var row in _chapters)
                if (row.HasPageChanges)
                    row.PendingOcr = PendingOcrProvider?.Invoke(row.StartPage, row.EndPage) ?? 0;
        }

        private void ChapterOutlineUpdate_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ChapterRow row)
                ChapterOutlineUpdateRequested?.Invoke(this, row);
        }

        private void ChapterChangesDone_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ChapterRow row) return;
            // After the host marks the range as handled, recomputing clears the row's notice if
            // the provider no longer reports those changes.
            PageChangesHandled?.Invoke(row.StartPage, row.EndPage);
            ApplyPageChanges();
        }

        private async void ChapterMindmapMerge_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ChapterRow row || !row.HasMindmap) return;
            // The map window is opened first, so it can own the confirmation dialog and show the
            // merge result.
            OpenBookMap(row);
            await MergeChapterAsync(row, _mapWindow);
        }

        // ------------------------------------------------------------------
        // 阅读进度
        // ------------------------------------------------------------------
        /// <summary>超过这个秒数的页算「读过」。</summary>
        public const int PageReadSeconds = 30;
        /// <summary>
        /// Seconds spent on each 0-based page, reloaded from the database by RefreshReadProgress.
        /// </summary>
        private Dictionary<int, long> _pageSeconds = new();

        /// <summary>这一页算不算「读过」。</summary>
        internal bool IsPageRead(int page) => _pageSeconds.TryGetValue(page, out var s) && s >= PageReadSeconds;

        /// <summary>阅读页的停留计时跳到了下一页（够时长的页已经记进库）。</summary>
        public void OnReadingTick() => RefreshReadProgress(true);

        /// <summary>重读各章的已读页数。<paramref name="allowGrow"/> 为真 → 读满的章节若之前没有导图就顺手生成。</summary>
        private void RefreshReadProgress(bool allowGrow)
        {
            var book = CurrentBookProvider?.Invoke();
            if (book == null || Db == null) return;
            // A read failure is logged and leaves the previous counts and rows unchanged.
            try { _pageSeconds = Db.GetPageReadSeconds(book.FileHash); }
            catch (Exception ex) { Logger.Log("[全书导图] 读取阅读记录失败: " + ex.Message); return; }
            var growTargets = new List<ChapterRow>();
            foreach (var row in _chapters)
            {
                // Generation is triggered only when a chapter becomes done during this pass, so a
                // chapter that was already done is not regenerated on every tick.
                bool wasDone = row.IsDone;
                int read = 0;
                for (int p = row.StartPage; p <= row.EndPage; p++) if (IsPageRead(p)) read++;
                row.SetReadPages(read);
                if (allowGrow && !wasDone && row.IsDone && !row.HasMindmap && !row.IsGenerating)
                    growTargets.Add(row);
            }
            _mapWindow?.OnProgressChanged();
            if (growTargets.Count == 0) return;
            // Only an explicit false setting turns off automatic growth, and CanUseLlmSilently
            // must also return true. Each target then runs as an unawaited task.
            if (SettingsManager.Instance.MindmapAutoGrow == false) return;
            if (CanUseLlmSilently?.Invoke() != true) return;
            foreach (var row in growTargets) _ = GrowChapterAsync(row, auto: true);
        }

        /// <summary>
        /// At most one map window exists, tied to a single book hash.
        /// </summary>
        private MindmapWindow? _mapWindow;

        /// <summary>打开（或激活）全书思维导图窗口。<paramref name="focus"/> 指定就顺便定位到那一章。</summary>
        public void OpenBookMap(ChapterRow? focus = null, bool generate = false)
        {
            var book = CurrentBookProvider?.Invoke();
            if (book == null) return;
            // Rows are loaded first if the list is empty, so the window has chapters to show.
            if (_chapters.Count == 0) ReloadChapters();
            // A window opened for another book is closed and replaced.
            if (_mapWindow != null && _mapWindow.BookHash != book.FileHash)
            {
                _mapWindow.Close();
                _mapWindow = null;
            }
            if (_mapWindow == null)
            {
                var win = new MindmapWindow(this, book);
                SetupFloating(win, centerOverMain: false);
                // Clears the field only if it still points at this window, so a later replacement
                // is not cleared by the old window's Closed event.
                win.Closed += (_, _) => { if (ReferenceEquals(_mapWindow, win)) _mapWindow = null; };
                _mapWindow = win;
                win.Show();
            }
            else
            {
                if (_mapWindow.WindowState == WindowState.Minimized)
                    _mapWindow.WindowState = WindowState.Normal;
                _mapWindow.Activate();
            }
            // Generation runs only when requested, for a focused chapter that has no map yet, and
            // it is not awaited.
            if (focus != null) _mapWindow.FocusChapter(focus);
            if (generate && focus != null && !focus.HasMindmap)
                _ = GrowChapterAsync(focus, auto: false);
        }

        private void OpenBookMap_Click(object sender, RoutedEventArgs e) => OpenBookMap();

        /// <summary>文档换了就把窗口让出来（关掉会丢视图状态——这是可接受的简化）。</summary>
        private void SyncMapWindow()
        {
            if (_mapWindow == null) return;
            var book = CurrentBookProvider?.Invoke();
            // A missing or different book closes the window; otherwise the window rebuilds from
            // the current rows.
            if (book == null || book.FileHash != _mapWindow.BookHash)
            {
                _mapWindow.Close();
                _mapWindow = null;
                return;
            }
            _mapWindow.RebuildFromHost(null);
        }

        /// <summary>行对象可能被整个换成新对象——窗口保存时要找回「它现在挂的那一行」，
        /// 否则保存会被换掉的旧对象吃掉、改动不落盘。</summary>
        private ChapterRow LiveRow(ChapterRow row) =>
            _chapters.FirstOrDefault(r => r.Title == row.Title && r.StartPage == row.StartPage) ?? row;

        /// <summary>
        /// Generates one chapter's map, or regenerates it after confirmation when force is set.
        /// IsGenerating prevents overlapping runs, and the window is told before and after. Manual
        /// runs check configuration first; automatic runs skip that check. Failures other than
        /// cancellation are logged and shown as a warning.
        /// </summary>
        internal async Task GrowChapterAsync(ChapterRow row, bool auto, bool force = false)
        {
            if (row.IsGenerating) return;
            var book = CurrentBookProvider?.Invoke();
            if (book == null) return;
            if (!auto && !EnsureConfigured()) return;

            var before = row.MindmapMarkdown;
            row.IsGenerating = true;
            _mapWindow?.OnChapterChanged(row);
            try
            {
                // The confirmation dialog is owned by the map window when that window is visible,
                // and otherwise by the panel's window.
                var owner = _mapWindow != null && _mapWindow.IsVisible ? (Window)_mapWindow : Window.GetWindow(this);
                await GetChapterMarkdownAsync(book, row, force, CancellationToken.None, owner);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Log($"[全书导图] 生成第 {row.StartPage} 页起的一章失败: {ex.Message}");
                Toast.Warning(Loc.F("「{0}」的导图生成失败", row.Title));
            }
            finally { row.IsGenerating = false; }

            // If the book changed while waiting, the result is not pushed to rows or the window.
            // GetChapterMarkdownAsync has already saved it under the old book's hash.
            if (CurrentBookProvider?.Invoke()?.FileHash != book.FileHash) return; // 中途换书了
            // LiveRow finds the row now in the list, which may be a new object after a reload; the
            // result is copied onto it.
            var live = LiveRow(row);
            // 行对象被重建了的情况：把结果拷到当前那行
            if (!ReferenceEquals(live, row)) live.MindmapMarkdown = row.MindmapMarkdown;
            RefreshChapterCount();
            // changed is true only when a map exists and its text differs from before, so
            // cancelled, declined or failed runs count as unchanged.
            var changed = live.HasMindmap && live.MindmapMarkdown != before;
            _mapWindow?.OnChapterChanged(live, changed);
            // Automatic runs show a toast only when the map window is closed or not active. The
            // toast's action opens the map at this chapter.
            if (auto && changed && (_mapWindow == null || !_mapWindow.IsActive))
                Toast.Show(Loc.T("导图已更新"), ToastKind.Info, Loc.T("看看"),
                    () => OpenBookMap(live), durationMs: 8000);
        }

        /// <summary>生成（或读取已缓存的）一章的导图。</summary>
        private async Task<string> GetChapterMarkdownAsync(BookRecord book, ChapterRow row, bool force,
            CancellationToken token, Window? confirmOwner)
        {
            bool hasOld = !string.IsNullOrWhiteSpace(row.MindmapMarkdown);
            // Without force, an existing map is returned as is and the database is not touched.
            if (!force && hasOld) return row.MindmapMarkdown!;
            if (force && hasOld)
            {
                var message = Loc.T("将重新生成本章导图，现有内容（含手动修改）将被覆盖。是否继续？");
                var caption = Loc.T("重新生成思维导图");
                var answer = confirmOwner != null
                    ? ThemedMessageBox.Show(confirmOwner, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    : ThemedMessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Declining keeps the current map.
                if (answer != MessageBoxResult.Yes) return row.MindmapMarkdown!;
            }

            var text = await CollectPageRangeTextAsync(row.StartPage, row.EndPage, token);
            // When the range has no text, an existing map is kept; otherwise a placeholder heading
            // is returned, which is neither saved nor assigned to the row.
            if (string.IsNullOrWhiteSpace(text))
                return hasOld ? row.MindmapMarkdown! : Loc.F("# {0}\n\n- （本章暂无可识别文字，可能为纯图像页）", row.Title);
            // The text is passed through the settings' input limit before being sent.
            text = Settings?.ClampLlmInput(text) ?? text;

            var client = LlmClient.ForFeature(Settings, "mindmap");
            if (client == null) throw new LlmClient.FatalApiException(NotConfiguredMessage);
            string md;
            try
            {
                md = await MindmapService.GenerateMarkdownAsync(client, row.Title, text, token);
            }
            finally { client.Dispose(); }
            // The map is saved before the row is updated, keyed by book hash, title and start
            // page.
            Db?.SaveChapterMindmap(book.FileHash, row.Title, row.StartPage, md);
            row.MindmapMarkdown = md;
            RefreshChapterCount();
            return md;
        }

        /// <summary>取一段页面的文字，每页前用【P页码】标注。</summary>
        private async Task<string> CollectPageRangeTextAsync(int startPage, int endPage, CancellationToken token)
        {
            // Returns an empty string when there is no page-text provider, which callers treat as
            // a chapter without text.
            if (PageTextProvider == null) return "";
            var sb = new StringBuilder();
            for (int p = startPage; p <= endPage; p++)
            {
                token.ThrowIfCancellationRequested();
                string? t = null;
                // Cancellation is rethrown. Any other failure for a page leaves that page out, the
                // same as blank text.
                try { t = await PageTextProvider(p, token); }
                catch (OperationCanceledException) { throw; }
                catch { }
                // Pages are tagged with 1-based numbers: pages 4 and 5 yield 【P5】 and 【P6】
                // sections. PageMarkerRx and the merge prompt refer to these markers.
                if (!string.IsNullOrWhiteSpace(t))
                    sb.Append("【P").Append(p + 1).Append("】\n").Append(t).Append("\n\n");
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // 更新（增量更新导图）
        // ------------------------------------------------------------------

        /// <summary>增量更新一章的导图：页面有变动而思维导图已生成的情况下，只让 AI 调整受影响的部分，
        /// 手动修改过的节点与沿用下来的节点保持不动，免得整章结构被推翻。</summary>
        internal async Task MergeChapterAsync(ChapterRow row, Window? owner)
        {
            // Needs an existing map and no running request, and the user must confirm before
            // anything is sent.
            if (!row.HasMindmap || row.IsGenerating) return;
            if (!EnsureConfigured()) return;
            var book = CurrentBookProvider?.Invoke();
            if (book == null) return;

            var confirm = ThemedMessageBox.Show(owner ?? Window.GetWindow(this),
                Loc.T("AI 将根据页面变动增量更新本章导图：\n") +
                Loc.T("· 保留现有节点（含手动修改）\n· 补充新插入页面的内容\n· 移除已删除页面的内容\n\n是否继续？"),
                Loc.T("更新思维导图"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            var before = row.MindmapMarkdown;
            row.IsGenerating = true;
            _mapWindow?.OnChapterChanged(row);
            try
            {
                await MergeChapterMarkdownAsync(book, row, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Logger.Log($"[全书导图] 增量更新第 {row.StartPage} 页起的一章失败: {ex.Message}");
                Toast.Warning(Loc.F("「{0}」的导图更新失败", row.Title));
            }
            finally { row.IsGenerating = false; }

            // The result goes to the live row as in GrowChapterAsync, and the window is told
            // whether the text changed.
            var live = LiveRow(row);
            if (!ReferenceEquals(live, row)) live.MindmapMarkdown = row.MindmapMarkdown;
            _mapWindow?.OnChapterChanged(live, live.MindmapMarkdown != before);
        }

        private async Task<string> MergeChapterMarkdownAsync(BookRecord book, ChapterRow row, CancellationToken token)
        {
            var old = row.MindmapMarkdown ?? string.Empty;
            var text = await CollectPageRangeTextAsync(row.StartPage, row.EndPage, token);
            // When there is no page text, the old map is returned unchanged, and the page changes
            // stay pending because they are not marked handled.
            if (string.IsNullOrWhiteSpace(text)) return old;
            text = Settings?.ClampLlmInput(text) ?? text;

            // Changed pages are listed 1-based, so indexes {4, 6} become P5 and P7. With none
            // listed, the note says pages were only deleted or moved out.
            var pagesNote = row.ChangedPages.Count > 0
                ? Loc.T("变动过的页：") + string.Join("、", row.ChangedPages.Select(p => $"P{p + 1}")) + Loc.T("（内容里用【P页码】标注了每页）")
                : Loc.T("本章有页面被删除或移出，没有新增页。");
            var changeNote = (row.ChangeSummary ?? Loc.T("页面有变动")) + "。" + pagesNote;

            var client = Settings == null ? null : LlmClient.ForFeature(Settings, "mindmap");
            if (client == null) throw new LlmClient.FatalApiException(NotConfiguredMessage);
            string md;
            try
            {
                md = await MindmapService.MergeMarkdownAsync(client, row.Title, old, text, changeNote, token);
            }
            finally { client.Dispose(); }
            Db?.SaveChapterMindmap(book.FileHash, row.Title, row.StartPage, md);
            row.MindmapMarkdown = md;
            // Only after the merged map is saved are the range's changes marked handled and the
            // tallies recomputed.
            PageChangesHandled?.Invoke(row.StartPage, row.EndPage);
            ApplyPageChanges();
            RefreshChapterCount();
            return md;
        }

        /// <summary>对一章的导图做「标重点」：AI 只给筛出来的几个节点标重点，别的一概不动。</summary>
        internal async Task<string?> RequestKeyPointsAsync(ChapterRow row)
        {
            // Returns the marked-up markdown without saving it. Returns null when the request
            // failed, the service returned null, or the row's map changed during the request.
            if (!row.HasMindmap || row.IsGenerating) return null;
            if (!EnsureConfigured()) return null;
            var before = row.MindmapMarkdown;
            row.IsGenerating = true;
            _mapWindow?.OnChapterChanged(row);
            string? md = null;
            try
            {
                // The client is disposed whether or not the request succeeds. A null result is
                // reported and leaves the map alone.
                var client = Settings == null ? null : LlmClient.ForFeature(Settings, "mindmap");
                if (client == null) throw new LlmClient.FatalApiException(NotConfiguredMessage);
                try
                {
                    md = await MindmapService.MarkKeyPointsAsync(
                        client, row.Title, before, CancellationToken.None);
                }
                finally { client.Dispose(); }
                // 没得到合法结果就别改导图
                if (md == null) Toast.Warning(Loc.T("AI 返回的结果改动了已有节点，未予采用，请重试"));
            }
            catch (Exception ex)
            {
                Logger.Log($"[全书导图] 标重点（第 {row.StartPage} 页起的一章）失败: {ex.Message}");
                Toast.Warning(Loc.F("「{0}」未能标出重点", row.Title));
            }
            finally { row.IsGenerating = false; }

            // Checking the live row prevents output based on the old text from overwriting edits
            // saved while the request ran.
            var live = LiveRow(row);
            _mapWindow?.OnChapterChanged(live);
            // 生成期间被改过，就别拿旧结果覆盖
            return md != null && live.MindmapMarkdown == before ? md : null;
        }

        /// <summary>思维导图窗口保存用户改动导图后回调到这里。</summary>
        internal void SaveChapterMarkdown(ChapterRow row, string md)
        {
            var book = CurrentBookProvider?.Invoke();
            if (book == null) return;
            // Saved under the row's title and start page, so a reload of the chapter list picks it
            // up.
            Db?.SaveChapterMindmap(book.FileHash, row.Title, row.StartPage, md);
            row.MindmapMarkdown = md;
            RefreshChapterCount();
        }

        /// <summary>导图窗口请求跳页（点击节点的原文 / 引用页）。</summary>
        internal void NavigateTo(int page, double yFraction) => NavigateToPageRequested?.Invoke(page, yFraction);

        /// <summary>
        /// The book hash the cache belongs to; the cache is emptied when the book changes.
        /// </summary>
        private string? _pageTextCacheBook;
        /// <summary>
        /// Normalized text for each 0-based page. Failed extractions are stored as empty and are
        /// not retried for the same book.
        /// </summary>
        private readonly Dictionary<int, string> _pageTextCache = new();

        /// <summary>只保留字母与数字并转小写，用于宽松比对。</summary>
        internal static string NormalizeForSearch(string s) =>
            new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>在一章的页面范围里找节点正文的位置，供导图上的「原文 / 引用页」按钮用。
        /// 各页文本按需逐页提取、缓存起来（不为它单开一套后台索引）。返回页码，0 起算，-1 = 没找到。</summary>
        internal async Task<int> LocateTextAsync(ChapterRow row, string text)
        {
            var book = CurrentBookProvider?.Invoke();
            if (book == null || PageTextProvider == null) return -1;
            if (!string.Equals(_pageTextCacheBook, book.FileHash))
            {
                _pageTextCache.Clear();
                _pageTextCacheBook = book.FileHash;
            }
            // The whole normalized text is tried first. For example, "Newton's second law" gives
            // newtonssecondlaw, then the fragments newton and second; s and law are too short. A
            // fragment containing a character above U+2E80, a range that includes CJK, needs only
            // 2 characters instead of 4.
            var candidates = new List<string> { NormalizeForSearch(text) };
            candidates.AddRange(Regex.Split(text, @"[^\p{L}\p{N}]+")
                .Select(NormalizeForSearch)
                .Where(t => t.Length >= (t.Any(c => c > 0x2E80) ? 2 : 4)) // 中文短语本身就有区分度
                .OrderByDescending(t => t.Length));
            // Empty and duplicate candidates are dropped, so text with no letters or digits
            // returns -1.
            candidates = candidates.Where(c => c.Length > 0).Distinct().ToList();
            if (candidates.Count == 0) return -1;

            // 先把整章的文本备齐（取不到的页当空的处理）
            var pages = new List<(int Page, string Text)>();
            // All of the chapter's pages are gathered first, so each candidate can be tried across
            // the whole range.
            for (int p = row.StartPage; p <= row.EndPage; p++)
            {
                if (!_pageTextCache.TryGetValue(p, out var t))
                {
                    try { t = NormalizeForSearch(await PageTextProvider(p, CancellationToken.None) ?? string.Empty); }
                    catch { t = string.Empty; }
                    _pageTextCache[p] = t;
                }
                pages.Add((p, t));
            }
            // 整段能对上就用整段——位置最准；对不上再退到其中的词，长的优先。
            foreach (var candidate in candidates)
                foreach (var (p, t) in pages)
                    if (t.Contains(candidate, StringComparison.Ordinal)) return p;
            // Reached only when no candidate occurs on any page of the chapter. Candidates are
            // tried one at a time across all pages, so a whole-text match on a later page wins
            // over a fragment match on an earlier page.
            return -1;
        }

        private void GenerateOutlineButton_Click(object sender, RoutedEventArgs e) => RequestGenerateOutline();

        /// <summary>发起「生成大纲」请求。</summary>
        public void RequestGenerateOutline() => GenerateOutlineRequested?.Invoke(this, EventArgs.Empty);

        private void ChapterTitle_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ChapterRow row) return;
            // Jumps to the chapter's start page at its outline position.
            NavigateToPageRequested?.Invoke(row.StartPage, row.YFraction);
        }

        private void ChapterMindmap_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ChapterRow row) return;
            // Configuration is checked only when a map will have to be generated; an existing map
            // just opens.
            if (!row.HasMindmap && !EnsureConfigured()) return;
            OpenBookMap(row, generate: true);
        }
    }
}
