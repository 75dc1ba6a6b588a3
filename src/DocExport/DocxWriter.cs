/*
 * Builds a minimal .docx zip with these parts: the document body, the media images, content types,
 * package and document relationships, core properties and styles. The body is written first
 * because writing it fills the image list. The media entries and image relationships are then
 * numbered from that list, so the nth picture's rIdImgn, imagen.png and docPr id all agree. Style
 * ids used in the body must match those defined by Styles. Everything goes to path plus .tmp and
 * is moved over path only after the zip is closed.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace PdfAnnotator.DocExport;

/// <summary>Writes the blocks as a Word document (WordprocessingML in a zip): headings as
/// Heading 1–6, paragraphs, captions, tables with their row and column spans, figures as inline
/// pictures. With page marks each page starts with a small "p. N" line.</summary>
public static class DocxWriter
{
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    /// <summary>
    /// DrawingML extents are in English Metric Units, with 12700 to a point.
    /// </summary>
    private const long EmuPerPt = 12700;
    /// <summary>Text width of an A4 page with 2.54 cm margins, in points.</summary>
    private const double TextWidthPt = 451;

    public static void Write(string path, IReadOnlyList<DocBlock> blocks, string title, bool pageMarks)
    {
        var tmp = path + ".tmp";
        var images = new List<byte[]>();
        using (var zip = new ZipArchive(new FileStream(tmp, FileMode.Create, FileAccess.Write), ZipArchiveMode.Create))
        {
            Part(zip, "word/document.xml", w => Document(w, blocks, pageMarks, images));
            for (int i = 0; i < images.Count; i++)
            {
                // Entries are named image1.png, image2.png and so on, in the order their blocks
                // appear.
                using var s = zip.CreateEntry($"word/media/image{i + 1}.png").Open();
                s.Write(images[i]);
            }
            // png is declared as a default extension, so no media image needs an override of its
            // own.
            Text(zip, "[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Default Extension=\"png\" ContentType=\"image/png\"/>" +
                "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
                "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>" +
                "<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/>" +
                "</Types>");
            Text(zip, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>" +
                "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/>" +
                "</Relationships>");
            // The styles relationship has a fixed id, and one image relationship follows for each
            // picture.
            var rels = new StringBuilder(
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rIdStyles\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
            for (int i = 0; i < images.Count; i++)
                rels.Append($"<Relationship Id=\"rIdImg{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/image{i + 1}.png\"/>");
            Text(zip, "word/_rels/document.xml.rels", rels.Append("</Relationships>").ToString());
            Part(zip, "docProps/core.xml", w =>
            {
                w.WriteStartElement("cp", "coreProperties", "http://schemas.openxmlformats.org/package/2006/metadata/core-properties");
                w.WriteElementString("dc", "title", "http://purl.org/dc/elements/1.1/", title);
                w.WriteEndElement();
            });
            Part(zip, "word/styles.xml", Styles);
        }
        // Replaces any existing file. If anything above throws, path is left as it was and the
        // .tmp file stays.
        File.Move(tmp, path, overwrite: true);
    }

    private static void Document(XmlWriter w, IReadOnlyList<DocBlock> blocks, bool pageMarks, List<byte[]> images)
    {
        w.WriteStartElement("w", "document", W);
        w.WriteAttributeString("xmlns", "r", null, R);
        w.WriteAttributeString("xmlns", "wp", null, WP);
        w.WriteAttributeString("xmlns", "a", null, A);
        w.WriteAttributeString("xmlns", "pic", null, PIC);
        w.WriteStartElement("w", "body", W);
        // Starts at 0, so the first block on page 1 or later gets a mark, while blocks on page 0
        // never do. A mark is written whenever the page differs from the previous block's, even
        // when going backwards.
        int page = 0;
        foreach (var block in blocks)
        {
            if (pageMarks && block.Page != page)
                Paragraph(w, "PageMark", "p. " + block.Page);
            page = block.Page;
            switch (block)
            {
                case DocHeading h:
                    // Levels are clamped, so 0 becomes Heading1 and 8 becomes Heading6. Line
                    // breaks are flattened to spaces so each heading stays on one line.
                    Paragraph(w, "Heading" + Math.Clamp(h.Level, 1, 6), h.Text.Trim().Replace('\n', ' '));
                    break;
                case DocParagraph p:
                    // Any other kind gets no pStyle and falls back to the default Normal style.
                    Paragraph(w, p.Kind switch
                    {
                        DocParagraphKind.Caption => "Caption",
                        DocParagraphKind.Footnote => "Footnote",
                        DocParagraphKind.Formula => "Formula",
                        _ => null,
                    }, p.Text.Trim());
                    break;
                case DocTable t:
                    Table(w, t);
                    break;
                // Images with no PNG bytes are dropped entirely, so they take no picture number.
                case DocImage img when img.Png.Length > 0:
                    images.Add(img.Png);
                    Picture(w, images.Count, img);
                    break;
            }
        }
        // A4 portrait, 2.54 cm margins.
        w.WriteStartElement("w", "sectPr", W);
        w.WriteStartElement("w", "pgSz", W);
        w.WriteAttributeString("w", "w", W, "11906");
        w.WriteAttributeString("w", "h", W, "16838");
        w.WriteEndElement();
        w.WriteStartElement("w", "pgMar", W);
        // A 1440-twip margin is one inch. The page width of 11906 twips is 595.3 pt, and
        // subtracting two 72 pt margins gives the 451 pt text width.
        foreach (var side in new[] { "top", "right", "bottom", "left" }) w.WriteAttributeString("w", side, W, "1440");
        w.WriteEndElement();
        // Closes sectPr, then body, then document.
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
    }

    /// <summary>A paragraph; line breaks in the text become &lt;w:br/&gt;.</summary>
    private static void Paragraph(XmlWriter w, string? style, string text)
    {
        w.WriteStartElement("w", "p", W);
        if (style != null)
        {
            w.WriteStartElement("w", "pPr", W);
            w.WriteStartElement("w", "pStyle", W);
            w.WriteAttributeString("w", "val", W, style);
            w.WriteEndElement();
            w.WriteEndElement();
        }
        Runs(w, text);
        w.WriteEndElement();
    }

    private static void Runs(XmlWriter w, string text)
    {
        // CRLF and LF each become one break, and a lone CR is dropped; all lines share a single
        // run.
        var lines = text.Replace("\r", "").Split('\n');
        w.WriteStartElement("w", "r", W);
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) w.WriteElementString("w", "br", W, null);
            w.WriteStartElement("w", "t", W);
            // Without xml:space preserve, readers may drop leading and trailing spaces in a line.
            w.WriteAttributeString("xml", "space", null, "preserve");
            w.WriteString(lines[i]);
            w.WriteEndElement();
        }
        w.WriteEndElement();
    }

    /// <summary>
    /// The table grid row by row: a cell starts with its column span (gridSpan) and, when it spans
    /// rows, a restarted vertical merge; the rows below carry a continuing merge cell in its place.
    /// Grid positions no cell covers get an empty cell.
    /// </summary>
    private static void Table(XmlWriter w, DocTable t)
    {
        // The grid takes the declared size or the furthest cell extent, whichever is larger: a
        // cell at row 2 with RowSpan 2 forces at least 4 rows. A table with no rows or columns
        // writes nothing, not even the trailing paragraph.
        int rows = Math.Max(t.Rows, t.Cells.Count == 0 ? 0 : t.Cells.Max(c => c.Row + c.RowSpan));
        int cols = Math.Max(t.Cols, t.Cells.Count == 0 ? 0 : t.Cells.Max(c => c.Col + c.ColSpan));
        if (rows == 0 || cols == 0) return;
        var start = new Dictionary<(int, int), DocTableCell>();
        // When two cells start at the same position, the later one wins.
        foreach (var c in t.Cells) start[(c.Row, c.Col)] = c;
        var below = new Dictionary<(int, int), DocTableCell>();
        // below holds only the rows under a cell's start row, keyed by its first column. The loop
        // looks cells up at that column and then skips the rest of the column span.
        foreach (var c in t.Cells)
            for (int r = c.Row + 1; r < c.Row + c.RowSpan; r++) below[(r, c.Col)] = c;

        // Given widths are scaled to sum to 451 pt, so [1, 3] gives 112.75 and 338.25 pt. Missing,
        // wrong-length or zero-sum widths give equal columns.
        var widths = t.ColumnWidths is { } cw && cw.Length == cols && cw.Sum() > 0
            ? cw.Select(x => x / cw.Sum() * TextWidthPt).ToArray()
            : Enumerable.Repeat(TextWidthPt / cols, cols).ToArray();

        w.WriteStartElement("w", "tbl", W);
        w.WriteStartElement("w", "tblPr", W);
        w.WriteStartElement("w", "tblStyle", W);
        w.WriteAttributeString("w", "val", W, "TableGrid");
        w.WriteEndElement();
        w.WriteStartElement("w", "tblW", W);
        // pct widths are in fiftieths of a percent, so 5000 means the full width.
        w.WriteAttributeString("w", "w", W, "5000");
        w.WriteAttributeString("w", "type", W, "pct");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("w", "tblGrid", W);
        foreach (var width in widths)
        {
            w.WriteStartElement("w", "gridCol", W);
            // Grid widths are in twentieths of a point, so 112.75 pt becomes 2255.
            w.WriteAttributeString("w", "w", W, ((int)(width * 20)).ToString());
            w.WriteEndElement();
        }
        w.WriteEndElement();
        for (int r = 0; r < rows; r++)
        {
            w.WriteStartElement("w", "tr", W);
            // c advances by the cell's span, so positions covered by a column-spanning cell are
            // skipped rather than written as empty cells.
            for (int c = 0; c < cols;)
            {
                DocTableCell? cell = null;
                bool continued = false;
                if (start.TryGetValue((r, c), out var s)) cell = s;
                else if (below.TryGetValue((r, c), out var b)) { cell = b; continued = true; }
                // A ColSpan of 0 or less counts as 1, and an uncovered position gets a one-column
                // empty cell.
                int span = Math.Max(1, cell?.ColSpan ?? 1);
                w.WriteStartElement("w", "tc", W);
                w.WriteStartElement("w", "tcPr", W);
                w.WriteStartElement("w", "tcW", W);
                // The cell width is the sum of its spanned grid columns: span 2 over 112.75 and
                // 338.25 pt gives 451 pt, written as 9020.
                w.WriteAttributeString("w", "w", W, ((int)(widths.Skip(c).Take(span).Sum() * 20)).ToString());
                w.WriteAttributeString("w", "type", W, "dxa");
                w.WriteEndElement();
                if (span > 1)
                {
                    w.WriteStartElement("w", "gridSpan", W);
                    w.WriteAttributeString("w", "val", W, span.ToString());
                    w.WriteEndElement();
                }
                if (cell != null && cell.RowSpan > 1)
                {
                    w.WriteStartElement("w", "vMerge", W);
                    // The top cell of a vertical merge restarts it. Cells below carry a bare
                    // vMerge that continues it, and they get no text.
                    if (!continued) w.WriteAttributeString("w", "val", W, "restart");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                // Every cell gets a paragraph, even an empty one.
                w.WriteStartElement("w", "p", W);
                if (cell != null && !continued) Runs(w, cell.Text.Trim());
                w.WriteEndElement();
                w.WriteEndElement();
                c += span;
            }
            w.WriteEndElement();
        }
        w.WriteEndElement();
        // Word needs a paragraph between two tables, and one after a table at the end.
        Paragraph(w, null, "");
    }

    /// <summary>An inline picture at its size in points, shrunk to the text width.</summary>
    private static void Picture(XmlWriter w, int index, DocImage img)
    {
        // Without a size in points, each pixel counts as 0.75 pt, so 800 px becomes 600 pt.
        double wPt = img.WidthPt > 0 ? img.WidthPt : img.PixelWidth * 0.75;
        double hPt = img.HeightPt > 0 ? img.HeightPt : img.PixelHeight * 0.75;
        // Only the width is capped, and the aspect ratio is kept: 600 × 300 pt becomes 451 × 225.5
        // pt.
        if (wPt > TextWidthPt) { hPt *= TextWidthPt / wPt; wPt = TextWidthPt; }
        var cx = ((long)(wPt * EmuPerPt)).ToString();
        var cy = ((long)(hPt * EmuPerPt)).ToString();
        w.WriteStartElement("w", "p", W);
        w.WriteStartElement("w", "r", W);
        w.WriteStartElement("w", "drawing", W);
        w.WriteStartElement("wp", "inline", WP);
        w.WriteStartElement("wp", "extent", WP);
        w.WriteAttributeString("cx", cx);
        w.WriteAttributeString("cy", cy);
        w.WriteEndElement();
        w.WriteStartElement("wp", "docPr", WP);
        // The id is the picture's number, which is unique because images grows by one for each
        // picture.
        w.WriteAttributeString("id", index.ToString());
        w.WriteAttributeString("name", "Picture " + index);
        w.WriteEndElement();
        w.WriteStartElement("a", "graphic", A);
        w.WriteStartElement("a", "graphicData", A);
        w.WriteAttributeString("uri", PIC);
        w.WriteStartElement("pic", "pic", PIC);
        w.WriteStartElement("pic", "nvPicPr", PIC);
        w.WriteStartElement("pic", "cNvPr", PIC);
        w.WriteAttributeString("id", index.ToString());
        w.WriteAttributeString("name", $"image{index}.png");
        w.WriteEndElement();
        w.WriteElementString("pic", "cNvPicPr", PIC, null);
        w.WriteEndElement();
        w.WriteStartElement("pic", "blipFill", PIC);
        w.WriteStartElement("a", "blip", A);
        // Refers to the relationship Write adds for media/image{index}.png.
        w.WriteAttributeString("r", "embed", R, "rIdImg" + index);
        w.WriteEndElement();
        w.WriteStartElement("a", "stretch", A);
        w.WriteElementString("a", "fillRect", A, null);
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("pic", "spPr", PIC);
        w.WriteStartElement("a", "xfrm", A);
        w.WriteStartElement("a", "off", A);
        w.WriteAttributeString("x", "0");
        w.WriteAttributeString("y", "0");
        w.WriteEndElement();
        w.WriteStartElement("a", "ext", A);
        w.WriteAttributeString("cx", cx);
        w.WriteAttributeString("cy", cy);
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("a", "prstGeom", A);
        w.WriteAttributeString("prst", "rect");
        w.WriteEndElement();
        // Closes spPr, pic, graphicData, graphic, inline, drawing, the run and the paragraph, in
        // that order.
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
    }

    private static void Styles(XmlWriter w)
    {
        w.WriteStartElement("w", "styles", W);
        // Normal is the default paragraph style at 21 half-points, which is 10.5 pt; every other
        // paragraph style is based on it.
        Style(w, "paragraph", "Normal", "Normal", null, 21, false, null, true);
        // Heading sizes are in half-points, from 18 pt for Heading1 down to 11 pt for Heading6;
        // their outline levels run from 0 to 5.
        int[] sizes = { 36, 32, 28, 26, 24, 22 };
        for (int i = 1; i <= 6; i++)
            Style(w, "paragraph", "Heading" + i, "heading " + i, "Normal", sizes[i - 1], true, i - 1, false);
        Style(w, "paragraph", "Caption", "caption", "Normal", 18, false, null, false, italic: true);
        Style(w, "paragraph", "Footnote", "Footnote", "Normal", 18, false, null, false);
        Style(w, "paragraph", "Formula", "Formula", "Normal", 21, false, null, false, center: true);
        Style(w, "paragraph", "PageMark", "Page mark", "Normal", 16, false, null, false, color: "808080");
        // Table grid: single 0.5 pt borders on every edge.
        w.WriteStartElement("w", "style", W);
        w.WriteAttributeString("w", "type", W, "table");
        w.WriteAttributeString("w", "styleId", W, "TableGrid");
        w.WriteStartElement("w", "name", W);
        w.WriteAttributeString("w", "val", W, "Table Grid");
        w.WriteEndElement();
        w.WriteStartElement("w", "tblPr", W);
        w.WriteStartElement("w", "tblBorders", W);
        foreach (var edge in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
        {
            w.WriteStartElement("w", edge, W);
            w.WriteAttributeString("w", "val", W, "single");
            w.WriteAttributeString("w", "sz", W, "4");
            w.WriteAttributeString("w", "space", W, "0");
            w.WriteAttributeString("w", "color", W, "auto");
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
    }

    private static void Style(XmlWriter w, string type, string id, string name, string? basedOn, int halfPoints,
        bool bold, int? outline, bool isDefault, bool italic = false, bool center = false, string? color = null)
    {
        w.WriteStartElement("w", "style", W);
        w.WriteAttributeString("w", "type", W, type);
        if (isDefault) w.WriteAttributeString("w", "default", W, "1");
        w.WriteAttributeString("w", "styleId", W, id);
        w.WriteStartElement("w", "name", W);
        w.WriteAttributeString("w", "val", W, name);
        w.WriteEndElement();
        if (basedOn != null)
        {
            w.WriteStartElement("w", "basedOn", W);
            w.WriteAttributeString("w", "val", W, basedOn);
            w.WriteEndElement();
        }
        w.WriteStartElement("w", "pPr", W);
        if (outline != null)
        {
            // Headings stay with the next paragraph and get 12 pt of space before and 6 pt after,
            // written as 240 and 120 twentieths of a point.
            w.WriteElementString("w", "keepNext", W, null);
            w.WriteStartElement("w", "spacing", W);
            w.WriteAttributeString("w", "before", W, "240");
            w.WriteAttributeString("w", "after", W, "120");
            w.WriteEndElement();
            w.WriteStartElement("w", "outlineLvl", W);
            w.WriteAttributeString("w", "val", W, outline.Value.ToString());
            w.WriteEndElement();
        }
        if (center)
        {
            w.WriteStartElement("w", "jc", W);
            w.WriteAttributeString("w", "val", W, "center");
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteStartElement("w", "rPr", W);
        if (bold) w.WriteElementString("w", "b", W, null);
        if (italic) w.WriteElementString("w", "i", W, null);
        if (color != null)
        {
            w.WriteStartElement("w", "color", W);
            w.WriteAttributeString("w", "val", W, color);
            w.WriteEndElement();
        }
        w.WriteStartElement("w", "sz", W);
        w.WriteAttributeString("w", "val", W, halfPoints.ToString());
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
    }

    private static void Part(ZipArchive zip, string name, Action<XmlWriter> write)
    {
        using var stream = zip.CreateEntry(name).Open();
        // Writes UTF-8 without a byte order mark. The XmlWriter is disposed before the entry
        // stream, so its buffered output is flushed into the entry.
        using var w = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        // Passing true writes standalone="yes" in the declaration, matching the hand-written
        // parts.
        w.WriteStartDocument(true);
        write(w);
        w.WriteEndDocument();
    }

    private static void Text(ZipArchive zip, string name, string xml)
    {
        using var stream = zip.CreateEntry(name).Open();
        // The string is written as is, with no XML checks, so it must already be well-formed.
        stream.Write(new UTF8Encoding(false).GetBytes(xml));
    }
}
