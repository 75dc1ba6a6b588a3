/*
 * Hosts the shared card in a borderless, topmost, non-activating window anchored to the
 * bottom-right of the work area, with one such window per user through a named pipe. Start keeps
 * existing Word files as full paths. If another process is listening, it sends them over the pipe;
 * otherwise it shows a window and enqueues them. Once loaded, the window listens on the pipe,
 * enqueuing each received list and showing itself again if hidden. Card dismissal hides the
 * window, and it closes once the queue and the engine are idle. Closing stops the listener and
 * cancels the queue.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 转换对话框：显示在屏幕右下角的一张状态卡片（<see cref="WordConvertCard"/>），
/// 和划词翻译共用同一套卡片样式，没有标题栏、不抢焦点。
/// 只留一个常驻窗口：又起一个 `--convert` 进程时，
/// 后来的进程经命名管道把文件名交给这里、自己就退出，避免一次操作跑出多个常驻胶囊窗口。
/// </summary>
public sealed class WordConvertWindow : Window
{
    /// <summary>
    /// The user name in the pipe name keeps different users' processes apart.
    /// </summary>
    private static string PipeName => "OrchidNote.WordConvert." + Environment.UserName;

    public static bool Start(IEnumerable<string> args)
    {
        // Full paths are used so forwarded files still resolve in a process with a different
        // working directory.
        var files = args.Where(f => File.Exists(f) && WordToPdf.IsWordFile(f))
                        .Select(Path.GetFullPath)
                        .ToList();
        if (files.Count == 0) return false;

        if (TryForward(files))
        {
            Logger.Log($"[Word 转 PDF] 交给已在运行的转换卡片：{files.Count} 个文件");
            // Returns true only when this process has opened the window itself.
            return false;
        }

        new WordConvertWindow().Show();
        WordConvertQueue.Shared.Enqueue(files);
        Logger.Log($"[Word 转 PDF] 计时 进程启动到开始排队 {SinceProcessStart()}ms（{files.Count} 个文件）");
        return true;
    }

    /// <summary>进程启动到现在过了多少毫秒，计时日志用；拿不到时返回 -1。</summary>
    private static long SinceProcessStart()
    {
        try { return (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds; }
        catch { return -1; }
    }

    /// <summary>看是否已有别的进程在这个管道名上监听（管道正忙也算在运行）。</summary>
    public static bool IsAnotherRunning()
        => WaitNamedPipe(@"\\.\pipe\" + PipeName, 1) || Marshal.GetLastWin32Error() == 121;

    private static bool TryForward(List<string> files)
    {
        // With no listener, it returns false at once and the caller opens its own window.
        if (!IsAnotherRunning()) return false;
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // A failed 400 ms connect or write falls into the catch and returns false, so the
            // caller opens its own window.
            client.Connect(400);
            // The paths are joined with newlines in UTF-8. ListenAsync splits them on newlines and
            // trims each one.
            var bytes = Encoding.UTF8.GetBytes(string.Join("\n", files));
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// SetLastError lets IsAnotherRunning read the Win32 error code after WaitNamedPipe returns
    /// false.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WaitNamedPipe(string name, uint timeoutMs);

    private async Task ListenAsync()
    {
        while (!_closing.IsCancellationRequested)
        {
            try
            {
                // At most one server instance exists, and a fresh one is created for each
                // connection. ReadToEndAsync finishes when the sender closes its end.
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Closing the window cancels this wait, which ends the loop.
                await server.WaitForConnectionAsync(_closing.Token);
                using var reader = new StreamReader(server, Encoding.UTF8);
                var text = await reader.ReadToEndAsync();
                // A window hidden by a dismissal is shown again for the new files.
                if (!IsVisible) Show();
                WordConvertQueue.Shared.Enqueue(text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any other error ends listening for the rest of the window's life.
                Logger.Log("[Word 转 PDF] 管道监听结束: " + ex.Message);
                break;
            }
        }
    }

    private readonly CancellationTokenSource _closing = new();

    private WordConvertWindow()
    {
        Title = Loc.T("转换为 PDF");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;

        var card = new WordConvertCard(WordConvertQueue.Shared) { Margin = new Thickness(8) };
        // The window is hidden first, so ExitIfIdle sees it as not visible.
        card.Dismissed += () => { Hide(); ExitIfIdle(); };
        // EngineQuit 可能在工作线程上触发，切回界面线程再看要不要关窗口。
        WordToPdf.EngineQuit += () => Dispatcher.BeginInvoke(ExitIfIdle);
        card.OpenRequested += pdf =>
        {
            // 用本程序自己打开转好的 PDF。
            var exe = Environment.ProcessPath;
            if (exe == null) return;
            // The PDF path is quoted and passed to a new process of this executable.
            try { Process.Start(new ProcessStartInfo(exe, "\"" + pdf + "\"") { UseShellExecute = false }); }
            catch (Exception ex) { Logger.Log("[Word 转 PDF] 打开失败: " + ex.Message); }
        };
        Content = card;
        // SizeToContent resizes the window as the card changes, so it is repositioned to keep the
        // bottom-right corner in place.
        SizeChanged += (_, _) => PlaceBottomRight();
        Loaded += (_, _) =>
        {
            PlaceBottomRight();
            // Listening starts only after the window has loaded.
            _ = ListenAsync();
            Logger.Log($"[Word 转 PDF] 计时 进程启动到卡片出现 {SinceProcessStart()}ms");
        };
        Closed += (_, _) =>
        {
            _closing.Cancel();
            // Closing the window cancels any run that is still going.
            WordConvertQueue.Shared.Cancel();
        };
    }

    /// <summary>卡片收起来、队列和转换客户端都空闲了就关掉窗口，省得留一个空进程在后台。</summary>
    private void ExitIfIdle()
    {
        // Runs both after a dismissal and when the engine quits, and closes only when all three
        // conditions show idle.
        if (!IsVisible && !WordConvertQueue.Shared.IsRunning && !WordToPdf.IsEngineRunning) Close();
    }

    private void PlaceBottomRight()
    {
        var wa = SystemParameters.WorkArea;
        // Leaves an 8-pixel gap from the right and bottom edges of the work area.
        Left = wa.Right - ActualWidth - 8;
        Top = wa.Bottom - ActualHeight - 8;
    }
}
