using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Windows.Threading;
using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;
using PdfAnnotator.Licensing;
using PdfSharp.Pdf;
using Rect = System.Windows.Rect; // 显式声明依赖类型的成员使用从属库中的类型
using Size = System.Windows.Size; // 显式声明依赖类型的成员使用从属库中的类型

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        private void LoadSettings()
        {
            _settings = SettingsManager.Instance;
            _isDarkTheme = _settings.Theme == "Dark";
            ThemeManager.Instance.IsDarkTheme = _isDarkTheme;
            UpdateToolbarThemeIcon();
            _autoFitToWidth = _settings.AutoFitToWidth;
            // Fit page and auto fit to width exclude each other; when both are stored, width
            // fitting wins.
            _fitPage = _settings.FitPage && !_autoFitToWidth;
            WriteLog($"加载缩放设置: 自动适应={_autoFitToWidth}, 适合页面={_fitPage}, 手动缩放={_settings.ManualZoomLevel:F2}");
            RestoreFileBrowserState();

            // Color.ToString in SaveSettings writes the #AARRGGBB form that is parsed back here.
            _penColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_settings.PenColor);
            _penThickness = _settings.PenThickness;
            _penUniform = _settings.PenUniform;
            _penDirectInk = _settings.PenDirectInk;

            _highlighterColor = ParseHighlighterColor(_settings.HighlighterColor);
            _highlighterThickness = _settings.HighlighterThickness;

            _rectColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_settings.RectColor);
            _rectThickness = _settings.RectThickness;

            _shapeKind = NormalizeShapeKind(_settings.ShapeKind);
            ApplyShapeKindIcon();

            _penStraightLineMode = _settings.PenStraightLineMode;
            _highlighterStraightLineMode = _settings.HighlighterStraightLineMode;
            WriteLog($"加载绘制模式: 笔={(_penUniform ? "签字笔" : "钢笔")}/{(_penStraightLineMode ? "直线" : "自由")}, 荧光笔={(_highlighterStraightLineMode ? "直线" : "自由")}");

            // The pen's colour and thickness start as the active drawing values.
            _currentColor = _penColor;
            _currentThickness = _penThickness;
            SelectStartupTool();
        }
        /// <summary>启动默认工具。新建窗口要调同一份默认(切换到标注后底色会留上一张已渲染的空白页)</summary>
#if REPEAT // SelectStartupTool(): built from MainWindow.PageInputAndClose.cs
        private void SelectStartupTool()
        {
            // 异步发出：同步写会因 TextSelectMode_Checked 里 DataContext 还在（控件在创建 IVM 之前生成）而空引用；延后执行则 CurrentTool 落在 viewmodel 上
            Dispatcher.InvokeAsync(() => TextSelectMode.IsChecked = true,
                DispatcherPriority.Loaded);
        }
#endif
        /// <summary>
        /// 恢复文件浏览器的显示状态
        /// 设置文件浏览器可见性
        /// </summary>
        private void RestoreFileBrowserState()
        {
            // 设置文件浏览器可见性
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    WriteLog($"开始恢复文件浏览器状态: {_settings.IsFileBrowserVisible}");

                    if (_settings.IsFileBrowserVisible)
                    {
                        SidebarContainer.Visibility = Visibility.Visible;
                        FileBrowserSplitter.Visibility = Visibility.Visible;
                        FileBrowserColumn.Width = new GridLength(SidebarWidth);
                        FileBrowserColumn.MinWidth = SidebarMinWidth;
                        UpdateSidebarButtons(true);
                    }
                    else
                    {
                        SidebarContainer.Visibility = Visibility.Collapsed;
                        FileBrowserSplitter.Visibility = Visibility.Collapsed;
                        FileBrowserColumn.Width = new GridLength(0);
                        FileBrowserColumn.MinWidth = 0;
                        UpdateSidebarButtons(false);
                    }

                    WriteLog($"恢复文件浏览器状态完成: {_settings.IsFileBrowserVisible}");
                }
                catch (Exception ex)
                {
                    WriteLog($"恢复文件浏览器状态失败: {ex.Message}");
                    // 恢复失败时使用默认值
                    SidebarContainer.Visibility = Visibility.Visible;
                    FileBrowserSplitter.Visibility = Visibility.Visible;
                }
            }, DispatcherPriority.Loaded); // 使用 Loaded 优先级，等界面加载后再更新
        }

        private void SaveSettings()
        {
            _settings.PenColor = _penColor.ToString();
            _settings.PenThickness = _penThickness;
            _settings.HighlighterColor = _highlighterColor.ToString();
            _settings.HighlighterThickness = _highlighterThickness;
            _settings.RectColor = _rectColor.ToString();
            _settings.RectThickness = _rectThickness;
            _settings.ShapeKind = _shapeKind;
            _settings.AutoFitToWidth = _autoFitToWidth;
            _settings.FitPage = _fitPage;
                        // In a fit mode the stored manual zoom is left as it was, so leaving fit
                        // mode can return to it.
                        if (!IsFitMode) _settings.ManualZoomLevel = CurrentZoomAsA4;
            // Without the sidebar control, the stored visibility is kept unchanged.
            if (SidebarContainer != null)
            {
                _settings.IsFileBrowserVisible = IsSidebarOpen;
            }

            WriteLog($"保存缩放设置: 自动适应={_autoFitToWidth}, 手动缩放={_settings.ManualZoomLevel:F2}");
            WriteLog($"保存文件浏览器状态: {_settings.IsFileBrowserVisible}");

            SaveToolbarPosition();

            SettingsManager.Save();
        }


        // 延迟保存 — 2秒内连续调用只执行最后一次
        private void SaveSettingsDelayed()
        {
            // Stop then Start restarts the interval, so only the last call in a burst saves. Calls
            // made before the timer exists save nothing.
            if (_settingsSaveTimer != null)
            {
                _settingsSaveTimer.Stop();
                _settingsSaveTimer.Start();
            }
        }

        private void SettingsSaveTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped so that one burst leads to one save.
            _settingsSaveTimer?.Stop();
            SaveSettings();
        }
        private void SaveToolbarPosition()
        {
            if (DraggableToolbar != null && ToolbarStackPanel != null)
            {
                // Canvas.GetLeft and GetTop return NaN when never set, and that is stored as is.
                _settings.ToolbarLeft = Canvas.GetLeft(DraggableToolbar);
                _settings.ToolbarTop = Canvas.GetTop(DraggableToolbar);
                // Anything other than horizontal is stored as "Vertical". On load, any other
                // string gives a horizontal toolbar.
                _settings.ToolbarOrientation = ToolbarStackPanel.Orientation == Orientation.Horizontal ? "Horizontal" : "Vertical";
            }
        }

        private void LoadToolbarPosition()
        {
            if (DraggableToolbar != null && ToolbarStackPanel != null)
            {
                Canvas.SetLeft(DraggableToolbar, _settings.ToolbarLeft);
                Canvas.SetTop(DraggableToolbar, _settings.ToolbarTop);
                ApplyToolbarOrientation(_settings.ToolbarOrientation == "Vertical");
            }

            InitToolbarLayout();

            // 工具条画布尺寸变化时重新摆放工具条
            ToolbarCanvas.SizeChanged += (_, __) => FitToolbar();
            // This first fit runs now, because SizeChanged fires only when the size later changes.
            FitToolbar();
        }

        #region 缩放控件事件


        // 下一个更大的档位（点击放大按钮调用，不直接改值避免回调循环）
        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // ZoomLadder is read as ascending, so FirstOrDefault gives the smallest level above
            // the current zoom. The 0.005 margin lets a zoom sitting on a level, give or take
            // float noise, step to the next one. With levels 1.0 and 1.25 and the zoom at 1.0, the
            // threshold is 1.005 and 1.25 is picked. With no level above, the slider maximum is
            // used.
            double next = ZoomLadder.FirstOrDefault(z => z > _currentZoom + 0.005,
                ZoomSlider.Maximum);
            // The mode switch runs before the slider moves. ZoomSlider_ValueChanged, raised by the
            // assignment below, then branches on IsFitMode with the switch already applied.
            EnterManualZoom(Loc.T("放大"));
            // A ladder level or fallback above the slider maximum is clamped to it.
            ZoomSlider.Value = Math.Min(next, ZoomSlider.Maximum);
        }

        // 下一个更小的档位
        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // This mirrors zoom in: LastOrDefault gives the largest level below zoom minus 0.005,
            // or the slider minimum when none is lower.
            double next = ZoomLadder.LastOrDefault(z => z < _currentZoom - 0.005,
                ZoomSlider.Minimum);
            EnterManualZoom(Loc.T("缩小"));
            ZoomSlider.Value = Math.Max(next, ZoomSlider.Minimum);
        }

        // 重置为100%
        private void ZoomReset_Click(object sender, RoutedEventArgs e)
        {
            EnterManualZoom(Loc.T("重置 100%"));
            ZoomSlider.Value = 1.0;
        }

        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _currentZoom = e.NewValue;
            UpdateZoomText();   // 文本随进度条实时变，不绑 Value（拖拽时稍后统一重排）
            // While _settingPanelZoom is set, the new zoom resizes pages but is neither stored in
            // settings nor recorded per document.
            if (!_settingPanelZoom)
            {
                if (IsFitMode)
                {
                    _zoomBeforePanel = default; // 适应模式下手动调进度条视为放弃退出前缩放
                }
                else
                {
                    // Settings keep the zoom relative to A4, but the per-document page state
                    // receives the raw slider value.
                    _zoomBeforePanel = default;
                    _settings.ManualZoomLevel = CurrentZoomAsA4;   // 用户手动缩放，记住当前视觉「倍数」（相对 A4）
                    if (_pdfDocument != null && !string.IsNullOrEmpty(_currentPdfPath))
                    {
                        _pageStateManager.UpdateZoom(_currentPdfPath, _currentZoom);
                    }
                    SaveSettingsDelayed();
                }
            }

            foreach (var page in _pages)
            {
                // 竖向/横向切换时，交换逻辑宽高
                if (page.Rotation == 90 || page.Rotation == 270)
                {
                    page.PageWidth = page.BaseLogicalHeight * _currentZoom;
                    page.PageHeight = page.BaseLogicalWidth * _currentZoom;
                }
                else
                {
                    page.PageWidth = page.BaseLogicalWidth * _currentZoom;
                    page.PageHeight = page.BaseLogicalHeight * _currentZoom;
                }
                page.CurrentZoomLevel = _currentZoom;
            }

            // 把新尺寸传给页面面板，让它按新尺寸重新测量
            GetPagesPanel()?.InvalidateMeasure();

            UpdateInkCanvasTransform();

            RedrawSearchLayers(null);
        }

        #endregion

        // 把消息送进 debug.log
        private void WriteLog(string message)
        {
            // Logging failures are swallowed, so writing a log line never throws into the caller.
            try { Logger.Log(message); } catch { }
        }
        #region 笔刷设置

        private void UpdateInkCanvasScale()
        {
            foreach (var page in _pages)
            {
                var inkCanvas = FindInkCanvas(page);
                if (inkCanvas == null) continue;

                double thickness = _isHighlighter ? _highlighterThickness : _currentThickness;
                double normalizedScale = GetPageInkScale(page);
                double newThickness = thickness * normalizedScale;
                inkCanvas.DefaultDrawingAttributes.Width = newThickness;
                inkCanvas.DefaultDrawingAttributes.Height = newThickness;
            }
        }

        private void UpdateInkCanvasTransform()
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                // This is null for pages whose container has not been generated; those pages are
                // skipped.
                var container = PagesContainer.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (container == null) continue;

                var inkCanvas = this.FindVisualChild<InkCanvas>(container);
                if (inkCanvas != null)
                {
                    // The scale is expected as the second child of the transform group. A layer
                    // whose transform does not have that shape keeps its old scale.
                    if (inkCanvas.LayoutTransform is TransformGroup inkTransformGroup && inkTransformGroup.Children.Count >= 2)
                    {
                        if (inkTransformGroup.Children[1] is ScaleTransform inkScaleTransform)
                        {
                            inkScaleTransform.ScaleX = _currentZoom;
                            inkScaleTransform.ScaleY = _currentZoom;
                        }
                    }

                    // The default stroke width follows the active tool's thickness times the
                    // page's ink scale, so new strokes match the zoom.
                    double thickness = _isHighlighter ? _highlighterThickness : _currentThickness;
                    double normalizedScale = GetPageInkScale(inkCanvas);
                    double newThickness = thickness * normalizedScale;
                    inkCanvas.DefaultDrawingAttributes.Width = newThickness;
                    inkCanvas.DefaultDrawingAttributes.Height = newThickness;
                }

                if (this.FindVisualChild<Canvas>(container, "TranslationLayer")?.LayoutTransform is TransformGroup translationTransform &&
                    translationTransform.Children.Count >= 2)
                {
                    if (translationTransform.Children[1] is ScaleTransform translationScale)
                    {
                        translationScale.ScaleX = _currentZoom;
                        translationScale.ScaleY = _currentZoom;
                    }
                }

                if (this.FindVisualChild<Canvas>(container, "LayoutDebugLayer")?.LayoutTransform is TransformGroup layoutTransform &&
                    layoutTransform.Children.Count >= 2)
                {
                    if (layoutTransform.Children[1] is ScaleTransform layoutScale)
                    {
                        layoutScale.ScaleX = _currentZoom;
                        layoutScale.ScaleY = _currentZoom;
                    }
                }
            }
        }
        #endregion

        #region 文件管理

        private void SaveRecentFile(string filePath)
        {
            if (_settings.RecentFiles == null)
                _settings.RecentFiles = new List<string>();

            // Removing before inserting moves a path already in the list to the front instead of
            // duplicating it. The list stays newest first and is cut to 20 entries.
            _settings.RecentFiles.Remove(filePath);
            _settings.RecentFiles.Insert(0, filePath);

            if (_settings.RecentFiles.Count > 20)
                _settings.RecentFiles = _settings.RecentFiles.Take(20).ToList();

            _settings.Save();
        }

        private void Rotate_Click(object sender, RoutedEventArgs e)
        {
            if (BlockIfProtected()) return;

            var currentPage = GetCurrentPageViewModel();
            if (currentPage == null)
            {
                // 没有打开文档时没有当前页，直接忽略
                WriteLog("旋转: 没有当前页面（没打开文件），忽略");
                return;
            }

            try
            {
                WriteLog($"========== 开始旋转页面 {currentPage.PageNumber + 1} ==========");
                WriteLog($"旋转前角度: {currentPage.Rotation}°");
                // Without a built ink layer the rotation is not applied at all.
                if (GetCurrentInkCanvas() == null)
                {
                    WriteLog("旋转: 当前页的绘图层还没建好，忽略");
                    return;
                }

                // Rotation stays within 0–359: 270 + 90 wraps to 0.
                SetPageDisplayRotation(currentPage, (currentPage.Rotation + 90) % 360);

                NotifyIfRotationDisplayOnly();

                WriteLog($"========== 页面 {currentPage.PageNumber + 1} 旋转完成 ==========");
            }
            catch (Exception ex)
            {
                WriteLog($"旋转页面失败: {ex.Message}\n{ex.StackTrace}");
                Toast.Show(Loc.T("本页转换失败，请重试"), ToastKind.Warning);
            }
        }

        private void RotateLeft_Click(object sender, RoutedEventArgs e)
        {
            if (BlockIfProtected()) return;

            var currentPage = GetCurrentPageViewModel();
            if (currentPage == null)
            {
                WriteLog("旋转: 没有当前页面（没打开文件），忽略");
                return;
            }

            try
            {
                WriteLog($"========== 开始逆时针旋转页面 {currentPage.PageNumber + 1} ==========");
                WriteLog($"旋转前角度: {currentPage.Rotation}°");
                if (GetCurrentInkCanvas() == null)
                {
                    WriteLog("旋转: 当前页的绘图层还没建好，忽略");
                    return;
                }

                // Adding 360 keeps the result non-negative, because C# % takes the sign of the
                // dividend: 0 becomes 270.
                SetPageDisplayRotation(currentPage, (currentPage.Rotation - 90 + 360) % 360);

                NotifyIfRotationDisplayOnly();

                WriteLog($"========== 页面 {currentPage.PageNumber + 1} 逆时针旋转完成 ==========");
            }
            catch (Exception ex)
            {
                WriteLog($"逆时针旋转页面失败: {ex.Message}\n{ex.StackTrace}");
                Toast.Show(Loc.T("本页转换失败，请重试"), ToastKind.Warning);
            }
        }


        #endregion

        #region 导出标注

        /// <summary>
        /// 目标文件已存在且被占用时无法覆盖，提示用户关掉占用再导出。
        /// </summary>
        /// <param name="outputPath">即将写入的文件路径</param>
        /// <returns>true=可以导出(文件不存在或可写)；false=文件被占用，已提示用户</returns>
#if REPEAT // EnsureOutputWritable(string): built from MainWindow.PageInputAndClose.cs
        private bool EnsureOutputWritable(string outputPath)
        {
            // A missing file counts as writable, and no further check is made.
            if (!File.Exists(outputPath)) return true;
            try
            {
                // Opening for write with FileShare.None fails if another process holds the file.
                // FileMode.Open does not truncate, so the existing file is left unchanged.
                using (new FileStream(outputPath, FileMode.Open, FileAccess.Write, FileShare.None)) { }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                WriteLog($"导出目标文件不可覆盖: {Path.GetFileName(outputPath)} - {e.Message}");
                ThemedMessageBox.Show(
                    Loc.F("同名文件正被其他程序占用，无法覆盖：\n{0}\n\n请先关闭它再导出。", outputPath),
                    Loc.T("导出失败"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
#endif

        private void ExportEditablePdf_Click(object sender, RoutedEventArgs e)
        {
            if (BlockIfProtected()) return;
            // Pending text box input is committed before the document check, so it happens even
            // when the export is then refused.
            TextBoxLayer.CommitAll();   // 先提交未完成的文本框输入
            if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
            {
                ToastNeedDocument();
                return;
            }

            string outputPath = MarkedPdfExport.GetOutputPath(_currentPdfPath, "_.pdf");
            if (!EnsureOutputWritable(outputPath)) return;

            try
            {
                WriteLog("========== 开始导出可编辑标注PDF ==========");
                WriteLog($"源文件: {Path.GetFileName(_currentPdfPath)}");
                WriteLog($"目标文件: {Path.GetFileName(outputPath)}");

                // The exporter gets its own list of the current page view models.
                var exporter = new PdfAnnotationExporter(_currentPdfPath, _pages.ToList(), (msg) => WriteLog(msg));
                exporter.Outline = GetCustomOutlineForExport();   // 手动编辑过的目录原封不动带出
                exporter.ExportToEditablePdf(outputPath);

                WriteLog("可编辑标注PDF导出成功！");

                Toast.Grouped("export",
                    Loc.F("已导出「{0}」", Path.GetFileName(outputPath)),
                    Path.GetFileName(outputPath),
                    n => Loc.F("已导出 {0} 个文件", n),
                    ToastKind.Success, Loc.T("打开文件夹"),
                    () => {
                        // /select opens Explorer with the file highlighted. The path is quoted for
                        // spaces, and any launch failure is ignored.
                        try { Process.Start("explorer.exe", "/select,\"" + outputPath + "\""); }
                        catch { }
                    });
            }
            catch (Exception ex)
            {
                WriteLog($"导出可编辑标注PDF失败: {ex.Message}");
                WriteLog($"堆栈跟踪: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    WriteLog($"内部异常: {ex.InnerException.Message}");
                }
                ThemedMessageBox.Show(
                    Loc.F("导出失败：{0}\n\n详细信息已记录到 debug.log 文件中。", ex.Message),
                    Loc.T("错误"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        // 工具菜单「导出矢量打平 PDF」。
        private void ExportVectorFlattenedPdf_Click(object sender, RoutedEventArgs e)
        {
            if (BlockIfProtected()) return;

            if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
            {
                ToastNeedDocument();
                return;
            }

            string outputPath = MarkedPdfExport.GetOutputPath(_currentPdfPath, MarkedPdfExport.VectorSuffix);
            if (!EnsureOutputWritable(outputPath)) return;

            try
            {
                WriteLog("========== 开始导出矢量打平PDF ==========");
                WriteLog($"源文件: {Path.GetFileName(_currentPdfPath)}");
                WriteLog($"目标文件: {Path.GetFileName(outputPath)}");

                var exporter = new PdfAnnotationExporter(_currentPdfPath, _pages.ToList(), (msg) => WriteLog(msg));
                exporter.Outline = GetCustomOutlineForExport();   // 手动编辑过的目录原封不动带出
                exporter.ExportToFlattenedVectorPdf(outputPath);
                WriteLog("矢量打平PDF导出成功！");

                Toast.Grouped("export",
                    Loc.F("已导出「{0}」", Path.GetFileName(outputPath)),
                    Path.GetFileName(outputPath),
                    n => Loc.F("已导出 {0} 个文件", n),
                    ToastKind.Success, Loc.T("打开文件夹"),
                    () => {
                        try { Process.Start("explorer.exe", "/select,\"" + outputPath + "\""); }
                        catch { }
                    });
            }
            catch (Exception ex)
            {
                WriteLog($"导出矢量打平PDF失败: {ex.Message}");
                WriteLog($"堆栈跟踪: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    WriteLog($"内部异常: {ex.InnerException.Message}");
                }
                ThemedMessageBox.Show(
                    Loc.F("导出失败：{0}\n\n详细信息已记录到 debug.log 文件中。", ex.Message),
                    Loc.T("错误"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #region 分享菜单

        private void Share_Click(object sender, RoutedEventArgs e)
        {
            if (BlockIfProtected()) return;
            if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
            {
                ToastNeedDocument();
                return;
            }
            ExportEditablePdf_Click(sender, e); // 导出可编辑标注PDF
        }

        private void ShareMenu_Opened(object sender, RoutedEventArgs e)
        {
            // 导出菜单项随导出/打开状态启停
            ExportMarkedTreeMenuItem.IsEnabled = !_batchExporting && !string.IsNullOrEmpty(_currentPdfPath)
                                                 && _pdfDocument != null && _annotationDb != null;
            ExportMarkedFolderCopyMenuItem.IsEnabled = !_batchExporting && _annotationDb != null;
            // 别的导出进行中就灰掉
            ExportWordMenuItem.IsEnabled = ExportMarkdownMenuItem.IsEnabled
                = !_exporting && _pdfDocument != null;
        }
        #endregion

        #region 带标记的 文件夹副本

        /// <summary>
        /// 把当前文档的未落库标注与目录快照下来,供批量导出使用: 当前文档要用它而不是磁盘里可能
        /// 还没落库或已编辑未保存的老版本, 让批量结果对得上"现在看到的标注"
        /// </summary>
        private (string path, List<IAnnotatedPage> pages, IReadOnlyList<PdfOutlineNode> outline) SnapshotCurrentForBatch()
        {
            // With no open document, all three parts are null.
            if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
                return (null, null, null);
            // The save comes first so that files read back from the database match the window. If
            // it fails, the failure is only logged and the in-memory snapshot is still used for
            // the current file.
            try { SaveAnnotationsToDatabase(false, false); }   // 先落库, 之后两条路读库也读到最新
            catch (Exception e) { WriteLog("批量导出前保存标注失败: " + e.Message); }
            // Strokes and outline are cloned, so edits made in the window while the copy runs on a
            // worker thread do not change what the worker reads.
            var pages = _pages.Select(vm => (IAnnotatedPage)new AnnotatedPageData(
                vm.Strokes.Clone(), vm.Rotation, vm.BaseLogicalWidth, vm.BaseLogicalHeight)).ToList();
            var outline = GetCustomOutlineForExport();
            var cloneOutline = outline != null ? PdfOutlineNode.CloneTree(outline) : null;
            return (_currentPdfPath, pages, cloneOutline);
        }


        /// <summary>
        /// 「导出带标记的文件夹副本」菜单: 选一个文件夹, 复制出「目标\&lt;文件夹名&gt;」,
        /// 其中每个有标记的 PDF 替换为带标记版。没有上级文件夹(根目录)时提示用户
        /// </summary>
        private async void ExportMarkedFolderCopy_Click(object sender, RoutedEventArgs e)
        {
            // _batchExporting stops a second folder copy from starting while one is running.
            if (_batchExporting || _annotationDb == null) return;
            if (!Entitlements.Require("export_marked", this)) return;   // 未激活(免费档)不可用
            string current = string.IsNullOrEmpty(_currentPdfPath) ? null : Path.GetDirectoryName(_currentPdfPath);
            var picker = new OpenFolderDialog
            {
                Title = Loc.T("选择要复制的文件夹"),
                InitialDirectory = current ?? "",
            };
            if (picker.ShowDialog(this) != true) return;
            string sourceDir = picker.FolderName;
            string targetDir = MarkedFolderCopier.GetTargetDir(sourceDir);
            // A null target means the chosen folder has no parent folder, so there is nowhere to
            // put the copy beside it.
            if (targetDir == null)
            {
                ThemedMessageBox.Show(this,
                    Loc.T("此位置没有上级文件夹，无法创建副本。请选择子文件夹。"),
                    Loc.T("导出带标记的文件夹副本"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string confirm = Loc.F("将复制整个文件夹，其中有标记的 PDF 替换为带标记的版本：\n{0}\n\n副本位置：\n{1}", sourceDir, targetDir);
            if (Directory.Exists(targetDir))
                confirm += "\n\n" + Loc.T("副本文件夹已存在，其中的同名文件将被覆盖。");
            if (ThemedMessageBox.Show(this, confirm,
                    Loc.T("导出带标记的文件夹副本"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The snapshot is taken on the UI thread before the worker starts, because it reads
            // _pages and the open document.
            var (currentPath, currentPages, currentOutline) = SnapshotCurrentForBatch();
            var db = _annotationDb;   // 本窗口
            _batchExporting = true;
            // 可取消的进度提示，取消后停在当前文件之后(已完成的不撤销)
            var progress = Toast.Progress(Loc.T("正在导出带标记的文件夹副本"), true);
            try
            {
                WriteLog($"========== 开始导出带标记的文件夹副本: {sourceDir} → {targetDir} ==========");
                var copier = new MarkedFolderCopier(db, m => WriteLog(m));
                var result = await Task.Run(() => copier.Copy(sourceDir, currentPath, currentPages,
                    currentOutline, progress.Report, progress.Token));
                // This closes the progress toast before the result dialog opens. The finally block
                // disposes it again on every path, including exceptions.
                progress.Dispose();

                var msg = new StringBuilder();
                // After a cancel, files already copied stay in the target folder.
                if (result.Canceled)
                    msg.AppendLine(Loc.T("已取消，其余文件未复制。"));
                msg.AppendLine(Loc.F("文件：{0} 个", result.Files));
                msg.AppendLine(Loc.F("其中带标记的 PDF：{0} 个", result.Marked));
                if (result.Failed.Count > 0)
                {
                    msg.AppendLine(Loc.F("失败：{0} 个", result.Failed.Count));
                    // At most ten failures are listed in the dialog. The rest are only mentioned.
                    foreach (var (file, why) in result.Failed.Take(10))
                        msg.AppendLine($"  {Path.GetFileName(file)}：{why}");
                    if (result.Failed.Count > 10)
                        msg.AppendLine(Loc.T("  其余见 debug.log"));
                }
                msg.AppendLine();
                msg.Append(Loc.T("是否打开副本文件夹？"));
                if (ThemedMessageBox.Show(this, msg.ToString(),
                        result.Canceled ? Loc.T("已取消") : Loc.T("文件夹副本已导出"),
                        MessageBoxButton.YesNo,
                        result.Failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information)
                    == MessageBoxResult.Yes)
                {
                    try { Process.Start("explorer.exe", "\"" + result.TargetDir + "\""); }
                    catch (Exception ex) { WriteLog($"打开目录失败: {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                WriteLog($"导出文件夹副本失败: {ex.Message}\n{ex.StackTrace}");
                ThemedMessageBox.Show(this,
                    Loc.F("导出文件夹副本失败：{0}", ex.Message),
                    Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                progress.Dispose();
                // The flag is cleared in finally, so the export menu items turn back on after a
                // failure too.
                _batchExporting = false;
            }
        }

        #endregion

        #endregion
    }
}
