using System.Windows;

namespace PdfAnnotator.Reading;

/// <summary>
/// A text-selection gesture resolved against a page's character geometry: the selected string plus the
/// selection rectangles, both in PDF page coordinates (the same space ink strokes live in).
/// </summary>
public sealed class TextSelection
{
    /// <summary>Characters whose vertical CENTERS are within this tolerance of the line's first character
    /// belong to the same line.</summary>
    private const double LineTolerancePt = 5;

    /// <summary>The page this selection belongs to.</summary>
    public int PageIndex { get; }

    /// <summary>The selected text, lines joined with newlines.</summary>
    public string Text { get; }

    /// <summary>The selection, one rectangle per line of text, PDF page coordinates.</summary>
    public IReadOnlyList<Rect> LineRects { get; }

    /// <summary>The page's full character list (document order) when the selection was built from a
    /// character range; null otherwise. FirstChar/LastChar index into this exact list.</summary>
    public IReadOnlyList<TextCharacter>? Chars { get; }
    /// <summary>
    /// Both stay -1 unless the selection came from a character range.
    /// </summary>
    public int FirstChar { get; }
    public int LastChar { get; }

    public TextSelection(int pageIndex, string text, IReadOnlyList<Rect> lineRects,
        IReadOnlyList<TextCharacter>? chars = null, int firstChar = -1, int lastChar = -1)
    {
        PageIndex = pageIndex;
        Text = text;
        LineRects = lineRects;
        Chars = chars;
        FirstChar = firstChar;
        LastChar = lastChar;
    }

    /// <summary>True when there is nothing meaningful to copy or highlight.</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text) || LineRects.Count == 0;

    /// <summary>
    /// Resolves a drag on one page: the nearest character to each endpoint, then every character from the
    /// first to the last in document order. Null when the page has no text.
    /// </summary>
    public static TextSelection? FromDrag(int pageIndex, IReadOnlyList<TextCharacter> chars, Point pdfStart, Point pdfEnd)
    {
        int a = NearestChar(chars, pdfStart), b = NearestChar(chars, pdfEnd);
        if (a < 0 || b < 0) return null;
        // A backwards drag is normalised so the range always runs forward in document order.
        if (a > b) (a, b) = (b, a);
        return FromRange(pageIndex, chars, a, b);
    }

    /// <summary>
    /// Builds the text block for a character range [first,last] given by index into the page's full
    /// character list. <paramref name="chars"/> must be that same page list.
    /// </summary>
    public static TextSelection FromRange(int pageIndex, IReadOnlyList<TextCharacter> chars, int first, int last)
    {
        // Line grouping only sees the characters inside [first,last], so every line rectangle hugs
        // just the selected glyphs of that line.
        List<List<TextCharacter>> lines = GroupLines(chars.Skip(first).Take(last - first + 1));
        var rects = new List<Rect>(lines.Count);
        var text = new System.Text.StringBuilder();
        foreach (List<TextCharacter> line in lines)
        {
            double l = line.Min(c => c.Bounds.Left);
            double r = line.Max(c => c.Bounds.Right);
            double t = line.Min(c => c.Bounds.Top);
            double b = line.Max(c => c.Bounds.Bottom);
            rects.Add(new Rect(l, t, r - l, b - t));
            // Lines are joined with CRLF.
            if (text.Length > 0) text.Append("\r\n");
            foreach (TextCharacter c in line) text.Append(c.Character);
        }
        return new TextSelection(pageIndex, text.ToString(), rects, chars, first, last);
    }

    /// <summary>
    /// Finds the indices of every character whose box centre lies inside any of the rects (each inflated
    /// by one point). Returns the first..last range, or (-1,-1) when none — used to recover the character
    /// range behind a mark's ink.
    /// </summary>
    public static (int First, int Last) RangeOf(IReadOnlyList<TextCharacter> chars, IEnumerable<Rect> rects)
    {
        // Rect is a struct, so Inflate changes a copy and the caller's rectangles stay untouched.
        List<Rect> inflated = rects.Select(r => { r.Inflate(1, 1); return r; }).ToList();
        int first = -1, last = -1;
        for (int i = 0; i < chars.Count; i++)
        {
            Rect b = chars[i].Bounds;
            var center = new Point(b.Left + b.Width / 2, b.Top + b.Height / 2);
            // The test uses the glyph centre, so a rectangle clipping only the edge of a glyph
            // does not claim it.
            if (!inflated.Any(r => r.Contains(center))) continue;
            // Only the first and last matching indices are kept; unmatched characters between them
            // still fall inside the returned range.
            if (first < 0) first = i;
            last = i;
        }
        return (first, last);
    }

    /// <summary>Index of the character nearest the point, or -1 when the page has no text at all.</summary>
    public static int NearestChar(IReadOnlyList<TextCharacter> chars, Point p)
    {
        int best = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < chars.Count; i++)
        {
            Rect b = chars[i].Bounds;
            // Squared distance is enough to compare, so no square root is taken; ties keep the
            // earlier character.
            double dx = p.X - (b.Left + b.Width / 2), dy = p.Y - (b.Top + b.Height / 2);
            double d = dx * dx + dy * dy;
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Splits a run of characters into lines: a character starts a new line when its box centre is more
    /// than the tolerance away from the centre of the current line's first character.
    /// </summary>
    private static List<List<TextCharacter>> GroupLines(IEnumerable<TextCharacter> chars)
    {
        var lines = new List<List<TextCharacter>>();
        List<TextCharacter>? line = null;
        // The sentinel never gets compared, because the first character always opens a line while
        // line is null.
        double refCenter = double.MinValue;
        foreach (TextCharacter c in chars)
        {
            double center = c.Bounds.Top + c.Bounds.Height / 2;
            // Each character is compared with the line's first character, not the previous one, so
            // a slowly drifting baseline still splits once it moves more than 5 points away.
            if (line == null || Math.Abs(center - refCenter) > LineTolerancePt)
            {
                line = [];
                lines.Add(line);
                refCenter = center;
            }
            line.Add(c);
        }
        return lines;
    }

    /// <summary>True when any rect of the first set overlaps any rect of the second by more than half a
    /// point in width and more than half the smaller rect's height.</summary>
    public static bool Overlaps(IReadOnlyList<Rect> a, IReadOnlyList<Rect> b)
    {
        foreach (Rect ra in a)
            foreach (Rect rb in b)
            {
                Rect i = Rect.Intersect(ra, rb);
                // Requiring more than half the smaller height keeps a mark on the line above or
                // below from counting just because its edge touches the selection. A 12-point line
                // and an 8-point band must share more than 4 points vertically.
                if (!i.IsEmpty && i.Width > 0.5 && i.Height > Math.Min(ra.Height, rb.Height) * 0.5) return true;
            }
        return false;
    }
}
