global using Xunit;

using System.Runtime.CompilerServices;

// The program keeps one data folder per process (AppPaths.DataDir), and PDFium is one native library:
// the tests share both, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfAnnotator.Tests;

internal static class TestDataDir
{
    /// <summary>Points the program's data folder (ORCHIDNOTE_DATA_DIR, read once by AppPaths) at a
    /// fresh temp folder before any test runs, unless another module initializer chose it first.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ORCHIDNOTE_DATA_DIR")))
            Environment.SetEnvironmentVariable("ORCHIDNOTE_DATA_DIR", Directory.CreateTempSubdirectory("orchid-data-").FullName);
    }
}

internal static class TestPdf
{
    /// <summary>Draws text in the standard Helvetica (no font file needed, resource /F1), baseline at
    /// (x, y) bottom-up.</summary>
    internal static void AddText(PdfSharp.Pdf.PdfDocument doc, PdfSharp.Pdf.PdfPage page, string text, double x, double y, int size = 12)
    {
        if (page.Resources.Elements.GetDictionary("/Font") is not { } fonts)
        {
            var font = new PdfSharp.Pdf.PdfDictionary(doc);
            font.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Font");
            font.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfSharp.Pdf.PdfName("/Helvetica");
            doc.Internals.AddObject(font);
            fonts = new PdfSharp.Pdf.PdfDictionary(doc);
            fonts.Elements["/F1"] = font.Reference;
            page.Resources.Elements["/Font"] = fonts;
        }
        PdfAnnotator.PdfSharpUtil.AppendContent(page, $"BT /F1 {size} Tf {x} {y} Td ({text}) Tj ET");
    }
}
