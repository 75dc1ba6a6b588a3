/*
 * Draws debug overlays of recognized layout regions and table cells onto a page's LayoutDebugLayer
 * canvas, runs Word or Markdown export on a background task, and scrolls the main viewer to pages,
 * including restoring a saved reading position. The table debug toggle renders the current page
 * off the UI thread, runs layout analysis, and then runs table recognition on each Table region
 * before drawing on the UI thread. Position restore has two phases: ScrollToPageWithOffset first
 * uses the page stack panel's geometry, and TryPrecisePositioningAsync then retries using the
 * realized item container. A generation counter shared by both lets a newer restore stop an older
 * retry loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfAnnotator.DocExport;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.Models;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        // ───── 调试：绘制识别出的块边界框 ─────

        private void DrawLayoutDebug(int pageIndex, List<LayoutRegion> regions)
        {
            // Only a page whose item container is realized can be drawn on; for any other page the
            // method does nothing.
            if (!(PagesContainer.ItemContainerGenerator.ContainerFromIndex(pageIndex) is FrameworkElement container)) return;
            var layer = FindVisualChild<Canvas>(container, "LayoutDebugLayer");
            if (layer == null) return;

            // The zoom ScaleTransform is expected as the second child of the layer's transform
            // group; syncing it with _currentZoom keeps boxes computed in unzoomed DIPs aligned
            // with the zoomed page.
            if (layer.LayoutTransform is TransformGroup group && group.Children.Count >= 2 && group.Children[1] is ScaleTransform scale)
            {
                scale.ScaleX = _currentZoom;
                scale.ScaleY = _currentZoom;
            }

            // Clearing first means each call replaces the previous overlay instead of stacking on
            // it.
            layer.Children.Clear();
            layer.Visibility = Visibility.Visible;

            const double FrameScale = 96.0 / 72.0; // 识别坐标（72 DPI）→ WPF DIP（96 DPI）
            foreach (var r in regions)
            {
                // Example: a region at X = 72 maps to 96 DIPs, one inch from the page's left edge.
                double x = r.X * FrameScale;
                double y = r.Y * FrameScale;
                double w = r.W * FrameScale;
                double h = r.H * FrameScale;
                // Boxes narrower or shorter than 2 DIPs after scaling are skipped, which also
                // drops zero and negative sizes.
                if (w < 2 || h < 2) continue;
                var color = LayoutCategoryColor(r.Category);

                var rect = new System.Windows.Shapes.Rectangle { Width = w, Height = h };
                rect.Stroke = new System.Windows.Media.SolidColorBrush(color);
                rect.StrokeThickness = 1.5;
                // Alpha 28 of 255 gives only a faint tint of the category color, so the page
                // content stays readable under the box.
                rect.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(28, color.R, color.G, color.B));
                // Not hit-testable, so the overlay never takes clicks meant for the page below it.
                rect.IsHitTestVisible = false;
                Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y);
                layer.Children.Add(rect);

                var label = new TextBlock { Text = $"{LayoutCategoryName(r.Category)} {r.Score:0.00}", Foreground = System.Windows.Media.Brushes.White, Background = new System.Windows.Media.SolidColorBrush(color), FontSize = 10, Padding = new Thickness(2, 0, 2, 0) };
                label.IsHitTestVisible = false;
                // The label sits 13 DIPs above the box; Math.Max clamps it to 0 so a box at the
                // top edge keeps its label on the canvas.
                Canvas.SetLeft(label, x); Canvas.SetTop(label, Math.Max(0, y - 13));
                layer.Children.Add(label);
            }
        }

        /// <summary>
        /// Maps each layout category to a fixed stroke color; any category not listed falls back to
        /// black.
        /// </summary>
        private static System.Windows.Media.Color LayoutCategoryColor(LayoutCategory c) =>
            c switch
            {
                LayoutCategory.Title => System.Windows.Media.Color.FromRgb(0xE5, 0x39, 0x35),
                LayoutCategory.PlainText => System.Windows.Media.Color.FromRgb(0x1E, 0x88, 0xE5),
                LayoutCategory.Abandon => System.Windows.Media.Color.FromRgb(0x9E, 0x9E, 0x9E),
                LayoutCategory.Figure => System.Windows.Media.Color.FromRgb(0x43, 0xA0, 0x47),
                LayoutCategory.FigureCaption => System.Windows.Media.Color.FromRgb(0x7C, 0xB3, 0x42),
                LayoutCategory.Table => System.Windows.Media.Color.FromRgb(0x8E, 0x24, 0xAA),
                LayoutCategory.TableCaption => System.Windows.Media.Color.FromRgb(0xAB, 0x47, 0xBC),
                LayoutCategory.TableFootnote => System.Windows.Media.Color.FromRgb(0xCE, 0x93, 0xD8),
                LayoutCategory.IsolateFormula => System.Windows.Media.Color.FromRgb(0xFB, 0x8C, 0x00),
                LayoutCategory.FormulaCaption => System.Windows.Media.Color.FromRgb(0xFF, 0xB3, 0x00),
                _ => System.Windows.Media.Color.FromRgb(0, 0, 0),
            };

        /// <summary>
        /// Gives the localized short label shown on each debug box; any unlisted category gets the
        /// localized unknown label.
        /// </summary>
        private static string LayoutCategoryName(LayoutCategory c) =>
            c switch
            {
                LayoutCategory.Title => Loc.T("标题"),
                LayoutCategory.PlainText => Loc.T("正文"),
                LayoutCategory.Abandon => Loc.T("页眉脚"),
                LayoutCategory.Figure => Loc.T("图"),
                LayoutCategory.FigureCaption => Loc.T("图注"),
                LayoutCategory.Table => Loc.T("表格"),
                LayoutCategory.TableCaption => Loc.T("表注"),
                LayoutCategory.TableFootnote => Loc.T("表脚注"),
                LayoutCategory.IsolateFormula => Loc.T("公式"),
                LayoutCategory.FormulaCaption => Loc.T("公式号"),
                _ => Loc.T("未知"),
            };

        // ───── 表格结构调试：在当前页绘制检测到的单元格网格 ─────

        private async Task ToggleTableDebugAsync()
        {
            // The flag flips first, so a call while the overlay is on clears the canvases and runs
            // no recognition.
            _tableDebugOn = !_tableDebugOn;
            if (!_tableDebugOn) { ClearLayoutDebugCanvases(); return; }
            // Each early exit below resets the flag, so the next toggle starts a fresh attempt
            // instead of switching off.
            if (!ModelDownloadWindow.Ensure(this, ModelCatalog.Layout, Loc.T("表格识别需要版面识别组件。"))) { _tableDebugOn = false; return; }
            if (!ModelDownloadWindow.Ensure(this, ModelCatalog.Table, Loc.T("表格识别需要表格识别组件。"))) { _tableDebugOn = false; return; }
            if (_pdfDocument == null || _pages.Count == 0) { _tableDebugOn = false; return; }
            int pageIndex = GetCurrentPageIndexByRealPosition();
            // Falls back to the first page when the current page index is out of range.
            if (pageIndex < 0 || pageIndex >= _pages.Count) pageIndex = 0;
            // Captured on the UI thread so the background task reads only this local, not
            // _pdfDocument.
            string filePath = _pdfDocument.FilePath;
            try
            {
                // Both services are created lazily on first use and reused on later calls.
                if (_layoutService == null) _layoutService = new LayoutAnalysisService();
                if (_tableService == null) _tableService = new TableStructureService();
                if (!_layoutService.IsAvailable || !_tableService.IsAvailable)
                {
                    _tableDebugOn = false;
                    ThemedMessageBox.Show(Loc.T("版面分析或表格识别组件加载失败。"), Loc.T("表格识别"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var (tableRects, cells, scale) = await Task.Run(async () =>
                {
                    // A separate document instance opened from the path is used inside Task.Run
                    // and disposed when the lambda ends.
                    using var doc = new AppPdfDocument.ThreadLocalDocument(filePath);
                    var (pixels, width, height, sc) = doc.RenderForOcr(pageIndex, 2048, 250.0);
                    var regions = await _layoutService.AnalyzeAsync(pixels, width, height, sc).ConfigureAwait(false);
                    var rects = new List<(double X, double Y, double W, double H)>();
                    var all = new List<TableCell>();
                    foreach (var r in regions)
                    {
                        if (r.Category != LayoutCategory.Table) continue;
                        // Region coordinates are multiplied by the render scale sc to get pixel
                        // coordinates in the rendered image, which table recognition takes; sc is
                        // returned too so drawing can divide it back out.
                        double tx = r.X * sc, ty = r.Y * sc, tw = r.W * sc, th = r.H * sc;
                        rects.Add((tx, ty, tw, th));
                        // Tables are recognized one after another, and the cells of all tables on
                        // the page go into one list.
                        var cs = await _tableService.RecognizeAsync(pixels, width, height, tx, ty, tw, th).ConfigureAwait(false);
                        all.AddRange(cs);
                    }
                    return (rects, all, sc);
                });
                Logger.Log($"[Table] 第 {pageIndex + 1} 页：表格区 {tableRects.Count} 个，单元格 {cells.Count} 个");
                // After the await this runs back on the UI thread, where the visual tree can be
                // changed.
                DrawTableDebug(pageIndex, tableRects, cells, scale);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the flag is reset so the toggle isn't left on with
                // nothing drawn.
                Logger.Log("[Table] 调试识别失败: " + ex.Message);
                _tableDebugOn = false;
            }
        }

        /// <summary>
        /// Draws table outlines and cell boxes given in pixel coordinates of the OCR render, where
        /// scale is the factor that produced those coordinates.
        /// </summary>
        private void DrawTableDebug(int pageIndex, List<(double X, double Y, double W, double H)> tableRects, List<TableCell> cells, double scale)
        {
            if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(pageIndex) is not FrameworkElement container) return;
            var layer = FindVisualChild<Canvas>(container, "LayoutDebugLayer");
            if (layer == null) return;
            if (layer.LayoutTransform is TransformGroup group && group.Children.Count >= 2 && group.Children[1] is ScaleTransform scale2)
            {
                scale2.ScaleX = _currentZoom;
                scale2.ScaleY = _currentZoom;
            }
            layer.Children.Clear();
            layer.Visibility = Visibility.Visible;

            // Dividing by scale undoes the multiplication done before recognition, then 96/72
            // converts to DIPs. Example: with scale 2, a cell at pixel x 200 lands at 200 × 1.333
            // / 2 ≈ 133 DIPs.
            double factor = (96.0 / 72.0) / scale; // 识别坐标（72 DPI）→ WPF DIP（96 DPI）
            var orange = System.Windows.Media.Color.FromRgb(0xFB, 0x8C, 0x00);

            // 表格区大框
            foreach (var tr in tableRects)
            {
                // Table outlines have no fill and a thicker stroke so they stand out from the cell
                // boxes drawn after them.
                var r = new System.Windows.Shapes.Rectangle { Width = tr.W * factor, Height = tr.H * factor };
                r.Stroke = new System.Windows.Media.SolidColorBrush(orange);
                r.StrokeThickness = 2;
                r.IsHitTestVisible = false;
                Canvas.SetLeft(r, tr.X * factor); Canvas.SetTop(r, tr.Y * factor);
                layer.Children.Add(r);
            }

            // 单元格框 + (row,col) 标记
            var cell = System.Windows.Media.Color.FromRgb(0x8E, 0x24, 0xAA);
            // Cells are added after the table outlines, so they are drawn on top of them.
            foreach (var c in cells)
            {
                double x = c.X * factor, y = c.Y * factor, w = c.W * factor, h = c.H * factor;
                // Same 2-DIP size rule as the layout boxes.
                if (w < 2 || h < 2) continue;
                var rect = new System.Windows.Shapes.Rectangle { Width = w, Height = h };
                rect.Stroke = new System.Windows.Media.SolidColorBrush(cell);
                rect.StrokeThickness = 1;
                rect.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(22, cell.R, cell.G, cell.B));
                rect.IsHitTestVisible = false;
                Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y);
                layer.Children.Add(rect);

                // The label shows the cell's row and column indices at the cell's top-left corner,
                // inside the box.
                var label = new TextBlock { Text = $"{c.Row},{c.Col}", Foreground = System.Windows.Media.Brushes.White, Background = new System.Windows.Media.SolidColorBrush(cell), FontSize = 8, Padding = new Thickness(1, 0, 1, 0) };
                label.IsHitTestVisible = false;
                Canvas.SetLeft(label, x); Canvas.SetTop(label, y);
                layer.Children.Add(label);
            }
        }

        // ───── 文档导出 ─────

        private async Task ExportDocumentAsync(DocExportFormat format)
        {
            // Reentrancy guard: a request made while an export is running is ignored.
            if (_exporting) return;
            if (_pdfDocument == null || _pages.Count == 0) { ToastNeedDocument(); return; }
            // Export stops here if BlockIfProtected or Entitlements.Require reports that it may
            // not proceed.
            if (BlockIfProtected()) return;
            if (!Entitlements.Require("doc_export", this)) return;

            // Any format other than Docx is treated as Markdown for titles, prompts, filter and
            // extension.
            bool word = format == DocExportFormat.Docx;
            string title = word ? Loc.T("导出为 Word") : Loc.T("导出为 Markdown");
            // The layout model is required; if Ensure returns false the export ends before any
            // dialog.
            if (!ModelDownloadWindow.Ensure(this, ModelCatalog.Layout,
                    word ? Loc.T("导出为 Word 需要版面识别组件。") : Loc.T("导出 Markdown 需要版面识别组件。"))) return;
            if (_layoutService == null) _layoutService = new LayoutAnalysisService();
            if (!_layoutService.IsAvailable)
            {
                ThemedMessageBox.Show(this, Loc.T("版面分析引擎加载失败，详见日志。"), title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // 表格结构模型可选：装了就用
            if (TableStructureService.IsModelAvailable && _tableService == null) _tableService = new TableStructureService();

            // The suggested file name is the PDF's name with the target extension.
            string ext = word ? ".docx" : ".md";
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = word ? Loc.T("Word 文档|*.docx") : Loc.T("Markdown 文件|*.md"),
                FileName = Path.GetFileNameWithoutExtension(_pdfDocument.FilePath) + ext,
                DefaultExt = ext,
                Title = title,
            };
            // Cancelling the save dialog returns before _exporting is set, so nothing needs
            // undoing.
            if (dialog.ShowDialog(this) != true) return;
            string outPath = dialog.FileName;

            // Fields are copied to locals so the background task works with the values captured at
            // this moment.
            string filePath = _pdfDocument.FilePath;
            int pageCount = _pages.Count;
            var ocrManager = _ocrManager;
            var layout = _layoutService; var table = _tableService;
            // Set only after all checks and the dialog have passed; the finally block clears it on
            // every outcome.
            _exporting = true;

            var progress = Toast.Progress(word ? Loc.T("正在导出为 Word") : Loc.T("正在导出 Markdown"), cancellable: true);
            // OCR data is fetched per page index through the manager with the progress token; the
            // provider gives null when there is no manager.
            Func<int, OcrPageData?> ocrProvider = pi => ocrManager?.GetAccuratePage(pi, progress.Token);
            try
            {
                // Pages 0 to pageCount − 1 are exported into the single chosen path; failedPages
                // holds the pages the exporter reports as failed.
                var failedPages = await Task.Run(() => DocumentExporter.ExportAsync(layout, table, ocrProvider,
                    filePath, Enumerable.Range(0, pageCount).ToList(), new[] { outPath }, false,
                    (done, total) => progress.Report(done, total), progress.Token));
                progress.Dispose();
                // Success toasts share the export group, so repeated exports collapse into one
                // counted toast; its action opens Explorer with the file selected.
                Toast.Grouped("export", Loc.F("已导出「{0}」", Path.GetFileName(outPath)), Path.GetFileName(outPath),
                    n => Loc.F("已导出 {0} 个文件", n), ToastKind.Success, Loc.T("打开文件夹"), () =>
                    {
                        // Errors from launching Explorer are swallowed so the toast action can't
                        // throw.
                        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + outPath + "\""); } catch { }
                    });
                // At most the first 10 failed pages are listed in the warning, while the count
                // covers all of them.
                if (failedPages.Count > 0)
                    Toast.Show(Loc.F("有 {0} 页没有导出来（第 {1} 页），详见日志", failedPages.Count,
                        string.Join(", ", Enumerable.Take(failedPages, 10))), ToastKind.Warning);
            }
            catch (OperationCanceledException) when (progress.IsCanceled) { }
            catch (IOException ioEx) when ((ioEx.HResult & 0xFFFF) is 32 or 33)
            {   // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION：文件正被 Word 之类的程序占着
                // The low 16 bits of HResult hold the Win32 error code; this branch asks the user
                // to close the program holding the file or pick another name.
                Logger.Log("[导出] 文件被占用: " + ioEx.Message);
                ThemedMessageBox.Show(this, Loc.F("「{0}」正被其他程序打开（比如 Word），关掉它再导出，或换个文件名。", Path.GetFileName(outPath)), title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure ends up here, including a cancellation that was not triggered
                // from the progress toast.
                Logger.Log("[导出] 失败: " + ex.Message);
                ThemedMessageBox.Show(this, Loc.F("导出失败: {0}", ex.Message), title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { progress.Dispose(); _exporting = false; }
        }

        /// <summary>
        /// Both menu handlers route to the shared export routine, each with its own format.
        /// </summary>
        private void ExportWord_Click(object sender, RoutedEventArgs e) => ExportDocumentAsync(DocExportFormat.Docx);

        private void ExportMarkdown_Click(object sender, RoutedEventArgs e) => ExportDocumentAsync(DocExportFormat.Markdown);

        // ───── 关于 ─────
        private void ShowAboutDialog()
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        /// <summary>还没开 PDF 时给出引导 toast。</summary>
        private void ToastNeedDocument()
        {
            // The toast action reuses the Open PDF handler, so it shows the same file dialog.
            Toast.Show(Loc.T("先打开一个 PDF"), ToastKind.Warning, Loc.T("打开文件"), () => OpenPdf_Click(this, new RoutedEventArgs()));
        }

        private void OpenPdf_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Loc.T("PDF 文件|*.pdf"),
                Title = Loc.T("选择 PDF 文件"),
            };
            // ShowDialog returns a nullable bool; only an explicit true loads the chosen file.
            if (dialog.ShowDialog() == true)
            {
                LoadPdf(dialog.FileName);
            }
        }

        private void PreloadCachedPages(List<int> pageIndices)
        {
            // Page indices are logged 1-based.
            Logger.Log($"[PDF加载] 开始预加载 {pageIndices.Count} 个缓存页面: [{string.Join(", ", pageIndices.Select(p => p + 1))}]");
            foreach (int pageIndex in pageIndices)
            {
                // Out-of-range indices are skipped, as are pages whose image is already loaded.
                if (pageIndex < 0 || pageIndex >= _pages.Count) continue;
                var page = _pages[pageIndex];
                if (page.IsImageLoaded) continue;
                // The load is started without awaiting it, and the cache is updated right after.
                page.LoadImageAsync();
                UpdateCache(pageIndex);
            }
        }

        /// <summary>主滚动视口对应的页面栈面板；模板未应用时返回 null。</summary>
        private PageStackPanel? GetPagesPanel()
        {
            // The panel is cached after the first successful lookup; a null result isn't cached,
            // so later calls search again.
            if (_pagesPanel != null) return _pagesPanel;
            if (PagesContainer == null) return null;
            _pagesPanel = FindVisualChild<PageStackPanel>(PagesContainer);
            return _pagesPanel;
        }

        /// <summary>页面栈面板已有有效布局（ExtentHeight &gt; 0）时返回它，否则返回 null。</summary>
        private PageStackPanel? ReadyPagesPanel()
        {
            var panel = GetPagesPanel();
            // An ExtentHeight of 0 means the panel hasn't measured its pages yet, so its offsets
            // can't be used.
            return panel != null && panel.ExtentHeight > 0 ? panel : null;
        }

        /// <summary>仅通过页面栈布局数据定位；无法得到有效几何时不移动视口。</summary>
        private bool TryBringPageIntoView(int pageIndex)
        {
            var panel = ReadyPagesPanel();
            if (panel == null || MainScrollViewer == null) return false;
            // Scrolls to the page top as computed by the panel; returns false without scrolling
            // when the panel or viewer isn't ready.
            MainScrollViewer.ScrollToVerticalOffset(panel.GetPageOffset(pageIndex)); return true;
        }

        /// <summary>按索引滚动到页顶。</summary>
        private void ScrollToPage(int pageIndex)
        {
            if (MainScrollViewer == null || pageIndex < 0 || pageIndex >= _pages.Count) return;
            var panel = ReadyPagesPanel();
            // Without a ready panel, the offset comes from the precomputed page tops of
            // CurrentRowLayout.
            double target = panel != null ? panel.GetPageOffset(pageIndex) : CurrentRowLayout().Top[pageIndex];
            WriteLog($"滚动到页面 {pageIndex + 1}，位置: {target:F1}");
            MainScrollViewer.ScrollToVerticalOffset(target);
        }

        /// <summary>滚动到指定页面并保持具体滚动位置（用于恢复阅读状态）。</summary>
        private void ScrollToPageWithOffset(int pageIndex, double scrollOffset)
        {
            if (MainScrollViewer == null || pageIndex < 0 || pageIndex >= _pages.Count)
                return;
            // Each call bumps the generation, so pending callbacks and retry loops from earlier
            // calls see a mismatch and quit.
            int generation = ++_restoreGeneration;
            _isRestoringPage = true;
            _restoreTargetPage = pageIndex;            // 恢复目标页
            // scrollOffset is kept as a fraction of the page height, not as pixels.
            _restoreTargetFraction = scrollOffset;
            _restoreTargetActive = true;
            _restoreTargetSetAt = DateTime.Now;
            var panel = ReadyPagesPanel();
            if (panel != null && MainScrollViewer != null)
            {
                double pageOffset = panel.GetPageOffset(pageIndex);
                double pageHeight = Math.Max(1, panel.GetPageHeight(pageIndex));
                // Only a value strictly between 0 and 1 counts as a fraction; anything else lands
                // at the page top. Example: 0.25 on a 1000-DIP page adds 250.
                double pixelOffset = scrollOffset > 0 && scrollOffset < 1 ? scrollOffset * pageHeight : 0;
                double requested = pageOffset + pixelOffset;
                MainScrollViewer.ScrollToVerticalOffset(requested);
                WriteLog($"精确定位: 页面 {pageIndex + 1}, 页顶={pageOffset:F1}, 页内px={pixelOffset:F1}");
                // 若未到位，交给重试循环收尾
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Runs at Loaded priority, after layout has processed the scroll, so
                    // VerticalOffset shows where the viewer actually landed.
                    if (generation != _restoreGeneration) return;
                    if (MainScrollViewer == null) { _isRestoringPage = false; return; }
                    double afterVo = MainScrollViewer.VerticalOffset;
                    // A miss larger than RestoreOffsetTolerance hands over to the retry loop,
                    // which clears _isRestoringPage itself; otherwise the restore ends here.
                    if (Math.Abs(afterVo - requested) > RestoreOffsetTolerance)
                    {
                        WriteLog($"精确定位未到位: 请求={requested:F1}, 实际={afterVo:F1}, " +
                                 $"extent={MainScrollViewer.ExtentHeight:F1}，转入重试逼近");
                        _ = TryPrecisePositioningAsync(pageIndex, scrollOffset, generation);
                    }
                    else
                    {
                        _isRestoringPage = false;
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }
            // 页面栈尚未就绪：先跳到目标页顶，再重试逼近
            ScrollToPage(pageIndex);
            // The retry loop runs with the same generation, so a later restore call stops it.
            _ = TryPrecisePositioningAsync(pageIndex, scrollOffset, generation);
        }

        /// <summary>
        /// 重试循环：等目标页容器实例化后按容器实际位置定位到页顶加页内偏移；
        /// 期间若开始了新的恢复（代数变化）就放弃。
        /// </summary>
        private async Task TryPrecisePositioningAsync(int pageIndex, double scrollOffset, int generation)
        {
            // 25 attempts with a delay of at least 25 ms each give the container at least about
            // 625 ms to be realized.
            const int MaxAttempts = 25;
            try
            {
                for (int attempt = 0; attempt < MaxAttempts; attempt++)
                {
                    await Task.Delay(25);
                    // A newer restore has started and now owns the viewer.
                    if (_restoreGeneration != generation)
                    {
                        return;
                    }
                    if (MainScrollViewer == null || pageIndex < 0 || pageIndex >= _pages.Count)
                    {
                        return;
                    }

                    // 容器已实例化：按容器实际位置定位
                    if (PagesContainer?.ItemContainerGenerator.ContainerFromIndex(pageIndex) is FrameworkElement container &&
                        container.ActualHeight > 0)
                    {
                        try
                        {
                            // Same fraction rule as in ScrollToPageWithOffset, but using the
                            // container's actual rendered height.
                            double scale = scrollOffset > 0 && scrollOffset < 1 ? scrollOffset * container.ActualHeight : 0;
                            var containerTop = container.TransformToAncestor(MainScrollViewer)
                                .Transform(new System.Windows.Point(0, 0)).Y;
                            // containerTop is relative to the viewer's visible area, so adding it
                            // to the current offset gives the container's absolute offset.
                            double newVO = MainScrollViewer.VerticalOffset + containerTop + scale;
                            WriteLog($"Phase2精确定位 (尝试 #{attempt + 1}): 页面 {pageIndex + 1}, 容器顶={containerTop:F1}, 页内px={scale:F1}, 新VO={newVO:F1}");
                            MainScrollViewer.ScrollToVerticalOffset(newVO);
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        // The loop ends after the first positioning on a realized container,
                        // without checking where the viewer landed.
                        await Task.Delay(50);
                        WriteLog($"页面恢复完成: 目标页 {_restoreTargetPage + 1}");
                        return;
                    }

                    // 容器未实例化：先把目标页滚进视口，等下一轮
                    if (TryBringPageIntoView(pageIndex))
                    {
                        // The panel geometry scrolled the viewer to the page top; the next pass
                        // checks whether the container has been realized.
                        WriteLog($"Phase2重试 #{attempt + 1}: 按索引定位页面 {pageIndex + 1}, 当前VO={MainScrollViewer.VerticalOffset:F1}, extent={MainScrollViewer.ExtentHeight:F1}");
                    }
                    else
                    {
                        // Panel not ready: fall back to the computed row layout, and scroll only
                        // when more than 1 DIP away so that repeated passes don't issue the same
                        // scroll.
                        var pageTop = CurrentRowLayout().Top[pageIndex];
                        if (Math.Abs(MainScrollViewer.VerticalOffset - pageTop) > 1.0)
                        {
                            MainScrollViewer.ScrollToVerticalOffset(pageTop);
                            WriteLog($"Phase2重试 #{attempt + 1}: 目标VO={pageTop:F1}, 当前VO={MainScrollViewer.VerticalOffset:F1}, " +
                                     $"extent={MainScrollViewer.ExtentHeight:F1}");
                        }
                        else
                        {
                            WriteLog($"Phase2重试 #{attempt + 1}: 已在目标VO={pageTop:F1}, 等容器实例化, extent={MainScrollViewer.ExtentHeight:F1}");
                        }
                    }
                }
                // All attempts ended without a realized container.
                WriteLog($"Phase2放弃: 容器未实例化 (尝试 {MaxAttempts} 次)");
                // 兜底：记下恢复目标
                if (!string.IsNullOrEmpty(_currentPdfPath))
                {
                    // Records the target in the page state even though the viewer never reached
                    // it.
                    _pageStateManager.UpdateLastPage(_currentPdfPath, pageIndex, scrollOffset);
                }
            }
            finally
            {
                // Cleared on every exit, including the early returns for a changed generation or
                // an invalid page.
                _isRestoringPage = false;
            }
        }

        /// <summary>解除恢复目标保持。</summary>
        private void ReleaseRestoreTarget(string reason)
        {
            // A call made when no target is held changes nothing and logs nothing.
            if (!_restoreTargetActive) return;
            _restoreTargetActive = false;
            // -1 marks that no target page is held.
            _restoreTargetPage = -1;
            Logger.Log("[恢复期] 解除目标保持: " + reason);
        }

        private void ScrollToExactPosition(double scrollOffset)
        {
            if (MainScrollViewer == null) return;
            WriteLog($"恢复到精确滚动位置: {scrollOffset}");
            // Takes an absolute offset in DIPs, unlike the page fraction that
            // ScrollToPageWithOffset takes.
            MainScrollViewer.ScrollToVerticalOffset(scrollOffset);
        }
    }
}
