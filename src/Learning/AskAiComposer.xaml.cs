/*
 * Manages the page context that the Ask AI composer attaches to a question, and the chip bar that
 * shows it. The chosen scope (page, chapter, whole book or typed range) becomes a concrete range
 * in RangeFor, around the anchor page from AnchorOf. AutoPage then drops that range if it was
 * dismissed, hidden, or already covered by sent pages, pending file chips or pending screenshots.
 * RefreshAttachments is the common entry point after any state change: it clears the bar, rebuilds
 * every chip, and refreshes the hint and scope tabs. At send time AttachAutoPageAsync loads the
 * range as text or screenshots, TagTurnPages records the pages per turn, and MarkPagesSent adds
 * them to the sent set once the turn succeeds, so later questions do not resend them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using PdfAnnotator.Localization;
namespace PdfAnnotator.Learning
{
    /// <summary>
    /// 「问 AI」面板。提问时附带的上下文默认是自动的：经 <see cref="PanelProvider"/> 跟着当前阅读页走，
    /// 按「应用于」选项（当前页 / 本章 / 全文 / 页码范围）附带文字或整页截图，点 ✕ 可取消；已发送过的页面不再重复附带。
    /// </summary>
    public partial class AskAiComposer : UserControl
    {
        /// <summary>应用范围：当前页 / 所在章节 / 全文 / 自选页码范围。</summary>
        private enum QuickScope { Page, Chapter, All, Pages }

        /// <summary>自动附件的范围及其芯片文字、文件名和提示。</summary>
        private sealed record AutoRange(QuickScope Scope, int From, int To,
            string ChipText, string FileLabel, string Tip);

        /// <summary>用户用 ✕ 取消的自动范围，同一范围不再自动附带。</summary>
        private (QuickScope Scope, int From, int To)? _autoDismissed;
        /// <summary>当前选中的应用范围。</summary>
        private QuickScope _autoScope = QuickScope.Page;
        /// <summary>
        /// Zero-based, inclusive range parsed from the pages box; shown one-based, so (11, 14)
        /// displays as "12-15". Null while the box is empty or unparseable. RangeFor also rejects
        /// it when it runs past the current book.
        /// </summary>
        private (int From, int To)? _customPages;
        /// <summary>
        /// Set by the ✕ on the pages chip. While set, AutoPage returns nothing for the Pages scope,
        /// but the typed range is kept. It is cleared by a scope click, UseCustomPages and
        /// ResetAutoPage.
        /// </summary>
        private bool _pagesHidden;
        /// <summary>
        /// Created once in BuildPagesChip and moved into each rebuilt chip, so typed text and caret
        /// survive the full rebuilds done by RefreshAttachments.
        /// </summary>
        private TextBox? _pagesBox;
        /// <summary>
        /// Guard flag that makes the TextChanged handler skip parsing while SetPagesText writes the
        /// box; SetPagesText then parses once itself.
        /// </summary>
        private bool _settingPagesText;
        private string? _docHash;
        private bool _docked;
        private Effect? _shadowEffect;
        private static long? _historyGroupId;
        private long? _renamingGroupId;
        private HistoryRow? _editingRow;
        private (AskTurn Turn, Border Bubble)? _pendingTurn;
        /// <summary>
        /// Cap enforced in TryAddPendingImage; the seventh image is refused with a warning toast.
        /// </summary>
        private const int MaxPendingImages = 6;
        /// <summary>
        /// Longest pixel side kept by Downscale; larger images are scaled so that side becomes
        /// exactly this value.
        /// </summary>
        private const int MaxImageSide = 2048;
        private const int MaxFileChars = 60000;
        /// <summary>
        /// AutoPage treats a non-null value as a send in progress and offers no automatic range
        /// until it is cleared.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Point _dragStart;
        private Vector _dragOrigin;
        private bool _dragging;
        private bool _minimized;
        private bool _unreadWhileMinimized;
        private const double MaxContentWidth = 780;
        private bool _maximized;
        private bool _standalone;
        private long? _loadedConversationId;
        /// <summary>
        /// Marker stored in a reply bubble's Tag by RenderAnswer when the rendered answer contains
        /// a table, before ApplyReplyWidth runs.
        /// </summary>
        private const string WideReplyTag = "wide-reply";
        private const double MaxWideReplyWidth = 1400;
        private bool _suppressMention;
        private const int ManyScreenshotPages = 10;
        private Button? _resendButton;

        /// <summary>是否以整页截图代替文字发送（需开启设置且模型支持看图）。</summary>
        private bool SendImages =>
            PanelProvider?.Invoke() is { } panel
            && panel.Settings?.AskAiSendImage == true
            && panel.VisionAvailable
            && PageImageProvider != null;

        // ----- 阅读页状态 -----

        /// <summary>更新头部「本页 N 条问答」提示。</summary>
        private void UpdatePageAsksHint()
        {
            // The named element may not exist yet when this is called early, so nothing is updated
            // then.
            if (PageAsksHint == null) return;
            int total = 0;
            var panel = PanelProvider?.Invoke();
            string? hash = panel?.CurrentBookProvider?.Invoke()?.FileHash;
            int pageCount = CurrentPageCount();
            // A count is only looked up for an open book with a file hash and pages, a database,
            // and outside standalone mode. Otherwise total stays 0 and the hint collapses.
            if (panel?.Db != null && !string.IsNullOrEmpty(hash) && pageCount > 0 && !_standalone)
            {
                // The reported page is clamped into the book, so a provider value of 12 on a
                // 10-page book queries page 9, and a missing provider queries page 0.
                int p = Math.Clamp(panel.CurrentPageProvider?.Invoke() ?? 0, 0, pageCount - 1);
                // A database error is logged and treated as zero questions, so the hint hides
                // instead of the exception escaping.
                try { total = panel.Db.CountSavedCardsOnPage(hash, p); }
                catch (Exception ex) { Logger.Log($"[问 AI 面板] 数本页问答失败: {ex.Message}"); }
            }
            PageAsksHint.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The text is refreshed even when the hint is collapsed, so it is already current when
            // it becomes visible.
            PageAsksHintText.Text = Loc.F("本页 {0} 条问答", total);
        }

        /// <summary>点击「本页 N 条问答」提示时触发。</summary>
        public event Action? PageAsksRequested;

        private void PageAsksHint_Click(object sender, RoutedEventArgs e) => PageAsksRequested?.Invoke();

        /// <summary>阅读页变化时刷新附件。</summary>
        public void OnReadingPageChanged()
        {
            // While the panel is not open, page changes do not rebuild the chips.
            if (!IsOpen) return;
            RefreshAttachments();
        }

        /// <summary>当前应自动附带的范围；无可用页面、正在加载或发送、已取消或已全部覆盖时为 null。</summary>
        private AutoRange? AutoPage()
        {
            // No automatic range in standalone mode, while any page load is still running, or
            // while a send is active. Either of the latter two would otherwise show a chip for
            // pages already being processed.
            if (_standalone || _loads.Count > 0 || _cts != null) return null;
            var panel = PanelProvider?.Invoke();
            int n = CurrentPageCount();
            // A page text provider is required even when screenshots would be sent; without it, or
            // with no pages, there is no automatic context.
            if (panel?.PageTextProvider == null || n <= 0) return null;
            var r = RangeFor(_autoScope, panel, n);
            if (r == null) return null;
            // For the Pages scope, the chip's own ✕ hides it through _pagesHidden rather than
            // through _autoDismissed.
            if (r.Scope == QuickScope.Pages && _pagesHidden) return null;
            // A dismissal only matches the exact scope and bounds. Dismissing page 5 and then
            // moving to page 6 produces a new range, so the chip comes back.
            if (_autoDismissed is { } d && d.Scope == r.Scope && d.From == r.From && d.To == r.To) return null;
            // One uncovered page is enough to offer the whole range unchanged. For example, 3-5
            // with pages 3 and 4 already sent is still returned as 3-5, not trimmed to 5.
            for (int p = r.From; p <= r.To; p++) if (!IsCovered(p)) return r;
            return null;
        }

        /// <summary>当前书的页数，没有打开的书时为 0。</summary>
        private int CurrentPageCount() => PanelProvider?.Invoke()?.CurrentBookProvider?.Invoke()?.PageCount ?? 0;

        /// <summary>是否可以选择应用范围（有可读取文字的书）。</summary>
        private bool ScopeAvailable()
        {
            // Standalone mode has no reading page, so scope choice is never offered there.
            if (_standalone) return false;
            var pn = PanelProvider?.Invoke();
            return pn?.PageTextProvider != null && CurrentPageCount() > 0;
        }

        // ==================================================================
        // 自动附件
        // ==================================================================

        /// <summary>页面是否已发送过，或已在待发送的文字附件 / 截图中。</summary>

        private bool IsCovered(int page)
        {
            // Sent pages stay covered across turns until ResetAutoPage clears the set.
            if (_sentPages.Contains(page)) return true;
            // A file's page range only counts while that file is still among the pending files. A
            // stale mapping alone does not cover pages.
            foreach (var (f, (from, to)) in _filePages)
                if (_pendingFiles.Contains(f) && from <= page && page <= to) return true;
            // Each screenshot maps to one page and likewise only counts while still pending.
            foreach (var (img, p) in _imagePages)
                if (p == page && _pendingImages.Contains(img)) return true;
            return false;
        }

        /// <summary>把自动附件芯片（或页码范围芯片）加到芯片行。</summary>
        private void AddAutoPageChip()
        {
            // The hint and tabs are refreshed here because every rebuild of the chip bar passes
            // through this method.
            UpdatePageAsksHint();
            UpdateScopeTabs();
            // In the Pages scope the editable range chip replaces the automatic chip, even while
            // no range has been typed.
            if (_autoScope == QuickScope.Pages && ScopeAvailable() && !_pagesHidden)
            {
                // If every page of the typed range has already been sent, the box is cleared so
                // the next question starts empty. SetPagesText then re-parses, leaving
                // _customPages null.
                if (_customPages is { } cp && Enumerable.Range(cp.From, cp.To - cp.From + 1).All(_sentPages.Contains))
                    SetPagesText(string.Empty);
                // Returning here keeps the automatic chip from being added next to the range chip.
                AttachPanel.Children.Add(BuildPagesChip());
                return;
            }
            var r = AutoPage();
            if (r == null) return;
            // The icon follows the current text or image format. The ✕ records the exact range as
            // dismissed and rebuilds, so AutoPage skips it until the range changes.
            AttachPanel.Children.Add(BuildChip(r.ChipText,
                (Geometry)FindResource(SendImages ? "ImageIcon" : "FileTextIcon"), r.Tip,
                () => { _autoDismissed = (r.Scope, r.From, r.To); RefreshAttachments(); }));
        }

        // ------------------------------------------------------------------

        /// <summary>刷新范围选项（当前页 / 本章 / 全文 / 页码范围）和内容类型选项（文字 / 截图）的状态与提示。</summary>
        private void UpdateScopeTabs()
        {
            // The tab elements may not exist yet early in loading.
            if (ScopeTabs == null) return;
            var panel = PanelProvider?.Invoke();
            bool avail = ScopeAvailable();
            ScopeTabs.Visibility = avail ? Visibility.Visible : Visibility.Collapsed;
            // The top host is only shown when docked; PlaceScopeTabs decides which host actually
            // holds the tabs.
            ScopeHostTop.Visibility = avail && _docked ? Visibility.Visible : Visibility.Collapsed;
            if (!avail || panel == null) return;

            int count = CurrentPageCount();
            int home = AnchorOf(panel, count);
            var st = ChapterAt(panel.OutlineProvider?.Invoke(), count, home);
            ScopeChapterTab.IsEnabled = st != null;
            // With Chapter chosen but no outline chapter around the anchor page, the Page tab is
            // shown checked. _autoScope itself is left unchanged, and RangeFor falls back to the
            // page in the same case, so the tabs match what gets attached.
            var scope = _autoScope == QuickScope.Chapter && st == null ? QuickScope.Page : _autoScope;
            ScopePageTab.IsChecked = scope == QuickScope.Page;
            ScopeChapterTab.IsChecked = scope == QuickScope.Chapter;
            ScopeAllTab.IsChecked = scope == QuickScope.All;
            ScopePagesTab.IsChecked = scope == QuickScope.Pages;
            // Pages are zero-based internally and shown one-based.
            ScopePageTab.ToolTip = Loc.F("第 {0} 页", home + 1);
            ScopeChapterTab.ToolTip = st is (string title, int start, int end) ? $"§ {Shorten(title, 40)} · {PagesText(start, end)}" : Loc.T("没有大纲");
            ScopeAllTab.ToolTip = Loc.F("共 {0} 页", count);
            // Allows the "no outline" tooltip to explain why the chapter tab is disabled.
            ToolTipService.SetShowOnDisabled(ScopeChapterTab, true);

            // The image tab is enabled whenever a vision model and page images are available, but
            // only checked when the setting is also on, matching SendImages.
            bool visionOk = panel.VisionAvailable && PageImageProvider != null;
            bool sendImg = SendImages;
            FormatTextTab.IsChecked = !sendImg;
            FormatImageTab.IsChecked = sendImg;
            FormatImageTab.IsEnabled = visionOk;
            FormatTextTab.ToolTip = Loc.T("发送这几页的文字（快，省 token）");
            FormatImageTab.ToolTip = visionOk ? Loc.T("发送整页截图（适用于公式、图表和扫描页）")
                : Loc.T("需要在 AI 设置中启用看图模型");
            ToolTipService.SetShowOnDisabled(FormatImageTab, true);
        }

        // ------------------------------------------------------------------

        /// <summary>切换内容类型（文字 / 截图），保存到设置并刷新附件。</summary>
        private void FormatTab_Click(object sender, RoutedEventArgs e)
        {
            // A tag of "Image" selects screenshots and any other tag selects text; settings are
            // saved only when the value actually changes.
            if (sender is RadioButton rb && rb.Tag is string tag && PanelProvider?.Invoke()?.Settings is { } s)
            {
                bool send = tag == "Image";
                if (s.AskAiSendImage != send) { s.AskAiSendImage = send; SettingsManager.Save(); }
                // Changing the format clears any dismissal, so the chip reappears with the new
                // format.
                _autoDismissed = null;
                RefreshAttachments();
                QuestionBox.Focus();
            }
        }

        // ------------------------------------------------------------------

        /// <summary>切换应用范围并刷新附件；切到尚未填写的页码范围时聚焦页码输入框。</summary>
        private void ScopeTab_Click(object sender, RoutedEventArgs e)
        {
            // The tag is parsed by name, so each tab's Tag must match a QuickScope member name.
            if (sender is RadioButton rb && rb.Tag is string tag
                && Enum.TryParse(tag, out QuickScope s))
            {
                _autoScope = s;
                _autoDismissed = null;
                // Clicking any scope tab, even the current one, brings back a dismissed or hidden
                // chip.
                _pagesHidden = false;
                RefreshAttachments();
                // Focus is deferred to Loaded priority so the freshly rebuilt pages chip is in the
                // tree first. This only happens when no range has been entered yet.
                if (s == QuickScope.Pages && _customPages == null && _pagesBox != null)
                    Dispatcher.BeginInvoke(() => { _pagesBox.Focus(); _pagesBox.SelectAll(); }, DispatcherPriority.Loaded);
                else
                    QuestionBox.Focus();
            }
        }

        /// <summary>停靠且未放大时把范围选项放在顶部，否则放在底部。</summary>
        private void PlaceScopeTabs()
        {
            // The tabs move to the top only when docked and not maximized.
            var host = _docked && !_maximized ? ScopeHostTop : ScopeHostBottom;
            if (!ReferenceEquals(ScopeTabs.Parent, host))
            {
                // The tabs are detached from the old Border first, because a WPF element can only
                // have one parent at a time.
                if (ScopeTabs.Parent is Border old) old.Child = null;
                host.Child = ScopeTabs;
            }
            UpdateScopeTabs();
        }

        // ==================================================================
        // 页码范围附件
        // ==================================================================

        /// <summary>页码范围芯片：内嵌页码输入框，点 ✕ 隐藏。</summary>
        private FrameworkElement BuildPagesChip()
        {
            if (_pagesBox == null)
            {
                _pagesBox = new TextBox
                {
                    Width = 64,
                    Height = 20,
                    Padding = new Thickness(3, 0, 3, 0),
                    Margin = new Thickness(4, -2, 4, -2),
                    BorderThickness = new Thickness(1),
                    Background = Brushes.Transparent,
                    FontSize = DesignTokens.FontSizeCaption,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                _pagesBox.SetResourceReference(Control.ForegroundProperty, "TextColor");
                _pagesBox.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextColor");
                Placeholder.SetText(_pagesBox, "12-15");
                // Edits by the user are parsed live; writes from code are skipped through
                // _settingPagesText.
                _pagesBox.TextChanged += (_, _) => { if (!_settingPagesText) ParsePagesBox(); };
                _pagesBox.PreviewKeyDown += (_, e) =>
                {
                    // Enter and Escape just return focus to the question box and are marked
                    // handled so they go no further.
                    if (e.Key is Key.Enter or Key.Escape)
                    {
                        e.Handled = true;
                        QuestionBox.Focus();
                    }
                };
                // When a range already exists, such as one set by UseCustomPages before the box
                // was created, it is written back one-based; otherwise the current text is parsed
                // to sync state.
                if (_customPages is { } cp)
                    SetPagesText(cp.From == cp.To ? $"{cp.From + 1}" : $"{cp.From + 1}-{cp.To + 1}");
                else
                    ParsePagesBox();
            }
            // Focus and caret are captured before the box leaves its old chip, because removing it
            // from the tree drops keyboard focus.
            bool refocus = _pagesBox.IsKeyboardFocusWithin;
            int caret = _pagesBox.CaretIndex;
            // Reparent out of any old chip so the text box keeps its content.
            if (_pagesBox.Parent is Panel old) old.Children.Remove(_pagesBox);

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = new Path
            {
                Style = (Style)FindResource("LearnIconPath"),
                Data = (Geometry)FindResource("FileTextIcon"),
                Width = 14,
                Height = 14,
                Margin = new Thickness(-1, -1, 4, -1)
            };
            icon.SetResourceReference(Shape.StrokeProperty, "TextColor");
            content.Children.Add(icon);
            // The localized "page {0}" format is split around its placeholder so the box sits
            // where the number goes. For "第 {0} 页" this gives before "第" and after "页"; a format
            // ending in the placeholder gives an empty after part.
            string fmt = Loc.T("第 {0} 页");
            int ph = Math.Max(0, fmt.IndexOf("{0}", StringComparison.Ordinal));
            string before = fmt[..ph].Trim(), after = fmt.Length >= ph + 3 ? fmt[(ph + 3)..].Trim() : string.Empty;
            if (before.Length > 0) content.Children.Add(ChipText(before));
            content.Children.Add(_pagesBox);
            if (after.Length > 0) content.Children.Add(ChipText(after));
            else _pagesBox.Margin = new Thickness(4, -2, 2, -2);
            // The ✕ only hides the chip; the typed range is kept for when the Pages tab is clicked
            // again.
            content.Children.Add(BuildRemoveButton(() => { _pagesHidden = true; RefreshAttachments(); }));

            var chip = new Border
            {
                Margin = new Thickness(0, 0, 6, 6),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 4, 2, 4),
                CornerRadius = DesignTokens.RadiusSmall,
                Child = content
            };
            chip.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
            // Focus and caret are restored after layout, with the caret clamped to the current
            // text length.
            if (refocus)
                Dispatcher.BeginInvoke(() =>
                {
                    _pagesBox!.Focus();
                    _pagesBox.CaretIndex = Math.Min(caret, _pagesBox.Text.Length);
                }, DispatcherPriority.Loaded);
            return chip;

            TextBlock ChipText(string s)
            {
                var block = new TextBlock
                {
                    Text = s,
                    FontSize = DesignTokens.FontSizeCaption,
                    VerticalAlignment = VerticalAlignment.Center
                };
                block.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
                return block;
            }
        }

        /// <summary>解析页码输入框：留空时不设页码范围；无法解析时输入框显示红框和错误提示。</summary>
        private void ParsePagesBox()
        {
            if (_pagesBox == null) return;
            string t = _pagesBox.Text.Trim();
            string? error = null;
            // An empty box clears the range without marking an error.
            if (t.Length == 0)
                _customPages = null;
            else if (TryParsePages(t, out int from, out int to, out error, -1))
                _customPages = (from, to);
            else
                _customPages = null;

            // The border turns to the danger color only when parsing produced an error message,
            // which also becomes the tooltip.
            _pagesBox.SetResourceReference(Border.BorderBrushProperty,
                error == null ? "BorderColor" : "DangerColor");
            _pagesBox.ToolTip = error;
            // Any edit brings back a previously dismissed automatic range.
            _autoDismissed = null;
        }

        /// <summary>切换到页码范围并填入指定页。</summary>
        private void UseCustomPages(int from, int to)
        {
            // Takes zero-based bounds and leaves standalone mode. For example, (4, 4) shows "5"
            // and (11, 14) shows "12-15".
            _standalone = false;
            _autoScope = QuickScope.Pages;
            _autoDismissed = null;
            _pagesHidden = false;
            _customPages = (from, to);
            SetPagesText(from == to ? $"{from + 1}" : $"{from + 1}-{to + 1}");
            RefreshAttachments();
        }

        /// <summary>以代码写入页码输入框（不触发文字变化处理），随后重新解析。</summary>
        private void SetPagesText(string text)
        {
            // Before the box exists, only clearing is recorded; BuildPagesChip later fills a new
            // box from _customPages.
            if (_pagesBox == null)
            {
                if (text.Length == 0) _customPages = null;
                return;
            }
            // try/finally keeps the guard from staying set if the text setter throws.
            _settingPagesText = true;
            try { _pagesBox.Text = text; }
            finally { _settingPagesText = false; }
            // One explicit parse replaces the TextChanged parse that the guard suppressed.
            ParsePagesBox();
        }

        /// <summary>发送前把自动范围载入为文字或截图附件；截图页数较多时先确认，不确认则改发文字。</summary>

        private async Task AttachAutoPageAsync()
        {
            // The range is recomputed at send time, so it reflects the current page and any
            // removals.
            var r = AutoPage();
            if (r == null) return;
            bool sendImg = SendImages;
            // When many screenshots would be sent, the user is asked to confirm with the label and
            // page count. Declining falls back to text rather than cancelling the attachment.
            if (sendImg && !ConfirmManyScreenshots(r.FileLabel, r.To - r.From + 1)) sendImg = false;
            // The two flags after the label choose text or screenshots; exactly one of them is
            // true.
            await LoadPagesAsync(r.From, r.To, !sendImg, sendImg, r.FileLabel, true, true);
        }

        /// <summary>待发送附件的锚定页：待发送页中最小的一页，或单页文字附件的页码。</summary>

        private int? AnchorPageFor(LearningPanel panel)
        {
            // Pending pages win, and the lowest one is used; for example, {7, 3, 9} gives 3.
            if (_pendingPages.Count > 0) return _pendingPages.Min();
            // Only a single-page file attachment can anchor; multi-page ranges give no anchor.
            foreach (var f in _pendingFiles)
                if (_filePages.TryGetValue(f, out var fp) && fp.From == fp.To) return fp.From;
            return null;
        }

        // ------------------------------------------------------------------

        /// <summary>把本轮发出的文字附件和截图所对应的页面记到该轮次上。</summary>

        private void TagTurnPages(AskTurn turn, IEnumerable<AskFile> files, IEnumerable<AskImage> images)
        {
            // Pages from all file ranges and screenshots are flattened into one list; duplicates
            // are kept.
            var pages = new List<int>();
            foreach (var f in files)
                if (_filePages.TryGetValue(f, out var fp))
                    for (int p = fp.From; p <= fp.To; p++) pages.Add(p);
            foreach (var img in images)
                if (_imagePages.TryGetValue(img, out var p)) pages.Add(p);
            // Both maps are emptied after every send, including entries for attachments not passed
            // in.
            _filePages.Clear();
            _imagePages.Clear();
            // Turns without any page context get no entry, so MarkPagesSent does nothing for them.
            if (pages.Count > 0) _turnPages[turn] = pages;
        }

        // ------------------------------------------------------------------

        /// <summary>轮次发送成功后，把它的页面记为已发送。</summary>

        private void MarkPagesSent(AskTurn turn)
        {
            // Remove both fetches and deletes the entry, so a turn's pages are added at most once.
            // Entries for turns that never reach here stay until ResetAutoPage.
            if (_turnPages.Remove(turn, out var pages))
                foreach (int p in pages) _sentPages.Add(p);
        }

        /// <summary>清空已发送页面记录和自动附件状态。</summary>

        private void ResetAutoPage()
        {
            // After a reset, every page is eligible for automatic attachment again.
            _sentPages.Clear();
            _filePages.Clear();
            _turnPages.Clear();
            _autoDismissed = null;
            _pagesHidden = false;
        }

        /// <summary>自动范围的锚定页：只有一页待发送时取那一页，否则取当前阅读页。</summary>
        private int AnchorOf(LearningPanel panel, int count)
            => Math.Clamp(_pendingPages.Count == 1 ? _pendingPages.First() : panel.CurrentPageProvider?.Invoke() ?? 0, 0, count - 1);

        /// <summary>按应用范围算出要附带的页：页码范围 / 全文 / 锚定页所在章节 / 锚定页；页码范围越界时为 null。</summary>
        private AutoRange? RangeFor(QuickScope scope, LearningPanel panel, int count)
        {
            // The anchor is computed once and used for both the chapter lookup and the single-page
            // fallback.
            int home = AnchorOf(panel, count);
            if (scope == QuickScope.Pages)
            {
                // A range reaching past the book yields no chip; for example, 12-15 typed while a
                // 10-page book is open.
                if (_customPages is not { } cp || cp.To >= count) return null;
                return new AutoRange(QuickScope.Pages, cp.From, cp.To, PagesText(cp.From, cp.To),
                    PagesText(cp.From, cp.To),
                    SendImages ? Loc.T("发送时附带这几页的截图，点击 ✕ 可取消") : Loc.T("发送时附带这几页的文字，点击 ✕ 可取消"));
            }
            // Whole book: pages 0 to count - 1.
            if (scope == QuickScope.All)
                return new AutoRange(QuickScope.All, 0, count - 1, Loc.F("全文 · {0} 页", count),
                    Loc.F("全文（{0} 页）", count),
                    SendImages ? Loc.T("发送时附带全文每一页的截图，点击 ✕ 可取消")
                    : Loc.T("发送时附带全文文字（过长时仅附带前一部分），点击 ✕ 可取消"));
            // Chapter scope without a chapter at the anchor falls through to the single-page range
            // below.
            if (scope == QuickScope.Chapter && ChapterAt(panel.OutlineProvider?.Invoke(), count, home) is (string title, int start, int end))
            {
                // The title is shortened to 16 characters for the chip, 24 for the file label and
                // 40 for the tooltip.
                return new AutoRange(QuickScope.Chapter, start, end, "§ " + Shorten(title, 16) + " · " + PagesText(start, end),
                    $"§ {Shorten(title, 24)}（{PagesText(start, end)}）",
                    SendImages ? Loc.F("发送时附带「{0}」一章的截图，点击 ✕ 可取消", Shorten(title, 40))
                    : Loc.F("发送时附带「{0}」一章的文字，点击 ✕ 可取消", Shorten(title, 40)));
            }
            // Default case: the anchor page alone, shown one-based.
            return new AutoRange(QuickScope.Page, home, home, Loc.F("第 {0} 页", home + 1), Loc.F("第 {0} 页", home + 1),
                SendImages ? Loc.T("发送时附带本页截图，点击 ✕ 可取消") : Loc.T("发送时附带本页文字，点击 ✕ 可取消"));
        }

        /// <summary>消息区未显示且未放大时，显示「继续上一段对话」按钮。</summary>
        private void RefreshContinue()
        {
            SavedCard? latest = null;
            // A previous conversation is only offered while no messages are shown and the panel is
            // not maximized.
            if (MessagesScroll.Visibility != Visibility.Visible && !_maximized)
                latest = LatestConversation();
            if (latest != null)
            {
                string title = HistoryTitle(latest);
                ContinueTitle.Text = title;
                // DateTime.MinValue is treated as having no timestamp, so the tooltip shows only
                // the title.
                ContinueButton.ToolTip = latest.CreatedAt == DateTime.MinValue ? title : title + "\n" + latest.CreatedAt.ToString("MM-dd HH:mm");
            }
            ContinueButton.Visibility = latest != null ? Visibility.Visible : Visibility.Collapsed;
            UpdateContinueWidth();
        }
        // ==================================================================
        // 附件栏、消息区与历史位置
        // ==================================================================

        /// <summary>历史面板当前的位置（本文档 / 全部 / 收藏 / 分组）；与 <see cref="_historyGroupId"/> 一样各面板共用。</summary>
        private static HistoryPlace _historyPlace = HistoryPlace.Doc;

        /// <summary>@ 后面正在输入的词（到光标为止）。</summary>
        private static readonly Regex MentionTokenRegex = new(@"(?<=^|\s)@([^\s@]*)$", RegexOptions.Compiled);
        /// <summary>@ 后面已输完并以空格结束的页码（范围），如「@12-15 」。</summary>
        private static readonly Regex MentionPagesTypedRegex = new(@"(?<=^|\s)@(\d{1,5}(?:\s*[-–~]\s*\d{1,5})?)\s$", RegexOptions.Compiled);
        /// <summary>页码或页码范围：「12」「12-15」，以及还没写完的「12-」。</summary>
        private static readonly Regex PageRangeRegex = new(@"^\s*(\d{1,5})\s*(?:[-–~]\s*(\d{0,5}))?\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Keeps only lowercased letters and digits, so "Ch. 3-A" becomes "ch3a"; null becomes an
        /// empty string.
        /// </summary>
        private static string NormalizeQuery(string s) =>
            new string((s ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        /// <summary>重建附件栏：自动范围 / 页码范围、选中的文字、文件、图片，以及正在读取的页。</summary>
        private void RefreshAttachments()
        {
            if (AttachPanel == null) return;
            // The bar is rebuilt from scratch in a fixed order: automatic or range chip, selected
            // texts, files, images, then pages still loading.
            AttachPanel.Children.Clear();
            AddAutoPageChip();
            foreach (var text in _pendingTexts.ToList())
                AttachPanel.Children.Add(BuildTextChip(text, () => { _pendingTexts.Remove(text); RefreshAttachments(); }));
            foreach (var file in _pendingFiles.ToList())
                AttachPanel.Children.Add(BuildFileChip(file, () => { _pendingFiles.Remove(file); _filePages.Remove(file); RefreshAttachments(); }));
            foreach (var image in _pendingImages.ToList())
                AttachPanel.Children.Add(BuildImageChip(image, () => { _pendingImages.Remove(image); _imagePages.Remove(image); RefreshAttachments(); }, 40));
            foreach (var load in _loads.ToList())
                AttachPanel.Children.Add(BuildChip(load.Label + " " + load.Progress, (Geometry)FindResource("FileTextIcon"),
                    Loc.T("正在读取，点击 ✕ 取消"), () => { load.Cts.Cancel(); _loads.Remove(load); RefreshAttachments(); }));
            // The bar collapses whenever no chip was added.
            AttachPanel.Visibility = AttachPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>附件栏里的一个芯片：图标 + 文字 + ✕（<paramref name="onRemove"/> 为 null 时不能移除）。</summary>
        private FrameworkElement BuildChip(string text, Geometry? icon, string? tip, Action? onRemove)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            if (icon != null)
            {
                var path = new Path { Data = icon, Width = 14, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.5, Margin = new Thickness(-1, -1, 4, -1) };
                path.SetResourceReference(Shape.StrokeProperty, "TextColor");
                content.Children.Add(path);
            }
            var label = new TextBlock
            {
                Text = text,
                FontSize = DesignTokens.FontSizeCaption,
                MaxWidth = 220,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
            content.Children.Add(label);
            // Without a ✕, the right padding grows from 2 to 8 to keep the text evenly spaced.
            if (onRemove != null) content.Children.Add(BuildRemoveButton(onRemove));
            var chip = new Border
            {
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(8, 4, onRemove != null ? 2 : 8, 4),
                CornerRadius = DesignTokens.RadiusSmall,
                ToolTip = tip,
                Child = content,
            };
            chip.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
            return chip;
        }

        /// <summary>芯片上的 ✕。</summary>
        private Button BuildRemoveButton(Action onRemove)
        {
            var button = new Button
            {
                Content = "✕",
                FontSize = DesignTokens.FontSizeCaption,
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(4, 0, 0, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Loc.T("移除"),
            };
            button.SetResourceReference(Control.ForegroundProperty, "SecondaryTextColor");
            // The click is marked handled so it does not also reach the chip's container.
            button.Click += (_, e) => { e.Handled = true; onRemove(); };
            return button;
        }

        /// <summary>
        /// Line breaks are flattened for the 30-character chip label; the tooltip keeps up to 600
        /// characters of the original text.
        /// </summary>
        private FrameworkElement BuildTextChip(string text, Action? onRemove) =>
            BuildChip("「" + Shorten(text.Replace('\n', ' ').Replace("\r", ""), 30) + "」",
                (Geometry)FindResource("FileTextIcon"), Shorten(text, 600), onRemove);

        private FrameworkElement BuildFileChip(AskFile file, Action? onRemove) =>
            BuildChip(file.Name + (file.Truncated ? Loc.T("（节选）") : ""),
                (Geometry)FindResource("FileTextIcon"), Shorten(file.Content, 600), onRemove);

        /// <summary>图片芯片：缩略图（高 <paramref name="size"/>），可移除时右上角带 ✕。</summary>
        private FrameworkElement BuildImageChip(AskImage image, Action? onRemove, double size)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 6, 6), ToolTip = image.Label };
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new System.IO.MemoryStream(image.Data);
                // Decoding at twice the display height keeps the thumbnail sharp on high-DPI
                // screens without decoding the full image.
                bitmap.DecodePixelHeight = (int)Math.Ceiling(size * 2);
                // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap
                // read-only.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                grid.Children.Add(new Border
                {
                    CornerRadius = DesignTokens.RadiusSmall,
                    ClipToBounds = true,
                    Child = new Image { Source = bitmap, Height = size, Stretch = Stretch.Uniform },
                });
            }
            catch (Exception ex)
            {
                Logger.Log("[问 AI 面板] 图片预览失败: " + ex.Message);
                // If the bytes cannot be decoded, a plain chip with the label is shown instead of
                // a thumbnail.
                grid.Children.Add(BuildChip(image.Label, (Geometry)FindResource("ImageIcon"), image.Label, null));
            }
            if (onRemove != null)
            {
                var remove = BuildRemoveButton(onRemove);
                // The ✕ overlays the thumbnail's top-right corner on a background so it stays
                // readable.
                remove.HorizontalAlignment = HorizontalAlignment.Right;
                remove.VerticalAlignment = VerticalAlignment.Top;
                remove.SetResourceReference(Control.BackgroundProperty, "BackgroundColor");
                grid.Children.Add(remove);
            }
            return grid;
        }

        /// <summary>把一条消息（气泡 / 提示）加到消息区末尾并滚过去；第一条消息出现时展开消息区。</summary>
        private void AppendMessage(UIElement element)
        {
            MessagesPanel.Children.Add(element);
            // The first message reveals the scroll area, and RefreshContinue then hides the
            // continue button because messages are now visible.
            if (MessagesScroll.Visibility != Visibility.Visible)
            {
                MessagesScroll.Visibility = Visibility.Visible;
                RefreshContinue();
                UpdateCardSize();
            }
            NewChatButton.Visibility = _maximized ? Visibility.Collapsed : Visibility.Visible;
            MessagesScroll.ScrollToEnd();
        }

        /// <summary>消息区里的一行小字提示（如「当前模型不支持看图，本次仅发送文字」）。</summary>
        private void AddNotice(string text)
        {
            var notice = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = DesignTokens.FontSizeCaption,
                Margin = new Thickness(4, 6, 4, 0),
            };
            notice.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            AppendMessage(notice);
        }

        /// <summary>回答框的内容：<paramref name="codeBlocks"/> 为 true 时按 Markdown 渲染回答（代码块、表格、页码引用），
        /// 否则是一行状态文字（「正在思考」、出错说明）。含表格的回答在最大化时可以伸出正文列。</summary>
        private void RenderAnswer(RichTextBox box, string text, bool codeBlocks)
        {
            // The view only follows new text when it was already within 4 pixels of the bottom, so
            // scrolling up to read is not interrupted.
            bool atEnd = MessagesScroll.VerticalOffset >= MessagesScroll.ScrollableHeight - 4;
            if (codeBlocks)
                MarkdownRenderer.Render(box, text, scroll: false);
            else
            {
                var paragraph = new Paragraph(new Run(text));
                paragraph.SetResourceReference(TextElement.ForegroundProperty, "SecondaryTextColor");
                box.Document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) };
            }
            // The bubble is the Border two levels above the box; other layouts skip the width
            // update.
            if (box.Parent is FrameworkElement { Parent: Border bubble })
            {
                // Only rendered Markdown containing a table host marks the reply as wide.
                bool wide = codeBlocks && box.Document.Blocks.OfType<BlockUIContainer>().Any(b => b.Child is MarkdownTableHost);
                bubble.Tag = wide ? WideReplyTag : null;
                ApplyReplyWidth(bubble);
            }
            if (atEnd) MessagesScroll.ScrollToEnd();
        }

        /// <summary>事件源是否在回答里的表格中（Shift+滚轮留给表格横向滚动）。</summary>
        private static bool IsInsideTable(DependencyObject? d)
        {
            // Walks up the visual tree for visuals, and the logical tree for content elements such
            // as text runs, which are not visuals.
            for (; d != null; d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (d is MarkdownTableHost) return true;
            return false;
        }

        /// <summary>一轮的用量文字：精确值，或标「约」的估算值。</summary>
        private static string UsageText((int tok_in, int tok_out, bool estimated) u) =>
            (u.estimated ? Loc.T("约 ") : "") + Loc.F("输入 {0} · 输出 {1} token", u.tok_in, u.tok_out);

        /// <summary>回答下显示 token 用量的开关（存进设置），已显示的回答跟着更新。</summary>
        private void SetShowTokens(bool show)
        {
            if (PanelProvider?.Invoke()?.Settings is not { } settings) return;
            settings.AskAiShowUsage = show;
            SettingsManager.Save();
            foreach (var view in _turnViews)
            {
                // Usage text is only recomputed when showing and the turn has usage data.
                if (show && view.Turn != null && UsageOf(view.Turn) is { } u) view.Usage.Text = UsageText(u);
                // A reply without usage text stays hidden even when the option is on.
                view.Usage.Visibility = show && view.Usage.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>加一张待发送的图片：同样的图只留一张，最多 <see cref="MaxPendingImages"/> 张，
        /// 边长超过 <see cref="MaxImageSide"/> 的先缩小（存成 JPEG）。</summary>
        private bool TryAddPendingImage(AskImage image)
        {
            // An exact byte duplicate is refused silently, before the count check, so it raises no
            // warning.
            if (_pendingImages.Any(x => x.Data.AsSpan().SequenceEqual(image.Data))) return false;
            if (_pendingImages.Count >= MaxPendingImages)
            {
                Toast.Warning(Loc.F("一次最多附 {0} 张图片", MaxPendingImages));
                return false;
            }
            _pendingImages.Add(Downscale(image));
            return true;
        }

        private static AskImage Downscale(AskImage image)
        {
            try
            {
                var frame = System.Windows.Media.Imaging.BitmapFrame.Create(new System.IO.MemoryStream(image.Data),
                    System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                // The scale comes from the longest side; for example, 4096×3000 gives 0.5 and
                // becomes 2048×1500.
                int side = Math.Max(frame.PixelWidth, frame.PixelHeight);
                if (side <= MaxImageSide) return image;
                double scale = (double)MaxImageSide / side;
                var scaled = new System.Windows.Media.Imaging.TransformedBitmap(frame, new ScaleTransform(scale, scale));
                // The scaled frame is first encoded as PNG, then converted with ImageCodec.ToJpeg
                // using 90 and the original label.
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));
                using var ms = new System.IO.MemoryStream();
                encoder.Save(ms);
                return new AskImage(ImageCodec.ToJpeg(ms.ToArray(), 90), image.Label);
            }
            catch (Exception ex)
            {
                Logger.Log("[问 AI 面板] 缩小图片失败: " + ex.Message);
                // If decoding or scaling fails, the original image is kept.
                return image;
            }
        }

        /// <summary>读一个图片文件当附件；读不了或不是图片返回 null。</summary>
        private static AskImage? LoadImageFile(string path)
        {
            try
            {
                var data = System.IO.File.ReadAllBytes(path);
                // Decoding once checks that this really is an image.
                System.Windows.Media.Imaging.BitmapFrame.Create(new System.IO.MemoryStream(data),
                    System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                // The file name becomes the chip label.
                return new AskImage(data, System.IO.Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                Logger.Log("[问 AI 面板] 读取图片失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>输入框里粘贴图片：剪贴板上有图片时当附件加进来，不往输入框贴。</summary>
        private void QuestionBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Only a paste with an image on the clipboard is handled here; text pastes go on to
            // the box unchanged.
            if (e.Command != ApplicationCommands.Paste || !Clipboard.ContainsImage()) return;
            if (Clipboard.GetImage() is not { } bitmap) return;
            // The clipboard bitmap is encoded to PNG bytes before AddImage receives it.
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var ms = new System.IO.MemoryStream();
            encoder.Save(ms);
            AddImage(ms.ToArray(), Loc.T("粘贴的图片"));
            // Marking the command handled stops the default paste into the text box.
            e.Handled = true;
        }

        private void QuestionBox_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Paste is reported as available whenever the clipboard holds an image, so the command
            // can reach the Executed handler above.
            if (e.Command != ApplicationCommands.Paste || !Clipboard.ContainsImage()) return;
            e.CanExecute = true;
            e.Handled = true;
        }
    }
}
