/*
 * Stores a text highlight or underline on a PDF page as a WPF ink stroke. Each line box becomes a
 * pair of stylus points (top-left, bottom-right), and kind, color, text and angle travel as a JSON
 * string in the stroke's custom property data. FromStroke reverses ToStroke, and RotateWithPage
 * rewrites only the stored angle. SameData compares two strokes by that JSON and their points.
 * PaintRects turns the logical boxes into the bands to draw, and PdfRects maps them to PDF
 * coordinates through PageGeometry.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using PdfAnnotator.Reading;

namespace PdfAnnotator.Annotations;

public enum TextMarkKind
{
    Highlight = 0,
    Underline = 1,
}

public sealed class TextHighlight
{
    /// <summary>
    /// Fraction of a line box's height (its width on 90 or 270 pages) added on each side of a
    /// highlight band; a 10-unit-high line grows by 0.8 above and below, giving 11.6.
    /// </summary>
    public const double Bleed = 0.08;

    /// Aláhúzás sávvastagsága PDF pontban.
    public const double UnderlinePt = 1.1;

    public TextMarkKind Kind { get; set; } = TextMarkKind.Highlight;

    public string Color { get; set; } = "#FFFFE066";

    /// Elfordított oldalon a keret a tartalommal együtt fordul, különben
    /// az aláhúzás a tartalom rossz oldalán lenne.
    public int Angle { get; set; }

    public System.Windows.Media.Color ColorValue => ParseColor(Color);

    public string Text { get; set; } = string.Empty;

    /// Soronként egy keret, logikai alakban.
    public List<Rect> Rects { get; set; } = new();

    /// <summary>
    /// Key whose presence marks a stroke as a text mark; IsHighlight checks only for this key.
    /// </summary>
    public static readonly Guid DataProperty =
        new Guid("8C1E5A2B-3F4D-4B6E-A7C9-2D1F0E3B5A64");

    public static bool IsHighlight(Stroke stroke) =>
        stroke.ContainsPropertyData(DataProperty);

    public static TextHighlight? FromStroke(Stroke stroke)
    {
        if (!IsHighlight(stroke)) return null;
        try
        {
            // A non-string property or malformed JSON throws into the catch, which returns null.
            var payload = JsonSerializer.Deserialize<Payload>((string)stroke.GetPropertyData(DataProperty));
            if (payload == null) return null;
            // a stróke pontjaiból vissza lehet csinálni a kereteket (páros pontonként)
            var pts = stroke.StylusPoints;
            var rects = new List<Rect>();
            // Points are read in pairs; an odd trailing point is dropped.
            for (var i = 0; i + 1 < pts.Count; i += 2)
                rects.Add(new Rect(new Point(pts[i].X, pts[i].Y), new Point(pts[i + 1].X, pts[i + 1].Y)));
            return new TextHighlight
            {
                Kind = payload.Kind == "underline" ? TextMarkKind.Underline : TextMarkKind.Highlight,
                Color = payload.Color,
                Text = payload.Text,
                Rects = rects,
                Angle = TextBoxAnnotation.NormalizeAngle(payload.Angle),
            };
        }
        catch
        {
            return null;
        }
    }

    public Stroke ToStroke()
    {
        var pts = new StylusPointCollection();
        foreach (var r in Rects)
        {
            pts.Add(new StylusPoint(r.Left, r.Top));
            pts.Add(new StylusPoint(r.Right, r.Bottom));
        }
        // The stroke's own ink is transparent and half a unit wide, so its points serve only to
        // hold the boxes.
        var da = new DrawingAttributes
        {
            Color = System.Windows.Media.Colors.Transparent,
            Width = 0.5,
            Height = 0.5,
            FitToCurve = false,
            IgnorePressure = true,
        };
        var stroke = new Stroke(pts, da);
        stroke.AddPropertyData(DataProperty, System.Text.Json.JsonSerializer.Serialize(new Payload
        {
            Kind = Kind == TextMarkKind.Underline ? "underline" : "highlight",
            Color = Color,
            Text = Text,
            Angle = Angle,
        }));
        return stroke;
    }

    /// Oldalforgatáskor a keret szöge elfordul.
    public static void RotateWithPage(Stroke stroke, int rotation)
    {
        if (!IsHighlight(stroke)) return;
        try
        {
            var payload = JsonSerializer.Deserialize<Payload>((string)stroke.GetPropertyData(DataProperty));
            if (payload == null) return;
            // Any failure is swallowed by the catch, leaving the stroke's data as it was.
            payload.Angle = TextBoxAnnotation.NormalizeAngle(payload.Angle + rotation);
            stroke.AddPropertyData(DataProperty, JsonSerializer.Serialize(payload));
        }
        catch
        {
        }
    }

    public static bool SameData(Stroke a, Stroke b)
    {
        var ha = IsHighlight(a);
        var hb = IsHighlight(b);
        if (ha != hb) return false;
        // Two strokes that are both not text marks count as equal here.
        if (!ha) return true;
        return (string)a.GetPropertyData(DataProperty) == (string)b.GetPropertyData(DataProperty)
               && a.StylusPoints.SequenceEqual(b.StylusPoints);
    }

    public List<Rect> PdfRects() =>
        Rects.Select(PageGeometry.LogicalToPdf).ToList();

    public IEnumerable<Rect> PaintRects(double underline)
    {
        foreach (var r in Rects)
        {
            if (Kind == TextMarkKind.Underline)
            {
                // The band goes on the side that lies under the text for the stored angle: below
                // Bottom at 0, above Top at 180, left of Left at 90, right of Right at 270. With
                // angle 0, box (10, 20, 50×12) and underline 1.1, the band is (10, 32, 50×1.1).
                var dir = Angle switch
                {
                    90 => new Rect(r.Left - underline, r.Top, underline, r.Height),
                    180 => new Rect(r.Left, r.Top - underline, r.Width, underline),
                    270 => new Rect(r.Right, r.Top, underline, r.Height),
                    _ => new Rect(r.Left, r.Bottom, r.Width, underline),
                };
                yield return dir;
                continue;
            }
            var b = r;
            // The bleed grows the band across the line's thickness, which runs horizontally when
            // the page is turned a quarter.
            if (Angle == 90 || Angle == 270) b.Inflate(r.Width * Bleed, 0);
            else b.Inflate(0, r.Height * Bleed);
            yield return b;
        }
    }

    public static System.Windows.Media.Color ParseColor(string s)
    {
        // A null or unparsable string falls back to the same default used by Color and Payload.
        try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s ?? "#FFFFE066"); }
        catch { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFE066"); }
    }

    private sealed class Payload
    {
        public string Kind { get; set; } = "highlight";
        public string Color { get; set; } = "#FFFFE066";
        public string Text { get; set; } = string.Empty;
        public int Angle { get; set; }
    }
}
