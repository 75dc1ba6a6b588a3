using PdfAnnotator.Annotations;
using PdfAnnotator.Learning;
using PdfAnnotator.Localization;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.Updates;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        #region 文档页面（保存/自动保存）

#if REPEAT // SaveAnnotationsToLegacyFolder(bool): built from MainWindow.AnnotationSave.cs
        private void SaveAnnotationsToLegacyFolder(bool showMessage)
        {
            string annotationFolder = _currentPdfPath + ".annotations";

            bool hasAnyContent = false;
            for (int i = 0; i < _pages.Count; i++)
            {
                if (_pages[i].Strokes.Count > 0 || _pages[i].Rotation != 0)
                {
                    hasAnyContent = true;
                    break;
                }
            }
            // An existing folder is still processed even when every page is now empty, so that
            // stale page files from an earlier save get deleted below. Only a document that never
            // had content skips creating the folder.
            if (!hasAnyContent && !Directory.Exists(annotationFolder))
            {
                WriteLog("SaveAnnotations: 无标注内容，跳过创建 .annotations 文件夹");
                return;
            }

            Directory.CreateDirectory(annotationFolder);

            int savedRotations = 0;
            int savedStrokes = 0;
            for (int i = 0; i < _pages.Count; i++)
            {
                var page = _pages[i];

                string strokesPath = Path.Combine(annotationFolder, $"page_{i}.isf");
                // A page with no strokes has its file removed rather than left behind. Otherwise
                // reloading would bring back strokes that were erased.
                if (page.Strokes.Count > 0)
                {
                    using (var fs = new FileStream(strokesPath, FileMode.Create))
                    {
                        page.Strokes.Save(fs);
                        savedStrokes++;
                    }
                }
                else if (File.Exists(strokesPath))
                {
                    File.Delete(strokesPath);
                    WriteLog($"SaveAnnotations: 页面 {i + 1} 笔画文件已删除（无笔画）");
                }

                string rotationPath = Path.Combine(annotationFolder, $"page_{i}.rotation");
                if (page.Rotation != 0)
                {
                    File.WriteAllText(rotationPath, page.Rotation.ToString());
                    savedRotations++;
                    WriteLog($"SaveAnnotations: 页面 {i + 1} 旋转角度 {page.Rotation}° 已保存");
                }
                else if (File.Exists(rotationPath))
                {
                    File.Delete(rotationPath);
                    WriteLog($"SaveAnnotations: 页面 {i + 1} 旋转文件已删除（角度为0）");
                }
            }
            WriteLog($"SaveAnnotations: 保存完成，共保存 {savedRotations} 个旋转角度，{savedStrokes} 个笔画");
        }
#endif

        private void LoadAnnotations_Click(object sender, RoutedEventArgs e)
        {
            LoadAnnotationsAuto(null);
        }

        // 读取 PDF 内嵌的笔画，写入标注库
        private static void ImportEmbeddedStrokes(AnnotationDatabase db, string key,
            string filePath, int pageCount)
        {
            var pages = PdfAnnotator.Annotations.EmbeddedStrokes
                .Read(filePath, Logger.Log);
            if (pages == null) return;

            var updates = new List<(int pageIndex, byte[] strokes, int rotation)>();
            foreach (var (pageIndex, strokes) in pages)
            {
                // Embedded strokes for pages beyond the document's page count are dropped.
                // Rotation is always imported as 0.
                if (pageIndex >= pageCount) continue;
                using var ms = new MemoryStream();
                strokes.Save(ms);
                updates.Add((pageIndex, ms.ToArray(), 0));
            }

            // A failed write is only logged, so opening the document continues without the
            // imported strokes.
            try
            {
                db.SaveDocumentAndAnnotations(key, filePath, pageCount, updates);
                Logger.Log($"[导入标注] {Path.GetFileName(filePath)}: "
                    + $"{updates.Count} 页、{pages.Values.Sum(s => s.Count)} 条");
            }
            catch (Exception ex)
            {
                Logger.Log("[导入标注] 写入标注库失败: " + ex.Message);
            }
        }

#if REPEAT // LoadAnnotationsAuto(Dictionary<int,(StrokeCollection,int)>): built from MainWindow.AnnotationSave.cs
        private void LoadAnnotationsAuto(Dictionary<int, (StrokeCollection strokes, int rotation)>? prefetchedAnnotations = null)
        {
            if (string.IsNullOrEmpty(_currentPdfPath)) return;

            // 加载标记是对历史状态的恢复，不应计入确认条
            _suppressAnnotationDirty = true;
            try
            {
                // The database is used only when it is open and the file hash is known. Otherwise
                // the side folder is read.
                if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
                {
                    LoadAnnotationsFromDatabase(prefetchedAnnotations);
                }
                else
                {
                    LoadAnnotationsFromLegacyFolder();
                }
            }
            catch (Exception ex)
            {
                WriteLog("LoadAnnotations: 加载失败 - " + ex.Message);
                ThemedMessageBox.Show(Loc.F("加载标记失败: {0}", ex.Message),
                    Loc.T("错误"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Both flags are reset even when loading fails.
                _suppressAnnotationDirty = false;
                // 加载过程中 UpdateCachedRenderSize 可能把笔画缩放标脏，
                // 收尾清零——否则打开就弹"加载后启动自动保存"。
                _annotationsDirty = false;
            }
        }
#endif

        private void LoadAnnotationsFromDatabase(Dictionary<int, (StrokeCollection strokes, int rotation)>? prefetchedAnnotations = null)
        {
            if (_annotationDb == null || string.IsNullOrEmpty(_currentFileHash)) return;

            int loaded = 0;

            // A prefetched dictionary replaces the database query. Both are keyed by page index.
            var allAnnotationsAndRotations =
                prefetchedAnnotations ?? _annotationDb.GetAllPageAnnotations(_currentFileHash);

            for (int i = 0; i < _pages.Count; i++)
            {
                var vm = _pages[i];

                // A page without a record keeps its current rotation, but its OriginalRotation is
                // still set, so every page leaves this loop with that baseline.
                if (!allAnnotationsAndRotations.TryGetValue(i, out var data))
                {
                    vm.OriginalRotation = vm.Rotation;
                    continue;
                }

                var (strokes, rotation) = data;

                // A null or empty stroke set leaves the page's existing strokes as they are.
                if (strokes != null && strokes.Count > 0)
                {
                    vm.Strokes.Clear();
                    foreach (Stroke s in strokes)
                    {
                        vm.Strokes.Add(s);
                    }
                    loaded++;
                }

                // A stored rotation of 0 leaves vm.Rotation unchanged. A quarter turn swaps the
                // page size, so a 600x800 page becomes 800x600; 180 keeps it.
                if (rotation != 0)
                {
                    bool wasQuarterTurn = vm.Rotation == 90 || vm.Rotation == 270;
                    vm.Rotation = rotation;
                    if ((rotation == 90 || rotation == 270) != wasQuarterTurn)
                    {
                        double temp = vm.PageWidth;
                        vm.PageWidth = vm.PageHeight;
                        vm.PageHeight = temp;
                    }
                    WriteLog($"LoadAnnotations: 页面 {i + 1} 旋转角度 {rotation}° 已从数据库加载");
                }

                vm.OriginalRotation = vm.Rotation;
            }

            WriteLog($"LoadAnnotations: 从数据库加载完成，共加载 {loaded} 个页面");
        }

        private void LoadAnnotationsFromLegacyFolder()
        {
            string annotationFolder = _currentPdfPath + ".annotations";
            if (!Directory.Exists(annotationFolder)) return;

            for (int i = 0; i < _pages.Count; i++)
            {
                var vm = _pages[i];
                string path = Path.Combine(annotationFolder, $"page_{i}.isf");
                if (File.Exists(path))
                {
                    using (var fs = new FileStream(path, FileMode.Open))
                    {
                        // This reads the ISF format written by StrokeCollection.Save when saving.
                        var newStrokes = new StrokeCollection(fs);
                        vm.Strokes.Clear();
                        foreach (var s in newStrokes)
                        {
                            vm.Strokes.Add(s);
                        }
                    }
                }

                string rotationPath = Path.Combine(annotationFolder, $"page_{i}.rotation");
                if (File.Exists(rotationPath))
                {
                    string? text = File.ReadAllText(rotationPath);
                    // Text that does not parse is ignored. The value is not checked against
                    // 0/90/180/270.
                    if (int.TryParse(text, out int rotation))
                    {
                        bool wasQuarterTurn = vm.Rotation == 90 || vm.Rotation == 270;
                        vm.Rotation = rotation;
                        if ((rotation == 90 || rotation == 270) != wasQuarterTurn)
                        {
                            double temp = vm.PageWidth;
                            vm.PageWidth = vm.PageHeight;
                            vm.PageHeight = temp;
                        }
                    }
                }
                vm.OriginalRotation = vm.Rotation;
            }
        }

        private void AutoSave_Tick(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPdfPath)) return;
            // A tick is skipped when nothing changed since the last save, or when a save is still
            // running.
            if (!_annotationsDirty) return; // 脏标志：自上次保存以来无任何笔画/旋转改动则跳过
            if (_autoSaveInFlight) return;
            SaveAnnotations(false, true);
        }

        // 单页位图字节数估算（RGBA）
        private static long EstimatePageImageBytes(PdfPageViewModel vm)
        {
            // Sizes below 1 count as 1. Example: a 600x800 page estimates 1,920,000 bytes.
            double w = Math.Max(1, vm.PageWidth);
            double h = Math.Max(1, vm.PageHeight);
            return (long)(w * h * 4);
        }

        private void VisibilityCheck_Tick(object? sender, EventArgs e)
        {
            // Nothing is loaded or unloaded while a stroke is being drawn.
            if (MainScrollViewer == null || _pages.Count == 0 || _isDrawing) return;

            double scrollOffset = MainScrollViewer.VerticalOffset;
            double viewportHeight = MainScrollViewer.ViewportHeight;

            Logger.Verbose($"[滚动调试] 可见性检测触发, 滚动位置: {scrollOffset:F0}, 视口高度: {viewportHeight:F0}");

            // 滚动速度（像素/秒）：两次检测之间的偏移差 / 时间差
            var nowTick = DateTime.Now;
            double scrollVelocity = 0;
            // NaN marks that no earlier sample exists, so the first tick reports zero velocity.
            // Intervals of 0.01 s or less are skipped to avoid dividing by a near-zero time.
            if (!double.IsNaN(_lastVelocityScrollOffset))
            {
                double dtSec = (nowTick - _lastVelocityCheckTime).TotalSeconds;
                if (dtSec > 0.01)
                    scrollVelocity = Math.Abs(scrollOffset - _lastVelocityScrollOffset) / dtSec;
            }
            _lastVelocityScrollOffset = scrollOffset;
            _lastVelocityCheckTime = nowTick;

            // 速度阈值：视口每秒超过 2 个视口高度 = 高速滚动
            bool highVelocity = viewportHeight > 0
                && scrollVelocity > viewportHeight * 2;

            bool isDragging = _isScrollBarDragging;

            // 预加载范围（渲染激活窗口）
            // 滚动条拖拽中仅取视口可见页，否则向上 1 个视口、向下 2 个视口。
            double preloadStart = isDragging
                ? scrollOffset
                : Math.Max(0, scrollOffset - viewportHeight);
            double preloadEnd = isDragging
                ? scrollOffset + viewportHeight
                : scrollOffset + viewportHeight * 2;

            // 收集可见页面（视口）
            var visiblePages = new HashSet<int>();
            var pageDistances = new List<(int index, double distance)>();
            var rowLayout = CurrentRowLayout();
            for (int i = 0; i < _pages.Count; i++)
            {
                double pageTop = rowLayout.Top[i];
                double pageBottom = pageTop + rowLayout.Height[i];
                if (pageBottom >= preloadStart && pageTop <= preloadEnd)
                {
                    visiblePages.Add(i);
                    double pageCenter = pageTop + rowLayout.Height[i] / 2;
                    // The second field holds the page centre Y, not a distance. The sort below
                    // compares it with the viewport centre.
                    pageDistances.Add((i, pageCenter));
                }
            }

            // 当前页（阅读位置）
            int currentPageIndex = GetCurrentPageIndexByRealPosition();
            // If no position can be found, the lowest visible index stands in for the current
            // page.
            if (currentPageIndex < 0 && visiblePages.Count > 0)
                currentPageIndex = visiblePages.Min();

            // 生效窗口 = 可见页 ∪ 当前页 -2 ~ +6（拖拽中仅可见页）
            var pageReachabilityWindow = new HashSet<int>(visiblePages);
            if (!isDragging && currentPageIndex >= 0)
            {
                for (int delta = -2; delta <= 6; delta++)
                {
                    int pageIndex = currentPageIndex + delta;
                    if (pageIndex >= 0 && pageIndex < _pages.Count)
                        pageReachabilityWindow.Add(pageIndex);
                }
            }
            PdfPageViewModel.UpdateVisiblePages(pageReachabilityWindow);

            if (!isDragging)
            {
                bool isHighVelocity = highVelocity;
                // 高速滚动时收紧到可见页，否则用整个生效窗口
                HashSet<int> activationWindow = isHighVelocity ? visiblePages : pageReachabilityWindow;

                if (_isTranslationOn && _translationStartedForThisDoc)
                {
                    _translationManager?.SyncPrefetchWindow(activationWindow);
                }

                // 表格页检测，窗口与翻译预取一致
                _ocrManager?.RequestTablePages(activationWindow);
            }

            // 按当前视口中心距排序
            double viewportCenterY = scrollOffset + viewportHeight / 2;
            pageDistances.Sort((a, b) =>
                Math.Abs(a.distance - viewportCenterY).CompareTo(Math.Abs(b.distance - viewportCenterY)));

            // 异步加载可见页面（需要加载的页面）
            int needLoadCount = 0;
            // Pages load in order of closeness to the viewport centre. Already loaded pages are
            // checked for re-rendering only when not dragging.
            foreach (var (pageIndex, _) in pageDistances)
            {
                var vm = _pages[pageIndex];
                if (!vm.IsImageLoaded)
                {
                    needLoadCount++;
                    Logger.Verbose($"[滚动调试] 页面 {pageIndex + 1} 需要加载 (未加载)");
                    vm.LoadImageAsync();
                    UpdateCache(pageIndex);
                }
                else if (!isDragging)
                {
                    vm.CheckAndRerender();
                }
            }

            // 预加载当前页附近（距当前阅读页最近的页优先）
            if (currentPageIndex >= 0)
            {
                // During dragging the window equals the visible set, so nothing is added here.
                var nearby = pageReachabilityWindow.Except(visiblePages)
                    .OrderBy(i => Math.Abs(i - currentPageIndex));
                foreach (int pageIndex in nearby)
                {
                    var vm = _pages[pageIndex];
                    if (!vm.IsImageLoaded)
                    {
                        Logger.Verbose($"[预加载] 预加载相邻页 {pageIndex + 1} (当前页 {currentPageIndex + 1}, 向后-2/向前+6)");
                        vm.LoadImageAsync();
                        UpdateCache(pageIndex);
                    }
                }
            }

            // 输出调试信息
            if (visiblePages.Count > 0)
            {
                string visibleList = string.Join(", ", visiblePages.Select(p => p + 1));
                Logger.Verbose($"[滚动调试] 可见页面: [{visibleList}], 当前页: {currentPageIndex + 1}, 需加载: {needLoadCount}");
            }

            // 自动保存页面状态

            if (currentPageIndex >= 0 && !string.IsNullOrEmpty(_currentPdfPath))
            {
                // 恢复页面期间跳过保存
                if (_isRestoringPage)
                {
                    Logger.Verbose($"[滚动调试] 恢复中跳过保存: 当前页 {currentPageIndex + 1}, 目标页 {_restoreTargetPage + 1}");
                    UpdatePageProgress(currentPageIndex);
                    UpdateUndoRedoButtons();
                }
                else if (_restoreTargetActive && currentPageIndex != _restoreTargetPage
                    && DateTime.Now - _restoreTargetSetAt <= RestoreHoldMaxDuration)
                {
                    // 尚未到达恢复目标页：保持目标，不以当前页覆盖
                    Logger.Verbose($"[滚动调试] 保持目标跳过保存: 当前页 {currentPageIndex + 1}, 目标页 {_restoreTargetPage + 1}");
                    if (!string.IsNullOrEmpty(_currentPdfPath))
                        _pageStateManager.UpdateLastPage(_currentPdfPath, _restoreTargetPage, _restoreTargetFraction);
                    UpdatePageProgress(currentPageIndex);
                    UpdateUndoRedoButtons();
                }
                else
                {
                    // 到达目标页即释放；超时则按用户操作处理
                    if (_restoreTargetActive && currentPageIndex == _restoreTargetPage)
                        ReleaseRestoreTarget(Loc.T("已定位到目标页"));
                    else if (_restoreTargetActive)
                        ReleaseRestoreTarget(Loc.F("保持超时（{0:F0}秒），按用户操作处理", RestoreHoldMaxDuration.TotalSeconds));

                    // A save happens on a page change, after more than 50 px of scrolling, or
                    // after 5 s, even without movement.
                    bool shouldSave = false;
                    var now = DateTime.Now;
                    if (currentPageIndex != _lastSavedPageIndex)
                        shouldSave = true;
                    else if (Math.Abs(scrollOffset - _lastSavedScrollOffset) > 50)
                        shouldSave = true;
                    else if ((now - _lastPageStateSaveTime).TotalSeconds > 5)
                        shouldSave = true;

                    if (shouldSave)
                    {
                        double fraction = ComputeIntraPageFraction(currentPageIndex);
                        // 阅读页变化时先通知，再更新缓存/持久化
                        bool pageChanged = _cachedPageIndex != currentPageIndex;
                        _cachedPageIndex = currentPageIndex;
                        if (pageChanged) { AskComposer.OnReadingPageChanged(); if (_learningPanelInited) LearningPanel.OnReadingPageChanged(); }
                        _cachedIntraFraction = fraction;
                        _pageStateManager.UpdateLastPage(_currentPdfPath, currentPageIndex, fraction);
                        _lastSavedPageIndex = currentPageIndex;
                        _lastSavedScrollOffset = scrollOffset;
                        _lastPageStateSaveTime = now;
                        Logger.Verbose($"更新页面状态: 页面 {currentPageIndex + 1}, 页内偏移 {fraction:F3}");
                    }

                    UpdatePageProgress(currentPageIndex);
                    UpdateUndoRedoButtons();
                }
            }

            // 保持集：可见页；小文档保留整文档，大文档按内存预算保留当前页附近
            var retainedPages = new HashSet<int>(visiblePages);
            if (_pages.Count <= SmallDocumentPageThreshold)
            {
                // 页数不大的文档保留整文档，避免反复 LoadImageAsync/Unload 抖动
                for (int i = 0; i < _pages.Count; i++) retainedPages.Add(i);
            }
            else if (currentPageIndex >= 0)
            {
                // 大文档：前后预取受内存预算约束
                long budget = ImageCacheMemoryBudgetBytes;
                long retainedBytes = 0;
                // Visible pages are always kept and counted, even if they alone exceed the budget.
                // Neighbours are added only while they still fit. Forward pages claim the budget
                // before backward ones, and each loop stops at the first page that does not fit.
                // Example: with 1,920,000-byte pages, a 10,000,000 budget and two visible pages
                // including the current one, three forward pages fit (9,600,000) and no backward
                // page does.
                foreach (int idx in visiblePages)
                {
                    if (idx < 0 || idx >= _pages.Count) continue;
                    retainedBytes += EstimatePageImageBytes(_pages[idx]);
                }
                // Add returns false when the current page is already visible, so it is never
                // counted twice.
                if (currentPageIndex < _pages.Count && retainedPages.Add(currentPageIndex))
                {
                    retainedBytes += EstimatePageImageBytes(_pages[currentPageIndex]);
                }
                // Retention reaches current -3..+7, which covers the preload window of -2..+6.
                // Pages just requested are therefore dropped only when the budget cuts them off.
                for (int delta = 1; delta <= 7; delta++)
                {
                    int fwd = currentPageIndex + delta;
                    if (fwd >= 0 && fwd < _pages.Count)
                    {
                        long b = EstimatePageImageBytes(_pages[fwd]);
                        if (retainedBytes + b > budget) break;
                        retainedPages.Add(fwd);
                        retainedBytes += b;
                    }
                }
                for (int delta = 1; delta <= 3; delta++)
                {
                    int back = currentPageIndex - delta;
                    if (back >= 0 && back < _pages.Count)
                    {
                        long b = EstimatePageImageBytes(_pages[back]);
                        if (retainedBytes + b > budget) break;
                        retainedPages.Add(back);
                        retainedBytes += b;
                    }
                }
            }

            // 清理不在保持集内的页面
            var pagesToClear = new List<int>();
            // Indexes are collected first and unloaded afterwards because RemoveFromCache changes
            // _cacheOrder, and a LinkedList cannot be modified while it is being enumerated.
            foreach (int pageIndex in _cacheOrder)
            {
                if (!retainedPages.Contains(pageIndex))
                    pagesToClear.Add(pageIndex);
            }

            foreach (int pageIndex in pagesToClear)
            {
                if (pageIndex >= _pages.Count) continue;
                var vm = _pages[pageIndex];
                if (vm.IsImageLoaded)
                {
                    vm.UnloadImage();
                    RemoveFromCache(pageIndex);
                }
            }

            // 有页面被卸载时清理文档渲染缓存
            if (pagesToClear.Count > 0)
            {
                _pdfDocument?.ClearCache();
                _pdfDocument?.TrimRenderPool();
            }

            // 保存 _cacheOrder 到页面状态缓存
            if (!string.IsNullOrEmpty(_currentPdfPath))
            {
                // This is a snapshot in most-recently-used order, front first.
                var cachedPages = _cacheOrder.ToList();
                _pageStateManager.UpdateCachedPages(_currentPdfPath, cachedPages);
            }
        }

        #endregion

        private void PageInputBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // The selection is deferred to Input priority so that the click which gave focus does
            // not replace it with a caret.
            Dispatcher.BeginInvoke(new Action(() => PageInputBox.SelectAll()), System.Windows.Threading.DispatcherPriority.Input);
            _toolbarFadeTimer?.Stop();
            SetToolbarFaded(false);
        }

        private void PageInputBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            RevertPageInput();
            RestartToolbarFadeTimer();
        }

        private void PageInputBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only digits are accepted, so no sign can be typed; pasting applies the same rule.
            e.Handled = !e.Text.All(char.IsDigit);
        }

#if REPEAT // PageInputBox_Pasting(object,DataObjectPastingEventArgs): built from MainWindow.AnnotationSave.cs
        private void PageInputBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            string? text = e.DataObject.GetData(DataFormats.Text) as string;
            if (string.IsNullOrEmpty(text) || !text.All(char.IsDigit)) e.CancelCommand();
        }
#endif

        private void PageInputBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // A digit run too long for int fails TryParse and is ignored.
                if (int.TryParse(PageInputBox.Text, out int page) && _pages.Count > 0)
                {
                    // Example: 0 becomes 1, and 9999 in a 120-page document becomes 120.
                    page = Math.Clamp(page, 1, _pages.Count);
                    // 释放恢复目标，与滚动跳页同口径
                    ReleaseRestoreTarget(Loc.T("页码跳转"));
                    ScrollToPage(page - 1);
                }
                LeavePageInput();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                LeavePageInput();
                e.Handled = true;
            }
        }

        private void LeavePageInput()
        {
            Keyboard.ClearFocus();
            MainScrollViewer?.Focus();
            RevertPageInput();
        }

#if REPEAT // RevertPageInput(): built from MainWindow.PageInputAndClose.cs
        private void RevertPageInput()
        {
            if (PageInputBox == null || _pages.Count == 0) return;
            PageInputBox.Text = (GetCurrentPageIndexByRealPosition() + 1).ToString();
        }
#endif

        private void UpdatePageProgress(int currentPageIndex)
        {
            if (PageInputBox != null && _pages.Count > 0)
            {
                // The box is not overwritten while the user is typing in it.
                if (!PageInputBox.IsKeyboardFocused)
                {
                    PageInputBox.Text = (currentPageIndex + 1).ToString();
                }
                PageTotalText.Text = _pages.Count.ToString();
            }

            for (int i = 0; i < _pages.Count; i++)
            {
                bool isCurrent = (i == currentPageIndex);
                // Only changed pages are assigned, keeping notifications and log lines to real
                // changes.
                if (_pages[i].IsCurrentPage != isCurrent)
                {
                    _pages[i].IsCurrentPage = isCurrent;
                    if (isCurrent)
                    {
                        WriteLog($"设置页面 {i + 1} 为当前活动页面");
                    }
                }
            }

            if (DocumentOutlinePanel != null && DocumentOutlinePanel.Visibility == System.Windows.Visibility.Visible)
            {
                DocumentOutlinePanel.SyncCurrentPage(currentPageIndex);
            }
        }

        /// <summary>
        /// _cacheOrder keeps the most recently used page at the front. _cacheNodes maps an index to
        /// its node for direct removal, and the two must always change together.
        /// </summary>
        private void UpdateCache(int pageIndex)
        {
            if (_cacheNodes.TryGetValue(pageIndex, out var node))
            {
                _cacheOrder.Remove(node);
                _cacheOrder.AddFirst(node);
            }
            else
            {
                var newNode = _cacheOrder.AddFirst(pageIndex);
                _cacheNodes[pageIndex] = newNode;
            }
        }

        private void RemoveFromCache(int pageIndex)
        {
            if (_cacheNodes.TryGetValue(pageIndex, out var node))
            {
                _cacheOrder.Remove(node);
                _cacheNodes.Remove(pageIndex);
            }
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Closing is refused outright while a page save or marks write is still running.
            if (!ConfirmClosePageManager() || _pageSaveRunning || _marksWriteRunning)
            {
                e.Cancel = true;
                return;
            }

            if (!_closeAfterPageChanges)
            {
                // 结束在做的行内编辑并提交，防关闭时未 Enter 的文字丢失
                PdfAnnotator.ObjectEdit.ObjectEditLayer.CommitAllTextEdits();

                // Closing is cancelled and retried after the asynchronous save. This block runs
                // only while _closeAfterPageChanges is false.
                if (HasPendingPageChanges)
                {
                    e.Cancel = true;
                    ResolvePageChangesThenCloseAsync(); // 异步保存后重新关闭
                    return;
                }
                if (PdfAnnotator.ObjectEdit.ObjectEditSession.Current != null)
                {
                    EndObjectEdit(false);
                }
            }

            if (!_closeAfterMarksWrite && MarksPdfWritePending)
            {
                e.Cancel = true;
                _ = WriteMarksThenCloseAsync();
                return;
            }

            _appClosing = true;
            SaveWindowPlacement(); // 退出时记忆窗口大小位置，下次恢复
            // 关闭所有学习浮窗（它们不以主窗口为 Owner，需显式关闭）
            LearningPanel.CloseAllFloatingWindows();
            _learningWindow?.Close();
            // The timers stop before the final save so that a late visibility tick cannot
            // overwrite the page state written below.
            _visibilityCheckTimer?.Stop();
            _scrollDebounceTimer?.Stop();
            if (!string.IsNullOrEmpty(_currentPdfPath))
            {
                SaveAnnotations(false, false);
                WriteLog("窗口关闭时自动保存标记");

                // No page state is written while a restore is in progress, so the stored position
                // stays as it was.
                if (_pages.Count > 0 && !_isRestoringPage)
                {
                    // 优先级：最近缓存值 > 上次保存值 > 恢复目标；
                    // 都没有时保留原有状态不覆盖。
                    int currentPage;
                    double currentIntraFraction;
                    if (_cachedPageIndex >= 0)
                    {
                        currentPage = _cachedPageIndex;
                        currentIntraFraction = _cachedIntraFraction;
                    }
                    else if (_lastSavedPageIndex >= 0)
                    {
                        currentPage = _lastSavedPageIndex;
                        // Only the page index is kept for the last saved position, so the fraction
                        // falls back to 0.
                        currentIntraFraction = 0.0;
                    }
                    else if (_restoreTargetPage >= 0)
                    {
                        currentPage = _restoreTargetPage;
                        currentIntraFraction = _restoreTargetFraction;
                    }
                    else
                    {
                        currentPage = -1;
                        currentIntraFraction = 0.0;
                    }

                    if (currentPage < 0)
                    {
                        WriteLog("窗口关闭时未确定页面位置，保留原有状态不覆盖");
                    }
                    else
                    {
                        _pageStateManager.UpdateLastPage(_currentPdfPath, currentPage, currentIntraFraction);
                        WriteLog($"窗口关闭时保存页面状态: 页面 {currentPage + 1}, 页内偏移 {currentIntraFraction:F3}");
                        if (_lastMouseScreenPosition.HasValue)
                        {
                            WriteLog($"窗口关闭时鼠标位置: ({(int)_lastMouseScreenPosition.Value.X}, {(int)_lastMouseScreenPosition.Value.Y})");
                        }
                    }
                }
            }

            // 退出时立即写盘页面状态和日志
            _pageStateManager.Flush();
            Logger.Flush();

            // 退出时清理全局输入钩子
            try
            {
                if (_globalInputHook != null)
                {
                    _globalInputHook.InputMoved -= this.GlobalInputHook_InputMoved;
                    _globalInputHook.InputDown -= this.GlobalInputHook_InputDown;
                    _globalInputHook.InputUp -= this.GlobalInputHook_InputUp;
                    _globalInputHook.Dispose();
                    _globalInputHook = null;
                    WriteLog("✓ 全局输入钩子已卸载");
                }
            }
            catch (Exception ex)
            {
                WriteLog("卸载全局鼠标钩子失败: " + ex.Message);
            }

            // 关闭标记数据库
            _annotationDb?.Dispose();
            _annotationDb = null;

            SaveSettings();
        }

        private int GetCurrentPageIndex(double scrollOffset)
        {
            if (_pages.Count == 0) return -1;
            return CurrentRowLayout().PageAt(scrollOffset);
        }

        private int GetCurrentPageIndexByRealPosition()
        {
            if (MainScrollViewer == null || PagesContainer == null || _pages.Count == 0) return -1;

            double viewportHeight = MainScrollViewer.ViewportHeight;

            double viewportCenter = viewportHeight / 2;

            // 优先由就绪的页面面板按位置定位；否则查已生成的容器，最后按版面计算
            var panel = ReadyPagesPanel();
            if (panel != null)
            {
                // The panel is asked with a content coordinate (scroll offset plus half the
                // viewport). The container loop below instead measures in viewport coordinates
                // relative to MainScrollViewer. These two spaces must not be mixed.
                int viaPanel = panel.GetPageIndexAt(MainScrollViewer.VerticalOffset + viewportCenter);
                if (viaPanel >= 0 && viaPanel < _pages.Count)
                    return viaPanel;
            }

            int currentPageIndex = -1;
            double minDistance = double.MaxValue;

            for (int i = 0; i < _pages.Count; i++)
            {
                var container = PagesContainer.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;

                if (container != null)
                {
                    // TransformToAncestor throws InvalidOperationException for a container not
                    // connected to the viewer. Such pages are skipped.
                    try
                    {
                        var transform = container.TransformToAncestor(MainScrollViewer).Transform(new System.Windows.Point(0, 0));
                        double pageTop = transform.Y;
                        double pageBottom = pageTop + container.ActualHeight;

                        // A page spanning the viewport centre wins at once. Otherwise the nearest
                        // page centre is used.
                        if (pageTop <= viewportCenter && pageBottom > viewportCenter)
                        {
                            return i;
                        }

                        double pageCenter = (pageTop + pageBottom) / 2;
                        double distance = Math.Abs(pageCenter - viewportCenter);
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            currentPageIndex = i;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            if (currentPageIndex >= 0)
            {
                return currentPageIndex;
            }

            return GetCurrentPageIndexMath(MainScrollViewer.VerticalOffset + viewportCenter);
        }

        private int GetCurrentPageIndexMath(double targetY)
        {
            if (_pages.Count == 0) return -1;
            return CurrentRowLayout().PageAt(targetY);
        }

        // 计算 pageIndex 的页内偏移比例（由滚动位置反推）
        private double ComputeIntraPageFraction(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= _pages.Count) return 0.0;
            if (MainScrollViewer == null) return 0.0;
            var container = PagesContainer?.ItemContainerGenerator.ContainerFromIndex(pageIndex) as FrameworkElement;
            if (container != null && container.ActualHeight > 0)
            {
                try
                {
                    double pageTop = container.TransformToAncestor(MainScrollViewer).Transform(new System.Windows.Point(0, 0)).Y;
                    // This is how far the page top lies above the viewport. Example: top -300 and
                    // height 1200 give 0.25. The 0.9999 cap keeps the fraction inside this page.
                    double overflow = Math.Max(0, -pageTop);
                    return Math.Clamp(overflow / container.ActualHeight, 0.0, 0.9999);
                }
                catch (InvalidOperationException) { /* fall through to position calculation */ }
            }
            // 回退：用版面预期位置计算
            var layout = CurrentRowLayout();
            double expectedTop = layout.Top[pageIndex];
            double pageHeight = layout.Height[pageIndex];
            // The fallback uses the layout's expected top in content coordinates.
            double overflow2 = Math.Max(0, MainScrollViewer.VerticalOffset - expectedTop);
            return pageHeight > 0 ? Math.Clamp(overflow2 / pageHeight, 0.0, 0.9999) : 0.0;
        }

#if REPEAT // OnClosed(EventArgs): built from MainWindow.PageInputAndClose.cs
        protected override void OnClosed(EventArgs e)
        {
            // The autosave timer is stopped here, not in the Closing handler.
            _autoSaveTimer.Stop();
            _visibilityCheckTimer?.Stop();
            _searchCts?.Cancel();
            _ocrManager?.Dispose();
            _layoutService?.Dispose();
            _tableService?.Dispose();
            _translationManager?.Dispose();
            DisposeSelectionTranslator();
            _pdfDocument?.Dispose();
            foreach (var vm in _pages)
                vm.UnloadImage();
            Logger.Flush();
            base.OnClosed(e);
        }
#endif
    }
}
