/*
 * Lays the owning ItemsControl's items out in a grid of fixed-size cells, centred horizontally,
 * and scrolls it vertically itself through IScrollInfo. MeasureOverride reads the item count,
 * works out the column count and extent height, and clamps the offset. It then realizes containers
 * for the visible rows plus half a viewport of overscan above and below, and recycles every other
 * container. ArrangeOverride places each realized child at CellRect, which already subtracts the
 * scroll offset. Every scroll command goes through SetVerticalOffset, which clamps the offset and
 * requests a new measure; after a zoom or reflow, the top item recorded at the previous measure
 * decides the restored row.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PdfAnnotator.PageEdit
{
    /// <summary>
    /// 가상화 그리드. 셀은 ItemWidth x ItemHeight 고정, 열 수는
    /// floor(패널 폭 / ItemWidth). 화면에 보이는 행과 오버스캔 행만 실체화한다.
    /// </summary>
    public class PageGridPanel : VirtualizingPanel, IScrollInfo
    {
        /// <summary>
        /// AffectsMeasure makes a width change rerun MeasureOverride, which recomputes the column
        /// count and the realized range.
        /// </summary>
        public static readonly DependencyProperty ItemWidthProperty =
            DependencyProperty.Register(nameof(ItemWidth), typeof(double), typeof(PageGridPanel),
                new FrameworkPropertyMetadata(180.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register(nameof(ItemHeight), typeof(double), typeof(PageGridPanel),
                new FrameworkPropertyMetadata(280.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>한 줄 스크롤에 해당하는 픽셀</summary>
        private const double ScrollLineDelta = 24;
        /// <summary>
        /// One wheel notch scrolls three lines, 72 pixels.
        /// </summary>
        private const double MouseWheelDelta = ScrollLineDelta * 3;

        public double ItemWidth { get => (double)GetValue(ItemWidthProperty); set => SetValue(ItemWidthProperty, value); }
        public double ItemHeight { get => (double)GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }

        /// <summary>
        /// The size used by the last measure, with fallbacks substituted for infinite constraints.
        /// </summary>
        private Size _viewport;
        /// <summary>
        /// Kept within 0 to extent height minus viewport height by SetVerticalOffset and
        /// MeasureOverride.
        /// </summary>
        private double _offsetY;
        private int _count;
        /// <summary>
        /// Never below 1, so the divisions by _columns throughout are safe.
        /// </summary>
        private int _columns = 1;
        private double _extentHeight;
        /// <summary>마지막 측정 시점의 셀 높이·열 수 (줌/리폼 뒤 스크롤 위치 보정용)</summary>
        private double _lastItemHeight;
        /// <summary>
        /// Zero means there is no earlier layout whose top row should be preserved; Reset sets it
        /// back to zero.
        /// </summary>
        private int _lastColumns;

        public int Columns => _columns;

        /// <summary>수평 가운데 정렬을 위해 그리드가 배치되는 왼쪽 x 좌표</summary>
        private double OriginX => Math.Max(0, (_viewport.Width - _columns * ItemWidth) / 2);

        /// <summary>스크롤을 반영한 셀 사각형</summary>
        public Rect CellRect(int index)
        {
            // Items fill rows left to right: with 3 columns, index 7 is row 2, column 1. Y is in
            // viewport coordinates because the offset is subtracted, which is what ArrangeOverride
            // needs.
            int row = index / _columns;
            int col = index % _columns;
            return new Rect(OriginX + col * ItemWidth, row * ItemHeight - _offsetY, ItemWidth, ItemHeight);
        }

        /// <summary>
        /// 드롭 좌표(패널 콘텐츠 좌표) → 삽입 인덱스. 셀의 왼쪽/오른쪽 절반으로
        /// 앞/뒤를 가른다. 그리드 바깥(위/양옆 여백·마지막 행 아래)은 가장 가까운 위치로.
        /// </summary>
        public int InsertIndexAt(Point p)
        {
            if (_count == 0) return 0;
            // Converts the viewport Y into a Y measured from the top of the whole grid.
            double absY = p.Y + _offsetY;
            if (absY < 0) return 0;
            // Ceiling division: 10 items in 4 columns make 3 rows.
            int rows = (_count + _columns - 1) / _columns;
            int row = (int)Math.Floor(absY / ItemHeight);
            // Below the last row the drop appends at the end.
            if (row >= rows) return _count;
            double rx = p.X - OriginX;
            // The left margin inserts before the first cell of the row.
            if (rx < 0) return row * _columns;
            int col = (int)Math.Floor(rx / ItemWidth);
            // The right margin inserts after the row's last cell, capped at the count for a
            // partial last row.
            if (col >= _columns) return Math.Min(_count, (row + 1) * _columns);
            // With width 180 and no margin, x 400 gives col 2 and within 0.22, so the drop goes
            // before that cell; x 500 gives within 0.78 and inserts after it. The clamp covers
            // empty slots in a partial last row: 10 items, 4 columns, row 2 col 3 gives 11,
            // clamped to 10.
            double within = (rx - col * ItemWidth) / ItemWidth;
            return Math.Clamp(row * _columns + col + (within > 0.5 ? 1 : 0), 0, _count);
        }

        /// <summary>
        /// Returns the first and last indices of the rows touching the viewport, without overscan;
        /// (0, -1) for an empty grid makes a for-loop over the range run zero times.
        /// </summary>
        public (int, int) VisibleRange()
        {
            if (_count == 0 || ItemHeight <= 0) return (0, -1);
            int firstRow = Math.Max(0, (int)Math.Floor(_offsetY / ItemHeight));
            // The minus 1 keeps a viewport that ends exactly on a row boundary from counting the
            // next row: offset 0, height 560, cell 280 gives floor(559/280) = 1.
            int lastRow = (int)Math.Floor((_offsetY + Math.Max(0, _viewport.Height - 1)) / ItemHeight);
            int first = Math.Min(_count - 1, firstRow * _columns);
            int last = Math.Min(_count - 1, (lastRow + 1) * _columns - 1);
            return (first, last);
        }

        /// <summary>
        /// Out-of-range indices are ignored. With center the row is placed mid-viewport; otherwise
        /// the view scrolls only when the row is cut off, and only far enough to show it.
        /// </summary>
        public void ScrollToIndex(int index, bool center)
        {
            if (index < 0 || index >= _count) return;
            // Integer division runs first, giving the row index before it is scaled to pixels.
            double top = index / _columns * ItemHeight;
            double bottom = top + ItemHeight;
            if (center)
            {
                // Rows near the top give a negative offset, which SetVerticalOffset clamps to 0.
                SetVerticalOffset(top - (_viewport.Height - ItemHeight) / 2);
            }
            else if (top < _offsetY)
            {
                SetVerticalOffset(top);
            }
            else if (bottom > _offsetY + _viewport.Height)
            {
                SetVerticalOffset(bottom - _viewport.Height);
            }
        }

        #region IScrollInfo

        /// <summary>
        /// Only vertical scrolling is supported: the horizontal members do nothing, and extent
        /// width equals viewport width.
        /// </summary>
        public bool CanVerticallyScroll { get; set; } = true;
        public bool CanHorizontallyScroll { get; set; }

        public double ExtentWidth => _viewport.Width;
        public double ExtentHeight => _extentHeight;
        public double ViewportWidth => _viewport.Width;
        public double ViewportHeight => _viewport.Height;
        public double HorizontalOffset => 0;
        public double VerticalOffset => _offsetY;

        public ScrollViewer ScrollOwner { get; set; }

        /// <summary>
        /// NaN is ignored. The value is clamped to the scrollable range, and a change under 0.001
        /// is dropped so it does not cause another measure pass. A real change invalidates measure,
        /// because the realized range depends on the offset, and tells the ScrollViewer to refresh
        /// its scrollbar.
        /// </summary>
        public void SetVerticalOffset(double offset)
        {
            if (double.IsNaN(offset)) return;
            offset = Math.Max(0, Math.Min(offset, Math.Max(0, _extentHeight - _viewport.Height)));
            if (Math.Abs(offset - _offsetY) < 0.001) return;
            _offsetY = offset;
            InvalidateMeasure();
            ScrollOwner?.InvalidateScrollInfo();
        }

        public void SetHorizontalOffset(double offset) { }

        public void LineUp() => SetVerticalOffset(_offsetY - ScrollLineDelta);
        public void LineDown() => SetVerticalOffset(_offsetY + ScrollLineDelta);
        public void LineLeft() { }
        public void LineRight() { }
        public void MouseWheelUp() => SetVerticalOffset(_offsetY - MouseWheelDelta);
        public void MouseWheelDown() => SetVerticalOffset(_offsetY + MouseWheelDelta);
        public void MouseWheelLeft() { }
        public void MouseWheelRight() { }
        public void PageUp() => SetVerticalOffset(_offsetY - _viewport.Height);
        public void PageDown() => SetVerticalOffset(_offsetY + _viewport.Height);
        public void PageLeft() { }
        public void PageRight() { }

        /// <summary>
        /// Climbs the visual tree from the requested visual to the direct child that contains it,
        /// then scrolls that child's item into view with minimal movement; the rectangle is
        /// returned unchanged.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            if (visual == null || rectangle.IsEmpty) return rectangle;
            // 포커스 이동으로 요청된 element를 감싸는 실체화된 항목을 찾아 스크롤한다.
            DependencyObject current = visual;
            while (current != null)
            {
                if (current is UIElement ue && InternalChildren.Contains(ue)) break;
                current = VisualTreeHelper.GetParent(current);
            }
            if (current is UIElement child)
            {
                // Position (child index, 0) names a realized child, which the generator maps to
                // its item index.
                int index = ItemContainerGenerator.IndexFromGeneratorPosition(
                    new GeneratorPosition(InternalChildren.IndexOf(child), 0));
                ScrollToIndex(index, center: false);
            }
            return rectangle;
        }

        #endregion

        protected override Size MeasureOverride(Size availableSize)
        {
            ItemsControl owner = ItemsControl.GetItemsOwner(this);
            if (owner == null) return new Size(0, 0);
            // Reading InternalChildren on a VirtualizingPanel makes sure the item container
            // generator is set up before it is used.
            _ = InternalChildren;

            // An unconstrained parent gets four cells of width and three of height, so the panel
            // never reports an infinite size.
            double vw = double.IsInfinity(availableSize.Width) ? ItemWidth * 4 : availableSize.Width;
            double vh = double.IsInfinity(availableSize.Height) ? ItemHeight * 3 : availableSize.Height;

            // 화면 꼭대기 행(첫 아이템 인덱스)을 기억해 둔다 — 열 수가 바뀌어도 이 행이 꼭대기에 머문다.
            int topRow = -1;
            // The top row's first item index is taken with the old geometry: offset 560, old
            // height 280 and 4 columns give row 2, item 8.
            if (_lastColumns > 0 && _lastItemHeight > 0 && _count > 0)
                topRow = Math.Min(_count - 1, (int)Math.Floor(_offsetY / _lastItemHeight) * _lastColumns);

            _count = owner.Items.Count;
            // The 0.5 tolerance lets a width just short of a whole multiple still fit:
            // floor((539.6 + 0.5) / 180) = 3.
            _columns = Math.Max(1, (int)Math.Floor((vw + 0.5) / ItemWidth));
            // 10 items in 3 columns make 4 rows, so the extent is 4 × 280 = 1120.
            _extentHeight = Math.Ceiling((double)_count / _columns) * ItemHeight;
            _viewport = new Size(vw, vh);

            // 줌/리폼으로 셀 크기·열 수가 바뀌면 스크롤 위치를 보정해 같은 행이 보이도록 한다.
            if (topRow >= 0 && (_lastColumns != _columns || Math.Abs(_lastItemHeight - ItemHeight) > 0.5))
                _offsetY = (Math.Min(topRow, Math.Max(0, _count - 1)) / _columns) * ItemHeight;
            // With top item 8 and a new column count of 3, the correction above put row 2 at the
            // top. Recording the geometry here means the correction runs only when the geometry
            // changes again.
            _lastColumns = _columns;
            _lastItemHeight = ItemHeight;

            // Clamps again, because the extent may have shrunk through removed items or more
            // columns.
            _offsetY = Math.Max(0, Math.Min(_offsetY, Math.Max(0, _extentHeight - _viewport.Height)));
            ScrollOwner?.InvalidateScrollInfo();

            // An empty list recycles every container, since no index lies in the range 0 to -1.
            if (_count == 0)
            {
                CleanUpItems(0, -1);
                return new Size(vw, vh);
            }

            // 화면 위/아래로 반 페이지 분량을 더 실체화해 썸네일 로딩 대기를 줄인다.
            double overscan = _viewport.Height / 2;
            // Rows extending half a viewport above and below the visible area are realized as
            // well.
            int firstRow = Math.Max(0, (int)Math.Floor((_offsetY - overscan) / ItemHeight));
            int lastRow = (int)Math.Floor((_offsetY + _viewport.Height + overscan) / ItemHeight);
            int first = Math.Min(_count - 1, firstRow * _columns);
            int last = Math.Min(_count - 1, (lastRow + 1) * _columns - 1);

            // Realizing first keeps containers still in range; cleanup then recycles the children
            // whose items fall outside first..last.
            RealizeRange(first, last);
            CleanUpItems(first, last);
            return new Size(vw, vh);
        }

        /// <summary>
        /// Children whose position maps to no item (index below 0) are skipped and left unarranged.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            IItemContainerGenerator generator = ItemContainerGenerator;
            if (generator == null) return finalSize;
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                int index = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                if (index < 0) continue;
                InternalChildren[i].Arrange(CellRect(index));
            }
            return finalSize;
        }

        /// <summary>
        /// An Offset of 0 means the first item already has a container at child pos.Index;
        /// otherwise new children go right after the nearest realized child before it. StartAt with
        /// true also returns containers that already exist.
        /// </summary>
        private void RealizeRange(int first, int last)
        {
            IItemContainerGenerator generator = ItemContainerGenerator;
            // first가 아직 실체화되지 않은 위치(Offset>0)면 그 앞 자식의 다음 자리부터 채운다.
            GeneratorPosition pos = generator.GeneratorPositionFromIndex(first);
            int childIndex = pos.Offset == 0 ? pos.Index : pos.Index + 1;
            Size itemSize = new Size(ItemWidth, ItemHeight);

            using (generator.StartAt(pos, GeneratorDirection.Forward, true))
            {
                for (int itemIndex = first; itemIndex <= last; itemIndex++)
                {
                    bool isNew;
                    UIElement child = generator.GenerateNext(out isNew) as UIElement;
                    // Generation stops at the first result that is not a UIElement.
                    if (child == null) return;
                    // 컨테이너가 childIndex 자리에 있지 않으면 기존 위치에서 빼내 그 자리에 끼워 넣는다.
                    if (isNew || childIndex >= InternalChildren.Count || !ReferenceEquals(InternalChildren[childIndex], child))
                    {
                        // An existing container found at the wrong child index is taken out first;
                        // if it sat before the target slot, the slot moves down by one.
                        int old = InternalChildren.IndexOf(child);
                        if (old >= 0)
                        {
                            RemoveInternalChildRange(old, 1);
                            if (old < childIndex) childIndex--;
                        }
                        if (childIndex >= InternalChildren.Count) AddInternalChild(child);
                        else InsertInternalChild(childIndex, child);
                        // Runs whenever a container is placed or moved, so it is prepared for its
                        // item.
                        generator.PrepareItemContainer(child);
                    }
                    // Every realized cell is measured at the fixed cell size on each pass.
                    child.Measure(itemSize);
                    childIndex++;
                }
            }
        }

        /// <summary>
        /// Does nothing unless the generator supports recycling. Walking backward keeps removals
        /// from shifting the indices still to be visited, and Recycle runs before the removal
        /// because the position refers to the current child index.
        /// </summary>
        private void CleanUpItems(int first, int last)
        {
            if (!(ItemContainerGenerator is IRecyclingItemContainerGenerator recycler)) return;
            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                GeneratorPosition pos = new GeneratorPosition(i, 0);
                int index = ItemContainerGenerator.IndexFromGeneratorPosition(pos);
                if (index < first || index > last)
                {
                    recycler.Recycle(pos, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        /// <summary>
        /// Removes the containers of removed, replaced or moved items so child order stays in step
        /// with generator positions; additions are left for the next measure to realize. Reset
        /// clears all children, returns to the top, and zeroes _lastColumns so the next measure
        /// does no row preservation.
        /// </summary>
        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    RemoveChildren(args.Position, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Move:
                    RemoveChildren(args.OldPosition, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    RemoveInternalChildRange(0, InternalChildren.Count);
                    _offsetY = 0;
                    _lastColumns = 0;
                    break;
            }
            InvalidateMeasure();
        }

        private void RemoveChildren(GeneratorPosition position, int count)
        {
            // Only a realized position (Offset 0) maps onto children, and the count is limited to
            // the children that exist from that index on.
            if (count <= 0 || position.Offset != 0 || position.Index < 0) return;
            count = Math.Min(count, InternalChildren.Count - position.Index);
            if (count > 0) RemoveInternalChildRange(position.Index, count);
        }
    }
}
