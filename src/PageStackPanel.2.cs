/*
 * Lays out a vertical stack of pages, each centered horizontally, while creating visual containers
 * only for pages near the visible area, and handles its own scrolling. A measure pass first
 * rebuilds the cumulative page offsets from each item's layout size and tries to keep the page
 * under the scroll position in place. It then clamps the scroll offsets to the new viewport,
 * adjusts the horizontal position, realizes containers for the visible range plus a cache margin,
 * and recycles the rest. Arrange positions each realized child at its offset minus the scroll
 * offset. The vertical scroll setters trigger a new measure, because the set of realized pages
 * changes. The horizontal setters only trigger a new arrange.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PdfAnnotator
{
    public class PageStackPanel : VirtualizingPanel, IScrollInfo
    {
        /// <summary>
        /// Gap added after every page, including the last one, so the extent height also contains
        /// one trailing gap. Because the property affects measure, changing it rebuilds the
        /// offsets.
        /// </summary>
        public static readonly DependencyProperty ItemSpacingProperty =
            DependencyProperty.Register(
                nameof(ItemSpacing),
                typeof(double),
                typeof(PageStackPanel),
                new FrameworkPropertyMetadata(3.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Number of viewport heights kept realized above and below the visible area.
        /// GetRealizationRange treats negative values as zero.
        /// </summary>
        public static readonly DependencyProperty CacheViewportsProperty =
            DependencyProperty.Register(
                nameof(CacheViewports),
                typeof(double),
                typeof(PageStackPanel),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double ItemSpacing
        {
            get { return (double)GetValue(ItemSpacingProperty); }
            set { SetValue(ItemSpacingProperty, value); }
        }

        public double CacheViewports
        {
            get { return (double)GetValue(CacheViewportsProperty); }
            set { SetValue(CacheViewportsProperty, value); }
        }

        /// <summary>
        /// Returns the top of a page in content coordinates. Indexes at or below zero give 0, and
        /// indexes past the end give the total extent held in the final entry.
        /// </summary>
        public double GetPageOffset(int index)
        {
            if (index <= 0 || _offsets.Count == 0)
                return 0;
            if (index >= _offsets.Count)
                return _offsets[_offsets.Count - 1];
            return _offsets[index];
        }

        /// <summary>
        /// The height includes the trailing ItemSpacing. Returns 0 for any index that has no page.
        /// </summary>
        public double GetPageHeight(int index)
        {
            if (index < 0 || index + 1 >= _offsets.Count)
                return 0;
            return _offsets[index + 1] - _offsets[index];
        }

        /// <summary>
        /// Binary search for the page whose range satisfies offsets[mid] &lt;= y &lt;
        /// offsets[mid+1]. For offsets [0,103,206] and y=150: mid=0 fails because 150&gt;=103, so
        /// lo=1; mid=1 matches and returns 1. Returns -1 when there are no pages, since zero items
        /// leave only the single entry 0.
        /// </summary>
        public int GetPageIndexAt(double y)
        {
            if (_offsets.Count < 2)
                return -1;
            int lo = 0, hi = _offsets.Count - 2;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (y < _offsets[mid])
                    hi = mid - 1;
                else if (y >= _offsets[mid + 1])
                    lo = mid + 1;
                else
                    return mid;
            }
            // Reached only when y lies outside every range: negative y maps to the first page, and
            // y at or beyond the extent maps to the last page.
            return y < 0 ? 0 : _offsets.Count - 2;
        }

        // ---------------------------------------------------------------------
        // Layout
        // ---------------------------------------------------------------------
        protected override Size MeasureOverride(Size availableSize)
        {
            // Returns null when the panel is not hosting items for an ItemsControl.
            ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
            if (itemsControl == null)
                return new Size(0, 0);

            var children = InternalChildren;
            var items = itemsControl.Items;

            // Must run before UpdateViewport, because the clamping there depends on the new
            // extent.
            UpdateMetrics(items);

            // An unbounded axis makes the viewport equal the extent, so every page falls inside
            // the realization range.
            double viewportW = double.IsInfinity(availableSize.Width) ? _extentWidth : availableSize.Width;
            double viewportH = double.IsInfinity(availableSize.Height) ? _extentHeight : availableSize.Height;

            UpdateViewport(new Size(viewportW, viewportH));
            AnchorHorizontally();

            // With no items, GetRealizationRange would produce invalid indexes. The range (0,-1)
            // recycles every child, because each index is either below 0 or above -1.
            if (items.Count == 0)
            {
                CleanUpItems(0, -1);
                return new Size(0, 0);
            }

            int first, last;
            GetRealizationRange(out first, out last);
            RealizeRange(first, last, itemsControl);
            CleanUpItems(first, last);

            // Reports the viewport size, not the extent. The ScrollViewer reads the extent through
            // IScrollInfo instead.
            return new Size(viewportW, viewportH);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var generator = ItemContainerGenerator;
            if (generator == null)
                return finalSize;

            UpdateViewport(finalSize);
            // Using at least the viewport width centers pages narrower than the window. Pages
            // wider than the content width start at the negative horizontal offset.
            double contentWidth = Math.Max(_extentWidth, finalSize.Width);

            for (int i = 0; i < InternalChildren.Count; i++)
            {
                UIElement child = InternalChildren[i];
                // Maps the child slot to its item index. Children whose item has no offset entry
                // are skipped.
                int index = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                if (index < 0 || index + 1 >= _offsets.Count)
                    continue;

                // Height comes from the offsets and therefore includes spacing. Width comes from
                // the DesiredSize measured in RealizeRange.
                double pageH = _offsets[index + 1] - _offsets[index];
                double pageW = Math.Max(child.DesiredSize.Width, 0);
                // For example, content 800 and page 600 give x = 100 - HorizontalOffset.
                double x = (contentWidth - pageW) / 2 - _scrollOffset.X;
                double y = _offsets[index] - _scrollOffset.Y;
                child.Arrange(new Rect(x, y, pageW, pageH));
            }

            return finalSize;
        }

        private void UpdateMetrics(IList items)
        {
            // Preserve the relative scroll position across re-measures.
            int anchorIdx = -1;
            // Records the page at the current scroll position and how far into it the top edge
            // sits. For example, offset 150 in page [103,206) gives a fraction of 47/103, about
            // 0.46.
            double anchorFrac = 0;
            double oldExtent = _extentHeight;
            if (_offsets.Count >= 2 && _extentHeight > 0)
            {
                anchorIdx = GetPageIndexAt(_scrollOffset.Y);
                if (anchorIdx >= 0 && anchorIdx + 1 < _offsets.Count)
                {
                    double top = _offsets[anchorIdx];
                    double h = _offsets[anchorIdx + 1] - top;
                    if (h > 0)
                        anchorFrac = Math.Max(0.0, Math.Min(1.0, (_scrollOffset.Y - top) / h));
                }
            }

            _offsets.Clear();
            double cumulative = 0;
            double maxWidth = 0;
            double spacing = ItemSpacing;
            for (int i = 0; i < items.Count; i++)
            {
                _offsets.Add(cumulative);
                var item = items[i] as IPageLayoutItem;
                // Items that are not IPageLayoutItem get height 1 and width 0. Forcing heights to
                // at least 1 keeps the offsets strictly increasing, which the binary search relies
                // on.
                double h = item?.LayoutHeight ?? 0;
                double w = item?.LayoutWidth ?? 0;
                if (h <= 0)
                    h = 1;
                if (w > maxWidth)
                    maxWidth = w;
                cumulative += h + spacing;
            }
            // Closing entry, so n items produce n+1 offsets and the last one equals the extent
            // height.
            _offsets.Add(cumulative);
            _extentHeight = cumulative;
            _extentWidth = maxWidth;

            // Keep the anchor page visually in the same place after a re-layout.
            if (anchorIdx >= 0 && anchorIdx + 1 < _offsets.Count &&
                Math.Abs(oldExtent - _extentHeight) > 0.5)
            {
                // Runs only when the extent changed by more than half a unit, such as after a
                // zoom. It places the scroll offset at the same fraction of the anchor page's new
                // height, clamped to the scrollable range.
                double top = _offsets[anchorIdx];
                double h = _offsets[anchorIdx + 1] - top;
                double target = top + anchorFrac * h;
                double maxScroll = Math.Max(0, _extentHeight - _viewport.Height);
                _scrollOffset.Y = Math.Max(0, Math.Min(target, maxScroll));
                ScrollOwner?.InvalidateScrollInfo();
            }
        }

        /// <summary>
        /// Clamps both offsets to the largest scrollable value for the current extent and viewport.
        /// The scroll owner is notified only when the viewport or an offset actually changed.
        /// </summary>
        private void UpdateViewport(Size viewport)
        {
            bool changed = _viewport != viewport;
            _viewport = viewport;

            double maxScrollY = Math.Max(0, _extentHeight - _viewport.Height);
            double maxScrollX = Math.Max(0, _extentWidth - _viewport.Width);
            var clamped = new Point(
                Math.Min(_scrollOffset.X, maxScrollX),
                Math.Min(_scrollOffset.Y, maxScrollY));
            if (clamped != _scrollOffset)
            {
                _scrollOffset = clamped;
                changed = true;
            }
            if (changed)
                ScrollOwner?.InvalidateScrollInfo();
        }

        /// <summary>
        /// On the first measure with a positive width, centers the horizontal offset. Afterwards it
        /// preserves the fraction of content under the viewport's center line whenever the content
        /// width changes.
        /// </summary>
        private void AnchorHorizontally()
        {
            if (_viewport.Width <= 0)
                return;

            double contentWidth = Math.Max(_extentWidth, _viewport.Width);
            double maxScrollX = Math.Max(0, contentWidth - _viewport.Width);

            if (!_horizontalCentered)
            {
                _scrollOffset.X = maxScrollX / 2;
                _horizontalCentered = true;
            }
            else if (_lastContentWidth > 0 && Math.Abs(contentWidth - _lastContentWidth) > 0.5)
            {
                // Zoom/width change: keep the horizontally-centered reading position.
                double centerFrac = (_scrollOffset.X + _viewport.Width / 2) / _lastContentWidth;
                // Example: old content 1000, viewport 500, offset 250 gives centerFrac 0.5. With
                // new content 2000, the offset becomes 1000 - 250 = 750, inside the maximum of
                // 1500.
                _scrollOffset.X = centerFrac * contentWidth - _viewport.Width / 2;
            }

            _scrollOffset.X = Math.Max(0, Math.Min(_scrollOffset.X, maxScrollX));
            // Stored so the next measure can detect a width change.
            _lastContentWidth = contentWidth;
            ScrollOwner?.InvalidateScrollInfo();
        }

        // ---------------------------------------------------------------------
        // Virtualization
        // ---------------------------------------------------------------------
        private void GetRealizationRange(out int first, out int last)
        {
            // Example: viewport height 800 and CacheViewports 1 realize pages intersecting
            // [offset-800, offset+1600].
            double cache = Math.Max(0, CacheViewports) * _viewport.Height;
            double top = _scrollOffset.Y - cache;
            double bottom = _scrollOffset.Y + _viewport.Height + cache;

            first = GetPageIndexAt(Math.Max(0, top));
            // Both ends are clamped into [0, extent-1] before lookup, so the range stays within
            // real pages.
            last = GetPageIndexAt(Math.Min(_extentHeight - 1, Math.Max(0, bottom)));
            if (first < 0) first = 0;
            if (last < first) last = first;
            // Caps the range at the last item index; _offsets holds one more entry than there are
            // items.
            int maxIdx = _offsets.Count - 2;
            if (last > maxIdx) last = maxIdx;
        }

        /// <summary>
        /// Generates or reuses containers for items first..last, keeping InternalChildren in item
        /// order. Arrange and CleanUpItems rely on that order when they map child slots through
        /// generator positions.
        /// </summary>
        private void RealizeRange(int first, int last, ItemsControl itemsControl)
        {
            var generator = ItemContainerGenerator;

            GeneratorPosition startPos = generator.GeneratorPositionFromIndex(first);
            // Offset 0 means the start item already has a realized container at slot Index.
            // Otherwise the item falls after slot Index, so insertion begins at Index+1.
            int childIndex = (startPos.Offset == 0) ? startPos.Index : startPos.Index + 1;

            using (generator.StartAt(startPos, GeneratorDirection.Forward, true))
            {
                for (int index = first; index <= last; index++)
                {
                    bool newlyRealized;
                    var child = generator.GenerateNext(out newlyRealized) as UIElement;
                    if (child == null)
                        break;

                    // A container that is new or not in the expected slot is moved there. If it
                    // sits elsewhere in the children, it is removed first, and the target slot
                    // shifts down when the old slot came before it.
                    if (newlyRealized || childIndex >= InternalChildren.Count || InternalChildren[childIndex] != child)
                    {
                        int existingIndex = InternalChildren.IndexOf(child);
                        if (existingIndex >= 0)
                        {
                            RemoveInternalChildRange(existingIndex, 1);
                            if (existingIndex < childIndex)
                                childIndex--;
                        }
                        if (childIndex >= InternalChildren.Count)
                            AddInternalChild(child);
                        else
                            InsertInternalChild(childIndex, child);

                        // Applies the item's container preparation once the container is in the
                        // children.
                        generator.PrepareItemContainer(child);
                    }

                    double pageH = _offsets[index + 1] - _offsets[index];
                    // Infinite width lets DesiredSize.Width report the page's natural width, which
                    // ArrangeOverride then centers.
                    child.Measure(new Size(double.PositiveInfinity, pageH));
                    childIndex++;
                }
            }
        }

        /// <summary>
        /// Walks backwards so that removing a child does not shift slots still to be visited. Each
        /// container is recycled before its slot is removed. Nothing is removed when the generator
        /// does not support recycling.
        /// </summary>
        private void CleanUpItems(int first, int last)
        {
            var generator = ItemContainerGenerator as IRecyclingItemContainerGenerator;
            if (generator == null)
                return;

            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                GeneratorPosition pos = new GeneratorPosition(i, 0);
                int index = ItemContainerGenerator.IndexFromGeneratorPosition(pos);
                if (index < first || index > last)
                {
                    generator.Recycle(pos, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        // ---------------------------------------------------------------------
        // Items changes
        // ---------------------------------------------------------------------
        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            // Removes the children whose containers the generator dropped, keeping slots aligned
            // with generator positions. Additions need no handling, because the following measure
            // realizes them.
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Move:
                    RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // A reset also clears the scroll state, so the next AnchorHorizontally
                    // recenters from scratch.
                    RemoveInternalChildRange(0, InternalChildren.Count);
                    _scrollOffset = new Point(0, 0);
                    _horizontalCentered = false;
                    _lastContentWidth = 0;
                    break;
            }

            InvalidateMeasure();
            ScrollOwner?.InvalidateScrollInfo();
        }

        // ---------------------------------------------------------------------
        // IScrollInfo
        // ---------------------------------------------------------------------
        private const double ScrollLineDelta = 16.0;
        /// <summary>
        /// Scroll step in device-independent units for one mouse wheel notch; line steps use 16.
        /// </summary>
        private const double MouseWheelDelta = 48.0;

        private double _extentHeight;
        private double _extentWidth;
        private Size _viewport;
        private Point _scrollOffset;
        private double _lastContentWidth;
        private bool _horizontalCentered;
        /// <summary>
        /// Top of each page in content coordinates, with one closing entry holding the extent
        /// height.
        /// </summary>
        private readonly List<double> _offsets = new List<double>();

        public bool CanVerticallyScroll { get; set; } = true;
        public bool CanHorizontallyScroll { get; set; } = true;

        public double ExtentWidth { get { return _extentWidth; } }
        public double ExtentHeight { get { return _extentHeight; } }
        public double ViewportWidth { get { return _viewport.Width; } }
        public double ViewportHeight { get { return _viewport.Height; } }
        public double HorizontalOffset { get { return _scrollOffset.X; } }
        public double VerticalOffset { get { return _scrollOffset.Y; } }
        public ScrollViewer ScrollOwner { get; set; }

        /// <summary>
        /// Ignores NaN, clamps to [0, extent - viewport], and skips changes smaller than 0.001.
        /// Measure is invalidated because the realized page range depends on the vertical offset.
        /// </summary>
        public void SetVerticalOffset(double offset)
        {
            if (double.IsNaN(offset))
                return;
            double max = Math.Max(0, _extentHeight - _viewport.Height);
            offset = Math.Max(0, Math.Min(offset, max));
            if (Math.Abs(offset - _scrollOffset.Y) < 0.001)
                return;
            _scrollOffset.Y = offset;
            InvalidateMeasure();
            ScrollOwner?.InvalidateScrollInfo();
        }

        public void SetHorizontalOffset(double offset)
        {
            if (double.IsNaN(offset))
                return;
            double max = Math.Max(0, _extentWidth - _viewport.Width);
            offset = Math.Max(0, Math.Min(offset, max));
            if (Math.Abs(offset - _scrollOffset.X) < 0.001)
                return;
            _scrollOffset.X = offset;
            // Horizontal movement changes no realized pages, so a new arrange is enough.
            InvalidateArrange();
            ScrollOwner?.InvalidateScrollInfo();
        }

        public void LineUp() { SetVerticalOffset(VerticalOffset - ScrollLineDelta); }
        public void LineDown() { SetVerticalOffset(VerticalOffset + ScrollLineDelta); }
        public void LineLeft() { SetHorizontalOffset(HorizontalOffset - ScrollLineDelta); }
        public void LineRight() { SetHorizontalOffset(HorizontalOffset + ScrollLineDelta); }

        public void MouseWheelUp() { SetVerticalOffset(VerticalOffset - MouseWheelDelta); }
        public void MouseWheelDown() { SetVerticalOffset(VerticalOffset + MouseWheelDelta); }
        public void MouseWheelLeft() { SetHorizontalOffset(HorizontalOffset - MouseWheelDelta); }
        public void MouseWheelRight() { SetHorizontalOffset(HorizontalOffset + MouseWheelDelta); }

        /// <summary>
        /// Paging moves by one full viewport height or width.
        /// </summary>
        public void PageUp() { SetVerticalOffset(VerticalOffset - _viewport.Height); }
        public void PageDown() { SetVerticalOffset(VerticalOffset + _viewport.Height); }
        public void PageLeft() { SetHorizontalOffset(HorizontalOffset - _viewport.Width); }
        public void PageRight() { SetHorizontalOffset(HorizontalOffset + _viewport.Width); }

        /// <summary>
        /// Scrolls vertically by the smallest amount that shows the rectangle and returns the
        /// rectangle unchanged. Example: viewport 800, offset 0, rectangle 900–1000 scrolls to
        /// min(900, 200) = 200. A rectangle taller than the viewport gets its top aligned.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            if (visual == null || rectangle.IsEmpty)
                return rectangle;

            var child = FindDirectChild(visual);
            if (child == null)
                return rectangle;

            int index = ItemContainerGenerator.IndexFromGeneratorPosition(
                new GeneratorPosition(InternalChildren.IndexOf(child), 0));
            if (index < 0 || index + 1 >= _offsets.Count)
                return rectangle;

            double top, bottom;
            try
            {
                var transformed = visual.TransformToAncestor(this).TransformBounds(rectangle);
                // Adding the scroll offset converts panel coordinates into content coordinates
                // comparable with _offsets.
                top = transformed.Top + _scrollOffset.Y;
                bottom = transformed.Bottom + _scrollOffset.Y;
            }
            catch (InvalidOperationException)
            {
                // The visual has no relationship with this panel (e.g. a focused element
                // in another window): fall back to the page bounds.
                top = _offsets[index];
                bottom = _offsets[index + 1];
            }

            if (top < _scrollOffset.Y)
                SetVerticalOffset(top);
            else if (bottom > _scrollOffset.Y + _viewport.Height)
                SetVerticalOffset(Math.Min(top, bottom - _viewport.Height));
            return rectangle;
        }

        /// <summary>
        /// Climbs the visual tree from the given element until it reaches a direct child of this
        /// panel. Returns null if the element is not inside the panel.
        /// </summary>
        private UIElement FindDirectChild(Visual visual)
        {
            DependencyObject current = visual;
            while (current != null)
            {
                if (current is UIElement element && InternalChildren.Contains(element))
                    return element;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
