/*
 * Runs OCR over a PDF's scanned pages in the background, in two passes, and serves per-page words,
 * tables and progress to the UI while the passes run. Start loads any cached results, finds the
 * image pages that still need OCR, and then one worker loop mixes two kinds of work: a quick
 * Windows OCR preview of each page, and PaddleOCR re-recognition chosen by nearness to the current
 * page and held back by pause, fast mode and user idle time. A second loop takes native
 * (non-image) pages from a locked queue fed by RequestTablePages and extracts their tables on its
 * own document handle. Results sit in concurrent dictionaries read from other threads. A run id
 * and a per-run completion event stop an older run from touching a newer run's state, and Dispose
 * frees the engines only once the worker has exited.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PdfAnnotator.Engine;

namespace PdfAnnotator
{
    /// <summary>
    /// 整份 PDF 的 OCR 管理。
    /// 分层调度：先用 Windows OCR 飞速给每页一份能用的结果（覆盖整份），
    /// 空闲时再让 PaddleOCR 逐页改识别。精确结果出来后替换，并写缓存。
    /// </summary>
    public class OcrManager : IDisposable
    {
        /// <summary>
        /// The PaddleOCR engine is created lazily by either RecognizeImageAsync or the worker, and
        /// both share the same instance. It is disposed only in Dispose, after the worker has
        /// exited.
        /// </summary>
        private PaddleOcrService _paddleService;
        /// <summary>
        /// The Windows OCR engine is created the first time a run has pending pages. It only
        /// produces provisional preview results.
        /// </summary>
        private WindowsOcrService _windowsService;
        /// <summary>
        /// The layout model is created once, and only when its model files are available. Accurate
        /// page recognition and the native table loop both use it.
        /// </summary>
        private LayoutAnalysisService _layoutService;
        /// <summary>
        /// Attached to the PaddleOCR service as its TableService only when the layout model is also
        /// usable; otherwise that property is set to null for the run.
        /// </summary>
        private TableStructureService _tableService;

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        /// <summary>
        /// Mirrors the Win32 LASTINPUTINFO layout. cbSize must hold the struct size before the
        /// call.
        /// </summary>
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        /// <summary>键鼠/滚轮最近一次输入距今的毫秒数。API 调用失败时返回
        /// long.MaxValue（视为一直空闲），免得自动精修永远卡在等待里。</summary>
        private static long UserIdleMs()
        {
            var info = new LASTINPUTINFO();
            info.cbSize = (uint)Marshal.SizeOf(info);
            if (!GetLastInputInfo(ref info))
            {
                return long.MaxValue;
            }
            // TickCount is a wrapping int, so the difference is taken in int and cast to uint,
            // which gives the elapsed time modulo 2^32 ms. Example: TickCount 5000 and dwTime 2000
            // give 3000. The result stays correct across a wrap as long as the real gap is under
            // about 49 days.
            return (uint)(Environment.TickCount - (int)info.dwTime);
        }

        /// <summary>
        /// Page words and tables are stored under string keys built in WorkerLoopAsync. With a null
        /// fileHash nothing is loaded from it or saved to it.
        /// </summary>
        private readonly OcrCacheDatabase _cache = new OcrCacheDatabase();
        /// <summary>
        /// Maps page index to its current OCR result. An entry is provisional when it came from the
        /// preview pass and may later be replaced by the accurate one. It is concurrent because
        /// GetPage is called from UI and rendering threads.
        /// </summary>
        private readonly ConcurrentDictionary<int, OcrPageData> _results = new ConcurrentDictionary<int, OcrPageData>();
        /// <summary>
        /// Tables of native pages, filled only from the table cache or by TableExtractionLoopAsync.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<OcrTable>> _tableResults =
            new ConcurrentDictionary<int, List<OcrTable>>();

        /// <summary>
        /// Arguments are (done, total). They carry preview counts while preview pages remain and
        /// accurate counts after that, and the event is also raised when the waiting-for-idle flag
        /// changes. It fires on background threads.
        /// </summary>
        public event Action<int, int> ProgressChanged;
        /// <summary>
        /// Raised for accurate cache hits, finished accurate pages, pages kept as foreign script,
        /// and native pages where tables were found. It is not raised when a provisional preview
        /// result is stored.
        /// </summary>
        public event Action<int> PageCompleted;
        /// <summary>
        /// Raised when the accurate pass ends, when an engine is missing, or after an unexpected
        /// exception; not raised on cancellation.
        /// </summary>
        public event Action Completed;
        /// <summary>第一遍（快速预览）已经做完几页、总共多少页。</summary>
        public int FastDone { get; private set; }
        public int FastTotal { get; private set; }
        /// <summary>第一遍（快速预览/Windows OCR）是否已经做完：和第二遍 PaddleOCR 的
        /// Completed 事件分开。</summary>
        public bool FastCompleted { get; private set; }

        /// <summary>
        /// Becomes true once the image-page scan has filled _waiting, on an early exit, or when the
        /// current run ends.
        /// </summary>
        public bool IsScanDone => _scanDone;

        /// <summary>精确识别（第二遍）已经做完几页、总共多少页。</summary>
        public int AccurateDone { get; private set; }
        public int AccurateTotal { get; private set; }
        /// <summary>第二遍（PaddleOCR 逐页改识别）是否已经全部结束。</summary>
        public bool IsAccurateComplete => _accurateDone.IsSet;

        /// <summary>
        /// True while the page is an image page still awaiting accurate recognition. The entry is
        /// removed after the attempt even if recognition failed.
        /// </summary>
        public bool IsWaiting(int pageIndex) => _waiting.ContainsKey(pageIndex);

        /// <summary>
        /// Returns whatever is stored now, which may be provisional, or null. Start also installs
        /// this method as the document's OcrProvider.
        /// </summary>
        public OcrPageData GetPage(int pageIndex)
            => _results.TryGetValue(pageIndex, out var data) ? data : null;

        /// <summary>
        /// 取一页的精确识别结果：第二遍尚未结束时先等它结束（可取消）。
        /// </summary>
        public OcrPageData GetAccuratePage(int pageIndex, CancellationToken token)
        {
            // Captured because Start swaps _accurateDone. Start sets the old event before
            // replacing it, so a wait on it is released by a restart.
            var done = _accurateDone;
            if (!done.IsSet)
            {
                // 有人在等精确结果：让后台不等用户空闲，直接识别。
                Interlocked.Increment(ref _fullDemand);
                // Cancellation is swallowed and the current result is returned, which may be
                // provisional or null. Pause and fast mode are left alone, so a paused or
                // fast-mode run keeps this call blocked until the token fires or the run ends.
                try { done.Wait(token); }
                catch (OperationCanceledException) { }
                finally { Interlocked.Decrement(ref _fullDemand); }
            }
            return _results.TryGetValue(pageIndex, out var data) ? data : null;
        }

        /// <summary>
        /// 等待第二遍全部完成：期间解除暂停和快速模式限制，并把进度转发给 progress；
        /// 结束后恢复原来的暂停/快速模式状态。
        /// </summary>
        public async Task WaitAccurateAsync(Action<int, int> progress, CancellationToken token)
        {
            // Captured for the same reason as in GetAccuratePage: a restart sets this old event
            // rather than leaving the wait hanging.
            var done = _accurateDone;
            // _workerTask is null before the first Start and after Stop.
            if (_workerTask == null || done.IsSet)
            {
                return;
            }
            bool wasPaused = IsPaused;
            bool wasFast = _fastMode;
            if (progress != null)
            {
                ProgressChanged += progress;
            }
            // Opening both gates lets the loop run accurate pages even if the user paused or chose
            // fast mode. The demand counter makes the loop skip the idle wait.
            _pauseEvent.Set();
            _accurateAllowed.Set();
            Interlocked.Increment(ref _fullDemand);
            try
            {
                // The blocking Wait runs on a pool thread so the caller's thread stays free. If
                // the token is cancelled, OperationCanceledException reaches the caller after the
                // finally block runs.
                await Task.Run(() => done.Wait(token), token).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Decrement(ref _fullDemand);
                if (progress != null)
                {
                    ProgressChanged -= progress;
                }
                // Only a pause or fast mode that was already in effect before the call is put
                // back; if neither was on, both gates stay open.
                if (wasPaused)
                {
                    _pauseEvent.Reset();
                }
                if (wasFast)
                {
                    _accurateAllowed.Reset();
                }
            }
        }

        /// <summary>
        /// 抓一份当前 页 -> 词序列 的快照。
        /// </summary>
        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlyList<OcrWord>> SnapshotWords()
        {
            // Holds whatever Words returns for each page present while the dictionary is
            // enumerated. Pages stored later are not included, and enumerating a
            // ConcurrentDictionary does not throw on concurrent writes.
            var snapshot = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlyList<OcrWord>>();
            foreach (var kv in _results)
            {
                snapshot[kv.Key] = kv.Value.Words;
            }
            return snapshot;
        }

        /// <summary>
        /// 对一个已经从 PDF 里渲染好的区域跑一次 OCR，不动缓存。
        /// 传进来的字节序是 BGRA，顶行在前。
        /// </summary>
        public async Task<string> RecognizeImageAsync(byte[] bgra, int width, int height, double scale,
            System.Threading.CancellationToken token)
        {
            // An empty string is returned both when the model is missing and when the engine
            // failed to load, so callers cannot tell these apart from an image with no text.
            if (!PaddleOcrService.IsModelAvailable)
            {
                return string.Empty;
            }
            if (_paddleService == null)
            {
                _paddleService = new PaddleOcrService();
            }
            if (!_paddleService.IsAvailable)
            {
                return string.Empty;
            }
            // Null regions and a null original image mean plain recognition with no layout
            // analysis. The token is not passed to the engine and is only checked after
            // recognition finishes.
            var words = await _paddleService.RecognizeAsync(bgra, width, height, scale, null, null)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Recognized words are joined one per line.
            return string.Join("\n", System.Linq.Enumerable.Select(words, w => w.Text));
        }

        /// <summary>把原生页加入表格提取队列（已有 OCR 结果或表格结果的页跳过）。</summary>
        public void RequestTablePages(IEnumerable<int> pageIndices)
        {
            bool added = false;
            lock (_tableQueueLock)
            {
                foreach (var page in pageIndices)
                {
                    // A page is queued only if it is in range, has no OCR result (those pages get
                    // tables from OCR), and has no extracted tables. _tableRequested.Add both
                    // tests and records the page, so each page is queued at most once per run even
                    // if its extraction fails. Before the first Start, _pageCount is 0, so nothing
                    // is queued.
                    if (page >= 0 && page < _pageCount && !_results.ContainsKey(page)
                        && !_tableResults.ContainsKey(page) && _tableRequested.Add(page))
                    {
                        _tablePending.Add(page);
                        added = true;
                    }
                }
            }
            if (added)
            {
                // One release per batch is enough because the loop drains the whole queue before
                // waiting again. Extra releases only cause a wake-up that finds the queue empty.
                _tableSignal.Release();
            }
        }

        /// <summary>一页的表格：有 OCR 结果就用 OCR 的表格，否则用原生页提取的表格；没有表格返回 null。</summary>
        public List<OcrTable> GetTables(int pageIndex)
        {
            // An OCR result takes precedence over native tables. An empty table list is turned
            // into null.
            if (_results.TryGetValue(pageIndex, out var data))
            {
                var tables = data.GetTables();
                return tables.Count > 0 ? tables : null;
            }
            if (_tableResults.TryGetValue(pageIndex, out var native))
            {
                return native.Count > 0 ? native : null;
            }
            return null;
        }

        private readonly object _tableQueueLock = new object();
        /// <summary>
        /// Pages waiting for table extraction, in request order. The table loop picks by priority
        /// rather than by position.
        /// </summary>
        private readonly List<int> _tablePending = new List<int>();
        /// <summary>
        /// Every page queued in the current run; cleared only by Start.
        /// </summary>
        private readonly HashSet<int> _tableRequested = new HashSet<int>();
        private readonly SemaphoreSlim _tableSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Starts set, meaning running. Pause resets it, and the worker and table loops then block
        /// at their next check. A page that is already being processed still finishes.
        /// </summary>
        private readonly ManualResetEventSlim _pauseEvent = new ManualResetEventSlim(true);
        /// <summary>
        /// Reset by fast mode, which blocks accurate recognition while preview pages continue.
        /// WaitAccurateAsync opens it temporarily.
        /// </summary>
        private readonly ManualResetEventSlim _accurateAllowed = new ManualResetEventSlim(true);
        private volatile bool _fastMode;
        /// <summary>
        /// True while the current run still has pages awaiting the preview pass.
        /// </summary>
        private volatile bool _isFastPhase;

        /// <summary>
        /// Setting this takes effect at the worker's next loop iteration. Accurate work already in
        /// progress is not interrupted.
        /// </summary>
        public bool FastMode
        {
            get => _fastMode;
            set
            {
                _fastMode = value;
                if (value)
                {
                    _accurateAllowed.Reset();
                }
                else
                {
                    _accurateAllowed.Set();
                }
            }
        }

        public bool IsFastPhase => _isFastPhase;
        public bool IsPaused => !_pauseEvent.IsSet;

        /// <summary>
        /// The worker stops only at its next loop check, so the page in progress still finishes.
        /// </summary>
        public void Pause()
        {
            _pauseEvent.Reset();
        }

        public void Resume()
        {
            _pauseEvent.Set();
        }

        /// <summary>
        /// The count includes provisional preview pages.
        /// </summary>
        public int OcrPageCount => _results.Count;

        /// <summary>确定性的前向优先级：用户点名的页最先，其次从当前页往后（翻页方向），
        /// 往回退的排在最后。</summary>
        private int ForwardPriority(int page, int current)
        {
            // Lower value means sooner. Priority pages map to [-2N, -N), pages from current onward
            // to [0, N), and pages behind current to (N, 2N], where N is the page count. Example:
            // N=10, current=4 → page 7 gives 3, page 2 gives 12, and priority page 8 gives -12.
            // Among priority pages, lower page indices come first.
            if (_priority.Contains(page))
                return page - 2 * _pageCount;
            return page < current ? _pageCount + (current - page) : page - current;
        }

        /// <summary>候选页里优先级最高的一页；没有候选返回 -1。</summary>
        private int PickNext(IEnumerable<int> pages, int current)
        {
            // Uses strict less-than, so the first page with the best value wins a tie. An empty
            // input returns -1.
            int best = -1;
            int bestPriority = int.MaxValue;
            foreach (var page in pages)
            {
                int priority = ForwardPriority(page, current);
                if (priority < bestPriority)
                {
                    bestPriority = priority;
                    best = page;
                }
            }
            return best;
        }

        /// <summary>页数较少时不分阅读窗口、全部直接精确识别；快速预览那一遍照常跑。</summary>
        private const int EagerPageLimit = 20;

        /// <summary>
        /// With current page 5 the reading window is pages 4 to 7.
        /// </summary>
        private const int WindowBehind = 1;
        private const int WindowAhead = 2;
        /// <summary>
        /// Thirty seconds without keyboard or mouse input counts as idle.
        /// </summary>
        private const int IdleThresholdMs = 30000;

        /// <summary>
        /// Below 20 letters, both script tests return false, whatever the letters are.
        /// </summary>
        private const int MinLettersForScript = 20;
        private const double ForeignLetterShare = 0.2;
        private const double ChineseHanShare = 0.5;
        private const double JapaneseKanaShare = 0.05;
        /// <summary>
        /// OnImageShare is the fraction of a table's box that images must cover. HiddenTextShare is
        /// the invisible-text fraction of the page at which cell text is taken from OCR instead of
        /// the text layer.
        /// </summary>
        private const double OnImageShare = 0.9;
        private const double HiddenTextShare = 0.5;

        private CancellationTokenSource _cts;
        /// <summary>
        /// Replaced on every Start. It is volatile so readers pick up the new instance; each worker
        /// keeps its own captured copy.
        /// </summary>
        private volatile ManualResetEventSlim _accurateDone = new ManualResetEventSlim(false);
        private System.Threading.Tasks.Task _workerTask;
        private int _pageCount;
        /// <summary>
        /// Replaced by Start and read by the worker. Pages listed here sort ahead of all others and
        /// always count as inside the reading window.
        /// </summary>
        private HashSet<int> _priority = new HashSet<int>();
        /// <summary>
        /// Used as a concurrent set; the byte values are never read.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte> _waiting = new ConcurrentDictionary<int, byte>();
        private volatile bool _scanDone;
        /// <summary>
        /// Incremented by each Start. A finishing run clears shared state only if this still equals
        /// the value it captured.
        /// </summary>
        private int _runId;
        /// <summary>
        /// Counts callers waiting for accurate results. While it is above zero the loop skips the
        /// idle wait and RestAsync returns early.
        /// </summary>
        private int _fullDemand;
        private volatile bool _waitingForIdle;
        public bool IsWaitingForIdle => _waitingForIdle;

        private bool InReadingWindow(int page, int current)
        {
            if (_priority.Contains(page))
            {
                return true;
            }
            return page >= current - WindowBehind && page <= current + WindowAhead;
        }

        /// <summary>
        /// Skips a change that is not a change. Raising ProgressChanged with the accurate counts
        /// lets the UI redraw the waiting state, even during the preview pass.
        /// </summary>
        private void SetWaitingForIdle(bool waiting)
        {
            if (_waitingForIdle == waiting)
            {
                return;
            }
            _waitingForIdle = waiting;
            ProgressChanged?.Invoke(AccurateDone, AccurateTotal);
        }

        /// <summary>休息最多 ms 毫秒；每 250ms 检查一次，有人在等精确结果或用户有操作就提前结束。</summary>
        private async Task RestAsync(int ms, CancellationToken token)
        {
            // The rest is checked every 250 ms, so it can run up to 250 ms past ms. A cancelled
            // token throws out of Task.Delay.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                await Task.Delay(250, token).ConfigureAwait(false);
                // The rest ends early when a caller is waiting for results or the user becomes
                // active, so the loop can decide again right away.
                if (Volatile.Read(ref _fullDemand) > 0 || UserIdleMs() < IdleThresholdMs)
                {
                    return;
                }
            }
        }

        /// <summary>字母里有足够比例是 PaddleOCR 认不了的文字（西里尔/希腊/阿拉伯/希伯来/泰/印地等）。</summary>
        internal static bool IsUnsupportedScript(IEnumerable<OcrWord> words)
        {
            // Counts every letter, and counts as foreign each letter PaddleCovers rejects.
            // Example: 100 letters, 20 of them Cyrillic → 20 >= 100 * 0.2 → true. With 19 letters
            // in total the result is false.
            int letters = 0;
            int foreign = 0;
            foreach (var word in words)
            {
                foreach (var ch in word.Text)
                {
                    if (char.IsLetter(ch))
                    {
                        letters++;
                        if (!PaddleCovers(ch))
                        {
                            foreign++;
                        }
                    }
                }
            }
            return letters >= MinLettersForScript && foreign >= letters * ForeignLetterShare;
        }

        /// <summary>以汉字为主、几乎没有假名的页。</summary>
        internal static bool IsChinesePage(IEnumerable<OcrWord> words)
        {
            int letters = 0;
            int han = 0;
            int kana = 0;
            foreach (var word in words)
            {
                foreach (var ch in word.Text)
                {
                    if (char.IsLetter(ch))
                    {
                        letters++;
                        // Kana is matched by the Unicode Hiragana and Katakana blocks, Katakana
                        // Phonetic Extensions, and halfwidth katakana. Han is matched by CJK
                        // Extension A through the Unified Ideographs, plus the compatibility
                        // ideographs.
                        if ((ch >= 0x3040 && ch <= 0x30FF) || (ch >= 0x31F0 && ch <= 0x31FF) || (ch >= 0xFF66 && ch <= 0xFF9D))
                        {
                            kana++;
                        }
                        else if ((ch >= 0x3400 && ch <= 0x9FFF) || (ch >= 0xF900 && ch <= 0xFAFF) || char.IsSurrogate(ch))
                        {
                            han++;
                        }
                    }
                }
            }
            // Example: 40 letters with 25 Han and 1 kana → 25 >= 20 and 1 < 2 → true. With 2 kana
            // the kana test fails and the page is not treated as Chinese.
            return letters >= MinLettersForScript && han >= letters * ChineseHanShare && kana < letters * JapaneseKanaShare;
        }

        /// <summary>PaddleOCR 能认的字符：拉丁（越南语带角字母除外）、CJK、全角。</summary>
        private static bool PaddleCovers(char c)
        {
            // Below U+0250 lies Basic Latin through Latin Extended-B. The four horned letters used
            // in Vietnamese fall in that range and are excluded here, so they count as foreign.
            if (c < 0x250 && c != 'Ơ' && c != 'ơ' && c != 'Ư' && c != 'ư')
            {
                return true;
            }
            // Accepts CJK radicals through the Unified Ideographs (which includes kana), the
            // compatibility ideographs, and the halfwidth and fullwidth forms.
            return (c >= 0x2E80 && c <= 0x9FFF)
                || (c >= 0xF900 && c <= 0xFAFF)
                || (c >= 0xFF00 && c <= 0xFFEF)
                || char.IsSurrogate(c);
        }

        /// <summary>
        /// Returns page 0 until Start installs the caller's provider.
        /// </summary>
        private System.Func<int> _currentPageProvider = () => 0;

        /// <summary>开始整理。fileHash 为空则只用内存缓存。</summary>
        public void Start(AppPdfDocument document, string fileHash, Func<int> currentPageProvider, IEnumerable<int> priorityPages = null)
        {
            _priority = priorityPages != null ? new HashSet<int>(priorityPages) : new HashSet<int>();
            _waiting.Clear();
            _scanDone = false;
            // Incremented before Stop so that the previous run's finally block sees a newer id and
            // leaves _waiting and _scanDone alone.
            Interlocked.Increment(ref _runId);
            // Captured first because Stop sets _workerTask to null.
            var previousTask = _workerTask;
            // 先取消上一轮（释放上一份文档）。
            Stop();
            _results.Clear(); _tableResults.Clear(); AccurateDone = AccurateTotal = FastTotal = FastDone = 0; FastCompleted = false; _waitingForIdle = false;
            // Setting the old event releases any waits on the previous run. That run's worker
            // captured this same instance, so it never touches the new one.
            _accurateDone.Set();
            _accurateDone = new ManualResetEventSlim(false);
            // A new run always starts unpaused.
            _pauseEvent.Set();
            lock (_tableQueueLock) { _tablePending.Clear(); _tableRequested.Clear(); }
            _currentPageProvider = currentPageProvider;
            document.OcrProvider = GetPage;

            var pageCount = document.PageCount;
            _pageCount = pageCount;
            var filePath = document.FilePath;
            // Each run gets its own token source; Stop cancels it and drops the reference.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // Because the token is passed to Task.Run, cancelling before the delegate starts
            // yields a cancelled task that never runs.
            _workerTask = Task.Run(async () =>
            {
                // 等上一轮识别真的退出，再启动新一轮，避免 PaddleOCR 被两份文档同时用。
                if (previousTask != null && !previousTask.IsCompleted)
                {
                    try { await previousTask.ConfigureAwait(false); } catch { }
                    // If cancelled while waiting for the old run, this run exits without touching
                    // shared state.
                    if (token.IsCancellationRequested) return;
                    // Anything the previous run stored between Start's clear and its own exit is
                    // dropped here.
                    _results.Clear();
                    _tableResults.Clear();
                    _isFastPhase = false;
                    FastTotal = FastDone = AccurateDone = AccurateTotal = 0;
                }

                await WorkerLoopAsync(filePath, fileHash, pageCount, token).ConfigureAwait(false);
            }, token);
        }

        /// <summary>
        /// Performs one full run: engine checks, cache loads, scan for image pages, starting the
        /// table loop, and the scheduling loop. The finally block releases per-run resources in a
        /// fixed order.
        /// </summary>
        private async Task WorkerLoopAsync(string filePath, string fileHash, int pageCount, CancellationToken token)
        {
            // 先把两份文档句柄存到局部变量，所有 return/catch 分支到达时都能释放它们。
            AppPdfDocument.ThreadLocalDocument doc = null;
            AppPdfDocument.ThreadLocalDocument tableDoc = null;
            Task tableTask = null;
            // 捕获本轮的完成信号和代际号：新一轮启动后，旧一轮不再改动共享状态。
            var accurateDone = _accurateDone;
            var runId = _runId;
            try
            {
                // ---- 纯 PaddleOCR 模式：没有识别模型就什么都不做 ----
                if (!PaddleOcrService.IsModelAvailable)
                {
                    Logger.Log("[OCR] 未找到 PaddleOCR 模型，跳过文字识别（安装包应自带，可在「本地模型」里重新下载）");
                    _scanDone = true;
                    accurateDone.Set();
                    Completed?.Invoke();
                    return;
                }

                if (_paddleService == null)
                {
                    _paddleService = new PaddleOcrService();
                }
                if (!_paddleService.IsAvailable)
                {
                    Logger.Log("[OCR] PaddleOCR 引擎加载失败，跳过文字识别");
                    _scanDone = true;
                    accurateDone.Set();
                    Completed?.Invoke();
                    return;
                }

                // 装了版面分析模型就用它：先定出版面板块，识别按区域块走。不装不影响流程。
                bool useLayout = false;
                if (LayoutAnalysisService.IsModelAvailable)
                {
                    if (_layoutService == null)
                    {
                        _layoutService = new LayoutAnalysisService();
                    }
                    useLayout = _layoutService.IsAvailable;
                    if (!useLayout)
                    {
                        Logger.Log("[OCR] 版面分析模型加载失败，按纯几何顺序识别");
                    }
                }
                // 表格结构模型（SLANetPlus）：版面模型标出表格区域之后，把区域裁出来识别单元格。
                // 表格模型没就绪就只做版面分析。
                bool useTable = false;
                if (useLayout && TableStructureService.IsModelAvailable)
                {
                    if (_tableService == null)
                    {
                        _tableService = new TableStructureService();
                    }
                    useTable = _tableService.IsAvailable;
                    if (!useTable)
                    {
                        Logger.Log("[OCR] 表格识别模型加载失败，表格按普通文字识别");
                    }
                }
                // Set on every run because table availability can differ between runs.
                _paddleService.TableService = useTable ? _tableService : null;

                // 缓存键带上识别管线的版本：换了模型/开关的结果不能被旧缓存顶掉；
                // 快速预览（粗识别）的缓存单独存放。
                string modelTag = (useLayout ? (useTable ? ":hp5:lay2:tab2" : ":hp5:lay2") : ":hp5")
                    + ":chr1:dsk1:stk1";
                // A null fileHash gives null keys, which skips every cache load and save for this
                // run.
                var cacheKey = fileHash != null ? fileHash + modelTag : null;
                var engineLang = useLayout ? (useTable ? "paddle-v5-lay-tab" : "paddle-v5-lay") : "paddle-v5";

                // Native tables and preview results use their own keys, so a preview result is
                // never loaded as an accurate one.
                var tableCacheKey = fileHash != null ? fileHash + (useTable ? ":ntab6:slanet" : ":ntab5") : null;
                var fastCacheKey = fileHash != null ? fileHash + ":win1" : null;

                // Image pages without an accurate cached result, in page order. A page is removed
                // from it before recognition is attempted.
                var pending = new List<int>();

                // 已有的精确识别缓存。
                var cached = cacheKey != null ? _cache.LoadPages(cacheKey) : new Dictionary<int, List<OcrWord>>();
                foreach (var kv in cached)
                {
                    if (kv.Key >= 0 && kv.Key < pageCount)
                    {
                        _results[kv.Key] = OcrPageData.FromWords(kv.Value, false);
                        PageCompleted?.Invoke(kv.Key);
                    }
                }

                // 原生页表格缓存。
                var cachedTables = tableCacheKey != null
                    ? _cache.LoadTables(tableCacheKey)
                    : new Dictionary<int, List<OcrTable>>();
                foreach (var kv in cachedTables)
                {
                    if (kv.Key >= 0 && kv.Key < pageCount)
                    {
                        _tableResults[kv.Key] = kv.Value;
                    }
                }

                // 粗识别缓存：上一次做过的页跳过快速预览，结果仍标为临时，等精确识别替换。
                int fastCached = 0;
                if (fastCacheKey != null)
                {
                    foreach (var kv in _cache.LoadPages(fastCacheKey))
                    {
                        // Fast-cache results fill only pages with no accurate result. They stay
                        // provisional, so those pages remain pending and are recognized again.
                        if (kv.Key >= 0 && kv.Key < pageCount && !_results.ContainsKey(kv.Key))
                        {
                            _results[kv.Key] = OcrPageData.FromWords(kv.Value, true);
                            fastCached++;
                        }
                    }
                }
                if (cached.Count > 0 || cachedTables.Count > 0 || fastCached > 0)
                {
                    Logger.Log($"[OCR] 命中缓存：OCR {cached.Count} 页，粗识别 {fastCached} 页，原生表格 {cachedTables.Count} 页");
                }

                token.ThrowIfCancellationRequested();
                // The worker's handle for scanning and rendering. It is cleared after every page
                // to limit memory use.
                doc = new AppPdfDocument.ThreadLocalDocument(filePath);
                // 原生页表格提取用独立的文档和后台循环完成，不占用识别线程。
                tableDoc = new AppPdfDocument.ThreadLocalDocument(filePath);
                Logger.Log(useTable
                    ? "[表格] 原生页表格按需提取已就绪（有线表格 + 表格结构模型）"
                    : "[表格] 原生页表格按需提取已就绪（仅有线表格；表格结构模型未就绪）");
                // Started before the scan and kept running until the run is cancelled, independent
                // of the OCR passes.
                tableTask = Task.Run(() => TableExtractionLoopAsync(tableDoc, tableCacheKey, useTable, token), token);

                for (int i = 0; i < pageCount; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // Only image pages without an accurate cache entry need OCR. Pages with a text
                    // layer are never sent to OCR.
                    if (!cached.ContainsKey(i) && doc.IsImagePage(i))
                    {
                        pending.Add(i);
                    }
                    // 每页扫描后清掉当前线程的页缓存，防止 pixels 积压到 GC Gen2
                    doc.ClearCache();
                }

                // Pending pages are marked waiting before _scanDone is set, so IsWaiting is
                // complete once IsScanDone is true.
                foreach (var p in pending) _waiting[p] = 0;
                _scanDone = true;
                int total = pending.Count;
                int done = 0;
                if (total == 0)
                {
                    Logger.Log("[OCR] 无需识别的页面");
                }

                // ---- 快速预览：先用 Windows OCR 飞速给每一页一份能用的结果 ----
                // 两种 OCR 都是扫描图位图才跑，pending 就是该识别的集合，不另扫一遍。
                var fastPending = new HashSet<int>();
                // The preview runs only when Windows OCR is available. Pages that already have a
                // fast-cache result are excluded.
                if (pending.Count > 0)
                {
                    if (_windowsService == null) _windowsService = new WindowsOcrService();
                    if (_windowsService.IsAvailable)
                    {
                        fastPending.UnionWith(pending.Where(p => !_results.ContainsKey(p)));
                    }
                }
                int fastTotal = fastPending.Count;
                int fastDone = 0;
                FastDone = 0;
                FastTotal = fastTotal;
                // With nothing to preview, the preview pass counts as complete immediately.
                FastCompleted = fastTotal == 0;
                _isFastPhase = fastTotal > 0;
                AccurateDone = done;
                AccurateTotal = total;
                bool eager = total <= EagerPageLimit;
                if (total > 0)
                {
                    Logger.Log($"[OCR] 共 {total} 页需要识别（快速首遍 {fastTotal} 页），引擎: PaddleOCR(PP-OCRv5), 能力: {engineLang}，"
                        + (eager ? "页数少，全部直接精确识别" : "精确识别先做阅读窗口，其余空闲时补"));
                    ReportProgress();
                }

                // 粗识别给出的文字若是 PaddleOCR 认不了的文字（西里尔/希腊/阿拉伯/希伯来/
                // 泰/印地），保留 Windows OCR 的结果，不再精确识别。
                int foreignKept = 0;
                // Only a pending page with a provisional result can be skipped. The preview is
                // promoted to final and saved under the accurate key with engine "windows", so a
                // later run loads it as an accurate hit. It counts toward the accurate progress.
                bool TrySkipUnsupported(int p)
                {
                    if (!pending.Contains(p) || !_results.TryGetValue(p, out var r) || !r.Provisional)
                    {
                        return false;
                    }
                    if (!IsUnsupportedScript(r.Words))
                    {
                        return false;
                    }
                    pending.Remove(p);
                    _results[p] = OcrPageData.FromWords(r.Words, false);
                    if (cacheKey != null)
                    {
                        try { _cache.SavePage(cacheKey, p, "windows", r.Words); }
                        catch (Exception ex) { Logger.Log($"[OCR] 缓存写入失败(页 {p + 1}): {ex.Message}"); }
                    }
                    PageCompleted?.Invoke(p);
                    _waiting.TryRemove(p, out _);
                    AccurateDone = ++done;
                    foreignKept++;
                    ReportProgress();
                    return true;
                }

                // Reports preview counts while any preview page remains, and accurate counts after
                // that. Nothing is reported when there was no work.
                void ReportProgress()
                {
                    if (total == 0)
                    {
                        return;
                    }
                    if (fastPending.Count > 0)
                    {
                        ProgressChanged?.Invoke(fastDone, fastTotal);
                    }
                    else
                    {
                        ProgressChanged?.Invoke(done, total);
                    }
                }

                // Called after each preview attempt, and also when accurate recognition consumes a
                // page that was still awaiting preview. The phase flips once the preview set is
                // empty.
                void FinishFastPage()
                {
                    fastDone++;
                    FastDone = fastDone;
                    if (fastPending.Count == 0)
                    {
                        _isFastPhase = false;
                        FastCompleted = true;
                    }
                    ReportProgress();
                }

                // ---- 快速识别一页（Windows OCR），结果标为临时并写入粗识别缓存 ----
                async Task FastRecognizePageAsync(int p)
                {
                    // Removed before the attempt, so a failing page is not previewed again.
                    fastPending.Remove(p);
                    try
                    {
                        var (pixels, width, height, scale) = doc.RenderForOcr(p, 1600, 250);
                        var words = await _windowsService.RecognizeAsync(pixels, width, height, scale).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        // An empty result is not stored, and neither is a result for a page that
                        // already has one. Such a page simply waits for accurate recognition.
                        if (words.Count > 0 && !_results.ContainsKey(p))
                        {
                            _results[p] = OcrPageData.FromWords(words, true);
                            if (fastCacheKey != null)
                            {
                                try { _cache.SavePage(fastCacheKey, p, "windows", words); }
                                catch (Exception ex) { Logger.Log($"[OCR] 粗识别缓存写入失败(页 {p + 1}): {ex.Message}"); }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[OCR] 快速识别第 {p + 1} 页失败: {ex.Message}");
                    }
                    finally
                    {
                        doc.ClearCache();
                    }
                    FinishFastPage();
                    // After its preview, a page whose text is a script PaddleOCR cannot read
                    // leaves the pending list here.
                    TrySkipUnsupported(p);
                }

                // ---- 精确识别一页：渲染 → 纠偏 → （中文页加粗笔画）→ 版面分析 → PaddleOCR，
                // 识别完把文字坐标还原回原坐标系，落结果并写缓存 ----
                async Task AccuratePageAsync(int pageIndex)
                {
                    // Removed before the attempt, so a failed page is not retried in this run. It
                    // keeps its preview result, if it had one.
                    pending.Remove(pageIndex);
                    try
                    {
                        var (pixels, width, height, scale) = doc.RenderForOcr(pageIndex, 2048, 250);
                        // A non-zero skew angle rotates the image. MapBack then turns word
                        // coordinates back into the unrotated frame.
                        double skew = PageDeskew.EstimateSkew(pixels, width, height);
                        if (skew != 0)
                        {
                            pixels = PageDeskew.Rotate(pixels, width, height, skew);
                        }
                        byte[] original = null;
                        // Strokes are thickened only when a provisional preview exists and reads
                        // as Chinese. The undilated pixels are passed alongside. Pages with no
                        // preview are never dilated.
                        if (_results.TryGetValue(pageIndex, out var preview) && preview.Provisional && IsChinesePage(preview.Words))
                        {
                            original = pixels;
                            pixels = StrokeThicken.Dilate(pixels, width, height);
                        }
                        List<LayoutRegion> regions = null;
                        if (useLayout)
                        {
                            regions = await _layoutService.AnalyzeAsync(pixels, width, height, scale).ConfigureAwait(false);
                        }
                        var words = await _paddleService.RecognizeAsync(pixels, width, height, scale, regions, original)
                            .ConfigureAwait(false);
                        PageDeskew.MapBack(words, width, height, scale, skew);
                        // Checked before the write, so a cancelled run stores no result.
                        token.ThrowIfCancellationRequested();
                        _results[pageIndex] = OcrPageData.FromWords(words, false);
                        if (cacheKey != null)
                        {
                            try { _cache.SavePage(cacheKey, pageIndex, engineLang, words); }
                            catch (Exception ex) { Logger.Log($"[OCR] 缓存写入失败(页 {pageIndex + 1}): {ex.Message}"); }
                        }
                        PageCompleted?.Invoke(pageIndex);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[OCR] 第 {pageIndex + 1} 页识别失败: {ex.Message}");
                    }
                    finally
                    {
                        doc.ClearCache();
                    }
                    // Runs after both success and failure, so done counts attempts rather than
                    // successes.
                    _waiting.TryRemove(pageIndex, out _);
                    AccurateDone = ++done;
                    // If accurate recognition reached a page before its preview (via the reading
                    // window), the preview is dropped and counted as finished.
                    if (fastPending.Remove(pageIndex))
                    {
                        FinishFastPage();
                    }
                    else
                    {
                        ReportProgress();
                    }
                }

                // Works on a copy because TrySkipUnsupported removes items. It catches pages whose
                // fast-cache result is already foreign script.
                foreach (var p in pending.ToList())
                {
                    TrySkipUnsupported(p);
                }
                while (pending.Count > 0 || fastPending.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    _pauseEvent.Wait(token);
                    // The current page is read again on every iteration, so scheduling follows the
                    // reader's page turns.
                    int current = _currentPageProvider();
                    bool allowed = _accurateAllowed.IsSet;

                    // 精确识别排队里有阅读窗口之内的页：用户正盯着，照例强制插入。
                    int inWindow = PickNext(pending.Where(p => InReadingWindow(p, current)), current);
                    // A window page with no preview gets its preview first. A later iteration can
                    // then pick it for accurate recognition.
                    if (inWindow >= 0 && fastPending.Contains(inWindow))
                    {
                        await FastRecognizePageAsync(inWindow).ConfigureAwait(false);
                        continue;
                    }

                    // Window pages are recognized accurately without waiting for idle, but only
                    // when fast mode is off.
                    if (inWindow >= 0 && allowed)
                    {
                        SetWaitingForIdle(false);
                        await AccuratePageAsync(inWindow).ConfigureAwait(false);
                        continue;
                    }

                    // 其余页先把快速预览做完。
                    if (fastPending.Count > 0)
                    {
                        // Outside the window, the whole preview pass finishes before any idle-time
                        // accurate work starts.
                        await FastRecognizePageAsync(PickNext(fastPending, current)).ConfigureAwait(false);
                        continue;
                    }

                    // 页数少或有人在等精确结果时直接识别，否则等用户空闲。
                    bool demanded = eager || Volatile.Read(ref _fullDemand) > 0;
                    if (pending.Count > 0 && allowed)
                    {
                        if (demanded || UserIdleMs() >= IdleThresholdMs)
                        {
                            SetWaitingForIdle(false);
                            var watch = System.Diagnostics.Stopwatch.StartNew();
                            await AccuratePageAsync(PickNext(pending, current)).ConfigureAwait(false);
                            // Under demand, pages run back to back with no rest.
                            if (demanded)
                            {
                                continue;
                            }
                            // 自然空闲时识别完一页后休息同样长的时间（最多 10s），
                            // 休息期间每 250ms 探测一次用户活动。
                            await RestAsync((int)System.Math.Min(watch.ElapsedMilliseconds, 10000), token).ConfigureAwait(false);
                            continue;
                        }
                    }
                    // 等待用户空闲：通过进度事件通知界面显示等待状态。
                    SetWaitingForIdle(allowed && pending.Count > 0);
                    await Task.Delay(500, token).ConfigureAwait(false);
                }

                SetWaitingForIdle(false);
                if (foreignKept > 0)
                {
                    Logger.Log($"[OCR] {foreignKept} 页是 PaddleOCR 认不了的文字，保留 Windows OCR 的结果");
                }
                if (total > 0)
                {
                    Logger.Log($"[OCR] 全部完成，共识别 {total} 页");
                }
                // Set before Completed so handlers already see IsAccurateComplete as true.
                accurateDone.Set();
                // 识别已全部完成并通知调用方；表格提取循环继续按需工作，直到本轮被取消。
                Completed?.Invoke();
                if (tableTask != null)
                {
                    // Keeps the worker task alive while the table loop runs, so Stop and a later
                    // Start wait for both. The table loop ends only through cancellation or an
                    // error.
                    await tableTask.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Log("[OCR] 识别已取消");
            }
            catch (Exception ex)
            {
                Logger.Log("[OCR] 后台识别异常: " + ex.Message);
                // Completed is raised on a failure so listeners still learn that the run ended.
                Completed?.Invoke();
            }
            finally
            {
                // 无论哪个分支退出都先放本轮的信号。
                accurateDone.Set();
                // The OCR handle is freed right away; the table loop uses only tableDoc.
                doc?.Dispose();
                if (tableTask != null)
                {
                    // The table loop must finish before tableDoc is disposed. Its cancellation
                    // exception is expected and ignored.
                    try { await tableTask.ConfigureAwait(false); } catch { }
                }
                tableDoc?.Dispose();
                // 只有当前这一轮才有资格清理共享状态：新一轮已经开始的话放着不动。
                if (runId == _runId)
                {
                    // Clears only when no newer Start has happened, so a new run's marks are not
                    // erased.
                    _waiting.Clear();
                    _scanDone = true;
                }
            }
        }

        /// <summary>
        /// Runs until the token is cancelled. Each iteration takes the best-priority queued page
        /// under the lock, then extracts that page's tables outside the lock.
        /// </summary>
        private async Task TableExtractionLoopAsync(AppPdfDocument.ThreadLocalDocument doc, string tableCacheKey,
            bool useTable, CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                int pageIndex = -1;
                // 按和识别相同的前向优先级挑页：靠近当前页的先提取。
                lock (_tableQueueLock)
                {
                    if (_tablePending.Count > 0)
                    {
                        int current = _currentPageProvider();
                        // An index into the list, so the chosen page can be removed by position.
                        int best = 0;
                        int bestPriority = int.MaxValue;
                        for (int i = 0; i < _tablePending.Count; i++)
                        {
                            int priority = ForwardPriority(_tablePending[i], current);
                            if (priority < bestPriority)
                            {
                                bestPriority = priority;
                                best = i;
                            }
                        }
                        pageIndex = _tablePending[best];
                        _tablePending.RemoveAt(best);
                    }
                }
                if (pageIndex < 0)
                {
                    // Sleeps only when the queue is empty. RequestTablePages wakes it.
                    await _tableSignal.WaitAsync(token).ConfigureAwait(false);
                    continue;
                }
                // The pause check comes after dequeuing, so a paused page is still processed once
                // the pause is lifted.
                _pauseEvent.Wait(token);
                try
                {
                    // Image pages are skipped without storing anything. _tableRequested keeps them
                    // from being queued again. The continue passes through finally, which clears
                    // the cache.
                    if (doc.IsImagePage(pageIndex))
                    {
                        continue;
                    }
                    // Ruled tables come first. Tables from the model are added only when their box
                    // does not overlap a ruled one.
                    var tables = BuildRuledTables(doc, pageIndex);
                    if (useTable)
                    {
                        // Layout analysis runs again here on this loop's own render of the page.
                        var (pixels, width, height, scale) = doc.RenderForOcr(pageIndex, 2048, 250);
                        var regions = await _layoutService.AnalyzeAsync(pixels, width, height, scale)
                            .ConfigureAwait(false);
                        foreach (var table in BuildNativeTables(doc, pageIndex, pixels, width, height, scale, regions))
                        {
                            if (!tables.Any(ruled => Overlaps(ruled.Bounds, table.Bounds)))
                            {
                                tables.Add(table);
                            }
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    // Stored even when empty, so GetTables returns null and RequestTablePages does
                    // not queue the page again.
                    _tableResults[pageIndex] = tables;
                    if (tableCacheKey != null)
                    {
                        try { _cache.SaveTables(tableCacheKey, pageIndex, tables); }
                        catch (Exception ex) { Logger.Log($"[表格] 缓存写入失败(页 {pageIndex + 1}): {ex.Message}"); }
                    }
                    // 提取到表格就通知界面重画这一页。
                    if (tables.Count > 0)
                    {
                        PageCompleted?.Invoke(pageIndex);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Log($"[表格] 第 {pageIndex + 1} 页原生表格提取失败: {ex.Message}");
                }
                finally
                {
                    doc.ClearCache();
                }
            }
        }

        /// <summary>把有线表格转换成和识别表格同样的 OcrTable。</summary>
        private static List<OcrTable> BuildRuledTables(AppPdfDocument.ThreadLocalDocument doc, int pageIndex)
        {
            // On an exception, tables converted before it are kept and the error is logged.
            var list = new List<OcrTable>();
            try
            {
                foreach (var table in doc.GetRuledTables(pageIndex))
                {
                    list.Add(OcrTable.FromRuled(table));
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[表格] 第 {pageIndex + 1} 页有线表格识别失败: {ex.Message}");
            }
            return list;
        }

        /// <summary>两个表格的框足够重合就认为是同一个。只比较框，
        /// 不比较行列结构：两种来源对同一个框的划分可能对不上。</summary>
        private static bool Overlaps(Rect a, Rect b)
        {
            // Example: two 10×10 boxes offset by 5 horizontally intersect in 50, the smaller area
            // is 100, and 50 > 30, so they count as the same table.
            var ix = Rect.Intersect(a, b);
            if (ix.IsEmpty)
            {
                return false;
            }
            // A box with zero area never counts as overlapping.
            double minArea = Math.Min(a.Width * a.Height, b.Width * b.Height);
            return minArea > 0 && ix.Width * ix.Height > 0.3 * minArea;
        }

        /// <summary>版面框内的表格模型识别：单元格文字默认来自原生页文字层；表格落在页面图像上、
        /// 且单元格里没有文字或文字层大多不可见时，改用 OCR 识别单元格。
        /// 字符一个一个归进单元格，再输出 OcrTableCell。</summary>
        private List<OcrTable> BuildNativeTables(AppPdfDocument.ThreadLocalDocument doc, int pageIndex,
            byte[] pixels, int width, int height, double scale, List<LayoutRegion> regions)
        {
            var list = new List<OcrTable>();
            // Without a usable table model, no model-based tables are produced.
            if (_tableService == null || !_tableService.IsAvailable)
            {
                return list;
            }
            List<TextCharacter> chars;
            try
            {
                // If reading the text layer fails, cells get empty text unless OCR is chosen for
                // them.
                chars = doc.GetTextCharacters(pageIndex);
            }
            catch
            {
                chars = new List<TextCharacter>();
            }
            IReadOnlyList<PdfBox> images;
            try
            {
                images = doc.GetImageRegions(pageIndex);
            }
            catch
            {
                images = System.Array.Empty<PdfBox>();
            }
            // Computed lazily, at most once per page, and only when a table needs it.
            double? invisibleShare = null;

            foreach (var region in regions)
            {
                if (region.Category != LayoutCategory.Table)
                {
                    continue;
                }
                // The layout region is in page units and is scaled to pixels. Returned cells are
                // in pixels.
                var cells = _tableService.RecognizeSync(
                    pixels, width, height,
                    region.X * scale, region.Y * scale, region.W * scale, region.H * scale,
                    null);
                if (cells.Count == 0)
                {
                    continue;
                }
                // Dividing by scale turns cell boxes back into page units to match the character
                // coordinates.
                var bounds = cells.Select(c => new Rect(c.X / scale, c.Y / scale, c.W / scale, c.H / scale)).ToList();
                var inCell = AssignCharsToCells(chars, bounds);
                bool preferOcr = false;
                // OCR is considered only when PaddleOCR is loaded and the table lies mostly on
                // images. An image table with no text in any cell always uses OCR.
                if (_paddleService != null && _paddleService.IsAvailable && OnImage(cells, images, width, height))
                {
                    if (inCell.All(c => c.Count == 0))
                    {
                        preferOcr = true;
                    }
                    else
                    {
                        if (!invisibleShare.HasValue)
                        {
                            try { invisibleShare = doc.GetInvisibleTextShare(pageIndex); }
                            catch { invisibleShare = 0; }
                        }
                        preferOcr = invisibleShare.Value >= HiddenTextShare;
                    }
                }
                // Either source must give one text per cell, because texts is read by the cell
                // index.
                List<string> texts = preferOcr
                    ? _paddleService.RecognizeCells(pixels, width, height, cells)
                    : inCell.Select(CellText).ToList();
                var outCells = new List<OcrTableCell>(cells.Count);
                for (int i = 0; i < cells.Count; i++)
                {
                    var c = cells[i];
                    outCells.Add(new OcrTableCell
                    {
                        Row = c.Row, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan, Text = texts[i]
                    });
                }
                // The table's box is the union of its cell boxes.
                double left = bounds.Min(c => c.Left), top = bounds.Min(c => c.Top);
                double right = bounds.Max(c => c.Right), bottom = bounds.Max(c => c.Bottom);
                var table = OcrTable.FromCells(outCells);
                table.X = left;
                table.Y = top;
                table.W = right - left;
                table.H = bottom - top;
                list.Add(table);
            }
            return list;
        }

        /// <summary>表格区域是否大部分（OnImageShare 以上）落在页面图像上。</summary>
        private static bool OnImage(List<TableCell> cells, IReadOnlyList<PdfBox> images, int width, int height)
        {
            if (images.Count == 0)
            {
                return false;
            }
            // Cell pixels are divided by the image size, so coverage is computed in page fractions
            // from 0 to 1. The image boxes are compared on that same scale.
            double x0 = cells.Min(c => c.X) / width, y0 = cells.Min(c => c.Y) / height;
            double x1 = cells.Max(c => c.X + c.W) / width, y1 = cells.Max(c => c.Y + c.H) / height;
            double total = (x1 - x0) * (y1 - y0);
            if (total <= 0)
            {
                return false;
            }
            double covered = 0;
            foreach (var image in images)
            {
                double ix = Math.Min(x1, image.X1) - Math.Max(x0, image.X0);
                double iy = Math.Min(y1, image.Y1) - Math.Max(y0, image.Y0);
                if (ix > 0 && iy > 0)
                {
                    covered += ix * iy;
                }
            }
            // Overlapping images add their areas twice. Example: one image covering the whole
            // table box gives covered equal to total, which meets 0.9.
            return covered >= OnImageShare * total;
        }

        /// <summary>字符归单元格：字符重心落在的单元格；落在多个框里时取中心最近的。</summary>
        private static List<TextCharacter>[] AssignCharsToCells(List<TextCharacter> chars, List<Rect> cells)
        {
            // Edges are inclusive. A center inside several boxes goes to the cell whose center is
            // nearest. Characters outside every cell are dropped.
            var result = new List<TextCharacter>[cells.Count];
            for (int i = 0; i < cells.Count; i++)
            {
                result[i] = new List<TextCharacter>();
            }
            foreach (var ch in chars)
            {
                double cx = ch.Bounds.X + ch.Bounds.Width / 2;
                double cy = ch.Bounds.Y + ch.Bounds.Height / 2;
                int best = -1;
                double bestDist = double.MaxValue;
                for (int i = 0; i < cells.Count; i++)
                {
                    var c = cells[i];
                    if (cx < c.Left || cx > c.Right || cy < c.Top || cy > c.Bottom)
                    {
                        continue;
                    }
                    double dx = cx - (c.Left + c.Width / 2), dy = cy - (c.Top + c.Height / 2);
                    double dist = dx * dx + dy * dy;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = i;
                    }
                }
                if (best >= 0)
                {
                    result[best].Add(ch);
                }
            }
            return result;
        }

        /// <summary>单元格内的字符按行分组（坐标系 y 向下：y 差在行高一半以内算同行）、行内从左到右拼接。</summary>
        private static string CellText(List<TextCharacter> inCell)
        {
            if (inCell.Count == 0)
            {
                return string.Empty;
            }
            inCell.Sort((a, b) =>
            {
                // Example: heights 10 and 12 give a tolerance of 5. Y values 100 and 103 are the
                // same line and sort by X. Y values 100 and 112 are different lines and sort by Y.
                double tolerance = Math.Min(a.Bounds.Height, b.Bounds.Height) * 0.5;
                return Math.Abs(a.Bounds.Y - b.Bounds.Y) > tolerance
                    ? a.Bounds.Y.CompareTo(b.Bounds.Y)
                    : a.Bounds.X.CompareTo(b.Bounds.X);
            });
            var sb = new System.Text.StringBuilder();
            foreach (var ch in inCell)
            {
                sb.Append(ch.Character);
            }
            // Lines are joined with no separator, and outer whitespace is trimmed.
            return sb.ToString().Trim();
        }

        public void Stop()
        {
            // Cancels without waiting. Start relies on this and awaits the old task inside the new
            // worker instead.
            Stop(0);
        }

        private const int WorkerStopTimeoutMs = 3000;

        /// <summary>
        /// 取消后台整理，并最多等 waitMs 毫秒让后台线程真正退出。
        /// 返回 true 表示后台线程已结束（或从未启动）；false 表示超时仍未结束。
        /// </summary>
        public bool Stop(int waitMs)
        {
            // Captured before the fields are cleared, so the wait below targets the run being
            // stopped.
            var task = _workerTask;
            // Exceptions from Cancel are ignored so that Stop always clears the fields.
            try { _cts?.Cancel(); } catch { }
            _cts = null;
            _workerTask = null;
            if (task == null || task.IsCompleted) return true;
            // With no wait allowed, a still-running task reports false.
            if (waitMs <= 0) return false;
            try
            {
                if (task.Wait(waitMs)) return true;
            }
            catch
            {
                return true; // AggregateException from cancelled task = thread already gone
            }
            Logger.Log($"[OCR] 等待后台识别退出超时（{waitMs}ms），跳过引擎释放");
            return false;
        }

        public void Dispose()
        {
            // Waits up to three seconds for the worker; the outcome decides whether the engines
            // are freed.
            bool workerExited = Stop(WorkerStopTimeoutMs);
            // Releases any caller still blocked on the accurate pass.
            _accurateDone.Set();
            if (!workerExited)
            {
                // 后台线程可能仍在使用 PaddleOCR 原生资源或 SQLite 连接，
                // 不能释放；否则进程退出路径仍可能触发原生崩溃。
                _cache.Dispose();
                return;
            }
            _pauseEvent.Dispose();
            _accurateAllowed.Dispose();
            _paddleService?.Dispose();
            _windowsService?.Dispose();
            _layoutService?.Dispose();
            _tableService?.Dispose();
            _tableSignal.Dispose();
            _accurateDone.Dispose();
            _cache.Dispose();
        }
    }
}
