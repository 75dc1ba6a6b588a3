using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 主题（皮肤）与强调色目录：设置页的主题卡片和色板、强调色解析（按背景保证对比度）都从这里取。
/// 主题的配色本身在 Themes/ 的资源字典里；「Claude」只有基础主题，其余皮肤叠一层只写它改的键。
/// </summary>
public static class ThemeCatalog
{
    public sealed record ThemeInfo(string Id, string Name, string DefaultAccent);

    public sealed record AccentInfo(string Id, string Name, Color Light, Color Dark);

    /// <summary>与 App.Skins 同序。</summary>
    public static IReadOnlyList<ThemeInfo> Themes { get; } = new ThemeInfo[]
    {
        new("Claude", "暖纸", "terracotta"),
        new("Linear", "靛蓝", "indigo"),
        new("Notion", "素白", "blue"),
        new("Vercel", "黑白", "graphite"),
        new("Supabase", "青绿", "green"),
    };

    /// <summary>Built on first use, so reading settings (Normalize) needs no WPF colour types.</summary>
    public static IReadOnlyList<AccentInfo> Accents => AccentPresets.All;

    private static class AccentPresets
    {
        public static readonly AccentInfo[] All =
        {
            new("terracotta", "陶土", Color.FromRgb(0xC9, 0x64, 0x42), Color.FromRgb(0xD9, 0x77, 0x57)),
            new("indigo", "靛蓝", Color.FromRgb(0x5E, 0x6A, 0xD2), Color.FromRgb(0x7C, 0x86, 0xE8)),
            new("blue", "湖蓝", Color.FromRgb(0x23, 0x83, 0xE2), Color.FromRgb(0x52, 0x9C, 0xCA)),
            new("green", "青绿", Color.FromRgb(0x24, 0x93, 0x61), Color.FromRgb(0x3E, 0xCF, 0x8E)),
            new("violet", "紫罗兰", Color.FromRgb(0x8B, 0x5C, 0xF6), Color.FromRgb(0xA7, 0x8B, 0xFA)),
            new("rose", "玫红", Color.FromRgb(0xE1, 0x1D, 0x48), Color.FromRgb(0xFB, 0x71, 0x85)),
            new("amber", "琥珀", Color.FromRgb(0xB4, 0x53, 0x09), Color.FromRgb(0xF5, 0x9E, 0x0B)),
            new("graphite", "石墨", Color.FromRgb(0x1F, 0x1F, 0x1F), Color.FromRgb(0xED, 0xED, 0xED)),
        };
    }

    public static ThemeInfo Info(string theme) => Themes.FirstOrDefault(t => t.Id == theme) ?? Themes[0];

    public static string DisplayName(string theme) => Loc.T(Info(theme).Name);

    /// <summary>不认识的皮肤名（旧设置、手改的 JSON）回到默认主题。</summary>
    public static string Normalize(string? theme) => Themes.Any(t => t.Id == theme) ? theme! : Themes[0].Id;

    /// <summary>预设强调色的 id，或 #RRGGBB 自定义色。</summary>
    public static bool IsValidAccent(string? accent) =>
        accent != null && (Accents.Any(a => a.Id == accent) || TryParseHex(accent, out _));

    /// <summary>这个主题当前用的强调色：设置里为它记下的，否则主题自带的。</summary>
    public static string AccentOf(string theme)
    {
        var accents = SettingsManager.Instance.ThemeAccents;
        return accents != null && accents.TryGetValue(theme, out var accent) && IsValidAccent(accent)
            ? accent
            : Info(theme).DefaultAccent;
    }

    public static bool TryParseHex(string? text, out Color color)
    {
        color = default;
        if (text is not { Length: 7 } || text[0] != '#'
            || !int.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return false;
        color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }

    public static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>强调色的原色（不做对比度调整）。</summary>
    public static Color RawAccent(string accent, bool dark)
    {
        if (TryParseHex(accent, out var custom)) return custom;
        var preset = Accents.FirstOrDefault(a => a.Id == accent) ?? Accents[0];
        return dark ? preset.Dark : preset.Light;
    }

    /// <summary>
    /// 强调色落到这些背景上：必要时向白（暗色）或向黑（亮色）推，直到对每个背景的对比度都够 3:1。
    /// 返回（强调色，强调色上的文字色）。
    /// </summary>
    public static (Color, Color) Resolve(string accent, bool dark, IReadOnlyList<Color> backgrounds)
    {
        var color = RawAccent(accent, dark);
        var toward = dark ? Colors.White : Colors.Black;
        for (int k = 1; k <= 10 && backgrounds.Count > 0 && backgrounds.Min(b => Contrast(color, b)) < 3.0; k++)
            color = Mix(RawAccent(accent, dark), toward, k * 0.08);
        var onAccent = Contrast(color, Colors.White) >= Contrast(color, Colors.Black) ? Colors.White : Colors.Black;
        return (color, onAccent);
    }

    /// <summary>WCAG 对比度（1–21）。</summary>
    public static double Contrast(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// 某主题某明暗下的一个配色键（皮肤字典里有就用它的，否则基础主题的）；键不存在时为透明。
    /// 设置页的主题卡片用它画各自的缩略图。
    /// </summary>
    public static Color PaletteColor(string theme, bool dark, string key)
    {
        string variant = dark ? "Dark" : "Light";
        foreach (var file in new[] { $"Themes/Skins/{Normalize(theme)}.{variant}.xaml", $"Themes/{variant}Theme.xaml" })
        {
            if (file.Contains("/Claude.")) continue;
            var dictionary = PaletteCache.Palettes.TryGetValue(file, out var cached) ? cached
                : PaletteCache.Palettes[file] = new ResourceDictionary { Source = new Uri("pack://application:,,,/" + typeof(ThemeCatalog).Assembly.GetName().Name + ";component/" + file, UriKind.Absolute) };
            switch (dictionary[key])
            {
                case SolidColorBrush brush: return brush.Color;
                case Color color: return color;
            }
        }
        return Colors.Transparent;
    }

    private static class PaletteCache
    {
        public static readonly Dictionary<string, ResourceDictionary> Palettes = new();
    }

    private static double Luminance(Color c)
    {
        static double Channel(byte v)
        {
            double s = v / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    private static Color Mix(Color from, Color to, double t) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * t),
        (byte)Math.Round(from.G + (to.G - from.G) * t),
        (byte)Math.Round(from.B + (to.B - from.B) * t));
}
