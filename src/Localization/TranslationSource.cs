/*
 * Holds the current UI language and its key-to-translation table. Chinese uses an empty table and
 * other languages load theirs from a JSON file. Setting CurrentLanguage reloads the table and
 * raises one indexer change so every bound text refreshes. The indexer falls back to the key, so a
 * lookup always yields some text.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PdfAnnotator.Localization;

/// <summary>
/// 界面语言的单一来源。翻译文件放在输出目录的 Localization/ 下；
/// 没有英文词条的键退回原文，所以只翻一部分也安全。
/// </summary>
public sealed class TranslationSource : INotifyPropertyChanged
{
    public const string Chinese = "zh-CN";
    public const string English = "en-US";

    /// <summary>支持的界面语言（代码, 显示名）</summary>
    public static readonly (string Code, string Name)[] SupportedLanguages =
    [
        (Chinese, "简体中文"),
        (English, "English"),
    ];

    /// <summary>
    /// The single shared instance used by Loc, LocExtension and bindings.
    /// </summary>
    public static readonly TranslationSource Instance = new();

    private Dictionary<string, string> _strings = [];
    /// <summary>
    /// Starts as Chinese with an empty table, which is already consistent because Chinese needs no
    /// file.
    /// </summary>
    private string _currentLanguage = Chinese;

    private TranslationSource()
    {
    }

    /// <summary>
    /// 把设置（"auto" / 语言代码）解析成实际用的语言。
    /// 不是受支持的语言代码时按系统语言：中文系统 → 中文；其余按语言前缀匹配，找不到 → 英语。
    /// </summary>
    public static string Resolve(string? setting)
    {
        // An exact supported code wins; null, blank, "auto" or unknown codes fall through to the
        // system language.
        if (!string.IsNullOrWhiteSpace(setting) && SupportedLanguages.Any(l => l.Code == setting))
            return setting;
        string ui = CultureInfo.CurrentUICulture.Name;
        if (ui.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return Chinese;
        // Matches on the part before the dash: "en-GB" gives "en-US". For "fr-FR" nothing matches,
        // so FirstOrDefault yields a default tuple with a null Code and English is used.
        return SupportedLanguages.FirstOrDefault(l =>
                l.Code.Split('-')[0].Equals(ui.Split('-')[0], StringComparison.OrdinalIgnoreCase)).Code
            ?? English;
    }

    public string CurrentLanguage
    {
        get => _currentLanguage;
        set
        {
            // Setting the same language does nothing, so there is no reload and no refresh.
            if (_currentLanguage == value) return;
            _currentLanguage = value;
            Load(value);
            // 通知 "Item[]" → WPF 刷新所有绑定到索引器的文案
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    public bool IsChinese => _currentLanguage == Chinese;

    /// <summary>取译文；没有或为空时退回键本身（即中文原文）</summary>
    public string this[string key] =>
        _strings.TryGetValue(key, out var value) && value.Length > 0 ? value : key;

    private void Load(string language)
    {
        // Cleared first, so a missing or broken file leaves the source keys showing, not stale
        // text from the previous language.
        _strings = [];
        if (language == Chinese) return; // 中文就是键本身，用 zh-CN 以外的任何语言都走翻译表
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Localization", $"Strings.{language}.json");
            if (!File.Exists(path))
            {
                Logger.Log($"找不到语言文件: {path}");
                return;
            }
            // A JSON null deserializes to null, which becomes an empty table.
            _strings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception ex)
        {
            Logger.LogError($"加载语言文件失败: {language}", ex);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
