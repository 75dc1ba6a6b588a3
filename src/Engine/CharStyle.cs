namespace PdfAnnotator.Engine;

/// <summary>
/// 一个字的外观。记录相等 = 外观相同（装饰 run 按此合并）。
/// FontSize 与 Rise 为页面坐标；上下标（Script ≠ 0）存的是缩小后的字号。
/// </summary>
public sealed record CharStyle
{
    public string Family { get; init; } = "";
    /// <summary>页面里原有字体的资源名（能用原字体重画时），否则为 null。</summary>
    public string? PdfFont { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public double FontSize { get; init; }
    /// <summary>0xRRGGBB。</summary>
    public uint Color { get; init; }
    /// <summary>原样照抄的填色操作符（如 "/Cs1 cs 0.2 sc"）；null 时按 Color 写 rg。</summary>
    public string? ColorOp { get; init; }
    /// <summary>0 正常，1 上标，-1 下标。</summary>
    public int Script { get; init; }
    /// <summary>字距（Tc，页面坐标）。</summary>
    public double CharSpacing { get; init; }
    /// <summary>基线偏移（Ts）。</summary>
    public double Rise { get; init; }
    /// <summary>水平缩放（Tz/100）。</summary>
    public double Scale { get; init; } = 1;
    public bool Underline { get; init; }
    public bool Strike { get; init; }
}
