/*
 * Applies a page-edit plan, a list of PageSpec entries in new page order, to a PDF and to the data
 * that refers to its pages. BuildOldToNew turns the plan into an old-to-new index map where -1
 * marks a removed page. The remap helpers, ComputeChanges and RemapLearning all read that map and
 * send removed pages to their nearest survivor. BuildEditedPdf reshapes the opened PDF in place
 * (import, remove, reorder, rotate, outline), BuildNewPdf assembles one only from imported pages,
 * and BuildRotatedPdf only rotates. CopyPageCaches and RemapLearning rewrite page-keyed rows in
 * two SQLite files under the data folder, each inside one transaction that rolls back on failure.
 */
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfAnnotator.Annotations;
using PdfAnnotator.Learning;

namespace PdfAnnotator.PageEdit;

public static class PageEditService
{
    static string AppDir => AppPaths.DataDir;
    /// <summary>
    /// Folder path under the data directory; nothing in this class reads or writes it.
    /// </summary>
    public static string RecycleDir => Path.Combine(AppDir, "page_recycle");

    /// <summary>旧页码 → 新页码（-1 = 被删除）。</summary>
    public static int[] BuildOldToNew(int oldCount, IReadOnlyList<PageSpec> specs)
    {
        // Every old page starts as deleted, and only specs that point back at an old page
        // overwrite that. Example: oldCount 4 with spec originals [2, 0, -1, 3] gives [1, -1, 0,
        // 3], so old page 1 is gone and the inserted page has no entry.
        var map = Enumerable.Repeat(-1, oldCount).ToArray();
        for (int i = 0; i < specs.Count; i++)
        {
            int o = specs[i].OriginalIndex;
            // Out-of-range originals are ignored; if two specs name the same old page, the later
            // spec's index wins.
            if (o >= 0 && o < oldCount) map[o] = i;
        }
        return map;
    }

    /// <summary>被删除的旧页 → 最近的幸存页（后面优先，其次前面）。</summary>
    public static int NearestSurviving(int[] map, int oldIndex)
    {
        // Returns 0 when the document had no pages, and also below when every page was deleted.
        if (map.Length == 0) return 0;
        // Out-of-range indices are clamped to the first or last old page before the lookup.
        oldIndex = Math.Clamp(oldIndex, 0, map.Length - 1);
        if (map[oldIndex] >= 0) return map[oldIndex];
        // Searches forward first: with map [1, -1, 0, 3], old page 1 resolves to new page 0, which
        // is the new position of old page 2.
        for (int i = oldIndex + 1; i < map.Length; i++) if (map[i] >= 0) return map[i];
        for (int i = oldIndex - 1; i >= 0; i--) if (map[i] >= 0) return map[i];
        return 0;
    }

    public static List<PdfOutlineNode> RemapOutline(IEnumerable<PdfOutlineNode> tree, int[] map)
    {
        var list = new List<PdfOutlineNode>();
        foreach (var n in tree)
        {
            var copy = new PdfOutlineNode
            {
                Title = n.Title, Uri = n.Uri, Level = n.Level,
                PageIndex = n.PageIndex, YFraction = n.YFraction,
            };
            // Nodes with a negative PageIndex have no page target and keep it unchanged; their
            // children are still remapped.
            if (n.PageIndex >= 0)
            {
                bool exact = n.PageIndex < map.Length && map[n.PageIndex] >= 0;
                copy.PageIndex = NearestSurviving(map, n.PageIndex);
                // The vertical offset only holds on the original page, so a node redirected to a
                // neighbour (deleted or out of range) points at the top of that page.
                if (!exact) copy.YFraction = 0;
            }
            // Recursion builds a fresh tree; a null Children list becomes an empty list in the
            // copy.
            copy.Children = RemapOutline(n.Children ?? new List<PdfOutlineNode>(), map);
            list.Add(copy);
        }
        return list;
    }

    /// <summary>
    /// 从 spec 推导结构变更。
    /// ⚠ 移动判定用的是「行顺序保持」而非贪心前缀，贪心会把移动误判成插入+删除，
    /// 有序笔记的行级移动就会失效。
    /// </summary>
    public static List<PageChange> ComputeChanges(int oldCount, IReadOnlyList<PageSpec> specs, int[] map)
    {
        // Each page from outside the old document is reported as an insert, and each kept page
        // with a nonzero rotation as a rotate, both at its new index; the else-if means inserted
        // pages never also report a rotate.
        var changes = new List<PageChange>();
        for (int i = 0; i < specs.Count; i++)
            if (specs[i].OriginalIndex < 0) changes.Add(new PageChange(i, "insert", -1, 0));
            else if (specs[i].TotalRotation != 0) changes.Add(new PageChange(i, "rotate", -1, 0));
        // Deletions are anchored at the new index of the nearest survivor, so several deleted
        // pages can report the same PageIndex.
        for (int o = 0; o < oldCount; o++)
            if (map[o] < 0) changes.Add(new PageChange(NearestSurviving(map, o), "delete", -1, 0));
        // 移动判定：取幸存项在「最长递增子序列」之外的部分 = 被挪动过的行
        var kept = new List<(int NewIndex, int OldIndex)>();
        // kept is in new order, and its OldIndex sequence is ascending exactly when no surviving
        // page changed its relative order.
        for (int i = 0; i < specs.Count; i++)
            if (specs[i].OriginalIndex >= 0) kept.Add((i, specs[i].OriginalIndex));
        // stable holds positions within kept, not page numbers.
        var stable = LongestIncreasing(kept.Select(k => k.OldIndex).ToList());
        for (int i = 0; i < kept.Count; i++)
        {
            if (stable.Contains(i)) continue;
            var k = kept[i];
            // Example: originals [0, 2, 1, 3] give the stable set {0, 2, 3}, so only new page 1
            // (old page 2) is a move; its RefIndex is 2, the new index of old page 1, which
            // preceded it before the edit.
            changes.Add(new PageChange(k.NewIndex, "move", FormerNeighbour(map, k.OldIndex, k.NewIndex), 0));
        }
        return changes;
    }

    /// <summary>旧顺序里最近的幸存邻居（前面优先，其次后面）的新页码，不算自身；没有则 -1。</summary>
    static int FormerNeighbour(int[] map, int o, int self)
    {
        // Skipping entries equal to self keeps a page from naming itself as its own neighbour.
        for (int i = o - 1; i >= 0; i--) if (map[i] >= 0 && map[i] != self) return map[i];
        for (int i = o + 1; i < map.Length; i++) if (map[i] >= 0 && map[i] != self) return map[i];
        return -1;
    }

    // O(n log n) 的 LIS，按原顺序里会保持不动的最长子序列算。
    static HashSet<int> LongestIncreasing(List<int> seq)
    {
        var tails = new List<int>();          // tails[len] = 该长度子序列的最小末尾下标
        // prev links each position to the predecessor in the run it extends, so the longest run
        // can be walked back at the end.
        var prev = new int[seq.Count];
        for (int i = 0; i < seq.Count; i++)
        {
            int lo = 0, hi = tails.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                // The comparison is strict: equal values send the search to hi, so repeated old
                // indices never count as increasing together.
                if (seq[tails[mid]] < seq[i]) lo = mid + 1; else hi = mid;
            }
            prev[i] = lo > 0 ? tails[lo - 1] : -1;
            if (lo == tails.Count) tails.Add(i); else tails[lo] = i;
        }
        var set = new HashSet<int>();
        // Walks back from the end of the longest run, and an empty seq yields an empty set.
        // Example [0, 2, 1, 3]: tails ends as [0, 2, 3], and the chain 3 → 2 → 0 gives {0, 2, 3}.
        int cur = tails.Count > 0 ? tails[^1] : -1;
        while (cur >= 0) { set.Add(cur); cur = prev[cur]; }
        return set;
    }

    public static List<PageChange> RemapChanges(IEnumerable<PageChange> old, int[] map)
    {
        // Re-expresses an earlier change list against a new map. Exact gives -1 for deleted or
        // out-of-range pages, while Near falls back to the nearest survivor but keeps a negative
        // input as -1.
        int Exact(int p) => p < 0 || p >= map.Length ? -1 : map[p];
        int Near(int p) => p < 0 ? -1 : NearestSurviving(map, p);
        var list = new List<PageChange>();
        foreach (var c in old)
            switch (c.Kind)
            {
                case "insert":
                case "rotate":
                {
                    int p = Exact(c.PageIndex);
                    // An insert or rotate whose page was deleted in this edit is dropped; continue
                    // here moves on to the next change.
                    if (p < 0) continue;
                    list.Add(c with { PageIndex = p });
                    break;
                }
                case "delete":
                    // Deletes are never dropped; they move onto the nearest remaining page.
                    list.Add(c with { PageIndex = Near(c.PageIndex) });
                    break;
                case "move":
                {
                    int p = Exact(c.PageIndex), r = Near(c.RefIndex);
                    // A move is kept while either its page or its reference still exists, and the
                    // missing side is stored as -1. Kinds other than these four fall through the
                    // switch and are dropped.
                    if (p >= 0 || r >= 0) list.Add(c with { PageIndex = p, RefIndex = r });
                    break;
                }
            }
        return list;
    }

    /// <summary>生图配置里按页码存着的内容要跟着页面走。</summary>
    public static string RemapGenSettings(string json, int[] map)
    {
        var s = OutlineGenerator.GenSettings.FromJson(json);
        // Settings that FromJson cannot read are returned unchanged.
        if (s == null) return json;
        // Unchecked entries on removed or out-of-range pages are discarded, and the rest are
        // rebuilt with their new page numbers.
        s.Unchecked = s.Unchecked
            .Where(u => u.Page >= 0 && u.Page < map.Length && map[u.Page] >= 0)
            .Select(u => new OutlineGenerator.GenSettings.UncheckedItem { Page = map[u.Page], Text = u.Text })
            .ToList();
        return s.ToJson();
    }

    /// <summary>
    /// 把页面里的墨迹随页面一起旋转。
    /// </summary>
    public static byte[]? RotateStrokeData(byte[]? data, int rotation, double width, double height)
    {
        // Normalising first maps negative and oversized angles into 0..359, e.g. -90 becomes 270
        // and 450 becomes 90.
        rotation = ((rotation % 360) + 360) % 360;
        // Missing or empty ink yields null, and an angle of 0 returns the input array itself
        // without reserialising.
        if (data == null || data.Length == 0) return null;
        if (rotation == 0) return data;
        using var ms = new MemoryStream(data);
        var src = new System.Windows.Ink.StrokeCollection(ms);
        var dst = new System.Windows.Ink.StrokeCollection();
        foreach (var s in src)
        {
            var pts = new System.Windows.Input.StylusPointCollection();
            // Points are mapped within the page size before rotation, and pressure is carried
            // over. With width 600 and height 800, a 90° turn moves (100, 50) to (750, 100); other
            // angles leave points in place.
            foreach (var p in s.StylusPoints)
            {
                // rotation = 90：页面顺时针转 90°（同 PDF.js）。
                var (nx, ny) = rotation switch
                {
                    90  => (height - p.Y, p.X),
                    180 => (width - p.X, height - p.Y),
                    270 => (p.Y, width - p.X),
                    _   => (p.X, p.Y),
                };
                pts.Add(new System.Windows.Input.StylusPoint(nx, ny, p.PressureFactor));
            }
            // The drawing attributes are cloned and every extended property is copied, so data
            // attached to the stroke comes along before the two annotation helpers adjust it for
            // the turn.
            var ns = new System.Windows.Ink.Stroke(pts, s.DrawingAttributes.Clone());
            foreach (var id in s.GetPropertyDataIds())
                ns.AddPropertyData(id, s.GetPropertyData(id));
            // 文本框 / 高亮附加在笔划上，随页转。
            TextBoxAnnotation.RotateWithPage(ns, rotation);
            TextHighlight.RotateWithPage(ns, rotation);
            dst.Add(ns);
        }
        using var outMs = new MemoryStream();
        dst.Save(outMs);
        return outMs.ToArray();
    }

    /// <summary>矩形随页面旋转（文本框/高亮等笔划外标注）。</summary>
    public static System.Windows.Rect RotateRect(System.Windows.Rect r, int rotation, double width, double height)
    {
        // Uses the same mapping as the stroke points, applied to the corners, with width and
        // height swapped for 90 and 270. Example: rect (100, 50, 20, 10) on a 600×800 page turned
        // 90° becomes (740, 100, 10, 20).
        return (((rotation % 360) + 360) % 360) switch
        {
            90  => new System.Windows.Rect(height - r.Y - r.Height, r.X, r.Height, r.Width),
            180 => new System.Windows.Rect(width - r.X - r.Width, height - r.Y - r.Height, r.Width, r.Height),
            270 => new System.Windows.Rect(r.Y, width - r.X - r.Width, r.Height, r.Width),
            _   => r,
        };
    }

    /// <summary>旋转过的旧页 → (旋转角, 宽, 高)，宽高由 96 dpi 换算成 pt。</summary>
    public static Dictionary<int, (int Rotation, double W, double H)> RotatedOriginalPages(
        IReadOnlyList<PageSpec> specs, string oldKey)
    {
        // Lists only pages taken from the document named oldKey and rotated by a non-multiple of
        // 360, keyed by old index. Sizes go from 96-dpi units to points, e.g. 816 × 1056 becomes
        // 612 × 792, and if two specs reuse one old page the later one wins.
        var dict = new Dictionary<int, (int, double, double)>();
        foreach (var s in specs)
            if (s.OriginalIndex >= 0 && s.SourceKey == oldKey && s.TotalRotation % 360 != 0)
                dict[s.OriginalIndex] = (s.TotalRotation, s.BaseWidth * 72.0 / 96.0, s.BaseHeight * 72.0 / 96.0);
        return dict;
    }

    /// <summary>旋转后页面尺寸（宽高互换）。</summary>
    public static (double W, double H) RotatedSize(int rotation, double w, double h)
        => rotation % 180 != 0 ? (h, w) : (w, h);

    // ---------------- PDF 生成 ----------------

    public static void BuildEditedPdf(string originalPath, string outPath,
        IReadOnlyList<PageSpec> specs, IReadOnlyList<PdfOutlineNode>? outline,
        Action<string>? log = null, int? expectedPageCount = null)
    {
        // Source PDFs opened for import are cached here by path, case-insensitively, and stay open
        // until after the save; the finally block disposes them and ignores dispose errors.
        var foreign = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = PdfSharpUtil.OpenForModify(originalPath, log);
            int n = doc.PageCount;
            // Refuses to write when the page count differs from what the caller saw, since every
            // spec index would then point at the wrong page.
            if (expectedPageCount is int exp && n != exp)
                throw new FileChangedOutsideException(
                    Localization.Loc.F("文件在 OrchidNote 之外被改过（现在 {0} 页，打开时 {1} 页），为免丢页没有应用。", n, exp));
            // target[i] is the page object that must end up at position i, and oldPages snapshots
            // the page objects before removals shift indices.
            var target = new PdfPage[specs.Count];
            var usedOld = new bool[n];
            var oldPages = new PdfPage[n];
            for (int i = 0; i < n; i++) oldPages[i] = doc.Pages[i];

            for (int i = 0; i < specs.Count; i++)
            {
                int o = specs[i].OriginalIndex;
                if (o < 0) continue;
                // An OriginalIndex past the end aborts before any page is added or removed.
                if (o >= n) throw new InvalidOperationException(Localization.Loc.F("原页码越界：{0}/{1}", o + 1, n));
                usedOld[o] = true;
                target[i] = oldPages[o];
            }
            // Imported pages are appended to the end of doc, and target takes the copies that
            // AddPage returns, not the source pages.
            CopyForeignPages(specs, target, doc, foreign, onlyForeign: true);

            // Pages no spec uses are removed by object, so indices shifting during removal cannot
            // remove the wrong page.
            for (int o = n - 1; o >= 0; o--)
                if (!usedOld[o]) doc.Pages.Remove(oldPages[o]);
            // After removal the document holds each used old page once plus the imports, so a spec
            // list that names one old page twice fails this count check.
            if (doc.PageCount != specs.Count)
                throw new InvalidOperationException(Localization.Loc.F("页数不符：期望 {0}，实际 {1}", specs.Count, doc.PageCount));

            // Positions before i are already settled, so searching from i and moving the match to
            // i builds the order front to back.
            for (int i = 0; i < specs.Count; i++)
            {
                int at = IndexOf(doc, target[i], i);
                if (at != i) doc.Pages.MovePage(at, i);
            }
            // A final pass by object identity confirms that every position holds its intended
            // page.
            for (int i = 0; i < specs.Count; i++) if ((object)doc.Pages[i] != target[i])
                throw new InvalidOperationException(Localization.Loc.F("重排校验失败：第 {0} 页不是预期的页面", i + 1));

            // Rotations go last, onto the page objects already in their final places.
            ApplyRotations(specs, target);

            ((PdfDictionary)doc.Internals.Catalog).Elements.Remove("/PageLabels");

            // Page labels in the catalog are keyed by page index, so they are dropped above rather
            // than left describing the old order; the outline is replaced only when one is passed.
            if (outline != null) PdfOutlineWriter.Replace(doc, outline, log);
            doc.Save(outPath);
            log?.Invoke($"[页面管理] 已生成：原 {n} 页 → {specs.Count} 页");
        }
        finally { foreach (var fd in foreign.Values) { try { fd.Dispose(); } catch { } } }
    }

    /// <summary>
    /// 只转动页面、不碰页面树——需要 PDF 写权限。
    /// </summary>
    public static void BuildRotatedPdf(string originalPath, string outPath, IReadOnlyList<PageSpec> specs)
    {
        PdfDocument doc;
        // Any failure to open the file strictly for writing is reported as
        // RotationNotWritableException, with the original error inside.
        try { doc = PdfSharpUtil.OpenForModifyStrict(originalPath); }
        catch (Exception ex) { throw new RotationNotWritableException(Localization.Loc.T("文件不允许修改"), ex); }
        using (doc)
        {
            // Signed files are refused before any page is changed.
            if (PdfSharpUtil.HasSignatures(doc))
                throw new RotationNotWritableException(Localization.Loc.T("文件带数字签名，改写会让签名失效"), null);
            if (doc.PageCount != specs.Count)
                throw new InvalidOperationException(Localization.Loc.F("页数不符：期望 {0}，实际 {1}", specs.Count, doc.PageCount));
            var target = new PdfPage[specs.Count];
            // Pages are matched to specs by position only; OriginalIndex and the source fields are
            // not used here.
            for (int i = 0; i < specs.Count; i++) target[i] = doc.Pages[i];
            ApplyRotations(specs, target);
            doc.Save(outPath);
        }
    }

    static int IndexOf(PdfDocument pdf, PdfPage page, int from)
    {
        // Compares by object identity from the given position onward; a missing page throws rather
        // than leaving a wrong order.
        for (int i = from; i < pdf.PageCount; i++) if ((object)pdf.Pages[i] == page) return i;
        throw new InvalidOperationException(Localization.Loc.T("重排时找不到目标页"));
    }

    public static void BuildNewPdf(string outPath, IReadOnlyList<PageSpec> specs, Action<string>? log = null)
    {
        var foreign = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = PdfSharpUtil.NewDocument();
            var target = new PdfPage[specs.Count];
            // Every spec, including those with an OriginalIndex, is imported through SourcePath
            // and SourceIndex, so each one needs a readable source.
            CopyForeignPages(specs, target, doc, foreign, onlyForeign: false);
            ApplyRotations(specs, target);
            doc.Save(outPath);
            log?.Invoke($"[页面管理] 已生成新文件：{specs.Count} 页");
        }
        finally { foreach (var fd in foreign.Values) { try { fd.Dispose(); } catch { } } }
    }

    static void CopyForeignPages(IReadOnlyList<PageSpec> specs, PdfPage[] target,
        PdfDocument dest, Dictionary<string, PdfDocument> sources, bool onlyForeign)
    {
        for (int i = 0; i < specs.Count; i++)
        {
            if (onlyForeign && specs[i].OriginalIndex >= 0) continue;
            string path = specs[i].SourcePath;
            // Each source file is opened once and shared by all specs that use it, and the caller
            // owns and disposes the cache.
            if (!sources.TryGetValue(path, out var src)) { src = PdfSharpUtil.OpenForImport(path); sources[path] = src; }
            target[i] = dest.AddPage(src.Pages[specs[i].SourceIndex]);
        }
    }

    static void ApplyRotations(IReadOnlyList<PageSpec> specs, PdfPage[] target)
    {
        for (int i = 0; i < specs.Count; i++)
        {
            int r = specs[i].TotalRotation;
            if (r == 0) continue;
            var page = target[i];
            // The edit's rotation is added to the page's existing /Rotate, so a page stored at 270
            // and turned by 180 passes 450 to NormalizeRotation.
            page.Rotate = PdfSharpUtil.NormalizeRotation(page.Rotate + r);
        }
    }

    // ---------------- 数据库 ----------------

    static readonly (string Table, string KeyCol)[] PageCacheTables =
    {
        ("OcrPages", "FileHash"), ("OcrNativeTables", "CacheKey"), ("TranslationPages", "FileHash"),
    };

    /// <summary>
    /// OCR / 识表 / 翻译缓存要整块跟着页面走——OCR 要几分钟，删一页不能让整份文档重算。
    /// 旋转过的页不复制：OCR 出来的词框坐标跟旋转后的页面对不上。
    /// </summary>
    public static int CopyPageCaches(IReadOnlyList<PageSpec> specs, string newKey, string? deleteKey)
    {
        var db = Path.Combine(AppDir, "ocr_cache.db");
        // Without a cache database there is nothing to copy; the method returns 0 and does not
        // create the file.
        if (!File.Exists(db)) return 0;
        int n = 0;
        using var cn = new System.Data.SQLite.SQLiteConnection("Data Source=" + db + ";Version=3;BusyTimeout=5000;");
        cn.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            foreach (var (t, keyCol) in PageCacheTables)
            {
                var cols = GetColumns(cn, t);
                // Tables missing from this database, which yield no columns, and tables lacking
                // the key or PageIndex column are skipped; all other columns are copied as they
                // are.
                if (cols.Count == 0 || !cols.Contains(keyCol) || !cols.Contains("PageIndex")) continue;
                var extra = cols.Where(c => c != keyCol && c != "PageIndex").Select(c => "\"" + c + "\"").ToList();
                string extraList = extra.Count > 0 ? ", " + string.Join(", ", extra) : "";
                // A row belongs to a source when its key equals the source key or starts with the
                // source key followed by ':'. Example: source "abc" matches "abc" and "abc:en" but
                // not "abcd".
                string srcWhere = $"(\"{keyCol}\" = @src OR substr(\"{keyCol}\", 1, @len + 1) = @src || ':')";
                // The new key keeps whatever followed the source key, so "abc:en" copied to newKey
                // "xyz" becomes "xyz:en", and the row moves from PageIndex SourceIndex to the
                // spec's new position. INSERT OR REPLACE overwrites a row that clashes on a unique
                // key.
                string sql = $@"INSERT OR REPLACE INTO ""{t}"" (""{keyCol}"", PageIndex{extraList})
                        SELECT @new || substr(""{keyCol}"", @len + 1), @newIdx{extraList}
                        FROM ""{t}"" WHERE {srcWhere} AND PageIndex = @srcIdx";
                for (int i = 0; i < specs.Count; i++)
                {
                    var s = specs[i];
                    // Pages with no source key, rotated pages and pages whose source is already
                    // newKey are not copied.
                    if (string.IsNullOrEmpty(s.SourceKey) || s.TotalRotation != 0 || s.SourceKey == newKey) continue;
                    using var cmd = new System.Data.SQLite.SQLiteCommand(sql, cn, tx);
                    cmd.Parameters.AddWithValue("@src", s.SourceKey);
                    cmd.Parameters.AddWithValue("@len", s.SourceKey.Length);
                    cmd.Parameters.AddWithValue("@new", newKey);
                    cmd.Parameters.AddWithValue("@newIdx", i);
                    cmd.Parameters.AddWithValue("@srcIdx", s.SourceIndex);
                    // n adds up the row counts SQLite reports for the copies and becomes the
                    // return value.
                    n += cmd.ExecuteNonQuery();
                }
                // 旧键的缓存清掉，免得残留错误缓存
                if (!string.IsNullOrEmpty(deleteKey) && deleteKey != newKey)
                {
                    // Runs after this table's copies, so rows under the old key are copied out
                    // before that key is cleared; it uses the same key-or-prefix match.
                    using var d = new System.Data.SQLite.SQLiteCommand($@"DELETE FROM ""{t}"" WHERE (""{keyCol}"" = @src OR substr(""{keyCol}"", 1, @len + 1) = @src || ':')", cn, tx);
                    d.Parameters.AddWithValue("@src", deleteKey);
                    d.Parameters.AddWithValue("@len", deleteKey.Length);
                    d.ExecuteNonQuery();
                }
            }
            // One transaction covers all tables, and any error rolls it back and is rethrown.
            tx.Commit();
        }
        catch { try { tx.Rollback(); } catch { } throw; }
        return n;
    }

    /// <summary>备注 / 书签 / 卡片 / 学习片段 / 阅读计时。</summary>
    public static void RemapLearning(string oldKey, string newKey, int[] map, int newCount, string newPath,
        IReadOnlyDictionary<int, (int Rotation, double W, double H)>? rotatedPages = null /* 旋转后备注矩形要跟着换坐标 */)
    {
        // Without learning.db, only the key migration at the end runs.
        var db = Path.Combine(AppDir, "learning.db");
        if (File.Exists(db))
        {
            using var cn = new System.Data.SQLite.SQLiteConnection(
                "Data Source=" + db + ";Version=3;BusyTimeout=5000;");
            cn.Open();
            var tables = GetTables(cn);
            using var tx = cn.BeginTransaction();
            try
            {
                if (tables.Contains("Books"))
                {
                    // The book row keeps its old key here; only the page count and path change,
                    // and the key itself is handed to FileKeyMigration at the end.
                    using var c = new System.Data.SQLite.SQLiteCommand(
                        "UPDATE Books SET PageCount = @n, FilePath = @p WHERE FileHash = @old", cn, tx);
                    c.Parameters.AddWithValue("@n", newCount);
                    c.Parameters.AddWithValue("@p", newPath);
                    c.Parameters.AddWithValue("@old", oldKey);
                    c.ExecuteNonQuery();
                }
                // ⚠ 唯一约束 (BookHash, Title, StartPage) 会在交换时撞车（1↔2 + 3↔4）。
                // 先暂存到 -1-new（负数，不会和正数页码撞车），再改回来。
                if (tables.Contains("ChapterMindmaps"))
                {
                    // All rows are read before any update, so the reader is closed while the table
                    // changes.
                    var rows = new List<(string Title, int Page)>();
                    using (var r = new System.Data.SQLite.SQLiteCommand(
                        "SELECT Title, StartPage FROM ChapterMindmaps WHERE BookHash = @old", cn, tx))
                    {
                        r.Parameters.AddWithValue("@old", oldKey);
                        using var rd = r.ExecuteReader();
                        while (rd.Read()) rows.Add((rd.GetString(0), rd.GetInt32(1)));
                    }
                    foreach (var (t, p) in rows)
                    {
                        if (p < 0) continue;
                        using var u = new System.Data.SQLite.SQLiteCommand(
                            @"UPDATE OR IGNORE ChapterMindmaps SET StartPage = @tmp
                                WHERE BookHash = @old AND Title = @t AND StartPage = @s", cn, tx);
                        // Staging stores -1 minus the new page: new page 0 becomes -1 and new page
                        // 3 becomes -4, and the second update turns -4 back into 3. UPDATE OR
                        // IGNORE skips a row whose staged value would clash, leaving that row at
                        // its old page.
                        u.Parameters.AddWithValue("@tmp", -1 - NearestSurviving(map, p));
                        u.Parameters.AddWithValue("@old", oldKey);
                        u.Parameters.AddWithValue("@t", t);
                        u.Parameters.AddWithValue("@s", p);
                        u.ExecuteNonQuery();
                    }
                    // 暂存的负数改回正常页码
                    using var f = new System.Data.SQLite.SQLiteCommand(@"UPDATE OR IGNORE ChapterMindmaps SET StartPage = -1 - StartPage
                            WHERE BookHash = @old AND StartPage < 0", cn, tx);
                    // The second update flips every negative StartPage of this book, not only the
                    // rows staged above.
                    f.Parameters.AddWithValue("@old", oldKey);
                    f.ExecuteNonQuery();
                }
                if (tables.Contains("SavedCards"))
                {
                    var rows = new List<(long Id, int Page)>();
                    using (var r = new System.Data.SQLite.SQLiteCommand(
                        "SELECT Id, Page FROM SavedCards WHERE BookHash = @old AND Page IS NOT NULL", cn, tx))
                    {
                        r.Parameters.AddWithValue("@old", oldKey);
                        using var rd = r.ExecuteReader();
                        while (rd.Read()) rows.Add((rd.GetInt64(0), rd.GetInt32(1)));
                    }
                    foreach (var (id, p) in rows)
                    {
                        // Cards move to the nearest survivor, and rows whose page number stays the
                        // same are not written.
                        int np = NearestSurviving(map, p);
                        if (np == p) continue;
                        using var u = new System.Data.SQLite.SQLiteCommand("UPDATE SavedCards SET Page = @p WHERE Id = @id", cn, tx);
                        u.Parameters.AddWithValue("@p", np);
                        u.Parameters.AddWithValue("@id", id);
                        u.ExecuteNonQuery();
                    }
                }
                if (tables.Contains("ReadingNotes"))
                {
                    var rows = new List<(long Id, int Page, string? Rects)>();
                    using (var r = new System.Data.SQLite.SQLiteCommand(
                        "SELECT Id, Page, Rects FROM ReadingNotes WHERE BookHash = @old", cn, tx))
                    {
                        r.Parameters.AddWithValue("@old", oldKey);
                        using var rd = r.ExecuteReader();
                        while (rd.Read()) rows.Add((rd.GetInt64(0), rd.GetInt32(1), rd.IsDBNull(2) ? null : rd.GetString(2)));
                    }
                    foreach (var (id, p, rects) in rows)
                    {
                        // dead covers pages removed in this edit and page numbers outside the old
                        // document.
                        bool dead = p < 0 || p >= map.Length || map[p] < 0;
                        int np = NearestSurviving(map, p);
                        string? newRects = null;
                        // Rectangles are rotated only for surviving pages listed in rotatedPages,
                        // using that page's angle and its size in points before rotation.
                        if (!dead && !string.IsNullOrEmpty(rects)
                            && rotatedPages != null && rotatedPages.TryGetValue(p, out var rot) && rot.Rotation % 360 != 0)
                            newRects = LearningDatabase.SerializeRects(
                                LearningDatabase.ParseRects(rects).Select(rc => RotateRect(rc, rot.Rotation, rot.W, rot.H)));
                        // Nothing is written when the page number, the rectangles and the live
                        // state are all unchanged.
                        if (np == p && !dead && newRects == null) continue;
                        // A note from a deleted page moves to the nearest survivor and its
                        // rectangles are cleared, since they described the removed page.
                        using var u = new System.Data.SQLite.SQLiteCommand(
                            dead ? "UPDATE ReadingNotes SET Page = @p, Rects = '' WHERE Id = @id"
                                 : newRects != null ? "UPDATE ReadingNotes SET Page = @p, Rects = @r WHERE Id = @id"
                                                    : "UPDATE ReadingNotes SET Page = @p WHERE Id = @id", cn, tx);
                        u.Parameters.AddWithValue("@p", np);
                        u.Parameters.AddWithValue("@id", id);
                        if (newRects != null) u.Parameters.AddWithValue("@r", newRects);
                        u.ExecuteNonQuery();
                    }
                }
                if (tables.Contains("ReadingPages"))
                {
                    // Seconds are summed per new page, and time on deleted or out-of-range pages
                    // is dropped.
                    var sums = new Dictionary<int, long>();
                    using (var r = new System.Data.SQLite.SQLiteCommand(
                        "SELECT Page, Seconds FROM ReadingPages WHERE BookHash = @old", cn, tx))
                    {
                        r.Parameters.AddWithValue("@old", oldKey);
                        using var rd = r.ExecuteReader();
                        while (rd.Read())
                        {
                            int p = rd.GetInt32(0);
                            if (p < 0 || p >= map.Length || map[p] < 0) continue;
                            sums[map[p]] = sums.GetValueOrDefault(map[p]) + rd.GetInt64(1);
                        }
                    }
                    // All of the book's rows are deleted and rewritten from sums, so each new page
                    // ends with one row under the old key.
                    using (var d = new System.Data.SQLite.SQLiteCommand("DELETE FROM ReadingPages WHERE BookHash = @old", cn, tx))
                    {
                        d.Parameters.AddWithValue("@old", oldKey);
                        d.ExecuteNonQuery();
                    }
                    foreach (var (p, s) in sums)
                    {
                        using var ins = new System.Data.SQLite.SQLiteCommand(
                            "INSERT INTO ReadingPages (BookHash, Page, Seconds) VALUES (@old, @p, @s)", cn, tx);
                        ins.Parameters.AddWithValue("@old", oldKey);
                        ins.Parameters.AddWithValue("@p", p);
                        ins.Parameters.AddWithValue("@s", s);
                        ins.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }
        // Runs whether or not learning.db exists, and only after the transaction above has
        // committed.
        FileKeyMigration.MigrateLearning(oldKey, newKey);
    }

    static HashSet<string> GetTables(System.Data.SQLite.SQLiteConnection cn)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names are compared case-insensitively, the same way SQLite treats table names.
        using var c = new System.Data.SQLite.SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table'", cn);
        using var r = c.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }

    static List<string> GetColumns(System.Data.SQLite.SQLiteConnection cn, string table)
    {
        var list = new List<string>();
        // Column 1 of table_info is the column name; a missing table yields an empty list, which
        // CopyPageCaches treats as a table to skip.
        using var c = new System.Data.SQLite.SQLiteCommand("PRAGMA table_info(\"" + table + "\")", cn);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(1));
        return list;
    }
}
