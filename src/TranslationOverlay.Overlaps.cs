using System.Windows;

namespace PdfAnnotator;

public static partial class TranslationOverlay
{
    /// <summary>
    /// Trims the cover rectangles so that no two overlap: of two stacked blocks the upper one ends
    /// where the lower one starts; of two blocks side by side the left one ends where the right one
    /// starts. A shaped block only counts as overlapping where one of its regions meets the other
    /// rectangle. No rectangle is trimmed below 4 px.
    /// </summary>
    static void ResolveOverlaps(List<(TranslatedBlock Block, Rect Rect)> items)
    {
        for (int i = 0; i < items.Count; i++)
        {
            for (int j = i + 1; j < items.Count; j++)
            {
                var a = items[i].Rect;
                var b = items[j].Rect;
                var ix = Rect.Intersect(a, b);
                if (ix.IsEmpty || ix.Width <= 0 || ix.Height <= 0) continue;
                if (!ShapeTouches(items[i].Block, b) || !ShapeTouches(items[j].Block, a)) continue;
                if (ix.Height <= ix.Width)
                {
                    var (upper, lower, k) = a.Top <= b.Top ? (a, b, i) : (b, a, j);
                    var height = Math.Max(4, Math.Min(upper.Height, lower.Top - upper.Top));
                    items[k] = (items[k].Block, new Rect(upper.X, upper.Y, upper.Width, height));
                }
                else
                {
                    var (left, right, k) = a.Left <= b.Left ? (a, b, i) : (b, a, j);
                    var width = Math.Max(4, Math.Min(left.Width, right.Left - left.Left));
                    items[k] = (items[k].Block, new Rect(left.X, left.Y, width, left.Height));
                }
            }
        }
    }
}
