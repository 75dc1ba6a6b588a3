/*
 * Tests signature checking, signed-file handling, repeated-object search, print ordering and
 * placement, print preview, form filling, content-stream analysis and form text wrapping. Signed
 * files come from PDFsharp, using a self-signed RSA certificate and a CMS signer defined here. One
 * test flips a byte and another appends an incremental update to show changes made after signing.
 * PdfiumCopies.Prepare runs from every test's constructor, before any PDFium-backed engine is
 * opened, and does its work once per process.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using PdfAnnotator.Engine;
using PdfAnnotator.Signatures;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Signatures;
using System.Threading;

namespace PdfAnnotator.Tests;

/// <summary>
/// PDFium's extra library copies need libEGL beside them on Linux (dlopen does not search the program folder);
/// it is put there by rename, so a class copying the same file at the same time never finds it locked.
/// The copies live under the local-data folder, which follows XDG_DATA_HOME, and another test class moves
/// that: so every copy the pool can hold is loaded here, once, while the folder has libEGL.
/// </summary>
static class PdfiumCopies
{
    private static readonly object Gate = new();
    /// <summary>
    /// _loaded is read and written only under Gate, so concurrent test classes run the preparation
    /// once.
    /// </summary>
    private static bool _loaded;

    public static void Prepare()
    {
        lock (Gate)
        {
            if (_loaded) return;
            // A second try covers the folder moving between the copy and the loads.
            for (int attempt = 0; ; attempt++)
            {
                // Paths are rebuilt on every attempt because the local-data folder may have
                // changed since the last one.
                var copies = Path.Combine(AppPaths.LocalDir, "pdfium");
                var egl = Path.Combine(AppContext.BaseDirectory, "libEGL.dll");
                // When libEGL is not beside the test binaries, nothing is copied and the loads go
                // ahead as they are.
                if (File.Exists(egl))
                {
                    Directory.CreateDirectory(copies);
                    var tmp = Path.Combine(copies, $"libEGL.{Guid.NewGuid():N}.tmp");
                    File.Copy(egl, tmp);
                    File.Move(tmp, Path.Combine(copies, "libEGL.dll"), overwrite: true);
                }
                var held = new List<PdfAnnotator.Engine.Pdfium.PdfiumLibrary>();
                // A FileNotFoundException on attempts 0 and 1 leads to another try. On attempt 2
                // it propagates and _loaded stays false. The finally block releases whatever was
                // acquired, whether the loop succeeded or not.
                try
                {
                    // All eight libraries are held at once, so each Acquire loads a further copy
                    // instead of reusing a released one. Getting all eight ends the loop.
                    for (int i = 0; i < 8; i++) held.Add(PdfAnnotator.Engine.Pdfium.PdfiumLibrary.Acquire());
                    break;
                }
                catch (FileNotFoundException) when (attempt < 2) { }
                finally { foreach (var lib in held) PdfAnnotator.Engine.Pdfium.PdfiumLibrary.Release(lib); }
            }
            _loaded = true;
        }
    }
}

public class ObjectsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-objects-").FullName;

    /// <summary>
    /// Every test waits for the PDFium copies, while the static constructor ensures the Arial font
    /// once for the class.
    /// </summary>
    public ObjectsTests() => PdfiumCopies.Prepare();

    static ObjectsTests() => TestFonts.EnsureArial();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Detached CMS signer over a self-made certificate, for PDFsharp's signature handler.</summary>
    sealed class CmsTestSigner : IDigitalSigner
    {
        readonly X509Certificate2 _cert;
        public CmsTestSigner(X509Certificate2 cert) => _cert = cert;
        /// <summary>
        /// The certificate's common name, which the verifier is expected to read back as "Test
        /// Signer".
        /// </summary>
        public string CertificateName => _cert.GetNameInfo(X509NameType.SimpleName, false);
        byte[] Sign(byte[] data)
        {
            // detached: true keeps the data out of the CMS, because a PDF signature covers byte
            // ranges of the file rather than carrying them.
            var cms = new SignedCms(new ContentInfo(data), detached: true);
            cms.ComputeSignature(new CmsSigner(_cert));
            return cms.Encode();
        }
        /// <summary>
        /// The reserved space is sized by signing one dummy byte. The extra 64 bytes cover a real
        /// signature whose encoding comes out a little longer.
        /// </summary>
        public Task<int> GetSignatureSizeAsync() => Task.FromResult(Sign(new byte[1]).Length + 64);
        public Task<byte[]> GetSignatureAsync(Stream stream)
        {
            var data = new byte[stream.Length];
            int got = 0;
            // Read may return fewer bytes than asked, so the loop runs until the buffer is full or
            // the stream ends.
            while (got < data.Length) { int n = stream.Read(data, got, data.Length - got); if (n <= 0) break; got += n; }
            return Task.FromResult(Sign(data));
        }
    }

    static byte[] SignedPdf()
    {
        // The certificate is valid from a day ago to 30 days ahead, so it is current both at
        // signing and at verification. Because it issues itself, it is expected to verify as
        // SelfSigned.
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=Test Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        var doc = new PdfDocument();
        var page = doc.AddPage();
        using (var g = XGraphics.FromPdfPage(page)) g.DrawRectangle(XBrushes.Black, 50, 50, 100, 100);
        // Attaches the signer so Save reserves the signature space and signs the written bytes.
        // The Reason given here is what the verifier reads back.
        DigitalSignatureHandler.ForDocument(doc, new CmsTestSigner(cert), new DigitalSignatureOptions { Reason = "approve", PageIndex = 0 });
        var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    [Fact]
    public void SignedPdf_VerifiesValid_AndAChangedByteFailsIt()
    {
        var bytes = SignedPdf();
        var sigs = PdfSignatureVerifier.Verify(bytes);
        var s = Assert.Single(sigs);
        Assert.Equal(SignatureIntegrity.Valid, s.Integrity);
        Assert.Equal(SignatureTrust.SelfSigned, s.Trust);
        Assert.EndsWith(s.TrustDetail, SignatureStatus.Identity(s).Text);
        Assert.Equal("Test Signer", s.SignerName);
        Assert.Equal("approve", s.Reason);
        Assert.True(s.CoversWholeFile);
        // A valid signature from an unknown identity gives IdentityUnknown overall, not Bad.
        Assert.Equal(SignatureLevel.IdentityUnknown, SignatureStatus.Overall(sigs).Level);

        // One byte inside the signed range (the page's drawing) changed: the signature no longer matches.
        var text = System.Text.Encoding.Latin1.GetString(bytes);
        // Flips the low bit of a byte just after the "%PDF-" marker at the start of the file. That
        // byte lies in the signed ranges, so verification must now report Invalid.
        int at = text.IndexOf("%PDF-", StringComparison.Ordinal) + 6;
        bytes[at] ^= 1;
        var bad = Assert.Single(PdfSignatureVerifier.Verify(bytes));
        Assert.Equal(SignatureIntegrity.Invalid, bad.Integrity);
        Assert.Equal(SignatureLevel.Bad, SignatureStatus.Overall(new[] { bad }).Level);
    }

    [Fact]
    public void Signed_file_reports_why_it_is_not_rewritten_in_place()
    {
        // Writing marks, rotations and form values into a signed file would void its signatures.
        var signed = Path.Combine(_dir, "signed.pdf");
        File.WriteAllBytes(signed, SignedPdf());
        // RewriteBlockReason is set for a file with signatures and null for one without.
        using (var doc = PdfEngine.Open(signed)) Assert.NotNull(doc.RewriteBlockReason);
        var plain = Path.Combine(_dir, "plain.pdf");
        using (var pdf = new PdfDocument()) { pdf.AddPage(); pdf.Save(plain); }
        using (var doc = PdfEngine.Open(plain)) Assert.Null(doc.RewriteBlockReason);
    }

    /// <summary>Appends an incremental update that redefines page 1's content stream.</summary>
    static byte[] AppendContentRevision(byte[] pdf, string content)
    {
        int contentObj, root;
        using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
        {
            // /Contents can be a single reference or an array of them; with an array, the first
            // stream is the one redefined.
            var item = doc.Pages[0].Elements["/Contents"];
            var r = item as PdfSharp.Pdf.Advanced.PdfReference
                    ?? (PdfSharp.Pdf.Advanced.PdfReference)((PdfArray)item!).Elements[0];
            contentObj = r.ObjectNumber;
            root = doc.Internals.Catalog.Reference!.ObjectNumber;
        }
        var text = System.Text.Encoding.Latin1.GetString(pdf);
        // /Size is taken from the last match in the file, the newest trailer, so the update
        // declares the same object count as the latest revision.
        int size = int.Parse(System.Text.RegularExpressions.Regex.Matches(text, @"/Size\s+(\d+)")[^1].Groups[1].Value);
        int k = text.LastIndexOf("startxref", StringComparison.Ordinal);
        // The number after the last "startxref" keyword (9 characters long) is the previous xref
        // offset. It is chained into the new trailer as /Prev.
        long prev = long.Parse(text[(k + 9)..].Trim().Split('\n', '\r')[0]);
        var ms = new MemoryStream();
        ms.Write(pdf);
        void W(string s) => ms.Write(System.Text.Encoding.Latin1.GetBytes(s));
        W("\n");
        // at is the offset of the new object's first byte, just after the separating newline, and
        // the xref entry must point exactly there.
        long at = ms.Length;
        // Reusing the content stream's object number lets the newer revision replace page 1's
        // drawing. /Length takes the string length, which equals the byte count for this ASCII
        // content written as Latin-1.
        W($"{contentObj} 0 obj\n<< /Length {content.Length} >>\nstream\n{content}\nendstream\nendobj\n");
        long xref = ms.Length;
        // The xref section holds the free-list head (object 0) and one in-use entry for the
        // redefined object, with its offset padded to the ten digits a classic xref entry needs.
        W($"xref\n0 1\n0000000000 65535 f \n{contentObj} 1\n{at:D10} 00000 n \n");
        W($"trailer\n<< /Size {size} /Root {root} 0 R /Prev {prev} >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }

    [Fact]
    public void Content_changed_after_signing_is_found_by_comparing_the_signed_revision()
    {
        var signed = SignedPdf();
        // Appends a revision, after the signed bytes, that draws a filled blue square.
        var changed = AppendContentRevision(signed, "0 0 1 rg 10 10 20 20 re f");
        var s = Assert.Single(PdfSignatureVerifier.Verify(changed));
        // The signed bytes are untouched, so the signature itself still holds.
        Assert.Equal(SignatureIntegrity.Valid, s.Integrity);
        Assert.False(s.CoversWholeFile);
        // The signed revision is exactly the original file, so its length equals the bytes before
        // the appended update.
        Assert.Equal(signed.Length, PdfSignatureVerifier.SignedRevision(changed, s).Length);
        Assert.NotNull(s.Changes);
        Assert.Equal(new[] { 0 }, s.Changes!.ContentPages);
        Assert.Equal((1, 1), (s.Changes.PagesBefore, s.Changes.PagesAfter));
        // Although the cryptographic check passes, the integrity status rates the later page
        // change as Bad.
        Assert.Equal(SignatureLevel.Bad, SignatureStatus.Integrity(s).Level);
    }

    [Fact]
    public void UnsignedPdf_HasNoSignatures()
    {
        var doc = new PdfDocument();
        doc.AddPage();
        var ms = new MemoryStream();
        doc.Save(ms);
        Assert.Empty(PdfSignatureVerifier.Verify(ms.ToArray()));
    }

    [Fact]
    public void Delete_same_finds_the_object_at_the_same_place_on_other_pages_only()
    {
        var path = Path.Combine(_dir, "same.pdf");
        using (var doc = new PdfDocument())
        {
            for (int i = 0; i < 3; i++)
            {
                var page = doc.AddPage();
                TestPdf.AddText(doc, page, "CONFIDENTIAL", 250, 800);
                // Same text elsewhere on the last page is not the same object.
                TestPdf.AddText(doc, page, i == 2 ? "CONFIDENTIAL" : $"Page {i + 1}", 72, 300);
            }
            doc.Save(path);
        }
        // Looks on the other pages for page 0's object 0, the first CONFIDENTIAL at 250, 800. The
        // result maps each matching page to its object indexes and leaves page 0 out. Page 2's
        // second CONFIDENTIAL at 72, 300 has the same text in a different place, so only object 0
        // matches there.
        var same = PdfCleaner.FindSame(path, 0, new[] { 0 });
        Assert.Equal(new[] { 1, 2 }, same.Keys.OrderBy(k => k));
        Assert.Equal(new[] { 0 }, same[1]);
        Assert.Equal(new[] { 0 }, same[2]);
    }

    [Fact]
    public void Print_copy_order_pads_odd_duplex_sets_and_interleaves_uncollated_copies()
    {
        // Three pages, two copies, collated duplex: the first copy is padded with -1 to an even
        // four, so the second copy starts on a new sheet. The last copy gets no padding.
        Assert.Equal(new[] { 0, 1, 2, -1, 0, 1, 2 }, Printing.PrintJob.BuildSequence(new[] { 0, 1, 2 }, 2, collate: true, duplex: true));
        // Uncollated copies repeat each page in place: 0, 0, 1, 1.
        Assert.Equal(new[] { 0, 0, 1, 1 }, Printing.PrintJob.BuildSequence(new[] { 0, 1 }, 2, collate: false, duplex: true));
        // Page numbers are one-based in the text and zero-based in the result. A descending range
        // stays descending (3-1 gives 2, 1, 0), and the full-width comma is accepted as a
        // separator.
        Assert.Equal(new[] { 2, 1, 0, 4 }, Printing.PrintLayout.ParsePageRange("3-1，5", 5));
        // A page beyond the document's five makes the whole range invalid.
        Assert.Null(Printing.PrintLayout.ParsePageRange("1-6", 5));
    }

    [Fact]
    public void Print_layout_turns_a_landscape_page_on_portrait_paper_and_centres_it()
    {
        var paper = Printing.PaperMetrics.A4Fallback;
        var options = new Printing.PrintOptions { Scale = Printing.PrintScaleMode.Fit, Orientation = Printing.PrintOrientation.Auto };
        // With Auto orientation, a landscape 842 × 595 page on portrait A4 is turned. The placed
        // size is therefore taller than wide and centred horizontally in the printable width.
        var place = Printing.PrintLayout.Place(842, 595, 0, paper, options);
        Assert.Equal(3, place.Rotate);
        Assert.True(place.Height > place.Width);
        Assert.Equal((paper.PrintableWidth - place.Width) / 2, place.X);
        // Actual size: 595 pt at 600 dpi is 4958 px, centred on the physical sheet.
        var actual = Printing.PrintLayout.Place(595, 842, 0, paper, new Printing.PrintOptions { Scale = Printing.PrintScaleMode.Actual });
        // 595 pt is 595 / 72 × 600 ≈ 4958.3 px at 600 dpi, which gives 4958. A portrait page on
        // portrait paper needs no turn.
        Assert.Equal((0, 4958), (actual.Rotate, actual.Width));
    }

    [Fact]
    public void Print_document_gives_page_sizes_and_renders_the_preview()
    {
        var path = Path.Combine(_dir, "print.pdf");
        using (var doc = new PdfDocument())
        {
            var page = doc.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(600);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(400);
            // Fills x 0 to 300 of the 600 pt width, so the left half of the page is black.
            PdfSharpUtil.AppendContent(page, "0 0 0 rg 0 0 300 400 re f");
            doc.Save(path);
        }
        using var print = new PdfPrintDocument(path);
        Assert.Equal((600d, 400d), print.GetPageSize(0));
        // A 60 × 40 preview keeps the page's 3:2 shape. Pixels are four bytes each, so pixel (x,
        // y) starts at (y × 60 + x) × 4; x 10 lies in the black half and x 50 in the white one.
        var px = print.RenderPreview(0, 60, 40, 0, grayscale: true);
        // Left half black, right half white paper.
        Assert.True(px[(20 * 60 + 10) * 4] < 50);
        Assert.True(px[(20 * 60 + 50) * 4] > 200);
    }

    [Fact]
    public void Form_values_are_written_into_the_fields_and_read_back()
    {
        var path = Path.Combine(_dir, "form.pdf");
        using (var doc = new PdfDocument())
        {
            var page = doc.AddPage();
            // Builds an indirect widget annotation that is its own field. It has a field type, a
            // name, a 200 × 20 pt rectangle starting at y, and a /P link to the page.
            PdfDictionary Widget(string type, string name, double y)
            {
                var w = new PdfDictionary(doc);
                w.Elements["/Type"] = new PdfName("/Annot");
                w.Elements["/Subtype"] = new PdfName("/Widget");
                w.Elements["/FT"] = new PdfName(type);
                w.Elements["/T"] = new PdfString(name);
                w.Elements["/Rect"] = new PdfArray(doc, new PdfReal(100), new PdfReal(y), new PdfReal(300), new PdfReal(y + 20));
                w.Elements["/P"] = page.Reference;
                doc.Internals.AddObject(w);
                return w;
            }
            var text = Widget("/Tx", "Name", 700);
            text.Elements["/DA"] = new PdfString("/Helv 12 Tf 0 g");
            var box = Widget("/Btn", "Agree", 650);
            // The check box starts off, with empty /Yes and /Off streams as its two normal
            // appearance states.
            box.Elements["/AS"] = new PdfName("/Off");
            var normal = new PdfDictionary(doc);
            foreach (var state in new[] { "/Yes", "/Off" })
            {
                var stream = new PdfDictionary(doc);
                stream.CreateStream(Array.Empty<byte>());
                doc.Internals.AddObject(stream);
                normal.Elements[state] = stream.Reference;
            }
            var ap = new PdfDictionary(doc);
            ap.Elements["/N"] = normal;
            box.Elements["/AP"] = ap;
            page.Elements["/Annots"] = new PdfArray(doc, text.Reference, box.Reference);
            var form = new PdfDictionary(doc);
            form.Elements["/Fields"] = new PdfArray(doc, text.Reference, box.Reference);
            // NeedAppearances starts true, so finding it gone after filling shows the writer
            // removed it.
            form.Elements["/NeedAppearances"] = new PdfBoolean(true);
            doc.Internals.Catalog.Elements["/AcroForm"] = form;
            doc.Save(path);
        }

        var filled = Path.Combine(_dir, "filled.pdf");
        var values = new Dictionary<string, Forms.FormValue>
        {
            ["Name"] = new(PdfFormFieldKind.Text, "Bob"),
            ["Agree"] = new(PdfFormFieldKind.CheckBox, "Yes", Checked: true, ControlIndex: 0),
            ["Missing"] = new(PdfFormFieldKind.Text, "x"),
        };
        // Two fields are written: "Missing" names no field in the file and is not counted.
        Assert.Equal(2, Forms.FormFillWriter.Apply(path, filled, values, null));

        using (var engine = PdfEngine.Open(filled))
        {
            // Read back through the engine, the text field holds the new value and the check box
            // is on.
            var fields = engine.GetFormFields(0);
            Assert.Equal("Bob", fields.Single(f => f.Name == "Name").Value);
            Assert.True(fields.Single(f => f.Name == "Agree").IsChecked);
        }
        using var sharp = PdfSharp.Pdf.IO.PdfReader.Open(filled, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        var acro = sharp.Internals.Catalog.Elements.GetDictionary("/AcroForm")!;
        // The writer draws every appearance itself, so viewers are not asked to regenerate them.
        Assert.False(acro.Elements.ContainsKey("/NeedAppearances"));
        var nameWidget = ((PdfSharp.Pdf.Advanced.PdfReference)sharp.Pages[0].Elements.GetArray("/Annots")!.Elements[0]).Value as PdfDictionary;
        // The Name widget now carries its own normal appearance stream.
        Assert.NotNull(nameWidget!.Elements.GetDictionary("/AP")?.Elements.GetReference("/N"));
    }

    [Fact]
    public void Content_analysis_tracks_clip_and_blocks_so_a_paragraph_is_redrawn_in_place()
    {
        // The stream holds a scale-2 matrix and a 100 × 50 clip, then a marked DeftText block with
        // one text show, then a stroked path, all inside one q … Q pair.
        var content = System.Text.Encoding.ASCII.GetBytes(
            "q 2 0 0 2 0 0 cm 0 0 100 50 re W n " +
            "/DeftText <</DeftPara (h)>> BDC q BT /F1 12 Tf 5 Ts 10 10 Td (Old) Tj ET Q EMC " +
            "5 5 m 20 20 l S Q");
        var editor = ContentStreamEditor.Parse(content);
        // Maps the text and path objects to their indexes in the parsed content: map[0] is the
        // text show and map[1] is the path.
        var map = editor.MapObjects(new[] { ContentStreamEditor.Text, ContentStreamEditor.Path }, _ => 0)!;
        var states = editor.Analyze();
        var show = states[map[0]];
        // The clip rectangle is reported in device space after the doubling, hence 200 × 100.
        Assert.Equal(new PdfBox(0, 0, 200, 100), show.Clip);
        Assert.Equal((12d, 5d, "(Old)"), (show.TfSize, show.Rise, show.Show!.Operand));
        // DeftBlock is the index where the marked block begins, which comes before the BT it
        // encloses.
        Assert.True(show.DeftBlock >= 0 && show.Bt > show.DeftBlock);
        Assert.Equal(2, states[map[1]].Ctm.A);

        // Removing the text takes out its whole enclosing marked block, and the insertion point is
        // placed where that block began.
        var blocks = editor.RemovableBlocks(new HashSet<int> { map[0] });
        var (at, stateIndex) = editor.InsertionPoint(map[0], states, blocks);
        Assert.Equal(show.DeftBlock, stateIndex);
        var edited = System.Text.Encoding.ASCII.GetString(editor.Edit(new[] { map[0] }, new Dictionary<int, string>(),
            new List<(int, string)> { (at, "NEW ") }, blocks.Values)!);
        // Everything from BDC to EMC is gone and "NEW " stands in its place, leaving two spaces
        // before the path. The clip and path operators are untouched.
        Assert.Equal("q 2 0 0 2 0 0 cm 0 0 100 50 re W n NEW  5 5 m 20 20 l S Q", edited);
    }

    /// <summary>
    /// With a width of five and one unit per character, "ab" fills the first line. The ten-letter
    /// word does not fit after it, so it starts a new line and is cut into "cdefg" and "hijkl".
    /// </summary>
    [Fact]
    public void Form_text_wrap_hard_cuts_a_long_word_that_follows_other_text()
    {
        // One unit per character, five to a line.
        Assert.Equal(new[] { "ab", "cdefg", "hijkl" },
            PdfAnnotator.Forms.FormTextLayout.Wrap("ab cdefghijkl", 10, 5, (t, _) => t.Length));
    }
}
