/*
 * Holds the fixed hex colour strings the annotator offers and builds a preset list from them for
 * each tool, and turns old named colours into those hex values. Each list method builds a new List
 * on every call, so a caller can change its copy without affecting the constants or any other
 * caller.
 */
using System.Collections.Generic;

namespace PdfAnnotator.Annotations
{
    /// <summary>
    /// 批注器的统一色板：
    ///   Ink/Vermilion/Indigo/Pine      钢笔：墨迹、朱批、藏青、松绿
    ///   Lemon/Mint/Sakura/Sky          荧光笔：四种常用标记色
    ///   Vermilion/Ink/Indigo/Pine      矩形框
    ///
    /// 颜色以 hex 字符串表示，而不是 Brush 对象。
    /// </summary>
    public static class AnnotationPalette
    {
        public const string Ink = "#FF1F1F1F";
        public const string Vermilion = "#FFC8463A";
        public const string Indigo = "#FF2E5AA8";
        public const string Pine = "#FF2F7A57";
        public const string Lemon = "#FFFFE066";
        public const string Mint = "#FFA6E6BF";
        public const string Sakura = "#FFFFB8CC";
        public const string Sky = "#FFA9D6FF";

        public static List<string> PenColors() =>
            new List<string> { Ink, Vermilion, Indigo, Pine };

        public static List<string> HighlighterColors() =>
            new List<string> { Lemon, Mint, Sakura, Sky };

        /// <summary>
        /// 换成柠檬荧光之前荧光笔工具的色板（老默认 #FFC2410C 排第一），
        /// 只用来认出从没改过的旧"最近使用色"。
        /// </summary>
        public static List<string> LegacyHighlighterToolColors() =>
            new List<string> { "#FFC2410C", Mint, Sakura, Sky };

        public static List<string> RectColors() =>
            new List<string> { Vermilion, Ink, Indigo, Pine };

        /// <summary>
        /// 把旧的颜色名字（Black、Red、Orange 等）换算成色板里的 hex；
        /// 其他值原样返回。
        /// </summary>
        public static string Migrate(string color) => color switch
        {
            "Black" => Ink,
            "Red" => Vermilion,
            "Blue" => Indigo,
            "Green" => Pine,
            "Yellow" => Lemon,
            "Lime" => Mint,
            "HotPink" => Sakura,
            "Orange" => Sky,
            _ => color
        };

        /// <summary>
        /// Sends each entry through the single-value Migrate, then drops repeats while keeping the
        /// order in which values first appear. For example, ["Red", "#FFC8463A", "Blue"] becomes
        /// [Vermilion, Indigo], because "Red" and Vermilion's hex collapse into one entry. A null
        /// list gives an empty list.
        /// </summary>
        public static List<string> Migrate(List<string> colors)
        {
            var result = new List<string>();
            foreach (var c in colors ?? new List<string>())
            {
                var migrated = Migrate(c);
                if (!result.Contains(migrated)) result.Add(migrated);
            }
            return result;
        }
    }
}
