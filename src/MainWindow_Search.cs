using PdfAnnotator.Reading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>
    /// MainWindow 的搜索功能（页内匹配、结果导航、高亮）与笔/触摸输入处理。
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 搜索收尾
        private void FinishSearchRun(CancellationTokenSource cts, bool capped, int scannedPages, bool isOcrRerun, (int PageIndex, int MatchStart)? keepPosition, int previousCount)
        {
            // Drop results from a superseded run: a newer search has replaced _searchCts, or this
            // run was cancelled. Without this, an old query's counts and jump would overwrite the
            // current one.
            if (!ReferenceEquals(cts, _searchCts) || cts.IsCancellationRequested) return;
            _searchCapped = capped;
            string? warn = null;
            if (isOcrRerun)
            {
                warn = _searchMatches.Count > previousCount
                    ? Loc.F("OCR 完成，已补全结果（{0} → {1} 处）", previousCount, _searchMatches.Count)
                    : Loc.T("OCR 完成，结果无变化");
                int keep = -1;
                if (keepPosition.HasValue)
                {
                    // After an OCR rerun, keep the user on the same hit (same page and start).
                    // Otherwise use the first hit on that page or a later one. If neither exists,
                    // _searchCurrentIndex is left unchanged.
                    keep = _searchMatches.FindIndex(m => m.PageIndex == keepPosition.Value.PageIndex && m.MatchStart == keepPosition.Value.MatchStart);
                    if (keep < 0)
                        keep = _searchMatches.FindIndex(m => m.PageIndex >= keepPosition.Value.PageIndex);
                }
                if (keep >= 0)
                {
                    _searchCurrentIndex = keep;
                    SearchResultsPanel.SyncCurrent(keep);
                    RedrawSearchLayers(new[] { _searchMatches[keep].PageIndex });
                }
            }
            else if (!_searchJumped && _searchMatches.Count > 0)
            {
                // Set before jumping so only the first finished non-OCR run moves the view. Later
                // runs leave the user's position alone.
                _searchJumped = true;
                GoToSearchMatch(0);
            }
            // The OCR progress hint is shown only on the normal run. The rerun already reports its
            // own result.
            if (_searchOcrIncomplete && !isOcrRerun)
            {
                string hint = Loc.F("正在识别扫描件文字（{0}/{1}），完成后将自动更新结果", _ocrProgressDone, _ocrProgressTotal);
                warn = warn == null ? hint : warn + "\n" + hint;
            }
            SearchResultsPanel.FinishSearch(_searchMatches.Count, scannedPages, capped, warn);
            Logger.Log($"[搜索] 完成: 关键词 {_searchQuery.Length} 字, {_searchMatches.Count} 处, 扫描 {scannedPages} 页, 截断={capped}, OCR重搜={isOcrRerun}");
        }

        #endregion

        #region 页内匹配
        private static bool FindMatchesInPage(int pageIndex, List<TextCharacter> chars,
            string query, List<SearchMatch> matches, int maxToAdd)
        {
            if (maxToAdd <= 0) return false;
            // Each TextCharacter adds exactly one char, so text[i] and chars[i] stay aligned. The
            // rectangle and joint lookups by index depend on this.
            var raw = new StringBuilder(chars.Count);
            foreach (var fc in chars) raw.Append(fc.Character);
            string text = raw.ToString();
            int start = 0;
            // The first test keeps IndexOf from starting past the last position where the query
            // can still fit. start++ below allows overlapping hits: "aa" in "aaa" matches at 0 and
            // at 1.
            while (start <= text.Length - query.Length &&
                   (start = text.IndexOf(query, start, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                // maxToAdd caps the whole shared list, not this page. The check runs before
                // adding, so false means another hit was found but not stored. A page whose hits
                // exactly fill the cap still returns true.
                if (matches.Count >= maxToAdd) return false;
                var m = new SearchMatch { PageIndex = pageIndex, MatchStart = start };
                // 逐字符合并命中区域：跨行/跨文本项各生成一块（同一行内按文本顺序排列）
                Rect? cur = null;
                double curMid = double.MinValue;
                for (int i = start; i < start + query.Length; i++)
                {
                    Rect b = chars[i].Bounds;
                    double mid = b.Top + b.Height / 2;
                    // A new block starts when a char's vertical midpoint is more than 5 units from
                    // the first char of the current block. curMid is not moved on union, so a
                    // slowly drifting baseline still splits.
                    if (cur == null || Math.Abs(mid - curMid) > 5)
                    {
                        if (cur != null) m.PdfRects.Add(cur.Value);
                        cur = b;
                        curMid = mid;
                    }
                    else
                    {
                        cur = Rect.Union(cur.Value, b);
                    }
                }
                if (cur != null) m.PdfRects.Add(cur.Value);
                int ps = Math.Max(0, start - 30);
                int pe = Math.Min(text.Length, start + query.Length + 40);
                m.Prefix = (ps > 0 ? "…" : "") + CleanSnippet(text, chars, ps, start) + LineJoint(chars, start);
                m.Hit = text.Substring(start, query.Length);
                m.Suffix = LineJoint(chars, start + query.Length) + CleanSnippet(text, chars, start + query.Length, pe) + (pe < text.Length ? "…" : "");
                matches.Add(m);
                start++;
            }
            return true;
        }

        /// <summary>跨行命中的「接合符」：换到另一行或明显左移回退时才插入空格。
        /// 正常的行内字距不会触发，避免拉丁字母粘连被误拆。</summary>
        private static string LineJoint(List<TextCharacter> chars, int i)
        {
            if (i <= 0 || i >= chars.Count) return string.Empty;
            char p = chars[i - 1].Character, c = chars[i].Character;
            if (char.IsWhiteSpace(p) || char.IsWhiteSpace(c)) return string.Empty;
            if (IsCjkChar(p) || IsCjkChar(c)) return string.Empty; // CJK 原文本身就没有空格
            Rect pb = chars[i - 1].Bounds, cb = chars[i].Bounds;
            // Height is floored at 1 so zero-height glyphs still get a nonzero tolerance.
            double h = Math.Max(1, Math.Max(pb.Height, cb.Height));
            // Same line means the midpoints differ by at most 0.6 of the taller height. With h=10
            // and midpoints 5 and 12, the difference is 7 > 6, so a space is inserted.
            bool sameLine = Math.Abs(pb.Top + pb.Height / 2 - (cb.Top + cb.Height / 2)) <= h * 0.6;
            // On the same line, a char starting more than one height left of the previous one is
            // taken as a wrap back and still gets a space.
            if (sameLine && cb.Left >= pb.Left - h) return string.Empty; // 正常行内间距
            return " ";
        }

        private static bool IsCjkChar(char c) =>
            (c >= '\u2e80' && c <= '\u9fff') || (c >= '\uf900' && c <= '\ufaff') || (c >= '\uff00' && c <= '\uffef');

        /// <summary>把 [start,end) 范围渲染为单行摘要：换行口插空格（不丢词），连续空白折叠。</summary>
        private static string CleanSnippet(string text, List<TextCharacter> chars, int start, int end)
        {
            if (end <= start) return string.Empty;
            var sb = new StringBuilder(end - start);
            bool spaceDone = false;
            for (int i = start; i < end; i++)
            {
                if (i > start && !spaceDone && LineJoint(chars, i).Length > 0) { sb.Append(' '); spaceDone = true; }
                char c = text[i];
                if (char.IsWhiteSpace(c)) { if (!spaceDone) sb.Append(' '); spaceDone = true; }
                else { sb.Append(c); spaceDone = false; }
            }
            return sb.ToString();
        }
        #endregion

        #region 搜索结果导航 / 高亮

        private void NavigateSearch(int direction)
        {
            if (_searchMatches.Count == 0) return;
            // Double modulo wraps both ways. With 5 matches and current 0, direction -1 gives
            // (-1%5+5)%5 = 4. With current -1, direction +1 gives 0.
            int idx = ((_searchCurrentIndex + direction) % _searchMatches.Count + _searchMatches.Count) % _searchMatches.Count;
            GoToSearchMatch(idx);
        }

        /// <summary>跳到第 index 条匹配：滚到命中正文，重绘旧/新两页。</summary>
        private void GoToSearchMatch(int index)
        {
            if (index < 0 || index >= _searchMatches.Count) return;
            // prev is -1 when no match was current. Redrawing both pages removes the old current
            // highlight. The HashSet merges them when they are the same page.
            int prev = (_searchCurrentIndex >= 0 && _searchCurrentIndex < _searchMatches.Count)
                ? _searchMatches[_searchCurrentIndex].PageIndex : -1;
            _searchCurrentIndex = index;
            var match = _searchMatches[index];
            ScrollToSearchMatch(match);
            RedrawSearchLayers(new[] { prev, match.PageIndex });
            SearchResultsPanel?.SyncCurrent(index);
        }

        private void ScrollToSearchMatch(SearchMatch match)
        {
            if (MainScrollViewer == null || match.PageIndex < 0 || match.PageIndex >= _pages.Count) return;
            double frac = 0;
            var page = _pages[match.PageIndex];
            if (match.PdfRects.Count > 0 && page.PageHeight > 0 && PageGeometry.PdfToDisplayScale(page) > 0)
            {
                double uy = PageGeometry.PdfRectToDisplay(page, match.PdfRects[0]).Top;
                // 命中行顶端定位在视口 1/3 处：既能看到上下文，又不会被滚出
                double target = MainScrollViewer.ViewportHeight / 3;
                // frac is the share of the page height to scroll past. With uy=600, viewport 900
                // (target 300) and page height 1200, frac = 0.25. It is clamped to [0, 0.99]. With
                // no rects it stays 0, the page top.
                frac = (uy - target) / page.PageHeight;
                frac = Math.Max(0, Math.Min(0.99, frac));
            }
            ScrollToPageWithOffset(match.PageIndex, frac);
        }

        private void SearchHighlightLayer_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Canvas canvas) return;
            _searchLayers.Add(canvas);
            RedrawSearchLayer(canvas);
        }

        private void SearchHighlightLayer_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is Canvas canvas) _searchLayers.Remove(canvas);
        }

        private void SearchHighlightLayer_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A layer can be rebound to another page without being unloaded, so it is redrawn for
            // the new binding.
            if (sender is Canvas canvas) RedrawSearchLayer(canvas);
        }

        private void RedrawSearchLayers(IEnumerable<int>? pages)
        {
            // null means redraw every registered layer.
            var pageSet = pages == null ? null : new HashSet<int>(pages);
            foreach (var canvas in _searchLayers)
            {
                if (pageSet == null || pageSet.Contains(SearchLayerPageIndex(canvas)))
                    RedrawSearchLayer(canvas);
            }
        }

        private int SearchLayerPageIndex(Canvas canvas)
        {
            if (canvas.DataContext is not PdfPageViewModel vm) return -1;
            // Fast path: PageNumber is used as an index only if that slot holds this very view
            // model. Otherwise fall back to a linear search, which gives -1 when the page is gone.
            if (vm.PageNumber >= 0 && vm.PageNumber < _pages.Count && ReferenceEquals(_pages[vm.PageNumber], vm))
                return vm.PageNumber;
            return _pages.IndexOf(vm);
        }

        private void RedrawSearchLayer(Canvas canvas)
        {
            // Cleared even when the page has no matches, so highlights left from an earlier query
            // or page binding disappear.
            canvas.Children.Clear();
            int pageIndex = SearchLayerPageIndex(canvas);
            if (pageIndex >= 0 && _searchMatchesByPage.ContainsKey(pageIndex))
                DrawSearchHighlights(canvas, pageIndex);
        }

        /// <summary>按页索引找该页的 TextSelectionLayer。</summary>
        private Canvas? FindTextSelectionCanvasForPage(int pageIndex)
            => FindPageCanvas(pageIndex, "TextSelectionLayer");

        /// <summary>按名字在某页容器里找一个 Canvas。失败返回 null。</summary>
        private Canvas? FindPageCanvas(int pageIndex, string name)
        {
            if (pageIndex < 0 || pageIndex >= _pages.Count) return null;
            var cont = PagesContainer.ItemContainerGenerator.ContainerFromIndex(pageIndex) as FrameworkElement;
            if (cont == null) return null;
            return FindVisualChild<Canvas>(cont, name);
        }

        /// <summary>旋转时清掉文字选区状态及其附属按钮。</summary>
        private void ClearTextSelectionStateForRotation(PdfPageViewModel vm)
        {
            ClearTextSelection();
            HideTableCopyButton();
            HideAiExplainButton(false);
        }

        /// <summary>
        /// 在单页高亮层上画搜索命中：支持 Multiply 时用该页渲染图按命中区域取纹理再染色，
        /// 否则画半透明色块。
        /// </summary>
        private void DrawSearchHighlights(Canvas canvas, int pageIndex)
        {
            var vm = _pages[pageIndex];
            if (PageGeometry.PdfToDisplayScale(vm) <= 0) return; // PDF 角度/尺寸未解析出来，跳过

            var matchBrush = (SolidColorBrush)FindResource("SearchMatchColor");
            var currentBrush = (SolidColorBrush)FindResource("SearchCurrentColor");
            bool useMultiply = MultiplyTintEffect.IsAvailable;

            // Floored at 1 to avoid dividing by zero in the relative Viewbox below. For example,
            // display.Left 100 on a 500-wide page gives 0.2.
            double pageW = Math.Max(1, vm.PageWidth);
            double pageH = Math.Max(1, vm.PageHeight);

            var indices = _searchMatchesByPage[pageIndex];
            foreach (int idx in indices)
            {
                var match = _searchMatches[idx];
                bool isCurrent = idx == _searchCurrentIndex;
                var color = isCurrent ? currentBrush.Color : matchBrush.Color;

                foreach (var pdfRect in match.PdfRects)
                {
                    Rect display = PageGeometry.PdfRectToDisplay(vm, pdfRect);
                    // Grows the box by 1 on each side, 2 wider and 2 taller overall, so the tint
                    // covers glyph edges.
                    display.Inflate(1, 1);

                    var hl = new Rectangle
                    {
                        Width = Math.Max(1, display.Width),
                        Height = Math.Max(1, display.Height),
                        IsHitTestVisible = false
                    };

                    if (useMultiply)
                    {
                        // 纹理 = 该页渲染图切出命中矩形，再用 Multiply 按色调着色。
                        var textureBrush = new ImageBrush
                        {
                            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                            Viewbox = new Rect(display.Left / pageW, display.Top / pageH, display.Width / pageW, display.Height / pageH),
                            Stretch = Stretch.Fill
                        };
                        // 绑定 PageImage，页面重新渲染后纹理随之更新。
                        BindingOperations.SetBinding(textureBrush, ImageBrush.ImageSourceProperty, new System.Windows.Data.Binding(nameof(PdfPageViewModel.PageImage)) { Source = vm });
                        hl.Fill = textureBrush;
                        hl.Effect = new MultiplyTintEffect { Tint = color };
                    }
                    else
                    {
                        // Alpha 110 of 255 is about 43% opacity, so the text stays readable under
                        // the fallback block.
                        hl.Fill = new SolidColorBrush(Color.FromArgb(110, color.R, color.G, color.B));
                    }

                    Canvas.SetLeft(hl, display.Left);
                    Canvas.SetTop(hl, display.Top);
                    // The current match draws above the others where blocks overlap.
                    Panel.SetZIndex(hl, isCurrent ? 1 : 0);
                    canvas.Children.Add(hl);

                    // 首次出现当前命中才播淡入，避免拖动滚动条/刷新时反复闪烁。
                    if (isCurrent && _searchPulsedIndex != idx)
                        hl.BeginAnimation(UIElement.OpacityProperty,
                            new System.Windows.Media.Animation.DoubleAnimation(0.2, 1, DesignTokens.MotionSlow) { EasingFunction = DesignTokens.EaseOut });
                }

                // Recorded after all rects of the current match are drawn, so every block of a
                // multi-line hit fades in on first display. Later redraws of the same index skip
                // the animation.
                if (isCurrent) _searchPulsedIndex = idx;
            }
        }

        /// <summary>搜索关键词为空 / 关闭搜索栏时清掉所有页的高亮。</summary>
        private void ClearSearchHighlights()
        {
            // Only the per-page index is cleared. _searchMatches stays, but RedrawSearchLayer
            // draws nothing without a page entry.
            _searchMatchesByPage.Clear();
            foreach (var canvas in _searchLayers) canvas.Children.Clear();
        }
        #endregion

        private void InkCanvas_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking this handled stops the enclosing ScrollViewer from scrolling the canvas into
            // view when it is clicked or focused.
            e.Handled = true;
        }

        private void InkCanvas_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            // 记录进入手写笔模式之前的鼠标位置快照，供抬起时恢复。
            var savedBefore = _lastMouseScreenPosition;
            // The snapshot and previous flag are taken before the flag is set. Only the first
            // contact of a pen/touch session saves the mouse position, so later contacts don't
            // overwrite it.
            bool wasActiveBefore = _isStylusOrTouchActive;
            _isStylusOrTouchActive = true;

            HideAllOptionPanels();

            // 根据当前笔设备判断临时覆盖模式。
            var stylus = e.StylusDevice;
            var ink = sender as InkCanvas;
            var newOverride = PenOverrideFor(stylus);
            // The override is applied before the mode check so it takes effect even when this
            // handler returns early.
            if (newOverride != _penOverride) SetPenOverride(newOverride);

            // In move or text-selection mode with no pen override, the contact is left to those
            // modes. The flag is restored so this contact doesn't open a session.
            if (ink == null || ((_isMoveMode || _isTextSelectionMode) && newOverride == PenOverride.None))
            {
                _isStylusOrTouchActive = wasActiveBefore;
                return;
            }

            // 调试日志：手写笔触碰屏幕时的位置
            var touchPt = e.GetPosition(ink);
            var windowPt = e.GetPosition(this);
            var screenPt = PointToScreen(windowPt);

            var logMsg = $"[手写笔按下] 手写笔位置 - Canvas: ({touchPt.X:F0}, {touchPt.Y:F0}), Screen: ({screenPt.X:F0}, {screenPt.Y:F0})";
            Logger.Verbose(logMsg);

            if (!wasActiveBefore && savedBefore is Point lastMousePos)
            {
                var clearPoint = System.Windows.Forms.Cursor.Position;
                var distance = Math.Sqrt(Math.Pow(lastMousePos.X - screenPt.X, 2) + Math.Pow(lastMousePos.Y - screenPt.Y, 2));

                // A nearby snapshot is only logged. It is still saved below.
                if (distance < 100)  // 如果快照位置离手写笔当前位置太近
                {
                    Logger.Verbose($"[手写笔按下] ⚠️ 警告：快照位置 ({lastMousePos.X:F0}, {lastMousePos.Y:F0}) 与手写笔位置 ({screenPt.X:F0}, {screenPt.Y:F0}) 过近 ({distance:F0}px)");
                }

                _savedMousePositionBeforeStylus = lastMousePos;
                Logger.Verbose($"[手写笔按下] ✓ 保存鼠标快照: ({(int)lastMousePos.X}, {(int)lastMousePos.Y})");
                Logger.Verbose($"[手写笔按下] 当前系统鼠标位置（可能已被移动）: ({clearPoint.X}, {clearPoint.Y})");
                Logger.Verbose($"[手写笔按下] 快照与手写笔距离: {distance:F0}px");

                double offsetX = Math.Abs(clearPoint.X - lastMousePos.X);
                double offsetY = Math.Abs(clearPoint.Y - lastMousePos.Y);
                if (offsetX > 10 || offsetY > 10)
                {
                    Logger.Verbose($"[手写笔按下] 检测到鼠标被移动了 ({offsetX}, {offsetY}) 像素");
                }
            }
            else if (!wasActiveBefore)
            {
                var currentClear = System.Windows.Forms.Cursor.Position;
                Logger.Verbose($"[手写笔按下] 警告：没有记录的鼠标位置，当前系统位置: ({currentClear.X}, {currentClear.Y})");
            }

            // 只在手写笔设备时进入书写流程
            if (e.StylusDevice.TabletDevice.Type == TabletDeviceType.Stylus)
            {
                // 确保只有当前 InkCanvas 在绘制
                if (_currentDrawingCanvas != null && _currentDrawingCanvas != ink)
                {
                    // Disable the previous canvas so only one page takes strokes.
                    _currentDrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                }

                // 写入前推入撤销快照
                if (ink.DataContext is PdfPageViewModel vm) PushUndoSnapshot(vm);

                _isDrawing = true;
                _currentDrawingCanvas = ink;

                // Erasing applies either from the eraser mode or from the pen's own eraser
                // override.
                bool jitEraser = _isEraserMode || newOverride == PenOverride.Erase;

                // 笔覆盖为墨迹时重新应用笔法
                if (newOverride == PenOverride.Ink) ApplyPenAttributes(ink);

                // 图形模式会拦截绘制并自绘添加形状
                if (newOverride == PenOverride.None && IsShapeDragMode() && !jitEraser)
                {
                    _shapeStartPoint = e.GetPosition(ink);
                    _currentShapeStroke = null;
                    // With EditingMode None the InkCanvas collects no stroke. The shape is built
                    // from _shapeStartPoint by other handlers.
                    ink.EditingMode = InkCanvasEditingMode.None;
                    if (_isRectMode && IsStampShape) UpdateShapePreview(ink, _shapeStartPoint.Value);
                }
                else
                {
                    _shapeStartPoint = null;
                    ink.EditingMode = jitEraser ? InkCanvasEditingMode.EraseByStroke : InkCanvasEditingMode.Ink;
                }
            }

            Logger.Verbose("[手写笔按下] 处理完成");
        }

#if REPEAT // InkCanvas_PreviewTouchDown(object,TouchEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void InkCanvas_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            var savedBefore = _lastMouseScreenPosition;
            bool wasActiveBefore = _isStylusOrTouchActive;
            _isStylusOrTouchActive = true;

            var ink = sender as InkCanvas;
            if (ink == null) { _isStylusOrTouchActive = wasActiveBefore; return; }

            // 调试日志：触摸触碰屏幕时的位置
            var touchPt = e.GetTouchPoint(ink).Position;
            var windowPt = e.GetTouchPoint(this).Position;
            var screenPt = PointToScreen(windowPt);

            var logMsg = $"[触摸按下] 触摸位置 - Canvas: ({touchPt.X:F0}, {touchPt.Y:F0}), Screen: ({screenPt.X:F0}, {screenPt.Y:F0})";
            Logger.Verbose(logMsg);

            // 首次进入笔/触摸模式时，保留上一次记录的鼠标位置，以便触摸结束后恢复。
            if (!wasActiveBefore && savedBefore is Point lastMousePos2)
            {
                _savedMousePositionBeforeStylus = lastMousePos2;
                Logger.Verbose($"[触摸按下] ✓ 保存鼠标快照: ({(int)lastMousePos2.X}, {(int)lastMousePos2.Y})");
            }

            // 触摸不写入墨迹
            Logger.Verbose("[触摸按下] 准备设置 EditingMode");
            // Touch never inks. It only opens the session so the mouse can be restored on touch
            // up.
            ink.EditingMode = InkCanvasEditingMode.None;
            Logger.Verbose("[触摸按下] EditingMode 设置完成");
        }
#endif

#if REPEAT // InkCanvas_PreviewTouchUp(object,TouchEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void InkCanvas_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            // 调试日志：显示触摸触碰屏幕时的位置
            if (sender is InkCanvas ink)
            {
                var touchPt = e.GetTouchPoint(ink).Position;
                var windowPt = e.GetTouchPoint(this).Position;
                var screenPt = PointToScreen(windowPt);

                var logMsg = $"[触摸抬起] 触摸位置 - Canvas: ({touchPt.X:F0}, {touchPt.Y:F0}), Screen: ({screenPt.X:F0}, {screenPt.Y:F0})";
                Logger.Verbose(logMsg);
            }

            // 触摸抬起：尝试恢复鼠标到进入时记录的位置（用于触摸屏情景）
            if (_isStylusOrTouchActive && _savedMousePositionBeforeStylus.HasValue)
            {
                // 恢复鼠标位置
                try
                {
                    // The saved point is in screen pixels, and the cast drops fractions.
                    int sx = (int)_savedMousePositionBeforeStylus.Value.X;
                    int sy = (int)_savedMousePositionBeforeStylus.Value.Y;

                    int screenLeft = System.Windows.Forms.SystemInformation.VirtualScreen.Left;
                    int screenTop = System.Windows.Forms.SystemInformation.VirtualScreen.Top;
                    int screenWidth = System.Windows.Forms.SystemInformation.VirtualScreen.Width;
                    int screenHeight = System.Windows.Forms.SystemInformation.VirtualScreen.Height;

                    Logger.Verbose($"[触摸抬起] 虚拟屏幕范围: ({screenLeft}, {screenTop}) - ({screenLeft + screenWidth}, {screenTop + screenHeight})");
                    Logger.Verbose($"[触摸抬起] 尝试恢复鼠标到: ({sx}, {sy})");

                    if (NativeMethods.SetCursorPos(sx, sy))
                    {
                        var actual = System.Windows.Forms.Cursor.Position;
                        Logger.Verbose($"[触摸抬起] 恢复成功，实际位置: ({actual.X}, {actual.Y})");

                        // 验证恢复是否正确（允许微小误差）
                        if (Math.Abs(actual.X - sx) > 5 || Math.Abs(actual.Y - sy) > 5)
                        {
                            Logger.Verbose("[触摸抬起] 警告：实际位置与目标位置偏差较大");
                        }

                        // Record where the cursor actually landed so the next session's snapshot
                        // starts from there.
                        _lastMouseScreenPosition = new Point(actual.X, actual.Y);
                        Logger.Verbose($"[触摸抬起] 已更新 _lastMouseScreenPosition 为: ({actual.X}, {actual.Y})");
                    }
                    else
                    {
                        WriteLog("[触摸抬起] SetCursorPos 返回失败");
                        // If the move fails, fall back to the current cursor position so
                        // _lastMouseScreenPosition is not left stale.
                        var current = System.Windows.Forms.Cursor.Position;
                        _lastMouseScreenPosition = new Point(current.X, current.Y);
                        WriteLog($"[触摸抬起] SetCursorPos失败，使用当前位置: ({current.X}, {current.Y})");
                    }
                }
                catch (Exception ex)
                {
                    WriteLog($"恢复鼠标位置失败: {ex.Message}");
                    try
                    {
                        var current = System.Windows.Forms.Cursor.Position;
                        _lastMouseScreenPosition = new Point(current.X, current.Y);
                        Logger.Verbose($"[触摸抬起] 异常恢复，使用当前位置: ({current.X}, {current.Y})");
                    }
                    catch { }
                }

                // Cleared so the next session takes a fresh snapshot.
                _savedMousePositionBeforeStylus = null;
            }
            else if (_isStylusOrTouchActive)
            {
                // 如果没有保存的位置，使用当前鼠标位置
                try
                {
                    var current = System.Windows.Forms.Cursor.Position;
                    _lastMouseScreenPosition = new Point(current.X, current.Y);
                    Logger.Verbose($"[触摸抬起] 无快照，使用当前鼠标位置: ({current.X}, {current.Y})");
                }
                catch (Exception ex)
                {
                    WriteLog($"[触摸抬起] 读取当前鼠标位置失败: {ex.Message}");
                }
            }

            // Touch up always ends the session, whether or not restoring the cursor worked.
            _isStylusOrTouchActive = false;
        }
#endif
    }
}
