using System.Text;
using PdfAnnotator;
using PdfAnnotator.Engine;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator.Tests;

/// <summary>The free-version watermark and the content-stream editor on PDFs the test makes.</summary>
public class CoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string MakePdf(int pages)
    {
        var path = Path.Combine(_dir, $"doc{pages}.pdf");
        using var doc = new PdfDocument();
        for (int i = 0; i < pages; i++)
        {
            var page = doc.AddPage();
            PdfSharpUtil.AppendContent(page, "0 0 1 rg 10 10 50 50 re f");
        }
        doc.Save(path);
        return path;
    }

    private static string PageContent(string path, int index)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return Encoding.Latin1.GetString(PdfSharpUtil.ReadPageContent(doc.Pages[index]) ?? Array.Empty<byte>());
    }

    [Fact]
    public void Watermark_is_stamped_once_per_page_and_removed_again()
    {
        var path = MakePdf(2);
        FreeWatermark.Apply(path, "Made with (Orchid)");
        FreeWatermark.Apply(path, "Made with (Orchid)");

        for (int i = 0; i < 2; i++)
        {
            var content = PageContent(path, i);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(content, @"\) Tj"));
            Assert.Contains(@"(Made with \(Orchid\)) Tj", content);
            Assert.Contains("10 10 50 50 re f", content);
        }

        Assert.Equal(2, FreeWatermark.Remove(path));
        Assert.DoesNotContain("Tj", PageContent(path, 0));
        Assert.Contains("10 10 50 50 re f", PageContent(path, 0));
        Assert.Equal(0, FreeWatermark.Remove(path));
    }

    [Fact]
    public void Content_stream_editor_removes_and_wraps_operations()
    {
        var content = Encoding.ASCII.GetBytes("BT /F1 12 Tf 10 20 Td (Hello) Tj ET 5 5 m 20 20 l S");
        var editor = ContentStreamEditor.Parse(content);
        // PDFium's view of the page: one text object, then one path object.
        var map = editor.MapObjects(new[] { ContentStreamEditor.Text, ContentStreamEditor.Path }, _ => 0);
        Assert.NotNull(map);

        var removed = Encoding.ASCII.GetString(editor.Remove(new[] { map![0] }));
        Assert.DoesNotContain("(Hello)", removed);
        Assert.Contains("5 5 m 20 20 l S", removed);

        var moved = Encoding.ASCII.GetString(editor.Edit(Array.Empty<int>(),
            new Dictionary<int, string> { [map[1]] = "1 0 0 1 30 0" }));
        Assert.Contains("q 1 0 0 1 30 0 cm 5 5 m 20 20 l S Q", moved);
        Assert.Contains("(Hello) Tj", moved);
    }
}
