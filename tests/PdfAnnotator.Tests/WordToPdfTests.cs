namespace PdfAnnotator.Tests;

/// <summary>Word to PDF drives Word or WPS through COM; on a machine without either it must end in the
/// program's own message.</summary>
public class WordToPdfTests
{
    [Fact]
    public async Task Word_to_pdf_without_word_ends_in_the_programs_message()
    {
        var docx = Path.Combine(Directory.CreateTempSubdirectory("orchid-word-").FullName, "letter.docx");
        File.WriteAllBytes(docx, new byte[] { 0x50, 0x4B, 0x03, 0x04 });

        var result = await WordToPdf.ConvertAsync(docx);

        Assert.False(result.Ok);
        Assert.Null(result.Pdf);
        Assert.Contains("Word", result.Error);
    }
}
