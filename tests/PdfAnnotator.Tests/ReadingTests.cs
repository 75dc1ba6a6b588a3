using PdfAnnotator;

namespace PdfAnnotator.Tests;

/// <summary>Reading: the per-file page state, the page rows of a single or two-page spread.</summary>
public class ReadingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-reading-").FullName;

    static ReadingTests() => TestData.UseTempDataDir();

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
}
