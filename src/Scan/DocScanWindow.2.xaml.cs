/*
 * Turns a list of scan requests into processed image pages. Each request becomes a ScanItem
 * holding its rotation, crop corners, effect mode and cached bitmaps. A background pass builds
 * thumbnails and detects paper edges, while the selected item is decoded on demand for two panes:
 * the left one has draggable corners and the right one shows the flattened, filtered result.
 * Background work on an item is serialized by its Gate lock. Insert then reprocesses every
 * readable item at full resolution, with _busy blocking edits until it finishes or is stopped.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PdfAnnotator.Localization;
using PdfAnnotator.PageEdit;

namespace PdfAnnotator.Scan;

/// <summary>一次扫描的请求：懒加载的图片来源 + 卡片文字 + 目标 PDF 大致宽度（决定分辨率）+ 之前的编辑状态。</summary>
public record ScanRequest(Func<string> Source, string Caption, double PageWidthPt, ScanState? Restore = null);

/// <summary>扫描加工窗口：整个列表共用一个界面，左侧当前项的原图（可拖四角切边、转向），右侧效果预览。</summary>
public partial class DocScanWindow : Window
{
    /// <summary>预览/找边用的图片边长上限（像素），界面显示与四角坐标都基于这张图的像素。</summary>
    private const int PreviewLongSide = 1400;
    /// <summary>
    /// Longest edge in pixels of the thumbnails shown in the side list.
    /// </summary>
    private const int ThumbLongSide = 160;

    /// <summary>
    /// One item per request, in request order; Results is later filled in the same order.
    /// </summary>
    private readonly List<ScanItem> _items;
    private ScanItem? _current;
    private readonly Ellipse[] _handles;
    /// <summary>
    /// Debounce timer for previews during dragging; each restart pushes the render back by 60 ms.
    /// </summary>
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// Incremented on every preview render, so a background result that finishes after a newer one
    /// started is dropped.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// True while Insert_Click is working; it blocks cropping, rotating and re-entry, and turns
    /// Cancel and window closing into stop requests.
    /// </summary>
    private bool _busy;
    private bool _stopRequested;
    private bool _closed;
    /// <summary>
    /// Set while code checks a mode radio button, so Mode_Checked does not treat it as a user
    /// choice.
    /// </summary>
    private bool _syncingMode;
    /// <summary>
    /// Last mode the user picked; it is saved as the default only after an Insert run that was not
    /// stopped.
    /// </summary>
    private ScanMode? _chosenMode;
    private readonly string? _confirmText;

    /// <summary>
    /// Per-image editing state, shared between the UI thread and background tasks.
    /// </summary>
    public sealed class ScanItem
    {
        public ScanRequest Request = null!;
        public Lazy<string> Source = null!;
        public BitmapSource? Thumb { get; set; }
        public string Caption { get; set; } = "";
        public BitmapSource? PreviewBase;
        /// <summary>
        /// Clockwise degrees, kept in 0..359 by RotateCurrent (0, 90, 180 or 270 in practice).
        /// </summary>
        public int Rotation;
        /// <summary>
        /// PreviewBase after rotation; both are released when the item is deselected and rebuilt
        /// when it is shown again.
        /// </summary>
        public ScanBitmap? Preview;
        public Point[] Quad = DocScanFilter.FullQuad();
        /// <summary>
        /// Corners found by PaperDetector, or null when detection failed or found nothing;
        /// AutoCrop_Click restores Quad from it.
        /// </summary>
        public Point[]? AutoQuad;
        public ScanMode Mode = ScanMode.Enhance;
        /// <summary>
        /// True once detection has run or a restored state was supplied; later passes skip
        /// detection so they never overwrite the user's corners.
        /// </summary>
        public bool Detected;
        /// <summary>
        /// Message of the first load failure; an item with an error is skipped when inserting.
        /// </summary>
        public string? Error;
        /// <summary>
        /// Lock taken by every background load and by rotation, so Rotation, Quad and Thumb are not
        /// changed halfway through a decode.
        /// </summary>
        public readonly object Gate = new();
    }

    /// <summary>处理结果：图片页 + 状态快照（不满意时改它重做）；没能处理的位置为 null。</summary>
    public List<(ImagePageBuilder.ImagePage Page, ScanState State)?> Results { get; } = [];

    /// <summary>处理成功的图片页（依次插入时要用）。</summary>
    public List<ImagePageBuilder.ImagePage> Pages =>
        [.. Results.Where(r => r.HasValue).Select(r => r!.Value.Page)];

    /// <summary>各页的状态快照，和 Pages 一一对应。</summary>
    public List<ScanState> States =>
        [.. Results.Where(r => r.HasValue).Select(r => r!.Value.State)];

    /// <summary>兼容旧调用：对这些图片逐张加工。</summary>
    public DocScanWindow(IEnumerable<string> imagePaths, double pageWidthPt)
        : this([.. imagePaths.Select((p, i) => new ScanRequest(() => p,
              $"{i + 1}. {System.IO.Path.GetFileNameWithoutExtension(p)}", pageWidthPt))], null)
    {
    }

    /// <summary>
    /// Corners from a restored state are copied, so dragging does not change the array held by that
    /// ScanState.
    /// </summary>
    public DocScanWindow(IEnumerable<ScanRequest> requests, string? confirmText)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);

        _confirmText = confirmText;
        _handles = [Handle0, Handle1, Handle2, Handle3];
        _items = [.. requests.Select(r => new ScanItem
        {
            Request = r,
            Caption = r.Caption,
            Source = new Lazy<string>(r.Source, LazyThreadSafetyMode.ExecutionAndPublication),
            // 恢复时沿用上次的效果设置；否则用上次记住的默认效果
            Rotation = r.Restore?.Rotation ?? 0,
            Mode = r.Restore?.Mode ?? PreferredMode(),
            Quad = r.Restore is { } rs ? (Point[])rs.Quad.Clone() : DocScanFilter.FullQuad(),
            AutoQuad = r.Restore?.AutoQuad,
            Detected = r.Restore is not null
        })];
        // With a single image, the thumbnail column and the apply-to-all option serve no purpose
        // and are hidden.
        if (_items.Count <= 1)
        {
            ThumbColumn.Width = new GridLength(0);
            ThumbList.Visibility = Visibility.Collapsed;
            ApplyAllCheck.Visibility = Visibility.Collapsed;
        }
        ThumbList.ItemsSource = _items;
        UpdateInsertText();
        // Handles stay hidden until a preview exists to place them on.
        SetHandlesVisible(false);

        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        // The timer stops itself first, so each burst of drags produces only one render.
        _previewTimer.Tick += async (_, _) => { _previewTimer.Stop(); await RenderPreviewAsync(); };

        // The flag keeps this initial check from overwriting the modes already set on the items.
        _syncingMode = true;
        ModeEnhance.IsChecked = true;
        _syncingMode = false;

        // Selecting index 0 runs SelectionChanged, which loads the first preview; the thumbnail
        // pass runs alongside it and is not awaited.
        Loaded += (_, _) =>
        {
            if (_items.Count > 0) ThumbList.SelectedIndex = 0;
            _ = PrepareAllAsync();
        };
        // Closing during Insert only requests a stop; Insert_Click then sets DialogResult itself
        // after _busy has been cleared.
        Closing += (_, e) =>
        {
            if (_busy)
            {
                _stopRequested = true;
                e.Cancel = true;
            }
        };
        // Read by PrepareAllAsync so it stops touching controls after the window is gone.
        Closed += (_, _) => { _closed = true; _previewTimer.Stop(); };
    }

    /// <summary>后台依次生成每项的缩略图并做自动找边（已恢复编辑状态的跳过找边）。</summary>
    private async Task PrepareAllAsync()
    {
        // Items are prepared one at a time; continuations resume on the UI thread, which is what
        // allows the list refresh.
        foreach (var item in _items)
        {
            if (_closed) return;
            if (item.Thumb is not null && item.Detected) continue;
            try
            {
                // This can run at the same time as EnsurePreviewAsync for the same item; Gate
                // makes one wait for the other.
                var thumb = await Task.Run(() => Prepare(item));
                if (_closed) return;
                // Checked again because the preview path may have set a thumbnail while this one
                // was running.
                if (thumb is not null && item.Thumb is null)
                {
                    item.Thumb = thumb;
                    ThumbList.Items.Refresh();
                }
                // Detection may just have produced AutoQuad for the visible item, so its status
                // line and auto-crop button are refreshed.
                if (item == _current) UpdateDetectStatus();
            }
            catch (Exception ex)
            {
                MarkError(item, ex);
            }
        }
    }

    /// <summary>后台线程：读图→先转向再缩小→ 生成缩略图并自动找边。返回缩略图（已有则 null）。</summary>
    private static BitmapSource? Prepare(ScanItem item)
    {
        // If both thumbnail and detection are already done, the image is not decoded at all.
        lock (item.Gate)
        {
            if (item.Thumb is not null && item.Detected) return null;
            // Lazy with ExecutionAndPublication runs the Source function once, even when several
            // tasks ask for it.
            var oriented = Rotate(ImagePageBuilder.LoadOriented(item.Source.Value), item.Rotation);
            if (!item.Detected)
                DetectInto(item, ScanBitmap.FromSource(Fit(oriented, PreviewLongSide)));
            // Only creates the thumbnail here; it is assigned on the UI thread by the caller.
            return item.Thumb is null ? Fit(oriented, ThumbLongSide) : null;
        }
    }

    /// <summary>在预览图上自动找边（找不到就整张当纸）。</summary>
    private static void DetectInto(ScanItem item, ScanBitmap preview)
    {
        // A detector exception is logged and handled like no detection, so the item still gets the
        // full-image quad.
        Point[]? auto;
        try { auto = PaperDetector.Detect(preview); }
        catch (Exception ex) { Logger.Log("[图片处理] 自动找边出错: " + ex.Message); auto = null; }
        item.AutoQuad = auto;
        // Replaces Quad outright; callers only reach this when Detected is false, so no user edits
        // are lost.
        item.Quad = auto is not null ? (Point[])auto.Clone() : DocScanFilter.FullQuad();
        item.Detected = true;
    }

    /// <summary>懒生成当前显示项的预览图（首次切换时解码并找边）。</summary>
    private async Task EnsurePreviewAsync(ScanItem item)
    {
        // The image is decoded only when nothing is cached and no earlier error was recorded.
        if (item.Preview is not null || item.Error is not null) return;
        try
        {
            var (previewBase, preview, thumb) = await Task.Run(() =>
            {
                lock (item.Gate)
                {
                    var oriented = ImagePageBuilder.LoadOriented(item.Source.Value);
                    // PreviewBase stays unrotated, so RotateCurrent can build a new Preview
                    // without decoding the file again.
                    var pb = Fit(oriented, PreviewLongSide);
                    var p = ScanBitmap.FromSource(Rotate(pb, item.Rotation));
                    if (!item.Detected) DetectInto(item, p);
                    var th = item.Thumb is null ? Fit(Rotate(oriented, item.Rotation), ThumbLongSide) : null;
                    return (pb, p, th);
                }
            });
            // Assigned after the await, on the UI thread.
            item.PreviewBase = previewBase;
            item.Preview = preview;
            if (thumb is not null && item.Thumb is null)
            {
                item.Thumb = thumb;
                ThumbList.Items.Refresh();
            }
        }
        catch (Exception ex)
        {
            MarkError(item, ex);
        }
    }

    /// <summary>
    /// Only the first failure is recorded and logged; the insert button count and the visible pane
    /// are then refreshed.
    /// </summary>
    private void MarkError(ScanItem item, Exception ex)
    {
        if (item.Error is not null) return;
        item.Error = ex.Message;
        Logger.Log("[图片处理] 读取失败 " + item.Caption + ": " + ex.Message);
        UpdateInsertText();
        if (item == _current) ShowCurrent();
    }

    /// <summary>等比缩小并转为 Bgra32（已 Freeze，可跨线程使用）。</summary>
    private static BitmapSource Fit(BitmapSource src, int longSide)
    {
        // Example: a 4000×3000 image with longSide 1400 gives s = 0.35, so the result is
        // 1400×1050. Smaller images keep their size but are still converted to Bgra32.
        double side = Math.Max(src.PixelWidth, src.PixelHeight);
        BitmapSource result = src;
        if (side > longSide)
        {
            double s = longSide / side;
            result = new TransformedBitmap(src, new ScaleTransform(s, s));
        }
        var bgra = new WriteableBitmap(new FormatConvertedBitmap(result, PixelFormats.Bgra32, null, 0));
        // Freezing lets the UI thread use a bitmap that a background task created.
        bgra.Freeze();
        return bgra;
    }

    private static BitmapSource Rotate(BitmapSource src, int degrees)
    {
        // Any multiple of 360, including 0, returns the source unchanged; negative angles such as
        // -90 rotate counter-clockwise.
        if (degrees % 360 == 0) return src;
        var t = new TransformedBitmap(src, new RotateTransform(degrees));
        t.Freeze();
        return t;
    }

    // ---------------- 切换页 ----------------

    private async void ThumbList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Releasing the large bitmaps of the page being left keeps memory bounded when there are
        // many pages.
        var previous = _current;
        _current = ThumbList.SelectedItem as ScanItem;
        // 切走就释放上一页的大图，防止几十页同时占着内存
        if (previous is not null && !ReferenceEquals(previous, _current))
        {
            previous.Preview = null;
            previous.PreviewBase = null;
        }
        var item = _current;
        if (item is null) return;
        ShowCurrent();
        if (item.Preview is null && item.Error is null)
        {
            await EnsurePreviewAsync(item);
            // The user may have selected another page during the await, so only the page still
            // selected is redrawn.
            if (item == _current) ShowCurrent();
        }
    }

    private void ShowCurrent()
    {
        var item = _current;
        if (item is null) return;

        // An item that failed or is still loading shows a status message instead of images and
        // hides the crop handles.
        if (item.Error is not null || item.Preview is null)
        {
            SourceImage.Source = null;
            ResultImage.Source = null;
            SourceStatus.Text = item.Error is not null
                ? Loc.F("无法读取这张图片（{0}）", item.Error) : Loc.T("正在读取图片…");
            SourceStatus.Visibility = Visibility.Visible;
            SetHandlesVisible(false);
            return;
        }
        SourceStatus.Visibility = Visibility.Collapsed;
        // The left pane always shows the unfiltered rotated preview; the chosen effect appears
        // only on the right.
        SourceImage.Source = DocScanFilter.ToBitmap(item.Preview, ScanMode.Original);

        _syncingMode = true;
        (item.Mode switch
        {
            ScanMode.Original => ModeOriginal,
            ScanMode.EnhanceSharpen => ModeEnhanceSharpen,
            ScanMode.Gray => ModeGray,
            ScanMode.BlackWhite => ModeBlackWhite,
            _ => ModeEnhance
        }).IsChecked = true;
        _syncingMode = false;
        SetHandlesVisible(true);
        LayoutCrop();
        UpdateDetectStatus();
        RenderPreviewNow();
    }

    private void UpdateDetectStatus()
    {
        var item = _current;
        // Skipped while busy, because StatusText then shows insert progress.
        if (item is null || _busy || item.Preview is null) return;
        AutoCropButton.IsEnabled = item.AutoQuad is not null;
        StatusText.Text = item.AutoQuad is null
            ? Loc.T("没找到纸张边缘：纸占满整张图就不用调，否则请拖动四个角对齐")
            : DocScanFilter.IsFullQuad(item.AutoQuad)
                ? Loc.T("纸张占满了整张图，不用切边")
                : Loc.T("已自动找到纸张边缘，可拖动四个角微调");
    }

    // ---------------- 切边交互 ----------------

    /// <summary>图片在裁剪层里的可见区域（等比缩放后居中）。</summary>
    private Rect ImageRect()
    {
        // Empty before layout or without a preview; callers then skip drawing and dragging.
        // Example: host 700×700 and preview 1400×1050 give fit 0.5, a 700×525 area, and a top
        // offset of 87.5.
        var p = _current?.Preview;
        if (p is null || CropHost.ActualWidth <= 0 || CropHost.ActualHeight <= 0) return Rect.Empty;
        double fit = Math.Min(CropHost.ActualWidth / p.Width, CropHost.ActualHeight / p.Height);
        double w = p.Width * fit, h = p.Height * fit;
        return new Rect((CropHost.ActualWidth - w) / 2, (CropHost.ActualHeight - h) / 2, w, h);
    }

    private void CropHost_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutCrop();

    private void SetHandlesVisible(bool visible)
    {
        var v = visible ? Visibility.Visible : Visibility.Collapsed;
        foreach (var h in _handles) h.Visibility = v;
        CropPolygon.Visibility = v;
        CropShade.Visibility = v;
    }

    private int _dragIndex = -1;

    private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_busy) return;
        if (sender is not Ellipse el || _current?.Preview is null) return;
        // Each handle's Tag holds its corner index as text, 0 to 3.
        _dragIndex = int.Parse((string)el.Tag);
        // Capture goes to the canvas so moves keep arriving after the pointer leaves the small
        // handle.
        CropCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        var item = _current;
        if (_dragIndex < 0 || item is null) return;
        var r = ImageRect();
        if (r.IsEmpty) return;
        var p = e.GetPosition(CropCanvas);
        // The pointer is turned into a fraction of the displayed image and clamped to 0..1, so
        // corners cannot leave the picture.
        var pt = new Point(Math.Clamp((p.X - r.X) / r.Width, 0, 1), Math.Clamp((p.Y - r.Y) / r.Height, 0, 1));
        // The move is tried on a copy; a position that would fold the quad is ignored, and the
        // corner stays at its last valid place.
        var test = (Point[])item.Quad.Clone();
        test[_dragIndex] = pt;
        if (!IsUsableQuad(test)) return;
        item.Quad = test;
        LayoutCrop();
        SchedulePreview();
    }

    private void CropCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragIndex < 0) return;
        _dragIndex = -1;
        CropCanvas.ReleaseMouseCapture();
        SchedulePreview();
    }

    /// <summary>
    /// Capture can be lost without a button-up, for example on focus change; ending the drag here
    /// stops later moves from moving a corner.
    /// </summary>
    private void CropCanvas_LostMouseCapture(object sender, MouseEventArgs e) => _dragIndex = -1;

    /// <summary>四边形不能拧成蝴蝶/退化共线（凸四边形顶点方向一致，叉积符号全同）。</summary>
    private static bool IsUsableQuad(Point[] q)
    {
        // Example: corners (0,0),(1,0),(1,1),(0,1) give cross = 1 for every turn, so the quad is
        // accepted. Swapping two neighboring corners makes a bow-tie with mixed signs, which is
        // rejected. Values under 1e-4 mark three nearly collinear corners.
        int sign = 0;
        for (int i = 0; i < 4; i++)
        {
            var a = q[i];
            var b = q[(i + 1) % 4];
            var c = q[(i + 2) % 4];
            double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            if (Math.Abs(cross) < 1e-4) return false;
            int s = Math.Sign(cross);
            if (sign == 0) sign = s;
            else if (s != sign) return false;
        }
        return true;
    }

    private void AutoCrop_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _current?.AutoQuad is null) return;
        _current.Quad = (Point[])_current.AutoQuad.Clone();
        LayoutCrop();
        RenderPreviewNow();
    }

    private void ResetCrop_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _current?.Preview is null) return;
        _current.Quad = DocScanFilter.FullQuad();
        LayoutCrop();
        RenderPreviewNow();
    }

    private void RotateLeft_Click(object sender, RoutedEventArgs e) => RotateCurrent(-90);
    private void RotateRight_Click(object sender, RoutedEventArgs e) => RotateCurrent(90);

    private void RotateCurrent(int delta)
    {
        var item = _current;
        if (_busy || item?.PreviewBase is null) return;
        // Lock taken because a background Prepare may be reading Rotation or Thumb for this item.
        lock (item.Gate)
        {
            // Example: 0 + -90 gives -90 % 360 = -90, then (-90 + 360) % 360 = 270.
            item.Rotation = (item.Rotation + delta) % 360;
            item.Rotation = (item.Rotation + 360) % 360;
            // Both quads turn with the image, so they stay on the same paper corners.
            item.Quad = delta > 0 ? DocScanFilter.RotateQuadCw(item.Quad) : DocScanFilter.RotateQuadCcw(item.Quad);
            if (item.AutoQuad is not null)
                item.AutoQuad = delta > 0 ? DocScanFilter.RotateQuadCw(item.AutoQuad) : DocScanFilter.RotateQuadCcw(item.AutoQuad);
            var thumb = item.Thumb;
            if (thumb is not null) item.Thumb = Rotate(thumb, delta);
        }
        item.Preview = ScanBitmap.FromSource(Rotate(item.PreviewBase, item.Rotation));
        ThumbList.Items.Refresh();
        ShowCurrent();
    }

    // ---------------- 效果预览 ----------------

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Guards against calls that arrive before the constructor has assigned _items.
        if (_syncingMode || _items is null) return;
        var mode = sender == ModeOriginal ? ScanMode.Original
            : sender == ModeEnhanceSharpen ? ScanMode.EnhanceSharpen
            : sender == ModeGray ? ScanMode.Gray
            : sender == ModeBlackWhite ? ScanMode.BlackWhite
            : ScanMode.Enhance;
        // With apply-to-all checked, every item takes the mode, including items not yet viewed.
        if (ApplyAllCheck.IsChecked == true)
        {
            foreach (var item in _items) item.Mode = mode;
        }
        else if (_current is not null)
        {
            _current.Mode = mode;
        }
        _chosenMode = mode;
        RenderPreviewNow();
    }

    /// <summary>读取上次记住的默认效果（没记过或读取出错就用「色偏修正」）。</summary>
    private static ScanMode PreferredMode() =>
        Enum.TryParse<ScanMode>(SettingsManager.Instance.ScanMode, out var m) && Enum.IsDefined(m) ? m : ScanMode.Enhance;

    /// <summary>把刚才选的效果记成默认值，下次打开「图片处理」自动沿用（只改内存 + 静默落盘）。</summary>
    private static void RememberMode(ScanMode mode)
    {
        // Nothing is written when the stored value already matches; a save failure is only logged.
        if (SettingsManager.Instance.ScanMode == mode.ToString()) return;
        SettingsManager.Instance.ScanMode = mode.ToString();
        try { SettingsManager.Save(); }
        catch (Exception ex) { Logger.Log("[图片处理] 保存默认效果失败: " + ex.Message); }
    }

    private void SchedulePreview()
    {
        // Stop and restart resets the interval, so the render waits until 60 ms after the last
        // move.
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private async void RenderPreviewNow()
    {
        // Drops any pending debounced render, since an immediate one replaces it.
        _previewTimer.Stop();
        await RenderPreviewAsync();
    }

    /// <summary>右栏「处理后」：拉平 + 效果，整条都进后台线程，拖动不卡（过期结果自动丢弃）。</summary>
    private async Task RenderPreviewAsync()
    {
        // The inputs are captured on the UI thread before the background work, so later drags
        // cannot change the job that is already running.
        var item = _current;
        if (item?.Preview is null) return;
        int version = ++_previewVersion;
        var src = item.Preview;
        var quad = (Point[])item.Quad.Clone();
        var mode = item.Mode;
        try
        {
            var shown = await Task.Run(() =>
            {
                // The preview passes double.MaxValue for both limits, while Insert passes the
                // page's target pixel width.
                var flat = DocScanFilter.Warp(src, quad, double.MaxValue, double.MaxValue);
                return DocScanFilter.ToBitmap(DocScanFilter.Apply(flat, mode), mode);
            });
            if (version != _previewVersion) return;
            ResultImage.Source = shown;
            ResultStatus.Text = "";
        }
        catch (Exception ex)
        {
            if (version != _previewVersion) return;
            ResultImage.Source = null;
            ResultStatus.Text = Loc.T("预览失败：") + ex.Message;
        }
    }

    private void UpdateInsertText()
    {
        // Only readable items count; the caller's confirm text overrides the generated label.
        int ok = _items.Count(i => i.Error is null);
        InsertButton.Content = _confirmText ?? (ok > 1 ? Loc.F("插入 {0} 页", ok) : Loc.T("插入"));
        InsertButton.IsEnabled = ok > 0;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The stop takes effect between items, so the image being processed still finishes.
        if (_busy)
        {
            _stopRequested = true;
            CancelButton.IsEnabled = false;
            return;
        }
        DialogResult = false;
    }

    private async void Insert_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_items.All(i => i.Error is not null)) return;
        _busy = true;
        _stopRequested = false;
        InsertButton.IsEnabled = false;
        CancelButton.Content = Loc.T("停止");

        // One entry per item, with null for unreadable or failed items, so results stay aligned
        // with the request order.
        var results = new List<(ImagePageBuilder.ImagePage, ScanState)?>();
        var failed = new List<string>();
        try
        {
            for (int i = 0; i < _items.Count; i++)
            {
                if (_stopRequested) break;
                var item = _items[i];
                if (item.Error is not null)
                {
                    results.Add(null);
                    continue;
                }
                StatusText.Text = _items.Count > 1
                    ? Loc.F("正在处理 {0}/{1}…", i + 1, _items.Count) : Loc.T("正在处理…");
                var mode = item.Mode;
                try
                {
                    var res = await Task.Run(() =>
                    {
                        lock (item.Gate)
                        {
                            var path = item.Source.Value;
                            var oriented = Rotate(ImagePageBuilder.LoadOriented(path), item.Rotation);
                            // Items the background pass never reached are detected here first, so
                            // they get a quad too.
                            if (!item.Detected)
                                DetectInto(item, ScanBitmap.FromSource(Fit(oriented, PreviewLongSide)));
                            var quad = (Point[])item.Quad.Clone();
                            double fit = item.Request.PageWidthPt;
                            // Works on the full-resolution rotated image; the quad is a fraction,
                            // so it applies at any size.
                            var src = ScanBitmap.FromSource(oriented);
                            // The warp width comes from the page's target width in points rather
                            // than from the source size.
                            int pw = ImagePageBuilder.TargetPixelWidth(fit);
                            var full = DocScanFilter.Apply(DocScanFilter.Warp(src, quad, pw, double.MaxValue), mode);
                            var page = ImagePageBuilder.BuildFromEncoded(DocScanFilter.Encode(full, mode), full.Width, full.Height, fit);
                            // The snapshot copies the arrays, so the caller can edit and re-run
                            // from it without sharing state with this window.
                            var state = new ScanState(path, quad,
                                item.AutoQuad is null ? null : (Point[])item.AutoQuad.Clone(),
                                item.Rotation, mode);
                            return (page, state);
                        }
                    });
                    results.Add(res);
                }
                catch (Exception ex)
                {
                    Logger.Log("[图片处理] 处理失败 " + item.Caption + ": " + ex.Message);
                    failed.Add(item.Caption + "：" + ex.Message);
                    results.Add(null);
                }
            }
        }
        finally
        {
            _busy = false;
        }

        // A stop throws away every page built so far and leaves Results empty.
        if (_stopRequested)
        {
            DialogResult = false;
            return;
        }
        Results.AddRange(results);
        // The default effect is remembered only for a completed run.
        if (_chosenMode is { } chosen) RememberMode(chosen);
        if (failed.Count > 0)
            Toast.Warning(Loc.T("以下页处理失败：\n") + string.Join("\n", failed));
        // Reports success when at least one page was built, even if others failed.
        DialogResult = Results.Any(r => r.HasValue);
    }
}
