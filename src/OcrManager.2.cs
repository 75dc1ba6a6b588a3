/*
 * Runs background OCR for a PDF. Start resets all per-document state and launches a worker that
 * loads cached results, finds image-only pages, and runs a quick Windows OCR pass followed by a
 * page-by-page PaddleOCR pass. A second loop meanwhile extracts tables for the pages callers
 * request. Both loops pick their next page with ForwardPriority: prioritised pages first, then
 * pages from the viewed one onward, then earlier ones. Results sit in concurrent dictionaries read
 * through GetPage, GetTables and SnapshotWords. Pause/Resume, FastMode and WaitAccurateAsync steer
 * the worker through two gates, while a per-run completion handle and a run counter keep a
 * superseded worker from disturbing the next run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PdfAnnotator.Engine;

namespace PdfAnnotator
{
    /// <summary>统一 OCR 管理器：后台识别、优先级调度、暂停/停止。
    /// 扫描页获得不可见文本层（含缓存）。</summary>
    public class OcrManager : IDisposable
    {
        /// <summary>
        /// Engines are created lazily on first use and reused across Start calls; only Dispose
        /// releases them, and only once the worker has stopped.
        /// </summary>
        private PaddleOcrService _paddleService;
        private WindowsOcrService _windowsService;
        private LayoutAnalysisService _layoutService;
        private TableStructureService _tableService;

        /// <summary>
        /// Keys are the file hash plus a suffix per engine setup, so each configuration keeps
        /// separate cached pages and tables; a null hash disables loading and saving.
        /// </summary>
        private readonly OcrCacheDatabase _cache = new OcrCacheDatabase();
        /// <summary>
        /// Holds one entry per recognised page: a fast Windows OCR result first, which the
        /// PaddleOCR pass later overwrites; pages not yet recognised, and pages with no image
        /// content, have no entry.
        /// </summary>
        private readonly ConcurrentDictionary<int, OcrPageData> _results = new ConcurrentDictionary<int, OcrPageData>();
        // 表格识别结果（页索引 → 表格列表；无表格的页记为空列表，表示已处理）
        private readonly ConcurrentDictionary<int, List<OcrTable>> _tableResults = new ConcurrentDictionary<int, List<OcrTable>>();

        // 精识别整体完成信号：后台整批收尾前一直不发；无后台管线/被替换时置位。
        // 字段是 volatile 的副本引用：Start 会把句柄换成下一轮的，
        // 但已在等待的旧句柄必须被置位（否则永久死锁）。
        private volatile ManualResetEventSlim _accurateDone = new ManualResetEventSlim(false);

        // 当前显示页的提供者（Start 时注入），调度时优先当前页及其后续页
        private Func<int> _currentPageProvider = () => 0;

        // 表格请求队列（供 ViewModel 线程请求，后台线程消费；尊重 _pauseEvent）
        private readonly object _tableQueueLock = new object();
        /// <summary>
        /// Pages queued for the table loop; read and changed only under _tableQueueLock, and
        /// drained in priority order rather than insertion order.
        /// </summary>
        private readonly List<int> _tablePending = new List<int>();
        /// <summary>
        /// Every page ever queued since the last Start, so each page is queued at most once per run
        /// even after it has been processed or skipped.
        /// </summary>
        private readonly HashSet<int> _tableRequested = new HashSet<int>();
        /// <summary>
        /// Starts at zero; RequestTablePages releases it once per call that added pages, and the
        /// table loop waits on it only when its queue is empty, so a surplus count just costs one
        /// extra empty pass.
        /// </summary>
        private readonly SemaphoreSlim _tableSignal = new SemaphoreSlim(0);

        /// <summary>
        /// Raised from the worker thread with (done, total), first for the fast pass and then again
        /// for the accurate pass, so the same handler sees two progress sequences.
        /// </summary>
        public event Action<int, int>? ProgressChanged;
        /// <summary>
        /// Raised for cache-loaded accurate pages, for every successful accurate page, and from the
        /// table loop for pages where tables were found; fast results never raise it.
        /// </summary>
        public event Action<int>? PageCompleted;
        public event Action? Completed;
        /// <summary>
        /// Counters are written by the worker thread without locking and reset by Start; readers
        /// may see a value one step stale.
        /// </summary>
        public int FastDone { get; private set; }
        public int FastTotal { get; private set; }
        public bool FastCompleted { get; private set; }
        public int AccurateDone { get; private set; }
        public int AccurateTotal { get; private set; }
        /// <summary>
        /// Reads whichever handle is current, so right after Start it reports false until the new
        /// run sets its own handle.
        /// </summary>
        public bool IsAccurateComplete => _accurateDone.IsSet;

        /// <summary>
        /// Set means running; the fast loop, the accurate loop and the table loop all block on it
        /// between pages, so a page already in progress still finishes.
        /// </summary>
        private readonly ManualResetEventSlim _pauseEvent = new ManualResetEventSlim(true);
        /// <summary>
        /// Second gate for the accurate loop only; FastMode resets it so the worker stops before
        /// the next PaddleOCR page while the fast pass and table loop continue.
        /// </summary>
        private readonly ManualResetEventSlim _accurateAllowed = new ManualResetEventSlim(true);
        private CancellationTokenSource? _cts;
        private volatile bool _fastMode;
        private volatile bool _isFastPhase;
        private volatile bool _scanDone;
        /// <summary>
        /// Bumped by every Start; a worker snapshots it on entry and later compares, so only the
        /// newest run clears the waiting set and sets the scan flag.
        /// </summary>
        private int _runId;
        /// <summary>
        /// Page count of the current run; bounds table requests and is the offset ForwardPriority
        /// uses to order pages.
        /// </summary>
        private int _pageCount;

        public bool FastMode // true = 只执行 Windows OCR 快速模式；精识别等待用户显式请求
        {
            get => _fastMode;
            set
            {
                _fastMode = value;
                // Toggling takes effect between pages; a page already inside PaddleOCR is not
                // interrupted.
                if (value) _accurateAllowed.Reset();
                else _accurateAllowed.Set();
            }
        }
        public bool IsFastPhase => _isFastPhase; // true = 正在执行 Windows OCR 首遍

        // 是否暂停
        public bool IsPaused => !_pauseEvent.IsSet;

        /// <summary>
        /// Only resets the gate; loops stop at their next wait point, never mid-page.
        /// </summary>
        public void Pause() => _pauseEvent.Reset();
        public void Resume() => _pauseEvent.Set();
        /// <summary>
        /// Task of the current run; Stop sets it to null, and Start hands the previous one to the
        /// new worker so the two never overlap.
        /// </summary>
        private Task? _workerTask;

        // 优先调度集合（可读写）
        private HashSet<int> _priority = new HashSet<int>();

        // 等待识别的页集合：扫描完成后发布，识别完成即摘除。
        private readonly ConcurrentDictionary<int, byte> _waiting = new ConcurrentDictionary<int, byte>();

        // 已完成的页数
        public int OcrPageCount => _results.Count;

        // 是否所有页的扫描都已完成
        public bool IsScanDone => _scanDone;

        /// <summary>该页是否在等待识别队列中。</summary>
        public bool IsWaiting(int pageIndex) => _waiting.ContainsKey(pageIndex);

        /// <summary>获取指定页的 OCR 结果（未完成时返回 null）</summary>
        public OcrPageData GetPage(int pageIndex)
        {
            // May return a fast Windows OCR result before the accurate pass has replaced it.
            return _results.TryGetValue(pageIndex, out var data) ? data : null;
        }

        /// <summary>若后台仍在通用精识别，阻塞等待它完成后返回；快速模式不提前触发精识别。</summary>
        public OcrPageData GetAccuratePage(int pageIndex, CancellationToken token)
        {
            // Does not open the FastMode gate, so in fast mode this returns only when the token
            // cancels or the run's handle is set by completion, failure or a new Start.
            try { _accurateDone.Wait(token); }
            catch (OperationCanceledException) { return _results.TryGetValue(pageIndex, out var cancelled) ? cancelled : null; }
            // After the wait the page may still be missing, for example when it is not an image
            // page or its recognition failed.
            return _results.TryGetValue(pageIndex, out var data) ? data : null;
        }

        public async Task WaitAccurateAsync(Action<int, int>? progress, CancellationToken token)
        {
            // Snapshotting the handle keeps this call waiting on the run that existed when it
            // began, even if Start swaps the field meanwhile.
            ManualResetEventSlim done = _accurateDone;
            // The worker stays running after the accurate pass, because it waits on the table
            // loop, so completion is judged by the handle rather than the task.
            if (_workerTask == null || done.IsSet) return;

            // Pause and fast-mode states are recorded so they can be restored afterwards; both
            // gates are forced open so the accurate pass runs to the end.
            bool wasPaused = IsPaused;
            bool wasFast = _fastMode;
            if (progress != null) ProgressChanged += progress;
            _pauseEvent.Set();
            _accurateAllowed.Set();
            // The blocking wait runs on the thread pool; cancellation surfaces to the caller as
            // OperationCanceledException after the finally restores the gates.
            try { await Task.Run(() => done.Wait(token), token).ConfigureAwait(false); }
            finally
            {
                if (progress != null) ProgressChanged -= progress;
                // Restores from the snapshots, so a Pause or FastMode change made by someone else
                // during the wait is overwritten.
                if (wasPaused) _pauseEvent.Reset();
                if (wasFast) _accurateAllowed.Reset();
            }
        }

        /// <summary>收集各页已识别的词（未完成页不出现）。搜索/选词用的静态快照。</summary>
        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlyList<OcrWord>> SnapshotWords()
        {
            // Copies only the list references per page at this moment; pages finished later are
            // absent, and a fast result may appear in place of its later accurate one.
            var dict = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlyList<OcrWord>>();
            foreach (var kv in _results)
            {
                dict[kv.Key] = kv.Value.Words;
            }
            return dict;
        }

        /// <summary>OCR 任意图片，返回识别文本（无模型/初始化失败返回空串）。</summary>
        public async Task<string> RecognizeImageAsync(
            byte[] bgra, int width, int height, double scale, CancellationToken token)
        {
            if (!PaddleOcrService.IsModelAvailable) return string.Empty;
            // Lazily creates the shared PaddleOCR engine, the same instance the background worker
            // uses.
            if (_paddleService == null) _paddleService = new PaddleOcrService();
            if (!_paddleService.IsAvailable) return string.Empty;

            var words = await _paddleService.RecognizeAsync(bgra, width, height, scale, null)
                                            .ConfigureAwait(false);
            // Cancellation is checked only after recognition finishes, so a cancelled call still
            // pays for the full OCR.
            token.ThrowIfCancellationRequested();
            // Words are joined in the order the engine returned them, one per line.
            return string.Join("\n", words.Select(w => w.Text));
        }

        /// <summary>请求识别指定页的表格。
        /// 后台表格线程串行消费；已处理（含无表格页）与已请求的页会被去重跳过。</summary>
        public void RequestTablePages(IEnumerable<int> pageIndices)
        {
            bool any = false;
            lock (_tableQueueLock)
            {
                foreach (int p in pageIndices)
                {
                    // Skipped: indexes outside 0..pageCount-1, pages that already have OCR text
                    // (scanned pages), pages already processed by the table loop, and pages queued
                    // earlier in this run.
                    if (p < 0 || p >= _pageCount || _results.ContainsKey(p)
                        || _tableResults.ContainsKey(p) || !_tableRequested.Add(p))
                        continue;
                    _tablePending.Add(p);
                    any = true;
                }
            }
            // One release per call is enough, since the table loop drains every queued page before
            // waiting again.
            if (any) _tableSignal.Release();
        }

        /// <summary>获取指定页的表格识别结果（未完成返回 null）</summary>
        public List<OcrTable>? GetTables(int pageIndex)
        {
            // 精识别页附带的表格优先，其后是独立表格页的结果
            if (_results.TryGetValue(pageIndex, out OcrPageData? page))
            {
                // Tables carried by an OCR result take precedence; an empty list is reported as
                // null, the same as not done.
                List<OcrTable>? t = page.GetTables();
                return t.Count > 0 ? t : null;
            }
            if (_tableResults.TryGetValue(pageIndex, out List<OcrTable>? rows))
                return rows.Count > 0 ? rows : null;
            return null;
        }

        // ==========================
        //   优先级调度
        // ==========================

        /// <summary>启动识别：按优先页集合决定优先级,从 currentPageProvider 实时获取当前页</summary>
        /// <param name="priorityPages">优先识别页面索引集合，null 则无优先页</param>
        /// <param name="currentPageProvider">返回当前正在查看的页码，用于优先级判定</param>
        public void Start(AppPdfDocument document, string fileHash,
            Func<int> currentPageProvider,
            IEnumerable<int> priorityPages = null)
        {
            // Priority pages are copied so later changes to the caller's collection have no effect
            // on scheduling.
            _priority = priorityPages != null
                ? new HashSet<int>(priorityPages)
                : new HashSet<int>();

            _waiting.Clear(); // 上次识别作废，残留等待态需清除
            _scanDone = false;
            // Incrementing before Stop means the old worker's finally sees a different run id and
            // leaves _waiting and _scanDone to this run.
            Interlocked.Increment(ref _runId); // 先令旧 worker 的 finally 失去清理资格
            // Captured before Stop clears the field; Stop here cancels without waiting, so the old
            // worker may still be running.
            var previousWorker = _workerTask; // 新 worker 等旧 worker 结束后再接管
            Stop();
            // 清空结果缓存，释放旧文件已识别的 OCR 数据
            _results.Clear();
            _tableResults.Clear(); // 同上：切换文档时清空表格结果，释放旧文件数据
            AccurateDone = AccurateTotal = FastTotal = FastDone = 0;
            FastCompleted = false;
            // 放行等在旧句柄上的调用方，换成新句柄
            _accurateDone.Set();
            _accurateDone = new ManualResetEventSlim(false);
            // 重新放行暂停门
            _pauseEvent.Set();
            lock (_tableQueueLock)
            {
                _tablePending.Clear();
                _tableRequested.Clear();
            }

            _currentPageProvider = currentPageProvider;
            // The document reads OCR text through GetPage from now on.
            document.OcrProvider = GetPage;

            int pageCount = document.PageCount;
            _pageCount = pageCount;
            string filePath = document.FilePath;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // The task is started with the token, so a run cancelled before it starts never enters
            // the worker loop.
            _workerTask = Task.Run(async () =>
            {
                if (previousWorker != null && !previousWorker.IsCompleted)
                {
                    // Waiting for the old worker keeps two runs from rendering and writing results
                    // at once; its cancellation or failure is swallowed.
                    try { await previousWorker.ConfigureAwait(false); }
                    catch { /* 取消/异常不影响新会话 */ }
                    if (token.IsCancellationRequested) return;
                    // Cleared again because the old worker may have written results between
                    // Start's clear and its own exit.
                    _results.Clear();
                    _tableResults.Clear();
                    _isFastPhase = false;
                    AccurateDone = AccurateTotal = FastTotal = FastDone = 0;
                }
                await WorkerLoopAsync(filePath, fileHash, pageCount, token).ConfigureAwait(false);
            }, token);
        }

        // 后台识别：缓存加载/引擎初始化、Windows 粗识别、Paddle 精识别，并启动表格提取线程
        private async Task WorkerLoopAsync(string filePath, string fileHash, int pageCount, CancellationToken token)
        {
            // Captures the handle and run id of this run, so its finally sets only its own handle
            // and a newer run's state stays untouched.
            var accurateDone = _accurateDone;
            int runId = _runId;
            AppPdfDocument.ThreadLocalDocument doc = null;
            AppPdfDocument.ThreadLocalDocument tableDoc = null;
            Task tableTask = null;
            try
            {
                try
                {
                    // Without PaddleOCR models or engine, the run ends at once: scan marked done,
                    // completion handle set, Completed raised, no table loop started.
                    if (!PaddleOcrService.IsModelAvailable)
                    {
                        Logger.Log("[OCR] 未找到 PaddleOCR 模型，跳过文字识别（安装包应自带，可在「本地模型」里重新下载）");
                        _scanDone = true;
                        accurateDone.Set();
                        Completed?.Invoke();
                        return;
                    }
                    if (_paddleService == null) _paddleService = new PaddleOcrService();
                    if (!_paddleService.IsAvailable)
                    {
                        Logger.Log("[OCR] PaddleOCR 引擎加载失败，跳过文字识别");
                        _scanDone = true;
                        accurateDone.Set();
                        Completed?.Invoke();
                        return;
                    }

                    bool useLayout = false;
                    if (LayoutAnalysisService.IsModelAvailable)
                    {
                        if (_layoutService == null) _layoutService = new LayoutAnalysisService();
                        useLayout = _layoutService.IsAvailable;
                        if (!useLayout) Logger.Log("[OCR] 版面分析模型加载失败，按纯几何顺序识别");
                    }

                    bool useTable = false;
                    // Table structure recognition is used only together with layout analysis,
                    // because it needs the table regions that analysis finds.
                    if (useLayout && TableStructureService.IsModelAvailable)
                    {
                        if (_tableService == null) _tableService = new TableStructureService();
                        useTable = _tableService.IsAvailable;
                        if (!useTable) Logger.Log("[OCR] 表格识别模型加载失败，表格按普通文字识别");
                    }
                    _paddleService.TableService = useTable ? _tableService : null;

                    // 缓存标识含模型版本：模型或布局模式不同 → 不同缓存
                    string capacity = (useLayout ? useTable ? ":hp5:lay2:tab2" : ":hp5:lay2" : ":hp5") + ":chr1";
                    string cacheKey = fileHash == null ? null : fileHash + capacity;
                    string engineLang = useLayout
                        ? (useTable ? "paddle-v5-lay-tab" : "paddle-v5-lay")
                        : "paddle-v5";
                    // 表格是独立缓存：与 OCR 文字结果分开
                    string tableCacheKey = fileHash == null ? null : fileHash + (useTable ? ":ntab6:slanet" : ":ntab5");
                    string fastCacheKey = fileHash == null ? null : fileHash + ":win1";

                    var pending = new List<int>();

                    var cached = cacheKey != null ? _cache.LoadPages(cacheKey)
                                                  : new Dictionary<int, List<OcrWord>>();
                    // Entries outside the page range are ignored; each accurate hit is published
                    // at once and raises PageCompleted.
                    foreach (var kv in cached)
                        if (kv.Key >= 0 && kv.Key < pageCount)
                        {
                            _results[kv.Key] = OcrPageData.FromWords(kv.Value);
                            PageCompleted?.Invoke(kv.Key);
                        }
                    var cachedTables = tableCacheKey != null ? _cache.LoadTables(tableCacheKey)
                                                             : new Dictionary<int, List<OcrTable>>();
                    foreach (var kv in cachedTables)
                        if (kv.Key >= 0 && kv.Key < pageCount) _tableResults[kv.Key] = kv.Value;

                    int fastHits = 0;
                    if (fastCacheKey != null)
                    {
                        // Fast cache is applied only to pages without an accurate hit, and without
                        // raising PageCompleted.
                        foreach (var kv in _cache.LoadPages(fastCacheKey))
                        {
                            if (kv.Key < 0 || kv.Key >= pageCount || _results.ContainsKey(kv.Key)) continue;
                            _results[kv.Key] = OcrPageData.FromWords(kv.Value, fast: true);
                            fastHits++;
                        }
                    }
                    if (cached.Count > 0 || cachedTables.Count > 0 || fastHits > 0)
                        Logger.Log($"[OCR] 命中缓存：OCR {cached.Count} 页，粗识别 {fastHits} 页，原生表格 {cachedTables.Count} 页");

                    token.ThrowIfCancellationRequested();
                    doc = new AppPdfDocument.ThreadLocalDocument(filePath);
                    // A second document instance is opened for the table loop so it never shares a
                    // document object with this loop.
                    tableDoc = new AppPdfDocument.ThreadLocalDocument(filePath);
                    Logger.Log(useTable
                        ? "[表格] 原生页表格按需提取已就绪（有线表格 + 表格结构模型）"
                        : "[表格] 原生页表格按需提取已就绪（仅有线表格；表格结构模型未就绪）");
                    // The table loop lives until cancellation or an exception; it serves requests
                    // for the whole life of the run.
                    tableTask = Task.Run(() => TableExtractionLoopAsync(tableDoc, tableCacheKey, useTable, token), token);

                    for (int i = 0; i < pageCount; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        // Pages with only a fast cached result still go into pending, so they get
                        // the accurate pass.
                        if (!cached.ContainsKey(i) && doc.IsImagePage(i)) pending.Add(i);
                        doc.ClearCache();
                    }
                    // 发布等待态快照，供视口判定识别中的页
                    foreach (int pg in pending) _waiting[pg] = 0;
                    _scanDone = true;

                    int total = pending.Count;
                    int done = 0;
                    if (total == 0) Logger.Log("[OCR] 无需识别的页面");
                    int fastDone = 0;
                    int fastTotal;
                    if (pending.Count > 0)
                    {
                        _windowsService ??= new WindowsOcrService();
                        if (_windowsService.IsAvailable)
                        {
                            Logger.Log($"[OCR] 快速首遍识别 {pending.Count} 页 (Windows OCR)");
                            _isFastPhase = true;
                            int cur0 = _currentPageProvider();
                            fastDone = 0;
                            fastTotal = pending.Count;
                            FastDone = fastDone;
                            FastTotal = fastTotal;
                            ProgressChanged?.Invoke(fastDone, fastTotal);
                            // Order is fixed once from the page viewed at the start of the pass;
                            // unlike the accurate pass, it does not follow later page turns.
                            foreach (int q in pending.OrderBy(x => ForwardPriority(x, cur0)).ToList())
                            {
                                token.ThrowIfCancellationRequested();
                                _pauseEvent.Wait(token);
                                // Pages already filled from the fast cache are counted as done
                                // without rendering.
                                if (_results.ContainsKey(q))
                                { fastDone++; FastDone = fastDone; ProgressChanged?.Invoke(fastDone, fastTotal); continue; }
                                try
                                {
                                    var (pixels, width, height, scale) = doc.RenderForOcr(q, 1600, 250);
                                    var words = await _windowsService.RecognizeAsync(pixels, width, height, scale).ConfigureAwait(false);
                                    token.ThrowIfCancellationRequested();
                                    // Empty recognitions are neither stored nor cached, so the
                                    // page stays without text until the accurate pass.
                                    if (words.Count > 0 && !_results.ContainsKey(q))
                                    {
                                        _results[q] = OcrPageData.FromWords(words, fast: true);
                                        if (fastCacheKey != null)
                                            try { _cache.SavePage(fastCacheKey, q, "windows", words); }
                                            catch (Exception ex) { Logger.Log($"[OCR] 粗识别缓存写入失败(页 {q + 1}): {ex.Message}"); }
                                    }
                                }
                                catch (OperationCanceledException) { throw; }
                                catch (Exception ex) { Logger.Log($"[OCR] 快速识别第 {q+1} 页失败: {ex.Message}"); }
                                finally { doc.ClearCache(); }
                                // Counted on success and failure alike, so progress always reaches
                                // fastTotal.
                                fastDone++; FastDone = fastDone; ProgressChanged?.Invoke(fastDone, fastTotal);
                            }
                            _isFastPhase = false;
                        }
                    }

                    // Set even when Windows OCR is unavailable or nothing was pending; in that
                    // case FastTotal stays 0.
                    FastCompleted = true;
                    AccurateDone = done;
                    AccurateTotal = total;
                    if (total > 0)
                    {
                        Logger.Log($"[OCR] 共 {total} 页需要识别，引擎: PaddleOCR(PP-OCRv5), 能力: {engineLang}");
                        ProgressChanged?.Invoke(done, total);
                    }

                    // Each iteration blocks on pause and the FastMode gate, then recomputes
                    // priority from the current page, so page turns and pauses take effect between
                    // pages.
                    while (pending.Count > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        _pauseEvent.Wait(token);
                        _accurateAllowed.Wait(token);
                        // ── 优先级调度 ──
                        // 每轮从 provider 实时取当前页（用户翻页立即生效）：
                        // 优先页先，再当前页往后，再往前。
                        int cur = _currentPageProvider();
                        // Strict comparison keeps the earliest index among equal priorities.
                        // Example with 10 pages, current 4, none prioritised: pending {2,7} gives
                        // 2→14 and 7→3, so page 7 goes first.
                        int selIdx = 0; int bestPri = int.MaxValue;
                        for (int k = 0; k < pending.Count; k++)
                        {
                            int pr = ForwardPriority(pending[k], cur);
                            if (pr < bestPri) { bestPri = pr; selIdx = k; }
                        }
                        int page = pending[selIdx]; pending.RemoveAt(selIdx);

                        try
                        {
                            var (pixels, width, height, scale) = doc.RenderForOcr(page, 2048, 250);

                            // ── 版面分析：得到区域后 OCR 按区域识别 ──
                            List<LayoutRegion>? regions = null;
                            if (useLayout)
                                regions = await _layoutService!.AnalyzeAsync(
                                    pixels, width, height, scale).ConfigureAwait(false);

                            var words = await _paddleService.RecognizeAsync(
                                pixels, width, height, scale, regions).ConfigureAwait(false);
                            token.ThrowIfCancellationRequested();
                            // Overwrites any fast result for this page unconditionally.
                            _results[page] = OcrPageData.FromWords(words);
                            if (cacheKey != null)
                            {
                                try { _cache.SavePage(cacheKey, page, engineLang, words); }
                                catch (Exception ex) { Logger.Log($"[OCR] 缓存写入失败(页 {page + 1}): {ex.Message}"); }
                            }
                            PageCompleted?.Invoke(page);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { Logger.Log($"[OCR] 第 {page + 1} 页识别失败: {ex.Message}"); }
                        finally { doc.ClearCache(); }
                        // Removed even when recognition failed, so a failed page stops showing as
                        // waiting while keeping any fast result it had.
                        _waiting.TryRemove(page, out _);

                        // Failures count toward done as well, so AccurateDone always ends equal to
                        // AccurateTotal.
                        done++;
                        AccurateDone = done;
                        ProgressChanged?.Invoke(done, total);
                    }

                    if (total > 0) Logger.Log($"[OCR] 全部完成，共识别 {total} 页");
                    // Set before awaiting the table loop, so accurate waiters are released while
                    // the table loop keeps serving requests.
                    accurateDone.Set();
                    Completed?.Invoke();
                    // The table loop ends only by cancellation or an exception, so this await
                    // holds the worker until Stop, and that cancellation lands in the catch below.
                    if (tableTask != null) await tableTask.ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Completed is not raised on cancellation; the finally still sets the handle
                    // and releases the documents.
                    Logger.Log("[OCR] 识别已取消");
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Log("[OCR] 后台识别异常: " + ex.Message);
                    Completed?.Invoke();
                }
            }
            finally
            {
                // 异常/取消路径也须放行精识别信号，否则等待方会死等
                accurateDone.Set();
                // The OCR document is disposed before the table loop is awaited; the table loop
                // holds its own instance, so it is unaffected.
                doc?.Dispose();
                if (tableTask != null)
                    try { await tableTask.ConfigureAwait(false); } catch { }
                tableDoc?.Dispose();
                // Only the newest run resets the waiting set and scan flag; a superseded worker
                // leaves them to the run that replaced it.
                if (runId == _runId)
                {
                    _waiting.Clear();
                    _scanDone = true;
                }
            }
        }

        // 单一表格生产者：使用独立的文档实例，串行处理请求的页
        private async Task TableExtractionLoopAsync(AppPdfDocument.ThreadLocalDocument doc,
            string? tableCacheKey, bool useTable, CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                int page;
                lock (_tableQueueLock)
                {
                    if (_tablePending.Count > 0)
                    {
                        // Uses the same ordering as the accurate pass, read fresh under the lock,
                        // so the table for the page being viewed is produced first.
                        int cur = _currentPageProvider();
                        int selIdx = 0; int bestPri = int.MaxValue;
                        for (int k = 0; k < _tablePending.Count; k++)
                        {
                            int pr = ForwardPriority(_tablePending[k], cur);
                            if (pr < bestPri) { bestPri = pr; selIdx = k; }
                        }
                        page = _tablePending[selIdx]; _tablePending.RemoveAt(selIdx);
                    }
                    else page = -1;
                }
                // Queue empty: sleep on the signal, then recheck, because one release can cover
                // several queued pages.
                if (page < 0)
                {
                    await _tableSignal.WaitAsync(token).ConfigureAwait(false);
                    continue;
                }
                // The page is already off the queue and marked requested, so if cancellation
                // happens during the pause that page is not queued again in this run.
                _pauseEvent.Wait(token); // 尊重全局暂停/继续

                try
                {
                    // Image pages leave no entry in _tableResults; the requested set keeps them
                    // from being queued again.
                    if (doc.IsImagePage(page)) continue; // 扫描页无文字，表格内容都在位图里

                    // 原生矢量线表格优先
                    List<OcrTable> tables = BuildRuledTables(doc, page);

                    // 有表格结构模型时：版面分析找表格区域，与有线表格不重叠的才补充
                    if (useTable)
                    {
                        var (pixels, width, height, scale) = doc.RenderForOcr(page, 2048, 250);
                        var regions = await _layoutService!.AnalyzeAsync(pixels, width, height, scale).ConfigureAwait(false);
                        foreach (var nat in BuildNativeTables(doc, page, pixels, width, height, scale, regions))
                        {
                            // A model table is dropped when it covers more than 30% of the smaller
                            // area of any ruled table; ruled tables always win.
                            if (tables.Any(ruled => Overlaps(ruled.Bounds, nat.Bounds))) continue;
                            tables.Add(nat);
                        }
                    }

                    token.ThrowIfCancellationRequested();
                    // Stored even when empty, so RequestTablePages treats the page as processed
                    // and never requeues it.
                    _tableResults[page] = tables; // 已处理（可能为无表格）
                    if (tableCacheKey != null)
                    {
                        try { _cache.SaveTables(tableCacheKey, page, tables); }
                        catch (Exception ex) { Logger.Log($"[表格] 缓存写入失败(页 {page + 1}): {ex.Message}"); }
                    }
                    // Only pages with at least one table raise PageCompleted.
                    if (tables.Count > 0) PageCompleted?.Invoke(page);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Logger.Log($"[表格] 第 {page + 1} 页原生表格提取失败: {ex.Message}"); }
                finally { doc.ClearCache(); }
            }
        }
        private static List<OcrTable> BuildRuledTables(
            AppPdfDocument.ThreadLocalDocument doc, int pageIndex)
        {
            var tables = new List<OcrTable>();
            try
            {
                // Any exception during ruled-table extraction is logged and yields an empty list,
                // so model-based tables can still be added.
                foreach (PdfTable pdfTable in doc.GetRuledTables(pageIndex))
                    tables.Add(OcrTable.FromRuled(pdfTable));
            }
            catch (Exception ex) { Logger.Log($"[表格] 第 {pageIndex + 1} 页有线表格识别失败: {ex.Message}"); }
            return tables;
        }

        private static bool Overlaps(Rect a, Rect b)
        {
            // Rect.Intersect returns Rect.Empty when the rectangles do not meet; rectangles that
            // only touch give zero area and also count as not overlapping.
            var i = Rect.Intersect(a, b);
            if (i.IsEmpty) return false;
            double smaller = Math.Min(a.Width * a.Height, b.Width * b.Height);
            // Example: a 100×100 and a 50×50 fully inside it give 2500, above 0.30×2500=750, so
            // they overlap; a zero-area rectangle never overlaps.
            return smaller > 0 && i.Width * i.Height > 0.30 * smaller;
        }

        /// <summary>原生页上版面分析结果中的表格区域用表格结构定位 + 文字落格构建表格。
        /// 文字按"中心落在哪个格子"归属（不是重叠）：跨格文字归本格，空格返回空串。
        /// 表格位于印刷图片上且无可用文字时→整表退专项 OCR。</summary>
        private List<OcrTable> BuildNativeTables(
            AppPdfDocument.ThreadLocalDocument doc, int pageIndex,
            byte[] pixels, int width, int height, double scale,
            List<LayoutRegion> regions)
        {
            var tables = new List<OcrTable>();
            // Without a usable structure model no table is built from layout regions.
            if (_tableService == null || !_tableService.IsAvailable) return tables;

            List<TextCharacter> chars;
            // Both lookups fall back to empty on failure: no characters forces empty cells or
            // image OCR, and no images disables the image check.
            try { chars = doc.GetTextCharacters(pageIndex); }
            catch { chars = new List<TextCharacter>(); } // 取字失败不应丢掉整页表格
            IReadOnlyList<PdfBox> images;
            try { images = doc.GetImageRegions(pageIndex); }
            catch { images = Array.Empty<PdfBox>(); } // 同上：保险起见
            double? hidden = null; // 按需读取：表格位于图片上且格内有字时才需要
            foreach (var region in regions)
            {
                if (region.Category != LayoutCategory.Table) continue;
                // Region coordinates are in page units, so they are multiplied by scale into
                // bitmap pixels; returned cells are in pixels and divided by scale below.
                var cells = _tableService.RecognizeSync(pixels, width, height,
                    region.X * scale, region.Y * scale, region.W * scale, region.H * scale);
                if (cells.Count == 0) continue;

                var cellBounds = cells.Select(c =>
                    new Rect(c.X / scale, c.Y / scale, c.W / scale, c.H / scale)).ToList();
                var cellChars = AssignCharsToCells(chars, cellBounds);
                bool ocrOnImage = false;
                // 表格位于印刷图片上时：格内无字，或页面文字大多不可见（旧 OCR 隐藏层）→ 用图片 OCR
                if (_paddleService is { IsAvailable: true } && OnImage(cells, images, width, height))
                {
                    if (cellChars.All(c => c.Count == 0))
                        ocrOnImage = true;
                    else
                    {
                        // Invisible-text share is read at most once per page, and a failure counts
                        // as 0, which keeps the extracted PDF text.
                        hidden ??= ((Func<double>)(() => { try { return doc.GetInvisibleTextShare(pageIndex); } catch { return 0.0; } }))();
                        // Example: with share 0.6 and threshold 0.5, a table lying on an image is
                        // read by OCR even though its cells contain text characters.
                        ocrOnImage = hidden >= HiddenTextShare;
                    }
                }
                // The texts list is index-aligned with cells, whichever source produced it.
                var texts = ocrOnImage
                    ? _paddleService!.RecognizeCells(pixels, width, height, cells)
                    : cellChars.Select(CellText).ToList();

                var ocrCells = new List<OcrTableCell>(cells.Count);
                for (int i = 0; i < cells.Count; i++)
                {
                    var c = cells[i];
                    ocrCells.Add(new OcrTableCell
                    {
                        Row = c.Row, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan,
                        Text = texts[i]
                    });
                }

                // 表格边界取所有格子的外接矩形
                double left = cellBounds.Min(c => c.Left), top = cellBounds.Min(c => c.Top);
                double right = cellBounds.Max(c => c.Right), bottom = cellBounds.Max(c => c.Bottom);

                // Bounds are set in page units from the cells' union, so Overlaps compares them
                // with ruled-table bounds in the same space.
                OcrTable table = OcrTable.FromCells(ocrCells);
                table.X = left;
                table.Y = top;
                table.W = right - left;
                table.H = bottom - top;

                tables.Add(table);
            }
            return tables;
        }

        /// <summary>格子外接区域大部分面积与印刷图片重叠 → 视为图片内表格（OCR 兜底）。</summary>
        private static bool OnImage(List<TableCell> cells,
            IReadOnlyList<PdfBox> images, int width, int height)
        {
            // Both boxes are compared as fractions of the page: cell pixels divided by bitmap
            // width and height against the image box coordinates.
            if (images.Count == 0) return false;
            double cx0 = cells.Min(c => c.X) / width, cy0 = cells.Min(c => c.Y) / height;
            double cx1 = cells.Max(c => c.X + c.W) / width, cy1 = cells.Max(c => c.Y + c.H) / height;
            double cellArea = (cx1 - cx0) * (cy1 - cy0);
            if (cellArea <= 0) return false;
            double overlap = 0;
            foreach (var im in images)
            {
                double w = Math.Min(cx1, im.X1) - Math.Max(cx0, im.X0);
                double h = Math.Min(cy1, im.Y1) - Math.Max(cy0, im.Y0);
                // Overlap with each image is summed, so stacked images covering the same area
                // count more than once.
                if (w > 0 && h > 0) overlap += w * h;
            }
            // Example: cells spanning 0.1–0.5 by 0.2–0.6 cover 0.16; an image over 0.1–0.5 by
            // 0.2–0.56 covers 0.144, exactly 0.9×0.16, so the table counts as on the image.
            return overlap >= OnImageShare * cellArea;
        }

        // 表格区域与印刷图片的重叠面积达到该比例才视为图片内表格。
        private const double OnImageShare = 0.9;

        // 页面不可见文字占比达到该值时视为旧 OCR 隐藏层，图片内表格改用图片 OCR。
        private const double HiddenTextShare = 0.5;

        /// <summary>把文字字符按"中心点落在哪个格子"分配到各格（跨格/格边缘文字归其中心格）。</summary>
        private static List<TextCharacter>[] AssignCharsToCells(List<TextCharacter> chars, List<Rect> cells)
        {
            var inCell = new List<TextCharacter>[cells.Count];
            for (int i = 0; i < cells.Count; i++) inCell[i] = new List<TextCharacter>();
            foreach (var ch in chars)
            {
                // Characters are placed by their centre point; a character whose centre is inside
                // no cell is dropped.
                double cx = ch.Bounds.X + ch.Bounds.Width / 2, cy = ch.Bounds.Y + ch.Bounds.Height / 2;
                int best = -1; double bestDist = double.MaxValue;
                for (int i = 0; i < cells.Count; i++)
                {
                    var c = cells[i];
                    if (cx < c.Left || cx > c.Right || cy < c.Top || cy > c.Bottom) continue;
                    double dx = cx - (c.Left + c.Width / 2), dy = cy - (c.Top + c.Height / 2);
                    double d = dx * dx + dy * dy;
                    // When the centre lies in several overlapping or nested cells, the cell whose
                    // centre is nearest wins, with ties kept on the earlier cell.
                    if (d < bestDist) { bestDist = d; best = i; }
                }
                if (best >= 0) inCell[best].Add(ch);
            }
            return inCell;
        }

        /// <summary>把格子里的字符按行再按列排出文字；无字符时返回空串（空格/分割线格）。</summary>
        private static string CellText(List<TextCharacter> inCell)
        {
            if (inCell.Count == 0) return string.Empty;
            inCell.Sort((a, b) =>
            {
                // Two characters share a line when their tops differ by no more than half the
                // smaller height. Example: heights 10 and 12, tops 100 and 103, tolerance 5, so
                // they are ordered by X.
                double tol = Math.Min(a.Bounds.Height, b.Bounds.Height) * 0.5;
                return Math.Abs(a.Bounds.Y - b.Bounds.Y) > tol
                    ? a.Bounds.Y.CompareTo(b.Bounds.Y)
                    : a.Bounds.X.CompareTo(b.Bounds.X);
            });
            var sb = new System.Text.StringBuilder();
            // Characters are appended without separators and only the ends are trimmed, so spaces
            // come only from the characters themselves.
            foreach (var ch in inCell) sb.Append(ch.Character);
            return sb.ToString().Trim();
        }

        private int ForwardPriority(int page, int current)
        {
            // Pages at or after the current one score 0..N-1 by distance; earlier pages score
            // above N, nearest first. Example: N=10, current 4: page 4→0, 9→5, 3→11, 0→14.
            if (!_priority.Contains(page)) return page >= current ? page - current : _pageCount + (current - page);
            // Prioritised pages score below -N, ordered by page index. Example: N=10, priority
            // pages 8 and 1 give -12 and -19, so page 1 runs first.
            return page - 2 * _pageCount;
        }
        /// <summary>
        /// Cancels without waiting; the returned flag is discarded.
        /// </summary>
        public void Stop() => Stop(waitMs: 0);

        public bool Stop(int waitMs)
        {
            var worker = _workerTask;
            // Fields are cleared before waiting, so a following Start sees no running task.
            try { _cts?.Cancel(); } catch { }
            _cts = null;
            _workerTask = null;
            // True means the worker has finished or there was none; false means it may still be
            // running.
            if (worker == null || worker.IsCompleted) return true;
            if (waitMs <= 0) return false;
            try { if (worker.Wait(waitMs)) return true; }
            catch { return true; }
            Logger.Log($"[OCR] 等待后台识别退出超时（{waitMs}ms），跳过引擎释放");
            return false;
        }

        public void Dispose()
        {
            // Waits up to three seconds for the worker to exit before deciding whether the engines
            // may be released.
            bool released = Stop(WorkerStopTimeoutMs);
            _accurateDone.Set(); // 放行挂在精识别阶段的等待方
            // If the worker may still be running, engines and gates stay alive because it could
            // still be using them; only the cache is closed.
            if (!released)
            {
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

        /// <summary>
        /// Upper bound, in milliseconds, on how long Dispose waits for the worker before keeping
        /// its engines.
        /// </summary>
        private const int WorkerStopTimeoutMs = 3000;
    }
}
