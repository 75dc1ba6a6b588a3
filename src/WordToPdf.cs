/*
 * Converts .doc and .docx files to PDF by driving an installed Word or WPS through late-bound COM
 * on one dedicated STA thread. ConvertAsync runs one conversion at a time through a one-slot
 * semaphore. It posts a Convert job to the current Worker's queue and races that job's
 * TaskCompletionSource against a three-minute delay and the cancellation token. The Worker starts
 * or reuses the engine, opens the document, exports it to a temporary file and then arms an idle
 * timer that quits the engine after KeepAlive. On timeout or cancel the Worker is detached from
 * the shared _worker field under Sync and abandoned, so the next call lazily creates a fresh one.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PdfAnnotator;

/// <summary>
/// 在用户的 Word / WPS 里把 Word 文档（doc / docx）导出为 PDF，给新开出来的页签用。
///
/// PDF 那边能直接读，但 Word 文档只能让本机的 Word 或 WPS 去渲染。第一次启动 Word 得几秒，
/// 这是 Office 本身的代价，所以 Word 在一个专用线程上常驻，连着转几个文档时只付一次启动的钱。
/// 引擎按建 COM 对象成不成定：Word 装着优先，否则用 WPS。
///
/// 空闲 30 秒后还给系统；转换超时或被取消时，整个 Worker 连同它的进程一起丢掉，下次重新起一个。
/// </summary>
public static class WordToPdf
{
    /// <summary>
    /// IsWordFile compares these case-insensitively, so ".DOCX" matches as well.
    /// </summary>
    public static readonly string[] Extensions = { ".doc", ".docx" };

    /// <summary>
    /// Order is priority: InstalledEngines keeps it, so EnsureApp tries Word before WPS.
    /// ProcessName is used to spot the newly launched process.
    /// </summary>
    private static readonly Engine[] Engines =
    {
        new("Word.Application", "WINWORD", "Word"),
        new("KWps.Application", "wps", "WPS"),
    };

    /// <summary>
    /// Covers everything after the gate is taken, including engine startup inside Convert when no
    /// engine is running.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

    /// 空闲这么久就把 Word 还给系统。太短的话一段一段地读的时候反复付出启动成本，太长又把内存占着。
    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(30);

    /// 引擎是独占的：同一时间只转一个文档。
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Guards only reads and swaps of _worker; Gate, not Sync, is what serialises conversions.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Null before first use, after Shutdown, and after a Worker has been abandoned.
    /// </summary>
    private static Worker? _worker;

    /// 主动取消不是失败，调用方分得开，也绝不该弹窗。
    public static readonly Result Canceled = new(false, null, null);

    /// <summary>
    /// Names beginning with "~$" are rejected even when the extension matches.
    /// </summary>
    public static bool IsWordFile(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
        && !Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal);

    /// <summary>
    /// Only resolves ProgIDs and starts nothing; it is re-evaluated on every Prewarm, conversion
    /// and engine start.
    /// </summary>
    private static List<Engine> InstalledEngines() => Engines.Where(e => Type.GetTypeFromProgID(e.ProgId) != null).ToList();

    /// <summary>为空就新起一个：超时被丢弃之后，下一次转换换一个新的 Worker。</summary>
    private static Worker CurrentWorker
    {
        // Creating under the lock means two racing callers cannot start two worker threads.
        get { lock (Sync) return _worker ??= new Worker(); }
    }

    public static event Action? EngineQuit;

    public static bool IsEngineRunning
    {
        // Only a snapshot: the Worker thread may start or quit the engine right after this
        // returns.
        get { lock (Sync) return _worker?.HasApp == true; }
    }

    /// <summary>先拉一个起来，省得第一个文档赶上启动现场。</summary>
    public static void Prewarm()
    {
        // Skipping here avoids creating a Worker thread when there is nothing to start.
        if (InstalledEngines().Count == 0) return;
        // Does not take Gate, but jobs run in queue order, so a conversion posted afterwards waits
        // behind this warm-up.
        CurrentWorker.Post(w =>
        {
            var t = new Timing();
            // A failed start is ignored here; EnsureApp has already logged each engine failure.
            w.EnsureApp(t);
            // Without this, a warm-up that no conversion follows would keep the engine running
            // indefinitely.
            w.ScheduleIdleQuit();
            Logger.Log($"[Word 转 PDF] 计时 预热：{t}");
        });
    }

    public static void Shutdown(int waitMs = 5000)
    {
        Worker? w;
        // Detaching under the lock lets the next call create a new Worker, while Stop runs outside
        // it because it can block for up to waitMs.
        lock (Sync) { w = _worker; _worker = null; }
        w?.Stop(waitMs);
    }

    public static async Task<Result> ConvertAsync(string source, Action? started = null, CancellationToken cancel = default)
    {
        var timing = new Timing();
        // Cancelling while queued returns before the try block, so the finally never releases a
        // slot that was never taken.
        try { await Gate.WaitAsync(cancel); }
        catch (OperationCanceledException) { return Canceled; }
        timing.Mark("排队");

        Result? result = null;
        // The export goes to a unique temp path, so a failed or partial output never lands next to
        // the source; the finally deletes it unless it was moved.
        var temp = Path.Combine(Path.GetTempPath(), $"orchidnote-word-{Guid.NewGuid():N}.pdf");
        try
        {
            // Fires only once the gate is held, so the caller can tell waiting from working.
            started?.Invoke();
            if (InstalledEngines().Count == 0)
                return result = new Result(false, null, Localization.Loc.T("没有找到 Word 或 WPS。转换 Word 文档需要本机装有其中之一。"));

            // 记下这次用的是哪个 Worker：超时只丢弃它，不误伤之后已经换上的新 Worker。
            var worker = CurrentWorker;
            // RunContinuationsAsynchronously keeps this method's continuation off the STA thread
            // when the Worker completes the task.
            var done = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
            worker.Post(w => w.Convert(source, temp, timing, done));

            var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Task first;
            // The using disposes the registration so a later cancel of the token does not reach
            // this finished call.
            using (cancel.Register(() => stop.TrySetResult()))
            {
                first = await Task.WhenAny(done.Task, Task.Delay(Timeout), stop.Task);
            }
            // Any winner other than done means a timeout or a cancel; if both done and the token
            // complete, done winning still counts as a result.
            if (first != done.Task)
            {
                // Judged by the token's state, so a delay win with the token also cancelled is
                // reported as a cancel.
                bool wasCancel = cancel.IsCancellationRequested;
                Logger.Log($"[Word 转 PDF] {worker.EngineName} {(wasCancel ? "取消" : "超时")}：{Path.GetFileName(source)}");

                // 卡在 Word 里的调用收不回来，只能连进程一起丢掉。
                lock (Sync)
                {
                    // Clears the field only if it still holds this Worker, leaving any replacement
                    // installed since then untouched.
                    if (_worker == worker) _worker = null;
                }
                worker.Abandon();

                return result = wasCancel ? Canceled : new Result(false, worker.EngineName, Localization.Loc.F("{0} 转换超时。可以试试在 {0} 里打开这个文件，看是否弹出了需要处理的提示。", worker.EngineName ?? "Word"));
            }

            // done has already completed, so reading Result does not block.
            var r = done.Task.Result;
            if (!r.Ok) return result = r;

            var target = TargetPathFor(source);
            // With overwrite false, a file created at the target after TargetPathFor checked it
            // makes Move throw, and the catch turns that into a failed Result.
            File.Move(temp, target, overwrite: false);
            timing.Mark("挪到目标");
            // The with expression copies the Result, keeping Ok and EngineName and adding the
            // final path.
            return result = r with { Pdf = target };
        }
        catch (Exception ex) { return result = new Result(false, null, ex.Message); }
        finally
        {
            // Delete errors are swallowed so Gate.Release below always runs.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            Gate.Release();
            var outcome = result == null ? "?" : IsCanceled(result) ? "取消" : result.Ok ? "成功" : "失败";
            Logger.Log($"[Word 转 PDF] 计时 {Path.GetFileName(source)}（{result?.EngineName}，{outcome}）：{timing}");
        }
    }

    /// <summary>
    /// Identity, not record equality: a new Result(false, null, null) equals Canceled by value but
    /// is not treated as a cancel.
    /// </summary>
    public static bool IsCanceled(Result r) => ReferenceEquals(r, Canceled);

    /// <summary>
    /// Handles are disposed right away; only the ids are kept for the before/after comparison.
    /// </summary>
    private static HashSet<int> ProcessIds(string name)
    {
        var ids = new HashSet<int>();
        foreach (var p in Process.GetProcessesByName(name))
        {
            ids.Add(p.Id);
            p.Dispose();
        }
        return ids;
    }

    /// <summary>
    /// For dir\a.docx this returns dir\a.pdf, then "a 2.pdf", "a 3.pdf" and so on until a free name
    /// is found.
    /// </summary>
    public static string TargetPathFor(string source)
    {
        var dir = Path.GetDirectoryName(source) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(source);
        var candidate = Path.Combine(dir, baseName + ".pdf");
        for (int i = 2; File.Exists(candidate); i++)
            candidate = Path.Combine(dir, $"{baseName} {i}.pdf");
        return candidate;
    }

    public sealed record Result(bool Ok, string? EngineName, string? Error, string? Pdf = null);

    private sealed record Engine(string ProgId, string ProcessName, string Name);

    /// <summary>把计时串成一行说清楚，正常的文档也留痕：有了它们才分得出是哪一步慢。</summary>
    private sealed class Timing
    {
        /// <summary>
        /// Elapsed milliseconds at the previous Mark, so each part records only its own stage.
        /// </summary>
        private long _last;
        private readonly Stopwatch _total = Stopwatch.StartNew();
        private readonly List<string> _parts = new();
        /// <summary>
        /// Locked because marks come from both the calling thread and the Worker thread; marks at
        /// 120ms then 450ms record "打开 330ms" for the second.
        /// </summary>
        public void Mark(string stage)
        {
            lock (_parts)
            {
                var now = _total.ElapsedMilliseconds;
                _parts.Add($"{stage} {now - _last}ms");
                _last = now;
            }
        }
        public override string ToString()
        {
            lock (_parts) return $"{string.Join("，", _parts)}，合计 {_total.ElapsedMilliseconds}ms";
        }
    }

    /// <summary>
    /// 专用线程上的 Word / WPS COM 对象。COM 讲究线程亲和性，所以所有碰 Word 的事都回到这条
    /// STA 线程上按队列顺序做。
    ///
    /// 线程不随空闲决定去留：空闲只退出 Word、释放 COM 对象，下次再从 CreateInstance 起
    /// 算一遍开销。
    /// </summary>
    private sealed class Worker
    {
        public string? EngineName { get; private set; }
        /// <summary>
        /// Late-bound so the same calls work against either engine's object model; used on the
        /// Worker thread.
        /// </summary>
        private dynamic? _app;
        /// <summary>
        /// Set only when exactly one new process appeared during launch; otherwise null, and
        /// Abandon and Stop cannot kill anything.
        /// </summary>
        private int? _pid;
        private System.Threading.Timer? _idleTimer;
        private DateTime _lastUsed;
        /// <summary>
        /// Written by Abandon on another thread and read by Run before each job.
        /// </summary>
        private volatile bool _abandoned;

        /// <summary>
        /// FIFO queue; CompleteAdding ends Run's loop once the remaining items are taken.
        /// </summary>
        private readonly BlockingCollection<Action<Worker>> _jobs = new();

        public Worker()
        {
            var t = new Thread(Run) { IsBackground = true, Name = "WordToPdf" };
            // The apartment state must be set before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public bool HasApp => _app != null;

        /// 队列已经关了（被丢弃或已停下）时静默地吞掉。
        public void Post(Action<Worker> job)
        {
            // Add throws after CompleteAdding, so jobs posted to an abandoned or stopped Worker
            // are dropped, including the idle timer's QuitIfIdle.
            try { _jobs.Add(job); }
            catch (InvalidOperationException) { }
        }

        private void Run()
        {
            foreach (var job in _jobs.GetConsumingEnumerable())
            {
                // After Abandon, queued jobs are skipped and the thread ends.
                if (_abandoned) return;
                // Each job's exception is logged so one failure does not end the thread.
                try { job(this); }
                catch (Exception ex) { Logger.Log("[Word 转 PDF] 后台任务出错: " + ex.Message); }
            }
        }

        /// 留着的引擎还活着就复用，否则按顺序试着启动一个。成功返回 null，全都起不来返回失败结果。
        public Result? EnsureApp(Timing timing)
        {
            if (_app != null)
            {
                // The engine can be closed outside this code while the reference is kept, so it is
                // probed before reuse.
                if (IsAlive())
                {
                    timing.Mark("复用 " + EngineName);
                    return null;
                }
                Logger.Log("[Word 转 PDF] 留着的 " + EngineName + " 已经没了（可能被用户关掉），重新启动");
                ReleaseApp();
            }

            foreach (var engine in InstalledEngines())
            {
                // 启动前后比一比进程号，认出新起来的那一个，必要时好结束它。
                var before = ProcessIds(engine.ProcessName);
                try
                {
                    // If CreateInstance throws, the catch logs it and the loop moves on to the
                    // next engine.
                    _app = Activator.CreateInstance(Type.GetTypeFromProgID(engine.ProgId)!);
                }
                catch (Exception ex)
                {
                    Logger.Log("[Word 转 PDF] " + engine.Name + " 启动失败: " + ex.Message);
                    continue;
                }
                var fresh = ProcessIds(engine.ProcessName).Except(before).ToList();
                // If the engine joined an existing process or another instance started at the same
                // time, the count is not 1 and _pid stays null.
                _pid = fresh.Count == 1 ? fresh[0] : null;
                EngineName = engine.Name;
                timing.Mark("启动 " + engine.Name);

                _app!.Visible = false;
                // 0 = 不弹任何提示框
                _app.DisplayAlerts = 0;
                // 3 = 禁用文档里的宏
                try { _app.AutomationSecurity = 3; } catch { }
                timing.Mark("设置");
                return null;
            }
            // Reached when every installed engine failed to start, or none is installed.
            return new Result(false, null, Localization.Loc.T("Word / WPS 启动失败，可能安装不完整。"));
        }

        private bool IsAlive()
        {
            try
            {
                // Any property read works as a probe: a dead engine makes the COM call throw.
                _ = _app!.Documents.Count;
                return true;
            }
            catch { return false; }
        }

        public void Convert(string source, string temp, Timing timing, TaskCompletionSource<Result> done)
        {
            // Stops the pending idle timer so it cannot post a quit during this conversion; the
            // finally rearms it.
            _idleTimer?.Dispose();
            var error = EnsureApp(timing);
            if (error != null)
            {
                done.TrySetResult(error);
                return;
            }

            dynamic? doc = null;
            try
            {
                try
                {
                    // 只读、不进最近文件、不显示；给一个不会对的密码，设了打开密码的文档直接失败，不弹密码框。
                    doc = _app!.Documents.Open(source, false, true, false,
                        "#orchidnote-no-password#", "#orchidnote-no-password#", false,
                        "#orchidnote-no-password#", "#orchidnote-no-password#", 0,
                        Type.Missing, false, false, Type.Missing, true);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[Word 转 PDF] {EngineName} 打开失败 {Path.GetFileName(source)}: {ex.Message}");
                    done.TrySetResult(new Result(false, EngineName, Localization.Loc.T("文档打不开：可能设了打开密码，或者文件已损坏。")));
                    return;
                }
                timing.Mark("打开");

                // 17 = PDF；整篇文档，带书签和结构标记。
                doc.ExportAsFixedFormat(temp, 17, false, 0, 0, 1, 1, 0, true, true, 1, true, true, false);
                timing.Mark("导出");
                // A call that did not throw is not enough; success also requires that the file was
                // written.
                done.TrySetResult(File.Exists(temp)
                    ? new Result(true, EngineName, null)
                    : new Result(false, EngineName, Localization.Loc.F("{0} 没有生成 PDF。", EngineName!)));
            }
            catch (Exception ex)
            {
                Logger.Log($"[Word 转 PDF] {EngineName} 导出失败 {Path.GetFileName(source)}: {ex}");
                done.TrySetResult(new Result(false, EngineName, Localization.Loc.F("{0} 导出 PDF 失败：{1}", EngineName!, ex.Message)));
            }
            finally
            {
                // 0 = 不保存
                try { doc?.Close(0); } catch { }
                // Releasing the document proxy here keeps a leftover reference from holding the
                // engine after it quits.
                if (doc != null)
                {
                    try { Marshal.FinalReleaseComObject(doc); } catch { }
                }
                // Runs on failure too, so the engine is still released after KeepAlive.
                ScheduleIdleQuit();
            }
        }

        public void ScheduleIdleQuit()
        {
            _lastUsed = DateTime.Now;
            _idleTimer?.Dispose();
            // One-shot timer; its thread-pool callback only posts QuitIfIdle, so Quit runs on the
            // STA thread.
            _idleTimer = new System.Threading.Timer(_ => Post(w => w.QuitIfIdle()), null, KeepAlive, System.Threading.Timeout.InfiniteTimeSpan);
        }

        private void QuitIfIdle()
        {
            // One second of slack lets a slightly early callback still quit, while use after
            // arming resets _lastUsed so an old callback finds too little idle time and does
            // nothing.
            if (DateTime.Now - _lastUsed >= KeepAlive - TimeSpan.FromSeconds(1))
                QuitApp();
        }

        private void QuitApp()
        {
            if (_app == null) return;
            var sw = Stopwatch.StartNew();
            try { _app.Quit(0); } catch { }
            ReleaseApp();
            Logger.Log($"[Word 转 PDF] 闲置退出 {EngineName}（{sw.ElapsedMilliseconds}ms）");
            // Raised only when an engine was actually running, on the Worker thread.
            EngineQuit?.Invoke();
        }

        private void ReleaseApp()
        {
            if (_app != null)
            {
                try { Marshal.FinalReleaseComObject(_app); } catch { }
            }
            _app = null;
            // Cleared with the app so Abandon or Stop never kills a process id that no longer
            // belongs to the engine.
            _pid = null;
        }

        /// 线程可能正卡在 Word 里：不等它，直接结束认得出的进程，队列关掉。
        public void Abandon()
        {
            // Set first so Run exits instead of taking another job once the stuck call returns.
            _abandoned = true;
            _idleTimer?.Dispose();
            if (_pid is { } pid)
            {
                // Without a known pid the stuck engine process is left running.
                try { Process.GetProcessById(pid).Kill(); } catch { }
            }
            _jobs.CompleteAdding();
            // Raised even when no engine was running, and on the caller's thread.
            EngineQuit?.Invoke();
        }

        public void Stop(int waitMs)
        {
            _idleTimer?.Dispose();
            using var quitted = new ManualResetEventSlim();
            // Queued behind any pending jobs, so waitMs also covers finishing them.
            Post(w =>
            {
                w.QuitApp();
                quitted.Set();
            });
            _jobs.CompleteAdding();
            // If the quit did not finish within waitMs, the known process is killed.
            if (!quitted.Wait(waitMs) && _pid is { } pid)
            {
                try { Process.GetProcessById(pid).Kill(); } catch { }
            }
        }
    }
}
