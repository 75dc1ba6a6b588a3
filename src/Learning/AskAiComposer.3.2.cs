/*
 * Runs the @-mention popup of a question composer and sends the composed question. As the user
 * types after an @, it builds page, chapter and whole-document options from the current book's
 * page count and outline. Accepting an option removes the typed token and loads those pages as
 * text and/or screenshots into pending attachments, tracked in _loads with progress and
 * cancellation. Send refuses to run while any load is in flight; otherwise it moves every pending
 * text, image, file and page into a new AskTurn, clears them and streams the answer into a new
 * assistant message. A not-configured answer offers a setup button that restores the turn's
 * question and attachments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning
{
    public partial class AskAiComposer
    {
        /// <summary>
        /// Rebuilds the option list on each change of the query, and closes the popup when there is
        /// no panel or the book has no pages. A query starting with a digit yields an exact page
        /// option plus chapters whose titles contain the digits. Any other query yields this-page,
        /// this-chapter and whole-document shortcuts, filtered by keyword prefix, plus chapters
        /// whose normalized title contains the query.
        /// </summary>
        private void ShowMentionOptions(string query)
        {
            var panel = PanelProvider?.Invoke();
            var pageCount = panel?.CurrentBookProvider?.Invoke()?.PageCount ?? 0;
            if (panel is null || pageCount <= 0) { CloseMention(); return; }

            // Turns the provider's page into a valid 0-based index: a value of 120 in a 100-page
            // book becomes 99.
            var current = Math.Clamp(panel.CurrentPageProvider?.Invoke() ?? 0, 0, pageCount - 1);
            // Screenshot options are enabled only when the panel reports vision and a page image
            // provider exists.
            var vision = panel.VisionAvailable && PageImageProvider != null;
            var items = new List<MentionOption>();
            var q = query.Trim().ToLowerInvariant();
            var footer = "指定页：接着输入页码，如 @12 或 @12-15";

            // 直接输入页码：给一个精确的选项；格式不对就销提示写法，只当纯文本
            if (q.Length > 0 && char.IsDigit(q[0]))
            {
                // "12-15" gives f = 11 and t = 14, shown as pages 12–15 with a hint of 4 pages (t
                // - f + 1). On failure, the parser's hint replaces the default footer, such as a
                // missing end page or a page beyond the total.
                if (TryParsePages(q, out var f, out var t, out var pageHint, pageCount))
                    items.Add(new MentionOption
                    {
                        Title = f == t ? $"{Loc.F("第 {0} 页", f + 1)}" : $"{Loc.F("第 {0}–{1} 页", f + 1, t + 1)}",
                        Hint = f == t ? "" : Loc.F("{0} 页", t - f + 1),
                        Icon = Icon("FileTextIcon"),
                        From = f, To = t, ImageEnabled = vision,
                    });
                else footer = pageHint ?? footer;
            }

            // Chapters come in outline pre-order. ChapterLevel picks the depth listed when the
            // query is empty.
            var chapters = BuildChapterRanges(panel.OutlineProvider?.Invoke(), pageCount);
            var chapterLevel = ChapterLevel(chapters);
            var nq = NormalizeQuery(q);

            // 数字：按页码匹配。纯文字：按章节标题匹配，并给本页/本章/全文几个快捷项
            if (q.Length > 0 && char.IsDigit(q[0]))
            {
                // 输入了数字：只保留能对上数字的章节，不再并列显示一长串
                var matched = chapters.Where(c => c.Title.ToLowerInvariant().Contains(q)).Take(50).ToList();
                // Indents are relative to the shallowest match, so the list starts at column zero:
                // matches at depths 2 and 3 get indents 0 and 1.
                var minDepth = matched.Count > 0 ? matched.Min(c => c.Depth) : 0;
                foreach (var c in matched)
                    items.Add(ChapterOption(c, null, c.Depth - minDepth));
                // The footer switches to chapter guidance only when every item is a chapter, that
                // is, when no page option was parsed.
                if (matched.Count > 0 && items.Count == matched.Count)
                    footer = Loc.T("选择章节，或输入页码如 @12、@12-15");
            }
            else
            {
                // A keyword list passes when the query is empty or is a prefix of one of its
                // keywords. For example, "b" matches "benye" and "by", so the this-page item
                // shows.
                if (Matches("本页", "本", "当前页", "benye", "by", "page", "this"))
                    items.Add(new MentionOption
                    {
                        Title = Loc.T("本页"), Hint = Loc.F("第 {0} 页", current + 1),
                        Icon = Icon("FileTextIcon"), From = current, To = current, ImageEnabled = vision,
                    });

                // The flat list is in pre-order, so the last chapter containing the current page
                // is the innermost such section.
                var chapter = chapters.LastOrDefault(c => c.From <= current && current <= c.To);
                if (chapter != null && Matches("本章", "本", "当前章", "章节", "benzhang", "bz", "chapter"))
                    items.Add(ChapterOption(chapter, Loc.T("本章"), 0));

                if (Matches("全文", "全", "整本", "quanwen", "qw", "all", "doc"))
                    items.Add(new MentionOption { Title = Loc.T("全文"), Hint = Loc.F("共 {0} 页", pageCount), Icon = Icon("ListTreeIcon"), From = 0, To = pageCount - 1, ImageEnabled = vision });

                // An empty query lists only chapters at or above chapterLevel. A text query
                // searches normalized titles at every depth. Both are capped at 50 entries.
                var list = (q.Length == 0 ? chapters.Where(c => c.Depth <= chapterLevel)
                                          : chapters.Where(c => NormalizeQuery(c.Title).Contains(nq))).Take(50).ToList();
                var minDepth = list.Count > 0 ? list.Min(c => c.Depth) : 0;
                foreach (var c in list)
                    items.Add(ChapterOption(c, null, c.Depth - minDepth));

                footer = chapters.Count > 0
                    ? Loc.T("输入章节标题搜索；指定页：@12 或 @12-15")
                    : "指定页：接着输入页码，如 @12 或 @12-15" + Loc.T("（本文档没有大纲，不能按章节引用）");
            }
            // A text query with no matches closes the popup. A digit query keeps it open, even
            // with an empty list, so the parse hint in the footer stays visible.
            if (items.Count == 0 && q.Length > 0 && !char.IsDigit(q[0])) { CloseMention(); return; }

            MentionFooter.Text = footer;
            // The list collapses when empty, but the popup still opens to show the footer.
            MentionList.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            MentionList.ItemsSource = items;
            MentionList.SelectedItem = items.FirstOrDefault(o => o.Selectable);
            MentionPopup.IsOpen = true;

            Geometry Icon(string key) => (Geometry)FindResource(key);

            // q is already lowercased, and the comparison is ordinal.
            bool Matches(params string[] keys) =>
                q.Length == 0 || keys.Any(k => k.StartsWith(q, StringComparison.Ordinal));

            // With a header (the this-chapter shortcut), the header is the title and the hint
            // shows the chapter title cut to 20 characters plus its pages. Without one, the title
            // is indented with one full-width space per relative level.
            MentionOption ChapterOption(ChapterRange c, string header, int indent) => new MentionOption
            {
                Title = header ?? new string('　', indent) + c.Title,
                Hint = header == null ? PagesText(c) : $"{Shorten(c.Title, 20)} · {PagesText(c)}",
                Icon = Icon("ListTreeIcon"),
                From = c.From, To = c.To, ImageEnabled = vision,
            };
        }

        /// 解析 "12" 或 "12-15"（从 1 数起），输出从 0 起的页范围；写得不完整或超出页数时给出提示。
        private bool TryParsePages(string text, out int from, out int to, out string error, int pageCount = -1)
        {
            // A pageCount of -1 means the count is read from the current book.
            from = to = 0; error = null;
            if (pageCount < 0) pageCount = PanelProvider?.Invoke()?.CurrentBookProvider?.Invoke()?.PageCount ?? 0;
            // Group 1 holds the first page and group 2 the end page. If group 2 matches but is
            // empty, the input has a trailing dash, as in "12-".
            var match = PageRangeRegex.Match(text);
            if (!match.Success || pageCount <= 0)
            {
                error = Loc.T("输入页码，如 12 或 12-15");
                return false;
            }
            var first = int.Parse(match.Groups[1].Value);
            var last = match.Groups[2].Success && match.Groups[2].Value.Length > 0 ? int.Parse(match.Groups[2].Value) : first;
            if (match.Groups[2].Success && match.Groups[2].Value.Length == 0)
            {
                error = Loc.T("接着输入结束页");
                return false;
            }
            // Reversed input is accepted: "15-12" is treated as "12-15".
            if (first > last) (first, last) = (last, first);
            // Page 0, or an end beyond the total, is rejected, and the message includes the total.
            if (first < 1 || last > pageCount)
            {
                error = Loc.F("超出页数（共 {0} 页）", pageCount);
                return false;
            }
            // Converts the 1-based input to 0-based indices: "12" gives from = to = 11.
            from = first - 1;
            to = last - 1;
            return true;
        }

        /// 把大纲扁平化成有序的章节列表，每章的页范围延到下一章开始（章内可能有小节，让提问时尽量全）。
        private static List<ChapterRange> BuildChapterRanges(IReadOnlyList<PdfOutlineNode> outline, int pageCount)
        {
            // Collects outline nodes in pre-order together with their nesting depth.
            var flat = new List<(PdfOutlineNode Node, int Depth)>();
            void Walk(IReadOnlyList<PdfOutlineNode> nodes, int depth)
            {
                foreach (var n in nodes)
                {
                    // Entries with an out-of-range page or a blank title are skipped, but their
                    // children are still walked, so valid descendants are kept at their own depth.
                    if (n.PageIndex >= 0 && n.PageIndex < pageCount && !string.IsNullOrWhiteSpace(n.Title))
                        flat.Add((n, depth));
                    Walk(n.Children, depth + 1);
                }
            }
            if (outline != null) Walk(outline, 0);

            var list = new List<ChapterRange>(flat.Count);
            for (var i = 0; i < flat.Count; i++)
            {
                var (node, depth) = flat[i];
                // 下一个不比自己更深的节点（兄弟、堂兄弟、父亲“下一个”都算）决定本章的终点
                var end = pageCount - 1;
                for (var j = i + 1; j < flat.Count; j++)
                    if (flat[j].Depth <= depth)
                    {
                        // If the next heading sits more than 5% down its page, that page is shared
                        // and ends this chapter. Otherwise the chapter stops on the page before. A
                        // next heading on page 20 at 0.3 gives end 20; at 0.0 it gives end 19.
                        end = flat[j].Node.YFraction > 0.05 ? flat[j].Node.PageIndex : flat[j].Node.PageIndex - 1;
                        break;
                    }
                // The clamp keeps the end from falling before the start, as when the next heading
                // tops the very next page (end = start - 1 becomes start). It also keeps the end
                // inside the document.
                list.Add(new ChapterRange(node.Title.Trim(), depth, node.PageIndex, Math.Clamp(end, node.PageIndex, pageCount - 1)));
            }
            return list;
        }

        /// 选最浅的、至少有 2 个章节的那一层；都不够时取最浅的一层。
        private static int ChapterLevel(List<ChapterRange> chapters)
        {
            // Depth counts {0: 1, 1: 5} give level 1. If no depth has two chapters, the shallowest
            // depth is used, and an empty list gives 0.
            foreach (var g in chapters.GroupBy(c => c.Depth).OrderBy(g => g.Key))
                if (g.Count() >= 2) return g.Key;
            return chapters.Count > 0 ? chapters.Min(c => c.Depth) : 0;
        }

        private static string PagesText(ChapterRange c) =>
            c.From == c.To ? Loc.F("第 {0} 页", c.From + 1) : Loc.F("第 {0}–{1} 页", c.From + 1, c.To + 1);

        private static string Shorten(string s, int max) => s.Length > max ? s[..max] + "…" : s;

        /// <summary>
        /// Moves the selection by step and wraps around, skipping items that cannot be selected.
        /// The loop runs at most items.Count times, so a list with nothing selectable leaves the
        /// selection unchanged.
        /// </summary>
        private void MoveMentionSelection(int step)
        {
            if (MentionList.ItemsSource is not List<MentionOption> items || items.Count == 0) return;
            var i = MentionList.SelectedIndex;
            for (var n = 0; n < items.Count; n++)
            {
                // Adding items.Count keeps the index non-negative: with 5 items, index 0 and step
                // -1 give (0 - 1 + 5) % 5 = 4.
                i = (i + step + items.Count) % items.Count;
                if (items[i].Selectable) { MentionList.SelectedIndex = i; MentionList.ScrollIntoView(items[i]); return; }
            }
        }

        /// 松开鼠标：点在条目里的开关按钮上只选中该项，点在其它位置就直接选用。
        private void MentionList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on anything other than a selectable option are left to the list's default
            // handling.
            if (e.OriginalSource is not FrameworkElement { DataContext: MentionOption opt } || !opt.Selectable) return;
            // Walks up the visual tree as far as the list. A ToggleButton inside the item only
            // selects the option, so the toggle can change without accepting it.
            for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && d != MentionList; d = VisualTreeHelper.GetParent(d))
            {
                if (d is ToggleButton) { MentionList.SelectedItem = opt; return; }
            }
            // The event is marked handled before the option is accepted.
            e.Handled = true;
            AcceptMention(opt);
        }

        private void AcceptMention(MentionOption opt)
        {
            // The caret is clamped to the text length. The typed @ token, from _mentionStart to
            // the caret, is removed only when it starts at or before the caret.
            var caret = Math.Min(QuestionBox.CaretIndex, QuestionBox.Text.Length);
            if (_mentionStart >= 0 && _mentionStart <= caret)
                RemoveToken(_mentionStart, caret);
            CloseMention();
            // The load starts without awaiting, so focus returns to the input at once.
            StartPageLoad(opt.From, opt.To, opt.WantText, opt.WantImage, opt.Label);
            QuestionBox.Focus();
        }

        private void RemoveToken(int start, int end)
        {
            // _suppressMention is raised only for the programmatic edit. finally clears it even if
            // the edit throws.
            _suppressMention = true;
            try
            {
                QuestionBox.Text = QuestionBox.Text.Remove(start, end - start);
                QuestionBox.CaretIndex = start;
            }
            finally
            {
                _suppressMention = false;
            }
        }

        private void CloseMention()
        {
            MentionPopup.IsOpen = false;
            // -1 marks that no mention is active; AcceptMention checks this before removing a
            // token.
            _mentionStart = -1;
        }

        /// <summary>
        /// Fire-and-forget wrapper that discards LoadPagesAsync's result.
        /// </summary>
        private async void StartPageLoad(int from, int to, bool wantText = true, bool wantImage = false, string label = null)
        {
            await LoadPagesAsync(from, to, wantText, wantImage, label);
        }

        /// 读取引用的页面：文字拼成一份附件，截图逐页作为图片附件；读取期间在附件栏显示进度。
        private async Task<bool> LoadPagesAsync(int from, int to, bool wantText = true, bool wantImage = false, string label = null)
        {
            // Returns true when new content was attached, or when nothing new was read but a text
            // file with the same label is already pending.
            var panel = PanelProvider?.Invoke();
            if (panel?.PageTextProvider == null) return false;
            if (wantImage && PageImageProvider == null) wantImage = false;
            if (!wantText && !wantImage) return false;

            var count = to - from + 1;
            // The label doubles as the key for duplicates: a single page, the whole document, or a
            // page range.
            label ??= from == to
                ? Loc.F("第 {0} 页", from + 1)
                : from == 0 && to == (panel.CurrentBookProvider?.Invoke()?.PageCount ?? 0) - 1
                    ? Loc.F("全文（{0} 页）", count)
                    : Loc.F("第 {0}–{1} 页", from + 1, to + 1);

            // Over ManyScreenshotPages screenshots needs confirmation. Declining drops only the
            // images when text is also wanted, and otherwise abandons the load.
            if (wantImage && count > ManyScreenshotPages
                && ThemedMessageBox.Show(Window.GetWindow(this),
                    Loc.F("将把{0}逐页截图发给 AI（{1} 张图）。\n图片多会比较慢、消耗的 token 也多，继续吗？", label, count),
                    Loc.T("截图页数较多"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                if (!wantText) return false;
                wantImage = false;
            }

            // Any page reference clears the standalone flag for the next turn.
            _standalone = false;
            var alreadyAttached = _pendingFiles.Any(f => f.Label == label);
            // Text is skipped when a file with this label is already pending or a load with this
            // label is in flight. In-flight loads are labelled label + " · " + kind.
            if (wantText && (alreadyAttached || _loads.Any(l => l.Label.StartsWith(label + " · ", StringComparison.Ordinal))))
                wantText = false;
            if (!wantText && !wantImage) return alreadyAttached;

            var kind = wantText && wantImage ? Loc.T("文字+截图") : wantImage ? Loc.T("截图") : Loc.T("文字");
            // One progress step per page per kind: text plus screenshots over 3 pages gives 6
            // steps.
            var steps = (wantText ? count : 0) + (wantImage ? count : 0);
            var load = new PendingLoad { Label = label + " · " + kind, Progress = $"0/{steps}" };
            _loads.Add(load);
            RefreshAttachments();

            var sb = new StringBuilder();
            var images = new List<AskImage>();
            var truncated = false;
            var done = 0;

            void Step()
            {
                done++;
                load.Progress = $"{done}/{steps}";
                RefreshAttachments();
            }

            try
            {
                if (wantText)
                {
                    for (var i = from; i <= to; i++)
                    {
                        load.Cts.Token.ThrowIfCancellationRequested();
                        var text = await panel.PageTextProvider.Invoke(i, load.Cts.Token);
                        // If the load was removed from _loads during the await, nothing is
                        // attached and the method returns false.
                        if (!_loads.Contains(load)) return false;
                        if (!string.IsNullOrWhiteSpace(text))
                            sb.Append("【P").Append(i + 1).Append("】\n").Append(text.Trim()).Append("\n\n");
                        Step();
                        // Reading stops once the text passes MaxFileChars. The rest of the range
                        // is not read, and the attachment is flagged as truncated.
                        if (sb.Length > MaxFileChars) { truncated = true; break; }
                    }
                }
                if (wantImage)
                {
                    for (var i = from; i <= to; i++)
                    {
                        load.Cts.Token.ThrowIfCancellationRequested();
                        var bytes = await PageImageProvider.Invoke(i);
                        if (!_loads.Contains(load)) return false;
                        if (bytes != null && bytes.Length != 0)
                            images.Add(new AskImage(bytes, Loc.F("第 {0} 页截图", i + 1)));
                        Step();
                    }
                }

                // Remove returns false when the load was removed elsewhere. In that case the
                // result is dropped.
                if (!_loads.Remove(load)) return false;
                // Text beyond MaxFileChars is trimmed from the final page.
                if (sb.Length > MaxFileChars) sb.Length = MaxFileChars;
                if (sb.Length > 0) _pendingFiles.Add(new AskFile(label, sb.ToString().TrimEnd(), truncated));
                // Screenshot labels include the page number, so referencing the same page again
                // adds no duplicate image.
                foreach (var img in images)
                    if (!_pendingImages.Any(x => x.Label == img.Label))
                        _pendingImages.Add(img);

                // Warns when text was requested but neither text nor images came back.
                if (wantText && sb.Length == 0 && images.Count == 0)
                    Toast.Warning(Loc.F("{0}没有读到文字（可能是扫描页、OCR 还没完成），可以改用截图", label));
                if (truncated)
                    Toast.Show(Loc.F("{0}内容太长，只引用了前 {1} 万字", label, 6), ToastKind.Info, null, null, 4000);
                RefreshAttachments();
                return sb.Length > 0 || images.Count > 0;
            }
            catch (OperationCanceledException)
            {
                // Cancellation removes the load without any message. Other failures below are also
                // logged and shown as a warning.
                _loads.Remove(load);
            }
            catch (Exception ex)
            {
                _loads.Remove(load);
                Logger.Log("[问 AI 面板] 读取引用页面失败: " + ex.Message);
                Toast.Warning(Loc.F("读取{0}失败：{1}", label, ex.Message));
            }
            RefreshAttachments();
            return false;
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // While a request runs, the button stops it instead of sending.
            if (_cts != null) { CancelCurrent(false); return; }
            Send();
        }

        private async void Send()
        {
            if (_cts != null) return;
            // Sending waits until every page load has finished, so no attachment is lost halfway.
            if (_loads.Count > 0)
            {
                Toast.Warning(Loc.T("引用的页面还在读取，稍等一下再发送"));
                return;
            }
            var question = QuestionBox.Text.Trim();
            // Nothing is sent when there is neither a question nor any pending attachment.
            if (question.Length == 0 && _pendingTexts.Count == 0 && _pendingImages.Count == 0 && _pendingFiles.Count == 0) return;
            var panel = PanelProvider?.Invoke();
            if (panel is null) return;

            var hasQuoted = _pendingTexts.Count > 0 || _pendingImages.Count > 0;
            // The source is empty for a standalone turn. It is taken from the pending pages when
            // there are quoted texts or images, and from the current view otherwise.
            var turn = new AskTurn
            {
                Question = question,
                Source = _standalone ? string.Empty : hasQuoted ? panel.SourceTagFor(_pendingPages) : panel.CurrentSourceTag(),
                Companion = Companion,
                Standalone = _standalone,
            };
            // Pending items move into the turn and are cleared before the request, so the composer
            // is immediately empty for the next question.
            turn.Texts.AddRange(_pendingTexts);
            turn.Images.AddRange(_pendingImages);
            turn.Files.AddRange(_pendingFiles);
            turn.SourcePages.AddRange(_pendingPages);
            _pendingPages.Clear();
            _pendingTexts.Clear();
            _pendingImages.Clear();
            _pendingFiles.Clear();
            QuestionBox.Text = string.Empty;
            RefreshAttachments();

            AddUserMessage(turn);
            var (answerBox, copyButton, copyTableButton, usageText) = AddAssistantMessage();
            var cts = new CancellationTokenSource();
            _cts = cts;
            SetBusy(true);
            // waiting flips once, on the first chunk, so WaitingChanged(false) fires a single
            // time.
            var waiting = true;
            WaitingChanged?.Invoke(true);
            var body = string.Empty;

            void OnChunk(string chunk)
            {
                if (waiting)
                {
                    waiting = false;
                    WaitingChanged?.Invoke(false);
                }
                // body accumulates the whole answer, and each chunk re-renders it in full.
                body += chunk;
                RenderAnswer(answerBox, body, true);
            }

            void OnUsage(string usage)
            {
                usageText.Text = usage;
                usageText.Visibility = Visibility.Visible;
            }

            try
            {
                // The request gets the previous turns plus this one; this method does not add the
                // turn to _turns. Errors are only logged, and the token source is disposed either
                // way.
                await panel.AskInlineAsync(_turns.Append(turn).ToList(), OnChunk, OnUsage, AddNotice, cts.Token);
            }
            catch (Exception e)
            {
                Logger.Log("[问 AI 面板] 提问失败: " + e.Message);
            }
            finally
            {
                cts.Dispose();
            }
        }

        /// AI 还没配置：回答里给出说明和“去设置 AI”按钮；设置好后把问题和附件放回，能直接重发就重发。
        private void ShowNotConfigured(RichTextBox answerBox, LearningPanel panel, AskTurn turn)
        {
            RenderAnswer(answerBox, LearningPanel.NotConfiguredMessage, false);
            // The setup button is inserted right after the answer box, so it needs a Panel parent;
            // otherwise only the message is shown.
            if (answerBox.Parent is not Panel block) return;

            var setup = new Button
            {
                Content = Loc.T("去设置 AI"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 4),
            };
            setup.SetResourceReference(StyleProperty, "LearnPrimaryButton");
            setup.Click += (_, _) =>
            {
                // If setup is not completed, the button stays for another try.
                if (!panel.OpenLlmSetup()) return;
                block.Children.Remove(setup);

                var hasDraft = QuestionBox.Text.Trim().Length > 0;
                // When there is no draft and nothing is running, this turn's bubbles are removed
                // so the resend replaces them. Otherwise the answer asks the user to resend by
                // hand.
                var view = !hasDraft && _cts == null ? _turnViews.FirstOrDefault(v => v.Turn == turn) : null;
                if (view != null)
                {
                    if (view.UserBubble != null) MessagesPanel.Children.Remove(view.UserBubble);
                    MessagesPanel.Children.Remove(view.AnswerBubble);
                    _usageLabels.Remove(view.Usage);
                    _turnViews.Remove(view);
                }
                else
                {
                    RenderAnswer(answerBox, Loc.T("AI 已经连上了。问题放回了输入框，按 Enter 再发一次。"), false);
                }

                // The turn's attachments return to pending, and its pages are unioned to avoid
                // duplicates. A typed draft is not overwritten.
                _pendingTexts.AddRange(turn.Texts);
                _pendingImages.AddRange(turn.Images);
                _pendingFiles.AddRange(turn.Files);
                _pendingPages.UnionWith(turn.SourcePages);
                if (!hasDraft) QuestionBox.Text = turn.Question;
                _companion = turn.Companion;
                _standalone = turn.Standalone;
                RefreshAttachments();

                if (!hasDraft && _cts == null) Send();
                else FocusInput();
            };
            block.Children.Insert(block.Children.IndexOf(answerBox) + 1, setup);
        }

        private void CancelCurrent(bool detach)
        {
            var cts = _cts;
            if (cts == null) return;
            // With detach, the busy state clears at once. Without it, the running Send keeps _cts
            // and only its token is cancelled. Exceptions thrown by Cancel are ignored.
            if (detach)
            {
                _cts = null;
                SetBusy(false);
            }
            try { cts.Cancel(); }
            catch { }
        }

        private void SetBusy(bool busy)
        {
            // Swaps the send icon and tooltip between send and stop.
            SendIconPath.Data = (Geometry)FindResource(busy ? "StopSquareIcon" : "SendHorizontalIcon");
            SendButton.ToolTip = busy ? Loc.T("停止生成（Esc）") : Loc.T("发送（Enter）");
            UpdatePillDot();
        }

        private void NewChatButton_Click(object sender, RoutedEventArgs e)
        {
            ResetConversation();
            FocusInput();
        }

        private void ResetConversation()
        {
            // Cancels with detach before clearing turns, message views and usage labels, so the
            // busy state resets too.
            CancelCurrent(true);
            _turns.Clear();
            MessagesPanel.Children.Clear();
            _usageLabels.Clear();
            _turnViews.Clear();
            MessagesScroll.Visibility = Visibility.Collapsed;
            NewChatButton.Visibility = Visibility.Collapsed;
            _loadedConversationId = null;
            _companion = false;
            _standalone = false;
            UpdateStarters();
            // History is reloaded only in maximized mode.
            if (_maximized) ReloadHistory();
            UpdateCardSize();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AddUserMessage(AskTurn turn)
        {
            var content = new StackPanel();
            // Chips are added in order: quoted texts, then files, then images at height 40.
            if (turn.Texts.Count > 0 || turn.Images.Count > 0 || turn.Files.Count > 0)
            {
                var chips = new WrapPanel();
                foreach (var text in turn.Texts)
                    chips.Children.Add(BuildTextChip(text, null));
                foreach (var file in turn.Files)
                    chips.Children.Add(BuildFileChip(file, null));
                foreach (var image in turn.Images)
                    chips.Children.Add(BuildImageChip(image, null, 40));
                content.Children.Add(chips);
            }
            if (turn.DisplayNote != null)
            {
                var note = new TextBlock
                {
                    Text = turn.DisplayNote,
                    FontSize = DesignTokens.FontSizeCaption,
                    Margin = new Thickness(0, 0, 0, 2),
                };
                note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
                content.Children.Add(note);
            }

            // DisplayQuestion takes precedence over Question. An empty result shows a placeholder
            // in secondary color.
            var shown = turn.DisplayQuestion ?? turn.Question;
            var questionText = new TextBlock
            {
                Text = shown.Length > 0 ? shown : Loc.T("（直接解释）"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = DesignTokens.FontSizeBodyLarge,
            };
            questionText.SetResourceReference(TextBlock.ForegroundProperty, shown.Length > 0 ? "TextColor" : "SecondaryTextColor");
            content.Children.Add(questionText);

            var bubble = new Border
            {
                Tag = "user",
                HorizontalAlignment = HorizontalAlignment.Right,
                MaxWidth = UserBubbleMaxWidth,
                Margin = new Thickness(40, 8, 0, 0),
                Padding = new Thickness(10, 6, 10, 6),
                CornerRadius = DesignTokens.RadiusLarge,
                Child = content,
            };
            bubble.SetResourceReference(Border.BackgroundProperty, "ButtonHoverColor");
            AppendMessage(bubble);
            // Records the turn together with its bubble in _pendingTurn.
            _pendingTurn = (turn, bubble);
        }
    }
}
