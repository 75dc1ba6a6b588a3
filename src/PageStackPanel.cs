using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PdfAnnotator
{
    /// <summary>
    /// The pages of a document, stacked vertically one or two to a row, with only the rows
    /// near the viewport realized. Position here is a pure function of the page index.
    /// </summary>
    public class PageStackPanel : VirtualizingPanel, IScrollInfo
    {
        /// <summary>
        /// Gap added below every page; it is part of each page's Height in the layout.
        /// </summary>
        public static readonly DependencyProperty ItemSpacingProperty =
            DependencyProperty.Register(nameof(ItemSpacing), typeof(double), typeof(PageStackPanel),
                new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// How many viewport heights above and below the viewport stay realized.
        /// </summary>
        public static readonly DependencyProperty CacheViewportsProperty =
            DependencyProperty.Register(nameof(CacheViewports), typeof(double), typeof(PageStackPanel),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Whether pages sit one to a row or two. Dependency, not a plain property, so a
        /// change repacks the rows on the next measure with no rebuild.
        /// </summary>
        public static readonly DependencyProperty SpreadProperty =
            DependencyProperty.Register(nameof(Spread), typeof(PageSpread), typeof(PageStackPanel),
                new FrameworkPropertyMetadata(PageSpread.Single,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Spacing only for the empty layout the panel starts with; later builds use ItemSpacing.
        /// </summary>
        public const double PageGap = 12; // px

        /// <summary>Scroll distances for a line step and for one wheel notch.</summary>
        private const double ScrollLineDelta = 16;   // arrow keys and drags
        private const double MouseWheelDelta = 48;   // full wheel notch

        // The current row layout. UpdateMetrics reads the old one before rebuilding, to keep
        // the reading spot across repacks.
        private PageRowLayout _layout = PageRowLayout.Build(
            System.Array.Empty<IPageLayoutItem>(), PageSpread.Single, PageGap);
        private double _extentHeight;
        private double _extentWidth;
        private Size _viewport;
        private Point _scrollOffset;            // the panel's own copy, kept <= extent - viewport
        /// <summary>
        /// 0 until the first anchor and after a Reset; the re-anchor branch divides by it, so it
        /// must be positive there.
        /// </summary>
        private double _lastContentWidth;
        /// <summary>
        /// False until the first measure with a width, and again after a Reset, so that pass
        /// centres.
        /// </summary>
        private bool _horizontalCentered;

        public double ItemSpacing
        {
            get => (double)GetValue(ItemSpacingProperty);
            set => SetValue(ItemSpacingProperty, value);
        }

        public double CacheViewports
        {
            get => (double)GetValue(CacheViewportsProperty);
            set => SetValue(CacheViewportsProperty, value);
        }

        public PageSpread Spread
        {
            get => (PageSpread)GetValue(SpreadProperty);
            set => SetValue(SpreadProperty, value);
        }

        /// <summary>
        /// The page's top in content coordinates. 0 before the first page or with no
        /// pages, the whole extent past the last page.
        /// </summary>
        public double GetPageOffset(int index)
        {
            int n = _layout.Top.Length;
            if (n == 0 || index < 0) return 0;
            if (index >= n) return _extentHeight;
            return _layout.Top[index];
        }

        public double GetPageHeight(int index)
            => index >= 0 && index < _layout.Height.Length ? _layout.Height[index] : 0;

        /// <summary>The first page of the row holding content-space Y.</summary>
        public int GetPageIndexAt(double y) => _layout.PageAt(y);

        // ---------------------------------------------------------------------
        // Rows (one page, or two side by side in a spread)
        // ---------------------------------------------------------------------

        public bool IsTwoColumns => _layout.TwoColumns;
        public int RowCount => _layout.RowCount;
        /// <summary>
        /// Row 0 and below answer 0; rows past the last answer the extent.
        /// </summary>
        public double GetRowTop(int row)
            => row > 0 && _layout.RowTop.Length > 0
                ? (row < _layout.RowTop.Length ? _layout.RowTop[row] : _extentHeight)
                : 0;
        public int GetRowAt(double y) => _layout.RowAt(y);

        // ---------------------------------------------------------------------
        // Measure / arrange
        // ---------------------------------------------------------------------

        protected override Size MeasureOverride(Size availableSize)
        {
            // Without an owning ItemsControl there is nothing to generate.
            var itemsControl = ItemsControl.GetItemsOwner(this);
            if (itemsControl == null)
                return new Size(0, 0);

            _ = InternalChildren;                               // makes sure the generator exists
            var items = itemsControl.Items;
            // Runs before the viewport update, so the anchor re-pin clamps against the previous
            // viewport height and UpdateViewport then clamps to the new one.
            UpdateMetrics(items);

            // The parent ScrollViewer measures us with infinite height, by design — we
            // report our whole extent and realize only what the viewport shows. Reporting
            // infinity as our own size would stretch the ScrollViewer and undo all of it.
            double viewW = double.IsInfinity(availableSize.Width) ? _extentWidth : availableSize.Width;
            double viewH = double.IsInfinity(availableSize.Height) ? _extentHeight : availableSize.Height;
            UpdateViewport(new Size(viewW, viewH));
            // After UpdateViewport, because centring needs the current viewport width.
            AnchorHorizontally();
            if (items.Count == 0)
            {
                // With no items every index falls outside 0..-1, so every container is recycled.
                CleanUpItems(0, -1);
                return new Size(0, 0);
            }

            // Realize the rows around the viewport, then recycle every container outside them.
            GetRealizationRange(out int first, out int last);
            RealizeRange(first, last, itemsControl);
            CleanUpItems(first, last);

            return new Size(viewW, viewH);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Without a generator there are no containers to place.
            var generator = ItemContainerGenerator;
            if (generator == null)
                return finalSize;

            UpdateViewport(finalSize);
            // The same content width AnchorHorizontally uses; pages narrower than the viewport are
            // centred in it.
            double centerX = Math.Max(_extentWidth, finalSize.Width) / 2;

            for (int i = 0; i < InternalChildren.Count; i++)
            {
                var child = InternalChildren[i];
                // Realized child i's item index; skipped when the layout has no such page.
                int index = generator.IndexFromGeneratorPosition(
                    new GeneratorPosition(i, 0));
                if (index < 0 || index >= _layout.Top.Length) continue;

                double h = _layout.Height[index];
                // In a spread with centre 600, a 500-wide left page gets x 94 and the right page x
                // 606, 12 apart.
                double w = Math.Max(child.DesiredSize.Width, 0);
                // One to a row, each page is centred. In a spread the left page ends and the
                // right page starts half a column gap either side of the centre.
                double x = !_layout.TwoColumns
                    ? centerX - w / 2
                    : (_layout.Column[index] == 0
                        ? centerX - PageRowLayout.ColumnGap / 2 - w
                        : centerX + PageRowLayout.ColumnGap / 2);
                // Placed in viewport coordinates, content position minus scroll offset; the height
                // includes the spacing.
                child.Arrange(new Rect(x - _scrollOffset.X, _layout.Top[index] - _scrollOffset.Y, w, h));
            }

            return finalSize;
        }

        /// <summary>
        /// Rebuilds the row layout and, when its extent or row count changed, keeps the page
        /// at the top of the viewport at the same fraction of its height.
        /// </summary>
        private void UpdateMetrics(System.Collections.IList items)
        {
            // Captured from the old layout before it is replaced; -1 means nothing to keep.
            int anchorIndex = -1;
            double anchorFraction = 0;
            double oldExtent = _extentHeight;
            int oldRowCount = _layout.RowCount;
            if (_layout.Top.Length > 0 && _extentHeight > 0)
            {
                // The first page of the row; in a spread, the left page.
                anchorIndex = GetPageIndexAt(_scrollOffset.Y);
                if (anchorIndex >= 0 && anchorIndex < _layout.Top.Length)
                {
                    double top = _layout.Top[anchorIndex];
                    double height = _layout.Height[anchorIndex];
                    // Clamped to 0–1: a shorter page centred lower in its row can give a negative
                    // raw fraction.
                    if (height > 0)
                        anchorFraction = Math.Max(0, Math.Min(1, (_scrollOffset.Y - top) / height));
                }
            }

            _layout = PageRowLayout.Build(items, Spread, ItemSpacing);
            _extentHeight = _layout.ExtentHeight;
            _extentWidth = _layout.ExtentWidth;

            if (anchorIndex >= 0 && anchorIndex < _layout.Top.Length)
            {
                // Re-pin both when the height moved and when the row count did: either can
                // move the anchor page.
                if (Math.Abs(oldExtent - _extentHeight) > 0.5 || oldRowCount != _layout.RowCount)
                {
                    double newTop = _layout.Top[anchorIndex];
                    double newHeight = _layout.Height[anchorIndex];
                    // Offset 1200 on a page at 1000 with height 800 is fraction 0.25; if zoom
                    // moves that page to top 2000 with height 1600, the offset becomes 2400.
                    double target = newTop + anchorFraction * newHeight;
                    // Uses the previous measure's viewport; UpdateViewport clamps again
                    // afterwards.
                    double maxOffset = Math.Max(0, _extentHeight - _viewport.Height);
                    _scrollOffset.Y = Math.Max(0, Math.Min(target, maxOffset));
                    ScrollOwner?.InvalidateScrollInfo();
                }
            }
        }

        private void UpdateViewport(Size viewport)
        {
            // Only the upper bound is clamped here; every write elsewhere already keeps offsets at
            // 0 or more.
            bool changed = _viewport != viewport;
            _viewport = viewport;

            double maxY = Math.Max(0, _extentHeight - _viewport.Height);
            double maxX = Math.Max(0, _extentWidth - _viewport.Width);
            var clamped = new Point(
                Math.Min(_scrollOffset.X, maxX),
                Math.Min(_scrollOffset.Y, maxY));
            if (clamped != _scrollOffset)
            {
                _scrollOffset = clamped;
                changed = true;
            }

            // Tells the ScrollViewer only when the size or the offset actually changed.
            if (changed) ScrollOwner?.InvalidateScrollInfo();
        }

        /// <summary>
        /// Centres the content horizontally the first time the pane has a width, and keeps
        /// the same relative position across whenever the content width changes.
        /// </summary>
        private void AnchorHorizontally()
        {
            // With no width yet, centring waits for the first measure that has one.
            if (_viewport.Width <= 0) return;
            // Narrow content counts as viewport-wide, matching the arrange centre, so maxX becomes
            // 0 and the offset pins to 0.
            double contentWidth = Math.Max(_extentWidth, _viewport.Width);
            double maxX = Math.Max(0, contentWidth - _viewport.Width);

            if (!_horizontalCentered)
            {
                // First pass: start centred.
                _scrollOffset.X = maxX / 2;
                _horizontalCentered = true;
            }
            else if (_lastContentWidth > 0
                && Math.Abs(contentWidth - _lastContentWidth) > 0.5)
            {
                // The widest page flipping to another, or zoom: re-anchor at the same
                // fraction across instead of letting the clamp pin the content to its left
                // edge.
                double fraction = (_scrollOffset.X + _viewport.Width / 2) / _lastContentWidth;
                // Keeps the viewport's middle at the same fraction across: content 1000, viewport
                // 400 and offset 300 give 0.5, so at content 2000 the offset becomes 800.
                _scrollOffset.X = fraction * contentWidth - _viewport.Width / 2;
            }
            _scrollOffset.X = Math.Max(0, Math.Min(_scrollOffset.X, maxX));
            _lastContentWidth = contentWidth;

            ScrollOwner?.InvalidateScrollInfo();
        }

        private void GetRealizationRange(out int first, out int last)
        {
            // A negative CacheViewports counts as 0. Viewport 800, CacheViewports 1 and offset
            // 2000 realize the rows touching 1200 to 3600.
            double margin = Math.Max(0, CacheViewports) * _viewport.Height;
            double top = _scrollOffset.Y - margin;
            double bottom = _scrollOffset.Y + _viewport.Height + margin;

            // The rows the viewport and its margin touch; their page range is realized as
            // a block, so a spread comes along whole.
            int firstRow = _layout.RowAt(Math.Max(0, top));
            // Pulled to extent − 1 so the bottom lands inside the last row, not on its closing
            // boundary.
            int lastRow = _layout.RowAt(Math.Min(_extentHeight - 1, Math.Max(0, bottom)));
            // Only without rows; MeasureOverride returns before this when there are no items.
            if (firstRow < 0) { first = 0; last = 0; return; }
            if (lastRow < firstRow) lastRow = firstRow;

            first = _layout.RowFirst[firstRow];
            // RowFirst's closing entry equals the page count, so lastRow + 1 is always a valid
            // index.
            last = _layout.RowFirst[lastRow + 1] - 1;

            int count = _layout.Top.Length;
            if (last > count - 1) last = count - 1;
            if (last < first) last = first;
        }

        /// <summary>
        /// Generates the containers for pages <paramref name="first"/> to
        /// <paramref name="last"/>, moves each to its place in the child list and measures
        /// it at its page height.
        /// </summary>
        private void RealizeRange(int first, int last, ItemsControl itemsControl)
        {
            var generator = ItemContainerGenerator;
            GeneratorPosition startPos = generator.GeneratorPositionFromIndex(first);
            // Offset 0 means page first is already realized at child Index. Otherwise the position
            // names the realized item before it, and the new child goes right after that.
            int childIndex = startPos.Offset == 0 ? startPos.Index : startPos.Index + 1;

            // Starting at a realized item is allowed; pages already realized come back with
            // isNewlyRealized false.
            using (generator.StartAt(startPos, GeneratorDirection.Forward, true))
            {
                for (int index = first; index <= last; index++)
                {
                    // Null past the end of the items; stop there.
                    if (generator.GenerateNext(out bool isNewlyRealized) is not UIElement child)
                        return;

                    // Keeps the child list in item order, which GeneratorPosition(i, 0) mapping to
                    // child i depends on.
                    if (isNewlyRealized || childIndex >= InternalChildren.Count
                        || !ReferenceEquals(InternalChildren[childIndex], child))
                    {
                        int existing = InternalChildren.IndexOf(child);
                        if (existing >= 0)
                        {
                            RemoveInternalChildRange(existing, 1);
                            // Removing a child before the slot shifts the slot down by one.
                            if (existing < childIndex) childIndex--;
                        }

                        if (childIndex >= InternalChildren.Count)
                            AddInternalChild(child);
                        else
                            InsertInternalChild(childIndex, child);
                        generator.PrepareItemContainer(child);
                    }

                    // Page height is a known metric, so height is exact and width unbounded.
                    child.Measure(new Size(double.PositiveInfinity, _layout.Height[index]));
                    childIndex++;
                }
            }
        }

        private void CleanUpItems(int first, int last)
        {
            // Containers are dropped only when the generator can recycle them; otherwise all stay.
            if (ItemContainerGenerator is not IRecyclingItemContainerGenerator recycler)
                return;

            // Backwards, so removing child i leaves the positions of the children still to visit
            // unchanged.
            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                var position = new GeneratorPosition(i, 0);
                int index = ItemContainerGenerator.IndexFromGeneratorPosition(position);
                if (index < first || index > last)
                {
                    // Recycle before removing: the generator position refers to the child while it
                    // is still in the list.
                    recycler.Recycle(position, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    // These containers leave the child list; the next measure realizes whatever
                    // the range needs.
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Move:
                    RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Drop everything and start at the top, recentred on the next measure.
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

        public bool CanVerticallyScroll { get; set; } = true;
        public bool CanHorizontallyScroll { get; set; } = true;

        public double ExtentWidth => _extentWidth;
        public double ExtentHeight => _extentHeight;
        public double ViewportWidth => _viewport.Width;
        public double ViewportHeight => _viewport.Height;
        public double HorizontalOffset => _scrollOffset.X;
        public double VerticalOffset => _scrollOffset.Y;
        public ScrollViewer ScrollOwner { get; set; }

        public void SetVerticalOffset(double offset)
        {
            if (double.IsNaN(offset)) return;
            double maxOffset = Math.Max(0, _extentHeight - _viewport.Height);
            offset = Math.Max(0, Math.Min(offset, maxOffset));
            // Changes under 0.001 are ignored, so repeated equal requests trigger no measure.
            if (Math.Abs(offset - _scrollOffset.Y) < 0.001) return;
            _scrollOffset.Y = offset;
            // The vertical offset decides which rows are realized, so it needs a measure.
            InvalidateMeasure();
            ScrollOwner?.InvalidateScrollInfo();
        }

        public void SetHorizontalOffset(double offset)
        {
            if (double.IsNaN(offset)) return;
            double maxOffset = Math.Max(0, _extentWidth - _viewport.Width);
            offset = Math.Max(0, Math.Min(offset, maxOffset));
            if (Math.Abs(offset - _scrollOffset.X) < 0.001) return;
            _scrollOffset.X = offset;
            // The horizontal offset changes positions only, never the realized range, so arrange
            // suffices.
            InvalidateArrange();
            ScrollOwner?.InvalidateScrollInfo();
        }

        public void LineUp() => SetVerticalOffset(VerticalOffset - ScrollLineDelta);
        public void LineDown() => SetVerticalOffset(VerticalOffset + ScrollLineDelta);
        public void LineLeft() => SetHorizontalOffset(HorizontalOffset - ScrollLineDelta);
        public void LineRight() => SetHorizontalOffset(HorizontalOffset + ScrollLineDelta);
        public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - MouseWheelDelta);
        public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + MouseWheelDelta);
        public void MouseWheelLeft() => SetHorizontalOffset(HorizontalOffset - MouseWheelDelta);
        public void MouseWheelRight() => SetHorizontalOffset(HorizontalOffset + MouseWheelDelta);
        /// <summary>
        /// A page step is exactly one viewport.
        /// </summary>
        public void PageUp() => SetVerticalOffset(VerticalOffset - _viewport.Height);
        public void PageDown() => SetVerticalOffset(VerticalOffset + _viewport.Height);
        public void PageLeft() => SetHorizontalOffset(HorizontalOffset - _viewport.Width);
        public void PageRight() => SetHorizontalOffset(HorizontalOffset + _viewport.Width);

        /// <summary>
        /// The panel's answer when something inside a page asks to be brought into view. It
        /// only scrolls when the target lies outside the viewport, and falls back to the
        /// whole page when the visual's bounds can't be transformed to the panel.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            if (visual == null || rectangle.IsEmpty) return rectangle;
            var child = FindDirectChild(visual);
            if (child == null) return rectangle;

            int index = ItemContainerGenerator.IndexFromGeneratorPosition(
                new GeneratorPosition(InternalChildren.IndexOf(child), 0));
            if (index < 0 || index >= _layout.Top.Length) return rectangle;

            double top, bottom;
            try
            {
                // Children are arranged with the offset subtracted, so panel-space bounds plus the
                // offset give content Y.
                var b = visual.TransformToAncestor(this).TransformBounds(rectangle);
                top = b.Top + _scrollOffset.Y;
                bottom = b.Bottom + _scrollOffset.Y;
            }
            catch (InvalidOperationException)
            {
                // Transform failed, so the whole page stands in for the target.
                top = _layout.Top[index];
                bottom = top + _layout.Height[index];
            }

            // Scrolls vertically and minimally. A target at 1000–2500 below an 800 viewport goes
            // to 1000, since 2500 − 800 = 1700 would hide its top.
            if (top < _scrollOffset.Y)
                SetVerticalOffset(top);
            else if (bottom > _scrollOffset.Y + _viewport.Height)
                SetVerticalOffset(Math.Min(top, bottom - _viewport.Height));
            return rectangle;
        }

        private UIElement FindDirectChild(Visual visual)
        {
            // Nearest ancestor that is a realized page container; null when the visual is outside
            // all of them.
            for (DependencyObject d = visual; d != null; d = VisualTreeHelper.GetParent(d))
                if (d is UIElement e && InternalChildren.Contains(e)) return e;
            return null;
        }
    }
}
