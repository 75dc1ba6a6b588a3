using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfAnnotator.Annotations;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        private bool AreStrokesEqual(StrokeCollection a, StrokeCollection b)
        {
            // Equality here is approximate. Strokes are compared in order and, for each stroke,
            // only the point count, the first and last points, the colour and the width are
            // checked, with a width tolerance of 0.1. Two collections that differ only in middle
            // points compare as equal.
            if (a.Count != b.Count) return false;
            if (a.Count == 0) return true;

            for (int i = 0; i < a.Count; i++)
            {
                var strokeA = a[i];
                var strokeB = b[i];

                // 比较点集合
                var ptsA = strokeA.StylusPoints;
                var ptsB = strokeB.StylusPoints;
                if (ptsA.Count != ptsB.Count) return false;
                if (ptsA.Count > 0)
                {
                    if (ptsA[0].ToPoint() != ptsB[0].ToPoint() ||
                        ptsA[ptsA.Count - 1].ToPoint() != ptsB[ptsB.Count - 1].ToPoint())
                        return false;
                }

                // 比较绘图属性
                if (!strokeA.DrawingAttributes.Color.Equals(strokeB.DrawingAttributes.Color) ||
                    Math.Abs(strokeA.DrawingAttributes.Width - strokeB.DrawingAttributes.Width) > 0.1)
                    return false;

                // 比较文本框数据
                if (!TextBoxAnnotation.SameData(strokeA, strokeB))
                    return false;

                // 比较文本高亮数据（段落/矩形/下划线/波浪线 + 颜色类型）
                if (!TextHighlight.SameData(strokeA, strokeB))
                    return false;
            }
            return true;
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (PdfAnnotator.ObjectEdit.ObjectEditSession.ToolActive) { EditUndo(); return; }
            UndoMarks();
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (PdfAnnotator.ObjectEdit.ObjectEditSession.ToolActive) { EditRedo(); return; }
            RedoMarks();
        }

        private PdfPageViewModel GetCurrentPageViewModel()
        {
            if (MainScrollViewer == null || _pages.Count == 0)
                return null;

            // When the position gives no valid index, the first page is used, so this returns null
            // only when there is no scroll viewer or no pages.
            int currentPageIndex = GetCurrentPageIndexByRealPosition();
            if (currentPageIndex >= 0 && currentPageIndex < _pages.Count)
            {
                return _pages[currentPageIndex];
            }

            // 如果找不到，返回第一页
            return _pages[0];
        }

        private InkCanvas GetCurrentInkCanvas()
        {
            var currentPage = GetCurrentPageViewModel();
            if (currentPage == null)
                return null;

            // 通过ViewModel直接查找对应的InkCanvas
            if (PagesContainer.ItemContainerGenerator != null)
            {
                // Returns null when the item's container is not generated, for example when the
                // page is virtualized out of view.
                var container = PagesContainer.ItemContainerGenerator.ContainerFromItem(currentPage) as FrameworkElement;
                if (container != null)
                {
                    return FindVisualChild<InkCanvas>(container);
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first match in child order, including matches nested
        /// below a non-matching child.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T result)
                    return result;

                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }

            return null;
        }

        private InkCanvas FindInkCanvas(PdfPageViewModel page)
        {
            // 通过ViewModel查找容器
            var container = PagesContainer.ItemContainerGenerator.ContainerFromItem(page) as ContentPresenter;
            if (container == null)
                return null;

            return FindVisualChild<InkCanvas>(container);
        }

        private void SaveAnnotations_Click(object sender, RoutedEventArgs e)
        {
            SaveAnnotations(showMessage: true, inBackground: false); // 同步保存：等待完成，避免丢失
        }

#if REPEAT // MarkAnnotationsDirty(): built from MainWindow.ShapeDrawing.cs
        private void MarkAnnotationsDirty() { if (!_suppressAnnotationDirty) _annotationsDirty = true; }
#endif

        /// <summary>异常兜底用：把未落盘的标注刷一次。同步且吞异常，不动脏标记。</summary>
        internal bool SaveAnnotationsForProblem()
        {
            // Runs synchronously so the data is written before the caller continues. Any exception
            // is logged and does not escape.
            try { if (_annotationsDirty) SaveAnnotations(showMessage: false, inBackground: false); }
            catch (Exception ex) { WriteLog("异常兜底时保存标注失败: " + ex.Message); }
            // Returns true only when nothing is left unsaved, meaning either there was nothing
            // dirty or the synchronous save got as far as clearing the flag.
            return !_annotationsDirty;
        }

        private void SaveAnnotations(bool showMessage = false, bool inBackground = false)
        {
            // 先把进行中的文本框落成笔画：保存时文本框窗口可能还开着，不提交就会漏掉
            if (!inBackground)
                PdfAnnotator.Annotations.TextBoxLayer.CommitAll();

            if (string.IsNullOrEmpty(_currentPdfPath))
            {
                WriteLog("SaveAnnotations: _currentPdfPath 为空，跳过保存");
                return;
            }

            try
            {
                WriteLog($"SaveAnnotations: 开始保存标注到 {Path.GetFileName(_currentPdfPath)}");

                // 优先使用数据库保存，降级为 .annotations 文件夹
                if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
                {
                    SaveAnnotationsToDatabase(showMessage, inBackground);
                }
                else
                {
                    WriteLog(
                        "SaveAnnotations: 数据库不可用（" +
                        (_annotationDb == null ? "数据库未初始化" : "文件哈希计算失败") +
                        "），降级为 .annotations 文件夹存储");
                    SaveAnnotationsToLegacyFolder(showMessage);
                }

                // For a background save this clears the flag as soon as the task is queued, before
                // the write finishes; a failed write sets it back through the dispatcher.
                _annotationsDirty = false;
            }
            catch (Exception ex)
            {
                WriteLog($"SaveAnnotations: 保存失败 - {ex.Message}\n{ex.StackTrace}");
                if (showMessage)
                {
                    ThemedMessageBox.Show(
                        PdfAnnotator.Localization.Loc.F("保存标记失败: {0}", ex.Message),
                        PdfAnnotator.Localization.Loc.T("错误"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        private void SaveAnnotationsToDatabase(bool showMessage, bool inBackground = false)
        {
            if (_annotationDb == null || string.IsNullOrEmpty(_currentFileHash) || string.IsNullOrEmpty(_currentPdfPath))
                return;

            // 主线程捕获数据快照并序列化笔画，写盘可扔到后台
            var pagesToSave = new List<(int pageIndex, byte[] strokesBlob, int rotation)>();
            for (int i = 0; i < _pages.Count; i++)
            {
                var page = _pages[i];
                // Pages with no strokes and zero rotation are left out of the list. Pages with
                // rotation but no strokes get a null blob.
                if (page.Strokes.Count == 0 && page.Rotation == 0)
                    continue;

                byte[] blob = null;
                if (page.Strokes.Count > 0)
                {
                    using (var ms = new MemoryStream())
                    {
                        page.Strokes.Save(ms);
                        blob = ms.ToArray();
                    }
                }
                pagesToSave.Add((i, blob, page.Rotation));
            }

            // These fields are copied into locals before any background work. If another document
            // is opened meanwhile, the write still goes to the hash and path the snapshot was
            // taken from.
            var db = _annotationDb;
            var fileHash = _currentFileHash;
            var filePath = _currentPdfPath;
            var pageCount = _pages.Count;

            if (inBackground)
            {
                // Set on the UI thread before the task starts, so the next AutoSave_Tick sees a
                // save in flight and does not queue a second background write for the same data.
                _autoSaveInFlight = true;
                // The task uses only the locals captured above, so later changes to _pages or to
                // the open file do not affect what this write stores.
                _autoSaveTask = Task.Run(() =>
                {
                    try
                    {
                        db.SaveDocumentAndAnnotations(fileHash, filePath, pageCount, pagesToSave);
                        Logger.Log($"SaveAnnotations: 后台保存到数据库完成，共保存 {pagesToSave.Count} 个页面");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"SaveAnnotations: 后台保存失败 - {ex.Message}");
                        // A failed background write marks the document dirty again on the UI
                        // thread, so the next auto-save tick retries it.
                        Dispatcher.BeginInvoke(() => _annotationsDirty = true);
                    }
                    finally
                    {
                        // Cleared through the dispatcher so the flag is only ever written on the
                        // UI thread, after the dirty flag may have been restored.
                        Dispatcher.BeginInvoke(() => _autoSaveInFlight = false);
                    }
                });
            }
            else
            {
                // 同步保存：若有后台保存在跑，先等它结束再写，否则两者都会读到磁盘上陈旧的
                // StrokesBlob、再写回旧数据，覆盖掉当前标注（表现为保存后标注丢失）
                var inflight = _autoSaveTask;
                if (inflight != null && !inflight.IsCompleted)
                {
                    try { inflight.Wait(); }
                    catch (Exception ex) { WriteLog($"SaveAnnotations: 等待后台保存结束时出错 - {ex.Message}"); }
                }

                db.SaveDocumentAndAnnotations(fileHash, filePath, pageCount, pagesToSave);
                WriteLog($"SaveAnnotations: 保存到数据库完成，共保存 {pagesToSave.Count} 个页面");
                if (showMessage)
                {
                    Toast.Success(PdfAnnotator.Localization.Loc.T("标记已保存"));
                }
            }
        }

        private void SaveAnnotationsToLegacyFolder(bool showMessage)
        {
            string annotationsFolder = _currentPdfPath + ".annotations";
            bool hasAnyData = false;
            for (int i = 0; i < _pages.Count; i++)
            {
                if (_pages[i].Strokes.Count > 0 || _pages[i].Rotation != 0) { hasAnyData = true; break; }
            }
            // A folder is created only when some page has data. If the folder already exists it is
            // still walked, so leftover files for pages that are now empty get deleted.
            if (!hasAnyData && !Directory.Exists(annotationsFolder))
            {
                WriteLog($"SaveAnnotations: 无标注内容，跳过创建 .annotations 文件夹");
                return;
            }

            Directory.CreateDirectory(annotationsFolder);

            int savedRotationCount = 0;
            int savedStrokeCount = 0;
            for (int i = 0; i < _pages.Count; i++)
            {
                var page = _pages[i];
                string strokeFile = Path.Combine(annotationsFolder, $"page_{i}.isf");
                if (page.Strokes.Count > 0)
                {
                    using (var fs = new FileStream(strokeFile, FileMode.Create))
                    {
                        page.Strokes.Save(fs);
                        savedStrokeCount++;
                    }
                }
                else if (File.Exists(strokeFile))
                {
                    File.Delete(strokeFile);
                    WriteLog($"SaveAnnotations: 页面 {i + 1} 笔画文件已删除（无笔画）");
                }

                string rotationFile = Path.Combine(annotationsFolder, $"page_{i}.rotation");
                if (page.Rotation != 0)
                {
                    File.WriteAllText(rotationFile, page.Rotation.ToString());
                    savedRotationCount++;
                    WriteLog($"SaveAnnotations: 页面 {i + 1} 旋转角度 {page.Rotation}° 已保存");
                }
                else if (File.Exists(rotationFile))
                {
                    File.Delete(rotationFile);
                    WriteLog($"SaveAnnotations: 页面 {i + 1} 旋转文件已删除（角度为0）");
                }
            }
            WriteLog($"SaveAnnotations: 保存完成，共保存 {savedRotationCount} 个旋转角度，{savedStrokeCount} 个笔画");

            if (showMessage)
            {
                Toast.Success(PdfAnnotator.Localization.Loc.T("标记已保存"));
            }
        }

#if REPEAT // LoadAnnotations_Click(object,RoutedEventArgs): built from MainWindow.DocumentPages.cs
        private void LoadAnnotations_Click(object sender, RoutedEventArgs e)
        {
            LoadAnnotationsAuto();   // 走共享方法，避免与自动加载逻辑重复
        }
#endif

        /// <summary>
        /// 把 PDF 里嵌入的笔画导入结果写进标注数据库（同步）。
        /// </summary>
#if REPEAT // ImportEmbeddedStrokes(AnnotationDatabase,string,string,int): built from MainWindow.DocumentPages.cs
        private static void ImportEmbeddedStrokes(AnnotationDatabase db, string key,
                                                  string filePath, int pageCount)
        {
            var pages = EmbeddedStrokes.Read(filePath, Logger.Log);
            if (pages == null) return;

            var pagesToSave = new List<(int pageIndex, byte[] strokesBlob, int rotation)>();
            foreach (var (idx, strokes) in pages)
            {
                // Embedded pages with an index at or beyond the document's page count are dropped.
                // Rotation is always stored as 0 on import.
                if (idx >= pageCount) continue;
                using var ms = new MemoryStream();
                strokes.Save(ms);
                pagesToSave.Add((idx, ms.ToArray(), 0));
            }

            try
            {
                db.SaveDocumentAndAnnotations(key, filePath, pageCount, pagesToSave);
                Logger.Log($"[导入标注] {Path.GetFileName(filePath)}: {pagesToSave.Count} 页、"
                         + $"{pages.Values.Sum(s => s.Count)} 条");
            }
            catch (Exception ex)
            {
                Logger.Log("[导入标注] 写入标注库失败: " + ex.Message);
            }
        }
#endif

        private void LoadAnnotationsAuto(Dictionary<int, (StrokeCollection strokes, int rotation)>? prefetchedAnnotations = null)
        {
            if (string.IsNullOrEmpty(_currentPdfPath)) return;

            // Adding the loaded strokes would otherwise raise dirty notifications. Suppressing
            // them keeps a fresh load from counting as an unsaved edit.
            _suppressAnnotationDirty = true;
            try
            {
                // 优先使用数据库加载
                if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
                {
                    LoadAnnotationsFromDatabase(prefetchedAnnotations);
                }
                else
                {
                    // 降级读取 .annotations 文件夹
                    LoadAnnotationsFromLegacyFolder();
                }
            }
            catch (Exception ex)
            {
                WriteLog($"LoadAnnotations: 加载失败 - {ex.Message}");
                ThemedMessageBox.Show(
                    PdfAnnotator.Localization.Loc.F("加载标记失败: {0}", ex.Message),
                    PdfAnnotator.Localization.Loc.T("错误"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally { _suppressAnnotationDirty = false; _annotationsDirty = false; }
        }

#if REPEAT // LoadAnnotationsFromDatabase(Dictionary<int,(StrokeCollection,int)>): built from MainWindow.DocumentPages.cs
        private void LoadAnnotationsFromDatabase(Dictionary<int, (StrokeCollection strokes, int rotation)>? prefetchedAnnotations = null)
        {
            if (_annotationDb == null || string.IsNullOrEmpty(_currentFileHash))
                return;

            int loadedCount = 0;
            // A prefetched dictionary, when given, replaces the database read completely. Pages
            // missing from it are treated as having no stored data.
            var allPages = prefetchedAnnotations ?? _annotationDb.GetAllPageAnnotations(_currentFileHash);
            for (int i = 0; i < _pages.Count; i++)
            {
                var page = _pages[i];
                if (!allPages.TryGetValue(i, out var data))
                {
                    // Pages with no stored row still get their current rotation recorded as the
                    // baseline.
                    page.OriginalRotation = page.Rotation;
                    continue;
                }

                var (strokes, rotation) = data;

                if (strokes != null && strokes.Count > 0)
                {
                    page.Strokes.Clear();
                    foreach (var stroke in strokes)
                        page.Strokes.Add(stroke);
                    loadedCount++;
                }

                if (rotation != 0)
                {
                    page.Rotation = rotation;
                    // A quarter turn swaps the displayed width and height. For example, a 600×800
                    // page stored at 90° becomes 800×600. Other values such as 180 keep the size.
                    if (rotation == 90 || rotation == 270)
                    {
                        double temp = page.PageWidth;
                        page.PageWidth = page.PageHeight;
                        page.PageHeight = temp;
                    }
                    WriteLog($"LoadAnnotations: 页面 {i + 1} 旋转角度 {rotation}° 已从数据库加载");
                }

                // OriginalRotation is set after rotation is applied so it reflects the loaded
                // state rather than the unrotated page.
                page.OriginalRotation = page.Rotation;
            }
            WriteLog($"LoadAnnotations: 从数据库加载完成，共加载 {loadedCount} 个页面");
        }
#endif

#if REPEAT // LoadAnnotationsFromLegacyFolder(): built from MainWindow.DocumentPages.cs
        private void LoadAnnotationsFromLegacyFolder()
        {
            string annotationsFolder = _currentPdfPath + ".annotations";
            if (!Directory.Exists(annotationsFolder)) return;
            for (int i = 0; i < _pages.Count; i++)
            {
                var page = _pages[i];
                string strokeFile = Path.Combine(annotationsFolder, $"page_{i}.isf");
                if (File.Exists(strokeFile))
                {
                    using (var fs = new FileStream(strokeFile, FileMode.Open))
                    {
                        var strokes = new StrokeCollection(fs);
                        page.Strokes.Clear();
                        foreach (var stroke in strokes)
                            page.Strokes.Add(stroke);
                    }
                }
                string rotationFile = Path.Combine(annotationsFolder, $"page_{i}.rotation");
                // A rotation file whose text does not parse as an integer is ignored, and the page
                // keeps its current rotation.
                if (File.Exists(rotationFile) &&
                    int.TryParse(File.ReadAllText(rotationFile), out int savedRotation))
                {
                    page.Rotation = savedRotation;
                    if (savedRotation == 90 || savedRotation == 270)
                    {
                        double temp = page.PageWidth;
                        page.PageWidth = page.PageHeight;
                        page.PageHeight = temp;
                    }
                }
                page.OriginalRotation = page.Rotation;
            }
        }
#endif

#if REPEAT // AutoSave_Tick(object,EventArgs): built from MainWindow.DocumentPages.cs
        private void AutoSave_Tick(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPdfPath)) return;
            // Nothing is done unless there are unsaved edits and no background save is running, so
            // at most one auto-save task runs at a time.
            if (!_annotationsDirty || _autoSaveInFlight) return;
            SaveAnnotations(showMessage: false, inBackground: true);
        }
#endif

        /// <summary>
        /// 粗算某页位图的字节估算：页宽 × 页高 × 4（RGBA32），作为缓存上限的保守估计。
        /// </summary>
#if REPEAT // EstimatePageImageBytes(PdfPageViewModel): built from MainWindow.DocumentPages.cs
        private static long EstimatePageImageBytes(PdfPageViewModel vm)
        {
            double w = Math.Max(1, vm.PageWidth);
            double h = Math.Max(1, vm.PageHeight);
            // Example: a 600×800 page estimates to 600 × 800 × 4 = 1,920,000 bytes. Sizes below 1
            // are clamped to 1 so that no page ever costs zero.
            return (long)(w * h * 4);
        }
#endif

#if REPEAT // VisibilityCheck_Tick(object,EventArgs): built from MainWindow.DocumentPages.cs
        private void VisibilityCheck_Tick(object sender, EventArgs e)
        {
            if (MainScrollViewer == null || _pages.Count == 0 || _isDrawing) return;

            double viewportTop = MainScrollViewer.VerticalOffset;
            double viewportHeight = MainScrollViewer.ViewportHeight;
            Logger.Verbose($"[滚动调试] 可见性检测触发, 滚动位置: {viewportTop:F0}, 视口高度: {viewportHeight:F0}");
            DateTime now = DateTime.Now;
            double scrollVelocity = 0;
            if (!double.IsNaN(_lastVelocityScrollOffset))
            {
                double elapsed = (now - _lastVelocityCheckTime).TotalSeconds;
                // Intervals of 10 ms or less are skipped, which avoids huge speeds from dividing
                // by a near-zero time. On the first tick, when the last offset is NaN, the speed
                // is 0.
                if (elapsed > 0.01)
                    scrollVelocity = Math.Abs(viewportTop - _lastVelocityScrollOffset) / elapsed;
            }
            _lastVelocityScrollOffset = viewportTop;
            _lastVelocityCheckTime = now;

            // Scrolling counts as fast when the view moves more than two viewport heights per
            // second. For example, with an 800 px viewport that is over 1600 px/s.
            bool isFastScrolling = viewportHeight > 0 && scrollVelocity > viewportHeight * 2;
            bool isDragging = _isScrollBarDragging;

            double loadAreaTop;
            double loadAreaBottom;
            // While the scrollbar thumb is dragged, only the exact viewport is loaded, and the
            // neighbour prefetch below is skipped.
            if (isDragging)
            {
                loadAreaTop = viewportTop;
                loadAreaBottom = viewportTop + viewportHeight;
            }
            else
            {
                // Otherwise the area spans one viewport above and two below. For example, with top
                // 1000 and height 800 it runs from 200 to 2600, clamped at 0.
                loadAreaTop = Math.Max(0, viewportTop - viewportHeight);
                loadAreaBottom = viewportTop + viewportHeight * 2;
            }

            double tempY = 0;
            var visiblePages = new HashSet<int>();
            var visiblePageCenters = new List<(int index, double centerY)>();

            for (int i = 0; i < _pages.Count; i++)
            {
                // The extra 3 per page is the gap between pages. This loop must match the layout
                // or the computed positions drift further down the document.
                double pageHeight = _pages[i].PageHeight + 3;
                double pageTop = tempY;
                double pageBottom = tempY + pageHeight;

                if (pageBottom >= loadAreaTop && pageTop <= loadAreaBottom)
                {
                    visiblePages.Add(i);
                    visiblePageCenters.Add((i, (pageTop + pageHeight / 2)));
                }
                tempY += pageHeight;
            }

            int currentPageIndex = GetCurrentPageIndexByRealPosition();
            if (currentPageIndex < 0 && visiblePages.Count > 0)
                currentPageIndex = visiblePages.Min();

            HashSet<int> retainedPages = new HashSet<int>(visiblePages);
            if (!isDragging && currentPageIndex >= 0)
            {
                // Two pages before and six after the current page are kept as well, all clamped to
                // the document's bounds.
                for (int offset = -2; offset <= 6; offset++)
                {
                    int pageIndex = currentPageIndex + offset;
                    if (pageIndex >= 0 && pageIndex < _pages.Count)
                        retainedPages.Add(pageIndex);
                }
            }

            PdfPageViewModel.UpdateVisiblePages(retainedPages);

            if (!isDragging)
            {
                // During fast scrolling, translation and OCR only see the visible pages, so the
                // neighbour pages are not requested while passing through.
                var translationWindow = isFastScrolling ? visiblePages : retainedPages;
                if (_isTranslationOn && _translationStartedForThisDoc)
                {
                    _translationManager?.SyncPrefetchWindow(translationWindow);
                }

                _ocrManager?.RequestTablePages(translationWindow);
            }

            double viewportCenterY = viewportTop + viewportHeight / 2;
            // Pages are ordered by distance from the viewport centre, so the page under the middle
            // of the view starts loading first.
            visiblePageCenters.Sort((a, b) =>
                Math.Abs(a.centerY - viewportCenterY).CompareTo(Math.Abs(b.centerY - viewportCenterY)));

            int loadedCount = 0;
            foreach (var (pageIndex, _) in visiblePageCenters)
            {
                var page = _pages[pageIndex];
                if (!page.IsImageLoaded)
                {
                    loadedCount++;
                    Logger.Verbose($"[滚动调试] 页面 {pageIndex + 1} 需要加载 (未加载)");
                    page.LoadImageAsync();
                    UpdateCache(pageIndex);
                }
                else if (!isDragging)
                {
                    page.CheckAndRerender();
                }
            }

            if (currentPageIndex >= 0)
            {
                // Pages already handled as visible are excluded, and the rest load nearest-first
                // by page distance from the current page.
                var preloadPages = retainedPages.Except(visiblePages)
                    .OrderBy(i => Math.Abs(i - currentPageIndex));
                foreach (var pageIndex in preloadPages)
                {
                    var page = _pages[pageIndex];
                    if (!page.IsImageLoaded)
                    {
                        Logger.Verbose($"[预加载] 预加载相邻页 {pageIndex + 1} (当前页 {currentPageIndex + 1}, 向后-2/向前+6)");
                        page.LoadImageAsync();
                        UpdateCache(pageIndex);
                    }
                }
            }

            if (visiblePages.Count > 0)
            {
                string visibleList = string.Join(", ", visiblePages.Select(p => p + 1));
                Logger.Verbose($"[滚动调试] 可见页面: [{visibleList}], 当前页: {currentPageIndex + 1}, 需加载: {loadedCount}");
            }

            if (currentPageIndex >= 0 && !string.IsNullOrEmpty(_currentPdfPath))
            {
                if (_isRestoringPage)
                {
                    Logger.Verbose($"[滚动调试] 恢复中跳过保存: 当前页 {currentPageIndex + 1}, 目标页 {_restoreTargetPage + 1}");
                    UpdatePageProgress(currentPageIndex);
                    UpdateUndoRedoButtons();
                }
                else if (_restoreTargetActive && currentPageIndex != _restoreTargetPage
                         && DateTime.Now - _restoreTargetSetAt <= RestoreHoldMaxDuration)
                {
                    Logger.Verbose($"[滚动调试] 保持目标跳过保存: 当前页 {currentPageIndex + 1}, 目标页 {_restoreTargetPage + 1}");
                    if (!string.IsNullOrEmpty(_currentPdfPath))
                        _pageStateManager.UpdateLastPage(_currentPdfPath, _restoreTargetPage, _restoreTargetFraction);
                    UpdatePageProgress(currentPageIndex);
                    UpdateUndoRedoButtons();
                }
                else
                {
                    // Any path reaching here ends the hold. The release reason is either that the
                    // target page was reached or that the hold timed out.
                    if (_restoreTargetActive)
                    {
                        if (currentPageIndex == _restoreTargetPage)
                            ReleaseRestoreTarget(PdfAnnotator.Localization.Loc.T("已定位到目标页"));
                        else
                            ReleaseRestoreTarget(PdfAnnotator.Localization.Loc.F(
                                "保持超时（{0:F0}秒），按用户操作处理", RestoreHoldMaxDuration.TotalSeconds));
                    }

                    bool shouldSaveState = false;
                    DateTime saveNow = DateTime.Now;
                    // The position is saved on a page change, on a scroll of more than 50 units,
                    // or at least every 5 seconds. Small scrolls within a page are not saved on
                    // every tick.
                    if (currentPageIndex != _lastSavedPageIndex)
                    {
                        shouldSaveState = true;
                    }
                    else if (Math.Abs(viewportTop - _lastSavedScrollOffset) > 50)
                    {
                        shouldSaveState = true;
                    }
                    else if ((saveNow - _lastPageStateSaveTime).TotalSeconds > 5)
                    {
                        shouldSaveState = true;
                    }

                    if (shouldSaveState)
                    {
                        double intraFrac = ComputeIntraPageFraction(currentPageIndex);
                        _cachedPageIndex = currentPageIndex;
                        _cachedIntraFraction = intraFrac;
                        _pageStateManager.UpdateLastPage(_currentPdfPath, currentPageIndex, intraFrac);
                        _lastSavedPageIndex = currentPageIndex;
                        _lastSavedScrollOffset = viewportTop;
                        _lastPageStateSaveTime = saveNow;
                        Logger.Verbose($"更新页面状态: 页面 {currentPageIndex + 1}, 页内偏移 {intraFrac:F3}");
                    }

                    UpdatePageProgress(currentPageIndex);
                    UpdateUndoRedoButtons();
                }
            }

            var pagesToKeep = new HashSet<int>(visiblePages);

            // Small documents keep every page image loaded and never evict.
            if (_pages.Count <= SmallDocumentPageThreshold)
            {
                for (int i = 0; i < _pages.Count; i++)
                    pagesToKeep.Add(i);
            }
            else if (currentPageIndex >= 0)
            {
                int curIdx = currentPageIndex;
                long estimatedBytes = 0L;
                // Visible pages are always kept and are not checked against the budget. Their cost
                // only reduces what is left for the neighbours.
                foreach (var idx in visiblePages)
                {
                    if (idx >= 0 && idx < _pages.Count)
                        estimatedBytes += EstimatePageImageBytes(_pages[idx]);
                }
                if (curIdx < _pages.Count)
                {
                    if (pagesToKeep.Add(curIdx))
                        estimatedBytes += EstimatePageImageBytes(_pages[curIdx]);
                }
                // Up to seven pages ahead are added while within budget. The first page that would
                // exceed it stops the forward pass, even if a later, smaller page would fit.
                for (int offset = 1; offset <= 7; offset++)
                {
                    int idx = curIdx + offset;
                    if (idx < 0 || idx >= _pages.Count) continue;
                    long cost = EstimatePageImageBytes(_pages[idx]);
                    if (estimatedBytes + cost > ImageCacheMemoryBudgetBytes) break;
                    pagesToKeep.Add(idx);
                    estimatedBytes += cost;
                }
                // Up to three pages behind are then added from the remaining budget. Forward pages
                // win when the budget is tight.
                for (int offset = 1; offset <= 3; offset++)
                {
                    int idx = curIdx - offset;
                    if (idx < 0 || idx >= _pages.Count) continue;
                    long cost = EstimatePageImageBytes(_pages[idx]);
                    if (estimatedBytes + cost > ImageCacheMemoryBudgetBytes) break;
                    pagesToKeep.Add(idx);
                    estimatedBytes += cost;
                }
            }

            // The indexes to remove are collected first, because RemoveFromCache changes
            // _cacheOrder and that cannot happen while it is being enumerated.
            var pagesToRemove = new List<int>();
            foreach (var pageIndex in _cacheOrder)
            {
                if (!pagesToKeep.Contains(pageIndex))
                {
                    pagesToRemove.Add(pageIndex);
                }
            }

            foreach (var pageIndex in pagesToRemove)
            {
                // Indexes beyond the current page count or already unloaded are skipped, and they
                // stay in _cacheOrder.
                if (pageIndex < _pages.Count && _pages[pageIndex].IsImageLoaded)
                {
                    _pages[pageIndex].UnloadImage();
                    RemoveFromCache(pageIndex);
                }
            }

            if (pagesToRemove.Count > 0)
            {
                // The document caches are trimmed only when something was evicted this tick.
                _pdfDocument?.ClearCache();
                _pdfDocument?.TrimRenderPool();
            }

            if (!string.IsNullOrEmpty(_currentPdfPath))
            {
                // The list is a copy, so later changes to _cacheOrder do not alter what was
                // passed.
                var cachedPages = _cacheOrder.ToList();
                _pageStateManager.UpdateCachedPages(_currentPdfPath, cachedPages);
            }
        }
#endif

#if REPEAT // PageInputBox_GotKeyboardFocus(object,KeyboardFocusChangedEventArgs): built from MainWindow.DocumentPages.cs
        private void PageInputBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // 获得焦点时选中所有文本
            Dispatcher.BeginInvoke(new Action(() => PageInputBox.SelectAll()),
                System.Windows.Threading.DispatcherPriority.Input);
        }
#endif

#if REPEAT // PageInputBox_LostKeyboardFocus(object,KeyboardFocusChangedEventArgs): built from MainWindow.DocumentPages.cs
        private void PageInputBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            RevertPageInput();
        }
#endif

#if REPEAT // PageInputBox_PreviewTextInput(object,TextCompositionEventArgs): built from MainWindow.DocumentPages.cs
        private void PageInputBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // 只允许输入数字
            e.Handled = !e.Text.All(char.IsDigit);
        }
#endif

        private void PageInputBox_Pasting(object sender, System.Windows.DataObjectPastingEventArgs e)
        {
            // 粘贴检查：确保粘贴的内容都是数字
            string text = e.DataObject.GetData(System.Windows.DataFormats.Text) as string;
            // An empty paste is rejected too, along with any text containing a non-digit.
            if (string.IsNullOrEmpty(text) || !text.All(char.IsDigit))
            {
                e.CancelCommand();
            }
        }
    }
}
