/*
 * Prints a range of PDF pages through WPF's DocumentPaginator contract. Each zero-based print page
 * number maps to a document page index offset by the start index. GetPage starts a background
 * render for the requested page and for the next one, blocks until the requested bitmap is ready,
 * then builds the visual on the calling thread. Rendering borrows a pooled render document under a
 * process-wide semaphore. A task dictionary guarded by a lock lets callers share one render per
 * page while it is in flight. Annotations can be painted into the bitmap and also drawn as vectors
 * over it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public class PdfPrintPaginator : DocumentPaginator
    {
        /// <summary>
        /// Indexed by document page index, not by print page number.
        /// </summary>
        private readonly ObservableCollection<PdfPageViewModel> _pages;
        private readonly AppPdfDocument _pdfDocument;
        private readonly SemaphoreSlim _renderLock;
        /// <summary>
        /// Together with _endPageIndex this forms an inclusive document range, so print page 0 is
        /// document page _startPageIndex and the count is end minus start plus one.
        /// </summary>
        private readonly int _startPageIndex;
        private readonly int _endPageIndex;
        private readonly Size _printableArea;
        private readonly TextBlock _progressText;
        /// <summary>
        /// Document page indexes, not print page numbers, whose rotation is reduced by 90 degrees
        /// before layout.
        /// </summary>
        private readonly List<int> _landscapePageIndices;
        private readonly bool _includeAnnotations;
        
        private const double TargetPrintDpi = 300;
        private const double SystemDpi = 96;

        // Prefetch window size: pages rendered ahead of GetPage's return.
        private const int PrefetchAhead = 1;

        // Lock-protected task cache: page number -> in-flight / completed render task
        private readonly Dictionary<int, Task<RenderResult?>> _pageCache = new Dictionary<int, Task<RenderResult?>>();
        private readonly object _cacheLock = new object();

        /// <summary>
        /// Every page is fitted into the given page size. A null landscape list becomes empty, so
        /// later Contains calls need no null check.
        /// </summary>
        public PdfPrintPaginator(
            MainWindow mainWindow,
            ObservableCollection<PdfPageViewModel> pages,
            AppPdfDocument pdfDocument,
            SemaphoreSlim renderLock,
            int startPageIndex,
            int endPageIndex,
            Size pageSize,
            TextBlock progressText = null,
            List<int> landscapePageIndices = null,
            bool includeAnnotations = false)
        {
            _pages = pages;
            _pdfDocument = pdfDocument;
            _renderLock = renderLock;
            _startPageIndex = startPageIndex;
            _endPageIndex = endPageIndex;
            _printableArea = pageSize;
            _progressText = progressText;
            _landscapePageIndices = landscapePageIndices ?? new List<int>();
            _includeAnnotations = includeAnnotations;
        }

        /// <summary>
        /// Blocks the caller until the page is rendered. Returns DocumentPage.Missing when the
        /// number is out of range or the render failed.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            Task<RenderResult?> pageTask;

            lock (_cacheLock)
            {
                // Lookup and prefetch happen under one lock, so two callers asking for the same
                // page share a single task.
                pageTask = GetOrStartRenderTask(pageNumber);
                // Prefetch: start render tasks for the following pages so they can
                // render on worker threads while the caller is still waiting
                // on GetPage(pageNumber).
                for (int i = 1; i <= PrefetchAhead; i++)
                {
                    _ = GetOrStartRenderTask(pageNumber + i);
                }
            }

            // Await outside the lock to avoid deadlock.
            RenderResult? result;
            try
            {
                // Blocking wait on the calling thread. RenderPageCore catches its own exceptions,
                // so a failed render arrives here as a null result rather than a throw.
                result = pageTask.GetAwaiter().GetResult();
            }
            finally
            {
                // Release the completed task from the dictionary to free memory immediately.
                // The RenderResult is still used to build the returned DocumentPage; we only
                // drop the cache entry, not the visual content itself.
                lock (_cacheLock)
                {
                    // The entry is removed even if the wait throws, so a later request for the
                    // same page starts a fresh render.
                    _pageCache.Remove(pageNumber);
                }
            }

            if (!result.HasValue)
                return DocumentPage.Missing;

            return BuildDocumentPage(result.Value);
        }

        // ---------------------------------------------------------------
        // Lock-protected task starter — must be called under _cacheLock.
        // ---------------------------------------------------------------
        private Task<RenderResult?> GetOrStartRenderTask(int pageNumber)
        {
            // Out-of-range numbers, including the prefetch past the last page, get an already
            // completed null task that is never cached. With start 2 and end 4, valid numbers are
            // 0 to 2, and 3 yields null.
            if (pageNumber < 0 || pageNumber > _endPageIndex - _startPageIndex)
                return Task.FromResult<RenderResult?>(null);

            if (_pageCache.TryGetValue(pageNumber, out var existing))
                return existing;

            // The task is stored before the lock is released, so a concurrent GetPage or prefetch
            // for this number finds it instead of starting a second render.
            var task = Task.Run(() => RenderPageCore(pageNumber));
            _pageCache[pageNumber] = task;
            return task;
        }

        // ---------------------------------------------------------------
        // RenderPageCore — performs actual I/O and pixel work on a worker
        // thread.  No WPF visuals are created here; that happens in
        // BuildDocumentPage.
        // ---------------------------------------------------------------
        private RenderResult? RenderPageCore(int pageNumber)
        {
            // With start 5, print page 2 becomes document page 7. The next check covers a range
            // that runs past the collection.
            int docPageIndex = _startPageIndex + pageNumber;
            if (docPageIndex < 0 || docPageIndex >= _pages.Count)
                return null;

            try
            {
                // The total comes from the requested range, not from _pages.Count.
                UpdateProgress(pageNumber, (_endPageIndex - _startPageIndex) + 1);

                var pageVm = _pages[docPageIndex];
                bool isLandscape = _landscapePageIndices.Contains(docPageIndex);
                
                int renderRotation = pageVm.Rotation;
                // Rotation 0 becomes 270 and 90 becomes 0. Adding 360 keeps the modulo result
                // non-negative.
                if (isLandscape) renderRotation = (renderRotation - 90 + 360) % 360;

                double paperWidth = pageVm.BaseLogicalWidth;
                double paperHeight = pageVm.BaseLogicalHeight;
                // Quarter turns swap width and height, so the fit uses the rotated shape.
                if (renderRotation == 90 || renderRotation == 270)
                {
                    double temp = paperHeight; paperHeight = paperWidth; paperWidth = temp;
                }

                double areaWidth = _printableArea.Width;
                double areaHeight = _printableArea.Height;
                double scaleW = areaWidth / paperWidth;
                double scaleH = areaHeight / paperHeight;
                // Fit-inside scaling. A rotated 792x612 page in an 816x1056 area gives scaleW
                // 1.0303 and scaleH 1.7255, so it scales by 1.0303 to 816x630.5.
                double layoutScale = Math.Min(scaleW, scaleH);

                double finalContentWidth = paperWidth * layoutScale;
                double finalContentHeight = paperHeight * layoutScale;
                // Centres the content; for the example the offsets are 0 and about 212.7. Along
                // the axis that set the scale, the offset is zero.
                double offsetX = (areaWidth - finalContentWidth) / 2.0;
                double offsetY = (areaHeight - finalContentHeight) / 2.0;

                // 3.125 equals 300/96, so one layout unit becomes 3.125 bitmap pixels. With
                // layoutScale 1.0303, renderScale is about 3.22.
                double targetRenderScale = 3.125;
                double renderScale = layoutScale * targetRenderScale;

                // Limit concurrent native renders to reduce memory pressure.
                _printRenderConcurrency.Wait();
                BitmapSource bitmap;
                // The rented document and the semaphore slot are both given back in the finally
                // block, even when rendering throws.
                var threadDoc = _pdfDocument.RentRenderDocument();
                try
                {
                    bitmap = threadDoc.RenderToBitmapSource(docPageIndex, renderScale, renderRotation);
                    // Freezing lets the bitmap made on this worker thread be drawn by the thread
                    // that builds the visual.
                    bitmap.Freeze();
                }
                finally
                {
                    _pdfDocument.ReturnRenderDocument(threadDoc);
                    _printRenderConcurrency.Release();
                }

                // The printable area's width and height fill the PaperWidth and PaperHeight slots,
                // so the white background covers the whole area.
                return new RenderResult(bitmap, pageVm, areaWidth, areaHeight, offsetX, offsetY, finalContentWidth, finalContentHeight, layoutScale, renderRotation);
            }
            catch (Exception)
            {
                // Any failure becomes null, which GetPage turns into DocumentPage.Missing.
                return null;
            }
        }

        // ---------------------------------------------------------------
        // BuildDocumentPage — constructs WPF visual objects on the calling
        // thread after RenderPageCore has produced its result.
        // ---------------------------------------------------------------
        private DocumentPage BuildDocumentPage(RenderResult r)
        {
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Covers the whole area, including the margins left by centring.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, r.PaperWidth, r.PaperHeight));

                // m maps unrotated page units into content units. Rotate(90) sends (x, y) to (-y,
                // x), so adding BaseLogicalHeight moves x from -H..0 back into 0..H; 180 and 270
                // work the same way.
                Matrix m = Matrix.Identity;
                if (r.RenderRotation != 0)
                {
                    double tx = 0, ty = 0;
                    if (r.RenderRotation == 90) tx = r.PageVm.BaseLogicalHeight;
                    else if (r.RenderRotation == 180) { tx = r.PageVm.BaseLogicalWidth; ty = r.PageVm.BaseLogicalHeight; }
                    else if (r.RenderRotation == 270) ty = r.PageVm.BaseLogicalWidth;

                    m.Rotate(r.RenderRotation);
                    m.Translate(tx, ty);
                }

                // Scaling comes after rotation and translation, so tx and ty stay in unscaled page
                // units.
                m.Scale(r.LayoutScale, r.LayoutScale);

                Rect contentRect = new Rect(r.OffsetX, r.OffsetY, r.FinalContentWidth, r.FinalContentHeight);

                if (_includeAnnotations)
                {
                    BitmapSource paintedBitmap = r.Bitmap;
                    Matrix annotMatrix = m;
                    // Extends m from content units to bitmap pixels. Because the bitmap was
                    // rendered at 3.125 times the layout scale, invScale is about 3.125. No offset
                    // applies, because bitmap pixel 0 sits at the content origin.
                    double invScale = r.Bitmap.PixelWidth / r.FinalContentWidth;
                    annotMatrix.Scale(invScale, invScale);
                    // The painter's result is drawn instead of the raw bitmap, in the same
                    // rectangle.
                    paintedBitmap = Annotations.HighlightPainter.Paint(r.Bitmap, r.PageVm.Strokes, annotMatrix);
                    dc.DrawImage(paintedBitmap, contentRect);
                }
                else
                {
                    dc.DrawImage(r.Bitmap, contentRect);
                }

                if (_includeAnnotations && r.PageVm.Strokes.Count > 0)
                {
                    // Transforms pushed later apply to content first, so stroke points go through
                    // m and are then shifted by the centring offset.
                    dc.PushTransform(new TranslateTransform(r.OffsetX, r.OffsetY));
                    dc.PushTransform(new MatrixTransform(m));
                    foreach (var stroke in r.PageVm.Strokes)
                    {
                        // Text-box strokes draw themselves. Highlight strokes are left out of this
                        // vector pass, so they show only through what HighlightPainter.Paint
                        // produced.
                        var textBox = Annotations.TextBoxAnnotation.FromStroke(stroke);
                        if (textBox != null) { textBox.Draw(dc); continue; }
                        if (Annotations.TextHighlight.IsHighlight(stroke)) continue;
                        stroke.Draw(dc);
                    }
                    // The two pops match the two pushes; without them later drawing on dc would
                    // keep these transforms.
                    dc.Pop();
                    dc.Pop();
                }
            }

            // Page size, bleed box and content box all equal the printable area.
            return new DocumentPage(visual, _printableArea, new Rect(_printableArea), new Rect(_printableArea));
        }

        private void UpdateProgress(int currentPage, int totalPages)
        {
            if (_progressText != null)
            {
                // Called from worker threads. InvokeAsync queues the text change on the UI
                // dispatcher without blocking the render.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The page number is shown one-based.
                    _progressText.Text = Loc.F("正在准备第 {0}/{1} 页 (高清渲染)...", currentPage + 1, totalPages);
                });
            }
        }

        public override bool IsPageCountValid => true;
        /// <summary>
        /// Comes from the range alone, so pages past the end of _pages still count and come back as
        /// Missing.
        /// </summary>
        public override int PageCount => (_endPageIndex - _startPageIndex) + 1;
        /// <summary>
        /// The setter ignores its value; the size is fixed at construction.
        /// </summary>
        public override Size PageSize { get => _printableArea; set { } }
        public override IDocumentPaginatorSource Source => null;

        // Cap concurrent native render calls to reduce memory pressure when printing
        // many pages at once.
        private static readonly SemaphoreSlim _printRenderConcurrency =
            new SemaphoreSlim(Math.Max(2, Math.Min(Environment.ProcessorCount / 2, 4)));

        // ---------------------------------------------------------------
        // RenderResult: produced on worker thread; contains only plain data
        // and a frozen BitmapSource. No WPF visuals.
        // ---------------------------------------------------------------
        private readonly struct RenderResult
        {
            public readonly BitmapSource Bitmap;
            public readonly PdfPageViewModel PageVm;
            public readonly double PaperWidth, PaperHeight;
            public readonly double OffsetX, OffsetY;
            public readonly double FinalContentWidth, FinalContentHeight;
            public readonly double LayoutScale;
            public readonly int RenderRotation;

            public RenderResult(
                BitmapSource bitmap,
                PdfPageViewModel pageVm,
                double paperWidth, double paperHeight,
                double offsetX, double offsetY,
                double finalContentWidth, double finalContentHeight,
                double layoutScale,
                int renderRotation)
            {
                Bitmap = bitmap;
                PageVm = pageVm;
                PaperWidth = paperWidth;
                PaperHeight = paperHeight;
                OffsetX = offsetX;
                OffsetY = offsetY;
                FinalContentWidth = finalContentWidth;
                FinalContentHeight = finalContentHeight;
                LayoutScale = layoutScale;
                RenderRotation = renderRotation;
            }
        }
    }
}
