using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfAnnotator;
using PdfSharp.Pdf;

namespace PdfAnnotator.Tests;

/// <summary>The annotation store (annotations.db) on PDFs the test makes: strokes, page changes, recycle bin;
/// the rotation save and the folder copy of marked PDFs; the parts the marking tools fill in the theme's templates.</summary>
public class MarksTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-marks-").FullName;


    public void Dispose() => Directory.Delete(_dir, true);

    private string MakePdf(int pages, string name = "book.pdf")
    {
        var path = Path.Combine(_dir, name);
        using var doc = new PdfDocument();
        // A unique title gives every test file its own content hash.
        doc.Info.Title = Guid.NewGuid().ToString();
        for (int i = 0; i < pages; i++) doc.AddPage();
        doc.Save(path);
        return path;
    }

    [Fact]
    public void Strokes_are_found_again_after_a_rename_and_a_save_replaces_the_old_pages()
    {
        var db = new AnnotationDatabase();
        var path = MakePdf(3);
        string key = AnnotationDatabase.ComputeFileHash(path);
        byte[] ink0 = { 1, 2, 3 }, ink2 = { 4, 5 };
        db.SaveDocumentAndAnnotations(key, path, 3, new List<(int, byte[], int)> { (0, ink0, 90), (2, ink2, 0) });

        var renamed = Path.Combine(_dir, "renamed.pdf");
        File.Move(path, renamed);
        string key2 = FileKeyMigration.ResolveKey(renamed, db);
        Assert.Equal(key, key2);
        Assert.True(db.HasDocument(key2));
        Assert.True(db.HasAnyStrokes(key2));
        var pages = db.GetAllPageAnnotationBytes(key2);
        Assert.Equal(new[] { 0, 2 }, pages.Keys.OrderBy(k => k));
        Assert.Equal(ink0, pages[0].Item1);
        Assert.Equal(90, pages[0].Item2);

        // Page 0 erased, page 1 only rotated: the next save is the whole document.
        db.SaveDocumentAndAnnotations(key2, renamed, 3, new List<(int, byte[], int)> { (1, null!, 180), (2, ink2, 0) });
        pages = db.GetAllPageAnnotationBytes(key2);
        Assert.Equal(new[] { 1, 2 }, pages.Keys.OrderBy(k => k));
        Assert.Null(pages[1].Item1);
        Assert.Equal(3, db.GetDocumentInfo(key2)!.PageCount);
    }

    [Fact]
    public void Rewritten_file_keeps_its_marks_under_the_new_key()
    {
        var db = new AnnotationDatabase();
        var path = MakePdf(2);
        string oldKey = AnnotationDatabase.ComputeFileHash(path);
        db.SaveDocumentAndAnnotations(oldKey, path, 2, new List<(int, byte[], int)> { (0, new byte[] { 7 }, 0), (1, new byte[] { 8 }, 0) });
        db.SaveOutline(oldKey, "[]");
        db.SaveOutlineGenSettings(oldKey, "{}");

        // A rewrite that keeps page order (e.g. a watermark) copies the rows; the backup keeps its own.
        string copyKey = Guid.NewGuid().ToString("N");
        db.CopyDocumentTo(oldKey, copyKey, path, 1);
        Assert.Equal(new[] { 0 }, db.GetAllPageAnnotationBytes(copyKey).Keys);
        Assert.Equal("[]", db.LoadOutline(copyKey));
        Assert.Equal(2, db.GetAllPageAnnotationBytes(oldKey).Count);

        // Marks written into the file: the rows move to the new fingerprint.
        string movedKey = Guid.NewGuid().ToString("N");
        db.ReassignFile(oldKey, movedKey);
        Assert.False(db.HasDocument(oldKey));
        Assert.Equal(2, db.GetAllPageAnnotationBytes(movedKey).Count);

        // Restoring the original outline keeps the generation settings.
        db.DeleteOutline(movedKey);
        Assert.Null(db.LoadOutline(movedKey));
        Assert.Equal("{}", db.LoadOutlineGenSettings(movedKey));
    }

    [Fact]
    public void Page_changes_are_kept_in_order_and_cleared_by_inclusive_range()
    {
        var db = new AnnotationDatabase();
        string key = Guid.NewGuid().ToString("N");
        db.AppendPageChanges(key, new[]
        {
            new PageChange(4, PageChange.Insert), new PageChange(1, PageChange.Rotate), new PageChange(2, PageChange.Move, 0),
            new PageChange(9, PageChange.Move, 1),   // flags the chapter of page 1 too, so handling that range clears it
        });
        Assert.Equal(new[] { 4, 1, 2, 9 }, db.GetPageChanges(key).Select(c => c.PageIndex));
        Assert.Equal(new[] { 4, 1 }, db.GetPageChanges(key).Where(c => c.NeedsOcr).Select(c => c.PageIndex));

        db.ClearPageChanges(key, 1, 2);
        Assert.Equal(new[] { 4 }, db.GetPageChanges(key).Select(c => c.PageIndex));
    }

    [Fact]
    public void Recycle_bin_keeps_a_deleted_page_follows_the_file_and_gives_it_back()
    {
        var db = new AnnotationDatabase();
        var path = MakePdf(2);
        var pagePdf = MakePdf(1, "recycled-page.pdf");
        string key1 = Guid.NewGuid().ToString("N"), key2 = Guid.NewGuid().ToString("N"), key3 = Guid.NewGuid().ToString("N");

        // Page 1 with ink is deleted: the rebuilt file (key2) has one page and the bin holds the old one.
        db.ApplyPageEdit(key1, key2, path, 1, new List<(int, byte[])> { (0, new byte[] { 9 }) }, null, null,
            new[] { new PageRecycleItem { PagePdfPath = pagePdf, OriginalPageIndex = 1, StrokeData = new byte[] { 5 }, BaseWidth = 600, BaseHeight = 800 } },
            Array.Empty<long>(), new[] { new PageChange(1, PageChange.Delete) });
        var item = Assert.Single(db.GetRecycleItems(key2));
        Assert.Equal(1, item.OriginalPageIndex);
        Assert.Equal(new byte[] { 5 }, item.StrokeData);
        Assert.Equal(800, item.BaseHeight);

        // A later edit that does not touch the bin carries it to the next key.
        db.CopyDocumentTo(key2, key3, path, 1);
        Assert.Empty(db.GetRecycleItems(key2));
        item = Assert.Single(db.GetRecycleItems(key3));

        // The page is put back: its bin entry is consumed.
        string key4 = Guid.NewGuid().ToString("N");
        db.ApplyPageEdit(key3, key4, path, 2, new List<(int, byte[])>(), null, null,
            Array.Empty<PageRecycleItem>(), new[] { item.Id }, Array.Empty<PageChange>());
        Assert.Empty(db.GetRecycleItems(key4));
        Assert.Equal(new[] { 0 }, db.GetAllPageAnnotationBytes(key2).Keys);

        // Emptying an entry removes its row; the drawer deletes the one-page PDF itself and shrugs off a
        // file it cannot delete, so the row delete must not fail on the file.
        db.ApplyPageEdit(key4, key4, path, 2, new List<(int, byte[])>(), null, null,
            new[] { new PageRecycleItem { PagePdfPath = pagePdf, OriginalPageIndex = 0 } }, Array.Empty<long>(), Array.Empty<PageChange>());
        db.DeleteRecycleItem(Assert.Single(db.GetRecycleItems(key4)).Id);
        Assert.Empty(db.GetRecycleItems(key4));
        Assert.True(File.Exists(pagePdf));
    }

    [Fact]
    public void Saving_a_rotation_turns_the_pages_in_the_file_and_a_signed_file_is_refused()
    {
        var path = Path.Combine(_dir, "turned.pdf");
        using (var doc = new PdfDocument())
        {
            doc.AddPage();
            doc.AddPage().Rotate = 90;
            doc.Save(path);
        }
        PageEdit.PageSpec Spec(int page, int rotation) => new(path, "key", page, page, 0, rotation, 816, 1056, null!);

        // The display rotation is added to the page's own /Rotate: 90 + 270 brings page 2 upright.
        var temp = Path.Combine(_dir, "turned.rotate.tmp");
        PageEdit.PageEditService.BuildRotatedPdf(path, temp, new[] { Spec(0, 90), Spec(1, 270) });
        using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(temp, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            Assert.Equal(new[] { 90, 0 }, doc.Pages.Cast<PdfPage>().Select(p => p.Rotate));

        // A signed file (AcroForm /SigFlags 1) is not rewritten: the save keeps the rotation on screen only.
        var signed = Path.Combine(_dir, "signed.pdf");
        using (var doc = new PdfDocument())
        {
            doc.AddPage();
            doc.AddPage();
            var form = new PdfDictionary(doc);
            form.Elements["/SigFlags"] = new PdfInteger(1);
            doc.Internals.Catalog.Elements["/AcroForm"] = form;
            doc.Save(signed);
        }
        Assert.Throws<PageEdit.RotationNotWritableException>(() =>
            PageEdit.PageEditService.BuildRotatedPdf(signed, temp + "2", new[] { Spec(0, 90), Spec(1, 0) }));
        Assert.False(File.Exists(temp + "2"));
    }

    [Fact]
    public void Folder_copy_copies_the_tree_beside_it_without_export_products_and_skips_what_is_unchanged()
    {
        var src = Path.Combine(_dir, "Books");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        Directory.CreateDirectory(Path.Combine(src, "sub（标记版）"));
        Directory.CreateDirectory(Path.Combine(src, "标记PDF"));
        File.WriteAllText(Path.Combine(src, "list.txt"), "l");
        File.WriteAllText(Path.Combine(src, "sub", "notes.txt"), "n");
        // Exported products (the 标记PDF folder, the "_.pdf" suffix) and an earlier copy beside its source stay behind.
        MakePdf(1, "Books/标记PDF/a_.pdf");
        MakePdf(1, "Books/sub/b_.pdf");
        File.WriteAllText(Path.Combine(src, "sub（标记版）", "old.txt"), "o");

        // (A PDF of the tree goes through the marks exporter, whose page list holds WPF ink: not loadable here.)
        var db = new AnnotationDatabase();
        var copier = new MarkedFolderCopier(db);
        var result = copier.Copy(src, null, null);
        Assert.Equal(Path.Combine(_dir, "Books" + MarkedFolderCopier.TargetSuffix), result.TargetDir);
        Assert.Empty(result.Failed);
        Assert.Equal((2, 0, 0), (result.Files, result.Marked, result.Unchanged));
        Assert.Equal(new[] { "list.txt", Path.Combine("sub", "notes.txt") },
            Directory.EnumerateFiles(result.TargetDir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(result.TargetDir, f)).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal("n", File.ReadAllText(Path.Combine(result.TargetDir, "sub", "notes.txt")));

        // Run again: nothing changed, nothing is copied.
        result = copier.Copy(src, null, null);
        Assert.Equal(2, result.Unchanged);

        // The batch export looks at the same tree: its own products are no sources, and an unmarked PDF is not exported.
        MakePdf(1, "Books/a.pdf");
        var batch = new MarkedPdfBatchExporter(db).Export(src, null, null);
        Assert.Equal((1, 0), (batch.Scanned, batch.Exported));
    }

    [Fact]
    public void Tool_buttons_and_size_options_hold_the_parts_the_tools_fill()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "src", "Themes"))) dir = dir.Parent;
        var src = Path.Combine(dir.FullName, "src");
        // UpdateToolColorIndicator looks the pen, highlighter and shape colour bar up by name in the tool button's template.
        var parts = Regex.Matches(File.ReadAllText(Path.Combine(src, "MainWindow.ScrollAndKeys.cs")), @"template\.FindName\(""(\w+)""")
            .Select(m => (string?)m.Groups[1].Value).ToHashSet();
        Assert.Equal(2, parts.Count);
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        foreach (var theme in new[] { "LightTheme", "DarkTheme" })
        {
            var styles = XDocument.Load(Path.Combine(src, "Themes", theme + ".xaml")).Root!.Elements();
            XElement Style(string key) => styles.Single(e => (string?)e.Attribute(x + "Key") == key);
            Assert.Subset(Style("ToolbarToolButton").Descendants().Select(e => (string?)e.Attribute(x + "Name")).ToHashSet(), parts);
            // A size option draws the SizeOptionVisual that UpdateSizePanel puts in its Tag.
            var drawn = Regex.Matches(Style("SizeOptionStyle").ToString(), @"Tag\.(\w+)").Select(m => m.Groups[1].Value).ToHashSet();
            Assert.Equal(typeof(SizeOptionVisual).GetProperties().Select(p => p.Name).ToHashSet(), drawn);
        }
    }

    [Fact]
    public void Sign_library_keeps_its_entries_when_the_index_was_locked_at_first_load()
    {
        var dir = Path.Combine(AppPaths.DataDir, "sign");
        Directory.CreateDirectory(dir);
        var old = new Sign.SignItem { Kind = Sign.SignKind.Seal, WidthMm = 42 };
        File.WriteAllBytes(Path.Combine(dir, old.FileName), new byte[] { 1 });
        var index = Path.Combine(dir, "index.json");
        File.WriteAllText(index, System.Text.Json.JsonSerializer.Serialize(new[] { old }));
        // Another window holds the index while this one first reads the library.
        using (new FileStream(index, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Empty(Sign.SignLibrary.Items);

        var added = Sign.SignLibrary.Add(new byte[] { 2 }, Sign.SignKind.Signature, 40);
        Assert.Equal(new[] { added.Id, old.Id }, Sign.SignLibrary.Items.Select(i => i.Id));
        Assert.Contains(old.Id, File.ReadAllText(index));
    }
}
