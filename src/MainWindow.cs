using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;
using PdfAnnotator.Reading;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        private void UserMenuPalette_Click(object sender, RoutedEventArgs e)
        {
            ToggleCommandPalette();
        }

        // ---------------- 在读 ----------------

#if REPEAT // HandleAppLink(string): built from MainWindow.Foundation.cs
        private void HandleAppLink(string url)
        {
            // Only the length of the scheme prefix is skipped, not checked. "help/x" yields page
            // "help" and anchor "x"; with no slash the anchor is null.
            string rest = url.Substring("orchidnote:".Length);
            int slash = rest.IndexOf('/');
            string page = slash < 0 ? rest : rest.Substring(0, slash);
            string anchor = slash < 0 ? null : rest.Substring(slash + 1);

            switch (page)
            {
                case "help":
                    OpenHelp(anchor);
                    break;

                case "settings":
                    OpenSettings(anchor, null);
                    break;

                case "guide":
                    OpenGuide();
                    Activate();
                    break;

                case "shortcuts":
                    Shortcuts.ShowSheet(this);
                    break;

                case "palette":
                    Activate();
                    ToggleCommandPalette();
                    break;

                default:
                    // 不认识的链接 —— 只记日志，不报错
                    Logger.Log("[帮助] 不认识的链接 " + url);
                    break;
            }
        }
#endif

#if REPEAT // HomeOpen: built from MainWindow.PageLayout.cs
        private bool HomeOpen => HomeView.Visibility == Visibility.Visible;
#endif
#if REPEAT // HasOpenDocument: built from MainWindow.PageLayout.cs
        private bool HasOpenDocument => !string.IsNullOrEmpty(_currentPdfPath) && _pdfDocument != null;
#endif

        private void ShowHome()
        {
            if (!HasOpenDocument) { MarkFirstPageShown(); Title = "OrchidNote"; ResetSignatureState(); }
            HomeBackButton.Visibility = HasOpenDocument ? Visibility.Visible : Visibility.Collapsed;
            RefreshHome();
            HomeView.Visibility = Visibility.Visible;
            SetReadingChromeVisible(false);
        }
        private void HideHome()
        {
            // Without an open document the home screen stays, so the reader is never shown empty.
            if (!HomeOpen || !HasOpenDocument) return;
            HomeView.Visibility = Visibility.Collapsed;
            SetReadingChromeVisible(true);
            FocusReadingArea();
        }
        private void SetReadingChromeVisible(bool visible)
        {
            PageNavPillHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            ZoomPill.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            TitleBarAskButton.Visibility = visible && !IsProtectedDocument ? Visibility.Visible : Visibility.Collapsed;
            // Hidden rather than Collapsed keeps the toolbar's layout space under the custom title
            // bar.
            ToolbarCanvas.Visibility = visible || !UseCustomTitleBar ? Visibility.Visible : Visibility.Hidden;
        }
#if REPEAT // ToggleHome(): built from MainWindow.PageLayout.cs
        private void ToggleHome()
        {
            if (HomeOpen) HideHome();
            else ShowHome();
        }
#endif
        private void RefreshHome()
        {
            // Blank and missing paths are dropped and duplicates removed ignoring case, keeping
            // the first occurrence, up to HomeMaxBooks.
            var paths = (SettingsManager.Instance.RecentFiles ?? new List<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(HomeMaxBooks);

            List<HomeBook> books = paths.Select(CreateHomeBook).ToList();

            HomeBooks.ItemsSource = books;
            HomeEmpty.Visibility = books.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // 在读为空时省掉底下那行提示
            HomeDropHint.Visibility = books.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Covers load without awaiting. Each load updates only its own book.
            foreach (var book in books) _ = LoadHomeCoverAsync(book);
            RefreshHomeWeek();
        }
#if REPEAT // CreateHomeBook(string): built from MainWindow.PageLayout.cs
        private HomeBook CreateHomeBook(string path)
        {
            // 正在看的这本：标出来，「上次在这一页」就是现在在这一页
            var book = new HomeBook(path) { IsCurrent = HasOpenDocument && IsSamePath(path, _currentPdfPath) };
            if (book.IsCurrent)
            {
                book.Page = GetCurrentPageIndexByRealPosition() + 1;
                book.PageCount = _pdfDocument.PageCount;
                book.LastRead = DateTime.Now;
            }
            else
            {
                FilePageState state = _pageStateManager.TryGetState(path);
                if (state != null) { book.Page = state.LastPageIndex + 1; book.LastRead = state.LastAccessTime; }
            }
            book.Update();
            return book;
        }
#endif
#if REPEAT // LoadHomeCoverAsync(HomeBook): built from MainWindow.PageLayout.cs
        private async Task LoadHomeCoverAsync(HomeBook book)
        {
            BookCovers.Cover cover = await BookCovers.GetAsync(book.FullPath);
            if (cover == null) return; // 拿不到封面 → 保持原样

            book.Cover = cover.Image;
            // The open book keeps the page count of the loaded document.
            if (!book.IsCurrent) book.PageCount = cover.PageCount;
            book.Update();
        }
#endif
#if REPEAT // RefreshHomeWeek(): built from MainWindow.PageLayout.cs
        private void RefreshHomeWeek()
        {
            DateTime today = DateTime.Today;
            // Monday of this week. DayOfWeek counts Sunday as 0, so Sunday steps back 6 days and
            // Wednesday (3) steps back 2.
            DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            // Errors are logged and turned into 0, so the continuation always sees a completed
            // task and t.Result does not throw.
            Task.Run(() => { try { return GetLearningDb().GetReadingSecondsSince(monday); } catch (Exception ex) { Logger.Log("[在读] 读取本周阅读时长失败: " + ex.Message); return 0L; } })
                .ContinueWith(t =>
                {
                    // Seconds become whole minutes. Under 60 seconds shows nothing, and 125
                    // minutes shows as 2 hours 5 minutes.
                    long m = t.Result / 60;
                    HomeWeekText.Text = m <= 0 ? ""
                        : m < 60 ? Loc.F("本周阅读 {0} 分钟", m)
                        : Loc.F("本周阅读 {0} 小时 {1} 分钟", m / 60, m % 60);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
#endif
#if REPEAT // HomeBook_Click(object,RoutedEventArgs): built from MainWindow.PageLayout.cs
        private void HomeBook_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is not HomeBook book) return;
            if (book.IsCurrent) { HideHome(); return; }
            LoadPdf(book.FullPath);
        }
#endif
#if REPEAT // HomeBack_Click(object,RoutedEventArgs): built from MainWindow.PageLayout.cs
        private void HomeBack_Click(object sender, RoutedEventArgs e)
        {
            HideHome();
        }
#endif
#if REPEAT // HomeGuide_Click(object,RoutedEventArgs): built from MainWindow.PageLayout.cs
        private void HomeGuide_Click(object sender, RoutedEventArgs e)
        {
            OpenGuide();
        }
#endif

        private void ScheduleLinkPreview(PdfLink link)
        {
            _linkPreviewPending = link;
            if (_linkPreviewTimer == null)
            {
                // One timer is created lazily and reused for every hover.
                _linkPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LinkPreviewDelayMs) };
                _linkPreviewTimer.Tick += (_, _) =>
                {
                    _linkPreviewTimer.Stop();
                    var pending = _linkPreviewPending;
                    // Opens only if the pending link is still the one under the mouse.
                    if (pending != null && ReferenceEquals(pending, _hoverLink)) OpenLinkPreview(pending);
                };
            }
            // Restarting means the preview opens 300 ms after the last hover change.
            _linkPreviewTimer.Stop();
            _linkPreviewTimer.Start();
        }
        private void CancelLinkPreview()
        {
            _linkPreviewTimer?.Stop();
            _linkPreviewPending = null;
            _linkPreviewGeneration++;
        }
        private void OpenLinkPreview(PdfLink link)
        {
            AppPdfDocument doc = _pdfDocument;
            int page = link.TargetPage;
            if (doc == null || page < 0 || page >= _pages.Count || page >= doc.PageCount) return;
            Size pdf = doc.PageSizes[page];
            // Normalises rotation into 0..359 even when the stored value is negative, so -90
            // becomes 270.
            int rotation = ((_pages[page].Rotation % 360) + 360) % 360;

            // 沿页面显示方向看的宽高（转 90/270 度时 PDF 的宽是显示的高）
            double w = rotation == 90 || rotation == 270 ? pdf.Height : pdf.Width;
            double h = rotation == 90 || rotation == 270 ? pdf.Width : pdf.Height;
            if (w <= 0 || h <= 0) return;

            // 和弹窗等宽；高度按页面比例折算；从链接落点那一行开始裁
            double height = LinkPreviewWidth * h / w;
            double imageHeight = Math.Min(height, LinkPreviewMaxHeight);
            // Crop window start, in DIPs of the full-height page. It is clamped to at most height
            // - imageHeight so the window never runs past the page bottom. That bound is never
            // negative because imageHeight is at most height.
            double topFrac = Math.Clamp(LinkTargetFraction(link) * height, 0, height - imageHeight);

            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double scale = dpi.DpiScaleX * UiScale.Value;
            int pixelWidth = Math.Max(1, (int)Math.Round(LinkPreviewWidth * scale));
            int pixelHeight = Math.Max(1, (int)Math.Round(height * scale));
            // Row offset is clamped to the last pixel row, and the height to at least 1 and at
            // most the rows left below Y. The rect stays inside a bitmap that is pixelHeight tall.
            var crop = new Int32Rect(0,
                Math.Clamp((int)Math.Round(topFrac * scale), 0, pixelHeight - 1), pixelWidth, 0);
            crop.Height = Math.Clamp((int)Math.Round(imageHeight * scale), 1, pixelHeight - crop.Y);

            bool invert = InvertPages;
            var image = new Image { Stretch = Stretch.Fill, Width = LinkPreviewWidth, Height = imageHeight };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var imageFrame = new Border
            {
                Width = LinkPreviewWidth, Height = imageHeight, BorderThickness = new Thickness(1),
                Child = image, SnapsToDevicePixels = true
            }; imageFrame.SetResourceReference(Border.BackgroundProperty, "PdfBackground");
              imageFrame.SetResourceReference(Border.BorderBrushProperty, "ReaderPageEdgeBrush");

            // 页码只在顶上点一行
            var pageLabel = new TextBlock { Text = Loc.F("跳到第 {0} 页", page + 1), Margin = new Thickness(1, 0, 0, 5) };
            pageLabel.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeBody");
            pageLabel.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");

            var panel = new StackPanel();
            panel.Children.Add(pageLabel); panel.Children.Add(imageFrame);

            ToolTip tip = EnsureLinkToolTip();
            tip.IsOpen = false;                                               // 重开一次：位置和目标都变了
            tip.Padding = new Thickness(8, 6, 8, 8);
            tip.Content = panel;
            tip.IsOpen = true;

            // Each opened preview gets its own generation. Only the render started here may set
            // this image's source.
            var generation = ++_linkPreviewGeneration;
            // 同一条链接重悬停：位图还在，直接裁。省掉一次解码 + 渲染。
            (AppPdfDocument Doc, int Page, int Rotation, bool Invert, int Width, BitmapSource Bitmap) cached =
                _linkPreviewCache.Find(c => ReferenceEquals(c.Doc, doc) && c.Page == page
                    && c.Rotation == rotation && c.Invert == invert && c.Width == pixelWidth);
            // Find returns a default tuple when nothing matches, so a null bitmap means a cache
            // miss.
            if (cached.Bitmap != null)
            {
                image.Source = Crop(cached.Bitmap, crop);
                return;
            }
            Task.Run(() => RenderLinkPreviewPage(doc, page, pixelWidth, pixelHeight, rotation, invert))
                .ContinueWith(t =>
                {
                    // Faulted, cancelled or null results leave the preview empty. Only faults are
                    // logged.
                    if (t.Status != TaskStatus.RanToCompletion || t.Result == null)
                    {
                        if (t.Exception != null) WriteLog($"[链接预览] 第 {page + 1} 页出图失败: {t.Exception.InnerException?.Message}");
                        return;
                    }
                    _linkPreviewCache.Add((doc, page, rotation, invert, pixelWidth, t.Result));
                    // At most four full-page bitmaps are kept, and the oldest is dropped first.
                    if (_linkPreviewCache.Count > LinkPreviewCacheSize) _linkPreviewCache.RemoveAt(0);
                    // Stale renders still fill the cache above but leave the image alone. Hover
                    // changes go through CancelLinkPreview, which bumps the generation, so a
                    // render that finishes after the pointer has moved never paints into the new
                    // tooltip.
                    if (generation != _linkPreviewGeneration) return;
                    image.Source = Crop(t.Result, crop);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        private static BitmapSource Crop(BitmapSource page, Int32Rect r)
        {
            // Clamps the rect to the bitmap's own size. If nothing is left, the whole page is
            // returned uncropped.
            r.Height = Math.Min(r.Height, page.PixelHeight - r.Y);
            r.Width = Math.Min(r.Width, page.PixelWidth);
            if (r.Width <= 0 || r.Height <= 0) return page;
            var c = new CroppedBitmap(page, r);
            c.Freeze();
            return c;
        }
        private static BitmapSource RenderLinkPreviewPage(AppPdfDocument doc, int page, int pixelWidth, int pixelHeight, int rotation, bool invert)
        {
            // 租独立渲染实例（见 AppPdfDocument.RentRenderDocument），用完归还；文档已销就当场释放
            AppPdfDocument.ThreadLocalDocument local = null;
            try
            {
                // Rendering happens on a thread-pool thread, so it uses a rented render instance
                // rather than the shared document.
                local = doc.RentRenderDocument();
                var bitmap = local.RenderToBitmapSource(page, pixelWidth, pixelHeight, rotation);
                if (!invert) return bitmap;

                // 反色时照片区单独找出来
                IReadOnlyList<Rect> photoAreas = null;
                if (DarkPhotoRegions.Enabled)
                {
                    try
                    {
                        var boxes = local.GetImageRegions(page);
                        // Photo detection runs only when the page reports image boxes. If it
                        // fails, photoAreas stays null and inversion still goes ahead.
                        if (boxes.Count > 0) photoAreas = DarkPhotoRegions.Detect(bitmap, boxes, rotation);
                    }
                    catch (Exception ex) { Logger.Log("[链接预览] 找照片区域失败: " + ex.Message); }
                }

                // Pixels are forced to Bgra32 so each row is width * 4 bytes. For example, 300
                // pixels wide gives a 1200-byte stride.
                BitmapSource conv = bitmap.Format == PixelFormats.Bgra32
                    ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                int stride = conv.PixelWidth * 4;
                var bytes = new byte[conv.PixelHeight * stride];
                conv.CopyPixels(bytes, stride, 0);
                DarkPhotoRegions.InvertInPlace(bytes, conv.PixelWidth, conv.PixelHeight, stride, photoAreas);
                var inverted = BitmapSource.Create(conv.PixelWidth, conv.PixelHeight, conv.DpiX, conv.DpiY,
                    PixelFormats.Bgra32, null, bytes, stride);
                inverted.Freeze();
                return inverted;
            }
            catch (ObjectDisposedException) { return null; }
            finally
            {
                if (local != null)
                {
                    // If the owner is already disposed and refuses the instance, the instance is
                    // disposed here instead.
                    try { doc.ReturnRenderDocument(local); }
                    catch (ObjectDisposedException) { local.Dispose(); }
                }
            }
        }
#if REPEAT // InitLinkNavigation(): built from MainWindow.PageLayout.cs
        private void InitLinkNavigation()
        {
            PagesContainer.PreviewMouseMove += PagesContainer_LinkMouseMove;
            PagesContainer.PreviewMouseLeftButtonDown += PagesContainer_LinkMouseDown;
            PagesContainer.PreviewMouseLeftButtonUp += PagesContainer_LinkMouseUp;
            PagesContainer.MouseLeave += (_, _) => SetHoverLink(null);
            // 鼠标侧键后退
            PagesContainer.PreviewMouseUp += PagesContainer_LinkXButton;
            PreviewKeyDown += MainWindow_LinkBackKey;
        }
#endif

        // 区域选择/对象编辑/页面管理 激活时让出鼠标
#if REPEAT // LinksActive: built from MainWindow.PageLayout.cs
        private bool LinksActive =>
            (_isTextSelectionMode || _isMoveMode) && !_isRegionSelectMode && !IsObjectEditActive && !PageManager.IsOpen;
#endif

#if REPEAT // LinksForPage(int): built from MainWindow.PageLayout.cs
        private IReadOnlyList<PdfLink> LinksForPage(int pageIndex)
        {
            AppPdfDocument doc = _pdfDocument;
            if (doc == null) return Array.Empty<PdfLink>();
            // Cached links belong to one document instance. A new instance empties the cache.
            if (!ReferenceEquals(doc, _linkCacheDoc))
            {
                _linkCache.Clear();
                // 换了别的文件才清返回记录；同一文件重开照旧有效
                if (_linkCacheDoc != null && doc.FilePath != _linkCacheDoc.FilePath) _linkBackStack.Clear();
                _linkCacheDoc = doc;
            }
            if (!_linkCache.TryGetValue(pageIndex, out var links))
            {
                links = doc.GetLinks(pageIndex);
                _linkCache[pageIndex] = links;
            }
            return links;
        }
#endif
#if REPEAT // LinkAt(MouseEventArgs): built from MainWindow.PageLayout.cs
        private PdfLink LinkAt(MouseEventArgs e)
        {
            if (_pdfDocument == null) return null;
            PdfPageViewModel vm = null;
            // Walks up from the hit element until it finds a page view model. It uses the visual
            // parent for Visual/Visual3D nodes and the logical parent otherwise, and it stops at
            // PagesContainer.
            for (var node = e.OriginalSource as DependencyObject; node != null;
                 node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                if (node is FrameworkElement fe && fe.DataContext is PdfPageViewModel found) { vm = found; break; }
                if (ReferenceEquals(node, PagesContainer)) break;
            }
            if (vm == null) return null;
            int page = vm.PageNumber;
            IReadOnlyList<PdfLink> links = LinksForPage(page);
            if (links.Count == 0) return null;
            Canvas overlays = FindTextSelectionCanvasForPage(page);
            if (overlays == null) return null;
            Point pt = PageGeometry.DisplayPointToPdf(vm, e.GetPosition(overlays));
            foreach (PdfLink link in links)
            foreach (PdfBox b in link.Bounds)
                if (pt.X >= b.X0 - 1f && pt.X <= b.X1 + 1f && pt.Y >= b.Y0 - 1f && pt.Y <= b.Y1 + 1f) return link;
            return null;
        }
#endif
#if REPEAT // PagesContainer_LinkMouseMove(object,MouseEventArgs): built from MainWindow.PageLayout.cs
        private void PagesContainer_LinkMouseMove(object sender, MouseEventArgs e)
        {
            // 按着拖别的东西时不认链接；已经按在链接上（_linkPress）就保持手形
            if (!LinksActive || (e.LeftButton == MouseButtonState.Pressed && _linkPress == null)) { SetHoverLink(null); return; }
            SetHoverLink(LinkAt(e));
        }
#endif
        private void SetHoverLink(PdfLink link)
        {
            // The same link on every mouse move returns early, so the preview timer is not
            // restarted continually.
            if (ReferenceEquals(link, _hoverLink)) return;
            _hoverLink = link;
            CancelLinkPreview();
            if (_linkToolTip != null) _linkToolTip.IsOpen = false;
            if (link != null)
            {
                Mouse.OverrideCursor = Cursors.Hand;
                _linkCursorSet = true;
                if (link.Uri != null)
                {
                    ToolTip tip = EnsureLinkToolTip(); tip.ClearValue(Control.PaddingProperty);
                    tip.Content = Shorten(link.Uri, 80);
                    tip.IsOpen = true;
                }
                else ScheduleLinkPreview(link);
            }
            else if (_linkCursorSet)
            {
                // The override cursor is cleared only if it is still the hand set here, so another
                // override is left in place.
                if (ReferenceEquals(Mouse.OverrideCursor, Cursors.Hand)) Mouse.OverrideCursor = null;
                _linkCursorSet = false;
            }
        }
        private ToolTip EnsureLinkToolTip()
        {
            if (_linkToolTip == null)
            {
                // 跟着鼠标弹出
                _linkToolTip = new ToolTip { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };
            }
            _linkToolTip.PlacementTarget = PagesContainer;
            return _linkToolTip;
        }
        /// <summary>
        /// The result is at most max characters, for example 81 characters become 79 plus the
        /// ellipsis.
        /// </summary>
        private static string Shorten(string s, int max) => s.Length > max ? s.Substring(0, max - 1) + "…" : s;

#if REPEAT // PagesContainer_LinkMouseDown(object,MouseButtonEventArgs): built from MainWindow.PageLayout.cs
        private void PagesContainer_LinkMouseDown(object sender, MouseButtonEventArgs e)
        {
            _linkPress = null;
            if (!LinksActive) return;
            PdfLink link = LinkAt(e);
            // The press point is kept in screen coordinates so the mouse-up check compares like
            // with like.
            if (link != null) _linkPress = (link, PagesContainer.PointToScreen(e.GetPosition(PagesContainer)));
        }
#endif

        // 鼠标按键抬起时点在同一链接上 → 跳转 / 打开
        // 内链接：直接跳；跳过去之后浮一条「返回」—— 来时那页连同当时翻到的位置都记着
        private void PagesContainer_LinkMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_linkPress is not { } press) return;
            _linkPress = null;
            if (!LinksActive) return;
            Point up = PagesContainer.PointToScreen(e.GetPosition(PagesContainer));
            // Moving more than 4 pixels on either axis counts as a drag, not a click.
            if (Math.Abs(up.X - press.Item2.X) > LinkClickSlop || Math.Abs(up.Y - press.Item2.Y) > LinkClickSlop) return;
            // The release must still be over the very same link object that was pressed.
            if (!ReferenceEquals(LinkAt(e), press.Item1)) return;
            PdfLink link = press.Item1;
            // Activation runs after this handler returns, so the message box or scroll it starts
            // does not run inside the mouse-up event.
            Dispatcher.BeginInvoke(new Action(() => ActivateLink(link)), DispatcherPriority.Input);
        }

        // ---- 链接 ① PDF 内跳转：记当前位置（起跳页 + 页内比例），返回键退回去 ----
#if REPEAT // ActivateLink(PdfLink): built from MainWindow.PageLayout.cs
        private void ActivateLink(PdfLink link)
        {
            SetHoverLink(null);
            if (link.Uri != null)
            {
                OpenExternalLink(link.Uri);
                return;
            }
            // An out-of-range target is ignored before anything is pushed onto the back history.
            if (link.TargetPage < 0 || link.TargetPage >= _pages.Count) return;
            if (CurrentViewPosition() is { } from)
            {
                _linkBackStack.Add(from);
                // The history keeps the newest 50 positions.
                if (_linkBackStack.Count > LinkBackStackLimit) _linkBackStack.RemoveAt(0);
            }
            double fraction = LinkTargetFraction(link);
            WriteLog($"[链接] 跳到第 {link.TargetPage + 1} 页 (页内 {fraction:F3})");
            ScrollToPageWithOffset(link.TargetPage, fraction);
            Toast.Show(Loc.F("已跳到第 {0} 页", link.TargetPage + 1), ToastKind.Info, Loc.T("返回"), () => NavigateLinkBack());
        }
#endif
        private double LinkTargetFraction(PdfLink link)
        {
            if (link.TargetY is not float y || _pdfDocument == null) return 0;
            double pageHeight = _pdfDocument.PageSizes[link.TargetPage].Height;
            if (pageHeight <= 0) return 0;
            // Lands 16 units above the target Y so the target line is not flush with the top, and
            // is capped at 0.98. For example, y = 400 on an 800-high page gives 384 / 800 = 0.48.
            double fraction = Math.Clamp((y - 16f) / pageHeight, 0, 0.98);
            switch (_pages[link.TargetPage].Rotation)
            {
                case 180:
                    // Mirrors the fraction for a page turned 180 degrees. Subtracting 32 /
                    // pageHeight undoes the 16-unit offset on the other side.
                    return Math.Clamp(1 - fraction - 32 / pageHeight, 0, 0.98);
                case 90:
                case 270:
                    // Sideways pages have no usable vertical target, so they land at the page top.
                    return 0;
                default:
                    return fraction;
            }
        }
        private (int Page, double Fraction)? CurrentViewPosition()
        {
            PageStackPanel panel = ReadyPagesPanel();
            if (panel == null || MainScrollViewer == null) return null;
            double offset = MainScrollViewer.VerticalOffset;
            int page = panel.GetPageIndexAt(offset);
            if (page < 0 || page >= _pages.Count) return null;
            // A height of at least 1 avoids dividing by zero. The fraction is capped at 0.999 so
            // it stays inside the page.
            double pageHeight = Math.Max(1, panel.GetPageHeight(page));
            return (page, Math.Clamp((offset - panel.GetPageOffset(page)) / pageHeight, 0, 0.999));
        }

        // 后退键只在返回记录存在时才接
        private bool NavigateLinkBack()
        {
            if (_linkBackStack.Count == 0) return false;
            (int page, double fraction) = _linkBackStack[^1];
            // The entry is popped even when its page no longer exists; that case then returns
            // false.
            _linkBackStack.RemoveAt(_linkBackStack.Count - 1);
            if (page < 0 || page >= _pages.Count) return false;
            WriteLog($"[链接] 返回第 {page + 1} 页");
            ScrollToPageWithOffset(page, fraction);
            return true;
        }
        private void MainWindow_LinkBackKey(object sender, KeyEventArgs e)
        {
            // Alt+Left arrives as Key.System with the real key in SystemKey. No other modifier may
            // be held.
            if (e.Key != Key.System || e.SystemKey != Key.Left || Keyboard.Modifiers != ModifierKeys.Alt) return;
            if (PageManager.IsOpen || _pdfDocument == null) return;
            // 只接 Alt+← —— 没有返回记录时不标 Handled
            if (NavigateLinkBack()) e.Handled = true;
        }
        // 侧键 XButton1 = 后退，真退回去了才标 Handled
        private void PagesContainer_LinkXButton(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.XButton1 && NavigateLinkBack()) e.Handled = true;
        }

        // 只开网址和邮件地址，开之前先问
        private void OpenExternalLink(string raw)
        {
            string text = raw.Trim();
            if (text.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) text = "http://" + text;
            // Only http, https and mailto are allowed through. Anything else gets a warning and is
            // not opened.
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
            {
                WriteLog("[链接] 不支持的链接: " + raw);
                ThemedMessageBox.Show(this, Loc.F("此链接不是网址，为安全起见不予打开：\n\n{0}", Shorten(raw, 300)),
                    Loc.T("打开链接"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (ThemedMessageBox.Show(this, Loc.F("是否在浏览器中打开此网址？\n\n{0}", Shorten(uri.AbsoluteUri, 300)),
                    Loc.T("打开链接"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // UseShellExecute is needed for the URL to open in its default handler.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                WriteLog("[链接] 已打开: " + uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                WriteLog("[链接] 打开失败: " + ex.Message);
                Toast.Warning(Loc.T("链接打开失败"));
            }
        }
    }
}
