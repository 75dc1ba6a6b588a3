/*
 * Implements the input side of the Ask AI panel. It positions the input area and sizes message
 * bubbles according to the maximized state. It rebuilds a saved conversation (the root card
 * followed by its stored follow-ups) into turns and bubbles, and it drags the card while keeping
 * it clamped inside the control. It also routes keys to sending, cancelling or the mention popup,
 * and builds the model menu that writes the "tutor" route into settings and saves it. The
 * @-mention helpers turn typed page ranges and the PDF outline into page ranges. All of these read
 * and write shared fields such as _maximized, _docked, CardOffset and _turns.
 */
using PdfAnnotator;
using PdfAnnotator.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfSize = System.Windows.Size;
using WpfTextBox = System.Windows.Controls.TextBox;


namespace PdfAnnotator.Learning
{
    /// <summary>'问 AI'面板：提问、追问、读回已保存的对话；窗口可拖动、可最大化。</summary>
    public partial class AskAiComposer : UserControl
    {
        /// <summary>摆放输入区：最大化且消息区不显示时，输入区居中、离底部留出一段距离；
        /// 其余情况放在消息区下方那一行。</summary>
        private void UpdateInputPlacement()
        {
            // Standby applies only when the panel is maximized and the message list is not shown;
            // otherwise the input sits in row 3 with fixed margins.
            var standby = _maximized && MessagesScroll.Visibility != Visibility.Visible;
            Grid.SetRow(InputBorder, standby ? 1 : 3);
            InputBorder.VerticalAlignment = standby ? VerticalAlignment.Center : VerticalAlignment.Stretch;
            // In standby the bottom margin is 10% of the control's height with a floor of 10, so a
            // height of 800 gives 80 and a height of 50 gives 10.
            InputBorder.Margin = standby
                ? new Thickness(10, 0, 10, Math.Max(10, ActualHeight * 0.1))
                : new Thickness(10, 8, 10, 10);
        }

        /// <summary>用户问题气泡的最大宽度：跟窗口走（最大化时按正文列宽，否则按卡片宽度），取 85%，至少 200。</summary>
        private double UserBubbleMaxWidth => Math.Max(200, (_maximized ? MaxContentWidth : (double.IsNaN(Card.Width) ? 640 : Card.Width)) * 0.85);

        /// <summary>
        /// Re-applies widths to bubbles that already exist, since their widths depend on _maximized
        /// and the card size. User bubbles are tagged "user" and get UserBubbleMaxWidth; for
        /// example, when not maximized and Card.Width is NaN, that is 640 × 0.85 = 544. Replies
        /// tagged WideReplyTag are re-spread by ApplyReplyWidth.
        /// </summary>
        private void UpdateBubbleWidths()
        {
            foreach (var child in MessagesPanel.Children)
            {
                if (child is Border b && b.Tag is "user") b.MaxWidth = UserBubbleMaxWidth;
                else if (child is Border c && c.Tag is string tag && tag == WideReplyTag) ApplyReplyWidth(c);
            }
        }

        /// <summary>
        /// Lets a wide reply reach outside the content column by giving it equal negative left and
        /// right margins. In any other case protrude stays 0, which also undoes an earlier spread.
        /// </summary>
        private void ApplyReplyWidth(Border bubble)
        {
            double protrude = 0;
            if (_maximized && Equals(bubble.Tag, WideReplyTag) && MessagesScroll.ViewportWidth > MaxContentWidth)
            {
                // 按表格的自然宽度估算回答气泡要向两侧伸出多少，最多伸到视口或 MaxWideReplyWidth 为止。
                double wanted = 0;
                // Only the first child of the bubble's panel is checked, and only if it is a
                // RichTextBox; the widest MarkdownTableHost among its blocks sets the wanted
                // width.
                if (bubble.Child is Panel p && p.Children.Count > 0
                    && p.Children[0] is RichTextBox box)
                    foreach (Block block in box.Document.Blocks)
                        if (block is BlockUIContainer c && c.Child is MarkdownTableHost host)
                            wanted = Math.Max(wanted, host.NaturalWidth);
                // The bubble's own horizontal padding plus 2 is added, so the table fits inside
                // the bubble rather than just its content.
                wanted += bubble.Padding.Left + bubble.Padding.Right + 2;
                double cap = Math.Min(MessagesScroll.ViewportWidth, MaxWideReplyWidth);
                // Half of the extra width goes to each side. For example, with MaxContentWidth
                // 800, viewport 1000, MaxWideReplyWidth 1200 and a wanted width of 1100, cap is
                // 1000 and protrude is (1000 − 800) / 2 = 100. A wanted width below 800 clamps to
                // 0.
                protrude = Math.Floor(Math.Clamp((Math.Min(wanted, cap) - MaxContentWidth) / 2, 0, (cap - MaxContentWidth) / 2));
            }
            // The top margin is always 8, so spread and unspread replies keep the same vertical
            // spacing.
            bubble.Margin = new Thickness(-protrude, 8, -protrude, 0);
        }

        /// <summary>旧卡片存的是内部提示词：取出【我的问题】后的问题，并按提示词里带的内容生成'附带'说明。</summary>
        private static (string Question, string Note) SplitStoredQuestion(string userContent)
        {
            // A null stored content becomes an empty question with no note.
            var content = userContent?.Trim() ?? string.Empty;
            // The last marker is used, so the question is whatever follows the final occurrence;
            // with no marker the whole text is the question and there is no note.
            var (index, length) = Loc.LastIndexOf(content, "【我的问题】");
            if (index < 0) return (content, null);
            var question = content[(index + length)..].Trim();
            var parts = new List<string>();
            // Each detected marker adds one label. A prompt with a selection and an image yields
            // the "附带：" prefix followed by both labels joined by "、".
            if (Loc.Has(content, "【选中的文字")) parts.Add(Loc.T("选中的文字"));
            if (Loc.Has(content, "【附件：")) parts.Add(Loc.T("附件"));
            if (Loc.Has(content, "附图")) parts.Add(Loc.T("图片"));
            return (question, parts.Count > 0 ? Loc.T("附带：") + string.Join("、", parts) : null);
        }

        /// <summary>把一条历史对话读回面板：追问按存储顺序一条条插进来（每条问题各带自己提问时的选中文字 / 附件），
        /// 每条问题下面是它的回答；新追问依旧写进同一对话。</summary>
        private void LoadConversation(SavedCard root, bool focus = true)
        {
            // With no panel or no database, no follow-ups or attachments are read and only the
            // root card is shown.
            var panel = PanelProvider?.Invoke(); var db = panel?.Db;
            var replies = new List<SavedCard>();
            // A failed follow-up read is logged, and loading continues with just the root card.
            try { if (db != null) replies = db.GetSavedCardReplies(root.Id); } catch (Exception ex) { Logger.Log("[问 AI 面板] 读取追问失败: " + ex.Message); }
            // Any running request is cancelled and every per-turn collection is cleared, so the
            // panel holds nothing from the previous conversation before rebuilding.
            CancelCurrent(detach: true); _turns.Clear(); MessagesPanel.Children.Clear(); _usageLabels.Clear(); _turnViews.Clear();
            // _loadedConversationId ties later questions to this root card; a root without a
            // BookHash marks the conversation as standalone.
            _loadedConversationId = root.Id; _standalone = root.BookHash == null; ResetAutoPage();
            var imageRefsDropped = false;
            // The root is shown first, then each stored reply in the order the database returned
            // it.
            foreach (var step in replies.Prepend(root))
            {
                AskTurn turn;
                // Steps with a stored Question get their attachments by their own Id. Unknown
                // kinds are skipped, text or image attachments missing content or data are
                // dropped, and files always get default names and empty content when these are
                // missing.
                if (step.Question != null)
                {
                    turn = new AskTurn { Question = step.Question, Source = step.Source ?? "" };
                    var files = new List<SavedCardAttachment>();
                    try { if (db != null) files = db.GetSavedCardAttachments(step.Id); } catch (Exception ex) { Logger.Log("[问 AI 面板] 读取附件失败: " + ex.Message); }
                    foreach (var a in files)
                        switch (a.Kind)
                        {
                            case "text": if (a.Content != null) turn.Texts.Add(a.Content); break;
                            case "file": turn.Files.Add(new AskFile(a.Name ?? Loc.T("附件"), a.Content ?? "", a.Truncated)); break;
                            case "image": if (a.Data != null) turn.Images.Add(new AskImage(a.Data, a.Name ?? Loc.T("图片"))); break;
                        }
                }
                // 新卡片保存了 GUI 问题并标记 Question；旧卡片存的是内部提示词，剥出【我的问题】显示。
                else
                {
                    var (q, note) = SplitStoredQuestion(step.UserContent);
                    // This records whether any legacy step referred to an attached image, so the
                    // notice after the loop is added once at most.
                    imageRefsDropped |= Loc.Has(step.UserContent, "附图");
                    // Question keeps the full stored prompt, while the display fields show only
                    // the extracted question and its note.
                    turn = new AskTurn { Question = step.UserContent ?? "", DisplayQuestion = q, DisplayNote = note };
                }
                turn.Answer = step.Body; turn.SavedId = step.Id;
                _turns.Add(turn);
                AddUserMessage(turn);
                // Every turn, new or legacy, is paired with its own assistant bubble rendered from
                // the saved body.
                var (bubble, copy, tableOpen, _) = AddAssistantMessage();
                RenderAnswer(bubble, step.Body, codeBlocks: true);
                // The copy button's Tag holds the raw stored body rather than the rendered text.
                copy.Tag = step.Body;
                RefreshTurnActions();
                // The table-open button is shown only when the answer has more than one table.
                if (MarkdownRenderer.ExtractTables(step.Body).Count > 1) tableOpen.Visibility = Visibility.Visible;
            }
            if (imageRefsDropped) AddNotice(Loc.T("此对话的图片未保存，继续提问时 AI 无法查看原图片"));
            // The view scrolls back to the top of the conversation and the history list is
            // reloaded; focus is optional for callers that do not want it moved.
            MessagesScroll.ScrollToHome(); ReloadHistory(); if (focus) FocusInput();
        }

        // ---------------- 卡片行为 ----------------
        private void Card_SizeChanged(object sender, SizeChangedEventArgs e) => ClampOffset();

        // 把卡片拉回窗口里：卡片居中摆放，偏移量在每个方向上最多是剩余空间的一半。
        private void ClampOffset()
        {
            // For example, a control 1000 wide with a 600-wide card allows X offsets from −200 to
            // 200, so an offset of 350 becomes 200. A card wider than the control gets 0 and stays
            // centred.
            double maxX = Math.Max(0, (ActualWidth - Card.ActualWidth) / 2);
            double maxY = Math.Max(0, (ActualHeight - Card.ActualHeight) / 2);
            CardOffset.X = Math.Max(-maxX, Math.Min(maxX, CardOffset.X));
            CardOffset.Y = Math.Max(-maxY, Math.Min(maxY, CardOffset.Y));
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging is ignored while maximized or docked, so the offset is only changed for the
            // floating card.
            if (_maximized || _docked) return;
            // The start point and starting offset are saved so that every move recomputes the
            // offset from the origin instead of adding up small steps.
            _dragStart = e.GetPosition(this);
            _dragOrigin = new Vector(CardOffset.X, CardOffset.Y);
            // _dragging becomes true only if the header actually took capture.
            _dragging = Header.CaptureMouse();
            e.Handled = true;
        }
        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            var pos = e.GetPosition(this);
            CardOffset.X = _dragOrigin.X + (pos.X - _dragStart.X);
            CardOffset.Y = _dragOrigin.Y + (pos.Y - _dragStart.Y);
            ClampOffset();
        }
        private void Header_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            // Releasing capture raises LostMouseCapture, and that handler is what clears
            // _dragging; a capture lost any other way ends the drag the same way.
            Header.ReleaseMouseCapture();
            e.Handled = true;
        }
        private void Header_LostMouseCapture(object sender, MouseEventArgs e) => _dragging = false;

        private void QuestionBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 候选列表打开时，↑↓、Esc、Tab 和回车都先服务候选项。
            if (MentionPopup.IsOpen)
            {
                switch (e.Key)
                {
                    case Key.Tab:
                        // Tab only changes the format of a selectable option and is always
                        // handled, so focus does not leave the box while the popup is open.
                        if (MentionList.SelectedItem is MentionOption opt && opt.Selectable) opt.CycleFormat();
                        e.Handled = true;
                        return;
                    case Key.Enter:
                        // If nothing selectable is chosen, Enter closes the popup and falls
                        // through to the check below, so it still sends.
                        if (MentionList.SelectedItem is MentionOption pick && pick.Selectable) { AcceptMention(pick); e.Handled = true; return; }
                        CloseMention();
                        break;
                    case Key.Up: MoveMentionSelection(-1); e.Handled = true; return;
                    case Key.Down: MoveMentionSelection(1); e.Handled = true; return;
                    case Key.Escape: CloseMention(); e.Handled = true; return;
                }
            }
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true; // 吃掉换行，Shift+Enter 仍然换行
                Send();
            }
        }

        private void Card_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 重命名历史会话时 Esc 留给重命名框，不关闭问 AI 窗口。
            if (e.Key == Key.Escape && !IsRenamingHistory)
            {
                // Esc is marked handled in every branch, so when docked with nothing running it is
                // swallowed and does nothing.
                e.Handled = true;
                if (_cts != null) CancelCurrent(detach: false); // 正在生成时 Esc 先打断生成
                else if (_maximized) SetMaximized(false);                 // 最大化时 Esc 收回到嵌入式窗口，不关闭
                else if (!_docked) Close();
            }
        }

        // ---------------- 选择模型 ----------------
        /// <summary>窗口打开时由 LearningPanel 调用：把底栏的模型显示同步到当前设置。</summary>
        public void RefreshModel() => UpdateModelText();

        private void UpdateModelText()
        {
            // The button reflects the model resolved for the "tutor" feature; a missing or blank
            // model shows the placeholder text and tooltip.
            var model = PanelProvider?.Invoke()?.Settings?.ResolveLlm("tutor")?.Model;
            ModelText.Text = string.IsNullOrWhiteSpace(model) ? Loc.T("选择模型") : model;
            ModelButton.ToolTip = string.IsNullOrWhiteSpace(model)
                ? Loc.T("尚未配置 AI 模型")
                : Loc.F("当前模型：{0}（点击切换）\n带图片的提问使用 Vision 模型", model);
        }

        /// <summary>点底栏的模型按钮：按"供应商 → 模型"列出所有已配置的供应商/模型，勾选模型写入该功能的路由。</summary>
        private void ModelButton_Click(object sender, RoutedEventArgs e)
        {
            // Without settings no menu is shown.
            var panel = PanelProvider?.Invoke(); var settings = panel?.Settings;
            if (settings == null) return;
            UpdateModelText();
            var currentProfile = settings.DefaultProfileName;
            // The profile to check is the tutor route's profile if set, otherwise the default
            // profile.
            if (settings.LlmFeatureRoutes.TryGetValue("tutor", out var route) && route != null && !string.IsNullOrWhiteSpace(route.ProfileName))
            {
                currentProfile = route.ProfileName;
            }
            var effective = settings.ResolveLlm("tutor")?.Model;
            var menu = new WpfContextMenu();
            var profiles = settings.LlmProfiles.Where(p => p.Models.Count > 0).ToList();
            // Profiles with no models and blank model names are skipped. A model is checked only
            // if it matches the resolved model and its profile is the current one, or there is a
            // single profile, or no current profile name. So "m" under both A and B with current
            // profile A checks only A's entry.
            foreach (var p in profiles)
                foreach (var m in p.Models.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    // 同名模型可能出现在多个供应商下，只勾选当前路由所在供应商的那一项。
                    bool check = m == effective && (p.Name == currentProfile
                                                    || profiles.Count == 1 || string.IsNullOrEmpty(currentProfile));
                    var item = new WpfMenuItem { Header = m, InputGestureText = p.Name, IsCheckable = true, IsChecked = check };
                    var profileName = p.Name; var model = m;
                    item.Click += (_, _) =>
                    {
                        // Choosing an item replaces the tutor route with that profile and model;
                        // if saving fails, the change is only logged and stays in memory.
                        settings.LlmFeatureRoutes["tutor"] = new LlmRoute { ProfileName = profileName, Model = model };
                        try { settings.Save(); } catch (Exception ex) { Logger.Log("[问 AI 面板] 保存模型选择失败: " + ex.Message); }
                        UpdateModelText(); FocusInput();
                    };
                    menu.Items.Add(item);
                }
            // With no usable profiles a single disabled placeholder stands in for the list.
            if (profiles.Count == 0) menu.Items.Add(new WpfMenuItem { Header = Loc.T("尚未配置模型"), IsEnabled = false });
            menu.Items.Add(new Separator());
            // The vision line shows the "not enabled" text when vision is off or no vision model
            // resolves.
            string visionModel = settings.LlmEnableVision ? settings.ResolveLlm("vision")?.Model : null;
            menu.Items.Add(new WpfMenuItem
            {
                Header = visionModel != null ? Loc.F("看图模型：{0}", visionModel) : Loc.T("未启用看图，图片不会发送"),
                IsEnabled = false,
                FontSize = DesignTokens.FontSizeCaption
            });
            var usageItem = new WpfMenuItem { Header = Loc.T("回答下显示 token 用量"), IsCheckable = true, IsChecked = settings.AskAiShowUsage };
            usageItem.Click += (_, _) => SetShowTokens(usageItem.IsChecked);
            menu.Items.Add(usageItem);
            var settingsItem = new WpfMenuItem { Header = Loc.T("模型设置") };
            settingsItem.Icon = new System.Windows.Shapes.Path { Style = (Style)FindResource("MenuIcon"), Data = (Geometry)FindResource("SettingsGearIcon") };
            // panel cannot be null here, because settings came from it and was checked above.
            settingsItem.Click += (_, _) => panel.RequestSettings();
            menu.Items.Add(settingsItem);
            menu.PlacementTarget = ModelButton; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top; menu.IsOpen = true;
        }

        // ---------------- @ 引用章节 / 页码 ----------------
        private void QuestionBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While _suppressMention is set, text changes skip mention handling entirely.
            if (_suppressMention) return;
            // Only text before the caret is matched, and Min keeps Substring in range if the caret
            // index exceeds the text length.
            var beforeCaret = QuestionBox.Text.Substring(0, Math.Min(QuestionBox.CaretIndex, QuestionBox.Text.Length));
            var typed = MentionPagesTypedRegex.Match(beforeCaret);
            // A complete, valid page range typed after the trigger is applied at once: the token
            // is removed, the popup closes and the pages become a custom range.
            if (typed.Success && TryParsePages(typed.Groups[1].Value, out var from, out var to, out _))
            {
                RemoveToken(typed.Index, beforeCaret.Length);
                CloseMention();
                UseCustomPages(from, to);
                return;
            }
            // Otherwise an open token shows options filtered by its captured text, and no token
            // closes the popup.
            var token = MentionTokenRegex.Match(beforeCaret);
            if (!token.Success) { CloseMention(); return; }
            _mentionStart = token.Index;
            ShowMentionOptions(token.Groups[1].Value);
        }

        private void QuestionBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The popup stays open when focus has moved into it, for example when clicking an
            // option.
            if (!MentionPopup.IsKeyboardFocusWithin) CloseMention();
        }

        /// <summary>解析"12"或"12-15"形式的页码（从 1 开始），输出从 0 开始的页范围；不合法时给出提示。</summary>
        private bool TryParsePages(string text, out int from, out int to, out string error, int pageCount = -1)
        {
            from = to = 0;
            error = null;
            // The default of −1 means the current book's page count is used; if no book is
            // available it becomes 0 and parsing fails.
            if (pageCount < 0)
                pageCount = PanelProvider?.Invoke()?.CurrentBookProvider?.Invoke()?.PageCount ?? 0;
            var match = PageRangeRegex.Match(text);
            if (!match.Success || pageCount <= 0)
            {
                error = Loc.T("输入页码，如 12 或 12-15");
                return false;
            }
            int first = int.Parse(match.Groups[1].Value);
            // For "12-" the second group matches empty, so last is first only briefly and the next
            // check returns the prompt for an end page.
            int last = match.Groups[2].Success && match.Groups[2].Value.Length > 0 ? int.Parse(match.Groups[2].Value) : first;
            if (match.Groups[2].Success && match.Groups[2].Value.Length == 0)
            {
                error = Loc.T("接着输入结束页");
                return false;
            }
            // Reversed ranges are swapped, so "15-12" becomes 12..15 and yields from 11, to 14
            // when the book has at least 15 pages. "0" fails the lower bound.
            if (first > last) (first, last) = (last, first);
            if (first < 1 || last > pageCount)
            {
                error = Loc.F("超出页数（共 {0} 页）", pageCount);
                return false;
            }
            from = first - 1;
            to = last - 1;
            return true;
        }

        /// <summary>把大纲拍平成章节范围：每个条目一直延伸到下一个同级或更高级条目之前
        /// （下一条目若不在页顶，则它所在的页也算进来）。</summary>
        private static List<ChapterRange> BuildChapterRanges(IReadOnlyList<PdfOutlineNode> outline, int pageCount)
        {
            // Walk is pre-order, so each parent comes before its children. Entries with an
            // out-of-range page or a blank title are dropped, but their children are still walked
            // one level deeper.
            var flat = new List<(PdfOutlineNode Node, int Depth)>();
            void Walk(IReadOnlyList<PdfOutlineNode> nodes, int depth)
            {
                foreach (var node in nodes)
                {
                    if (node.PageIndex >= 0 && node.PageIndex < pageCount && !string.IsNullOrWhiteSpace(node.Title))
                        flat.Add((node, depth));
                    Walk(node.Children, depth + 1);
                }
            }
            if (outline != null) Walk(outline, 0);

            var ranges = new List<ChapterRange>(flat.Count);
            for (int i = 0; i < flat.Count; i++)
            {
                var (node, depth) = flat[i];
                // An entry with no later sibling or ancestor-level entry runs to the last page.
                int end = pageCount - 1;
                for (int j = i + 1; j < flat.Count; j++)
                {
                    // The first later entry at the same or a shallower depth ends the range;
                    // deeper entries are sections inside it.
                    if (flat[j].Depth <= depth)
                    {
                        var next = flat[j].Node;
                        // A next entry starting below 5% of its page shares that page. For
                        // example, with a chapter at page 10 and the next one on page 20, a
                        // YFraction of 0 gives end 19 and 0.5 gives end 20.
                        end = next.YFraction > 0.05 ? next.PageIndex : next.PageIndex - 1;
                        break;
                    }
                }
                // The clamp keeps end at or after the start; a next entry at the top of the same
                // page would otherwise give end = start − 1.
                ranges.Add(new ChapterRange(node.Title.Trim(), depth, node.PageIndex, Math.Clamp(end, node.PageIndex, pageCount - 1)));
            }
            return ranges;
        }

        /// <summary>'章'所在的层级：最浅的、至少有两个条目的层级；都只有一个时取最浅层级。</summary>
        private static int ChapterLevel(List<ChapterRange> chapters)
        {
            // For example, one entry at depth 0 and five at depth 1 gives level 1. If every depth
            // has one entry, the shallowest is used, and an empty list gives 0.
            foreach (var level in chapters.GroupBy(c => c.Depth).OrderBy(g => g.Key))
                if (level.Count() >= 2) return level.Key;
            return chapters.Count > 0 ? chapters.Min(c => c.Depth) : 0;
        }

        /// <summary>给定页（从 0 开始）所在的章：标题与页范围；没有大纲或不在任何章里时为 null。</summary>
        internal static (string Title, int From, int To)? ChapterAt(IReadOnlyList<PdfOutlineNode> outline, int pageCount, int page)
        {
            if (pageCount <= 0) return null;
            var chapters = BuildChapterRanges(outline, pageCount);
            int level = ChapterLevel(chapters);
            // When two chapters at that level both contain the page, such as a shared boundary
            // page, the one later in the list wins; no match returns null.
            var hit = chapters.LastOrDefault(c => c.Depth == level && c.From <= page && page <= c.To);
            if (hit != null) return (hit.Title, hit.From, hit.To);
            return null;
        }

        private static string PagesText(ChapterRange c) => PagesText(c.From, c.To);
    }
}
