/*
 * Holds the AI reply styling settings: colour strings for headings, emphasis, inline code and the
 * quote bar, a custom style with an emphasis mode and separate light and dark colour sets, and
 * settings naming the chosen preset. Clone methods copy the nested colour objects, so edits to a
 * copy leave the original unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Color = System.Windows.Media.Color;

namespace PdfAnnotator;

/// <summary>
/// AI 回复正文里标题、强调、行内代码和引用条的颜色。
/// </summary>
public class AiReplyColors
{
    public string? Heading { get; set; }
    public string? Emphasis { get; set; }
    public string? InlineCode { get; set; }
    public string? QuoteBar { get; set; }

    /// <summary>
    /// A shallow copy is enough here because every member is an immutable string.
    /// </summary>
    public AiReplyColors Clone() => (AiReplyColors)MemberwiseClone();
}

/// <summary>
/// 用户自调的一整份样式：强调怎么呈现 + 明/暗两套各自独立的
/// <see cref="AiReplyColors"/>（<see cref="Light"/>/<see cref="Dark"/>）。
/// </summary>
public class AiReplyCustomStyle
{
    public AiEmphasisMode Emphasis { get; set; }
    public AiReplyColors Light { get; set; } = new();
    public AiReplyColors Dark { get; set; } = new();

    public AiReplyCustomStyle Clone() => new()
    {
        Emphasis = Emphasis,
        Light = Light.Clone(),
        Dark = Dark.Clone(),
    };
}

public class AiReplyStyleSettings
{
    public const string CustomId = "custom";

    public string Preset { get; set; } = "default";
    /// <summary>
    /// The default custom style starts from the first preset.
    /// </summary>
    public AiReplyCustomStyle Custom { get; set; } = AiReplyStyle.Presets[0].ToCustom();

    public AiReplyStyleSettings Clone() => new()
    {
        Preset = Preset,
        Custom = Custom.Clone(),
    };
}
