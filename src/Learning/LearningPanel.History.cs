/*
 * Maintains the notebook timeline, which merges reading notes and saved AI question-and-answer
 * cards for the current book. The timeline can be filtered by kind, limited to a page or chapter
 * scope, and sorted by page or by recency. RebuildTimeline is the one place that refills the bound
 * _timeline collection from _readingNotes and _history; ReloadHistory re-reads _history from the
 * database and then rebuilds. Card buttons copy, delete with undo, mark as favorite, or open a
 * follow-up box. Pressing Enter there streams a new answer through AskFollowUpAsync and stores it
 * as a child card. Note actions are passed to the host through events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PdfAnnotator.Localization;
using PdfAnnotator.Notes;

namespace PdfAnnotator.Learning
{
    /// <summary>笔记区：想法 + 历史问答的时间线。</summary>
    public partial class LearningPanel
    {
        /// <summary>
        /// The value names match the Tag strings of the filter radio buttons: Filter_Click parses
        /// those tags and UpdateNotebookBar compares them by name.
        /// </summary>
        private enum NotebookFilter
        {
            All = 0,
            Notes = 1,
            Asks = 2,
            Favorites = 3
        }

        /// <summary>
        /// Chapter and Page narrow the timeline to a page range computed by ScopeRange; All applies
        /// no page limit.
        /// </summary>
        private enum NotebookScope
        {
            All = 0,
            Chapter = 1,
            Page = 2
        }

        // ==================================================================
        // 时间线
        // ==================================================================

        private readonly List<SavedCardRow> _history = new();
        /// <summary>
        /// Matches the 1-based page markers that CollectPageRangeTextAsync writes before each
        /// page's text, capturing the number.
        /// </summary>
        private static readonly Regex PageMarkerRx = new(@"【P(\d+)】");
        private List<ReadingNote> _readingNotes = new();
        private readonly ObservableCollection<object> _timeline = new();
        /// <summary>
        /// true orders by page and then by time; false orders newest first.
        /// </summary>
        private bool _sortByPage = true;
        /// <summary>
        /// The book hash the timeline was last built for. SetReadingData compares against it to
        /// decide whether history must be re-read.
        /// </summary>
        private string? _historyHash;
        private NotebookFilter _filter;
        private NotebookScope _scope;
        /// <summary>
        /// The range used in the last rebuild, kept so a page turn can skip rebuilding when the
        /// range stays the same.
        /// </summary>
        private (int From, int To)? _scopeRange;

        public event Action<ReadingNote>? NoteActivated;
        public event Action<ReadingNote>? NoteEditRequested;
        public event Action<ReadingNote>? NoteDeleteRequested;

        public bool IsNotebookVisible => NotebookView.IsVisible;

        private void InitNotebook()
        {
            TimelineList.ItemsSource = _timeline;
            // Clicking a page in the stats card jumps to the top of that page (y fraction 0).
            StatsCard.PageActivated += page => NavigateToPageRequested?.Invoke(page, 0);
            UpdateNotebookBar();
            RebuildTimeline();
        }

        public void SetReadingData(ReadingStats stats, IReadOnlyList<ReadingNote> notes)
        {
            StatsCard.SetStats(stats);
            _readingNotes = notes.ToList();
            // A different book means _history still holds the old book's cards, so history is
            // re-read, which also rebuilds the timeline. Otherwise only the timeline is rebuilt.
            if (CurrentBookProvider?.Invoke()?.FileHash != _historyHash)
            {
                ReloadHistory();
                return;
            }
            RebuildTimeline();
        }

        public void SetReadingStats(ReadingStats stats) => StatsCard.SetStats(stats);

        private void RebuildTimeline()
        {
            _historyHash = CurrentBookProvider?.Invoke()?.FileHash;
            var items = new List<(int Page, DateTime Time, object Item)>();
            // Notes appear under All and Notes. The Favorites filter shows only favorited question
            // cards and never notes.
            if (_filter is NotebookFilter.All or NotebookFilter.Notes)
                items.AddRange(_readingNotes.Select(n => (n.Page, n.CreatedAt, (object)new NoteRow(n))));
            if (_filter is NotebookFilter.All or NotebookFilter.Asks or NotebookFilter.Favorites)
                items.AddRange(_history
                    .Where(h => _filter != NotebookFilter.Favorites || h.IsFavorite)
                    .Select(h => (h.Page, h.CreatedAt, (object)h)));

            // Items outside the scope range are removed, with both ends inclusive: a chapter range
            // (10, 19) keeps pages 10 and 19.
            _scopeRange = ScopeRange();
            if (_scopeRange is { } range)
                items.RemoveAll(i => i.Page < range.From || i.Page > range.To);
            UpdateScopeButton();

            // Page sort breaks ties by creation time, oldest first, so notes and answers on the
            // same page appear in the order they were made.
            var ordered = _sortByPage
                ? items.OrderBy(i => i.Page).ThenBy(i => i.Time)
                : items.OrderByDescending(i => i.Time);
            _timeline.Clear();
            foreach (var item in ordered) _timeline.Add(item.Item);

            NotebookEmptyHint.Visibility = _timeline.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // An empty scoped list gets the page or chapter hint whatever the filter is. Otherwise
            // the hint depends on the filter.
            NotebookEmptyHint.Text = _scopeRange.HasValue
                ? (_scope == NotebookScope.Page ? Loc.T("本页暂无记录。") : Loc.T("本章暂无记录。"))
                : _filter switch
                {
                    NotebookFilter.Notes => Loc.T("暂无想法。选中文字或框选区域后点击「写想法」即可记录。"),
                    NotebookFilter.Asks => Loc.T("暂无问答。问 AI 的回答将自动保存在此处。"),
                    NotebookFilter.Favorites => Loc.T("暂无收藏。可在问答卡片下方点击「收藏」。"),
                    _ => Loc.T("选中文字或框选区域后可「写想法」或「问 AI」，内容将按页码汇总在此处。")
                };
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            // Ignores senders whose Tag is not a string that parses as a NotebookFilter.
            if ((sender as FrameworkElement)?.Tag is not string tag || !Enum.TryParse<NotebookFilter>(tag, out var filter)) return;
            _filter = filter;
            UpdateNotebookBar();
            RebuildTimeline();
        }

        /// <summary>当前范围对应的页码区间；「全文」为 null。</summary>
        private (int From, int To)? ScopeRange()
        {
            // Returns null (no page limit) for the All scope or when no page count is known. The
            // current page is clamped into range. Chapter scope uses the bounds from ChapterAt
            // only when it finds a titled chapter; otherwise it yields just the current page, like
            // Page scope.
            if (_scope == NotebookScope.All) return null;
            int pageCount = CurrentBookProvider?.Invoke()?.PageCount ?? 0;
            if (pageCount <= 0) return null;
            int page = Math.Clamp(CurrentPageProvider?.Invoke() ?? 0, 0, pageCount - 1);
            if (_scope == NotebookScope.Chapter
                && AskAiComposer.ChapterAt(OutlineProvider?.Invoke(), pageCount, page) is { } chapter
                && chapter.Item1 != null)
                return (chapter.Item2, chapter.Item3);
            return (page, page);
        }

        private void UpdateScopeButton()
        {
            if (ScopeButtonText == null) return;
            ScopeButtonText.Text = _scope switch
            {
                NotebookScope.Chapter => Loc.T("本章"),
                NotebookScope.Page => Loc.T("本页"),
                _ => Loc.T("全文")
            };
        }

        private void ScopeButton_Click(object sender, RoutedEventArgs e)
        {
            int pageCount = CurrentBookProvider?.Invoke()?.PageCount ?? 0;
            // Math.Max keeps the clamp's upper bound at 0 when no book is open, because Math.Clamp
            // throws when its maximum is below its minimum.
            int page = Math.Clamp(CurrentPageProvider?.Invoke() ?? 0, 0, Math.Max(0, pageCount - 1));
            (string?, int, int)? chapter = pageCount <= 0
                ? null
                : AskAiComposer.ChapterAt(OutlineProvider?.Invoke(), pageCount, page);
            var menu = new ContextMenu { PlacementTarget = ScopeButton, Placement = PlacementMode.Bottom };

            // Each item is checkable, with the current scope shown as checked; clicking an item
            // applies that scope and rebuilds the timeline.
            void AddItem(string header, string hint, NotebookScope scope, bool enabled = true)
            {
                var item = new MenuItem
                {
                    Header = header,
                    InputGestureText = hint,
                    IsCheckable = true,
                    IsChecked = _scope == scope,
                    IsEnabled = enabled
                };
                item.Click += (_, _) => SetNotebookScope(scope);
                menu.Items.Add(item);
            }

            // The page item shows the 1-based page number and is disabled when there is no page
            // count.
            AddItem(Loc.T("本页"), pageCount > 0 ? Loc.F("第 {0} 页", page + 1) : string.Empty, NotebookScope.Page, pageCount > 0);
            // Chapter titles longer than 12 characters are cut to 12 plus an ellipsis. Without a
            // titled chapter, the item is disabled.
            if (chapter?.Item1 is { } title)
                AddItem(Loc.T("本章"), title.Length > 12 ? title.Substring(0, 12) + "…" : title, NotebookScope.Chapter);
            else
                AddItem(Loc.T("本章"), Loc.T("没有大纲"), NotebookScope.Chapter, false);
            AddItem(Loc.T("全文"), string.Empty, NotebookScope.All);
            menu.IsOpen = true;
        }

        private void SetNotebookScope(NotebookScope scope)
        {
            _scope = scope;
            RebuildTimeline();
        }

        /// <summary>翻页后范围变了才重建时间线。</summary>
        public void OnReadingPageChanged()
        {
            // Page turns matter only for a scoped notebook that is visible. A rebuild happens only
            // when the range changes: moving from page 12 to 13 inside a chapter spanning 10 to 19
            // keeps the same range.
            if (_scope == NotebookScope.All || !NotebookView.IsVisible) return;
            if (ScopeRange() != _scopeRange) RebuildTimeline();
        }

        /// <summary>切到笔记，只看本页的问答。</summary>
        public void ShowPageAsks()
        {
            SetActiveTab(PanelView.Notebook);
            _filter = NotebookFilter.Asks;
            _scope = NotebookScope.Page;
            UpdateNotebookBar();
            // Re-reads history instead of only rebuilding, so answers saved while the notebook was
            // hidden appear.
            ReloadHistory();
        }

        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            _sortByPage = !_sortByPage;
            UpdateNotebookBar();
            RebuildTimeline();
        }

        private void UpdateNotebookBar()
        {
            // A radio button is checked when its Tag equals the filter's enum name.
            foreach (var rb in FilterBar.Children.OfType<RadioButton>())
                rb.IsChecked = rb.Tag as string == _filter.ToString();
            SortButton.Content = _sortByPage ? Loc.T("按页码") : Loc.T("最近");
        }

        private void CardPage_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is SavedCardRow row)
                NavigateToPageRequested?.Invoke(row.Page, 0);
        }

        // ---- 想法卡片 ----

        private static ReadingNote? NoteOf(object sender) =>
            ((sender as FrameworkElement)?.Tag as NoteRow)?.Source;

        private void NoteCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (NoteOf(sender) is { } note) NoteActivated?.Invoke(note);
        }

        private void NoteEdit_Click(object sender, RoutedEventArgs e)
        {
            if (NoteOf(sender) is { } note) NoteEditRequested?.Invoke(note);
        }

        private void NoteDelete_Click(object sender, RoutedEventArgs e)
        {
            if (NoteOf(sender) is { } note) NoteDeleteRequested?.Invoke(note);
        }

        private void NoteCopy_Click(object sender, RoutedEventArgs e)
        {
            if (NoteOf(sender) is not { } note) return;
            // Region notes copy their quote-or-label as is, while text notes wrap the quote in
            // corner brackets. The note text is added only when it is not blank, and a 1-based
            // page line ends the copy.
            ClipboardHelper.TrySetText((note.IsRegion ? note.QuoteOrLabel : "「" + note.Quote + "」")
                + (string.IsNullOrWhiteSpace(note.Note) ? "" : Environment.NewLine + note.Note)
                + Environment.NewLine + Loc.F("—— 第 {0} 页", note.Page + 1));
        }

        // ==================================================================
        // 历史问答
        // ==================================================================

        /// <summary>按当前书重新读入历史问答。</summary>
        public void ReloadHistory()
        {
            // Cards are read for the current book hash (null when no book is open), passing 200 to
            // GetSavedCards, and each card's replies are loaded with it. Without a database the
            // list stays empty.
            _history.Clear();
            var hash = CurrentBookProvider?.Invoke()?.FileHash;
            if (Db != null)
            {
                foreach (var c in Db.GetSavedCards(hash, 200))
                    _history.Add(new SavedCardRow(c, Db.GetSavedCardReplies(c.Id)));
            }
            RebuildTimeline();
        }

        private void HistoryCopy_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SavedCardRow row || string.IsNullOrEmpty(row.Body)) return;
            // Copies the whole thread as markdown; a false result is reported as the clipboard
            // being held by another program.
            if (MarkdownCopy.CopyMarkdown(row.ThreadMarkdown))
                Toast.Success(Loc.T("已复制"));
            else
                Toast.Warning(Loc.T("复制失败，剪贴板被其他程序占用"));
        }

        /// <summary>历史回答里的表格「复制整个表」。</summary>
        private void HistoryCopyTables_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is SavedCardRow row)
                MarkdownRenderer.CopyTablesToClipboard(MarkdownRenderer.ExtractTables(row.ThreadMarkdown));
        }

        // ---- 追问（问答记录可以一轮接一轮问下去）----

        /// <summary>打开 / 收起追问输入框。</summary>
        private void HistoryAsk_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SavedCardRow row) return;
            row.IsAskOpen = !row.IsAskOpen;
        }

        /// <summary>输入框一出现就把焦点给它——打开之后直接能打字，不用再点一下。</summary>
        private void HistoryAskBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus is posted through the dispatcher at Input priority, so it runs after the
            // visibility change has been processed.
            if (sender is TextBox box && box.IsVisible)
                box.Dispatcher.BeginInvoke(new Action(() => box.Focus()),
                    System.Windows.Threading.DispatcherPriority.Input);
        }

        private void HistoryAskBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox box || box.DataContext is not SavedCardRow row) return;
            // Escape closes the box. Enter while an answer is still streaming is ignored and left
            // unhandled.
            if (e.Key == Key.Escape) { row.IsAskOpen = false; e.Handled = true; return; }
            if (e.Key != Key.Enter || row.IsBusy) return;
            // Enter 发送
            e.Handled = true;
            var q = box.Text.Trim();
            // Enter on a blank box is consumed without sending anything.
            if (q.Length == 0) return;
            box.Text = string.Empty;
            // The box is cleared before the call. AskFollowUpAsync sets IsBusy before its first
            // await, so another Enter during streaming is ignored.
            _ = AskFollowUpAsync(row, q);
        }

        private async Task AskFollowUpAsync(SavedCardRow row, string question)
        {
            // The reply row is added at once so the question shows while the answer streams in.
            // IsBusy stays set until the finally block.
            var reply = new FollowUpRow(question);
            row.Replies.Add(reply);
            row.IsBusy = true;
            string? error = null;
            LlmClient? client = null;
            var sb = new StringBuilder();
            try
            {
                if (!EnsureConfigured()) throw new InvalidOperationException(NotConfiguredMessage);
                client = LlmClient.ForFeature(Settings, "tutor");
                if (client == null) throw new InvalidOperationException(NotConfiguredMessage);
                var model = row.Model;
                // A region question is recognised from the image note that BuildAskTurnText wrote
                // into the stored user content. Images are not resent, so the prompt then tells
                // the model to rely on its earlier answer.
                bool regionAsk = Loc.Has(model.UserContent, "附图为框选区域截图");
                var systemPrompt = LearningPrompts.WithRenderNote(model.SystemPrompt ?? SelectionAskSystemPrompt)
                    + Loc.T("\n\n这是接着之前的问答继续追问，请结合前面的对话内容回答，不必重复已经讲过的内容。")
                    + (regionAsk ? Loc.T("追问时不再附带原图，请以你先前的回答和对话内容为准；原图里看不到的内容如实说明。") : "");
                // 原对话 + 这次之前的追问
                var turns = new List<LlmClient.ChatTurn>
                {
                    new("user", model.UserContent ?? Loc.T("请解释。")),
                    new("assistant", model.Body)
                };
                // Rebuilds the conversation: the root exchange, then each earlier follow-up whose
                // body is not blank, stopping at the reply being answered.
                foreach (var r in row.Replies)
                {
                    if (ReferenceEquals(r, reply)) break;
                    if (!string.IsNullOrWhiteSpace(r.Body))
                    {
                        turns.Add(new("user", r.Question));
                        turns.Add(new("assistant", r.Body));
                    }
                }
                turns.Add(new("user", question));
                // A placeholder shows until the first throttled update replaces it.
                reply.Body = Loc.T("正在思考");
                int lastTick = 0;
                // Uses CancellationToken.None, so nothing here can cancel a follow-up. Updates are
                // throttled to about every 60 ms, as in AskInlineAsync.
                await foreach (var delta in client.StreamConversationAsync(systemPrompt, turns, CancellationToken.None))
                {
                    sb.Append(delta);
                    int now = Environment.TickCount;
                    if (now - lastTick >= 60)
                    {
                        lastTick = now;
                        reply.Body = sb.ToString();
                    }
                }
                reply.Body = sb.ToString();
            }
            catch (Exception ex) { error = ex.Message; }
            finally
            {
                client?.Dispose();
                row.IsBusy = false;
            }
            // A failure or an empty answer replaces the body with an error message, and the reply
            // is not saved.
            if (error != null || string.IsNullOrWhiteSpace(sb.ToString()))
            {
                reply.Body = Loc.F("出错了：{0}", error ?? Loc.T("AI 未返回内容"));
                row.RefreshTables();
                return;
            }
            row.RefreshTables();
            // Only a successful answer is stored, as a child of the thread's root card, using the
            // root's book, page and system prompt. The returned id goes on the reply; a failing
            // insert leaves it unset.
            if (Db == null) return;
            try
            {
                reply.Id = Db.AddSavedCard(new SavedCard
                {
                    BookHash = row.Model.BookHash,
                    SourceLabel = Loc.T("追问"),
                    Page = row.Model.Page,
                    SystemPrompt = row.Model.SystemPrompt,
                    UserContent = question,
                    Body = reply.Body,
                    ParentId = row.Id
                });
            }
            catch { }
        }

        private void HistoryDelete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SavedCardRow row || Db == null) return;
            // The database is captured in a local, so the undo callback restores into the same
            // instance even if Db changes later.
            var db = Db;
            // DeleteSavedCardUndoable returns the backup that RestoreSavedCard takes. The row
            // leaves the list at once, and undo within the 8-second toast restores it and re-reads
            // history.
            var backup = db.DeleteSavedCardUndoable(row.Id);
            _history.Remove(row);
            RebuildTimeline();
            Toast.Show(Loc.T("已删除这条问答"), ToastKind.Info,
                Loc.T("撤销"), () =>
                {
                    try { db.RestoreSavedCard(backup); }
                    catch (Exception ex)
                    {
                        Logger.Log("[学习面板] 撤销删除失败: " + ex.Message);
                        Toast.Warning(Loc.T("撤销失败"));
                        return;
                    }
                    ReloadHistory();
                }, durationMs: 8000);
        }

        private void HistoryFavorite_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SavedCardRow row || Db == null) return;
            // The row is toggled before saving. Only the Favorites view needs a rebuild, to drop a
            // card that is no longer a favorite.
            row.IsFavorite = !row.IsFavorite;
            Db.SetSavedCardFavorite(row.Id, row.IsFavorite);
            if (_filter == NotebookFilter.Favorites) RebuildTimeline();
        }
    }
}
