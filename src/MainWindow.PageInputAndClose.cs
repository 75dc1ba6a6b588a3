using System;
using System.IO;
using System.IO.Pipes;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Microsoft.Win32;
using System.Windows.Ink;
using System.Runtime.Versioning;
using System.Xml.Linq;
using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;
using PdfAnnotator.ObjectEdit;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        #region 页码跳转框

        /// <summary>
        /// Enter jumps to the typed page and Escape abandons the edit. Both mark the key handled so
        /// the box does not also process it.
        /// </summary>
#if REPEAT // PageInputBox_PreviewKeyDown(object,KeyEventArgs): built from MainWindow.DocumentPages.cs
        private void PageInputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Non-numeric text and an empty document skip the jump, but the box is still left
                // and reset below.
                if (int.TryParse(PageInputBox.Text, out int page) && _pages.Count > 0)
                {
                    // Out-of-range input snaps to the nearest valid page. With 10 pages, "0" goes
                    // to page 1 and "999" goes to page 10.
                    page = Math.Clamp(page, 1, _pages.Count);
                    // Any pending restore of the saved position is released first, so the restore
                    // cannot pull the view away from the requested page.
                    ReleaseRestoreTarget(Loc.T("页码跳转"));
                    // The input is 1-based and ScrollToPage takes a 0-based index.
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
#endif
        /// <summary>
        /// Focus moves back to the scroll viewer so arrow keys and wheel scroll the document again.
        /// The text is then reset to the page actually shown.
        /// </summary>
#if REPEAT // LeavePageInput(): built from MainWindow.DocumentPages.cs
        private void LeavePageInput()
        {
            Keyboard.ClearFocus();
            MainScrollViewer?.Focus();
            RevertPageInput();
        }
#endif
        private void RevertPageInput()
        {
            if (PageInputBox == null || _pages.Count == 0)
            {
                return;
            }

            // The text is taken from the real scroll position, not from the typed value, so a
            // failed or clamped jump shows the true page.
            PageInputBox.Text = (GetCurrentPageIndexByRealPosition() + 1).ToString();
        }

        #endregion

#if REPEAT // UpdatePageProgress(int): built from MainWindow.DocumentPages.cs
        private void UpdatePageProgress(int currentPageIndex)
        {
            if (PageInputBox != null && _pages.Count > 0)
            {
                // The text is not overwritten while the user is typing in the box, or scrolling
                // would erase their input.
                if (!PageInputBox.IsKeyboardFocused)
                {
                    PageInputBox.Text = (currentPageIndex + 1).ToString();
                }

                PageTotalText.Text = _pages.Count.ToString();
            }

            // Only pages whose flag actually changes are touched. This keeps change notifications
            // and log lines to the page that became current.
            for (int i = 0; i < _pages.Count; i++)
            {
                bool isCurrent = (i == currentPageIndex);

                if (_pages[i].IsCurrentPage != isCurrent)
                {
                    _pages[i].IsCurrentPage = isCurrent;
                    if (isCurrent)
                    {
                        WriteLog($"设置页面 {i + 1} 为当前活动页面");
                    }
                }
            }

            if (DocumentOutlinePanel != null && DocumentOutlinePanel.Visibility == Visibility.Visible)
            {
                DocumentOutlinePanel.SyncCurrentPage(currentPageIndex);
            }
        }
#endif

        /// <summary>
        /// This keeps an LRU order: the most recently used page index sits at the head of
        /// _cacheOrder. _cacheNodes maps each index to its node, so moving a page to the front
        /// costs O(1) and no index is listed twice.
        /// </summary>
#if REPEAT // UpdateCache(int): built from MainWindow.DocumentPages.cs
        private void UpdateCache(int pageIndex)
        {
            if (_cacheNodes.TryGetValue(pageIndex, out var existingNode))
            {
                _cacheOrder.Remove(existingNode);
                _cacheOrder.AddFirst(existingNode);
            }
            else
            {
                var newNode = _cacheOrder.AddFirst(pageIndex);
                _cacheNodes[pageIndex] = newNode;
            }
        }
#endif

#if REPEAT // RemoveFromCache(int): built from MainWindow.DocumentPages.cs
        private void RemoveFromCache(int pageIndex)
        {
            if (_cacheNodes.TryGetValue(pageIndex, out var node))
            {
                _cacheOrder.Remove(node);
                _cacheNodes.Remove(pageIndex);
            }
        }
#endif

#if REPEAT // MainWindow_Closing(object,CancelEventArgs): built from MainWindow.DocumentPages.cs
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Closing is refused while the page manager declines to close or a page save is still
            // running.
            if (!ConfirmClosePageManager() || _pageSaveRunning)
            {
                e.Cancel = true;
                return;
            }

            // On the second pass after page changes are resolved, _closeAfterPageChanges is set
            // and these checks are skipped, so the window does not loop.
            if (!_closeAfterPageChanges)
            {
                // Text edits are committed first so their changes count toward
                // HasPendingPageChanges.
                ObjectEditLayer.CommitAllTextEdits();
                if (HasPendingPageChanges)
                {
                    // This close is cancelled. The async resolution decides whether to close again
                    // later, because the handler cannot await.
                    e.Cancel = true;
                    _ = ResolvePageChangesThenCloseAsync();
                    return;
                }

                if (ObjectEditSession.Current != null)
                {
                    EndObjectEdit(false);
                }
            }

            // This is set before anything is torn down, so other handlers can tell the app is
            // closing.
            _appClosing = true;
            LearningPanel.CloseAllFloatingWindows();
            _learningWindow?.Close();
            _visibilityCheckTimer?.Stop();
            _scrollDebounceTimer?.Stop();

            if (!string.IsNullOrEmpty(_currentPdfPath))
            {
                // Annotations are saved before the reading position and before the database is
                // disposed below.
                SaveAnnotations(false, false);
                WriteLog("窗口关闭时自动保存标记");

                // No position is written while a restore is in progress, since the view may not
                // yet show the saved page.
                if (_pages.Count > 0 && !_isRestoringPage)
                {
                    int pageIndex;
                    double fraction;
                    // Position sources in order of preference: the cached live position with its
                    // in-page fraction, then the last saved page at its top, then the pending
                    // restore target. If none is known, the stored state is kept rather than
                    // overwritten with -1.
                    if (_cachedPageIndex >= 0)
                    {
                        pageIndex = _cachedPageIndex;
                        fraction = _cachedIntraFraction;
                    }
                    else if (_lastSavedPageIndex >= 0)
                    {
                        pageIndex = _lastSavedPageIndex;
                        fraction = 0;
                    }
                    else if (_restoreTargetPage >= 0)
                    {
                        pageIndex = _restoreTargetPage;
                        fraction = _restoreTargetFraction;
                    }
                    else
                    {
                        pageIndex = -1;
                        fraction = 0;
                    }

                    if (pageIndex < 0)
                    {
                        WriteLog("窗口关闭时未确定页面位置，保留原有状态不覆盖");
                    }
                    else
                    {
                        _pageStateManager.UpdateLastPage(_currentPdfPath, pageIndex, fraction);
                        WriteLog($"窗口关闭时保存页面状态: 页面 {pageIndex + 1}, 页内偏移 {fraction:F3}");
                        if (_lastMouseScreenPosition.HasValue)
                        {
                            WriteLog($"窗口关闭时鼠标位置: ({(int)_lastMouseScreenPosition.Value.X}, {(int)_lastMouseScreenPosition.Value.Y})");
                        }
                    }
                }
            }

            // The page state and the log are flushed before the hook and the database are
            // released, so a failure below cannot lose them.
            _pageStateManager.Flush();
            Logger.Flush();

            try
            {
                if (_globalInputHook != null)
                {
                    // Handlers are detached before Dispose so no callback reaches a closing
                    // window. A failure here is logged and does not stop the rest of the shutdown.
                    _globalInputHook.InputMoved -= GlobalInputHook_InputMoved;
                    _globalInputHook.InputDown -= GlobalInputHook_InputDown;
                    _globalInputHook.InputUp -= GlobalInputHook_InputUp;
                    _globalInputHook.Dispose();
                    _globalInputHook = null;
                    WriteLog("✓ 全局输入钩子已卸载");
                }
            }
            catch (Exception ex)
            {
                WriteLog($"卸载全局鼠标钩子失败: {ex.Message}");
            }

            _annotationDb?.Dispose();
            _annotationDb = null;
            // Settings are saved last so they include the toolbar position and the zoom as they
            // stand at close.
            SaveSettings();
        }
#endif

#if REPEAT // GetCurrentPageIndex(double): built from MainWindow.DocumentPages.cs
        private int GetCurrentPageIndex(double scrollOffset)
        {
            if (_pages.Count == 0)
            {
                return -1;
            }

            double offset = 0;
            for (int i = 0; i < _pages.Count; i++)
            {
                // Each page takes its height plus 3 units of spacing. With pages 800 high, page 0
                // spans 0–803 and page 1 spans 803–1606.
                double pageHeight = _pages[i].PageHeight + 3;
                if (scrollOffset >= offset && scrollOffset < offset + pageHeight)
                {
                    return i;
                }
                offset += pageHeight;
            }

            // An offset past the end maps to the last page.
            return _pages.Count - 1;
        }
#endif

#if REPEAT // GetCurrentPageIndexByRealPosition(): built from MainWindow.DocumentPages.cs
        private int GetCurrentPageIndexByRealPosition()
        {
            if (MainScrollViewer == null || PagesContainer == null || _pages.Count == 0)
            {
                return -1;
            }

            // The current page is the one under the middle of the viewport, not the one at the top
            // edge.
            double viewportCenter = MainScrollViewer.ViewportHeight / 2;

            var panel = ReadyPagesPanel();
            if (panel != null)
            {
                // The ready panel's own lookup is preferred. An out-of-range index falls through
                // to the container scan.
                int index = panel.GetPageIndexAt(MainScrollViewer.VerticalOffset + viewportCenter);
                if (index >= 0 && index < _pages.Count)
                {
                    return index;
                }
            }

            int closestIndex = -1;
            double closestDistance = double.MaxValue;
            for (int i = 0; i < _pages.Count; i++)
            {
                // Containers that are not generated (virtualized) return null and are skipped.
                var container = PagesContainer.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (container == null) continue;

                try
                {
                    double top = container.TransformToAncestor(MainScrollViewer).Transform(new Point(0, 0)).Y;
                    double bottom = top + container.ActualHeight;
                    // A page that straddles the center wins at once. Otherwise the page whose
                    // middle is nearest to the center is used.
                    if (top <= viewportCenter && bottom > viewportCenter)
                    {
                        return i;
                    }

                    double distance = Math.Abs((top + bottom) / 2 - viewportCenter);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestIndex = i;
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (closestIndex >= 0)
            {
                return closestIndex;
            }

            // When no container is realized, the position is computed from the page heights.
            return GetCurrentPageIndexMath(MainScrollViewer.VerticalOffset + viewportCenter);
        }
#endif

#if REPEAT // GetCurrentPageIndexMath(double): built from MainWindow.DocumentPages.cs
        private int GetCurrentPageIndexMath(double targetY)
        {
            double offset = 0;
            for (int i = 0; i < _pages.Count; i++)
            {
                double pageHeight = _pages[i].PageHeight + 3;
                // Unlike GetCurrentPageIndex, there is no lower bound check, so a negative target
                // maps to page 0.
                if (offset + pageHeight > targetY)
                {
                    return i;
                }
                offset += pageHeight;
            }

            return _pages.Count - 1;
        }
#endif

        /// <summary>
        /// Returns how far the viewport top is into the page, as 0 to 0.9999. It is capped below 1
        /// so a restored position stays inside the same page.
        /// </summary>
#if REPEAT // ComputeIntraPageFraction(int): built from MainWindow.DocumentPages.cs
        private double ComputeIntraPageFraction(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= _pages.Count || MainScrollViewer == null)
            {
                return 0;
            }

            var container = PagesContainer?.ItemContainerGenerator.ContainerFromIndex(pageIndex) as FrameworkElement;
            if (container != null && container.ActualHeight > 0)
            {
                try
                {
                    double top = container.TransformToAncestor(MainScrollViewer).Transform(new Point(0, 0)).Y;
                    // A page whose top is below the viewport top gives 0. A top of -200 on a
                    // 1000-high page gives 0.2.
                    return Math.Clamp(Math.Max(0, -top) / container.ActualHeight, 0, 0.9999);
                }
                catch (InvalidOperationException)
                {
                }
            }

            // Fallback without a container: the page top is the sum of earlier heights, each plus
            // 3 spacing.
            double pageTop = 0;
            for (int i = 0; i < pageIndex; i++)
            {
                pageTop += _pages[i].PageHeight + 3;
            }

            double pageHeight = _pages[pageIndex].PageHeight + 3;
            double intraOffset = Math.Max(0, MainScrollViewer.VerticalOffset - pageTop);
            // This also catches a NaN height, because the negated comparison is true for NaN.
            if (!(pageHeight > 0))
            {
                return 0;
            }

            return Math.Clamp(intraOffset / pageHeight, 0, 0.9999);
        }
#endif

        protected override void OnClosed(EventArgs e)
        {
            _autoSaveTimer.Stop();
            _visibilityCheckTimer?.Stop();
            _searchCts?.Cancel();
            _ocrManager?.Dispose();
            _layoutService?.Dispose();
            _tableService?.Dispose();
            _translationManager?.Dispose();
            DisposeSelectionTranslator();
            // The document is disposed before the page images are unloaded.
            _pdfDocument?.Dispose();

            foreach (var page in _pages)
            {
                page.UnloadImage();
            }

            Logger.Flush();

            base.OnClosed(e);
        }

#if REPEAT // LoadSettings(): built from MainWindow.SettingsAndExport.cs
        private void LoadSettings()
        {
            _settings = SettingsManager.Instance;

            _isDarkTheme = _settings.Theme == "Dark";
            ThemeManager.Instance.IsDarkTheme = _isDarkTheme;
            UpdateToolbarThemeIcon();

            _autoFitToWidth = _settings.AutoFitToWidth;
            // Fit-page is only honoured when fit-to-width is off, so the two modes never both
            // apply.
            _fitPage = _settings.FitPage && !_autoFitToWidth;
            WriteLog($"加载缩放设置: 自动适应={_autoFitToWidth}, 适合页面={_fitPage}, 手动缩放={_settings.ManualZoomLevel:F2}");

            RestoreFileBrowserState();

            // ConvertFromString throws on a malformed stored color string.
            _penColor = (Color)ColorConverter.ConvertFromString(_settings.PenColor);
            _penThickness = _settings.PenThickness;
            _penUniform = _settings.PenUniform;
            _highlighterColor = ParseHighlighterColor(_settings.HighlighterColor);
            _highlighterThickness = _settings.HighlighterThickness;
            _rectColor = (Color)ColorConverter.ConvertFromString(_settings.RectColor);
            _rectThickness = _settings.RectThickness;
            _penStraightLineMode = _settings.PenStraightLineMode;
            _highlighterStraightLineMode = _settings.HighlighterStraightLineMode;
            WriteLog($"加载绘制模式: 笔={(_penUniform ? "签字笔" : "钢笔")}/" +
                     $"{(_penStraightLineMode ? "直线" : "自由")}, " +
                     $"荧光笔={(_highlighterStraightLineMode ? "直线" : "自由")}");
            _currentColor = _penColor;
            // The pen is the active tool at start, so its color and thickness seed the current
            // ones.
            _currentThickness = _penThickness;

            // 启动时默认使用「选择」工具，便于直接点选图片等对象。
            SelectStartupTool();
        }
#endif

        /// <summary>默认选中「选择」工具</summary>
        private void SelectStartupTool()
        {
            // This is deferred to Loaded priority so the toolbar controls exist before the tool is
            // checked.
            Dispatcher.InvokeAsync(() =>
            {
                TextSelectMode.IsChecked = true;
            }, DispatcherPriority.Loaded);
        }

#if REPEAT // RestoreFileBrowserState(): built from MainWindow.SettingsAndExport.cs
        private void RestoreFileBrowserState()
        {
            // This is deferred to Loaded priority so the sidebar elements are built. On failure
            // the sidebar is left visible so it cannot be lost.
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
                    SidebarContainer.Visibility = Visibility.Visible;
                    FileBrowserSplitter.Visibility = Visibility.Visible;
                }
            }, DispatcherPriority.Loaded);
        }
#endif

#if REPEAT // SaveSettings(): built from MainWindow.SettingsAndExport.cs
        private void SaveSettings()
        {
            _settings.PenColor = _penColor.ToString();
            _settings.PenThickness = _penThickness;
            _settings.HighlighterColor = _highlighterColor.ToString();
            _settings.HighlighterThickness = _highlighterThickness;
            _settings.RectColor = _rectColor.ToString();
            _settings.RectThickness = _rectThickness;
            _settings.AutoFitToWidth = _autoFitToWidth;
            _settings.FitPage = _fitPage;
            // The manual zoom is kept only outside fit modes, so a fitted zoom does not replace
            // the user's own level.
            if (!IsFitMode) _settings.ManualZoomLevel = _currentZoom;
            if (SidebarContainer != null)
            {
                // The visibility is stored only when the sidebar exists, so the stored value is
                // kept otherwise.
                _settings.IsFileBrowserVisible = IsSidebarOpen;
            }
            WriteLog($"保存缩放设置: 自动适应={_autoFitToWidth}, 手动缩放={_settings.ManualZoomLevel:F2}");
            WriteLog($"保存文件浏览器状态: {_settings.IsFileBrowserVisible}");
            SaveToolbarPosition();
            SettingsManager.Save();
        }
#endif

#if REPEAT // SaveSettingsDelayed(): built from MainWindow.SettingsAndExport.cs
        private void SaveSettingsDelayed()
        {
            // Stop then Start restarts the interval, so bursts of changes produce a single save
            // after the last one.
            if (_settingsSaveTimer != null)
            {
                _settingsSaveTimer.Stop();
                _settingsSaveTimer.Start();
            }
        }
#endif

#if REPEAT // SettingsSaveTimer_Tick(object,EventArgs): built from MainWindow.SettingsAndExport.cs
        private void SettingsSaveTimer_Tick(object sender, EventArgs e)
        {
            _settingsSaveTimer?.Stop();
            SaveSettings();
        }
#endif

#if REPEAT // SaveToolbarPosition(): built from MainWindow.SettingsAndExport.cs
        private void SaveToolbarPosition()
        {
            if (DraggableToolbar != null && ToolbarStackPanel != null)
            {
                _settings.ToolbarLeft = Canvas.GetLeft(DraggableToolbar);
                _settings.ToolbarTop = Canvas.GetTop(DraggableToolbar);
                _settings.ToolbarOrientation = ToolbarStackPanel.Orientation == Orientation.Horizontal ? "Horizontal" : "Vertical";
            }
        }
#endif

#if REPEAT // LoadToolbarPosition(): built from MainWindow.SettingsAndExport.cs
        private void LoadToolbarPosition()
        {
            if (DraggableToolbar != null && ToolbarStackPanel != null)
            {
                // The position is applied before the layout is fitted, and FitToolbar runs on
                // every canvas resize.
                Canvas.SetLeft(DraggableToolbar, _settings.ToolbarLeft);
                Canvas.SetTop(DraggableToolbar, _settings.ToolbarTop);
                ApplyToolbarOrientation(_settings.ToolbarOrientation == "Vertical");
            }
            InitToolbarLayout();
            ToolbarCanvas.SizeChanged += (_, _) => FitToolbar();
            FitToolbar();
        }
#endif

#if REPEAT // ZoomIn_Click(object,RoutedEventArgs): built from MainWindow.SettingsAndExport.cs
        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The 0.005 tolerance skips a step equal to the current zoom despite rounding. With no
            // larger step, the slider maximum is used.
            double target = ZoomLadder.FirstOrDefault(z => z > _currentZoom + 0.005, ZoomSlider.Maximum);
            EnterManualZoom(Loc.T("放大"));
            ZoomSlider.Value = Math.Min(target, ZoomSlider.Maximum);
        }
#endif

#if REPEAT // ZoomOut_Click(object,RoutedEventArgs): built from MainWindow.SettingsAndExport.cs
        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors zoom-in: the nearest step clearly below the current zoom, or the slider
            // minimum.
            double target = ZoomLadder.LastOrDefault(z => z < _currentZoom - 0.005, ZoomSlider.Minimum);
            EnterManualZoom(Loc.T("缩小"));
            ZoomSlider.Value = Math.Max(target, ZoomSlider.Minimum);
        }
#endif

#if REPEAT // ZoomReset_Click(object,RoutedEventArgs): built from MainWindow.SettingsAndExport.cs
        private void ZoomReset_Click(object sender, RoutedEventArgs e)
        {
            EnterManualZoom(Loc.T("重置 100%"));
            ZoomSlider.Value = 1.0;
        }
#endif

#if REPEAT // ZoomSlider_ValueChanged(object,RoutedPropertyChangedEventArgs<double>): built from MainWindow.SettingsAndExport.cs
        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Setting ZoomSlider.Value lands here, so every zoom path goes through this handler.
            _currentZoom = e.NewValue;
            UpdateZoomText();

            if (!IsFitMode)
            {
                _settings.ManualZoomLevel = _currentZoom;
                SaveSettingsDelayed();
            }

            foreach (var page in _pages)
            {
                // At 90 or 270 degrees width and height swap. A 600×800 page at zoom 1.5 shows as
                // 1200 wide and 900 high.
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

            // The panel is re-measured so the new sizes take effect, then highlights are cleared
            // and redrawn for the current match at the new scale.
            GetPagesPanel()?.InvalidateMeasure();
            UpdateInkCanvasTransform();
            ClearSearchHighlights();
            if (_searchCurrentIndex >= 0 && _searchCurrentIndex < _searchMatches.Count)
            {
                DrawSearchHighlightsWhenReadyAsync(_searchMatches[_searchCurrentIndex].PageIndex);
            }
        }
#endif

#if REPEAT // WriteLog(string): built from MainWindow.SettingsAndExport.cs
        private void WriteLog(string message)
        {
            // Logging must never throw into UI handlers, so every failure is swallowed.
            try
            {
                Logger.Log(message);
            }
            catch { }
        }
#endif

#if REPEAT // UpdateInkCanvasScale(): built from MainWindow.SettingsAndExport.cs
        private void UpdateInkCanvasScale()
        {
            foreach (var page in _pages)
            {
                var inkCanvas = FindInkCanvas(page);
                if (inkCanvas != null)
                {
                    double baseThickness = _isHighlighter ? _highlighterThickness : _currentThickness;
                    double scaledThickness = baseThickness * GetPageInkScale(page);
                    inkCanvas.DefaultDrawingAttributes.Width = scaledThickness;
                    inkCanvas.DefaultDrawingAttributes.Height = scaledThickness;
                }
            }
        }
#endif

#if REPEAT // UpdateInkCanvasTransform(): built from MainWindow.SettingsAndExport.cs
        private void UpdateInkCanvasTransform()
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                var container = PagesContainer.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (container == null) continue;

                var inkCanvas = FindVisualChild<InkCanvas>(container);
                if (inkCanvas != null)
                {
                    // The code expects the second child of the transform group to be the zoom
                    // ScaleTransform. Other shapes are left unchanged.
                    if (inkCanvas.LayoutTransform is TransformGroup group && group.Children.Count >= 2)
                    {
                        if (group.Children[1] is ScaleTransform scaleTransform)
                        {
                            scaleTransform.ScaleX = _currentZoom;
                            scaleTransform.ScaleY = _currentZoom;
                        }
                    }

                    // Stroke width is scaled per page so drawn lines keep the same look at every
                    // zoom.
                    double baseThickness = _isHighlighter ? _highlighterThickness : _currentThickness;
                    double scaledThickness = baseThickness * GetPageInkScale(inkCanvas);
                    inkCanvas.DefaultDrawingAttributes.Width = scaledThickness;
                    inkCanvas.DefaultDrawingAttributes.Height = scaledThickness;
                }

                var translationLayer = FindVisualChild<Canvas>(container, "TranslationLayer");
                if (translationLayer?.LayoutTransform is TransformGroup layerGroup &&
                    layerGroup.Children.Count >= 2 &&
                    layerGroup.Children[1] is ScaleTransform layerScale)
                {
                    layerScale.ScaleX = _currentZoom;
                    layerScale.ScaleY = _currentZoom;
                }

                var debugLayer = FindVisualChild<Canvas>(container, "LayoutDebugLayer");
                if (debugLayer?.LayoutTransform is TransformGroup debugGroup &&
                    debugGroup.Children.Count >= 2 &&
                    debugGroup.Children[1] is ScaleTransform debugScale)
                {
                    debugScale.ScaleX = _currentZoom;
                    debugScale.ScaleY = _currentZoom;
                }
            }
        }
#endif

#if REPEAT // SaveRecentFile(string): built from MainWindow.SettingsAndExport.cs
        private void SaveRecentFile(string filePath)
        {
            if (_settings.RecentFiles == null)
                _settings.RecentFiles = new List<string>();

            // Removing before inserting keeps each path once and puts it at the top of the list.
            _settings.RecentFiles.Remove(filePath);
            _settings.RecentFiles.Insert(0, filePath);

            // The list is capped at SmallDocumentPageThreshold entries.
            if (_settings.RecentFiles.Count > SmallDocumentPageThreshold)
                _settings.RecentFiles = _settings.RecentFiles.Take(SmallDocumentPageThreshold).ToList();

            _settings.Save();
        }
#endif

#if REPEAT // Rotate_Click(object,RoutedEventArgs): built from MainWindow.SettingsAndExport.cs
        private void Rotate_Click(object sender, RoutedEventArgs e)
        {
            var currentViewModel = GetCurrentPageViewModel();
            // 没打开任何文件时 currentViewModel 为 null：无事可做，记日志静默忽略，不弹任何提示
            if (currentViewModel == null)
            {
                WriteLog("旋转: 没有当前页面（没打开文件），忽略");
                return;
            }

            try
            {
                WriteLog($"========== 开始旋转页面 {currentViewModel.PageNumber + 1} ==========");
                WriteLog($"旋转前角度: {currentViewModel.Rotation}°");

                // Rotation is skipped until the page's ink canvas exists.
                var currentInkCanvas = GetCurrentInkCanvas(); // 仅用于判断该页画布是否已建好
                if (currentInkCanvas == null)
                {
                    WriteLog("旋转: 当前页的绘图层还没建好，忽略");
                    return;
                }

                // 270 + 90 wraps to 0.
                SetPageDisplayRotation(currentViewModel, (currentViewModel.Rotation + 90) % 360);
                NotifyIfRotationDisplayOnly();

                WriteLog($"========== 页面 {currentViewModel.PageNumber + 1} 旋转完成 ==========");
            }
            catch (Exception ex)
            {
                WriteLog($"旋转页面失败: {ex.Message}\n{ex.StackTrace}");
                Toast.Show(Loc.T("这一页没转过来，请再试一次"), ToastKind.Warning);
            }
        }
#endif
#if REPEAT // RotateLeft_Click(object,RoutedEventArgs): built from MainWindow.SettingsAndExport.cs
        private void RotateLeft_Click(object sender, RoutedEventArgs e)
        {
            var currentViewModel = GetCurrentPageViewModel();
            // 同 Rotate_Click：无当前页面则静默忽略，不弹提示
            if (currentViewModel == null)
            {
                WriteLog("旋转: 没有当前页面（没打开文件），忽略");
                return;
            }

            try
            {
                WriteLog($"========== 开始逆时针旋转页面 {currentViewModel.PageNumber + 1} ==========");
                WriteLog($"旋转前角度: {currentViewModel.Rotation}°");

                var currentInkCanvas = GetCurrentInkCanvas(); // 仅用于判断该页画布是否已建好
                if (currentInkCanvas == null)
                {
                    WriteLog("旋转: 当前页的绘图层还没建好，忽略");
                    return;
                }

                // Adding 360 keeps the angle non-negative, so 0 becomes 270 and not -90.
                SetPageDisplayRotation(currentViewModel, (currentViewModel.Rotation - 90 + 360) % 360);
                NotifyIfRotationDisplayOnly();

                WriteLog($"========== 页面 {currentViewModel.PageNumber + 1} 逆时针旋转完成 ==========");
            }
            catch (Exception ex)
            {
                WriteLog($"逆时针旋转页面失败: {ex.Message}\n{ex.StackTrace}");
                Toast.Show(Loc.T("这一页没转过来，请再试一次"), ToastKind.Warning);
            }
        }
#endif

        private bool EnsureOutputWritable(string outputPath)
        {
            if (!File.Exists(outputPath))
            {
                return true;
            }

            try
            {
                // This opens for writing with no sharing and without truncating, so it only tests
                // whether another process holds the file. A missing file counts as writable.
                using (new FileStream(outputPath, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                WriteLog($"导出目标文件不可覆盖: {Path.GetFileName(outputPath)} - {ex.Message}");
                ThemedMessageBox.Show(
                    Loc.F("同名文件正被其他程序占用，无法覆盖：\n{0}\n\n请先关闭它再导出。", outputPath),
                    Loc.T("导出失败"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
#if REPEAT // ExportEditablePdf_Click(object,RoutedEventArgs): built from MainWindow.SettingsAndExport.cs
        private void ExportEditablePdf_Click(object sender, RoutedEventArgs e)
        {
            // Text boxes are committed first so their current text is included in the export.
            Annotations.TextBoxLayer.CommitAll();
            if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
            {
                ToastNeedDocument();
                return;
            }

            string outputPath = MarkedPdfExport.GetOutputPath(_currentPdfPath, MarkedPdfExport.EditableSuffix);
            if (!EnsureOutputWritable(outputPath))
            {
                return;
            }

            try
            {
                WriteLog("========== 开始导出可编辑标注PDF ==========");
                WriteLog($"源文件: {Path.GetFileName(_currentPdfPath)}");
                WriteLog($"目标文件: {Path.GetFileName(outputPath)}");

                var exporter = new PdfAnnotationExporter(_currentPdfPath, _pages.ToList(), WriteLog)
                {
                    Outline = GetCustomOutlineForExport(),
                };
                exporter.ExportToEditablePdf(outputPath);

                WriteLog("可编辑标注PDF导出成功！");
                Toast.Success(Loc.F("已导出：{0}", Path.GetFileName(outputPath)),
                    Loc.T("打开所在文件夹"),
                    () => { try { Process.Start("explorer.exe", "/select,\"" + outputPath + "\""); } catch { } });
            }
            catch (Exception ex)
            {
                WriteLog($"导出可编辑标注PDF失败: {ex.Message}");
                WriteLog($"堆栈跟踪: {ex.StackTrace}");
                if (ex.InnerException != null)
                    WriteLog($"内部异常: {ex.InnerException.Message}");

                ThemedMessageBox.Show(
                    Loc.F("导出失败：{0}\n\n详细信息已记录到 debug.log 文件中。", ex.Message),
                    Loc.T("错误"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
#endif

#if REPEAT // ExportVectorFlattenedPdf_Click(object,RoutedEventArgs): built from MainWindow.SettingsAndExport.cs
        private void ExportVectorFlattenedPdf_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
            {
                ToastNeedDocument();
                return;
            }

            string outputPath = MarkedPdfExport.GetOutputPath(_currentPdfPath, MarkedPdfExport.VectorSuffix);
            if (!EnsureOutputWritable(outputPath))
            {
                return;
            }

            try
            {
                WriteLog("========== 开始导出矢量打平PDF ==========");
                WriteLog($"源文件: {Path.GetFileName(_currentPdfPath)}");
                WriteLog($"目标文件: {Path.GetFileName(outputPath)}");

                var exporter = new PdfAnnotationExporter(_currentPdfPath, _pages.ToList(), WriteLog)
                {
                    Outline = GetCustomOutlineForExport(),
                };
                exporter.ExportToFlattenedVectorPdf(outputPath);

                WriteLog("矢量打平PDF导出成功！");
                Toast.Success(Loc.F("已导出：{0}", Path.GetFileName(outputPath)),
                    Loc.T("打开所在文件夹"),
                    () => { try { Process.Start("explorer.exe", "/select,\"" + outputPath + "\""); } catch { } });
            }
            catch (Exception ex)
            {
                WriteLog($"导出矢量打平PDF失败: {ex.Message}");
                WriteLog($"堆栈跟踪: {ex.StackTrace}");
                if (ex.InnerException != null)
                    WriteLog($"内部异常: {ex.InnerException.Message}");

                ThemedMessageBox.Show(
                    Loc.F("导出失败：{0}\n\n详细信息已记录到 debug.log 文件中。", ex.Message),
                    Loc.T("错误"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
#endif

#if REPEAT // Share_Click(object,RoutedEventArgs): built from MainWindow.SettingsAndExport.cs
        private void Share_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
            {
                ToastNeedDocument();
                return;
            }

            // Share performs the editable export.
            ExportEditablePdf_Click(sender, e);
        }
#endif

#if REPEAT // ShareMenu_Opened(object,RoutedEventArgs): built from MainWindow.SettingsAndExport.cs
        private void ShareMenu_Opened(object sender, RoutedEventArgs e)
        {
            // This is re-evaluated every time the menu opens. Tree export needs an open document
            // and the annotation database, and is disabled during a batch export.
            ExportMarkedTreeMenuItem.IsEnabled =
                !_batchExporting &&
                !string.IsNullOrEmpty(_currentPdfPath) &&
                _pdfDocument != null &&
                _annotationDb != null;
        }
#endif
    }
}
