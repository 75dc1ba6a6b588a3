/*
 * Models a framed text box kept inside an ink stroke. ToStroke writes two transparent points, each
 * half a unit from Center, plus a JSON payload under DataProperty, and FromStroke reads it back,
 * taking Center from the points' average. RotateWithPage and ScaleWithPage rewrite only the
 * payload of such a stroke. LayoutLines and ContentHeightLogical split Text with Wrap using
 * FormattedText widths, and Draw paints the box rotated about Center with the same wrapping and
 * typeface.
 */
namespace PdfAnnotator.Annotations;

using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// 文字入力ボックス（枠付きテキスト）注釈。
/// 中心の不可視ストロークに、テキスト本文と書式を PropertyData として保持する。
/// </summary>
public sealed class TextBoxAnnotation {
    /// <summary>Ink Stroke に付ける PropertyData の GUID。</summary>
    public static readonly Guid DataProperty = new("5B8F3C1D-7A2E-4E6B-9D1F-3C4A5B6E7F80");

    /// <summary>矩形内余白（pt）。</summary>
    public const double PaddingPt = 3.0;
    /// <summary>枠線の太さ（pt）。</summary>
    public const double BorderPt = 1.0;
    /// <summary>表示 1 pt ≒ モデル 1.333 logical unit（白紙キャンバスでの単位）。</summary>
    public const double LogicalPerPt = 96.0 / 72.0;

    /// <summary>枠の幅（logical）。</summary>
    public double Width { get; set; }
    /// <summary>枠の高さ（logical）。</summary>
    public double Height { get; set; }
    /// <summary>中心（ページ logical coordinate）。</summary>
    public Point Center { get; set; }
    /// <summary>0/90/180/270。回転中心は常に <see cref="Center"/>。</summary>
    public int Angle { get; set; }

    /// <summary>角度付きページでは表示縦横が入れ替わる。保存モデルの Width/Height は変えない。</summary>
    public bool IsSideways => Angle % 180 != 0;

    /// <summary>表示本文。</summary>
    public string Text { get; set; } = string.Empty;
    public TextBoxStyle Style { get; set; } = new();

    /// <summary>
    /// MemberwiseClone alone would share the Style object, so Style is cloned separately and edits
    /// to the clone's style leave the original alone.
    /// </summary>
    public TextBoxAnnotation Clone() {
        var c = (TextBoxAnnotation)MemberwiseClone();
        c.Style = Style.Clone();
        return c;
    }

    /// <summary>回転前の矩形。</summary>
    public Rect Bounds => new(Center.X - Width / 2, Center.Y - Height / 2, Width, Height);

    /// <summary>回転後に左上になる指定座標。</summary>
    public Point Origin => Center - RotateVector(new Vector(Width / 2, Height / 2), Angle);

    /// <summary>ベクトルを 90 度単位で回転する。</summary>
    public static Vector RotateVector(Vector v, int angle) => NormalizeAngle(angle) switch {
        90 => new Vector(-v.Y, v.X),
        180 => new Vector(-v.X, -v.Y),
        270 => new Vector(v.Y, -v.X),
        _ => v,
    };

    /// <summary>
    /// Rotates the local rectangle's two corners about origin and lets Rect normalize them.
    /// RotateVector's 90 case maps (x,y) to (−y,x), the same turn a WPF RotateTransform makes in
    /// y-down space, so Origin agrees with Draw: Center (100,50) with size 40×20 at 90 gives Origin
    /// (110,30).
    /// </summary>
    public static Rect RotatedRect(Point origin, Rect local, int angle) =>
        new(origin + RotateVector((Vector)local.TopLeft, angle), origin + RotateVector((Vector)local.BottomRight, angle));

    /// <summary>
    /// 12 pt becomes 16 logical units. Padding is a fixed 4 logical, and the border counts as one
    /// point (≈1.333) only when Style.Border is set.
    /// </summary>
    public double FontSizeLogical => Style.FontSize * LogicalPerPt;
    public double PaddingLogical => 4;
    public double BorderLogical => Style.Border ? LogicalPerPt : 0;

    public static bool IsTextBox(Stroke stroke) => stroke.ContainsPropertyData(DataProperty);

    /// <summary>
    /// Any failure while reading the payload, such as malformed JSON, yields null instead of
    /// throwing. For the two points ToStroke writes, the average is Center again, so moving the
    /// stroke's points moves the box.
    /// </summary>
    public static TextBoxAnnotation FromStroke(Stroke stroke) {
        if (!IsTextBox(stroke)) { return null; }
        try {
            var payload = JsonSerializer.Deserialize<Payload>(stroke.GetPropertyData(DataProperty).ToString());
            if (payload == null) { return null; }
            var stylus = stroke.StylusPoints;
            var center = stylus.Count > 0
                ? new Point(stylus.Average(s => s.X), stylus.Average(s => s.Y))
                : new Point();
            return new TextBoxAnnotation {
                Text = payload.Text,
                Style = payload.Style ?? new TextBoxStyle(),
                Width = payload.Width,
                Height = payload.Height,
                Center = center,
                Angle = NormalizeAngle(payload.Angle),
            };
        } catch { return null; }
    }

    public Stroke ToStroke() {
        // 不可視点は Center の左右 0.5 に置く。
        var stylus = new StylusPointCollection();
        stylus.Add(new StylusPoint(Center.X - 0.5, Center.Y));
        stylus.Add(new StylusPoint(Center.X + 0.5, Center.Y));
        // The transparent, pressure-free attributes keep the stroke invisible. Center is not
        // stored in the payload and travels only through these points.
        var attr = new DrawingAttributes { Color = Colors.Transparent, Width = 0.5, Height = 0.5, FitToCurve = false, IgnorePressure = true };
        var stroke = new Stroke(stylus, attr);
        var payload = new Payload { Text = Text, Style = Style, Width = Width, Height = Height, Angle = Angle };
        stroke.AddPropertyData(DataProperty, JsonSerializer.Serialize(payload));
        return stroke;
    }

    /// <summary>
    /// Truncates toward zero to a multiple of 90 and wraps the result into 0..270: −90 gives 270,
    /// 100 gives 90, and 450 gives 90.
    /// </summary>
    public static int NormalizeAngle(int a) => (((a / 90 * 90) % 360) + 360) % 360;

    /// <summary>
    /// Only the stored angle changes; the stylus points stay put, and any error leaves the stroke
    /// untouched.
    /// </summary>
    public static void RotateWithPage(Stroke stroke, int rotation) {
        if (!IsTextBox(stroke)) { return; }
        try {
            var payload = JsonSerializer.Deserialize<Payload>(stroke.GetPropertyData(DataProperty).ToString());
            if (payload == null) { return; }
            payload.Angle = NormalizeAngle(payload.Angle + rotation);
            stroke.AddPropertyData(DataProperty, JsonSerializer.Serialize(payload));
        } catch { }
    }

    public static void ScaleWithPage(Stroke stroke, double k) {
        if (!IsTextBox(stroke)) { return; }
        try {
            var payload = JsonSerializer.Deserialize<Payload>(stroke.GetPropertyData(DataProperty).ToString());
            if (payload == null) { return; }
            payload.Width *= k;
            payload.Height *= k;
            (payload.Style ??= new TextBoxStyle()).FontSize = Math.Round(payload.Style.FontSize * k, 1);
            stroke.AddPropertyData(DataProperty, JsonSerializer.Serialize(payload));
        } catch { }
    }

    /// <summary>
    /// Two non-text strokes count as equal. Two text boxes match only when their JSON text and
    /// first stylus point are identical.
    /// </summary>
    public static bool SameData(Stroke a, Stroke b) {
        bool ta = IsTextBox(a), tb = IsTextBox(b);
        if (ta != tb) { return false; }
        if (!ta) { return true; }
        return a.GetPropertyData(DataProperty).ToString() == b.GetPropertyData(DataProperty).ToString()
            && a.StylusPoints[0] == b.StylusPoints[0];
    }

    private sealed class Payload {
        public string Text { get; set; } = string.Empty;
        public TextBoxStyle Style { get; set; } = new();
        public double Width { get; set; }
        public double Height { get; set; }
        public int Angle { get; set; }
    }

    /// <summary>
    /// Null, blank, unparseable or non-colour input falls back to black.
    /// </summary>
    public static Color ParseColor(string s) {
        try {
            if (!string.IsNullOrWhiteSpace(s)) {
                var c = ColorConverter.ConvertFromString(s);
                if (c is Color col) { return col; }
            }
        } catch { }
        return Colors.Black;
    }

    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    // --- レイアウト（描画と書き出しで共用する行分割・行高） ---

    // 太字はフォントに実際の太字があるかで描き方を選ぶ。
    public bool UsesRealBold => Style.Bold && CjkFontResolver.HasRealBold(Style.FontFamily);
    /// <summary>
    /// Faux bold is used when bold is requested but the resolver reports no real bold face for the
    /// family.
    /// </summary>
    public bool UsesFauxBold => Style.Bold && !UsesRealBold;
    // 疑似太字で重ねて描くときの横ずらし量。
    public double FauxBoldOffsetLogical => FontSizeLogical * 0.04;

    /// <summary>内容幅（枠と余白を除いた領域）。</summary>
    public double InnerWidthLogical => Math.Max(1, Width - 2 * (PaddingLogical + BorderLogical));
    /// <summary>行高（logical）。LineSpacing はフォント側の行間係数。</summary>
    public double LineHeightLogical => new FontFamily(Style.FontFamily).LineSpacing * FontSizeLogical;

    // 文字の幅を測る Typeface は行分割と描画で同じものを使う。
    public Typeface Typeface => new(new FontFamily(Style.FontFamily), FontStyles.Normal, UsesRealBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
    /// <summary>
    /// Lines are measured against InnerWidthLogical plus 0.01, so a line that overshoots by a hair
    /// stays whole.
    /// </summary>
    public List<string> LayoutLines() {
        var tf = Typeface;
        double size = FontSizeLogical;
        return Wrap(Text, s => new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, size, Brushes.Black, 1).WidthIncludingTrailingWhitespace, InnerWidthLogical + 0.01).ToList();
    }
    /// <summary>
    /// At least one line is always counted. For example, 3 lines of height 20 with padding 4 and no
    /// border give 60 + 8 = 68.
    /// </summary>
    public double ContentHeightLogical(int lineCount) => Math.Max(1, lineCount) * LineHeightLogical + 2 * (PaddingLogical + BorderLogical);

    /// <summary>幅に収まるよう行分割する。ラテン文字どうしの途中では直前の空白で折り返し、句読点は行頭に送らない。</summary>
    public static IEnumerable<string> Wrap(string text, Func<string, double> measure, double maxWidth) {
        // CRLF is folded to LF first. Each paragraph yields at least one line, and an empty
        // paragraph yields an empty line.
        foreach (var para in text.Replace("\r\n", "\n").Split('\n')) {
            if (para.Length == 0) { yield return ""; continue; }
            int start = 0;
            while (start < para.Length) {
                // end starts one past start, so every line takes at least one character even when
                // that character alone is wider than maxWidth, which keeps the loop advancing.
                int end = start + 1;
                while (end < para.Length && measure(para[start..(end + 1)]) <= maxWidth) { end++; }
                if (end < para.Length) {
                    // When the break splits two Latin characters, the line is cut after the last
                    // space past start. If "hello wo" fits but "hello wor" does not, end is 8, the
                    // space at 5 is found, end becomes 6, and the line is "hello".
                    int sp = para.LastIndexOf(' ', end - 1, end - start);
                    if (sp > start && IsLatin(para[end - 1]) && IsLatin(para[end])) { end = sp + 1; }
                    // Closing punctuation is pulled onto the current line even if it overflows, so
                    // no line starts with it.
                    while (end < para.Length && ",.;:!?)]}%，。、；：！？）》」』】".IndexOf(para[end]) >= 0) { end++; }
                }
                yield return para[start..end].TrimEnd();
                start = end;
                while (start < para.Length && para[start] == ' ') { start++; }
            }
        }
    }
    /// <summary>
    /// Characters from U+2E80 upward, where the CJK blocks begin, are not Latin, so CJK text can
    /// break between any two characters.
    /// </summary>
    private static bool IsLatin(char c) => c < 0x2E80 && !char.IsWhiteSpace(c);

    public void Draw(DrawingContext dc) {
        dc.PushTransform(new RotateTransform(Angle, Center.X, Center.Y));
        DrawUnrotated(dc);
        dc.Pop();
    }

    private void DrawUnrotated(DrawingContext dc) {
        var bounds = Bounds;
        var color = ParseColor(Style.Color);
        var lines = LayoutLines();
        // 行数に合わせて高さを伸ばす。
        bounds.Height = ContentHeightLogical(lines.Count);
        // The drawn height comes from the line count, not from Height, so the frame grows with the
        // text.
        if (Style.Fill) { dc.DrawRectangle(Brushes.White, null, bounds); }
        if (Style.Border) {
            double bw = BorderLogical;
            // The frame is inset by half the pen width so that the stroke stays inside the bounds.
            dc.DrawRectangle(null, new Pen(new SolidColorBrush(color), bw), new Rect(
                bounds.X + bw / 2, bounds.Y + bw / 2,
                Math.Max(0, bounds.Width - bw), Math.Max(0, bounds.Height - bw)));
        }
        double pad = PaddingLogical + BorderLogical;
        var brush = new SolidColorBrush(color);
        double y = bounds.Y + pad;
        foreach (var line in lines) {
            var formatted = new FormattedText(line, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Typeface, FontSizeLogical, brush, 1);
            double x = bounds.X + pad
                + Style.Align switch { 1 => (InnerWidthLogical - formatted.WidthIncludingTrailingWhitespace) / 2, 2 => InnerWidthLogical - formatted.WidthIncludingTrailingWhitespace, _ => 0 };
            // 疑似太字は少しずつ横にずらして重ね描きする。
            foreach (double faux in UsesFauxBold ? new[] { 0d, FauxBoldOffsetLogical / 2, FauxBoldOffsetLogical } : new[] { 0d }) { dc.DrawText(formatted, new Point(x + faux, y)); }
            y += LineHeightLogical;
        }
    }
}
