/*
 * Gives code access to the shared TranslationSource: plain key lookup, formatting in the current
 * UI culture, and matching text that may hold either the Chinese source string or its translation.
 */
using System.Globalization;

namespace PdfAnnotator.Localization;

/// <summary>代码里取翻译文案的地方；XAML 里用 {loc:Loc Key}，不经过这里</summary>
public static partial class Loc
{
    /// <summary>
    /// Recomputed on every read, so formatting follows a language switch immediately.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(TranslationSource.Instance.CurrentLanguage);

    public static string T(string key) => TranslationSource.Instance[key];

    /// <summary>s 里含中文原文或它的译文都算命中</summary>
    public static bool Has(string? s, string zh) =>
        s != null && (s.Contains(zh, StringComparison.Ordinal) || s.Contains(T(zh), StringComparison.Ordinal));

    /// <summary>
    /// 最靠后那处 zh 或其译文的下标与长度；找不到返回 (-1, 0)。
    /// </summary>
    public static (int Index, int Length) LastIndexOf(string s, string zh)
    {
        int k = s.LastIndexOf(zh, StringComparison.Ordinal);
        string t = T(zh);
        // When the translation equals the source, as in Chinese or with a missing entry, the
        // second search is skipped.
        int kt = t == zh ? -1 : s.LastIndexOf(t, StringComparison.Ordinal);
        // The later match wins: with zh at index 2 and its translation at 9, this returns (9,
        // translation length); on a tie the source string wins.
        return kt > k ? (kt, t.Length)
             : k >= 0 ? (k, zh.Length)
             : (-1, 0);
    }

    /// <summary>按当前 UI 语言书写的格式化字符串</summary>
    public static string F(string key, params object[] args)
    {
        string format = TranslationSource.Instance[key];
        try
        {
            return string.Format(Culture, format, args);
        }
        catch (FormatException)
        {
            // 译文残缺或占位符对不上时退回原串
            return string.Format(Culture, key, args);
        }
    }
}
