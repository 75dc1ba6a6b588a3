using PdfAnnotator.Annotations;
using PdfAnnotator.Engine;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator.Tests;

/// <summary>
/// The stamp and form writers resolve fonts from the Windows fonts folder by file name; on Linux that folder
/// is ~/.fonts, so "Arial" is given PDFsharp's own Segoe WP face under Arial's file name.
/// </summary>
static class TestFonts
{
    public static void EnsureArial()
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.Create);
        var arial = Path.Combine(TextBoxFont.FontsDir, "arial.ttf");
        if (File.Exists(arial)) return;
        var tmp = arial + $".{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(tmp, PdfSharp.WPFonts.FontDataHelper.SegoeWP);
        File.Move(tmp, arial, overwrite: true);
    }
}

/// <summary>Page jobs on PDFs the test makes: page edits, extract, header/footer and watermark stamping, deskew.</summary>
public class PagesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-pages-").FullName;

    public PagesTests() => PdfiumCopies.Prepare();

    static PagesTests() => TestFonts.EnsureArial();

    public void Dispose() => Directory.Delete(_dir, true);

    private string MakePdf(string name, int pages)
    {
        var path = Path.Combine(_dir, name);
        using var doc = new PdfDocument();
        for (int i = 0; i < pages; i++)
        {
            var page = doc.AddPage();
            PdfSharpUtil.AppendContent(page, "0 0 1 rg 100 400 50 50 re f");
        }
        doc.Save(path);
        return path;
    }

    private static string PageText(string path, int page)
    {
        using var doc = PdfEngine.Open(path);
        return string.Join("\n", doc.GetPageText(page, false, false)!.Blocks.SelectMany(b => b.Lines).Select(l => l.Text));
    }

    [Fact]
    public void Header_footer_and_watermark_are_stamped_and_removed_again()
    {
        var src = MakePdf("stamp.pdf", 3);
        var settings = new StampSettings
        {
            Font = "Arial", FooterCenter = "Page {page} of {pages}", HeaderLeft = "{file}", PageRange = "2-",
            WatermarkOn = true, WatermarkText = "DRAFT", WatermarkFont = "Arial",
        };
        var ctx = new StampContext("report.pdf", new DateTime(2026, 1, 2), _ => "");
        var stamped = Path.Combine(_dir, "stamped.pdf");

        Assert.Equal(2, PageStamper.Apply(src, stamped, settings, ctx, null));
        var second = PageText(stamped, 1);
        // Numbers count the stamped pages only.
        Assert.Contains("Page 1 of 2", second);
        Assert.Contains("report.pdf", second);
        Assert.Contains("DRAFT", second);
        // Page 1 is outside the range.
        Assert.DoesNotContain("Page", PageText(stamped, 0));
        using (var doc = PdfReader.Open(stamped, PdfDocumentOpenMode.Import))
        {
            Assert.True(PageStamper.HasStamps(doc));
            Assert.Equal("Page {page} of {pages}", PageStamper.ReadSettings(doc).FooterCenter);
        }

        // Stamping again replaces the blocks instead of stacking them.
        var restamped = Path.Combine(_dir, "restamped.pdf");
        PageStamper.Apply(stamped, restamped, settings, ctx, null);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(PageText(restamped, 2), "DRAFT"));

        // Empty settings remove everything that was stamped; the page's own drawing stays.
        var removed = Path.Combine(_dir, "removed.pdf");
        Assert.Equal(0, PageStamper.Apply(restamped, removed, new StampSettings(), ctx, null));
        Assert.Equal("", PageText(removed, 1));
        using (var doc = PdfReader.Open(removed, PdfDocumentOpenMode.Import))
        {
            Assert.False(PageStamper.HasStamps(doc));
            Assert.Contains("100 400 50 50 re f",
                System.Text.Encoding.Latin1.GetString(PdfSharpUtil.ReadPageContent(doc.Pages[1])!));
        }
    }

    [Fact]
    public void Deskew_finds_the_tilt_of_a_crooked_page_and_straightens_it()
    {
        const int w = 800, h = 600;
        var page = new byte[w * h * 4];
        Array.Fill(page, (byte)0xFF);
        // Ten lines of "words": dark bars 6 px high with gaps between them.
        for (int line = 0; line < 10; line++)
            for (int y = 80 + line * 44; y < 86 + line * 44; y++)
                for (int x = 100; x < 700; x++)
                    if (x % 60 < 48)
                    {
                        int i = (y * w + x) * 4;
                        page[i] = page[i + 1] = page[i + 2] = 0;
                    }
        Assert.Equal(0, PageDeskew.EstimateSkew(page, w, h));

        var crooked = PageDeskew.Rotate(page, w, h, 0.03);
        double skew = PageDeskew.EstimateSkew(crooked, w, h);
        Assert.InRange(Math.Abs(skew), 0.025, 0.035);
        Assert.Equal(0, PageDeskew.EstimateSkew(PageDeskew.Rotate(crooked, w, h, skew), w, h));
    }

    private string MakeTextPdf(string name, params string[] pages)
    {
        var path = Path.Combine(_dir, name);
        using var doc = new PdfDocument();
        foreach (var t in pages) TestPdf.AddText(doc, doc.AddPage(), t, 72, 700, 20);
        doc.Save(path);
        return path;
    }

    private static PageEdit.PageSpec Spec(string path, int sourceIndex, int originalIndex, int rotation = 0) =>
        new(path, "key", sourceIndex, originalIndex, 0, rotation, 816, 1056, null!);

    [Fact]
    public void Page_edit_reorders_deletes_rotates_inserts_and_remaps_the_outline()
    {
        var path = MakeTextPdf("book.pdf", "First", "Second", "Third");
        var other = MakeTextPdf("other.pdf", "Foreign");
        // New order: old page 3 turned a quarter, old page 1, then a page from another file; old page 2 is deleted.
        var specs = new List<PageEdit.PageSpec> { Spec(path, 2, 2, 90), Spec(path, 0, 0), Spec(other, 0, -1) };
        var map = PageEdit.PageEditService.BuildOldToNew(3, specs);
        Assert.Equal(new[] { 1, -1, 0 }, map);
        var outline = PageEdit.PageEditService.RemapOutline(new[]
        {
            new PdfOutlineNode { Title = "Start", PageIndex = 0, YFraction = 0.5 },
            new PdfOutlineNode { Title = "Gone", PageIndex = 1, YFraction = 0.5 },
        }, map);
        // A deleted page's entry moves to the next surviving page, at its top.
        Assert.Equal(new[] { (1, 0.5), (0, 0.0) }, outline.Select(n => (n.PageIndex, n.YFraction)));

        var temp = Path.Combine(_dir, "book.tmp.pdf");
        // A file whose page count changed since the manager opened it is refused.
        Assert.Throws<PageEdit.FileChangedOutsideException>(() => PageEdit.PageEditService.BuildEditedPdf(path, temp, specs, outline, null, 4));
        PageEdit.PageEditService.BuildEditedPdf(path, temp, specs, outline, null, 3);
        using (var doc = PdfEngine.Open(temp))
        {
            Assert.Equal(3, doc.PageCount);
            Assert.Equal(new[] { "Third", "First", "Foreign" }, Enumerable.Range(0, 3).Select(i => PageText(temp, i)));
            // The turned page is shown on its side.
            Assert.True(doc.GetPageBounds(0).Width > doc.GetPageBounds(0).Height);
            Assert.Equal(new[] { ("Start", 1), ("Gone", 0) }, doc.GetOutline().Select(e => (e.Title, e.PageNumber)));
        }

        var changes = PageEdit.PageEditService.ComputeChanges(3, specs, map);
        Assert.Contains(changes, c => c.Kind == "insert" && c.PageIndex == 2);
        Assert.Contains(changes, c => c.Kind == "rotate" && c.PageIndex == 0);
        Assert.Contains(changes, c => c.Kind == "delete");
    }

    [Fact]
    public void Extract_writes_the_chosen_pages_to_one_pdf_or_one_pdf_each()
    {
        var path = MakeTextPdf("src.pdf", "One", "Two", "Three");
        var one = Path.Combine(_dir, "one.pdf");
        PageEdit.PageEditService.BuildNewPdf(one, new[] { Spec(path, 2, 2), Spec(path, 0, 0) });
        Assert.Equal(new[] { "Three", "One" }, new[] { PageText(one, 0), PageText(one, 1) });
        for (int i = 0; i < 3; i++)
        {
            var each = Path.Combine(_dir, $"each{i}.pdf");
            PageEdit.PageEditService.BuildNewPdf(each, new[] { Spec(path, i, i) });
            using var doc = PdfEngine.Open(each);
            Assert.Equal(1, doc.PageCount);
        }
        Assert.Equal("Two", PageText(Path.Combine(_dir, "each1.pdf"), 0));
    }

    [Fact]
    public void Quick_merge_appends_the_other_pdfs_to_the_first_under_its_name_and_moves_the_originals_away()
    {
        var a = MakeTextPdf("a.pdf", "A1", "A2");
        var b = MakeTextPdf("b.pdf", "B1");
        var note = Path.Combine(_dir, "note.txt");
        File.WriteAllText(note, "not merged");
        var staging = Path.Combine(_dir, "staging");

        // Run hands the merge to Merge and then writes the plan (its error path shows a WPF message box).
        var ops = typeof(QuickFileOps);
        var planType = ops.GetNestedType("Plan", System.Reflection.BindingFlags.NonPublic)!;
        var plan = Activator.CreateInstance(planType, staging)!;
        ops.GetMethod("Merge", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, new object[] { plan, new List<string> { a, b, note } });
        planType.GetMethod("Write")!.Invoke(plan, null);

        // The result keeps the first file's name, since that file is moved away.
        var merged = Path.Combine(staging, "new", "0", "a.pdf");
        Assert.Equal(new[] { "A1", "A2", "B1" }, Enumerable.Range(0, 3).Select(i => PageText(merged, i)));
        using (var doc = PdfEngine.Open(merged)) Assert.Equal(3, doc.PageCount);
        var lines = File.ReadAllLines(Path.Combine(staging, "plan.txt"), System.Text.Encoding.Unicode);
        Assert.Equal(new[] { "AWAY\t" + a, "AWAY\t" + b, "IN\t" + merged + "\t" + _dir }, lines.Take(3));
        Assert.StartsWith("MSG\t", lines[3]);
    }

    [Fact]
    public void Stamp_page_range_with_spaces_around_the_dash_is_one_range()
    {
        Assert.Equal(new[] { true, true, true, false, false }, PageStamper.ParseRange("1 - 3", 5, out _));
        Assert.Equal(new[] { true, false, false, true, true }, PageStamper.ParseRange("1 4 ～ 5", 5, out _));
    }
}
