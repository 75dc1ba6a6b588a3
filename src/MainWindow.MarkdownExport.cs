using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using static PdfAnnotator.Localization.Loc;
using Color = System.Windows.Media.Color;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        #region Tables

        /// <summary>
        /// 绘制表格调试框 + 格线网格（仅"调试"模式下调用）。
        /// tableRects: 模型框 (x,y,w,h)；cells: 格线网格；scale: 像素/PDF坐标的比。
        /// </summary>
#if REPEAT // DrawTableDebug(int,List<(double,double,double,double)>,List<TableCell>,double): built from MainWindow.PagePositioning.cs
        private void DrawTableDebug(int pageIndex,
            List<(double x, double y, double w, double h)> tableRects,
            List<TableCell> cells, double scale)
        {
            // Pages without a generated container, which are usually off screen under
            // virtualization, get no overlay.
            if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(pageIndex)
                is not FrameworkElement container) return;

            var layer = FindVisualChild<Canvas>(container, "LayoutDebugLayer");
            if (layer == null) return;

            // LayoutDebugLayer 变形栈的第二项为缩放，同步为当前缩放比。
            if (layer.LayoutTransform is TransformGroup tg && tg.Children.Count >= 2 &&
                tg.Children[1] is ScaleTransform debugScale)
            {
                debugScale.ScaleX = _currentZoom;
                debugScale.ScaleY = _currentZoom;
            }

            // Each call replaces the earlier overlay, so redrawing a page does not pile up boxes.
            layer.Children.Clear();
            layer.Visibility = Visibility.Visible;

            // 坐标按 96/72 换算后再除以整页渲染比。
            double ratio = 96.0 / 72.0 / scale;
            var tableColor = Color.FromRgb(0xFB, 0x8C, 0x00);
            foreach (var (x, y, w, h) in tableRects)
            {
                var r = new System.Windows.Shapes.Rectangle
                {
                    Width = w * ratio, Height = h * ratio,
                    Stroke = new SolidColorBrush(tableColor),
                    StrokeThickness = 2, IsHitTestVisible = false
                };
                Canvas.SetLeft(r, x * ratio);
                Canvas.SetTop(r, y * ratio);
                layer.Children.Add(r);
            }

            var cellColor = Color.FromRgb(0x8E, 0x24, 0xAA);
            foreach (var c in cells)
            {
                double cx = c.X * ratio, cy = c.Y * ratio;
                double cw = c.W * ratio, ch = c.H * ratio;
                // Cells smaller than 2 px on either side are skipped because their box and row,col
                // tag would hide the content underneath.
                if (cw < 2 || ch < 2) continue;
                var r = new System.Windows.Shapes.Rectangle
                {
                    Width = cw, Height = ch,
                    Stroke = new SolidColorBrush(cellColor),
                    StrokeThickness = 1,
                    Fill = new SolidColorBrush(Color.FromArgb(22, cellColor.R, cellColor.G, cellColor.B)),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(r, cx);
                Canvas.SetTop(r, cy);
                layer.Children.Add(r);

                var tag = new TextBlock
                {
                    Text = $"{c.Row},{c.Col}",
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(cellColor),
                    FontSize = 8,
                    Padding = new Thickness(1, 0, 1, 0),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(tag, cx);
                Canvas.SetTop(tag, cy);
                layer.Children.Add(tag);
            }
        }
#endif

        #endregion Tables
        #region Markdown 导出

        /// <summary>
        /// 导出 Markdown：版面模型将整本 PDF 页拆成标题/段落/表格/图片（阅读顺序），
        /// 有结构线索的表格另走结构识别。导出前确保 OCR 已就绪（必要时后台识别）。
        /// </summary>
        private async Task ExportMarkdownAsync()
        {
            if (_exporting) return;
            if (_pdfDocument == null || _pages.Count == 0) return;
            // The user is asked to fetch the layout model first; declining aborts the export.
            if (!Models.ModelDownloadWindow.Ensure(this, Models.ModelCatalog.Layout,
                    T("导出 Markdown 要先识别页面上的标题、段落、表格和图片区域，需要版面识别组件。")))
                return;
            _layoutService ??= new LayoutAnalysisService();
            if (!_layoutService.IsAvailable)
            {
                ThemedMessageBox.Show(this, T("版面分析引擎加载失败，详见日志。"), T("导出 Markdown"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Table structure recognition is optional. Without its model the exporter gets null
            // and the layout model alone handles tables.
            if (TableStructureService.IsModelAvailable) _tableService ??= new TableStructureService();

            var dialog = new SaveFileDialog
            {
                Filter = T("Markdown 文件|*.md"),
                FileName = Path.GetFileNameWithoutExtension(_pdfDocument.FilePath) + ".md",
                Title = T("导出为 Markdown")
            };
            if (dialog.ShowDialog(this) != true) return;

            // The path, page count and OCR manager are captured before the Task.Run call. The
            // export thread then works on these values rather than on window state that can change
            // while it runs.
            string outPath = dialog.FileName;
            string filePath = _pdfDocument.FilePath;
            int pageCount = _pages.Count;
            var ocrManager = _ocrManager;

            // The flag blocks a second export from starting until the finally block clears it. The
            // early return at the top relies on it.
            _exporting = true;
            var progress = Toast.Progress(T("正在导出 Markdown"), cancellable: true);
            // The OCR callback reads a local copy of the manager and the progress token, so the
            // background export does not read the window field while it runs. It returns null when
            // no OCR manager exists.
            Func<int, OcrPageData> getOcr = pi => ocrManager?.GetAccuratePage(pi, progress.Token);
            try
            {
                var exporter = new MarkdownExporter(_layoutService, _tableService, getOcr);
                await Task.Run(() => exporter.ExportAsync(
                    filePath, pageCount, outPath, progress.Report, progress.Token));
                progress.Dispose();
                Toast.Success(F("已导出 Markdown：{0}", Path.GetFileName(outPath)), T("打开所在文件夹"),
                    () =>
                    {
                        // Starting the file browser is best effort; a failure only means the
                        // folder does not open.
                        try { Process.Start("explorer.exe", "/select,\"" + outPath + "\""); }
                        catch { }
                    });
            }
            catch (OperationCanceledException) when (progress.IsCanceled)
            {
                Toast.Show(T("已取消导出 Markdown"), ToastKind.Info);
            }
            catch (Exception ex)
            {
                Logger.Log("[导出] 失败: " + ex.Message);
                ThemedMessageBox.Show(this, F("导出失败: {0}", ex.Message), T("导出 Markdown"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                progress.Dispose();
                _exporting = false;
            }
        }

        #endregion

        #region 关于 / 快捷键 / 无文档提示

#if REPEAT // ShowAboutDialog(): built from MainWindow.PagePositioning.cs
        private void ShowAboutDialog()
        {
            var dialog = new AboutWindow { Owner = this };
            dialog.ShowDialog();
        }
#endif

        /// <summary>Alt+数字快捷工具需要文档；没有时轻提示而不是静默无反应。</summary>
#if REPEAT // ToastNeedDocument(): built from MainWindow.PagePositioning.cs
        private void ToastNeedDocument()
        {
            Toast.Show(T("请先打开一个 PDF 文件"), ToastKind.Warning,
                T("打开文件…"), () => OpenPdf_Click(this, new RoutedEventArgs()));
        }
#endif

        #endregion

        #region 文件操作
#if REPEAT // OpenPdf_Click(object,RoutedEventArgs): built from MainWindow.PagePositioning.cs
        private void OpenPdf_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = T("PDF 文件|*.pdf"),
                Title = T("选择 PDF 文件")
            };

            if (dialog.ShowDialog() == true)
            {
                LoadPdf(dialog.FileName);
            }
        }
#endif

#if REPEAT // LoadPdf(string): built from MainWindow.LoadPdf.cs
        private async void LoadPdf(string filePath)
        {
            try
            {
                // 如果当前打开的是图片而非PDF，导航回主页
                if (ImageStack.Visibility == Visibility.Visible)
                {
                    GoHomepage();
                }

                // 清理最近页码管理器
                _recentPagesManager?.Clear();

                // 使用动态的页面尺寸管理
                _pdfDocument?.Dispose();
                _pdfDocument = new PdfDocumentWrapper(filePath);

                // 输入路径经过规范化后再落盘与参与去重判断
                filePath = _pdfDocument.FilePath;
                Title = "OrchidNote - " + Path.GetFileName(filePath);

                // 先加载页面布局，第一页渲染完成事件处理器会打印详细时间线
                LoadPdfLayout();
                // 确保"自动适应宽度"排在第一页图片真实加载之前，避免把
                // 保存的缩放比例误用于首次布局
                if (_autoFitToWidth || _fitPage)
                {
                    // The forced layout gives the scroll viewer a real ActualWidth before the fit
                    // reads it.
                    this.UpdateLayout();
                    FitToWidthNow();
                }

                // 启动后台文本提取（等待完成，以便恢复搜索索引）
                await StartBackgroundTextExtraction(filePath);

                // 文章封面：首次打开时在后台生成一张缩略图，首页缩略图网格
                // 之后不从当前文档再渲染，避免切文档时短暂重渲染
                _ = Task.Run(() => _thumbnailCacheManager.EnsureCoverAsync(filePath));

                // 全文搜索结果属于上一本文件，切换文档后清掉并告知
                if (_currentSearchResults != null)
                {
                    Logger.Log("【文档切换/清除】搜索结果被清空: 切换文档");
                    _currentSearchResults = null;
                    UpdateSearchStatus("");
                    UpdateSearchResultStatus("");
                }

                // 恢复上次打开的页面和滚动位置（仅当此文件本进程从未被打开过时）
                if (!string.IsNullOrEmpty(filePath) && _sessionOpenedPdfs.Add(filePath))
                {
                    var lastPageState = _pageStateManager.GetLastPage(filePath);
                    if (lastPageState != null && lastPageState.PageIndex >= 0)
                    {
                        int targetPageIndex = lastPageState.PageIndex;

                        // 优先恢复缓存中的图片
                        var cachedPages = _pageImageCacheManager.GetCachedPages(filePath);
                        if (cachedPages.Count > 0)
                        {
                            // Cached images are decoded before scrolling, so the restored pages
                            // can show their cached images without rendering the PDF first.
                            PreloadCachedPages(cachedPages);
                            WriteLog($"从缓存恢复 {cachedPages.Count} 个页面图片");
                        }

                        // 滚动到上次的位置（使用保存的精确滚动位置）
                        ScrollToPageWithOffset(targetPageIndex, lastPageState.ScrollOffset);
                    }
                    else
                    {
                        // 没有保存的状态，初始化状态
                        _pageStateManager.SavePageState(filePath, 0, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, F("打开 PDF 文件失败: {0}", ex.Message), T("错误"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
#endif

        /// <summary>
        /// 预加载缓存的页面图片（仅解码，不触发 PDF 渲染）
        /// </summary>
#if REPEAT // PreloadCachedPages(List<int>): built from MainWindow.PagePositioning.cs
        private void PreloadCachedPages(List<int> pageIndices)
        {
            Logger.Log($"[PDF加载] 开始预加载 {pageIndices.Count} 个缓存页面: [{string.Join(", ", pageIndices.Select(p => p + 1))}]");
            foreach (int pageIndex in pageIndices)
            {
                // Cached indices from an older or differently sized document are ignored when they
                // are out of range.
                if (pageIndex >= 0 && pageIndex < _pages.Count)
                {
                    var page = _pages[pageIndex];
                    // Pages that already have an image are skipped, so calling this twice does not
                    // decode the same page again.
                    if (!page.IsImageLoaded)
                    {
                        page.LoadImageAsync();
                        UpdateCache(pageIndex);
                    }
                }
            }
        }
#endif

        #endregion
        #region 页面导航

        /// <summary>
        /// 【页卡】页面栈面板：容器生成前为空，首次取到面板后缓存。
        /// </summary>
#if REPEAT // GetPagesPanel(): built from MainWindow.PagePositioning.cs
        private PageStackPanel GetPagesPanel()
        {
            // The panel is cached on the first successful lookup. Until the item containers exist
            // the lookup returns null and is retried on later calls.
            if (_pagesPanel != null) return _pagesPanel;
            if (PagesContainer == null) return null;
            _pagesPanel = FindVisualChild<PageStackPanel>(PagesContainer);
            return _pagesPanel;
        }
#endif

        /// <summary>
        /// 【页卡】返回页面栈面板当且仅当它已有高度。
        /// 面板尚未完成布局时 ExtentHeight 为 0，此时返回 null。
        /// </summary>
#if REPEAT // ReadyPagesPanel(): built from MainWindow.PagePositioning.cs
        private PageStackPanel ReadyPagesPanel()
        {
            var panel = GetPagesPanel();
            // An ExtentHeight of 0 means the panel has not measured its pages yet, so its page
            // offsets would all be wrong.
            return (panel != null && panel.ExtentHeight > 0) ? panel : null;
        }
#endif

        /// <summary>
        /// 【页卡】按布局面板的几何索引把目标页顶滚到视口顶端。面板未就绪
        /// 时返回 false，调用方按所处阶段选择回退路径。
        /// </summary>
#if REPEAT // TryBringPageIntoView(int): built from MainWindow.PagePositioning.cs
        private bool TryBringPageIntoView(int pageIndex)
        {
            var panel = ReadyPagesPanel();
            if (panel == null || MainScrollViewer == null) return false;
            MainScrollViewer.ScrollToVerticalOffset(panel.GetPageOffset(pageIndex));
            return true;
        }
#endif

        /// <summary>
        /// 滚动到指定页面
        /// </summary>
#if REPEAT // ScrollToPage(int): built from MainWindow.PagePositioning.cs
        private void ScrollToPage(int pageIndex)
        {
            if (MainScrollViewer == null || pageIndex < 0 || pageIndex >= _pages.Count) return;

            // 优先用几何索引计算目标位置（高效、不依赖容器实例化）；
            // 容器尚未构建时退回到累加 PageHeight。
            double targetOffset;
            var panel = ReadyPagesPanel();
            if (panel != null)
            {
                targetOffset = panel.GetPageOffset(pageIndex);
            }
            else
            {
                targetOffset = 0;
                for (int i = 0; i < pageIndex; i++)
                {
                    // Fallback estimate before the panel has any extent: the sum of the earlier
                    // page heights plus a 3 px gap each. Example: two 1000 px pages put page index
                    // 2 at 2006.
                    targetOffset += _pages[i].PageHeight + 3;
                }
            }

            WriteLog($"滚动到页面 {pageIndex + 1}，位置: {targetOffset:F1}");
            MainScrollViewer.ScrollToVerticalOffset(targetOffset);
        }
#endif

        /// <summary>
        /// 滚动到指定页面（带页内偏移）。
        /// 用几何索引瞬时给出目标偏移，随后校核；未到位时转入重试逼近。
        /// </summary>
#if REPEAT // ScrollToPageWithOffset(int,double): built from MainWindow.PagePositioning.cs
        private void ScrollToPageWithOffset(int pageIndex, double scrollOffset)
        {
            if (MainScrollViewer == null || pageIndex < 0 || pageIndex >= _pages.Count) return;

            // Bumping the generation lets any verify callback or retry loop from an earlier
            // restore see that it is stale and stop, so only the newest restore request keeps
            // moving the scroll position.
            int generation = ++_restoreGeneration;
            _isRestoringPage = true;
            _restoreTargetPage = pageIndex;
            _restoreTargetFraction = scrollOffset;
            _restoreTargetActive = true;
            _restoreTargetSetAt = DateTime.Now;

            // 首选：几何索引瞬时定位。
            var panel = ReadyPagesPanel();
            if (panel != null && MainScrollViewer != null)
            {
                double pageOffset = panel.GetPageOffset(pageIndex);
                // The height is floored at 1 so an unmeasured page still gives a non-negative
                // position inside the page.
                double pageHeight = Math.Max(1, panel.GetPageHeight(pageIndex));
                // A saved offset strictly between 0 and 1 is a fraction of the page height. Any
                // other value, including 0, 1 or a pixel count, scrolls to the page top. Example:
                // 0.25 on an 800 px page gives 200 px below the top.
                double innerPx = (scrollOffset > 0 && scrollOffset < 1)
                    ? scrollOffset * pageHeight : 0;
                double requested = pageOffset + innerPx;
                MainScrollViewer.ScrollToVerticalOffset(requested);
                WriteLog($"精确定位: 页面 {pageIndex + 1}, 页顶={pageOffset:F1}, 页内px={innerPx:F1}");

                // 稍后校核，偏离则转交逼近循环按真实几何重算。
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Runs at Loaded priority, after layout has had a chance to apply the
                    // requested offset; a newer restore request makes this check a no-op.
                    if (generation != _restoreGeneration) return;
                    if (MainScrollViewer == null) { _isRestoringPage = false; return; }
                    double actual = MainScrollViewer.VerticalOffset;
                    // The viewer clamps offsets to its extent, so a large gap usually means the
                    // extent was still short of the target. Example: requested 5000 with extent
                    // 3000 leaves the view at about 3000 and hands off to the retry loop.
                    if (Math.Abs(actual - requested) > 2)
                    {
                        WriteLog($"精确定位未到位: 请求={requested:F1}, 实际={actual:F1}, " +
                                 $"extent={MainScrollViewer.ExtentHeight:F1}，转入重试逼近");
                        _ = TryPrecisePositioningAsync(pageIndex, scrollOffset, generation);
                    }
                    else
                    {
                        _isRestoringPage = false;
                    }
                }), DispatcherPriority.Loaded);
            }
            else
            {
                // 退路：容器尚未构建。
                ScrollToPage(pageIndex);
                _ = TryPrecisePositioningAsync(pageIndex, scrollOffset, generation);
            }
        }
#endif

        /// <summary>
        /// 滚动到页内偏移。
        /// 逐次等待目标页容器实例化，再将其页顶移动到视口顶端以下 scrollOffset 处。
        /// </summary>
#if REPEAT // TryPrecisePositioningAsync(int,double,int): built from MainWindow.PagePositioning.cs
        private async Task TryPrecisePositioningAsync(int pageIndex, double scrollOffset, int generation)
        {
            try
            {
                // The loop makes at most 25 attempts. With the 25 ms wait per attempt plus the
                // scroll steps, it gives up after roughly a second.
                for (int attempt = 0; attempt < 25; attempt++)
                {
                    await Task.Delay(25);
                    // A newer restore request replaces this one. Returning still runs the finally
                    // block, which clears the restore flag.
                    if (generation != _restoreGeneration) return;   // 被更新的恢复请求取代
                    if (MainScrollViewer == null || pageIndex < 0 || pageIndex >= _pages.Count)
                        return;

                    if (PagesContainer?.ItemContainerGenerator.ContainerFromIndex(pageIndex)
                        is FrameworkElement container && container.ActualHeight > 0)
                    {
                        try
                        {
                            // Same fraction rule as the instant path, but scaled by the
                            // container's measured height rather than the panel's index height.
                            double pageInnerPos = scrollOffset > 0 && scrollOffset < 1
                                ? scrollOffset * container.ActualHeight : 0;
                            var pageTop = container.TransformToAncestor(MainScrollViewer)
                                .Transform(new Point(0, 0)).Y;
                            // TransformToAncestor gives the page top relative to the viewport, so
                            // adding the current offset turns it into an absolute scroll target.
                            double targetVo = MainScrollViewer.VerticalOffset + pageTop + pageInnerPos;
                            WriteLog($"Phase2精确定位 (尝试 #{attempt + 1}): 页面 {pageIndex + 1}, " +
                                     $"容器顶={pageTop:F1}, 页内px={pageInnerPos:F1}, 新VO={targetVo:F1}");
                            MainScrollViewer.ScrollToVerticalOffset(targetVo);
                        }
                        catch (InvalidOperationException)
                        {
                            // 视觉关系失效时跳过本次定位
                        }

                        // This short wait gives the last scroll time to apply before the restore
                        // flag is cleared in the finally block.
                        await Task.Delay(50);
                        WriteLog($"页面恢复完成: 目标页 {_restoreTargetPage + 1}");
                        return;
                    }

                    // 容器未实例化时的回退定位。
                    if (TryBringPageIntoView(pageIndex))
                    {
                        WriteLog($"Phase2重试 #{attempt + 1}: 按索引定位页面 {pageIndex + 1}, " +
                                 $"当前VO={MainScrollViewer.VerticalOffset:F1}, extent={MainScrollViewer.ExtentHeight:F1}");
                    }
                    else
                    {
                        // This fallback assumes a 3 px gap between pages, the same constant
                        // ScrollToPage uses. It must stay in step with the panel's spacing or the
                        // estimate drifts by 3 px per page.
                        double plannedOffset = 0;
                        for (int i = 0; i < pageIndex; i++)
                            plannedOffset += _pages[i].PageHeight + 3;
                        // The scroll is issued only when the view is more than 1 px off, so
                        // repeated attempts do not keep re-scrolling while the loop waits for
                        // containers.
                        if (Math.Abs(MainScrollViewer.VerticalOffset - plannedOffset) > 1)
                        {
                            MainScrollViewer.ScrollToVerticalOffset(plannedOffset);
                            WriteLog($"Phase2重试 #{attempt + 1}: 目标VO={plannedOffset:F1}, " +
                                     $"当前VO={MainScrollViewer.VerticalOffset:F1}, extent={MainScrollViewer.ExtentHeight:F1}");
                        }
                        else
                        {
                            WriteLog($"Phase2重试 #{attempt + 1}: 已在目标VO={plannedOffset:F1}, 等容器实例化, extent={MainScrollViewer.ExtentHeight:F1}");
                        }
                    }
                }
                WriteLog("Phase2放弃: 容器未实例化 (尝试 25 次)");

                // 容器未能实例化：仍把目标页写回会话记录。
                if (!string.IsNullOrEmpty(_currentPdfPath))
                {
                    _pageStateManager.UpdateLastPage(_currentPdfPath, pageIndex, scrollOffset);
                }
            }
            finally
            {
                // The restore flag is cleared on every exit path, including the stale-generation
                // return and any exception.
                _isRestoringPage = false;
            }
        }
#endif

        /// <summary>
        /// 解除目标页保持。目标页保持只服务程序发起的打开恢复与明确定位类入口，
        /// 用户的滚动、缩放意图一到即放手。
        /// </summary>
#if REPEAT // ReleaseRestoreTarget(string): built from MainWindow.PagePositioning.cs
        private void ReleaseRestoreTarget(string reason)
        {
            if (_restoreTargetActive)
            {
                _restoreTargetActive = false;
                _restoreTargetPage = -1;
                Logger.Log("[恢复期] 解除目标保持: " + reason);
            }
        }
#endif

        /// <summary>
        /// 滚动到精确的滚动位置值
        /// </summary>
#if REPEAT // ScrollToExactPosition(double): built from MainWindow.PagePositioning.cs
        private void ScrollToExactPosition(double scrollOffset)
        {
            if (MainScrollViewer == null) return;

            WriteLog($"恢复到精确滚动位置: {scrollOffset}");
            MainScrollViewer.ScrollToVerticalOffset(scrollOffset);
        }
#endif

        #endregion
        #region 缩放

        /// <summary>
        /// 按视口宽度计算缩放；适合页面模式下还会同时限制页面高度。
        /// </summary>
#if REPEAT // FitToWidthNow(): built from MainWindow.FitToWidth.cs
        private void FitToWidthNow()
        {
            if (_pages.Count == 0) return;

            var firstPage = _pages[0];
            // At 90° or 270° the page's width and height swap, so the fit uses the visible width.
            bool rot90 = firstPage.Rotation == 90 || firstPage.Rotation == 270;
            double pageWidth = rot90 ? firstPage.BaseLogicalHeight : firstPage.BaseLogicalWidth;
            double pageHeight = rot90 ? firstPage.BaseLogicalWidth : firstPage.BaseLogicalHeight;

            UpdateLayout();
            double viewportWidth;
            if (MainScrollViewer != null)
            {
                // The scrollbar thickness is subtracted so the fitted page does not force a
                // horizontal scrollbar once the vertical one appears.
                viewportWidth = MainScrollViewer.ActualWidth - VerticalScrollBarThickness;
            }
            else
            {
                viewportWidth = this.ActualWidth * 0.8;
            }
            WriteLog($"FitToWidthNow: 基础宽度={pageWidth} (旋转={firstPage.Rotation}°), 可用宽度={viewportWidth}");
            // Widths of 100 px or less are treated as not yet laid out, and the zoom is left
            // unchanged.
            if (pageWidth > 0 && viewportWidth > 100)
            {
                double zoom = viewportWidth / pageWidth;
                if (_fitPage && pageHeight > 0 && MainScrollViewer != null && MainScrollViewer.ActualHeight > 100)
                {
                    // Fit-page mode also limits zoom by height, keeping an 8 px margin. Example: a
                    // 1000 px tall viewport and a 792 pt page allow (1000-8)/792 ≈ 1.25.
                    zoom = Math.Min(zoom, (MainScrollViewer.ActualHeight - 8) / pageHeight);
                }
                // The fitted zoom is clamped to the slider range, since the slider drives the real
                // zoom.
                zoom = Math.Max(ZoomSlider.Minimum, Math.Min(ZoomSlider.Maximum, zoom));
                WriteLog($"设置缩放为: {zoom:F3} ({zoom * 100:F1}%)");
                ZoomSlider.Value = zoom;  // 触发 OnZoomLevelChanged 更新画布缩放
            }
        }
#endif

#if REPEAT // MoveMode_Checked(object,RoutedEventArgs): built from MainWindow.FitToWidth.cs
        private void MoveMode_Checked(object sender, RoutedEventArgs e)
        {
            _isMoveMode = true;
            _isTextSelectionMode = false;
            _isEraserMode = false;
            _isRectMode = false;
            ExitRegionAskTool();
            _lastClickedTool = "Move";
            UpdateInkMode();
        }
#endif

#if REPEAT // IsFitMode: built from MainWindow.FitToWidth.cs
        private bool IsFitMode => _autoFitToWidth || _fitPage;
#endif

#if REPEAT // EnterManualZoom(string): built from MainWindow.FitToWidth.cs
        private void EnterManualZoom(string reason)
        {
            // Manual zoom changes leave fit mode and save that in the settings, so a later resize
            // does not refit over the user's choice.
            if (!IsFitMode) return;
            _autoFitToWidth = false;
            _fitPage = false;
            _settings.AutoFitToWidth = false;
            _settings.FitPage = false;
            WriteLog("退出适应模式 → 固定比例（" + reason + "）");
            UpdateZoomText();
        }
#endif

#if REPEAT // ZoomFitWidth_Click(object,RoutedEventArgs): built from MainWindow.FitToWidth.cs
        private void ZoomFitWidth_Click(object sender, RoutedEventArgs e) => SetFitMode(true, false);
#endif

#if REPEAT // ZoomFitPage_Click(object,RoutedEventArgs): built from MainWindow.FitToWidth.cs
        private void ZoomFitPage_Click(object sender, RoutedEventArgs e) => SetFitMode(false, true);
#endif

#if REPEAT // SetFitMode(bool,bool): built from MainWindow.FitToWidth.cs
        private void SetFitMode(bool fitWidth, bool fitPage)
        {
            _autoFitToWidth = fitWidth;
            _fitPage = fitPage;
            _settings.AutoFitToWidth = fitWidth;
            _settings.FitPage = fitPage;
            WriteLog(fitWidth ? "切换到自动适应窗口宽度模式"
                : fitPage ? "切换到适合页面模式" : "切换到固定缩放模式");
            if (IsFitMode) FitToWidthNow();
            UpdateZoomText();
            SaveSettings();
        }
#endif

#if REPEAT // ZoomPreset_Click(object,RoutedEventArgs): built from MainWindow.FitToWidth.cs
        private void ZoomPreset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                // Tag 是数值字符串：用数值比较，避免 "1" 与 "2.00" 这类字符串等价判错。
                if (mi.Tag is string tag && double.TryParse(
                        tag, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var presetZoom))
                {
                    EnterManualZoom(F("选择预设 {0:P0}", presetZoom));
                    ZoomSlider.Value = Math.Clamp(presetZoom, ZoomSlider.Minimum, ZoomSlider.Maximum);
                }
            }
        }
#endif

#if REPEAT // ZoomPresetButton_Click(object,RoutedEventArgs): built from MainWindow.FitToWidth.cs
        private void ZoomPresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = PlacementMode.Top;
                btn.ContextMenu.IsOpen = true;
            }
        }
#endif

        /// <summary>打开菜单时刷新勾选状态。</summary>
#if REPEAT // ZoomPresetMenu_Opened(object,RoutedEventArgs): built from MainWindow.FitToWidth.cs
        private void ZoomPresetMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (!(sender is ContextMenu menu)) return;
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                if (item == ZoomFitWidthMenuItem)
                {
                    item.IsChecked = _autoFitToWidth;
                }
                else if (item == ZoomFitPageMenuItem)
                {
                    item.IsChecked = _fitPage;
                }
                else if (item.Tag is string tag && double.TryParse(tag,
                             System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out var z))
                {
                    // A preset is checked only in fixed mode and when it is within 0.005 of the
                    // current zoom, so a fitted zoom that lands near a preset does not mark it.
                    item.IsChecked = !IsFitMode && Math.Abs(z - _currentZoom) < 0.005;
                }
            }
        }
#endif

        /// <summary>更新缩放文本显示。</summary>
#if REPEAT // UpdateZoomText(): built from MainWindow.FitToWidth.cs
        private void UpdateZoomText()
        {
            if (ZoomText == null) return;
            ZoomText.Text = _autoFitToWidth ? T("适合宽度")
                : _fitPage ? T("适合页面")
                : $"{(int)Math.Round(_currentZoom * 100)}%";
        }
#endif

#if REPEAT // FitToWidth(): built from MainWindow.FitToWidth.cs
        private void FitToWidth()
        {
            FitToWidthNow();
        }
#endif

#if REPEAT // FitToWidth_Click(object,RoutedEventArgs): built from MainWindow.FitToWidth.cs
        private void FitToWidth_Click(object sender, RoutedEventArgs e)
        {
            FitToWidthNow();
        }
#endif

        #endregion
        #region 工具处理

        private void TextSelectMode_Checked(object sender, RoutedEventArgs e)
        {
            _isTextSelectionMode = true;
            _isMoveMode = false;
            _isEraserMode = false;
            _isRectMode = false;
            ExitRegionAskTool();
            _lastClickedTool = "TextSelect";
            UpdateInkMode();
            UpdateAllTextSelectionLayersHitTest();
        }

#if REPEAT // PenMode_Checked(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
        private void PenMode_Checked(object sender, RoutedEventArgs e)
        {
            _isMoveMode = false;
            _isTextSelectionMode = false;
            _isEraserMode = false;
            _isHighlighter = false;
            _isRectMode = false; // 关闭矩形标记模式
            ExitRegionAskTool();
            _currentColor = _penColor;
            _currentThickness = _penThickness;
            UpdateInkMode();
            UpdateToolColorIndicator(PenMode, _penColor);
            // Checked fires before Click. The flag lets the Click that follows a tool switch only
            // select the tool; a second click on the same tool toggles its options panel.
            if (_lastClickedTool != "Pen")
            {
                // 第一次选中：标记一下，让 Click 事件跳过（只做选中，不打开面板）
                _lastClickedTool = "Pen";
                _justSwitchedTool = true;
                HideAllOptionPanels();
            }
            else
            {
                _justSwitchedTool = false;
            }
        }
#endif

        private void PenMode_Click(object sender, RoutedEventArgs e)
        {
            // This Click is the one paired with the Checked that just switched tools, so it only
            // clears the flag.
            if (_justSwitchedTool)
            {
                // 刚刚触发了 Checked，本次 Click 跳过
                _justSwitchedTool = false;
                return;
            }
            if (_lastClickedTool == "Pen")
            {
                if (PenOptionsPanel.IsOpen)
                {
                    HideAllOptionPanels();
                }
                else
                {
                    HideAllOptionPanels();
                    PenOptionsPanel.IsOpen = true; // 打开后即可点 Gel / Fountain / 颜色 / 大小
                }
            }
        }

#if REPEAT // HighlighterMode_Checked(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
        private void HighlighterMode_Checked(object sender, RoutedEventArgs e)
        {
            _isMoveMode = false;
            _isTextSelectionMode = false;
            _isEraserMode = false;
            _isHighlighter = true;
            _isRectMode = false; // 关闭矩形标记模式
            ExitRegionAskTool();
            _currentColor = _highlighterColor;
            _currentThickness = _highlighterThickness;
            UpdateInkMode();
            UpdateToolColorIndicator(HighlighterMode, _highlighterColor);
            if (_lastClickedTool != "Highlighter")
            {
                _lastClickedTool = "Highlighter";
                _justSwitchedTool = true;
                HideAllOptionPanels();
            }
            else
            {
                _justSwitchedTool = false;
            }
        }
#endif

        private void HighlighterMode_Click(object sender, RoutedEventArgs e)
        {
            if (_justSwitchedTool)
            {
                _justSwitchedTool = false;
                return;
            }
            if (_lastClickedTool == "Highlighter")
            {
                if (HighlighterOptionsPanel.IsOpen)
                {
                    HideAllOptionPanels();
                }
                else
                {
                    HideAllOptionPanels();
                    HighlighterOptionsPanel.IsOpen = true; // 打开后即可点颜色 / 大小
                }
            }
        }

#if REPEAT // RegionAskMode_Checked(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
        private void RegionAskMode_Checked(object sender, RoutedEventArgs e)
        {
            _isMoveMode = false;
            _isTextSelectionMode = false;
            _isEraserMode = false;
            _isRectMode = false;
            _lastClickedTool = "RegionAsk";
            HideAllOptionPanels(); // 关掉其它工具栏的选项弹层
            UpdateInkMode();
            // Inline region selection is left again through ExitRegionAskTool by every other
            // tool's Checked handler.
            EnterRegionSelectMode(inline: true);
        }
#endif

        private void ExitRegionAskTool()
        {
            // Only the inline region mode started from this tool is exited; a region selection
            // started elsewhere is left alone.
            if (_isRegionSelectMode && _regionInline)
                ExitRegionSelectMode();
        }

#if REPEAT // RectMode_Checked(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
        private void RectMode_Checked(object sender, RoutedEventArgs e)
        {
            _isMoveMode = false;
            _isTextSelectionMode = false;
            _isEraserMode = false;
            _isHighlighter = false;
            _isRectMode = true;
            ExitRegionAskTool();
            _currentColor = _rectColor;
            _currentThickness = _rectThickness;
            UpdateInkMode();
            UpdateToolColorIndicator(RectMode, _rectColor);
            if (_lastClickedTool != "Rect")
            {
                // 第一次选中：仅选中，不打开面板
                _lastClickedTool = "Rect";
                _justSwitchedTool = true;
                HideAllOptionPanels();
            }
            else
            {
                _justSwitchedTool = false;
            }
        }
#endif

        private void RectMode_Click(object sender, RoutedEventArgs e)
        {
            if (_justSwitchedTool)
            {
                _justSwitchedTool = false;
                return;
            }
            if (_lastClickedTool == "Rect")
            {
                if (RectOptionsPanel.IsOpen)
                {
                    HideAllOptionPanels();
                }
                else
                {
                    HideAllOptionPanels();
                    RectOptionsPanel.IsOpen = true;
                }
            }
        }

        private void HideAllOptionPanels()
        {
            // Null checks let this run before the XAML popups exist.
            if (PenOptionsPanel != null) PenOptionsPanel.IsOpen = false;
            if (HighlighterOptionsPanel != null) HighlighterOptionsPanel.IsOpen = false;
            if (RectOptionsPanel != null) RectOptionsPanel.IsOpen = false;
        }

#if REPEAT // RectOptionsPanel_Opened(object,EventArgs): built from MainWindow.ToolModes.cs
        private void RectOptionsPanel_Opened(object sender, EventArgs e)
        {
            UpdateRecentColorsPanel(RectRecentColorsPanel, _settings.RectRecentColors, "RectColor", RectColor_Changed);
            UpdateSizePanel(RectSizePanel, new[] { 1.0, 2.0, 4.0, 6.0, 8.0 }, _rectThickness, "RectSize");
        }
#endif

        private void PenOptionsPanel_Opened(object sender, EventArgs e)
        {
            UpdateRecentColorsPanel(PenRecentColorsPanel, _settings.PenRecentColors, "PenColor", PenColor_Changed);
            UpdateSizePanel(PenSizePanel, new[] { 1.0, 2.0, 4.0, 6.0, 8.0 }, _penThickness, "PenSize");
            if (_penUniform) PenGelStyle.IsChecked = true; else PenFountainStyle.IsChecked = true;
            if (_penStraightLineMode) PenStraightMode.IsChecked = true; else PenFreehandMode.IsChecked = true;
        }

        private void HighlighterOptionsPanel_Opened(object sender, EventArgs e)
        {
            UpdateRecentColorsPanel(HighlighterRecentColorsPanel, _settings.HighlighterRecentColors, "HighlighterColor", HighlighterColor_Changed);
            UpdateSizePanel(HighlighterSizePanel, new[] { 12.0, 16.0, 20.0, 24.0, 28.0 }, _highlighterThickness, "HighlighterSize");
            if (_highlighterStraightLineMode) HighlighterStraightMode.IsChecked = true; else HighlighterFreehandMode.IsChecked = true;
        }
        #endregion
    }
}
