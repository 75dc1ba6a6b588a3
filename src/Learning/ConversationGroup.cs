/*
 * Plain record pairing a numeric Id with a Name that defaults to empty.
 */
namespace PdfAnnotator.Learning;

/// <summary>对话卡片分组。</summary>
public class ConversationGroup
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}
