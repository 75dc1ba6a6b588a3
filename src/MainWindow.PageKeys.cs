using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfAnnotator.Learning;
using PdfAnnotator.Engine;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.PageEdit;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>主窗口：管理整个 PDF 阅读和标注流程。</summary>
    public partial class MainWindow : Window
    {
        // ═══════════════════ Ribbon 按钮事件 ═══════════════════

        /// <summary>放弃当前模式：按当前模式决定放弃什么。</summary>
        private void ObjectEditDiscard_Click(object sender, RoutedEventArgs e)
        {
            // 先把正在编辑的文字和表单落下来，再判断有没有要放弃的改动。
            ObjectEditLayer.CommitAllTextEdits();
            Forms.FormFieldLayer.CommitAll();
            if (HasPendingPageChanges)
            {
                // The rotation sentence appears only when rotations are pending.
                var msg = PendingRotationCount > 0
                    ? Loc.F("放弃{0}？旋转过的页会转回原方向。", PendingPageChangesText())
                    : Loc.F("放弃{0}？", PendingPageChangesText());
                if (ThemedMessageBox.Show(this, msg,
                        Loc.T("放弃修改"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
            DiscardPageChanges(rerender: true, restoreTool: ObjectEditSession.ToolActive);
        }

        /// <summary>保存当前模式：对象编辑保存对象，否则保存页面。</summary>
        private async void ObjectEditSave_Click(object sender, RoutedEventArgs e)
        {
            await SavePageChangesAsync(reload: true, quiet: false, restoreTool: ObjectEditSession.ToolActive);
        }

        /// <summary>插入图片：弹文件选择框，逐张插入当前页面。</summary>
        private void ObjectEditInsert_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = Loc.T("插入图片"),
                Filter = Loc.T("图片") + "|" + string.Join(";", ObjectEditSession.ImageExtensions.Select(x => "*" + x)),
                Multiselect = true,
            };
            if (dialog.ShowDialog(this) != true) return;

            // The target page is taken once, so every selected file goes onto the same page.
            int page = TargetPageForInsert();
            int n = 0;
            foreach (var path in dialog.FileNames)
            {
                byte[] data;
                try
                {
                    data = System.IO.File.ReadAllBytes(path);
                }
                catch (Exception ex)
                {
                    WriteLog("[对象编辑] 读图片失败 " + path + ": " + ex.Message);
                    Toast.Grouped("image-read", Loc.F("无法读取图片「{0}」", Path.GetFileName(path)),
                        Path.GetFileName(path), m => Loc.F("{0} 张图片无法读取", m),
                        ToastKind.Warning);
                    continue;
                }
                // Inserts are not awaited, so a batch runs concurrently. The order of n only sets
                // each image's offset, and n counts only files that were read, so a failed file
                // leaves no gap in the offsets.
                _ = InsertObjectImageAsync(page, data, null, n++);
            }
        }

        /// <summary>插入图片的目标页：当前选中的对象所在页，没有才用视口页。</summary>
#if REPEAT // TargetPageForInsert(): built from MainWindow.PageEditHelpers.cs
        private int TargetPageForInsert()
        {
            var session = ObjectEditSession.Current;
            if (session != null && session.SelectedPage >= 0)
                return session.SelectedPage;
            // With no pages, both bounds are 0, so this returns 0 instead of throwing.
            return Math.Clamp(_cachedPageIndex, 0, Math.Max(0, _pages.Count - 1));
        }
#endif

        /// <summary>粘贴：有图片就插，没有就放行给文本框处理。</summary>
        private bool PasteObjectImage()
        {
            try
            {
                var data = new System.Collections.Generic.List<byte[]>();
                // Image files on the clipboard take precedence. The bitmap is read only when no
                // file qualified. The extension is compared lowercased and with its leading dot,
                // as Path.GetExtension returns it.
                if (System.Windows.Clipboard.ContainsFileDropList())
                    foreach (var f in System.Windows.Clipboard.GetFileDropList())
                        if (f != null && ObjectEditSession.ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                            data.Add(File.ReadAllBytes(f));
                if (data.Count == 0 && System.Windows.Clipboard.ContainsImage())
                {
                    var bmp = System.Windows.Clipboard.GetImage();
                    if (bmp != null) data.Add(ObjectEditSession.EncodePng(bmp));
                }
                // Returning false lets the paste go on to the focused text box.
                if (data.Count == 0) return false;
                int page = TargetPageForInsert();
                for (int i = 0; i < data.Count; i++) _ = InsertObjectImageAsync(page, data[i], null, i);
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("[对象编辑] 粘贴图片失败: " + ex.Message);
                Toast.Warning(Loc.T("粘贴图片失败"));
                return true; // 吞掉，别让文本框当图片粘了一坨PDF操作符
            }
        }

        /// <summary>位图插进 PDF。给了中心点就放那儿，不给就插在页面中央。
        /// stagger 让一批图不重叠堆成一团：每张错开一点，落在页内放不下就贴边。</summary>
        private async Task InsertObjectImageAsync(int page, byte[] data, Point? center, int stagger = 0,
            Size? sizePt = null)
        {
            var session = ObjectEditSession.Current;
            if (session == null) return;
            var probe = ObjectEditSession.ProbeImage(data);
            if (probe == null) { Toast.Warning(Loc.T("不支持的图片格式")); return; }
            var (_, pw, ph) = probe.Value;

            PageObjectSnapshot objs;
            try { objs = await session.GetObjectsAsync(page); }
            catch (Exception ex) { WriteLog("[对象编辑] 插图取页面失败: " + ex.Message); return; }
            // The session can be closed or replaced while the page objects are loading. Inserting
            // into a stale session would put the image on a document that is no longer being
            // edited.
            if (!ReferenceEquals(session, ObjectEditSession.Current)) return;

            // 图的自然大小按 96DPI 换算成 PDF 点（PDF 设备空间里 1 user unit = 1/72 英寸）。
            // 默认不超过页面的一半；给了 sizePt 就用它，最多缩到页面内。等比例，宽高比不变。
            double bw = pw * 72 / 96, bh = ph * 72 / 96;
            double fit = 0.5;
            // The size is used only when both sides are positive. With it, fit becomes 1.0, so the
            // image may fill the whole page.
            if (sizePt is { Width: > 0, Height: > 0 } sp) { bw = sp.Width; bh = sp.Height; fit = 1.0; }
            // Scale is capped at 1, so images are only ever shrunk, never enlarged. For example, a
            // 1920×1080 px image is 1440×810 pt; on a 612×792 pt page with fit 0.5 the ratios are
            // 306/1440 = 0.2125 and 396/810 ≈ 0.489, so scale is 0.2125 and the image lands at
            // 306×172.1 pt.
            double scale = Math.Min(1, Math.Min(objs.Width * fit / bw, objs.Height * fit / bh));
            bw *= scale; bh *= scale;
            // Each image in a batch is shifted 16 pt right and down, so the third image (stagger
            // 2) is centred 32 pt off the page centre. The clamp below pulls shifted images back
            // inside the page.
            var c = center ?? new Point(objs.Width / 2 + stagger * 16, objs.Height / 2 + stagger * 16);
            // Math.Clamp throws when min exceeds max, so Math.Max keeps the upper bound at zero or
            // more even if the image is as wide as the page. The same holds for the top edge
            // below.
            double left = Math.Clamp(c.X - bw / 2, 0, Math.Max(0, objs.Width - bw));
            double top = Math.Clamp(c.Y - bh / 2, 0, Math.Max(0, objs.Height - bh));

            // Only a signature is armed at a given size, so that insert is marked as a signature.
            var id = session.Insert(page, data, pw, ph, new Rect(left, top, bw, bh), objs.UserToDisplay,
                signature: sizePt.HasValue);
            // The new object is selected by its insert key, so keyboard moves act on it at once.
            session.Select(page, new[] { new PageObjectInfo { InsertId = id }.Key });
        }

        // ═══════════════════ 独立 Open/Save 操作 ═══════════════════

        /// <summary>为 FileBrowserPanel 接线"开源/存源"的异步释放与善后回调。</summary>
        private void InitOpenFileOps()
        {
            FileBrowserPanel.ReleaseOpenFileAsync = ReleaseCurrentDocumentForFileOperationAsync;
            FileBrowserPanel.OpenFileOperationDone = AfterOpenFileOp;
        }

        /// <summary>开源/存源前的释放：没开文档就直接放行；否则先落脏草稿再写库释放锁。
        /// 返回 false = 落库失败，中止操作（绝不用拿锁跳过落库）。</summary>
#if REPEAT // ReleaseOpenFileForFileOpAsync: the release before a sidebar file operation is MainWindow.LoadPdf.cs ReleaseCurrentDocumentForFileOperationAsync
        private async Task<bool> ReleaseOpenFileForFileOpAsync()
        {
            if (HasOpenDocument)
            {
                // 词汇本编辑中的脏词条先硬落盘（入库等已停写）。幂等。
                LearningPanel.FlushPendingWordSave();
                // If this save fails, the release stops and returns false, so the file operation
                // never runs with unsaved annotations.
                try { SaveAnnotations(false, false); } catch (Exception ex) { SafeWriteLog("[开/存源] 落库失败: " + ex.Message); return false; }
                // The thumbnail cache is flushed and closed off the UI thread before the document
                // reference is dropped.
                await Task.Run(PageThumbnailCache.FlushAndClose);
                _pdfDocument = null;
            }
            // 收口前先落盘：CloseDbAsync 内部会把 _annotationDb 置空。
            SaveAnnotations();
            await AnnotationDatabase.CloseDbAsync();
            _ocrManager = null;

            // Everything tied to the closed document is cleared, so no panel keeps pointing at the
            // released file or database.
            _currentPdfPath = null;
            _currentFileHash = null;
            (LearningPanel as ILearningPanel)?.SetActivePdf(null);
            _learningWindow?.SetDocuments(LearningPanel.OpenDocuments, ".");
            _learningWindow?.SetActivePdf(null);
            FileBrowserPanel.CurrentOpenFilePath = null;
            LoadDocumentOutline();
            ResetReadingView();
            return true;
        }
#endif

        /// <summary>开源/存源之后的善后：给了路径就重开那份，否则回首页。</summary>
        private void AfterOpenFileOp(string? reopenPath)
        {
            if (!string.IsNullOrEmpty(reopenPath))
            {
                LoadPdf(reopenPath);
                return;
            }
            FileBrowserPanel.CurrentOpenFilePath = null;
            LoadDocumentOutline();
            ShowHome();
        }

        /// <summary>把页面管理的变动接进词汇本：库里的变动记录、OCR 还没做到的页数、
        /// 处理完后清掉记录、更新本章目录。</summary>
        private void WirePageChangeHandlers()
        {
            LearningPanel.PageChangesProvider = () =>
            {
                if (_annotationDb == null || string.IsNullOrEmpty(_currentFileHash))
                    return Array.Empty<PageChange>();
                return SafeGetPageChanges(_currentFileHash);
            };
            LearningPanel.PendingOcrProvider = (start, end) =>
            {
                var ocr = _ocrManager;
                // Return values are 0 when there is no OCR, -1 when progress is not known yet, and
                // otherwise the count of waiting pages.
                if (ocr == null) return 0;   // 没有 OCR 对象，不写说明
                // 扫描还没结束时读不出可靠的进度，返回 -1 让词汇本隐去这行。
                if (!ocr.IsScanDone) return -1;
                int n = 0;
                // The page range is inclusive at both ends.
                for (int p = start; p <= end; p++) if (ocr.IsWaiting(p)) n++;
                return n;
            };
            // 词汇本处理完一段页码的变动后，清掉库里对应的记录。
            LearningPanel.PageChangesHandled = (start, end) =>
            {
                if (_annotationDb == null || string.IsNullOrEmpty(_currentFileHash)) return;
                try { _annotationDb.ClearPageChanges(_currentFileHash, start, end); }
                catch (Exception ex) { WriteLog("[页面变动] 清除记录失败: " + ex.Message); }
            };
            // 更新本章目录
            LearningPanel.ChapterOutlineUpdateRequested += async (_, row) => await UpdateChapterOutlineAsync(row);
        }

        /// <summary>读页面变动记录。读失败当作没有变动，功能照常可用。</summary>
#if REPEAT // SafeGetPageChanges(string): built from MainWindow.PageEditHelpers.cs
        private IReadOnlyList<PageChange> SafeGetPageChanges(string key)
        {
            try { return _annotationDb?.GetPageChanges(key) ?? Array.Empty<PageChange>(); }
            catch (Exception ex) { WriteLog("[页面变动] 读取记录失败: " + ex.Message); return Array.Empty<PageChange>(); }
        }
#endif

        /// <summary>文档带着页面变动记录打开时提示处理（本次运行里每份只提示一次）。</summary>
#if REPEAT // ShowPageChangePromptIfAny(): built from MainWindow.PageEditHelpers.cs
        private void ShowPageChangePromptIfAny()
        {
            var key = _currentFileHash;
            if (string.IsNullOrEmpty(key) || _annotationDb == null) return;
            // HashSet.Add returns false for a hash already present. The key is recorded before the
            // changes are read, so a document that had no changes when first checked is not
            // prompted again in this run.
            if (!_pageChangePrompted.Add(key)) return;
            var changes = SafeGetPageChanges(key);
            if (changes.Count == 0) return;
            WriteLog($"[页面变动] 未处理 {changes.Count} 条（插入 {changes.Count(c => c.Kind == "insert")}、"
                     + $"删除 {changes.Count(c => c.Kind == "delete")}、旋转 {changes.Count(c => c.Kind == "rotate")}）");
            // 没有大纲就不需要提示了。
            if (DocumentOutlinePanel?.HasOutline != true) return;
            Toast.Show(Loc.T("页面已调整，大纲可能需要更新"),
                ToastKind.Info, Loc.T("去处理"), OpenLearningMindmap, 10000);
        }
#endif

        /// <summary>打开词汇本并切到大纲 Tab（提示里的指路入口）。
        /// 词汇本已经开着就激活它。</summary>
#if REPEAT // OpenLearningMindmap(): built from MainWindow.PageEditHelpers.cs
        private void OpenLearningMindmap()
        {
            if (_learningWindow != null) _learningWindow.Activate();
            else if (!_isLearningPanelOn) LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
            LearningPanel.ShowMindmapTab();
        }
#endif

        /// <summary>更新整个章节的目录：只动大纲里本章标题下的子树（不碰别的章）。</summary>
#if REPEAT // UpdateChapterOutlineAsync(ChapterRow): built from MainWindow.PageEditHelpers.cs
        private async Task UpdateChapterOutlineAsync(ChapterRow row)
        {
            if (string.IsNullOrEmpty(_currentPdfPath) || _annotationDb == null || string.IsNullOrEmpty(_currentFileHash)) return;

            // 生成条件是整文档级的——从未用「自动生成大纲」生成过就没有可用的条件
            OutlineGenerator.GenSettings? saved = null;
            try { saved = OutlineGenerator.GenSettings.FromJson(_annotationDb.LoadOutlineGenSettings(_currentFileHash)); }
            catch (Exception ex) { WriteLog("读取大纲生成条件失败: " + ex.Message); }
            // This is null both when nothing was saved and when reading the settings failed.
            if (saved == null)
            {
                if (ThemedMessageBox.Show(this,
                        Loc.T("本文档的大纲不是由「自动生成大纲」创建的，无法仅更新本章。\n\n") +
                        Loc.T("是否打开「自动生成大纲」重新生成整个大纲？也可在左侧「大纲」中手动调整本章。"),
                        Loc.T("更新目录"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    DocumentOutlinePanel_AutoGenerateRequested(this, EventArgs.Empty);
                return;
            }

            var tree = DocumentOutlinePanel!.CurrentTree;
            var chapterNode = FindChapterNode(tree, row.Title, row.StartPage);
            if (chapterNode == null)
            {
                Toast.Warning(Loc.T("大纲中找不到本章，请重新打开右侧栏后重试"));
                return;
            }

            List<PdfOutlineNode> newChildren;
            try
            {
                var ocrWords = _ocrManager?.SnapshotWords();
                var path = _currentPdfPath;
                var (s, e) = (row.StartPage, row.EndPage);
                // The path and OCR words are captured before the background analysis. Analysis is
                // limited to this chapter's pages, s to e.
                var analysis = await Task.Run(() => OutlineGenerator.Analyze(path, ocrWords, null, CancellationToken.None, s, e));
                newChildren = BuildChapterChildren(analysis, saved, row.Title, s);
            }
            catch (Exception ex)
            {
                WriteLog($"[更新目录] 分析失败: {ex}");
                ThemedMessageBox.Show(this, Loc.F("分析本章标题失败：{0}", ex.Message),
                    Loc.T("更新目录"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Anything but an explicit confirm leaves the outline untouched.
            if (new ChapterOutlineDiffWindow(row.Title, chapterNode.Children, newChildren) { Owner = this }.ShowDialog() != true)
                return;

            // 在大纲树的克隆上改，确认后整棵换进大纲面板（取消时大纲树原样不动）
            var updatedTree = PdfOutlineNode.CloneTree(tree);
            // The node must be found again in the clone, because chapterNode belongs to the
            // original tree.
            var target = FindChapterNode(updatedTree, row.Title, row.StartPage);
            if (target == null) return;
            target.Children = newChildren;
            DocumentOutlinePanel.ReplaceTree(updatedTree);
        }
#endif

        /// <summary>按章节标题 + 起始页在大纲树中定位章节节点。</summary>
#if REPEAT // FindChapterNode(IEnumerable<PdfOutlineNode>,string,int): built from MainWindow.PageEditHelpers.cs
        private static PdfOutlineNode? FindChapterNode(IEnumerable<PdfOutlineNode> nodes, string title, int page)
        {
            foreach (var n in nodes)
            {
                // Both the page and the exact title must match. The first hit in depth-first order
                // wins.
                if (n.PageIndex == page && n.Title == title) return n;
                if (FindChapterNode(n.Children, title, page) is { } hit) return hit;
            }
            return null;
        }
#endif

        /// <summary>比对章节标题用：统一全角 / 半角和大小写，去掉空白。</summary>
        internal static string NormalizeTitle(string? text) =>
            new string((text ?? "").Normalize(System.Text.NormalizationForm.FormKC).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

        /// <summary>生成整个章节的节点树：按保存的生成条件过滤候选
        /// （大小/粗细/关键词 → 取消勾选排除 → 层级判定 → 建树），
        /// 范围被收窄到本章，所以产物只替换这一章的子树。</summary>
        private static List<PdfOutlineNode> BuildChapterChildren(OutlineGenerator.Analysis analysis,
            OutlineGenerator.GenSettings saved, string chapterTitle, int chapterPage)
        {
            var filter = new OutlineGenerator.Filter
            {
                Sizes = saved.Sizes.ToHashSet(),
                Include = OutlineGenerator.Filter.ParseKeywords(saved.Include),
                Exclude = OutlineGenerator.Filter.ParseKeywords(saved.Exclude),
                IncludeBold = saved.IncludeBold,
                IncludeNumbered = saved.IncludeNumbered,
            };
            var unchecked_ = saved.Unchecked.Select(u => (u.Page, u.Text)).ToHashSet();

            var retained = new List<OutlineGenerator.Candidate>();
            foreach (var c in analysis.Candidates)
            {
                // Candidates whose font size has no band are dropped. Kept candidates carry the
                // band size, so the saved Sizes are compared against band sizes.
                if (OutlineGenerator.BandSizes.GetValueOrDefault(c.FontSize) is not { } size) continue;
                var r = new OutlineGenerator.Candidate
                {
                    PageIndex = c.PageIndex, Text = c.Text, FontSize = size, IsBold = c.IsBold,
                    IsTitle = c.IsTitle, IsLarge = c.IsLarge, IsNumbered = c.IsNumbered, YFraction = c.YFraction,
                };
                // Unchecked entries match on exact page and text, with no normalisation.
                if (filter.Matches(r) && !unchecked_.Contains((r.PageIndex, r.Text))) retained.Add(r);
            }

            // 本章标题本身就是大纲里的章节点：同页同名的候选去掉，剩下的才是本章的子节点。
            var t = NormalizeTitle(chapterTitle);
            var heading = retained.FirstOrDefault(r => r.PageIndex == chapterPage && NormalizeTitle(r.Text) == t);
            // Every candidate on the heading's page with the same normalised text is removed, not
            // just the first match.
            if (heading != null) retained.RemoveAll(c => c.PageIndex == heading.PageIndex && NormalizeTitle(c.Text) == NormalizeTitle(heading.Text));

            // Level count is at least 1, even if the saved settings hold 0 or less.
            OutlineGenerator.AssignLevels(retained, Math.Max(1, saved.LevelCount));
            return OutlineGenerator.BuildTree(retained);
        }

        // ═══════════════════ 翻页键 ═══════════════════

        /// <summary>挂上翻页键的处理。</summary>
        private void InitPageKeys()
        {
            // PreviewKeyDown tunnels, so this runs before the focused control sees the key. That
            // is why the focus checks below must keep text boxes, combo boxes and editors from
            // losing their keys.
            PreviewKeyDown += MainWindow_PageKeys;
        }

        private void MainWindow_PageKeys(object sender, KeyEventArgs e)
        {
            // 左右方向键：按行翻页（NextRowTop/PrevRowTop）。
            bool arrowDoc = e.Key == Key.Left || e.Key == Key.Right;
            // 方向键先让焦点控件和对象编辑处理，轮不到翻页就放行。
            if (arrowDoc && !ArrowTurnsPage(e)) return;

            // 其余只有 PageDown / PageUp / Home / End 走这条翻页快捷键路径。
            if (!arrowDoc && e.Key != Key.PageDown && e.Key != Key.PageUp &&
                e.Key != Key.Home && e.Key != Key.End) return;

            // 带修饰键的组合交给菜单快捷键等其他路径。
            var mods = Keyboard.Modifiers;
            if (mods != ModifierKeys.None)
            {
                // 只放行 Ctrl+Home/End
                if (!(mods == ModifierKeys.Control && (e.Key == Key.Home || e.Key == Key.End))) return;
            }

            // 焦点在文本输入控件里时不抢方向键。
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase ||
                Keyboard.FocusedElement is System.Windows.Controls.PasswordBox) return;
            if (Keyboard.FocusedElement is System.Windows.Controls.ComboBox focusedCombo && focusedCombo.IsDropDownOpen) return;

            // 页面管理或首页开着、没有文档时不翻页。
            if (PageManager.IsOpen || HomeOpen || !HasOpenDocument) return;

            // 段落编辑打开时这些键一律让给编辑框。
            if (FocusInParagraphEditor()) return;

            var panel = ReadyPagesPanel();
            var scroll = MainScrollViewer;
            // At least one row is needed, because End reads the top of row RowCount - 1.
            if (panel == null || scroll == null || panel.RowCount <= 0) return;

            double viewH = scroll.ViewportHeight;
            double maxOffset = Math.Max(0.0, scroll.ExtentHeight - viewH);
            double start = scroll.VerticalOffset;

            // ScrollToVerticalOffset 只是安排目标，要等下一轮布局 VerticalOffset 才真正变动。
            // 连按时第二次读到的还是旧位置，会从旧位置再算一次，等于没往前翻。
            // 所以 400ms 内以上一次设下的目标为基准。
            if (!double.IsNaN(_pageKeyTarget) && (DateTime.UtcNow - _pageKeyTargetAt).TotalMilliseconds < 400)
                start = _pageKeyTarget;

            // End goes to the top of the last row, not the bottom of the extent. The clamp below
            // limits it to the maximum scroll offset.
            double raw = e.Key switch
            {
                Key.Right => NextRowTop(panel, start),
                Key.Left => PrevRowTop(panel, start),
                Key.PageDown => start + viewH,
                Key.PageUp => start - viewH,
                Key.Home => 0,
                _ => panel.GetRowTop(panel.RowCount - 1),
            };
            double target = Math.Clamp(raw, 0.0, maxOffset);

            // The key is marked handled before the no-movement check, so a page key at the top or
            // bottom is still consumed and does not reach other handlers.
            e.Handled = true;
            // 用户主动翻页：放开还原目标。
            ReleaseRestoreTarget(Loc.F("用户按键 {0}", e.Key));
            // When the move is under half a pixel, the stored base target is left unchanged. The
            // next press then falls back to the real offset once the 400 ms window passes.
            if (Math.Abs(target - scroll.VerticalOffset) < 0.5) return;

            // 记住这次设下的位置，给下一次按键当基准。
            _pageKeyTarget = target;
            _pageKeyTargetAt = DateTime.UtcNow;
            scroll.ScrollToVerticalOffset(target);
        }

        // ═══════════════════ 对象编辑键盘：移 / 删 / 插 / 粘 ═══════════════

        /// <summary>方向键是否用来翻页：带修饰键、焦点控件自己要用方向键、对象编辑接下了它时都不翻页。</summary>
        /// <returns>true = 翻页；false = 本键不翻页（对象编辑接下时已置 Handled）。</returns>
        private bool ArrowTurnsPage(KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.None) return false;
            var scroll = MainScrollViewer;
            if (scroll == null) return false;
            if (FocusOwnsArrows(Keyboard.FocusedElement as DependencyObject, scroll)) return false;
            if (IsObjectEditActive && ObjectEditLayer.HandleKey(e))
            {
                e.Handled = true;
                return false;
            }
            // A horizontal scroll range under 1 px counts as none.
            return scroll.ScrollableWidth < 1;   // 有横向滚动时左右键留给横向滚动
        }

        /// <summary>焦点所在的控件自己要用方向键（列表、树、滑块、菜单、文本框）时返回 true；
        /// 往上找先碰到阅读区就不算占用。</summary>
        private static bool FocusOwnsArrows(DependencyObject? focused, DependencyObject readingArea)
        {
            for (DependencyObject? d = focused;
                 d != null;
                 d = d is System.Windows.Media.Visual
                     ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                     : System.Windows.LogicalTreeHelper.GetParent(d))
            {
                // The walk stops at the reading area, so arrow-using controls outside it, higher
                // up the tree, do not block paging. Elements that are not Visuals are walked
                // through their logical parent.
                if (ReferenceEquals(d, readingArea)) return false;
                if (d is System.Windows.Controls.Primitives.Selector ||
                    d is System.Windows.Controls.TreeView ||
                    d is System.Windows.Controls.TreeViewItem ||
                    d is System.Windows.Controls.Slider ||
                    d is System.Windows.Controls.Primitives.MenuBase ||
                    d is System.Windows.Controls.Primitives.TextBoxBase) return true;
            }
            return false;
        }

        private void FocusReadingArea()
        {
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase ||
                Keyboard.FocusedElement is System.Windows.Controls.PasswordBox) return;
            if (HomeOpen || PageManager.IsOpen || MainScrollViewer == null) return;
            // If Focus() fails, logical focus within this window is still set to the reading area.
            if (!MainScrollViewer.Focus())
                FocusManager.SetFocusedElement(this, MainScrollViewer);
        }

        /// <summary>段落编辑是否打开：焦点落在里面就算。是普通对象编辑时返回 false，箭头键照旧是它的移动键。</summary>
        private static bool FocusInParagraphEditor()
        {
            for (DependencyObject? d = Keyboard.FocusedElement as DependencyObject;
                 d != null;
                 d = d is System.Windows.Media.Visual
                     ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                     : System.Windows.LogicalTreeHelper.GetParent(d))
            {
                if (d is ParagraphEditView) return true;
                // The walk stops at the window, so a paragraph editor is only detected inside this
                // window's tree.
                if (d is Window) break;
            }
            return false;
        }

        private static double NextRowTop(PageStackPanel panel, double offset)
        {
            // A row top within 1 px of the offset counts as the current row. For example, with an
            // offset of 1000 and row tops 0, 1000.4 and 1800, the next row is 1800.
            const double Epsilon = 1.0;
            for (int i = 0; i < panel.RowCount; i++)
            {
                double rt = panel.GetRowTop(i);
                if (rt > offset + Epsilon) return rt;
            }
            return double.MaxValue;   // 已到最后一页之后；调用方会 Clamp 到底部。
        }

        private static double PrevRowTop(PageStackPanel panel, double offset)
        {
            const double Epsilon = 1.0;
            for (int i = panel.RowCount - 1; i >= 0; i--)
            {
                double rt = panel.GetRowTop(i);
                if (rt < offset - Epsilon) return rt;
            }
            return 0;                  // 已在第一页之前；回到顶部。
        }

        // ═══════════════════ 页面管理模式 ═══════════════════

        private void InitPageManager()
        {
            PageManager.ApplyRequested += async (_, __) => await RunPageEditApplyAsync();
            PageManager.ExtractRequested += async (_, e) => await ExtractPagesAsync(e.Item1, e.Item2);
            PageManager.SplitRequested += async (_, segments) => await ExportSegmentsAsync(segments);
            PageManager.ExitRequested += async (_, jumpTo) => await ExitPageManagerAsync(jumpTo);
        }

        /// <summary>进入页面管理模式：把当前文档的页状态（含旋转基准、批注）装进编辑器。</summary>
        private void EnterPageManager()
        {
            if (PageManager.IsOpen) return;                     // 防连点
            if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath) || _pages.Count == 0)
            {
                Toast.Warning(Loc.T("先打开一个 PDF"));
                return;
            }
            if (BlockIfProtected()) return;
            if (_annotationDb == null || string.IsNullOrEmpty(_currentFileHash))
            {
                Toast.Warning(Loc.T("标记库不可用，无法进入页面管理"));
                return;
            }
            if (!GuardSignedRewrite(Loc.T("页面管理"), EnterPageManager)) return;
            // The apply rebuilds the file from disk and carries only rotations, so unsaved object
            // edits and form fills must be saved or discarded first.
            ObjectEditLayer.CommitAllTextEdits();
            Forms.FormFieldLayer.CommitAll();
            if ((ObjectEditSession.Current?.IsDirty ?? false) || HasPendingFormFills)
            {
                Toast.Warning(Loc.F("存在{0}，请先保存或放弃后再进入页面管理", PendingPageChangesText()));
                return;
            }
            // The save comes first, so the database matches the strokes and pages copied into the
            // slots below.
            SaveAnnotations(false, false);                      // 进入前先保存

            var slots = new List<PageSlot>(_pages.Count);       // 槽里的批注显示时就克隆，别和原墨迹共享
            for (int i = 0; i < _pages.Count; i++)
            {
                var vm = _pages[i];
                bool hasInk = vm.Strokes.Count > 0;
                slots.Add(new PageSlot
                {
                    SourcePath = _currentPdfPath!,
                    SourceKey = _currentFileHash!,
                    SourceIndex = i,
                    OriginalIndex = i,
                    BaseWidth = vm.BaseLogicalWidth,
                    BaseHeight = vm.BaseLogicalHeight,
                    BaseRotation = ((vm.Rotation % 360) + 360) % 360,
                    StrokeData = hasInk ? AnnotationDatabase.SerializeStrokes(vm.Strokes) : null,
                    DisplayStrokes = hasInk ? vm.Strokes.Clone() : new System.Windows.Ink.StrokeCollection(),
                });
            }

            // 库读失败不该挡住进入：当作回收区为空，落条日志备查。
            List<PageRecycleItem> rec;
            try { rec = _annotationDb.GetRecycleItems(_currentFileHash); }
            catch (Exception ex) { WriteLog("[页面管理] 读取回收区失败: " + ex.Message); rec = new List<PageRecycleItem>(); }
            int current = GetCurrentPageIndexByRealPosition();
            // If the real position can't be found, the cached index is used, floored at 0.
            if (current < 0) current = Math.Max(0, _cachedPageIndex);
            PageManager.Open(slots, rec, current, _annotationDb);
            WriteLog($"[页面管理] 进入：{_pages.Count} 页，回收区 {rec.Count} 条");
        }
    }
}
