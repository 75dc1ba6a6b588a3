using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;
using System.Windows.Ink;
using PdfAnnotator.DocExport;
using PdfAnnotator.Localization;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
#if REPEAT // ActivateFromExternalRequest(): built from MainWindow.Fields.cs
        public void ActivateFromExternalRequest()
        {
            try
            {
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }

                Show();
                Activate();
                // Setting Topmost on and straight back off raises the window above other
                // applications when Activate alone does not, and leaves it as a normal,
                // non-topmost window.
                Topmost = true;
                Topmost = false;
                Focus();

                WriteLog($"[文件去重] 收到激活请求，切换到阅读界面: {Path.GetFileName(_currentPdfPath)}");
            }
            catch (Exception ex)
            {
                WriteLog($"[文件去重] 处理激活请求失败: {ex.Message}");
            }
        }
#endif
        /// <summary>
        /// 处理命令行参数（支持文件关联）
        /// </summary>
        private void ProcessCommandLineArgs()
        {
            try
            {
                // 获取命令行参数
                var args = Environment.GetCommandLineArgs();
                WriteLog($"命令行参数: {string.Join(" ", args)}");
                
                // 第一个参数是程序路径，第二个参数是文件路径（如果有）
                if (args.Length > 1)
                {
                    // Only the first argument after the program path is considered. The extension
                    // check ignores case.
                    string filePath = args[1];
                    
                    // 检查文件是否存在且是PDF
                    if (File.Exists(filePath) && 
                        Path.GetExtension(filePath).ToLower() == ".pdf")
                    {
                        WriteLog($"通过命令行参数打开PDF: {Path.GetFileName(filePath)}");
                        
                        // 使用Dispatcher确保在UI线程中打开PDF
                        Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                LoadPdf(filePath);
                            }
                            catch (Exception ex)
                            {
                                WriteLog($"命令行打开PDF失败: {ex.Message}");
                                ThemedMessageBox.Show(Loc.F("打开PDF文件失败: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    else
                    {
                        WriteLog($"无效的PDF文件路径: {Path.GetFileName(filePath)}");
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog($"处理命令行参数失败: {ex.Message}");
            }
        }
        /// <summary>
        /// 检查并注册文件关联（已禁用自动注册，避免搞乱默认应用设置）
        /// </summary>
        private void CheckAndRegisterFileAssociation()
        {
            // 已禁用自动文件关联注册，避免影响用户的默认应用设置
            // 用户可以通过命令行参数打开PDF文件，或手动将程序设为默认应用
            WriteLog($"跳过自动文件关联注册");
        }

#if REPEAT // MainWindow_Loaded(object,RoutedEventArgs): built from MainWindow.Fields.cs
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 加载拖拽工具栏位置
            LoadToolbarPosition();
            // 调光功能
            InitToolbarDim();
            // 附注
            InitNotes();
            // 文本框工具
            InitTextBoxes();
            // 操作历史（撤销/重做）
            InitUndoHistory();
            // 编辑对象
            InitObjectEdit();
        }
#endif


#if REPEAT // MergeSplit_Click(object,RoutedEventArgs): built from MainWindow.Fields.cs
        private void MergeSplit_Click(object sender, RoutedEventArgs e)
        {
            // 合并拆分：打开独立的页面管理器（全连续页面预览+真实整理操作）
            EnterPageManager();
        }
#endif

        private void UpdateToolColorIndicators()
        {
            // 自动化：用同一个 helper 刷新三个工具键的指示色
            try
            {
                UpdateToolColorIndicator(PenMode, _penColor);
                UpdateToolColorIndicator(HighlighterMode, _highlighterColor);
                UpdateToolColorIndicator(RectMode, _rectColor);
            }
            catch (Exception ex)
            {
                // UI未初始化时忽略
            }
        }

        // 指示条太淡（对底色对比<1.6，如米白铅笔遇浅底）时，用 ToolbarIconBrush
        // 镶边点亮（图标色自适应对比，深浅底都衬得出）；否则回退无边淡条
        private void OutlineColorBarIfFaint(Border? bar, Color color)
        {
            if (bar == null) return;
            var btnBg = DraggableToolbar.TryFindResource("ToolbarBackgroundBrush") as SolidColorBrush;
            // The background is rebuilt from RGB only, so the contrast is measured against an
            // opaque colour. Below 1.6, the bar gets a border in the icon colour.
            if (btnBg != null &&
                ThemeCatalog.Contrast(color, Color.FromRgb(btnBg.Color.R, btnBg.Color.G, btnBg.Color.B)) < 1.6 &&
                DraggableToolbar.TryFindResource("ToolbarIconBrush") is SolidColorBrush iconBrush)
            {
                // A faint bar grows to 5 high with a 1-pixel border at 55% opacity. The corner
                // radius stays at half the height, keeping it pill-shaped.
                bar.BorderBrush = new SolidColorBrush(iconBrush.Color) { Opacity = 0.55 };
                bar.BorderThickness = new Thickness(1);
                bar.Height = 5; bar.CornerRadius = new CornerRadius(2.5);
            }
            else
            {
                bar.BorderBrush = null; bar.BorderThickness = new Thickness(0);
                bar.Height = 3; bar.CornerRadius = new CornerRadius(1.5);
            }
        }

        private void UpdateToolColorIndicator(RadioButton toolButton, Color color)
        {
            try
            {
                // 强制应用模板以确保模板元素已加载
                toolButton.ApplyTemplate();

                // 获取RadioButton的模板
                var template = toolButton.Template;
                if (template != null)
                {
                    // 在模板中查找颜色指示器
                    var colorIndicator = template.FindName("colorIndicator", toolButton) as System.Windows.Shapes.Ellipse;
                    if (colorIndicator != null)
                    {
                        // 找到后立即更新颜色
                        colorIndicator.Fill = new SolidColorBrush(color);
                        OutlineColorBarIfFaint(template.FindName("colorIndicatorHost", toolButton) as Border, color);
                        // Refreshed here because the grip shows this colour bar when the toolbar
                        // is docked at an edge.
                        UpdateGripTool(); // 靠边时此颜色条就是标签本尊
                        // 不输出日志，避免日志过多
                    }
                    else
                    {
                        // 如果没找到，延迟再试一次
                        Dispatcher.InvokeAsync(() =>
                        {
                            var retryIndicator = template.FindName("colorIndicator", toolButton) as System.Windows.Shapes.Ellipse;
                            if (retryIndicator != null)
                            {
                                retryIndicator.Fill = new SolidColorBrush(color);
                                // 不输出日志，避免日志过多
                            }
                        }, System.Windows.Threading.DispatcherPriority.Render);
                    }
                }
            }
            catch (Exception ex)
            {
                // 静默处理异常，不弹出错误对话框
            }
        }

#if REPEAT // ToggleFileBrowser_Click(object,RoutedEventArgs): built from MainWindow.Fields.cs
        private void ToggleFileBrowser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 使用侧边栏折叠/展开
                if (IsSidebarOpen)
                {
                    // 收起侧边栏
                    SidebarContainer.Visibility = Visibility.Collapsed;
                    FileBrowserSplitter.Visibility = Visibility.Collapsed;
                    // MinWidth has to drop to 0 too, otherwise the column keeps its minimum width
                    // while collapsed. Opening restores both.
                    FileBrowserColumn.Width = new GridLength(0);
                    FileBrowserColumn.MinWidth = 0;
                    UpdateSidebarButtons(false);

                    WriteLog($"文件浏览器已隐藏");
                }
                else
                {
                    // 展开侧边栏
                    SidebarContainer.Visibility = Visibility.Visible;
                    FileBrowserSplitter.Visibility = Visibility.Visible;
                    FileBrowserColumn.Width = new GridLength(SidebarWidth);
                    FileBrowserColumn.MinWidth = SidebarMinWidth;
                    UpdateSidebarButtons(true);

                    WriteLog($"文件浏览器已显示");
                }
                // The sidebar state is persisted through the delayed settings save.
                SaveSettingsDelayed();
            }
            catch (Exception ex)
            {
                WriteLog($"切换文件浏览器失败: {ex.Message}");
            }
        }
#endif


        private void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            MainScrollViewer = sender as ScrollViewer;
            if (MainScrollViewer != null)
            {
                MainScrollViewer.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;
                MainScrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                // 关闭 ScrollViewer 的焦点视觉样式（避免黑框）
                MainScrollViewer.FocusVisualStyle = null;
                // 笔模式悬停让位（只在选了笔时生效，不常驻触发）
                HookPenHover(MainScrollViewer);
                // 监听“真实阅读区”大小变化，用于自动适应宽度
                MainScrollViewer.SizeChanged += ReadingArea_SizeChanged;
                // 监听进度条拖动事件
                MainScrollViewer.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(ScrollBarThumb_DragStarted));
                MainScrollViewer.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(ScrollBarThumb_DragDelta));
                MainScrollViewer.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(ScrollBarThumb_DragCompleted));
                
                WriteLog($"MainScrollViewer 已加载");
                
                if (IsFitMode)
                {
                    WriteLog($"执行自动适应宽度");
                    FitToWidthNow();
                }
                else
                {
                    WriteLog($"使用固定缩放比例（A4 等效）: {_settings.ManualZoomLevel:F2}");
                    // Manual zoom can depend on the saved state of the current document. With no
                    // document open, null is passed.
                    ZoomSlider.Value = ManualZoomForDocument(_currentPdfPath != null ? _pageStateManager.TryGetState(_currentPdfPath) : null);
                }
            }
        }

#if REPEAT // ScrollViewer_ScrollChanged(object,ScrollChangedEventArgs): built from MainWindow.Fields.cs
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            SyncTocSelection();
            // 只处理垂直方向；水平滚动/布局微调(VerticalChange==0)不触发检测
            if (e.VerticalChange == 0d) return;

            Logger.Verbose($"[滚动调试] ScrollChanged 事件: 垂直变化 {e.VerticalChange:F0}, 新位置 {e.VerticalOffset:F0}");

            // 绘制中暂停自动绘制（不影响进度条联动）
            if (!_isDrawing && _currentDrawingCanvas == null)
            {
                // 先更新可见页面列表（保证空白页立即渲染）
                UpdateVisibilityStateOnly();

                // 进度条拖动时由 DragCompleted 统一触发一次，这里跳过
                if (!_isScrollBarDragging)
                {
                    // Stop then Start restarts the interval, so the full visibility check runs
                    // once scrolling pauses rather than on every wheel step.
                    _scrollDebounceTimer?.Stop();
                    _scrollDebounceTimer?.Start();
                }
            }
        }
#endif
        
        // 只更新可见性状态，不触发图片重新加载
        private void UpdateVisibilityStateOnly()
        {
            // With no scroll viewer or no pages there is nothing to measure.
            if (MainScrollViewer == null || _pages.Count == 0) return;
            
            double viewportTop = MainScrollViewer.VerticalOffset;
            double viewportHeight = MainScrollViewer.ViewportHeight;

            // The preload band runs from one viewport above the top edge to two viewports below
            // it. With offset 1000 and viewport 800, pages overlapping 200..2600 count as near.
            double preloadTop = Math.Max(0, viewportTop - viewportHeight);
            double preloadBottom = viewportTop + (viewportHeight * 2);

            var nearPages = new HashSet<int>();
            PageRowLayout rowLayout = CurrentRowLayout();

            // 自顶向下按页高贴合检测，逐页早停
            for (int i = 0; i < _pages.Count; i++)
            {
                double pageTop = rowLayout.Top[i];
                double pageHeight = rowLayout.Height[i];
                if (pageTop + pageHeight > preloadTop && pageTop < preloadBottom)
                {
                    nearPages.Add(i);
                }
                // Early exit relies on row tops never decreasing with page index. Pages sharing a
                // row have equal tops, so the test is strict and stops only once a page starts
                // past the band.
                if (pageTop > preloadBottom) break;
            }
            
            // 更新可见性状态（不触发PropertyChanged，避免重复加载）
            PdfPageViewModel.UpdateVisiblePages(nearPages);
            // Page numbers in the log are 1-based.
            Logger.Log($"[可见性优化] 立即更新可见页面列表: [{string.Join(", ", nearPages.Select(p => p + 1))}]");
        }
        
        private void ScrollDebounce_Tick(object? sender, EventArgs e)
        {
            _scrollDebounceTimer?.Stop();
            Logger.Verbose("[滚动调试] 防抖定时器触发，执行可见性检测");
            VisibilityCheck_Tick(null, EventArgs.Empty);
        }
        
        // 进度条拖动事件处理
        private void ScrollBarThumb_DragStarted(object? sender, DragStartedEventArgs e)
        {
            _isScrollBarDragging = true;
            PdfPageViewModel.FastPreviewMode = false; // 禁用快速预览
            // 启动节流定时器（每50ms触发一次，不等拖完）
            _dragThrottleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _dragThrottleTimer.Tick += (_, _) => VisibilityCheck_Tick(null, EventArgs.Empty);
            _dragThrottleTimer.Start();
            WriteLog("进度条开始拖动，启动预渲染节流");
        }

        private void ScrollBarThumb_DragDelta(object? sender, DragDeltaEventArgs e)
        {
            // 拖动过程中由节流定时器触发可见性检测，这里无需额外处理
        }

        private void ScrollBarThumb_DragCompleted(object? sender, DragCompletedEventArgs e)
        {
            _isScrollBarDragging = false;
            PdfPageViewModel.FastPreviewMode = false; // 关闭粗略模式
            _dragThrottleTimer?.Stop();
            _dragThrottleTimer = null;
            // Scroll changes skip the debounce while dragging, so this single check renders the
            // final position.
            VisibilityCheck_Tick(null, EventArgs.Empty); // 最终精确渲染
            WriteLog("进度条拖动结束，触发最终渲染");
        }


#if REPEAT // SyncTocSelection(): built from MainWindow.ViewInput.cs
        private void SyncTocSelection() { }
#endif


        // 当真实阅读区大小变化时，根据当前模式重新计算缩放。
        // 普通手动缩放/页面管理入口会改变 ScrollViewer 可用宽度，也需要重新触发虚拟化化虚拟列表。
        private void ReadingArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_pdfDocument == null || _pages.Count == 0)
                return;

            if (!IsFitMode)
            {
                // In manual zoom, only a width change with the learning panel on, or with a zoom
                // saved before it opened, needs the panel zoom recomputed. Everything else keeps
                // the current zoom.
                if (e.WidthChanged && (_isLearningPanelOn || _zoomBeforePanel.HasValue))
                    Dispatcher.InvokeAsync(UpdatePanelZoom, DispatcherPriority.Background);
                return;
            }

            // 只在宽度或高度真正变化时重算，避免一些无关布局抖动导致循环
            if (!e.WidthChanged && !(_fitPage && e.HeightChanged))
                return;

            // Deferred to Background priority so the new size is laid out before the fit is
            // computed.
            Dispatcher.InvokeAsync(() =>
            {
                FitToWidthNow();
            }, DispatcherPriority.Background);
        }

        // 窗口大小变化：仅在自动适应宽度模式下，重新计算缩放比例
#if REPEAT // MainWindow_SizeChanged(object,SizeChangedEventArgs): built from MainWindow.ViewInput.cs
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsFitMode)
            {
                // 只在宽度或高度真正变化时重算，避免无关布局抖动导致循环
                if (e.WidthChanged || (_fitPage && e.HeightChanged))
                {
                    if (_pdfDocument != null && _pages.Count > 0)
                    {
                        Dispatcher.InvokeAsync(() =>
                        {
                            FitToWidthNow();
                        }, DispatcherPriority.Background);
                    }
                }
            }
        }
#endif

        // 触控缩放（已禁用，鼠标触控板会误触发）
#if REPEAT // ScrollViewer_ManipulationDelta(object,ManipulationDeltaEventArgs): built from MainWindow.ViewInput.cs
        private void ScrollViewer_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            double scale = e.DeltaManipulation.Scale.X;
            // A zero scale, or one within 0.001 of 1, is ignored so tiny gestures do not nudge the
            // zoom. The result is clamped to the slider range.
            if (scale > 0 && Math.Abs(scale - 1.0) > 0.001)
            {
                ZoomSlider.Value = Math.Clamp(ZoomSlider.Value * scale, ZoomSlider.Minimum, ZoomSlider.Maximum);
                e.Handled = true;
            }
        }
#endif

        // 鼠标滚轮缩放
#if REPEAT // ScrollViewer_PreviewMouseWheel(object,MouseWheelEventArgs): built from MainWindow.ViewInput.cs
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 用户自己滚轮：恢复动作失效
            ReleaseRestoreTarget(Loc.T("用户滚轮"));

            // Ctrl + 滚轮 = 缩放
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // A zero delta falls to zoom out.
                if (e.Delta > 0)
                {
                    ZoomIn_Click(null, null);
                }
                else
                {
                    ZoomOut_Click(null, null);
                }
                e.Handled = true;
            }
        }
#endif

        private void MainWindow_PreviewAskAiKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // With Alt held, Q arrives as Key.System with the real key in SystemKey. The modifiers
            // must be exactly Alt, so Ctrl+Alt+Q is ignored.
            if (e.Key != System.Windows.Input.Key.System || e.SystemKey != System.Windows.Input.Key.Q ||
                System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Alt)
                return;
            // While the page manager is open, Alt+Q is left unhandled.
            if (PageManager.IsOpen) return;
            // Marked handled before the protection check, so a blocked Alt+Q is still swallowed
            // and not passed on.
            e.Handled = true;
            if (BlockIfProtected()) return;
            // A selection-based ask wins, then a visible explain button, and only then is the
            // composer toggled.
            if (TryAskAiFromSelectionShortcut()) return;
            if (_aiExplainButton is { Visibility: Visibility.Visible })
                AiExplainButton_Click(_aiExplainButton, new RoutedEventArgs());
            else AskComposer.ToggleByShortcut();
        }

#if REPEAT // DebugShortcutsEnabled: built from MainWindow.ViewInput.cs
        private static bool DebugShortcutsEnabled => Logger.VerboseEnabled;
#endif

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // 如果焦点在文本输入框或可编辑文本框上，不处理快捷键（让TextBox正常工作）
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)
            {
                // 文本框有焦点时，不处理快捷键，让TextBox正常工作
                return;
            }
            // The page manager keeps its own keys while open.
            if (PageManager.IsOpen) return; // 页面整理打开期间不抢主窗口快捷键
            if (IsObjectEditActive)
            {
                // Object editing gets the first chance at every key. Ctrl+V goes to image paste
                // only when that paste succeeds.
                if (PdfAnnotator.ObjectEdit.ObjectEditLayer.HandleKey(e))
                {
                    e.Handled = true;
                    return;
                }
                if (e.Key == System.Windows.Input.Key.V && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
                    && PasteObjectImage())
                {
                    e.Handled = true;
                    return;
                }
            }
            switch (e.Key)
            {
                // Navigation keys only cancel the pending position restore. They are not marked
                // handled, so normal scrolling still happens.
                case System.Windows.Input.Key.PageDown:
                case System.Windows.Input.Key.PageUp:
                case System.Windows.Input.Key.Down:
                case System.Windows.Input.Key.Up:
                case System.Windows.Input.Key.Home:
                case System.Windows.Input.Key.End:
                case System.Windows.Input.Key.Space:
                    ReleaseRestoreTarget(Loc.F("用户按键 {0}", e.Key));
                    break;
            }
            // Ctrl+C 复制选中文本
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                string? txt = _selection.Current?.Text;
                if (!string.IsNullOrEmpty(txt))
                {
                    CopyTextToClipboard(txt);
                    e.Handled = true;
                }
            }
            // Ctrl+Z/Y 撤销/重做（标记类；非文本框时）
            else if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Undo_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Y && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Redo_Click(null, null);
                e.Handled = true;
            }
            // Ctrl+R/R 旋转（R / Shift+R=左）
            else if (e.Key == Key.R && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+Shift+R rotates left; plain Ctrl+R rotates right.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    RotateLeft_Click(null, null);
                else
                    Rotate_Click(null, null);
                e.Handled = true;
            }
            // Ctrl+加号 或 Ctrl+小键盘加号：放大
            else if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ZoomIn_Click(null, null);
                    e.Handled = true;
                }
            }
            // Ctrl+减号 或 Ctrl+小键盘减号：缩小
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ZoomOut_Click(null, null);
                    e.Handled = true;
                }
            }
            // Ctrl+0：重置缩放（仅非文本输入时）
            else if (e.Key == Key.D0 || e.Key == Key.NumPad0)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ZoomReset_Click(null, null);
                    e.Handled = true;
                }
            }
            // Ctrl+Shift+O：阅读首页；Ctrl+O：打开文件
            else if (e.Key == Key.O && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                ToggleHome();
                e.Handled = true;
            }
            else if (e.Key == Key.O && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                OpenPdf_Click(this, new System.Windows.RoutedEventArgs());
                e.Handled = true;
            }
            // Ctrl+K：命令面板
            else if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ToggleCommandPalette();
                e.Handled = true;
            }
            else if (Shortcuts.IsQuestionKey(e))
            {
                Shortcuts.ShowSheet(this);
                e.Handled = true;
            }
            // Ctrl+逗号：设置
            else if (e.Key == Key.OemComma && Keyboard.Modifiers == ModifierKeys.Control)
            {
                OpenSettings(null, null);
                e.Handled = true;
            }
            // F1：帮助（免责+外链中心）
            else if (e.Key == Key.F1)
            {
                OpenHelp(null);
                e.Handled = true;
            }
            else if (e.Key == Key.P && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Print_Click(null, null);
                e.Handled = true;
            }
            // Ctrl+S：手动保存批注
            else if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // The key is consumed even with no document open.
                if (!string.IsNullOrEmpty(_currentPdfPath))
                {
                    SaveMarksCommand();
                    WriteLog("[快捷键] Ctrl+S 手动保存");
                }
                e.Handled = true;
            }
            // Ctrl+F：搜索（F3 / Shift+F3 下/上一条）
            else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (!string.IsNullOrEmpty(_currentPdfPath))
                {
                    OpenSearchPanel();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.F3)
            {
                bool back = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                NavigateSearch(back ? -1 : +1);
                e.Handled = true;
            }
            // Ctrl+L：文本块版面分析调试层（仅详细日志开启时可用）
            else if (DebugShortcutsEnabled && e.Key == Key.L && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ToggleLayoutDebugAsync();
                e.Handled = true;
            }
            // Ctrl+T：表格识别调试层（同上）
            else if (DebugShortcutsEnabled && e.Key == Key.T && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ToggleTableDebugAsync();
                e.Handled = true;
            }
            // Ctrl+Shift+E：导出当前文档为 Markdown
            else if (e.Key == Key.E && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                ExportDocumentAsync(DocExportFormat.Markdown);
                e.Handled = true;
            }
            // Esc：首页打开中收起
            else if (e.Key == Key.Escape && HomeOpen && HasOpenDocument)
            {
                HideHome();
                e.Handled = true;
            }
            // Esc：区域阅读模式（显隐切换）Esc 收起 / 消失后再按 Esc 重开
            else if (e.Key == Key.Escape && _isRegionSelectMode)
            {
                // In inline region mode, Esc first hides the explain button, then closes a
                // floating composer. Once nothing is showing, it rechecks text selection to reopen
                // the region.
                if (_regionInline)
                {
                    if (_aiExplainButton is { Visibility: Visibility.Visible })
                        HideAiExplainButton();
                    else if (AskComposer.IsOpen && !AskComposer.IsMinimized && !AskComposer.IsDocked)
                        AskComposer.Close();
                    else
                        TextSelectMode.IsChecked = true; // 再按→重开选区+手风琴
                }
                else ExitRegionSelectMode();
                e.Handled = true;
            }
            // Esc：退出 文字选择/字典/批注 状态（先放下选区，选区为空时回到浏览）
            else if (e.Key == Key.Escape && _selection.Current != null)
            {
                DropTextSelection();
                e.Handled = true;
            }
            // Esc：关闭查找
            else if (e.Key == Key.Escape && !string.IsNullOrEmpty(_searchQuery))
            {
                CloseSearchPanel();
                e.Handled = true;
            }
            // F11 / Esc：全屏切换
            else if (e.Key == Key.F11 || (e.Key == Key.Escape && _isFullscreen))
            {
                ToggleFullscreen();
                e.Handled = true;
            }
        }
        private async System.Threading.Tasks.Task ToggleLayoutDebugAsync()
        {
            // The flag flips first and is reset on every failure path, so the next press tries
            // again instead of clearing.
            _layoutDebugOn = !_layoutDebugOn;
            if (!_layoutDebugOn) { ClearLayoutDebugCanvases(); return; }
            if (!PdfAnnotator.Models.ModelDownloadWindow.Ensure(this, PdfAnnotator.Models.ModelCatalog.Layout, Loc.T("查看版面分析结果需要版面识别组件。"), null)) { _layoutDebugOn = false; return; }
            if (_pdfDocument == null || _pages.Count == 0) { _layoutDebugOn = false; return; }
            int pageIndex = GetCurrentPageIndexByRealPosition();
            // Falls back to the first page when the current position gives no valid index.
            if (pageIndex < 0 || pageIndex >= _pages.Count) pageIndex = 0;
            // The path is read on the UI thread. The worker opens its own document from it and
            // disposes it after rendering.
            string path = _pdfDocument.FilePath;
            try
            {
                if (_layoutService == null) _layoutService = new LayoutAnalysisService();
                if (!_layoutService.IsAvailable)
                { _layoutDebugOn = false; ThemedMessageBox.Show(Loc.T("版面分析引擎加载失败，详见日志。"), Loc.T("版面分析"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                var (rgb, w, h, scale) = await Task.Run(() =>
                {
                    using var doc = new AppPdfDocument.ThreadLocalDocument(path);
                    return doc.RenderForOcr(pageIndex, 2048, 250d);
                });
                // The render scale goes to the analyser along with the pixels, so regions can be
                // related back to the page.
                var regions = await _layoutService.AnalyzeAsync(rgb, w, h, scale);
                Logger.Log($"[Layout] 第 {pageIndex + 1} 页检测到 {regions.Count} 个区域");
                DrawLayoutDebug(pageIndex, regions);
            }
            catch (Exception ex) { Logger.Log("[Layout] 调试分析失败: " + ex.Message); _layoutDebugOn = false; }
        }

        private void ClearLayoutDebugCanvases()
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                // Pages with no generated container have no overlay to clear and are skipped.
                if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement ic) continue;
                var c = this.FindVisualChild<Canvas>(ic, "LayoutDebugLayer");
                if (c != null) { c.Children.Clear(); c.Visibility = Visibility.Collapsed; }
            }
        }
    }
}
