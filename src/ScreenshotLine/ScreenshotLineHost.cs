/*
 * Runs the screenshot line (a strip of hung screenshots) for all reader processes in one Windows
 * session. Only one process hosts it: whichever takes the session mutex first owns the line
 * window, tray icon, hotkeys and the clipboard and folder watchers. Other processes edit the
 * shared settings file, then send a one-line command over the owner's named pipe; the owner's
 * listener queues each line onto the WPF dispatcher. Each reader window also listens on its own
 * pipe, and the last activated one records its process id in a shared file, so the owner can route
 * commands that need a reader window to it. If no owner answers, a process that needs the line
 * clears the pause flag and tries to take ownership itself.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using PdfAnnotator.Localization;
using Application = System.Windows.Application;

namespace PdfAnnotator.ScreenshotLine;

/// <summary>
/// 晾图架的总控：谁来托管它、托盘长什么样、和 OrchidNote 阅读窗口怎么对话。
///
/// 托管权只有一个，由互斥体决定，先拿到的进程托管：托盘图标、热键、剪贴板和文件夹监听都在托管者里。
/// 其他进程改了设置文件之后，用命名管道通知托管者重新加载；管道收到的命令排进 WPF 调度器执行。
/// </summary>
public static class ScreenshotLineHost
{
    // 让托管者或阅读窗口可以把自己的窗口带到前台
    private const int ASFW_ANY = -1;
    /// <summary>
    /// Lets any process take the foreground. It is called before writing to another process's pipe,
    /// so the receiver can bring its window forward when it handles the command.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int pid);

    // 托管权锁、管道名跟着 Windows 会话走，不跟用户走
    private static readonly int SessionId = Process.GetCurrentProcess().SessionId;
    private const string MutexName = "Local\\OrchidNote.ScreenshotLine";
    private static readonly int Pid = Environment.ProcessId;

    /// <summary>
    /// The owner's pipe is named per session; each reader window's pipe is named per process id, so
    /// a sender needs the target's pid.
    /// </summary>
    private static string OwnerPipe => "OrchidNote_ScreenshotLine_" + SessionId;
    private static string WindowPipe(int pid) => "OrchidNote_Window_" + pid;
    /// <summary>
    /// These two files sit in the shared store root, so every process sees the same values: the pid
    /// of the last activated reader window, and the pause flag, which counts as set while the file
    /// exists.
    /// </summary>
    private static readonly string ActiveFile = Path.Combine(LineStore.Root, "active-window");
    private static readonly string PauseFile = Path.Combine(LineStore.Root, "paused");

    /// <summary>
    /// Created once and kept even after release, so a later TryBecomeOwner waits on the same handle
    /// again.
    /// </summary>
    private static Mutex? _mutex;
    /// <summary>
    /// True only between a successful mutex wait and Release; every owner-only object below is
    /// built and torn down around it.
    /// </summary>
    private static bool _owner;
    private static MainWindow? _main;
    private static LineWindow? _line;
    private static LineClipboardWatcher? _clipboard;
    private static LineFolderWatcher? _folder;
    private static LineHotKey? _hotkey, _captureKey;
    private static NotifyIcon? _tray;
    /// <summary>
    /// Separate tokens: the owner pipe stops on Release, and the window pipe stops when the reader
    /// window closes or the app exits.
    /// </summary>
    private static CancellationTokenSource? _ownerPipeCts, _windowPipeCts;
    /// <summary>
    /// Guards the once-per-process setup in Start, because Start can run again from HangFromShell
    /// with a null window.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// The hotkey text currently registered, or null when none is; RegisterCaptureKey compares
    /// against it to skip re-registering.
    /// </summary>
    private static string? _captureKeyName;

    /// <summary>本进程是否正在托管晾图架。</summary>
    public static bool IsOwner => _owner;

    /// <summary>
    /// 在当前进程里把自己接进去。传了阅读窗口就监听它的命令管道，并记下它是最后激活的窗口；
    /// main 是 null 时只尝试接手托管权。返回本进程是否托管着晾图架。
    /// </summary>
    public static bool Start(MainWindow? main)
    {
        var app = Application.Current;
        // First call only. Explicit shutdown keeps the process alive after its windows close, so a
        // tray-only owner survives; ExitIfIdle and Main_Closed end it instead. Starting the app
        // also clears a pause left from an earlier run.
        if (!_started)
        {
            _started = true;
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.Exit += (_, _) => Cleanup();
            SetPaused(false);
        }

        if (main is not null)
        {
            _main = main;
            // Each activation records this pid as the command target and retries ownership, so a
            // reader window can pick up the line after the previous owner released it.
            main.Activated += (_, _) =>
            {
                WriteActive();
                TryBecomeOwner();
            };
            main.Closed += Main_Closed;
            _windowPipeCts = new CancellationTokenSource();
            Listen(WindowPipe(Pid), OnWindowCommand, _windowPipeCts.Token);
            WriteActive();
        }

        TryBecomeOwner();
        return _owner;
    }

    /// <summary>
    /// An empty or null hotkey string means capture by hotkey is switched off.
    /// </summary>
    private static bool CaptureOn(LineSettings s) => !string.IsNullOrEmpty(s.CaptureHotKey);

    private static void TryBecomeOwner()
    {
        // Nothing to do if disabled or paused. WaitOne(0) never blocks: another live owner makes
        // it return false at once.
        if (_owner) return;
        var s = LineSettings.Load();
        if (!s.Enabled || Paused) return;
        _mutex ??= new Mutex(false, MutexName);
        bool got;
        try { got = _mutex.WaitOne(0); }
        catch (AbandonedMutexException) { got = true; }
        if (!got) return;
        _owner = true;
        Logger.Log("[晾图架] 本进程托管晾图架");
        // A failure while building the line releases the mutex again, so another process can retry
        // instead of seeing a dead owner.
        try { Apply(s); }
        catch (Exception ex)
        {
            Logger.LogError("[晾图架] 启动失败", ex);
            Release();
        }
    }

    /// <summary>
    /// Safe to call repeatedly: the window is built only once, the hotkey re-registers only when
    /// its text changes, and the owner pipe starts only once.
    /// </summary>
    private static void Apply(LineSettings s)
    {
        if (_line is null) StartLine(s);
        RegisterCaptureKey(s);
        if (_ownerPipeCts is null)
        {
            _ownerPipeCts = new CancellationTokenSource();
            Listen(OwnerPipe, OnOwnerCommand, _ownerPipeCts.Token);
        }
    }

    private static void StartLine(LineSettings s)
    {
        // StartupDefaulted is saved before the login entry is written, so a failure in
        // LineStartup.Set does not repeat this default on the next start.
        if (!s.StartupDefaulted)
        {
            // 第一次启动时默认打开开机启动
            s.StartupDefaulted = true;
            s.Save();
            LineStartup.Set(true);
        }
        else if (LineStartup.IsOn)
        {
            // 配置文件可以在两次启动之间被替换或同步；重写一遍登录项，刷新过期的可执行路径。
            LineStartup.Set(true);
        }

        // Stored items load before the window is built. Inbox takeover follows the setting, and
        // turning it off puts the Windows screenshot folder back.
        LineStore.Load();
        LineCapture.CleanTemp();
        if (s.InboxEnabled) LineInbox.Apply();
        else LineInbox.Restore();

        _line = new LineWindow
        {
            RecentOnly = s.RecentOnly,
            RopeStyle = s.RopeStyle,
            NewOnRight = s.NewOnRight,
            ItemSize = s.ItemSize,
        };
        _line.ActionRequested += OnAction;
        // Changes made in the window go through Change, so the settings file stays the single
        // record and Reload re-applies it.
        _line.RecentOnlyChanged += v => Change(x => x.RecentOnly = v);
        _line.RopeStyleChanged += v => Change(x => x.RopeStyle = v);
        _line.NewOnRightChanged += v => Change(x => x.NewOnRight = v);
        _line.ItemSizeChanged += v => Change(x => x.ItemSize = v);
        _line.Show();

        // Copied images hang only while HangCopied is on; Reload updates this flag without
        // rebuilding the watcher.
        _clipboard = new LineClipboardWatcher(_line) { Enabled = s.HangCopied };
        _clipboard.ImageCopied += p => _line?.Add(p);
        LineClipboard.Watcher = _clipboard;

        _folder = new LineFolderWatcher(LineInbox.WatchFolder());
        // Folder events are queued to the dispatcher before touching the window; the null check
        // covers a line closed in between.
        _folder.Captured += p => Application.Current.Dispatcher.BeginInvoke(
            () => _line?.Add(p));

        // The show/hide hotkey is fixed, while the capture hotkey comes from settings.
        _hotkey = new LineHotKey("Ctrl+Alt+T");
        _hotkey.Pressed += () => _line?.Toggle();

        _tray = new NotifyIcon
        {
            Icon = TrayIcon(),
            Text = Loc.T("OrchidNote 晾图架"),
            Visible = true,
        };
        // Left click toggles; right click opens the ContextMenuStrip that BuildTrayMenu assigns.
        _tray.MouseClick += (_, a) => { if (a.Button == MouseButtons.Left) _line?.Toggle(); };
        BuildTrayMenu();
    }

    /// <summary>托盘用应用自己的图标（取 EXE 里那枚），取不到就用系统默认图标。</summary>
    private static Icon TrayIcon()
    {
        try
        {
            // Takes the icon from the running executable and scales it to the small tray size; any
            // error falls back to the stock application icon.
            var path = Environment.ProcessPath;
            if (path is not null)
            {
                var icon = Icon.ExtractAssociatedIcon(path);
                if (icon is not null)
                    return new Icon(icon, SystemInformation.SmallIconSize);
            }
        }
        catch { }
        return SystemIcons.Application;
    }

    /// <summary>热键、监听、托盘图标和晾图架窗口一起收掉，截图文件夹放回原处。</summary>
    private static void StopLine()
    {
        // Watchers and the hotkey go first, so nothing adds to the window after it is closed. The
        // Windows screenshot folder is restored last.
        _hotkey?.Dispose(); _hotkey = null;
        _clipboard?.Dispose(); _clipboard = null;
        LineClipboard.Watcher = null;
        _folder?.Dispose(); _folder = null;
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
        if (_line is not null)
        {
            _line.Close();
            _line = null;
        }
        LineInbox.Restore();
    }

    private static void Release()
    {
        // The owner pipe is cancelled first, so no queued reload rebuilds what is being torn down.
        // The mutex is released only by a process that took it.
        _ownerPipeCts?.Cancel(); _ownerPipeCts = null;
        _captureKey?.Dispose(); _captureKey = null;
        _captureKeyName = null;
        StopLine();
        if (_owner)
        {
            try { _mutex?.ReleaseMutex(); } catch { }
            _owner = false;
        }
    }

    private static void Cleanup()
    {
        // On app exit the window pipe stops, and an owner gives up the line and the mutex.
        _windowPipeCts?.Cancel();
        if (_owner) Release();
    }

    /// <summary>
    /// 阅读窗口关了：晾图架还开着、设置里要求留在托盘，就留在托盘，第一次留下来时提示一句；
    /// 否则退出程序。
    /// </summary>
    private static void Main_Closed(object? sender, EventArgs e)
    {
        // With no window left, SendToWindow and OnWindowCommand stop routing to this process.
        _main = null;
        _windowPipeCts?.Cancel();
        _windowPipeCts = null;
        // 要重启或升级时不留在托盘，也不在这里退出
        if (App.RestartWithFile is not null) return;
        if (App.PendingInstaller is not null) return;
        var s = LineSettings.Load();
        // Staying in the tray needs all three: this process owns, the line exists and KeepInTray
        // is set. The hint balloon shows once, because TrayHintShown is saved.
        if (_owner && _line is not null && s.KeepInTray)
        {
            FileInstanceRegistry.Unregister();
            Logger.Log("[晾图架] 主窗口已关闭，晾图架留在托盘");
            if (!s.TrayHintShown)
            {
                s.TrayHintShown = true;
                s.Save();
                var tray = _tray;
                if (tray is not null)
                    tray.ShowBalloonTip(4000, Loc.T("OrchidNote 晾图架"), Loc.T("晾图架还在托盘里继续工作。右键托盘图标可以关闭它，或取消「关闭 OrchidNote 窗口后留在托盘」。"), ToolTipIcon.Info);
            }
            return;
        }
        Application.Current.Shutdown();
    }

    /// <summary>既没有阅读窗口也不托管晾图架，这个进程就没事可做了</summary>
    private static void ExitIfIdle()
    {
        // Called after this process gives up the line; a process still showing a reader window
        // stays alive.
        if (_main is null && !_owner) Application.Current.Shutdown();
    }

    /// <summary>菜单里的开关项：标题、说明、读值、写值</summary>
    public sealed record Option(string Header, string Tip, Func<bool> Get, Action<bool> Set);

    /// <summary>
    /// Each getter reads the settings file when called, so a menu built from this list shows the
    /// current state. The startup item reads and writes the login entry directly instead of the
    /// settings file.
    /// </summary>
    public static IReadOnlyList<Option> Options() =>
    [
        new(Loc.T("自动挂上复制的图片"), Loc.T("Win+Shift+S 截图、在别的软件里复制图片，也挂到晾图架上"),
            () => LineSettings.Load().HangCopied, v => Change(s => s.HangCopied = v)),
        new(Loc.T("接管 Windows 截图文件夹"), Loc.T("Win+PrtScn 的截图直接存到晾图架，不再堆在「图片\\屏幕截图」里；关掉或退出时放回原处"),
            () => LineSettings.Load().InboxEnabled, v => Change(s => s.InboxEnabled = v)),
        new(Loc.T("关闭 OrchidNote 窗口后留在托盘"), Loc.T("关掉阅读窗口后晾图架继续工作"),
            () => LineSettings.Load().KeepInTray, v => Change(s => s.KeepInTray = v)),
        new(Loc.T("开机启动晾图架"), Loc.T("登录 Windows 时只启动晾图架（在托盘里），不打开阅读窗口"),
            () => LineStartup.IsOn, LineStartup.Set),
    ];

    /// <summary>
    /// These properties reload the settings file on each read, so values edited by another process
    /// show up without caching.
    /// </summary>
    public static bool Enabled => LineSettings.Load().Enabled;

    public static string RopeStyle => LineSettings.Load().RopeStyle;

    public static void SetRopeStyle(string id) => Change(s => s.RopeStyle = id);

    public static bool NewOnRight => LineSettings.Load().NewOnRight;

    public static void SetNewOnRight(bool on) => Change(s => s.NewOnRight = on);

    public static string ItemSize => LineSettings.Load().ItemSize;

    public static void SetItemSize(string size) => Change(s => s.ItemSize = size);

    /// <summary>
    /// Turning on clears the pause flag first; otherwise the owner check in TryBecomeOwner would
    /// still refuse.
    /// </summary>
    public static void SetEnabled(bool on)
    {
        // 打开是一次明确操作，同时取消"暂时关掉"
        if (on) SetPaused(false);
        Change(s => s.Enabled = on);
    }

    /// <summary>
    /// Any process can check it, and it survives until the next app start clears it in Start.
    /// </summary>
    private static bool Paused => File.Exists(PauseFile);

    private static void SetPaused(bool on)
    {
        try
        {
            // Clearing deletes the file. Setting it writes a timestamp, but only the file's
            // existence is checked.
            if (!on) { File.Delete(PauseFile); return; }
            Directory.CreateDirectory(LineStore.Root);
            File.WriteAllText(PauseFile, DateTime.Now.ToString("O"));
        }
        catch (Exception ex) { Logger.Log("[晾图架] 暂停标记写入失败: " + ex.Message); }
    }

    /// <summary>
    /// The flag is set before Release, so an activation retry cannot take ownership back right
    /// away. A process with no reader window then exits.
    /// </summary>
    private static void Pause()
    {
        Logger.Log("[晾图架] 暂时关闭，下次启动 OrchidNote 时自动打开");
        SetPaused(true);
        Release();
        ExitIfIdle();
    }

    /// <summary>所有开关走同一条路：改设置文件，再通知当前的托管者；没人托管就自己接手。</summary>
    private static void Change(Action<LineSettings> edit)
    {
        // Example: a non-owner reader switches HangCopied. It saves the file and sends "reload";
        // the owner's OnOwnerCommand runs Reload, which rereads the file. If no pipe answers, this
        // process tries to become owner.
        var s = LineSettings.Load();
        edit(s);
        s.Save();
        if (_owner) { Reload(); return; }
        if (!Send(OwnerPipe, "reload")) TryBecomeOwner();
    }

    /// <summary>托管者按设置文件的现状重新调整晾图架、监听、热键和托盘菜单。</summary>
    private static void Reload()
    {
        // A non-owner may reach here from a reload; it just retries ownership. A disabled setting
        // makes the owner give everything up.
        if (!_owner) { TryBecomeOwner(); return; }
        var s = LineSettings.Load();
        if (!s.Enabled) { Release(); ExitIfIdle(); return; }
        Apply(s);
        if (_line is not null)
        {
            _line.RecentOnly = s.RecentOnly;
            _line.RopeStyle = s.RopeStyle;
            _line.NewOnRight = s.NewOnRight;
            _line.ItemSize = s.ItemSize;
        }
        if (_clipboard is not null) _clipboard.Enabled = s.HangCopied;
        // If taking over the Windows screenshot folder fails, the setting is saved back as off, so
        // the menu checkmark and later reloads match reality.
        if (s.InboxEnabled && !LineInbox.IsApplied)
        {
            if (LineInbox.Apply())
                _tray?.ShowBalloonTip(3000, Loc.T("OrchidNote 晾图架"), Loc.T("Win+PrtScn 的截图现在直接挂到晾图架上"), ToolTipIcon.Info);
            else
            {
                s.InboxEnabled = false;
                s.Save();
                _tray?.ShowBalloonTip(3000, Loc.T("OrchidNote 晾图架"), Loc.T("无法接管 Windows 截图文件夹"), ToolTipIcon.Warning);
            }
        }
        else if (!s.InboxEnabled)
        {
            LineInbox.Restore();
        }
        // The watched folder depends on the inbox state, so it is re-pointed after every change.
        // The menu is rebuilt for new checkmarks.
        _folder?.Watch(LineInbox.WatchFolder());
        BuildTrayMenu();
    }

    /// <summary>截图热键：按设置注册，键没变就不动；注册不上时用气泡告诉用户。</summary>
    private static void RegisterCaptureKey(LineSettings s)
    {
        // Example: going from "Ctrl+Shift+A" to "" gives keys null, which differs from the cached
        // name, so the old hotkey is disposed and none registers.
        var keys = CaptureOn(s) ? s.CaptureHotKey : null;
        if (keys == _captureKeyName) return;
        _captureKey?.Dispose();
        _captureKey = null;
        _captureKeyName = keys;
        if (keys is null) return;
        _captureKey = new LineHotKey(keys);
        // Hotkey captures start with no delay unless the line is showing; CaptureNow then raises
        // the delay to 260 ms.
        _captureKey.Pressed += () => CaptureNow(0);
        if (!_captureKey.Registered)
        {
            // 注册失败要让用户知道
            var msg = Loc.F("截图快捷键 {0} 已被其他程序占用，可以在晾图架菜单的「截图快捷键」里换一个", keys);
            _tray?.ShowBalloonTip(4000, Loc.T("OrchidNote 晾图架"), msg, ToolTipIcon.Warning);
        }
    }

    public static string CaptureHotKey => LineSettings.Load().CaptureHotKey;

    /// <summary>设为空就是不要快捷键</summary>
    public static void SetCaptureHotKey(string keys) => Change(s => s.CaptureHotKey = keys);

    /// <summary>截图。托管者自己截；否则让托管者截，托管者不在就自己接手再截。</summary>
    public static void Capture()
    {
        // A non-owner first grants foreground rights, so the owner's capture overlay can come to
        // the front. If no owner answers, it unpauses and captures itself.
        if (_owner) { CaptureNow(); return; }
        AllowSetForegroundWindow(ASFW_ANY);
        if (Send(OwnerPipe, "capture")) return;
        SetPaused(false);
        TryBecomeOwner();
        if (_owner) CaptureNow();
    }

    /// <summary>托管者自己调起截图。晾图架开着就先收起来让路，等一会儿再开始框选。</summary>
    private static async void CaptureNow(int delayMs = 200)
    {
        // Example: the default 200 ms rises to 260 while the line is showing, so it can hide
        // first; a hotkey's 0 with the line hidden skips the wait. _line is checked again after
        // the await because Release may have run meanwhile.
        if (_line is null) return;
        if (_line.IsShown) { _line.Toggle(); delayMs = Math.Max(delayMs, 260); }
        if (delayMs > 0) await Task.Delay(delayMs);
        if (_line is null) return;

        LineCapture.Start((action, path, at) =>
        {
            switch (action)
            {
                case CaptureAction.Done: _line?.Add(path, at); break;
                case CaptureAction.AskAi: SendToWindow("ask", path); break;
                case CaptureAction.Ocr:
                    // The OCR window gets HangCopy as a callback, because the capture's temp file
                    // does not last.
                    var ocr = new OcrResultWindow(path, () => HangCopy(path));
                    ocr.Show();
                    ocr.Activate();
                    break;
                case CaptureAction.Pin:
                    var pin = new LinePin(path, at);
                    pin.Show();
                    pin.Activate();
                    break;
                case CaptureAction.Copy:
                    // Nothing is hung for Copy.
                    break;   // 文件已在剪贴板上
            }
        });
    }

    /// <summary>从命令行传进来的图片、视频挂到晾图架上；托管者不在就等它起来或自己接手。</summary>
    /// <returns>是否留了一个托管者在本进程里</returns>
    public static bool HangFromShell(IEnumerable<string> args)
    {
        // Paths are made absolute here because the owner process resolves them against its own
        // working directory.
        var files = args
            .Where(File.Exists)
            .Where(f => LineStore.IsImage(f) || LineStore.IsVideo(f))
            .Select(Path.GetFullPath).ToList();
        if (files.Count == 0) return false;
        var s = LineSettings.Load();
        if (!s.Enabled) { s.Enabled = true; s.Save(); Logger.Log("[晾图架] 右键挂截图时晾图架是关着的，已打开"); }
        var message = "hang\t" + string.Join("\t", files);
        // Up to 30 tries 200 ms apart, about 6 seconds. Delivering to an existing owner returns
        // false; taking ownership here hangs the files directly and returns true.
        for (var i = 0; i < 30; i++)   // 刚开的托管者要一会儿才会开管道
        {
            if (Send(OwnerPipe, message)) return false;
            if (Start(null)) { HangFiles(files); return true; }
            Thread.Sleep(200);
        }
        Logger.Log("[晾图架] 右键挂截图：等不到托管进程");
        return false;
    }

    /// <summary>
    /// Files can vanish between sending and handling, so each one is checked again.
    /// </summary>
    private static void HangFiles(IEnumerable<string> files)
    {
        if (_line is null) return;
        foreach (var file in files)
            if (File.Exists(file)) _line.Add(file);
    }

    /// <summary>截图的临时文件会被下一次截图覆盖，先复制一份到晾图架的文件夹里再挂上</summary>
    private static void HangCopy(string temp)
    {
        if (_line is null || !File.Exists(temp)) return;
        try
        {
            Directory.CreateDirectory(LineStore.Folder);
            // The copy keeps the temp file's name and overwrites any file of that name in the
            // store folder.
            var dest = Path.Combine(LineStore.Folder, Path.GetFileName(temp));
            File.Copy(temp, dest, true);
            _line.Add(dest);
        }
        catch (Exception ex) { Logger.Log("[晾图架] 挂上截图失败: " + ex.Message); }
    }

    public static void Toggle()
    {
        // Same pattern as Capture: the owner acts, else the owner is asked, else this process
        // unpauses and takes over.
        if (_owner) { _line?.Toggle(); return; }
        if (!Send(OwnerPipe, "toggle"))
        {
            SetPaused(false);
            TryBecomeOwner();
            _line?.Toggle();
        }
    }

    public static void OpenFolder()
    {
        // The path is quoted so folders with spaces reach explorer as one argument.
        try { Process.Start("explorer.exe", "\"" + LineInbox.WatchFolder() + "\""); }
        catch (Exception ex) { Logger.Log("[晾图架] 打开文件夹失败: " + ex.Message); }
    }

    private static void BuildTrayMenu()
    {
        // The whole menu is rebuilt from the settings file after each Reload; items do not keep
        // their own state.
        if (_tray is null) return;
        var menu = new ContextMenuStrip();

        var hotKey = LineSettings.Load().CaptureHotKey;
        menu.Items.Add(item(string.IsNullOrEmpty(hotKey) ? Loc.T("截图") : Loc.F("截图（{0}）", hotKey), () => CaptureNow()));
        menu.Items.Add(item(Loc.T("显示 / 收起晾图架（Ctrl+Alt+T）"), () => _line?.Toggle()));

        var keyMenu = new ToolStripMenuItem(Loc.T("截图快捷键"));
        // Exactly one entry is checked: the preset equal to the saved hotkey, or "none" when the
        // hotkey is empty.
        foreach (var preset in LineHotKey.CapturePresets)
            keyMenu.DropDownItems.Add(new ToolStripMenuItem(preset, null, (_, _) => SetCaptureHotKey(preset)) { Checked = preset == hotKey });
        keyMenu.DropDownItems.Add(new ToolStripMenuItem(Loc.T("不用快捷键"), null, (_, _) => SetCaptureHotKey("")) { Checked = string.IsNullOrEmpty(hotKey) });
        menu.Items.Add(keyMenu);
        menu.Items.Add(item(Loc.T("打开 OrchidNote"), OpenOrchidNote));
        menu.Items.Add(new ToolStripSeparator());
        foreach (var o in Options())
        {
            // CheckOnClick flips the check before Click runs, so Set receives the new value.
            var it = new ToolStripMenuItem(o.Header) { CheckOnClick = true, Checked = o.Get() };
            it.ToolTipText = o.Tip;
            it.Click += (_, _) => o.Set(it.Checked);
            menu.Items.Add(it);
        }
        // The snapshot is read when the menu is built. The right-side toggle writes its inverse,
        // and the next Reload rebuilds the menu with the fresh value.
        var sBefore = LineSettings.Load();
        menu.Items.Add(new ToolStripMenuItem(Loc.T("新图挂在右边"), null,
            (_, _) => Change(x => x.NewOnRight = !sBefore.NewOnRight)) { Checked = sBefore.NewOnRight });
        var ropeMenu = new ToolStripMenuItem(Loc.T("绳子样式"));
        // The saved style is normalized before comparing, so a style stored under another form
        // still checks the matching item; null menu entries are separators.
        var current = LineRope.Normalize(sBefore.RopeStyle);
        foreach (var id in LineRope.Menu)
        {
            if (id is null) { ropeMenu.DropDownItems.Add(new ToolStripSeparator()); continue; }
            ropeMenu.DropDownItems.Add(new ToolStripMenuItem(LineRope.Name(id), null,
                (_, _) => Change(x => x.RopeStyle = id)) { Checked = id == current });
        }
        menu.Items.Add(ropeMenu);
        var sizeMenu = new ToolStripMenuItem(Loc.T("图片大小"));
        foreach (var size in LineWindow.Sizes)
            sizeMenu.DropDownItems.Add(new ToolStripMenuItem(LineWindow.SizeName(size), null,
                (_, _) => Change(x => x.ItemSize = size)) { Checked = size == sBefore.ItemSize });
        menu.Items.Add(sizeMenu);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(item(Loc.T("打开截图文件夹"), OpenFolder));
        menu.Items.Add(new ToolStripSeparator());
        var pauseItem = item(Loc.T("暂时关闭晾图架"), Pause);
        pauseItem.ToolTipText = Loc.T("下次打开 OrchidNote 或重启电脑时自动打开；要一直关着，在 OrchidNote 菜单里取消「启用晾图架」");
        menu.Items.Add(pauseItem);

        // The new menu goes in before the old one is disposed, so the tray always has a menu.
        var old = _tray.ContextMenuStrip;
        _tray.ContextMenuStrip = menu;
        old?.Dispose();

        static ToolStripMenuItem item(string text, Action click)
        {
            var menuItem = new ToolStripMenuItem(text);
            menuItem.Click += (_, _) => click();
            return menuItem;
        }
    }

    /// <summary>有阅读窗口就把它带到前台，没有就启动一个新的 OrchidNote。</summary>
    private static void OpenOrchidNote()
    {
        if (_main is not null) Bring(_main);
        else StartOrchidNote();
    }

    /// <summary>用当前可执行文件另起一个 OrchidNote 进程，带上给定的参数</summary>
    private static void StartOrchidNote(params string[] args)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is null) return;
            // ArgumentList quotes each argument on its own, so paths with spaces pass through
            // whole.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process.Start(psi);
        }
        catch (Exception ex) { Logger.LogError("[晾图架] 启动 OrchidNote 失败", ex); }
    }

    private static void Bring(Window w)
    {
        // A minimized window is restored first; otherwise Activate leaves it on the taskbar.
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Show();
        w.Activate();
    }

    private static void OnAction(LineAction action, string path)
    {
        // Items can outlive their files, so the action is refused with a short toast.
        if (!File.Exists(path))
        {
            _line?.ShowToast(Loc.T("这张截图的文件已经不在了"), 0.9);
            return;
        }
        switch (action)
        {
            case LineAction.Ocr:
                var ocr = new OcrResultWindow(path, null);
                ocr.Show();
                ocr.Activate();
                break;
            case LineAction.NewPdf:
                NewPdf(new[] { path });
                break;
            case LineAction.AllToPdf:
                // 页序跟晾图架上从左到右的顺序一致
                var all = LineStore.Items.Where(p => !LineStore.IsVideo(p) && File.Exists(p));
                // Items are stored in the line's left-to-right order, whichever end new items
                // hang on.
                NewPdf(all.ToList());
                break;
            case LineAction.AskAi:
                SendToWindow("ask", path);
                break;
            case LineAction.Pin:
                var pin = new LinePin(path);
                pin.Show();
                pin.Activate();
                break;
        }
    }

    /// <summary>把命令交给最后激活的阅读窗口；它不在就交给本进程的窗口，都没有就新开一个 OrchidNote。</summary>
    private static void SendToWindow(string cmd, string path)
    {
        // Another process is used only if its pid is live and runs under this executable's process
        // name. If the pipe write fails, the command falls back to this process's window, then to
        // a new process for "ask".
        var active = ReadActive();
        if (active != Pid && active > 0 && IsOrchidNote(active))
        {
            AllowSetForegroundWindow(ASFW_ANY);
            if (Send(WindowPipe(active), cmd + "\t" + path)) return;
        }
        if (_main is not null)
        {
            RunInWindow(_main, cmd, path);
            return;
        }

        if (cmd == "ask") StartOrchidNote("--ask-image", path);
    }

    /// <summary>进程是不是真的还在。PID 会被回收，得要进程名对得上才算</summary>
    private static bool IsOrchidNote(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // Example: a recycled pid now held by an unrelated program fails the name match and is
            // treated as gone.
            return !p.HasExited
                && string.Equals(p.ProcessName, Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }      // 没这个进程 = 没有；权限之类打不开的也当没有
    }

    private static void RunInWindow(MainWindow main, string cmd, string path)
    {
        Bring(main);
        // Only "ask" does more than raise the window; any other command just brings it forward.
        if (cmd == "ask") main.AskAiAboutImage(path);
    }

    /// <summary>按传入的顺序把图片生成 PDF，保存后用 OrchidNote 打开</summary>
    public static void NewPdf(IReadOnlyList<string> images)
    {
        // Example: one image "shot.png" suggests "shot.pdf"; several get a dated name whose time
        // uses dots, since colons are not allowed in Windows file names.
        if (images.Count == 0) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Loc.T("PDF 文件") + " (*.pdf)|*.pdf",
            FileName = (images.Count == 1
                ? Path.GetFileNameWithoutExtension(images[0])
                : Loc.F("截图 {0}", DateTime.Now.ToString("yyyy-MM-dd HH.mm"))) + ".pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog() != true) return;

        var output = dialog.FileName;
        try
        {
            // Any failure while writing shows an error box and stops before the viewer launches;
            // on success the PDF opens in a new process.
            WritePdf(images, output);
        }
        catch (Exception ex)
        {
            Logger.LogError("[晾图架] 生成 PDF 失败", ex);
            ThemedMessageBox.Show(Loc.F("生成 PDF 失败：{0}", ex.Message), Loc.T("晾图架"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        Logger.Log($"[晾图架] 已生成 PDF（{images.Count} 页）: {output}");
        StartOrchidNote(output);
    }

    /// <summary>每页就是整张图，页面尺寸见 ImagePdfSize</summary>
    public static void WritePdf(IReadOnlyList<string> images, string output)
    {
        using var document = PdfSharpUtil.NewDocument();
        foreach (var img in images)
        {
            // Each image becomes one page sized from its pixel dimensions, in list order.
            var image = PdfSharpUtil.CreateImage(document, File.ReadAllBytes(img));
            var (w, h) = ImagePdfSize.PageSize(image.PixelWidth, image.PixelHeight);
            PdfSharpUtil.AddImagePage(document, image, w, h);
        }
        document.Save(output);
    }

    private static void WriteActive()
    {
        // The last activated window wins; write errors are ignored, and a missing file reads back
        // as 0.
        try { Directory.CreateDirectory(LineStore.Root); File.WriteAllText(ActiveFile, Pid.ToString()); }
        catch { }
    }

    /// <summary>最后激活的阅读窗口的进程号；读不到（没人写过、文件是半截的）返回 0</summary>
    private static int ReadActive()
    {
        // 0 means no target. SendToWindow also rejects its own pid and dead processes.
        try { return int.TryParse(File.ReadAllText(ActiveFile).Trim(), out var pid) ? pid : 0; }
        catch { return 0; }
    }

    /// <summary>托管者收到的命令，已经由 Listen 排进 UI 线程</summary>
    private static void OnOwnerCommand(string line)
    {
        // Unknown lines are ignored. "hang" carries tab-separated paths after the command word;
        // Windows paths cannot contain tabs.
        if (line == "reload") Reload();
        else if (line == "toggle") _line?.Toggle();
        else if (line == "capture") CaptureNow();
        else if (line.StartsWith("hang\t"))
            HangFiles(line.Split('\t').Skip(1));
    }

    private static void OnWindowCommand(string line)
    {
        // Example: "ask\tC:\a.png" gives cmd "ask" and path "C:\a.png". No tab, or a tab at index
        // 0, is dropped.
        var sep = line.IndexOf('\t');
        if (sep <= 0 || _main is null) return;
        RunInWindow(_main, line[..sep], line[(sep + 1)..]);
    }

    /// <summary>在后台线程上监听命名管道，每次读一行，交给 WPF 调度器执行，直到取消。</summary>
    private static void Listen(string pipeName, Action<string> onLine, CancellationToken token)
    {
        // The dispatcher is captured on the calling thread; the background thread only reads the
        // pipe and queues work onto it.
        var dispatcher = Application.Current.Dispatcher;
        new Thread(() =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // One server instance per round: it accepts a single client, reads one line,
                    // then is disposed and created again for the next sender.
                    using var server = new NamedPipeServerStream(
                        pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    server.WaitForConnectionAsync(token).GetAwaiter().GetResult();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var line = reader.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                        dispatcher.BeginInvoke(() => onLine(line) );
                }
                catch (OperationCanceledException) { break; }
                catch { if (!token.IsCancellationRequested) Thread.Sleep(200); }
            }
        })
        { IsBackground = true, Name = "OrchidNote_ScreenshotLinePipe" }.Start();
    }

    private static bool Send(string pipeName, string message)
    {
        // Returns true once the line is written, not when the receiver has handled it. The connect
        // waits at most 500 ms.
        if (!PipeExists(pipeName)) return false;

        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            client.Connect(500);
            // The writer sends one UTF-8 line without a byte-order mark, matching the listener's
            // single ReadLine.
            using var writer = new StreamWriter(client, new UTF8Encoding(false));
            writer.WriteLine(message);
            writer.Flush();
            return true;
        }
        catch { return false; }
    }

    /// <summary>先看管道在不在，不在就不用等连接超时。</summary>
    private static bool PipeExists(string pipeName)
    {
        // Lists the local pipe namespace by name. If listing fails, the pipe counts as present, so
        // Send still tries to connect.
        try { return Directory.EnumerateFiles(@"\\.\pipe\").Any(n => string.Equals(Path.GetFileName(n), pipeName, StringComparison.OrdinalIgnoreCase)); }
        catch { return true; }     // 没法判断就按"在"处理，让原来的行为保留
    }
}
