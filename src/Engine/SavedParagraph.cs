using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PdfAnnotator.Engine;

/// <summary>Hidden annotation markup for text edits.
///
/// v2 (<see cref="EncodeHint"/> / <see cref="DecodeHint"/>): a paragraph edit saves its reflow
/// geometry, so reopening restores the paragraph as one block. The legacy v1 read path
/// (<see cref="Decode"/>) remains for markup written by older builds.
/// The JSON under the <see cref="Tag"/> marker holds the edit's geometry and the placement matrix
/// the measurement was taken under (text-space → form space).</summary>
public static class SavedParagraph
{
    public const string Tag = "DeftText";
    public const string Key = "DeftPara";

    /// <summary>
    /// Stored property names are camelCase; renaming a Payload property stops older markup from
    /// reading that field.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    sealed class Payload
    {
        /// <summary>
        /// Defaults to 1, so a payload without a "v" field is read as legacy v1.
        /// </summary>
        public int V { get; set; } = 1;
        public string Text { get; set; } = "";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public double Size { get; set; }
        public uint Color { get; set; }
        public string Family { get; set; } = "";
        public double X { get; set; }
        public double Baseline { get; set; }
        public double Width { get; set; }
        public double LineHeight { get; set; }
        public double ParaSpacing { get; set; }
        public double FirstIndent { get; set; }
        public double Indent { get; set; }
        public int Align { get; set; }
        public bool KeepLines { get; set; }
        public int[] Breaks { get; set; } = Array.Empty<int>();
        public int[] Hyphen { get; set; } = Array.Empty<int>();
        public double[] Bounds { get; set; } = Array.Empty<double>();
        public double[] Place { get; set; } = Array.Empty<double>();
    }

    /// <summary>Serializes a committed paragraph edit for hidden markup (text-space → form space
    /// taken from the inverse of <paramref name="toDisplay"/>), v2 geometry form.</summary>
    public static string EncodeHint(TextReplacement r, PdfBox bounds, Affine toDisplay)
    {
        var m = toDisplay.Invert(); // text-space → form space
        var p = new Payload
        {
            V = 2,
            X = r.X,
            Baseline = r.Baseline,
            Width = r.Width,
            LineHeight = r.LineHeight,
            ParaSpacing = r.ParaSpacing,
            FirstIndent = r.FirstIndent,
            Indent = r.Indent,
            Align = r.Align,
            Size = r.FontSize,
            KeepLines = r.FixedBreaks != null,
            Bounds = [bounds.X0, bounds.Y0, bounds.X1, bounds.Y1],
            Place = [m.A, m.B, m.C, m.D, m.E, m.F],
        };
        // Base64 over UTF-8 JSON keeps the markup plain ASCII text. A v2 payload leaves Text,
        // Family and the style fields at their defaults, because the hint needs only geometry.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(p, Options)));
    }

    /// <summary>Rebuilds a <see cref="ParaHint"/> from v2 markup under <paramref name="toDisplay"/>
    /// (form space → current page). Null on invalid data or a non-uniform placement.</summary>
    public static ParaHint? DecodeHint(string data, Affine toDisplay)
    {
        var p = Read(data);
        // The version check keeps the v1 and v2 paths apart. Each rejects the other's data.
        if (p == null || p.V != 2 || p.Place.Length != 6 || p.Bounds.Length != 4 || p.Width <= 0) return null;
        var m = new Affine(p.Place[0], p.Place[1], p.Place[2], p.Place[3], p.Place[4], p.Place[5]);
        if (!m.IsInvertible) return null;
        // Saved text→form placement combined with the current form→display mapping gives
        // text→display.
        var t = m * toDisplay;
        // Every length scales by s. With s = 1.5, a saved Width of 200 becomes 300.
        if (Uniform(t) is not { } s) return null;
        var (ox, obase) = t.Apply(p.X, p.Baseline);
        var bounds = t.MapBox(new PdfBox((float)p.Bounds[0], (float)p.Bounds[1], (float)p.Bounds[2], (float)p.Bounds[3]));
        return new ParaHint(
            ox, p.Width * s, p.LineHeight * s, p.ParaSpacing * s, p.FirstIndent * s, p.Indent * s,
            p.Align, bounds, p.KeepLines);
    }

    /// <summary>Rebuilds a TextReplacement from legacy v1 data under the current
    /// display mapping (<paramref name="formToDisplay"/>). Breaks and hyphen flags are the reflow's
    /// actual layout, used verbatim — no re-wrap.
    /// Null on invalid data or a non-uniform placement transform.</summary>
    public static TextReplacement? Decode(string data, Affine formToDisplay)
    {
        var p = Read(data);
        if (p == null || p.V != 1 || p.Place.Length != 6 || p.Size <= 0 || p.Width <= 0 || string.IsNullOrEmpty(p.Family))
            return null;
        var formToText = new Affine(p.Place[0], p.Place[1], p.Place[2], p.Place[3], p.Place[4], p.Place[5]);
        if (!formToText.IsInvertible) return null;
        if (Uniform(formToText.Invert() * formToDisplay) is not { } scale) return null;
        var (x, baseline) = (formToText.Invert() * formToDisplay).Apply(p.X, p.Baseline);
        var text = ParagraphLayout.Normalize(p.Text);
        var baseStyle = new CharStyle
        {
            Family = p.Family, Bold = p.Bold, Italic = p.Italic, FontSize = p.Size * scale, Color = p.Color,
        };
        // Empty text gets no style spans.
        var styles = text.Length > 0 ? new List<StyleSpan> { new(text.Length, baseStyle) } : new List<StyleSpan>();
        var starts = new List<int> { 0 };
        starts.AddRange(p.Breaks.Where(i => i > 0 && i <= text.Length));
        var hyphen = p.Hyphen.ToHashSet();
        var lines = new List<OriginalLine>();
        for (int l = 0; l < starts.Count; l++)
        {
            // The last line runs to the end of the text. Trailing whitespace is then trimmed off
            // each line's end.
            int s = starts[l], e = l + 1 < starts.Count ? starts[l + 1] : text.Length;
            while (e > s && char.IsWhiteSpace(text[e - 1])) e--; // trailing space rule
            lines.Add(new OriginalLine
            {
                Start = s,
                End = e,
                Hyphen = l + 1 < starts.Count && hyphen.Contains(starts[l + 1]),
                Baseline = baseline + l * p.LineHeight * scale,
            });
        }
        return new TextReplacement
        {
            Text = text,
            OriginalText = text,
            Styles = styles,
            OriginalStyles = new List<StyleSpan>(styles),
            Base = baseStyle,
            OriginalLines = lines,
            Align = p.Align,
            Width = p.Width * scale,
            LineHeight = p.LineHeight * scale,
            FirstIndent = p.FirstIndent * scale,
            Indent = p.Indent * scale,
            X = x,
            Baseline = baseline,
        };
    }

    /// <summary>The saved payload, or null on corruption.</summary>
    static Payload? Read(string data)
    {
        // Surrounding whitespace is tolerated. Bad Base64 or JSON yields null instead of throwing.
        try { return JsonSerializer.Deserialize<Payload>(Convert.FromBase64String(data.Trim()), Options); }
        catch (Exception) { return null; }
    }

    /// <summary>The uniform scale factor of a transform, or null when it is not (approximately)
    /// uniformly scaled — the saved geometry survives uniform scaling and translation only.</summary>
    static double? Uniform(Affine t)
    {
        double s = t.A;
        // A must be positive and B, C and D-A within 0.1% of it, so rotation, skew and flips are
        // rejected. A=2, D=2.001 passes; D=2.01 does not.
        return s > 0 && Math.Abs(t.B) <= 0.001 * s && Math.Abs(t.C) <= 0.001 * s && Math.Abs(t.D - s) <= 0.001 * s
            ? s
            : null;
    }
}
