/*
 * Runs Word-to-PDF conversions one file at a time through the single Shared instance. Enqueue
 * filters the files it is given. If the queue is idle, it starts a new round that discards old
 * entries, resets WasCanceled and creates a fresh token, then launches ProcessAsync. ProcessAsync
 * takes the first Queued entry, awaits WordToPdf.ConvertAsync and records the result, then raises
 * Changed and EntryFinished. A one-second ticker raises Changed during a run so elapsed times
 * refresh. Cancel sets WasCanceled and signals the token, and entries still waiting end as
 * Canceled.
 */
using System.IO;
using System.Windows.Threading;

namespace PdfAnnotator;

/// <summary>
/// Word → PDF 的转换队列。<see cref="Shared"/> 是唯一实例，两个入口共用：
/// 托管在悬浮面板里的 <see cref="WordConvertCard"/>（右键转换的提示卡）和常驻的
/// <see cref="WordConvertWindow"/>（双击打开后的右下角胶囊窗口）订阅 <see cref="Changed"/> 上下进度，
/// 两边入队的文件排成一条队，同一个文件不会同时在队里出现两次，一次只转一个文件。
/// </summary>
public sealed class WordConvertQueue
{
    public static WordConvertQueue Shared { get; } = new();

    public enum State { Queued, Converting, Done, Failed, Canceled }

    public sealed class Entry
    {
        public required string Path { get; init; }
        public State State { get; internal set; }
        /// <summary>开始转换的时刻，卡片上显示转了几秒用，和划词翻译里的思考计时是一个做法。</summary>
        public DateTime? StartedAt { get; internal set; }
        public string? Pdf { get; internal set; }
        public string? Error { get; internal set; }

        /// <summary>
        /// Queued and Converting entries count as active. FindActive uses this to skip a path that
        /// is already pending.
        /// </summary>
        public bool IsActive => State is State.Queued or State.Converting;
    }

    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Replaced at the start of each round, because a source that has been canceled stays canceled.
    /// </summary>
    private CancellationTokenSource _cancel = new();
    private readonly DispatcherTimer _ticker = new() { Interval = TimeSpan.FromSeconds(1) };

    private WordConvertQueue()
    {
        _ticker.Tick += (_, _) => Changed?.Invoke();
    }

    public IReadOnlyList<Entry> Entries => _entries;
    public bool IsRunning { get; private set; }
    /// <summary>这一轮是不是用户点了取消；一直保持到下一轮开始转换前。</summary>
    public bool WasCanceled { get; private set; }

    public event Action? Changed;
    public event Action<Entry>? EntryFinished;

    /// <summary>
    /// Paths are compared case-insensitively. The last matching active entry is returned.
    /// </summary>
    public Entry? FindActive(string path)
        => _entries.LastOrDefault(e => e.IsActive
                                       && string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));

    public void Enqueue(IEnumerable<string> files)
    {
        var additions = files
            .Where(f => File.Exists(f) && WordToPdf.IsWordFile(f) && FindActive(f) == null)
            .ToList();
        if (additions.Count == 0) return;

        // When the queue is idle, the new files start a fresh round. During a run they are
        // appended to the current round, and the running loop picks them up.
        if (!IsRunning)
        {
            _entries.Clear();
            WasCanceled = false;
            _cancel = new CancellationTokenSource();
        }
        _entries.AddRange(additions.Select(f => new Entry { Path = f }));

        if (!IsRunning)
        {
            IsRunning = true;
            // IsRunning is set before the loop starts, so an Enqueue made from a Changed handler
            // appends instead of starting a second loop.
            _ = ProcessAsync();
        }
        Changed?.Invoke();
    }

    public void Cancel()
    {
        if (!IsRunning) return;
        WasCanceled = true;
        _cancel.Cancel();
    }

    /// <summary>总结卡片关掉后把上一轮的记录清掉，下一轮就从干净的列表开始。</summary>
    public void ClearFinished()
    {
        // During a run the entries are kept, since the loop still works through them.
        if (IsRunning) return;
        _entries.Clear();
        Changed?.Invoke();
    }

    private async Task ProcessAsync()
    {
        _ticker.Start();
        try
        {
            // WasCanceled is checked before each file. A cancel that arrives during a conversion
            // is reported through the result instead.
            while (!WasCanceled)
            {
                var next = _entries.FirstOrDefault(e => e.State == State.Queued);
                if (next == null) break;

                var current = next;
                // The callback marks the entry Converting and stamps StartedAt only when
                // conversion actually begins, so time spent waiting is not counted as elapsed.
                var result = await WordToPdf.ConvertAsync(current.Path,
                    () =>
                    {
                        current.State = State.Converting;
                        current.StartedAt = DateTime.Now;
                        Changed?.Invoke();
                    }, _cancel.Token);

                // A canceled conversion marks its entry Canceled and ends the loop. The remaining
                // Queued entries are then marked Canceled below.
                if (WordToPdf.IsCanceled(result))
                {
                    current.State = State.Canceled;
                    break;
                }
                if (result.Ok)
                {
                    current.State = State.Done;
                    current.Pdf = result.Pdf;
                    Logger.Log($"[Word 转 PDF] {result.EngineName}: {Path.GetFileName(current.Path)} → {Path.GetFileName(result.Pdf)}");
                }
                else
                {
                    current.State = State.Failed;
                    current.Error = result.Error;
                }

                Changed?.Invoke();
                EntryFinished?.Invoke(current);
            }

            // 取消或退出之前就没轮到的那几个，记成“已取消”，别留在“等待中”上。
            foreach (var e in _entries.Where(e => e.State == State.Queued)) e.State = State.Canceled;
        }
        finally
        {
            // The finally block clears IsRunning and stops the ticker even if a conversion throws,
            // so the next Enqueue can start a new round.
            IsRunning = false;
            _ticker.Stop();
            Changed?.Invoke();
        }
    }
}
