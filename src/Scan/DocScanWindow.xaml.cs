/*
 * Runs a WPF dialog that turns a list of image requests into image pages. For each image the user
 * can set a four-corner crop, a rotation and a filter mode. Each request becomes a ScanItem. After
 * the window loads, a background pass decodes the images one by one to find the paper edge and
 * build a thumbnail. Selecting an image loads its preview-sized bitmap on demand, and corner drags
 * or mode changes trigger a version-checked background render of the result. Insert reprocesses
 * each readable image at full size under that item's Gate lock, so it never reads the same image
 * at the same time as the background pass, and fills Results in item order. The _busy and
 * _stopRequested flags let Stop, Cancel and Close end that loop cleanly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PdfAnnotator.Localization;
using PdfAnnotator.PageEdit;

namespace PdfAnnotator.Scan
{
    /// <summary>
    /// 多图片导入的处理窗口：逐张切图 → 选效果 → 确认插入。
    /// 处理过的页随结果一起返回给调用方，在自己的编辑层里操作。
    /// </summary>
    public partial class DocScanWindow : Window
    {
        /// <summary>
        /// Longest side, in pixels, of the bitmap used for detection and the on-screen preview. For
        /// example, Fit turns a 4000×3000 photo into 1400×1050 (scale 1400/4000 = 0.35).
        /// </summary>
        private const int PreviewLongSide = 1400;
        /// <summary>
        /// Longest side of a sidebar thumbnail; Fit scales the image down to this.
        /// </summary>
        private const int ThumbLongSide = 160;
        /// <summary>
        /// Number of cells per side of the alignment grid. A value of 4 gives three interior lines
        /// in each direction, at t = 0.25, 0.5 and 0.75.
        /// </summary>
        private const int GridDivisions = 4;

        /// <summary>
        /// Holds the per-image state. These fields are changed on the UI thread and also inside
        /// Task.Run, so the loaders read and write them while holding Gate.
        /// </summary>
        public sealed class ScanItem
        {
            public string Caption { get; set; } = "";
            public ScanRequest Request;
            /// <summary>
            /// ExecutionAndPublication makes the request's source delegate run at most once, even
            /// when the background pass and the UI ask for the path at the same moment.
            /// </summary>
            public Lazy<string> Source;   // 原图路径（远程图片这里会下载）
            public BitmapSource Thumb { get; set; }
            public BitmapSource PreviewBase;   // 方向调整后的预览底图（Fit 后），转动时在此基础上旋转
            /// <summary>
            /// Clockwise quarter turns. RotateCurrent keeps this in the range 0..270.
            /// </summary>
            public int Rotation;
            /// <summary>
            /// The rotated, preview-sized pixels used for cropping and rendering. It is dropped
            /// when another item is selected, so only the shown image keeps a full preview in
            /// memory.
            /// </summary>
            public ScanBitmap Preview;
            /// <summary>
            /// The corners, normalized to 0..1 relative to the rotated preview, in the order used
            /// by the handles. LayoutCrop scales them to the on-screen image rectangle.
            /// </summary>
            public Point[] Quad = DocScanFilter.FullQuad();
            /// <summary>
            /// The detector's result in the same normalized space, or null when nothing was found.
            /// AutoCrop_Click copies it back into Quad.
            /// </summary>
            public Point[] AutoQuad;
            /// <summary>
            /// Set to true once detection has run, even if it failed, or when the item is restored.
            /// This stops detection from running again.
            /// </summary>
            public bool Detected;
            public ScanMode Mode = ScanMode.Enhance;
            /// <summary>
            /// The first load failure. When this is non-null, the item is left out of the insert
            /// count and its Results slot is null.
            /// </summary>
            public string Error;
            public readonly object Gate = new object();   // 防止后台任务重复读取同一原图
        }

        /// <summary>确认后各页的切边/效果结果，页数与成功插入的页一致。</summary>
        public List<ScanState> States =>
            Results.Where(r => r.HasValue).Select(r => r.Value.State).ToList();

        /// <summary>
        /// Uses the same HasValue filter as States, so Pages[i] and States[i] describe the same
        /// image.
        /// </summary>
        public List<ImagePageBuilder.ImagePage> Pages =>
            Results.Where(r => r.HasValue).Select(r => r.Value.Page).ToList();

        /// <summary>
        /// Holds one entry per item, in item order, with null for images that were unreadable or
        /// failed. It is filled only when Insert finishes without being stopped.
        /// </summary>
        public List<(ImagePageBuilder.ImagePage Page, ScanState State)?> Results { get; } =
            new List<(ImagePageBuilder.ImagePage, ScanState)?>();

        private readonly List<ScanItem> _items;
        private ScanItem _current;

        private readonly Ellipse[] _handles;
        private readonly DispatcherTimer _previewTimer;
        /// <summary>
        /// Incremented for each render. A render shows its result only if no newer render has
        /// started in the meantime.
        /// </summary>
        private int _previewVersion;
        /// <summary>
        /// Index of the corner being dragged, or -1 when no drag is in progress.
        /// </summary>
        private int _dragIndex = -1;
        /// <summary>
        /// True while Insert is running. Edits, rotation and corner drags are ignored during that
        /// time, and closing the window turns into a stop request.
        /// </summary>
        private bool _busy;
        private bool _stopRequested;
        private bool _closed;
        /// <summary>
        /// Set while code checks a mode radio button itself, so that Mode_Checked does not treat
        /// the event as a user choice.
        /// </summary>
        private bool _syncingMode;
        /// <summary>
        /// The last mode the user clicked. It is saved as the default only after a successful
        /// insert.
        /// </summary>
        private ScanMode? _chosenMode;
        private readonly string _confirmText;

        /// <summary>按图片路径的入口：每张图一个请求。</summary>
        public DocScanWindow(IEnumerable<string> imagePaths, double pageWidthPt)
            : this(imagePaths.Select((p, i) => new ScanRequest(() => p,
                $"{i + 1}. {System.IO.Path.GetFileNameWithoutExtension(p)}", pageWidthPt, null)), null)
        {
        }

        /// <summary>requests 至少一张；confirmText 为 null 时按张数显示"插入 N 页"。</summary>
        public DocScanWindow(IEnumerable<ScanRequest> requests, string confirmText)
        {
            InitializeComponent();
            WindowChromeHelper.Attach(this, null, true);   // 有保存/取消两个动作，系统标题栏可拖动可还原
            _confirmText = confirmText;

            // The array order must match the Quad index order. The drag handler reads each
            // handle's index from its Tag.
            _handles = new[] { Handle0, Handle1, Handle2, Handle3 };
            // When a request carries Restore data, its rotation, mode and corners come back and
            // Detected is set to true, so the saved crop is not overwritten by a new detection.
            // The quad is cloned so that dragging does not change the Restore object's array.
            _items = requests.Select(r => new ScanItem
            {
                Request = r,
                Caption = r.Caption,
                // 远程图片只在真要读它时才下载，省流量也省时间
                Source = new Lazy<string>(r.Source, LazyThreadSafetyMode.ExecutionAndPublication),
                Rotation = r.Restore?.Rotation ?? 0,
                Mode = r.Restore?.Mode ?? PreferredMode(),
                Quad = r.Restore != null ? (Point[])r.Restore.Quad.Clone() : DocScanFilter.FullQuad(),
                AutoQuad = r.Restore?.AutoQuad,
                Detected = r.Restore != null,
            }).ToList();

            // This also covers an empty request list. With no second image there is nothing to
            // switch to, and "apply to all" would have no other targets.
            if (_items.Count <= 1)
            {
                // 单图：没有切换可言，侧边保持和原来一样不露出来，也不让"应用到全部"出现
                ThumbColumn.Width = new GridLength(0);
                ThumbList.Visibility = Visibility.Collapsed;
                ApplyAllCheck.Visibility = Visibility.Collapsed;
            }
            ThumbList.ItemsSource = _items;
            // No item has an Error yet, so this first count includes every request.
            UpdateInsertText();
            GridCheck.IsChecked = SettingsManager.Instance.ScanGrid;
            // The handles stay hidden until ShowCurrent has a preview to place them on.
            SetHandlesVisible(false);

            // 拖动期间不马上出结果图：它是整张 PreviewLongSide 大小的处理，
            // 鼠标一动就重算会盖过拖动本身，角要追着鼠标跑才能对上。
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            // The timer fires once: it stops itself before rendering. Because SchedulePreview
            // restarts it on every mouse move, the render runs only after 60 ms with no further
            // movement.
            _previewTimer.Tick += async (_, _) => { _previewTimer.Stop(); await RenderPreviewAsync(); };
            // The default radio button is checked under _syncingMode so the event does not
            // overwrite the modes already set on each item.
            _syncingMode = true;
            ModeEnhance.IsChecked = true;
            _syncingMode = false;

            Loaded += (_, _) =>
            {
                // Selecting index 0 raises ThumbList_SelectionChanged, which loads and shows the
                // first image.
                if (_items.Count > 0) ThumbList.SelectedIndex = 0;  // 触发 SelectionChanged → 显示该图
                // Runs as fire-and-forget. Each item's exceptions are caught inside the loop and
                // stored through MarkError.
                _ = PrepareAllAsync();   // 后台预解码整列表：找边 + 缩略图
            };

            // 生成期间再按关闭会直接拆掉窗口，跑着的线程还在用它刚切出来的内存，互相冲撞
            Closing += (_, e) =>
            {
                // While busy, the close is cancelled and a stop is requested instead. The loop
                // then exits, and Insert_Click sets DialogResult to false, which closes the window
                // once _busy is false again.
                if (!_busy) return;
                _stopRequested = true;
                e.Cancel = true;
            };
            // Setting _closed ends PrepareAllAsync at its next check, including after the await in
            // progress.
            Closed += (_, _) => { _closed = true; _previewTimer.Stop(); };
        }

        /// <summary>把整列表的原图逐张在后台解码出来：自动找边 + 缩略图。</summary>
        private async Task PrepareAllAsync()
        {
            // Images are processed one after another, so only one background decode runs at a
            // time.
            foreach (var item in _items)
            {
                if (_closed) return;
                // Skips items that already have both a thumbnail and a detection result, for
                // example ones already handled by EnsurePreviewAsync.
                if (item.Thumb != null && item.Detected) continue;
                try
                {
                    var thumb = await Task.Run(() => Prepare(item));
                    if (_closed) return;
                    // EnsurePreviewAsync may have set a thumbnail while this task was running;
                    // that thumbnail is kept.
                    if (thumb != null && item.Thumb == null)
                    {
                        item.Thumb = thumb;
                        ThumbList.Items.Refresh();   // 只刷新侧边缩略图，不重绘当前预览
                    }
                    // Detection may have just finished for the image on screen, so the status line
                    // and the auto-crop button are refreshed.
                    if (item == _current) UpdateDetectStatus();
                }
                catch (Exception ex) { MarkError(item, ex); }
            }
        }

        /// <summary>自动找边 + 缩略图。已找过边则只补缩略图。</summary>
        private static BitmapSource Prepare(ScanItem item)
        {
            lock (item.Gate)
            {
                // Checked again under the lock, because another task may have filled both fields
                // while this one was waiting.
                if (item.Thumb != null && item.Detected) return null;

                var path = item.Source.Value;
                // Rotation is applied before detection so the detected quad is in the same rotated
                // space as Preview and Quad.
                var full = Rotate(ImagePageBuilder.LoadOriented(path), item.Rotation);

                if (!item.Detected)
                    DetectInto(item, ScanBitmap.FromSource(Fit(full, PreviewLongSide)));

                return item.Thumb == null ? Fit(full, ThumbLongSide) : null;
            }
        }

        /// <summary>
        /// Callers run this while holding item.Gate. If the detector throws or returns null,
        /// AutoQuad becomes null and Quad falls back to the full image, so the user can drag the
        /// corners by hand.
        /// </summary>
        private static void DetectInto(ScanItem item, ScanBitmap preview)
        {
            Point[] quad;
            try { quad = PaperDetector.Detect(preview); }
            catch (Exception ex)
            {
                // 找边失败时回退为全图，让用户手动拖角
                Logger.Log("[图片处理] 自动找边出错: " + ex.Message);
                quad = null;
            }
            item.AutoQuad = quad;
            // Cloned so that later drags on Quad leave AutoQuad unchanged for AutoCrop.
            item.Quad = quad != null ? (Point[])quad.Clone() : DocScanFilter.FullQuad();
            // Set even after a failure, so a failing image is not run through detection again.
            item.Detected = true;
        }

        private async Task EnsurePreviewAsync(ScanItem item)
        {
            // An item with an Error is never reloaded. ShowCurrent shows the error instead.
            if (item.Preview != null || item.Error != null) return;   // 已有底片或已失败
            try
            {
                var result = await Task.Run(() =>
                {
                    lock (item.Gate)   // 原子：底片 + 检测 + 缩略图，避免与后台线程重复读取同一张
                    {
                        var full = ImagePageBuilder.LoadOriented(item.Source.Value);
                        // PreviewBase is kept unrotated (only fitted), so RotateCurrent can build
                        // a new preview from it without reading the file again.
                        var baseImg = Fit(full, PreviewLongSide);
                        var preview = ScanBitmap.FromSource(Rotate(baseImg, item.Rotation));
                        if (!item.Detected) DetectInto(item, preview);
                        // The third element is a thumbnail only when none exists yet, and is null
                        // otherwise.
                        return (baseImg, preview, item.Thumb == null ? Fit(Rotate(full, item.Rotation), ThumbLongSide) : null);
                    }
                });
                // These assignments run after the await, back on the UI thread.
                item.PreviewBase = result.baseImg;
                item.Preview = result.preview;
                if (result.Item3 != null && item.Thumb == null)
                { item.Thumb = result.Item3; ThumbList.Items.Refresh(); }
            }
            catch (Exception ex) { MarkError(item, ex); }
        }

        /// <summary>
        /// Only the first failure is recorded. It updates the insert count and, if the item is on
        /// screen, replaces the view with the error message.
        /// </summary>
        private void MarkError(ScanItem item, Exception ex)
        {
            if (item.Error != null) return;
            item.Error = ex.Message;
            Logger.Log($"[图片处理] 读取失败 {item.Caption}: {ex.Message}");
            UpdateInsertText();
            if (item == _current) ShowCurrent();
        }

        #region 图片读取 / 方向 / 缩小

        /// <summary>按长边缩小到 longSide 内，转成 Bgra32 的 WriteableBitmap（返回时已 Freeze）。</summary>
        private static BitmapSource Fit(BitmapSource src, int longSide)
        {
            // Images already within longSide are not scaled. Every result is converted to Bgra32
            // and frozen, so it can be handed from a worker thread to the UI.
            int longest = Math.Max(src.PixelWidth, src.PixelHeight);
            var oriented = src;
            if (longest > longSide)
            {
                double s = (double)longSide / longest;
                oriented = new TransformedBitmap(src, new ScaleTransform(s, s));
            }
            var w = new WriteableBitmap(new FormatConvertedBitmap(oriented, PixelFormats.Bgra32, null, 0));
            w.Freeze();
            return w;
        }

        /// <summary>旋转位图（0/90/180/270）。顺时针为正。</summary>
        private static BitmapSource Rotate(BitmapSource src, int degrees)
        {
            // A multiple of 360 returns the source unchanged. Other values, such as -90, wrap it
            // in a frozen TransformedBitmap.
            if (degrees % 360 == 0) return src;
            var o = new TransformedBitmap(src, new RotateTransform(degrees));
            o.Freeze();
            return o;
        }

        #endregion

        #region 切图

        private async void ThumbList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var prev = _current;
            _current = ThumbList.SelectedItem as ScanItem;
            // Releases the previous item's bitmaps but keeps its thumbnail, crop and mode.
            // Selecting it again reloads the bitmaps through EnsurePreviewAsync.
            if (prev != null && prev != _current) { prev.Preview = null; prev.PreviewBase = null; }
            var item = _current;
            if (item == null) return;
            ShowCurrent();
            if (item.Preview == null && item.Error == null)   // 点到还没底片的 → 读出来点亮
            {
                await EnsurePreviewAsync(item);
                // The user may have selected another image while this one was loading. The view is
                // redrawn only if this one is still current.
                if (item == _current) ShowCurrent();
            }
        }

        private void ShowCurrent()
        {
            var item = _current;
            if (item == null) return;
            // While the image is still loading or has failed, both images are cleared and the crop
            // overlay is hidden.
            if (item.Error != null || item.Preview == null)
            {
                SourceImage.Source = null;
                ResultImage.Source = null;
                SourceStatus.Text = item.Error != null ? Loc.F("无法读取这张图片（{0}）", item.Error) : Loc.T("正在读取图片");
                SourceStatus.Visibility = Visibility.Visible;
                SetHandlesVisible(false);
                return;
            }
            SourceStatus.Visibility = Visibility.Collapsed;
            // The left pane shows the unfiltered preview; only the right pane shows the chosen
            // mode.
            SourceImage.Source = DocScanFilter.ToBitmap(item.Preview, ScanMode.Original);
            // Syncs the radio buttons with this item's mode without firing a mode change.
            _syncingMode = true;
            switch (item.Mode)
            {
                case ScanMode.Original: ModeOriginal.IsChecked = true; break;
                case ScanMode.EnhanceSharpen: ModeEnhanceSharpen.IsChecked = true; break;
                case ScanMode.Gray: ModeGray.IsChecked = true; break;
                case ScanMode.BlackWhite: ModeBlackWhite.IsChecked = true; break;
                default: ModeEnhance.IsChecked = true; break;
            }
            _syncingMode = false;
            SetHandlesVisible(true);
            LayoutCrop();
            UpdateDetectStatus();
            RenderPreviewNow();
        }

        private void UpdateDetectStatus()
        {
            var item = _current;
            // Skipped while busy, because StatusText then shows the progress of the insert.
            if (item == null || _busy || item.Preview == null) return;
            AutoCropButton.IsEnabled = item.AutoQuad != null;
            StatusText.Text = item.AutoQuad == null
                ? Loc.T("未检测到纸张边缘，请拖动四个角对齐纸张")
                : DocScanFilter.IsFullQuad(item.AutoQuad) ? Loc.T("纸张已占满画面，无需切边")
                : Loc.T("已自动找到纸张边缘，可拖动四个角微调");
        }

        /// <summary>图片在黑色预览区里的实际矩形（WPF 像素）。</summary>
        private Rect ImageRect()
        {
            var item = _current;
            var preview = item?.Preview;
            if (preview == null || CropHost.ActualWidth <= 0 || CropHost.ActualHeight <= 0)
                return Rect.Empty;
            // Uses a uniform, centered fit. For example, with a 1000×600 host and a 1400×1050
            // preview, the scale is min(0.714, 0.571) = 0.571, which gives an 800×600 rectangle at
            // x = 100, y = 0.
            double scale = Math.Min(CropHost.ActualWidth / preview.Width, CropHost.ActualHeight / preview.Height);
            double w = preview.Width * scale, h = preview.Height * scale;
            return new Rect((CropHost.ActualWidth - w) / 2, (CropHost.ActualHeight - h) / 2, w, h);
        }

        private void CropHost_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutCrop();

        private void LayoutCrop()
        {
            var item = _current;
            var r = ImageRect();
            if (item == null || r.IsEmpty) return;

            // Converts normalized corners to canvas coordinates. In the rectangle above, (0.5,
            // 0.5) maps to (500, 300).
            var pts = item.Quad.Select(q => new Point(r.X + q.X * r.Width, r.Y + q.Y * r.Height)).ToArray();
            CropPolygon.Points = new PointCollection(pts);
            for (int i = 0; i < 4; i++)
            {
                Canvas.SetLeft(_handles[i], pts[i].X - _handles[i].Width / 2.0);
                Canvas.SetTop(_handles[i], pts[i].Y - _handles[i].Height / 2.0);
            }

            // 暗掉裁掉的部分：整张图减去凸四边形
            var outer = new RectangleGeometry(r);
            var quad = new PathGeometry(new[]
            {
                new PathFigure(pts[0], new[] { new PolyLineSegment(pts.Skip(1), true) }, true)
            });
            // The shaded area is the image rectangle with the crop quad cut out, so only the parts
            // that will be cropped away are dimmed.
            CropShade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, outer, quad);
            CropGrid.Data = GridGeometry(pts);
        }

        /// <summary>切边框内部均分成 GridDivisions×GridDivisions 的网格（按透视变换映射到四边形内）。</summary>
        private static Geometry GridGeometry(Point[] pts)
        {
            // Maps the unit square onto the on-screen corners. If the homography cannot be built,
            // the method returns an empty grid instead of failing the layout.
            double[] hm;
            try { hm = DocScanFilter.Homography(DocScanFilter.FullQuad(), pts); }
            catch (InvalidOperationException) { return Geometry.Empty; }
            // Applies the projective mapping with the last coefficient fixed at 1, dividing by w.
            // This makes the grid lines converge the same way the perspective correction does.
            Point M(double u, double v)
            {
                double w = hm[6] * u + hm[7] * v + 1;
                return new Point((hm[0] * u + hm[1] * v + hm[2]) / w, (hm[3] * u + hm[4] * v + hm[5]) / w);
            }
            var g = new StreamGeometry();
            using (var ctx = g.Open())
                for (int i = 1; i < GridDivisions; i++)
                {
                    double t = (double)i / GridDivisions;
                    // For each t, one line runs from top to bottom at u = t and one from left to
                    // right at v = t.
                    ctx.BeginFigure(M(t, 0), false, false); ctx.LineTo(M(t, 1), true, false);
                    ctx.BeginFigure(M(0, t), false, false); ctx.LineTo(M(1, t), true, false);
                }
            g.Freeze();
            return g;
        }

        private void GridCheck_Changed(object sender, RoutedEventArgs e)
        {
            bool on = GridCheck.IsChecked == true;
            UpdateGridVisibility();   // 只有切边框显示时才显示（对齐时它最有用，浏览时只是噪点）
            // The setting is saved only when the value actually changed. A save failure is logged
            // and the new state stays in effect.
            if (SettingsManager.Instance.ScanGrid == on) return;
            SettingsManager.Instance.ScanGrid = on;
            try { SettingsManager.Save(); }
            catch (Exception ex) { Logger.Log("[图片处理] 保存网格开关失败: " + ex.Message); }
        }

        private void UpdateGridVisibility()
        {
            // The grid depends on both the checkbox and the crop outline, so every change to
            // either goes through this method.
            bool showing = CropPolygon.Visibility == Visibility.Visible && GridCheck.IsChecked == true;
            CropGrid.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetHandlesVisible(bool visible)
        {
            foreach (var h in _handles) h.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            CropPolygon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            CropShade.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            UpdateGridVisibility();
        }

        private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Corners cannot be grabbed while inserting or before a preview exists.
            if (_busy || !(sender is Ellipse ell) || _current?.Preview == null) return;
            _dragIndex = int.Parse((string)ell.Tag);
            // The canvas captures the mouse so the drag keeps receiving moves even when the
            // pointer leaves the handle.
            CropCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            var item = _current;
            if (_dragIndex < 0 || item == null) return;
            var r = ImageRect();
            if (r.IsEmpty) return;
            var p = e.GetPosition(CropCanvas);
            // The pointer position is turned into normalized coordinates and clamped to 0..1, so a
            // corner cannot be dragged off the image.
            var q = new Point(Math.Clamp((p.X - r.X) / r.Width, 0, 1), Math.Clamp((p.Y - r.Y) / r.Height, 0, 1));
            var quad = (Point[])item.Quad.Clone();
            quad[_dragIndex] = q;
            if (!IsUsableQuad(quad)) return;   // 拖过头会让四边形自己交叉/凹陷 → 丢弃这一帧
            item.Quad = quad;
            LayoutCrop();
            // The overlay moves at once, while the costly result render is delayed by the timer.
            SchedulePreview();
        }

        private void CropCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragIndex < 0) return;
            _dragIndex = -1;
            CropCanvas.ReleaseMouseCapture();
            // Schedules a final render for the position where the drag ended.
            SchedulePreview();
        }

        /// <summary>
        /// When capture is lost, the drag just ends. The last scheduled render still runs.
        /// </summary>
        private void CropCanvas_LostMouseCapture(object sender, MouseEventArgs e) => _dragIndex = -1;

        /// <summary>四个角按顺序连线构成的四边形没有自交，且四个内角方向一致（没有凹陷）。</summary>
        private static bool IsUsableQuad(Point[] q)
        {
            // Takes the cross product of each pair of consecutive edges. All four must share one
            // sign (a convex quad) and have a magnitude of at least 1e-4. For example, moving
            // corner 2 of the unit square to (0.2, 0.2) gives 0.2 for the first triple and then
            // -0.6 for the next, so that position is rejected.
            int sign = 0;
            for (int i = 0; i < 4; i++)
            {
                var a = q[i]; var b = q[(i + 1) % 4]; var c = q[(i + 2) % 4];
                double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                // Nearly collinear corners would make the perspective mapping degenerate, so they
                // are rejected as well.
                if (Math.Abs(cross) < 1e-4) return false;
                int s = Math.Sign(cross);
                if (sign == 0) sign = s;
                else if (s != sign) return false;
            }
            return true;
        }

        /// <summary>
        /// Puts the detector's corners back after manual edits. The button is disabled when no
        /// AutoQuad exists.
        /// </summary>
        private void AutoCrop_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _current?.AutoQuad == null) return;
            _current.Quad = (Point[])_current.AutoQuad.Clone();
            LayoutCrop();
            RenderPreviewNow();
        }

        /// <summary>
        /// Resets the crop to the whole image.
        /// </summary>
        private void ResetCrop_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _current?.Preview == null) return;
            _current.Quad = DocScanFilter.FullQuad();
            LayoutCrop();
            RenderPreviewNow();
        }

        #endregion

        #region 效果 & 转动

        private void RotateLeft_Click(object sender, RoutedEventArgs e) => RotateCurrent(-90);
        private void RotateRight_Click(object sender, RoutedEventArgs e) => RotateCurrent(90);

        private void RotateCurrent(int delta)
        {
            var item = _current;
            if (_busy || item?.PreviewBase == null) return;
            // The lock is held because the background pass and the insert read Rotation and Quad
            // under the same Gate.
            lock (item.Gate)
            {
                // Keeps the angle in the range 0..270. For example, (0 - 90) % 360 = -90, then
                // +360 = 270, and 270 % 360 = 270.
                item.Rotation = (((item.Rotation + delta) % 360) + 360) % 360;
                // 底图是 w×h，旋转后变成 h×w，顶点需按同一映射换位。
                item.Quad = delta > 0 ? DocScanFilter.RotateQuadCw(item.Quad) : DocScanFilter.RotateQuadCcw(item.Quad);
                if (item.AutoQuad != null)
                    item.AutoQuad = delta > 0 ? DocScanFilter.RotateQuadCw(item.AutoQuad) : DocScanFilter.RotateQuadCcw(item.AutoQuad);
                var th = item.Thumb;
                // The thumbnail is turned by the step alone, because it already includes the
                // earlier rotation.
                if (th != null) item.Thumb = Rotate(th, delta);
            }
            // The new preview is rebuilt from the unrotated PreviewBase using the full angle,
            // without reading the file again.
            item.Preview = ScanBitmap.FromSource(Rotate(item.PreviewBase, item.Rotation));
            ThumbList.Items.Refresh();
            ShowCurrent();
        }

        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            // Ignores events raised while the code is syncing the radio buttons, and any raised
            // before _items has been assigned.
            if (_syncingMode || _items == null) return;
            var mode = sender == ModeOriginal ? ScanMode.Original
                     : sender == ModeEnhanceSharpen ? ScanMode.EnhanceSharpen
                     : sender == ModeGray ? ScanMode.Gray
                     : sender == ModeBlackWhite ? ScanMode.BlackWhite
                     : ScanMode.Enhance;
            bool all = ApplyAllCheck.IsChecked == true;
            // With "apply to all" checked, every item takes the mode, including ones not yet
            // viewed.
            if (all) foreach (var it in _items) it.Mode = mode;
            else if (_current != null) _current.Mode = mode;
            _chosenMode = mode;   // 点确认后记住这次选的效果
            RenderPreviewNow();
        }

        // 读不到任何保存时，第一次就该看到基础效果那一套
        private static ScanMode PreferredMode()
            => Enum.TryParse(SettingsManager.Instance.ScanMode, out ScanMode m) && Enum.IsDefined(m)
            ? m : ScanMode.Enhance;

        /// <summary>
        /// Writes the settings only when the stored mode differs. A save failure is only logged.
        /// </summary>
        private static void RememberMode(ScanMode mode)
        {
            if (SettingsManager.Instance.ScanMode == mode.ToString()) return;
            SettingsManager.Instance.ScanMode = mode.ToString();
            try { SettingsManager.Save(); }
            catch (Exception ex) { Logger.Log("[图片处理] 保存默认效果失败: " + ex.Message); }
        }

        /// <summary>拖动时每次 Move 都触发；60ms 内合并成一次刷新即可，不必每像素重算预览。</summary>
        private void SchedulePreview()
        {
            // Stopping and then starting the timer restarts its 60 ms countdown.
            _previewTimer.Stop();
            _previewTimer.Start();
        }

        /// <summary>
        /// Cancels any pending debounced render and renders right away.
        /// </summary>
        private async void RenderPreviewNow()
        {
            _previewTimer.Stop();
            await RenderPreviewAsync();
        }

        private async Task RenderPreviewAsync()
        {
            var item = _current;
            if (item?.Preview == null) return;
            int version = ++_previewVersion;   // 异步期间当前图可能被换掉 → 只显示最后一次的结果
            // The preview, a clone of the quad and the mode are captured before Task.Run, so later
            // edits cannot change a render that is already running.
            var src = item.Preview;
            var quad = (Point[])item.Quad.Clone();
            var mode = item.Mode;
            try
            {
                var bmp = await Task.Run(() =>
                {
                    // Both size limits are double.MaxValue here, while the insert limits the width
                    // with TargetPixelWidth.
                    var warped = DocScanFilter.Warp(src, quad, double.MaxValue, double.MaxValue);
                    var filtered = DocScanFilter.Apply(warped, mode);
                    return DocScanFilter.ToBitmap(filtered, mode);
                });
                // A newer render has started, so this result is out of date and is discarded.
                if (version != _previewVersion) return;
                ResultImage.Source = bmp;
                ResultStatus.Text = "";
            }
            catch (Exception ex)
            {
                if (version != _previewVersion) return;
                ResultImage.Source = null;
                ResultStatus.Text = Loc.T("预览失败：") + ex.Message;
            }
        }

        #endregion

        #region 插入 / 取消

        /// <summary>
        /// For example, three images with one unreadable give "Insert 2 pages", and a single
        /// readable image gives "Insert". A confirmText passed by the caller replaces both.
        /// </summary>
        private void UpdateInsertText()
        {
            // 确定按钮的插入数按能读取的图片来算
            int ok = _items.Count(i => i.Error == null);
            InsertButton.Content = _confirmText ?? (ok > 1 ? Loc.F("插入 {0} 页", ok) : Loc.T("插入"));
            InsertButton.IsEnabled = ok > 0;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // While inserting, this button works as Stop: the loop exits before its next image.
            if (_busy)
            {
                _stopRequested = true;           // 生成循环下一次检查时停止
                CancelButton.IsEnabled = false;
                return;
            }
            DialogResult = false;
        }

        /// <summary>
        /// Processes the items in order, then fills Results and closes with a result that depends
        /// on whether any page was produced.
        /// </summary>
        private async void Insert_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Nothing to insert when every image failed to load.
            if (_items.All(i => i.Error != null)) return;
            _busy = true;
            _stopRequested = false;
            InsertButton.IsEnabled = false;
            CancelButton.Content = Loc.T("停止");

            // Results are collected in a local list first, so a stopped run leaves Results empty.
            var results = new List<(ImagePageBuilder.ImagePage, ScanState)?>();
            var failed = new List<string>();
            try
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    if (_stopRequested) break;
                    var item = _items[i];
                    // A null placeholder keeps each Results index aligned with its item.
                    if (item.Error != null) { results.Add(null); continue; }
                    StatusText.Text = _items.Count > 1 ? Loc.F("正在处理 {0}/{1}", i + 1, _items.Count) : Loc.T("正在处理");
                    // The mode is read on the UI thread before the background work starts.
                    var mode = item.Mode;
                    try
                    {
                        var res = await Task.Run(() =>
                        {
                            lock (item.Gate)   // 与后台预解码线程同步，避免同时读取同一张
                            {
                                var path = item.Source.Value;   // 处理完整尺寸的原图
                                var full = Rotate(ImagePageBuilder.LoadOriented(path), item.Rotation);
                                // The background pass may not have reached this item yet, so
                                // detection can still run here, on a preview-sized copy.
                                if (!item.Detected)
                                    DetectInto(item,
                                        ScanBitmap.FromSource(Fit(full, PreviewLongSide)));   // 只为检测，不必全尺寸
                                var quad = (Point[])item.Quad.Clone();
                                double widthPt = item.Request.PageWidthPt;
                                // Warps the full-size image, with the output width limited by the
                                // target pixel width for the page's width in points.
                                var warped = DocScanFilter.Warp(
                                    ScanBitmap.FromSource(full), quad,
                                    ImagePageBuilder.TargetPixelWidth(widthPt), double.MaxValue);
                                var filtered = DocScanFilter.Apply(warped, mode);
                                // 页面宽度必须按实际保留下来的切边内容换算
                                var page = ImagePageBuilder.BuildFromEncoded(DocScanFilter.Encode(filtered, mode),
                                                                     filtered.Width, filtered.Height,
                                                                     widthPt);
                                // Records the same fields the constructor restores from Restore:
                                // path, corners, detected corners, rotation and mode.
                                var state = new ScanState(path, quad,
                                                          item.AutoQuad != null ? (Point[])item.AutoQuad.Clone() : null,
                                                          item.Rotation, mode);
                                return (page, state);
                            }
                        });
                        results.Add(res);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[图片处理] 处理失败 {item.Caption}: {ex.Message}");
                        failed.Add($"{item.Caption}：{ex.Message}");
                        results.Add(null);
                    }
                }
            }
            finally
            {
                // Cleared in finally so that Cancel and Close work normally afterwards, including
                // after an exception.
                _busy = false;
            }

            // A stopped run discards all processed pages and closes as cancelled.
            if (_stopRequested) { DialogResult = false; return; }
            Results.AddRange(results);
            // The mode is saved as the default only when the user picked one in this session.
            if (_chosenMode is ScanMode chosen) RememberMode(chosen);
            if (failed.Count > 0)
            {
                Logger.Log($"[图片处理] 处理失败的页: {string.Join(" | ", failed)}");
                Toast.Warning(Loc.F("有 {0} 页处理失败", failed.Count));
            }
            // The dialog succeeds only if at least one page was produced.
            DialogResult = Results.Any(r => r.HasValue);
        }

        #endregion
    }
}
