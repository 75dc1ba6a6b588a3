/*
 * Writes per-page object edits into a copy of a PDF, then checks the written pages by rendering
 * them. Apply first opens the source with PdfObjectDocument to build a plan for each page that
 * needs one. It then reopens the file with PDFsharp and, page by page, either rewrites the content
 * stream through EditedContent or only appends operators on top. Replaced paragraphs are drawn by
 * ParagraphBlock, which uses PdfRun for glyphs that have a PDF font and SystemRuns for the rest.
 * FindMismatchedPages compares renders of the original and edited pages, and DecodeForPreview
 * decodes inserted images for the canvas and caches the result on the image.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace PdfAnnotator.Engine
{
    public static class PdfObjectWriter
    {
        /// <summary>
        /// Longest side, in pixels, that DecodeForPreview scales a preview bitmap down to.
        /// </summary>
        const int PreviewMaxSide = 2000;

        /// <summary>
        /// Looked up once by reflection on the non-public XGraphics method that takes a string of
        /// raw operators; if the lookup fails this is null, and AppendRaw throws when it is first
        /// used.
        /// </summary>
        static readonly MethodInfo AppendToContentStream = typeof(XGraphics).GetMethod(
            "AppendToContentStream", BindingFlags.Instance | BindingFlags.NonPublic, null,
            new[] { typeof(string) }, null);

        /// <summary>按 edits 改每一页。返回出问题、原样保留的页码</summary>
        public static List<int> Apply(string src, string dst,
            IReadOnlyDictionary<int, PageObjectEdits> edits, ISet<int> skipPages, System.Action<string> log)
        {
            // FindMismatchedPages applies the same filter and order, so it checks exactly the
            // pages written here.
            var work = edits.Where(e => !e.Value.IsEmpty && !skipPages.Contains(e.Key)).OrderBy(e => e.Key).ToList();
            // For each page: the kind of each PDFium object, the display matrix of each
            // transformed object, and the page-to-display matrix.
            var plans = new Dictionary<int, (List<int> kinds, Dictionary<int, Affine> display, Affine toDisplay)>();
            // The plans are computed in a separate pass, and this document is disposed before
            // PDFsharp opens the same file. Only pages that touch content or replace paragraphs
            // get a plan, and those are the only cases that read plans[idx] below.
            using (var obj = PdfObjectDocument.Open(src))
                foreach (var (i, e) in work)
                    if ((e.TouchesContent || e.Replaced.Count > 0) && i < obj.PageCount)
                        plans[i] = obj.PagePlan(i, e.Transforms.Keys);
            // Zero-based indices of pages whose edit was abandoned.
            var failed = new List<int>();

            using var doc = PdfSharpUtil.OpenForModify(src, log);
            foreach (var (idx, e) in work)
            {
                // Pages past the end of the document are skipped without being reported as failed.
                if (idx >= doc.PageCount) continue;
                var page = doc.Pages[idx];
                try
                {
                    // 正文流：删除、移动对象，重画替换的段落
                    byte[] newContent = null; string newResources = "";
                    // Operators that end up drawn above everything else: replaced paragraphs that
                    // cannot go inline, and inserted images.
                    var tail = new StringBuilder();
                    if (e.TouchesContent)
                    {
                        // A null result means the stream could not be matched; the continue also
                        // skips the inserted images, so nothing is written for this page.
                        var r = EditedContent(page, e, plans[idx], log, idx, tail);
                        if (r == null) { failed.Add(idx); continue; }
                        (newContent, newResources) = r.Value;
                    }
                    else
                    {
                        // 正文不动，替换的段落画在最上面
                        foreach (var rp in e.Replaced)
                            tail.Append(ParagraphBlock(page, rp, ParagraphLayout.Layout(rp), plans[idx].toDisplay, null));
                    }

                    // 插进去的東西盖在最上面
                    foreach (var img in e.Inserted)
                    {
                        // Each image becomes a new XObject resource of the page and is drawn in
                        // its own q…Q with its placement matrix.
                        var pi = PdfSharpUtil.CreateImage(doc, img.Data);
                        var name = PdfSharpUtil.AddXObject(page, pi.XObject);
                        tail.Append($"q {Cm(img.Matrix)} cm /{name} Do Q\n");
                    }

                    // In this path the page content is fully replaced, in this order: the
                    // rewritten stream, then the re-emitted moved text, then the tail. Later parts
                    // paint over earlier ones.
                    if (newContent != null)
                    {
                        // 新内容整段包一层 q…Q，它的图形状态不会漏到后面追加的部分
                        var all = new List<byte>(newContent.Length + tail.Length + 8);
                        all.AddRange(Encoding.ASCII.GetBytes("q\n"));
                        all.AddRange(newContent);
                        all.AddRange(Encoding.ASCII.GetBytes("\nQ\n"));
                        // Latin1 maps each char 0–255 to a single byte, so operator strings
                        // round-trip unchanged.
                        all.AddRange(Encoding.Latin1.GetBytes(newResources));
                        all.AddRange(Encoding.Latin1.GetBytes(tail.ToString()));
                        PdfSharpUtil.ReplacePageContent(page, all.ToArray());
                    }
                    else if (tail.Length > 0)
                    {
                        // q 包住上面原有的内容，它的 cm / gs / clip 不会漏到尾巴上
                        PdfSharpUtil.PrependContent(page, "q\n");
                        PdfSharpUtil.AppendContent(page, "\nQ\n" + tail);
                    }
                }
                catch (System.Exception ex)
                {
                    // Page numbers in log messages are 1-based; failed holds 0-based indices.
                    log?.Invoke($"[对象编辑] 第 {idx + 1} 页写入失败，这页不动: {ex.Message}");
                    failed.Add(idx);
                }
            }
            // The file is saved even when some pages failed.
            doc.Save(dst);
            return failed;
        }

        /// <summary>改写这一页的正文流；对不上时返回 null</summary>
        static (byte[] newContent, string newResources)? EditedContent(PdfSharp.Pdf.PdfPage page, PageObjectEdits e,
            (List<int> kinds, Dictionary<int, Affine> display, Affine toDisplay) plan, System.Action<string> log,
            int pageIndex, StringBuilder tail)
        {
            // Returning null here, or anywhere below, makes Apply leave the page out.
            var raw = PdfSharpUtil.ReadPageContent(page);
            if (raw == null) { log?.Invoke($"[对象编辑] 第 {pageIndex + 1} 页内容流读不出来"); return null; }
            var parsed = ContentStreamEditor.Parse(raw);
            // mapped[k] is the parsed-stream object that matches PDFium object k; null means the
            // two object lists do not line up.
            var mapped = parsed.MapObjects(plan.kinds, PdfSharpUtil.XObjectTypeLookup(page));
            if (mapped == null) { log?.Invoke($"[对象编辑] 第 {pageIndex + 1} 页内容流和 PDFium 的对象对不上"); return null; }
            var removeIdx = new List<int>();
            foreach (var r in e.Removed)
            {
                // A single removed index out of range abandons the whole page.
                if (r >= mapped.Length) return null;
                removeIdx.Add(mapped[r]);
            }
            // 重排的段落：原来那几个文字对象整个删掉，再重画
            var layouts = e.Replaced.Select(rp => (rp, lay: ParagraphLayout.Layout(rp))).ToList();
            // Objects dropped by a replaced paragraph are redrawn anyway, so transforms on them
            // are ignored below.
            var replacedIdx = layouts.SelectMany(l => l.lay.Dropped).ToHashSet();

            var inserts = new Dictionary<int, string>();
            var moves = new List<(int stream, Affine disp)>();
            // Iterating by key keeps moves and inserts in object order.
            foreach (var (idx, m) in e.Transforms.OrderBy(p => p.Key))
            {
                if (e.Removed.Contains(idx) || replacedIdx.Contains(idx)) continue;
                if (idx >= mapped.Length || !plan.display.TryGetValue(idx, out var disp)) return null;
                // Kind 1 is treated as text. It is deleted and re-emitted later with the combined
                // matrix disp*m, rather than wrapped in a cm.
                if (plan.kinds[idx] == 1)
                {   // 文字：原对象删掉，按新矩阵重画一份
                    removeIdx.Add(mapped[idx]);
                    moves.Add((mapped[idx], disp * m));
                }
                else
                {
                    if (!disp.IsInvertible) return null;
                    // m is given in the object's display frame, so it is conjugated by disp to
                    // become a cm placed in front of the object. When disp is the identity, this
                    // is just m.
                    inserts[mapped[idx]] = Cm(disp * m * disp.Invert());
                }
            }
            // 重排段落原来的文字对象都删掉
            foreach (var l in layouts)
                foreach (var k in l.lay.Dropped)
                {
                    if (k >= mapped.Length) return null;
                    removeIdx.Add(mapped[k]);
                }
            // Describes how each moved text object shows its glyphs so it can be emitted again;
            // null stops the page.
            var shows = parsed.DescribeTextShows(moves.Select(x => x.stream));
            if (shows == null) { log?.Invoke($"[对象编辑] 第 {pageIndex + 1} 页有文字没法照原样重画（没有字体或是裁剪文字）"); return null; }
            // The graphics state (CTM, clip) at each object, and blocks derived from the complete
            // removal set. Both feed InsertionPoint and Edit, so they must be computed after every
            // removal has been added.
            var states = parsed.Analyze();
            var removeSet = new HashSet<int>(removeIdx);
            var blocks = parsed.RemovableBlocks(removeSet);
            var ins = new List<(int stream, string ops)>();
            foreach (var (rp, lay) in layouts)
            {
                if (!lay.Redraws) continue;                 // 没有要重画的
                if (lay.Dropped.Count > 0 && lay.DrawnBounds is { } b)
                {
                    // 插回原来那段文字所在的位置：那里的裁剪区要装得下新段落，否则画在最上层
                    var key = lay.Dropped.Max();
                    var (at, bIdx) = parsed.InsertionPoint(mapped[key], states, blocks);
                    var st = states[bIdx];
                    var m = rp.FontSize;
                    // Drawn bounds are padded by one font size on each side before being mapped
                    // back to user space. With FontSize 12 and X0..X1 = 100..200, the box is
                    // 88..212 before mapping.
                    var content = plan.toDisplay.Invert().MapBox(new PdfBox((float)(b.X0 - m), (float)(b.Y0 - m), (float)(b.X1 + m), (float)(b.Y1 + m)));
                    // The paragraph goes inline only if the local CTM can be inverted and the clip
                    // at that point holds the padded box; the inverse CTM cancels the local
                    // transform inside the block.
                    if (st.Ctm.IsInvertible && PageTextInfo.FitsClip(st.Clip, content))
                    {
                        var blk = ParagraphBlock(page, rp, lay, plan.toDisplay, st.Ctm.Invert());
                        // An empty block adds nothing, but the continue still keeps it out of the
                        // tail.
                        if (blk.Length > 0) ins.Add((at, "\n" + blk + "\n"));
                        continue;
                    }
                }
                // Fallback: the paragraph is drawn on top of the page through the tail.
                tail.Append(ParagraphBlock(page, rp, lay, plan.toDisplay, null));
            }
            // Applies removals, cm inserts and inline paragraphs in one pass; null ends the page.
            var newContent = parsed.Edit(removeIdx, inserts, ins, blocks.Values);
            if (newContent == null) { log?.Invoke($"[对象编辑] 第 {pageIndex + 1} 页有对象没法单独移动（带裁剪的路径）"); return null; }

            // 移动的文字按新矩阵重画
            var pre = new StringBuilder();
            // For example, with Tz 50 the matrix first gets a horizontal factor of 100/50 = 2,
            // which cancels the 0.5 that Emit applies again. A Tz of 0 or one that cannot be
            // parsed leaves disp unchanged.
            foreach (var (idx, disp) in moves)   // PDFium's text matrix already holds Tz, which Emit sets again: take it out of the Tm
                pre.Append(shows[idx].Emit(Cm(double.TryParse(shows[idx].Tz, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h) && h != 0
                    ? new Affine(100 / h, 0, 0, 1, 0, 0) * disp : disp)));

            // The second value holds the operators for the moved text; Apply writes them after the
            // wrapped content.
            return (newContent, pre.ToString());
        }

        // --- 段落重排 ----------------------------------------------------------

        /// <summary>一段重排好的文字，生成要写进内容流的操作符</summary>
        static string ParagraphBlock(PdfSharp.Pdf.PdfPage page, TextReplacement rp, ParagraphLayoutResult layout,
                                     Affine toDisplay, Affine? ctmInverse)
        {
            // Layout coordinates are display space; fromDisplay maps them to page user space.
            var fromDisplay = toDisplay.Invert();

            var body = new StringBuilder();

            // 有 PDF 字体的用原字体画
            foreach (var r in layout.Runs)
                if (!r.Kept && r.Face.Pdf != null)
                    body.Append(PdfRun(r, fromDisplay));

            // 没有 PDF 字体的用系统字体画
            body.Append(SystemRuns(page, layout, rp, fromDisplay));

            // Each decoration is a filled rectangle centred on d.Y. For Y = 50 and Thickness 1, it
            // spans 49.5..50.5.
            foreach (var d in layout.Decorations)
            {
                if (d.Kept) continue;
                var box = fromDisplay.MapBox(new PdfBox((float)d.X0, (float)(d.Y - d.Thickness / 2), (float)d.X1, (float)(d.Y + d.Thickness / 2)));
                body.Append($"{FillColor(d.Style)} {N(box.X0)} {N(box.Y0)} {N(box.X1 - box.X0)} {N(box.Y1 - box.Y0)} re f\n");
            }

            // Nothing to draw gives an empty string, with no marked-content wrapper.
            if (body.Length == 0) return "";

            // The replacement and its layout bounds are encoded into the marked-content property
            // list that surrounds the block.
            var hint = SavedParagraph.EncodeHint(rp, layout.Bounds, toDisplay);
            // A cm is emitted only when an inverse CTM was given and it is not the identity.
            var cm = ctmInverse is { } inv && !IsIdentity(inv) ? Cm(inv) + " cm\n" : "";
            // Text state, line width and dash are reset so that settings from the surrounding
            // stream do not change the paragraph; q…Q restores them afterwards.
            return $"/DeftText <</DeftPara ({hint})>> BDC q {cm}" +
                   $"0 Tc 0 Tw 100 Tz 0 TL 0 Ts 0 Tr 1 w [] 0 d\n{body}Q EMC\n";
        }

        /// <summary>一段同样式的字：Tm 定位，TJ 一次排完</summary>
        static string PdfRun(LayoutRun run, Affine toUser)
        {
            // Not null here, because ParagraphBlock calls this only for runs whose face has a PDF
            // font.
            var face = run.Face.Pdf!;
            var style = run.Style;
            var size = style.FontSize;
            // Text matrix, built in three steps: horizontal scale plus optional skew, then a
            // y-flip placing the origin at the run's x and baseline in display space, then the
            // mapping to user space.
            var m = new Affine(style.Scale, 0, run.Face.FakeItalic ? 0.2126 : 0, 1, 0, 0)
                  * new Affine(1, 0, 0, -1, run.X, run.Baseline)
                  * toUser;

            var tj = new StringBuilder("[");
            var seg = new List<uint>();
            var advanced = -1;                       // 上一个画出的字符下标：和它之间的位置差用 TJ 里的数字补上
            for (var i = 0; i < run.Text.Length; i++)
            {
                // A surrogate pair is joined into one code point, but i stays on the high
                // surrogate, so Xs and Adv are indexed per UTF-16 unit.
                var ch = char.IsHighSurrogate(run.Text[i]) && i + 1 < run.Text.Length
                             ? char.ConvertToUtf32(run.Text[i], run.Text[i + 1]) : run.Text[i];
                // A character the face lacks is skipped. The next glyph's gap is measured from the
                // last drawn one, so its position still comes out right.
                if (!face.TryGet(ch, out var g)) { if (ch > 0xFFFF) i++; continue; }

                if (advanced >= 0)
                {
                    // The gap in TJ units, where negative values move right. With Xs[i] = 20,
                    // Xs[prev] = 10, Adv[prev] = 8, Scale 1 and size 10, this gives -(2)*1000/10 =
                    // -200.
                    var gap = -(run.Xs[i] - run.Xs[advanced] - run.Adv[advanced]) / style.Scale * 1000.0 / size;
                    // Gaps of 0.05 units or less are dropped.
                    if (System.Math.Abs(gap) > 0.05)
                    {
                        if (seg.Count > 0) { tj.Append(face.Hex(seg)); seg.Clear(); }
                        tj.Append(' ').Append(N(gap)).Append(' ');
                    }
                }
                seg.Add(g.Code);
                advanced = i;
                if (ch > 0xFFFF) i++;
            }
            if (seg.Count > 0) tj.Append(face.Hex(seg));
            tj.Append(']');

            var fill = FillColor(style);
            // Fake bold strokes the glyphs in the fill colour, using render mode 2 and a width
            // taken from FakeBoldWidth.
            var stroke = run.Face.FakeBold ? N(ParagraphLayout.FakeBoldWidth(size)) + " w [] 0 d " + StrokeOf(fill) + " " : "";
            return $"q {stroke}BT /{face.ResName} {N(size)} Tf 0 Tc 0 Tw 100 Tz 0 Ts " +
                   $"{(run.Face.FakeBold ? 2 : 0)} Tr {fill} {Cm(m)} Tm {tj} TJ ET Q\n";
        }

        /// <summary>没有 PDF 字体的字用系统字体画：先画进一个 XForm，
        /// 再取出它的操作符和资源，资源换成不重名的名字合并进页面。</summary>
        static string SystemRuns(PdfSharp.Pdf.PdfPage page, ParagraphLayoutResult layout,
                                 TextReplacement rp, Affine toUser)
        {
            // Only runs that are not kept and have no PDF font are drawn here.
            var odd = layout.Runs.Where(r => !r.Kept && r.Face.Pdf == null).ToList();
            if (odd.Count == 0) return "";
            // Called before any XFont is created.
            PdfAnnotator.Annotations.FreeTextWriter.EnsureFontResolver();

            // The form covers all such runs, padded on each side by 1.5× the largest font size; a
            // 10pt maximum gives 15 units of padding.
            var size = odd.Max(r => r.Style.FontSize) * 1.5;
            var minX = odd.Min(r => r.X) - size;
            var minB = odd.Min(r => r.Baseline) - size;
            var w = odd.Max(r => r.Right) - minX + size;
            var h = odd.Max(r => r.Baseline) - minB + size;

            // Form coordinates have their origin at (minX, minB) in display space, with y pointing
            // down.
            var form = new XForm(page.Owner, new XRect(0, 0, w, h));
            var opt = new XPdfFontOptions(PdfFontEncoding.Unicode);
            // XFonts are reused for the same family, bold, italic and size.
            var fonts = new Dictionary<(string, bool, bool, double), XFont>();

            using (var g = XGraphics.FromForm(form))
            {
                foreach (var r in odd)
                {
                    var s = r.Style; var f = r.Face;
                    var key = (f.Family, f.Bold, f.Italic, s.FontSize);
                    if (!fonts.TryGetValue(key, out var xf))
                        fonts[key] = xf = new XFont(f.Family, s.FontSize,
                            f.Bold && f.Italic ? XFontStyleEx.BoldItalic :
                            f.Bold ? XFontStyleEx.Bold : f.Italic ? XFontStyleEx.Italic : XFontStyleEx.Regular, opt);

                    var c = s.Color;
                    // Color is packed as 0xRRGGBB.
                    var br = new XSolidBrush(XColor.FromArgb((int)((c >> 16) & 0xFF), (int)((c >> 8) & 0xFF), (int)(c & 0xFF)));

                    // 假粗：描边模式，描边色和填色一样
                    if (f.FakeBold)
                        AppendRaw(g, $"2 Tr {N(ParagraphLayout.FakeBoldWidth(s.FontSize))} w {N(((c>>16)&0xFF)/255.0)} {N(((c>>8)&0xFF)/255.0)} {N((c&0xFF)/255.0)} RG\n");
                    var y = r.Baseline - minB;
                    var skew = f.FakeItalic ? 0.2126 : 0;
                    foreach (var (txt, x) in PdfObjectDocument.Pieces(r))
                    {
                        var px = x - minX;
                        // Shearing or scaling is needed when there is a skew or when Scale differs
                        // from 1.
                        var shear = skew != 0 || System.Math.Abs(s.Scale - 1) > 1e-6;
                        if (shear)
                        {
                            g.Save();
                            // The translation keeps (px, y) fixed: x' = s·px − skew·y + (1−s)·px +
                            // skew·y = px. As a result the text scales and slants around its own
                            // start point.
                            g.MultiplyTransform(new XMatrix(s.Scale, 0, -skew, 1,
                                                            (1 - s.Scale) * px + skew * y, 0));
                        }
                        g.DrawString(txt, xf, br, px, y, XStringFormats.BaseLineLeft);
                        if (shear) g.Restore();
                    }
                    if (f.FakeBold) AppendRaw(g, "0 Tr\n");
                }
            }

            // The form's content is read unfiltered; an empty stream contributes nothing.
            var pdf = PdfAnnotator.Annotations.FreeTextWriter.GetPdfForm(form);
            var content = pdf.Stream?.UnfilteredValue ?? System.Array.Empty<byte>();
            if (content.Length == 0) return "";

            // 表单的资源合并进页面资源，换成新名，操作符里的名字一起换
            var rename = new Dictionary<string, string>();
            // Every resource in every category is added to the page under a fresh name, and rename
            // maps the old name to the new one.
            var res = pdf.Elements.GetDictionary("/Resources");
            if (res != null)
                foreach (var cat in res.Elements.Keys.ToList())
                {
                    var sub = res.Elements.GetDictionary(cat);
                    if (sub == null) continue;
                    foreach (var nm in sub.Elements.Keys.ToList())
                        rename[nm.TrimStart('/')] = MergeResource(page, cat, sub.Elements[nm]);
                }
            var ops = Encoding.Latin1.GetString(content);
            // Every /Name token that matches a form resource is replaced; any other name is left
            // as is.
            ops = System.Text.RegularExpressions.Regex.Replace(ops, @"/([A-Za-z0-9_.\-]+)",
                m2 => rename.TryGetValue(m2.Groups[1].Value, out var n2) ? "/" + n2 : m2.Value);
            // 表单的 y 轴向下：上下翻过来，移到画区的位置，再换到页面坐标
            var m = new Affine(1, 0, 0, -1, minX, minB + h) * toUser;
            return $"q {Cm(m)} cm\n{ops}\nQ\n";
        }

        static string MergeResource(PdfSharp.Pdf.PdfPage page, string category, PdfItem value)
        {
            // The category dictionary is created if the page does not have one yet.
            var res = page.Resources;
            var d = res.Elements.GetDictionary(category);
            if (d == null)
            {
                d = new PdfDictionary(page.Owner);
                res.Elements[category] = d;
            }
            // Takes the first free number: if DeftR1 and DeftR2 exist, the value is added as
            // DeftR3. The name is returned without its slash.
            var i = 1;
            while (d.Elements.ContainsKey($"/DeftR{i}")) i++;
            d.Elements[$"/DeftR{i}"] = value;
            return $"DeftR{i}";
        }

        /// <summary>有原来的填色操作符就照搬，没有就按颜色值写 rg</summary>
        static string FillColor(CharStyle s)
        {
            // Without an original operator, 0xFF8000 becomes "1 0.502 0 rg".
            if (string.IsNullOrWhiteSpace(s.ColorOp))
                return $"{N((s.Color >> 16 & 0xFF) / 255.0)} {N((s.Color >> 8 & 0xFF) / 255.0)} {N((s.Color & 0xFF) / 255.0)} rg";
            return s.ColorOp.Trim();
        }

        /// <summary>把填色操作符换成对应的描边色操作符，假粗的描边和填色同色</summary>
        static string StrokeOf(string fill) =>
            string.Join(" ", fill.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t switch { "g" => "G", "rg" => "RG", "k" => "K", "cs" => "CS", "sc" => "SC", "scn" => "SCN", _ => t }));

        /// <summary>
        /// Linear parts are compared to within 1e-9 and translations to within 1e-6.
        /// </summary>
        static bool IsIdentity(Affine m) =>
            System.Math.Abs(m.A - 1) < 1e-9 && System.Math.Abs(m.B) < 1e-9 && System.Math.Abs(m.C) < 1e-9 &&
            System.Math.Abs(m.D - 1) < 1e-9 && System.Math.Abs(m.E) < 1e-6 && System.Math.Abs(m.F) < 1e-6;

        /// <summary>
        /// N rounds to 4 decimals; Cm rounds matrix entries to 6.
        /// </summary>
        static string N(double v) => PdfSharpUtil.Num(System.Math.Round(v, 4));
        static string Cm(Affine m) => string.Join(" ", new[] { m.A, m.B, m.C, m.D, m.E, m.F }.Select(v => PdfSharpUtil.Num(System.Math.Round(v, 6))));

        /// <summary>
        /// Throws InvalidOperationException with a localized message if the reflection lookup found
        /// nothing.
        /// </summary>
        static void AppendRaw(XGraphics g, string operators) =>
            (AppendToContentStream ?? throw new System.InvalidOperationException(PdfAnnotator.Localization.Loc.T("PDFsharp XGraphics 结构变了：找不到 AppendToContentStream"))).Invoke(g, new object[] { operators });

        /// <summary>一份原件，另一份刚写出来的：编辑过的那几页渲染一遍，差得多的算写坏了</summary>
        public static List<int> FindMismatchedPages(string original, string edited,
            IReadOnlyDictionary<int, PageObjectEdits> edits, ISet<int> skipPages, System.Threading.CancellationToken ct)
        {
            var bad = new List<int>();
            using var src = PdfObjectDocument.Open(original);
            using var dst = PdfEngine.Open(edited);
            foreach (var (p, _) in edits.Where(x => !x.Value.IsEmpty && !skipPages.Contains(x.Key)).OrderBy(x => x.Key))
            {
                ct.ThrowIfCancellationRequested();
                var box = dst.GetPageBounds(p);
                // Both sides are rendered at the same scale, so the longer page side is 800 px; a
                // 612×792 page uses 800/792 ≈ 1.01.
                var scale = 800.0 / System.Math.Max(1, System.Math.Max(box.Width, box.Height));
                var snap = src.Snapshot(p, edits[p], scale);   // 原件侧也按嵌入段落重排，两边才是同一张图
                var a = snap.Bitmap;
                var b = dst.RenderPage(p, scale);
                // Renders of different sizes count as a mismatch straight away.
                if (a.Width != b.Width || a.Height != b.Height) { bad.Add(p); continue; }
                var w = a.Width;

                // 新插入的東西正好就是写出来的那份，不拿它判写坏了
                var skip = new bool[w * a.Height];
                foreach (var o in snap.Objects.Where(o => o.InsertId != null))
                {
                    var x0 = System.Math.Max(0, (int)(o.Bounds.X0 * scale) - 3);
                    var y0 = System.Math.Max(0, (int)(o.Bounds.Y0 * scale) - 3);
                    var x1 = System.Math.Min(w - 1, (int)System.Math.Ceiling(o.Bounds.X1 * scale) + 3);
                    var y1 = System.Math.Min(a.Height - 1, (int)System.Math.Ceiling(o.Bounds.Y1 * scale) + 3);
                    for (var y = y0; y <= y1; y++)
                        for (var x = x0; x <= x1; x++)
                            skip[y * w + x] = true;
                }
                var diff = 0;
                // A pixel counts as different if its B, G or R channel differs by more than 48;
                // alpha is ignored.
                for (var i = 0; i < w * a.Height; i++)
                {
                    if (skip[i]) continue;
                    if (System.Math.Abs(a.Bgra[i * 4] - b.Bgra[i * 4]) > 48 ||
                        System.Math.Abs(a.Bgra[i * 4 + 1] - b.Bgra[i * 4 + 1]) > 48 ||
                        System.Math.Abs(a.Bgra[i * 4 + 2] - b.Bgra[i * 4 + 2]) > 48) diff++;
                }
                // A real rewrite changes whole image blocks; ordinary antialiasing noise stays near 0
                if (diff > w * a.Height * 0.002) bad.Add(p);
            }
            return bad;
        }

        /// <summary>画布上预览用的解码结果，按插入件缓存：PNG/JPEG 解码是同步的，
        /// 每次缩放或平移重画都会碰上一遍，而图片不会变</summary>
        internal static (byte[] rgba, int w, int h) DecodeForPreview(InsertedImage img)
        {
            // A cached decode is returned without decoding again.
            if (img.Decoded is { } cached) return cached;
            using var ms = new MemoryStream(img.Data, writable: false);
            // Only the first frame is used, and OnLoad reads everything before the stream is
            // disposed.
            System.Windows.Media.Imaging.BitmapSource bs = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            // For example, a 4000×3000 image gets f = 0.5 and becomes 2000×1500.
            if (System.Math.Max(bs.PixelWidth, bs.PixelHeight) > PreviewMaxSide)
            {
                var f = (double)PreviewMaxSide / System.Math.Max(bs.PixelWidth, bs.PixelHeight);
                bs = new System.Windows.Media.Imaging.TransformedBitmap(bs, new System.Windows.Media.ScaleTransform(f, f));
            }
            // The pixels are converted to Bgra32, so the returned bytes are in B, G, R, A order.
            var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(bs, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var w = conv.PixelWidth; var h = conv.PixelHeight;
            var rgba = new byte[w * h * 4];
            // Rows are packed with a stride of w*4 bytes.
            conv.CopyPixels(rgba, w * 4, 0);
            // 解码结果缓存到插入件上
            img.Decoded = (rgba, w, h);
            return (rgba, w, h);
        }
    }
}
