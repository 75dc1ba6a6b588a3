/*
 * Drives the @-mention popup and sending a question. ShowMentionOptions turns the text typed after
 * @ into page, chapter and whole-document options. AcceptMention removes that typed token and
 * loads the chosen pages, either through UseCustomPages or through LoadPagesAsync. LoadPagesAsync
 * registers a PendingLoad in _loads while it reads, then moves the text and screenshots into the
 * pending lists; Send refuses to run while _loads is non-empty. Send packs the question and those
 * pending lists into an AskTurn and clears them, and SendTurn streams the answer while _cts marks
 * the panel busy. On success SendTurn appends the turn to _turns; on failure it attaches a retry
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning
{
    public partial class AskAiComposer : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Rebuilds the popup for the query typed after @. A query starting with a digit is parsed
        /// as a page range, and chapters whose titles contain those digits are listed too. Any
        /// other query offers this-page, this-chapter and whole-document shortcuts filtered by
        /// prefix, followed by a chapter title search.
        /// </summary>
        private void ShowMentionOptions(string query)
        {
            var panel = PanelProvider?.Invoke();
            // A missing panel, book or provider yields 0 pages, and the next line then closes the
            // popup.
            var pageCount = panel?.CurrentBookProvider?.Invoke()?.PageCount ?? 0;
            if (panel is null || pageCount <= 0) { CloseMention(); return; }

            // pageCount is at least 1 here. A provider reporting page 40 in a 30-page book is
            // clamped to 29, so the this-page item stays in range.
            var current = Math.Clamp(panel.CurrentPageProvider?.Invoke() ?? 0, 0, pageCount - 1);
            // Screenshots are offered only when the panel reports vision support and an image
            // provider is set; each option carries this as ImageEnabled.
            var vision = panel.VisionAvailable && PageImageProvider != null;
            var items = new List<MentionOption>();
            var q = query.Trim().ToLowerInvariant();
            // Default footer. The digit branch may swap it for a parse hint, and the text branch
            // always replaces it.
            var footer = "指定页：接着输入页码，如 @12 或 @12-15";

            // 直接输入页码：给一个精确的选项；格式不对就销提示写法，只当纯文本
            if (q.Length > 0 && char.IsDigit(q[0]))
            {
                // f and t are zero-based (shown as f + 1). For input "12-15" they would be 11 and
                // 14, giving the title 第 12–15 页 and the hint 4 页. On failure a non-null pageHint
                // becomes the footer, so the popup can open with no page item but with the correct
                // syntax.
                if (TryParsePages(q, out var f, out var t, out var pageHint, pageCount))
                    items.Add(new MentionOption
                    {
                        Title = f == t ? $"{Loc.F("第 {0} 页", f + 1)}" : $"{Loc.F("第 {0}–{1} 页", f + 1, t + 1)}",
                        Hint = f == t ? "" : Loc.F("{0} 页", t - f + 1),
                        Icon = Icon("FileTextIcon"), Label = PagesText(f, t),
                        From = f, To = t, ImageEnabled = vision,
                    });
                else footer = pageHint ?? footer;
            }

            // The chapter ranges are shared by both branches. ChapterLevel sets the depth cutoff
            // used when the query is empty.
            var chapters = BuildChapterRanges(panel.OutlineProvider?.Invoke(), pageCount);
            var chapterLevel = ChapterLevel(chapters);
            // nq is compared only against normalized chapter titles, in the text branch.
            var nq = NormalizeQuery(q);

            // 数字：按页码匹配。纯文字：按章节标题匹配，并给本页/本章/全文几个快捷项
            if (q.Length > 0 && char.IsDigit(q[0]))
            {
                // 输入了数字：只保留能对上数字的章节，不再并列显示一长串
                var matched = chapters.Where(c => c.Title.ToLowerInvariant().Contains(q)).Take(50).ToList();
                // Indentation is relative to the shallowest match, so results start flush left.
                // Matches at depths 2 and 3 get 0 and 1 full-width spaces.
                var minDepth = matched.Count > 0 ? matched.Min(c => c.Depth) : 0;
                foreach (var c in matched)
                    items.Add(ChapterOption(c, null, c.Depth - minDepth));
                // The chapter hint is shown only when every item is a chapter, that is, when no
                // page option was added above.
                if (matched.Count > 0 && items.Count == matched.Count)
                    footer = Loc.T("选择章节，或输入页码如 @12、@12-15");
            }
            else
            {
                // An empty query shows every shortcut. Otherwise any key that starts with q
                // matches: "b" hits "benye" and "by", and "本" hits both this page and this
                // chapter.
                if (Matches("本页", "本", "当前页", "benye", "by", "page", "this"))
                    items.Add(new MentionOption
                    {
                        Title = Loc.T("本页"), Hint = Loc.F("第 {0} 页", current + 1),
                        Icon = Icon("FileTextIcon"), Label = PagesText(current, current), From = current, To = current, ImageEnabled = vision,
                    });

                // Picks the last outline range whose From..To contains the current page.
                var chapter = chapters.LastOrDefault(c => c.From <= current && current <= c.To);
                if (chapter != null && Matches("本章", "本", "当前章", "章节", "benzhang", "bz", "chapter"))
                    items.Add(ChapterOption(chapter, Loc.T("本章"), 0));

                if (Matches("全文", "全", "整本", "quanwen", "qw", "all", "doc"))
                    items.Add(new MentionOption { Title = Loc.T("全文"), Hint = Loc.F("共 {0} 页", pageCount), Icon = Icon("ListTreeIcon"), Label = Loc.F("全文（{0} 页）", pageCount), From = 0, To = pageCount - 1, ImageEnabled = vision });

                // An empty query lists chapters down to chapterLevel; otherwise it is a title
                // search. Either way at most 50 entries are shown.
                var list = (q.Length == 0 ? chapters.Where(c => c.Depth <= chapterLevel)
                                          : chapters.Where(c => NormalizeQuery(c.Title).Contains(nq))).Take(50).ToList();
                var minDepth = list.Count > 0 ? list.Min(c => c.Depth) : 0;
                foreach (var c in list)
                    items.Add(ChapterOption(c, null, c.Depth - minDepth));

                footer = chapters.Count > 0
                    ? Loc.T("输入章节标题搜索；指定页：@12 或 @12-15")
                    : "指定页：接着输入页码，如 @12 或 @12-15" + Loc.T("（本文档没有大纲，不能按章节引用）");
            }
            // A text query matching nothing closes the popup, so "@word" stays plain text. A digit
            // query keeps it open, with the list collapsed, to show the hint.
            if (items.Count == 0 && q.Length > 0 && !char.IsDigit(q[0])) { CloseMention(); return; }

            MentionFooter.Text = footer;
            MentionList.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            MentionList.ItemsSource = items;
            // Preselects the first selectable item. MoveMentionSelection skips non-selectable
            // items the same way.
            MentionList.SelectedItem = items.FirstOrDefault(o => o.Selectable);
            MentionPopup.IsOpen = true;

            Geometry Icon(string key) => (Geometry)FindResource(key);

            // The comparison is ordinal against the already lowercased query, so each key must
            // begin with q exactly.
            bool Matches(params string[] keys) =>
                q.Length == 0 || keys.Any(k => k.StartsWith(q, StringComparison.Ordinal));

            // With no header the title is the chapter title indented by `indent` full-width
            // spaces. With a header (this chapter) the header is the title and the hint also shows
            // the chapter title cut to 20 characters.
            MentionOption ChapterOption(ChapterRange c, string header, int indent) => new MentionOption
            {
                Title = header ?? new string('　', indent) + c.Title,
                Hint = header == null ? PagesText(c) : $"{Shorten(c.Title, 20)} · {PagesText(c)}",
                Icon = Icon("ListTreeIcon"), Label = $"§ {Shorten(c.Title, 24)}（{PagesText(c)}）",
                From = c.From, To = c.To, ImageEnabled = vision,
            };
        }

        /// <summary>
        /// Converts zero-based pages to text: (0,0) gives 第 1 页 and (2,4) gives 第 3–5 页.
        /// </summary>
        private static string PagesText(int from, int to) =>
            from == to ? Loc.F("第 {0} 页", from + 1) : Loc.F("第 {0}–{1} 页", from + 1, to + 1);

        /// <summary>
        /// Cuts to max characters and adds an ellipsis: ("abcdef", 3) gives "abc…". A string
        /// exactly max long is returned unchanged.
        /// </summary>
        private static string Shorten(string s, int max) => s.Length > max ? s.Substring(0, max) + "…" : s;

        /// <summary>
        /// Moves the highlight by step with wrap-around, skipping non-selectable items. With 5
        /// items at index 4 and step +1 it lands on 0. The loop runs at most Count times, so a list
        /// with nothing selectable leaves the selection unchanged.
        /// </summary>
        private void MoveMentionSelection(int step)
        {
            // Works only on the List assigned by ShowMentionOptions; any other or empty source
            // does nothing.
            if (MentionList.ItemsSource is not List<MentionOption> items || items.Count == 0) return;
            var i = MentionList.SelectedIndex;
            for (int n = 0; n < items.Count; n++)
            {
                i = (i + step + items.Count) % items.Count;
                if (items[i].Selectable) { MentionList.SelectedIndex = i; MentionList.ScrollIntoView(items[i]); return; }
            }
        }

        private void MentionList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 点在条目里的切换按钮上：只选中该项，不直接接受。
            if ((e.OriginalSource as FrameworkElement)?.DataContext is MentionOption o && o.Selectable)
            {
                // Walks visual parents up to the list. A click inside an item's toggle button only
                // selects that item, so its toggles can be flipped without accepting it.
                for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && d != MentionList; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
                    if (d is System.Windows.Controls.Primitives.ToggleButton) { MentionList.SelectedItem = o; return; }
                // Marks the click handled before accepting, so the list does no further processing
                // of this click.
                e.Handled = true;
                AcceptMention(o);
            }
        }

        private void AcceptMention(MentionOption opt)
        {
            // Caret is clamped to the text length before it is used as the end of the token.
            var end = Math.Min(QuestionBox.CaretIndex, QuestionBox.Text.Length);
            // A _mentionStart of -1 means no active token. Otherwise the text from the @ position
            // to the caret is removed.
            if (_mentionStart >= 0 && _mentionStart <= end)
                RemoveToken(_mentionStart, end);
            // Must come after RemoveToken, because CloseMention resets _mentionStart to -1.
            CloseMention();
            // Page options send text through UseCustomPages and load screenshots separately as
            // image-only. Other options load text and images together under the option's own
            // label.
            if (opt.IsPages)
            {
                if (opt.WantText)
                    UseCustomPages(opt.From, opt.To);

                if (opt.WantImage)
                    StartPageLoad(opt.From, opt.To, wantText: false, wantImage: true);
            }
            else
            {
                StartPageLoad(opt.From, opt.To, opt.WantText, opt.WantImage, opt.Label);
            }
            QuestionBox.Focus();
        }

        private void RemoveToken(int start, int end)
        {
            // 删除 token 会改变输入框文本，提示框不能再次把它当成输入内容打开。
            _suppressMention = true;
            // Puts the caret where the removed token began.
            try { QuestionBox.Text = QuestionBox.Text.Remove(start, end - start); QuestionBox.CaretIndex = start; }
            finally { _suppressMention = false; }
        }

        /// <summary>
        /// -1 marks that no mention is in progress; AcceptMention checks this.
        /// </summary>
        private void CloseMention() { MentionPopup.IsOpen = false; _mentionStart = -1; }

        /// <summary>
        /// Fire-and-forget wrapper for synchronous callers; the boolean result of LoadPagesAsync is
        /// discarded.
        /// </summary>
        private async void StartPageLoad(int from, int to, bool wantText = true, bool wantImage = false, string? label = null)
        {
            await LoadPagesAsync(from, to, wantText, wantImage, label);
        }

        /// <summary>按页截图会逐页送图给模型（更慢、更费 token）；超过上限时询问一下。</summary>
        private bool ConfirmManyScreenshots(string label, int count)
        {
            // Counts up to and including ManyScreenshotPages pass without asking.
            if (count <= ManyScreenshotPages) return true;
            return ThemedMessageBox.Show(Window.GetWindow(this),
                Loc.F("将把{0}逐页截图发给 AI（{1} 张图）。\n图片多会比较慢、消耗的 token 也多，继续吗？", label, count),
                Loc.T("截图页数较多"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Reads page text and/or screenshots for from..to into the pending attachments. It returns
        /// true when something was added, or when the same text is already pending and nothing else
        /// was requested. Progress is shown through a PendingLoad entry in _loads.
        /// </summary>
        private async Task<bool> LoadPagesAsync(int from, int to, bool wantText = true,
            bool wantImage = false, string? label = null, bool quiet = false, bool confirmed = false)
        {
            var panel = PanelProvider?.Invoke();
            if (panel?.PageTextProvider == null) return false;
            // Without an image provider an image request is quietly dropped; if no text was wanted
            // either, the method returns false.
            if (wantImage && PageImageProvider == null) wantImage = false;
            if (!wantText && !wantImage) return false;

            // The whole-document label is used only when the range runs from page 0 to the last
            // page: 0..29 in a 30-page book gives 全文（30 页）.
            label ??= from == to ? Loc.F("第 {0} 页", from + 1)
                                 : (from == 0 && to == (panel.CurrentBookProvider?.Invoke()?.PageCount ?? 0) - 1
                                     ? Loc.F("全文（{0} 页）", to - from + 1)
                                     : Loc.F("第 {0}–{1} 页", from + 1, to + 1));
            // 按页截图会逐页送图给模型：页数多时先询问一下。
            if (wantImage && !confirmed && !ConfirmManyScreenshots(label, to - from + 1))
            {
                // Image-only request declined, so there is nothing left to load.
                if (!wantText) return false;      // 只截图却没确认 → 放弃
                wantImage = false;                 // 有文字可取：继续读文字
            }

            // Any page load leaves standalone mode, so the next send is tagged with a document
            // source.
            _standalone = false;
            // 已有同一文件的引用 / 正在读取：文字部分不再重复入账；截图部分仍照常追加。
            bool sameFilePresent = _pendingFiles.Any(f => f.Name == label);
            // Duplicate text means either a pending file with the same label, or a running,
            // uncancelled load whose label starts with label + " ·" (the form built below).
            if (wantText && (sameFilePresent || _loads.Any(l => l.Cts.Token.IsCancellationRequested == false && l.Label.StartsWith(label + " ·"))))
            {
                wantText = false;
            }

            // Nothing new to load; this reports true if the text is already attached.
            if (!wantText && !wantImage) return sameFilePresent;
            string what = wantText && wantImage ? Loc.T("文字+截图") : wantImage ? Loc.T("截图") : Loc.T("文字");
            // Each kind counts one step per page: pages 3–5 with both kinds gives 6 steps, so
            // progress starts at "0/6".
            int steps = (wantText ? to - from + 1 : 0) + (wantImage ? to - from + 1 : 0);
            var load = new PendingLoad { Label = label + " · " + what, Progress = $"0/{steps}" };
            // While this entry is in _loads, Send refuses to run.
            _loads.Add(load);
            RefreshAttachments();

            var sb = new System.Text.StringBuilder();
            var images = new List<(AskImage Image, int Page)>();
            bool truncated = false;
            int done = 0;

            // Advances the progress text after each page and redraws the attachment bar.
            void Tick()
            {
                done++;
                load.Progress = $"{done}/{steps}";
                RefreshAttachments();
            }

            try
            {
                if (wantText)
                    for (int i = from; i <= to; i++)
                    {
                        // Checked once per page; the thrown OperationCanceledException is caught
                        // below.
                        load.Cts.Token.ThrowIfCancellationRequested();
                        var t = await panel.PageTextProvider(i, load.Cts.Token);
                        // The entry was removed while awaiting, so this load was abandoned and its
                        // result is not written back.
                        if (!_loads.Contains(load)) return false;   // 读取中被移除：不再写回 UI
                        // Non-blank pages are prefixed with a one-based marker, so page index 0
                        // becomes 【P1】.
                        if (!string.IsNullOrWhiteSpace(t)) sb.Append("【P").Append(i + 1).Append("】\n").Append(t.Trim()).Append("\n\n");
                        Tick();
                        // Stops reading as soon as the buffer exceeds MaxFileChars; the file is
                        // then flagged as truncated.
                        if (sb.Length > MaxFileChars) { truncated = true; break; }
                    }
                if (wantImage)
                    for (int i = from; i <= to; i++)
                    {
                        load.Cts.Token.ThrowIfCancellationRequested();
                        var png = await PageImageProvider!(i);
                        if (!_loads.Contains(load)) return false;
                        if (png != null && png.Length > 0) images.Add((new AskImage(png, Loc.F("第 {0} 页截图", i + 1)), i));
                        Tick();
                    }
                // Only a load still registered commits its result. Remove also releases the block
                // on Send.
                if (!_loads.Remove(load)) return false;
                // Trims the overshoot from the last page so the text is exactly MaxFileChars long.
                if (sb.Length > MaxFileChars) sb.Length = MaxFileChars;
                if (sb.Length > 0)
                {
                    var file = new AskFile(label, sb.ToString().TrimEnd(), truncated);
                    // _filePages remembers the page range each file came from.
                    _pendingFiles.Add(file); _filePages[file] = (from, to);
                }
                // Image labels contain the page number, so a page already screenshotted is not
                // attached twice.
                foreach (var (img, page) in images)
                    if (!_pendingImages.Any(x => x.Label == img.Label))   // 按标签去重
                    {
                        _pendingImages.Add(img); _imagePages[img] = page;
                    }
                // Warns only when text was requested and neither text nor images came back; quiet
                // suppresses the warning. The truncation notice shows MaxFileChars in units of ten
                // thousand, so 50000 shows as 5.
                if (wantText && sb.Length == 0 && images.Count == 0)
                {
                    if (!quiet) Toast.Warning(Loc.F("{0}未识别到文字，可改用截图", label));
                }
                else if (truncated)
                    Toast.Show(Loc.F("{0}过长，仅引用前 {1} 万字", label, MaxFileChars / 10000), ToastKind.Info);
                RefreshAttachments();
                return sb.Length > 0 || images.Count > 0;
            }
            catch (OperationCanceledException) { _loads.Remove(load); }
            catch (Exception ex)
            {
                _loads.Remove(load);
                Logger.Log("[问 AI 面板] 读取引用页面失败: " + ex.Message);
                Toast.Warning(Loc.F("读取{0}失败", label));
            }
            RefreshAttachments();
            return false;
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // While a turn runs, the same button stops it. With detach false the busy state stays
            // until the turn's completion callback clears it.
            if (_cts != null) { CancelCurrent(detach: false); return; }   // 发送按钮兼做停止
            Send();
        }

        private async void Send()
        {
            // Only one turn at a time.
            if (_cts != null) return;
            if (_loads.Count > 0)
            {
                Toast.Warning(Loc.T("正在读取引用的页面，请稍候发送"));
                return;
            }
            var question = QuestionBox.Text.Trim();
            // An empty question with no references sends nothing.
            if (question.Length == 0 && _pendingTexts.Count == 0 && _pendingImages.Count == 0 && _pendingFiles.Count == 0) return;
            var panel = PanelProvider?.Invoke();
            if (panel == null) return;

            // 需要自动附上当前页时，先把它读进引用再发送。
            if (AutoPage() != null)
            {
                await AttachAutoPageAsync();
                // A send or page load started while awaiting takes precedence, so this call stops.
                if (_cts != null || _loads.Count > 0) return;   // 期间开始了发送 / 读取：不再发一条
                // await 期间输入框与引用可能已变：重新取一遍。
                question = QuestionBox.Text.Trim();
                if (question.Length == 0 && _pendingTexts.Count == 0 && _pendingImages.Count == 0 && _pendingFiles.Count == 0) return;
            }
            // 带文字 / 截图引用时，来源按这些引用所在的页标注。
            bool pageScreenshot = _pendingImages.Count > 0 || _pendingTexts.Count > 0;
            var turn = new AskTurn
            {
                Question = question,
                Source = _standalone ? string.Empty : (pageScreenshot ? panel.SourceTagFor(_pendingPages) : panel.CurrentSourceTag()),
                Standalone = _standalone
            };
            // The items are copied into the turn's own lists, so clearing the pending lists below
            // does not empty the turn.
            turn.Texts.AddRange(_pendingTexts);
            turn.Images.AddRange(_pendingImages);
            turn.Files.AddRange(_pendingFiles);
            turn.SourcePages.AddRange(_pendingPages);
            // The anchor page and per-turn pages are recorded before the pending lists are
            // cleared.
            turn.AnchorPage = AnchorPageFor(panel);
            TagTurnPages(turn, _pendingFiles, _pendingImages);      // 逐轮记录引用带来的页
            _pendingPages.Clear();
            _pendingTexts.Clear(); _pendingImages.Clear(); _pendingFiles.Clear();
            QuestionBox.Text = string.Empty;
            RefreshAttachments();

            await SendTurn(panel, turn);
        }

        private async Task SendTurn(LearningPanel panel, AskTurn turn)
        {
            // 上一轮留下的「重试」按钮不再需要。
            if (_resendButton?.Parent is Panel stalePanel) stalePanel.Children.Remove(_resendButton);
            _resendButton = null;
            AddUserMessage(turn);
            var (answerBox, copyButton, copyTableButton, usageText) = AddAssistantMessage();

            // Each turn owns its token source. Callbacks compare _cts with cts, so a turn that was
            // detached, or superseded by a newer one, never clears the newer turn's busy state.
            var cts = new CancellationTokenSource();
            _cts = cts;
            SetBusy(true);
            // 回答区先放一句「正在思考」——要一会儿才出第一个字，留着空白容易让人以为坏了。
            bool waiting = true;
            WaitingChanged?.Invoke(true);
            string body = string.Empty;
            try
            {
                // The history plus this turn. The turn joins _turns only after it is answered.
                var all = _turns.Append(turn).ToList();
                await panel.AskInlineAsync(all,
                    // The panel hands over the whole answer so far with each delta.
                    delta => { waiting = false; body = delta; RenderAnswer(answerBox, body, true); },
                    // Called once when the turn ends: the error text (null on success) and whether
                    // it is a setup problem.
                    (error, fatal) =>
                    {
                        WaitingChanged?.Invoke(false);
                        if (_cts == cts) { _cts = null; SetBusy(false); }
                        // An error, a stop, no delta, or only whitespace counts as no answer; a
                        // stopped answer keeps the text it had streamed.
                        if (error != null || waiting || body.Trim().Length == 0 || cts.IsCancellationRequested)
                        {
                            // 本轮没拿到回答（出错 / 被取消）：说明原因，不当作历史上下文，挂上「重试」。
                            if (error != null || body.Trim().Length == 0) RenderAnswer(answerBox, error ?? Loc.T("已停止"), false);
                            // A fatal error turns the button into a link to the AI settings
                            // instead of a retry.
                            AddResendButton(answerBox, panel, turn, fatal);
                            return;
                        }
                        // The final text is kept on the turn and in the copy button's Tag, which
                        // both copy actions read.
                        turn.Answer = body;
                        copyButton.Tag = body;
                        copyButton.Visibility = Visibility.Visible;
                        if (MarkdownRenderer.ExtractTables(body).Count > 0) copyTableButton.Visibility = Visibility.Visible;
                        if (ShowTokens && UsageOf(turn) is { } u)
                        {
                            usageText.Text = UsageText(u);
                            usageText.Visibility = Visibility.Visible;
                        }
                        // The first answered turn starts the saved conversation; follow-ups hang
                        // under it, and its pages count as sent.
                        if (_turns.Count == 0) _loadedConversationId = turn.SavedId;
                        _turns.Add(turn);
                        MarkPagesSent(turn);
                        // Redraws the history list only while the maximized view is showing it.
                        if (_maximized) ReloadHistory();
                        // Answered while minimized: the pill's dot says a reply is waiting.
                        _unreadWhileMinimized = _minimized; UpdatePillDot();
                    },
                    AddNotice, cts.Token);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by AskInlineAsync itself are only logged here.
                Logger.Log("[问 AI 面板] 提问失败: " + ex.Message);
            }
            finally { cts.Dispose(); }
        }

        /// <summary>出错 / 被取消的气泡下挂「重试」按钮；点一下重发同一个问题。</summary>
        private void AddResendButton(System.Windows.Controls.RichTextBox answerBox, LearningPanel panel, AskTurn turn, bool needsSetup)
        {
            // The button is inserted into the bubble's panel, so an answer box without a Panel
            // parent gets none.
            if (answerBox.Parent is not Panel host) return;
            var btn = new System.Windows.Controls.Button
            {
                Content = needsSetup ? Loc.T("去设置 AI") : Loc.T("重试"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 4)
            };
            btn.SetResourceReference(FrameworkElement.StyleProperty, needsSetup ? "LearnPrimaryButton" : "LearnSecondaryButton");
            btn.Click += (_, _) =>
            {
                if (needsSetup) { panel.OpenLlmSetup(); return; }
                // 重试 = 同一个问题再问一遍。失败 / 取消没有留下上下文，干净地重发即可。
                _ = SendTurn(panel, turn);
            };
            // Placed directly below the answer box.
            host.Children.Insert(host.Children.IndexOf(answerBox) + 1, btn);
            // Tracked so the next SendTurn removes it.
            _resendButton = btn;
        }

        /// <summary>停止当前这轮提问。detach：立刻解除忙碌状态，不等上游真正停止。</summary>
        private void CancelCurrent(bool detach)
        {
            var cts = _cts;
            if (cts == null) return;
            // Detach clears busy right away. The pending callback then sees _cts != cts and leaves
            // the busy state alone.
            if (detach) { _cts = null; SetBusy(false); }
            // Cancel throws on a source SendTurn has already disposed; that exception is
            // swallowed.
            try { cts.Cancel(); } catch { }
        }

        private void SetBusy(bool busy)
        {
            // 发送键在「发送中」变成停止键。
            SendIconPath.Data = (Geometry)FindResource(busy ? "StopSquareIcon" : "SendHorizontalIcon");
            SendButton.ToolTip = busy ? Loc.T("停止生成（Esc）") : Loc.T("发送（Enter）");
            // Busy changes also refresh the pill dot.
            UpdatePillDot();
            RefreshAttachments();   // 忙碌状态变了，附件栏重绘一次
        }

        private void NewChatButton_Click(object sender, RoutedEventArgs e) { ResetConversation(); FocusInput(); }

        /// <summary>清空当前的「问 AI」对话：之后发送的第一个问题不带任何历史。</summary>
        private void ResetConversation()
        {
            // Detached so the reset does not wait for the running answer to stop.
            CancelCurrent(detach: true);
            _turns.Clear();
            MessagesPanel.Children.Clear();
            _usageLabels.Clear();
            _turnViews.Clear();
            MessagesScroll.Visibility = Visibility.Collapsed;
            NewChatButton.Visibility = Visibility.Collapsed;
            _loadedConversationId = null;
            _standalone = false;         // 新对话默认回到带文档的模式
            // Clears auto-page state; history and card size follow the emptied list.
            ResetAutoPage();
            if (_maximized) ReloadHistory();
            RefreshContinue();
            UpdateCardSize();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        // ---------- 消息气泡 ----------

        private void AddUserMessage(AskTurn turn)
        {
            // Chips come first, in the order texts, files, then images; then an optional note;
            // then the question.
            var content = new StackPanel();
            if (turn.Texts.Count > 0 || turn.Images.Count > 0 || turn.Files.Count > 0)
            {
                var chips = new WrapPanel();
                foreach (var text in turn.Texts) chips.Children.Add(BuildTextChip(text, null));
                foreach (var file in turn.Files) chips.Children.Add(BuildFileChip(file, null));
                foreach (var image in turn.Images) chips.Children.Add(BuildImageChip(image, null, 40));
                content.Children.Add(chips);
            }
            if (turn.DisplayNote != null)
            {
                var note = new TextBlock { Text = turn.DisplayNote, FontSize = DesignTokens.FontSizeCaption, Margin = new Thickness(0, 0, 0, 2) };
                note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
                content.Children.Add(note);
            }
            // DisplayQuestion overrides the sent text. An empty question shows a placeholder in
            // the secondary color.
            var shown = turn.DisplayQuestion ?? turn.Question;
            var questionText = new TextBlock
            {
                Text = shown.Length > 0 ? shown : Loc.T("（直接解释）"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = DesignTokens.FontSizeBodyLarge
            };
            questionText.SetResourceReference(TextBlock.ForegroundProperty, shown.Length > 0 ? "TextColor" : "SecondaryTextColor");
            content.Children.Add(questionText);
            var bubble = new Border
            {
                Tag = "user",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                MaxWidth = UserBubbleMaxWidth,
                Margin = new Thickness(40, 8, 0, 0),
                Padding = new Thickness(10, 6, 10, 6),
                CornerRadius = DesignTokens.RadiusLarge,
                Child = content
            };
            bubble.SetResourceReference(Border.BackgroundProperty, "SurfaceColor");
            AppendMessage(bubble);
            // Remembers the latest user bubble together with its turn.
            _pendingTurn = (turn, bubble);
        }

        /// <summary>
        /// Builds the answer bubble and returns the controls the streaming callback fills in later.
        /// </summary>
        private (System.Windows.Controls.RichTextBox AnswerBox, System.Windows.Controls.Button CopyButton,
            System.Windows.Controls.Button CopyTableButton, TextBlock UsageText) AddAssistantMessage()
        {
            var answerBox = new System.Windows.Controls.RichTextBox
            {
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                IsDocumentEnabled = true,
                FontSize = DesignTokens.FontSizeBodyLarge,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Cursor = System.Windows.Input.Cursors.IBeam
            };
            answerBox.SetResourceReference(Control.ForegroundProperty, "TextColor");
            // 不让回答框把外层滚动拉来拉去。
            answerBox.RequestBringIntoView += (_, ev) => ev.Handled = true;
            answerBox.PreviewMouseWheel += (_, ev) =>
            {
                // 按住 Shift 在表格上滚动时交给表格自己处理；其余转给外层消息列表。
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && IsInsideTable(ev.OriginalSource as DependencyObject)) return;
                // Re-raises the wheel event on the message list, so scrolling over an answer moves
                // the conversation.
                ev.Handled = true;
                MessagesScroll.RaiseEvent(new MouseWheelEventArgs(ev.MouseDevice, ev.Timestamp, ev.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = MessagesScroll
                });
            };
            // Placeholder text until the first delta arrives.
            RenderAnswer(answerBox, Loc.T("正在思考"), false);

            // Hidden rather than Collapsed keeps the button's space reserved until the answer is
            // complete.
            var copy = new System.Windows.Controls.Button
            {
                Style = (Style)FindResource("LearnIconButton"),
                Content = new TextBlock { Text = Loc.T("复制"), FontSize = DesignTokens.FontSizeBody },
                Padding = new Thickness(6, 2, 6, 2),
                Visibility = Visibility.Hidden,
                ToolTip = Loc.T("复制回答（粘贴到 Word 等保留格式）")
            };
            copy.Click += (_, _) =>
            {
                // Tag is set only once an answer completes, so earlier clicks do nothing.
                if (copy.Tag is not string markdown) return;
                if (MarkdownCopy.CopyMarkdown(markdown))
                    Toast.Success(Loc.T("回答已复制"), null, null);
                else
                    Toast.Warning(Loc.T("复制失败，剪贴板被其他程序占用"));
            };

            var copyTables = new System.Windows.Controls.Button
            {
                Style = (Style)FindResource("LearnIconButton"),
                Content = new TextBlock { Text = Loc.T("复制全部表格"), FontSize = DesignTokens.FontSizeBody },
                Padding = new Thickness(6, 2, 6, 2),
                Visibility = Visibility.Collapsed,
                ToolTip = Loc.T("复制回答中的全部表格，可粘贴到 Excel")
            };
            // Reads the same Tag as the copy button; it is shown only when the answer contains
            // tables.
            copyTables.Click += (_, _) =>
                MarkdownRenderer.CopyTablesToClipboard(MarkdownRenderer.ExtractTables(copy.Tag as string));

            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, -6, 0)
            };
            var delete = new System.Windows.Controls.Button
            {
                Style = (Style)FindResource("LearnIconButton"),
                Content = new TextBlock { Text = Loc.T("删除"), FontSize = DesignTokens.FontSizeBody },
                Padding = new Thickness(6, 2, 6, 2),
                Visibility = Visibility.Hidden,
                ToolTip = Loc.T("删除本轮问答，后续提问不再包含此轮")
            };
            actions.Children.Add(copyTables);
            actions.Children.Add(copy);
            actions.Children.Add(delete);

            var usage = new TextBlock
            {
                FontSize = DesignTokens.FontSizeCaption,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            usage.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            // Collected so a reset can drop them together.
            _usageLabels.Add(usage);

            var footer = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(usage, Dock.Left);
            DockPanel.SetDock(actions, Dock.Right);
            footer.Children.Add(usage);
            footer.Children.Add(actions);

            var stack = new StackPanel();
            stack.Children.Add(answerBox);
            stack.Children.Add(footer);

            var bubble = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(14, 10, 14, 4),
                BorderThickness = new Thickness(1),
                CornerRadius = DesignTokens.RadiusCard,
                Child = stack
            };
            bubble.SetResourceReference(Border.BackgroundProperty, "SurfaceColor");
            bubble.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
            AppendMessage(bubble);
            // Registers the bubble with its copy, delete and usage controls.
            RegisterTurnView(bubble, copy, delete, usage);
            return (answerBox, copy, copyTables, usage);
        }

        /// <summary>当前版块的 token / 费用显示总开关（设置 → 问 AI → 显示输入输出 token 的用量）。</summary>
        private bool ShowTokens => PanelProvider?.Invoke()?.Settings?.AskAiShowUsage ?? false;

        /// <summary>一轮的用量：API 报上来的精确值 / 没有则取发送前的本地估算值；两样都没有返回 null。</summary>
        private static (int tok_in, int tok_out, bool estimated)? UsageOf(AskTurn t)
        {
            if (t.UsageInput is { } i && t.UsageOutput is { } o) return (i, o, false);
            if (t.EstInputTokens is { } ei) return (ei, t.EstOutputTokens ?? 0, true);
            return null;
        }
    }
}
