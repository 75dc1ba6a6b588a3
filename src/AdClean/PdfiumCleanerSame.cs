/*
 * Takes the objects selected on one page and, on every other page, collects the non-annotation
 * objects whose Sig equals a selected object's and whose box Near accepts. Returns a map from page
 * to object indices; pages with no match are absent, and a page out of range or an empty selection
 * gives an empty map.
 */
using PdfAnnotator.Engine;

namespace PdfAnnotator.Engine.Pdfium;

// 对象编辑里「删除所有页上相同的」：当前页选中的对象，在别的页上找签名相同、位置相近的。
internal static partial class PdfiumCleaner
{
    internal static Dictionary<int, List<int>> FindSame(string path, int page, IReadOnlyList<int> objects)
    {
        var result = new Dictionary<int, List<int>>();
        using var doc = PdfiumDocument.Open(path, PdfPasswords.Get(path));
        if (page < 0 || page >= doc.PageCount) return result;
        var want = objects.ToHashSet();
        var targets = ReadPage(doc, page).Occs.Where(o => !o.IsAnnot && want.Contains(o.Index))
            .Select(o => new SameTarget(0, o.Sig, o.X0, o.Y0, o.X1, o.Y1)).ToList();
        if (targets.Count == 0) return result;
        for (int p = 0; p < doc.PageCount; p++)
        {
            if (p == page) continue;
            foreach (var o in ReadPage(doc, p).Occs.Where(o => !o.IsAnnot))
                if (targets.Any(t => t.Sig == o.Sig && Near(t, (o.X0, o.Y0, o.X1, o.Y1), o.Kind == "文字")))
                {
                    if (!result.TryGetValue(p, out var list)) result[p] = list = new List<int>();
                    list.Add(o.Index);
                }
            // Clears the document cache after every twentieth page scanned, that is after pages
            // 19, 39 and so on.
            if ((p + 1) % 20 == 0) doc.ClearCache();
        }
        return result;
    }
}
