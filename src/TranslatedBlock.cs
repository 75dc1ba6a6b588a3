namespace PdfAnnotator;

[Flags]
public enum TextBlockStyle
{
    None = 0,
    Bold = 1,
    Centered = 2,
}

/// <summary>
/// One translated text block of a page, in page points: where the source text stands, the source
/// and the translation, the sampled background and text colours (0xAARRGGBB), the source line
/// height, the free space below it, and for a multi-region paragraph its regions [x, y, w, h].
/// Stored as JSON in the translation cache.
/// </summary>
public class TranslatedBlock
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public uint Bg { get; set; }
    public bool DarkText { get; set; }
    public double LineH { get; set; }
    public double FreeBelow { get; set; }
    public uint TextColor { get; set; }
    public bool Bold { get; set; }
    public bool Centered { get; set; }
    public List<double[]>? Shape { get; set; }
}
