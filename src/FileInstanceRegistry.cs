/*
 * Keeps each PDF in a single window. The process that owns the current document listens on a named
 * pipe derived from that file's path, and any other process tries to connect to that pipe before
 * opening the file itself. The exchange is line based: the client sends a command, optional
 * payload lines and a blank terminator, and the server answers with one line. Register starts a
 * background serve loop tied to a CancellationTokenSource, and Unregister cancels it; _gate guards
 * the token source and the path so they are swapped together. A failed connection means no process
 * holds the file, and callers then open or merge on disk themselves.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PdfAnnotator;

/// <summary>打开请求：文件 + 可选的页码（从 1 起）与要查找的文字。</summary>
public sealed record OpenTarget(string Path, int? Page = null, string? Find = null);

/// <summary>
/// 一个 PDF 只在一个窗口里打开：打开文档的进程以文件路径为名挂一个命名管道，
/// 再次打开同一文件（双击、右键菜单、另一窗口）时先问这根管道——有人应答就把请求
/// （激活 / 跳到某页 / 把别的文件接到末尾）交给它，自己不再打开。
/// 每个进程同一时刻只登记一个文件（当前文档）。
/// </summary>
public static class FileInstanceRegistry
{
    /// <summary>合并请求的结果。NotOpen：没有窗口打开该文件，调用方自己在磁盘上合并。</summary>
    public enum MergeAnswer { NotOpen, Busy, Failed, Declined, Applied }

    /// <summary>
    /// Every open attempt waits up to this long to find an owner before deciding that none exists.
    /// </summary>
    private const int ConnectTimeoutMs = 300;
    private static readonly object _gate = new();
    private static CancellationTokenSource? _serving;
    private static string? _registeredPath;

    /// <summary>当前进程登记的文件（没有则为 null）。</summary>
    public static string? RegisteredPath { get { lock (_gate) return _registeredPath; } }

    /// <summary>同一文件（大小写、相对路径不同）得到同一个管道名。</summary>
    internal static string PipeNameFor(string path)
    {
        // Lowercasing the full path maps C:\Docs\A.pdf and c:\docs\a.pdf to the same name, and
        // hashing in the user name gives different accounts different pipes.
        string key = Path.GetFullPath(path).ToLowerInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key + "|" + Environment.UserName));
        // Only the first 12 hash bytes are used, giving 24 hex characters after the prefix.
        return "OrchidNote.File." + Convert.ToHexString(hash, 0, 12);
    }

    /// <summary>
    /// 登记本进程打开的文件，替换之前的登记。回调在管道线程上调用，自己转到 UI 线程。
    /// </summary>
    public static void Register(string path, Action onActivateRequested,
        Func<IReadOnlyList<string>, Task<MergeAnswer>> confirmMerge,
        Action<int?, string?>? onNavigateRequested = null)
    {
        // Any previous serve loop is cancelled first, so a process answers only for its latest
        // file.
        Unregister();
        var cts = new CancellationTokenSource();
        lock (_gate) { _serving = cts; _registeredPath = path; }
        string name = PipeNameFor(path);
        // Not awaited: the loop runs on the thread pool until the token is cancelled and logs its
        // own errors.
        _ = Task.Run(() => ServeAsync(name, onActivateRequested, confirmMerge, onNavigateRequested, cts.Token));
    }

    /// <summary>摘牌：之后别的进程再打开这个文件就自己打开。</summary>
    public static void Unregister()
    {
        CancellationTokenSource? cts;
        lock (_gate) { cts = _serving; _serving = null; _registeredPath = null; }
        // Cancel is called outside the lock; the serve loop sees it at its next await and leaves
        // through OperationCanceledException.
        cts?.Cancel();
    }

    /// <summary>
    /// 文件已在别的窗口打开时，让那个窗口到前台（有 target 时跳到目标页 / 查找）并返回 true；
    /// 没人打开则返回 false。
    /// </summary>
    public static bool TryActivateExisting(string path, OpenTarget? target = null)
    {
        // A target with neither a page nor find text becomes a plain activate. For example, Page 3
        // with no Find sends "navigate\t3\t", which the server splits into three parts and reads
        // as page 3 with find null.
        string request = target is { } t && (t.Page.HasValue || !string.IsNullOrEmpty(t.Find))
            ? $"navigate\t{t.Page?.ToString() ?? ""}\t{t.Find ?? ""}"
            : "activate";
        AllowForeground();
        // Any reply counts as success, including "Failed"; only a failed connection returns false.
        return Send(path, request, Array.Empty<string>(), TimeSpan.FromSeconds(5)) != null;
    }

    /// <summary>
    /// 把 sources 接到已打开的 target 末尾（由那个窗口确认并执行）。等窗口答复，最长几分钟（它可能在问用户）。
    /// </summary>
    public static MergeAnswer RequestMerge(string target, List<string> sources)
    {
        AllowForeground();
        // The long wait allows for the owning window to ask the user before it answers.
        string? reply = Send(target, "merge", sources, TimeSpan.FromMinutes(5));
        if (reply == null) return MergeAnswer.NotOpen;
        // A reply that names no MergeAnswer member, such as "ok", becomes Failed.
        return Enum.TryParse(reply, out MergeAnswer answer) ? answer : MergeAnswer.Failed;
    }

    /// <summary>连不上返回 null；连上但没有有效答复返回 "Failed"。</summary>
    private static string? Send(string path, string command, IReadOnlyList<string> lines, TimeSpan replyTimeout)
    {
        using var client = new NamedPipeClientStream(".", PipeNameFor(path), PipeDirection.InOut, PipeOptions.Asynchronous);
        // A connect failure or timeout means no process serves this file, and this is reported as
        // null.
        try { client.Connect(ConnectTimeoutMs); }
        catch (Exception) { return null; }
        try
        {
            // UTF8Encoding(false) writes no byte order mark, so the server's first line is the
            // bare command.
            var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(command);
            foreach (var line in lines) writer.WriteLine(line);
            // The empty line ends the payload and the server stops reading there, so payload lines
            // must not be empty.
            writer.WriteLine();
            var reader = new StreamReader(client, Encoding.UTF8);
            var read = reader.ReadLineAsync();
            // A missing reply, or a stream closed before any reply, becomes "Failed" rather than
            // null, so callers can tell a silent owner from no owner.
            return read.Wait(replyTimeout) ? read.Result ?? nameof(MergeAnswer.Failed) : nameof(MergeAnswer.Failed);
        }
        catch (Exception ex)
        {
            Logger.Log("[单实例] 请求失败: " + ex.Message);
            return nameof(MergeAnswer.Failed);
        }
    }

    private static async Task ServeAsync(string name, Action activate,
        Func<IReadOnlyList<string>, Task<MergeAnswer>> merge, Action<int?, string?>? navigate, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A new server stream is created for each request and disposed at the end of the
                // iteration, which frees the name for the next pass.
                using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token);
                var reader = new StreamReader(server, Encoding.UTF8);
                var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
                string command = await reader.ReadLineAsync(token) ?? "";
                // Payload lines are collected until the blank terminator or the end of the stream.
                var lines = new List<string>();
                while (await reader.ReadLineAsync(token) is { Length: > 0 } line) lines.Add(line);

                string reply;
                // Only navigate carries tab-separated arguments on its command line.
                var parts = command.Split('\t');
                switch (parts[0])
                {
                    case "activate":
                        activate();
                        reply = "ok";
                        break;
                    case "navigate":
                        // An empty or non-numeric page becomes null, and so does an empty find, so
                        // "navigate\t\tfoo" searches without changing page.
                        int? page = parts.Length > 1 && int.TryParse(parts[1], out int p) ? p : null;
                        string? find = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null;
                        // Without a navigate callback the request falls back to a plain
                        // activation.
                        if (navigate != null) navigate(page, find); else activate();
                        reply = "ok";
                        break;
                    case "merge":
                        MergeAnswer answer;
                        // Awaited here, so the client's reply waits until the callback's task
                        // finishes; an exception becomes Failed.
                        try { answer = await merge(lines); }
                        catch (Exception ex) { Logger.Log("[单实例] 合并失败: " + ex.Message); answer = MergeAnswer.Failed; }
                        reply = answer.ToString();
                        break;
                    default:
                        reply = nameof(MergeAnswer.Failed);
                        break;
                }
                // The reply goes back on the same connection before the stream is disposed.
                await writer.WriteLineAsync(reply);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Another process already holds this file's pipe, or the client went away mid-request.
                Logger.Log("[单实例] 管道服务: " + ex.Message);
                // The pause stops repeated IOExceptions from spinning the loop. It ignores the
                // token so it always completes, and the while condition then ends the loop if the
                // registration was cancelled.
                if (ex is IOException && !token.IsCancellationRequested) await Task.Delay(500, CancellationToken.None);
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>让应答的窗口能把自己调到前台（Windows 只允许前台进程转交这个权利）。</summary>
    private static void AllowForeground()
    {
        // The requesting side calls this before sending while it is still in the foreground, and
        // it does nothing off Windows.
        if (OperatingSystem.IsWindows()) AllowSetForegroundWindow(-1 /*ASFW_ANY*/);
    }
}
