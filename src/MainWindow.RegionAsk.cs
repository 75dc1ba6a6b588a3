using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfAnnotator;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        // ===== 框选问 AI（主动区域截图） =====

        /// <summary>退出区域框选模式。</summary>
        public void ExitRegionSelectMode()
        {
            if (!_isRegionSelectMode) return;
            // The inline flag is read before it is cleared, because HideAiExplainButton should
            // only run when this session was inline.
            bool wasInline = _regionInline;
            _isRegionSelectMode = false;
            _regionInline = false;
            _regionSelecting = false;
            _regionCaptureCallback = null;
            if (_regionRect != null)
            {
                (_regionRect.Parent as Canvas)?.Children.Remove(_regionRect);
                _regionRect = null;
            }
            if (wasInline) HideAiExplainButton(false);
            UpdateAllTextSelectionLayersHitTest();
            // 框选问是一次性模式，做完自动回到文本选择
            if (RegionAskMode.IsChecked == true
                && _lastClickedTool == "RegionAsk")
                TextSelectMode.IsChecked = true;
        }

        /// <summary>
        /// 订阅式调用：用户框选一个区域，截图后回传 PNG 字节。
        /// </summary>
        public void CaptureRegionTo(Action<byte[]> onCaptured)
        {
            _regionCaptureCallback = onCaptured;
            EnterRegionSelectMode(false);
        }

        private void RegionSelect_Down(Canvas canvas, MouseButtonEventArgs e)
        {
            if (canvas == null) return;
            // In inline mode the bubble from the previous box is closed as soon as a new drag
            // starts.
            if (_regionInline) HideAiExplainButton(false); // 新框选开始，清掉上一次的气泡
            _regionStart = e.GetPosition(canvas);
            _regionSelecting = true;
            // Capturing the mouse keeps move and up events coming to this canvas even when the
            // pointer leaves it. RegionSelect_Up releases the capture.
            canvas.CaptureMouse();
            _regionRect = new System.Windows.Shapes.Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(33, 150, 243)),
                StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(51, 33, 150, 243)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(_regionRect, _regionStart.X);
            Canvas.SetTop(_regionRect, _regionStart.Y);
            canvas.Children.Add(_regionRect);
            e.Handled = true;
        }

        private void RegionSelect_Move(Canvas canvas, MouseEventArgs e)
        {
            if (!_regionSelecting || canvas == null || _regionRect == null) return;
            var p = e.GetPosition(canvas);
            // Taking the minimum corner and the absolute size lets the drag go in any direction,
            // since a Rectangle cannot have a negative width or height.
            double x = Math.Min(p.X, _regionStart.X), y = Math.Min(p.Y, _regionStart.Y);
            Canvas.SetLeft(_regionRect, x);
            Canvas.SetTop(_regionRect, y);
            _regionRect.Width = Math.Abs(p.X - _regionStart.X);
            _regionRect.Height = Math.Abs(p.Y - _regionStart.Y);
            e.Handled = true;
        }

        private void RegionSelect_Up(Canvas canvas, MouseButtonEventArgs e)
        {
            if (!_regionSelecting || canvas == null) return;
            _regionSelecting = false;
            canvas.ReleaseMouseCapture();
            var end = e.GetPosition(canvas);
            double x = Math.Min(end.X, _regionStart.X), y = Math.Min(end.Y, _regionStart.Y);
            double w = Math.Abs(end.X - _regionStart.X), h = Math.Abs(end.Y - _regionStart.Y);
            var rect = _regionRect;
            _regionRect = null;
            e.Handled = true;

            double cw = canvas.ActualWidth, ch = canvas.ActualHeight;
            // A box smaller than 8×8 display units counts as a stray click. A canvas with no size
            // would also divide by zero in the fraction step below, so both cases end here.
            if (cw <= 0 || ch <= 0 || w < 8 || h < 8)
            {
                if (rect != null) canvas.Children.Remove(rect);
                return; // 太小视为误操作
            }

            // 框选即问：选框留作锚点，「问 AI」气泡贴在框旁。
            if (_regionInline && _regionCaptureCallback == null)
            {
                _askRegionRect = rect; // 选框交给 AI 流程
                if (rect != null) rect.Fill = Brushes.Transparent; // 选框改为透明
            }
            else if (rect != null)
                canvas.Children.Remove(rect);

            // The fractions are relative to the canvas size and clamped into 0..1. For example, x
            // = 100 on an 800-wide canvas gives 0.125.
            var frac = new Rect(Math.Max(0, x / cw), Math.Max(0, y / ch),
                                Math.Min(1, w / cw), Math.Min(1, h / ch));
            var pageVm = canvas.DataContext as PdfPageViewModel;
            // If the canvas has no page view model, the current page index is used instead, and
            // the rotation is taken as 0.
            int pageIndex = pageVm?.PageNumber ?? Math.Max(0, _cachedPageIndex);
            int rotation = pageVm?.Rotation ?? 0;

            if (_regionCaptureCallback != null)
            {
                var cb = _regionCaptureCallback;
                // Leaving the mode first clears _regionCaptureCallback. The callback is kept in a
                // local variable, so anything the callback triggers sees the mode already closed
                // and is not handled as another capture.
                ExitRegionSelectMode(); // 先清回调，避免回调里触发的状态切换误判
                _ = RunRegionCaptureAsync(pageIndex, frac, rotation, cb);
                return;
            }
            if (_regionInline)
            {
                // The PDF-space rectangle is built from two opposite corners converted one at a
                // time, because Rect(Point, Point) normalises the corners after any rotation flip.
                // It stays null when there is no page model.
                Rect? pdfRect = pageVm != null
                    ? new Rect(
                        Reading.PageGeometry.DisplayPointToPdf(pageVm, new Point(x, y)),
                        Reading.PageGeometry.DisplayPointToPdf(pageVm, new Point(x + w, y + h)))
                    : (Rect?)null;
                _ = RunRegionAskInlineAsync(canvas, pageIndex, frac, rotation, new Point(x + w, y + h), pdfRect);
                return;
            }
            ExitRegionSelectMode();
        }

        /// <summary>
        /// 截取选区并在选区旁显示「问 AI」气泡。
        /// pdfRect 为选区在 PDF 坐标下的矩形（可空）。
        /// </summary>
        private async Task RunRegionAskInlineAsync(Canvas canvas, int pageIndex, Rect frac, int rotation, Point anchor, Rect? pdfRect = null)
        {
            var doc = _pdfDocument;
            if (doc == null) return;
            // Each inline ask takes a new sequence number. If the user starts another box, or
            // leaves the mode, while this render is still running, the numbers no longer match and
            // the stale result is dropped.
            int seq = ++_regionAskSeq;
            try
            {
                byte[] bgraCrop = await Task.Run(() =>
                {
                    // The render runs off the UI thread on its own thread-local document, so the
                    // shared _pdfDocument is not used across threads.
                    using var td = doc.CreateThreadLocalDocument();
                    // The inline ask renders at 2600 so the image sent to the AI is sharper. The
                    // plain capture path uses 1600.
                    var (bgra, w, h, _) = td.RenderForOcr(pageIndex, 2600, 250);
                    var (crop, cw, ch) = CropBgraByFraction(bgra, w, h, frac, rotation);
                    return crop.Length == 0 ? Array.Empty<byte>() : BgraToPng(crop, cw, ch);
                });
                if (seq != _regionAskSeq || !_regionInline) return; // 被新选区/模式退出取消
                if (bgraCrop.Length == 0) { HideAiExplainButton(false); return; }
                ShowAiExplainButtonForImage(canvas, anchor, bgraCrop,
                    Localization.Loc.F("选区 P{0}", pageIndex + 1),
                    pageIndex, pdfRect);
            }
            catch (Exception ex)
            {
                WriteLog("[框选问AI] 区域截图失败: " + ex.Message);
                // The bubble is hidden only if this is still the latest request, so a failure in
                // an old request cannot close a newer bubble.
                if (seq == _regionAskSeq) HideAiExplainButton(false);
            }
        }

        private async Task RunRegionCaptureAsync(int pageIndex, Rect frac, int rotation,
            Action<byte[]> deliver)
        {
            var doc = _pdfDocument;
            if (doc == null) return;
            try
            {
                var png = await Task.Run(() =>
                {
                    using var td = doc.CreateThreadLocalDocument();
                    var (bgra, w, h, _) = td.RenderForOcr(pageIndex, 1600, 250);
                    var (crop, cw, ch) = CropBgraByFraction(bgra, w, h, frac, rotation);
                    return crop.Length == 0 ? Array.Empty<byte>() : BgraToPng(crop, cw, ch);
                });
                if (png.Length > 0) deliver(png);
                else Toast.Warning(Localization.Loc.T("框选区域太小或为空"));
            }
            catch (Exception ex)
            {
                WriteLog("[导图配图] 区域截取失败: " + ex.Message);
            }
        }

        /// <summary>32bpp BGRA 原始像素 → PNG 字节（无 GDI 位图桥）。</summary>
        private static byte[] BgraToPng(byte[] bgra, int width, int height)
        {
            // The length and size check is made before BitmapSource.Create, so a short or empty
            // buffer gives an empty array instead of an exception. Callers treat an empty result
            // as "nothing captured".
            if (bgra == null || bgra.Length < width * height * 4 || width <= 0 || height <= 0)
                return Array.Empty<byte>();
            var src = BitmapSource.Create(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, bgra, width * 4);
            // Freeze makes the bitmap immutable, so it can be encoded on the Task.Run worker
            // thread that calls this method.
            src.Freeze();
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>从整页 BGRA 中按屏幕可见坐标比例裁出子区域（像素边界钳制）。
        /// 旋转页：选框坐标是旋转后的显示方向，整页渲染是未旋转的原始方向——
        /// 先把比例换算回未旋转方向再裁（90°：显示(x,y) ↔ 原图(y, 1-x-w)）。</summary>
        private static (byte[] crop, int w, int h) CropBgraByFraction(byte[] src, int width, int height, Rect f, int rotation)
        {
            // The selection was drawn on the rotated display, but RenderForOcr returns the page
            // unrotated, so the fractions are mapped back first. For example, at 90° a display box
            // (0.1, 0.2, 0.3, 0.4) becomes (0.2, 0.6, 0.4, 0.3) in page terms: x becomes the old
            // y, y becomes 1 − 0.1 − 0.3, and width and height swap.
            var r = NormalizeFractionForRotation(f, rotation);
            // Floor on the origin and Ceiling on the size make the crop cover every partly
            // selected pixel rather than shrink inward.
            int x = (int)Math.Floor(r.X * width), y = (int)Math.Floor(r.Y * height);
            int w = (int)Math.Ceiling(r.Width * width), h = (int)Math.Ceiling(r.Height * height);
            // The clamps keep the crop inside the source. The origin stays within the last pixel,
            // and the size stays at least 1 and never goes past the right or bottom edge, so
            // BlockCopy cannot overrun even when the fractions reach 1.
            x = Math.Clamp(x, 0, Math.Max(0, width - 1));
            y = Math.Clamp(y, 0, Math.Max(0, height - 1));
            w = Math.Clamp(w, 1, width - x);
            h = Math.Clamp(h, 1, height - y);
            var dst = new byte[w * h * 4];
            int srcStride = width * 4, dstStride = w * 4;
            for (int row = 0; row < h; row++)
                Buffer.BlockCopy(src, (y + row) * srcStride + x * 4, dst, row * dstStride, dstStride);
            return (dst, w, h);
        }

        /// <summary>把显示方向下的选框比例换算为整页渲染（未旋转方向）下的比例。</summary>
        private static Rect NormalizeFractionForRotation(Rect f, int rotation) =>
            (((rotation % 360) + 360) % 360) switch
            {
                90 => new Rect(f.Y, 1 - f.X - f.Width, f.Height, f.Width),
                180 => new Rect(1 - f.X - f.Width, 1 - f.Y - f.Height, f.Width, f.Height),
                270 => new Rect(1 - f.Y - f.Height, f.X, f.Height, f.Width),
                _ => f,
            };

        // ===== 哨兵轮廓：页码框外圈进度环 =====

        private void OcrManager_ProgressChanged(int done, int total)
        {
            // Progress events can arrive from outside the UI thread, so all UI updates are
            // marshalled through the Dispatcher.
            Dispatcher.InvokeAsync(() =>
            {
                // A total of 0 or less means recognition is off or has finished, so the ring is
                // hidden and the stored counts are left as they are.
                if (total <= 0) { SetOcrOutline(OcrOutlineState.None, 0); return; } // 开关关闭/已收尾
                _ocrProgressDone = done;
                _ocrProgressTotal = total;
                SetOcrOutline(IsOcrIdle ? OcrOutlineState.Paused : OcrOutlineState.Running,
                              (double)done / total);
                UpdatePageNavToolTip();
                if (_learningPanelInited) LearningPanel.RefreshChangeState();
            });
        }

        private void SetOcrOutline(OcrOutlineState state, double fraction)
        {
            _ocrOutlineState = state;
            // The fraction is clamped into 0..1 before it reaches the dash calculation in
            // UpdateOcrOutline.
            _ocrOutlineFraction = Math.Max(0, Math.Min(1, fraction));
            switch (state)
            {
                case OcrOutlineState.None:
                    OcrOutlinePath.Visibility = Visibility.Collapsed;
                    return;
                case OcrOutlineState.Running:
                    OcrOutlinePath.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "AccentColor");
                    OcrOutlinePath.Opacity = 1.0;
                    break;
                case OcrOutlineState.Paused:
                    OcrOutlinePath.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "SecondaryTextColor");
                    OcrOutlinePath.Opacity = 1.0;
                    break;
            }
            OcrOutlinePath.Visibility = Visibility.Visible;
            UpdateOcrOutline();
        }

        private void PageNavPill_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_ocrOutlineState != OcrOutlineState.None) UpdateOcrOutline();
        }

        /// <summary>圆润矩形路径：上沿居中起点，按周长比例裁剪 → 进度环。</summary>
        private void UpdateOcrOutline()
        {
            double w = PageNavPill.ActualWidth, h = PageNavPill.ActualHeight;
            // Nothing is drawn before layout. PageNavPill_SizeChanged calls this again once the
            // size is known.
            if (w <= 0 || h <= 0) return;
            // The corner radius is capped at half the height, so a pill-shaped border still gives
            // valid arcs.
            double r = Math.Min(PageNavPill.CornerRadius.TopLeft, h / 2);
            double sw = OcrOutlinePath.StrokeThickness;
            double b = PageNavPill.BorderThickness.Left / 2; // 内边框画在元素内侧，轮廓贴它走，厚度由轮廓笔宽覆盖
            double left = b, top = b, right = w - b, bottom = h - b;
            double rr = Math.Max(0, r - b);
            // The path starts and ends at the top centre and runs clockwise, so progress grows
            // from the top middle of the pill.
            var fig = new System.Windows.Media.PathFigure { StartPoint = new Point((left + right) / 2, top), IsClosed = false };
            var size = new Size(rr, rr);
            fig.Segments.Add(new System.Windows.Media.LineSegment(new Point(right - rr, top), true));
            fig.Segments.Add(new System.Windows.Media.ArcSegment(new Point(right, top + rr), size, 0, false, System.Windows.Media.SweepDirection.Clockwise, true));
            fig.Segments.Add(new System.Windows.Media.LineSegment(new Point(right, bottom - rr), true));
            fig.Segments.Add(new System.Windows.Media.ArcSegment(new Point(right - rr, bottom), size, 0, false, System.Windows.Media.SweepDirection.Clockwise, true));
            fig.Segments.Add(new System.Windows.Media.LineSegment(new Point(left + rr, bottom), true));
            fig.Segments.Add(new System.Windows.Media.ArcSegment(new Point(left, bottom - rr), size, 0, false, System.Windows.Media.SweepDirection.Clockwise, true));
            fig.Segments.Add(new System.Windows.Media.LineSegment(new Point(left, top + rr), true));
            fig.Segments.Add(new System.Windows.Media.ArcSegment(new Point(left + rr, top), size, 0, false, System.Windows.Media.SweepDirection.Clockwise, true));
            fig.Segments.Add(new System.Windows.Media.LineSegment(new Point((left + right) / 2, top), true));
            var geo = new System.Windows.Media.PathGeometry();
            geo.Figures.Add(fig);
            OcrOutlinePath.Data = geo;
            OcrOutlinePath.Width = w;
            OcrOutlinePath.Height = h;

            // The perimeter is the straight edges plus four quarter arcs, that is one full circle
            // of radius rr. It must match the figure below for the fraction to line up.
            double perimeter = 2 * (right - left - 2 * rr) + 2 * (bottom - top - 2 * rr) + 2 * Math.PI * rr;
            // At 0.9999 or more the dash pattern is removed, so a full ring is drawn without a
            // seam where the two ends meet.
            if (_ocrOutlineFraction >= 0.9999)
            {
                OcrOutlinePath.StrokeDashArray = null; // 100% 不裁剪
                return;
            }
            // The dash lengths are in multiples of the stroke width, so the arc length is divided
            // by sw. The first dash is the finished part of the ring. The gap is longer than the
            // whole path, so only one dash is ever drawn.
            double seen = perimeter * _ocrOutlineFraction / sw; // 按笔宽归一的已识别弧长（裁剪边稍偏，可接受）
            // Together, the −1 on the dash and the −0.5 offset keep the flat caps at the cut from
            // running past the progress point. The small skew is allowed.
            OcrOutlinePath.StrokeDashArray = new System.Windows.Media.DoubleCollection { Math.Max(0, seen - 1), perimeter / sw + 2 };
            OcrOutlinePath.StrokeDashOffset = -0.5;
        }

#if REPEAT // UpdatePageNavToolTip(): built from MainWindow.OcrTranslateSearch.cs (it tells waiting for idle)
        private void UpdatePageNavToolTip()
        {
            string ocrLine = _ocrOutlineState switch
            {
                OcrOutlineState.Running => Localization.Loc.F("正在识别文字 {0}/{1} · {2}", _ocrProgressDone, _ocrProgressTotal,
                    IsOcrFast ? Localization.Loc.T("快速模式") : Localization.Loc.T("高精度模式")),
                OcrOutlineState.Paused =>
                    // 「已暂停」= 用户点的暂停；「已暂缓」= 快速识别完成后高精度识别待继续
                    _ocrManager?.IsPaused == true
                        ? Localization.Loc.F("文字识别已暂停 {0}/{1}", _ocrProgressDone, _ocrProgressTotal)
                        : Localization.Loc.F("快速识别已完成，高精度识别已暂缓 {0}/{1}（切到高精度模式继续）", _ocrProgressDone, _ocrProgressTotal),
                _ => "",
            };
            PageNavPill.ToolTip = string.IsNullOrEmpty(ocrLine) ? _currentPdfPath : _currentPdfPath + "\n" + ocrLine;
        }
#endif

        // ===== 页码框右键菜单：快速 / 高精度 / 暂停识别 =====

        /// <summary>当前是快速模式或处于快速识别阶段。</summary>
        private bool IsOcrFast => _ocrManager != null && (_ocrManager.FastMode || _ocrManager.IsFastPhase);

        /// <summary>识别不在活跃状态（暂停或暂缓）。</summary>
#if REPEAT // IsOcrIdle: built from MainWindow.OcrTranslateSearch.cs (it counts waiting for idle)
        private bool IsOcrIdle => _ocrManager != null && (_ocrManager.IsPaused || (_ocrManager.FastMode && !_ocrManager.IsFastPhase));
#endif

        private void PageNavPillHost_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The event is marked handled even when no menu opens, so a right-click on the page
            // number never reaches the controls underneath.
            e.Handled = true;
            if (_ocrManager == null || _ocrOutlineState == OcrOutlineState.None) return;
            OcrMenu.PlacementTarget = PageNavPill;
            OcrMenu.IsOpen = true;
        }

#if REPEAT // OcrMenu_Opened(object,RoutedEventArgs): built from MainWindow.OcrTranslateSearch.cs (it tells waiting for idle)
        private void OcrMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (_ocrManager is { } mgr)
            {
                OcrFastStatusItem.Header = mgr.FastCompleted
                    ? Localization.Loc.T("✓ 快速识别 已完成")
                    : Localization.Loc.F("✗ 快速识别 {0}/{1}", mgr.FastDone, mgr.FastTotal);
                string accState = mgr.IsPaused
                    ? Localization.Loc.F("{0}/{1} 已暂停", mgr.AccurateDone, mgr.AccurateTotal)
                    : mgr.FastMode
                        ? Localization.Loc.F("{0}/{1} 已暂缓", mgr.AccurateDone, mgr.AccurateTotal)
                        : $"{mgr.AccurateDone}/{mgr.AccurateTotal}";
                OcrAccurateStatusItem.Header = mgr.IsAccurateComplete
                    ? Localization.Loc.T("✓ 高精度识别 已完成")
                    : "✗ " + Localization.Loc.T("高精度识别 ") + accState;
            }
            bool fast = _ocrManager?.FastMode ?? false;
            OcrFastMenuItem.IsChecked = fast;
            OcrAccurateMenuItem.IsChecked = !fast;
            OcrPauseMenuItem.Header = _ocrManager?.IsPaused == true ? Localization.Loc.T("继续识别") : Localization.Loc.T("暂停识别");
            // 版面模型未安装时才显示入口
            var layoutVisibility = Models.ModelCatalog.Layout.IsInstalled ? Visibility.Collapsed : Visibility.Visible;
            OcrLayoutSeparator.Visibility = layoutVisibility;
            OcrLayoutMenuItem.Visibility = layoutVisibility;
        }
#endif

        private void OcrFastMode_Click(object sender, RoutedEventArgs e) => SetOcrFastMode(true);
        private void OcrAccurateMode_Click(object sender, RoutedEventArgs e) => SetOcrFastMode(false);

        private void SetOcrFastMode(bool fast)
        {
            if (_ocrManager == null) return;
            // The mode is applied to the running manager and saved to settings, so the next
            // session starts in the same mode.
            _ocrManager.FastMode = fast;
            _settings.OcrFastMode = fast;
            _settings.Save();
            if (_ocrOutlineState != OcrOutlineState.None)
                SetOcrOutline(IsOcrIdle ? OcrOutlineState.Paused : OcrOutlineState.Running, _ocrOutlineFraction);
            UpdatePageNavToolTip();
        }

        private void OcrPause_Click(object sender, RoutedEventArgs e)
        {
            if (_ocrManager == null) return;
            if (_ocrManager.IsPaused) _ocrManager.Resume(); else _ocrManager.Pause();
            SetOcrOutline(IsOcrIdle ? OcrOutlineState.Paused : OcrOutlineState.Running, _ocrOutlineFraction);
            UpdatePageNavToolTip();
        }

        private void OcrManager_Completed()
        {
            Dispatcher.InvokeAsync(() =>
            {
                SetOcrOutline(OcrOutlineState.None, 0);
                UpdatePageNavToolTip();
                if (_learningPanelInited) LearningPanel.RefreshChangeState();
                // A search that ran while recognition was incomplete is run again once recognition
                // finishes, so pages recognised later are included. The flag is cleared first, so
                // this happens only once.
                if (_searchOcrIncomplete && !string.IsNullOrEmpty(_searchQuery))
                {
                    _searchOcrIncomplete = false;
                    WriteLog("[搜索] OCR 完成，自动重新搜索以补全结果");
                    StartSearch(_searchQuery, true);
                }
            });
        }

        // ===== 翻译 =====

        private void TranslateToggle_Click(object sender, RoutedEventArgs e)
        {
            // The click has already flipped IsChecked; it is set back so a refused turn-on leaves
            // the button unlit, and set again below once the state really changes.
            SetToolbarToggleLit(TranslateToggleButton, _isTranslationOn);
            if (_pdfDocument == null) return;
            if (!_isTranslationOn)
            {
                if (BlockIfProtected()) return;
                // 离线引擎需要英译中模型；大模型 API 翻译不需要模型
                if (_settings.TranslationUseLlm)
                {
                    if (!Licensing.Entitlements.Require("ai_byok", this)) return;
                    // 未配置则先打开大模型 API 设置
                    if (!IsLlmConfigured() && !ShowLlmSettingsDialog(returnToTask: true)) return;
                }
                else if (!Models.ModelDownloadWindow.Ensure(this, Models.ModelCatalog.Translation,
                    Localization.Loc.T("离线翻译需要英译中模型。"),
                    Localization.Loc.T("也可以右键翻译按钮切换为「大模型 API 翻译」，无需下载模型。"))) return;
                _isTranslationOn = true;
                SetToolbarToggleLit(TranslateToggleButton, true);
                // Translation starts only once per document. Turning it off just hides the
                // translated layer and does not stop the work.
                if (!_translationStartedForThisDoc) StartTranslationForCurrentDocument();
            }
            else
            {
                _isTranslationOn = false;
                SetToolbarToggleLit(TranslateToggleButton, false);
            }
            UpdateAllTranslationCanvases();
        }

        private void StartTranslationForCurrentDocument()
        {
            if (_pdfDocument == null || IsProtectedDocument) return;
            // The manager and its event handlers are created once and reused. Creating it on every
            // start would attach the handlers again and repeat each event.
            if (_translationManager == null)
            {
                _translationManager = new TranslationManager();
                _translationManager.ProgressChanged += TranslationManager_ProgressChanged;
                _translationManager.PageCompleted += TranslationManager_PageCompleted;
                _translationManager.Completed += TranslationManager_Completed;
                _translationManager.EngineFailed += message => Dispatcher.InvokeAsync(() =>
                {
                    TranslationProgressPanel.Visibility = Visibility.Collapsed;
                    ThemedMessageBox.Show(this, message, Localization.Loc.T("离线翻译"), MessageBoxButton.OK, MessageBoxImage.Warning);
                });
                _translationManager.PageFailed += message => Dispatcher.InvokeAsync(() =>
                {
                    // Only the first page failure per run shows a toast.
                    // StartTranslationForCurrentDocument resets the flag, and nothing is shown
                    // while translation is switched off.
                    if (_translationFailureShown || !_isTranslationOn) return;
                    _translationFailureShown = true;
                    Toast.Show(
                        Localization.Loc.F("有页面没翻译成功，还显示原文：{0}", message),
                        ToastKind.Warning, Localization.Loc.T("重试"),
                        UpdateAllTranslationCanvases, 10000);
                });
            }
            _translationFailureShown = false;
            _translationStartedForThisDoc = true;
            // ResolveLlm can return nothing. Empty strings are passed in that case, and
            // DisableThinking defaults to true.
            var llm = _settings.ResolveLlm("translation");
            _translationManager.ConfigureLlm(
                _settings.TranslationUseLlm,
                llm?.BaseUrl ?? "",
                llm?.ApiKey ?? "",
                llm?.Model ?? "",
                llm?.DisableThinking ?? true,
                TranslationLanguages.Resolve(_settings.TranslateTo));
            _translationManager.Start(_pdfDocument, _currentFileHash,
                () => Math.Max(0, _cachedPageIndex),
                idx => _ocrManager?.GetPage(idx));
        }

        /// <summary>是否有有效的翻译用 LLM 配置。</summary>
        private bool IsLlmConfigured() =>
            _settings.ResolveLlm(_settings.TranslationUseLlm ? "translation" : "").HasValue;

        /// <summary>打开大模型 API 设置。保存=true。</summary>
#if REPEAT // ShowLlmSettingsDialog(bool): built from MainWindow.OcrTranslateSearch.cs (it adds openOnRouting)
        private bool ShowLlmSettingsDialog(bool returnToTask = false)
        {
            var dlg = new LlmSettingsWindow(_settings) { Owner = this, ReturnToTask = returnToTask };
            dlg.ShowDialog();
            AskComposer.RefreshModel();
            return dlg.ConfigSaved;
        }
#endif

        private void TranslationEngineMenu_Opened(object sender, RoutedEventArgs e)
        {
            TranslationEngineLocalMenuItem.IsChecked = !_settings.TranslationUseLlm;
            TranslationEngineLlmMenuItem.IsChecked = _settings.TranslationUseLlm;
            // 翻译已开启并已开始时才能重新翻译
            bool canRetranslate = _isTranslationOn && _translationStartedForThisDoc
                                  && _pdfDocument != null && _translationManager != null;
            RetranslatePageMenuItem.IsEnabled = canRetranslate;
            RetranslateDocumentMenuItem.IsEnabled = canRetranslate;
        }

        /// <summary>重新获取当前页译文（丢弃该页已译结果）。</summary>
        private void RetranslatePage_Click(object sender, RoutedEventArgs e)
        {
            if (_translationManager == null || _pdfDocument == null) return;
            int page = Math.Max(0, _cachedPageIndex);
            Logger.Log($"[翻译] 重新翻译第 {page + 1} 页");
            _translationManager.ForgetPage(page);
            UpdateAllTranslationCanvases();
        }

        /// <summary>重新翻译整个文件：丢弃当前文件的译文并重新开始。</summary>
        private void RetranslateDocument_Click(object sender, RoutedEventArgs e)
        {
            if (_translationManager == null || _pdfDocument == null) return;
            Logger.Log("[翻译] 重新翻译整个文件");
            // The stored translations are dropped before the restart, so every page is translated
            // again instead of being served from before.
            _translationManager.ForgetDocument();
            StartTranslationForCurrentDocument();
            UpdateAllTranslationCanvases();
        }

        private void TranslationEngineLocal_Click(object sender, RoutedEventArgs e) => SetTranslationEngine(false);
        private void TranslationEngineLlm_Click(object sender, RoutedEventArgs e)
        {
            if (!Licensing.Entitlements.Require("ai_byok", this)
                || (!IsLlmConfigured() && !ShowLlmSettingsDialog(returnToTask: true)))
            {
                // If the licence check fails or the settings dialog is cancelled, the menu check
                // is cleared again, so the menu does not show the language-model engine as
                // selected.
                TranslationEngineLlmMenuItem.IsChecked = false;
                return;
            }
            SetTranslationEngine(true);
        }

        /// <summary>选定引擎并重译当前文件。</summary>
        private void SetTranslationEngine(bool useLlm)
        {
            // Choosing the engine that is already in use does nothing. This avoids restarting and
            // redoing the document's translation.
            if (_settings.TranslationUseLlm == useLlm) return;
            _settings.TranslationUseLlm = useLlm;
            _settings.Save();
            if (_translationStartedForThisDoc && _pdfDocument != null)
            {
                StartTranslationForCurrentDocument(); // 以新引擎重新开始
                UpdateAllTranslationCanvases();
            }
        }

        private void LlmApiSettings_Click(object sender, RoutedEventArgs e)
        {
            if (ShowLlmSettingsDialog() && _settings.TranslationUseLlm && _translationStartedForThisDoc
                && _pdfDocument != null)
            {
                StartTranslationForCurrentDocument(); // 配置变更后按新配置重新开始
                UpdateAllTranslationCanvases();
            }
        }

        private void TranslationManager_ProgressChanged(int done, int total)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // The progress panel is hidden both when there is no total and when all pages are
                // done.
                if (total <= 0 || done >= total)
                {
                    TranslationProgressPanel.Visibility = Visibility.Collapsed;
                    return;
                }
                TranslationProgressPanel.Visibility = Visibility.Visible;
                TranslationProgressText.Text = Localization.Loc.F("正在翻译 {0}/{1}", done, total);
                TranslationProgressBar.Value = done * 100.0 / total;
            });
        }
    }
}
