/*
 * Opens PDFs built with PDFsharp through PdfEngine and checks what the engine reports. This covers
 * page sizes after /Rotate, text lines and chars, rendered pixels, annotations and form
 * appearances, links, outline, open passwords, decrypted copies, ruled tables, image regions, the
 * ad cleaner and form fields. Engine boxes are in points from the top-left of the displayed page,
 * so expected values are converted from PDF bottom-up coordinates: on an 842 pt high page, y
 * becomes 842 − y. The static constructor calls PdfiumCopies.Prepare once before any test in the
 * class. Each instance works in its own temporary folder, which Dispose removes.
 */
using PdfAnnotator.Engine;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator.Tests;

/// <summary>The PDFium engine on PDFs the test makes: page sizes, text, rendering, links, outline, passwords.</summary>
public class EngineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-engine-").FullName;

    /// <summary>
    /// Runs once, before the first instance is built, so the library copies exist before any
    /// PdfEngine.Open.
    /// </summary>
    static EngineTests() => PdfiumCopies.Prepare();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Page 1: A4 with a text line and a link to page 2; page 2: Letter, turned by /Rotate 90, with text.
    /// Outline: "Chapter 1" → page 1 with child "Section 1.1" → page 2.</summary>
    private string MakeDocument(string name, string? userPassword = null)
    {
        // Callers pass distinct names, so several documents made in one test do not overwrite each
        // other.
        var path = Path.Combine(_dir, name);
        using var doc = new PdfDocument();
        var p1 = doc.AddPage();
        p1.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
        p1.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
        TestPdf.AddText(doc, p1, "Hello engine", 72, 700, 24);
        var p2 = doc.AddPage();
        p2.Width = PdfSharp.Drawing.XUnit.FromPoint(612);
        p2.Height = PdfSharp.Drawing.XUnit.FromPoint(792);
        // /Rotate 90 swaps the displayed width and height: the 612 × 792 Letter page shows as 792
        // × 612.
        p2.Elements["/Rotate"] = new PdfInteger(90);
        TestPdf.AddText(doc, p2, "Second page", 72, 700, 24);
        // PdfRectangle takes PDF (bottom-up) coordinates.
        p1.AddDocumentLink(new PdfRectangle(new PdfSharp.Drawing.XPoint(72, 600), new PdfSharp.Drawing.XPoint(272, 630)), 2);
        var chapter = doc.Outlines.Add("Chapter 1", p1, true);
        chapter.Outlines.Add("Section 1.1", p2, true);
        // The owner password differs from the user password. Only the user password is what Open
        // and CheckPassword are tested with.
        if (userPassword != null)
        {
            doc.SecuritySettings.UserPassword = userPassword;
            doc.SecuritySettings.OwnerPassword = "owner-" + userPassword;
        }
        doc.Save(path);
        return path;
    }

    [Fact]
    public void Open_reads_page_count_and_page_sizes_in_display_orientation()
    {
        using var doc = PdfEngine.Open(MakeDocument("sizes.pdf"));
        Assert.Equal(2, doc.PageCount);
        Assert.False(doc.HasOpenPassword);
        var a4 = doc.GetPageBounds(0);
        Assert.Equal(595f, a4.Width, 0.5f);
        Assert.Equal(842f, a4.Height, 0.5f);
        // /Rotate 90 turns the Letter page on its side.
        var turned = doc.GetPageBounds(1);
        Assert.Equal(792f, turned.Width, 0.5f);
        Assert.Equal(612f, turned.Height, 0.5f);

        // A second document open at the same time gets its own copy of the library.
        using var other = PdfEngine.Open(MakeDocument("other.pdf"));
        Assert.Equal(2, other.PageCount);
        // Opening the second document leaves the first one's answers unchanged.
        Assert.Equal(842f, doc.GetPageBounds(0).Height, 0.5f);
    }

    [Fact]
    public void Page_text_comes_back_as_lines_and_chars_with_top_down_boxes()
    {
        using var doc = PdfEngine.Open(MakeDocument("text.pdf"));
        var text = doc.GetPageText(0, includeStructuredText: false, includeChars: true);
        Assert.NotNull(text);
        // Only text blocks are looked at, and the page holds exactly one line.
        var line = Assert.Single(text!.Blocks.Where(b => b.Kind == PdfTextBlockKind.Text).SelectMany(b => b.Lines));
        Assert.Equal("Hello engine", line.Text);
        // The synthesized space between the words is a char too.
        Assert.Equal("Hello engine", string.Concat(line.Chars.Select(c => c.Text)));
        var h = line.Chars[0];
        // The first glyph starts at the Td x of 72 pt, within 2 pt.
        Assert.Equal(72f, h.QuadX0, 2f);
        // Baseline 700 up from the bottom of an 842-high page is 142 down from the top; the box is the font's band, down to its descent.
        Assert.InRange(h.QuadY1, 142f, 150f);
        // In top-down coordinates QuadY0 is the top of the char box and QuadY1 its bottom, so Y0 <
        // Y1.
        Assert.True(h.QuadY0 < h.QuadY1);
        Assert.Equal(24f, h.Size, 0.5f);
        Assert.True(h.HasFont);
        Assert.Contains("Helvetica", h.FontName);

        // On the page turned by /Rotate 90 the line runs down the display, near its right edge.
        var turned = doc.GetPageText(1, false, false)!.Blocks.SelectMany(b => b.Lines).Single();
        Assert.Equal("Second page", turned.Text);
        // The baseline at PDF y 700 becomes display x near 700, and the start at PDF x 72 becomes
        // display y 72. The text then runs downward from there.
        Assert.InRange(turned.Bounds.X0, 690f, 710f);
        Assert.InRange(turned.Bounds.Y0, 70f, 75f);
    }

    [Fact]
    public void A_line_ending_in_a_period_keeps_it_on_the_line_the_selection_builds()
    {
        var path = Path.Combine(_dir, "period.pdf");
        using (var sharp = new PdfDocument())
        {
            TestPdf.AddText(sharp, sharp.AddPage(), "P1 line 03: charlie words for selection.", 72, 700, 18);
            sharp.Save(path);
        }
        using var doc = PdfEngine.Open(path);
        // The chars the selection gets (AppPdfDocument.ExtractTextCharacters); it starts a new line where a char's
        // box centre is more than 5 pt from the centre of the line's first char (TextSelection.GroupLines).
        var chars = doc.GetPageText(0, false, true)!.Blocks.SelectMany(b => b.Lines).SelectMany(l => l.Chars).ToList();
        Assert.Equal("P1 line 03: charlie words for selection.", string.Concat(chars.Select(c => c.Text)));
        // The centre of each char's box must be within 5 pt of the first char's centre. That way
        // the final period stays on the line instead of starting a new one.
        float Centre(PdfTextChar c) => (c.QuadY0 + c.QuadY1) / 2;
        Assert.All(chars, c => Assert.InRange(Centre(c) - Centre(chars[0]), -5f, 5f));
    }

    [Fact]
    public void A_word_broken_across_lines_keeps_its_hyphen_at_the_line_end()
    {
        // The paragraph joiners (export, copy, translation) rejoin "inter-" + "national" by the trailing '-'.
        var path = Path.Combine(_dir, "hyphen.pdf");
        using (var sharp = new PdfDocument())
        {
            var page = sharp.AddPage();
            TestPdf.AddText(sharp, page, "the inter-", 72, 700, 12);
            // The second line sits 14 pt below the first, at y 686, and starts with the word the
            // hyphen split.
            PdfSharpUtil.AppendContent(page, "BT /F1 12 Tf 72 686 Td (national trade) Tj ET");
            sharp.Save(path);
        }
        using var doc = PdfEngine.Open(path);
        var lines = doc.GetPageText(0, false, true)!.Blocks.SelectMany(b => b.Lines).ToList();
        Assert.Equal(new[] { "the inter-", "national trade" }, lines.Select(l => l.Text));
        // The chars of the first line end with the hyphen itself, not with a space or nothing.
        Assert.Equal("the inter-", string.Concat(lines[0].Chars.Select(c => c.Text)));
    }

    [Fact]
    public void Char_size_is_the_size_on_the_page_whatever_the_text_matrix()
    {
        // Outline headings and the export compare it with line heights and OCR word heights in points.
        var path = Path.Combine(_dir, "sizes-tm.pdf");
        using (var sharp = new PdfDocument())
        {
            var page = sharp.AddPage();
            TestPdf.AddText(sharp, page, "plain", 72, 700, 12);
            // "scaled" uses font size 1 enlarged 20 times by the text matrix. "ctm" uses size 10
            // under a current transformation matrix scaled by 2, and its Td 36 200 lands at 72,
            // 400. Both must report 20 pt.
            PdfSharpUtil.AppendContent(page, "BT /F1 1 Tf 20 0 0 20 72 600 Tm (scaled) Tj ET q 2 0 0 2 0 0 cm BT /F1 10 Tf 36 200 Td (ctm) Tj ET Q");
            sharp.Save(path);
        }
        using var doc = PdfEngine.Open(path);
        var sizes = doc.GetPageText(0, false, true)!.Blocks.SelectMany(b => b.Lines).ToDictionary(l => l.Text, l => l.Chars[0].Size);
        Assert.Equal(12f, sizes["plain"], 0.01f);
        Assert.Equal(20f, sizes["scaled"], 0.01f);
        Assert.Equal(20f, sizes["ctm"], 0.01f);
    }

    [Fact]
    public void Render_draws_the_text_where_the_text_layer_says_it_is()
    {
        using var doc = PdfEngine.Open(MakeDocument("render.pdf"));
        var bmp = doc.RenderPage(0, 2.0);
        // Scale 2.0 on a 595 × 842 pt page gives 1190 × 1684 pixels, with four BGRA bytes each.
        Assert.Equal(1190, bmp.Width);
        Assert.Equal(1684, bmp.Height);
        Assert.Equal(bmp.Width * bmp.Height * 4, bmp.Bgra.Length);

        var line = doc.GetPageText(0, false, false)!.Blocks.SelectMany(b => b.Lines).Single();
        int Dark(PdfBox box)
        {
            int dark = 0;
            // Box coordinates in points times the scale of 2 give pixel rows and columns. A pixel
            // counts as dark when its blue, green and red bytes are all below 100.
            for (int y = (int)(box.Y0 * 2); y < (int)(box.Y1 * 2); y++)
                for (int x = (int)(box.X0 * 2); x < (int)(box.X1 * 2); x++)
                {
                    int i = (y * bmp.Width + x) * 4;
                    if (bmp.Bgra[i] < 100 && bmp.Bgra[i + 1] < 100 && bmp.Bgra[i + 2] < 100) dark++;
                }
            return dark;
        }
        Assert.True(Dark(line.Bounds) > 100);
        // The same area one line lower is blank paper.
        Assert.Equal(0, Dark(line.Bounds with { Y0 = line.Bounds.Y0 + 100, Y1 = line.Bounds.Y1 + 100 }));

        // An explicit width and height returns a bitmap of exactly that size, here on the rotated
        // page.
        var sized = doc.RenderPage(1, 400, 300);
        Assert.Equal((400, 300), (sized.Width, sized.Height));
    }

    [Fact]
    public void Annotations_render_unless_the_program_wrote_them_as_its_marks()
    {
        // The marks layer draws the marks the program wrote (/DeftAnnots), so the page image leaves them out.
        string Make(string name, bool marked)
        {
            var path = Path.Combine(_dir, name);
            using var doc = new PdfDocument();
            var page = doc.AddPage();
            var square = new PdfDictionary(doc);
            square.Elements["/Type"] = new PdfName("/Annot");
            square.Elements["/Subtype"] = new PdfName("/Square");
            // A square annotation from 100 to 300 pt on both axes, with a black interior colour.
            square.Elements["/Rect"] = new PdfArray(doc, new PdfReal(100), new PdfReal(100), new PdfReal(300), new PdfReal(300));
            square.Elements["/IC"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(0));
            doc.Internals.AddObject(square);
            page.Elements["/Annots"] = new PdfArray(doc, square.Reference!);
            // This info entry marks the file as one whose annotations the program wrote itself.
            if (marked) doc.Info.Elements["/DeftAnnots"] = new PdfString("1");
            doc.Save(path);
            return path;
        }
        byte Centre(string path)
        {
            using var doc = PdfEngine.Open(path);
            var bmp = doc.RenderPage(0, 1.0);
            // The pixel at x 200 and 200 up from the bottom lies inside the square at one pixel
            // per point. Its blue byte is dark when the square is drawn and 255, bare paper, when
            // it is left out.
            return bmp.Bgra[((bmp.Height - 200) * bmp.Width + 200) * 4];
        }
        Assert.True(Centre(Make("other.pdf", false)) < 100);
        Assert.Equal(255, Centre(Make("marked.pdf", true)));
    }

    [Fact]
    public void A_saved_form_shows_its_checked_box_in_the_page_render_and_the_print_preview()
    {
        // A checkbox whose on appearance fills its 100 x 100 pt box, saved checked the way the program saves a filled form.
        var path = Path.Combine(_dir, "form-empty.pdf");
        using (var sharp = new PdfDocument())
        {
            var page = sharp.AddPage();
            var box = new PdfDictionary(sharp);
            box.Elements["/Type"] = new PdfName("/Annot");
            box.Elements["/Subtype"] = new PdfName("/Widget");
            box.Elements["/FT"] = new PdfName("/Btn");
            box.Elements["/T"] = new PdfString("Agree");
            box.Elements["/Rect"] = new PdfArray(sharp, new PdfReal(100), new PdfReal(100), new PdfReal(200), new PdfReal(200));
            // Flag 4 is the PDF Print flag, so the widget shows in rendering and printing.
            box.Elements["/F"] = new PdfInteger(4);
            // Saved with the Off state. Only FormFillWriter's save turns the box on.
            box.Elements["/AS"] = new PdfName("/Off");
            box.Elements["/P"] = page.Reference;
            sharp.Internals.AddObject(box);
            var normal = new PdfDictionary(sharp);
            // The /Yes appearance fills its 100 × 100 BBox black and /Off is empty. A dark box
            // therefore proves the on appearance was chosen.
            foreach (var (state, content) in new[] { ("/Yes", "0 g 0 0 100 100 re f"), ("/Off", "") })
            {
                var look = new PdfDictionary(sharp);
                look.Elements["/Type"] = new PdfName("/XObject");
                look.Elements["/Subtype"] = new PdfName("/Form");
                look.Elements["/BBox"] = new PdfArray(sharp, new PdfReal(0), new PdfReal(0), new PdfReal(100), new PdfReal(100));
                look.CreateStream(System.Text.Encoding.ASCII.GetBytes(content));
                sharp.Internals.AddObject(look);
                normal.Elements[state] = look.Reference;
            }
            var ap = new PdfDictionary(sharp);
            ap.Elements["/N"] = normal;
            box.Elements["/AP"] = ap;
            page.Elements["/Annots"] = new PdfArray(sharp, box.Reference);
            var form = new PdfDictionary(sharp);
            form.Elements["/Fields"] = new PdfArray(sharp, box.Reference);
            sharp.Internals.Catalog.Elements["/AcroForm"] = form;
            sharp.Save(path);
        }
        var filled = Path.Combine(_dir, "form-filled.pdf");
        Forms.FormFillWriter.Apply(path, filled, new Dictionary<string, Forms.FormValue>
        {
            ["Agree"] = new(PdfFormFieldKind.CheckBox, "Yes", Checked: true),
        }, null);

        // Dark pixels inside the box (100–200 pt from the bottom-left) at one pixel a point.
        int Dark(byte[] bgra, int width, int height)
        {
            int dark = 0;
            // Rows 105 to 195 pt up and columns 105 to 195 stay 5 pt inside each edge of the box,
            // reading the green byte. Bitmap rows run top-down, hence height − 195 to height −
            // 105. A full 90 × 90 count means the whole inner area is filled.
            for (int y = height - 195; y < height - 105; y++)
                for (int x = 105; x < 195; x++)
                    if (bgra[(y * width + x) * 4 + 1] < 100) dark++;
            return dark;
        }
        using (var doc = PdfEngine.Open(filled))
        {
            var bmp = doc.RenderPage(0, 1.0);
            Assert.Equal(90 * 90, Dark(bmp.Bgra, bmp.Width, bmp.Height));
        }
        using var print = new PdfPrintDocument(filled);
        var (w, h) = print.GetPageSize(0);
        // The print preview is rendered at the page size in points, with rotation 0 and in colour,
        // and must fill the box just like the page render.
        Assert.Equal(90 * 90, Dark(print.RenderPreview(0, (int)w, (int)h, 0, grayscale: false), (int)w, (int)h));
    }

    [Fact]
    public void Links_and_outline_point_at_their_pages()
    {
        using var doc = PdfEngine.Open(MakeDocument("nav.pdf"));
        var link = Assert.Single(doc.GetLinks(0));
        // The link to page 2 comes back as zero-based index 1. An internal link has no Uri.
        Assert.Equal(1, link.TargetPage);
        Assert.Null(link.Uri);
        var box = Assert.Single(link.Bounds);
        Assert.Equal(72f, box.X0, 0.5f);
        // The link rectangle from y 600 to 630 bottom-up becomes 212 to 242 top-down on the 842 pt
        // page.
        Assert.Equal(842f - 630f, box.Y0, 0.5f);
        Assert.Equal(842f - 600f, box.Y1, 0.5f);
        // The second page has no annotations, so no links.
        Assert.Empty(doc.GetLinks(1));

        var chapter = Assert.Single(doc.GetOutline());
        Assert.Equal("Chapter 1", chapter.Title);
        // Outline page numbers are zero-based as well: Chapter 1 on 0, Section 1.1 on 1.
        Assert.Equal(0, chapter.PageNumber);
        var section = Assert.Single(chapter.Children);
        Assert.Equal("Section 1.1", section.Title);
        Assert.Equal(1, section.PageNumber);
    }

    [Fact]
    public void Open_password_is_refused_until_the_right_one_is_stored()
    {
        var path = MakeDocument("locked.pdf", "secret");
        // With no stored password, Open throws. CheckPassword answers false for both a missing and
        // a wrong password, and true only for the right one.
        Assert.Throws<PdfPasswordException>(() => PdfEngine.Open(path));
        Assert.False(PdfEngine.CheckPassword(path, null));
        Assert.False(PdfEngine.CheckPassword(path, "wrong"));
        Assert.True(PdfEngine.CheckPassword(path, "secret"));
        // A damaged file is not a password problem: the check throws and the open reports it.
        var broken = Path.Combine(_dir, "broken.pdf");
        File.WriteAllText(broken, "not a pdf");
        Assert.Throws<InvalidDataException>(() => PdfEngine.CheckPassword(broken, null));

        // PdfPasswords.Set stores a password for this path, which Open then tries. A wrong stored
        // password still ends in PdfPasswordException.
        PdfPasswords.Set(path, "wrong");
        Assert.Throws<PdfPasswordException>(() => PdfEngine.Open(path));
        PdfPasswords.Set(path, "secret");
        using var doc = PdfEngine.Open(path);
        // HasOpenPassword reports that this document needed a password to open.
        Assert.True(doc.HasOpenPassword);
        Assert.Equal("Hello engine", doc.GetPageText(0, false, false)!.Blocks.SelectMany(b => b.Lines).Single().Text);
    }

    [Fact]
    public void Decrypted_copy_opens_without_a_password()
    {
        var path = MakeDocument("locked-copy.pdf", "secret");
        var copy = Path.Combine(_dir, "unlocked.pdf");
        PdfPasswords.Set(path, "secret");
        // The copy is written using the stored password. Afterwards neither the engine nor
        // PDFsharp needs any password for it.
        PdfEngine.SaveDecryptedCopy(path, copy);

        Assert.True(PdfEngine.CheckPassword(copy, null));
        using var doc = PdfEngine.Open(copy);
        Assert.False(doc.HasOpenPassword);
        Assert.Equal(2, doc.PageCount);
        Assert.Equal("Hello engine", doc.GetPageText(0, false, false)!.Blocks.SelectMany(b => b.Lines).Single().Text);
        // PDFsharp reads it without a password too.
        using var sharp = PdfReader.Open(copy, PdfDocumentOpenMode.Import);
        Assert.Equal(2, sharp.PageCount);
    }

    [Fact]
    public void Ruled_table_comes_back_with_its_grid_and_cell_text()
    {
        var path = Path.Combine(_dir, "table.pdf");
        using (var sharp = new PdfDocument())
        {
            var page = sharp.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
            // A 2 x 2 grid, 200 x 30 cells, from x 100 to 500 and y 440 to 500 (bottom-up); the outer frame is one rectangle.
            PdfSharpUtil.AppendContent(page, "0.5 w 100 440 400 60 re S 100 470 m 500 470 l S 300 440 m 300 500 l S");
            var font = new PdfDictionary(sharp);
            font.Elements["/Type"] = new PdfName("/Font");
            font.Elements["/Subtype"] = new PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfName("/Helvetica");
            sharp.Internals.AddObject(font);
            var fonts = new PdfDictionary(sharp);
            fonts.Elements["/F1"] = font.Reference;
            page.Resources.Elements["/Font"] = fonts;
            // Td moves are relative, so the words start at 110,480, 310,480, 110,450 and 310,450.
            // Each sits 10 pt inside its cell.
            PdfSharpUtil.AppendContent(page, "BT /F1 12 Tf 110 480 Td (Name) Tj 200 0 Td (Value) Tj -200 -30 Td (Width) Tj 200 0 Td (42) Tj ET");
            sharp.Save(path);
        }

        using var doc = PdfEngine.Open(path);
        // Tables come through the IPdfRuledTableSource interface on the engine document. The top
        // edge at y 500 becomes 342 top-down.
        var table = Assert.Single(((IPdfRuledTableSource)doc).GetRuledTables(0));
        Assert.Equal((2, 2), (table.Rows, table.Cols));
        Assert.Equal(100f, table.Bounds.X0, 1f);
        Assert.Equal(842f - 500f, table.Bounds.Y0, 1f);
        Assert.Equal(new[] { "Name", "Value", "Width", "42" },
            table.Cells.OrderBy(c => c.Row).ThenBy(c => c.Col).Select(c => c.Text));
        // The text layer gives each cell as a block of its own on the cell's box, as the document export matches them.
        var blocks = doc.GetPageText(0, includeStructuredText: true, includeChars: true)!.Blocks;
        foreach (var cell in table.Cells)
            Assert.Equal(cell.Text, Assert.Single(blocks, b => b.Bounds == cell.Bounds).Lines.Single().Text);
    }

    [Fact]
    public void An_image_drawn_through_a_form_xobject_is_an_image_region()
    {
        // A scan whose page image sits in a form XObject: the image-page test and the dark-mode photo areas must see it.
        var path = Path.Combine(_dir, "form-image.pdf");
        using (var sharp = new PdfDocument())
        {
            var page = sharp.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(600);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(800);
            var image = new PdfDictionary(sharp);
            image.Elements["/Type"] = new PdfName("/XObject");
            image.Elements["/Subtype"] = new PdfName("/Image");
            image.Elements["/Width"] = new PdfInteger(2);
            image.Elements["/Height"] = new PdfInteger(2);
            image.Elements["/ColorSpace"] = new PdfName("/DeviceGray");
            image.Elements["/BitsPerComponent"] = new PdfInteger(8);
            // A 2 × 2 image with 8-bit grey pixels, drawn only through the form below.
            image.CreateStream(new byte[] { 0, 255, 255, 0 });
            sharp.Internals.AddObject(image);
            var form = new PdfDictionary(sharp);
            form.Elements["/Type"] = new PdfName("/XObject");
            form.Elements["/Subtype"] = new PdfName("/Form");
            // The form's BBox is its unit square, and the image is drawn inside with the identity
            // matrix, so it fills the form's whole space.
            form.Elements["/BBox"] = new PdfArray(sharp, new PdfInteger(0), new PdfInteger(0), new PdfInteger(1), new PdfInteger(1));
            var formRes = new PdfDictionary(sharp);
            var formX = new PdfDictionary(sharp);
            formX.Elements["/Im1"] = image.Reference;
            formRes.Elements["/XObject"] = formX;
            form.Elements["/Resources"] = formRes;
            form.CreateStream("q 1 0 0 1 0 0 cm /Im1 Do Q"u8.ToArray());
            sharp.Internals.AddObject(form);
            var xobjects = new PdfDictionary(sharp);
            xobjects.Elements["/Fm1"] = form.Reference;
            page.Resources.Elements["/XObject"] = xobjects;
            // The form is drawn 300 x 400 at (150, 200) bottom-up: the middle quarter of the page.
            PdfSharpUtil.AppendContent(page, "q 300 0 0 400 150 200 cm /Fm1 Do Q");
            sharp.Save(path);
        }
        using var doc = PdfEngine.Open(path);
        var region = Assert.Single(((IPdfImageRegionSource)doc).GetImageRegions(0));
        // Regions are fractions of the page. Across, 150/600 = 0.25 to 450/600 = 0.75. Down from
        // the top, (800 − 600)/800 = 0.25 to (800 − 200)/800 = 0.75.
        Assert.Equal((0.25f, 0.25f, 0.75f, 0.75f), (region.X0, region.Y0, region.X1, region.Y1));
    }

    [Fact]
    public void Ad_cleaner_finds_a_repeated_promo_footer_and_removes_only_it()
    {
        // Each page gets its own word plus "chapter" at y 500, and the same footer line at y 30.
        string Make(string name, string[] words)
        {
            var file = Path.Combine(_dir, name);
            using var sharp = new PdfDocument();
            foreach (var word in words)
            {
                var page = sharp.AddPage();
                page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
                page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
                TestPdf.AddText(sharp, page, word + " chapter", 72, 500, 24);
                PdfSharpUtil.AppendContent(page, "BT /F1 10 Tf 72 30 Td (Visit www.example.com for more) Tj ET");
            }
            sharp.Save(file);
            return file;
        }
        var words = new[] { "Alpha", "Bravo", "Charlie", "Delta" };
        var path = Make("ads.pdf", words);

        var scan = PdfCleaner.Scan(path, null, CancellationToken.None);
        Assert.Equal(4, scan.PageCount);
        var footer = Assert.Single(scan.Candidates, c => c.Title.Contains("www.example.com"));
        Assert.True(footer.Suggested);
        Assert.Equal(4, footer.PageCount);
        // The footer's sample box is in page fractions from the top. Its baseline 30 pt above the
        // bottom of 842 sits near (842 − 30)/842 ≈ 0.96.
        Assert.InRange(footer.SampleBox.YMin, 0.9, 1.0);
        Assert.DoesNotContain(scan.Candidates, c => c.Suggested && c.Title.Contains("chapter"));

        var cleaned = Path.Combine(_dir, "ads-clean.pdf");
        // Removing the footer's occurrences must count one per page, 4 in all, with nothing
        // skipped.
        var (removed, skipped) = PdfCleaner.Apply(path, cleaned, footer.Occurrences, [], null);
        Assert.Equal(4, removed);
        Assert.Empty(skipped);
        // The cleaned copy's text outside the removed occurrences matches the original on every
        // page, so no page is reported damaged.
        Assert.Empty(PdfCleaner.FindDamagedPages(path, cleaned, footer.Occurrences, scan.Rotations, null, CancellationToken.None));
        // A copy whose body text changed outside the removed footer counts as damaged on every page.
        var changed = Make("ads-changed.pdf", new[] { "Echo", "Foxtrot", "Golf", "Hotel" });
        Assert.Equal(new[] { 0, 1, 2, 3 }, PdfCleaner.FindDamagedPages(path, changed, footer.Occurrences, scan.Rotations, null, CancellationToken.None));
        using var doc = PdfEngine.Open(cleaned);
        for (int p = 0; p < 4; p++)
        {
            var lines = doc.GetPageText(p, false, false)!.Blocks.SelectMany(b => b.Lines).Select(l => l.Text).ToList();
            // After cleaning, each page holds only its own chapter line.
            Assert.Equal(new[] { words[p] + " chapter" }, lines);
        }
    }

    [Fact]
    public void Form_fields_come_back_with_names_values_and_boxes()
    {
        var path = Path.Combine(_dir, "form.pdf");
        using (var sharp = new PdfDocument())
        {
            var page = sharp.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
            // Builds a printable widget annotation with a field type, name, value and rectangle,
            // and a back reference to its page.
            PdfDictionary Widget(string type, string name, PdfItem value, double x0, double y0, double x1, double y1)
            {
                var w = new PdfDictionary(sharp);
                w.Elements["/Type"] = new PdfName("/Annot");
                w.Elements["/Subtype"] = new PdfName("/Widget");
                w.Elements["/FT"] = new PdfName(type);
                w.Elements["/T"] = new PdfString(name);
                w.Elements["/V"] = value;
                w.Elements["/Rect"] = new PdfArray(sharp, new PdfReal(x0), new PdfReal(y0), new PdfReal(x1), new PdfReal(y1));
                w.Elements["/F"] = new PdfInteger(4);
                w.Elements["/P"] = page.Reference;
                sharp.Internals.AddObject(w);
                return w;
            }
            var text = Widget("/Tx", "Name", new PdfString("Hello"), 100, 700, 300, 720);
            text.Elements["/DA"] = new PdfString("/Helv 12 Tf 0 g");
            text.Elements["/MaxLen"] = new PdfInteger(20);
            var box = Widget("/Btn", "Agree", new PdfName("/Yes"), 100, 650, 115, 665);
            box.Elements["/AS"] = new PdfName("/Yes");
            // Empty appearance streams are enough to give the checkbox its Yes and Off state
            // names.
            var on = new PdfDictionary(sharp); on.CreateStream(Array.Empty<byte>()); sharp.Internals.AddObject(on);
            var off = new PdfDictionary(sharp); off.CreateStream(Array.Empty<byte>()); sharp.Internals.AddObject(off);
            var normal = new PdfDictionary(sharp);
            normal.Elements["/Yes"] = on.Reference;
            normal.Elements["/Off"] = off.Reference;
            var ap = new PdfDictionary(sharp);
            ap.Elements["/N"] = normal;
            box.Elements["/AP"] = ap;
            page.Elements["/Annots"] = new PdfArray(sharp, text.Reference, box.Reference);
            var form = new PdfDictionary(sharp);
            form.Elements["/Fields"] = new PdfArray(sharp, text.Reference, box.Reference);
            form.Elements["/DA"] = new PdfString("/Helv 0 Tf 0 g");
            sharp.Internals.Catalog.Elements["/AcroForm"] = form;
            sharp.Save(path);
        }

        using var doc = PdfEngine.Open(path);
        var fields = doc.GetFormFields(0);
        Assert.Equal(2, fields.Count);
        var name = fields[0];
        // MaxLength comes from the widget's /MaxLen of 20.
        Assert.Equal((PdfFormFieldKind.Text, "Name", "Hello", 20), (name.Kind, name.Name, name.Value, name.MaxLength));
        // The rectangle from y 700 to 720 becomes 122 to 142 top-down.
        Assert.Equal(new PdfBox(100, 842 - 720, 300, 842 - 700), name.Bounds);
        var agree = fields[1];
        // AnnotIndex 1 is the checkbox's position in the page's /Annots array, after the text
        // field.
        Assert.Equal((PdfFormFieldKind.CheckBox, 1, true, "Yes"), (agree.Kind, agree.AnnotIndex, agree.IsChecked, agree.ExportValue));
    }
}
