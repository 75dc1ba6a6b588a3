using PdfAnnotator.Engine;
using PdfSharp.Pdf;

namespace PdfAnnotator.Tests;

/// <summary>Editing page objects in place: the object list PDFium gives, and edits written back with
/// PdfObjectWriter, read back through PdfEngine.</summary>
public class ObjectEditTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-objedit-").FullName;

    static ObjectEditTests() => PdfiumCopies.Prepare();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A4 pages, each with "Keep me" at (72, 700), "Footer ad" at (72, 40), a grey rectangle
    /// at (300, 500, 400, 550) and a 2×2 inline image on (100, 300, 150, 350); Helvetica, no font files.</summary>
    private string MakeDocument(string name, int pages = 1, string? heading = null)
    {
        var path = Path.Combine(_dir, name);
        using var doc = new PdfDocument();
        var font = new PdfDictionary(doc);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        doc.Internals.AddObject(font);
        for (int i = 0; i < pages; i++)
        {
            var page = doc.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
            var fonts = new PdfDictionary(doc);
            fonts.Elements["/F1"] = font.Reference;
            page.Resources.Elements["/Font"] = fonts;
            PdfSharpUtil.AppendContent(page,
                (heading ?? "BT /F1 24 Tf 72 700 Td (Keep me) Tj ET") + "\n" +
                "BT /F1 12 Tf 72 40 Td (Footer ad) Tj ET\n" +
                "0.5 g 300 500 100 50 re f\n" +
                "q 50 0 0 50 100 300 cm BI /W 2 /H 2 /CS /G /BPC 8 ID \x00\xff\xff\x00 EI Q");
        }
        doc.Save(path);
        return path;
    }

    private static List<string> Lines(IPdfEngineDocument doc, int page) =>
        doc.GetPageText(page, false, false)!.Blocks.SelectMany(b => b.Lines).Select(l => l.Text.Trim()).ToList();

    [Fact]
    public void Snapshot_lists_text_path_and_image_objects_with_display_boxes()
    {
        using var doc = PdfObjectDocument.Open(MakeDocument("list.pdf"));
        var snap = doc.Snapshot(0, null, 0);

        Assert.Equal((595.0, 842.0), (snap.Width, snap.Height));
        Assert.Equal(new[] { PageObjectKind.Text, PageObjectKind.Text, PageObjectKind.Path, PageObjectKind.Image },
            snap.Objects.Select(o => o.Kind));
        Assert.Equal("Keep me", snap.Objects[0].Run!.Text);
        Assert.Equal(24, snap.Objects[0].Run!.FontSize, 1);
        // Upright on the displayed page (y down), so the paragraph editor can rebuild it; the font
        // name picks the editor's face.
        Assert.True(snap.Objects[0].Run!.Upright);
        Assert.Equal("Helvetica", snap.Objects[0].Run!.FontName);
        // Display space: origin top left, y down.
        var rect = snap.Objects[2].Bounds;
        Assert.Equal((300f, 292f, 400f, 342f), (rect.X0, rect.Y0, rect.X1, rect.Y1));
        var image = snap.Objects[3].Bounds;
        Assert.Equal((100f, 492f, 150f, 542f), (image.X0, image.Y0, image.X1, image.Y1));
        // The heading and the footer are too far apart to be one paragraph.
        Assert.NotEqual(snap.Objects[0].Group, snap.Objects[1].Group);
    }

    [Fact]
    public void A_narrowed_run_keeps_its_type_size()
    {
        // Tz 50 halves the widths only; the paragraph editor takes the run's size on the page as its type size.
        using var doc = PdfObjectDocument.Open(MakeDocument("narrow.pdf", heading: "BT /F1 24 Tf 50 Tz 72 700 Td (Keep me) Tj ET"));
        Assert.Equal(24, doc.Snapshot(0, null, 0).Objects[0].Run!.FontSize, 1);
    }

    [Fact]
    public void A_paragraph_saved_by_an_older_build_comes_back_for_editing()
    {
        // The older markup holds the whole paragraph (v1) around the text it drew.
        var json = "{\"v\":1,\"text\":\"Keep me\",\"size\":24,\"family\":\"Arial\",\"x\":72,\"baseline\":142,"
            + "\"width\":120,\"lineHeight\":30,\"place\":[1,0,0,-1,0,842]}";
        var mark = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
        using var doc = PdfObjectDocument.Open(MakeDocument("saved.pdf",
            heading: $"/DeftText <</DeftPara ({mark})>> BDC BT /F1 24 Tf 72 700 Td (Keep me) Tj ET EMC"));

        var saved = doc.Snapshot(0, null, 0).Objects[0].SavedText;
        Assert.Equal("Keep me", saved?.Text);
        Assert.Equal((72.0, 142.0), (saved!.X, saved.Baseline));
    }

    [Fact]
    public void Image_regions_come_back_as_shares_of_the_displayed_page()
    {
        // Dark mode keeps photos and OCR checks tables on images by these 0–1 shares.
        using var doc = PdfEngine.Open(MakeDocument("images.pdf"));
        var box = Assert.Single(((IPdfImageRegionSource)doc).GetImageRegions(0));
        Assert.Equal(100 / 595.0, box.X0, 3);
        Assert.Equal(492 / 842.0, box.Y0, 3);
        Assert.Equal(150 / 595.0, box.X1, 3);
        Assert.Equal(542 / 842.0, box.Y1, 3);
    }

    [Fact]
    public void Moved_and_deleted_objects_are_saved_and_the_preview_shows_them()
    {
        var src = MakeDocument("edit.pdf");
        var dst = Path.Combine(_dir, "edited.pdf");
        var edits = new PageObjectEdits();
        edits.Transforms[0] = new Affine(1, 0, 0, 1, 200, -300);   // "Keep me" 200 right, 300 down (page space)
        edits.Removed.Add(1);                                     // "Footer ad"
        edits.Transforms[2] = new Affine(1, 0, 0, 1, 0, 100);     // the rectangle 100 up

        using (var doc = PdfObjectDocument.Open(src))
        {
            var snap = doc.Snapshot(0, edits, 1);
            Assert.DoesNotContain(snap.Objects, o => o.Index == 1);
            Assert.InRange(snap.Objects.Single(o => o.Index == 0).Bounds.X0, 271, 276);   // was 72
            Assert.Equal(192, snap.Objects.Single(o => o.Index == 2).Bounds.Y0, 0);
            // The rectangle is painted at its new place and not at its old one.
            int Px(int x, int y) => snap.Bitmap.Bgra[(y * snap.Bitmap.Width + x) * 4];
            Assert.True(Px(350, 217) < 200);
            Assert.True(Px(350, 317) > 200);
        }

        var failed = PdfObjectWriter.Apply(src, dst, new Dictionary<int, PageObjectEdits> { [0] = edits }, new HashSet<int>(), null!);

        Assert.Empty(failed);
        // The save checks the written page against the preview; they agree, so nothing is rolled back.
        var all = new Dictionary<int, PageObjectEdits> { [0] = edits };
        Assert.Empty(PdfObjectWriter.FindMismatchedPages(src, dst, all, new HashSet<int>(), default));
        using var back = PdfEngine.Open(dst);
        var text = back.GetPageText(0, false, false)!.Blocks.SelectMany(b => b.Lines).ToList();
        var keep = Assert.Single(text);
        Assert.Equal("Keep me", keep.Text.Trim());
        Assert.InRange(keep.Bounds.X0, 271, 276);   // was 72
        Assert.InRange(keep.Bounds.Y1, 440, 450);   // baseline moved from 142 to 442 (display y)
        using var written = PdfObjectDocument.Open(dst);
        var rect = written.Snapshot(0, null, 0).Objects.Single(o => o.Kind == PageObjectKind.Path).Bounds;
        Assert.Equal((300f, 192f), (rect.X0, rect.Y0));
    }

    [Fact]
    public void Moved_narrowed_text_keeps_its_width()
    {
        // PDFium's object matrix already holds Tz; the rewritten run sets Tz again, so the plan must not.
        var src = MakeDocument("narrowmove.pdf", heading: "BT /F1 24 Tf 50 Tz 72 700 Td (Hello) Tj ET");
        var dst = Path.Combine(_dir, "narrowmoved.pdf");
        var edits = new PageObjectEdits();
        edits.Transforms[0] = new Affine(1, 0, 0, 1, 0, -100);
        Assert.Empty(PdfObjectWriter.Apply(src, dst, new Dictionary<int, PageObjectEdits> { [0] = edits }, new HashSet<int>(), null!));
        float Width(string path)
        {
            using var d = PdfEngine.Open(path);
            var b = d.GetPageText(0, false, false)!.Blocks.SelectMany(x => x.Lines).Single(l => l.Text.Trim() == "Hello").Bounds;
            return b.X1 - b.X0;
        }
        Assert.Equal(Width(src), Width(dst), 1);
    }

    [Fact]
    public void Deleting_the_same_object_on_all_pages_removes_it_everywhere()
    {
        var src = MakeDocument("same.pdf", pages: 3);
        var dst = Path.Combine(_dir, "same-out.pdf");

        // As the object-edit bar does it: the match on the other pages, plus the selection itself.
        var byPage = PdfCleaner.FindSame(src, 0, new[] { 1 });
        if (!byPage.TryGetValue(0, out var first)) byPage[0] = first = new();
        if (!first.Contains(1)) first.Add(1);
        var edits = byPage.ToDictionary(p => p.Key, p => { var e = new PageObjectEdits(); e.Removed.UnionWith(p.Value); return e; });
        var failed = PdfObjectWriter.Apply(src, dst, edits, new HashSet<int>(), null!);

        Assert.Empty(failed);
        Assert.Equal(new[] { 0, 1, 2 }, byPage.Keys.OrderBy(k => k));
        using var back = PdfEngine.Open(dst);
        for (int p = 0; p < 3; p++)
            Assert.Equal(new[] { "Keep me" }, Lines(back, p));
    }
}
