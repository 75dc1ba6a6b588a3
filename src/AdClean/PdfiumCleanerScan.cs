using System.Threading;
using PdfAnnotator.Localization;
using PdfSharp.Pdf;

namespace PdfAnnotator.Engine.Pdfium;

// 清除广告的入口：PDFium 列出每页的对象和批注，交给 Group / Scattered 聚类；删除走 EditContent。
internal static partial class PdfiumCleaner
{
    internal static CleanScanResult Scan(string path, Action<int, int>? progress, CancellationToken token,
        IReadOnlyList<string> keywords)
    {
        using var doc = new PdfiumMemoryDocument(path);
        var occs = new List<Occ>();
        var rotations = new int[doc.PageCount];
        for (int p = 0; p < doc.PageCount; p++)
        {
            token.ThrowIfCancellationRequested();
            lock (doc.Lib.Sync) rotations[p] = ReadPage(doc, p, occs);
            progress?.Invoke(p + 1, doc.PageCount);
        }
        var candidates = Group(occs, doc.PageCount);
        // 已归进重复组的对象不再当零散推广文字列一遍
        var taken = candidates.SelectMany(c => c.Occurrences).Where(o => !o.IsAnnot)
                              .Select(o => (o.Page, o.Index)).ToHashSet();
        candidates.AddRange(Scattered(occs, doc.PageCount, keywords, taken));
        return new CleanScanResult { Candidates = candidates, PageCount = doc.PageCount, Rotations = rotations };
    }

    internal static (int Removed, List<int> Skipped) Apply(string src, string dest,
        IReadOnlyList<CleanOccurrence> targets, IReadOnlyCollection<int> skipPages, Action<string>? log)
    {
        var byPage = targets.Where(t => !skipPages.Contains(t.Page)).GroupBy(t => t.Page)
                            .OrderBy(g => g.Key).ToList();
        // 内容流和 PDFium 对象要按顶层对象的类型序列对上
        var types = new Dictionary<int, List<int>>();
        using (var doc = new PdfiumMemoryDocument(src))
            lock (doc.Lib.Sync)
                foreach (var g in byPage.Where(g => g.Any(t => !t.IsAnnot) && g.Key < doc.PageCount))
                {
                    nint page = doc.LoadPage(g.Key);
                    if (page == 0) continue;
                    try
                    {
                        int n = doc.Lib.FPDFPage_CountObjects(page);
                        types[g.Key] = Enumerable.Range(0, n)
                            .Select(i => doc.Lib.FPDFPageObj_GetType(doc.Lib.FPDFPage_GetObject(page, i))).ToList();
                    }
                    finally { doc.Lib.FPDF_ClosePage(page); }
                }

        int removed = 0;
        var skipped = new List<int>();
        using var pdf = PdfSharpUtil.OpenForModify(src, log);
        foreach (var g in byPage)
        {
            if (g.Key >= pdf.PageCount) continue;
            var page = pdf.Pages[g.Key];
            var objects = g.Where(t => !t.IsAnnot).Select(t => t.Index).Distinct().ToList();
            if (objects.Count > 0)
            {
                int r = types.TryGetValue(g.Key, out var t) ? EditContent(page, t, objects, log) : -1;
                if (r < 0) skipped.Add(g.Key); else removed += r;
            }
            // 批注按 /Annots 里的序号删，从后往前删序号才不会错位
            if (page.Elements.GetObject("/Annots") is PdfArray annots)
                foreach (int i in g.Where(t => t.IsAnnot).Select(t => t.Index).Distinct().OrderByDescending(i => i))
                    if (i < annots.Elements.Count) { annots.Elements.RemoveAt(i); removed++; }
        }
        pdf.Save(dest);
        return (removed, skipped);
    }

    internal static Dictionary<int, List<int>> FindSame(string path, int page, IReadOnlyList<int> objects)
    {
        var result = new Dictionary<int, List<int>>();
        using var doc = new PdfiumMemoryDocument(path);
        var all = new List<Occ>();
        lock (doc.Lib.Sync)
            for (int p = 0; p < doc.PageCount; p++) ReadPage(doc, p, all);
        var want = objects.ToHashSet();
        var targets = all.Where(o => o.Page == page && !o.IsAnnot && want.Contains(o.Index))
                         .Select(o => new SameTarget(o.Sig[0], o.Sig, o.X0, o.Y0, o.X1, o.Y1)).ToList();
        foreach (var o in all.Where(o => o.Page != page && !o.IsAnnot))
            if (targets.Any(t => t.Sig == o.Sig && Near(t, (o.X0, o.Y0, o.X1, o.Y1), o.Sig.StartsWith("T:"))))
            {
                if (!result.TryGetValue(o.Page, out var list)) result[o.Page] = list = new List<int>();
                list.Add(o.Index);
            }
        return result;
    }

    /// <summary>把一页的顶层对象和批注记成 Occ（坐标为页面比例，原点左上）；返回这页的 /Rotate（度）。调用方持有 Sync。</summary>
    private static int ReadPage(PdfiumMemoryDocument doc, int p, List<Occ> occs)
    {
        var lib = doc.Lib;
        nint page = doc.LoadPage(p);
        if (page == 0) return 0;
        try
        {
            if (!lib.FPDF_GetPageBoundingBox(page, out var box))
                box = new Win32.FsRectF { Left = 0, Bottom = 0, Right = lib.FPDF_GetPageWidthF(page), Top = lib.FPDF_GetPageHeightF(page) };
            double w = Math.Max(1, box.Right - box.Left), h = Math.Max(1, box.Top - box.Bottom);
            (double, double, double, double) Frac(double l, double b, double r, double t) =>
                (Math.Clamp((l - box.Left) / w, 0, 1), Math.Clamp((box.Top - t) / h, 0, 1),
                 Math.Clamp((r - box.Left) / w, 0, 1), Math.Clamp((box.Top - b) / h, 0, 1));

            nint tp = lib.FPDFText_LoadPage(page);
            try
            {
                int n = lib.FPDFPage_CountObjects(page);
                for (int i = 0; i < n; i++)
                {
                    nint obj = lib.FPDFPage_GetObject(page, i);
                    if (!lib.FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t)) continue;
                    var (x0, y0, x1, y1) = Frac(l, b, r, t);
                    int type = lib.FPDFPageObj_GetType(obj);
                    string sig, kind, text = "";
                    switch (type)
                    {
                        case PdfiumLibrary.FPDF_PAGEOBJ_TEXT:
                            // 不可见的文字（扫描件的 OCR 层）不算
                            if (lib.FPDFTextObj_GetTextRenderMode(obj) == PdfiumLibrary.FPDF_TEXTRENDERMODE_INVISIBLE) continue;
                            text = tp != 0 ? lib.FPDFTextObj_GetText(obj, tp).Trim() : "";
                            if (text.Length == 0) continue;
                            sig = "T:" + text; kind = "文字";
                            break;
                        case PdfiumLibrary.FPDF_PAGEOBJ_IMAGE:
                            sig = "I:" + Hash(Convert.ToBase64String(lib.FPDFImageObj_GetImageDataRaw(obj, MaxHashBytes)));
                            kind = "图片";
                            break;
                        case PdfiumLibrary.FPDF_PAGEOBJ_FORM:
                            text = FormText(lib, obj, tp, 0).Trim();
                            sig = "F:" + (text.Length > 0 ? text : $"{lib.FPDFFormObj_CountObjects(obj)}:{x1 - x0:F2}x{y1 - y0:F2}");
                            kind = text.Length > 0 ? "文字" : "图形";
                            break;
                        case PdfiumLibrary.FPDF_PAGEOBJ_PATH:
                            sig = $"P:{lib.FPDFPath_CountSegments(obj)}:{x1 - x0:F2}x{y1 - y0:F2}";
                            kind = "图形";
                            break;
                        default:
                            sig = $"S:{x1 - x0:F2}x{y1 - y0:F2}";
                            kind = "图形";
                            break;
                    }
                    occs.Add(new Occ
                    {
                        Page = p, Index = i, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Sig = sig, Kind = kind, Text = text,
                        Marked = IsWatermarkMarked(lib, obj),
                        FontSize = type == PdfiumLibrary.FPDF_PAGEOBJ_TEXT ? lib.FPDFTextObj_GetFontSize(obj) : 0,
                        Color = lib.FPDFPageObj_GetFillColor(obj),
                    });
                }
            }
            finally { if (tp != 0) lib.FPDFText_ClosePage(tp); }

            int annots = lib.FPDFPage_GetAnnotCount(page);
            for (int j = 0; j < annots; j++)
            {
                nint a = lib.FPDFPage_GetAnnot(page, j);
                if (a == 0) continue;
                try
                {
                    int sub = lib.FPDFAnnot_GetSubtype(a);
                    // 表单控件和弹出框不是广告
                    if (sub is PdfiumLibrary.FPDF_ANNOT_WIDGET or 16) continue;
                    if (!lib.FPDFAnnot_GetRect(a, out var rc)) continue;
                    var (x0, y0, x1, y1) = Frac(Math.Min(rc.Left, rc.Right), Math.Min(rc.Bottom, rc.Top),
                                                Math.Max(rc.Left, rc.Right), Math.Max(rc.Bottom, rc.Top));
                    string text, kind;
                    if (sub == PdfiumLibrary.FPDF_ANNOT_LINK)
                    {
                        nint link = lib.FPDFAnnot_GetLink(a);
                        nint action = link != 0 ? lib.FPDFLink_GetAction(link) : 0;
                        text = action != 0 && lib.FPDFAction_GetType(action) == PdfiumLibrary.PDFACTION_URI
                            ? lib.FPDFAction_GetURIPath(doc.Handle, action) ?? "" : "";
                        // 文内跳转不是广告
                        if (text.Length == 0) continue;
                        kind = "链接";
                    }
                    else
                    {
                        text = lib.FPDFAnnot_GetStringValue(a, "Contents").Trim();
                        kind = sub == PdfiumLibrary.FPDF_ANNOT_WATERMARK ? "水印" : "批注";
                    }
                    occs.Add(new Occ
                    {
                        Page = p, Index = j, IsAnnot = true, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1,
                        Sig = $"A:{sub}:{text}", Kind = kind, Text = text,
                        Marked = sub == PdfiumLibrary.FPDF_ANNOT_WATERMARK,
                    });
                }
                finally { lib.FPDFPage_CloseAnnot(a); }
            }
            return ((lib.FPDFPage_GetRotation(page) % 4 + 4) % 4) * 90;
        }
        finally { lib.FPDF_ClosePage(page); }
    }

    /// <summary>表单对象里的文字（水印常包在表单对象里）。</summary>
    private static string FormText(PdfiumLibrary lib, nint form, nint tp, int depth)
    {
        if (depth > 4) return "";
        var sb = new System.Text.StringBuilder();
        int n = lib.FPDFFormObj_CountObjects(form);
        for (int i = 0; i < n && sb.Length < 200; i++)
        {
            nint o = lib.FPDFFormObj_GetObject(form, i);
            int type = lib.FPDFPageObj_GetType(o);
            if (type == PdfiumLibrary.FPDF_PAGEOBJ_TEXT && tp != 0) sb.Append(lib.FPDFTextObj_GetText(o, tp));
            else if (type == PdfiumLibrary.FPDF_PAGEOBJ_FORM) sb.Append(FormText(lib, o, tp, depth + 1));
        }
        return sb.ToString();
    }

    /// <summary>带 /Watermark 标记内容的对象。</summary>
    private static bool IsWatermarkMarked(PdfiumLibrary lib, nint obj)
    {
        int n = lib.FPDFPageObj_CountMarks(obj);
        for (int i = 0; i < n; i++)
        {
            nint m = lib.FPDFPageObj_GetMark(obj, i);
            if (m != 0 && lib.FPDFPageObjMark_GetName(m).Contains("Watermark", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
