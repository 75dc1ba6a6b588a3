namespace PdfAnnotator;

using Microsoft.Win32;
using PdfAnnotator.Localization;
using PdfAnnotator.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfGroup = System.Windows.Media.GeneralTransformGroup;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfTransform = System.Windows.Media.Transform;

public partial class MainWindow : Window
{
    // ——— 命令板与设置搜索 ———
#if REPEAT // PaletteCommands(): built from MainWindow.PaletteAndForms.cs
    private List<PaletteCommand> PaletteCommands()
    {
        string cToolCategory = Loc.T("工具");
        string cViewCategory = Loc.T("视图");
        string cFileCategory = Loc.T("文件");
        string cAppCategory = Loc.T("OrchidNote");

        var commands = new List<PaletteCommand>
        {
            new(Loc.T("打开文件…"), cFileCategory, "Ctrl+O", "open pdf", () => OpenPdf_Click(this, new RoutedEventArgs())),
            new(Loc.T("在读：最近读的书"), cFileCategory, "Ctrl+Shift+O", "home recent books library 书架 首页 最近", () => ShowHome()),
            new(Loc.T("保存标记"), cFileCategory, "Ctrl+S", "save", () => SaveMarksCommand(), () => _pdfDocument != null),
            new(Loc.T("另存为无密码文档"), cFileCategory, "", "password decrypt unlock encrypted 密码 解密 加密 移除", SaveUnprotectedCopy, () => IsProtectedDocument),
            new(Loc.T("导出 Markdown"), cFileCategory, "Ctrl+Shift+E", "export markdown md", () => ExportMarkdown_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
            new(Loc.T("搜索"), cViewCategory, "Ctrl+F", "search find 查找", OpenSearchPanel, () => _pdfDocument != null),
            new(Loc.T("大纲"), cViewCategory, "", "outline bookmarks 书签 目录", ShowOutlineTab, () => _pdfDocument != null),
            new(Loc.T("全屏"), cViewCategory, "F11", "fullscreen", () => ToggleFullscreen()),
            new(Loc.T("放大"), cViewCategory, "Ctrl++", "zoom in 缩放", () => ZoomIn_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
            new(Loc.T("缩小"), cViewCategory, "Ctrl+-", "zoom out 缩放", () => ZoomOut_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
            new(Loc.T("缩放到 100%"), cViewCategory, "Ctrl+0", "zoom reset 缩放", () => ZoomReset_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
            new(Loc.T("适合宽度"), cViewCategory, "", "fit width 缩放", () => ZoomFitWidth_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
            new(Loc.T("适合页面"), cViewCategory, "", "fit page 缩放", () => ZoomFitPage_Click(this, new RoutedEventArgs()), () => _pdfDocument != null),
            new(Loc.T("白天模式"), cViewCategory, "", "light theme 主题", () => SetThemeMode("Light")),
            new(Loc.T("夜间模式"), cViewCategory, "", "dark night theme 主题 黑", () => SetThemeMode("Dark")),
            new(Loc.T("问 AI"), cToolCategory, "Alt+Q", "ask ai chat 提问", () => TitleBarAsk_Click(this, new RoutedEventArgs())),
            new(Loc.T("显示 / 收起晾图架"), cToolCategory, "Ctrl+Alt+T", "screenshot 截图", ScreenshotLine.ScreenshotLineHost.Toggle,  () => ScreenshotLine.ScreenshotLineHost.Enabled),
            new(Loc.T("立即备份"), cToolCategory, "", "backup", () => BackupNow()),
            new(Loc.T("设置"), cAppCategory, "Ctrl+,", "settings preferences options 选项", () => OpenSettings()),
            new(Loc.T("快捷键"), cAppCategory, "?", "shortcuts keys 键盘", () => Shortcuts.ShowSheet(this)),
            new(Loc.T("打开上手指南"), cAppCategory, "", "guide getting started tutorial 教程 新手", () => OpenGuide()),
            new(Loc.T("检查更新"), cAppCategory, "", "update", () => UserMenuCheckUpdate_Click(this, new RoutedEventArgs())),
            new(Loc.T("帮助手册"), cAppCategory, "F1", "help manual docs 说明 文档", () => OpenHelp()),
            new(Loc.T("关于 OrchidNote"), cAppCategory, "", "about version 版本", () => ShowAboutDialog()),
        };

        // Toolbar features are inserted just before the first app-category command, so they sit at
        // the end of the tool group. If no app-category command existed, FindIndex would give -1
        // and Insert would throw.
        int insertAt = commands.FindIndex(c => c.Group == cAppCategory);
        foreach (ToolbarFeature feature in _toolbarFeatures.Where(f => f.Id != "theme" && f.Id != "settings"))
        {
            // The post-increment keeps the features in their original order, each one placed after
            // the one before it.
            commands.Insert(insertAt++, new PaletteCommand(
                feature.Header.TrimEnd('…'), cToolCategory, feature.Gesture, feature.Id,
                () => InvokeFeature(feature),
                () => feature.IsEnabled?.Invoke() ?? true));
        }
        // A settings entry whose title already names a command is skipped, so the palette never
        // lists the same title twice.
        var titles = new HashSet<string>(commands.Select(c => c.Title));
        foreach (SettingsEntry entry in SettingsIndex().Where(e => !titles.Contains(e.Title)))
        {
            commands.Add(new PaletteCommand(entry.Title, Loc.F("设置 · {0}", entry.PageTitle), "", entry.Description ?? "",
                () => OpenSettings(entry.PageKey, entry.AreaTitle)));
        }
        return commands;
    }
#endif

    // ——— 大纲 ———
    private void ShowOutlineTab()
    {
        if (!IsSidebarOpen) ToggleFileBrowser_Click(this, new RoutedEventArgs());
        SidebarOutlineTab.IsChecked = true;
    }

    // ——— 默认 PDF ———
    private void InitDefaultPdfCheck()
    {
        if (!_settings.DefaultPdfReminder) return;
        if (!DefaultPdfApp.IsRegistered) return;
        // The check waits 30 seconds after start, and the timer stops on its first tick, so it
        // fires only once per launch.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            var now = DateTimeOffset.UtcNow;
            DateTimeOffset? checkedAt = _settings.DefaultPdfCheckedAt;
            // The check runs at most once per DefaultPdfCheckInterval. The timestamp is saved
            // before the default is tested, so a dismissed toast does not return on the next
            // launch.
            if (checkedAt is { } last && now - last < DefaultPdfCheckInterval) return;
            _settings.DefaultPdfCheckedAt = now;
            SettingsManager.Save();
            // A missing earlier timestamp means this is the first check. That run only records the
            // time and does not remind, so the first reminder comes one interval later.
            if (checkedAt is null || DefaultPdfApp.IsDefault) return;
            Logger.Log("[默认程序] OrchidNote 不是默认的 PDF 程序，提醒一次");
            Toast.Show(Loc.T("双击 PDF 现在不是用 OrchidNote 打开。"), ToastKind.Info, Loc.T("设为默认"), DefaultPdfApp.OpenSystemSettings, 15000,
                Loc.T("不再提醒"), () => { _settings.DefaultPdfReminder = false; SettingsManager.Save(); });
        };
        timer.Start();
    }
    // ——— 全屏 ———
    private void ToggleFullscreen()
    {
        if (_isFullscreen) ExitFullscreen(); else EnterFullscreen();
    }

    private void EnterFullscreen()
    {
        if (_isFullscreen) return;
        _isFullscreen = true;
        // The state, style and resize mode are saved here so that ExitFullscreen can restore them
        // exactly.
        _fsWindowState = WindowState;
        _fsWindowStyle = WindowStyle;
        _fsResizeMode = ResizeMode;
        // The window is dropped to Normal before the style changes and then maximized again.
        // Switching the style while the window is already maximized can leave the old frame's size
        // in place, so it would not cover the screen.
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        UpdateTitleBarLayout();
        Toast.Show(Loc.T("全屏：F11 或 Esc 退出"));
    }

    private void ExitFullscreen()
    {
        if (!_isFullscreen) return;
        _isFullscreen = false;
        // The window goes to Normal first, so the restored style and resize mode take effect
        // before the saved state is reapplied.
        WindowState = WindowState.Normal;
        WindowStyle = _fsWindowStyle;
        ResizeMode = _fsResizeMode;
        WindowState = _fsWindowState;
        UpdateTitleBarLayout();
    }

    // ——— 工具栏折叠 ———
    /// 折起的工具栏放一阵子没事，停住继续会淡下去；鼠标一压上去就回来。
    private void InitToolbarDim()
    {
        _toolbarIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _toolbarIdleTimer.Tick += (_, _) =>
        {
            _toolbarIdleTimer.Stop();
            // The toolbar only fades when it is collapsed and the mouse is neither over it nor
            // dragging it.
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
        // The saved collapse is applied at Loaded priority, after layout. The inner check stops a
        // collapse that happened in the meantime from being toggled back open.
        if (_settings.ToolbarCollapsed && !_toolbarCollapsed)
            Dispatcher.BeginInvoke(new Action(() => { if (!_toolbarCollapsed) ToggleToolbarCollapse(); }), DispatcherPriority.Loaded);
    }

#if REPEAT // OnToolbarCollapsedChanged(): built from MainWindow.PaletteAndForms.cs
    private void OnToolbarCollapsedChanged()
    {
        _settings.ToolbarCollapsed = _toolbarCollapsed;  // 下次打开还是这个状态
        SaveSettingsDelayed();
        // A change of collapse state always brings the toolbar back to full opacity. The idle
        // countdown then starts again, but only while the toolbar is collapsed.
        _toolbarIdle = false;
        UpdateChromeOpacity();
        RestartToolbarIdle();
    }
#endif

    private void RestartToolbarIdle()
    {
        // This can be called before InitToolbarDim has created the timer.
        if (_toolbarIdleTimer == null) return;
        _toolbarIdleTimer.Stop();
        if (_toolbarCollapsed) _toolbarIdleTimer.Start();
    }

    private void UpdateChromeOpacity()
    {
        FadeTo(DraggableToolbar, (_toolbarCollapsed && _toolbarIdle) ? ToolbarIdleOpacity : 1.0);
    }

    private static void FadeTo(UIElement el, double to)
    {
        // The fade starts from the current opacity, so an interrupted fade continues from where it
        // stopped. Fading in uses MotionBase and fading out uses MotionIdle.
        double from = el.Opacity;
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(from, to,
            to > from ? DesignTokens.MotionBase : DesignTokens.MotionIdle) { FillBehavior = FillBehavior.HoldEnd });
    }

    // ——— 上手指南 ———
    // 第一次打开自动覆盖新版本的指南；读过已经留下痕迹就不再自动打开
    private void MaybeOpenFirstRunGuide()
    {
        if (_settings.FirstRunGuideShown) return;
        // The flag is set and saved before anything else, so the guide opens automatically at most
        // once, even if opening it fails.
        _settings.FirstRunGuideShown = true;
        SettingsManager.Save();
        bool readBefore = _settings.FirstRunLoginShown || (_settings.RecentFiles?.Count ?? 0) > 0;
        // The guide is skipped when there are signs of earlier use, when a file was passed on the
        // command line, or when a document is already open.
        if (readBefore || Environment.GetCommandLineArgs().Length > 1 || _pdfDocument != null) return;
        OpenGuide();
    }

    /// 指南摆到覆盖窗口里——同一个程序别起几条读书的窗口
    private void OpenGuide()
    {
        string? path = PrepareGuide();
        if (path == null) { Toast.Warning(Loc.T("找不到上手指南文件，可能安装不完整")); return; }
        LoadPdf(path);
    }

    /// 挑当前语言的指南，找不到就用中文的
    private static string? PrepareGuide()
    {
        string language = Localization.TranslationSource.Instance.CurrentLanguage;
        string? source = null;
        // The current language is tried first, then zh-CN. If both files are missing, the result
        // is null.
        foreach (string tag in new[] { language, "zh-CN" })
        {
            string candidate = Path.Combine(AppContext.BaseDirectory, "Guide", $"guide.{tag}.pdf");
            if (File.Exists(candidate)) { source = candidate; break; }
        }
        if (source == null) return null;
        try
        {
            // 名字带文档标题是让多开和最近记录一眼看清
            string dir = Path.Combine(AppPaths.DataDir, "Guide");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, Loc.T("OrchidNote 上手指南") + ".pdf");
            var src = new FileInfo(source);
            var dst = new FileInfo(path);
            // The file is copied again only when it is missing or its size differs from the
            // source. A changed guide with the same length is not refreshed.
            if (!dst.Exists || dst.Length != src.Length) File.Copy(source, path, true);
            return path;
        }
        catch (Exception ex)
        {
            Logger.Log($"[上手指南] 复制失败，直接打开程序目录里的: {ex.Message}");
            // If the copy fails, the guide opens straight from the install folder.
            return source;
        }
    }

    // ——— 帮助手册 ———
    /// 手册摆到覆盖窗口里：它可以复制、可以全文找，比压缩的图文还好翻；顺着功能名就地查（稳定的主题名，不用整串 anchor 记 ID）
    private void OpenHelp(string? topic = null)
    {
        Help.HelpWindow.Show(this, topic);
    }

    private void UserMenuHelp_Click(object sender, RoutedEventArgs e)
    {
        OpenHelp(null);
    }

    /// `orchidnote:…` 这套自定义地址的唯一收口，供应文档跳转调用
    private void HandleAppLink(string url)
    {
        // The caller must pass a url that starts with "orchidnote:". The text up to the first '/'
        // picks the action, and the rest becomes its argument, or null if there is no '/'.
        string body = url.Substring("orchidnote:".Length);
        int slash = body.IndexOf('/');
        string host = slash < 0 ? body : body[..slash];
        string? arg = slash < 0 ? null : body[(slash + 1)..];
        switch (host)
        {
            case "help": OpenHelp(arg); break;
            case "settings": OpenSettings(arg, null); break;
            // Activate brings the window to the front, because a link can arrive while another
            // window has focus.
            case "guide": OpenGuide(); Activate(); break;
            case "shortcuts": Shortcuts.ShowSheet(this); break;
            case "palette": Activate(); ToggleCommandPalette(); break;
            default: Logger.Log($"[帮助] 不认识的链接 {url}"); break;
        }
    }
}
