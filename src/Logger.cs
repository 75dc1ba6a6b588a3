/*
 * Writes timestamped log lines to a new file for each program start, in a Logs folder under the
 * data directory. Log only formats an entry, enqueues it and signals an event. One background
 * thread wakes on that signal or every 500 ms, writes the queue into a writer that stays open, and
 * flushes once per batch. Flush does the same drain synchronously under the same lock and runs at
 * process exit. Verbose entries are dropped unless an environment variable turns them on, and the
 * VerboseMessage handler then skips building the string.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;

namespace PdfAnnotator;

/// <summary>
/// 日志工具类
/// 用于记录程序运行日志，方便调试和问题排查
/// </summary>
public static class Logger
{
    /// <summary>
    /// 逐条高频日志（滚轮/键盘/计时器/OCR 等调试噪音）默认关闭 ——
    /// 记日志一定要克制，高频调试信息默认别进日志。
    /// 需要时设环境变量 ORCHIDNOTE_VERBOSE_LOG=1 临时打开。
    /// 错误/异常日志不受影响，照常输出。
    /// </summary>
    public static bool VerboseEnabled { get; set; } =
        Environment.GetEnvironmentVariable("ORCHIDNOTE_VERBOSE_LOG") == "1";

    /// <summary>逐条高频日志：只有 <see cref="VerboseEnabled"/> 打开时才记。</summary>
    public static void Verbose(string message)
    {
        // This overload receives a string that is already built, so its interpolation cost is paid
        // even when verbose logging is off.
        if (VerboseEnabled) Log(message);
    }

    /// <summary>
    /// 把一条逐条高频日志的"字符串拼装"也跳过 ——
    /// 插值字符串交给 <see cref="VerboseMessage"/> handler，VerboseEnabled
    /// 为 false 时整段拼装跳过。高频日志推荐走这条；错误/需保证恒记的日志用普通的 <see cref="Log(string)"/>。
    /// </summary>
    public static void Verbose(ref VerboseMessage message)
    {
        // Enabled was fixed when the handler was built, so toggling the flag after that does not
        // affect this message.
        if (message.Enabled) Log(message.ToStringAndClear());
    }

    // 后台写盘日志 —— Log 只把条目入队、唤醒一条专用写盘线程，UI 线程零磁盘 IO，
    // StreamWriter 常开只在 flush 时批量落盘一次。
    private static readonly ConcurrentQueue<string> _pending = new();
    /// <summary>
    /// Auto-reset: one Set wakes the writer once, and several Log calls made before it wakes fold
    /// into one batch.
    /// </summary>
    private static readonly AutoResetEvent _signal = new(false);
    /// <summary>
    /// Serializes the writer thread's Drain with Flush calls from other threads, such as process
    /// exit, because StreamWriter is not thread-safe.
    /// </summary>
    private static readonly object _writeLock = new();
    private static string? _logFilePath;
    /// <summary>
    /// Stays null if the static constructor fails; Drain then returns without writing.
    /// </summary>
    private static StreamWriter? _writer;

    // 静态构造函数 - 初始化日志文件路径
    static Logger()
    {
        try
        {
            // 日志文件放在数据目录的 Logs 子目录里（见 AppPaths）—— 安装目录下非管理员账户可能没有写权限。
            string logDir = Path.Combine(AppPaths.DataDir, "Logs");
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // 每次程序启动创建新的日志文件，文件名包含时间戳
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The name has one-second resolution. Two starts in the same second share one file,
            // and append mode keeps the second from truncating it.
            _logFilePath = Path.Combine(logDir, $"app_{timestamp}.log");

            // 常开写入器：AutoFlush=false，由后台线程每批入队条目之后显式 Flush 一次
            // —— 写盘频率从"每条日志一次"降为"每批一次"。
            _writer = new StreamWriter(_logFilePath, append: true)
            {
                AutoFlush = false
            };

            // 写盘线程：单线程、进程级
            var writerThread = new Thread(WriterLoop)
            {
                IsBackground = true,
                Name = "LoggerWriter",
                Priority = ThreadPriority.BelowNormal
            };
            // A background thread never keeps the process alive; the ProcessExit handler writes
            // out whatever the thread has not written yet.
            writerThread.Start();

            // 进程退出前把最后一批落盘 —— 正常退出路径必须保证日志完整性
            System.AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();

            // These header lines go through the queue like any other entry.
            Log("========================================");
            Log($"程序启动时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            Log($"日志文件: {_logFilePath}");
            Log("========================================");
        }
        catch (Exception)
        {
            // 日志初始化失败时静默处理，不影响程序继续执行
        }
    }

    /// <summary>
    /// 写入日志：入队，由写盘线程落盘
    /// </summary>
    /// <param name="message">日志消息内容</param>
    public static void Log(string message)
    {
        try
        {
            // The timestamp is taken at enqueue time, so each entry keeps its caller's time even
            // when it is written later.
            string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";

            // 入队后立刻返回 —— 磁盘 IO 全部交给写盘线程；
            // 调用线程（含 WPF UI 线程）零文件 IO。
            _pending.Enqueue(logEntry);
            _signal.Set();
        }
        catch
        {
            // 日志写入失败时静默处理
        }
    }

    /// <summary>
    /// 专用写盘线程：被 <see cref="_signal"/> 唤醒后把队列里的条目批量写进常开的 StreamWriter。
    /// 500ms 超时兼任"兜底刷盘"的争时钟 —— 就算本次唤醒错过末条，最多 500ms 后也会捡起来刷。
    /// </summary>
    private static void WriterLoop()
    {
        while (true)
        {
            try
            {
                // Wakes on a signal or after 500 ms, and drains whatever is queued either way.
                _signal.WaitOne(500);
                Drain();
            }
            catch
            {
                // 忽略，下一圈继续；绝不以异常杀死本线程
            }
        }
    }

    /// <summary>把队列里当前已有的条目全部写盘；空队列直接返回。</summary>
    private static void Drain()
    {
        if (_writer is null) return;

        lock (_writeLock)
        {
            bool appended = false;
            // Entries enqueued during the drain are picked up by the same loop, so a busy queue
            // can hold the lock until it is empty.
            while (_pending.TryDequeue(out var entry))
            {
                _writer.WriteLine(entry);
                appended = true;
            }

            if (appended)
            {
                _writer.Flush();
            }
        }
    }

    /// <summary>同步把已入队的条目刷到磁盘 —— 用于进程退出之类的时刻。</summary>
    public static void Flush()
    {
        // Exceptions are swallowed, so a failed write cannot block process exit.
        try { Drain(); } catch { /* 降级路径，不阻塞退出 */ }
    }

    /// <summary>
    /// 记录错误，同时记录堆栈信息
    /// </summary>
    /// <param name="message">错误摘要</param>
    /// <param name="ex">异常对象，如果有的话</param>
    public static void LogError(string message, Exception? ex = null)
    {
        // Message and stack trace are formatted through Loc.F and then logged as an ordinary
        // entry, with no separate error level.
        Log(ex != null
            ? Localization.Loc.F("错误: {0} - {1}\n堆栈: {2}", message, ex.Message, ex.StackTrace)
            : Localization.Loc.F("错误: {0}", message));
    }

    /// <summary>
    /// 获取当前日志文件路径
    /// </summary>
    /// <returns>日志文件的完整路径</returns>
    public static string? GetLogFilePath()
    {
        return _logFilePath;
    }

    /// <summary>
    /// 清理旧日志文件
    /// 保留最近指定天数的日志文件，其他的会被删除
    /// </summary>
    /// <param name="keepDays">要保留的天数，默认保留7天</param>
    public static void CleanOldLogs(int keepDays = 7)
    {
        try
        {
            string logDir = Path.Combine(AppPaths.DataDir, "Logs");

            if (!Directory.Exists(logDir)) return;

            var logFiles = Directory.GetFiles(logDir, "app_*.log");
            // Age is judged by file creation time. With keepDays 0, every other log created before
            // now is deleted.
            var cutoffDate = DateTime.Now.AddDays(-keepDays);

            foreach (var file in logFiles)
            {
                // 跳过当前会话的日志文件
                if (string.Equals(file, _logFilePath, StringComparison.OrdinalIgnoreCase)) continue;

                var fileInfo = new FileInfo(file);
                if (fileInfo.CreationTime < cutoffDate)
                {
                    File.Delete(file);
                    // Each deletion is noted in the current log through the queue.
                    Log($"删除旧日志: {Path.GetFileName(file)}");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure ends the pass; files after the failing one stay until a later call.
            Log($"清理旧日志失败: {ex.Message}");
        }
    }
}


/// <summary>
/// 逐条高频日志的 string handler：把 <c>Logger.Verbose($"...{x}...")</c> 的字符串拼装也 gate 掉。
/// 构造时读 <see cref="Logger.VerboseEnabled"/>；关时不会追加任何内容，整段字符串插值不会被求值；
/// 开时才真正调到内部 handler 的 Append。
/// </summary>
[InterpolatedStringHandler]
public ref struct VerboseMessage
{
    /// <summary>
    /// Left at its default when verbose logging is off. In that state every append is skipped, and
    /// Verbose checks Enabled before calling ToStringAndClear.
    /// </summary>
    private DefaultInterpolatedStringHandler _inner;
    internal readonly bool Enabled;

    public VerboseMessage(int literalLength, int formattedCount, out bool shouldAppend)
    {
        // A false shouldAppend makes the compiler skip every Append call, including evaluating the
        // interpolation holes, so disabled verbose logging costs only this check.
        shouldAppend = Enabled = Logger.VerboseEnabled;
        _inner = Enabled
            ? new DefaultInterpolatedStringHandler(literalLength, formattedCount)
            : default;
    }

    public void AppendLiteral(string value) => _inner.AppendLiteral(value);

    public void AppendFormatted<T>(T value) => _inner.AppendFormatted(value);

    public void AppendFormatted<T>(T value, string? format) => _inner.AppendFormatted(value, format);

    public void AppendFormatted<T>(T value, int alignment) => _inner.AppendFormatted(value, alignment);

    public void AppendFormatted<T>(T value, int alignment, string? format) => _inner.AppendFormatted(value, alignment, format);

    public void AppendFormatted(string? value) => _inner.AppendFormatted(value);

    internal string ToStringAndClear() => _inner.ToStringAndClear();
}
