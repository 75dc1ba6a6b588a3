/*
 * Represents one PDF page for the viewer: its size, rotation, ink strokes, text lines and undo
 * stacks, plus the bitmap shown for it. When the zoom changes, a 300 ms debounce timer calls
 * CheckAndRerender. That method compares the last render scale and pixel size with what the
 * current zoom and DPI require, and calls LoadImageAsync when they differ. LoadImageAsync renders
 * on a background task, throttled by one semaphore shared by all pages, and gives up on pages that
 * have scrolled out of the visible set. It posts the finished bitmap to the UI dispatcher. Night
 * mode inverts the page with a pixel shader when one is available and with a CPU pass otherwise;
 * photo regions keep their original colours. Static counters track every render and raise
 * RendersIdle when no render is active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media; 
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PdfAnnotator.Engine;
// [关键] 消除歧义：明确指向 WPF 的颜色类型
using Color = System.Windows.Media.Color;

namespace PdfAnnotator
{
    /// <summary>
    /// Instance state covers one page; the render slots, the visible page set and the statistics
    /// are static and shared by every page.
    /// </summary>
    public class PdfPageViewModel : INotifyPropertyChanged, IPageLayoutItem, IAnnotatedPage
    {
        private double _pageWidth;
        private double _pageHeight;
        private BitmapSource? _pageImage;

        private readonly int _pageIndex;
        /// <summary>
        /// Not readonly because ReplaceDocument swaps it; each render rents its own document from
        /// whichever instance is current when the render starts.
        /// </summary>
        private AppPdfDocument _document;
        private readonly SemaphoreSlim _renderLock;
        private readonly Dispatcher _dispatcher;
        private bool _isLoading;
        /// <summary>
        /// Set to true on the background task as soon as a render succeeds, before the bitmap
        /// reaches the UI. The UI callback rechecks it, so clearing it in the meantime drops that
        /// result.
        /// </summary>
        private bool _isImageLoaded;
        /// <summary>
        /// Scale used by the last render; CheckAndRerender treats a value below the required scale
        /// as too blurry.
        /// </summary>
        private double _currentRenderScale;
        private DispatcherTimer? _rerenderTimer;
        private int _rotation;         // 当前旋转角度 (0, 90, 180, 270)
        private int _originalRotation; // 文件打开时的原始旋转角度，用于判断是否需要保存
        private bool _isCurrentPage;
        /// <summary>
        /// A new source is made per LoadImageAsync call; the posted UI callback compares against it
        /// to tell whether it still belongs to the newest render.
        /// </summary>
        private CancellationTokenSource? _renderCancellation;
        private int _renderAttempts; // 本页渲染尝试次数（诊断用）
        private DateTime _lastRenderStart;
        private DateTime _lastRenderEnd;

        // 预览模式开关：开启时按固定的低倍率渲染，不按缩放和像素尺寸重渲染
        public static volatile bool FastPreviewMode = false;
        /// <summary>
        /// Serves two purposes: it is the lower clamp of the required render scale, and the fixed
        /// scale used in FastPreviewMode.
        /// </summary>
        private const double PreviewRenderScale = 4.0 / 3.0;

        public event PropertyChangedEventHandler? PropertyChanged;

        // 页面图像显示到界面时触发
        public static event Action? ImageShown;

        // 所有渲染都结束（活跃数为 0）时触发
        public static event Action? RendersIdle;

        /// <summary>
        /// Called after every decrement of the active count, on the success, cancel and failure
        /// paths alike.
        /// </summary>
        private static void RaiseIfRendersIdle()
        {
            if (_activeRenderCount == 0)
                RendersIdle?.Invoke();
        }

        // 夜间模式反色效果
        private InvertWithOffsetEffect? _darkEffect;
        public System.Windows.Media.Effects.Effect? PageEffect
        {
            get
            {
                // Returns null when pages are not inverted or without shader support; the CPU path in
                // ApplyInvertEffect covers the dark case then.
                if (!MainWindow.InvertPages || !InvertWithOffsetEffect.IsShaderAvailable)
                    return null;
                // Created once per page and reused; later photo region changes are pushed into it
                // by SetPhotoRegions and RefreshPhotoSetting rather than by recreating it.
                if (_darkEffect == null)
                {
                    _darkEffect = new InvertWithOffsetEffect { OffsetRatio = 0.2549 };
                    _darkEffect.SetPhotoRegions(EffectivePhotoRegions);
                }
                return _darkEffect;
            }
        }

        // 当前缩放级别
        private double _currentZoomLevel = 1.0;

        // 该页的照片区域（按当前显示旋转），夜间反色时保留原色
        private Rect[] _photoRegions = Array.Empty<Rect>();


        // --- 构造函数 ---
        public PdfPageViewModel(AppPdfDocument document, int pageIndex, double width, double height, SemaphoreSlim renderLock)
        {
            _document = document;
            _pageIndex = pageIndex;
            _pageWidth = width;
            _pageHeight = height;
            BaseLogicalWidth = width;
            BaseLogicalHeight = height;
            _renderLock = renderLock;
            // Captures the dispatcher of the constructing thread. ScheduleRerender, DPI reads and
            // image delivery all marshal to it, so the object must be built on the UI thread.
            _dispatcher = Dispatcher.CurrentDispatcher;

            Strokes = new StrokeCollection();
            TextLines = new ObservableCollection<TextLineViewModel>();
            UndoStack = new Stack<StrokeCollection>();
            RedoStack = new Stack<StrokeCollection>();
        }

        // 页码属性
        public int PageNumber => _pageIndex;
        public AppPdfDocument Document => _document;

        // 照片区域（按当前显示旋转）
        public IReadOnlyList<Rect> PhotoRegions => _photoRegions;

        // 照片区域转回未旋转的坐标
        public IReadOnlyList<Rect> PhotoRegionsUnrotated =>
            _photoRegions.Select(r => DarkPhotoRegions.Rotate(r, 360 - _rotation)).ToArray();

        // 参与反色的照片区域：关了"保留照片原色"就是空，页面整体反色
        private IReadOnlyList<Rect>? EffectivePhotoRegions =>
            DarkPhotoRegions.Enabled ? _photoRegions : null;

        // 更新照片区域并通知界面
        private void SetPhotoRegions(Rect[] regions)
        {
            // The field is stored first so that both the effect and any binding reading
            // PhotoRegions see the new array.
            _photoRegions = regions;
            _darkEffect?.SetPhotoRegions(EffectivePhotoRegions);
            OnPropertyChanged(nameof(PhotoRegions));
        }

        // 照片设置改了之后重刷当前显示：着色器反色只需重新提交
        // 照片区域；CPU 反色已经渲染到图里，得重新反色一遍
        public void RefreshPhotoSetting()
        {
            _darkEffect?.SetPhotoRegions(EffectivePhotoRegions);
            OnPropertyChanged(nameof(PhotoRegions));
            // With the shader, resubmitting regions is enough. Without it, the inverted pixels are
            // baked into the bitmap, so the image must be cleared and re-rendered.
            if (!InvertWithOffsetEffect.IsShaderAvailable && MainWindow.InvertPages)
                RefreshImageForTheme();
        }

        public double PageWidth
        {
            get => _pageWidth;
            // Besides layout, this size times the DPI scale is the target pixel size, so changing
            // it can cause CheckAndRerender to re-render.
            set { _pageWidth = value; OnPropertyChanged(nameof(PageWidth)); }
        }

        public double PageHeight
        {
            get => _pageHeight;
            set { _pageHeight = value; OnPropertyChanged(nameof(PageHeight)); }
        }

        // 基准逻辑大小（创建时的原始大小）
        private double _baseLogicalWidth;
        private double _baseLogicalHeight;

        // 上次渲染采用的目标像素尺寸；CheckAndRerender() 比对它决定是否重渲染
        private (int W, int H)? _renderedPixelSize;

        // 非 UI 线程读取 DPI 时使用的缓存
        private static volatile bool _dpiScaleCached;
        private static double _cachedDpiScale = 1.0;

        public double BaseLogicalWidth
        {
            get => _baseLogicalWidth;
            set { _baseLogicalWidth = value; OnPropertyChanged(nameof(BaseLogicalWidth)); }
        }

        public double BaseLogicalHeight
        {
            get => _baseLogicalHeight;
            set { _baseLogicalHeight = value; OnPropertyChanged(nameof(BaseLogicalHeight)); }
        }

        // 【关键】使用 Rotation 属性 (0, 90, 180, 270)
        public int Rotation
        {
            get => _rotation;
            set
            {
                // Normalizes into 0–359, for example 450 becomes 90 and -90 becomes -90 then 270.
                _rotation = value % 360;
                if (_rotation < 0) _rotation += 360;
                OnPropertyChanged(nameof(Rotation));
            }
        }

        // 原始旋转角度（打开文件时的角度）
        public int OriginalRotation
        {
            get => _originalRotation;
            set { _originalRotation = value; }
        }

        // 判断当前旋转是否与原始旋转不同
        public bool HasRotationChanged => _rotation != _originalRotation;

        // 返回旋转角度的变化量
        public int RotationDelta => (_rotation - _originalRotation + 360) % 360;

        // 重置原始旋转角度为当前角度
        public void ResetOriginalRotation()
        {
            // After this, HasRotationChanged is false and RotationDelta is 0 until Rotation
            // changes again.
            _originalRotation = _rotation;
        }

        public bool IsCurrentPage
        {
            get => _isCurrentPage;
            set
            {
                // Raises a notification only on a real change.
                if (_isCurrentPage != value)
                {
                    _isCurrentPage = value;
                    OnPropertyChanged(nameof(IsCurrentPage));
                }
            }
        }

        // 图像是否已加载
        public bool IsImageLoaded => _isImageLoaded;

        // 当前缩放级别（由外部控件设置，用于检测缩放级别变化）
        public double CurrentZoomLevel
        {
            get => _currentZoomLevel;
            set
            {
                // Changes of 0.01 or less are ignored, so 1.0 to 1.005 neither stores the value
                // nor schedules a re-render.
                if (Math.Abs(_currentZoomLevel - value) > 0.01)
                {
                    _currentZoomLevel = value;
                    // 缩放级别变化后，如果图像已加载，立即触发检查
                    if (_isImageLoaded)
                    {
                        ScheduleRerender();
                    }
                }
            }
        }

        // 使用防抖机制调度重新渲染
        private void ScheduleRerender()
        {
            // Runs synchronously on the UI thread. Stopping and replacing the timer means that, of
            // several zoom changes within 300 ms, only the last one reaches CheckAndRerender.
            _dispatcher.Invoke(() =>
            {
                // 重置计时器
                _rerenderTimer?.Stop();
                _rerenderTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(300) // 300ms 防抖延迟
                };
                _rerenderTimer.Tick += (s, e) =>
                {
                    // Stops the timer so it fires once per scheduling instead of every 300 ms.
                    _rerenderTimer?.Stop();
                    CheckAndRerender();
                };
                _rerenderTimer.Start();
            });
        }

        public StrokeCollection Strokes { get; }
        public ObservableCollection<TextLineViewModel> TextLines { get; }
        public Stack<StrokeCollection> UndoStack { get; }
        public Stack<StrokeCollection> RedoStack { get; }

        /// <summary>
        /// Layout uses the current page size, not the base logical size.
        /// </summary>
        double IPageLayoutItem.LayoutWidth => PageWidth;
        double IPageLayoutItem.LayoutHeight => PageHeight;

        // 页面图像；设置后同步更新加载状态
        public BitmapSource? PageImage
        {
            get => _pageImage;
            set
            {
                _pageImage = value;
                // Derives the loaded flag from the value, so assigning null marks the page as
                // needing a render.
                _isImageLoaded = value != null;
                OnPropertyChanged(nameof(PageImage));
            }
        }

        // 缩放或 DPI 变化后检查当前图像是否够清晰，不够就重新渲染
        public void CheckAndRerender()
        {
            // No check while nothing is shown or a render is running; the running render already
            // picks up the latest zoom when it starts.
            if (!_isImageLoaded || _isLoading)
                return;

            double requiredScale = GetRequiredRenderScale();
            // Only an increase in required scale triggers this branch. For example, a current 1.33
            // against a required 2.67 after zooming in re-renders, while zooming back out keeps
            // the sharper image.
            if (_currentRenderScale < requiredScale)
            {
                Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 触发重渲染 (当前缩放 {_currentRenderScale:F2} < 需要 {requiredScale:F2})");
                // The flag must be cleared first, because LoadImageAsync returns early while an
                // image counts as loaded.
                _isImageLoaded = false;
                LoadImageAsync();
                return;
            }

            if (FastPreviewMode)
                return;

            // A null target after the last render used a size, or the reverse, also counts as a
            // mismatch.
            if (GetTargetPixelSize() is (int w, int h) && _renderedPixelSize != (w, h))
            {
                Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 像素对不上，重渲染 ({_renderedPixelSize?.W}×{_renderedPixelSize?.H} → {w}×{h})");
                _isImageLoaded = false;
                LoadImageAsync();
            }
        }

        // 根据当前缩放 / DPI 重新采样时的目标像素尺寸。
        //
        // 组合缩放小于 PreviewRenderScale 或超过 8× 时返回 null，
        // 回退到按缩放倍率渲染的路径。
        private (int W, int H)? GetTargetPixelSize()
        {
            double dpiScale = GetDpiScale();
            double combined = PreviewRenderScale * dpiScale * _currentZoomLevel;
            // With the default 4/3 scale, DPI 1.0 and zoom 0.5 give 0.67, which falls below the
            // minimum, so null is returned and the scale-based path is used instead.
            if (combined < PreviewRenderScale || combined > 8.0)
                return null;

            // Zoom is not multiplied in here; the size follows PageWidth/PageHeight times DPI. For
            // example, 800 × 1.25 gives 1000 pixels.
            int pixelWidth = (int)Math.Round(_pageWidth * dpiScale);
            int pixelHeight = (int)Math.Round(_pageHeight * dpiScale);
            return pixelWidth > 0 && pixelHeight > 0 ? ((int W, int H)?)(pixelWidth, pixelHeight) : null;
        }

        // 在 UI 线程读取主窗口的 DPI 缩放并缓存
        private static double ReadDpiScaleOnUiThread()
        {
            // Falls back to 1.0 when the main window has no presentation source yet.
            double dpi = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            _cachedDpiScale = dpi;
            _dpiScaleCached = true;
            return dpi;
        }

        private double GetDpiScale()
        {
            // 非 UI 线程优先返回缓存结果，没有缓存才切到 UI 线程读取
            if (!_dispatcher.CheckAccess())
                return _dpiScaleCached ? _cachedDpiScale : _dispatcher.Invoke(ReadDpiScaleOnUiThread);
            // On the UI thread the value is always re-read, which also refreshes the static cache
            // used by background threads.
            return ReadDpiScaleOnUiThread();
        }

        private double GetRequiredRenderScale()
        {
            double dpiScale = GetDpiScale();
            double combinedScale = PreviewRenderScale * dpiScale * _currentZoomLevel;
            // Clamped to [4/3, 8]; for example, DPI 1.5 and zoom 2 give 4/3 × 1.5 × 2 = 4.0.
            return Math.Min(8.0, Math.Max(PreviewRenderScale, combinedScale));
        }

        public async void LoadImageAsync()
        {
            // A second call while one runs is dropped rather than queued; callers re-trigger later
            // through CheckAndRerender or a fresh LoadImageAsync.
            if (_isLoading)
            {
                Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} LoadImageAsync 跳过: _isLoading=true");
                return;
            }
            if (_isImageLoaded)
            {
                Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} LoadImageAsync 跳过: _isImageLoaded=true");
                return;
            }
            // 取消旧渲染，启动新的
            _renderCancellation?.Cancel();
            // Cancelling the previous source makes a still-pending UI callback from an older
            // render discard its bitmap.
            _renderCancellation = new CancellationTokenSource();
            var cancellationToken = _renderCancellation.Token;

            _isLoading = true;
            // 多页并发渲染的诊断计数器
            int callId;
            // The per-page attempt count shares the global lock only for convenience; it is only
            // read for logging.
            lock (_statsLock)
            {
                _totalRenderCalls++;
                _activeRenderCount++;
                callId = _totalRenderCalls;
                _renderAttempts++;
            }
            _lastRenderStart = DateTime.Now;

            Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 开始渲染 (调用ID: {callId}, 本页第 {_renderAttempts} 次, 当前活跃: {_activeRenderCount}, 总调用: {_totalRenderCalls})");

            bool wasSkipped = false;
            // 本次渲染从文档的池里租用的渲染文档
            AppPdfDocument.ThreadLocalDocument? threadLocalDoc = null;
            try
            {
                // 【性能优化】在后台线程执行渲染
                await Task.Run(async () =>
                {
                    // Cancellation while waiting throws before the inner try is entered, so no
                    // slot is released that was not acquired.
                    await _parallelRenderLock.WaitAsync(cancellationToken);

                    try
                    {
                        // Rechecked after the possibly long wait, so a page unloaded during the
                        // wait never renders.
                        cancellationToken.ThrowIfCancellationRequested();

                        // 拿到并行槽位后页面已不可见就放弃，把槽位让给新页面
                        if (!IsPageVisible())
                        {
                            Logger.Verbose($"[渲染优化] 页面 {_pageIndex + 1} 获锁后发现不可见，立即放弃，为新页面让路 (调用ID: {callId})");
                            wasSkipped = true;
                            return;
                        }

                        Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 获得渲染锁 (调用ID: {callId}, 并行槽位: {MaxParallelRenders - _parallelRenderLock.CurrentCount}/{MaxParallelRenders})");

                        // 租一个渲染用文档
                        threadLocalDoc = _document.RentRenderDocument();

                        // 预览模式用固定低倍率，否则按当前缩放和 DPI 计算
                        double requiredScale = FastPreviewMode ? PreviewRenderScale : GetRequiredRenderScale();
                        // Recorded before rendering so CheckAndRerender compares against the scale
                        // this image was made at.
                        _currentRenderScale = requiredScale;
                        // 非预览：按目标像素尺寸渲染
                        var targetPixels = FastPreviewMode ? null : GetTargetPixelSize();
                        Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 开始渲染, 缩放: {requiredScale:F2} (调用ID: {callId})");

                        // 有目标像素尺寸时按像素渲染，否则按缩放倍率渲染
                        var renderStart = DateTime.Now;
                        // The pixel path makes the output match the target size exactly; the scale
                        // path is used in preview mode or when the combined scale falls outside
                        // the supported range.
                        var bitmap = targetPixels is (int w, int h)
                            ? threadLocalDoc.RenderToBitmapSource(_pageIndex, w, h, _rotation)
                            : threadLocalDoc.RenderToBitmapSource(_pageIndex, requiredScale, _rotation);
                        // Stored even when null, so a later non-null target counts as a mismatch
                        // in CheckAndRerender.
                        _renderedPixelSize = targetPixels;
                        var elapsed = (DateTime.Now - renderStart).TotalMilliseconds;

                        Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 渲染完成, 耗时: {elapsed:F1}ms (调用ID: {callId})");

                        // 探测照片区域（夜间反色时保留原色）
                        Rect[] photos = Array.Empty<Rect>();
                        // Failure to find photos is logged and the page continues with no photo
                        // regions, which inverts it as a whole.
                        try
                        {
                            var regions = threadLocalDoc.GetImageRegions(_pageIndex);
                            if (regions.Count > 0)
                            {
                                // 在渲染出来的图上按当前旋转探测照片区域
                                photos = DarkPhotoRegions.Detect(bitmap, regions, _rotation);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"[夜间照片] 页面 {_pageIndex + 1} 找照片区域失败: {ex.Message}");
                        }

                        BitmapSource finalBitmap;
                        // With the shader, the bitmap stays unmodified and PageEffect does the
                        // inversion at display time; the CPU path bakes the inversion in now.
                        if (InvertWithOffsetEffect.IsShaderAvailable)
                        {
                            finalBitmap = bitmap;
                        }
                        else
                        {
                            finalBitmap = MainWindow.InvertPages
                                ? ApplyInvertEffect(bitmap, DarkPhotoRegions.Enabled ? photos : null)
                                : bitmap;
                        }

                        // 立即设置 Ready 状态（在 UI 线程异步执行，不阻塞后续操作）
                        if (!cancellationToken.IsCancellationRequested)
                            _isImageLoaded = true;
                        // Posted asynchronously so the background task can release its slot
                        // without waiting for the UI.
                        _dispatcher.InvokeAsync(() =>
                        {
                            // 再次检查未释放（在 UI 线程执行时可能已被释放）
                            if (cancellationToken.IsCancellationRequested)
                            {
                                // Only the newest render resets the flag; a stale render must not
                                // clear a flag a newer render has set.
                                if (_renderCancellation?.Token == cancellationToken)
                                    _isImageLoaded = false;
                                return;
                            }
                            // Catches an UnloadImage or theme refresh that cleared the flag after
                            // the background task set it.
                            if (!_isImageLoaded) return;
                            SetPhotoRegions(photos);
                            PageImage = finalBitmap;
                            ImageShown?.Invoke();
                        });

                        Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 释放渲染锁 (调用ID: {callId})");
                    }
                    finally
                    {
                        // 先把文档还回池，再释放并行槽位
                        _document.ReturnRenderDocument(threadLocalDoc);
                        // The document is returned before the slot is released, so the next page
                        // that gets the slot can rent it.
                        _parallelRenderLock.Release();
                    }
                });

                // 记录渲染结束时间
                _lastRenderEnd = DateTime.Now;

                var totalTime = (_lastRenderEnd - _lastRenderStart).TotalMilliseconds;
                // A skipped render leaves the active count but is not counted as completed.
                lock (_statsLock)
                {
                    _activeRenderCount--;
                    if (!wasSkipped)
                        _completedRenderCount++;
                }
                RaiseIfRendersIdle();

                if (!wasSkipped)
                    Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 渲染成功完成, 总耗时: {totalTime:F1}ms (调用ID: {callId}, 完成: {_completedRenderCount}, 活跃: {_activeRenderCount})");
            }
            catch (OperationCanceledException)
            {
                // Reached on cancellation while waiting for a slot or by the
                // ThrowIfCancellationRequested check.
                lock (_statsLock)
                {
                    _activeRenderCount--;
                    _cancelledRenderCount++;
                }
                RaiseIfRendersIdle();
                Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 渲染被取消 (调用ID: {callId}, 取消总数: {_cancelledRenderCount})");
            }
            catch (Exception ex)
            {
                // Rendering or rent errors end here; the loaded flag stays false, so a later
                // trigger retries.
                lock (_statsLock)
                {
                    _activeRenderCount--;
                    _failedRenderCount++;
                }
                RaiseIfRendersIdle();
                Logger.Log($"[渲染调试] 页面 {_pageIndex + 1} 渲染失败: {ex.Message} (调用ID: {callId}, 失败总数: {_failedRenderCount})");
            }
            finally
            {
                // Always cleared so the page can be loaded again, including after a visibility
                // skip where no image was set.
                _isLoading = false;

                if (wasSkipped)
                {
                    Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 渲染被跳过，_isLoading 已重置，可重新触发 (调用ID: {callId})");
                }

                // 每处理 10 次输出累计统计
                if (_totalRenderCalls % 10 == 0)
                {
                    Logger.Log($"[渲染统计] 总调用: {_totalRenderCalls}, 完成: {_completedRenderCount}, 取消: {_cancelledRenderCount}, 失败: {_failedRenderCount}, 当前活跃: {_activeRenderCount}, 并行度: {MaxParallelRenders}");
                }
            }
        }

        // 主题切换时调用：重新执行反色算法刷新显示
        public void RefreshImageForTheme()
        {
            // Always notifies PageEffect so the binding re-reads it and picks up or drops the
            // shader after a theme change.
            OnPropertyChanged(nameof(PageEffect));
            if (_pageImage != null)
            {
                // 着色器可用时反色由 PageEffect 完成，无需重新渲染
                if (InvertWithOffsetEffect.IsShaderAvailable)
                    return;
                // Clearing the image marks the page for re-rendering; the new inversion happens
                // only when LoadImageAsync is next called.
                _isImageLoaded = false;
                _pageImage = null;
                OnPropertyChanged(nameof(PageImage));
            }
        }

        // CPU 反色（着色器不可用时使用），照片区域保留原色
        private static BitmapSource ApplyInvertEffect(BitmapSource source, IReadOnlyList<Rect>? photos)
        {
            try
            {
                // The in-place inversion assumes four bytes per pixel, so other formats are
                // converted first.
                if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
                    source = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);

                int w = source.PixelWidth;
                int h = source.PixelHeight;
                // For example, a 1000-pixel-wide image has a stride of 4000 bytes and a buffer of
                // height × 4000.
                int stride = w * 4;
                byte[] raw = new byte[h * stride];
                source.CopyPixels(raw, stride, 0);

                DarkPhotoRegions.InvertInPlace(raw, w, h, stride, photos);

                var result = BitmapSource.Create(w, h, source.DpiX, source.DpiY,
                    System.Windows.Media.PixelFormats.Bgra32, null, raw, stride);
                // Freezing lets a bitmap created on the render task be used on the UI thread.
                result.Freeze();
                return result;
            }
            catch { return source; }
        }

        // 释放图像（用于虚拟滚动）
        public void UnloadImage()
        {
            // Cancelling makes any pending UI callback of this render discard its result.
            if (_isLoading)
            {
                _renderCancellation?.Cancel();
                Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 卸载时取消渲染");
            }
            // Cleared even when no image exists, so the next LoadImageAsync is not skipped.
            _isImageLoaded = false;
            if (_pageImage != null)
            {
                Logger.Verbose($"[渲染调试] 页面 {_pageIndex + 1} 卸载图像 (释放内存)");
                _pageImage = null;
                OnPropertyChanged(nameof(PageImage));
            }
        }

        // 获取渲染统计信息
        public static string GetRenderStats()
        {
            // Read under the lock so the five values form one consistent snapshot.
            lock (_statsLock)
            {
                return Localization.Loc.F("总调用: {0}, 完成: {1}, 取消: {2}, 失败: {3}, 活跃: {4}",
                    _totalRenderCalls, _completedRenderCount, _cancelledRenderCount, _failedRenderCount, _activeRenderCount);
            }
        }

        // 重置统计数据
        public static void ResetRenderStats()
        {
            lock (_statsLock)
            {
                // Zeroes every counter, including the active count.
                _totalRenderCalls = 0;
                _activeRenderCount = 0;
                _completedRenderCount = 0;
                _failedRenderCount = 0;
                _cancelledRenderCount = 0;
            }
            Logger.Verbose("[渲染调试] 渲染统计已重置");
        }

        // 更新可见页面列表（由 ScrollChanged 事件调用）
        public static void UpdateVisiblePages(HashSet<int> visiblePages)
        {
            lock (_visibleLock)
            {
                // Stored as a copy, so the caller can keep changing its own set.
                _visiblePageIndices = new HashSet<int>(visiblePages);
            }
        }

        // 检查当前页面是否可见
        private bool IsPageVisible()
        {
            lock (_visibleLock)
            {
                // Checked by the render task after it gets a slot, so pages that scrolled away
                // while waiting give up their turn.
                return _visiblePageIndices.Contains(_pageIndex);
            }
        }

        // --- 替换文档 ---
        public void ReplaceDocument(AppPdfDocument document)
        {
            // The current image is not reloaded; only later renders and text queries use the new
            // document.
            _document = document;
        }

        // --- 扩展功能：获取文本与搜索 ---
        public string GetPageText()
        {
            try
            {
                // Any failure or null text yields an empty string, so callers never handle
                // exceptions here.
                return _document.GetPdfText(_pageIndex) ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        public List<TextCharacter> GetTextCharacters()
        {
            try
            {
                // Errors yield an empty list rather than propagating.
                return _document.GetTextCharacters(_pageIndex);
            }
            catch { return new List<TextCharacter>(); }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // 渲染统计
        private static int _totalRenderCalls = 0;
        /// <summary>
        /// Raised on each LoadImageAsync start and lowered on every exit path; reaching zero raises
        /// RendersIdle.
        /// </summary>
        private static int _activeRenderCount = 0;
        private static int _completedRenderCount = 0;
        private static int _failedRenderCount = 0;
        private static int _cancelledRenderCount = 0;
        /// <summary>
        /// Guards all five counters.
        /// </summary>
        private static readonly object _statsLock = new object();

        // 当前可见的页面
        private static HashSet<int> _visiblePageIndices = new HashSet<int>();
        /// <summary>
        /// Guards replacement and lookup of the visible set, which are done from different threads.
        /// </summary>
        private static readonly object _visibleLock = new object();

        // 并行渲染的最大页数
        private static readonly int MaxParallelRenders = Math.Max(3, Math.Min(Environment.ProcessorCount / 2, 6));
        /// <summary>
        /// One semaphore for all pages. Slot count is half the processor count, limited to 3–6; for
        /// example, 4 cores give 3 slots and 16 cores give 6.
        /// </summary>
        private static readonly SemaphoreSlim _parallelRenderLock = new SemaphoreSlim(MaxParallelRenders, MaxParallelRenders);
    }
}
