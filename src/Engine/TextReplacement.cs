/*
 * Describes how to rebuild one paragraph: the new Text with its style runs, the untouched original
 * text and per-line object map, and the layout fields. StyleAt, PerChar and Compact move between
 * run form and per-character form. Sources lists which original objects the rebuild replaces, and
 * PageObjectEdits.TouchesContent reads it. Clone gives the rebuild its own lists to work on.
 */
using System.Linq;

namespace PdfAnnotator.Engine;


/// <summary>段落直下文字の置換指示（この Text で段落を再構成し直す）。</summary>
public sealed class TextReplacement
{
    /// <summary>再構成で生じた新規オブジェクトを紐づける不変のキー。</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    /// <summary>装飾 run（Text に沿って CharStyle を切替）。空＝Base 全体を素で描く。</summary>
    public List<StyleSpan> Styles { get; set; } = [];
    /// <summary>既定（Styles 未指定の文字に使う）。</summary>
    public CharStyle Base { get; set; } = new();
    /// <summary>未編集の正本（OriginalText と <see cref="OriginalStyles"/> は同時に指定する）。</summary>
    public string OriginalText { get; set; } = "";
    /// <summary>未編集の装飾 run。</summary>
    public List<StyleSpan> OriginalStyles { get; set; } = [];
    /// <summary>元テキストの行ごとの要素対応（<see cref="OriginalText"/> と同時に指定する）。
    /// 空＝旧情報なし。</summary>
    public List<OriginalLine> OriginalLines { get; set; } = [];
    /// <summary>段落間隔（ページ座標系）。</summary>
    public double ParaSpacing { get; set; }
    /// <summary>先頭行の字下げ（ページ座標系）。</summary>
    public double FirstIndent { get; set; }
    /// <summary>段落の字下げ（ページ座標系）。</summary>
    public double Indent { get; set; }
    /// <summary>揃えの値（0=left,1=right,2=center,3=justify）。</summary>
    public int Align { get; set; }
    /// <summary>
    /// Setting true forces Align to 3. Setting false turns only justify (3) back to left (0), so
    /// Align 2 stays centred.
    /// </summary>
    public bool Justify {
        get => Align == 3;
        set => Align = value ? 3 : Align == 3 ? 0 : Align;
    }
    public double X { get; set; }           // 段落左端（行頭インデント適用後）
    public double Baseline { get; set; }    // 先頭行ベースライン
    public double Width { get; set; }       // 折返し幅
    public double LineHeight { get; set; }
    /// <summary>段落途中の強制改行（Shift+Enter）位置で折り返す。未指定＝ソフト折返しのみ。</summary>
    public List<LineBreak>? FixedBreaks { get; set; }
    /// <summary>元段落の幾何。</summary>
    public ParaGeometry? OriginalGeometry { get; set; }
    /// <summary>対象ページの文字情報。</summary>
    public PageTextInfo? Page { get; set; }
    /// <summary>合成が書く幾何（段落まるごと合成）。</summary>
    public ParaGeometry Geometry => new(
        X, Baseline, Width, LineHeight, FirstIndent, Indent, Align, ParaSpacing);
    /// <summary>
    /// These indexes are added to Sources together with the objects listed in OriginalLines.
    /// </summary>
    public List<int> Drop { get; set; } = [];   // 不要な源オブジェクトを消す
    /// <summary>合成後の源オブジェクト（<see cref="OriginalLines"/> の和集合＋<see cref="Drop"/>・重複なし）。</summary>
    public IEnumerable<int> Sources => OriginalLines.SelectMany(l => l.Objects).Concat(Drop).Distinct();

    /// <summary>指定位置の文字が属する装飾（範囲外は最後の run、run が無ければ Base）。</summary>
    public CharStyle StyleAt(int index)
    {
        // The runs are walked while their lengths are summed. With Styles [(3,A),(2,B)], index 4
        // passes the first run (4 < 3 fails, left becomes 3), then 4 < 5 returns B. Index 7 runs
        // past every run and returns the last style, B. A negative index returns the first run's
        // style.
        var left = 0;
        CharStyle? last = null;
        foreach (var r in Styles)
        {
            if (index < left + r.Length) return r.Style;
            left += r.Length;
            last = r.Style;
        }
        return last ?? Base;
    }

    /// <summary>合成の芯になる文字スタイル（文字数が最多のスタイル）。</summary>
    public CharStyle MainStyle => Styles.Count == 0
        ? Base : Styles.GroupBy(s => s.Style).OrderByDescending(g => g.Sum(s => s.Length)).First().Key;
    /// <summary>段落本文の基準字高（= <see cref="MainStyle"/> のサイズ）。</summary>
    public double FontSize => MainStyle.FontSize;

    /// <summary>文字ごとのスタイル列（<see cref="Styles"/> を Text に展開。不足は最後のスタイルを詰める）。</summary>
    public List<CharStyle> PerChar()
    {
        // Runs are expanded and then padded or cut to Text.Length. With Text length 6 and Styles
        // [(2,A),(1,B)], the result is A,A,B,B,B,B. With no runs, every character gets Base.
        var list = new List<CharStyle>(Text.Length);
        foreach (var r in Styles) for (var i = 0; i < r.Length; i++) list.Add(r.Style);
        var fill = list.Count > 0 ? list[^1] : Base;
        while (list.Count < Text.Length) list.Add(fill);
        if (list.Count > Text.Length) list.RemoveRange(Text.Length, list.Count - Text.Length);
        return list;
    }

    /// <summary>文字ごとのスタイル列を run に圧縮する（隣接同値を合併）。</summary>
    public static List<StyleSpan> Compact(IEnumerable<CharStyle> perChar)
    {
        // Neighbouring characters are merged when Equals holds, so A,A,B,A becomes
        // (2,A),(1,B),(1,A). Empty input gives an empty list.
        var runs = new List<StyleSpan>();
        foreach (var s in perChar)
        {
            if (runs.Count > 0 && Equals(runs[^1].Style, s))
                runs[^1] = runs[^1] with { Length = runs[^1].Length + 1 };
            else runs.Add(new StyleSpan(1, s));
        }
        return runs;
    }

    /// <summary>全スタイル（Base 含む）に変換を当てる。</summary>
    public void MapStyles(Func<CharStyle, CharStyle> f)
    {
        // A new list replaces Styles, so a reference to the old list is not changed.
        // OriginalStyles is left unmapped.
        Styles = [.. Styles.Select(s => s with { Style = f(s.Style) })];
        Base = f(Base);
    }
    /// <summary>再構成に渡す前の値コピー。</summary>
    public TextReplacement Clone()
    {
        // MemberwiseClone copies scalars and references; the lists are then rebuilt so the copy
        // can change its own lists. The items inside them and Page are still shared.
        var t = (TextReplacement)MemberwiseClone();
        t.Styles = [.. Styles];
        t.OriginalLines = [.. OriginalLines];
        t.OriginalStyles = [.. OriginalStyles];
        t.Drop = [.. Drop]; t.FixedBreaks = FixedBreaks is null ? null : [.. FixedBreaks];
        return t;
    }
}
