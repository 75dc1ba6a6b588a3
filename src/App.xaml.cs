/*
 * Starts and stops the WPF application. OnStartup sets the global font, hooks the three
 * unhandled-exception sources, and loads settings. It then applies UI scale, theme and language.
 * After that it either runs a "--" command-line mode and shuts down, or opens a MainWindow,
 * optionally with a file or an image question. ApplyTheme swaps the merged theme and skin
 * dictionaries and writes accent brushes at the top level, skipping the work when the theme, skin
 * and accent key is unchanged. ShowUnhandledProblem asks the open main windows to save and shows a
 * throttled error dialog. OnExit releases shared resources and may launch an installer or restart
 * the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PdfAnnotator.Localization;
using PdfAnnotator;
namespace PdfAnnotator;

/// <summary>
/// App.xaml 的交互逻辑
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Replaces the default FontFamily for these element types and marks it Inherits, so child
    /// elements pick it up without a style. WPF accepts only one metadata override per property and
    /// type, so this must run at most once per process. A refused entry is caught on its own and
    /// does not skip the others.
    /// </summary>
    static void ApplyAppFontFamily()
    {
        var appFont = DesignTokens.AppFontFamily;
        foreach (var (property, type) in new (DependencyProperty, Type)[]
        {
            (TextElement.FontFamilyProperty, typeof(TextElement)),
            (TextBlock.FontFamilyProperty, typeof(TextBlock)),
            (Control.FontFamilyProperty, typeof(Window)), // 继承进每个窗口的控件
            (Control.FontFamilyProperty, typeof(ContextMenu)), // 独立根节点需单独挂
            (Control.FontFamilyProperty, typeof(ToolTip)),
        })
        {
            try
            {
                property.OverrideMetadata(type, new FrameworkPropertyMetadata(appFont,
                    FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender
                    | FrameworkPropertyMetadataOptions.AffectsMeasure));
            }
            catch (Exception ex)
            {
                // 某个类型拒绝覆盖不该因此中断启动；该类型那一项沿用系统默认字体
                Logger.LogError($"设置全局字体失败（{type.Name}），沿用系统默认", ex);
            }
        }
    }

    /// <summary>
    /// MinValue means no dialog has been closed yet, so the first problem is never throttled.
    /// </summary>
    private static DateTime _problemClosedAt = DateTime.MinValue; // 上次关闭通知的时间，用于节流

    /// <summary>
    /// Set while the problem dialog is up, so an exception raised meanwhile does not open a second
    /// one.
    /// </summary>
    static bool _problemShowing;

    /// <summary>当前已加载的“主题|皮肤”组合，用于跳过重复加载</summary>
    static string _appliedKey = "Light|Claude";

    /// <summary>可选皮肤；Claude 为默认，不额外加载皮肤字典</summary>
    public static readonly string[] Skins = { "Claude", "Linear", "Notion", "Vercel", "Supabase" };

    /// <summary>主题切换完成后触发</summary>
    public static event Action? ThemeApplied;

    /// <summary>命令行功能的功能门：先载入账号与权益（窗口启动时才做），再照界面里那样问。</summary>
    private static bool CommandLineEntitled(string feature)
    {
        // The login window may be the only window; closing it must not end the run with 0 before
        // the command decides its exit code.
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Account is loaded before Entitlements. The bool from Require decides whether the caller
        // runs the command or exits with code 1.
        Licensing.Account.Initialize();
        Licensing.Entitlements.Initialize();
        return Licensing.Entitlements.Require(feature);
    }

    /// <summary>
    /// Order matters here. Fonts come before any element renders, and the pending backup restore is
    /// applied before SettingsManager.Instance is first read. UI scale comes before any window, and
    /// theme and language before the main window. Every command-line mode that exits returns before
    /// a window is created.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 转换子进程（--convert-word）在没有其他转换实例运行时，尽早预热 Word 转换
        if (e.Args.Length > 1 && e.Args[0] == "--convert-word"
            && !WordConvertWindow.IsAnotherRunning())
        {
            // Prewarming also needs a path argument (Args.Length > 1) and is skipped when another
            // conversion instance is already running.
            WordToPdf.Prewarm();
        }

        // 测试环境：只设置全局字体，不走常规启动
        if (Environment.GetEnvironmentVariable("ORCHIDNOTE_HARNESS") == "1")
        {
            // With ORCHIDNOTE_HARNESS set to "1", no exception handlers, settings, theme or window
            // are set up; only the font is applied.
            ApplyAppFontFamily();
            return;
        }

        ApplyAppFontFamily(); // 全局预置字体，状态栏等位置在主题加载前渲染就不会用到系统中文字体（宋体）
        DesignTokens.ApplySystemMotionSetting(); // 系统动画关闭时降级转场运动
        // 捕获并显示未处理异常（之前静默让程序终止）
        DispatcherUnhandledException += (s, args) =>
        {
            // Marking the exception handled keeps the dispatcher loop, and with it every open
            // window, running; the user then sees the throttled problem dialog.
            Logger.LogError("未处理的 UI 异常", args.Exception);
            args.Handled = true; // 防止程序崩溃
            ShowUnhandledProblem(args.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            // ExceptionObject is typed object and may not be an Exception; such values are not
            // logged. This handler can only report, not keep the process alive.
            var ex = args.ExceptionObject as Exception;
            if (ex != null)
                Logger.LogError("未处理的域异常", ex);
        };
        TaskScheduler.UnobservedTaskException += (s, args) =>
        {
            Logger.LogError("未观测的任务异常", args.Exception);
            // SetObserved marks the task exception as handled once it has been logged.
            args.SetObserved();
        };

        Logger.Log("应用程序启动");
        // Only a "--" flag is written verbatim; a file argument is logged generically, so the
        // user's path does not reach the log.
        Logger.Log(e.Args.Length > 0
            ? $"命令行参数: {(e.Args[0].StartsWith("--") ? e.Args[0] : "文件")}，共 {e.Args.Length} 个"
            : "命令行参数: 无");

        // 后台清理过期日志（只留最近 7 天）
        Task.Run(() => Logger.CleanOldLogs(7));

        // 检查是否有右键菜单命令行参数
        bool isCommandLine = e.Args.Length > 0 && e.Args[0].StartsWith("--");
        // 命令行模式不应用待恢复的备份；必须在首次读取设置前应用，否则本轮仍是旧设置
        string? restoreNotice = isCommandLine
            ? null
            : LocalBackup.ApplyPendingRestore();

        // 加载设置（已含备份恢复，见上）
        var settings = SettingsManager.Instance;
        // The setting can only turn verbose logging on here, never off, so a value enabled earlier
        // stays.
        if (settings.VerboseLog)
        {
            Logger.VerboseEnabled = true;
        }
        // 界面缩放必须在任何窗口打开前生效
        UiScale.Apply(settings.UiScale);
        if (Logger.VerboseEnabled) { Logger.Log("详细日志已打开"); }

        Logger.Log("PDF 引擎: PDFium");

        // 应用主题（解析当前生效值后交给 ApplyTheme）
        settings.Theme = ThemeAuto.Resolve(ThemeAuto.ModeOf(settings), DateTime.Now);
        // The effective theme is worked out from the mode ThemeAuto.ModeOf reads and the current
        // time. It is written back into settings.Theme before ApplyTheme uses it.
        ApplyTheme(settings.Theme);
        Logger.Log($"应用主题: {settings.Theme}");
        Localization.TranslationSource.Instance.CurrentLanguage
            = Localization.TranslationSource.Resolve(settings.Language); // 应用界面语言（跟随系统=未存过）
        Logger.Log($"界面语言: {Localization.TranslationSource.Instance.CurrentLanguage}（设置: {settings.Language}）");

        // Set only by --ask-image; when non-null, the main window is asked about this image once
        // the dispatcher is idle.
        string? askImage = null;

        if (e.Args.Length > 0)
        {
            string arg = e.Args[0];

            // Flags are compared after ToLower, so case does not matter. Only --ask-image falls
            // through to normal window startup; every other branch, including the unknown-flag
            // one, returns.
            if (arg.StartsWith("--"))
            {
                // 解析命令行参数
                string commandLineArg = arg.ToLower();

                // Needs an action, a target folder and at least one file, so five arguments give
                // two files. With fewer than four arguments the process exits with code 1 without
                // running anything.
                if (commandLineArg == "--quick")
                {
                    // 拖放菜单快捷操作：--quick <action> <目标文件夹> <文件...>，纯后台执行后退出
                    int code = e.Args.Length >= 4
                        ? QuickFileOps.Run(e.Args[1].ToLowerInvariant(), e.Args[2], e.Args.Skip(3).ToList())
                        : 1;
                    // The integer from QuickFileOps.Run becomes the process exit code.
                    Shutdown(code);
                    return;
                }
                else if (commandLineArg == "--export-doc")
                {
                    // 命令行导出 Markdown / Word：纯后台，退出码见 DocExportCommand；与界面里一样先过功能门
                    Shutdown(CommandLineEntitled("doc_export") ? DocExportCommand.Run(e.Args.Skip(1).ToList()) : 1);
                    // A denied feature exits with 1; otherwise the command's own exit code is
                    // used. The same holds for table extraction below.
                    return;
                }
                else if (commandLineArg == "--extract-tables")
                {
                    // 有线表格 → JSON：纯后台，退出码见 TableExtractCommand；与界面里一样先过功能门
                    Shutdown(CommandLineEntitled("table_export") ? TableExtractCommand.Run(e.Args.Skip(1).ToList()) : 1);
                    return;
                }
                else if (commandLineArg == "--convert-word")
                {
                    // 拖放菜单「转为 PDF」：纯后台转换，仅弹一个进度 + 完成弹窗，不碰主界面
                    if (!WordConvertWindow.Start(e.Args.Skip(1)))
                        Shutdown();
                    // A true result from Start leaves the process running without a main window;
                    // only a false one shuts it down here.
                    return;
                }
                else if (commandLineArg == "--quick-done")
                {
                    // 快捷操作的反馈：子进程回来报结果，弹一个小对话框
                    if (e.Args.Length >= 2)
                        QuickFileOps.ShowDone(e.Args[1]);
                    // --quick-done without a result argument just exits.
                    Shutdown();
                    return;
                }
                else if (commandLineArg == "--screenshot-line")
                {
                    // 截图划线的待机代理
                    if (!ScreenshotLine.ScreenshotLineHost.Start(null))
                        Shutdown();
                    // Starts the agent with no owner window, unlike the normal path, which later
                    // hands it the main window.
                    return;
                }
                else if (commandLineArg == "--hang")
                {
                    // 把其余参数交给截图划线代理处理
                    if (!ScreenshotLine.ScreenshotLineHost.HangFromShell(e.Args.Skip(1)))
                        Shutdown();
                    return;
                }
                else if (commandLineArg == "--ask-image")
                {
                    // No return here: control falls through to normal startup, where
                    // commandLineFile stays null because Args[0] starts with "--". A missing path
                    // leaves askImage null, so no question is asked.
                    askImage = e.Args.Length > 1 ? e.Args[1] : null; // 落到下面的常规启动创建主窗口，窗口就绪后提问
                }
                else if (commandLineArg == "--install-context-menu")
                {
                    // --quiet anywhere in the arguments suppresses the dialogs, leaving only log
                    // lines.
                    HandleInstallContextMenu(e.Args.Contains("--quiet"));
                    Shutdown();
                    return;
                }
                else if (commandLineArg == "--uninstall-context-menu")
                {
                    HandleUninstallContextMenu(e.Args.Contains("--quiet"));
                    // --remove-dll only acts together with uninstalling, after the uninstall
                    // attempt, whatever its outcome.
                    if (e.Args.Contains("--remove-dll"))
                        ShellContextMenuInstaller.TryRemoveDll();
                    Shutdown();
                    return;
                }
                else
                {
                    // The lowercased flag is logged and shown, then the app exits without opening
                    // a window.
                    Logger.Log($"未知命令: {commandLineArg}");
                    ThemedMessageBox.Show(Loc.F("未知命令: {0}", commandLineArg), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                    return;
                }
            }
        }

        // 非命令行参数时，尝试以文件打开
        string? commandLineFile = e.Args.Length > 0 && !e.Args[0].StartsWith("--")
            ? e.Args[0]
            : null;

        // 同一 PDF 二次启动（快捷菜单/双击）→ 激活已有窗口后退出
        if (commandLineFile != null && FileInstanceRegistry.TryActivateExisting(commandLineFile))
        {
            // Only a plain file argument is checked against other running instances. A hit
            // activates that window, and this process exits before creating its own.
            Logger.Log($"文件已在其他 OrchidNote 窗口中打开，激活该窗口并退出: {Path.GetFileName(commandLineFile)}");
            Shutdown();
            return;
        }

        // 创建并显示主窗口
        var mainWindow = new MainWindow();

        // 如果有命令行文件参数，传递给主窗口
        if (commandLineFile != null)
        {
            Logger.Log($"传递文件给主窗口: {Path.GetFileName(commandLineFile)}");
            // The file is handed to the window before Show is called.
            mainWindow.ProcessCommandLineFile(commandLineFile);
        }

        mainWindow.Show();
        // 截图划线代理在首页内容上屏之后再启动，不占启动关键路径
        mainWindow.AfterFirstPage(() => ScreenshotLine.ScreenshotLineHost.Start(mainWindow));

        if (askImage != null)
        {
            var img = askImage;
            // ContextIdle puts the question behind pending layout and rendering work, so it runs
            // once the window has appeared; img is the value captured for the delegate.
            mainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new System.Action(() =>
                mainWindow.AskAiAboutImage(img)));
        }

        // Scheduled backups start only on this path, because every command-line mode returned
        // earlier.
        LocalBackup.StartSchedule();
        // restoreNotice is null in command-line mode and when ApplyPendingRestore returned null.
        // Otherwise its text is shown once, owned by the main window.
        if (restoreNotice != null)
        {
            // 窗口就绪后提示备份恢复的结果
            mainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                new System.Func<MessageBoxResult>(() => ThemedMessageBox.Show(
                    mainWindow, restoreNotice, Loc.T("数据备份"),
                    MessageBoxButton.OK, MessageBoxImage.Information)));
        }
    }

    /// <summary>主题资源字典的 pack URI</summary>
    public static Uri ThemeUri(string file)
    {
        return new Uri("pack://application:,,,/" + typeof(App).Assembly.GetName().Name + ";component/" + file, UriKind.Absolute);
    }

    /// <summary>切换主题：替换已合并的主题字典，非默认皮肤再叠加皮肤字典</summary>
    public static void ApplyTheme(string theme)
    {
        try
        {
            var app = Current;
            // Without a current Application or resources, the method returns quietly, leaving
            // _appliedKey and the dictionaries as they were.
            if (app?.Resources == null)
            {
                return;
            }

            var dictionaries = app.Resources.MergedDictionaries;
            if (dictionaries == null)
            {
                return;
            }

            string skin = SettingsManager.Instance.Skin;
            // An unknown stored skin is treated as Claude; the stored setting itself is not
            // changed.
            if (Array.IndexOf(Skins, skin) < 0)
            {
                skin = "Claude";
            }

            string accent = ThemeCatalog.AccentOf(skin);
            // An example key is "Dark|Notion|" followed by the accent. The initial _appliedKey has
            // only two parts, so it never equals a three-part key, and the first call always
            // loads.
            string key = theme + "|" + skin + "|" + accent;
            // Skips reloading when theme, skin and accent are unchanged; ThemeApplied is then not
            // raised.
            if (key == _appliedKey)
            {
                Logger.Log($"主题已是 {key}，跳过重复加载");
                return;
            }

            // 移除已加载的主题/皮肤字典
            for (int i = dictionaries.Count - 1; i >= 0; i--)
            {
                string? source = dictionaries[i].Source?.OriginalString;
                if (source != null && source.Contains("Themes/"))
                {
                    dictionaries.RemoveAt(i);
                }
            }

            // Any theme name other than "Dark" loads the Light variant.
            string variant = theme == "Dark" ? "Dark" : "Light";
            // In WPF lookup, later merged dictionaries win. So the theme at index 0 is overridden
            // by the skin at index 1 and by every dictionary merged after them.
            dictionaries.Insert(0, new ResourceDictionary { Source = ThemeUri($"Themes/{variant}Theme.xaml") });
            if (skin != "Claude")
            {
                dictionaries.Insert(1, new ResourceDictionary { Source = ThemeUri($"Themes/Skins/{skin}.{variant}.xaml") });
            }

            // 强调色：按这套主题的背景调够对比度，放在应用资源顶层，盖过主题和皮肤字典
            var backgrounds = new[] { "BackgroundColor", "SurfaceColor", "ScrollViewerBackground" }
                .Select(k => app.TryFindResource(k)).OfType<System.Windows.Media.SolidColorBrush>().Select(b => b.Color).ToList();
            // Backgrounds are read after the new dictionaries are merged, so they come from the
            // new theme. Missing keys and values that are not a SolidColorBrush are dropped from
            // the list.
            var (accentColor, onAccent) = ThemeCatalog.Resolve(accent, variant == "Dark", backgrounds);
            // Entries set directly in app.Resources take precedence over all merged dictionaries,
            // so these brushes replace any accent the theme or skin defines.
            foreach (var accentKey in new[] { "AccentColor", "FocusBorderColor", "PrimaryButtonBackground", "ToolbarSelectedIconBrush", "AvatarColor" })
                app.Resources[accentKey] = new System.Windows.Media.SolidColorBrush(accentColor);
            app.Resources["PrimaryButtonForeground"] = new System.Windows.Media.SolidColorBrush(onAccent);

            // Updated only after the dictionaries and the accent are in; if loading throws, the
            // old key stays and the next call retries.
            _appliedKey = key;
            // Listeners are notified only after a successful load; a skipped or failed switch
            // notifies no one.
            MarkdownRenderer.RefreshAll();
            ThemeApplied?.Invoke();
            Logger.Log($"主题切换成功: {key}");
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so callers get no signal that the switch
            // failed.
            Logger.LogError($"主题切换失败: {theme}", ex);
        }
    }

    /// <summary>安装右键菜单</summary>
    void HandleInstallContextMenu(bool quiet)
    {
        try
        {
            // 检查是否有管理员权限
            if (!ShellContextMenuInstaller.IsAdministrator())
            {
                // Without administrator rights nothing is installed; quiet mode only logs,
                // otherwise a warning is shown.
                if (quiet)
                {
                    Logger.Log("安装右键菜单需要管理员权限");
                }
                else
                {
                    ThemedMessageBox.Show(
                        Loc.T("需要管理员权限才能安装右键菜单\n\n请以管理员身份运行程序"),
                        Loc.T("提示"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                return;
            }

            // 安装右键菜单
            ShellContextMenuInstaller.Install();

            // Success is confirmed only in non-quiet mode, while failures are always logged.
            if (!quiet)
            {
                ThemedMessageBox.Show(
                    Loc.T("右键菜单安装成功！"),
                    Loc.T("成功"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("安装右键菜单失败", ex);
            if (!quiet)
            {
                ThemedMessageBox.Show(
                    Loc.F("安装失败：{0}", ex.Message),
                    Loc.T("错误"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    /// <summary>卸载右键菜单</summary>
    void HandleUninstallContextMenu(bool quiet)
    {
        try
        {
            // 检查是否有管理员权限
            if (!ShellContextMenuInstaller.IsAdministrator())
            {
                // Mirrors the install path: without administrator rights nothing is uninstalled,
                // and quiet mode only logs.
                if (quiet)
                {
                    Logger.Log("卸载右键菜单需要管理员权限");
                }
                else
                {
                    ThemedMessageBox.Show(
                        Loc.T("需要管理员权限才能卸载右键菜单\n\n请以管理员身份运行程序"),
                        Loc.T("提示"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                return;
            }

            // 卸载右键菜单
            ShellContextMenuInstaller.Uninstall();

            if (!quiet)
            {
                ThemedMessageBox.Show(
                    Loc.T("右键菜单卸载成功！"),
                    Loc.T("成功"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("卸载右键菜单失败", ex);
            if (!quiet)
            {
                ThemedMessageBox.Show(
                    Loc.F("卸载失败：{0}", ex.Message),
                    Loc.T("错误"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    /// <summary>未处理异常的错误通知：告诉用户“标记已保存”，提供复制诊断信息</summary>
    static void ShowUnhandledProblem(Exception ex)
    {
        // Skips while a dialog is open or within 10 seconds of the last one closing. If it closed
        // at 12:00:00, an exception at 12:00:07 shows nothing, though the dispatcher handler has
        // already logged it.
        if (_problemShowing || DateTime.Now - _problemClosedAt < TimeSpan.FromSeconds(10)) return;
        _problemShowing = true;
        // The finally block clears the guard and starts the quiet period even when saving or
        // showing throws.
        try
        {
            // The message claims the marks are saved only when the MainWindow calls all return
            // true; with no MainWindow open, All returns true.
            bool allSaved = System.Windows.Application.Current.Windows.OfType<MainWindow>()
                .ToList().All(w => w.SaveAnnotationsForProblem());
            string detail = allSaved
                ? Loc.T("标记已经保存，可以继续使用。如果反复出现，点「复制诊断信息」发给我们。")
                : Loc.T("可以继续使用。如果反复出现，点「复制诊断信息」发给我们。");
            // The diagnostic text carries the version, the OS, the local time and the full
            // exception text, including its stack trace, for the copy button.
            string info = $"OrchidNote {typeof(App).Assembly.GetName().Version}  ·  " +
                          $"{Environment.OSVersion}\r\n{DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n\r\n{ex}";
            // A null owner leaves the dialog unattached to any window.
            ThemedMessageBox.ShowProblem(null, detail, info);
        }
        catch (Exception e) { Logger.LogError("显示异常对话框失败", e); }
        finally { _problemShowing = false; _problemClosedAt = DateTime.Now; }
    }

    /// <summary>
    /// 非 null 时退出后重启本程序；非空字符串作为文件参数传给新进程。
    /// </summary>
    public static string? RestartWithFile { get; set; }

    /// <summary>
    /// 退出前要启动的安装包；启动失败时改为普通重启。
    /// </summary>
    public static string? PendingInstaller { get; set; }

    /// <summary>
    /// Teardown runs in a fixed order: unregister, stop the Word conversion, handle the installer
    /// or restart, then write the final log lines and call the base handler.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        FileInstanceRegistry.Unregister(); // 先摘牌：外部进程即使读到残留 PID 也不会再激活已死的窗口
        WordToPdf.Shutdown(5000); // 转换用的 WPS 进程先收掉，别留孤儿进程
        // 安装包启动失败时仍重启本程序
        if (PendingInstaller != null
            && !Updates.UpdateService.LaunchInstaller(PendingInstaller)
            && RestartWithFile == null)
            RestartWithFile = "";
        // A failed installer launch with no restart requested sets RestartWithFile to "", which
        // restarts without a file. A successful launch restarts only if a restart was already
        // requested.
        if (RestartWithFile != null)
        {
            // ProcessPath can be null, and then no restart happens.
            string? exe = Environment.ProcessPath;
            if (exe != null)
            {
                try
                {
                    var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
                    // ArgumentList passes the path as one argument, so spaces need no manual
                    // quoting; an empty value adds no argument.
                    if (RestartWithFile.Length > 0) psi.ArgumentList.Add(RestartWithFile);
                    Process.Start(psi);
                }
                catch (Exception ex) { Logger.LogError("重启失败", ex); }
            }
        }
        Logger.Log("应用程序退出");
        Logger.Log("========================================");
        base.OnExit(e);
    }
}
