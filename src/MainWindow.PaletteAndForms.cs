using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using ButtonDialogResult = System.Windows.Forms.DialogResult;
using ColorDialog = System.Windows.Forms.ColorDialog;
using DoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Timer = System.Windows.Threading.DispatcherTimer;
using UserControl = System.Windows.Controls.UserControl;
using Microsoft.Win32;
using Microsoft.ML.OnnxRuntime.Tensors;
using PdfAnnotator.Forms;
using PdfAnnotator.Localization;
using PdfAnnotator.Settings;
using WForms = System.Windows.Forms;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        // ─── Backup ──────────────────────────────────────────────
        private void RestoreFromBackup()
        {
            // Restoring while another window is running is refused before any file is chosen.
            if (LocalBackup.OtherInstancesRunning())
            {
                ThemedMessageBox.Show(this,
                    Loc.T("恢复前请关闭其他 OrchidNote 窗口。"),
                    Loc.T("从备份恢复"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string start = LocalBackup.Directory;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Loc.T("选择要恢复的备份"),
                Filter = Loc.T("OrchidNote 数据备份") + " (OrchidNote-backup-*.zip)|OrchidNote-backup-*.zip;Deft-backup-*.zip|" + Loc.T("所有文件") + " (*.*)|*.*",
                InitialDirectory = Directory.Exists(start) ? start : null,
            };
            // ShowDialog returns bool?; only an explicit true continues.
            if (dlg.ShowDialog(this) != true) return;

            // Backups whose time cannot be read are labelled by file name instead.
            var when = LocalBackup.ReadTime(dlg.FileName)?.ToString("yyyy-MM-dd HH:mm")
                       ?? Path.GetFileName(dlg.FileName);
            if (ThemedMessageBox.Show(this,
                    Loc.F("把标记、笔记、阅读记录和设置恢复到 {0} 的状态？\n\n之后的改动会被替换；当前数据会先自动备份一份，恢复错了还能换回来。需要重启 OrchidNote。", when),
                    Loc.T("从备份恢复"),
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            try
            {
                // The restore is only staged here and takes effect when the app next starts.
                LocalBackup.StageRestore(dlg.FileName);
            }
            catch (Exception ex)
            {
                Logger.LogError("准备恢复备份失败", ex);
                ThemedMessageBox.Show(this, Loc.F("无法恢复此备份：{0}", ex.Message),
                    Loc.T("从备份恢复"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // "" means relaunch with no document. Null, as set below, means no relaunch.
            App.RestartWithFile = _currentPdfPath ?? "";
            bool closed = false;
            // A Closing handler may cancel Close(). The Closed flag is the only way to tell
            // whether the window really went away.
            Closed += (_, _) => closed = true;
            Close();
            // When closing was cancelled, the restore stays staged and is applied at the next
            // start. Clearing RestartWithFile stops a later normal exit from relaunching.
            if (!closed)
            {
                App.RestartWithFile = null;
                Toast.Show(Loc.T("下次启动时恢复备份"), ToastKind.Info, null, null, 0);
                return;
            }
            // Shutdown runs only after this window has closed, so the app restarts into the staged
            // restore.
            System.Windows.Application.Current.Shutdown();
        }

        private void ChangeBackupFolder()
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = Loc.T("选择备份位置（建议选择其他硬盘或网盘同步文件夹）"),
                InitialDirectory = LocalBackup.Directory,
            };
            if (dlg.ShowDialog(this) != true) return;

            string folder = dlg.FolderName;
            // Paths are compared fully resolved, case-insensitively and without a trailing
            // backslash. For example, "C:\Data\Backup\" and "c:\data\backup" match. Choosing the
            // default folder stores "", so the setting keeps following DefaultDirectory.
            bool isDefault = string.Equals(
                Path.GetFullPath(folder).TrimEnd('\\'),
                Path.GetFullPath(LocalBackup.DefaultDirectory).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
            _settings.BackupDirectory = isDefault ? "" : folder;
            SettingsManager.Save();
            // Backs up to the new folder at once instead of waiting for the next scheduled time.
            BackupNow();   // 换目录后立刻备份到新位置，别等下一个定时点
        }

        // ─── Command Palette ─────────────────────────────────────

        private void ToggleCommandPalette()
        {
            if (_commandPalette == null)
            {
                _commandPalette = new CommandPalette();
                Grid.SetRowSpan(_commandPalette, 2);
                Panel.SetZIndex(_commandPalette, 2000);
                UiScale.Attach(_commandPalette);
                WindowContentGrid.Children.Add(_commandPalette);
            }
            if (_commandPalette.IsOpen)
                _commandPalette.Hide();
            else
                _commandPalette.Show(PaletteCommands());
        }

        // 命令面板可直接调用的命令（对标 VS Code 的 Ctrl+Shift+P）
        // Gesture 里 + 表示组合键本身（Ctrl++），直接显示不走 ToFriendlyShortcut
        private List<PaletteCommand> PaletteCommands()
        {
            string tools = Loc.T("工具"), view = Loc.T("视图"), file = Loc.T("文件"),
                   app = Loc.T("OrchidNote"), export = Loc.T("导出与打印"), page = Loc.T("页面");
            // f.Group indexes this array, so its order must match the toolbar group numbering.
            // Indexes 0 and 5 both map to the view category.
            string[] groups = [view, Loc.T("阅读"), Loc.T("标记"), page, export, view];
            var commands = new List<PaletteCommand>
            {
                new(Loc.T("打开文件"), file, "Ctrl+O", "open pdf", () => OpenPdf_Click(this, new RoutedEventArgs())),
                new(Loc.T("在读：最近读的文档"), file, "Ctrl+Shift+O",
                    "home recent books documents library 书架 文档 首页 最近", ShowHome),
                new(Loc.T("保存标记"), file, "Ctrl+S", "save", SaveMarksCommand, () => _pdfDocument != null),
                new(Loc.T("另存为无密码文档"), file, "",
                    "password decrypt unlock encrypted 密码 解密 加密 移除",
                    SaveUnprotectedCopy, () => IsProtectedDocument),
                new(Loc.T("导出本目录及子目录所有带标记的 PDF"), export, "", "batch export folder marked 批量 导出",
                    () => ExportMarkedTree_Click(this, new RoutedEventArgs()), () => _annotationDb != null),
                new(Loc.T("导出带标记的文件夹副本"), export, "", "copy folder marked export 副本 复制 文件夹 导出",
                    () => ExportMarkedFolderCopy_Click(this, new RoutedEventArgs()), () => _annotationDb != null),
                new(Loc.T("导出为 Word"), export, "", "export word docx doc 导出 文档",
                    () => ExportWord_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("导出 Markdown"), export, "Ctrl+Shift+E", "export markdown md",
                    () => ExportMarkdown_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("搜索"), view, "Ctrl+F", "search find 查找", OpenSearchPanel, () => _pdfDocument != null),
                new(Loc.T("大纲"), view, "", "outline bookmarks 书签 目录", ShowOutlineTab,
                    () => _pdfDocument != null),
                new(Loc.T("全屏"), view, "F11", "fullscreen", ToggleFullscreen),
                new(Loc.T("放大"), view, "Ctrl++", "zoom in 缩放",
                    () => ZoomIn_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("缩小"), view, "Ctrl+-", "zoom out 缩放",
                    () => ZoomOut_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("缩放到 100%"), view, "Ctrl+0", "zoom reset 缩放",
                    () => ZoomReset_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("适合宽度"), view, "", "fit width 缩放",
                    () => ZoomFitWidth_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("适合页面"), view, "", "fit page 缩放",
                    () => ZoomFitPage_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("单页"), view, "", "single page one column 一列 单页 布局",
                    () => SpreadSingle_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("双页"), view, "", "two pages double spread facing book 对开 双页 布局",
                    () => SpreadDouble_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("白天模式"), view, "", "light theme 主题", () => SetThemeMode("Light")),
                new(Loc.T("夜间模式"), view, "", "dark night theme 主题 黑", () => SetThemeMode("Dark")),
                new(Loc.T("签名 / 盖章"), page, "", "sign signature seal stamp 签名 盖章 印章 手写",
                    () => SignButton_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
                new(Loc.T("骑缝章"), page, "", "seal seam cross page stamp 骑缝章 骑缝 印章 盖章",
                    ShowSealSeamDialog, () => _pdfDocument != null),
                new(Loc.T("问 AI"), tools, "Alt+Q", "ask ai chat 提问", () => TitleBarAsk_Click(this, new RoutedEventArgs())),
                new(Loc.T("显示 / 收起晾图架"), tools, "Ctrl+Alt+T", "screenshot 截图",
                    ScreenshotLine.ScreenshotLineHost.Toggle,
                    () => ScreenshotLine.ScreenshotLineHost.Enabled),
                new(Loc.T("立即备份"), tools, "", "backup", BackupNow),
                new(Loc.T("设置"), app, "Ctrl+,", "settings preferences options 选项",
                    () => OpenSettings()),
                new(Loc.T("自定义工具栏"), app, "", "toolbar customize buttons 工具栏 按钮",
                    () => OpenToolbarWindow(null)),
                new(Loc.T("快捷键"), app, "?", "shortcuts keys 键盘",
                    () => Shortcuts.ShowSheet(this)),
                new(Loc.T("打开上手指南"), app, "", "guide getting started tutorial 教程 新手", OpenGuide),
                new(Loc.T("检查更新"), app, "", "update",
                    () => _ = CheckForUpdatesAsync(true)),
                new(Loc.T("帮助手册"), app, "F1", "help manual docs 说明 文档",
                    () => OpenHelp()),
                new(Loc.T("关于 OrchidNote"), app, "", "about version 版本", ShowAboutDialog),
            };

            // 工具栏的开关 / 切换 / 数值类按钮也能搜到
            int insert = commands.FindIndex(c => c.Keys.StartsWith("Ctrl+S"));
            // Every gesture starting with "Ctrl+Shift" also starts with "Ctrl+S", so the first
            // match is the Ctrl+Shift+O entry at index 1. Toolbar commands are therefore inserted
            // right after "打开文件". A list with no such gesture gives -1, which Insert rejects.
            var named = new HashSet<string>(commands.Select(c => c.Title));
            foreach (var f in _toolbarFeatures.Where(f => f.Header.Length > 0 && !named.Contains(f.Header)))
                commands.Insert(insert++, new PaletteCommand(
                    f.Header, groups[f.Group], f.Gesture, f.Id, () => InvokeFeature(f), () => f.IsEnabled?.Invoke() ?? true));

            // This set is rebuilt after the toolbar insertions, so settings entries are also
            // skipped when a toolbar header already uses their title.
            var titles = new HashSet<string>(commands.Select(c => c.Title));

            // 设置里的每一项都能搜到
            foreach (var e in SettingsIndex().Where(e => e.Set != null && !titles.Contains(e.Title)))
                commands.Add(new PaletteCommand(e.Title,
                    Loc.F("设置 · {0}", e.PageTitle), "", e.Description ?? "",
                    () => _ = SettingsSearchPage.InvokeSet(e)) { SearchOnly = true });

            string[] order = [file, export, view, Loc.T("阅读"), Loc.T("标记"), page, tools, app];
            // OrderBy is stable, so commands keep their list order within each category. A
            // category missing from order, such as the "设置 · …" entries, gets IndexOf -1 and sorts
            // ahead of the file group.
            return commands
                .OrderBy(c => Array.IndexOf(order, c.Group))
                .ToList();
        }

#if REPEAT // ShowOutlineTab(): built from MainWindow.Foundation.cs
        private void ShowOutlineTab()
        {
            if (!IsSidebarOpen)
                ToggleFileBrowser_Click(this, new RoutedEventArgs());
            // The sidebar is opened first when closed, so the outline tab is visible.
            SidebarOutlineTab.IsChecked = true;
        }
#endif

        // 启动后检查：不是默认 PDF 打开方式就提示一句（提醒被点掉后不再检查）
#if REPEAT // InitDefaultPdfCheck(): built from MainWindow.Foundation.cs
        private void InitDefaultPdfCheck()
        {
            if (!_settings.DefaultPdfReminder || !DefaultPdfApp.IsRegistered) return;
            // The timer fires once; its tick stops it first.
            var timer = new Timer { Interval = TimeSpan.FromSeconds(30) }; // 刚启动不抢注意力
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                var now = DateTimeOffset.UtcNow;
                var previous = _settings.DefaultPdfCheckedAt;
                if (previous is { } last && now - last < DefaultPdfCheckInterval)
                    return;
                // The timestamp is saved before the default check, so at most one check runs per
                // DefaultPdfCheckInterval.
                _settings.DefaultPdfCheckedAt = now;
                SettingsManager.Save();
                // The first check ever only records the time. A reminder can appear only from the
                // second check on.
                if (previous == null || DefaultPdfApp.IsDefault) return;
                Logger.Log("[默认程序] OrchidNote 不是默认的 PDF 程序，提醒一次");
                Toast.Show(Loc.T("双击 PDF 不是用 OrchidNote 打开"), ToastKind.Info,
                    Loc.T("设为默认"), DefaultPdfApp.OpenSystemSettings, 15000,
                    Loc.T("不再提醒"), () => { _settings.DefaultPdfReminder = false; SettingsManager.Save(); });
            };
            timer.Start();
        }
#endif

        private IEnumerable<(string Id, System.Windows.Controls.RadioButton Button)> ToolButtons()
        {
            yield return ("select", TextSelectMode);
            yield return ("regionask", RegionAskMode);
            yield return ("move", MoveMode);
            yield return ("pen", PenMode);
            yield return ("highlighter", HighlighterMode);
            yield return ("rect", RectMode);
            yield return ("textbox", TextBoxMode);
            yield return ("eraser", EraserMode);
            yield return ("objectedit", ObjectEditMode);
        }

        // “上次用的工具”是每份文档自己的状态，不是用户偏好。
        private static bool IsRestorableTool(string? id) =>
            id is "select" or "move" or "pen" or "highlighter" or "rect" or "textbox";

        private void InitDocumentTool()
        {
            foreach (var (id, button) in ToolButtons())
                button.Checked += (_, _) => RememberDocumentTool(id);
        }

        private void RememberDocumentTool(string id)
        {
            if (_applyingDocumentTool || string.IsNullOrEmpty(_currentPdfPath)) return;
            _pageStateManager.UpdateTool(_currentPdfPath, id);
        }

        private string ToolForDocument(string filePath)
        {
            // Only highlighter or pen are honoured as a startup tool; anything else starts with
            // select. This applies only to documents with no remembered tool.
            var startup = _settings.StartupTool is "highlighter" or "pen" ? _settings.StartupTool : "select";
            var remembered = _pageStateManager.TryGetState(filePath)?.Tool;
            if (remembered == null) return startup;
            // A remembered tool outside the restorable set, such as eraser or objectedit, falls
            // back to select.
            return IsRestorableTool(remembered) ? remembered : "select";
        }

        private void ApplyDocumentTool(string id)
        {
            // Protected documents only keep the select and move tools.
            if (IsProtectedDocument && id is not ("select" or "move")) id = "select"; // 保护态只留查看
            var button = ToolButtons().FirstOrDefault(v => v.Id == id).Button ?? TextSelectMode;
            // An already checked button raises no Checked event, so this returns early and nothing
            // is recorded.
            if (button.IsChecked == true) return;
            // The flag stops the Checked handler from recording while the tool is switched in
            // code. The id is recorded once below instead.
            _applyingDocumentTool = true;
            try { button.IsChecked = true; }
            finally { _applyingDocumentTool = false; }
            RememberDocumentTool(id);
        }

        // ─── Form filling ────────────────────────────────────────
        // 表单字段是 PDF 自带的可填写空格。

        private void InitFormFill()
        {
            FormFieldLayer.SessionProvider = () => FormSession;
            FormFieldLayer.Blocked = reason =>
            {
                if (IsProtectedDocument) { ToastProtected(); return; }
                Toast.Show(Loc.F("{0}，表单只能查看", reason), ToastKind.Info, null, null, 5000);
            };
            FormFieldLayer.BringPageIntoView = BringFormPageIntoView;
            FormFieldLayer.SaveRequested = () =>
            {
                if (HasPendingPageChanges)
                    SavePageChangesAsync(reload: true, quiet: false, restoreTool: PdfAnnotator.ObjectEdit.ObjectEditSession.ToolActive);
            };
            PagesContainer.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // A click outside the field editor commits all open edits.
                if (FormFieldLayer.IsEditing && !FormFieldLayer.IsInEditor(e.OriginalSource as DependencyObject))
                    FormFieldLayer.CommitAll();
            };
        }

        private FormFillSession? FormSession
        {
            get
            {
                var document = _pdfDocument;
                if (document == null || string.IsNullOrEmpty(_currentPdfPath)) return null;
                // The session is tied to one document instance. Opening another document builds a
                // new one and unhooks the old Changed handler, so the old session no longer
                // updates the bar.
                if (!ReferenceEquals(_formSession?.Document, document))
                {
                    if (_formSession != null) _formSession.Changed -= FormSession_Changed;
                    _formSession = new FormFillSession(document, _currentPdfPath) { BlockReason = document.RewriteBlockReason };
                    _formSession.Changed += FormSession_Changed;
                }
                return _formSession;
            }
        }

        private void FormSession_Changed(string? name) => UpdateObjectEditBar();

        /// <summary>
        /// A session left over from a previous document never counts as pending.
        /// </summary>
        private bool HasPendingFormFills =>
            _formSession != null && _pdfDocument != null
            && ReferenceEquals(_formSession.Document, _pdfDocument) && _formSession.IsDirty;

        private int PendingFormFillCount => HasPendingFormFills ? _formSession!.PendingCount : 0;

        private void BringFormPageIntoView(int page, System.Action then)
        {
            // An out-of-range page returns without scrolling and without calling the callback.
            if (MainScrollViewer == null || page < 0 || page >= _pages.Count) return;
            double target = ReadyPagesPanel()?.GetPageOffset(page) ?? -1;
            double current = MainScrollViewer.VerticalOffset;
            double viewport = MainScrollViewer.ViewportHeight;
            // Scrolls only when the page top is unknown (-1), above the viewport, or within 60 px
            // of its bottom edge.
            if (target < 0 || target < current || target > current + viewport - 60) ScrollToPage(page);
            // The callback runs at idle priority, after any scroll and layout have settled. It
            // runs even when no scroll was needed.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, then);
        }

        private async Task<int> WriteFormFillsAsync(string source, string dest)
        {
            // Pending is copied so the background writer works on a snapshot while the UI can keep
            // changing fills.
            var values = new Dictionary<string, FormValue>(_formSession!.Pending);
            return await Task.Run(() => FormFillWriter.Apply(source, dest, values, Logger.Log));
        }

        // ─── Toolbar dim ─────────────────────────────────────────
#if REPEAT // InitToolbarDim(): built from MainWindow.Foundation.cs
        private void InitToolbarDim()
        {
            _toolbarIdleTimer = new Timer { Interval = TimeSpan.FromMilliseconds(1500) };
            _toolbarIdleTimer.Tick += (_, _) =>
            {
                _toolbarIdleTimer.Stop();
                // Dims only while the toolbar is collapsed, not hovered and not being dragged.
                if (!_toolbarCollapsed || DraggableToolbar.IsMouseOver || _isDraggingToolbar) return;
                _toolbarIdle = true;
                UpdateChromeOpacity();
            };
            DraggableToolbar.MouseEnter += (_, _) =>
            {
                _toolbarIdleTimer.Stop();
                if (!_toolbarIdle) return;
                _toolbarIdle = false;
                UpdateChromeOpacity();
            };
            DraggableToolbar.MouseLeave += (_, _) => RestartToolbarIdle();
            // Collapsing is deferred to Loaded priority so it runs once the window content exists.
            // It is checked again then in case the toolbar was collapsed in the meantime.
            if (_settings.ToolbarCollapsed && !_toolbarCollapsed)
                Dispatcher.BeginInvoke(() => { if (!_toolbarCollapsed) ToggleToolbarCollapse(); },
                                       System.Windows.Threading.DispatcherPriority.Loaded);
        }
#endif

        private void OnToolbarCollapsedChanged()
        {
            _settings.ToolbarCollapsed = _toolbarCollapsed;
            SaveSettingsDelayed();
            // Any collapse change first returns the toolbar to full opacity.
            _toolbarIdle = false;
            UpdateChromeOpacity();
            RestartToolbarIdle();
            SetToolbarFaded(false);
            RestartToolbarFadeTimer();
        }

#if REPEAT // RestartToolbarIdle(): built from MainWindow.Foundation.cs
        private void RestartToolbarIdle()
        {
            if (_toolbarIdleTimer == null) return;
            _toolbarIdleTimer.Stop();
            // The idle timer only runs while collapsed, so an expanded toolbar never dims.
            if (_toolbarCollapsed) _toolbarIdleTimer.Start();
        }
#endif

#if REPEAT // UpdateChromeOpacity(): built from MainWindow.Foundation.cs
        private void UpdateChromeOpacity()
        {
            FadeTo(DraggableToolbar, _toolbarCollapsed && _toolbarIdle ? ToolbarIdleOpacity : 1);
        }
#endif

        // 每次 FadeTo 都从当前不透明度起步，BeginAnimation 覆盖正在进行的动画
#if REPEAT // FadeTo(UIElement,double): built from MainWindow.Foundation.cs
        private static void FadeTo(UIElement el, double to)
        {
            // Starting from the current opacity lets a new fade take over mid-animation without a
            // jump. Fading up uses MotionBase and fading down uses MotionIdle.
            double from = el.Opacity;
            el.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(from, to, to > from ? DesignTokens.MotionBase : DesignTokens.MotionIdle)
                    { FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd });
        }
#endif

        // ─── Fullscreen ──────────────────────────────────────────
#if REPEAT // ToggleFullscreen(): built from MainWindow.Foundation.cs
        private void ToggleFullscreen()
        {
            if (_isFullscreen) ExitFullscreen();
            else EnterFullscreen();
        }
#endif

#if REPEAT // EnterFullscreen(): built from MainWindow.Foundation.cs
        private void EnterFullscreen()
        {
            if (_isFullscreen) return;
            _isFullscreen = true;

            _fsWindowState = WindowState;
            _fsWindowStyle = WindowStyle;
            _fsResizeMode = ResizeMode;

            // Maximized is left first so that setting Maximized below, with no border, lays the
            // window out again to cover the screen.
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            UpdateTitleBarLayout();

            Toast.Once("fullscreen", Loc.T("按 F11 或 Esc 退出全屏"));
        }
#endif

#if REPEAT // ExitFullscreen(): built from MainWindow.Foundation.cs
        private void ExitFullscreen()
        {
            if (!_isFullscreen) return;
            _isFullscreen = false;

            // The window goes back to Normal before the saved style and state return, mirroring
            // the order used on entry.
            WindowState = WindowState.Normal;
            WindowStyle = _fsWindowStyle;
            ResizeMode = _fsResizeMode;
            WindowState = _fsWindowState;

            UpdateTitleBarLayout();
        }
#endif

        // ─── Guide / first run ───────────────────────────────────

        /// <summary>
        /// 第一次启动：打开上手指南。
        /// </summary>
#if REPEAT // MaybeOpenFirstRunGuide(): built from MainWindow.Foundation.cs
        private void MaybeOpenFirstRunGuide()
        {
            if (_settings.FirstRunGuideShown) return;
            // Data counts as fresh only when no login prompt has been shown and there are no
            // recent files.
            bool freshData = !_settings.FirstRunLoginShown && (_settings.RecentFiles?.Count ?? 0) == 0;
            // The flag is saved before deciding, so the guide is offered at most once, even when
            // this start skips it.
            _settings.FirstRunGuideShown = true;
            SettingsManager.Save();
            // 有最近文档或通过命令行打开文件时不插队 —— 用户本来就要看东西
            if (!freshData || Environment.GetCommandLineArgs().Length > 1 || _pdfDocument != null)
                return;
            OpenGuide();
        }
#endif

        /// <summary>在阅读器里打开上手指南</summary>
#if REPEAT // OpenGuide(): built from MainWindow.Foundation.cs
        private void OpenGuide()
        {
            var path = PrepareGuide();
            if (path == null) { Toast.Warning(Loc.T("找不到上手指南文件，请重新安装 OrchidNote")); return; }
            LoadPdf(path);
        }
#endif

        /// <summary>按界面语言找程序目录里的指南，复制到数据目录后返回副本路径；复制失败就返回原文件。</summary>
#if REPEAT // PrepareGuide(): built from MainWindow.Foundation.cs
        private static string? PrepareGuide()
        {
            // 按界面语言取对应的指南，没有就用中文版
            var uiLang = TranslationSource.Instance.CurrentLanguage;
            string? src = null;
            // The UI language is tried first, then zh-CN.
            foreach (var lang in new[] { uiLang, "zh-CN" })
            {
                var candidate = Path.Combine(AppContext.BaseDirectory, "Guide", $"guide.{lang}.pdf");
                if (File.Exists(candidate)) { src = candidate; break; }
            }
            if (src == null) return null;
            try
            {
                // 按界面语言命名：切换语言后重开指南不会打开旧语言那份副本
                var dir = Path.Combine(AppPaths.DataDir, "Guide");
                Directory.CreateDirectory(dir);
                // The copy is named in the UI language, so each language gets its own file.
                var dst = Path.Combine(dir, Loc.T("OrchidNote 上手指南") + ".pdf");
                var s = new FileInfo(src);
                var d = new FileInfo(dst);
                // Size is the only change test. A same-length copy is reused.
                if (!d.Exists || d.Length != s.Length) File.Copy(src, dst, overwrite: true);
                return dst;
            }
            catch (Exception ex)
            {
                Logger.Log("[上手指南] 复制失败，直接打开程序目录里的: " + ex.Message);
                // When copying fails, the guide opens straight from the program directory.
                return src;
            }
        }
#endif

        // ─── Help ────────────────────────────────────────────────
#if REPEAT // OpenHelp(string): built from MainWindow.Foundation.cs
        private void OpenHelp(string? topic = null) =>
            PdfAnnotator.Help.HelpWindow.Show(this, topic);
#endif

#if REPEAT // UserMenuHelp_Click(object,RoutedEventArgs): built from MainWindow.Foundation.cs
        private void UserMenuHelp_Click(object sender, RoutedEventArgs e) => OpenHelp();
#endif
    }
}
