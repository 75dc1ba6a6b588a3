using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Input;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using Windows.Data.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Filters;
using System.Threading.Tasks;
using FormsColorDialog = System.Windows.Forms.ColorDialog;
using FormsDialogResult = System.Windows.Forms.DialogResult;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using System.Windows.Threading;
using System.Linq;
using PdfAnnotator.Models;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.Reading;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        #region 全屏与导航逻辑

#if REPEAT // ScrollBarThumb_DragStarted(object,DragStartedEventArgs): built from MainWindow.ScrollAndKeys.cs
        private void ScrollBarThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            _isScrollBarDragging = true;
            PdfPageViewModel.FastPreviewMode = false;
            // While the thumb is being dragged, the visibility check runs every 50 ms so pages
            // near the moving viewport get rendered without waiting for scroll events to settle.
            // The timer is created per drag and dropped on completion.
            _dragThrottleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _dragThrottleTimer.Tick += (_, _) => VisibilityCheck_Tick(null, EventArgs.Empty);
            _dragThrottleTimer.Start();
            WriteLog("进度条开始拖动，启动预渲染节流");
        }
#endif

#if REPEAT // ScrollBarThumb_DragDelta(object,DragDeltaEventArgs): built from MainWindow.ScrollAndKeys.cs
        private void ScrollBarThumb_DragDelta(object sender, DragDeltaEventArgs e) { }
#endif

#if REPEAT // ScrollBarThumb_DragCompleted(object,DragCompletedEventArgs): built from MainWindow.ScrollAndKeys.cs
        private void ScrollBarThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            _isScrollBarDragging = false;
            PdfPageViewModel.FastPreviewMode = false; // 恢复正常渲染
            _dragThrottleTimer?.Stop();
            _dragThrottleTimer = null;
            // One final visibility pass after the timer stops renders the pages where the drag
            // ended, even if the last tick came before the final position.
            VisibilityCheck_Tick(null, EventArgs.Empty); // 触发一次最终渲染
            WriteLog("进度条拖动结束，触发最终渲染");
        }
#endif
        
        /// <summary>
        /// 侧栏目录已移除，无需同步目录选中项。
        /// </summary>
        private void SyncTocSelection() { }

        // =========================================================
        // 窗口/视图尺寸变化：适应模式下在布局稳定后重新适应缩放
        // =========================================================

#if REPEAT // ReadingArea_SizeChanged(object,SizeChangedEventArgs): built from MainWindow.ScrollAndKeys.cs
        private void ReadingArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsFitMode
                || _pdfDocument == null
                || _pages.Count == 0
                || (!e.WidthChanged && !(_fitPage && e.HeightChanged)))
            {
                return;
            }

            // Refitting is queued at Background priority, so it runs after layout has settled with
            // the new size rather than against stale ActualWidth values. Height changes only
            // matter in fit-page mode.
            Dispatcher.InvokeAsync(FitToWidthNow, DispatcherPriority.Background);
        }
#endif

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!this.IsFitMode)
                return;
            if (!e.WidthChanged && !(this._fitPage && e.HeightChanged))
                return;
            if (this._pdfDocument == null || this._pages.Count <= 0)
                return;
            Dispatcher.InvokeAsync((Action)(() => FitToWidthNow()), DispatcherPriority.Background);
        }

        private void ScrollViewer_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (_isMoveMode)
            {
                // 手势缩放：按缩放比例调整缩放滑块
                if (e.DeltaManipulation.Scale.X != 0)
                {
                    double scaleDelta = e.DeltaManipulation.Scale.X;
                    double newZoom = ZoomSlider.Value * scaleDelta;
                    // Gesture zoom outside the slider range is ignored rather than clamped, so a
                    // pinch past the limit leaves the zoom unchanged for that delta.
                    if (newZoom >= ZoomSlider.Minimum && newZoom <= ZoomSlider.Maximum)
                        ZoomSlider.Value = newZoom;

                    e.Handled = true;
                }
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 用户滚动即放弃恢复目标
            ReleaseRestoreTarget(PdfAnnotator.Localization.Loc.T("用户滚轮"));
            // An exact Control match is required here, so Ctrl+Shift+wheel falls through to normal
            // scrolling.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ctrl+滚轮：缩放
                if (e.Delta > 0)
                    ZoomIn_Click(null!, null!);
                else
                    ZoomOut_Click(null!, null!);
                e.Handled = true;
            }
        }

        /// <summary>
        /// AI 提问快捷键 Alt+Q（全局预览按键）。
        /// </summary>
#if REPEAT // MainWindow_PreviewAskAiKey(object,KeyEventArgs): built from MainWindow.ScrollAndKeys.cs
        private void MainWindow_PreviewAskAiKey(object sender, KeyEventArgs e)
        {
            // While Alt is held, WPF reports the key as Key.System and puts the real key in
            // SystemKey, so both have to be checked.
            if (e.Key != Key.System || e.SystemKey != Key.Q ||
                Keyboard.Modifiers != ModifierKeys.Alt)
            {
                return;
            }
            // 管理页打开时不抢快捷键。
            if (PageManager.IsOpen)
            {
                return;
            }

            // The key is marked handled before the actions run, so Alt+Q is consumed even when no
            // action applies.
            e.Handled = true;
            if (TryAskAiFromSelectionShortcut())
            {
                return;
            }
            // 说明按钮可见时优先触发说明，否则切换提问框。
            if (_aiExplainButton?.Visibility == Visibility.Visible)
            {
                AiExplainButton_Click(_aiExplainButton, new RoutedEventArgs());
            }
            else
            {
                AskComposer.ToggleByShortcut();
            }
        }
#endif

        /// <summary>
        /// 调试快捷键是否启用：随详细日志开关。
        /// </summary>
        private static bool DebugShortcutsEnabled => Logger.VerboseEnabled;

#if REPEAT // MainWindow_KeyDown(object,KeyEventArgs): built from MainWindow.ScrollAndKeys.cs
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // 1. 在文本框输入时不触发快捷键
            if (Keyboard.FocusedElement is TextBoxBase)
            {
                return;
            }
            // 管理页有自己的快捷键集合；主窗口快捷键不得抢跑。
            if (PageManager.IsOpen)
            {
                return;
            }
            // 对象编辑中：先让编辑层处理按键。
            if (IsObjectEditActive)
            {
                // The object-edit layer sees keys first, so its own bindings win over the main
                // shortcuts below. Ctrl+V is only handled here when an image was actually pasted.
                if (ObjectEditLayer.HandleKey(e))
                {
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && PasteObjectImage())
                {
                    e.Handled = true;
                    return;
                }
            }

            // 导航键属于用户意图：放弃恢复目标，避免跳回记忆位置。
            if (e.Key is Key.PageDown or Key.PageUp or Key.Down or Key.Up or Key.Home
                or Key.End or Key.Space)
            {
                ReleaseRestoreTarget(PdfAnnotator.Localization.Loc.F("用户按键 {0}", e.Key));
            }
            // ---- 文本选择：Ctrl+C 复制已选取文本 ----
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                var selectedText = _selection.Current?.Text;
                // When nothing is selected, Ctrl+C is not handled and bubbles on.
                if (!string.IsNullOrEmpty(selectedText))
                {
                    CopyTextToClipboard(selectedText);
                    e.Handled = true;
                    return;
                }
            }
            // ---- 编辑：撤销 / 重做 / 旋转 / 缩放 / 搜索 ----
            else if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Undo_Click(null!, null!);
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Y && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Redo_Click(null!, null!);
                e.Handled = true;
                return;
            }
            // Ctrl+R：旋转；Ctrl+Shift+R：向左旋转
            else if (e.Key == Key.R && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    RotateLeft_Click(null!, null!);
                else
                    Rotate_Click(null!, null!);
                e.Handled = true;
                return;
            }
            // 放大 = 小键盘 Add 或 OemPlus（+= 同一键）
            else if (e.Key == Key.OemPlus || e.Key == Key.Add)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ZoomIn_Click(null!, null!);
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ZoomOut_Click(null!, null!);
                    e.Handled = true;
                    return;
                }
            }
            // Ctrl+0：主键盘 0 或小键盘 0 都重置缩放
            else if (e.Key == Key.D0 || e.Key == Key.NumPad0)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ZoomReset_Click(null!, null!);
                    e.Handled = true;
                    return;
                }
            }
            // Ctrl+Shift+O：首页
            else if (e.Key == Key.O && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                ToggleHome();
                e.Handled = true;
                return;
            }
            // Ctrl+O：打开
            else if (e.Key == Key.O && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                OpenPdf_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            // Ctrl+K：命令列表
            else if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ToggleCommandPalette();
                e.Handled = true;
                return;
            }
            // 问号键：快捷键一览
            else if (Shortcuts.IsQuestionKey(e))
            {
                Shortcuts.ShowSheet(this);
                e.Handled = true;
                return;
            }
            // Ctrl+,：设置
            else if (e.Key == Key.OemComma && Keyboard.Modifiers == ModifierKeys.Control)
            {
                OpenSettings(null, null);
                e.Handled = true;
                return;
            }
            // F1：帮助
            else if (e.Key == Key.F1)
            {
                OpenHelp(null);
                e.Handled = true;
                return;
            }
            // Ctrl+P：打印
            else if (e.Key == Key.P && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Print_Click(null, null);
                e.Handled = true;
                return;
            }
            // Ctrl+S：手动保存
            else if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+S is consumed even with no document open, so it never reaches other
                // handlers.
                if (!string.IsNullOrEmpty(_currentPdfPath))
                {
                    SaveAnnotations(true);
                    WriteLog("[快捷键] Ctrl+S 手动保存");
                }
                e.Handled = true;
                return;
            }
            // Ctrl+F：打开搜索面板
            else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (!string.IsNullOrEmpty(_currentPdfPath))
                {
                    OpenSearchPanel();
                }
                e.Handled = true;
                return;
            }
            // F3 / Shift+F3：在搜索命中之间前后跳转
            else if (e.Key == Key.F3)
            {
                bool backwards = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                NavigateSearch(backwards ? -1 : 1);
                e.Handled = true;
                return;
            }
            // Ctrl+L：版面调试层（仅调试快捷键启用时）
            else if (DebugShortcutsEnabled && e.Key == Key.L && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                _ = ToggleLayoutDebugAsync();
                e.Handled = true;
                return;
            }
            // Ctrl+T：表格结构调试层（仅调试快捷键启用时）
            else if (DebugShortcutsEnabled && e.Key == Key.T && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                _ = ToggleTableDebugAsync();
                e.Handled = true;
                return;
            }
            // Ctrl+Shift+E：导出 Markdown
            else if (e.Key == Key.E && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                _ = ExportMarkdownAsync();
                e.Handled = true;
                return;
            }
            // Esc：首页盖住已打开的文档时收起首页
            else if (e.Key == Key.Escape && HomeOpen && HasOpenDocument)
            {
                HideHome();
                e.Handled = true;
                return;
            }
            // Esc 关闭框选模式
            else if (e.Key == Key.Escape && _isRegionSelectMode)
            {
                if (_regionInline)
                {
                    // 先收起说明按钮，再收起提问框，最后回到文本选取模式。
                    if (_aiExplainButton?.Visibility == Visibility.Visible)
                    {
                        HideAiExplainButton(false);
                    }
                    else if (AskComposer.IsOpen && !AskComposer.IsMinimized)
                    {
                        AskComposer.Close();
                    }
                    else
                    {
                        TextSelectMode.IsChecked = true;
                    }
                }
                else
                {
                    ExitRegionSelectMode();
                }
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Escape && _selection.Current != null)// Esc：取消文本选择
            {
                DropTextSelection();
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Escape && !string.IsNullOrEmpty(_searchQuery))
            {
                CloseSearchPanel();
                e.Handled = true;
                return;
            }
            // F11 切换全屏；Esc 退出全屏
            else if (e.Key == Key.F11 || (e.Key == Key.Escape && _isFullscreen))
            {
                ToggleFullscreen();
                e.Handled = true;
                return;
            }
        }
#endif
        
        #endregion

        #region 版面分析调试（Ctrl+L）

        /// <summary>切换版面分析调试层：开启时分析当前页，关闭时清除所有框线。</summary>
#if REPEAT // ToggleLayoutDebugAsync(): built from MainWindow.ScrollAndKeys.cs
        private async Task ToggleLayoutDebugAsync()
        {
            // The flag is flipped first, and every failure path below resets it to false. A failed
            // attempt therefore leaves the overlay off, and the next Ctrl+L tries again instead of
            // clearing.
            _layoutDebugOn = !_layoutDebugOn;
            if (!_layoutDebugOn)
            {
                ClearLayoutDebugCanvases();
                return;
            }
            // 需要版面识别组件：缺失时提示下载
            if (!ModelDownloadWindow.Ensure(this, ModelCatalog.Layout,
                PdfAnnotator.Localization.Loc.T("查看版面分析结果需要版面识别组件。")))
            {
                _layoutDebugOn = false;
                return;
            }
            if (_pdfDocument == null || _pages.Count == 0)
            {
                _layoutDebugOn = false;
                return;
            }
            // If the current page cannot be resolved, the first page is used as the fallback.
            int pageIndex = GetCurrentPageIndexByRealPosition();
            if (pageIndex < 0 || pageIndex >= _pages.Count) pageIndex = 0;
            string filePath = _pdfDocument.FilePath;            // UI 线程捕获路径，供后台专用实例使用

            try
            {
                if (_layoutService == null) _layoutService = new LayoutAnalysisService();
                if (!_layoutService.IsAvailable)
                {
                    _layoutDebugOn = false;
                    ThemedMessageBox.Show(PdfAnnotator.Localization.Loc.T("版面分析引擎加载失败，详见日志。"), PdfAnnotator.Localization.Loc.T("版面分析"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 在后台用专用文档实例渲染，避免与 UI 渲染争用
                var (bmp, pxW, pxH, scale) = await Task.Run(() =>
                {
                    // The dedicated instance is created and disposed on the background thread, so
                    // this render does not contend with the document used for on-screen rendering.
                    // Only the file path, captured earlier on the UI thread, crosses into the
                    // lambda.
                    using var doc = new AppPdfDocument.ThreadLocalDocument(filePath);
                    return doc.RenderForOcr(pageIndex, 2048, 250.0);
                });
                var regions = await _layoutService.AnalyzeAsync(bmp, pxW, pxH, scale);
                Logger.Log($"[Layout] 第 {pageIndex + 1} 页检测到 {regions.Count} 个区域");
                DrawLayoutDebug(pageIndex, regions);
            }
            catch (Exception ex)
            {
                Logger.Log("[Layout] 调试分析失败: " + ex.Message);
                _layoutDebugOn = false;
            }
        }
#endif

        /// <summary>清除所有页面的版面调试框线。</summary>
#if REPEAT // ClearLayoutDebugCanvases(): built from MainWindow.ScrollAndKeys.cs
        private void ClearLayoutDebugCanvases()
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                // Pages whose containers are not realized are skipped. Their canvases are not
                // cleared here.
                if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container) continue;
                var canvas = FindVisualChild<Canvas>(container, "LayoutDebugLayer");
                if (canvas != null)
                {
                    canvas.Children.Clear();
                    canvas.Visibility = Visibility.Collapsed;
                }
            }
        }
#endif

        /// <summary>把版面区域框画在指定页的调试层上。</summary>
#if REPEAT // DrawLayoutDebug(int,List<LayoutRegion>): built from MainWindow.PagePositioning.cs
        private void DrawLayoutDebug(int pageIndex, List<LayoutRegion> regions)
        {
            // Only realized item containers can be drawn on. If the page is virtualized away,
            // nothing is drawn and the debug flag stays on.
            if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(pageIndex) is not FrameworkElement container) return;
            var canvas = FindVisualChild<Canvas>(container, "LayoutDebugLayer");
            if (canvas == null) return;

            // 同步当前缩放，使调试层与页面保持一致
            if (canvas.LayoutTransform is TransformGroup group && group.Children.Count >= 2
                && group.Children[1] is ScaleTransform st)
            {
                st.ScaleX = _currentZoom;
                st.ScaleY = _currentZoom;
            }
            canvas.Children.Clear();
            canvas.Visibility = Visibility.Visible;

            foreach (var r in regions)
            {
                // 区域坐标 × 96/72 换算到调试层坐标
                double x = r.X * (96.0 / 72.0), y = r.Y * (96.0 / 72.0);
                double w = r.W * (96.0 / 72.0), h = r.H * (96.0 / 72.0);
                // Boxes smaller than 2 pixels on either side after conversion are skipped, so
                // degenerate detections leave no visible clutter.
                if (w < 2 || h < 2) continue;
                var col = LayoutCategoryColor(r.Category);

                var rect = new Rectangle
                {
                    Width = w,
                    Height = h,
                    Stroke = new SolidColorBrush(col),
                    StrokeThickness = 1.5,
                    Fill = new SolidColorBrush(Color.FromArgb(28, col.R, col.G, col.B)),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, x);
                Canvas.SetTop(rect, y);
                canvas.Children.Add(rect);

                // 区域标签（类别 + 置信度）：放在框线左上角上方
                var label = new TextBlock
                {
                    Text = $"{LayoutCategoryName(r.Category)} {r.Score:0.00}",
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(col),
                    FontSize = 10,
                    Padding = new Thickness(2, 0, 2, 0),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, x);
                // The label sits 13 pixels above the box, clamped to 0 so boxes at the top edge
                // keep their label inside the canvas.
                Canvas.SetTop(label, Math.Max(0, y - 13));
                canvas.Children.Add(label);
            }
        }
#endif

#if REPEAT // LayoutCategoryColor(LayoutCategory): built from MainWindow.PagePositioning.cs
        private static Color LayoutCategoryColor(LayoutCategory c) => c switch
        {
            LayoutCategory.Title => Color.FromRgb(0xE5, 0x39, 0x35),
            LayoutCategory.PlainText => Color.FromRgb(0x1E, 0x88, 0xE5),
            LayoutCategory.Abandon => Color.FromRgb(0x9E, 0x9E, 0x9E),
            LayoutCategory.Figure => Color.FromRgb(0x43, 0xA0, 0x47),
            LayoutCategory.FigureCaption => Color.FromRgb(0x7C, 0xB3, 0x42),
            LayoutCategory.Table => Color.FromRgb(0x8E, 0x24, 0xAA),
            LayoutCategory.TableCaption => Color.FromRgb(0xAB, 0x47, 0xBC),
            LayoutCategory.TableFootnote => Color.FromRgb(0xCE, 0x93, 0xD8),
            LayoutCategory.IsolateFormula => Color.FromRgb(0xFB, 0x8C, 0x00),
            LayoutCategory.FormulaCaption => Color.FromRgb(0xFF, 0xB3, 0x00),
            _ => Color.FromRgb(0x00, 0x00, 0x00)
        };
#endif

#if REPEAT // LayoutCategoryName(LayoutCategory): built from MainWindow.PagePositioning.cs
        private static string LayoutCategoryName(LayoutCategory c) => c switch
        {
            LayoutCategory.Title => PdfAnnotator.Localization.Loc.T("标题"),
            LayoutCategory.PlainText => PdfAnnotator.Localization.Loc.T("正文"),
            LayoutCategory.Abandon => PdfAnnotator.Localization.Loc.T("页眉脚"),
            LayoutCategory.Figure => PdfAnnotator.Localization.Loc.T("图"),
            LayoutCategory.FigureCaption => PdfAnnotator.Localization.Loc.T("图注"),
            LayoutCategory.Table => PdfAnnotator.Localization.Loc.T("表格"),
            LayoutCategory.TableCaption => PdfAnnotator.Localization.Loc.T("表注"),
            LayoutCategory.TableFootnote => PdfAnnotator.Localization.Loc.T("表脚注"),
            LayoutCategory.IsolateFormula => PdfAnnotator.Localization.Loc.T("公式"),
            LayoutCategory.FormulaCaption => PdfAnnotator.Localization.Loc.T("公式号"),
            _ => PdfAnnotator.Localization.Loc.T("未知")
        };
#endif

        #endregion

        #region 表格结构识别调试（Ctrl+T）

        /// <summary>切换表格结构调试层：识别当前页所有表格区域内的单元格，画框 + 行列号。</summary>
#if REPEAT // ToggleTableDebugAsync(): built from MainWindow.PagePositioning.cs
        private async Task ToggleTableDebugAsync()
        {
            // The table and layout overlays share the LayoutDebugLayer canvas. Turning either one
            // off clears the boxes drawn by both.
            _tableDebugOn = !_tableDebugOn;
            if (!_tableDebugOn)
            {
                ClearLayoutDebugCanvases();   // 同一块调试层，清除共用
                return;
            }
            // 版面识别是表格识别的前置依赖；先装版面，再装本体
            if (!ModelDownloadWindow.Ensure(this, ModelCatalog.Layout,
                PdfAnnotator.Localization.Loc.T("表格识别要先找到页面上的表格区域，需要版面识别组件。")))
            { _tableDebugOn = false; return; }
            if (!ModelDownloadWindow.Ensure(this, ModelCatalog.Table,
                PdfAnnotator.Localization.Loc.T("表格识别需要表格识别组件。")))
            { _tableDebugOn = false; return; }
            if (_pdfDocument == null || _pages.Count == 0)
            {
                _tableDebugOn = false;
                return;
            }
            int pageIndex = GetCurrentPageIndexByRealPosition();
            if (pageIndex < 0 || pageIndex >= _pages.Count) pageIndex = 0;
            string filePath = _pdfDocument.FilePath;            // UI 线程捕获路径，供后台专用实例使用

            try
            {
                if (_layoutService == null) _layoutService = new LayoutAnalysisService();
                if (_tableService == null) _tableService = new TableStructureService();
                if (!_layoutService.IsAvailable || !_tableService.IsAvailable)
                {
                    _tableDebugOn = false;
                    ThemedMessageBox.Show(PdfAnnotator.Localization.Loc.T("版面分析或表格识别引擎加载失败，详见日志。"), PdfAnnotator.Localization.Loc.T("表格识别"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 渲染、版面分析与表格识别全程在后台用专用文档实例完成
                var (tableRects, all, scale) = await Task.Run(async () =>
                {
                    // A private document instance is opened inside the worker so rendering, layout
                    // analysis and table recognition never touch the UI-bound document; it is
                    // disposed when the lambda finishes, after every table on the page has been
                    // recognized.
                    using var doc = new AppPdfDocument.ThreadLocalDocument(filePath);
                    var (bmp, pxW, pxH, sc) = doc.RenderForOcr(pageIndex, 2048, 250.0);
                    // ConfigureAwait(false) keeps the continuation on the pool thread; nothing in
                    // this lambda touches WPF objects, so it does not need the dispatcher.
                    var regions = await _layoutService.AnalyzeAsync(bmp, pxW, pxH, sc).ConfigureAwait(false);
                    var rects = new List<(double, double, double, double)>();
                    var all = new List<TableCell>();
                    foreach (var r in regions)
                    {
                        if (r.Category != LayoutCategory.Table) continue;
                        // Region coordinates are multiplied by the render scale to get pixel
                        // coordinates in the rendered bitmap, because the table service crops from
                        // that bitmap. With a scale of 2.0, a region at X=100 with W=200 becomes a
                        // crop from pixel 200 that is 400 pixels wide.
                        double tx = r.X * sc, ty = r.Y * sc, tw = r.W * sc, th = r.H * sc;
                        rects.Add((tx, ty, tw, th));
                        var cells = await _tableService.RecognizeAsync(bmp, pxW, pxH, tx, ty, tw, th).ConfigureAwait(false);
                        all.AddRange(cells);
                    }
                    return (rects, all, sc);
                });
                Logger.Log($"[Table] 第 {pageIndex + 1} 页：表格区 {tableRects.Count} 个，单元格 {all.Count} 个");
                DrawTableDebug(pageIndex, tableRects, all, scale);
            }
            catch (Exception ex)
            {
                Logger.Log("[Table] 调试识别失败: " + ex.Message);
                _tableDebugOn = false;
            }
        }
#endif
        #endregion
    }
}
