/*
 * Runs the side learning panel, which has two tabs. The notebook tab puts reading notes and saved
 * AI question-and-answer cards onto one timeline, sorted by page or by recency. The mindmap tab
 * turns the document outline into chapter rows with inclusive page ranges, then attaches saved
 * mindmaps, page-change tallies and reading progress to each row. The host injects delegates for
 * the current book, page, page text, outline and navigation, plus a database; most methods read
 * these fresh and return early when one is null. After each rebuild the single book-map window is
 * re-synced. Reading ticks can grow a finished chapter's map in the background, and inline asks
 * stream model output and persist finished answers to history.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdfAnnotator.Notes;
using L = PdfAnnotator.Localization.Loc;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// 右侧「学习」面板：笔记本时间轴与按大纲章节的思维导图。
    ///
    /// 一页累计读满 <see cref="PageReadSeconds"/> 秒才算读过；一章的页都读过后，
    /// 若设置里开了自动增生且能静默调用 AI，就在后台长出这一章的导图。
    /// </summary>
    public partial class LearningPanel : System.Windows.Controls.UserControl
    {
        // ---- 思维导图 Tab：整本书导图与 PDF 滚动双向定位 ----

        /// <summary>一页累计读满多少秒才算读过。</summary>
        public const int PageReadSeconds = 30;

        /// <summary>未弹出设置也能调用 AI 时返回 true（供读完一章后的静默增生判断）。</summary>
        public Func<bool> CanUseLlmSilently { get; set; }

        /// <summary>当前章节表（导图窗口据此建树）。</summary>
        internal IReadOnlyList<ChapterRow> Chapters => _chapters;

        /// <summary>学户此刻读到的页（0 基；没文档时为 -1）。</summary>
        internal int CurrentPage => CurrentPageProvider?.Invoke() ?? -1;

        /// <summary>这一页累计阅读是否已到阈值。</summary>
        internal bool IsPageRead(int page) => _pageSeconds.TryGetValue(page, out var seconds) && seconds >= PageReadSeconds;

        /// <summary>文本里的页码标注「【P页码】」。</summary>
        private static readonly Regex PageMarkerRx = new Regex(@"【P(\d+)】");

        /// <summary>阅读计时每跳一次调用：刷新各章阅读进度，读完的章可以静默长出导图。</summary>
        public void OnReadingTick() => RefreshReadProgress(allowGrow: true);

        /// <summary>
        /// Reloads per-page read seconds, then recomputes every chapter's read-page count. A row is
        /// collected for growth only when it was not done before this call, is done now, has no
        /// mindmap and is not generating, so each transition into done can trigger at most one
        /// growth. Callers that only rebuild rows pass allowGrow=false, so a reload never starts
        /// generation by itself.
        /// </summary>
        private void RefreshReadProgress(bool allowGrow)
        {
            // Without a book or a database there is nothing to count, and the rows keep whatever
            // progress they already showed.
            var book = CurrentBookProvider?.Invoke();
            if (book == null || Db == null) return;
            // If the read fails, the previous _pageSeconds dictionary stays in place and no row is
            // touched.
            try { _pageSeconds = Db.GetPageReadSeconds(book.FileHash); }
            catch (Exception ex) { Logger.Log("[全书导图] 读取阅读记录失败: " + ex.Message); return; }

            var fresh = new List<ChapterRow>();
            foreach (var row in _chapters)
            {
                // The done state is captured before SetReadPages changes it; comparing before and
                // after is how a fresh completion is detected.
                var wasDone = row.IsDone;
                int got = 0;
                // The page range is inclusive on both ends. Example: a chapter spanning pages
                // 10..14 where pages 10, 11 and 13 each have at least 30 seconds gives got = 3.
                for (int p = row.StartPage; p <= row.EndPage; p++)
                    if (IsPageRead(p)) got++;
                row.SetReadPages(got);                       // 状态自己分辨（已读/已读完/待阅读）
                if (allowGrow && !wasDone && row.IsDone && !row.HasMindmap && !row.IsGenerating)
                    fresh.Add(row);
            }
            // The window is told about progress on every call, even when nothing grows, so its
            // progress display follows the reading ticks.
            _mapWindow?.OnProgressChanged();
            // Growth needs the auto-grow setting. It also needs CanUseLlmSilently to return true;
            // a null delegate counts as false on the next line.
            if (fresh.Count == 0 || !SettingsManager.Instance.MindmapAutoGrow) return;
            if (CanUseLlmSilently?.Invoke() != true) return;
            foreach (var row in fresh)
                _ = GrowChapterAsync(row, auto: true);
        }

        /// <summary>打开全书导图；若已有窗口并且还是同一本书，就把它顶上来并定位到该章。</summary>
        public void OpenBookMap(ChapterRow focus = null, bool generate = false)
        {
            // Nothing opens without a current book.
            var book = CurrentBookProvider?.Invoke();
            if (book == null) return;
            // If the chapter table is still empty (for example, the mindmap tab was never shown),
            // it is built now so the window has rows to draw.
            if (_chapters.Count == 0) ReloadChapters();                     // 大纲还没就绪先建一次
            // The window remembers the hash of the book it was opened for. A window left over from
            // another book is closed and replaced, not reused.
            if (_mapWindow != null && _mapWindow.BookHash != book.FileHash)
            {
                _mapWindow.Close();                                         // 换书了
                _mapWindow = null;
            }
            if (_mapWindow == null)
            {
                // A new window is registered as a floating window so CloseAllFloatingWindows
                // closes it together with the book. It is not centred over the main window.
                var win = new MindmapWindow(this, book);
                SetupFloating(win, centerOverMain: false);
                // The field is cleared only if it still points at this window, so an older window
                // that finishes closing late cannot wipe out a newer one.
                win.Closed += (_, _) => { if (_mapWindow == win) _mapWindow = null; };
                _mapWindow = win;
                win.Show();
            }
            else
            {
                // A minimised window is restored before activation, because Activate alone would
                // leave it minimised.
                if (_mapWindow.WindowState == System.Windows.WindowState.Minimized) _mapWindow.WindowState = System.Windows.WindowState.Normal;
                _mapWindow.Activate();
            }
            // Focusing happens after the window exists, whether it was just created or reused.
            if (focus != null) _mapWindow.FocusChapter(focus);
            // Generation starts only when asked for, a chapter is given, and that chapter has no
            // mindmap yet; otherwise the call just focuses it.
            if (generate && focus != null && !focus.HasMindmap) _ = GrowChapterAsync(focus, auto: false);
        }
        private void OpenBookMap_Click(object sender, RoutedEventArgs e) => OpenBookMap();

        /// <summary>章节表整个重建后，把开着的导图窗口也对齐到新行。</summary>
        private void SyncMapWindow()
        {
            // With no window open there is nothing to align.
            if (_mapWindow == null) return;
            var book = CurrentBookProvider?.Invoke();
            // If the book is gone or differs from the window's book, the window is closed instead
            // of being refilled with another book's chapters.
            if (book == null || book.FileHash != _mapWindow.BookHash) { _mapWindow.Close(); _mapWindow = null; return; }
            _mapWindow.RebuildFromHost();
        }

        /// <summary>导图窗口手里的那一行可能已被重建顶掉：按（标题，起页）找回当前表里的那一行。</summary>
        private ChapterRow LiveRow(ChapterRow row)
            => _chapters.FirstOrDefault(r => r.Title == row.Title && r.StartPage == row.StartPage) ?? row;

        /// <summary>
        /// 生成/增生一章的导图。auto=true 是读完后静默长出的枝条：不先引导配置 AI，结果在窗口开着时直接落进去。
        /// </summary>
        internal async Task GrowChapterAsync(ChapterRow row, bool auto, bool force = false)
        {
            // Guards against re-entry: a second request for a row that is already generating
            // returns at once.
            if (row.IsGenerating) return;
            var book = CurrentBookProvider?.Invoke(); if (book == null) return;
            // Automatic runs never show setup UI. Manual runs may open the AI setup and stop if it
            // is still not usable afterwards.
            if (!auto && !EnsureConfigured()) return;                       // 手动生成：连不上就现在连

            // This snapshot is compared later to decide whether the map really changed, since
            // reusing an existing map leaves the markdown identical.
            var before = row.MindmapMarkdown;
            row.IsGenerating = true;
            // The window is notified with grew=false before the await, while IsGenerating is true.
            _mapWindow?.OnChapterChanged(row, false);
            try
            {
                // Any regeneration confirmation appears over the map window when it is visible;
                // otherwise it appears over the window that hosts this panel.
                var ownerForConfirm = (_mapWindow != null && _mapWindow.IsVisible) ? (Window)_mapWindow : Window.GetWindow(this);
                // No cancellation is wired in here, so the only OperationCanceledException handled
                // below comes from inside the call.
                await GetChapterMarkdownAsync(book, row, force, CancellationToken.None, ownerForConfirm);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Log($"[全书导图] 生成第 {row.StartPage} 页起的一章失败: {ex.Message}");
                Toast.Warning(L.F("「{0}」的导图没生成出来：{1}", row.Title, ex.Message));
            }
            finally { row.IsGenerating = false; }

            // If the user switched books during the await, the panel stops here and nothing is
            // shown or toasted. Any save to the database has already happened inside
            // GetChapterMarkdownAsync.
            if (CurrentBookProvider?.Invoke()?.FileHash != book.FileHash) return;   // 期间换书了
            var live = LiveRow(row);
            // A rebuild during the await may have replaced the row object. The result is copied
            // onto the replacement that has the same title and start page, so the visible row gets
            // the map.
            if (!ReferenceEquals(live, row)) live.MindmapMarkdown = row.MindmapMarkdown;
            RefreshChapterCount();
            // grew is false when an existing map was reused or regeneration was declined, because
            // the markdown then equals the snapshot.
            bool grew = live.HasMindmap && live.MindmapMarkdown != before;
            _mapWindow?.OnChapterChanged(live, grew);
            // The toast is shown only for automatic growth that changed something, and only while
            // the map window is absent or not in the foreground. Its button reopens the map
            // focused on the live row.
            if (auto && grew && (_mapWindow is null || !_mapWindow.IsActive))
                Toast.Show(L.F("读完「{0}」，导图长出了新分支", live.Title), ToastKind.Info, L.T("看看"),
                           () => OpenBookMap(live));
        }

        /// <summary>「更新到最新」：按页面变动增量合并进现有导图——节点不拆、手改的保留，变动旗随之清掉。</summary>
        internal async Task MergeChapterAsync(ChapterRow row, Window owner)
        {
            // Merging needs an existing map and no generation already running.
            if (!row.HasMindmap || row.IsGenerating) return;
            if (!EnsureConfigured()) return;
            var book = CurrentBookProvider?.Invoke(); if (book == null) return;
            // Declining the confirmation returns before any state changes, so IsGenerating is
            // never set.
            if (ThemedMessageBox.Show(owner ?? Window.GetWindow(this),
                    L.T("AI 将根据页面变动增量更新本章导图：\n") +
                    L.T("· 保留现有节点（包括你手动改过的）\n· 补充新插入页里的内容\n· 去掉已删除页的内容\n\n继续吗？"),
                    L.T("更新思维导图"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // This snapshot works like the one in GrowChapterAsync: it tells the window whether
            // the merge changed anything.
            var before = row.MindmapMarkdown;
            row.IsGenerating = true;
            _mapWindow?.OnChapterChanged(row, false);
            // Any exception becomes a warning toast. IsGenerating is cleared in finally either
            // way.
            try { await MergeChapterMarkdownAsync(book, row, CancellationToken.None); }
            catch (Exception ex) { Toast.Warning(L.F("「{0}」的导图没更新成：{1}", row.Title, ex.Message)); }
            finally { row.IsGenerating = false; }
            // The result is carried over to the live row if the chapter table was rebuilt while
            // the merge ran.
            var live = LiveRow(row);
            if (!ReferenceEquals(live, row)) live.MindmapMarkdown = row.MindmapMarkdown;
            // The changed flag compares the live row's markdown with the snapshot taken before the
            // merge.
            _mapWindow?.OnChapterChanged(live, live.MindmapMarkdown != before);
        }

        /// <summary>「只标重点」：让模型只返回要加强调的那几段原文，再用脚本按原文把 **…** 套上去——它永远没有机会改动任何一个字。返回标好的 md；未采用时返回 null。</summary>
        internal async Task<string> RequestKeyPointsAsync(ChapterRow row)
        {
            // Key points can only be marked on an existing map that is not busy.
            if (!row.HasMindmap || row.IsGenerating) return null;
            if (!EnsureConfigured()) return null;
            // This snapshot is both the text sent to the model and the baseline used later to
            // detect concurrent edits.
            var before = row.MindmapMarkdown;
            row.IsGenerating = true;
            _mapWindow?.OnChapterChanged(row, false);
            string md = null;
            try
            {
                // The client exists only for this call and is disposed when the try block ends.
                // Missing settings or no client throws, and that is turned into a warning toast
                // below.
                using var client = Settings == null ? null : LlmClient.ForFeature(Settings, "mindmap"); if (client is null) throw new LlmClient.FatalApiException(NotConfiguredMessage);
                // A null result is taken as the model having altered the map's wording, so the
                // toast asks the user to retry.
                md = await MindmapService.MarkKeyPointsAsync(client, row.Title, before, CancellationToken.None);
                if (md == null) Toast.Warning(L.F("「{0}」：AI 改动了导图文字，为保护你的内容没有采用，可以再试一次", row.Title));
            }
            catch (Exception ex)
            {
                Logger.Log($"[全书导图] 标重点（第 {row.StartPage} 页起的一章）失败: {ex.Message}");
                Toast.Warning(L.F("「{0}」没标出重点：{1}", row.Title, ex.Message));
            }
            finally { row.IsGenerating = false; }
            // The window is refreshed on the live row with grew=false, because nothing has been
            // stored yet.
            var live = LiveRow(row);
            _mapWindow?.OnChapterChanged(live, false);
            // The marked markdown is returned only if the live row still holds the exact text that
            // was sent. If it changed meanwhile, the result is dropped so newer edits are not
            // overwritten. Saving is left to the caller.
            return md != null && live.MindmapMarkdown == before ? md : null;
        }

        /// <summary>导图窗口里手改的缩进结构落盘。</summary>
        internal void SaveChapterMarkdown(ChapterRow row, string md)
        {
            var book = CurrentBookProvider?.Invoke(); if (book == null) return;
            // The save key (book hash, title, start page) is the same one BuildChapterRows uses to
            // reattach saved maps. A chapter whose title or start page later changes no longer
            // finds this map.
            Db?.SaveChapterMindmap(book.FileHash, row.Title, row.StartPage, md);
            row.MindmapMarkdown = md;
            // The count line is refreshed because a first save turns a row into one that has a
            // map.
            RefreshChapterCount();
        }

        /// <summary>跳页（导图里点节点、点原文）——经 MainWindow 走和弹窗「跳到…」同一条 _pageNav。</summary>
        internal void NavigateTo(int page, double yFraction) => NavigateToPageRequested?.Invoke(page, yFraction);

        /// <summary>在本章页面范围里找「节点原文」出现的那一页；找不到返回 -1。页面文字按书缓存。</summary>
        internal async Task<int> LocateTextAsync(ChapterRow row, string text)
        {
            // Returns -1 when there is no book or no page-text source, so callers treat it like
            // text that was not found.
            var book = CurrentBookProvider?.Invoke(); if (book == null || PageTextProvider == null) return -1;
            // The page-text cache belongs to one book. Switching books clears it before any
            // lookup.
            if (_pageTextCacheBook != book.FileHash) { _pageTextCache.Clear(); _pageTextCacheBook = book.FileHash; }
            // The candidates list starts with the whole squashed text, then adds squashed words
            // longest first. Words containing any character above U+2E80 must be at least 2 long;
            // others must be at least 4. Example: "Neural networks, 深度学习" yields
            // "neuralnetworks深度学习", then "networks", "neural", "深度学习".
            var candidates = new List<string> { Squash(text) };                       // 整句先试，找不到再试最长的那几个词（原文可能已被改过几个字）
            candidates.AddRange(Regex.Split(text, @"[^\p{L}\p{N}]+")
                .Select(Squash).Where(t => t.Length >= (t.Any(c => c > 0x2E80) ? 2 : 4))
                .OrderByDescending(t => t.Length));
            // Empty and duplicate candidates are removed; a one-word text equals its own
            // whole-text form. If nothing remains, the search is skipped.
            candidates = candidates.Where(c => c.Length > 0).Distinct().ToList();
            if (candidates.Count == 0) return -1;

            // Pages are collected in range order, so ties between pages resolve toward the
            // chapter's earliest page.
            var pages = new List<(int Page, string Text)>();
            for (int p = row.StartPage; p <= row.EndPage; p++)
            {
                if (!_pageTextCache.TryGetValue(p, out var pt))
                {
                    // A page whose text fails to load is cached as empty, so it is not fetched
                    // again until the book changes.
                    try { pt = Squash(await PageTextProvider(p, CancellationToken.None) ?? string.Empty); }
                    catch { pt = string.Empty; }
                    // Cached texts are stored already squashed, which keeps them comparable with
                    // squashed needles without redoing the work.
                    _pageTextCache[p] = pt;
                }
                pages.Add((p, pt));
            }
            // The loop runs over candidates first and pages second. The strongest candidate is
            // checked on every page before a weaker one is tried, and the first page containing it
            // wins.
            foreach (var needle in candidates)
                foreach (var (page, pt) in pages)
                    if (pt.Contains(needle, StringComparison.Ordinal)) return page;
            return -1;
        }

        /// <summary>
        /// Keeps only letters and digits and lower-cases them invariantly, so "A-1 b" becomes
        /// "a1b". Needles and page texts both pass through this, so punctuation, spacing and case
        /// differences cannot block a match.
        /// </summary>
        internal static string Squash(string s) => new(s.Where(c => char.IsLetterOrDigit(c)).Select(char.ToLowerInvariant).ToArray());

        /// <summary>是否接上了框选截图的回调（由 MainWindow 接到渲染服务）。</summary>
        internal bool CanCaptureRegion => RegionCaptureProvider != null;

        /// <summary>框选一块区域截图，截好后交给 onCaptured。</summary>
        internal void CaptureRegion(Action<byte[]> onCaptured)
        {
            // Does nothing when no capture provider is set; CanCaptureRegion lets callers check
            // that first.
            RegionCaptureProvider?.Invoke(onCaptured);
        }


        // ---- 写进学习本：笔记 / 问答 / 收藏 按页码成「阅读时间轴」 ----

        /// <summary>点判断回上下文：跳到这条判断所在的章节。</summary>
        public event Action<ReadingNote> NoteActivated;
        /// <summary>
        /// The edit and delete events only pass the note upward. The panel never changes the note
        /// list itself and waits for SetReadingData to deliver new data.
        /// </summary>
        public event Action<ReadingNote> NoteEditRequested;
        public event Action<ReadingNote> NoteDeleteRequested;

        /// <summary>
        /// 那张「从前到现在」的阅读地图。
        ///
        /// 判断本来就有 Page，却没有一处按页码放在一起——一页写的、一年后在另一页推翻的，
        /// 正好是最值得看的一对，放在两个列表里就永远凑不到一起。
        /// 现在笔记、问答、收藏都落到同一条按页码排的轴上：点一下就回到那一页。
        /// </summary>
        private void InitNotebook()
        {
            // The list is bound once to the ObservableCollection that RebuildTimeline later clears
            // and refills in place.
            TimelineList.ItemsSource = _timeline;
            // A page clicked in the stats card navigates to the top of that page (fraction 0.0).
            StatsCard.PageActivated += page =>
            {
                NavigateToPageRequested?.Invoke(page, 0.0);
            };
            // The filter buttons and sort label are set before the first rebuild so they match the
            // initial All filter and page ordering.
            UpdateNotebookBar();
            RebuildTimeline();
        }

        /// <summary>
        /// IsVisible is also false when the whole panel is hidden, so this reports whether the
        /// notebook is actually on screen.
        /// </summary>
        public bool IsNotebookVisible => NotebookView.IsVisible;

        /// <summary>
        /// 学习本里的统计与笔记由上游算好再传下来；这里只做展示。
        /// </summary>
        public void SetReadingData(ReadingStats stats, IReadOnlyList<ReadingNote> notes)
        {
            // Stats are shown as they are; no calculation happens here.
            StatsCard.SetStats(stats);
            // The notes are copied into a new list so later rebuilds read a stable snapshot.
            _readingNotes = notes.ToList();
            // If the current book differs from the book the history was loaded for, ReloadHistory
            // reloads the cards and rebuilds the timeline; otherwise only the timeline is rebuilt.
            if (CurrentBookProvider?.Invoke()?.FileHash != _historyHash) { ReloadHistory(); return; }
            RebuildTimeline();
        }

        /// <summary>
        /// Updates only the stats card; the timeline is left alone.
        /// </summary>
        public void SetReadingStats(ReadingStats stats) => StatsCard.SetStats(stats);

        private void RebuildTimeline()
        {
            // Recording the hash here lets SetReadingData notice later that the loaded history
            // belongs to another book.
            _historyHash = CurrentBookProvider?.Invoke()?.FileHash;

            // Each entry keeps its page and creation time next to the row object, because notes
            // and cards are different types that share one list.
            var items = new List<(int Page, DateTime At, object Row)>();
            // Filter membership works like this: Notes shows only notes; Asks shows every card;
            // Favorites shows only favourite cards; All shows both notes and cards.
            if (_filter is NotebookFilter.All or NotebookFilter.Notes)
                items.AddRange(_readingNotes.Select(n => (Page: n.Page, At: n.CreatedAt, Row: (object)new NoteRow(n))));
            if (_filter is NotebookFilter.All or NotebookFilter.Asks or NotebookFilter.Favorites)
                items.AddRange(_history.Where(h => _filter != NotebookFilter.Favorites || h.IsFavorite)
                    .Select(h => (Page: h.Page, At: h.CreatedAt, Row: (object)h)));

            // Page order ascends by page, then by time within a page. Recent order sorts only by
            // time, newest first. Example: a note on p2 at 10:00 and a card on p5 at 11:00 list
            // the note first by page, but the card first by recency.
            var sorted = _sortByPage
                ? items.OrderBy(i => i.Page).ThenBy(i => i.At)   // 同一页里再按时间，读者能顺着想一遍
                : items.OrderByDescending(i => i.At);
            _timeline.Clear();
            foreach (var it in sorted) _timeline.Add(it.Row);

            // The hint appears only when the current filter leaves nothing, and its text depends
            // on the filter that is active.
            NotebookEmptyHint.Visibility = _timeline.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NotebookEmptyHint.Text = _filter switch
            {
                NotebookFilter.Notes => L.T("还没有想法。选中文字或框选区域，点气泡里的「写想法」，把此刻的感受留下来。"),
                NotebookFilter.Asks => L.T("还没有问答。选中文字或框选区域问 AI，回答完成后会自动保存到这里。"),
                NotebookFilter.Favorites => L.T("还没有收藏。在问答卡片下面点「收藏」。"),
                _ => L.T("选中文字或框选区域，点「写想法」记下感受，或「问 AI」聊一聊——都会按页码汇总到这里。多年后重读，还能看到当时的自己。")
            };
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            // Each filter button's Tag must be the name of a NotebookFilter member. Clicks from
            // anything without a string Tag are ignored.
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            // This TryParse overload is case-sensitive, so a Tag with the wrong case or an unknown
            // name leaves the filter unchanged.
            if (!Enum.TryParse(tag, out NotebookFilter f)) return;
            _filter = f;
            UpdateNotebookBar();
            RebuildTimeline();
        }

        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            // The sort order toggles between page order and recency. Both the button label and the
            // list are refreshed.
            _sortByPage = !_sortByPage;
            UpdateNotebookBar();
            RebuildTimeline();
        }

        private void UpdateNotebookBar()
        {
            // Only the radio button whose Tag matches the current filter's name is checked,
            // keeping the bar consistent after changes made in code.
            foreach (var rb in FilterBar.Children.OfType<RadioButton>())
                rb.IsChecked = rb.Tag is string t && t == _filter.ToString();
            // The label names the order currently in use, not the one a click would switch to.
            SortButton.Content = _sortByPage ? L.T("按页码") : L.T("最近");
        }

        private void CardPage_Click(object sender, MouseButtonEventArgs e)
        {
            // The card's page is zero-based and is passed straight to navigation, landing at the
            // top of that page.
            if (sender is FrameworkElement fe && fe.DataContext is SavedCardRow row)
                NavigateToPageRequested?.Invoke(row.Page, 0);
        }

        // ---- 学习本的判断：轴上的点 ----

        private static ReadingNote NoteOf(object sender) => (sender as FrameworkElement)?.Tag is NoteRow n ? n.Source : null;

        /// <summary>
        /// Note cards carry their NoteRow in Tag, not in DataContext, so these handlers resolve the
        /// note through NoteOf and ignore senders without one.
        /// </summary>
        private void NoteCard_Click(object sender, MouseButtonEventArgs e)
        {
            var n = NoteOf(sender); if (n != null) NoteActivated?.Invoke(n);
        }

        /// <summary>
        /// Edits are handled upward; this handler only raises the event with the resolved note.
        /// </summary>
        private void NoteEdit_Click(object sender, RoutedEventArgs e)
        {
            var n = NoteOf(sender); if (n != null) NoteEditRequested?.Invoke(n);
        }

        /// <summary>
        /// Deletion is also handled upward; nothing is removed from the timeline here.
        /// </summary>
        private void NoteDelete_Click(object sender, RoutedEventArgs e)
        {
            var n = NoteOf(sender); if (n != null) NoteDeleteRequested?.Invoke(n);
        }

        /// <summary>
        /// Does nothing when the clicked element carries no note.
        /// </summary>
        private void NoteCopy_Click(object sender, RoutedEventArgs e)
        {
            var n = NoteOf(sender); if (n == null) return;
            // Region notes use their label; text notes wrap the quote in 「」. The note text is
            // added only when it is not blank, and the page is shown one-based. Example: a note on
            // page index 0 ends with "—— 第 1 页".
            ClipboardHelper.TrySetText((n.IsRegion ? n.QuoteOrLabel : "「" + n.Quote + "」")
                + (string.IsNullOrWhiteSpace(n.Note) ? "" : Environment.NewLine + n.Note)
                + Environment.NewLine + L.F("—— 第 {0} 页", n.Page + 1));
        }
        /// <summary>
        /// These prompt properties are evaluated on every access, not cached, so each ask gets
        /// whatever LearningPrompts returns at that moment.
        /// </summary>
        private static string SelectionAskSystemPrompt => LearningPrompts.WithRenderNote(LearningPrompts.Get("selectionask"));

        private static string RegionAskSystemPrompt => LearningPrompts.WithRenderNote(LearningPrompts.Get("regionask"));

        /// <summary>陪读追问的系统提示（全局一份）。</summary>
        private static string CompanionAskSystemPrompt => LearningPrompts.WithRenderNote(LearningPrompts.Get("companionask"));

        // ---- 依赖注入 ----

        public AppSettings Settings { get; set; }

        /// <summary>当前阅读页（0 基；没文档时返回 -1）。问答据此记下「源于第几页」。</summary>
        public Func<int> CurrentPageProvider { get; set; }

        /// <summary>PDF 整页识别文本提供器（pageIndex, ct）。供「思维导图 Tab」按章节页面范围取文本。</summary>
        public Func<int, CancellationToken, Task<string>> PageTextProvider { get; set; }

        /// <summary>LLM 未配置时的入口：没 Key 就弹「AI 设置」，连上了返回 true。</summary>
        public Func<bool> EnsureLlmConfigured { get; set; }

        /// <summary>学习数据库（保存/读取当前文档的问答历史）。</summary>
        public LearningDatabase Db { get; set; }

        /// <summary>当前文档记录（路径、标题、页数等）。</summary>
        public Func<BookRecord> CurrentBookProvider { get; set; }

        /// <summary>文档大纲（书签）提供器，供「思维导图」Tab 列出章节。</summary>
        public Func<IReadOnlyList<PdfOutlineNode>> OutlineProvider { get; set; }

        /// <summary>设置里打开了「看图」能力且有可用的看图模型。</summary>

        public bool VisionAvailable => Settings != null && Settings.LlmEnableVision && Settings.ResolveLlm("vision").HasValue;

        /// <summary>请求关闭面板（折叠回自动隐藏）。</summary>

        public event EventHandler CloseRequested;

        /// <summary>请求打开「AI 设置」。</summary>

        public event EventHandler SettingsRequested;

        /// <summary>
        /// Both events are raised by buttons in this panel: PopOutRequested by the header button,
        /// GenerateOutlineRequested by the empty-state button or by RequestGenerateOutline.
        /// </summary>
        public event EventHandler PopOutRequested;
        public event EventHandler GenerateOutlineRequested;

        // ---- 页面变动：底文本变过的页 ----

        /// <summary>上游算好的页面改动记录，整表重发。</summary>
        public Func<IReadOnlyList<PageChange>> PageChangesProvider { get; set; }

        /// <summary>某页段（起页, 止页）里还有几页在等 OCR——等到识别出来才当「识别出的变动」。</summary>
        public Func<int, int, int> PendingOcrProvider { get; set; }

        /// <summary>「处理到此为止」：清掉库里这些页上的改动记录，清旗由数据源广播。</summary>
        public Action<int, int> PageChangesHandled { get; set; }

        /// <summary>章节级「大纲改了，选合并方式」请求。</summary>
        public event EventHandler<ChapterRow> ChapterOutlineUpdateRequested;

        /// <summary>请求把当前页切到某一页（按页索引、从 0 起算）。由 MainWindow 接到主 PDF 视图的 _pageNav，
        /// 也供「思维导图」Tab 点某一章时跳到它的起始页；与弹窗里「跳到…」是同一条路径。</summary>
        public Action<int, double> NavigateToPageRequested { get; set; }

        /// <summary>登记本书打开的独立浮窗（可选居中到主窗上），关书时随书一起关。</summary>
        private void SetupFloating(Window win, bool centerOverMain = true)
        {
            // Centring needs the host window. Without one, the window keeps its own startup
            // placement.
            if (centerOverMain)
            {
                var main = Window.GetWindow(this);
                if (main != null)
                {
                    win.WindowStartupLocation = WindowStartupLocation.Manual;
                    // Centres the window by its size. Example: a main window at Left 100 with
                    // ActualWidth 1200 and a window Width of 600 gives Left = 100 + 300 = 400.
                    win.Left = main.Left + (main.ActualWidth - win.Width) / 2;
                    win.Top = main.Top + (main.ActualHeight - win.Height) / 2;
                }
            }
            // Every registered window is removed from the list when it closes, so the list holds
            // only windows that are still open.
            _floatingWindows.Add(win);
            win.Closed += (_, _) => _floatingWindows.Remove(win);
        }

        /// <summary>关掉本书打开的全部浮窗（换书/关书时由 MainWindow 调用）。</summary>
        public void CloseAllFloatingWindows()
        {
            // Iterates over a copy, because each Close raises Closed, whose handler removes the
            // window from the live list during the loop.
            foreach (var w in _floatingWindows.ToArray())
            {
                // Exceptions from one window are swallowed so the remaining windows still get
                // closed.
                try { w.Close(); } catch { }
            }
        }

        /// <summary>当前书的页码 → 累计阅读秒数。</summary>
        private Dictionary<int, long> _pageSeconds = new Dictionary<int, long>();

        /// <summary>
        /// Maps page index to squashed page text for the book in _pageTextCacheBook;
        /// LocateTextAsync fills it lazily.
        /// </summary>
        private readonly Dictionary<int, string> _pageTextCache = new Dictionary<int, string>();
        /// <summary>
        /// Saved cards for the current book, filled by ReloadHistory. The timeline filters and
        /// sorts from this list.
        /// </summary>
        private readonly List<SavedCardRow> _history = new List<SavedCardRow>();
        private List<ReadingNote> _readingNotes = new List<ReadingNote>();  // 这本书的笔记
        /// <summary>
        /// Holds NoteRow and SavedCardRow objects side by side; the list's templates tell them
        /// apart by type.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<object> _timeline
            = new System.Collections.ObjectModel.ObservableCollection<object>();
        private bool _sortByPage = true;                 // true=按页码 false=最近
        private readonly List<Window> _floatingWindows = new List<Window>();  // 本书打开的独立浮窗，关书时随之关掉

        private string _pageTextCacheBook;                              // 章节页文本缓存属于哪本书（换书时清空）
        private string _historyHash;                                    // 历史列表属于哪本书；不一致就重载
        private NotebookFilter _filter = NotebookFilter.All;
        /// <summary>
        /// Set by the host. It receives a callback that is to be given the captured image bytes.
        /// </summary>
        public System.Action<System.Action<byte[]>> RegionCaptureProvider;

        /// <summary>
        /// These member names double as the filter buttons' Tag strings, so renaming one changes
        /// which button maps to it.
        /// </summary>
        private enum NotebookFilter { All, Notes, Asks, Favorites }
        private enum PanelView { Notebook, Mindmap }

        // ---- 思维导图 Tab 状态 ----

        private readonly ObservableCollection<ChapterRow> _chapters = new ObservableCollection<ChapterRow>();
        /// <summary>
        /// Index = outline depth, value = number of page-linked entries at that depth. This is the
        /// source of the level dropdown and of AutoLevel.
        /// </summary>
        private List<int> _levelCounts = new List<int>();

        /// <summary>全书导图窗口（只开一个；挂在本面板上，换书时随之刷新）。</summary>
        private MindmapWindow _mapWindow;

        /// <summary>大纲层级下拉框正在程序化刷新——不触发 SelectionChanged。</summary>
        private bool _suppressLevelEvent;

        /// <summary>
        /// Only the notebook is set up at construction. The chapter list is bound but stays empty
        /// until the mindmap tab or another caller loads chapters.
        /// </summary>
        public LearningPanel()
        {
            InitializeComponent();
            ChapterList.ItemsSource = _chapters;
            InitNotebook();
            // Starts on the notebook tab.
            SetActiveTab(PanelView.Notebook);
        }

        /// <summary>AI 已可用时返回 true；没接入口时当作可用。</summary>
        private bool EnsureConfigured() => EnsureLlmConfigured == null || EnsureLlmConfigured();

        /// <summary>LLM 未配置时的提示（先选服务商、粘贴 Key）。</summary>
        public static string NotConfiguredMessage => L.T("AI 还没连上。选一个服务商、粘贴 Key 就能用，大约 2 分钟。");

        /// <summary>
        /// Returns true when AI is usable, possibly after the setup UI has run. Without an
        /// EnsureLlmConfigured delegate it returns true.
        /// </summary>
        public bool OpenLlmSetup() => EnsureConfigured();

        /// <summary>给 AI 的「来源」：现在在读哪份文档、哪一页（页码按读者看到的口径）。</summary>
        public string CurrentSourceTag() => SourceTag(CurrentPageProvider?.Invoke() ?? -1);

        /// <summary>多页来源：一页时同 SourceTag，多页时列出排好序的页码。</summary>
        public string SourceTagFor(IReadOnlyCollection<int> pages)
        {
            // An empty set falls back to the current page; a single page gives the same tag as
            // SourceTag. Example: pages {7, 2} produce the document name followed by "第 3、8 页".
            if (pages.Count == 0) return CurrentSourceTag();
            if (pages.Count == 1) return SourceTag(pages.First());
            return L.F("{0} 第 {1} 页", SourceTag(-1), string.Join(L.T("、"), pages.OrderBy(p => p).Select(p => p + 1)));
        }

        private string SourceTag(int page)
        {
            // The name is chosen in order: file name from the path, then the book title, then the
            // unknown-document text.
            var book = CurrentBookProvider?.Invoke();
            string name = L.T("未知文档");
            if (book != null)
            {
                if (!string.IsNullOrWhiteSpace(book.FilePath)) name = Path.GetFileName(book.FilePath);
                else if (!string.IsNullOrWhiteSpace(book.Title)) name = book.Title;
            }
            // A negative page yields only the name; SourceTagFor relies on this by passing -1.
            if (page < 0) return name;
            return L.F("{0} 第 {1} 页", name, page + 1);
        }

        /// <summary>一轮提问的正文：来源、附图说明、选中文字、附件，最后是问题（空问题按附带内容补一句）。</summary>
        private static string BuildAskTurnText(AskTurn turn, bool withImages)
        {
            // Images count only when the caller allows them, so turns sent to a text-only model do
            // not mention pictures.
            bool hasImages = withImages && turn.Images.Count > 0;
            string question = turn.Question.Trim();
            // Counts how many kinds of attached content (texts, files, images) the turn carries,
            // from 0 to 3.
            int kinds = (turn.Texts.Count > 0 ? 1 : 0) + (turn.Files.Count > 0 ? 1 : 0) + (hasImages ? 1 : 0);
            // An empty question gets a default. Mixed content gets a generic request; otherwise
            // images, then files, then text decide which default is used. A turn with nothing
            // attached gets the text default.
            if (question.Length == 0)
                question = kinds > 1 ? L.T("请结合以上内容进行解释。")
                    : hasImages ? L.T("请解释图中的内容。")
                    : turn.Files.Count > 0 ? L.T("请概括附件的主要内容。")
                    : L.T("请解释这段文字。");
            // With nothing attached, only the question is sent, without any section headers.
            if (kinds == 0) return question;

            var sb = new StringBuilder();
            if (turn.Source.Length > 0) sb.Append(L.T("【来源】")).Append(turn.Source);
            if (hasImages)
            {
                string imageNote = L.F("，附图 {0} 张（附图为框选区域截图或用户粘贴的图片）", turn.Images.Count);
                // When no source tag came first, the leading comma of the image note is trimmed so
                // the text does not start with punctuation.
                sb.Append(sb.Length > 0 ? imageNote : imageNote.TrimStart('，', ',', ' '));
            }
            for (int i = 0; i < turn.Texts.Count; i++)
            {
                // Selected texts are numbered only when there is more than one.
                sb.Append(turn.Texts.Count > 1 ? L.F("\n\n【选中的文字 {0}】\n", i + 1) : L.T("\n\n【选中的文字】\n"));
                sb.Append(turn.Texts[i]);
            }
            foreach (var file in turn.Files)
            {
                sb.Append(L.F("\n\n【附件：{0}】\n", file.Name)).Append(file.Content);
                // Truncated attachments get a note so the model knows it is seeing only the start
                // of the file.
                if (file.Truncated) sb.Append(L.T("\n（附件内容过长，只截取了前面一部分）"));
            }
            // The question always comes last, after all context sections.
            sb.Append(L.T("\n\n【我的问题】\n")).Append(question);
            return sb.ToString();
        }

        /// <summary>行内「问 AI」：把多轮提问发给模型，流式回调 onDelta，结束时 onDone(错误信息或 null)；
        /// 答完存进问答历史，附件在后台落库。</summary>
        public async Task AskInlineAsync(IReadOnlyList<AskTurn> turns, Action<string> onDelta, Action<string> onDone,
            Action<string> onNotice, CancellationToken token)
        {
            // These locals are read in the finally block, so they are declared outside the try
            // blocks.
            string error = null;
            LlmClient client = null;
            var sb = new StringBuilder();
            bool completed = false;
            // The last turn is the one being answered; earlier turns are replayed as history.
            var current = turns.Count > 0 ? turns[turns.Count - 1] : null;
            bool withImages = false;
            string system = SelectionAskSystemPrompt;
            try
            {
                try
                {
                    if (current == null)
                    {
                        error = L.T("没有要问的内容。");
                        return;
                    }
                    if (!EnsureConfigured())
                    {
                        error = NotConfiguredMessage;
                        return;
                    }
                    // A vision client is tried only when some turn carries images. If none is
                    // available, images are dropped for the whole conversation.
                    if (turns.Any(t => t.Images.Count > 0))
                    {
                        client = LlmClient.FromSettingsVision(Settings);
                        withImages = client != null;
                        // An error is raised only when the current turn has nothing but images.
                        // Otherwise the user is told that only text was sent.
                        if (!withImages && current.Images.Count > 0)
                        {
                            if (current.Texts.Count == 0 && current.Files.Count == 0 && string.IsNullOrWhiteSpace(current.Question))
                            {
                                error = L.T("现在用的模型不能看图。在 AI 设置里打开「看图」，或者改成文字提问。");
                                return;
                            }
                            onNotice(L.T("现在用的模型不能看图，这次只发了文字。"));
                        }
                    }
                    // Without images, or without a vision client, the ordinary tutor client is
                    // used.
                    if (client == null) client = LlmClient.ForFeature(Settings, "tutor");
                    if (client == null)
                    {
                        error = NotConfiguredMessage;
                        return;
                    }
                    // Prompt choice: companion asks use the companion prompt; otherwise the region
                    // prompt is used when images are actually sent; otherwise the selection prompt
                    // stays.
                    if (current.Companion) system = CompanionAskSystemPrompt;
                    else if (withImages) system = RegionAskSystemPrompt;
                    // The citation note is added only for book-bound asks with an open book whose
                    // turns reference at least two distinct pages.
                    if (!current.Standalone && CurrentBookProvider?.Invoke() != null && CitablePageCount(turns) >= 2)
                        system = LearningPrompts.WithCitationNote(system);

                    // Each earlier turn becomes a user message followed by its stored answer. The
                    // current turn ends the list with no answer.
                    var messages = new List<LlmClient.ChatTurn>();
                    foreach (var turn in turns)
                    {
                        var images = withImages && turn.Images.Count > 0 ? turn.Images.Select(i => i.Data).ToList() : null;
                        var text = BuildAskTurnText(turn, withImages);
                        // The reading position is attached only to the current companion turn, so
                        // earlier turns are resent as they were first built.
                        if (ReferenceEquals(turn, current) && turn.Companion)
                        {
                            var position = ReadingPositionNote();
                            if (position != null) text = text + "\n\n" + position;
                        }
                        messages.Add(new LlmClient.ChatTurn("user", text, images));
                        if (!ReferenceEquals(turn, current))
                            messages.Add(new LlmClient.ChatTurn("assistant", turn.Answer ?? string.Empty));
                    }
                    // The input estimate uses the final system prompt and messages, so it matches
                    // what is sent.
                    current.EstInputTokens = TokenEstimator.EstimateMessages(system, messages);

                    // The UI is updated at most once every 60 ms of TickCount while streaming. The
                    // call after the loop delivers the complete text in every case.
                    int lastTick = 0;
                    await foreach (var piece in client.StreamConversationAsync(system, messages, token))
                    {
                        sb.Append(piece);
                        int now = Environment.TickCount;
                        if (now - lastTick >= 60) { lastTick = now; onDelta(sb.ToString()); }
                    }
                    onDelta(sb.ToString());
                    // Set only after the stream ends normally; cancellation or an error leaves it
                    // false, so nothing is saved.
                    completed = true;
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            finally
            {
                // Usage is read from the client before disposal, and only when the provider
                // reported it.
                if (current != null)
                {
                    var usage = client?.LastUsage;
                    if (usage != null)
                    {
                        current.UsageInput = usage.Input;
                        current.UsageOutput = usage.Output;
                    }
                }
                client?.Dispose();
                // The output estimate is made only when an input estimate was made, so the two
                // always appear as a pair.
                if (current != null && current.EstInputTokens.HasValue)
                    current.EstOutputTokens = TokenEstimator.EstimateText(sb.ToString());

                // Only a completed, non-empty answer without an error is persisted.
                if (completed && error == null && current != null && sb.Length > 0)
                {
                    // The first turn is saved with its source label. Follow-up turns are labelled
                    // as follow-ups and stored under the first turn's saved id as parent.
                    bool first = ReferenceEquals(current, turns[0]);
                    current.SavedId = PersistAnswer(
                        first ? AskTurnLabel(current) : L.T("追问"),
                        system,
                        first || current.Texts.Count > 0 || current.Files.Count > 0 || current.Images.Count > 0
                            ? BuildAskTurnText(current, withImages)
                            : current.Question.Trim(),
                        sb.ToString(),
                        first ? null : turns[0].SavedId,
                        current.Question, current.Source, current.Standalone);
                    // Attachments are written on the thread pool. The turn and the database are
                    // captured in locals, so the background write uses the instances read at this
                    // point.
                    if (current.SavedId is long savedId && Db != null)
                    {
                        var saved = current;
                        var db = Db;
                        try { await Task.Run(() => db.AddSavedCardAttachments(savedId, ToAttachments(saved))); }
                        catch (Exception ex) { Logger.Log("[问 AI] 附件存历史失败: " + ex.Message); }
                    }
                }
                // onDone runs on every path. The early returns inside the inner try also pass
                // through this finally, so callers always get exactly one completion, with the
                // error or null.
                onDone(error);
            }
        }

        /// <summary>这组提问里能引用的不同页数（附件里的【P页码】标注 + 来源页）。</summary>
        private static int CitablePageCount(IEnumerable<AskTurn> turns)
        {
            // Markers in file content are already one-based, and source pages are zero-based, so
            // they get +1 to line up. Example: a file with 【P3】 and 【P5】 plus source page index 2
            // gives {3, 5}, so the count is 2.
            var pages = new HashSet<int>();
            foreach (var turn in turns)
            {
                foreach (var file in turn.Files)
                    foreach (Match m in PageMarkerRx.Matches(file.Content))
                        pages.Add(int.Parse(m.Groups[1].Value));
                foreach (int p in turn.SourcePages)
                    pages.Add(p + 1);
            }
            return pages.Count;
        }

        /// <summary>陪读时告诉模型读到哪一页，请它别剧透后面的内容。</summary>
        private string ReadingPositionNote()
        {
            // Returns null when there is no page or no page count, and the companion ask is then
            // sent without a position.
            int page = CurrentPageProvider?.Invoke() ?? -1;
            int total = CurrentBookProvider?.Invoke()?.PageCount ?? 0;
            if (page < 0 || total <= 0) return null;
            // Both numbers are one-based, matching what the reader sees.
            return L.F("（我现在读到第 {0} 页，全书共 {1} 页，请不要透露后面的内容。）", page + 1, total);
        }

        /// <summary>问答卡片的来源标签。</summary>
        private static string AskTurnLabel(AskTurn turn)
        {
            // More than one kind of attachment gets a combined label. Otherwise the first image's
            // label, the first file's name, a selected-text label or a plain-question label is
            // used, in that order.
            if ((turn.Texts.Count > 0 ? 1 : 0) + (turn.Files.Count > 0 ? 1 : 0) + (turn.Images.Count > 0 ? 1 : 0) > 1)
                return L.T("多项附件");
            if (turn.Images.Count > 0) return turn.Images[0].Label;
            if (turn.Files.Count > 0) return L.T("附件 ") + turn.Files[0].Name;
            return turn.Texts.Count > 0 ? L.T("选中文字") : L.T("提问");
        }

        /// <summary>把一轮提问附带的文字、附件、图片转成历史里的附件（图片尽量转成 JPEG）。</summary>
        private static List<SavedCardAttachment> ToAttachments(AskTurn turn)
        {
            // Attachments keep the turn's order: texts first, then files, then images.
            var list = new List<SavedCardAttachment>();
            foreach (var text in turn.Texts)
                list.Add(new SavedCardAttachment { Kind = "text", Content = text });
            foreach (var file in turn.Files)
                list.Add(new SavedCardAttachment { Kind = "file", Name = file.Name, Content = file.Content, Truncated = file.Truncated });
            foreach (var image in turn.Images)
            {
                byte[] jpeg = null;
                // Images are re-encoded as JPEG at quality 90. If encoding fails, the original
                // bytes are stored instead and the image is kept.
                try { jpeg = ImageCodec.ToJpeg(image.Data, 90); }
                catch (Exception ex) { Logger.Log("[问 AI] 图片转 JPEG 失败，改存原图: " + ex.Message); }
                list.Add(new SavedCardAttachment { Kind = "image", Name = image.Label, Data = jpeg ?? image.Data });
            }
            return list;
        }

        // ---- 问答历史 ----

        /// <summary>把问答落进历史库（无库或出错时静默忽略），返回新卡片的 id。页码存 0 基。
        /// 笔记本开着时顺手刷新历史。</summary>
        private Nullable<long> PersistAnswer(string sourceLabel, string systemPrompt, string userContent,
            string body, Nullable<long> parentId, string question = null, string source = null,
            bool standalone = false)
        {
            // Without a database nothing is saved and the caller gets null, so no attachments are
            // written either.
            if (Db == null) return null;
            Nullable<long> savedId = null;
            try
            {
                // Standalone asks are stored without a book hash and at page 0. Other asks take
                // the current book and page when the answer is saved.
                var model = new SavedCard
                {
                    BookHash = standalone ? null : CurrentBookProvider?.Invoke()?.FileHash,
                    SourceLabel = sourceLabel,
                    Page = standalone ? 0 : (CurrentPageProvider?.Invoke() ?? 0),
                    SystemPrompt = systemPrompt,
                    UserContent = userContent,
                    Body = body,
                    ParentId = parentId,
                    Question = question,
                    Source = source,
                };
                savedId = Db.AddSavedCard(model);
            }
            catch { }
            // The history reloads only while the notebook is visible; a hidden notebook catches up
            // on the next tab switch.
            if (NotebookView.IsVisible) ReloadHistory();
            return savedId;
        }

        /// <summary>弹出为独立窗口后，头部按钮换成「收回」。</summary>
        public void SetPoppedOut(bool poppedOut)
        {
            // The icon, tooltip and close-button visibility all switch together with the
            // popped-out state.
            PopOutIcon.Data = (Geometry)FindResource(poppedOut ? "PopInIcon" : "ExternalLinkIcon");
            PopOutButton.ToolTip = poppedOut ? L.T("收回到侧栏") : L.T("弹出为独立窗口");
            // 已弹出时隐藏 ×，收回后再显示。
            CloseButton.Visibility = poppedOut ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The panel only raises the request; the host decides how to move it.
        /// </summary>
        private void PopOutButton_Click(object sender, RoutedEventArgs e) => PopOutRequested?.Invoke(this, EventArgs.Empty);

        private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>请求打开「AI 设置」。</summary>
        public void RequestSettings() => SettingsRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>打开「提示词设置」弹窗。</summary>
        public void OpenPromptSettings()
        {
            // The dialog is owned by the panel's window, or by the application's main window when
            // the panel is not in a window. It is modal.
            var win = new PromptSettingsWindow { Owner = Window.GetWindow(this) ?? Application.Current.MainWindow };
            win.ShowDialog();
        }

        /// <summary>打开 AI 收发记录弹窗（每次让 AI 干活发出去的请求与收到的响应都在这）。</summary>
        public void OpenLlmHistory()
        {
            // Without a database there is no history to show, so the user gets an information box
            // instead.
            if (Db == null)
            {
                ThemedMessageBox.Show(L.T("学习数据库尚未就绪。"), L.T("AI 收发记录"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var book = CurrentBookProvider?.Invoke();
            // With no book open, the hash and title are passed as null.
            var win = new LlmHistoryWindow(Db, book?.FileHash, book?.Title)
            {
                Owner = Window.GetWindow(this) ?? Application.Current.MainWindow
            };
            win.ShowDialog();
        }

        // ---- Tab 切换 ----

        private void NotebookTab_Click(object sender, RoutedEventArgs e) { SetActiveTab(PanelView.Notebook); ReloadHistory(); }
        /// <summary>
        /// Each tab switch reloads its data: the notebook rereads history, and the mindmap tab
        /// rebuilds chapters from the current outline.
        /// </summary>
        private void MindmapTab_Click(object sender, RoutedEventArgs e) { SetActiveTab(PanelView.Mindmap); ReloadChapters(); }

        /// <summary>
        /// Visibility and the tab toggle states are set together, so exactly one view and one tab
        /// are active.
        /// </summary>
        private void SetActiveTab(PanelView view)
        {
            NotebookView.Visibility = view == PanelView.Notebook ? Visibility.Visible : Visibility.Collapsed;
            MindmapView.Visibility = view == PanelView.Mindmap ? Visibility.Visible : Visibility.Collapsed;
            NotebookTab.IsChecked = view == PanelView.Notebook;
            MindmapTab.IsChecked = view == PanelView.Mindmap;
        }

        // ---- 大纲 → 章节表 → 每章点页码跳转 / 生成思维导图 ----

        /// <summary>按当前文档的大纲重建章节表；无大纲时显示引导（生成大纲）。</summary>
        public void ReloadChapters()
        {
            // A book without a file hash is treated as no book, because chapter maps and the
            // outline level are keyed by that hash.
            var book = CurrentBookProvider?.Invoke();
            bool hasBook = book != null && !string.IsNullOrEmpty(book.FileHash);
            var outline = hasBook ? OutlineProvider?.Invoke() : null;
            _chapters.Clear();
            // No outline gives an empty count list, which hides the level bar below.
            _levelCounts = outline != null ? CountPerLevel(outline) : new List<int>();
            // An outline whose entries all lack page targets counts as having no outline.
            bool hasOutline = _levelCounts.Any(c => c > 0);

            LevelBar.Visibility = hasOutline ? Visibility.Visible : Visibility.Collapsed;
            EmptyPanel.Visibility = hasOutline ? Visibility.Collapsed : Visibility.Visible;
            // The generate-outline button needs only a book, even when an outline already exists.
            GenerateOutlineButton.Visibility = hasBook ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = !hasBook
                ? L.T("打开一个 PDF 后，这里按文档大纲列出章节，每章可以生成思维导图。")
                : L.T("这本书还没有大纲。思维导图按大纲章节生成：点下面的按钮自动生成，或者在左侧「大纲」里手动添加。");
            OpenBookMapButton.Visibility = hasOutline ? Visibility.Visible : Visibility.Collapsed;
            if (!hasOutline)
            {
                ChapterCountText.Text = string.Empty;
                // The map window is synced even with no outline, so a window from another book is
                // closed.
                SyncMapWindow();                                        // 大纲没了，开着的导图窗口也该清空
                return;
            }

            // A saved level of -1 means automatic selection.
            int saved = Db?.GetOutlineLevel(book.FileHash) ?? -1;
            // Clearing and refilling the combo and setting SelectedIndex raise SelectionChanged.
            // The flag keeps those events from writing the level back and rebuilding rows twice.
            _suppressLevelEvent = true;
            try
            {
                LevelCombo.Items.Clear();
                // Item 0 is automatic; level i sits at index i + 1.
                LevelCombo.Items.Add(L.F("自动（第 {0} 级）", AutoLevel() + 1));
                for (int i = 0; i < _levelCounts.Count; i++)
                    LevelCombo.Items.Add(L.F("第 {0} 级（{1} 章）", i + 1, _levelCounts[i]));
                // A saved level that is out of range (for example, after the outline lost depth)
                // falls back to automatic. Example: saved = 1 with three levels selects index 2.
                LevelCombo.SelectedIndex = saved >= 0 && saved < _levelCounts.Count ? saved + 1 : 0;
            }
            finally { _suppressLevelEvent = false; }
            // Rows are built for the level actually used, which may differ from the stored value.
            BuildChapterRows(book, outline, EffectiveLevel(saved));
        }

        /// <summary>自动选级：取第一个至少有两章的层级；都不够就取第一个非空层级。</summary>
        private int AutoLevel()
        {
            // Example: counts [1, 5, 12] give level 1; [1, 0] give 0; an empty list gives 0.
            for (int i = 0; i < _levelCounts.Count; i++)
                if (_levelCounts[i] >= 2) return i;
            for (int i = 0; i < _levelCounts.Count; i++)
                if (_levelCounts[i] > 0) return i;
            return 0;
        }

        /// <summary>
        /// An out-of-range or negative stored level resolves to AutoLevel.
        /// </summary>
        private int EffectiveLevel(int saved) => saved >= 0 && saved < _levelCounts.Count ? saved : AutoLevel();

        private void LevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while ReloadChapters refills the combo.
            if (_suppressLevelEvent) return;
            var book = CurrentBookProvider?.Invoke();
            var outline = OutlineProvider?.Invoke();
            if (book == null || outline == null) return;
            // Index 0 (automatic) becomes -1, the stored value that means automatic.
            int idx = LevelCombo.SelectedIndex - 1;                     // 第 0 项是「自动」
            // The choice is stored per book before rows are rebuilt, so the next reload restores
            // it.
            Db?.SetOutlineLevel(book.FileHash, idx);
            BuildChapterRows(book, outline, EffectiveLevel(idx));
        }

        /// <summary>各层级含多少条**跳页书签**（PageIndex &lt; 0 的条目不算）。</summary>
        private static List<int> CountPerLevel(IReadOnlyList<PdfOutlineNode> outline)
        {
            // The list grows to each depth it reaches. Depths that contain only unlinked entries
            // still appear, with count 0. Example: one linked root holding two linked children and
            // one unlinked child gives [1, 2].
            var counts = new List<int>();
            void Walk(IReadOnlyList<PdfOutlineNode> nodes, int depth)
            {
                foreach (var n in nodes)
                {
                    while (counts.Count <= depth) counts.Add(0);
                    // Unlinked entries are not counted, but their children are still walked.
                    if (n.PageIndex >= 0) counts[depth]++;
                    Walk(n.Children, depth + 1);
                }
            }
            Walk(outline, 0);
            return counts;
        }

        /// <summary>
        /// 给某个档次的每个条目，算出它管着哪一段页：从它起，到下一条**同级或更粗**的为止
        /// （跳过无页码的条目）；子项自己会成为更细档次的行。最后一章顶到全书末页。
        /// </summary>
        private void BuildChapterRows(BookRecord book, IReadOnlyList<PdfOutlineNode> outline, int level)
        {
            // 先铺平成 (节点, 深度) 的线性表——不先压平就没法看「下一条同级或更粗」
            var flat = new List<(PdfOutlineNode Node, int Depth)>();
            // Pre-order flattening keeps document order, so "the next entry" means the next entry
            // in the outline as read.
            void Walk(IReadOnlyList<PdfOutlineNode> nodes, int depth)
            {
                foreach (var n in nodes)
                {
                    flat.Add((n, depth));
                    Walk(n.Children, depth + 1);
                }
            }
            Walk(outline, 0);

            // Clamped so an empty document still gives a last page of 0.
            int last = Math.Max(0, book.PageCount - 1);
            // Saved maps are looked up by (title, start page), the same key used when saving.
            var saved = Db?.GetChapterMindmaps(book.FileHash)
                        ?? new Dictionary<(string, int), string>();
            _chapters.Clear();

            for (int i = 0; i < flat.Count; i++)
            {
                var (node, depth) = flat[i];
                // Only entries at the chosen depth with a page target become rows.
                if (depth != level || node.PageIndex < 0) continue;     // 只列本档；无页码的条目不是跳页点，不占一行

                int endPage = last;
                // Scans forward for the next entry at the same or a shallower depth that has a
                // page target. Deeper entries are skipped, so subsections stay inside the chapter.
                for (int j = i + 1; j < flat.Count; j++)
                {
                    if (flat[j].Depth <= level && flat[j].Node.PageIndex >= 0)
                    {
                        // 下一条同级或更粗的跳页点 → 本章到它的前一页为止；同页时本章至少含起页
                        endPage = Math.Max(node.PageIndex, flat[j].Node.PageIndex - 1);
                        break;
                    }
                }

                // The end is clamped to the document's last page, in case an outline target lies
                // past it.
                var row = new ChapterRow(node.Title, node.PageIndex, Math.Min(endPage, last), node.YFraction);
                if (saved.TryGetValue((row.Title, row.StartPage), out var md))
                    row.MindmapMarkdown = md;
                _chapters.Add(row);
            }
            // Order matters here: page changes and read progress are attached first, the count
            // line then reflects both, and the window sync comes last so it sees the finished
            // rows.
            ApplyPageChanges();
            RefreshReadProgress(allowGrow: false);          // 换书/重排后按阅读记录刷新进度，不触发增生
            RefreshChapterCount();
            SyncMapWindow();                                // 重排后把开着的导图窗口也对齐到新行
        }


        public void ShowMindmapTab() { SetActiveTab(PanelView.Mindmap); ReloadChapters(); }

        /// <summary>有页面变动记录的章数。</summary>
        public int AffectedChapterCount => _chapters.Count(c => c.HasPageChanges);

        /// <summary>把改动记录挂到章节行上：按页落进对应章（落不到任何章的页跳过）。</summary>
        private void ApplyPageChanges()
        {
            // Every row's change state is reset first, so chapters whose records were cleared lose
            // their flag.
            foreach (var c in _chapters) c.SetPageChanges(null, null);
            var changes = PageChangesProvider?.Invoke();
            // The reset above still happens when there are no changes or no chapters.
            if (changes == null || changes.Count == 0 || _chapters.Count == 0) return;

            // 摘要只带统计，页码单独交给行（合并时标出变动过的页）。
            var tallies = new Dictionary<ChapterRow, (int ins, int del, int rot, int move, SortedSet<int> page)>();
            foreach (var pc in changes)
            {
                // A move touches two pages. Only the source page is listed as changed; the target
                // chapter is tallied without a page number.
                if (pc.Kind == "move")
                {
                    // 移动横跨两章时两章都记
                    var from = RowOf(pc.PageIndex);
                    var to = RowOf(pc.RefIndex);
                    // A move that stays inside one chapter is ignored. This applies only when the
                    // source page falls inside a chapter.
                    if (from is not null && ReferenceEquals(from, to)) continue; // 同一章内移动不算变动
                    TallyPageChange(from, pc.Kind, pc.PageIndex);
                    TallyPageChange(to, pc.Kind, -1);
                    continue;
                }

                // Insert, delete and rotate are tallied on the chapter containing the page; pages
                // outside every chapter are skipped.
                TallyPageChange(RowOf(pc.PageIndex), pc.Kind, pc.PageIndex);
            }
            // Each affected row gets a summary of the non-zero counts plus its sorted page list.
            foreach (var (row, (ins, del, rot, move, pages)) in tallies)
            {
                var parts = new List<string>();
                if (ins > 0) parts.Add(L.F("插入 {0} 页", ins));
                if (del > 0) parts.Add(L.F("删除 {0} 页", del));
                if (rot > 0) parts.Add(L.F("旋转 {0} 页", rot));
                if (move > 0) parts.Add(L.T("有页面移入 / 移出"));
                row.SetPageChanges(L.T("页面有变动：") + string.Join("，", parts),
                    pages.ToList());
            }

            // Pending-OCR counts are refreshed for the newly flagged rows before the count line is
            // updated.
            RefreshChangeState();
            RefreshChapterCount();

            // page 落在的那一章（多章同页时取靠后的那章）
            ChapterRow RowOf(int page)
            {
                // A negative page belongs to no chapter.
                if (page < 0) return null;
                ChapterRow found = null;
                // When ranges overlap, the last matching row wins. Example: rows 10..10 and 10..20
                // both contain page 10, and the second row is chosen.
                foreach (var c in _chapters)
                    if (c.StartPage <= page && page <= c.EndPage) found = c;
                return found;
            }

            void TallyPageChange(ChapterRow row, string kind, int page)
            {
                if (row == null) return;
                // A row's first tally starts from zeros and an empty page set.
                if (!tallies.TryGetValue(row, out var t))
                    t = (0, 0, 0, 0, new SortedSet<int>());
                switch (kind)
                {
                    case "insert": t.ins++; break;
                    case "delete": t.del++; break;
                    case "rotate": t.rot++; break;
                    // Any kind not handled above counts as a move.
                    default: t.move++; break;
                }
                // Deleted pages are counted but not listed, and -1 placeholders from moves are
                // never listed.
                if (page >= 0 && kind != "delete") t.page.Add(page);
                // The tuple is a value, so the updated copy has to be stored back.
                tallies[row] = t;
            }
        }

        /// <summary>OCR 进度变化后，刷新有变动的各章里还在等识别的页数。</summary>
        public void RefreshChangeState()
        {
            // Pending OCR counts are queried only for chapters with changes. A missing provider
            // counts as zero pending.
            foreach (var c in _chapters)
                if (c.HasPageChanges)
                    c.PendingOcr = PendingOcrProvider?.Invoke(c.StartPage, c.EndPage) ?? 0;
        }

        private void ChapterOutlineUpdate_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as ChapterRow;
            // The panel only asks; the host decides how to merge the outline change.
            if (row != null) ChapterOutlineUpdateRequested?.Invoke(this, row);
        }

        /// <summary>「这一章的标注没问题了」：清掉本章的页面变动记录。</summary>
        private void ChapterChangesDone_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ChapterRow row) return;
            // Records for the chapter's whole page range are cleared through the host. Page
            // changes are then reapplied so the flag drops.
            PageChangesHandled?.Invoke(row.StartPage, row.EndPage);
            ApplyPageChanges();
        }

        /// <summary>
        /// The map is opened and focused first, so the merge confirmation has a visible owner in
        /// _mapWindow.
        /// </summary>
        private async void ChapterMindmapMerge_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ChapterRow row || !row.HasMindmap) return;
            OpenBookMap(row);
            await MergeChapterAsync(row, _mapWindow);
        }

        /// <summary>按页面变动增量更新导图：节点不拆、手改的保留。</summary>

        private async Task<string> MergeChapterMarkdownAsync(BookRecord book, ChapterRow row, CancellationToken token)
        {
            // A row without markdown merges from an empty map.
            string old = row.MindmapMarkdown ?? string.Empty;
            string text = await CollectPageRangeTextAsync(row.StartPage, row.EndPage, token);
            // When the range has no text, the old map is returned without calling the model, and
            // the change flags stay.
            if (string.IsNullOrWhiteSpace(text)) return old;

            // The input is clamped to the configured size limit when settings exist.
            text = Settings?.ClampLlmInput(text) ?? text;
            // 变动页用【P页码】标在正文里，模型便于定位哪一段变了；页面变动摘要作为补充
            var pagesHint = row.ChangedPages.Count > 0
                ? L.T("变动过的页：") + string.Join("、", row.ChangedPages.Select(p => $"P{p + 1}")) + L.T("（内容里用【P页码】标注了每页）")
                : L.T("本章有页面被删除或移出，没有新增页。");
            var changes = (row.ChangeSummary ?? L.T("页面有变动")) + "。" + pagesHint;

            using var client = Settings == null ? null : LlmClient.ForFeature(Settings, "mindmap"); if (client is null) throw new LlmClient.FatalApiException(NotConfiguredMessage);
            string fresh = await MindmapService.MergeMarkdownAsync(client, row.Title, old, text, changes, token);
            // The merged map is saved before the row is updated; the save uses the same key
            // BuildChapterRows reads.
            Db?.SaveChapterMindmap(book.FileHash, row.Title, row.StartPage, fresh);
            row.MindmapMarkdown = fresh;
            // After the merge, the change records for this range are cleared and reapplied, which
            // drops the chapter's flag.
            PageChangesHandled?.Invoke(row.StartPage, row.EndPage);     // 搬进导图了，库里的记录就清掉（同时清旗）
            ApplyPageChanges();
            RefreshChapterCount();
            return fresh;
        }

        // ---- 无大纲时引导 ----

        /// <summary>请求生成大纲（无大纲时的「生成大纲」按钮）。</summary>
        private void GenerateOutlineButton_Click(object sender, RoutedEventArgs e) => RequestGenerateOutline();

        /// <summary>
        /// The panel only raises the request; outline generation happens elsewhere.
        /// </summary>
        public void RequestGenerateOutline() => GenerateOutlineRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>点某一章只跳到该章起始页；生成 / 查看导图走「思维导图」按钮。</summary>
        private void ChapterTitle_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not ChapterRow row) return;
            // Jumps to the chapter's start page at its outline entry's vertical fraction, without
            // opening the map.
            NavigateToPageRequested?.Invoke(row.StartPage, row.YFraction);
        }

        /// <summary>思维导图：在全书导图里定位到本章，还没有导图时原地生成。</summary>
        private void ChapterMindmap_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ChapterRow row) return;
            // The configuration check runs only when a map has to be generated; existing maps just
            // open.
            if (!row.HasMindmap && !EnsureConfigured()) return;                       // 还没有导图时先确认 AI 已连上
            OpenBookMap(row, generate: true);                                         // 全书导图里该章原地展开生成——阅读不受打扰
        }

        /// <summary>
        /// Example: 12 chapters, 5 with maps and 2 with page changes give "5/12 章已有导图 · 2 章待更新".
        /// With no chapters the line is empty.
        /// </summary>
        private void RefreshChapterCount()
        {
            int done = _chapters.Count(r => r.HasMindmap);
            int affected = AffectedChapterCount;
            ChapterCountText.Text = _chapters.Count == 0 ? ""
                : L.F("{0}/{1} 章已有导图", done, _chapters.Count)
                  + (affected > 0 ? L.F(" · {0} 章待更新", affected) : "");
        }

        /// <summary>取章节思维导图：已有则直接复用（force 时先确认再重生，并覆盖）；无则先取章节文本再让模型切。
        /// 确认框挂在 confirmOwner 上（为空则不指定 owner）。</summary>
        private async Task<string> GetChapterMarkdownAsync(BookRecord book, ChapterRow row, bool force, CancellationToken token, Window confirmOwner)
        {
            // Whitespace-only markdown counts as having no map.
            bool hasOld = !string.IsNullOrWhiteSpace(row.MindmapMarkdown);
            // Reusing an existing map returns before any client is created, so it needs no
            // configured key.
            if (!force && hasOld) return row.MindmapMarkdown;                         // 直接复用，KEY 也不需要

            // Regenerating over an existing map asks first. Without an owner, the box is shown
            // with no owner window.
            if (force && hasOld)                                                      // 重新生成 → 先确认
            {
                var confirm = confirmOwner != null
                    ? ThemedMessageBox.Show(confirmOwner, L.T("AI 将重新生成本章导图，现有内容（含你手动改过的部分）会被覆盖。确定？"), L.T("重新生成思维导图"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    : ThemedMessageBox.Show(L.T("AI 将重新生成本章导图，现有内容（含你手动改过的部分）会被覆盖。确定？"), L.T("重新生成思维导图"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Declining keeps the current map and skips the model call.
                if (confirm != MessageBoxResult.Yes) return row.MindmapMarkdown;
            }

            string text = await CollectPageRangeTextAsync(row.StartPage, row.EndPage, token);
            // With no text, an existing map is kept. Otherwise a placeholder is returned, which is
            // neither saved nor put on the row.
            if (string.IsNullOrWhiteSpace(text))
                return hasOld ? row.MindmapMarkdown : L.F("# {0}\n\n- （本章暂无可识别文字，可能为纯图像页）", row.Title);

            text = Settings?.ClampLlmInput(text) ?? text;
            using var client = LlmClient.ForFeature(Settings, "mindmap"); if (client is null) throw new LlmClient.FatalApiException(NotConfiguredMessage);
            string fresh = await MindmapService.GenerateMarkdownAsync(client, row.Title, text, token);
            // The fresh map is saved, then put on the row, then the count line is updated.
            Db?.SaveChapterMindmap(book.FileHash, row.Title, row.StartPage, fresh);
            row.MindmapMarkdown = fresh;
            RefreshChapterCount();
            return fresh;
        }

        /// <summary>章节页面范围 → 拼成带【P页码】标注的文本（思维导图的输入）；没有文字的页跳过。</summary>

        private async Task<string> CollectPageRangeTextAsync(int startPage, int endPage, CancellationToken token)
        {
            // Without a page-text source, the result is empty, which callers treat as a chapter
            // with no text.
            if (PageTextProvider == null) return "";

            var sb = new StringBuilder();
            for (int p = startPage; p <= endPage; p++)
            {
                // Cancellation is checked before each page, so a long chapter stops between pages.
                token.ThrowIfCancellationRequested();
                string t = null;
                // Cancellation is rethrown; any other failure skips that page and the rest of the
                // chapter is still collected.
                try { t = await PageTextProvider(p, token); }
                catch (OperationCanceledException) { throw; }
                catch { /* 单页读取失败不影响整章 */ }
                // Each page with text is prefixed with a one-based marker; page index 4 becomes
                // 【P5】. Blank pages add nothing.
                if (!string.IsNullOrWhiteSpace(t)) sb.Append("【P").Append(p + 1).Append("】\n").Append(t).Append("\n\n");
            }
            return sb.ToString();
        }

        // ---- 问答历史 ----

        /// <summary>重新从库读当前书的问答历史。</summary>
        public void ReloadHistory()
        {
            // History is reloaded from the database each time, not merged into the existing list.
            _history.Clear();
            var bookHash = CurrentBookProvider?.Invoke()?.FileHash;
            // Up to 200 cards are requested for the current book hash, and each card's replies are
            // fetched with a separate call.
            if (Db != null)
                foreach (var card in Db.GetSavedCards(bookHash, 200))
                    _history.Add(new SavedCardRow(card, Db.GetSavedCardReplies(card.Id)));
            RebuildTimeline();
        }

        private void HistoryCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the whole thread markdown, but only when the card has a body.
            if ((sender as FrameworkElement)?.DataContext is SavedCardRow row && !string.IsNullOrEmpty(row.Body))
                MarkdownCopy.CopyMarkdown(row.ThreadMarkdown);
        }

        /// <summary>复制整段问答里所有 md 表的 Excel TSV，适合多表内容。</summary>
        private void HistoryCopyTables_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SavedCardRow row) return;
            // Collects every markdown table in the thread and puts them on the clipboard together.
            MarkdownRenderer.CopyTablesToClipboard(MarkdownRenderer.ExtractTables(row.ThreadMarkdown));
        }

        /// <summary>「追问」：在这条问答下面展开一个输入框；回车提交 tutor 单轮。</summary>
        private void HistoryAsk_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SavedCardRow row) return;
            // Opening and closing the follow-up box is driven by the row's flag; the box itself
            // focuses on becoming visible.
            row.IsAskOpen = !row.IsAskOpen;
        }

        /// <summary>展开后聚焦输入框（IsVisibleChanged 在控件真实可见时触发）。</summary>
        private void HistoryAskBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus is deferred to Input priority, so it runs after the box has actually become
            // visible.
            if (sender is TextBox box && box.IsVisible)
                box.Dispatcher.BeginInvoke(new Action(() => box.Focus()),
                    System.Windows.Threading.DispatcherPriority.Input);
        }

        private void HistoryAskBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox box || box.DataContext is not SavedCardRow row) return;
            // Esc closes the box, whether or not a reply is running.
            if (e.Key == Key.Escape)                                  // Esc 收起
            {
                row.IsAskOpen = false;
                e.Handled = true;
                return;
            }
            // Enter is ignored while the card is busy, so only one follow-up per card runs at a
            // time.
            if (e.Key != Key.Enter || row.IsBusy) return;
            e.Handled = true;                                         // 回车提交
            var q = box.Text.Trim();
            // A blank question is swallowed with no request.
            if (q.Length == 0) return;
            // The box is cleared before the async call starts, so the question is not submitted
            // twice.
            box.Text = string.Empty;
            _ = AskFollowUpAsync(row, q);
        }

        /// <summary>追问：带上原问答与之前的追问发 tutor，把结果追加到该卡片的回复里并存库。</summary>
        private async Task AskFollowUpAsync(SavedCardRow row, string question)
        {
            // The reply row is added before the request, so the follow-up shows up at once.
            var reply = new FollowUpRow(question);
            row.Replies.Add(reply);
            row.IsBusy = true;
            string error = null;
            LlmClient client = null;
            var sb = new StringBuilder();
            try
            {
                if (!EnsureConfigured())
                {
                    error = NotConfiguredMessage;
                    return;
                }
                client = LlmClient.ForFeature(Settings, "tutor");
                if (client == null)
                {
                    error = NotConfiguredMessage;
                    return;
                }
                var card = row.Model;
                // 带截图的问答在提问内容里留有「附图为框选区域截图」这段用语，据此判断
                bool withImages = L.Has(card.UserContent, "附图为框选区域截图");
                // The stored system prompt, or the selection prompt when none was stored, gets
                // follow-up instructions, plus an image note when the original ask had images.
                string system = LearningPrompts.WithRenderNote(card.SystemPrompt ?? SelectionAskSystemPrompt)
                    + L.T("\n\n这是接着之前的问答继续追问，请结合前面的对话内容回答，不必重复已经讲过的内容。")
                    + (withImages ? L.T("追问时不再附带原图，请以你先前的回答和对话内容为准；原图里看不到的内容如实说明。") : "");
                // The conversation is rebuilt from stored text: the original question and answer,
                // then earlier follow-ups, then the new question.
                var messages = new List<LlmClient.ChatTurn>
                {
                    new LlmClient.ChatTurn("user", card.UserContent ?? L.T("请解释。")),  // UserContent 可空 → 不让 "user" 带 null content
                    new LlmClient.ChatTurn("assistant", card.Body)
                };
                // 带上本条回复之前的追问轮次——否则每一问对模型都像第一次听说这张卡的内容
                foreach (var earlier in row.Replies)
                {
                    // Stops at the new reply, so later replies and the reply itself are not
                    // included.
                    if (ReferenceEquals(earlier, reply)) break;
                    // Earlier replies with a blank body are left out of the history.
                    if (string.IsNullOrWhiteSpace(earlier.Body)) continue;
                    messages.Add(new LlmClient.ChatTurn("user", earlier.Question));
                    messages.Add(new LlmClient.ChatTurn("assistant", earlier.Body));
                }
                messages.Add(new LlmClient.ChatTurn("user", question));
                // A placeholder is shown until the first throttled update replaces it.
                reply.Body = L.T("正在思考…");
                int lastTick = 0;
                // As in AskInlineAsync, the reply body is updated at most every 60 ms, with a
                // final assignment after the stream ends.
                await foreach (var piece in client.StreamConversationAsync(system, messages))
                {
                    sb.Append(piece);
                    int now = Environment.TickCount;
                    if (now - lastTick >= 60) { lastTick = now; reply.Body = sb.ToString(); }
                }
                reply.Body = sb.ToString();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                // The client is disposed and the busy flag cleared on every path, including
                // exceptions.
                client?.Dispose();
                row.IsBusy = false;
            }
            // An exception or an empty stream leaves an error message as the reply body, and it is
            // not saved.
            if (error != null || string.IsNullOrWhiteSpace(sb.ToString()))
            {
                reply.Body = L.F("出错了：{0}", error ?? L.T("AI 没有返回内容"));
                row.RefreshTables();
                return;
            }
            // 回答完整后把表格重新填齐。
            row.RefreshTables();
            if (Db == null) return;
            try
            {
                // The follow-up is stored under the original card's id as parent, with the same
                // book, page and system prompt. On a database error it stays unsaved and its Id is
                // left unset.
                reply.Id = Db.AddSavedCard(new SavedCard
                {
                    BookHash = row.Model.BookHash,
                    SourceLabel = L.T("追问"),
                    Page = row.Model.Page,
                    SystemPrompt = row.Model.SystemPrompt,
                    UserContent = question,
                    Body = reply.Body,
                    ParentId = row.Id,
                });
            }
            catch { }
        }

        private void HistoryDelete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SavedCardRow row || Db == null) return;
            // The database is captured so the undo action restores into the same database even if
            // Db changes later.
            var db = Db;                                     // 闭包捕获：撤销时用同一个库
            // The delete returns a backup that the undo action uses to restore the card.
            var backup = db.DeleteSavedCardUndoable(row.Id);
            // The row is removed locally and the timeline rebuilt, so it disappears without
            // reloading from the database.
            _history.Remove(row);
            RebuildTimeline();
            // Undo restores the card and reloads history. If the restore fails, it is logged and a
            // warning shown instead.
            Toast.Show(L.T("已删除这条问答"), ToastKind.Info, L.T("撤销"), () =>
            {
                try { db.RestoreSavedCard(backup); }
                catch (Exception ex) { Logger.Log("[学习面板] 撤销删除失败: " + ex.Message); Toast.Warning(L.T("撤销失败")); return; }
                ReloadHistory();
            });
        }

        private void HistoryFavorite_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SavedCardRow row || Db == null) return;
            row.IsFavorite = !row.IsFavorite;
            Db.SetSavedCardFavorite(row.Id, row.IsFavorite);
            // Only the favourites view changes membership when a favourite is toggled, so only
            // that view is rebuilt.
            if (_filter == NotebookFilter.Favorites) RebuildTimeline();
        }
    }
}
