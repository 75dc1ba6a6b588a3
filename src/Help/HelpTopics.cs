/*
 * Keeps the ordered list of help topics and loads each topic's markdown from the Help folder next
 * to the executable. Loading uses the current UI language and falls back to zh-CN. Read caches the
 * text for each language and topic pair, so later calls skip the disk, including the ones Title
 * makes. The cache is never cleared, so text stays as first read for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PdfAnnotator.Help;

/// <summary>
/// 帮助主题表。顺序即目录顺序；增删改时同步 Help/zh-CN/*.md，Title 由正文首行 <c># </c> 取出。
/// </summary>
public static class HelpTopics
{
    public sealed record Topic(string Id, string Group);

    public static readonly Topic[] All =
    [
        new("guide", "start"),
        new("shortcuts", "start"),
        new("install-update", "start"),
        new("reading", "read"),
        new("select-annotate", "read"),
        new("tools", "read"),
        new("thoughts", "read"),
        new("ocr", "read"),
        new("translate", "read"),
        new("export", "read"),
        new("pages", "read"),
        new("ai-setup", "ai"),
        new("ask-ai", "ai"),
        new("companion", "ai"),
        new("mindmap", "ai"),
        new("settings", "manage"),
        new("backup", "manage"),
        new("account", "manage"),
        new("explorer", "manage"),
    ];

    /// <summary>
    /// Any group other than start, read or ai gets the manage label, including a misspelled group.
    /// </summary>
    public static string GroupName(string group) => group switch
    {
        "start" => Localization.Loc.T("开始"),
        "read"  => Localization.Loc.T("阅读与标记"),
        "ai"    => Localization.Loc.T("AI"),
        _       => Localization.Loc.T("管理"),
    };

    private static readonly Dictionary<string, string> _cache = new();

    /// <summary>
    /// 当前界面语言的正文；没有译文回退 zh-CN，两份都读不到则为空串。
    /// </summary>
    public static string Read(string id)
    {
        var lang = Localization.TranslationSource.Instance.CurrentLanguage;
        var key = lang + "/" + id;
        // An empty result is cached too, so a file that was missing on the first read stays unseen
        // for the rest of the process.
        if (_cache.TryGetValue(key, out var cached)) return cached;

        var text = "";
        // When the current language is already zh-CN, the same path is simply tried twice.
        foreach (var l in new[] { lang, "zh-CN" })
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Help", l, id + ".md");
            if (!File.Exists(path)) continue;
            try { text = File.ReadAllText(path); break; }
            catch (System.Exception ex) { Logger.Log($"[帮助] 读取 {path} 失败: {ex.Message}"); }
        }
        _cache[key] = text;
        return text;
    }

    /// <summary>从正文首行抠标题，避免目录和正文双份维护。</summary>
    public static string Title(string id)
    {
        // For example, "# Reading\r\n..." gives "# Reading" after Trim, which becomes "Reading". A
        // first line without "# " makes the title fall back to the id.
        var first = Read(id).Split('\n').FirstOrDefault()?.Trim() ?? "";
        return first.StartsWith("# ") ? first[2..].Trim() : id;
    }
}
