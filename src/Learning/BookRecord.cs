namespace PdfAnnotator.Learning;

/// <summary>学习库里的一本书（Books 表一行）：文件哈希、书名、路径、页数。</summary>
public class BookRecord
{
    public string FileHash { get; set; } = "";
    public string Title { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int PageCount { get; set; }
}
