/*
 * Tests document export and table extraction against PDFs built in a per-test temporary folder.
 * MakePdf writes raw content operators for a page with a heading, a paragraph and a ruled 2×3
 * table, and the command tests and the JSON table test read that file. The Markdown and docx
 * export test uses a blank, scan-like page instead. It installs a layout model with a fixed output
 * whose boxes line up with supplied OCR words, then deletes the model so other tests find it
 * absent. Two more tests call the reading-order sort and the Markdown image writer directly.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using PdfAnnotator;
using PdfAnnotator.DocExport;
using PdfSharp.Pdf;

namespace PdfAnnotator.Tests;

/// <summary>Document export (Markdown, Word) and ruled-table extraction on a PDF the test makes.</summary>
public class ExportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose removes it with everything
    /// written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-export-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>An A4 page: a 24 pt heading, a 12 pt paragraph, and a ruled table of 2 rows × 3
    /// columns (cells 100×30 pt from x 72, y 300 counted from the top), in Helvetica.</summary>
    private string MakePdf()
    {
        var path = Path.Combine(_dir, "report.pdf");
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        // 595 × 842 pt is A4. The y values used by the layout regions below are counted down from
        // this 842 pt top edge, while the content operators count up from the bottom.
        page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
        // A bare Type1 font dictionary for a standard font with no embedded program, registered
        // under /F1 so the content operators can select it with Tf.
        var font = new PdfDictionary(doc);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        var fonts = new PdfDictionary(doc);
        fonts.Elements["/F1"] = font;
        page.Resources.Elements["/Font"] = fonts;

        var ops = new System.Text.StringBuilder();
        ops.Append("BT /F1 24 Tf 72 760 Td (Quarterly Report) Tj ET\n");
        ops.Append("BT /F1 12 Tf 72 720 Td (Sales grew in every region this quarter.) Tj ET\n");
        // The grid: three horizontal and four vertical rules.
        ops.Append("1 w\n");
        // Horizontal rules run at y 542, 512 and 482 from x 72 to 372. 542 is 300 pt below the top
        // edge (842 − 542), and two 30 pt row bands lie between the rules.
        for (int r = 0; r <= 2; r++) ops.Append($"72 {542 - 30 * r} m 372 {542 - 30 * r} l S\n");
        // Vertical rules at x 72, 172, 272 and 372 span the same 60 pt height, giving three 100 pt
        // columns.
        for (int c = 0; c <= 3; c++) ops.Append($"{72 + 100 * c} 542 m {72 + 100 * c} 482 l S\n");
        string[,] cells = { { "Region", "Units", "Price" }, { "North", "120", "9.50" } };
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < 3; c++)
                ops.Append($"BT /F1 11 Tf {80 + 100 * c} {522 - 30 * r} Td ({cells[r, c]}) Tj ET\n");
        PdfSharpUtil.AppendContent(page, ops.ToString());
        doc.Save(path);
        return path;
    }

    [Fact]
    public void Export_command_without_the_layout_model_exits_with_code_4()
    {
        var pdf = MakePdf();
        var md = Path.Combine(_dir, "out.md");

        // With no layout model present, the command is expected to return 4 and to create no
        // output file.
        Assert.Equal(4, DocExportCommand.Run(new[] { pdf, md }));
        Assert.False(File.Exists(md));
        // Argument and file errors come first.
        Assert.Equal(2, DocExportCommand.Run(new[] { pdf }));
        // The source has one page, so asking for page 9 is expected to be an argument error, like
        // the missing output path.
        Assert.Equal(2, DocExportCommand.Run(new[] { pdf, md, "--pages", "9" }));
        // A source path that does not exist is expected to give 3, a code separate from argument
        // errors.
        Assert.Equal(3, DocExportCommand.Run(new[] { Path.Combine(_dir, "missing.pdf"), md }));
    }

    /// <summary>A page with nothing on it but a scan would have: no text layer.</summary>
    private string MakeScannedPdf()
    {
        var path = Path.Combine(_dir, "scan.pdf");
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
        // Fills the whole page with a light grey rectangle and draws no text operators, so any
        // text must come from the OCR words supplied below.
        PdfSharpUtil.AppendContent(page, "0.9 g 0 0 595 842 re f");
        doc.Save(path);
        return path;
    }

    [Fact]
    public async Task Exporter_writes_markdown_and_word_with_headings_and_table_text()
    {
        var pdf = MakeScannedPdf();
        var md = Path.Combine(_dir, "scan.md");
        var docx = Path.Combine(_dir, "scan.docx");
        // The page renders at 2048 px on its long side; the layout result is in those pixels.
        double k = 2048.0 / 842;
        // Each detection row is class, score, then the box corners scaled from points to pixels;
        // for example, x 60 pt becomes 60 × 2048 / 842 ≈ 145.9 px.
        float[] Region(int cls, double x0, double y0, double x1, double y1) =>
            new[] { cls, 0.9f, (float)(x0 * k), (float)(y0 * k), (float)(x1 * k), (float)(y1 * k) };
        var regions = new[]
        {
            Region(0, 60, 60, 400, 100),    // doc_title
            Region(2, 60, 120, 540, 160),   // text
            Region(1, 60, 180, 300, 200),   // paragraph_title
            Region(3, 60, 220, 400, 280),   // table
        };
        var modelDir = Models.ModelCatalog.Layout.DownloadDirectory;
        Directory.CreateDirectory(modelDir);
        // Writes the model file the layout service looks for, with three declared inputs and a
        // fixed 4 × 6 "boxes" output holding the rows above. The label list orders classes as 0
        // doc_title, 1 paragraph_title, 2 text and 3 table, which is why the Region calls use
        // those numbers.
        File.WriteAllBytes(Path.Combine(modelDir, "pp_doc_layoutv3.onnx"), OnnxConstantModel.Build(
            new[] { ("im_shape", new long[] { 1, 2 }), ("image", new long[] { 1, 3, 800, 800 }), ("scale_factor", new long[] { 1, 2 }) },
            "boxes", new long[] { regions.Length, 6 }, regions.SelectMany(r => r).ToArray(),
            "doc_title\nparagraph_title\ntext\ntable"));
        // A LineStart of false joins a word onto the previous word's line, so the two words at y
        // 125 are expected to come out as one sentence.
        OcrWord Word(string text, double x, double y, double w, double h, bool line = true) =>
            new() { Text = text, X = x, Y = y, W = w, H = h, LineStart = line };
        // Each word lies inside the region of its role; for example, "Details" at y 182 sits
        // inside the paragraph_title box from y 180 to 200, and the table words fall within y 220
        // to 280.
        var ocr = OcrPageData.FromWords(new List<OcrWord>
        {
            Word("Quarterly Report", 72, 68, 220, 24),
            Word("Sales grew in every", 72, 125, 200, 12), Word("region this quarter.", 275, 125, 200, 12, false),
            Word("Details", 72, 182, 60, 16),
            Word("Region", 72, 230, 60, 12), Word("Units", 172, 230, 60, 12, false),
            Word("North", 72, 260, 60, 12), Word("120", 172, 260, 60, 12, false),
        }, false);
        try
        {
            using var layout = new LayoutAnalysisService();
            Assert.True(layout.IsAvailable);

            // Only page 0 is exported, and the OCR callback answers only for that page. The
            // returned list of failed targets must be empty for both the Markdown and the docx
            // path.
            var failed = await DocumentExporter.ExportAsync(layout, null!, p => p == 0 ? ocr : null, pdf, new[] { 0 },
                new[] { md, docx }, true, null, CancellationToken.None);

            Assert.Empty(failed);
        }
        finally
        {
            // Deleting the model in finally keeps it away from the export command test, which
            // expects exit code 4 when the model is absent.
            Models.ModelDownloader.Delete(Models.ModelCatalog.Layout);
        }

        var markdown = File.ReadAllText(md);
        Assert.StartsWith("<!-- page 1 -->", markdown);
        Assert.Contains("# Quarterly Report\n", markdown);
        Assert.Contains("## Details\n", markdown);
        Assert.Contains("Sales grew in every region this quarter.", markdown);
        Assert.Contains("North", markdown);
        // Reading order: the title comes before the paragraph, and the section heading before the
        // table's contents.
        Assert.True(markdown.IndexOf("Quarterly") < markdown.IndexOf("Sales") && markdown.IndexOf("Details") < markdown.IndexOf("North"));

        using var zip = ZipFile.OpenRead(docx);
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var body = XDocument.Load(zip.GetEntry("word/document.xml")!.Open()).Root!.Element(w + "body")!;
        // Each body paragraph becomes a pair of its paragraph style id (null when it has none) and
        // the concatenation of its text runs.
        var paragraphs = body.Elements(w + "p").Select(p => (
            Style: (string?)p.Element(w + "pPr")?.Element(w + "pStyle")?.Attribute(w + "val"),
            Text: string.Concat(p.Descendants(w + "t").Select(t => t.Value)))).ToList();
        Assert.Contains(("PageMark", "p. 1"), paragraphs);
        Assert.Contains(("Heading1", "Quarterly Report"), paragraphs);
        Assert.Contains(("Heading2", "Details"), paragraphs);
        // Plain text carries no paragraph style, so its expected style is null.
        Assert.Contains(((string?)null, "Sales grew in every region this quarter."), paragraphs);
        Assert.Contains(paragraphs, p => p.Text.Contains("North"));
        var styles = XDocument.Load(zip.GetEntry("word/styles.xml")!.Open());
        // A Heading2 paragraph only shows as a heading if styles.xml defines that style id.
        Assert.Contains(styles.Descendants(w + "style"), s => (string?)s.Attribute(w + "styleId") == "Heading2");
    }

    [Fact]
    public void Table_extraction_writes_the_ruled_table_cells_as_json()
    {
        var pdf = MakePdf();
        var json = Path.Combine(_dir, "tables.json");

        // Exit code 0 is expected once the tables file has been written.
        Assert.Equal(0, TableExtractCommand.Run(new[] { pdf, json }));

        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        var root = doc.RootElement;
        Assert.Equal("orchidnote-tables", root.GetProperty("format").GetString());
        var page = root.GetProperty("pages")[0];
        // The grid drawn by MakePdf must come out as exactly one table of 2 rows and 3 columns.
        var table = Assert.Single(page.GetProperty("tables").EnumerateArray());
        Assert.Equal(2, table.GetProperty("rows").GetInt32());
        Assert.Equal(3, table.GetProperty("cols").GetInt32());
        var cells = table.GetProperty("cells").EnumerateArray()
            .Select(c => (c.GetProperty("r").GetInt32(), c.GetProperty("c").GetInt32(), c.GetProperty("text").GetString()!.Trim()))
            .ToList();
        // Cells are listed row by row, left to right, with zero-based row and column indexes.
        Assert.Equal(new[] { (0, 0, "Region"), (0, 1, "Units"), (0, 2, "Price"), (1, 0, "North"), (1, 1, "120"), (1, 2, "9.50") }, cells);
        // Lines outside the table stay as lines; the table's text does not.
        var lines = page.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("text").GetString()).ToList();
        Assert.Contains("Quarterly Report", lines);
        Assert.DoesNotContain("North", lines);
    }

    [Fact]
    public void Markdown_export_reads_a_full_width_title_then_each_column_then_a_full_width_closing()
    {
        // Title, left and right column of two regions each, a closing paragraph; listed top to bottom.
        var regions = new[] { (60, 60, 475, 30), (60, 110, 230, 50), (305, 110, 230, 50), (60, 180, 230, 50), (305, 180, 230, 50), (60, 250, 475, 40) }
            .Select(b => new LayoutRegion { Category = LayoutCategory.PlainText, X = b.Item1, Y = b.Item2, W = b.Item3, H = b.Item4 }).ToList();
        // Export (WPF) hands each page's regions to OrderRegions for the reading order.
        var ordered = (List<LayoutRegion>)typeof(MarkdownExporter).GetMethod("OrderRegions",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new object[] { regions })!;
        // OrderRegions is private and static, so it is reached by reflection, and renaming it or
        // changing its parameters breaks this call. Expected order: title, the left column top to
        // bottom (regions 1 and 3), the right column (2 and 4), then the closing paragraph. The
        // left column ends at x 290 and the right one starts at 305, while regions 0 and 5 span x
        // 60 to 535 across both.
        Assert.Equal(new[] { 0, 1, 3, 2, 4, 5 }, ordered.Select(r => regions.IndexOf(r)));
    }

    [Fact]
    public void Markdown_image_links_escape_the_space_in_the_file_name()
    {
        var md = Path.Combine(_dir, "my notes.md");
        MarkdownWriter.Write(md, new DocBlock[] { new DocImage { Page = 1, Png = new byte[] { 1 } } }, false);
        // The images folder is named after the Markdown file ("my notes" plus "_images"), and page
        // 1's first image is p1_1.png. The space is written as %20 in the link target.
        Assert.Equal("![](my%20notes_images/p1_1.png)\n", File.ReadAllText(md));
    }
}
