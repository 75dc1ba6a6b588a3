using System;
using System.Collections;

namespace PdfAnnotator
{
    /// <summary>
    /// How pages lay out in rows: one page to a row, or, in a spread, pairs of pages side by
    /// side — page <c>2k</c> on the left, <c>2k+1</c> on the right, a last odd page alone.
    /// Each page is centred vertically in its row.
    /// </summary>
    public sealed class PageRowLayout
    {
        /// <summary>
        /// Horizontal gap between the two pages of a spread; ExtentWidth counts it once.
        /// </summary>
        public const double ColumnGap = 12; // px

        /// <summary>Per page, content coordinates.</summary>
        public double[] Top = Array.Empty<double>();
        public double[] Height = Array.Empty<double>();
        public int[] Column = Array.Empty<int>();
        /// <summary>Rows: pages <c>[RowFirst[r], RowFirst[r+1])</c>, plus a closing entry
        /// that is the total height.</summary>
        public double[] RowTop = Array.Empty<double>();
        public int[] RowFirst = Array.Empty<int>();
        public double ExtentWidth;
        public double ExtentHeight;
        public bool TwoColumns;

        /// <summary>
        /// RowTop carries the closing entry, hence minus one; a built layout with no pages gives 0.
        /// </summary>
        public int RowCount => RowTop.Length - 1;

        /// <summary>
        /// The column a page takes in a spread: even pages on the left, odd pages on the
        /// right.
        /// </summary>
        private static int ColumnOf(int index, PageSpread spread) => index % 2;

        /// <summary>
        /// <paramref name="spacing"/>: the gap added below each page's height.
        /// </summary>
        public static PageRowLayout Build(IList items, PageSpread spread, double spacing)
            => Build(items.Count, i => items[i] as IPageLayoutItem, spread, spacing);

        private static PageRowLayout Build(
            int n, Func<int, IPageLayoutItem> item, PageSpread spread, double spacing)
        {
            // A spread with a single page lays out as one column.
            bool two = spread != PageSpread.Single && n > 1;
            var layout = new PageRowLayout
            {
                Top = new double[n],
                Height = new double[n],
                Column = new int[n],
                TwoColumns = two,
            };

            var tops = new System.Collections.Generic.List<double>(two ? n / 2 + 2 : n + 1);
            var firsts = new System.Collections.Generic.List<int>(two ? n / 2 + 2 : n + 1);
            double y = 0, cursorPairable = 0, cursorOdd = 0, widest = 0;

            for (int i = 0; i < n;)
            {
                // In a spread a row starting on the left column takes two pages; a run of 1
                // only at the end.
                int count = 1;
                // Rows start at even indices in a spread, so 5 pages give rows {0,1}, {2,3}, {4}.
                if (two && ColumnOf(i, spread) == 0 && i + 1 < n) count = 2;

                double rowHeight = 0;
                for (int k = i; k < i + count; k++)
                {
                    double h = item(k)?.LayoutHeight ?? 0;
                    double pageWidth = item(k)?.LayoutWidth ?? 0;
                    // A missing or zero-height page still takes 1 px, so row tops strictly
                    // increase and RowAt finds exactly one row.
                    if (h <= 0) h = 1;
                    layout.Height[k] = h + spacing;
                    rowHeight = Math.Max(rowHeight, h + spacing);
                    int column = two ? ColumnOf(k, spread) : 0;
                    layout.Column[k] = column;
                    if (column == 0) cursorPairable = Math.Max(cursorPairable, pageWidth);
                    else cursorOdd = Math.Max(cursorOdd, pageWidth);
                }
                for (int k = i; k < i + count; k++)
                    layout.Top[k] = y + (rowHeight - layout.Height[k]) / 2;

                tops.Add(y);
                firsts.Add(i);
                y += rowHeight;
                i += count;
            }

            tops.Add(y);
            firsts.Add(n);
            layout.RowTop = tops.ToArray();
            layout.RowFirst = firsts.ToArray();
            layout.ExtentHeight = y;
            // Both spread columns take the widest page of either: 600 and 550 give 2×600+12 =
            // 1212. One to a row, the widest page.
            layout.ExtentWidth = two ? 2 * Math.Max(cursorPairable, cursorOdd) + ColumnGap : cursorPairable;
            return layout;
        }

        /// <summary>The full row containing a content-space Y, clamped to the range.</summary>
        public int RowAt(double y)
        {
            int rows = RowCount;
            if (rows <= 0) return -1;
            int lo = 0, hi = rows - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (y < RowTop[mid]) hi = mid - 1;
                else if (y >= RowTop[mid + 1]) lo = mid + 1;
                else return mid;
            }
            // Reached only for y outside the rows: before the first gives 0, at or past the extent
            // the last row.
            return y < 0 ? 0 : rows - 1;
        }

        /// <summary>The first page of the row holding content-space Y.</summary>
        public int PageAt(double y)
        {
            int r = RowAt(y);
            return r >= 0 ? RowFirst[r] : -1;
        }

        /// <summary>Which full row a page belongs to.</summary>
        public int RowOf(int index)
        {
            if (index < 0 || RowCount <= 0) return -1;
            int lo = 0, hi = RowCount - 1;
            while (lo < hi)                                  // last row whose first page is <= index
            {
                // Rounds mid up so lo = mid always makes progress; an index past the last page
                // lands in the last row.
                int mid = (lo + hi + 1) / 2;
                if (RowFirst[mid] <= index) lo = mid; else hi = mid - 1;
            }
            return lo;
        }
    }
}
