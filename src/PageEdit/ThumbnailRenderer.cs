/*
 * Renders page thumbnails and a single on-demand preview on one lazily started low-priority
 * background thread. Requests are posted under a lock and the thread is woken by an auto-reset
 * event. Each pass takes the pending preview first, then the next queued thumbnail not yet
 * rendered wide enough. Finished bitmaps go to the UI dispatcher and are dropped if Invalidate was
 * called since rendering began. Release stops the loop, disposes every per-thread document, and
 * completes a task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PdfAnnotator.PageEdit;

public sealed class ThumbnailRenderer
{
    private readonly Dispatcher _dispatcher;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced wholesale by SetWanted. The worker removes entries from the front of this same list
    /// as it consumes them.
    /// </summary>
    private List<(PageSlot Slot, int Width)> _queue = new();
    private readonly AutoResetEvent _signal = new(false);
    /// <summary>
    /// Bumped by Invalidate. Renders capture it first and discard their result if it moved.
    /// </summary>
    private int _generation;
    private Worker? _worker;

    public ThumbnailRenderer(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public bool DarkMode { get; set; }

    public void Invalidate()
    {
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// Holds only the latest request, since a new call overwrites an unserved one. CancelPreview
    /// clears only a request not yet taken, and an in-flight render is still delivered unless the
    /// generation changes.
    /// </summary>
    private (PageSlot Slot, int Width, Action<PageSlot, BitmapSource> Done)? _preview;

    public void RequestPreview(PageSlot slot, int width, Action<PageSlot, BitmapSource> done)
    {
        lock (_lock)
            _preview = (slot, width, done);
        EnsureThread();
        _signal.Set();
    }

    public void CancelPreview()
    {
        lock (_lock)
            _preview = null;
    }

    /// <summary>
    /// The list order is the render order, and the previous queue is discarded.
    /// </summary>
    public void SetWanted(List<(PageSlot Slot, int Width)> ordered)
    {
        lock (_lock)
            _queue = ordered;
        EnsureThread();
        _signal.Set();
    }

    private void EnsureThread()
    {
        if (_worker != null) return;
        var worker = new Worker();
        _worker = worker;
        var thread = new Thread(() => Run(worker))
        {
            IsBackground = true,
            Name = "PageManagerThumbnails",
            Priority = ThreadPriority.BelowNormal,
        };
        thread.Start();
    }

    /// <summary>
    /// Clearing _worker lets a later request start a fresh thread with a new Worker. The returned
    /// task completes after the old thread has disposed its documents.
    /// </summary>
    public Task ReleaseAsync()
    {
        var w = _worker;
        if (w == null) return Task.CompletedTask;
        w.Stopping = true;
        lock (_lock)
        {
            _queue = new();
            _preview = null;
        }
        _signal.Set();
        _worker = null;
        return w.Stopped.Task;
    }

    private sealed class Worker
    {
        public volatile bool Stopping;
        /// <summary>
        /// Continuations run asynchronously so awaiting code does not run on the worker thread
        /// inside its finally block.
        /// </summary>
        public readonly TaskCompletionSource<bool> Stopped =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Copies pixels into a BGRA buffer, 4 bytes per pixel, and inverts it except inside the photo
    /// rectangles. It then rebuilds a 96-dpi bitmap, frozen so the UI thread can use it.
    /// </summary>
    private static BitmapSource Invert(BitmapSource src, IReadOnlyList<Rect>? photos)
    {
        int w = src.PixelWidth;
        int h = src.PixelHeight;
        int stride = w * 4;
        byte[] buf = new byte[stride * h];
        src.CopyPixels(buf, stride, 0);
        DarkPhotoRegions.InvertInPlace(buf, w, h, stride, photos);
        var result = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, buf, stride);
        result.Freeze();
        return result;
    }

    private BitmapSource Render(Dictionary<string, AppPdfDocument.ThreadLocalDocument> docs,
        PageSlot slot, int width, double maxScale)
    {
        // Opens each source file once per thread, keyed case-insensitively, and reuses it for
        // later pages.
        if (!docs.TryGetValue(slot.SourcePath, out var doc))
        {
            doc = new AppPdfDocument.ThreadLocalDocument(slot.SourcePath);
            docs[slot.SourcePath] = doc;
        }
        bool dark = DarkMode;
        var size = doc.GetPageSize(slot.SourceIndex);
        // Scales so the page fills the requested width, e.g. a page 600 wide at width 300 gives
        // 0.5. The scale is clamped to 0.05..maxScale, which is 6 for previews and 3 for
        // thumbnails.
        double scale = Math.Clamp(width / Math.Max(1, size.Width), 0.05, maxScale);
        var bmp = doc.RenderToBitmapSource(slot.SourceIndex, scale, 0);
        if (dark)
        {
            Rect[]? photos = null;
            if (DarkPhotoRegions.Enabled)
            {
                try
                {
                    // If finding photo regions fails, photos stays null and the whole page is
                    // inverted.
                    var found = doc.GetImageRegions(slot.SourceIndex);
                    if (found.Count > 0)
                        photos = DarkPhotoRegions.Detect(bmp, found, 0);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[夜间照片] 缩略图找照片区域失败: {ex.Message}");
                }
            }
            bmp = Invert(bmp, photos);
        }
        // Drops the document's cache after each page so memory stays bounded across many pages.
        doc.ClearCache();
        return bmp;
    }

    private void Run(Worker worker)
    {
        var docs = new Dictionary<string, AppPdfDocument.ThreadLocalDocument>(StringComparer.OrdinalIgnoreCase);
        try
        {
            while (!worker.Stopping)
            {
                (PageSlot Slot, int Width, Action<PageSlot, BitmapSource> Done)? preview;
                PageSlot? slot = null;
                int width = 0;
                lock (_lock)
                {
                    preview = _preview;
                    _preview = null;
                    while (preview == null && _queue.Count > 0)
                    {
                        var candidate = _queue[0];
                        _queue.RemoveAt(0);
                        // Skips pages already rendered at 85% or more of the wanted width, e.g.
                        // wanted 200 and existing 170 is skipped.
                        if (candidate.Slot.ThumbnailPixelWidth >= candidate.Width * 0.85) continue;
                        slot = candidate.Slot;
                        width = candidate.Width;
                        break;
                    }
                }
                if (preview != null)
                {
                    var p = preview.Value;
                    try
                    {
                        int generation = Volatile.Read(ref _generation);
                        var bmp = Render(docs, p.Slot, p.Width, 6);
                        var done = p.Done;
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Input priority delivers previews ahead of Background-priority
                            // thumbnails.
                            if (generation == Volatile.Read(ref _generation))
                                done(p.Slot, bmp);
                        }), DispatcherPriority.Input);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[页面管理] 预览渲染失败 {Path.GetFileName(p.Slot.SourcePath)} p{p.Slot.SourceIndex + 1}: {ex.Message}");
                    }
                    continue;
                }
                if (slot == null)
                {
                    // The one-second timeout makes an idle loop recheck Stopping even without a
                    // signal.
                    _signal.WaitOne(1000);
                    continue;
                }
                try
                {
                    int generation = Volatile.Read(ref _generation);
                    var bmp = Render(docs, slot, width, 3);
                    // The width is recorded only for a current render, so a stale result does not
                    // block the re-render.
                    if (generation == Volatile.Read(ref _generation))
                        slot.ThumbnailPixelWidth = bmp.PixelWidth;
                    var target = slot;
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (generation == Volatile.Read(ref _generation))
                            target.Thumbnail = bmp;
                    }), DispatcherPriority.Background);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[页面管理] 缩略图渲染失败 {Path.GetFileName(slot.SourcePath)} p{slot.SourceIndex + 1}: {ex.Message}");
                    // Makes the 85% test always pass, so a failing page is not retried.
                    slot.ThumbnailPixelWidth = int.MaxValue;
                }
            }
        }
        finally
        {
            foreach (var doc in docs.Values)
            {
                // Disposal errors are swallowed so every document is still disposed and Stopped
                // still completes.
                try { doc.Dispose(); } catch { }
            }
            worker.Stopped.TrySetResult(true);
        }
    }
}
