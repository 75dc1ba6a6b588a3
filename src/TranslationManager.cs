/*
 * Translates the pages of an opened PDF in the background and keeps the translated blocks for the
 * UI. Start resets the state and launches a worker that first loads cached translations for the
 * file hash. The worker then keeps taking the queued page nearest the current page and runs up to
 * MaxConcurrency page tasks at once. Callers fill the queue through RequestPages and
 * SyncPrefetchWindow, and image pages wait until NotifyOcrPageReady. Each dequeued page gets a
 * ticket, and a result is stored only while that ticket still owns the page, so ForgetPage or a
 * restart discards stale work. Static helpers choose which text to translate, rebuild blocks from
 * OCR words and sample colours and spacing from a page render.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>
    /// Queue fields are guarded by _queueLock and engine fields by _engineLock; _results is a
    /// concurrent map so GetPage can read it without taking either lock.
    /// </summary>
    public class TranslationManager : IDisposable
    {
        /// <summary>
        /// Stores translated blocks per file hash and cache tag; it is disposed in Dispose.
        /// </summary>
        private readonly TranslationCacheDatabase _cache = new();
        /// <summary>
        /// Page index to translated blocks for the current document; an entry here stops
        /// RequestPages and SyncPrefetchWindow from queueing that page again.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<TranslatedBlock>> _results = new();

        /// <summary>
        /// The engine is reused while _engineSig matches the current configuration string;
        /// _engineLoadFailed records that the local model failed to load for that same string.
        /// </summary>
        private ITranslationEngine? _engine;
        private string _engineSig = string.Empty;
        private bool _engineLoadFailed;
        private readonly object _engineLock = new();
        private bool _useLlm;
        private string _llmBaseUrl = string.Empty;
        private string _llmApiKey = string.Empty;
        private string _llmModel = string.Empty;
        private bool _llmDisableThinking = true;
        private string? _llmTarget;

        /// <summary>
        /// Until Start replaces them, the current page reads as 0 and no OCR data is available.
        /// </summary>
        private Func<int> _currentPageProvider = () => 0;
        private Func<int, OcrPageData?> _ocrProvider = _ => null;
        private readonly object _queueLock = new();
        /// <summary>
        /// Unordered; dequeuePage scans the whole list for the page nearest the current page.
        /// </summary>
        private readonly List<int> _pending = new();
        /// <summary>
        /// Image pages whose OCR was missing or provisional; NotifyOcrPageReady moves them back
        /// into _pending.
        /// </summary>
        private readonly HashSet<int> _waitingForOcr = new();
        /// <summary>
        /// Every page requested and not yet evicted, forgotten or failed; Add returning false
        /// removes duplicate requests, and Count is the progress total.
        /// </summary>
        private readonly HashSet<int> _requested = new();
        // 在译的页 → 这次翻译的序号：ForgetPage 后重新入队的是新的一次，旧任务的结果不再算数
        private readonly Dictionary<int, int> _translating = new();
        /// <summary>
        /// Incremented for each dequeue, so a page queued again after ForgetPage gets a ticket that
        /// differs from its stale task's ticket.
        /// </summary>
        private int _ticket;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Starts at zero; released when pages are queued, when OCR becomes ready and by Stop, so
        /// an idle worker wakes up.
        /// </summary>
        private readonly SemaphoreSlim _signal = new(0);
        private Task? _workerTask;
        private const int WorkerStopTimeoutMs = 3000;
        private string? _fileHash;
        private int _pageCount;
        /// <summary>
        /// Progress numerator, changed only under _queueLock.
        /// </summary>
        private int _donePages;
        private const int MaxConcurrency = 10;
        private const string LayoutVersion = "layout9";

        /// <summary>
        /// Raised with (done, total) from the caller's thread or from worker tasks, so handlers may
        /// run off the UI thread.
        /// </summary>
        public event Action<int, int>? ProgressChanged;
        public event Action<int>? PageCompleted;
        public event Action? Completed;
        public event Action<string>? EngineFailed;
        public event Action<string>? PageFailed;
        /// <summary>
        /// True when the local model directory can be found; it says nothing about whether the
        /// model loads.
        /// </summary>
        public static bool IsModelAvailable => TranslationService.FindModelDirectory("opus-mt-en-zh") is not null;

        // 不占用 Worker 线程，界面线程可随时读取已缓存的译文。
        public List<TranslatedBlock>? GetPage(int pageIndex)
            => _results.TryGetValue(pageIndex, out var blocks) ? blocks : null;

        // 为新文档启动后台翻译；旧 Worker 退出后才开始新一轮。
        public void Start(AppPdfDocument document, string? fileHash, Func<int> currentPageProvider, Func<int, OcrPageData?> ocrProvider)
        {
            // Taken before Stop sets _workerTask to null, so the new worker can wait for the old
            // one to exit.
            var previousTask = _workerTask;
            Stop();
            _results.Clear();

            _fileHash = fileHash;
            _currentPageProvider = currentPageProvider;
            _ocrProvider = ocrProvider;
            var filePath = document.FilePath;
            // _translating is not cleared here; old tickets stay in it and still fail Owns against
            // new tickets because _ticket keeps increasing.
            lock (_queueLock)
            {
                _pending.Clear();
                _waitingForOcr.Clear();
                _requested.Clear();
                _donePages = 0;
                _pageCount = document.PageCount;
            }
            // The token is captured, so a later Stop cancels only this run.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _workerTask = Task.Run(async () =>
            {
                if (previousTask != null && !previousTask.IsCompleted)
                {
                    // Failures of the previous worker are ignored; only its exit matters here.
                    try { await previousTask.ConfigureAwait(false); } catch { }
                    // Stop or another Start cancelled this run while it was waiting, so it never
                    // begins.
                    if (token.IsCancellationRequested) return;
                    // 旧 Worker 退出前可能写入了旧文档的译文，再清一次
                    _results.Clear();
                }
                // filePath is passed along so each page task can open its own document handle.
                await WorkerLoopAsync(filePath, fileHash, token).ConfigureAwait(false);
            }, token);
        }

        /// <summary>
        /// Pages out of range, already translated or already requested are skipped; one signal
        /// release and one progress report cover the whole batch.
        /// </summary>
        public void RequestPages(IEnumerable<int> pageIndices)
        {
            var queued = false;
            lock (_queueLock)
            {
                foreach (var page in pageIndices)
                {
                    // 已缓存的页不再入队
                    if (page >= 0 && page < _pageCount && !_results.ContainsKey(page) && _requested.Add(page))
                    {
                        _pending.Add(page);
                        queued = true;
                    }
                }
            }
            if (queued) { _signal.Release(); ReportProgress(); }
        }

        // 将预取集合同步为“已完成 + 当前窗口”，窗口外尚未翻译的页移出队列。
        public void SyncPrefetchWindow(IEnumerable<int> windowPages)
        {
            // A caller's set is used as it is; any other sequence is copied once, so the Contains
            // checks below stay cheap.
            ISet<int> window = windowPages as ISet<int> ?? new HashSet<int>(windowPages);
            var queued = false;
            var evicted = false;
            lock (_queueLock)
            {
                // Adding works as in RequestPages.
                foreach (var page in window)
                {
                    if (page >= 0 && page < _pageCount && !_results.ContainsKey(page) && _requested.Add(page))
                    {
                        _pending.Add(page);
                        queued = true;
                    }
                }
                // Walks backwards so RemoveAt does not shift entries that are still unvisited;
                // pages that are in flight or finished are not touched and stay in _requested.
                for (var i = _pending.Count - 1; i >= 0; i--)
                {
                    var page = _pending[i];
                    if (!window.Contains(page))
                    {
                        _pending.RemoveAt(i);
                        _requested.Remove(page);
                        evicted = true;
                    }
                }
                // ToList takes a snapshot so the set can be changed inside the loop.
                foreach (var page in _waitingForOcr.Where(page => !window.Contains(page)).ToList())
                {
                    _waitingForOcr.Remove(page);
                    _requested.Remove(page);
                    evicted = true;
                }
            }
            // The signal is released only for new work, but evictions still change the total, so
            // progress is reported in both cases.
            if (queued) _signal.Release();
            if (queued || evicted) ReportProgress();
        }

        // 页面内容清理后用于让该页重译。
        public void ForgetPage(int pageIndex)
        {
            lock (_queueLock)
            {
                // The non-short-circuit | removes the page from both collections even when the
                // first removal succeeds.
                var removedPending = _pending.Remove(pageIndex) | _waitingForOcr.Remove(pageIndex);
                // Removing the page from _translating makes Owns fail for any task still running
                // on it, so its result and done count are dropped.
                var inFlight = _translating.Remove(pageIndex);
                // If the page was requested but is neither queued nor being translated, it had
                // already been counted as done, so the done count is reduced by one. Math.Max
                // keeps it from going below zero.
                if (_requested.Remove(pageIndex) && !removedPending && !inFlight) _donePages = Math.Max(0, _donePages - 1);
                _results.TryRemove(pageIndex, out _);
            }
            // The cache row is deleted outside the lock, and failures are only logged.
            DeleteCache(pageIndex);
            ReportProgress();
        }

        // 删除当前文档 hash 的全部缓存，避免空文档保存时复活旧译文。
        public void ForgetDocument() => DeleteCache(null);

        /// <summary>
        /// A null page index deletes every row for the file hash; without a hash there is nothing
        /// to delete.
        /// </summary>
        private void DeleteCache(int? pageIndex)
        {
            if (_fileHash == null) return;
            try { _cache.DeletePages(_fileHash, pageIndex); }
            catch (Exception ex) { Logger.Log($"[翻译] 删除缓存失败: {ex.Message}"); }
        }

        /// <summary>
        /// Pages that are not waiting, such as evicted or forgotten ones, are ignored, so OCR for
        /// unrequested pages adds no work.
        /// </summary>
        public void NotifyOcrPageReady(int pageIndex)
        {
            lock (_queueLock)
                if (_waitingForOcr.Remove(pageIndex)) { _pending.Add(pageIndex); _signal.Release(); }
        }

        /// <summary>
        /// Only stores the settings; GetEngine compares the new signature the next time a worker
        /// starts.
        /// </summary>
        public void ConfigureLlm(bool useLlm, string baseUrl, string apiKey, string model, bool disableThinking = true, string? targetLanguage = null)
        {
            lock (_engineLock)
            {
                _useLlm = useLlm;
                _llmBaseUrl = baseUrl;
                _llmApiKey = apiKey;
                _llmModel = model;
                _llmDisableThinking = disableThinking;
                _llmTarget = targetLanguage;
            }
        }

        // 按配置签名复用引擎，配置变化时重建；同一配置加载失败后不再重试。
        private ITranslationEngine? GetEngine()
        {
            lock (_engineLock)
            {
                // Every LLM setting, including the key, is part of the signature, so changing any
                // one rebuilds the engine; in local mode the signature is just "local" and the LLM
                // fields are ignored.
                var sig = _useLlm ? $"llm|{_llmBaseUrl}|{_llmApiKey}|{_llmModel}|{_llmDisableThinking}|{_llmTarget}" : "local";
                // Same configuration: reuse the engine, or return null right away if it already
                // failed, so a broken model is not reloaded for each document.
                if (_engineSig == sig)
                {
                    if (_engine != null) return _engine;
                    if (_engineLoadFailed) return null;
                }
                // The configuration changed: the old engine is disposed before a new one is built
                // under the same lock.
                _engine?.Dispose();
                _engine = null;
                _engineSig = sig;
                _engineLoadFailed = false;

                if (_useLlm)
                {
                    // The LLM engine is created here without a check; configuration errors surface
                    // later as FatalApiException during translation.
                    _engine = new LlmTranslationService(_llmBaseUrl, _llmApiKey, _llmModel, _llmDisableThinking, _llmTarget);
                }
                else
                {
                    _engine = TranslationService.TryCreate("opus-mt-en-zh");
                    if (_engine == null)
                    {
                        _engineLoadFailed = true;
                        EngineFailed?.Invoke(Loc.T("翻译模型加载失败，请在用户菜单「本地模型…」里删除离线翻译组件后重新下载"));
                    }
                }
                return _engine;
            }
        }

        /// <summary>缓存键：引擎标识 + 布局版本（换引擎或改布局均使旧缓存失效）。</summary>
        private static string CacheTag(ITranslationEngine engine) => engine.ModelTag + "|" + LayoutVersion;

        /// <summary>
        /// Per-run worker; it returns when the engine is missing or the token is cancelled, and it
        /// waits for its page tasks before disposing their documents.
        /// </summary>
        private async Task WorkerLoopAsync(string filePath, string fileHash, CancellationToken token)
        {
            // Document handles reused across page tasks: a task takes one or opens a new one from
            // filePath, and returns it when done.
            var docPool = new ConcurrentBag<AppPdfDocument.ThreadLocalDocument>();
            var tasks = new List<Task>();
            try
            {
                try
                {
                    var engine = GetEngine();
                    if (engine == null) return;

                    token.ThrowIfCancellationRequested();
                    // 先载入缓存译文并通知界面，再开始排队翻译
                    if (fileHash != null)
                    {
                        // Only rows saved under the same engine tag and layout version are loaded.
                        var cached = _cache.LoadPages(fileHash, CacheTag(engine));
                        if (cached.Count > 0)
                        {
                            lock (_queueLock)
                                foreach (var kv in cached)
                                {
                                    _results[kv.Key] = kv.Value;
                                    // Cached pages already in the queue leave both _pending and
                                    // _requested, so they count neither as done nor toward the
                                    // total.
                                    if (_pending.Remove(kv.Key)) _requested.Remove(kv.Key);
                                }
                            Logger.Log($"[翻译] 命中缓存 {cached.Count} 页");
                            // Raised outside the lock so handlers can call back into this class.
                            foreach (var kv in cached) PageCompleted?.Invoke(kv.Key);
                            ReportProgress();
                        }
                    }

                    // Limits how many page tasks run at once.
                    var slots = new SemaphoreSlim(MaxConcurrency);
                    try
                    {
                        while (!token.IsCancellationRequested)
                        {
                            // 每次取离当前页最近的待译页，并发数由 slots 限制
                            var (captured, ticket) = dequeuePage();
                            if (captured < 0)
                            {
                                // 清理已完成任务，防止长跑时列表膨胀
                                tasks.RemoveAll(t => t.IsCompleted);
                                // While tasks are still running, it waits for one to finish
                                // instead of for _signal, then looks at the queue again.
                                if (tasks.Count > 0) await Task.WhenAny(tasks).ConfigureAwait(false);
                                else await _signal.WaitAsync(token).ConfigureAwait(false);
                                continue;
                            }
                            await slots.WaitAsync(token).ConfigureAwait(false);
                            // 取消发生在等待许可期间也要放弃本页
                            if (token.IsCancellationRequested) { slots.Release(); break; }
                            tasks.Add(Task.Run(() =>
                            {
                                // Each running task holds its own handle, so no document object is
                                // shared between threads at the same time.
                                var doc = docPool.TryTake(out var d) ? d : new AppPdfDocument.ThreadLocalDocument(filePath);
                                try
                                {
                                    // True means the result was stored; false means the page is
                                    // waiting for OCR or its ticket was taken away.
                                    if (ProcessPage(doc, engine, fileHash, captured, ticket, token))
                                    {
                                        // The page counts as done only if its ticket still owns
                                        // it, so a page forgotten meanwhile is not counted.
                                        lock (_queueLock) { if (Release(captured, ticket)) _donePages++; }
                                        ReportProgress();
                                    }
                                }
                                catch (OperationCanceledException) { }
                                catch (LlmTranslationService.FatalApiException ex)
                                {
                                    // 配置错误：停止整轮后台翻译并上报
                                    Logger.Log($"[翻译] 大模型 API 配置错误，翻译停止: {ex.Message}");
                                    EngineFailed?.Invoke(ex.Message);
                                    // Cancelling the run makes the loop and the other tasks stop
                                    // at their next token check.
                                    try { _cts?.Cancel(); } catch { }
                                }
                                catch (PageTranslationException ex)
                                {
                                    // 不记为已完成，从请求集移除以便再次请求时重译，并经 PageFailed 上报
                                    Logger.Log($"[翻译] 第 {captured + 1} 页翻译失败，稍后重试: {ex.Message}");
                                    // Leaving _requested lowers the total and lets a later request
                                    // queue the page again.
                                    lock (_queueLock) _requested.Remove(captured);
                                    ReportProgress();
                                    PageFailed?.Invoke(ex.Message);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log($"[翻译] 第 {captured + 1} 页翻译失败: {ex.Message}");
                                    lock (_queueLock) { if (Release(captured, ticket)) _donePages++; } // 出错也计数，保证进度条能走完
                                    ReportProgress();
                                }
                                finally { lock (_queueLock) Release(captured, ticket); doc.ClearCache(); docPool.Add(doc); slots.Release(); }
                            }, token));
                            // Pruned after each start as well, so the list holds only running
                            // tasks.
                            tasks.RemoveAll(t => t.IsCompleted);
                        }
                        // Turns a cancelled exit into the cancellation log path.
                        token.ThrowIfCancellationRequested();
                    }
                    finally { slots.Dispose(); }
                }
                catch (OperationCanceledException) { Logger.Log("[翻译] 已取消"); }
                catch (Exception ex) { Logger.Log($"[翻译] 后台翻译异常: {ex.Message}"); Completed?.Invoke(); }
            }
            finally
            {
                // Page tasks may still use pooled documents, so they are awaited before the
                // handles are disposed.
                try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
                while (docPool.TryTake(out var d)) d.Dispose();
            }
        }

        // 从待译队列挑出离当前页最近的一页，队空返回 -1。
        private (int Page, int Ticket) dequeuePage()
        {
            // Example: pending [2, 9, 5] with current page 6 gives distances 4, 3 and 1, so page 5
            // is taken; on a tie the earlier entry wins because the comparison is strict.
            lock (_queueLock)
            {
                if (_pending.Count == 0) return (-1, 0);
                var current = _currentPageProvider();
                var best = 0;
                var bestDist = int.MaxValue;
                for (int i = 0; i < _pending.Count; i++)
                {
                    var d = Math.Abs(_pending[i] - current);
                    if (d < bestDist) { bestDist = d; best = i; }
                }
                var page = _pending[best];
                _pending.RemoveAt(best);
                _translating[page] = ++_ticket;
                return (page, _ticket);
            }
        }

        // 该页是否仍归这次翻译；调用方持 _queueLock
        private bool Owns(int page, int ticket) => _translating.TryGetValue(page, out var t) && t == ticket;
        /// <summary>
        /// Removes the page only when the ticket matches, so a stale task cannot release a newer
        /// translation of the same page.
        /// </summary>
        private bool Release(int page, int ticket) => Owns(page, ticket) && _translating.Remove(page);

        /// <summary>
        /// Text pages use the document's text blocks; image pages need final OCR, otherwise the
        /// page is parked in _waitingForOcr, but only if this ticket still owns it.
        /// </summary>
        private bool ProcessPage(AppPdfDocument.ThreadLocalDocument doc, ITranslationEngine engine, string? fileHash, int pageIndex, int ticket, CancellationToken token)
        {
            List<(Rect Bounds, string Text, double LineHeight, TextBlockStyle Style, Rect[]? Shape)> rawBlocks;
            if (!doc.IsImagePage(pageIndex)) rawBlocks = doc.GetTextBlocks(pageIndex);
            else
            {
                var ocr = _ocrProvider(pageIndex);
                if (ocr == null || ocr.Provisional) { lock (_queueLock) { if (Owns(pageIndex, ticket)) _waitingForOcr.Add(pageIndex); } return false; }
                rawBlocks = BuildBlocksFromOcrWords(ocr.Words);
            }
            var translated = TranslateBlocks(doc, engine, pageIndex, rawBlocks, token);
            // A cancellation during translation drops the result before it is stored.
            token.ThrowIfCancellationRequested();
            lock (_queueLock)
            {
                // The ownership check and the store happen under one lock, so ForgetPage cannot
                // slip in between them.
                if (!Owns(pageIndex, ticket)) return false;
                _results[pageIndex] = translated;
            }
            if (fileHash != null)
            {
                // 缓存是后台产物，写失败不能让已完成的翻译沦为残缺页被反复重译
                try
                {
                    _cache.SavePage(fileHash, CacheTag(engine), pageIndex, translated);
                    bool forgotten;
                    // Checked again after saving: if the page was forgotten while the row was
                    // written, that row is deleted so the stale translation does not come back on
                    // the next load.
                    lock (_queueLock) forgotten = !Owns(pageIndex, ticket);
                    if (forgotten) _cache.DeletePages(fileHash, pageIndex);
                }
                catch (Exception ex) { Logger.Log($"[翻译] 缓存写入失败(页 {pageIndex + 1}): {ex.Message}"); }
            }
            PageCompleted?.Invoke(pageIndex);
            return true;
        }

        // 提取可译块 → 批量翻译 → 采样背景/文字/留白 → 组装译文块。
        public static List<TranslatedBlock> TranslateBlocks(
            AppPdfDocument.ThreadLocalDocument doc,
            ITranslationEngine engine,
            int pageIndex,
            List<(Rect Bounds, string Text, double LineHeight, TextBlockStyle Style, Rect[]? Shape)> rawBlocks,
            CancellationToken token)
        {
            // Also used outside the worker; throws PageTranslationException for ordinary engine
            // failures and passes cancellation and FatalApiException through.
            var valid = rawBlocks.Where(b => ShouldTranslate(b.Text)).ToList();
            var result = new List<TranslatedBlock>();
            // No translatable text means no engine call and an empty page result.
            if (valid.Count == 0) return result;

            List<string> translations;
            try
            {
                var sources = valid.Select(b => b.Text).ToList();
                // A single batch call; translations[i] belongs to valid[i].
                translations = engine.TranslateBatch(sources, token);
            }
            catch (OperationCanceledException) { throw; }
            catch (LlmTranslationService.FatalApiException) { throw; } // 配置错误直接上抛停止整轮翻译
            catch (Exception ex) { throw new PageTranslationException(ex.Message, ex); } // 包装为页级失败，由调用方安排重试

            // The page is rendered only if there is something to place; if rendering fails, bgra
            // stays null and the blocks get a white background, no free space below and text
            // colour 0.
            byte[]? bgra = null;
            int bw = 0, bh = 0;
            double scale = 1.0;
            if (translations.Count > 0)
            {
                try
                {
                    (bgra, bw, bh, scale) = doc.RenderForOcr(pageIndex, 4096, 144.0);
                }
                catch (Exception ex) { Logger.Log($"[翻译] 背景采样渲染失败(页 {pageIndex + 1}): {ex.Message}"); }
            }
            var pageWidth = doc.GetPageSize(pageIndex).Width;

            // If the engine returns fewer items than it was given, the unmatched sources are
            // dropped.
            var count = Math.Min(valid.Count, translations.Count);
            for (int i = 0; i < count; i++)
            {
                var (bounds, src, lineHeight, tblStyle, shape) = valid[i];
                var tgt = translations[i];
                // A blank translation leaves no block for that source.
                if (string.IsNullOrWhiteSpace(tgt)) continue;
                // 0xFFFFFFFF is opaque white in the ARGB packing that SampleBackgroundColor also
                // uses.
                var bg = bgra != null ? SampleBackgroundColor(bgra, bw, bh, bounds, scale) : 0xFFFFFFFF;
                result.Add(new TranslatedBlock
                {
                    X = bounds.X, Y = bounds.Y, W = bounds.Width, H = bounds.Height,
                    Source = src, Target = tgt.Trim(), Bg = bg, DarkText = IsBright(bg), LineH = lineHeight,
                    FreeBelow = bgra != null ? MeasureFreeBelow(bgra, bw, bh, bounds, scale, bg) : 0,
                    TextColor = bgra != null ? SampleTextColor(bgra, bw, bh, bounds, scale, bg) : 0,
                    Bold = tblStyle.HasFlag(TextBlockStyle.Bold),
                    Centered = tblStyle.HasFlag(TextBlockStyle.Centered) || IsCenteredOnPage(bounds, lineHeight, pageWidth),
                    Shape = shape != null ? shape.Select(r => new[] { r.X, r.Y, r.Width, r.Height }).ToList() : null
                });
            }
            return result;
        }

        /// <summary>
        /// Reads a consistent snapshot under the lock and raises the event outside it.
        /// </summary>
        private void ReportProgress()
        {
            int done, total;
            lock (_queueLock) { done = _donePages; total = _requested.Count; }
            ProgressChanged?.Invoke(done, total);
        }

        // 快捷键说明：不超过 5 个词且含 Ctrl/Shift/Alt/F5 等键名。
        internal static bool IsShortcutText(string text)
        {
            // Only words with a letter or digit are counted. Example: "Press Ctrl+S to save" has
            // four such words and contains "Ctrl", so it counts as a shortcut.
            if (string.IsNullOrWhiteSpace(text)) return false;
            return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                       .Count(w => w.Any(char.IsLetterOrDigit)) <= 5 && KeyName.IsMatch(text);
        }

        // 技术标签：至多 3 个词，至少一个是含数字、驼峰或 2~5 个大写字母的标识符，其余为短缩写。
        internal static bool IsTechnicalLabel(string text)
        {
            // Example: "GPT4 (v.)" gives the tokens "GPT4" (it has a digit) and "v." (an
            // abbreviation), so it is a label; "Main results" fails because "Main" is neither.
            if (string.IsNullOrWhiteSpace(text)) return false;
            var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                             .Select(t => t.Trim('(', ')', '[', ']', ',', ';', ':')).Where(t => t.Any(char.IsLetterOrDigit)).ToList();
            if (tokens.Count == 0 || tokens.Count > 3) return false;
            var technical = false;
            foreach (var token in tokens)
            {
                if (TechnicalIdentifier.IsMatch(token)) technical = true;
                else if (!Abbreviation.IsMatch(token)) return false;
            }
            return technical;
        }

        // 决定是否需翻译：过短、中文占比高、快捷键、技术标签、无完整单词、链接/文件名、行内公式都跳过。
        internal static bool ShouldTranslate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            int letterCount = 0, cjkCount = 0, nonSpaceCount = 0;
            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c)) continue;
                nonSpaceCount++;
                if (IsCjk(c)) cjkCount++;
                else if (char.IsLetter(c)) letterCount++;
            }
            // Non-CJK letters are counted, so text needs two of them. Example for the CJK check
            // that follows: 10 non-space characters with 5 CJK gives 5 > 4, so the text is
            // skipped.
            if (nonSpaceCount < 2 || letterCount < 2) return false;

            // 中文密度高说明很可能已被翻译过
            if (cjkCount > nonSpaceCount * 0.4) return false;

            // 快捷键和技术标签须在单词检查之前判断，否则会被误翻。
            if (IsShortcutText(text)) return false;
            if (IsTechnicalLabel(text)) return false;

            // 必须至少包含 3 个连续字母组成的单词才翻译（防止纯数字、乱码、短缩写被误翻）
            if (!Regex.IsMatch(text, @"\b\p{L}{3,}\b")) return false;

            // 无空格的单个令牌若像链接、邮箱或文件名则跳过
            if (Regex.IsMatch(text.Trim(), @"^\S+$")
                && Regex.IsMatch(text, @"://|www\.|@|\.(pdf|docx?|pptx?|xlsx?|epub)$", RegexOptions.IgnoreCase))
                return false;

            // 行内公式：含数学符号且单词过少（如 "i = f(j, w_j, x)"、"∂r/∂t = γ∇²r"）
            if (text.IndexOfAny(MathSymbols) >= 0 && Regex.Matches(text, @"\b\p{L}{4,}\b").Count < 4)
                return false;

            // Example: "Hello world" passes every check; "x = a + b" is skipped because it has '='
            // and no word of four or more letters.
            return true;
        }

        /// <summary>
        /// The lookarounds stop matches inside longer words or numbers: "Alternative" and "F123" do
        /// not match, but "F12" and "Alt+Tab" do.
        /// </summary>
        private static readonly Regex KeyName = new(@"(?<![\p{L}\d])(Ctrl|Shift|Alt|Esc|Cmd|PgUp|PgDn|F\d{1,2})(?![\p{L}\d])", RegexOptions.Compiled);
        /// <summary>
        /// The whole token may use only letters, digits and ._/+-, must contain a letter, and needs
        /// a digit, a lowercase letter followed by an uppercase one, or 2 to 5 capitals with an
        /// optional "s", e.g. "v2.1", "iPhone", "GPUs".
        /// </summary>
        private static readonly Regex TechnicalIdentifier = new(@"^(?=[\p{L}\p{N}._/+-]+$)(?=.*\p{L})(?:.*\p{N}.*|.*\p{Ll}\p{Lu}.*|\p{Lu}{2,5}s?)$", RegexOptions.Compiled);
        /// <summary>
        /// One to four lowercase letters and a period, e.g. "etc." or "al.".
        /// </summary>
        private static readonly Regex Abbreviation = new(@"^\p{Ll}{1,4}\.$", RegexOptions.Compiled);
        private static readonly char[] MathSymbols = { '=', '∑', '∏', '∫', '∈', '√', '≤', '≥', '≈', '∝', '×', '·' };
        /// <summary>
        /// Characters in the listed ranges, including the fullwidth forms block, count as CJK; they
        /// add no spaces when words are joined.
        /// </summary>
        private static bool IsCjk(char c) => (c >= '\u2E80' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF') || (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFF00' && c <= '\uFFEF');

        // 从 OCR 单词重建翻译块，段落换行用 BlockStart 优先，远距竖向间隙或水平不重叠作备用。
        internal static List<(Rect Bounds, string Text, double LineHeight, TextBlockStyle Style, Rect[]? Shape)> BuildBlocksFromOcrWords(List<OcrWord> words)
        {
            var blocks = new List<(Rect Bounds, string Text, double LineHeight, TextBlockStyle Style, Rect[]? Shape)>();
            // When any word carries BlockStart, the OCR layout decides the blocks and the
            // gap-based grouping below is not used.
            if (words == null || words.Count == 0) return blocks;
            if (words.Any(w => w.BlockStart))
                return BuildBlocksByLayout(words);

            // 第一步：单词 → 行（按 LineStart 断行）
            var lines = new List<(Rect Bounds, string Text)>();
            var lineRect = Rect.Empty;
            var lineText = new StringBuilder();
            var prevWord = string.Empty;
            // A line is kept only if it has both text and bounds; resetting prevWord stops spacing
            // from carrying over into the next line.
            void FlushLine()
            {
                if (lineText.Length > 0 && !lineRect.IsEmpty)
                    lines.Add((lineRect, lineText.ToString()));
                lineRect = Rect.Empty;
                lineText.Clear();
                prevWord = string.Empty;
            }
            foreach (var w in words)
            {
                if (string.IsNullOrEmpty(w.Text)) continue;
                if (w.LineStart) FlushLine();
                var r = new Rect(w.X, w.Y, w.W, w.H);
                lineRect = lineRect.IsEmpty ? r : Rect.Union(lineRect, r);
                // Empty words were skipped, so prevWord is non-empty here; a space goes only
                // between two non-CJK neighbours, and CJK text is joined directly.
                if (lineText.Length > 0 && !IsCjk(prevWord[^1]) && !IsCjk(w.Text[0]))
                    lineText.Append(' ');
                lineText.Append(w.Text);
                prevWord = w.Text;
            }
            FlushLine();

            // 第二步：行 → 段落（行间距超过 0.8 倍行高或水平不重叠即分段）
            Rect blockRect = Rect.Empty;
            var blockText = new StringBuilder();
            Rect prevLine = Rect.Empty;
            double blockLineHeightSum = 0;
            int blockLineCount = 0;
            // The block's line height is the average height of its lines.
            void FlushBlock()
            {
                if (blockText.Length > 0 && !blockRect.IsEmpty)
                {
                    var avg = blockLineCount > 0 ? blockLineHeightSum / blockLineCount : 0;
                    blocks.Add((blockRect, blockText.ToString(), avg, TextBlockStyle.None, null));
                }
                blockRect = Rect.Empty;
                blockText.Clear();
                prevLine = Rect.Empty;
                blockLineHeightSum = 0;
                blockLineCount = 0;
            }
            foreach (var (r, text) in lines)
            {
                bool newBlock = false;
                if (!prevLine.IsEmpty)
                {
                    // Example: the previous line has Y 100 and height 12, so it ends at 112; a
                    // line at Y 125 leaves a gap of 13 > 9.6 and starts a new block, while one at
                    // Y 118 joins the current block.
                    var gap = r.Y - (prevLine.Y + prevLine.Height);
                    var h = Math.Max(prevLine.Height, r.Height);
                    var overlapX = r.X < prevLine.X + prevLine.Width && prevLine.X < r.X + r.Width;
                    if (gap > h * 0.8 || !overlapX) newBlock = true;
                }
                if (newBlock) FlushBlock();
                blockRect = blockRect.IsEmpty ? r : Rect.Union(blockRect, r);
                // Example: "trans-" followed by "lation" becomes "translation"; any other line end
                // gets a space.
                if (blockText.Length > 0)
                {
                    // 跨行断词：去掉行尾连字符后直接拼接，否则加空格
                    if (blockText[^1] == '-') blockText.Length -= 1;
                    else blockText.Append(' ');
                }
                blockText.Append(text);
                prevLine = r;
                blockLineHeightSum += r.Height;
                blockLineCount++;
            }
            FlushBlock();

            return blocks;
        }

        // 按 OCR 给出的 BlockStart 分块，块内遇 LineStart 换行。
        static List<(Rect, string, double, TextBlockStyle, Rect[]?)> BuildBlocksByLayout(List<OcrWord> words)
        {
            // Words before the first BlockStart form their own block; inside a block, lines are
            // joined with '\n', and the line height is the average word height.
            var blocks = new List<(Rect, string, double, TextBlockStyle, Rect[]?)>();
            Rect blockRect = Rect.Empty;
            var sb = new StringBuilder();
            double hSum = 0; int hCount = 0;
            OcrWord? prev = null;
            void Flush()
            {
                if (sb.Length > 0 && !blockRect.IsEmpty)
                    blocks.Add((blockRect, sb.ToString(), hCount > 0 ? hSum / hCount : 0, TextBlockStyle.None, null));
                blockRect = Rect.Empty; sb.Clear(); hSum = 0; hCount = 0; prev = null;
            }
            foreach (var w in words)
            {
                if (string.IsNullOrEmpty(w.Text)) continue;
                // Flush clears the builder, so the first word of a block gets no separator.
                if (w.BlockStart) Flush();
                else if (w.LineStart && sb.Length > 0) sb.Append('\n');
                else if (sb.Length > 0 && prev != null && !IsCjk(prev.Text[^1]) && !IsCjk(w.Text[0]))
                    sb.Append(' ');
                var r = new Rect(w.X, w.Y, w.W, w.H);
                blockRect = blockRect.IsEmpty ? r : Rect.Union(blockRect, r);
                sb.Append(w.Text);
                hSum += w.H; hCount++;
                prev = w;
            }
            Flush();
            return blocks;
        }

        // 块外扩 2 像素一圈的像素按通道取中位数作为背景色。
        internal static uint SampleBackgroundColor(byte[] bgra, int width, int height, Rect pdfRect, double scale)
        {
            // Sorts the list in place and picks the upper middle element for even counts.
            static byte Median(List<byte> v) { v.Sort(); return v[v.Count / 2]; }
            // Example: X 10 at scale 2 gives pixel 20, and the ring starts at 18; all bounds are
            // clamped to the image.
            var x0 = Math.Max(0, (int)(pdfRect.X * scale) - 2);
            var y0 = Math.Max(0, (int)(pdfRect.Y * scale) - 2);
            var x1 = Math.Min(width - 1, (int)((pdfRect.X + pdfRect.Width) * scale) + 2);
            var y1 = Math.Min(height - 1, (int)((pdfRect.Y + pdfRect.Height) * scale) + 2);
            // A block that collapses to nothing after clamping gets white.
            if (x1 <= x0 || y1 <= y0) return 0xFFFFFFFF;
            var bs = new List<byte>(); var gs = new List<byte>(); var rs = new List<byte>();
            // Skips samples whose index falls outside the buffer.
            void Sample(int x, int y) { int i = (y * width + x) * 4; if (i < 0 || i + 2 >= bgra.Length) return; bs.Add(bgra[i]); gs.Add(bgra[i + 1]); rs.Add(bgra[i + 2]); }
            // Top and bottom rows, then left and right columns; corner pixels are sampled twice.
            for (var x = x0; x <= x1; x++) { Sample(x, y0); Sample(x, y1); }
            for (var y = y0; y <= y1; y++) { Sample(x0, y); Sample(x1, y); }
            if (bs.Count == 0) return 0xFFFFFFFF;
            return 0xFF000000u | ((uint)Median(rs) << 16) | ((uint)Median(gs) << 8) | Median(bs);
        }

        // 从块底边向下逐行扫描块宽范围（最多约三倍块高），直到遇到与背景差异超过阈值的像素，返回可用 PDF 点数。
        internal static double MeasureFreeBelow(byte[] bgra, int width, int height, Rect pdfRect, double scale, uint bg)
        {
            // The scan starts one pixel below the block and goes down at most three times the
            // block height, with a 12-point minimum, e.g. 12 × 3 × 2 = 72 rows at scale 2.
            var x0 = Math.Max(0, (int)(pdfRect.X * scale));
            var x1 = Math.Min(width - 1, (int)Math.Ceiling((pdfRect.X + pdfRect.Width) * scale));
            var yStart = (int)Math.Ceiling((pdfRect.Y + pdfRect.Height) * scale) + 1;
            var yEnd = Math.Min(height - 1, yStart + (int)(Math.Max(pdfRect.Height, 12.0) * 3 * scale));
            if (x1 <= x0 || yStart >= yEnd) return 0;
            int br = (int)((bg >> 16) & 0xFF), bgG = (int)((bg >> 8) & 0xFF), bb = (int)(bg & 0xFF);
            // The first row that is not clean ends the scan; clean rows are converted back to PDF
            // units and 2 is subtracted, e.g. 30 rows at scale 2 give 15 − 2 = 13.
            var y = yStart;
            for (; y <= yEnd; y++)
            {
                var clean = true;
                for (var x = x0; x <= x1 && clean; x++)
                {
                    int idx = (y * width + x) * 4;
                    // A pixel breaks a row when any one channel differs from the background by
                    // more than 40.
                    if (Math.Abs(bgra[idx] - bb) > 40 || Math.Abs(bgra[idx + 1] - bgG) > 40 || Math.Abs(bgra[idx + 2] - br) > 40) clean = false;
                }
                if (!clean) break;
            }
            // 留 2 点余量
            return Math.Max(0, (y - yStart) / scale - 2.0);
        }

        // 单行块水平中心贴近页面中线且宽度不足页宽六成时视为居中。
        static bool IsCenteredOnPage(Rect bounds, double lineHeight, double pageWidth)
        {
            // Blocks taller than 1.6 line heights count as multi-line. Example with page width
            // 600: the centre must lie within 9 of 300 and the width must be under 360.
            if (pageWidth <= 0 || lineHeight <= 0 || bounds.Height > lineHeight * 1.6) return false;
            return Math.Abs(bounds.X + bounds.Width / 2 - pageWidth / 2) < pageWidth * 0.015
                && bounds.Width < pageWidth * 0.6;
        }

        // 文字前景主色：取与背景差异最大的那部分像素，按通道求中位数。
        internal static uint SampleTextColor(byte[] bgra, int width, int height, Rect pdfRect, double scale, uint bg)
        {
            var x0 = Math.Max(0, (int)(pdfRect.X * scale));
            var y0 = Math.Max(0, (int)(pdfRect.Y * scale));
            var x1 = Math.Min(width - 1, (int)Math.Ceiling((pdfRect.X + pdfRect.Width) * scale));
            var y1 = Math.Min(height - 1, (int)Math.Ceiling((pdfRect.Y + pdfRect.Height) * scale));
            // A block that collapses after clamping yields 0.
            if (x1 <= x0 || y1 <= y0) return 0;
            int bgR = (int)((bg >> 16) & 0xFF), bgG = (int)((bg >> 8) & 0xFF), bgB = (int)(bg & 0xFF);
            // 先收集与背景差异足够大的像素，再按差异从大到小取前四分之一
            var farPixels = new List<(int Dist, byte B, byte G, byte R)>();
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                {
                    int idx = (y * width + x) * 4;
                    byte b = bgra[idx], g = bgra[idx + 1], r = bgra[idx + 2];
                    // The distance is the sum of the three channel differences; only pixels more
                    // than 60 away count as text.
                    int d = Math.Abs(r - bgR) + Math.Abs(g - bgG) + Math.Abs(b - bgB);
                    if (d > 60) farPixels.Add((d, b, g, r));
                }
            // With fewer than 8 such pixels, no colour is reported and 0 is returned.
            if (farPixels.Count < 8) return 0;
            farPixels.Sort((p, q) => q.Dist.CompareTo(p.Dist));
            // Example: 40 far pixels keep the 10 most distant; at least 4 are kept even for small
            // sets.
            var core = farPixels.Take(Math.Max(4, farPixels.Count / 4)).ToList();
            byte bestB = Median(v => v.B), bestG = Median(v => v.G), bestR = Median(v => v.R);
            return 0xFF000000u | ((uint)bestR << 16) | ((uint)bestG << 8) | bestB;

            // 按通道取核心像素的中位数
            byte Median(Func<(int Dist, byte B, byte G, byte R), byte> pick) { var vs = core.Select(pick).OrderBy(c => c).ToList(); return vs[vs.Count / 2]; }
        }
        /// <summary>
        /// A weighted luma above 140 counts as bright, which sets DarkText for that block.
        /// </summary>
        static bool IsBright(uint argb)
        {
            double r = ((argb >> 16) & 0xFF), g = ((argb >> 8) & 0xFF), b = (argb & 0xFF);
            return (0.299 * r + 0.587 * g + 0.114 * b) > 140;
        }

        /// <summary>
        /// Cancels without waiting.
        /// </summary>
        public void Stop() { Stop(0); }

        // 停止后台任务并在上限内等待其退出；返回 false 表示仍在运行，不能释放引擎。
        public bool Stop(int waitMs)
        {
            // Fields are cleared right away so a following Start begins fresh even while the old
            // task is still finishing.
            var task = _workerTask;
            // 取消后台任务并唤醒等待中的 Worker
            try { _cts?.Cancel(); } catch { }
            _cts = null;
            _workerTask = null;
            // Wakes a worker blocked on the empty queue; its WaitAsync then notices the cancelled
            // token.
            try { _signal.Release(); } catch { }
            if (task == null || task.IsCompleted) return true;
            if (waitMs <= 0) return false;
            // Wait throws when the task ended faulted or cancelled, so that case also counts as
            // exited.
            try { if (task.Wait(waitMs)) return true; }
            catch { return true; }
            Logger.Log($"[翻译] 等待后台翻译退出超时（{waitMs}ms），跳过引擎释放");
            return false;
        }

        /// <summary>
        /// The engine is disposed only if the worker has exited in time; the cache is disposed
        /// either way.
        /// </summary>
        public void Dispose()
        {
            if (Stop(WorkerStopTimeoutMs))
            {
                lock (_engineLock) { _engine?.Dispose(); _engine = null; }
            }
            _cache.Dispose();
        }
    }

    // 单页翻译失败，后台可稍后重试
    public sealed class PageTranslationException : Exception
    {
        /// <summary>
        /// Thrown by TranslateBlocks for ordinary engine failures; the worker then removes the page
        /// from _requested so a later request translates it again.
        /// </summary>
        public PageTranslationException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
