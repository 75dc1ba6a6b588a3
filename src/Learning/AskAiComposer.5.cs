/*
 * Runs the floating "Ask AI" chat card's everyday behaviour: renaming conversations in place,
 * building popup menus, showing quick-start prompt chips, giving each question/answer pair copy
 * and delete buttons with undo, taking in attachments, and the open, minimize and restore
 * animations. Selections, images and page numbers pile up in the pending lists until a send. Chip
 * clicks resolve a page range, load those pages through `_loads`, then call `Send`. Answers are
 * registered as `TurnView`s in `_turnViews`, and the last one counts as the generating turn while
 * `_cts` is set. Opening, minimizing and restoring share the `CardAnim`/`CardScale` transforms,
 * which must be cleared of animations before they are set directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// 「问 AI」独立浮动面板：选中文本 → 工具条「问 AI」按钮 → 从点击处弹出来的连续聊天面板。
    /// 既能基于划词提问（可追问、可挂多段），也能在没有选区时直接问整本书。
    /// </summary>
    public partial class AskAiComposer : UserControl
    {
        /// <summary>
        /// Each time this row's rename box becomes visible, it gets focus and selects all its text.
        /// The call is queued at Input priority so it runs after the visibility change has gone
        /// through layout, not in the middle of it.
        /// </summary>
        private void HistoryRenameBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox box) return;
            box.IsVisibleChanged += (_, _) =>
            {
                if (!box.IsVisible) return;
                box.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    box.Focus();
                    box.SelectAll();
                }));
            };
        }

        /// <summary>
        /// Enter saves and Escape cancels. Both set Handled so the key goes no further. Senders
        /// whose DataContext is not a HistoryRow are ignored.
        /// </summary>
        private void HistoryRenameBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as HistoryRow;
            if (row == null) return;
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                EndRename(row, save: true);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                EndRename(row, save: false);
            }
        }

        /// <summary>
        /// Clicking away saves the edit. The IsEditing check skips the focus loss that follows
        /// Enter or Escape, because EndRename has already cleared the flag by then.
        /// </summary>
        private void HistoryRenameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as HistoryRow;
            if (row != null && row.IsEditing) EndRename(row, save: true);
        }

        /// <summary>结束一个对话的就地改名：save 时把非空且不同于显示标题的输入落库为自定义标题（重开抽屉可见的持久反馈）。</summary>
        private void EndRename(HistoryRow row, bool save)
        {
            // This guard lets the key path and the focus path both call EndRename safely; only the
            // first call does any work.
            if (!row.IsEditing) return;
            row.IsEditing = false;
            _editingRow = null;
            // The editing state is cleared before these checks. So a cancel, an empty input or an
            // unchanged title still closes the box, but it also returns before either history
            // reload runs.
            var title = row.EditText.Trim();
            if (!save || title.Length == 0 || title == row.Title) return;
            try
            {
                var c = row.Card;
                // Rebuilds the default title from a SavedCard that holds only the question fields.
                // If the user types exactly that default, null is stored, which clears the custom
                // title instead of pinning the default text.
                var q = HistoryTitle(new SavedCard { Question = c.Question, UserContent = c.UserContent, SourceLabel = c.SourceLabel });
                // 输入等于默认标题 = 退回「用第一问导出」
                HistoryDb?.SetSavedCardTitle(c.Id, title == q ? null : title);
            }
            catch (Exception ex) { Logger.Log($"[问 AI 面板] 重命名失败: {ex.Message}"); }
            // The reload is queued on the dispatcher, and the host panel's own history list is
            // refreshed too, so both views show the new title.
            Dispatcher.BeginInvoke(new Action(ReloadHistory));
            PanelProvider?.Invoke()?.ReloadHistory();
        }

        /// <summary>从指定一侧打开带自定义菜单模板的菜单。</summary>
        private static void ShowMenu(ContextMenu menu, UIElement target, PlacementMode mode)
        {
            // Only Bottom placement gets fixed offsets: 150 to the left and 2 down. Other modes
            // keep whatever offsets the menu already had.
            menu.PlacementTarget = target;
            menu.Placement = mode;
            if (mode == PlacementMode.Bottom) { menu.HorizontalOffset = -150; menu.VerticalOffset = 2; }
            menu.IsOpen = true;
        }

        /// <summary>菜单项模板：小图标列 + 文字 + 右侧可选说明文字。</summary>
        private MenuItem MenuAction(string header, string iconKey, string gesture, Action action, bool danger = false)
        {
            // A null gesture becomes an empty string, and a null iconKey means no icon. Danger
            // items bind both the icon stroke and the text colour through SetResourceReference, so
            // they follow later changes to the DangerColor resource.
            var item = new MenuItem { Header = header, InputGestureText = gesture ?? string.Empty };
            if (iconKey != null)
            {
                var icon = new Path { Style = (Style)FindResource("MenuIcon"), Data = (Geometry)FindResource(iconKey) };
                if (danger) icon.SetResourceReference(Shape.StrokeProperty, "DangerColor");
                item.Icon = icon;
            }
            if (danger) item.SetResourceReference(Control.ForegroundProperty, "DangerColor");
            if (action != null) item.Click += (_, _) => action();
            return item;
        }

        /// <summary>原位可编辑输入框：菜单「重命名」专用（随抽屉可能重建，所以现造现弹）。</summary>
        private TextBox BuildRenameBox(string text, Action<string> commit, Action finish)
        {
            // The local `done` flag makes `finish` run exactly once, whether Enter, Escape or
            // focus loss comes first. Focus loss calls `finish` without `commit`, so clicking away
            // drops the edit. The history row rename above saves on focus loss instead.
            var box = new TextBox
            {
                Text = text,
                Style = (Style)FindResource("SidebarRenameBox"),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var done = false;
            box.PreviewKeyDown += (_, e) =>
            {
                // Escape puts the original text back and then falls into the same commit path.
                // There v equals text, so commit is skipped and only finish runs. Any key other
                // than Enter or Escape returns here.
                if (e.Key == Key.Escape) { e.Handled = true; box.Text = text; } // 还原后的提交 = 不改
                else if (e.Key != Key.Enter) return;
                else e.Handled = true;
                if (done) return;
                done = true;
                var v = box.Text.Trim();
                // Commits only a trimmed, non-empty value that differs from the starting text. For
                // example, "  Notes " over "Notes" is not committed.
                if (v.Length > 0 && v != text) commit(v);
                finish();
            };
            box.LostKeyboardFocus += (_, _) => { if (!done) { done = true; finish(); } };
            // Focus is queued after Loaded because the box is built fresh and has only just
            // entered the visual tree.
            box.Loaded += (_, _) => box.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                box.Focus();
                box.SelectAll();
            }));
            return box;
        }

        // ============= 首屏一键开聊：问本页 / 问全文 / 问本章 =============

        private sealed class QuickPrompt
        {
            /// <summary>
            /// An immutable pair of prompt text and the page scope to attach before sending it.
            /// </summary>
            public string Text { get; }
            public QuickScope Scope { get; }
            public QuickPrompt(string text, QuickScope scope) { Text = text; Scope = scope; }
        }

        /// <summary>首屏开聊要附带的范围（None = 不附带）。</summary>
        private enum QuickScope { None, Page, All, Chapter }

        /// <summary>把话头配置的每一行解成 (问句, 范围)：标了本页/本章的按对应范围，标了其它范围的按全文，没标的不附带。</summary>
        private static List<QuickPrompt> ParseQuickPrompts(string key)
        {
            // The configured text is split on '\n', and each line is trimmed, which also strips a
            // trailing '\r'. Blank lines are skipped. A line that QuickLineRx does not match is
            // kept whole with scope None. For a matched line, the tag is compared lower-cased:
            // "Page" and "page" give Page, "chapter" gives Chapter, and any other matched tag
            // gives All.
            var list = new List<QuickPrompt>();
            foreach (var raw in LearningPrompts.Get(key).Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                var m = QuickLineRx.Match(line);
                if (!m.Success) { list.Add(new QuickPrompt(line, QuickScope.None)); continue; }
                var scope = m.Groups[1].Value.ToLowerInvariant() switch
                {
                    "本页" or "page" => QuickScope.Page,
                    "本章" or "chapter" => QuickScope.Chapter,
                    _ => QuickScope.All
                };
                list.Add(new QuickPrompt(m.Groups[2].Value.Trim(), scope));
            }
            return list;
        }

        /// <summary>重建首屏话头：附了材料显示 quickselection（只问选中内容），没附材料且有书时显示 quickpanel（问全文）；
        /// 已有消息或还有正在加载的项时不显示。</summary>
        private void UpdateStarters()
        {
            // Chips are rebuilt from scratch on every call. They are hidden as soon as the chat
            // has messages or any page load is still pending.
            if (StarterChips == null) return;
            StarterChips.Children.Clear();
            if (MessagesPanel.Children.Count > 0 || _loads.Count > 0) { StarterChips.Visibility = Visibility.Collapsed; return; }
            // Pending files do not count as attachments here, but they do block the whole-book
            // chips. Files alone therefore give no chips and a collapsed strip.
            bool hasAttach = _pendingTexts.Count > 0 || _pendingImages.Count > 0;
            bool canPanel = !hasAttach && _pendingFiles.Count == 0 && CurrentPageCount() > 0;

            if (hasAttach)
            {
                foreach (var q in ParseQuickPrompts("quickselection")) AddQuickChip(q);
                AddCompanionStarters();
                // Queued at Loaded priority so the new chips have been laid out and IsVisible is
                // meaningful. The tip anchors to the last Button, which is the last chip
                // AddCompanionStarters adds after the quick chips.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    // 一次性提示挂在最后一个话头上
                    var lastChip = StarterChips.Children.OfType<Button>().LastOrDefault();
                    if (lastChip != null && lastChip.IsVisible)
                        OneTimeTip.Show("companion", lastChip, Localization.Loc.T("最后三个是陪读话头：AI 陪你读、聊背景和不同读法，只谈到你读到的页，不剧透。"), PlacementMode.Bottom);
                }));
            }
            else if (canPanel)
            {
                foreach (var q in ParseQuickPrompts("quickpanel")) AddQuickChip(q);
            }
            // Collapsed when nothing was added, for example when every scoped prompt failed to
            // resolve.
            StarterChips.Visibility = StarterChips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns 0 when the panel, the book provider or the book is missing, which turns off
        /// every page-based feature.
        /// </summary>
        private int CurrentPageCount() => PanelProvider?.Invoke()?.CurrentBookProvider?.Invoke()?.PageCount ?? 0;

        /// <summary>
        /// A scoped prompt whose range cannot be resolved gets no chip at all. An example is a
        /// chapter prompt while the current page lies outside every chapter. The tooltip says which
        /// pages will be attached; unscoped chips get no tooltip.
        /// </summary>
        private void AddQuickChip(QuickPrompt q)
        {
            string preamble = null;
            if (q.Scope != QuickScope.None)
            {
                var range = ResolveScope(q.Scope);
                if (range?.Label == null) return;
                string where = range.Value.Label;
                preamble = Localization.Loc.F("先附上{0}的文字，再问：{1}", where, q.Text);
            }
            var b = NewStarterChip(q.Text, preamble);
            b.Click += (_, _) => UseQuickPrompt(q);
            StarterChips.Children.Add(b);
        }

        /// <summary>
        /// Focusable is false so that clicking a chip does not take keyboard focus.
        /// </summary>
        private Button NewStarterChip(string label, string tip)
        {
            var b = new Button
            {
                Content = label,
                Style = (Style)FindResource("LearnSecondaryButton"),
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(0, 0, 6, 6),
                FontSize = (double)FindResource("FontSizeCaption"),
                Focusable = false,
                ToolTip = tip
            };
            return b;
        }

        /// <summary>把话头的范围解成 (首页, 末页, 标签)；本章要求当前页确实落在某章内。不改阅读位置。</summary>
        private (int From, int To, string Label)? ResolveScope(QuickScope scope)
        {
            // The current page is 0-based and clamped to the book, while labels are 1-based. For
            // example, with 200 pages and a provider value of 250, current becomes 199 and the
            // label reads page 200. A missing provider counts as page 0.
            var panel = PanelProvider?.Invoke();
            int pageCount = CurrentPageCount();
            if (panel == null || pageCount <= 0) return null;
            int current = Math.Clamp(panel.CurrentPageProvider?.Invoke() ?? 0, 0, pageCount - 1);
            switch (scope)
            {
                case QuickScope.Page:
                    return (current, current, Localization.Loc.F("第 {0} 页", current + 1));
                case QuickScope.All:
                    return (0, pageCount - 1, Localization.Loc.F("全文（{0} 页）", pageCount));
                case QuickScope.Chapter:
                    // Takes the last range at the level ChapterLevel chooses that contains the
                    // current page. When ranges overlap, the later one wins. Titles are cut to 24
                    // characters for the label.
                    var ranges = BuildChapterRanges(panel.OutlineProvider?.Invoke(), pageCount);
                    int level = ChapterLevel(ranges);
                    var chapter = ranges.LastOrDefault(c => c.Depth == level && c.From <= current && current <= c.To);
                    if (chapter == null) return null;
                    return (chapter.From, chapter.To, $"§ {Shorten(chapter.Title, 24)}（{PagesText(chapter)}）");
            }
            return null;
        }

        /// <summary>
        /// Ignored while an answer is generating or page loads are pending. The scope is resolved
        /// again at click time because the reading page may have moved since the chip was built.
        /// </summary>
        private async void UseQuickPrompt(QuickPrompt q)
        {
            if (_cts != null || _loads.Count > 0) return; // 生成中或还有加载未完成
            if (q.Scope != QuickScope.None)
            {
                var range = ResolveScope(q.Scope);
                if (range?.Label == null) return;
                // 拿不到材料就保持现状（输入框、开关都不动）
                if (!await LoadPagesAsync(range.Value.From, range.Value.To, true, false, range.Value.Label)) return;
            }
            // 话头挂在输入框已有文字前面
            var typed = QuestionBox.Text.Trim();
            // The prompt goes in front of anything already typed. For example, "Summarize" plus
            // typed "briefly" becomes "Summarize\nbriefly", and Send then sends it.
            QuestionBox.Text = typed.Length > 0 ? q.Text + "\n" + typed : q.Text;
            Send();
        }

        // ============= 每一轮的操作（复制 / 删除）=============

        /// <summary>把一轮的两个气泡记下来，供它们成对地接复制按钮和删除按钮。</summary>
        private void RegisterTurnView(Border answerBubble, Button copy, Button delete, TextBlock usage)
        {
            // Pairs this answer bubble with the turn and user bubble stashed in `_pendingTurn`.
            // The stash is then cleared so the next answer cannot reuse it. If nothing was
            // stashed, the view has only an answer bubble and no turn.
            var view = new TurnView
            {
                Turn = _pendingTurn?.Item1,
                UserBubble = _pendingTurn?.Item2,
                AnswerBubble = answerBubble,
                Copy = copy,
                Delete = delete,
                Usage = usage
            };
            _pendingTurn = null;
            _turnViews.Add(view);
            // One local handler is attached to enter and leave on both bubbles, so hovering either
            // one shows the pair's buttons.
            void SyncHover(object sender, MouseEventArgs e) => SyncTurnActions(view);
            answerBubble.MouseEnter += SyncHover;
            answerBubble.MouseLeave += SyncHover;
            if (view.UserBubble != null)
            {
                view.UserBubble.MouseEnter += SyncHover;
                view.UserBubble.MouseLeave += SyncHover;
            }
            delete.Click += (_, _) => DeleteTurn(view);
        }

        /// <summary>这一轮是不是正在生成的那轮。</summary>
        private bool IsGenerating(TurnView view) => _cts != null && ReferenceEquals(view, _turnViews.LastOrDefault());

        /// <summary>一轮的两颗按钮都只在这一轮悬停时露出。</summary>
        private void SyncTurnActions(TurnView view)
        {
            // Copy appears only once its Tag holds the answer text as a string. Delete stays
            // hidden on the turn that is still generating.
            bool hovered = view.AnswerBubble.IsMouseOver || (view.UserBubble?.IsMouseOver ?? false);
            view.Copy.Visibility = hovered && view.Copy.Tag is string ? Visibility.Visible : Visibility.Collapsed;
            view.Delete.Visibility = hovered && !IsGenerating(view) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>对话级操作变了（生成开始/结束、一轮被删）时重算每一轮的露出状态。</summary>
        private void RefreshTurnActions()
        {
            // Used when the generating state changes, because IsGenerating depends on `_cts` and
            // on the last view, not on the mouse.
            foreach (var view in _turnViews) SyncTurnActions(view);
        }

        /// <summary>
        /// The generating turn cannot be deleted. A turn saved to the database is deleted there
        /// first. If that fails, the method warns and returns before touching the UI, so screen and
        /// storage stay in step. An unsaved turn is removed from the UI only.
        /// </summary>
        private void DeleteTurn(TurnView view)
        {
            if (IsGenerating(view)) return;
            var panel = PanelProvider?.Invoke();
            var db = panel?.Db;
            LearningDatabase.DeletedConversation backup = null;
            long root = 0;
            long? newActiveId = null;
            var removedSavedId = view.Turn?.SavedId;
            if (removedSavedId is long removedId && db != null)
            {
                try
                {
                    (backup, root, newActiveId) = db.DeleteTurnUndoable(removedId);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[问 AI 面板] 删除一轮失败: {ex.Message}");
                    Toast.Warning(Localization.Loc.T("删除失败"));
                    return;
                }
            }
            if (view.UserBubble != null) MessagesPanel.Children.Remove(view.UserBubble);
            MessagesPanel.Children.Remove(view.AnswerBubble);
            _usageLabels.Remove(view.Usage);
            _turnViews.Remove(view);
            if (view.Turn != null) _turns.Remove(view.Turn);
            // 删的是正在看的对话里的一轮：改指向删除后的对话
            if (backup != null && _loadedConversationId == root) _loadedConversationId = newActiveId;
            // Removing the last turn resets the panel the same way the new-chat button does.
            if (_turnViews.Count == 0)
            {
                NewChatButton_Click(this, new RoutedEventArgs());
            }
            else if (_maximized)
            {
                ReloadHistory(); // 对话级的改动：历史抽屉的摘要行跟着刷新
            }
            panel?.ReloadHistory();
            // Undo is offered only when a database deletion produced a backup.
            if (backup == null || db == null) return;
            // 删一轮可撤销：toast 上给撤销按钮
            var showingAfter = _loadedConversationId;
            Toast.Show(Localization.Loc.T("已删除这一轮"), ToastKind.Info, Localization.Loc.T("撤销"), () =>
            {
                // 用户删完这一轮又手动看了别的对话/开了新聊天：那是新动作，不能被撤销抢回来
                if (_loadedConversationId != showingAfter) return;
                // When the conversation shown after deletion has an id other than root, undo
                // deletes that conversation (undoably) and copies its turns as markdown; clipboard
                // failures are ignored. The second toast can reverse both steps: it restores that
                // conversation and the turn, then reloads root.
                if (_loadedConversationId is long cur && cur != root)
                {
                    var tail = db.DeleteConversationUndoable(cur);
                    try { Clipboard.SetText(FormatConversationMarkdown(_turns)); } catch { }
                    Toast.Info(Localization.Loc.T("已撤销，原对话不保留，markdown 已复制"), 12000,
                        Localization.Loc.T("用新对话的撤销恢复"), () =>
                        {
                            db.UndoDeleteConversation(tail);
                            backup.Undo();
                            StarterChips.Visibility = Visibility.Visible;
                            LoadHistoryConversation(root);
                        });
                }
                else
                {
                    backup.Undo();
                }
            }, 8000);
        }

        /// <summary>
        /// Looked up on every use rather than stored, with null checks at each step. An unset
        /// provider acts like having no book.
        /// </summary>
        public Func<LearningPanel> PanelProvider { get; set; }

        public Func<int, Task<byte[]>> PageImageProvider { get; set; }

        public event EventHandler Closed;

        public event Action<bool> WaitingChanged;

        /// <summary>
        /// Minimizing only collapses Card, so a minimized panel still counts as open.
        /// </summary>
        public bool IsOpen => Visibility == Visibility.Visible;

        /// <summary>
        /// Kept in the order answers were registered. IsGenerating treats the last entry as the
        /// turn being generated.
        /// </summary>
        private readonly List<TurnView> _turnViews = new List<TurnView>();
        private readonly List<AskTurn> _turns = new List<AskTurn>();
        /// <summary>
        /// Holds trimmed, de-duplicated selection texts waiting for the next send.
        /// </summary>
        private readonly List<string> _pendingTexts = new List<string>();
        private readonly List<AskImage> _pendingImages = new List<AskImage>();
        private readonly List<AskFile> _pendingFiles = new List<AskFile>();
        /// <summary>
        /// Page numbers the pending material came from. Being a set, a page is recorded once.
        /// </summary>
        private readonly HashSet<int> _pendingPages = new HashSet<int>();
        private readonly List<TextBlock> _usageLabels = new List<TextBlock>();
        /// <summary>
        /// Page loads still running. Each has a cancellation source, and starter chips and quick
        /// prompts stay blocked until the list is empty.
        /// </summary>
        private readonly List<PendingLoad> _loads = new List<PendingLoad>();
        private int _mentionStart = -1;

        /// <summary>
        /// Bubble widths are recomputed only when the message area's width changes, not its height.
        /// Command preview handlers on QuestionBox let it see commands before they run.
        /// </summary>
        public AskAiComposer()
        {
            InitializeComponent();
            SizeChanged += (_, _) => UpdateCardSize();
            MessagesScroll.SizeChanged += (_, e) =>
            {
                if (e.WidthChanged) UpdateBubbleWidths();
            };
            CommandManager.AddPreviewExecutedHandler(QuestionBox, QuestionBox_PreviewExecuted);
            CommandManager.AddPreviewCanExecuteHandler(QuestionBox, QuestionBox_PreviewCanExecute);
        }

        /// <summary>把一段划词挂到待问材料里（去重），并从 origin 处打开面板。</summary>
        public void AddSelectionText(string text, Point? origin = null, int? page = null)
        {
            // Null becomes empty, and exact duplicate texts are dropped. An empty selection is not
            // stored, but its page is still recorded and the panel still opens.
            _standalone = false;
            text = text?.Trim() ?? string.Empty;
            if (text.Length > 0 && !_pendingTexts.Contains(text)) _pendingTexts.Add(text);
            if (page is int p) _pendingPages.Add(p);
            RefreshAttachments();
            Open(origin);
        }

        public void AddImage(byte[] png, string label, Point? origin = null, int? page = null, Rect? fromArea = null)
        {
            _standalone = false;
            AddImageCore(png, label, origin, page, fromArea);
        }

        /// <summary>
        /// Does not touch `_standalone`, so AddImageFile can set it to true first. A null or empty
        /// PNG is skipped. A source area wins over a point, and a point becomes a zero-size rect,
        /// which makes the opening animation use its small fixed scale.
        /// </summary>
        private void AddImageCore(byte[] png, string label, Point? origin = null, int? page = null, Rect? fromArea = null)
        {
            if (png != null && png.Length != 0) TryAddPendingImage(new AskImage(png, label));
            if (page is int p) _pendingPages.Add(p);
            RefreshAttachments();
            Rect? from = fromArea ?? (origin is Point o ? new Rect(o, new Size(0, 0)) : (Rect?)null);
            Open(from);
        }

        /// <summary>用一张图片文件单独开一个新对话；读不出图片返回 false。</summary>
        public bool AddImageFile(string path)
        {
            // Pending loads are cancelled and all pending lists cleared before the image is added.
            // This keeps earlier loads or selections out of the new standalone chat. Returns false
            // without changing anything if the image cannot be read.
            var image = LoadImageFile(path);
            if (image == null) return false;
            ResetConversation();
            foreach (var load in _loads) load.Cts.Cancel();
            _loads.Clear();
            _pendingTexts.Clear();
            _pendingImages.Clear();
            _pendingFiles.Clear();
            _pendingPages.Clear();
            _standalone = true;
            AddImageCore(image.Data, image.Label);
            return true;
        }

        public void Open(Point? origin = null)
        {
            Open(origin is Point p ? new Rect(p, new Size(0, 0)) : (Rect?)null);
        }

        /// <summary>
        /// A minimized panel is restored from the pill and skips the starter rebuild. A closed
        /// panel is re-centred by zeroing the drag offset and animates only when a source is given.
        /// An already open panel just refreshes its text, chips and focus.
        /// </summary>
        public void Open(Rect? from)
        {
            if (_minimized)
            {
                Restore();
                UpdateModelText();
                return;
            }
            if (!IsOpen)
            {
                CardOffset.X = 0;
                CardOffset.Y = 0;
                Visibility = Visibility.Visible;
                UpdateCardSize();
                if (from is Rect r) PlayOpenAnimation(r);
            }
            UpdateModelText();
            UpdateStarters();
            FocusInput();
        }

        private void PlayOpenAnimation(Point origin)
        {
            PlayOpenAnimation(new Rect(origin, new Size(0, 0)));
        }

        /// <summary>从来源区域（或一个点）放大飞到面板原位。</summary>
        private void PlayOpenAnimation(Rect from)
        {
            // Skipped when motion is off. UpdateLayout makes the card's size valid right after it
            // becomes visible, and an unmeasured card skips the animation.
            if (!DesignTokens.MotionEnabled) return;
            UpdateLayout();
            if (Card.ActualWidth <= 0 || Card.ActualHeight <= 0) return;
            // The card's centre is the control's centre plus the drag offset. The start point is
            // the source centre measured relative to that.
            var center = new Point(ActualWidth / 2 + CardOffset.X, ActualHeight / 2 + CardOffset.Y);
            var start = new Point(from.X + from.Width / 2, from.Y + from.Height / 2) - center;
            bool fromArea = from.Width > 0 && from.Height > 0;
            // A real area scales to its share of the card, clamped to 0.05 to 1. For example, a
            // 300×150 region on a 600×500 card starts at 0.5 by 0.3. A point always starts at 0.12
            // and a dimmer opacity.
            double sx = fromArea ? Math.Clamp(from.Width / Card.ActualWidth, 0.05, 1) : 0.12;
            double sy = fromArea ? Math.Clamp(from.Height / Card.ActualHeight, 0.05, 1) : 0.12;
            var duration = fromArea ? DesignTokens.MotionIdle : DesignTokens.MotionSlow;
            var ease = DesignTokens.EaseOut;
            double opacity = fromArea ? 0.5 : 0.2;

            // Any running animation must be cleared first, because an animated value overrides a
            // locally set one.
            void Pose(double x, double y, double scaleX, double scaleY, double op)
            {
                CardAnim.BeginAnimation(TranslateTransform.XProperty, null);
                CardAnim.BeginAnimation(TranslateTransform.YProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                Card.BeginAnimation(OpacityProperty, null);
                CardAnim.X = x;
                CardAnim.Y = y;
                CardScale.ScaleX = scaleX;
                CardScale.ScaleY = scaleY;
                Card.Opacity = op;
            }

            Pose(start.X, start.Y, sx, sy, opacity);
            // The animations start after the next frame so the start pose is drawn first and the
            // card does not flash at its final place.
            DesignTokens.AfterNextFrame(() =>
            {
                DoubleAnimation To(double fromValue, double toValue) =>
                    new DoubleAnimation { From = fromValue, To = toValue, Duration = duration, EasingFunction = ease };
                CardAnim.BeginAnimation(TranslateTransform.XProperty, To(start.X, 0));
                CardAnim.BeginAnimation(TranslateTransform.YProperty, To(start.Y, 0));
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, To(sx, 1));
                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, To(sy, 1));
                Card.BeginAnimation(OpacityProperty, To(opacity, 1));
            });
        }

        public bool IsMinimized => _minimized;

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Minimize();
        }

        /// <summary>快捷键：开着就收成小药丸，否则打开。</summary>
        public void ToggleByShortcut()
        {
            // A minimized panel counts as closed here, so the shortcut restores it.
            if (IsOpen && !_minimized)
            {
                Minimize();
                return;
            }
            Open();
        }

        /// <summary>
        /// A click that lands on a Button inside the pill is left to that button and does not
        /// reopen the panel.
        /// </summary>
        private void MinimizedPill_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 点在药丸里的按钮上时交给按钮自己
            if (e.OriginalSource is DependencyObject source && FindAncestor<Button>(source) != null) return;
            Open();
        }

        /// <summary>把面板收成药丸：卡片缩小飞向药丸位置后隐藏。</summary>
        public void Minimize()
        {
            // Leaves maximized mode and closes any mention popup before shrinking. Without motion,
            // or before the card has been measured, it simply collapses.
            if (!IsOpen || _minimized) return;
            SetMaximized(false);
            CloseMention();
            _minimized = true;
            _unreadWhileMinimized = false;
            MinimizedPill.Visibility = Visibility.Visible;
            UpdatePillDot();
            if (!DesignTokens.MotionEnabled || Card.ActualWidth <= 0)
            {
                Card.Visibility = Visibility.Collapsed;
                return;
            }
            UpdateLayout();
            // The pill's centre in this control's coordinates, minus the card's current centre,
            // gives the offset the card flies to.
            var target = MinimizedPill.TranslatePoint(new Point(MinimizedPill.ActualWidth / 2, MinimizedPill.ActualHeight / 2), this)
                - new Point(ActualWidth / 2 + CardOffset.X, ActualHeight / 2 + CardOffset.Y);
            var duration = DesignTokens.MotionBase;
            var ease = DesignTokens.EaseIn;

            DoubleAnimation To(double value) => new DoubleAnimation { To = value, Duration = duration, EasingFunction = ease };

            var fade = To(0);
            // All five animations share one duration, so the fade's Completed is the end of the
            // whole move. It collapses the card and resets the transforms to identity, so later
            // opens start clean.
            fade.Completed += (_, _) =>
            {
                Card.Visibility = Visibility.Collapsed;
                CardAnim.BeginAnimation(TranslateTransform.XProperty, null);
                CardAnim.BeginAnimation(TranslateTransform.YProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                Card.BeginAnimation(OpacityProperty, null);
                CardAnim.X = 0;
                CardAnim.Y = 0;
                CardScale.ScaleX = 1;
                CardScale.ScaleY = 1;
                Card.Opacity = 1;
            };
            CardAnim.BeginAnimation(TranslateTransform.XProperty, To(target.X));
            CardAnim.BeginAnimation(TranslateTransform.YProperty, To(target.Y));
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, To(0.12));
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, To(0.12));
            Card.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>从药丸恢复：卡片从药丸处放大回来。</summary>
        private void Restore()
        {
            // The pill's centre is read before the pill is collapsed, so the restore animation
            // grows from where the pill was shown.
            if (!_minimized) return;
            var pill = MinimizedPill.TranslatePoint(new Point(MinimizedPill.ActualWidth / 2, MinimizedPill.ActualHeight / 2), this);
            _minimized = false;
            _unreadWhileMinimized = false;
            MinimizedPill.Visibility = Visibility.Collapsed;
            Card.Visibility = Visibility.Visible;
            UpdateCardSize();
            PlayOpenAnimation(pill);
            MessagesScroll.ScrollToEnd();
            FocusInput();
        }
    }
}
