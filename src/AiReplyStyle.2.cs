using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace PdfAnnotator;

/// <summary>一套回复样式的颜色：标题色、重点色、行内代码色、引用竖线色。null 表示沿用上一级颜色。</summary>
public class AiReplyColors
{
    /// <summary>标题文字色。null 时沿用默认颜色。</summary>
    public string? Heading { get; set; }

    /// <summary>重点的颜色。Emphasis 为 Highlight（荧光笔）时是重点的底色。</summary>
    public string? Emphasis { get; set; }

    /// <summary>行内代码的文字色。</summary>
    public string? InlineCode { get; set; }

    /// <summary>左侧引用竖线的颜色。</summary>
    public string? QuoteBar { get; set; }

    /// <summary>
    /// A shallow copy is enough because every property is an immutable string.
    /// </summary>
    public AiReplyColors Clone() => (AiReplyColors)MemberwiseClone();
}

/// <summary>回复框"样式"菜单的持久化状态：一个预设 ID，或自定义整套。</summary>
public class AiReplyStyleSettings
{
    public const string CustomId = "custom";

    /// <summary>当前预设的 ID（默认 / 纸书 / 荧光笔 / 学术 / 素雅 / custom）。</summary>
    public string Preset { get; set; } = AiReplyStyle.DefaultId;

    /// <summary>
    /// The custom set starts as a copy of the first preset, so switching to custom begins from
    /// default colours instead of empty values.
    /// </summary>
    public AiReplyCustomStyle Custom { get; set; } = AiReplyStyle.Presets[0].ToCustom();

    /// <summary>
    /// The custom set is deep-copied so that editing the clone cannot change the stored settings.
    /// </summary>
    public AiReplyStyleSettings Clone() => new() { Preset = Preset, Custom = Custom.Clone() };
}

/// <summary>回复里重点的强调方式。</summary>
public enum AiEmphasisMode
{
    /// <summary>用颜色标出重点。</summary>
    Color,
    /// <summary>荧光笔：重点铺底色，像自己划过的书。</summary>
    Highlight,
    /// <summary>下划线。</summary>
    Underline,
    /// <summary>只加粗，不用任何彩色。</summary>
    BoldOnly,
}

/// <summary>自定义样式里真正保存的一整套数据（预设对用户只可读）。</summary>
public class AiReplyCustomStyle
{
    public AiReplyColors Light { get; set; } = new();
    public AiReplyColors Dark { get; set; } = new();

    /// <summary>重点的强调方式（与主题无关）。</summary>
    public AiEmphasisMode Emphasis { get; set; } = AiEmphasisMode.Color;

    public AiReplyCustomStyle Clone() => new() { Light = Light.Clone(), Dark = Dark.Clone(), Emphasis = Emphasis };
}

/// <summary>回复框的一套样式。预设只可读；"自定义"存的是一整套可改的值。</summary>
public sealed class AiReplyStyle
{
    public const string DefaultId = "default";

    /// <summary>
    /// Order matters: index 0 is the fallback preset and the seed for the default custom style.
    /// </summary>
    public static readonly IReadOnlyList<AiReplyStyle> Presets = new[]
    {
        new AiReplyStyle(DefaultId, () => Localization.Loc.T("默认"), () => Localization.Loc.T("蓝色标题，砖红重点"), AiEmphasisMode.Color,
            new() { Heading = "#0B5CC2", Emphasis = "#B93A2B", InlineCode = "#C7254E", QuoteBar = "#7FB8FF" },
            new() { Heading = "#6CB4FF", Emphasis = "#F49B8E", InlineCode = "#F48FB1", QuoteBar = "#4DA6FF" }),
        new AiReplyStyle("paper", () => Localization.Loc.T("纸书"), () => Localization.Loc.T("深棕标题，赭红重点，暖色调"), AiEmphasisMode.Color,
            new() { Heading = "#6B4423", Emphasis = "#A6402A", InlineCode = "#8C4A2F", QuoteBar = "#C9A27E" },
            new() { Heading = "#D9B38C", Emphasis = "#EC9A7E", InlineCode = "#E0A88C", QuoteBar = "#8F6E52" }),
        new AiReplyStyle("highlighter", () => Localization.Loc.T("荧光笔"), () => Localization.Loc.T("重点铺淡黄底，像自己划过的书"), AiEmphasisMode.Highlight,
            new() { Heading = null, Emphasis = "#FFEE8C", InlineCode = "#8A5A00", QuoteBar = "#E6C84F" },
            new() { Heading = null, Emphasis = "#6A5A1C", InlineCode = "#E3C36A", QuoteBar = "#A68A2E" }),
        new AiReplyStyle("academic", () => Localization.Loc.T("学术"), () => Localization.Loc.T("墨蓝标题，琥珀色下划线，沉稳"), AiEmphasisMode.Underline,
            new() { Heading = "#1F3A68", Emphasis = "#C08A1E", InlineCode = "#1F5F8B", QuoteBar = "#8FA3C0" },
            new() { Heading = "#A5BDE8", Emphasis = "#E3B55E", InlineCode = "#8EC3E6", QuoteBar = "#5D7598" }),
        new AiReplyStyle("plain", () => Localization.Loc.T("素雅"), () => Localization.Loc.T("不用彩色，重点只加粗"), AiEmphasisMode.BoldOnly,
            new() { Heading = null, Emphasis = null, InlineCode = null, QuoteBar = "#C4C4C4" },
            new() { Heading = null, Emphasis = null, InlineCode = null, QuoteBar = "#5C5C5C" }),
    };

    private readonly Func<string> _name;
    private readonly Func<string> _description;

    public string Id { get; }
    public string Name => _name();
    public string Description => _description();
    public AiEmphasisMode Emphasis { get; }
    public AiReplyColors Light { get; }
    public AiReplyColors Dark { get; }

    private AiReplyStyle(string id, Func<string> name, Func<string> description, AiEmphasisMode emphasis, AiReplyColors light, AiReplyColors dark)
    {
        Id = id; _name = name; _description = description;
        Emphasis = emphasis; Light = light; Dark = dark;
    }

    /// <summary>一个预设对应的可编辑副本（切到自定义时填进去）。</summary>
    public AiReplyCustomStyle ToCustom() => new() { Light = Light.Clone(), Dark = Dark.Clone(), Emphasis = Emphasis };

    public static AiReplyStyle? FindPreset(string id) => Presets.FirstOrDefault(p => p.Id == id);

    /// <summary>样式发生变化（切换或自定义）时触发，让已打开的回复框即时重排。</summary>
    public static event Action? Changed;

    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>当前设置对应的强调方式与全部颜色。</summary>
    public static (AiEmphasisMode Emphasis, AiReplyColors Colors) Resolve(AiReplyStyleSettings settings, bool dark)
    {
        settings ??= new AiReplyStyleSettings();
        // The custom set is used only when "custom" is selected and a custom object exists.
        // Otherwise the preset ID is resolved.
        if (settings.Preset == AiReplyStyleSettings.CustomId && settings.Custom is { } custom)
        {
            AiReplyColors c = dark ? custom.Dark : custom.Light;
            // A null colour set for the chosen theme becomes an empty set, so every colour falls
            // back to the default instead of failing.
            return (custom.Emphasis, c ?? new AiReplyColors());
        }
        // An unknown or stale preset ID falls back to the first preset, so old settings always
        // resolve to a usable style.
        AiReplyStyle p = FindPreset(settings.Preset) ?? Presets[0];
        return (p.Emphasis, dark ? p.Dark : p.Light);
    }

    /// <summary>#RRGGBB 或 #AARRGGBB → 冻结的画刷；解不了的值返回 null（上层沿用默认颜色）。</summary>
    public static Brush? ToBrush(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try
        {
            // The brush is frozen so it can be shared across threads and rendered without change
            // tracking.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        catch { return null; }
    }

    /// <summary>
    /// Alpha is dropped: for example, #80FF0000 becomes #FF0000.
    /// </summary>
    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}
