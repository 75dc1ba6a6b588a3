using PdfAnnotator;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator.Tests;

/// <summary>Reading: the per-file page state, the page rows of a single or two-page spread.</summary>
public class ReadingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-reading-").FullName;


    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Page_state_keeps_page_zoom_and_spread_per_file_across_a_reopen_and_a_rename()
    {
        string a = Path.Combine(_dir, "a.pdf"), b = Path.Combine(_dir, "b.pdf");
        var states = new FilePageStateManager();
        states.UpdateLastPage(a, 41, 0.25);
        states.UpdateZoom(a, 1.5);
        states.UpdateSpread(a, PageSpread.Double);
        states.UpdateLastPage(b, 3, 0);
        states.Flush();

        var reopened = new FilePageStateManager();
        var sa = reopened.TryGetState(a)!;
        Assert.Equal((41, 0.25, 1.5, PageSpread.Double), (sa.LastPageIndex, sa.LastScrollOffset, sa.Zoom, sa.Spread));
        Assert.Equal(3, reopened.GetState(b).LastPageIndex);
        Assert.Equal(0, reopened.GetState(b).Zoom);
        Assert.Null(reopened.TryGetState(Path.Combine(_dir, "never-opened.pdf")));

        // A folder renamed in the file browser takes its files' states along.
        string moved = Path.Combine(_dir, "shelf");
        reopened.RenamePath(_dir, moved, isDirectory: true);
        reopened.Flush();
        var third = new FilePageStateManager();
        Assert.Null(third.TryGetState(a));
        Assert.Equal(41, third.GetState(Path.Combine(moved, "a.pdf")).LastPageIndex);
    }

    [Fact]
    public void Two_windows_open_at_once_each_keep_the_page_they_read()
    {
        string a = Path.Combine(_dir, "first.pdf"), b = Path.Combine(_dir, "second.pdf");
        var windowA = new FilePageStateManager();
        var windowB = new FilePageStateManager();
        windowA.UpdateLastPage(a, 12, 0);
        windowB.UpdateLastPage(b, 7, 0);
        windowA.Flush();
        windowB.Flush();

        var next = new FilePageStateManager();
        Assert.Equal((12, 7), (next.GetState(a).LastPageIndex, next.GetState(b).LastPageIndex));
    }

    [Fact]
    public void Pages_to_cache_start_at_the_target_then_spread_out_then_the_last_cached_ones()
    {
        string a = Path.Combine(_dir, "c.pdf");
        var states = new FilePageStateManager();
        states.UpdateCachedPages(a, new List<int> { 9, 1, 40 });
        Assert.Equal(new[] { 1, 2, 0, 3, 4, 9 }, states.GetPagesToCache(a, 1, 10, 3));
    }

    private sealed record Page(double LayoutWidth, double LayoutHeight) : IPageLayoutItem;

    [Fact]
    public void Spread_puts_pages_in_pairs_with_a_last_odd_page_alone_and_finds_rows_by_offset()
    {
        var pages = new List<Page> { new(600, 800), new(550, 700), new(600, 800), new(600, 800), new(500, 400) };

        var single = PageRowLayout.Build(pages, PageSpread.Single, 10);
        Assert.Equal(5, single.RowCount);
        Assert.Equal(new double[] { 0, 810, 1520, 2330, 3140 }, single.Top);
        Assert.Equal(600, single.ExtentWidth);
        Assert.Equal(3550, single.ExtentHeight);
        Assert.Equal(2, single.PageAt(1600));

        var spread = PageRowLayout.Build(pages, PageSpread.Double, 10);
        Assert.True(spread.TwoColumns);
        Assert.Equal(new[] { 0, 2, 4, 5 }, spread.RowFirst);
        Assert.Equal(new[] { 0, 1, 0, 1, 0 }, spread.Column);
        // The shorter page of a pair is centred in its row.
        Assert.Equal(50, spread.Top[1]);
        Assert.Equal(2 * 600 + PageRowLayout.ColumnGap, spread.ExtentWidth);
        Assert.Equal(810 + 810 + 410, spread.ExtentHeight);
        Assert.Equal(1, spread.RowOf(3));
        Assert.Equal(4, spread.PageAt(1700));
        Assert.Equal(0, spread.RowAt(-5));
        Assert.Equal(2, spread.RowAt(99999));

        // One page never makes a spread.
        Assert.False(PageRowLayout.Build(pages.Take(1).ToList(), PageSpread.Double, 10).TwoColumns);
    }

    [Fact]
    public void Outline_generation_settings_follow_a_page_edit_and_an_unreadable_record_is_kept()
    {
        // Old page 0 becomes page 1, page 1 is deleted, page 2 becomes page 0.
        var map = new[] { 1, -1, 0 };
        var used = new OutlineGenerator.GenSettings { Unchecked = { new() { Page = 0, Text = "a" }, new() { Page = 1, Text = "b" } } };
        var moved = OutlineGenerator.GenSettings.FromJson(PageEdit.PageEditService.RemapGenSettings(used.ToJson(), map))!;
        Assert.Equal(new[] { (1, "a") }, moved.Unchecked.Select(u => (u.Page, u.Text)));
        Assert.Equal("{broken", PageEdit.PageEditService.RemapGenSettings("{broken", map));
    }

    [Fact]
    public void Edited_outline_is_stored_written_into_the_pdf_and_read_back()
    {
        var path = Path.Combine(_dir, "outline.pdf");
        using (var doc = new PdfDocument())
        {
            for (int i = 0; i < 3; i++) doc.AddPage();
            doc.Save(path);
        }

        // The panel's edits: a chapter with a child at mid-page, a renamed entry, a web link.
        var tree = new List<PdfOutlineNode>
        {
            new() { Title = "第一章", PageIndex = 0, Children = { new() { Title = "1.1", PageIndex = 1, YFraction = 0.5 } } },
            new() { Title = "Chapter 2", PageIndex = 2 },
            new() { Title = "Site", Uri = "https://example.org/" },
        };
        var db = new AnnotationDatabase();
        string key = AnnotationDatabase.ComputeFileHash(path);
        db.SaveOutline(key, OutlineJson.Serialize(tree));
        var stored = OutlineJson.Deserialize(db.LoadOutline(key)!);
        Assert.Equal(1, stored[0].Children[0].Level);

        using (var doc = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
        {
            PdfOutlineWriter.Replace(doc, stored);
            doc.Save(path);
        }

        // Read again the way the program reads a PDF's bookmarks (the engine under AppPdfDocument.GetOutline).
        using (var engine = PdfAnnotator.Engine.PdfEngine.Open(path))
        {
            var read = engine.GetOutline();
            Assert.Equal(new[] { "第一章", "Chapter 2", "Site" }, read.Select(e => e.Title));
            var child = Assert.Single(read[0].Children);
            Assert.Equal(("1.1", 1), (child.Title, child.PageNumber));
            // Half-way down page 2 (top-down points).
            Assert.Equal(engine.GetPageBounds(1).Height / 2, child.Y, 1);
            Assert.Equal(2, read[1].PageNumber);
            Assert.Equal("https://example.org/", read[2].Uri);
        }
    }
}
