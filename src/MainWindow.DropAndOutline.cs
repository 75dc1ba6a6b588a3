using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Documents;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfAnnotator.Reading;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        // 收缩恒为圆；展开取设计令牌的悬浮胶囊大角（悬浮块>菜单块）；
        // 方向切换与吸附重排都经 ApplyToolbarOrientation 取同一值，不在异处再定义。
#if REPEAT // ToolbarCornerRadius: built from MainWindow.PdfExport.cs
        private static double ToolbarCornerRadius => DesignTokens.RadiusFloating.TopLeft;
#endif

        /// <summary>指针是否落在 grip（拖拽手柄）上，四周各留 2px 缓冲。</summary>
#if REPEAT // IsPointOverGrip(MouseButtonEventArgs): built from MainWindow.PdfExport.cs
        private bool IsPointOverGrip(MouseButtonEventArgs e)
        {
            // Returns false before the template parts exist, so an early press is treated as off
            // the grip.
            if (GripIcon == null) return false;
            var p = e.GetPosition(GripIcon);
            // 左/上方放 2px 缓冲：toolbar Grid 根 Margin=4，Canvas.Left 又被夹到 ≥0，
            // 画面最左/最上处实测落在 grip 边线外 ~0.97px
            return p.X >= -2 && p.Y >= -2
                && p.X <= GripIcon.ActualWidth + 2 && p.Y <= GripIcon.ActualHeight + 2;
        }
#endif
        
#if REPEAT // Toolbar_MouseMove(object,MouseEventArgs): built from MainWindow.PdfExport.cs
        private void Toolbar_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingToolbar) return;
            
            var border = sender as Border;
            if (border == null) return;
            
            Point mousePos = e.GetPosition(this);
            // The start point moves to the current position on every move, so delta is per event.
            // The drag distance is therefore the path length, not the straight-line offset.
            Vector delta = mousePos - _toolbarDragStartPoint;
            
            // 移动工具栏
            double left = Canvas.GetLeft(border) + delta.X;
            double top = Canvas.GetTop(border) + delta.Y;
            
            // 获取工具栏和父容器的尺寸
            double toolbarWidth = border.ActualWidth;
            double toolbarHeight = border.ActualHeight;
            double parentWidth = ToolbarCanvas.ActualWidth;
            double parentHeight = ToolbarCanvas.ActualHeight;
            
            // 限制在父容器范围内
            left = Math.Max(0, Math.Min(left, parentWidth - toolbarWidth));
            top = Math.Max(0, Math.Min(top, parentHeight - toolbarHeight));
            
            Canvas.SetLeft(border, left);
            Canvas.SetTop(border, top);
            
            // 累计拖拽距离
            _toolbarDragDistance += delta.Length;
            
            _toolbarDragStartPoint = mousePos;
            e.Handled = true;
        }
#endif
        
#if REPEAT // Toolbar_MouseLeftButtonUp(object,MouseButtonEventArgs): built from MainWindow.PdfExport.cs
        private void Toolbar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingToolbar) return;

            var border = sender as Border;
            if (border == null) return;

            _isDraggingToolbar = false;
            border.ReleaseMouseCapture();
            
            // 点击（按下或拖动距离很小）：本次按下落在 grip 上或工具栏已收缩时触发收缩／展开
            if (_toolbarDragDistance < 4 && (_toolbarPressOnGrip || _toolbarCollapsed))
            {
                ToggleToolbarCollapse();
            }
            else
            {
                // 根据位置判断方向
                double left = Canvas.GetLeft(border);
                UpdateToolbarOrientation(left);
                // 拖拽后自动记住「用户摆过工具栏」——之后（行首悬浮等场合的）重排一律
                // 保持工具栏原位，不再覆盖。
                if (_toolbarDragDistance >= 4)
                    _settings.ToolbarUserPlaced = true;
                SaveToolbarPosition();
                _settings.Save();
                // Runs after the orientation change, so the size it measures is for the final
                // layout.
                FitToolbar(); // 拖拽结束后重量
            }
            
            e.Handled = true;
        }
#endif
        
        // 实际改变工具栏方向
#if REPEAT // UpdateToolbarOrientation(double): built from MainWindow.PdfExport.cs
        private void UpdateToolbarOrientation(double toolbarLeft)
        {
            if (ToolbarStackPanel == null || _toolbarCollapsed) return;
            
            // 防止频繁切换（200ms内不重复切换）
            var now = DateTime.Now;
            // Orientation changes are throttled to one per 200 ms, so a toolbar dragged along the
            // threshold line does not flip back and forth on every mouse-up.
            if ((now - _lastOrientationChange).TotalMilliseconds < OrientationChangeDebounceMs) return;
            
            bool currentVertical = ToolbarStackPanel.Orientation == System.Windows.Controls.Orientation.Vertical;
            
            // 获取工具栏宽度（根据当前方向）
            double toolbarWidth = currentVertical ? 50 : 450;
            
            double toolbarCenterX = toolbarLeft;
            double rightEdge = ToolbarCanvas.ActualWidth - (toolbarLeft + toolbarWidth);
            
            // 检查是否靠近边缘
            bool nearEdge = toolbarCenterX < EdgeThreshold || rightEdge < EdgeThreshold;
            
            // 只有需要改变方向时才调整
            if (nearEdge != currentVertical)
            {
                ApplyToolbarOrientation(nearEdge);
                _lastOrientationChange = now;
            }
        }
#endif
        
        // 应用工具栏方向
#if REPEAT // ApplyToolbarOrientation(bool): built from MainWindow.PdfExport.cs
        private void ApplyToolbarOrientation(bool vertical)
        {
            if (ToolbarStackPanel == null || DraggableToolbar == null) return;
            
            ToolbarStackPanel.Orientation = vertical ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal;
            if (ToolbarItemsPanel != null)
                ToolbarItemsPanel.Orientation = vertical ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal;
            DraggableToolbar.CornerRadius = new CornerRadius(ToolbarCornerRadius);
            // The padding swaps axes with the orientation: 8 along the main axis and 3 across it.
            DraggableToolbar.Padding = vertical ? new Thickness(3, 8, 3, 8) : new Thickness(8, 3, 8, 3);
            // 适配工具栏背景：分隔线反转（横向竖线，纵向横线）
            if (ToolbarItemsPanel != null)
            {
                var sepStyle = ToolbarStackPanel.TryFindResource("ToolbarSeparatorStyle") as System.Windows.Style;
                foreach (var rect in ToolbarItemsPanel.Children.OfType<System.Windows.Shapes.Rectangle>())
                {
                    // Separators are recognised by the named element or by the shared style. Other
                    // rectangles in the panel keep their size.
                    if (rect == ToolbarSeparator || (sepStyle != null && rect.Style == sepStyle))
                    {
                        // Separators cross the bar: 1x20 when horizontal and 20x1 when vertical,
                        // with the 4px margin moved to the main axis.
                        rect.Width = vertical ? 20.0 : 1.0;
                        rect.Height = vertical ? 1.0 : 20.0;
                        rect.Margin = vertical ? new Thickness(0, 4, 0, 4) : new Thickness(4, 0, 4, 0);
                    }
                }
            }
            
            // 更新GripIcon方向
            if (GripIcon != null)
            {
                // The grip glyph is rotated a quarter turn so its lines stay perpendicular to the
                // drag axis. LayoutTransform is used so the rotated size takes part in layout.
                GripIcon.LayoutTransform = vertical
                    ? new RotateTransform(-90)
                    : null;
            }
        }
#endif

#if REPEAT // ToggleToolbarCollapse(): built from MainWindow.PanelEvents.cs
        private void ToggleToolbarCollapse()
        {
            if (DraggableToolbar == null || ToolbarItemsPanel == null) return;

            var ease = DesignTokens.EaseOut;
            var dur = DesignTokens.MotionSlow;

            if (!_toolbarCollapsed)
            {
                _toolbarCollapsed = true;
                // The expanded size is captured before any animation starts, so expanding can
                // animate back to it. Collapsing again mid-expand overwrites it with the partly
                // grown size.
                _toolbarExpandedWidth = DraggableToolbar.ActualWidth;
                _toolbarExpandedHeight = DraggableToolbar.ActualHeight;
                
                var opacityAnim = new DoubleAnimation(1, 0, DesignTokens.MotionFast);
                opacityAnim.Completed += (_, _) =>
                {
                    // Hiding is guarded by the flag because the user may have expanded again
                    // before the fade finished. Without the check the panel would vanish while
                    // expanded.
                    if (_toolbarCollapsed) ToolbarItemsPanel.Visibility = Visibility.Collapsed;
                };
                ToolbarItemsPanel.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
                
                // 22 is half of a collapsed size of 44, which gives a circle. If
                // ToolbarCollapsedSize changes, this radius must change too.
                DraggableToolbar.CornerRadius = new CornerRadius(22);
                
                DraggableToolbar.BeginAnimation(FrameworkElement.WidthProperty, 
                    new DoubleAnimation(_toolbarExpandedWidth, ToolbarCollapsedSize, dur) { EasingFunction = ease });
                DraggableToolbar.BeginAnimation(FrameworkElement.HeightProperty, 
                    new DoubleAnimation(_toolbarExpandedHeight, ToolbarCollapsedSize, dur) { EasingFunction = ease });
            }
            else
            {
                _toolbarCollapsed = false;
                DraggableToolbar.CornerRadius = new CornerRadius(ToolbarCornerRadius);
                
                var widthAnim = new DoubleAnimation(ToolbarCollapsedSize, _toolbarExpandedWidth, dur) { EasingFunction = ease };
                var heightAnim = new DoubleAnimation(ToolbarCollapsedSize, _toolbarExpandedHeight, dur) { EasingFunction = ease };
                // Only the height animation's completion does the cleanup, because width and
                // height share one duration and finish together.
                heightAnim.Completed += (_, _) =>
                {
                    // 用户在动画中途收起时，不展开也不抢走他已拖到的尺寸
                    if (_toolbarCollapsed) return;
                    // Clearing the animations releases their hold on Width and Height. Setting NaN
                    // then returns the toolbar to auto size, so content added later can resize it.
                    DraggableToolbar.BeginAnimation(FrameworkElement.WidthProperty, null);
                    DraggableToolbar.BeginAnimation(FrameworkElement.HeightProperty, null);
                    DraggableToolbar.Width = double.NaN;
                    DraggableToolbar.Height = double.NaN;
                    // 展开后完整尺寸落定即重算吸附（仅 fit-gate）
                    FitToolbar();
                };
                DraggableToolbar.BeginAnimation(FrameworkElement.WidthProperty, widthAnim);
                DraggableToolbar.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);
                
                // The panel must be visible before its fade-in starts. The fade waits a third of
                // the resize duration so the items do not draw into a still-small shell.
                ToolbarItemsPanel.Visibility = Visibility.Visible;
                ToolbarItemsPanel.BeginAnimation(UIElement.OpacityProperty, 
                    new DoubleAnimation(0, 1, DesignTokens.MotionBase) { BeginTime = dur.TimeSpan / 3 });
            }
            // Called on both branches after the flag has changed, so listeners see the new state.
            OnToolbarCollapsedChanged();
        }
#endif

#if REPEAT // ThemeToggleButton_Click(object,RoutedEventArgs): built from MainWindow.PanelEvents.cs
        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleThemeManually();
        }
#endif

        // 根据当前主题更新工具栏按钮图标，并给按钮挂提示
#if REPEAT // UpdateToolbarThemeIcon(): built from MainWindow.PanelEvents.cs
        public void UpdateToolbarThemeIcon()
        {
            if (ThemeToggleButton == null) return;
            bool dark = SettingsManager.Instance.Theme == "Dark";
            // 亮色模式下显示夜间图标，暗色模式下显示白天图标
            var icon = TryFindResource(dark ? "DayModeIcon" : "NightModeIcon");
            if (icon != null) ThemeToggleButton.Tag = icon;

            ScreenTip.SetTitle(ThemeToggleButton, dark ? Localization.Loc.T("切换到白天模式") : Localization.Loc.T("切换到夜间模式"));
            // The tip text appears only for the automatic modes. For any other mode it is null, so
            // only the title shows.
            ScreenTip.SetText(ThemeToggleButton, ThemeAuto.ModeOf(SettingsManager.Instance) switch
            {
                "Sun" => Localization.Loc.T("现在跟随日出日落，点这里临时切换到下一次日出 / 日落。"),
                "System" => Localization.Loc.T("现在跟随系统，点这里临时切换，到系统主题再变时恢复。"),
                _ => null,
            });
        }
#endif

        // 更新所有PDF页面的反色效果
#if REPEAT // UpdateAllPdfInvertEffects(): built from MainWindow.PanelEvents.cs
        public void UpdateAllPdfInvertEffects()
        {
            try
            {
                // The dark flag is read from settings first and pushed to ThemeManager before the
                // pages redraw, because each page picks its inversion from the current theme.
                _isDarkTheme = SettingsManager.Instance.Theme == "Dark";
                ThemeManager.Instance.IsDarkTheme = _isDarkTheme;
                WriteLog($"主题变化，更新PDF反色效果: {(_isDarkTheme ? "暗色" : "亮色")}");

                // A failure on one page is logged and stops the remaining pages. The pages already
                // refreshed keep the new theme.
                foreach (var page in _pages)
                {
                    page.RefreshImageForTheme();
                }
            }
            catch (Exception ex)
            {
                WriteLog($"更新PDF反色效果失败: {ex.Message}");
            }
        }
#endif
        
#if REPEAT // MainWindow_DragEnter(object,DragEventArgs): built from MainWindow.PanelEvents.cs
        private void MainWindow_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file decides the cursor effect. The extension check is
                // case-insensitive, so ".PDF" is accepted too.
                if (files.Length > 0 && Path.GetExtension(files[0]).ToLower() == ".pdf")
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
#endif

#if REPEAT // MainWindow_DragOver(object,DragEventArgs): built from MainWindow.PanelEvents.cs
        private void MainWindow_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0 && Path.GetExtension(files[0]).ToLower() == ".pdf")
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
#endif

        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // With several files dropped, only the first is opened. The rest are ignored
                // without notice.
                if (files.Length > 0)
                {
                    var filePath = files[0];
                    if (Path.GetExtension(filePath).ToLower() == ".pdf")
                    {
                        try
                        {
                            LoadPdf(filePath);
                            WriteLog($"通过拖拽打开PDF文件: {Path.GetFileName(filePath)}");
                        }
                        catch (Exception ex)
                        {
                            string errorMsg = Localization.Loc.T("打开PDF文件失败: ") + ex.Message;
                            // The troubleshooting steps are added only when the message points to
                            // a failure to load the native renderer library.
                            if (ex.Message.Contains("pdfium.dll") || ex.Message.Contains("Unable to load"))
                            {
                                errorMsg += Localization.Loc.T("\n\n解决方案：\n") +
                                           Localization.Loc.T("1. 确保 pdfium.dll 存在于程序目录\n") +
                                           Localization.Loc.T("2. 重新安装 OrchidNote\n") +
                                           Localization.Loc.T("3. 检查防病毒软件是否阻止了文件");
                            }
                            ThemedMessageBox.Show(errorMsg, Localization.Loc.T("PDF打开失败"), MessageBoxButton.OK, MessageBoxImage.Error);
                            WriteLog($"拖拽打开PDF失败: {ex.Message}");
                        }
                    }
                    else
                    {
                        Toast.Warning(Localization.Loc.T("只能拖入 PDF 文件"));
                    }
                }
            }
            e.Handled = true;
        }

#if REPEAT // FileBrowserPanel_FileOpened(object,string): built from MainWindow.PanelEvents.cs
        private void FileBrowserPanel_FileOpened(object sender, string filePath)
        {
            // The file must exist and end in .pdf, compared case-insensitively. Anything else is
            // ignored without a message.
            if (File.Exists(filePath) && filePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                LoadPdf(filePath);
            }
        }
#endif

        // ===== 侧边栏支持 =====
#if REPEAT // SidebarTab_Checked(object,RoutedEventArgs): built from MainWindow.PanelEvents.cs
        private void SidebarTab_Checked(object sender, RoutedEventArgs e)
        {
            // 三个 header tab 收 Checked：文件 / 大纲 / 搜索；同一时刻只有一块内容可见
            if (FileBrowserPanel == null || DocumentOutlinePanel == null || SearchResultsPanel == null) return;

            var outlineChecked = SidebarOutlineTab.IsChecked == true;
            var searchChecked = SidebarSearchTab.IsChecked == true;
            // The file browser is the fallback tab, shown whenever neither outline nor search is
            // checked.
            FileBrowserPanel.Visibility = (!outlineChecked && !searchChecked) ? Visibility.Visible : Visibility.Collapsed;
            DocumentOutlinePanel.Visibility = outlineChecked ? Visibility.Visible : Visibility.Collapsed;
            SearchResultsPanel.Visibility = searchChecked ? Visibility.Visible : Visibility.Collapsed;

            // 大纲 tab 打开时同步当前页，避免切过去暗处再高亮错位
            if (outlineChecked)
                DocumentOutlinePanel.SyncCurrentPage(Math.Max(0, _cachedPageIndex));
            else if (searchChecked)
            {
                SearchResultsPanel.SyncCurrent(_searchCurrentIndex);
                SearchResultsPanel.FocusInput();
            }
        }
#endif

        // 搜索栏：回车重跑或跳下一条 / 点行跳转 / 翻页 / × 收搜索
#if REPEAT // SearchResultsPanel_SearchRequested(object,string): built from MainWindow.PanelEvents.cs
        private void SearchResultsPanel_SearchRequested(object sender, string query)
        {
            // Ordinal comparison means a change only in letter case starts a new search instead of
            // moving to the next match.
            if (!string.Equals(query, _searchQuery, StringComparison.Ordinal))
                StartSearch(query, false);
            else
                NavigateSearch(+1);
        }
#endif

#if REPEAT // SearchResultsPanel_ResultActivated(object,int): built from MainWindow.PanelEvents.cs
        private void SearchResultsPanel_ResultActivated(object sender, int index) => GoToSearchMatch(index);
#endif

#if REPEAT // SearchResultsPanel_SearchCleared(object,EventArgs): built from MainWindow.PanelEvents.cs
        private void SearchResultsPanel_SearchCleared(object sender, EventArgs e) => CloseSearchPanel();
#endif

#if REPEAT // SearchResultsPanel_NavigateStepRequested(object,int): built from MainWindow.PanelEvents.cs
        private void SearchResultsPanel_NavigateStepRequested(object sender, int direction) => NavigateSearch(direction);
#endif

        // ===== 文档大纲 =====
#if REPEAT // LoadDocumentOutline(): built from MainWindow.PanelEvents.cs
        private void LoadDocumentOutline()
        {
            if (DocumentOutlinePanel == null) return;
            try
            {
                // With no document open, editing is turned off and the edited mark is cleared, so
                // the tab shows no stale state.
                if (_pdfDocument == null)
                {
                    DocumentOutlinePanel.CanEdit = false;
                    DocumentOutlinePanel.Clear();
                    UpdateOutlineEditedMark();
                    return;
                }

                // 优先级 1：用户编辑过的大纲（存在库里）——重开/新开窗口都读它
                if (!string.IsNullOrEmpty(_currentFileHash) && _annotationDb != null)
                {
                    var saved = _annotationDb.LoadOutline(_currentFileHash);
                    // A saved outline takes precedence over the embedded one. If it fails to
                    // parse, the code falls through to the embedded outline, and the damaged
                    // record stays in storage until it is restored or overwritten.
                    if (saved != null)
                    {
                        try
                        {
                            var tree = OutlineJson.Deserialize(saved);
                            // The true flag marks the tree as custom. This drives the edited mark
                            // and export.
                            DocumentOutlinePanel.SetOutline(tree, true);
                            DocumentOutlinePanel.CanEdit = true;
                            UpdateOutlineEditedMark();
                            WriteLog($"读取已编辑的大纲: {tree.Count} 个顶层条目");
                            return;
                        }
                        catch (Exception ex)
                        {
                            WriteLog("已编辑的大纲记录损坏，改用内嵌大纲: " + ex.Message);
                        }
                    }
                }

                // 优先级 2：PDF 内嵌大纲
                var outline = _pdfDocument.GetOutline();
                // An embedded outline is not custom, so it is not written out again on export.
                DocumentOutlinePanel.SetOutline(outline, false);
                DocumentOutlinePanel.CanEdit = true;
                UpdateOutlineEditedMark();
                WriteLog($"读取文档大纲: {outline.Count} 个顶层条目");
            }
            catch (Exception ex)
            {
                WriteLog("读取文档大纲失败: " + ex.Message);
                DocumentOutlinePanel.Clear();
                UpdateOutlineEditedMark();
            }
        }
#endif

        // 大纲 tab 上的「已编辑」标记：只有用户改过的大纲才显示
#if REPEAT // UpdateOutlineEditedMark(): built from MainWindow.PanelEvents.cs
        private void UpdateOutlineEditedMark()
        {
            if (OutlineEditedMark == null) return;
            OutlineEditedMark.Visibility = DocumentOutlinePanel?.IsCustom == true ? Visibility.Visible : Visibility.Collapsed;
        }
#endif

        // 导出时附带的自定义大纲；未编辑过则返回 null
        private IReadOnlyList<PdfOutlineNode> GetCustomOutlineForExport()
        {
            // Null means the export keeps the document's own outline.
            if (DocumentOutlinePanel?.IsCustom != true) return null;
            return DocumentOutlinePanel.CurrentTree;
        }

        // 新增书签时的插入位置：当前页、页内位置与选中文字
#if REPEAT // GetOutlineInsertContext(): built from MainWindow.PanelEvents.cs
        private OutlineInsertContext GetOutlineInsertContext()
        {
            if (_pages.Count == 0) return null;
            int pageIndex = GetCurrentPageIndexByRealPosition();
            // Falls back to the cached index when the scroll position cannot be resolved to a
            // page.
            if (pageIndex < 0)
                pageIndex = Math.Max(0, _cachedPageIndex);
            double fraction = ComputeIntraPageFraction(pageIndex);
            return new OutlineInsertContext(pageIndex, fraction, _selection.Current?.Text);
        }
#endif

#if REPEAT // DocumentOutlinePanel_OutlineEdited(object,EventArgs): built from MainWindow.PanelEvents.cs
        private void DocumentOutlinePanel_OutlineEdited(object sender, EventArgs e)
        {
            UpdateOutlineEditedMark();
            // Chapters in the learning panel come from the outline, so every edit reloads them
            // once that panel exists.
            if (_learningPanelInited)
                LearningPanel.ReloadChapters();

            // Without a file hash there is no key to store the outline under. The edit stays in
            // memory only.
            if (string.IsNullOrEmpty(_currentFileHash) || _annotationDb == null) return;
            try
            {
                _annotationDb.SaveOutline(_currentFileHash, OutlineJson.Serialize(DocumentOutlinePanel.CurrentTree));
            }
            catch (Exception ex)
            {
                WriteLog("保存大纲失败: " + ex.Message);
                Toast.Warning(Localization.Loc.T("大纲保存失败，详见 debug.log"));
            }
        }
#endif

#if REPEAT // DocumentOutlinePanel_RestoreOriginalRequested(object,EventArgs): built from MainWindow.PanelEvents.cs
        private void DocumentOutlinePanel_RestoreOriginalRequested(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_currentFileHash) && _annotationDb != null)
            {
                try
                {
                    // Even if the delete fails, the outline is still reloaded. A record left
                    // behind will load again as custom.
                    _annotationDb.DeleteOutline(_currentFileHash);
                }
                catch (Exception ex)
                {
                    WriteLog("删除大纲记录失败: " + ex.Message);
                }
            }
            // Reloading after the delete makes the embedded outline the current one.
            LoadDocumentOutline();
            if (_learningPanelInited)
                LearningPanel.ReloadChapters();
        }
#endif

        private void DocumentOutlinePanel_AutoGenerateRequested(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPdfPath) || BlockIfProtected()) return;
            if (!Licensing.Entitlements.Require("outline_generate", this)) return;

            // 上次为本文档生成大纲时用的条件
            OutlineGenerator.GenSettings lastSettings = null;
            if (!string.IsNullOrEmpty(_currentFileHash) && _annotationDb != null)
            {
                try
                {
                    // A failed read is logged, and the dialog then opens with no previous
                    // settings.
                    lastSettings = OutlineGenerator.GenSettings.FromJson(_annotationDb.LoadOutlineGenSettings(_currentFileHash));
                }
                catch (Exception ex)
                {
                    WriteLog("读取大纲生成条件失败: " + ex.Message);
                }
            }

            var dialog = new OutlineGenerateWindow(_currentPdfPath, DocumentOutlinePanel.HasOutline, lastSettings,
                _settings.OutlineGenDefaultExclude, _ocrManager) { Owner = this };
            // A cancelled dialog or an empty result leaves the current outline untouched.
            if (dialog.ShowDialog() != true || dialog.Result == null) return;

            // The replaced tree goes through the panel. This should raise its edit path, which is
            // where the outline gets persisted.
            DocumentOutlinePanel.ReplaceTree(dialog.Result);
            Toast.Success(Localization.Loc.F("已生成 {0} 条书签", new object[] { CountOutlineNodes(dialog.Result) }), null, null);

            if (dialog.UsedSettings == null) return;
            if (!string.IsNullOrEmpty(_currentFileHash) && _annotationDb != null)
            {
                try
                {
                    _annotationDb.SaveOutlineGenSettings(_currentFileHash, dialog.UsedSettings.ToJson());
                }
                catch (Exception ex)
                {
                    WriteLog("保存大纲生成条件失败: " + ex.Message);
                }
            }
            // 排除项记为下次的默认值
            if (_settings.OutlineGenDefaultExclude != dialog.UsedSettings.Exclude)
            {
                _settings.OutlineGenDefaultExclude = dialog.UsedSettings.Exclude;
                _settings.Save();
            }
        }

#if REPEAT // CountOutlineNodes(List<PdfOutlineNode>): built from MainWindow.PanelEvents.cs
        private static int CountOutlineNodes(List<PdfOutlineNode> nodes)
        {
            // Counts every node at all depths. For example, two chapters with three sections each
            // give 2 + 6 = 8.
            return nodes.Sum(n => 1 + CountOutlineNodes(n.Children));
        }
#endif

#if REPEAT // DocumentOutlinePanel_NavigateRequested(object,PdfOutlineNode): built from MainWindow.PanelEvents.cs
        private void DocumentOutlinePanel_NavigateRequested(object sender, PdfOutlineNode node)
        {
            // Bookmarks that point outside the loaded pages, such as unresolved or negative
            // targets, are ignored without a message.
            if (node.PageIndex < 0 || node.PageIndex >= _pages.Count) return;
            WriteLog($"大纲跳转: {node.Title} -> 第 {node.PageIndex + 1} 页 (页内 {node.YFraction:F3})");
            ScrollToPageWithOffset(node.PageIndex, node.YFraction);
        }
#endif
    }
}
