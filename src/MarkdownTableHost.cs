/*
 * Hosts a Markdown table as a WPF grid whose column widths are computed from the cell text instead
 * of being left to the grid. Each cell text block is wrapped in a padded, ruled cell; the grid
 * sits in a left-aligned outer border inside a horizontal-only scroll viewer. Once the control is
 * in a visual tree, the first measure pass measures every cell for its unwrapped width and its
 * narrowest acceptable width. Every measure pass then turns the available width into fixed column
 * widths through Distribute and Spread, and whatever still does not fit is left to horizontal
 * scrolling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using static PdfAnnotator.MarkdownRenderer;

namespace PdfAnnotator;

/// <summary>
/// Markdown 表格容器：网格线 + 按内容分配列宽 + 放不下时横向滚动。
///
/// 每列先量两个宽度：自然宽（整格不折行）和下限（最长的不可断块；短格取自然宽，不折行）。
/// 可用宽度够就按自然宽；不够时在下限与目标宽之间按比例匀出余量；
/// 连下限都放不下就取下限，缺口交给横向滚动。
/// </summary>
public sealed class MarkdownTableHost : Decorator
{
    // 单元格内边距，单位 DIP。
    private const double CellPadX = 6, CellPadY = 2;

    /// <summary>
    /// Rows of cell text blocks with row 0 as the header; every row needs at least as many entries
    /// as row 0, because the constructor indexes each row up to that count.
    /// </summary>
    private readonly List<List<TextBlock>> _cells;
    /// <summary>
    /// Taken from the first row; zero for an empty table, which makes NaturalWidth and
    /// MeasureOverride skip all width work.
    /// </summary>
    private readonly int _columns;
    private readonly ScrollViewer _scroll;
    private readonly Grid _grid = new();
    /// <summary>
    /// Filled by MeasureContent on first use and never recomputed, so later changes to cell text or
    /// font size do not reach these widths.
    /// </summary>
    private double[]? _natural, _min;   // 内含 Padding

    public MarkdownTableHost(MdTable table, List<List<TextBlock>> cells, Brush rule, Brush headerBackground)
    {
        Table = table; _cells = cells; _columns = cells.Count > 0 ? cells[0].Count : 0;
        for (int c = 0; c < _columns; c++)
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        for (int r = 0; r < cells.Count; r++)
        {
            _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < _columns; c++)
            {
                var outer = new Border
                {
                    Child = cells[r][c],
                    Padding = new Thickness(CellPadX, CellPadY, CellPadX, CellPadY),
                    // 每格只画右边和下边，表格的左/上外沿由外层边框补上
                    BorderThickness = new Thickness(0, 0, 1, 1), BorderBrush = rule,
                    Background = r == 0 ? headerBackground : null
                };
                Grid.SetRow(outer, r); Grid.SetColumn(outer, c);
                _grid.Children.Add(outer);
            }
        }
        // 把整张网格裹在左对齐的边框里：它只画左/上边，与各格的右/下边合成完整的网格线
        var box = new Border
        {
            Child = _grid, BorderThickness = new Thickness(1, 1, 0, 0), BorderBrush = rule,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Not focusable, so the viewer itself does not take keyboard focus.
        _scroll = new HorizontalOnlyScrollViewer
        {
            Content = box, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
        };
        // 资源里有 ModernScrollViewer 样式时用它，与其他列表的滚动条外观一致
        if (Application.Current?.TryFindResource("ModernScrollViewer") is Style ms) _scroll.Style = ms;
        Child = _scroll;
    }

    public MdTable Table { get; }

    /// <summary>自然宽 = Σ 各列自然宽（含 Padding 与格线）+ 外框左边线。尚未挂到可视树上时为 0。</summary>
    public double NaturalWidth
    {
        get
        {
            // Nothing is measured before the control is attached to a presentation source; the
            // first call after that fills the cache that MeasureOverride also uses.
            if (_columns == 0 || PresentationSource.FromVisual(this) == null) return 0;
            if (_natural == null) MeasureContent();
            // The +1 is the outer box's left rule; each column's natural width already includes
            // its own right rule.
            return Sum(_natural!) + 1;
        }
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (_columns > 0)
        {
            if (_natural == null) MeasureContent();
            // 留出外框左边线的 1px
            double[] w = Distribute(double.IsInfinity(constraint.Width) ? double.PositiveInfinity : constraint.Width - 1);
            bool changed = false;
            for (int c = 0; c < _columns; c++)
                if (Math.Abs(_grid.ColumnDefinitions[c].Width.Value - w[c]) > .5)
                {
                    _grid.ColumnDefinitions[c].Width = new GridLength(w[c]);
                    changed = true;
                }
            // 列宽变了：从网格向上到本控件逐层失效测量，外层才会测到新的宽度
            if (changed)
                for (DependencyObject? n = _grid; n != null && n != this; n = VisualTreeHelper.GetParent(n))
                    (n as UIElement)?.InvalidateMeasure();
        }
        return base.MeasureOverride(constraint);
    }

    private void MeasureContent()
    {
        _natural = new double[_columns]; _min = new double[_columns];
        // PixelsPerDip goes to FormattedText so token widths follow the current DPI.
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // 6 + 6 padding plus a 1 DIP rule.
        const double sideways = 13;   // 左右 Padding + 一条竖格线
        for (int r = 0; r < _cells.Count; r++)
            for (int c = 0; c < _columns; c++)
            {
                var tb = _cells[r][c];
                double fs = tb.FontSize;
                // With unlimited width the block does not wrap, so DesiredSize.Width is the cell's
                // unwrapped width.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double nat = Math.Ceiling(tb.DesiredSize.Width) + sideways;
                _natural[c] = Math.Max(_natural[c], nat);

                // 下限：这格最窄能缩到多宽
                double floor;
                // The short-cell test uses the cell's own font size. At 14 DIP, a body cell whose
                // text is at most 70 wide (84 for the header) keeps its natural width as its
                // floor. A 300-wide cell whose longest token is 500 gets min(500, 224) + 13 = 237.
                if (nat - sideways <= fs * (r == 0 ? 6 : 5))
                    floor = nat;   // 短格不折行
                else
                    floor = Math.Min(LongestTokenWidth(tb, dip), fs * 16) + sideways;   // 上限兜住长 URL 等单 token
                // Each column keeps the largest natural width and the largest floor over all its
                // rows.
                _min[c] = Math.Max(_min[c], floor);
            }
    }

    private double[] Distribute(double available)
    {
        double[] nat = _natural!;
        // The first header cell's font size scales the 8- and 20-character targets for all
        // columns.
        double fs = _cells[0][0].FontSize;
        var soft = new double[_columns];   // 较窄的目标：至多 8 个字宽，但不低于下限
        var want = new double[_columns];   // 较宽的目标：至多 20 个字宽
        for (int c = 0; c < _columns; c++)
        {
            // At 14 DIP, a column with natural 400 and floor 100 gets soft = max(100, min(400,
            // 112)) = 112 and want = max(112, min(400, 280)) = 280.
            soft[c] = Math.Max(_min![c], Math.Min(nat[c], fs * 8));
            want[c] = Math.Max(soft[c], Math.Min(nat[c], fs * 20));
        }
        // Tiers are tried widest first, so the result lies between the two targets of the first
        // tier that fits.
        if (Sum(nat) <= available) return nat;   // 够了就原样
        if (Sum(want) <= available) return Spread(want, nat, available);
        if (Sum(soft) <= available) return Spread(soft, want, available);
        return soft;   // 放不下就取窄目标，缺口交给横向滚动
    }

    private double[] Spread(double[] from, double[] to, double available)
    {
        // Example: from [100, 200], to [150, 400], available 400 gives slack 100 and capacity 250,
        // so the widths become 100 + 20 = 120 and 200 + 80 = 280, which fill exactly 400.
        double slack = available - Sum(from), capacity = 0;
        for (int c = 0; c < _columns; c++) capacity += to[c] - from[c];
        var result = new double[_columns];
        for (int c = 0; c < _columns; c++)
            result[c] = Math.Floor(capacity <= 0 ? from[c] : from[c] + slack * (to[c] - from[c]) / capacity);
        return result;
    }

    private static double Sum(double[] a) { double s = 0; foreach (var x in a) s += x; return s; }

    /// <summary>按 WPF 折行粒度（空白 / CJK 字符）劈块，返回最长块的像素宽。</summary>
    private static double LongestTokenWidth(TextBlock tb, double dip)
    {
        // Only the plain text is read, and it is measured with the block's own typeface and size
        // regardless of formatting inside the block.
        string text = new TextRange(tb.ContentStart, tb.ContentEnd).Text;
        var typeface = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
        double max = 0; int start = -1;
        for (int i = 0; i <= text.Length; i++)
        {
            // Whitespace and characters above 0x2E80 end the current run; any other character
            // extends it.
            bool atomBreak = i == text.Length || char.IsWhiteSpace(text[i]) || text[i] > 0x2E80;   // 空白 / 汉字都可断
            if (!atomBreak) { if (start < 0) start = i; continue; }
            // A finished run, such as a URL or a Latin word, is measured as one unbreakable block.
            if (start >= 0) { max = Math.Max(max, Measure(text[start..i], typeface, tb.FontSize, dip)); start = -1; }
            if (i < text.Length && text[i] > 0x2E80) max = Math.Max(max, Measure(text[i].ToString(), typeface, tb.FontSize, dip));   // 单个 CJK 字符也是独立的块
        }
        return Math.Ceiling(max);
    }

    private static double Measure(string s, Typeface typeface, double size, double dip)
        => new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, size, Brushes.Black, dip).WidthIncludingTrailingWhitespace;

    /// <summary>Shift+滚轮横向滚动；普通滚轮不在这里处理，交给外层滚动。</summary>
    private sealed class HorizontalOnlyScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Registered with handledEventsToo, so Shift+wheel still scrolls when an inner element has
        /// already marked the preview event handled; without Shift, or when nothing is scrollable,
        /// the event is left alone.
        /// </summary>
        public HorizontalOnlyScrollViewer()
            => AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler((_, e) =>
            {
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || ScrollableWidth <= 0) return;
                // A positive delta lowers the offset and moves the view left; the raw delta is
                // used as the distance.
                ScrollToHorizontalOffset(HorizontalOffset - e.Delta);
                e.Handled = true;
            }), handledEventsToo: true);
        /// <summary>
        /// The empty override stops the base viewer from consuming plain wheel events, so they
        /// bubble up to an enclosing scroll viewer.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e) { }
    }
}
