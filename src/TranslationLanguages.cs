using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// Target languages for machine translation: normalized tags ("zh-Hans" …) with their display
/// names, the English name the LLM prompt uses, and the "translate to" setting resolved to a tag
/// (empty follows the UI language).
/// </summary>
public static class TranslationLanguages
{
    public static readonly (string Code, string Name, string PromptName)[] Languages =
    [
        ("zh-Hans", "简体中文", "Simplified Chinese"),
        ("zh-Hant", "繁體中文", "Traditional Chinese"),
        ("en", "English", "English"),
        ("ja", "日本語", "Japanese"),
        ("ko", "한국어", "Korean"),
        ("fr", "Français", "French"),
        ("de", "Deutsch", "German"),
        ("es", "Español", "Spanish"),
        ("ru", "Русский", "Russian"),
    ];

    public static IEnumerable<(string Code, string Name)> All => Languages.Select(l => (l.Code, l.Name));

    /// <summary>The language's English name for the prompt; an unknown tag is used as is.</summary>
    public static string PromptName(string code) =>
        Languages.FirstOrDefault(l => l.Code == code).PromptName ?? code;

    /// <summary>A known tag stays; anything else follows the UI language (Chinese UI → zh-Hans,
    /// otherwise English).</summary>
    public static string Resolve(string? setting)
    {
        if (!string.IsNullOrWhiteSpace(setting) && Languages.Any(l => l.Code == setting))
            return setting;
        return TranslationSource.Instance.IsChinese ? "zh-Hans" : "en";
    }
}
