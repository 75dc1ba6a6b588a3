using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using PdfAnnotator.Engine.Pdfium;

namespace PdfAnnotator.Engine;

/// <summary>
/// PDFium の FPDF_PAGEOBJECT を直接操作する高水準ドキュメント。
/// </summary>
public sealed partial class PdfObjectDocument : IDisposable
{
    private const double LargeAreaRatio = 0.85;

    private readonly PdfiumLibrary _lib;
    private readonly SafeFileHandle _file;
    private GCHandle _fileRef;
    private IntPtr _doc;
    private IntPtr _form;
    private IntPtr _formInfo;

    private readonly Dictionary<string, IntPtr> _fonts;

    private readonly bool _hideDeftAnnots;
    public int PageCount { get; }

    private const int ReplacedGroupBase = 1_000_000;

    public static PdfObjectDocument Open(string path) => new(path);

    /// <summary>
    /// 描画済み範囲を文字サイズぶん広げた領域の手前に来るオブジェクトを返す。
    /// 見つからないときは IntPtr.Zero。
    /// </summary>
    private IntPtr AnchorOf(IntPtr[] objs, TextReplacement rp, ParagraphLayoutResult layout, Affine toDisplay)
    {
        if (rp.Page == null || layout.Dropped.Count == 0 || layout.DrawnBounds is not PdfBox drawn)
            return IntPtr.Zero;
        double pad = rp.FontSize;
        // The padded box is in display space and is mapped back to page space before the lookup.
        var area = toDisplay.Invert().MapBox(new PdfBox(
            (float)(drawn.X0 - pad), (float)(drawn.Y0 - pad),
            (float)(drawn.X1 + pad), (float)(drawn.Y1 + pad)));
        int at = rp.Page.InsertBefore(layout.Dropped, area);
        // Negative or out-of-range insertion indices mean no anchor.
        if (at < 0 || at >= objs.Length) return IntPtr.Zero;
        return objs[at];
    }

    /// <summary>
    /// 行を出力する断片。自然な字送りならまとめて 1 つ、そうでなければ文字
    /// (サロゲートペアは 2 文字で 1 つ) ごとに位置を付けて返す。
    /// </summary>
    internal static IEnumerable<(string, double)> Pieces(LayoutRun run)
    {
        if (run.Natural)
        {
            yield return (run.Text, run.X);
            yield break;
        }
        for (int i = 0; i < run.Text.Length; i++)
        {
            // A high surrogate in the last position is yielded alone as a one-character piece.
            int len = char.IsHighSurrogate(run.Text[i]) && i + 1 < run.Text.Length ? 2 : 1;
            yield return (run.Text.Substring(i, len), run.Xs[i]);
            // This skips the low surrogate; Xs is indexed by UTF-16 position, so its entry for the
            // low surrogate is never read.
            i += len - 1;
        }
    }

    /// <summary>
    /// PDF へ出す文字コード列。グリフが見つからない文字はそのまま落とす。
    /// </summary>
    internal static uint[] CodesOf(PdfFontTable t, string text)
    {
        var codes = new List<uint>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // The pre-increment consumes the low surrogate, so the loop does not visit it again.
            int cp = char.IsHighSurrogate(text[i]) && i + 1 < text.Length
                ? char.ConvertToUtf32(text[i], text[++i])
                : text[i];
            if (t.TryGet(cp, out var glyph)) codes.Add(glyph.Code);
        }
        return codes.ToArray();
    }

    private static IEnumerable<PageObjectInfo> MergeHinted(
        System.Collections.Generic.List<PageObjectInfo> grouped)
    {
        var remap = new System.Collections.Generic.Dictionary<int, int>();
        foreach (var hint in grouped.Where(o => o.Hint != null)
                                    .Select(o => o.Hint)
                                    .Distinct())
        {
            var b = hint!.Bounds;
            // A group joins this hint either when one of its objects carries the hint or when
            // every object's centre lies within the hint bounds widened by 1 on each side.
            var groups = grouped.GroupBy(g => g.Group)
                                .Where(g => g.Any(o => ReferenceEquals(o.Hint, hint)) || g.All(o =>
                                    (o.Bounds.X0 + o.Bounds.X1) / 2f >= b.X0 - 1f &&
                                    (o.Bounds.X0 + o.Bounds.X1) / 2f <= b.X1 + 1f &&
                                    (o.Bounds.Y0 + o.Bounds.Y1) / 2f >= b.Y0 - 1f &&
                                    (o.Bounds.Y0 + o.Bounds.Y1) / 2f <= b.Y1 + 1f))
                                .Select(g => g.Key)
                                .ToList();
            if (groups.Count < 2) continue;
            // Merged groups take the smallest id, so the earliest paragraph keeps its number.
            int keep = groups.Min();
            foreach (int g in groups) remap[g] = keep;
        }
        // Without any merge the input sequence is returned as it is.
        if (remap.Count == 0) return grouped;
        return grouped
            .Select(o => remap.TryGetValue(o.Group, out var g) && g != o.Group
                ? new PageObjectInfo
                {
                    Index = o.Index, Kind = o.Kind, Bounds = o.Bounds,
                    Run = o.Run, Hint = o.Hint, Group = g
                }
                : o);
    }

    private static IEnumerable<PageObjectInfo> GroupParagraphs(List<PageObjectInfo> texts)
    {
        int group = -1;
        int lines = 0;
        double step = 0;
        double lastSize = 0;
        PdfBox para = default, line = default;
        var lineText = new System.Text.StringBuilder();
        foreach (var t in texts)
        {
            var b = t.Bounds;
            // Heights are clamped to at least 1 so that flat boxes do not make every ratio test
            // fail.
            double h = Math.Max(1, b.Y1 - b.Y0);
            bool inParagraph = false;
            if (group >= 0)
            {
                double lineHeight = Math.Max(1, line.Y1 - line.Y0);
                bool sameLine = Math.Min(line.Y1, b.Y1) - Math.Max(line.Y0, b.Y0)
                    >= 0.5 * Math.Min(lineHeight, h)
                    && b.X0 <= line.X1 + 2 * lineHeight && b.X1 >= line.X0 - 2 * lineHeight;
                double sep = b.Y0 - line.Y0;
                double fs = t.Run?.FontSize ?? 0;
                bool sized = fs > 0 && lastSize > 0;
                bool nextLine = !sameLine
                    && b.Y0 >= line.Y0 + 0.5 * lineHeight
                    && b.Y0 <= line.Y1 + 1.5 * lineHeight
                    && b.X0 < para.X1
                    && (b.X1 > para.X0 - (lines == 1 ? 3 * lineHeight : 0))
                    && Math.Abs(h - lineHeight) <= 0.5 * Math.Max(h, lineHeight)
                    && (!sized || Math.Abs(fs - lastSize) <= 0.2 * Math.Max(fs, lastSize));
                bool regular = sized
                    ? Math.Abs(fs - lastSize) <= 0.08 * Math.Max(fs, lastSize)
                    : Math.Abs(h - lineHeight) <= 0.15 * Math.Max(h, lineHeight);
                // A gap wider than 1.2 line heights still continues the paragraph only if the text
                // size is regular and, from the third line on, the gap is within 0.2 line heights
                // of the previous line step.
                if (nextLine && b.Y0 > line.Y1 + 1.2 * lineHeight
                    && ((lines >= 2 && Math.Abs(sep - step) > 0.2 * lineHeight) || !regular))
                    nextLine = false;
                // From the third line on, a short previous line followed by an indented line
                // starts a new paragraph.
                if (nextLine && lines >= 2 && line.X1 < para.X1 - 2 * lineHeight
                    && b.X0 > para.X0 + 0.8 * lineHeight)
                    nextLine = false;
                // A line that ends in leader dots and a page number never continues into the next
                // line, so each contents entry stays its own group.
                if (nextLine && TocLine.IsMatch(lineText.ToString()))
                    nextLine = false;
                inParagraph = sameLine || nextLine;
                if (inParagraph)
                {
                    if (nextLine) { lines++; step = sep; lineText.Clear(); }
                    lineText.Append(t.Run?.Text);
                    line = sameLine ? Union(line, b) : b;
                    para = Union(para, b);
                }
            }
            if (!inParagraph)
            {
                group++;
                lines = 1;
                step = 0;
                line = para = b;
                lineText.Clear().Append(t.Run?.Text);
            }
            // The size is recorded even when a new group starts, so the next object is always
            // compared with the one just before it.
            if (t.Run != null) lastSize = t.Run.FontSize;
            yield return new PageObjectInfo
            {
                Index = t.Index, Kind = t.Kind, Bounds = t.Bounds,
                Run = t.Run, Hint = t.Hint, Group = group
            };
        }
    }

    /// <summary>
    /// Example: (0,0,2,2) and (1,1,3,3) give (0,0,3,3).
    /// </summary>
    private static PdfBox Union(PdfBox a, PdfBox b) =>
        new(Math.Min(a.X0, b.X0), Math.Min(a.Y0, b.Y0),
            Math.Max(a.X1, b.X1), Math.Max(a.Y1, b.Y1));

    /// <summary>
    /// 点線などの後にページ番号が続く目次行。
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TocLine = new(
        @"(\.{4,}|…{2,}|·{4,})\s*[0-9IVXLivxl]+\s*$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    private static PageObjectKind KindOf(int type) => type switch
    {
        (int)FpdfPageObjType.FPDF_PAGEOBJ_TEXT => PageObjectKind.Text,
        (int)FpdfPageObjType.FPDF_PAGEOBJ_PATH => PageObjectKind.Path,
        (int)FpdfPageObjType.FPDF_PAGEOBJ_IMAGE => PageObjectKind.Image,
        (int)FpdfPageObjType.FPDF_PAGEOBJ_FORM => PageObjectKind.Form,
        _ => PageObjectKind.Other
    };
}
