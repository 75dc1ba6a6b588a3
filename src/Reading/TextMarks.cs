using PdfAnnotator.Annotations;
using System.Windows;
using System.Windows.Ink;

namespace PdfAnnotator.Reading;

/// <summary>
/// Behaviour for text marks (highlights and underlines) stored as tagged ink strokes: which marks
/// overlap a selection, what the popup should show, and which strokes to remove or add when a mark
/// is applied or cleared.
/// </summary>
public static class TextMarks
{
    /// <summary>
    /// One overlapping mark: its ink stroke, the decoded mark, and the character range its
    /// rectangles cover, or (-1,-1) when they cover no character centre.
    /// </summary>
    public sealed record Hit(Stroke Stroke, TextHighlight Mark, int First, int Last);

    /// <summary>Popup state for a selection: the shared highlight color (or null), whether it is fully
    /// underlined, and whether any mark touches it.</summary>
    public sealed record State(string? HighlightColor, bool Underlined, bool HasMarks);

    /// <summary>A selection's effective character range: the exact endpoints when the selection came
    /// from FromDrag (endpoint glyphs stay exact), else the range spanned by LineRects.</summary>
    private static (int First, int Last) RangeOfSelection(TextSelection sel, IReadOnlyList<TextCharacter> chars)
    {
        // The stored endpoints are only trusted when they index this same list instance; a
        // selection built against another character list falls back to recovering the range from
        // its rectangles.
        if (sel.FirstChar >= 0 && ReferenceEquals(sel.Chars, chars)) return (sel.FirstChar, sel.LastChar);
        return TextSelection.RangeOf(chars, sel.LineRects);
    }

    /// <summary>Every tagged mark with ink over the selection (optionally one kind only), together with
    /// the character range its rectangles cover.</summary>
    public static List<Hit> Overlapping(StrokeCollection strokes, TextSelection sel,
        IReadOnlyList<TextCharacter> chars, TextMarkKind? kind)
    {
        var result = new List<Hit>();
        foreach (Stroke s in strokes)
        {
            TextHighlight? m = TextHighlight.FromStroke(s);
            // Strokes that do not decode to a text mark are ordinary ink and are skipped.
            if (m == null || (kind != null && m.Kind != kind)) continue;
            List<Rect> rects = m.PdfRects();
            if (!TextSelection.Overlaps(sel.LineRects, rects)) continue;
            (int first, int last) = TextSelection.RangeOf(chars, rects);
            result.Add(new Hit(s, m, first, last));
        }
        return result;
    }

    /// <summary>Popup state: highlighted only if EVERY character in the selection is highlighted
    /// (single shared color), underlined only if every character is underlined.</summary>
    public static State StateOf(StrokeCollection strokes, TextSelection sel, IReadOnlyList<TextCharacter> chars)
    {
        (int first, int last) = RangeOfSelection(sel, chars);
        List<Hit> highlights = Overlapping(strokes, sel, chars, TextMarkKind.Highlight);
        List<Hit> underlines = Overlapping(strokes, sel, chars, TextMarkKind.Underline);
        // A mixed-color or partial highlight reports no color, so the popup shows no single color
        // as active.
        string? color = highlights.Count > 0 && SingleColor(highlights) && Covers(highlights, first, last)
            ? highlights[0].Mark.Color : null;
        return new State(color, underlines.Count > 0 && Covers(underlines, first, last),
            highlights.Count + underlines.Count > 0);
    }

    /// <summary>
    /// What applying a mark of the given kind and color to the selection does to the existing ink.
    /// If every overlapping mark of that kind is exactly the requested color and they cover the
    /// selection end to end → toggle off (remove them all). Otherwise remove the overlapping marks
    /// and add one new mark spanning the selection together with those marks' character ranges.
    /// </summary>
    public static Change Apply(StrokeCollection strokes, TextSelection sel,
        IReadOnlyList<TextCharacter> chars, TextMarkKind kind, string color)
    {
        (int first, int last) = RangeOfSelection(sel, chars);
        List<Hit> overlapping = Overlapping(strokes, sel, chars, kind);
        var removeStrokes = overlapping.Select(h => h.Stroke).ToList();

        // Color names compare case-insensitively, so "Yellow" and "yellow" count as the same color
        // and toggle off.
        if (overlapping.Count > 0 && overlapping.All(h => SameColor(h.Mark.Color, color)) && Covers(overlapping, first, last))
        {
            // Toggle off: the selection is already fully marked in this color.
            return new Change(removeStrokes, null, false);
        }

        // The new mark covers the union of the selection's character range and the ranges of every
        // overlapping mark being replaced, so a partially overlapped mark is extended, not lost.
        int unionFirst = first;
        int unionLast = last;
        // Marks whose rectangles cover no character centre (First = -1) still get removed but
        // cannot widen the range.
        foreach (Hit h in overlapping.Where(h => h.First >= 0))
        {
            // If the selection itself resolved to no characters, the first usable mark range seeds
            // the union.
            unionFirst = unionFirst < 0 ? h.First : Math.Min(unionFirst, h.First);
            unionLast = Math.Max(unionLast, h.Last);
        }
        // Without a valid union range the original selection is reused, so its rectangles and text
        // become the new mark.
        TextSelection unionSel = unionFirst >= 0 && unionLast >= unionFirst
            ? TextSelection.FromRange(sel.PageIndex, chars, unionFirst, unionLast) : sel;

        var mark = new TextHighlight
        {
            Kind = kind,
            Color = color,
            Text = unionSel.Text,
            Rects = unionSel.LineRects.Select(PageGeometry.PdfToLogical).ToList()
        };
        // IsNew is true only when nothing of this kind overlapped; replacing or extending a mark
        // is not new.
        return new Change(removeStrokes, mark.ToStroke(), overlapping.Count == 0);
    }

    /// <summary>The single mark whose band (inflated one point; four below when underlined so the thin
    /// underline band is fully covered) contains the given PDF point, or null.</summary>
    public static TextHighlight? MarkAt(StrokeCollection strokes, Point pdfPoint)
    {
        // A highlight under the point wins over an underline; among several underlines the first one
        // in the collection is returned.
        TextHighlight? underline = null;
        foreach (Stroke s in strokes)
        {
            TextHighlight? m = TextHighlight.FromStroke(s);
            if (m == null) continue;
            // The band grows one point left, right and above, and one point below for highlights
            // or three for underlines. A 10-point-tall rect becomes 12 tall as a highlight and 14
            // as an underline.
            double below = m.Kind == TextMarkKind.Underline ? 3 : 1;
            bool hit = m.PdfRects().Any(r => new Rect(r.Left - 1, r.Top - 1, r.Width + 2, r.Height + 1 + below)
                .Contains(pdfPoint));
            if (!hit) continue;
            // A highlight returns at once; an underline is only kept as a fallback in case a
            // highlight turns up later.
            if (m.Kind == TextMarkKind.Highlight) return m;
            underline ??= m;
        }
        return underline;
    }

    /// <summary>Every tagged mark ink that overlaps the selection (both kinds).</summary>
    public static List<Stroke> ClearAll(StrokeCollection strokes, TextSelection sel, IReadOnlyList<TextCharacter> chars)
        => Overlapping(strokes, sel, chars, null).Select(h => h.Stroke).ToList();

    /// <summary>True when a character run [first,last] is covered end to end (full overlap union) by the hits.</summary>
    private static bool Covers(List<Hit> hits, int first, int last)
    {
        // An empty range (first = -1) never counts as covered.
        if (first < 0) return false;
        for (int i = first; i <= last; i++)
            if (!hits.Any(h => h.First >= 0 && i >= h.First && i <= h.Last)) return false;
        return true;
    }

    private static bool SingleColor(List<Hit> hits) => hits.All(h => SameColor(h.Mark.Color, hits[0].Mark.Color));

    private static bool SameColor(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>A remove list plus an optional single mark to add. IsNew means no mark existed before.</summary>
    public sealed record Change(List<Stroke> Remove, Stroke? Add, bool IsNew);
}
