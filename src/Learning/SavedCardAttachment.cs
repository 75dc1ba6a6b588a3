namespace PdfAnnotator.Learning;

/// <summary>卡片/问答附带的一份文件快照（内容或二进制），随卡片保存。</summary>
public class SavedCardAttachment
{
    public string Name { get; set; }                 // 文件名（展示用）
    public string Content { get; set; }              // 文本附件的正文
    public bool Truncated { get; set; }              // 文本附件是否被截断
    /// <summary>
    /// Only Kind has a default; Content and Data stay null unless the matching kind of attachment
    /// fills them.
    /// </summary>
    public string Kind { get; set; } = "";           // text / pdf / word / excel
    public byte[] Data { get; set; }                 // PDF 等二进制附件的字节
}
