using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Drawing.Layout;
using System.Text.Json;
using System.Windows.Ink;
using System.Windows.Data;
using System.Threading;
using System.Threading.Tasks;
using PdfAnnotator.Localization;
using PdfAnnotator.Controls;
using PdfAnnotator.Reading;
using PdfAnnotator.Annotations;
using Application = System.Windows.Application;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using VirtualizingPanel = System.Windows.Controls.VirtualizingPanel;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Thickness = System.Windows.Thickness;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using System.Drawing; 
using System.Windows.Forms; 
using System.Linq.Expressions;
using Point = System.Windows.Point;
using Keyboard = System.Windows.Input.Keyboard;
using DoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using PointF = System.Drawing.PointF;
using Button = System.Windows.Controls.Button;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Windows.Automation;
using System.Runtime.CompilerServices;
using System.Windows.Automation.Peers;
using System.Diagnostics.Eventing.Reader;
using static System.Formats.Asn1.AsnWriter;
using WinFormsKeys = System.Windows.Forms.Keys;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        #region 翻译（PDFMathTranslate）

        /// <summary>某页翻译完成 → 若该页容器已实例化,立刻刷新其翻译层。</summary>
#if REPEAT // TranslationManager_PageCompleted(int): built from MainWindow.OcrTranslateSearch.cs
        private void TranslationManager_PageCompleted(int pageIndex)
        {
            // Page-completed events can arrive off the UI thread, so the work is queued on the
            // dispatcher and the page index is checked again there.
            Dispatcher.InvokeAsync(() =>
            {
                if (!_isTranslationOn) return;
                if (pageIndex < 0 || pageIndex >= _pages.Count) return;
                // Pages not currently realized by the virtualized list are skipped; they draw when
                // TranslationCanvas_Loaded runs.
                if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(pageIndex) is not FrameworkElement c) return;
                var canvas = FindVisualChild<Canvas>(c, "TranslationLayer");
                if (canvas != null)
                    UpdateTranslationCanvas(canvas, _pages[pageIndex]);
            });
        }
#endif

        /// <summary>翻译全部完成 → 收起底部翻译进度条。</summary>
        private void TranslationManager_Completed()
        {
            Dispatcher.InvokeAsync(() =>
                TranslationProgressPanel.Visibility = Visibility.Collapsed);
        }

        /// <summary>翻译层 Canvas 加载时触发，补画译文并应用当前缩放。</summary>
        private void TranslationCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Canvas canvas) return;

            // 初始缩放
            if (canvas.LayoutTransform is TransformGroup tg && tg.Children.Count >= 2
                && tg.Children[1] is ScaleTransform st)
            {
                st.ScaleX = _currentZoom;
                st.ScaleY = _currentZoom;
            }

            // Resetting the Tag signature forces PopulateTranslationCanvas to redraw, even if the
            // cached blocks reference is unchanged.
            canvas.Tag = new object();   // 换上新签名，保证重新加载后一定重绘
            if (canvas.DataContext is not PdfPageViewModel vm) return;
            UpdateTranslationCanvas(canvas, vm);
        }

        /// <summary>把当前已缓存的译文刷到所有已实例化的页面的翻译层上（翻译模式开/关、缩放时调用）。</summary>
        private void UpdateAllTranslationCanvases()
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement c) continue;
                var canvas = FindVisualChild<Canvas>(c, "TranslationLayer");
                if (canvas != null)
                    UpdateTranslationCanvas(canvas, _pages[i]);
            }
        }

        /// <summary>按需刷新某一页的翻译层；未缓存但尚在进行中/可能缺失时顺带通知翻译器兜底补翻。</summary>
        private void UpdateTranslationCanvas(Canvas canvas, PdfPageViewModel vm)
        {
            if (!_isTranslationOn)
            {
                canvas.Visibility = Visibility.Collapsed;
                return;
            }

            canvas.Visibility = Visibility.Visible;
            var blocks = _translationManager?.GetPage(vm.PageNumber);
            // Only asks again when translation was started for this document, so turning the
            // overlay on alone starts no translation.
            if (blocks == null && _translationStartedForThisDoc)
            {
                // 该页尚无译文时,这里兜底再请求一次
                _translationManager?.RequestPages(new[] { vm.PageNumber });
            }
            PopulateTranslationCanvas(canvas, blocks);
        }

#if REPEAT // PopulateTranslationCanvas(Canvas,List<TranslatedBlock>): built from MainWindow.OcrTranslateSearch.cs
        private void PopulateTranslationCanvas(Canvas canvas, List<TranslatedBlock> blocks)
        {
            // 用译文列表的引用作为签名：blocks 变化（含原来的有译文 ↔ null）才重绘。不能只判「有无译文」，
            // 否则新补出的译文刷不出来、缓存清掉之后旧译文也收不掉。
            if (ReferenceEquals(canvas.Tag, blocks)) return;
            canvas.Tag = blocks;
            TranslationOverlay.Populate(canvas, blocks, ThemeManager.Instance.IsDarkTheme,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
#endif
        #endregion

        #region 全文搜索（打开侧边栏后在右侧显示结果面板，关键词持续高亮）

#if REPEAT // OpenSearchPanel(): built from MainWindow.OcrTranslateSearch.cs
        private void OpenSearchPanel()
        {
            if (SearchResultsPanel == null) return;
            // 只有从"关闭"到"打开"才记录搜索打开前的侧边栏 Tab(此时它仍指向搜索之前的那个 Tab)
            if (SidebarSearchTab.IsChecked != true)
            {
                // The sidebar's state before search is saved only on the closed-to-open change, so
                // reopening an already open search keeps the first record.
                _sidebarHiddenBeforeSearch = !IsSidebarOpen;
                _sidebarTabBeforeSearch = (SidebarOutlineTab.IsChecked == true) ? SidebarOutlineTab : SidebarFilesTab;
            }

            if (!IsSidebarOpen)
                ToggleFileBrowser_Click(this, new RoutedEventArgs());

            SidebarSearchTab.IsChecked = true;
            SearchResultsPanel.FocusInput();
        }
#endif

        /// <summary>关闭搜索面板、取消进行中的搜索、清除高亮与结果。</summary>
#if REPEAT // CloseSearchPanel(): built from MainWindow.OcrTranslateSearch.cs
        private void CloseSearchPanel()
        {
            // Cancelling first makes any queued append or finish callbacks fail their token check
            // and drop out.
            _searchCts?.Cancel();           // 取消后台扫描
            _searchMatches.Clear();
            _searchCurrentIndex = -1;
            _searchPulsedIndex = -1;
            _searchQuery = string.Empty;
            _searchOcrIncomplete = false;
            _searchJumped = false;
            SearchResultsPanel?.ClearAll(); // 重置右侧面板

            ClearSearchHighlights();

            // 把 Tab 切换回搜索打开前的那个 Tab
            // 每次搜索只在"非打开 → 打开"的那一次开关里记录并消费(收回去时清空,
            // 保证下一次搜索必然是一次全新的"非打开 → 打开"才会重新记录,不会残留上一次的 Tab 状态)
            if (_sidebarTabBeforeSearch != null)
            {
                // The recorded tab is used once and cleared, so a later close cannot restore a tab
                // from an earlier search.
                _sidebarTabBeforeSearch.IsChecked = true;
                _sidebarTabBeforeSearch = null;
            }

            // 仅在搜索是自动打开侧边栏时才收回去,避免无故收起用户已打开的侧边栏
            if (_sidebarHiddenBeforeSearch && IsSidebarOpen)
                ToggleFileBrowser_Click(this, new RoutedEventArgs());

            _sidebarHiddenBeforeSearch = false;
        }
#endif

        /// <summary>启动/取消一次全文搜索。从第一页起逐页扫描,每扫完一页立刻异步显示"已找到 N 个"+进度;
        /// 优先跳转到当前查看页及其之后的第一个匹配。</summary>
        /// <param name="isOcrRerun">true = OCR 完成后的自动补全重跑:沿用同一关键词,
        /// 保持当前选中项的页码+位置,不清空搜索状态,避免用户正在看的结果被刷没。</param>
        private void StartSearch(string query, bool isOcrRerun = false)
        {
            _searchCts?.Cancel();

            if (_pdfDocument == null || string.IsNullOrEmpty(query) || string.IsNullOrEmpty(_currentPdfPath))
                return;

            // OCR 补全重跑:记下上一轮"应该停留在哪一页、哪一处"(按页号+字符位偏移记,
            // 而不是按 match index —— OCR 补全后 index 会整体偏移),
            // 保证补全期间用户正在看的位置不会丢、也不会迎头撞上一个语义完全不同的新匹配项。
            (int pageIndex, int matchStart)? keepPosition = null;
            // The old count is captured before _searchMatches is replaced so the rerun status can
            // report "old → new".
            var previousCount = _searchMatches.Count;
            if (isOcrRerun && _searchCurrentIndex >= 0 && _searchCurrentIndex < _searchMatches.Count)
            {
                var keep = _searchMatches[_searchCurrentIndex];
                keepPosition = (keep.PageIndex, keep.MatchStart);
            }

            // Records whether OCR was still running at start; FinishSearchRun uses it to warn that
            // results may be incomplete.
            _searchOcrIncomplete = _ocrProgressTotal > 0 && _ocrProgressDone < _ocrProgressTotal;

            _searchQuery = query;
            _searchMatches = new List<SearchMatch>();
            _searchCurrentIndex = -1;
            _searchPulsedIndex = -1;
            _searchCapped = false;
            // On a rerun, marking as already jumped stops the incremental results from moving the
            // view away from what the user is reading.
            _searchJumped = isOcrRerun;   // OCR 重搜不跳转,保持当前选中;正常搜索等第一条匹配时才跳

            ClearSearchHighlights();   // 先清掉旧轮次画在 canvas 上的高亮
            SearchResultsPanel.BeginSearch(query);

            var cts = new CancellationTokenSource();
            _searchCts = cts;
            var token = cts.Token;
            string filePath = _currentPdfPath;   // 使用主文档路径
            int pageCount = _pages.Count;
            // A negative cached page index is clamped to 0, so the jump target then starts from
            // the first page.
            int startPage = Math.Max(0, _cachedPageIndex);
            var ocr = _ocrManager;

            System.Threading.Tasks.Task.Run(() =>
            {
                int totalFound = 0;
                bool capped = false;
                int pagesDone = 0;
                AppPdfDocument.ThreadLocalDocument thread = null;
                try
                {
                    // The search opens its own per-thread document from the file path so the
                    // background scan never touches the UI thread's document instance.
                    thread = new AppPdfDocument.ThreadLocalDocument(filePath);
                    for (int page = 0; page < pageCount; page++)
                    {
                        token.ThrowIfCancellationRequested();
                        pagesDone = page + 1;

                        // 扫描用的文字来源与查看模式一致：有 OCR 识别文字(扫描版/图片型/插画公式页)
                        // 就用 OCR 的,否则用 PDF 自带文本层,保证「所见即所得」—— 你看见插图上的文字,
                        // 搜索就搜得到,只要 OCR 识别出来了;没有 OCR 文字的页面回退到自带文本层。
                        var ocrData = ocr?.GetPage(page);
                        // OCR text wins only when it has characters; an OCR page with zero
                        // characters still falls back to the embedded text layer.
                        var chars = (ocrData != null && ocrData.Characters.Count > 0)
                            ? ocrData.Characters
                            : thread.GetTextCharacters(page);
                        // Clears the per-page cache of the search's own document copy after each
                        // page so memory stays flat over long documents.
                        thread.ClearCache();

                        var pageMatches = new List<SearchMatch>();
                        if (chars.Count > 0)
                        {
                            // Passing the remaining budget keeps the total across all pages at or
                            // below MaxSearchResults; for example, with a cap of 500 and 480
                            // found, this page may add at most 20.
                            capped = !FindMatchesInPage(page, chars, query, pageMatches, MaxSearchResults - totalFound);
                            totalFound += pageMatches.Count;
                        }

                        // "有新增匹配才 Post" 省消息数;同时每 16 页(防御性,避免零匹配时面板一直停在
                        // "正在搜索 0/总页数"造成没在搜的错觉)和最后一页各至少推一次进度
                        bool shouldPost = pageMatches.Count > 0 || page % 16 == 0 || page == pageCount - 1 || capped;
                        if (shouldPost)
                        {
                            // Copies pagesDone into a local so the queued UI callback sees this
                            // page's value rather than a later one.
                            int scannedSnapshot = pagesDone;
                            Dispatcher.InvokeAsync(() =>
                                AppendSearchResults(cts, pageMatches, scannedPages: scannedSnapshot, pageCount, startPage));
                        }
                        if (capped) break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled run posts nothing at all, not even FinishSearchRun, so a newer
                    // search is never overwritten by a stale summary.
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Log($"[搜索] 执行失败: {ex.Message}");
                }
                finally
                {
                    thread?.Dispose();
                }
                // Snapshots are taken after the loop so the finishing callback receives the final
                // capped flag and scanned-page count.
                bool cappedSnapshot = capped;
                int scannedTotal = pagesDone;
                Dispatcher.InvokeAsync(() =>
                    FinishSearchRun(cts, cappedSnapshot, scannedPages: scannedTotal, isOcrRerun, keepPosition, previousCount));
            }, token);
        }

        /// <summary>增量追加一页的匹配结果并异步刷新面板(在 UI 线程执行)。
        /// 当前查看页及其之后出现的第一条匹配自动跳转(只跳一次)。</summary>
#if REPEAT // AppendSearchResults(CancellationTokenSource,List<SearchMatch>,int,int,int): built from MainWindow.OcrTranslateSearch.cs
        private void AppendSearchResults(CancellationTokenSource cts, List<SearchMatch> pageMatches, int scannedPages, int pageCount, int startPage)
        {
            // Callbacks from a superseded or cancelled run are dropped by comparing against the
            // current token source, since posts may arrive after a new search has started.
            if (cts != _searchCts || cts.IsCancellationRequested) return;

            if (pageMatches.Count > 0)
            {
                // Result items carry global indices (baseIndex + i) so panel clicks map straight
                // into _searchMatches.
                int baseIndex = _searchMatches.Count;
                _searchMatches.AddRange(pageMatches);

                var items = new List<SearchResultItem>(pageMatches.Count);
                for (int i = 0; i < pageMatches.Count; i++)
                {
                    var m = pageMatches[i];
                    items.Add(new SearchResultItem(baseIndex + i, m.PageIndex, m.Prefix, m.Hit, m.Suffix));
                }
                SearchResultsPanel.AppendResults(items);

                if (!_searchJumped)
                {
                    // The first jump goes to the first match at or after the page being viewed
                    // when the search began, not to the first match in the document.
                    int jumpIndex = _searchMatches.FindIndex(m => m.PageIndex >= startPage);
                    if (jumpIndex >= 0)
                    {
                        _searchJumped = true;
                        GoToSearchMatch(jumpIndex);   // 已含高亮刷新
                    }
                }
            }

            SearchResultsPanel.SetProgress(scannedPages, pageCount, _searchMatches.Count);
        }
#endif

        /// <summary>一轮搜索扫完(含截断):收尾计数 + 高亮 + 向面板传 status/截断横幅。
        /// OCR 补全重跑时沿用同一关键词且按页号+字符位偏移恢复当前选中项的位置,避免迎头撞新匹配。</summary>
#if REPEAT // FinishSearchRun(CancellationTokenSource,bool,int,bool,(int,int),int): built from MainWindow_Search.cs
        private void FinishSearchRun(CancellationTokenSource cts, bool capped, int scannedPages, bool isOcrRerun,
            (int pageIndex, int matchStart)? keepPosition, int previousCount)
        {
            // Same stale-run guard as AppendSearchResults; FinishSearchRun can be queued behind a
            // newer search's start.
            if (cts != _searchCts || cts.IsCancellationRequested) return;

            _searchCapped = capped;

            string status = null;
            if (isOcrRerun)
            {
                // OCR 补全结束,搜索关键词相同,复用上一轮的当前选中项(按页+位偏移重新定位,
                // OCR 补全会让匹配项总数/位置整体偏移,不能简单按 index)
                status = _searchMatches.Count > previousCount
                    ? Loc.F("OCR 完成，已补全结果（{0} → {1} 处）", previousCount, _searchMatches.Count)
                    : Loc.T("OCR 完成，结果无变化");

                int newIndex = -1;
                if (keepPosition is { } keep)
                {
                    // The previous selection is found again by page and character offset, because
                    // OCR-filled pages insert matches ahead of it and shift every index.
                    newIndex = _searchMatches.FindIndex(m => m.PageIndex == keep.pageIndex && m.MatchStart == keep.matchStart);
                    if (newIndex < 0)
                        newIndex = _searchMatches.FindIndex(m => m.PageIndex >= keep.pageIndex);
                }
                if (newIndex >= 0)
                {
                    _searchCurrentIndex = newIndex;
                    SearchResultsPanel.SyncCurrent(newIndex);
                    DrawSearchHighlightsWhenReadyAsync(_searchMatches[newIndex].PageIndex);
                }
            }
            else if (!_searchJumped && _searchMatches.Count > 0)
            {
                _searchJumped = true;
                // Reached only when no match lay at or after the start page, so the search wraps
                // to the document's first match.
                GoToSearchMatch(0);    // 扫到末尾都没找到阅读位置之后的匹配时,兜底跳到开头第一条(已含高亮刷新)
            }

            // 扫描版文档:若 OCR 当时尚未跑完,告知结果可能不全,并补全(保留原有 OCR 横幅文案)
            if (_searchOcrIncomplete && !isOcrRerun)
            {
                var ocrNote = Loc.F("扫描版文档，OCR 识别中（{0}/{1}），完成后会自动补全结果", _ocrProgressDone, _ocrProgressTotal);
                status = status == null ? ocrNote : status + "\n" + ocrNote;
            }

            SearchResultsPanel.FinishSearch(_searchMatches.Count, scannedPages, capped, status);

            Logger.Log($"[搜索] 完成: 关键词 {_searchQuery.Length} 字, {_searchMatches.Count} 处, " +
                       $"扫描 {scannedPages} 页, 截断={capped}, OCR重搜={isOcrRerun}");
        }
#endif

        /// <summary>
        /// 在页面一块已装配好的字符序列里查找 query,把命中(按行合并后的 PDF 区域)追加到 matches(受 maxToAdd 限制)。
        /// 返回 true 表示该页已扫完(剩余字符数少于关键词长度就无解,算扫完);返回 false 表示触达上限、调用方应截断整轮扫描。
        /// </summary>
#if REPEAT // FindMatchesInPage(int,List<TextCharacter>,string,List<SearchMatch>,int): built from MainWindow_Search.cs
        private static bool FindMatchesInPage(int pageIndex, List<TextCharacter> chars, string query,
            List<SearchMatch> matches, int maxToAdd)
        {
            // A non-positive budget means the global cap was already reached by earlier pages.
            if (maxToAdd <= 0) return false;

            var sb = new StringBuilder(chars.Count);
            foreach (var tc in chars) sb.Append(tc.Character);
            string full = sb.ToString();

            int idx = 0;
            while (idx <= full.Length - query.Length)
            {
                // Case-insensitive ordinal search over the joined characters; because full is
                // built one char per TextCharacter, a match index maps directly to chars[idx] for
                // its bounds.
                idx = full.IndexOf(query, idx, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;
                // The cap is checked before adding, so the page stops with exactly maxToAdd
                // matches and the false return tells the caller to end the whole run.
                if (matches.Count >= maxToAdd) return false;

                var sm = new SearchMatch { PageIndex = pageIndex, MatchStart = idx };

                Rect? current = null;
                double currentRefY = double.MinValue;
                for (int k = idx; k < idx + query.Length; k++)
                {
                    var b = chars[k].Bounds;
                    double refY = b.Top + b.Height / 2.0;
                    // Characters whose vertical centres differ by more than 5 PDF units start a
                    // new rectangle, so a hit wrapped across two lines yields one rect per line
                    // instead of one box spanning both.
                    if (current == null || Math.Abs(refY - currentRefY) > 5.0)
                    {
                        if (current != null) sm.PdfRects.Add(current.Value);
                        current = b;
                        currentRefY = refY;
                    }
                    else
                    {
                        current = Rect.Union(current.Value, b);
                    }
                }
                if (current != null) sm.PdfRects.Add(current.Value);

                // The snippet holds up to 30 characters before the hit and 40 after, with an
                // ellipsis added only where the text is actually cut.
                int preStart = Math.Max(0, idx - 30);
                int postEnd = Math.Min(full.Length, idx + query.Length + 40);
                // 中间两个拼接点(prefix↔hit、hit↔suffix)若那里本来就有一个换行,就补空格,
                // 避免像「高质量覆盖」这种本身跨了硬换行的词搜索时显示成「高质量\n覆盖」
                sm.Prefix = (preStart > 0 ? "…" : "") + CleanSnippet(full, chars, preStart, idx) + LineJoint(chars, idx);
                // Hit is taken from the page text, not the query, so it shows the document's own
                // letter case.
                sm.Hit = full.Substring(idx, query.Length);
                sm.Suffix = LineJoint(chars, idx + query.Length) + CleanSnippet(full, chars, idx + query.Length, postEnd) + (postEnd < full.Length ? "…" : "");
                matches.Add(sm);
                // Advancing by one instead of query.Length keeps overlapping hits, so "aa" in
                // "aaa" yields two matches at offsets 0 and 1.
                idx += 1; // 重叠匹配：支持搜索「光栅化」命中「光光栅化」（字符串重叠）
            }
            return true;
        }
#endif
        /// <summary>
        /// 字符索引 i 处(表示字符 i-1 和字符 i 之间这个位置)是否本就有一个硬换行:
        /// 原始字符流里相邻两字符垂直错位一个行高以上、或者水平往回退明显(一次典型的换行回车)就算有。
        /// 返回 " " 表示需要补一个空格,Hit 里的索引仍按原始字符流定位,不受影响。
        /// </summary>
#if REPEAT // LineJoint(List<TextCharacter>,int): built from MainWindow_Search.cs
        private static string LineJoint(List<TextCharacter> chars, int i)
        {
            // Position 0 and the end have no neighbour pair, so no joint space is possible there.
            if (i <= 0 || i >= chars.Count) return string.Empty;

            char prev = chars[i - 1].Character;
            char curr = chars[i].Character;

            // 前后已经有空格/换行,或任一侧是 CJK 文字时,原样保留即可,不额外补空格
            if (char.IsWhiteSpace(prev) || char.IsWhiteSpace(curr) || IsCjkChar(prev) || IsCjkChar(curr)) return string.Empty;

            var prevBounds = chars[i - 1].Bounds;
            var currBounds = chars[i].Bounds;
            // Height is floored at 1 so zero-height glyph bounds do not make every small shift
            // count as a line break.
            double lineHeight = Math.Max(1.0, Math.Max(prevBounds.Height, currBounds.Height));

            // A line change is a centre shift above 0.6 of the taller glyph height, or the next
            // glyph starting more than one line height to the left.
            bool verticalDrop = Math.Abs(prevBounds.Top + prevBounds.Height / 2.0 - (currBounds.Top + currBounds.Height / 2.0)) > lineHeight * 0.6;
            bool horizontalReset = currBounds.Left < prevBounds.Left - lineHeight;
            if (!verticalDrop && !horizontalReset) return string.Empty;

            return " ";
        }
#endif

        /// <summary>判断一个字符是否 CJK 文字(中/日/韩/全角标点)。</summary>
#if REPEAT // IsCjkChar(char): built from MainWindow_Search.cs
        private static bool IsCjkChar(char c)
        {
            // These ranges test single UTF-16 chars, so CJK characters outside the basic plane are
            // not recognised.
            return (c >= 0x2E80 && c <= 0x9FFF)      // CJK 统一表意文字 + 部首补充 + 兼容
                || (c >= 0xF900 && c <= 0xFAFF)      // CJK 兼容表意文字
                || (c >= 0xFF00 && c <= 0xFFEF);     // 全角 ASCII / 全角标点
        }
#endif

#if REPEAT // CleanSnippet(string,List<TextCharacter>,int,int): built from MainWindow_Search.cs
        private static string CleanSnippet(string text, List<TextCharacter> chars, int start, int end)
        {
            if (end <= start) return string.Empty;

            var sb = new StringBuilder(end - start);
            bool lastWasSpace = false;
            for (int k = start; k < end; k++)
            {
                // 原本就有一个换行/空格的位置,补单个空格(保留那个原本的换行,不删信息)
                if (k > start && !lastWasSpace && LineJoint(chars, k).Length > 0)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }

                char c = text[k];
                // Runs of whitespace, including newlines, collapse to a single space in the
                // snippet.
                if (char.IsWhiteSpace(c))
                {
                    if (!lastWasSpace) sb.Append(' ');
                    lastWasSpace = true;
                }
                else
                {
                    sb.Append(c);
                    lastWasSpace = false;
                }
            }
            return sb.ToString();
        }
#endif

        /// <summary>上一个/下一个搜索结果（右侧面板导航复用）。</summary>
#if REPEAT // NavigateSearch(int): built from MainWindow_Search.cs
        private void NavigateSearch(int direction)
        {
            if (_searchMatches.Count == 0) return;
            // The double modulo keeps the result non-negative: with 5 matches, going back from
            // index 0 gives ((0 - 1) % 5 + 5) % 5 = 4.
            int next = ((_searchCurrentIndex + direction) % _searchMatches.Count + _searchMatches.Count) % _searchMatches.Count;
            GoToSearchMatch(next);
        }
#endif

        /// <summary>跳转到指定搜索结果。</summary>
#if REPEAT // GoToSearchMatch(int): built from MainWindow_Search.cs
        private void GoToSearchMatch(int index)
        {
            if (index < 0 || index >= _searchMatches.Count) return;

            _searchCurrentIndex = index;
            var m = _searchMatches[index];
            ScrollToSearchMatch(m);
            // 跳转后稍作等待再绘高亮（确保容器已实例化）
            DrawSearchHighlightsWhenReadyAsync(m.PageIndex);

            SearchResultsPanel?.SyncCurrent(index);
        }
#endif

        /// <summary>滚动到目标搜索结果所在页和偏移位置，文字显示在视口中上部 1/3 处（而非贴边或半被遮挡）</summary>
#if REPEAT // ScrollToSearchMatch(SearchMatch): built from MainWindow_Search.cs
        private void ScrollToSearchMatch(SearchMatch match)
        {
            // MainScrollViewer 为空或页码越界时直接返回
            if (MainScrollViewer == null
                || match.PageIndex < 0 || match.PageIndex >= _pages.Count) return;

            double subOffset = 0;
            var vm = _pages[match.PageIndex];
            if (match.PdfRects.Count > 0 && vm.PageHeight > 0
                && PageGeometry.PdfToDisplayScale(vm) > 0)
            {
                double textDisplayY = PageGeometry.PdfRectToDisplay(vm, match.PdfRects[0]).Top;
                // 视口高度 → 想让文字落在视口中上部 1/3 处（让关键字完整被看到，不被下沿遮挡或贴到顶边）
                double viewportHeight = MainScrollViewer.ViewportHeight;
                double desiredTop = viewportHeight / 3.0;
                // Offset is a fraction of page height; for example, text at display Y 600 in a
                // 1200-high page with a 900 viewport gives (600 - 300) / 1200 = 0.25.
                subOffset = (textDisplayY - desiredTop) / vm.PageHeight;
                // 约束在 [0, 1)，确保在该页范围内
                subOffset = Math.Max(0.0, Math.Min(0.99, subOffset));
            }

            ScrollToPageWithOffset(match.PageIndex, subOffset);
        }
#endif

        /// <summary>等待目标页的 SearchHighlightLayer 出现，再绘制高亮。用 50ms 轮询最多 ~1s（虚拟化容器实例化稍有延迟）。</summary>
        private async Task DrawSearchHighlightsWhenReadyAsync(int pageIndex)
        {
            // The page container may not exist yet after scrolling because of virtualization; 20
            // tries at 50 ms gives up after about one second with no highlight.
            int attempts = 0;
            const int maxAttempts = 20;
            while (attempts < maxAttempts)
            {
                var canvas = FindPageCanvas(pageIndex, "SearchHighlightLayer");
                if (canvas != null)
                {
                    DrawSearchHighlights(canvas, pageIndex);
                    return;
                }
                await Task.Delay(50);
                attempts++;
            }
        }

        /// <summary>定位任意页的 TextSelectionLayer canvas（不依赖鼠标当前所在页）。</summary>
#if REPEAT // FindTextSelectionCanvasForPage(int): built from MainWindow_Search.cs
        private Canvas FindTextSelectionCanvasForPage(int pageIndex) => FindPageCanvas(pageIndex, "TextSelectionLayer");
#endif

#if REPEAT // FindPageCanvas(int,string): built from MainWindow_Search.cs
        private Canvas FindPageCanvas(int pageIndex, string name)
        {
            if (pageIndex < 0 || pageIndex >= _pages.Count) return null;
            if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(pageIndex) is not FrameworkElement container) return null;
            return FindVisualChild<Canvas>(container, name);
        }
#endif

#if REPEAT // ClearTextSelectionStateForRotation(PdfPageViewModel): built from MainWindow_Search.cs
        private void ClearTextSelectionStateForRotation(PdfPageViewModel vm)
        {
            ClearTextSelection();
            HideTableCopyButton();
            HideAiExplainButton(false);
        }
#endif
        /// <summary>在指定页的高亮 canvas 上绘制该页全部搜索匹配，当前匹配置于最顶层并淡入。</summary>
#if REPEAT // DrawSearchHighlights(Canvas,int): built from MainWindow_Search.cs
        private void DrawSearchHighlights(Canvas canvas, int pageIndex)
        {
            // Clears highlights on every page, so only the page passed in shows highlights after
            // each call.
            ClearSearchHighlights();

            var vm = _pages[pageIndex];
            if (PageGeometry.PdfToDisplayScale(vm) <= 0) return;

            var matchColor = ((SolidColorBrush)FindResource("SearchMatchColor")).Color;
            var currentColor = ((SolidColorBrush)FindResource("SearchCurrentColor")).Color;

            // 支持着色效果时：用页面图像裁出高亮区域再做乘法着色；否则回退为半透明纯色
            bool useTint = MultiplyTintEffect.IsAvailable;
            double pageWidth = Math.Max(1, vm.PageWidth);
            double pageHeight = Math.Max(1, vm.PageHeight);

            for (int i = 0; i < _searchMatches.Count; i++)
            {
                if (_searchMatches[i].PageIndex != pageIndex) continue;
                bool isCurrent = i == _searchCurrentIndex;
                var color = isCurrent ? currentColor : matchColor;

                foreach (var pdfRect in _searchMatches[i].PdfRects)
                {
                    var display = PageGeometry.PdfRectToDisplay(vm, pdfRect);
                    display.Inflate(1, 1);
                    var highlight = new Rectangle
                    {
                        Width = Math.Max(1, display.Width),
                        Height = Math.Max(1, display.Height),
                        IsHitTestVisible = false
                    };
                    if (useTint)
                    {
                        var pageBrush = new ImageBrush
                        {
                            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                            Viewbox = new Rect(display.Left / pageWidth, display.Top / pageHeight,
                                display.Width / pageWidth, display.Height / pageHeight),
                            Stretch = Stretch.Fill
                        };
                        // Bound rather than assigned so the tint follows a re-rendered PageImage,
                        // such as after zoom.
                        BindingOperations.SetBinding(pageBrush, ImageBrush.ImageSourceProperty,
                            new System.Windows.Data.Binding("PageImage") { Source = vm });
                        highlight.Fill = pageBrush;
                        highlight.Effect = new MultiplyTintEffect { Tint = color };
                    }
                    else
                    {
                        // Alpha 110 of 255 keeps the text underneath readable in the solid-colour
                        // fallback.
                        highlight.Fill = new SolidColorBrush(Color.FromArgb(110, color.R, color.G, color.B));
                    }

                    Canvas.SetLeft(highlight, display.Left);
                    Canvas.SetTop(highlight, display.Top);
                    // 当前匹配在最顶层（ZIndex=1）
                    Panel.SetZIndex(highlight, isCurrent ? 1 : 0);
                    canvas.Children.Add(highlight);
                    _searchHighlightRects.Add((canvas, highlight));

                    // 平滑出现：当前匹配 0.2 → 1.0 淡入
                    // 仅在跳转到该匹配时触发一次动画（由 _searchPulsedIndex 控制）
                    if (isCurrent && _searchPulsedIndex != i)
                    {
                        highlight.BeginAnimation(UIElement.OpacityProperty,
                            new System.Windows.Media.Animation.DoubleAnimation(0.2, 1.0, DesignTokens.MotionSlow)
                            { EasingFunction = DesignTokens.EaseOut });
                    }
                }
                // Set after the rects loop so every rect of a multi-line current match gets the
                // animation.
                if (isCurrent) _searchPulsedIndex = i;
            }
        }
#endif

#if REPEAT // ClearSearchHighlights(): built from MainWindow_Search.cs
        private void ClearSearchHighlights()
        {
            foreach (var (canvas, rect) in _searchHighlightRects)
                canvas.Children.Remove(rect);
            _searchHighlightRects.Clear();
        }
#endif
        #endregion

#if REPEAT // InkCanvas_RequestBringIntoView(object,RequestBringIntoViewEventArgs): built from MainWindow_Search.cs
        private void InkCanvas_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // 【修复】防止 InkCanvas 自动滚动导致页面跳转
            // 当 InkCanvas 是透明背景时，WPF 会尝试让它获得焦点，从而触发滚动
            e.Handled = true;
        }
#endif

#if REPEAT // InkCanvas_PreviewStylusDown(object,StylusDownEventArgs): built from MainWindow_Search.cs
        private void InkCanvas_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            // 【关键调试】保存手写笔按下前的鼠标位置作为快照（在隐藏之前保存！）
            var previousMousePosition = _lastMouseScreenPosition;
            var previousStylusOrTouchActive = _isStylusOrTouchActive;
            _isStylusOrTouchActive = true;

            HideAllOptionPanels();

            var canvas = sender as InkCanvas;
            // On an early exit the stylus-active flag is put back, so a press that was ignored
            // leaves the state unchanged.
            if (canvas == null || _isMoveMode) { _isStylusOrTouchActive = previousStylusOrTouchActive; return; }

            // 获取手写笔在画布中的精确位置
            Point pos = e.GetPosition(canvas);
            Point windowPos = e.GetPosition(this);
            
            // 将窗口相对坐标转换为屏幕绝对坐标
            Point screenPos = this.PointToScreen(windowPos);

            Logger.Verbose($"[手写笔按下] 手写笔位置 - Canvas: ({pos.X:F0}, {pos.Y:F0}), Screen: ({screenPos.X:F0}, {screenPos.Y:F0})");
            
            // 【智能保存策略】只有在第一次按下时才保存鼠标位置作为快照
            if (!previousStylusOrTouchActive && previousMousePosition.HasValue)
            {
                var currentMousePos = System.Windows.Forms.Cursor.Position;
                double distance = Math.Sqrt(
                    Math.Pow(previousMousePosition.Value.X - screenPos.X, 2) + 
                    Math.Pow(previousMousePosition.Value.Y - screenPos.Y, 2));
                
                // 如果快照位置与手写笔位置太近，可能是异常情况
                if (distance < 100) // 小于100像素
                {
                    Logger.Verbose($"[手写笔按下] ⚠️ 警告：快照位置 ({previousMousePosition.Value.X:F0}, {previousMousePosition.Value.Y:F0}) 与手写笔位置 ({screenPos.X:F0}, {screenPos.Y:F0}) 过近 ({distance:F0}px)");
                }
                
                // 保存鼠标快照
                _savedMousePositionBeforeStylus = previousMousePosition;
                Logger.Verbose($"[手写笔按下] ✓ 保存鼠标快照: ({(int)_savedMousePositionBeforeStylus.Value.X}, {(int)_savedMousePositionBeforeStylus.Value.Y})");
                
                // 打印当前鼠标位置用于对比
                Logger.Verbose($"[手写笔按下] 当前系统鼠标位置（可能已被移动）: ({currentMousePos.X}, {currentMousePos.Y})");
                Logger.Verbose($"[手写笔按下] 快照与手写笔距离: {distance:F0}px");
                
                // 检测鼠标是否被移动
                double deltaX = Math.Abs(currentMousePos.X - previousMousePosition.Value.X);
                double deltaY = Math.Abs(currentMousePos.Y - previousMousePosition.Value.Y);
                if (deltaX > 10 || deltaY > 10)
                {
                    Logger.Verbose($"[手写笔按下] 检测到鼠标被移动了 ({deltaX}, {deltaY}) 像素");
                }
            }
            else if (!previousStylusOrTouchActive)
            {
                // 如果之前没有保存鼠标位置，这是严重问题
                var currentMousePos = System.Windows.Forms.Cursor.Position;
                Logger.Verbose($"[手写笔按下] 警告：没有记录的鼠标位置，当前系统位置: ({currentMousePos.X}, {currentMousePos.Y})");
            }
            
            // 手写笔
            if (e.StylusDevice.TabletDevice.Type == TabletDeviceType.Stylus)
            {
                // Only one canvas may draw at a time; the previous one stops collecting ink when
                // the pen moves to another page.
                if (_currentDrawingCanvas != null && _currentDrawingCanvas != canvas)
                    _currentDrawingCanvas.EditingMode = InkCanvasEditingMode.None;

                // 撤销快照
                if (canvas.DataContext is PdfPageViewModel vmPush)
                    PushUndoSnapshot(vmPush);

                _isDrawing = true;
                _currentDrawingCanvas = canvas;

                // 图形模式：记录起点
                if (IsShapeDragMode() && !_isEraserMode)
                {
                    _shapeStartPoint = e.GetPosition(canvas);
                    _currentShapeStroke = null;
                    // 暂停 InkCanvas 笔划自动收集，让 Drag 模式纯拖拽预览
                    canvas.EditingMode = InkCanvasEditingMode.None;
                }
                else
                {
                    _shapeStartPoint = null;
                    // 普通画笔/橡皮：设回对应的编辑模式
                    canvas.EditingMode = _isEraserMode ? InkCanvasEditingMode.EraseByStroke : InkCanvasEditingMode.Ink;
                }
            }

            Logger.Verbose("[手写笔按下] 处理完成");
        }
#endif
    }
}
