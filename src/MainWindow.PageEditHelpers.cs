using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using Microsoft.Win32;
using PdfAnnotator.Engine;
using PdfAnnotator.Learning;
using PdfAnnotator.Localization;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.PageEdit;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        private async Task DeleteSameOnAllPagesAsync()
        {
            var session = ObjectEditSession.Current;
            if (session == null || _deleteSameRunning || _objectEditSaving) return;
            if (ObjectEditLayer.SelectedOriginals() is not (int page, var xrefs))
            {
                Toast.Show(Loc.T("先选中页面上原有的对象（页眉、页码、Logo、水印等），新插入的不算"));
                return;
            }
            // The flag blocks a second run while FindSame is awaited and is cleared in finally
            // even when the search throws.
            _deleteSameRunning = true;
            UpdateObjectEditBar();
            try
            {
                string path = session.Path;
                var matches = await Task.Run(() => PdfCleaner.FindSame(path, page, xrefs));
                // 查找期间可能已经换过文件；先看会话还是不是同一份。
                if (!ReferenceEquals(session, ObjectEditSession.Current)) return;
                // 当前页选中的也算上，否则「只删了 N 页」就少算这一页。
                if (!matches.TryGetValue(page, out var mine)) matches[page] = mine = new List<int>();
                // The current page's selected objects are merged without duplicates, so this page
                // always appears in matches and the "N pages" count includes it.
                foreach (int x in xrefs) if (!mine.Contains(x)) mine.Add(x);
                session.RemoveAcross(matches);
                // Because the current page is always in matches, Count - 1 is the number of other
                // pages; zero means only this page's selection was removed.
                Toast.Success(matches.Count - 1 > 0
                    ? Loc.F("已在 {0} 页上删除同样的内容（Ctrl+Z 可撤销），点「保存」写入文件", matches.Count)
                    : Loc.T("其他页没有找到同一位置同样的内容，只删了这一页的"));
            }
            catch (Exception ex)
            {
                WriteLog("[对象编辑] 所有页删除失败: " + ex);
                Toast.Warning(Loc.F("查找失败：{0}", ex.Message));
            }
            finally
            {
                _deleteSameRunning = false;
                UpdateObjectEditBar();
            }
        }

#if REPEAT // ObjectEditAddText_Click(object,RoutedEventArgs): built from MainWindow.ObjectEdit.cs
        private void ObjectEditAddText_Click(object sender, RoutedEventArgs e)
        {
            ObjectEditLayer.ArmAddText(true);
            Toast.Show(Loc.T("在页面上点一下放文字（Esc 取消）"));
        }
#endif

        /// <summary>放弃本次对象修改 / 页面操作：回到刚进入页面时的样子。</summary>
#if REPEAT // ObjectEditDiscard_Click(object,RoutedEventArgs): built from MainWindow.PageKeys.cs
        private void ObjectEditDiscard_Click(object sender, RoutedEventArgs e)
        {
            ObjectEditLayer.CommitAllTextEdits();
            if (HasPendingPageChanges &&
                ThemedMessageBox.Show(this, Loc.F("放弃{0}？旋转过的页会转回原方向。",
                                      PendingPageChangesText()), Loc.T("放弃修改"),
                                      MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            DiscardPageChanges(true, ObjectEditSession.ToolActive);
        }
#endif

        /// <summary>应用当前所有待应用变更。</summary>
#if REPEAT // ObjectEditSave_Click(object,RoutedEventArgs): built from MainWindow.PageKeys.cs
        private async void ObjectEditSave_Click(object sender, RoutedEventArgs e)
            => await SavePageChangesAsync(reload: true, quiet: false, restoreTool: ObjectEditSession.ToolActive);
#endif

        // ---- 插入图片 ----

#if REPEAT // ObjectEditInsert_Click(object,RoutedEventArgs): built from MainWindow.PageKeys.cs
        private void ObjectEditInsert_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Loc.T("插入图片"),
                Filter = Loc.T("图片") + "|" + string.Join(";", ObjectEditSession.ImageExtensions.Select(x => "*" + x)),
                Multiselect = true,
            };
            if (dlg.ShowDialog(this) != true) return;
            int page = TargetPageForInsert();
            int n = 0;
            foreach (string path in dlg.FileNames)
            {
                byte[]? data = null;
                try { data = File.ReadAllBytes(path); }
                catch (Exception ex) { Toast.Warning(Loc.F("读不了图片「{0}」：{1}", Path.GetFileName(path), ex.Message)); continue; }
                // n only counts files that were read, so a file that failed to read does not leave
                // a gap in the stagger offsets; inserts are started without awaiting.
                _ = InsertObjectImageAsync(page, data, null, n++);
            }
        }
#endif

        /// <summary>插到哪页：有页被选中就插那页，否则插当前页；都没有就第一页。</summary>
        private int TargetPageForInsert()
        {
            var sel = ObjectEditSession.Current;
            if (sel != null && sel.SelectedPage >= 0) return sel.SelectedPage;
            // _cachedPageIndex is clamped into the valid page range; with no pages at all,
            // Math.Max makes the range just page 0.
            return Math.Clamp(_cachedPageIndex, 0, Math.Max(0, _pages.Count - 1));
        }

        /// <summary>把剪贴板里的图片粘进页面。截图工具、网页右键「复制图片」都走这里。</summary>
#if REPEAT // PasteObjectImage(): built from MainWindow.PageKeys.cs
        private bool PasteObjectImage()
        {
            try
            {
                var got = new List<byte[]>();
                // 从资源管理器「复制」过来的是文件列表；只收图片格式的文件。
                if (Clipboard.ContainsFileDropList())
                    foreach (string? f in Clipboard.GetFileDropList())
                        if (f != null && ObjectEditSession.ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                            got.Add(File.ReadAllBytes(f));
                // 纯位图（截图、画图里 Ctrl+C）编成 PNG
                if (got.Count == 0 && Clipboard.ContainsImage())
                {
                    var bmp = Clipboard.GetImage();
                    if (bmp != null) got.Add(ObjectEditSession.EncodePng(bmp));
                }
                if (got.Count == 0) return false;
                int page = TargetPageForInsert();
                for (int i = 0; i < got.Count; i++) _ = InsertObjectImageAsync(page, got[i], null, i);
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("[对象编辑] 粘贴图片失败: " + ex.Message);
                Toast.Warning(Loc.F("粘贴图片失败：{0}", ex.Message));
                // Returns true even on failure because the paste was handled here and a warning
                // was already shown.
                return true;
            }
        }
#endif

#if REPEAT // InsertObjectImageAsync(int,byte[],Point?,int): built from MainWindow.PageKeys.cs (it also takes the armed size)
        private async Task InsertObjectImageAsync(int page, byte[] data, Point? center, int stagger = 0)
        {
            var session = ObjectEditSession.Current;
            if (session == null) return;
            var probed = ObjectEditSession.ProbeImage(data);
            if (probed == null) { Toast.Warning(Loc.T("不是能识别的图片格式")); return; }
            var (_, pw, ph) = probed.Value;
            PageObjectSnapshot snap;
            try { snap = await session.GetObjectsAsync(page); }
            catch (Exception ex) { WriteLog("[对象编辑] 插图取页面失败: " + ex.Message); return; }
            // 我们在读 PDFium，回来时用户可能已经点了别的页
            if (!ReferenceEquals(session, ObjectEditSession.Current)) return;

            // 图片原像素按 96 dpi 换成 PDF 点；超过页面的一半就缩小。
            double pw72 = pw * 72.0 / 96, ph72 = ph * 72.0 / 96;
            double fit = Math.Min(1, Math.Min(snap.Width * 0.5 / pw72, snap.Height * 0.5 / ph72));
            pw72 *= fit; ph72 *= fit;
            // Each extra image from one batch is offset 16 points right and down by its stagger
            // index, so several inserts do not land exactly on top of each other.
            var c = center ?? new global::System.Windows.Point(snap.Width / 2 + stagger * 16, snap.Height / 2 + stagger * 16);
            // The top-left corner is clamped inside the page; Math.Max(0, ...) keeps the upper
            // bound from going below the lower one when the image is wider or taller than the
            // page.
            double x = Math.Clamp(c.X - pw72 / 2, 0, Math.Max(0, snap.Width - pw72));
            double y = Math.Clamp(c.Y - ph72 / 2, 0, Math.Max(0, snap.Height - ph72));

            var inserted = session.Insert(page, data, pw, ph, new Rect(x, y, pw72, ph72), snap.UserToDisplay);
            session.Select(page, new[] { new PdfAnnotator.Engine.PageObjectInfo { InsertId = inserted }.Key });
        }
#endif


        /// <summary>把页面调整的信号接到学习栏上：未处理条数从数据库取，处理完清掉记录。</summary>
#if REPEAT // WirePageChangeHandlers(): built from MainWindow.PageKeys.cs
        private void WirePageChangeHandlers()
        {
            LearningPanel.PageChangesProvider = () => _annotationDb == null || string.IsNullOrEmpty(_currentFileHash)
                ? (IReadOnlyList<PageChange>)Array.Empty<PageChange>()
                : SafeGetPageChanges(_currentFileHash);

            LearningPanel.PendingOcrProvider = (s, e) =>
            {
                var ocr = _ocrManager;
                if (ocr == null) return 0;
                // -1 is a sentinel separate from a count of 0: the whole-book scan has not
                // finished, so the waiting count is not yet known.
                if (!ocr.IsScanDone) return -1;          // 全书还在扫：上层显示「正在确认」
                int n = 0;
                for (int i = s; i <= e; i++) if (ocr.IsWaiting(i)) n++;
                return n;
            };

            LearningPanel.PageChangesHandled = (s, e) =>
            {
                if (_annotationDb == null || string.IsNullOrEmpty(_currentFileHash)) return;
                try { _annotationDb.ClearPageChanges(_currentFileHash, s, e); }
                catch (Exception ex) { WriteLog("[页面变动] 清除记录失败: " + ex.Message); }
            };

            // 章节卡里的「更新目录」，在主窗口这边执行（要动大纲面板和文件）
            LearningPanel.ChapterOutlineUpdateRequested += async (_, row) => await UpdateChapterOutlineAsync(row);
        }
#endif

        /// <summary>读这本书记下的页面变动；读不出来就当没有。</summary>
        private IReadOnlyList<PageChange> SafeGetPageChanges(string key)
        {
            try { return _annotationDb?.GetPageChanges(key) ?? Array.Empty<PageChange>(); }
            catch (Exception ex) { WriteLog("[页面变动] 读取记录失败: " + ex.Message); return Array.Empty<PageChange>(); }
        }

        /// <summary>打开时发现上次调过页面：提示去处理目录/导图/变动页。每本书每次运行只提示一次，
        /// 记录也不清。</summary>
        private void ShowPageChangePromptIfAny()
        {
            string key = _currentFileHash;
            if (string.IsNullOrEmpty(key) || _annotationDb == null) return;
            // HashSet.Add returns false for a key already seen, so each book is prompted at most
            // once per run; the stored change records are left in place.
            if (!_pageChangePrompted.Add(key)) return;
            var changes = SafeGetPageChanges(key);
            if (changes.Count == 0) return;

            int ins = changes.Count(c => c.Kind == "insert");
            int del = changes.Count(c => c.Kind == "delete");
            int rot = changes.Count(c => c.Kind == "rotate");
            var parts = new List<string>();
            if (ins > 0) parts.Add(Loc.F("插入 {0} 页", ins));
            if (del > 0) parts.Add(Loc.F("删除 {0} 页", del));
            if (rot > 0) parts.Add(Loc.F("旋转 {0} 页", rot));
            // Changes exist but none are insert, delete or rotate, so the records are described as
            // a reorder.
            if (parts.Count == 0) parts.Add(Loc.T("调整了页面顺序"));

            bool hasOutline = DocumentOutlinePanel?.HasOutline == true;
            Toast.Show(hasOutline
                ? Loc.F("这本书调整过页面（{0}），受影响章节的目录和思维导图可能需要更新。", string.Join("、", parts))
                : Loc.F("这本书调整过页面（{0}）。变动页正在优先做文字识别。", string.Join("、", parts)),
                ToastKind.Info, hasOutline ? Loc.T("去处理") : null,
                hasOutline ? (Action)OpenLearningMindmap : null, 12000);
        }

        private void OpenLearningMindmap()
        {
            if (_learningWindow != null) _learningWindow.Activate();
            else if (!_isLearningPanelOn) LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
            LearningPanel.ShowMindmapTab();
        }

        /// <summary>点章节卡里的「更新目录」。</summary>
        private async Task UpdateChapterOutlineAsync(ChapterRow row)
        {
            if (string.IsNullOrEmpty(_currentPdfPath) || _annotationDb == null || string.IsNullOrEmpty(_currentFileHash)) return;

            OutlineGenerator.GenSettings? saved = null;
            try { saved = OutlineGenerator.GenSettings.FromJson(_annotationDb.LoadOutlineGenSettings(_currentFileHash)); }
            catch (Exception ex) { WriteLog("读取大纲生成条件失败: " + ex.Message); }
            if (saved == null)
            {
                if (ThemedMessageBox.Show(this,
                        Loc.T("这本书的目录不是用「自动生成大纲」做的（或没有保存过生成条件），没法只重算这一章。\n\n") +
                        Loc.T("要打开「自动生成大纲」重新生成整本目录吗？也可以在左侧「大纲」页签里手动调整本章。"),
                        Loc.T("更新目录"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    DocumentOutlinePanel_AutoGenerateRequested(this, EventArgs.Empty);
                return;
            }

            var tree = DocumentOutlinePanel.CurrentTree;
            // The chapter is matched by both title and start page, because two outline entries can
            // share a title.
            PdfOutlineNode? chapterNode = FindChapterNode(tree, row.Title, row.StartPage);
            if (chapterNode == null)
            {
                Toast.Warning(Loc.T("在目录里找不到这一章，可能目录刚改过，请重新打开学习栏再试"));
                return;
            }

            List<PdfOutlineNode> newChildren;
            try
            {
                var ocrWords = _ocrManager?.SnapshotWords();
                string path = _currentPdfPath;
                int start = row.StartPage, end = row.EndPage;
                Toast.Show(Loc.F("正在重新识别「{0}」的标题…", row.Title));
                var analysis = await Task.Run(() => OutlineGenerator.Analyze(path, ocrWords, null, CancellationToken.None, start, end));
                newChildren = BuildChapterChildren(analysis, saved, row.Title, start);
            }
            catch (Exception ex)
            {
                WriteLog($"[更新目录] 分析失败: {ex}");
                ThemedMessageBox.Show(this, Loc.F("分析本章标题失败：{0}", ex.Message), Loc.T("更新目录"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var diff = new ChapterOutlineDiffWindow(row.Title, chapterNode.Children, newChildren);
            diff.Owner = this;
            if (diff.ShowDialog() != true) return;

            var newTree = PdfOutlineNode.CloneTree(tree);
            // The edit is made on a cloned tree, and the chapter is found again in the clone, so
            // the live tree is untouched until ReplaceTree; if the clone lacks the node, nothing
            // changes.
            var node = FindChapterNode(newTree, row.Title, row.StartPage);
            if (node == null) return;
            node.Children = newChildren;
            DocumentOutlinePanel.ReplaceTree(newTree);
            Toast.Success(Loc.F("已更新「{0}」的子目录（{1} 条）", row.Title, CountOutlineNodes(newChildren)));
        }

        private static PdfOutlineNode? FindChapterNode(IEnumerable<PdfOutlineNode> nodes, string title, int page)
        {
            foreach (var n in nodes)
            {
                if (n.PageIndex == page && n.Title == title) return n;
                var inChild = FindChapterNode(n.Children, title, page);
                if (inChild != null) return inChild;
            }
            return null;
        }

        /// <summary>
        /// 用这本书生成目录时保存的那套条件（字号、包含/排除关键词、粗体、编号、取消勾选的条目）
        /// 把本章的候选标题筛一遍，剔掉本章标题本身，再分级建成子目录。
        /// </summary>
#if REPEAT // BuildChapterChildren(Analysis,GenSettings,string,int): built from MainWindow.PageKeys.cs
        private static List<PdfOutlineNode> BuildChapterChildren(
            OutlineGenerator.Analysis analysis, OutlineGenerator.GenSettings saved,
            string chapterTitle, int chapterPage)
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

            var picked = new List<OutlineGenerator.Candidate>();
            foreach (var c in analysis.Candidates)
            {
                // Candidates whose font size does not parse are skipped, since the saved size
                // filter cannot be applied to them.
                var fs = SizeClassifier.ParseSuffix(c.FontSize);
                if (!fs.HasValue) continue;
                var view = new OutlineGenerator.Candidate
                {
                    PageIndex = c.PageIndex, Text = c.Text, FontSize = fs.Value, IsBold = c.IsBold,
                    IsTitle = c.IsTitle, IsLarge = c.IsLarge, IsNumbered = c.IsNumbered, YFraction = c.YFraction,
                };
                if (!filter.Matches(view)) continue;
                // Entries the user unchecked when generating the whole outline stay excluded,
                // matched by page and text.
                if (unchecked_.Contains((view.PageIndex, view.Text))) continue;
                picked.Add(view);
            }

            var norm = NormalizeForCompare(chapterTitle);
            var heading = picked.FirstOrDefault(c => CandidateNormMatches(c.Text, norm));
            // Only the first match for the chapter title is removed, compared by reference, so
            // later headings with the same normalized text stay.
            if (heading != null) picked.RemoveAll(c => ReferenceEquals(c, heading)); // 本章标题它自己用大章

            // The level count is at least 1 even if the saved settings hold 0 or less.
            OutlineGenerator.AssignLevels(picked, Math.Max(1, saved.LevelCount));
            return OutlineGenerator.BuildTree(picked);
        }
#endif


        /// <summary>接上页面管理器的「应用」「拆出页面」「退出」。</summary>
#if REPEAT // InitPageManager(): built from MainWindow.PageKeys.cs
        private void InitPageManager()
        {
            PageManager.ApplyRequested += async (_, __) => await ApplyPageEditAsync();
            PageManager.ExtractRequested += async (_, e) => await ExtractPagesAsync(e.Item1, e.Item2);
            PageManager.ExitRequested += async (_, jumpTo) => await ExitPageManagerAsync(jumpTo);
        }
#endif

#if REPEAT // EnterPageManager(): built from MainWindow.PageKeys.cs
        private void EnterPageManager()
        {
            if (PageManager.IsOpen) return;
            if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath) || _pages.Count == 0)
            {
                Toast.Warning(Loc.T("先打开一个 PDF 再进入页面管理"));
                return;
            }
            if (_annotationDb == null || string.IsNullOrEmpty(_currentFileHash))
            {
                Toast.Warning(Loc.T("标记库不可用，无法进入页面管理（标记没法跟着页走）"));
                return;
            }
            if (!GuardSignedRewrite(Loc.T("页面管理"), EnterPageManager)) return;

            // 先把手上未保存的标记写进库，管理器整条换页也不会丢。
            SaveAnnotations(silent: false, markClean: false);

            var slots = new List<PageSlot>(_pages.Count);
            for (int i = 0; i < _pages.Count; i++)
            {
                var vm = _pages[i];
                bool hasMarkup = vm.Strokes.Count > 0;
                slots.Add(new PageSlot
                {
                    SourcePath = _currentPdfPath,
                    SourceKey = _currentFileHash,
                    SourceIndex = i,
                    OriginalIndex = i,
                    BaseWidth = vm.BaseLogicalWidth,
                    BaseHeight = vm.BaseLogicalHeight,
                    BaseRotation = ((vm.Rotation % 360) + 360) % 360,
                    StrokeData = hasMarkup ? AnnotationDatabase.SerializeStrokes(vm.Strokes) : null,
                    DisplayStrokes = hasMarkup ? vm.Strokes.Clone() : new StrokeCollection(),
                });
            }

            List<PageRecycleItem> recycle;
            try { recycle = _annotationDb.GetRecycleItems(_currentFileHash); }
            catch (Exception ex) { WriteLog("[页面管理] 读取回收区失败: " + ex.Message); recycle = new List<PageRecycleItem>(); }
            int initialReal = GetCurrentPageIndexByRealPosition();
            // A negative result means no position was found; fall back to the cached index,
            // floored at 0.
            if (initialReal < 0) initialReal = Math.Max(0, _cachedPageIndex);
            PageManager.Open(slots, recycle, initialReal, _annotationDb);
            WriteLog($"[页面管理] 进入：{_pages.Count} 页，回收区 {recycle.Count} 条");
        }
#endif

        /// <summary>其他程序把文件拖到本窗口时询问要不要追加到末尾。
        /// 同一时间只问一份：用户没答完时再来就说「忙」，不叠两个对话框。</summary>
#if REPEAT // HandleExternalMergeAsync(IReadOnlyList<string>): built from MainWindow.PageExtract.cs
        private async Task<FileInstanceRegistry.MergeAnswer> HandleExternalMergeAsync(IReadOnlyList<string> sources)
        {
            // Any running edit, save, object edit or missing document answers Busy instead of
            // opening a second dialog.
            if (_externalMergeAsking || _pageEditRunning || _pageSaveRunning || PageManager.IsBusy
                || ObjectEditSession.Current != null
                || _pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath))
                return FileInstanceRegistry.MergeAnswer.Busy;
            var files = sources.Where(File.Exists).ToList();
            if (files.Count == 0) return FileInstanceRegistry.MergeAnswer.Declined;

            // Set only after the early checks, and cleared in finally, so an exception while
            // asking cannot leave the window stuck answering Busy.
            _externalMergeAsking = true;
            try
            {
                ActivateFromExternalRequest();
                string names = string.Join("\n", files.Take(5).Select(f => "· " + Path.GetFileName(f)))
                             + (files.Count > 5 ? "\n" + Loc.F("……共 {0} 个文件", files.Count) : "");
                var ask = ThemedMessageBox.Show(this, Loc.F(
                    "把下面的文件追加到「{0}」的末尾吗？\n\n{1}\n\n新页面加在页面管理的最后，点「应用」后才写进文件；拖进来的文件保持原样。",
                    Path.GetFileName(_currentPdfPath), names), Loc.T("追加页面"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                WriteLog($"[拖放合并] {files.Count} 个文件拖到 {Path.GetFileName(_currentPdfPath)} 上，用户选择：{ask}");
                if (ask != MessageBoxResult.Yes) return FileInstanceRegistry.MergeAnswer.Declined;

                if (!PageManager.IsOpen) EnterPageManager();
                // EnterPageManager can refuse (no database, signed-file guard), so the manager is
                // checked again before appending.
                if (!PageManager.IsOpen) return FileInstanceRegistry.MergeAnswer.Declined;
                return await PageManager.AppendFilesAsync(files)
                    ? FileInstanceRegistry.MergeAnswer.Accepted : FileInstanceRegistry.MergeAnswer.Declined;
            }
            finally { _externalMergeAsking = false; }
        }
#endif

        /// <summary>关页面管理器，需要时跳到指定页。</summary>
#if REPEAT // ExitPageManagerAsync(int): built from MainWindow.PageExtract.cs
        private async Task ExitPageManagerAsync(int? jumpTo)
        {
            // Exit is ignored while an apply is running, so the manager cannot close mid-write.
            if (!PageManager.IsOpen || _pageEditRunning) return;

            await PageManager.CloseAsync();
            Focus();
            if (jumpTo is int t && t >= 0 && t < _pages.Count) ScrollToPageWithOffset(t, 0);
        }
#endif

        /// <summary>打开其他文件前调用：管理器里有未应用的改动就问一声，同意后丢掉并关掉管理器。
        /// 返回 false = 用户没同意，让调用方停下。</summary>
#if REPEAT // LeavePageManagerForNavigationAsync(): built from MainWindow.PageExtract.cs
        private async Task<bool> LeavePageManagerForNavigationAsync()
        {
            // While an apply is running, navigation is refused outright rather than asked about.
            if (_pageEditRunning) return false;
            if (PageManager.HasChanges &&
                ThemedMessageBox.Show(this, Loc.T("页面管理里还有未应用的修改，打开其他文件会丢弃这些修改。\n\n确定继续吗？"),
                                      Loc.T("页面管理"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            await PageManager.CloseAsync();
            return true;
        }
#endif

        /// <summary>关窗口时确认：页面管理里有未应用的修改就问一声。返回 false = 用户取消关闭。</summary>
        private bool ConfirmClosePageManager()
        {
            if (_pageEditRunning)
            {
                Toast.Warning(Loc.T("正在应用页面修改，请稍候再关闭"));
                return false;
            }
            if (!PageManager.IsOpen || !PageManager.HasChanges) return true;
            return ThemedMessageBox.Show(this, Loc.T("页面管理里还有未应用的修改，关闭窗口会丢弃这些修改。\n\n确定关闭吗？"),
                Loc.T("页面管理"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// 把临时文件换到目标路径上，原文件改名留作备份。
        /// 返回 (成功, 失败原因, 备份路径)。
        /// </summary>
        private static (bool Ok, string? Error, string? BackupPath) ReplaceFileKeepingBackup(string temp, string target, string? label = null)
        {
            label ??= Loc.T("页面管理前");
            string dir = Path.GetDirectoryName(target) ?? ".";
            string name = Path.GetFileNameWithoutExtension(target);
            // The backup name carries the label and a second-resolution timestamp, so each apply
            // leaves a distinct copy beside the target instead of overwriting an earlier backup.
            string backup = Path.Combine(dir, $"{name}（{label} {DateTime.Now:yyyyMMdd-HHmmss}）{Path.GetExtension(target)}");
            string? lastError = null;
            for (int attempt = 1; attempt <= 12; attempt++)
            {
                try
                {
                    // Twelve tries, 150 ms apart (about 1.8 s in all), because another process can
                    // still hold the target or temp file briefly; File.Replace swaps contents and
                    // keeps the old file under the backup name in one call.
                    File.Replace(temp, target, backup, true);
                    return (true, null, backup);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
                {
                    lastError = ex.Message;
                    Thread.Sleep(150);
                }
            }

            // 一直换不成：退回先把原文件改名，再把临时文件挪过去
            try { File.Move(target, backup); }
            catch (Exception ex) { return (false, lastError ?? ex.Message, null); }
            try
            {
                File.Move(temp, target);
                return (true, null, backup);
            }
            catch (Exception ex)
            {
                // If the temp file cannot be moved in, put the original back under its own name; a
                // failure here is swallowed so the first error is the one reported.
                try { File.Move(backup, target); } catch { }
                return (false, ex.Message, null);
            }
        }
    }
}
