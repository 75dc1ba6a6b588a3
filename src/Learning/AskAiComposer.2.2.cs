/*
 * Runs the interactive shell of the "Ask AI" panel: the minimized pill indicator, closing and
 * resetting, card sizing, the maximize toggle, dragging by the header, reloading saved
 * conversations, keyboard shortcuts, the model menu and the live mention parsing of the input box.
 * SetMaximized changes alignment, borders, the history column and widths. It then defers
 * UpdateCardSize and UpdateBubbleWidths to Loaded priority so they measure the new layout.
 * UpdateCardSize calls UpdateInputPlacement and ClampOffset, and Card_SizeChanged clamps again
 * once real sizes exist. The drag handlers share _dragStart, _dragOrigin and _dragging.
 * LoadConversation rebuilds _turns and MessagesPanel from the database in the same way new turns
 * are shown.
 */
using PdfAnnotator.Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// "问 AI"面板:在阅读界面里直接提问,不切换窗口。
    /// 整段对话自动存档,并能接着问。
    /// </summary>
    public partial class AskAiComposer : UserControl
    {
        /// <summary>
        /// Only does anything while minimized. A live _cts, the same test Esc uses for "still
        /// generating", wins over an unread reply; with neither, the dot is hidden and the tooltip
        /// only offers to expand.
        /// </summary>
        private void UpdatePillDot()
        {
            if (!_minimized) return;
            if (_cts != null)
            {
                MinimizedPillDot.SetResourceReference(Shape.FillProperty, "SecondaryTextColor");
                MinimizedPillDot.Visibility = Visibility.Visible;
                MinimizedPillBody.ToolTip = Loc.T("AI 正在回答，点击或按 Alt+Q 展开");
            }
            else if (_unreadWhileMinimized)
            {
                MinimizedPillDot.SetResourceReference(Shape.FillProperty, "AccentColor");
                MinimizedPillDot.Visibility = Visibility.Visible;
                MinimizedPillBody.ToolTip = Loc.T("AI 已回复，点击或按 Alt+Q 展开查看");
            }
            else
            {
                MinimizedPillDot.Visibility = Visibility.Collapsed;
                MinimizedPillBody.ToolTip = Loc.T("展开问 AI 对话（Alt+Q）");
            }
        }

        /// <summary>
        /// Starts at d itself, so d is returned when it is already a T. Visual nodes step to their
        /// visual parent and other nodes to their logical parent; reaching a root with no parent
        /// yields null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            // 可视树走不通时(如 ContextMenu 弹出窗口里)改走逻辑树。
            while (d != null && d is not T)
            {
                d = d is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return d as T;
        }

        /// <summary>
        /// Puts the panel back in its never-shown state so the next open starts as a fresh,
        /// centered, auto-height card. Closed is raised only after everything is reset and hidden.
        /// </summary>
        public void Close()
        {
            // Repeated calls are no-ops.
            if (!IsOpen) return;

            // A minimized panel is turned back into the card here, so reopening never shows the
            // pill.
            if (_minimized)
            {
                _minimized = false;
                MinimizedPill.Visibility = Visibility.Collapsed;
                Card.Visibility = Visibility.Visible;
            }
            // 还原最大化,下次打开是卡片形态。
            SetMaximized(false);
            _loadedConversationId = null;
            _companion = false;
            _standalone = false;

            // The running request is cancelled before the turns it writes into are cleared.
            CancelCurrent(animate: true);
            // Each pending page load's token is cancelled before the list is emptied.
            foreach (PendingLoad load in _loads) load.Cts.Cancel();
            _loads.Clear();

            CloseMention();

            _turns.Clear();
            _pendingTexts.Clear();
            _pendingImages.Clear();
            _pendingFiles.Clear();
            _pendingPages.Clear();
            MessagesPanel.Children.Clear();
            _usageLabels.Clear();
            _turnViews.Clear();
            MessagesScroll.Visibility = Visibility.Collapsed;
            NewChatButton.Visibility = Visibility.Collapsed;
            // 还原到"还没显示过"的状态,下次显示时也重新自适应高度。
            Card.Height = double.NaN;

            QuestionBox.Text = string.Empty;
            // Runs after the pending lists are cleared so the attachment strip redraws empty.
            RefreshAttachments();

            Visibility = Visibility.Collapsed;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Deferred at Input priority so focus and caret are set after the current event and layout
        /// settle. The caret goes to the end of any existing text.
        /// </summary>
        private void FocusInput()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                QuestionBox.Focus();
                QuestionBox.CaretIndex = QuestionBox.Text.Length;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// 卡片尺寸随面板大小自适应:没有对话时是紧凑的弹窗;出现对话后撑到大约一半高,
        /// 之后随窗口伸缩、不再撑开窗口。
        /// </summary>
        private void UpdateCardSize()
        {
            // Before the first layout both sizes are zero; sizing then would collapse the card.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            // Input placement depends on maximize state and whether messages are visible, so it is
            // refreshed on every resize.
            UpdateInputPlacement();

            if (_maximized)
            {
                // 整块撑满;内部按 MaxContentWidth 居中排布。
                Card.Width = double.NaN;
                Card.Height = double.NaN;
                Card.MaxHeight = double.PositiveInfinity;
                return;
            }

            // Width is the control width minus 32, clamped to 260..640. For example, 500 gives
            // 468, 1000 gives 640, and 200 gives 260, which is wider than the control.
            Card.Width = Math.Max(260, Math.Min(640, ActualWidth - 32));
            // Height cap is control height minus 32, never below 200. With messages, height is 45%
            // of the control but at least 360, capped by this. For example, 1000 gives 450; 600
            // gives 360 under a 568 cap; 350 gives the 318 cap.
            Card.MaxHeight = Math.Max(200, ActualHeight - 32);

            if (MessagesScroll.Visibility == Visibility.Visible)
                Card.Height = Math.Min(Card.MaxHeight, Math.Max(360, ActualHeight * 0.45));
            else
                Card.Height = double.NaN; // Auto:内容高度,封顶为 MaxHeight
            // ActualHeight may still be stale here; Card_SizeChanged clamps again once the new
            // size lands.
            ClampOffset();
        }

        // ===== 最大化 =====

        /// <summary>当前是否最大化(撑满阅读界面)。</summary>
        public bool IsMaximized => _maximized;

        /// <summary>还原/最大化状态改变时触发,宿主用它切换界面。</summary>
        public event EventHandler? MaximizedChanged;

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            SetMaximized(!_maximized);
        }

        /// <summary>退出最大化。</summary>
        public void ExitMaximized()
        {
            SetMaximized(false);
        }

        /// <summary>
        /// Returns early when the state is unchanged, so Close and Esc can call it freely.
        /// </summary>
        private void SetMaximized(bool maximized)
        {
            if (_maximized == maximized) return;
            _maximized = maximized;

            // 切换时清掉拖拽偏移;还原后卡片回到居中。
            CardOffset.X = 0;
            CardOffset.Y = 0;
            // Offsets are zeroed first because ClampOffset measures them from the centered
            // position, which stretching removes.
            Card.HorizontalAlignment = maximized ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
            Card.VerticalAlignment = maximized ? VerticalAlignment.Stretch : VerticalAlignment.Center;

            // 卡片变直角占满;收回成卡片时恢复圆角和细边框。最大化时背底不透明。
            Card.CornerRadius = maximized ? new CornerRadius(0) : DesignTokens.RadiusFloating;
            Card.BorderThickness = new Thickness(maximized ? 0 : 1);
            if (maximized)
                Host.SetResourceReference(Panel.BackgroundProperty, "BackgroundColor");
            else
                Host.ClearValue(Panel.BackgroundProperty);

            // 拖动是卡片"漂浮"的标志:铺满后再拖就成了整块移动,拖不动只会显得像没反应。
            Header.Cursor = maximized ? Cursors.Arrow : Cursors.SizeAll;

            // 最大化时分出一栏放对话历史;还原时收掉。
            HistoryColumn.Width = maximized ? new GridLength(260) : new GridLength(0);
            HistoryPane.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;

            // 最大化时内容栏限宽居中,两侧预留空白。
            MessagesPanel.MaxWidth = maximized ? MaxContentWidth : double.PositiveInfinity;
            InputBorder.MaxWidth = maximized ? 800 : double.PositiveInfinity;
            // The new-chat button shows only in card form with at least one message; maximized
            // mode hides it.
            NewChatButton.Visibility = !maximized && MessagesPanel.Children.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            MaximizeIconPath.Data = (Geometry)FindResource(maximized ? "Minimize2Icon" : "Maximize2Icon");
            MaximizeButton.ToolTip = Loc.T(maximized ? "还原（Esc）" : "最大化（左侧显示对话历史）");

            // 最大化时重读对话历史。
            if (maximized) ReloadHistory();

            // Raised after all local state is updated, so handlers reading IsMaximized see the new
            // value.
            MaximizedChanged?.Invoke(this, EventArgs.Empty);

            // Loaded priority runs after the new alignment and column widths have been measured,
            // so sizes and viewport widths are current.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateCardSize();
                UpdateBubbleWidths();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            FocusInput();
        }

        /// <summary>最大化且还没有对话时,输入区放在中间一行;否则放回底部。</summary>
        private void UpdateInputPlacement()
        {
            // The input sits centered in row 1 only when maximized with no messages showing;
            // otherwise it goes to row 2 at the bottom. The centered form gets a bottom margin of
            // 10% of the height, minimum 10; for example, 800 gives 80.
            bool lower = _maximized && MessagesScroll.Visibility != Visibility.Visible;
            Grid.SetRow(InputBorder, lower ? 1 : 2);
            InputBorder.VerticalAlignment = lower ? VerticalAlignment.Center : VerticalAlignment.Stretch;
            InputBorder.Margin = lower
                ? new Thickness(10, 0, 10, Math.Max(10, ActualHeight * 0.1))
                : new Thickness(10, 8, 10, 10);
        }

        /// <summary>
        /// 85% of the content column: MaxContentWidth when maximized, else the card width, or 640
        /// while that is still auto. For example, a 640 card gives 544; the result never drops
        /// below 200.
        /// </summary>
        private double UserBubbleMaxWidth =>
            Math.Max(200, (_maximized ? MaxContentWidth : (double.IsNaN(Card.Width) ? 640 : Card.Width)) * 0.85);

        /// <summary>卡片变宽后把已有的气泡也撑开一点,样式才统一。</summary>
        private void UpdateBubbleWidths()
        {
            // Only bordered children tagged "user" or WideReplyTag are touched; other replies and
            // notices keep their size.
            foreach (var child in MessagesPanel.Children)
            {
                if (child is Border bubble)
                {
                    if (bubble.Tag as string == "user")
                        bubble.MaxWidth = UserBubbleMaxWidth;
                    else if (bubble.Tag as string == WideReplyTag)
                        ApplyReplyWidth(bubble);
                }
            }
        }

        /// <summary>表格回答的撑开宽度:内容不够宽就保持对话宽度,够宽就往两侧摊。</summary>
        private void ApplyReplyWidth(Border bubble)
        {
            // extra stays 0, giving the plain 0/24 margins, unless maximized, tagged as a wide
            // reply, and the viewport is wider than the content column.
            double extra = 0;
            if (_maximized && Equals(bubble.Tag, WideReplyTag) && MessagesScroll.ViewportWidth > MaxContentWidth)
            {
                // The natural width is that of the widest table host among the blocks of the
                // bubble's first child RichTextBox; other content is ignored.
                double naturalW = 0;
                if (bubble.Child is Panel bubblePanel && bubblePanel.Children.Count > 0 && bubblePanel.Children[0] is RichTextBox rtb)
                {
                    foreach (System.Windows.Documents.Block block in rtb.Document.Blocks)
                        if (block is System.Windows.Documents.BlockUIContainer ct && ct.Child is MarkdownTableHost host)
                            naturalW = Math.Max(naturalW, host.NaturalWidth);
                }
                naturalW += bubble.Padding.Left + bubble.Padding.Right + 2 + 24;
                // Negative margins of extra on each side let the bubble grow evenly past the
                // column, up to the viewport or MaxWideReplyWidth. Taking a column of 800, a
                // 1000-wide table and ample room, extra is floor((1000-800)/2) = 100.
                double maxW = Math.Min(MessagesScroll.ViewportWidth, MaxWideReplyWidth);
                // 像素取整:两侧 Margin 与 MaxWidth 必须落在整像素上,否则左右气泡边缘
                // 与下面的问题栏和表格边框之间会出现 1px 参差。
                extra = Math.Floor(Math.Clamp((Math.Min(naturalW, maxW) - MaxContentWidth) / 2, 0, (maxW - MaxContentWidth) / 2));
            }
            // Right margin keeps the usual 24 offset, minus the same spill as the left.
            bubble.Margin = new Thickness(-extra, 8, 24 - extra, 0);
        }

        /// <summary>旧版记录把附带内容和问题存在一起:拆出用户的问题,并给附带内容一个简短标注。</summary>
        private static (string Question, string? Note) SplitStoredQuestion(string? userContent)
        {
            // Null input becomes empty. Without the marker, the whole trimmed text is the question
            // and there is no note. With it, the question is the text after the last occurrence.
            // The note lists each attachment kind whose marker appears, or is null when none do.
            string content = userContent?.Trim() ?? string.Empty;
            (int idx, int len) = Loc.LastIndexOf(content, "【我的问题】");
            if (idx < 0)
                return (content, null);

            string question = content[(idx + len)..].Trim();
            var parts = new List<string>();
            if (Loc.Has(content, "【选中的文字")) parts.Add(Loc.T("选中的文字"));
            if (Loc.Has(content, "【附件：")) parts.Add(Loc.T("附件"));
            if (Loc.Has(content, "附图")) parts.Add(Loc.T("图片"));
            return (question, parts.Count > 0 ? Loc.T("附带：") + string.Join("、", parts) : null);
        }

        /// <summary>打开一个已有的对话(追问树里的某一支),把之前的问答渲染出来,之后可以直接接着追问。</summary>
        private void LoadConversation(SavedCard root)
        {
            // A missing database or failed read leaves only the root to show; the error is logged,
            // not thrown.
            LearningDatabase? db = PanelProvider?.Invoke()?.Db;
            List<SavedCard> replies = new List<SavedCard>();
            try { if (db != null) replies = db.GetSavedCardReplies(root.Id); } catch (Exception ex) { Logger.Log($"[问 AI 面板] 读取追问失败: {ex.Message}"); }

            // Any live request is cancelled before its turns and views are replaced.
            CancelCurrent(animate: true);
            _turns.Clear();
            MessagesPanel.Children.Clear();
            _usageLabels.Clear();
            _turnViews.Clear();
            _loadedConversationId = root.Id;
            _companion = false;
            // Records without a book hash reopen as standalone conversations.
            _standalone = root.BookHash == null;  // 没有关联书的存档按独立对话处理

            // 早期版本存的记录里没有图片数据,接着问时模型看不到图片——说一声。
            bool omittedImages = false;

            // The root is rendered first, then replies in the order the database returns them.
            foreach (SavedCard card in Enumerable.Prepend(replies, root))
            {
                AskTurn turn;
                // A non-null Question marks the newer record layout; otherwise the older combined
                // UserContent is split for display.
                if (card.Question != null)
                {
                    // v2 记录(title + body + attachments):问题是用户真问的话,附带内容是单独的附件块。
                    turn = new AskTurn { Question = card.Question, Source = card.Source ?? string.Empty };
                    var atts = new List<SavedCardAttachment>();
                    try { if (db != null) atts = db.GetSavedCardAttachments(card.Id); } catch (Exception ex) { Logger.Log($"[问 AI 面板] 读取附件失败: {ex.Message}"); }
                    foreach (SavedCardAttachment att in atts)
                    {
                        // Unknown kinds are skipped, as are text and image rows with no payload. A
                        // file row with no content is kept with empty text.
                        switch (att.Kind)
                        {
                            case "text": if (att.Content != null) turn.Texts.Add(att.Content); break;
                            case "file": turn.Files.Add(new AskFile(att.Name ?? Loc.T("附件"), att.Content ?? string.Empty, att.Truncated)); break;
                            case "image": if (att.Data != null) turn.Images.Add(new AskImage(att.Data, att.Name ?? Loc.T("图片"))); break;
                        }
                    }
                }
                else
                {
                    (string shown, string? note) = SplitStoredQuestion(card.UserContent);
                    // Older records keep the full stored text as Question, so follow-ups resend
                    // it. Only DisplayQuestion and DisplayNote are shortened for the bubble.
                    omittedImages |= Loc.Has(card.UserContent, "附图"); // 旧版：图片被省略了(不在气泡里显示)
                    turn = new AskTurn { Question = card.UserContent ?? string.Empty, DisplayQuestion = shown, DisplayNote = note };
                }
                turn.Answer = card.Body;
                turn.SavedId = card.Id;
                _turns.Add(turn);
                AddUserMessage(turn);
                (RichTextBox answerView, Button copyButton, Button charts, _) = AddAssistantMessage();
                RenderAnswer(answerView, card.Body, fromHistory: true);
                // The copy button carries the raw markdown body in Tag rather than the rendered
                // text.
                copyButton.Tag = card.Body;
                RefreshTurnActions();

                // The charts button appears only when the answer has more than one table.
                if (MarkdownRenderer.ExtractTables(card.Body).Count > 1)
                    charts.Visibility = Visibility.Visible;
            }

            if (omittedImages)
                AddNotice(Loc.T("这段对话是早期记录，当时附带的图片没有保存，接着问时模型看不到图片"));

            // A loaded conversation opens scrolled to its first turn, and the history list is
            // refreshed.
            MessagesScroll.ScrollToHome();
            ReloadHistory();
            FocusInput();
        }

        /// <summary>
        /// Runs once the card's real size is known, catching cases where UpdateCardSize clamped
        /// with stale sizes.
        /// </summary>
        private void Card_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ClampOffset();
        }

        /// <summary>
        /// 把卡片偏移限制在窗口内:卡片永远可见、不会被拖丢。
        /// </summary>
        private void ClampOffset()
        {
            // Offsets move the card away from the center, so each axis may shift by half the free
            // space. For example, a 1000-wide control with a 640 card allows ±180. A card larger
            // than the control gets 0, pinning it centered.
            double maxX = Math.Max(0, (ActualWidth - Card.ActualWidth) / 2);
            double maxY = Math.Max(0, (ActualHeight - Card.ActualHeight) / 2);
            CardOffset.X = Math.Max(-maxX, Math.Min(maxX, CardOffset.X));
            CardOffset.Y = Math.Max(-maxY, Math.Min(maxY, CardOffset.Y));
        }

        /// <summary>
        /// Records the pointer and current offset. _dragging comes from CaptureMouse's result, so a
        /// failed capture never starts a drag.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 卡片已铺满窗口:没东西可拖,CaptureMouse 却照吃掉一次点击
            // (标题栏动作要从第二下才生效),所以最大化时整个不接手。
            if (_maximized) return;
            // 拖标题栏移动面板;顶栏按钮自己会处理点击,这里只接手其余区域。
            _dragStart = e.GetPosition(this);
            _dragOrigin = new Vector(CardOffset.X, CardOffset.Y);
            _dragging = Header.CaptureMouse();
            e.Handled = true;
        }

        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            // The delta is taken from the drag start and applied to the starting offset, not added
            // step by step, so clamping never drifts.
            Vector delta = e.GetPosition(this) - _dragStart;
            CardOffset.X = _dragOrigin.X + delta.X;
            CardOffset.Y = _dragOrigin.Y + delta.Y;
            ClampOffset();
        }

        private void Header_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            // Releasing capture raises LostMouseCapture, which clears _dragging; that handler also
            // covers capture lost in other ways.
            Header.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void Header_LostMouseCapture(object sender, MouseEventArgs e)
        {
            _dragging = false;
        }

        /// <summary>
        /// While the mention list is open, arrows, Esc and Tab are handled and end here. Enter
        /// accepts a selectable option; otherwise it closes the list and falls through to sending.
        /// Shift+Enter is left alone so the box inserts a newline.
        /// </summary>
        private void QuestionBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // @ 建议列表打开时,方向键先选项目(不移动光标),Esc 只收列表。
            if (MentionPopup.IsOpen)
            {
                switch (e.Key)
                {
                    case Key.Up:
                        MoveMentionSelection(-1);
                        e.Handled = true;
                        return;
                    case Key.Down:
                        MoveMentionSelection(1);
                        e.Handled = true;
                        return;
                    case Key.Escape:
                        CloseMention();
                        e.Handled = true;
                        return;
                    case Key.Tab:
                        // Tab 切换当前选项的格式。
                        if (MentionList.SelectedItem is MentionOption cycleOpt && cycleOpt.Selectable)
                            cycleOpt.CycleFormat();
                        e.Handled = true;
                        return;
                    case Key.Enter:
                        if (MentionList.SelectedItem is MentionOption opt && opt.Selectable)
                        {
                            AcceptMention(opt);
                            e.Handled = true;
                            return;
                        }
                        CloseMention();
                        break;
                }
            }

            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                Send();
            }
        }

        /// <summary>
        /// 按 Esc:正在改历史卡片名称时只取消改名;对话仍在进行时先停止生成;
        /// 最大化时还原;其余情况关闭面板。
        /// </summary>
        private void Card_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // During a history rename, Esc is left unhandled so the rename editor still receives
            // it.
            if (e.Key != Key.Escape) return;
            // 正在改历史卡片名称时，Esc 只取消改名(不应关掉整个对话)
            if (IsRenamingHistory) { return; }
            // Esc 回退一级:对话进行中 → 停止生成;最大化 → 还原;否则关闭。
            e.Handled = true;
            // Stopping generation takes priority over restoring or closing, and is done without
            // animation.
            if (_cts != null) { CancelCurrent(animate: false); return; }
            if (_maximized) { SetMaximized(false); return; }
            Close();
        }

        // ===== 模型 =====

        /// <summary>供学习面板刷新模型显示。</summary>
        public void RefreshModel() => UpdateModelText();

        /// <summary>
        /// Shows the model resolved for the "tutor" route, or a prompt to pick one when none
        /// resolves.
        /// </summary>
        private void UpdateModelText()
        {
            AppSettings? settings = PanelProvider?.Invoke()?.Settings;
            string? model = settings?.ResolveLlm("tutor")?.Model;
            ModelText.Text = string.IsNullOrWhiteSpace(model) ? Loc.T("选择模型") : model;
            ModelButton.ToolTip = string.IsNullOrWhiteSpace(model)
                ? Loc.T("还没有配置大模型")
                : Loc.F("当前模型：{0}（点击切换）\n带图片的提问使用 Vision 模型", model);
        }

        private void ModelButton_Click(object sender, RoutedEventArgs e)
        {
            LearningPanel? panel = PanelProvider?.Invoke();
            AppSettings? settings = panel?.Settings;
            if (settings == null) return;
            UpdateModelText();

            // A "tutor" route with a profile name overrides the default profile for marking the
            // current item.
            string? profileName = settings.DefaultProfileName;
            if (settings.LlmFeatureRoutes.TryGetValue("tutor", out LlmRoute? route) && route != null && !string.IsNullOrWhiteSpace(route.ProfileName))
            {
                profileName = route.ProfileName;
            }
            string? effectiveModel = settings.ResolveLlm("tutor")?.Model;

            var menu = new ContextMenu();
            List<LlmProfile> groups = settings.LlmProfiles.Where(p => p.Models.Count > 0).ToList();
            foreach (LlmProfile group in groups)
            {
                foreach (string modelName in group.Models.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    // An item is checked when its name matches the effective model and its profile
                    // matches. The profile test is skipped when only one profile has models or no
                    // profile name is known; then every profile listing that model name is
                    // checked.
                    bool isCurrent = modelName == effectiveModel && (group.Name == profileName || groups.Count == 1 || string.IsNullOrEmpty(profileName));
                    var item = new MenuItem
                    {
                        Header = modelName,
                        InputGestureText = group.Name,
                        IsCheckable = true,
                        IsChecked = isCurrent
                    };
                    // Each item's click handler captures its own profile and model pair.
                    string profileName2 = group.Name;
                    string model = modelName;
                    item.Click += (_, _) =>
                    {
                        // Choosing an item rewrites the "tutor" route and saves. A failed save is
                        // only logged, and the label still updates from the in-memory route.
                        settings.LlmFeatureRoutes["tutor"] = new LlmRoute { ProfileName = profileName2, Model = model };
                        try { settings.Save(); } catch (Exception ex) { Logger.Log($"[问 AI 面板] 保存模型选择失败: {ex.Message}"); }
                        UpdateModelText();
                        FocusInput();
                    };
                    menu.Items.Add(item);
                }
            }
            // No profile with models leaves only a disabled placeholder above the separator.
            if (groups.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = Loc.T("还没有配置任何模型"), IsEnabled = false });
            }
            menu.Items.Add(new Separator());
            // The vision line is informational only and disabled; it names a model only when
            // vision is enabled in settings.
            string? visionModel = settings.LlmEnableVision ? settings.ResolveLlm("vision")?.Model : null;
            menu.Items.Add(new MenuItem
            {
                Header = visionModel != null ? Loc.F("带图片时用 Vision 模型：{0}", visionModel) : Loc.T("未启用 Vision：图片不会发送"),
                IsEnabled = false,
                FontSize = DesignTokens.FontSizeCaption
            });
            var showTokens = new MenuItem { Header = Loc.T("回答下显示 token 用量"), IsCheckable = true, IsChecked = settings.AskAiShowUsage };
            // IsCheckable has already flipped IsChecked by the time Click fires, so the new state
            // is passed on.
            showTokens.Click += (_, _) => SetShowTokens(showTokens.IsChecked);
            menu.Items.Add(showTokens);
            var promptButtons = new MenuItem { Header = Loc.T("编辑快捷按钮…") };
            promptButtons.Click += (_, _) =>
            {
                // Starter buttons are rebuilt once the prompt settings call returns.
                panel?.OpenPromptSettings();
                UpdateStarters();
            };
            menu.Items.Add(promptButtons);
            var modelSettings = new MenuItem { Header = Loc.T("模型设置…"), Icon = new Path { Style = (Style)FindResource("MenuIcon"), Data = (Geometry)FindResource("SettingsGearIcon") } };
            modelSettings.Click += (_, _) => panel?.RequestSettings();
            menu.Items.Add(modelSettings);
            menu.PlacementTarget = ModelButton;
            menu.Placement = PlacementMode.Top;
            menu.IsOpen = true;
        }

        // ===== 输入与 @提及 =====
        private void QuestionBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // With _suppressMention set, text changes are ignored entirely.
            if (_suppressMention) return;
            // Only the text before the caret is examined; Min guards a caret index past the end of
            // the text.
            string value = QuestionBox.Text[..Math.Min(QuestionBox.CaretIndex, QuestionBox.Text.Length)];

            // 输入里已写完整的页码提及:从输入中去掉这段提及,直接开始载入这些页的截图。
            Match typed = MentionPagesTypedRegex.Match(value);
            // A finished page mention is removed from its match start up to the caret, and those
            // pages start loading at once instead of opening the list.
            if (typed.Success && TryParsePages(typed.Groups[1].Value, out int startPage, out int endPage, out _))
            {
                RemoveToken(typed.Index, value.Length);
                CloseMention();
                StartPageLoad(startPage, endPage, announce: true);
                return;
            }

            // With no mention token before the caret, any open list is closed. Otherwise the
            // token's start is remembered in _mentionStart and group 1 filters the options.
            Match match = MentionTokenRegex.Match(value);
            if (!match.Success)
            {
                CloseMention();
                return;
            }

            _mentionStart = match.Index;
            ShowMentionOptions(match.Groups[1].Value);
        }

        /// <summary>
        /// Focus moving into the suggestion list keeps it open; focus going anywhere else closes
        /// it.
        /// </summary>
        private void QuestionBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // 焦点移进建议列表时不收起,只有真正离开才关闭。
            if (!MentionPopup.IsKeyboardFocusWithin)
                CloseMention();
        }
    }
}
