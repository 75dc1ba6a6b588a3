using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using L = PdfAnnotator.Localization;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfAnnotator.Learning;
using PdfAnnotator.Settings;
using PdfAnnotator.Reading;
using WpfImage = System.Windows.Controls.Image;
using Border = System.Windows.Controls.Border;
namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        #region 工具栏收缩切换

        /// <summary>
        /// 收缩 / 展开工具栏：宽高与内边距同步缓动，工具按钮淡入淡出。
        /// </summary>
        private void ToggleToolbarCollapse()
        {
            if (DraggableToolbar == null || ToolbarItemsPanel == null) return;
            var ease = DesignTokens.EaseOut;
            var dur = DesignTokens.MotionSlow;

            if (!_toolbarCollapsed)
            {
                // 收缩前记录当前全量尺寸，供展开动画回弹到精确值
                _toolbarCollapsed = true;
                // The size is read before any width or height animation starts. Once collapsed,
                // ActualWidth and ActualHeight would only give the collapsed size, and the expand
                // would have no target.
                _toolbarExpandedWidth = DraggableToolbar.ActualWidth;
                _toolbarExpandedHeight = DraggableToolbar.ActualHeight;

                // 工具按钮先淡出，Visibility 切换移到回调里，避免硬切
                var fade = new DoubleAnimation(1, 0, DesignTokens.MotionFast);
                fade.Completed += (_, _) =>
                {
                    // The user may expand again before the fade ends. Without this check the late
                    // callback would collapse the item panel of an already expanding toolbar.
                    if (!_toolbarCollapsed) return;
                    ToolbarItemsPanel.Visibility = Visibility.Collapsed;
                    UpdateToolbarGrip();
                };
                ToolbarItemsPanel.BeginAnimation(OpacityProperty, fade);

                // 圆角：取收缩胶囊边长的一半，保持胶囊形状
                DraggableToolbar.CornerRadius = new CornerRadius(ToolbarCollapsedSize / 2);

                // The animations keep their end value when done, so the collapsed size stays in
                // place until the expand replaces it.
                DraggableToolbar.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(_toolbarExpandedWidth, ToolbarCollapsedSize, dur) { EasingFunction = ease });
                DraggableToolbar.BeginAnimation(FrameworkElement.HeightProperty,
                    new DoubleAnimation(_toolbarExpandedHeight, ToolbarCollapsedSize, dur) { EasingFunction = ease });
                DraggableToolbar.BeginAnimation(Border.PaddingProperty,
                    new ThicknessAnimation(ToolbarCollapsedPadding, dur) { EasingFunction = ease });
            }
            else
            {
                // 展开：工具按钮在展开动画进行到三分之一时开始淡入
                _toolbarCollapsed = false;
                // When expanding, the grip updates at once. When collapsing, it waits until the
                // buttons have faded out.
                UpdateToolbarGrip();
                DraggableToolbar.CornerRadius = new CornerRadius(ToolbarCornerRadius);

                var toWidth = new DoubleAnimation(ToolbarCollapsedSize, _toolbarExpandedWidth, dur) { EasingFunction = ease };
                var toHeight = new DoubleAnimation(ToolbarCollapsedSize, _toolbarExpandedHeight, dur) { EasingFunction = ease };
                // 目标为当前方向下的默认内边距
                var toPadding = ToolbarPadding(ToolbarStackPanel.Orientation == Orientation.Vertical);

                toHeight.Completed += (_, _) =>
                {
                    // This also guards against a re-collapse during the expand. Only the height
                    // animation carries the cleanup because width and height share duration and
                    // easing, so they finish together.
                    if (_toolbarCollapsed) return;
                    // 先清动画再恢复自动尺寸
                    DraggableToolbar.BeginAnimation(FrameworkElement.WidthProperty, null);
                    DraggableToolbar.BeginAnimation(FrameworkElement.HeightProperty, null);
                    DraggableToolbar.BeginAnimation(Border.PaddingProperty, null);
                    // NaN restores auto sizing. The expand animates to the size recorded at the
                    // last collapse, and this hands layout back to the content afterwards.
                    DraggableToolbar.Width = double.NaN;
                    DraggableToolbar.Height = double.NaN;
                    FitToolbar();
                };
                DraggableToolbar.BeginAnimation(FrameworkElement.WidthProperty, toWidth);
                DraggableToolbar.BeginAnimation(FrameworkElement.HeightProperty, toHeight);
                DraggableToolbar.BeginAnimation(Border.PaddingProperty,
                    new ThicknessAnimation(toPadding, dur) { EasingFunction = ease });

                // The panel must be visible before its opacity animates from 0, or the fade-in
                // would not show.
                ToolbarItemsPanel.Visibility = Visibility.Visible;
                // The fade is delayed by a third of the slow duration. For example, with a 300 ms
                // MotionSlow the buttons start fading in at 100 ms.
                ToolbarItemsPanel.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, DesignTokens.MotionBase) { BeginTime = dur.TimeSpan / 3 });
            }

            OnToolbarCollapsedChanged();
        }

        #endregion

        #region 主题切换

        /// <summary>
        /// 更新所有 PDF 页面的反色效果 (主题切换时调用)
        /// </summary>
        public void UpdateAllPdfInvertEffects()
        {
            try
            {
                // Only the exact string "Dark" counts as dark. Any other value gives the light
                // theme.
                _isDarkTheme = SettingsManager.Instance.Theme == "Dark";
                ThemeManager.Instance.IsDarkTheme = _isDarkTheme; // 设置全局主题状态
                WriteLog($"主题变化，更新PDF反色效果: {(_isDarkTheme ? "暗色" : "亮色")}");

                // If one page throws, the remaining pages are skipped and the error is only
                // logged.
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

        /// <summary>
        /// 主题切换按钮点击事件
        /// </summary>
        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleThemeManually();
        }

        /// <summary>
        /// 更新工具栏与标题栏的主题按钮图标和提示
        /// </summary>
        public void UpdateToolbarThemeIcon()
        {
            if (ThemeToggleButton == null) return;

            bool isDark = SettingsManager.Instance.Theme == "Dark";

            // The icon shows the mode a click switches to, so the dark theme shows the day icon.
            var nextIcon = TryFindResource(isDark ? "DayModeIcon" : "NightModeIcon");

            // 根据当前主题更新夜间模式按钮工具提示
            string tooltipText = isDark
                ? L.Loc.T("切换到白天模式")
                : L.Loc.T("切换到夜间模式");
            // Only "Sun" and "System" get explanatory text. Any other mode clears it with null.
            string themeModeText = ThemeAuto.ModeOf(SettingsManager.Instance) switch
            {
                "Sun" => L.Loc.T("当前跟随日出日落，点击可临时切换至下一次日出或日落。"),
                "System" => L.Loc.T("当前跟随系统，点击可临时切换，系统主题变化时恢复。"),
                _ => null
            };

            // 夜间模式按钮与标题栏主题按钮同步更新
            foreach (FrameworkElement button in new FrameworkElement[] { ThemeToggleButton, TitleBarThemeButton })
            {
                // If the resource is missing, the previous icon is kept.
                if (nextIcon != null) button.Tag = nextIcon;
                ScreenTip.SetTitle(button, tooltipText);
                ScreenTip.SetText(button, themeModeText);
            }
        }

        #endregion

        #region 拖拽支持

        /// <summary>
        /// 拖入时检查文件
        /// </summary>
        private void MainWindow_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is checked. GetExtension includes the dot, and
                // lowering the case accepts ".PDF".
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

        /// <summary>
        /// 拖入悬停时
        /// </summary>
        private void MainWindow_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // This mirrors the check in DragEnter so the drop effect stays the same while
                // hovering.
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

        /// <summary>
        /// 释放文件
        /// </summary>
#if REPEAT // MainWindow_Drop(object,DragEventArgs): built from MainWindow.DropAndOutline.cs
        private void MainWindow_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    // Only the first file is opened and any others are ignored. A drop without
                    // file data does nothing.
                    string pdfPath = files[0];
                    if (Path.GetExtension(pdfPath).ToLower() == ".pdf")
                    {
                        try
                        {
                            LoadPdf(pdfPath);
                            WriteLog($"通过拖拽打开PDF文件: {Path.GetFileName(pdfPath)}");
                        }
                        catch (Exception ex)
                        {
                            string errorMsg = L.Loc.F("无法打开 PDF 文件：{0}", ex.Message);
                            // A native library load failure is recognised by its message text and
                            // gets reinstall hints added.
                            if (ex.Message.Contains("pdfium.dll") || ex.Message.Contains("Unable to load"))
                            {
                                errorMsg += "\n\n" + L.Loc.T("请尝试：\n1. 重新安装 OrchidNote\n2. 检查防病毒软件是否拦截了 OrchidNote");
                            }
                            ThemedMessageBox.Show(
                                errorMsg,
                                L.Loc.T("无法打开 PDF"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            WriteLog($"拖拽打开PDF失败: {ex.Message}");
                        }
                    }
                    else
                    {
                        Toast.Warning(L.Loc.T("只能拖入 PDF"));
                    }
                }
            }
            e.Handled = true;
        }
#endif
        #endregion

        #region 文件浏览器事件处理

        /// <summary>
        /// 文件浏览器：文档被单击打开
        /// </summary>
        private void FileBrowserPanel_FileOpened(object sender, string filePath)
        {
            // Missing files and non-PDF paths are ignored without any message.
            if (File.Exists(filePath) && filePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                LoadPdf(filePath);
            }
        }

        /// <summary>
        /// 侧边栏标签页（目录 / 搜索）勾选 —— 在「目录 / 搜索 / 文件浏览器」三个视图之间切换显示；
        /// 两者都未勾选时显示文件浏览器。切到搜索标签时聚焦输入框，便于直接敲关键词。
        /// </summary>
        private void SidebarTab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before the later-named panels
            // exist.
            if (FileBrowserPanel == null || DocumentOutlinePanel == null || SearchResultsPanel == null) return;
            bool useOutline = SidebarOutlineTab.IsChecked == true;
            bool useSearch = SidebarSearchTab.IsChecked == true;
            // The file browser shows only when neither the outline tab nor the search tab is
            // checked.
            FileBrowserPanel.Visibility = !useOutline && !useSearch ? Visibility.Visible : Visibility.Collapsed;
            DocumentOutlinePanel.Visibility = useOutline ? Visibility.Visible : Visibility.Collapsed;
            SearchResultsPanel.Visibility = useSearch ? Visibility.Visible : Visibility.Collapsed;

            // A negative cached index is clamped, so -1 syncs the outline to page 0.
            if (useOutline)
            {
                // 目录定位到当前页
                DocumentOutlinePanel.SyncCurrentPage(Math.Max(0, _cachedPageIndex));
            }
            else if (useSearch)
            {
                SearchResultsPanel.SyncCurrent(_searchCurrentIndex);
                SearchResultsPanel.FocusInput();
            }
        }

        /// <summary>
        /// 搜索面板请求搜索
        /// </summary>
        private void SearchResultsPanel_SearchRequested(object sender, string query)
        {
            // An identical query, compared ordinally, steps to the next match. Any change starts a
            // new search.
            if (!string.Equals(query, _searchQuery, StringComparison.Ordinal))
            {
                StartSearch(query, false, -1);
                return;
            }
            NavigateSearch(1);
        }

        /// <summary>
        /// 搜索结果面板：用户激活某一条搜索结果
        /// </summary>
        private void SearchResultsPanel_ResultActivated(object sender, int index)
        {
            GoToSearchMatch(index);
        }

        /// <summary>
        /// 搜索结果面板：用户清除搜索
        /// </summary>
        private void SearchResultsPanel_SearchCleared(object sender, EventArgs e)
        {
            CloseSearchPanel();
        }

        /// <summary>
        /// 搜索结果面板：浏览器式上一个 / 下一个
        /// </summary>
        private void SearchResultsPanel_NavigateStepRequested(object sender, int direction)
        {
            NavigateSearch(direction);
        }
        #endregion

        #region 文档大纲面板

        /// <summary>读取当前文档的大纲，灌入文档大纲面板</summary>
        private void LoadDocumentOutline()
        {
            if (DocumentOutlinePanel == null) return;

            try
            {
                // With no document, editing is disabled, the panel is cleared and the mark is
                // hidden.
                if (_pdfDocument == null)
                {
                    DocumentOutlinePanel.CanEdit = false;
                    DocumentOutlinePanel.Clear();
                    UpdateOutlineEditedMark();
                    return;
                }

                // 已有编辑过的自定义大纲则优先读取；损坏抛异常则回退内嵌大纲，保证大纲始终可读
                if (!string.IsNullOrEmpty(_currentFileHash) && _annotationDb != null)
                {
                    // Only null means no saved record. Any other string, empty included, goes to
                    // Deserialize, and a failure there falls through to the embedded outline.
                    string savedJson = _annotationDb.LoadOutline(_currentFileHash);
                    if (savedJson != null)
                    {
                        try
                        {
                            var saved = OutlineJson.Deserialize(savedJson);
                            // isCustom drives the edited mark and whether
                            // GetCustomOutlineForExport returns a tree.
                            DocumentOutlinePanel.SetOutline(saved, isCustom: true);
                            DocumentOutlinePanel.CanEdit = true;
                            UpdateOutlineEditedMark();
                            WriteLog($"读取已编辑的大纲: {saved.Count} 个顶层条目");
                            return;
                        }
                        catch (Exception ex)
                        {
                            WriteLog($"已编辑的大纲记录损坏，改用内嵌大纲: {ex.Message}");
                        }
                    }
                }

                var outline = _pdfDocument.GetOutline();
                // 无大纲的文件也开放编辑（空大纲上可自行添加），故 CanEdit 恒为 true
                DocumentOutlinePanel.SetOutline(outline, isCustom: false);
                DocumentOutlinePanel.CanEdit = true;
                UpdateOutlineEditedMark();
                WriteLog($"读取文档大纲: {outline.Count} 个顶层条目");
            }
            catch (Exception ex)
            {
                // Any failure leaves an empty panel rather than a partial outline.
                WriteLog($"读取文档大纲失败: {ex.Message}");
                DocumentOutlinePanel.Clear();
                UpdateOutlineEditedMark();
            }
        }

        /// <summary>
        /// 大纲编辑标记同步：仅当展示的是用户自定义大纲时显示。
        /// </summary>
        private void UpdateOutlineEditedMark()
        {
            if (OutlineEditedMark == null) return;
            // A missing panel counts as not custom.
            OutlineEditedMark.Visibility = (DocumentOutlinePanel?.IsCustom ?? false)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>大纲导出用的自定义树：未编辑（仍为 PDF 内嵌大纲）时返回 null</summary>
#if REPEAT // GetCustomOutlineForExport(): built from MainWindow.DropAndOutline.cs
        private IReadOnlyList<PdfOutlineNode> GetCustomOutlineForExport()
        {
            return (DocumentOutlinePanel?.IsCustom ?? false) ? DocumentOutlinePanel.CurrentTree : null;
        }
#endif

        /// <summary>添加目录的插入坐标上下文（页序 + 页内纵向比例 + 划词片段）</summary>
        private OutlineInsertContext GetOutlineInsertContext()
        {
            // With no pages there is no insert position, so callers get null.
            if (_pages.Count == 0) return null;
            // If the position-based index is negative, the cached index is used instead, clamped
            // to 0.
            int page = GetCurrentPageIndexByRealPosition();
            if (page < 0) page = Math.Max(0, _cachedPageIndex);
            double fraction = ComputeIntraPageFraction(page);
            return new OutlineInsertContext(page, fraction, _selection.Current?.Text);
        }

        /// <summary>
        /// 用户手工编辑了大纲 —— 将当前整棵树持久化为「自定义版本」，
        /// 此后重新打开文件会以该自定义大纲优先展示（不再覆盖）。
        /// </summary>
        private void DocumentOutlinePanel_OutlineEdited(object sender, EventArgs e)
        {
            // The mark and the chapters refresh even when nothing can be persisted. The database
            // write happens only with a file hash and a database.
            UpdateOutlineEditedMark();
            if (_learningPanelInited) LearningPanel.ReloadChapters();
            if (string.IsNullOrEmpty(_currentFileHash) || _annotationDb == null) return;
            try
            {
                _annotationDb.SaveOutline(_currentFileHash, OutlineJson.Serialize(DocumentOutlinePanel.CurrentTree));
            }
            catch (Exception ex)
            {
                WriteLog($"保存大纲失败: {ex.Message}");
                // On a save failure the edit stays in the panel but is not stored, so it is lost
                // on reopen.
                Toast.Warning(L.Loc.T("大纲保存失败"));
            }
        }

        /// <summary>
        /// 用户选择恢复内嵌原版大纲 —— 删除自定义版本记录，并立刻以原版重新展示。
        /// </summary>
        private void DocumentOutlinePanel_RestoreOriginalRequested(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_currentFileHash) && _annotationDb != null)
            {
                // A failed delete is only logged and the reload still runs. If the record
                // survives, the reload shows the custom outline again.
                try { _annotationDb.DeleteOutline(_currentFileHash); }
                catch (Exception ex) { WriteLog($"删除大纲记录失败: {ex.Message}"); }
            }
            LoadDocumentOutline();
            // 学习面的章节源跟随大纲：恢复原版后同步回退到内嵌大纲
            if (_learningPanelInited) LearningPanel.ReloadChapters();
        }

        /// <summary>
        /// 请求生成大纲：弹出生成窗口，成功则把结果树当作编辑内容应用（保存为自定义大纲）；
        /// 取消则原大纲不动。生成条件按文档记住。
        /// </summary>
#if REPEAT // DocumentOutlinePanel_AutoGenerateRequested(object,EventArgs): built from MainWindow.DropAndOutline.cs
        private void DocumentOutlinePanel_AutoGenerateRequested(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPdfPath) || BlockIfProtected()) return;
            if (!PdfAnnotator.Licensing.Entitlements.Require("outline_generate", this)) return;

            // 已记住的生成选项（文档级）；读取失败按首次打开处理
            OutlineGenerator.GenSettings remembered = null;
            if (!string.IsNullOrEmpty(_currentFileHash) && _annotationDb != null)
            {
                // If reading fails, remembered stays null and the dialog opens as for a first
                // generate.
                try { remembered = OutlineGenerator.GenSettings.FromJson(_annotationDb.LoadOutlineGenSettings(_currentFileHash)); }
                catch (Exception ex) { WriteLog($"读取大纲生成条件失败: {ex.Message}"); }
            }

            var dlg = new Dialogs.OutlineGenerateWindow(_currentPdfPath, DocumentOutlinePanel.HasOutline,
                remembered, _settings.OutlineGenDefaultExclude, _ocrManager)
            { Owner = this };
            // If the dialog is cancelled or returns no tree, the current outline and the stored
            // options stay untouched.
            if (!(dlg.ShowDialog() ?? false) || dlg.Result == null) return;

            // 生成成功：当编辑内容应用 —— 与手工编辑同一持久化路径
            DocumentOutlinePanel.ReplaceTree(dlg.Result);
            if (dlg.UsedSettings != null)
            {
                if (!string.IsNullOrEmpty(_currentFileHash) && _annotationDb != null)
                {
                    try { _annotationDb.SaveOutlineGenSettings(_currentFileHash, dlg.UsedSettings.ToJson()); }
                    catch (Exception ex) { WriteLog($"保存大纲生成条件失败: {ex.Message}"); }
                }
                // 本次所用的排除选项与默认不同 → 记为新的默认
                if (_settings.OutlineGenDefaultExclude != dlg.UsedSettings.Exclude)
                {
                    _settings.OutlineGenDefaultExclude = dlg.UsedSettings.Exclude;
                    _settings.Save();
                }
            }
        }
#endif

        private static int CountOutlineNodes(List<PdfOutlineNode> nodes)
        {
            // The count includes every descendant. For example, one root with two children gives
            // 3. An empty list gives 0, and each Children list must not be null.
            return nodes.Sum(n => 1 + CountOutlineNodes(n.Children));
        }

        /// <summary>
        /// 目录节点被单击：跳转到该目录指向的页并滚动到页内标题位置。
        /// </summary>
        private void DocumentOutlinePanel_NavigateRequested(object sender, PdfOutlineNode node)
        {
            // Out-of-range page indexes are ignored. The log shows the page 1-based.
            if (node.PageIndex < 0 || node.PageIndex >= _pages.Count) return;
            WriteLog($"大纲跳转: {node.Title} -> 第 {node.PageIndex + 1} 页 (页内 {node.YFraction:F3})");
            ScrollToPageWithOffset(node.PageIndex, node.YFraction);
        }
        #endregion
    }
}
