using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PdfAnnotator;

/// <summary>
/// Text replacement layer. Source text is covered by an opaque fill in its background colour, and the translated
/// text is rendered over it as real selectable TextBlock content. Overlapping boxes are resolved first. The target
/// font size is fitted to the original shape with a per-line readability bound, which is never larger than the
/// original glyphs. A block that falls below that bound may grow downward into the free space below it. Shaped
/// multi-region sources get one cover per region, and the text flows across them.
/// </summary>
public static partial class TranslationOverlay
{
    const string ClosingPunctuation = "。，、；：？！）》」』】”’,.;:?!)";
    const double MinFontSize = 4;
    const double ReadableRatio = 0.7;

    static readonly Typeface TextTypeface = new Typeface(
        new FontFamily("Microsoft YaHei UI, Microsoft YaHei, SimSun"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    static readonly Typeface BoldTypeface = new Typeface(TextTypeface.FontFamily, FontStyles.Normal,
        FontWeights.Bold, FontStretches.Normal);

    public sealed record BlockLayout(
        TranslatedBlock Block,
        double OriginalFont,
        // Actual font after fitting.
        double FontSize,
        // True when the block was extended downward into free space.
        bool Extended,
        // True when the text does not fit its box and is clipped at the bottom.
        bool Clipped);

    static bool SameText(string source, string target)
    {
        static string Squash(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return string.Equals(Squash(source), Squash(target), StringComparison.OrdinalIgnoreCase);
    }

    public static void Populate(Canvas canvas, IReadOnlyList<TranslatedBlock> blocks, bool darkTheme,
        double pixelsPerDip, string? targetLanguage = null)
    {
        canvas.Children.Clear();
        if (blocks == null || blocks.Count == 0) return;

        // Converts PDF points to WPF device-independent pixels: 1 pt is 96/72 ≈ 1.333 px, so a 12
        // pt line becomes 16 px.
        const double ptToPx = 96.0 / 72.0;
        // Sources are prepared once in block order and their overlaps are resolved. Each block is then rendered at
        // its final size.
        var prepared = new List<(TranslatedBlock Block, Rect Rect)>(blocks.Count);
        foreach (var block in blocks)
        {
            // Skips blocks smaller than 8×6 px, blocks with an empty target, and blocks whose
            // target matches the source once whitespace and case are ignored. The source text
            // stays visible for these.
            if (string.IsNullOrEmpty(block.Target) || block.W * ptToPx < 8 || block.H * ptToPx < 6
                || SameText(block.Source, block.Target) || TranslationManager.IsShortcutText(block.Source)
                || TranslationManager.IsTechnicalLabel(block.Source))
                continue;
            // Grows the rectangle by 1 px on every side, so the cover reaches past the source
            // edges. A 10×5 pt block becomes 15.33×8.67 px at an offset of −1.
            prepared.Add((block, new Rect(block.X * ptToPx - 1, block.Y * ptToPx - 1,
                block.W * ptToPx + 2, block.H * ptToPx + 2)));
        }
        // Overlaps must be settled before anything is drawn, because every later size comes from
        // these adjusted rectangles.
        ResolveOverlaps(prepared);

        foreach (var (block, source) in prepared)
        {
            double x = source.X, y = source.Y;
            double w = source.Width, h = source.Height;
            var bg = ArgbToColor(block.Bg);
            var darkText = block.DarkText;
            if (darkTheme)
            {
                bg = InvertForDarkTheme(bg);
                // The inverted background flips light and dark, so the choice of fallback text
                // colour flips with it.
                darkText = !darkText;
            }
            var fg = TextForeground(block, bg, darkText, darkTheme);
            var family = block.Bold ? BoldTypeface : TextTypeface;

            // Leaves 3 px of horizontal and 2 px of vertical room for the border padding. Each is
            // never less than 4.
            double innerW = Math.Max(4, w - 3);
            double innerH = Math.Max(4, h - 2);
            double lineCap = block.LineH * ptToPx;

            // Without a known line height, estimate it from the source length and the box shape.
            if (lineCap <= 0 && !string.IsNullOrEmpty(block.Source) && w > 1)
            {
                // Treats the source as roughly square cells to guess its line count. For example,
                // 40 characters in a box with innerH 30 and w 60 give sqrt(0.5·40·30/60) =
                // sqrt(10) ≈ 3.16, which rounds to 3 lines and a lineCap of 10. The result is at
                // least 1 line.
                var est = Math.Max(1, Math.Round(Math.Sqrt(0.5 * block.Source.Length * innerH / w)));
                lineCap = innerH / est;
            }
            // The largest font is the line pitch divided by 1.2, and never below 5. With no line
            // information the font is unbounded here, and FitFontSize still caps it at 40.
            double maxFontSize = lineCap > 0 ? Math.Max(5, lineCap / 1.2) : double.MaxValue;

            // Shaped multi-line backgrounds get one fill per source region, and the translation flows across them.
            if (block.Shape is { Count: > 1 } shaped)
            {
                var regions = shaped.Select(r => Rect.Intersect(source,
                    new Rect(r[0] * ptToPx - 1, r[1] * ptToPx - 1, r[2] * ptToPx + 2, r[3] * ptToPx + 2)))
                    .Where(r => !r.IsEmpty && r.Width > 4 && r.Height > 4).ToList();
                if (regions.Count > 0)
                {
                    DrawShaped(canvas, block, regions, bg, fg, family, maxFontSize, pixelsPerDip);
                    continue;
                }
            }

            // Fit to the original frame.
            double fontSize = FitFontSize(block.Target, innerW, innerH, maxFontSize, pixelsPerDip, family,
                out var coverageOk);

            // Below the readability bound: extend downward into the free space below the block.
            double readable = double.IsInfinity(maxFontSize) ? MinFontSize : Math.Max(MinFontSize, maxFontSize * ReadableRatio);
            double growBudget = block.FreeBelow * ptToPx;
            double needH = h;
            if (fontSize < readable && growBudget > 0)
            {
                double higher = FitFontSize(block.Target, innerW, innerH + growBudget, maxFontSize, pixelsPerDip,
                    family, out var higherOk);
                // Grows the font only up to the readability bound, and never below the size that
                // fitted the original frame.
                fontSize = Math.Max(fontSize, Math.Min(readable, higher));
                var need = CreateText(block.Target, fontSize, innerW, pixelsPerDip, family).Height;
                // The new height lies between the original height and height plus the free space
                // below. The +2 matches the padding removed from innerH.
                needH = Math.Min(h + growBudget, Math.Max(h, need + 2));
                innerH = Math.Max(4, needH - 2);
                coverageOk = higherOk || need <= innerH;
            }

            int lineCount = MeasureLineCount(block.Target, fontSize, innerW, pixelsPerDip, family);
            // The line pitch is at least 1.15 × font, so lines never overlap. It spreads out to
            // fill the box, but never beyond twice the font size.
            double lineHeight = Math.Max(fontSize * 1.15, Math.Min(innerH / lineCount, fontSize * 2));
            var text = new TextBlock
            {
                Text = block.Target,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = family.FontFamily,
                FontWeight = family.Weight,
                FontSize = fontSize,
                TextAlignment = block.Centered ? TextAlignment.Center : TextAlignment.Left,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = lineHeight,
                VerticalAlignment = coverageOk ? VerticalAlignment.Center : VerticalAlignment.Top,
                Foreground = new SolidColorBrush(fg)
            };
            // The translation's language picks the right glyph forms (Japanese vs Chinese, …).
            if (!string.IsNullOrEmpty(targetLanguage))
                text.Language = System.Windows.Markup.XmlLanguage.GetLanguage(targetLanguage);
            // The 0.5 px tolerance keeps rounding noise from marking a block as extended.
            bool extended = needH > h + 0.5;
            var cover = new Border
            {
                Width = w,
                Height = needH,
                Background = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(1),
                SnapsToDevicePixels = true,
                UseLayoutRounding = false,
                ClipToBounds = true,
                Child = text,
                Tag = new BlockLayout(block, double.IsInfinity(maxFontSize) ? 0 : maxFontSize, fontSize, extended,
                    !coverageOk)
            };
            Canvas.SetLeft(cover, x);
            Canvas.SetTop(cover, y);
            canvas.Children.Add(cover);
        }
    }

    static void DrawShaped(Canvas canvas, TranslatedBlock block, List<Rect> regions, Color bg, Color fg,
        Typeface face, double maxFont, double pixelsPerDip)
    {
        // One font for the whole flow; shrink it only until every region's sequential share fits there.
        var font = Math.Min(40, maxFont);
        List<string> parts;
        while (true)
        {
            parts = FlowIntoRegions(block.Target, regions, font, pixelsPerDip, face, out var fits);
            // Shrinks by 7% each step, for example 40 to 37.2 to 34.6. It stops at 4 even if the
            // text still does not fit.
            if (fits || font <= MinFontSize) break;
            font = Math.Max(MinFontSize, font * 0.93);
        }

        for (int i = 0; i < regions.Count; i++)
        {
            var r = regions[i];
            var text = new TextBlock
            {
                Text = i < parts.Count ? parts[i] : string.Empty,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = face.FontFamily,
                FontWeight = face.Weight,
                FontSize = font,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = font * 1.15,
                Foreground = new SolidColorBrush(fg)
            };
            var cover = new Border
            {
                Width = r.Width,
                Height = r.Height,
                Background = new SolidColorBrush(bg),
                Padding = new Thickness(1),
                SnapsToDevicePixels = true,
                UseLayoutRounding = false,
                ClipToBounds = true,
                Child = text,
                Tag = i == 0 ? new BlockLayout(block, double.IsInfinity(maxFont) ? 0 : maxFont, font, false, false) : null
            };
            Canvas.SetLeft(cover, r.X);
            Canvas.SetTop(cover, r.Y);
            canvas.Children.Add(cover);
        }
    }

    /// <summary>Distributes the text over the drawn regions in order, cutting each at the width its own text actually
    /// occupies; <paramref name="complete"/> reports whether every character found a line.</summary>
    static List<string> FlowIntoRegions(string text, List<Rect> regions, double fontSize, double pixelsPerDip,
        Typeface face, out bool complete)
    {
        // Characters from U+2E80 upward (the CJK ranges) do not count as word characters, so CJK
        // text may break between any two characters. Latin words break only at spaces.
        static bool IsWordChar(char ch) => ch < 0x2E80 && char.IsLetterOrDigit(ch);

        var parts = new List<string>();
        int start = 0;
        foreach (var r in regions)
        {
            var boxW = Math.Max(4, r.Width - 3);
            var boxH = Math.Max(4, r.Height - 2);
            var rest = text[start..];
            int take;
            if (TextFits(rest, fontSize, boxW, boxH, pixelsPerDip, face))
            {
                take = rest.Length;
            }
            else
            {
                int lo = 0, hi = rest.Length;
                while (lo < hi)
                {
                    // Rounds the midpoint up so that lo always moves when the prefix fits.
                    // Rounding down would loop forever once hi = lo + 1.
                    int mid = (lo + hi + 1) / 2;
                    if (TextFits(rest[..mid], fontSize, boxW, boxH, pixelsPerDip, face)) lo = mid; else hi = mid - 1;
                }
                take = lo;
                // Never cuts between the two halves of a surrogate pair.
                if (take > 0 && take < rest.Length && char.IsLowSurrogate(rest[take])) take--;
                // A closing mark must never open the next line.
                if (take > 1 && take < rest.Length && ClosingPunctuation.IndexOf(rest[take]) >= 0) take--;
                // Prefer the last word break inside this region; with no space in reach the pixel cut stands.
                if (take > 0 && take < rest.Length && IsWordChar(rest[take - 1]) && IsWordChar(rest[take]))
                {
                    // Looks back at most 20 characters for a space. sp > 0 keeps the region from
                    // ending up with an empty part.
                    var sp = rest.LastIndexOf(' ', take - 1, Math.Min(take, 20));
                    if (sp > 0) take = sp;
                }
            }
            parts.Add(rest[..take].Trim());
            start += take;
            while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
            if (start >= text.Length) break;
        }
        complete = start >= text.Length;
        return parts;
    }

    static bool ShapeTouches(TranslatedBlock block, Rect other)
    {
        var shape = block.Shape;
        // A block without multiple regions counts as touching anything its rectangle meets.
        if (shape == null || shape.Count <= 1) return true;
        return shape.Any(r => new Rect(r[0] * (96.0 / 72.0) - 1, r[1] * (96.0 / 72.0) - 1,
            r[2] * (96.0 / 72.0) + 2, r[3] * (96.0 / 72.0) + 2).IntersectsWith(other));
    }

    /// <summary>Returns the largest FontSize (<= maxFontSize, floored at 4) at which the text fits the
    /// box; "fits" when laying out the text at that FontSize produces a measure of at most
    /// maxWidth x maxHeight.</summary>
    static double FitFontSize(string text, double maxWidth, double maxHeight, double maxFontSize,
        double pixelsPerDip, Typeface face, out bool fits)
    {
        // The font can never be taller than the box itself. The cap is also 40 when neither bound
        // is smaller.
        var hi = Math.Min(Math.Min(40, maxFontSize), maxHeight);
        if (hi <= MinFontSize)
        {
            fits = TextFits(text, MinFontSize, maxWidth, maxHeight, pixelsPerDip, face);
            return MinFontSize;
        }
        if (TextFits(text, hi, maxWidth, maxHeight, pixelsPerDip, face)) { fits = true; return hi; }

        // Binary search between the last known-bad and last known-good sizes.
        if (!TextFits(text, MinFontSize, maxWidth, maxHeight, pixelsPerDip, face))
        {
            // Even the minimum font overflows; the caller still draws at MinFontSize and records the block as
            // clipped.
            fits = false;
            return MinFontSize;
        }
        var lo = MinFontSize;
        // Ten halvings narrow a span of 36 (4 to 40) to about 0.035. lo always stays a size that
        // fits.
        for (int i = 0; i < 10; i++)
        {
            var mid = (lo + hi) / 2;
            if (TextFits(text, mid, maxWidth, maxHeight, pixelsPerDip, face)) lo = mid; else hi = mid;
        }
        fits = true;
        return lo;
    }

    static bool TextFits(string text, double fontSize, double maxWidth, double maxHeight,
        double pixelsPerDip, Typeface face)
    {
        var ft = CreateText(text, fontSize, maxWidth, pixelsPerDip, face);
        // The width is checked too, because a single unbreakable run wider than MaxTextWidth
        // overflows sideways without adding height.
        return ft.Height <= maxHeight && ft.Width <= maxWidth;
    }

    static int MeasureLineCount(string text, double fontSize, double maxWidth, double pixelsPerDip,
        Typeface face)
    {
        var ft = CreateText(text, fontSize, maxWidth, pixelsPerDip, face);
        // FormattedText does not expose a line count, so estimate it from the height at the line height
        // used by CreateText.
        return Math.Max(1, (int)Math.Round(ft.Height / (fontSize * 1.15)));
    }

    static FormattedText CreateText(string text, double fontSize, double maxWidth, double pixelsPerDip,
        Typeface face)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            face,
            fontSize,
            Brushes.Black,
            pixelsPerDip)
        {
            MaxTextWidth = maxWidth,
            LineHeight = fontSize * 1.15
        };
    }

    static Color ArgbToColor(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    static Color TextForeground(TranslatedBlock block, Color bg, bool darkText, bool darkTheme)
    {
        var fallback = darkText
            ? Color.FromRgb(0x1A, 0x1A, 0x1A)
            : Color.FromRgb(0xF0, 0xF0, 0xF0);
        if (block.TextColor == 0) return fallback;
        // Forces full alpha. A stored value of 0 means that no text colour was recorded.
        var color = ArgbToColor(block.TextColor | 0xFF000000);
        if (darkTheme) color = InvertForDarkTheme(color);
        // A colour that reaches less than 3:1 contrast against the final background is replaced by
        // the near-black or near-white fallback.
        return ContrastRatio(color, bg) >= 3.0 ? color : fallback;
    }

    static double ContrastRatio(Color a, Color b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        // The ratio runs from 1 (identical luminance) to 21 (black against white).
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    static double RelativeLuminance(Color c)
    {
        double Lin(byte v)
        {
            var s = v / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    static Color InvertForDarkTheme(Color c) => Color.FromArgb(c.A,
        (byte)(255 - c.R * 0.745), (byte)(255 - c.G * 0.745), (byte)(255 - c.B * 0.745));
}
