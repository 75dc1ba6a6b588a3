/*
 * Describes the Windows system fonts that a text box may use. Each entry has a display name, a
 * family name used for matching, and font file names under the system Fonts folder. The static
 * list is filtered once, keeping the fonts whose regular file exists on disk. Find matches that
 * filtered list by family, ignoring case, and Default falls back to the first available font or
 * else the first listed one. FileFor picks a bold or italic variant file and falls back to the
 * regular file when the variant is missing.
 */
namespace PdfAnnotator.Annotations;

/// <summary>一种可用于文本框的 Windows 字体。</summary>
public sealed class TextBoxFont
{
    /// <summary>下拉里显示的中文名。</summary>
    public string Name { get; init; } = "";

    /// <summary>和 PDF 正文读取出来的字体名同名时优先用它，改完后看起来最贴近原文。英文体填英文字体名。</summary>
    public string Family { get; init; } = "";

    /// <summary>在 %WINDIR%\Fonts 下的文件名。</summary>
    public string File { get; init; } = "";

    /// <summary>粗体对应的文件名。Times/Arial/Courier 这类英文体另有粗体、斜体、粗斜体文件；
    /// 中文体通常没有。</summary>
    public string? BoldFile { get; init; }
    public string? ItalicFile { get; init; }
    public string? BoldItalicFile { get; init; }

    /// <summary>是否属于西文字体族。</summary>
    public bool Latin { get; init; }

    /// <summary>按粗斜体要求取文件，缺什么退什么。</summary>
    public string FileFor(bool bold, bool italic)
    {
        // When both bold and italic are asked for and no bold-italic file is listed, the bold file
        // is tried instead; for example, Microsoft YaHei with bold and italic yields msyhbd.ttc.
        // Italic alone never falls back to bold, and plain text skips straight to File.
        string? f = bold && italic ? BoldItalicFile ?? BoldFile
            : bold ? BoldFile
            : italic ? ItalicFile
            : null;
        // A variant that is listed but not on disk also falls back to File, so the result is the
        // regular file whenever the variant is absent; the regular file itself is not checked
        // here.
        return f is not null && System.IO.File.Exists(System.IO.Path.Combine(FontsDir, f))
            ? f
            : File;
    }

    public bool HasBold => BoldFile is not null && System.IO.File.Exists(System.IO.Path.Combine(FontsDir, BoldFile));
    public bool HasItalic => ItalicFile is not null && System.IO.File.Exists(System.IO.Path.Combine(FontsDir, ItalicFile));

    /// <summary>字体文件所在目录。</summary>
    public static string FontsDir =>
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    // 可选字体 —— 全部是 Windows 自带的，覆盖正文里最常见的字体种类。
    // 不带任何嵌入字体文件，只靠相对路径引用系统字体，整个改动文件不会变大。
    public static readonly TextBoxFont[] All =
    [
        // Name 用 Loc.T 标记 —— 它只套字体*名称*，不碰 File 这类机器可读的系统文件名
        new() { Name = Localization.Loc.T("微软雅黑"), Family = "Microsoft YaHei", File = "msyh.ttc", BoldFile = "msyhbd.ttc" },
        new() { Name = Localization.Loc.T("宋体"), Family = "SimSun", File = "simsun.ttc" },
        new() { Name = Localization.Loc.T("黑体"), Family = "SimHei", File = "simhei.ttf" },
        new() { Name = Localization.Loc.T("楷体"), Family = "KaiTi", File = "simkai.ttf" },
        new() { Name = Localization.Loc.T("仿宋"), Family = "FangSong", File = "simfang.ttf" },
        new() { Name = Localization.Loc.T("等线"), Family = "DengXian", File = "Deng.ttf", BoldFile = "Dengb.ttf" },
        new() { Name = "Times New Roman", Family = "Times New Roman", File = "times.ttf", BoldFile = "timesbd.ttf", ItalicFile = "timesi.ttf", BoldItalicFile = "timesbi.ttf", Latin = true },
        new() { Name = "Arial", Family = "Arial", File = "arial.ttf", BoldFile = "arialbd.ttf", ItalicFile = "ariali.ttf", BoldItalicFile = "arialbi.ttf", Latin = true },
        new() { Name = "Courier New", Family = "Courier New", File = "cour.ttf", BoldFile = "courbd.ttf", ItalicFile = "couri.ttf", BoldItalicFile = "courbi.ttf", Latin = true },
    ];

    /// <summary>实际存在于这台电脑上的字体。Windows 各版本自带的差别很大
    /// （有的有「等线 Light」，有的只有「微软雅黑」），不能写死列表，缺什么就从下拉里拿掉。</summary>
    private static IReadOnlyList<TextBoxFont>? _available;
    /// <summary>
    /// Computed on first access and cached for the life of the process, so a font installed later
    /// is not seen until restart. Only each font's regular File decides whether it is kept, not its
    /// bold or italic files.
    /// </summary>
    public static IReadOnlyList<TextBoxFont> Available =>
        _available ??= All.Where(f => System.IO.File.Exists(System.IO.Path.Combine(FontsDir, f.File))).ToList();

    /// <summary>按 PDF 字体家族名找一个用于编辑的字体。</summary>
    public static TextBoxFont? Find(string family) =>
        Available.FirstOrDefault(f => string.Equals(f.Family, family, StringComparison.OrdinalIgnoreCase));

    /// <summary>兜底用 —— 当前这台电脑上的第一种字体。</summary>
    public static TextBoxFont Default => Available.FirstOrDefault() ?? All[0];
}
