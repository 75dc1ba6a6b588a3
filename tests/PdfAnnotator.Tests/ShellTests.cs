using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using PdfAnnotator;
using PdfAnnotator.Localization;
using PdfAnnotator.ScreenshotLine;
using PdfAnnotator.Settings;

namespace PdfAnnotator.Tests;

internal static class ShellTestLocalDir
{
    /// <summary>The screenshot line keeps its files under the local-data folder (LineStore.Root is fixed
    /// at first use); on Linux that folder follows XDG_DATA_HOME, so the tests get a folder of their own.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("orchid-local-").FullName);
}

/// <summary>The shell's plain logic: settings search, palette ranking, the shortcut table, the screenshot line's files.</summary>
public class ShellTests
{

    [Fact]
    public void Settings_search_finds_a_row_by_a_word_of_its_label_and_needs_every_word()
    {
        var rows = new[]
        {
            new SettingsEntry("appearance", "外观", "invert", "夜间模式页面反色", ""),
            new SettingsEntry("appearance", "外观", "scale", "界面缩放", "不影响页面大小"),
            new SettingsEntry("data", "数据与备份", "auto", "每天自动备份", ""),
        };
        List<string> Find(string query)
        {
            var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return rows.Where(e => SettingsEntry.Matches(words, e.PageTitle, e.Title, e.Description)).Select(e => e.RowId).ToList();
        }

        Assert.Equal(new[] { "invert" }, Find("反色"));
        // A word of the page title matches every row of that page; a second word narrows it down.
        Assert.Equal(new[] { "invert", "scale" }, Find("外观"));
        Assert.Equal(new[] { "scale" }, Find("外观  页面大小"));
        Assert.Empty(Find("反色 备份"));
        // A word may not match across two fields joined together.
        Assert.Empty(Find("外观夜间"));
    }

    [Fact]
    public void Settings_row_runs_its_setter_from_the_palette()
    {
        bool on = false;
        var row = new SettingsEntry("general", "通用", "log", "详细日志", "") { Set = () => on = !on };
        Assert.True(SettingsSearchPage.InvokeSet(row));
        Assert.True(on);
        Assert.False(SettingsSearchPage.InvokeSet(new SettingsEntry("general", "通用", "info", "版本", "")));
    }

    [Fact]
    public void Palette_ranks_an_exact_title_first_and_keeps_groups_together()
    {
        void Nothing() { }
        var commands = new List<PaletteCommand>
        {
            new("自动生成大纲", "工具", "", "outline generate", Nothing),
            new("导出 Markdown", "文件", "Ctrl+Shift+E", "export md 大纲", Nothing),
            new("搜索", "视图", "Ctrl+F", "find", Nothing),
            new("大纲", "视图", "", "outline bookmarks", Nothing),
        };

        var ranked = PaletteCommand.Rank(commands, new[] { "大纲" }, 80).Select(c => c.Title).ToList();
        Assert.Equal(new[] { "大纲", "自动生成大纲", "导出 Markdown" }, ranked);

        // Every token has to match somewhere: title, group, keywords or keys.
        Assert.Equal(new[] { "大纲" }, PaletteCommand.Rank(commands, new[] { "outline", "bookmarks" }, 80).Select(c => c.Title));
        Assert.Equal(new[] { "搜索" }, PaletteCommand.Rank(commands, new[] { "ctrl+f" }, 80).Select(c => c.Title));
        Assert.Single(PaletteCommand.Rank(commands, new[] { "大纲" }, 1));
    }

    [Fact]
    public void Every_help_topic_ships_a_page_with_its_title()
    {
        foreach (var topic in PdfAnnotator.Help.HelpTopics.All)
        {
            Assert.NotEqual("", PdfAnnotator.Help.HelpTopics.Read(topic.Id));
            // The title comes from the page's "# " first line; a missing page falls back to the id.
            Assert.NotEqual(topic.Id, PdfAnnotator.Help.HelpTopics.Title(topic.Id));
        }
        Assert.Equal("快捷键", PdfAnnotator.Help.HelpTopics.Title("shortcuts"));
    }

    [Fact]
    public void Image_to_pdf_page_size_chosen_in_settings_sizes_the_pages()
    {
        // The general page's row writes ImagePdfSize.Mode; the screenshot line, Explorer's convert and
        // image merge read it back through PageSize (other processes, hence the file).
        try
        {
            ImagePdfSize.Mode = "a4";
            Assert.Equal("a4", ImagePdfSize.Mode);
            var (w, h) = ImagePdfSize.PageSize(1000, 2000);
            Assert.Equal(595.28, w, 2);
            Assert.Equal(1190.56, h, 2);

            ImagePdfSize.Mode = "nonsense";
            Assert.Equal("image", ImagePdfSize.Mode);
            Assert.Equal((750.0, 1500.0), ImagePdfSize.PageSize(1000, 2000));
        }
        finally { ImagePdfSize.Mode = "image"; }
    }

    private static string Image(string name)
    {
        Directory.CreateDirectory(LineStore.Folder);
        var path = Path.Combine(LineStore.Folder, name);
        File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        return path;
    }

    [Fact]
    public void Screenshot_line_store_is_saved_and_read_back()
    {
        LineStore.Load();
        var a = Image("a.png");
        var b = Image("b.png");
        var gone = Image("gone.png");
        var hungA = new DateTime(2026, 1, 2, 3, 4, 5);
        LineStore.Items = new List<string> { a, b, gone };
        LineStore.HungAt[a] = hungA;
        LineStore.HungAt[b] = DateTime.Now;
        LineStore.Pos[b] = 42.5;
        LineStore.Save();
        File.Delete(gone);

        LineStore.Load();
        Assert.Equal(new[] { a, b }, LineStore.Items);
        Assert.Equal(hungA, LineStore.HungAt[a]);
        Assert.Equal(42.5, LineStore.Pos[b]);
        Assert.False(LineStore.Pos.ContainsKey(a));
        Assert.True(LineStore.IsOurs(a));
        // "Recent" shows the last 24 hours only.
        Assert.Equal(new[] { b }, LineStore.Visible(recentOnly: true));

        // The older file shape, a bare list of paths, still loads (a path listed twice counts once).
        File.WriteAllText(Path.Combine(LineStore.Root, "line.json"), JsonSerializer.Serialize(new[] { b, b.ToUpperInvariant(), a }));
        LineStore.Load();
        Assert.Equal(new[] { b, a }, LineStore.Items);
        Assert.Equal(File.GetLastWriteTime(a), LineStore.HungAt[a]);
        Assert.Empty(LineStore.Pos);
    }

    [Fact]
    public void Screenshot_line_settings_are_saved_and_read_back()
    {
        var file = Path.Combine(LineStore.Root, "settings.json");
        if (File.Exists(file)) File.Delete(file);
        // With no app settings file yet this is a new install: the line starts off, and that is written.
        var fresh = LineSettings.Load();
        Assert.False(fresh.Enabled);
        Assert.True(File.Exists(file));

        fresh.Enabled = true;
        fresh.RopeStyle = "Washi";
        fresh.CaptureHotKey = "Ctrl+Shift+A";
        fresh.HangCopied = true;
        fresh.Save();
        var back = LineSettings.Load();
        Assert.True(back.Enabled);
        Assert.Equal(("Washi", "Ctrl+Shift+A", true), (back.RopeStyle, back.CaptureHotKey, back.HangCopied));

        // A file from before the take-over default changed gets HangCopied switched off once, and keeps it.
        File.WriteAllText(file, "{\"Enabled\":true,\"HangCopied\":true}");
        Assert.False(LineSettings.Load().HangCopied);
        Assert.Contains("\"TakeoverOffMigrated\":true", File.ReadAllText(file));
        var later = LineSettings.Load();
        later.HangCopied = true;
        later.Save();
        Assert.True(LineSettings.Load().HangCopied);
    }

    [Fact]
    public void Shortcut_table_lists_every_key_and_splits_combos_into_caps()
    {
        var all = Shortcuts.All();
        Assert.Contains(all, e => e.Keys == "Ctrl+K");
        Assert.Contains(all, e => e.Keys == "?");
        Assert.All(all, e => Assert.False(string.IsNullOrWhiteSpace(e.Group + e.Action + e.Keys) || e.Keys.Length == 0));
        // Groups keep the order they first appear in, as the sheet draws them.
        Assert.Equal(all.Select(e => e.Group).Distinct(), new[] { "文件", "阅读", "编辑", "AI 与帮助" });

        var split = typeof(Shortcuts).GetMethod("SplitCombo", BindingFlags.NonPublic | BindingFlags.Static)!;
        string[] Caps(string combo) => ((IEnumerable<string>)split.Invoke(null, new object[] { combo })!).Select(k => k == "\x01" ? "|" : k).ToArray();
        Assert.Equal(new[] { "Ctrl", "|", "+" }, Caps("Ctrl++"));
        Assert.Equal(new[] { "Ctrl", "|", "-" }, Caps("Ctrl+-"));
        Assert.Equal(new[] { "Ctrl", "|", "Shift", "|", "R" }, Caps("Ctrl+Shift+R"));
        Assert.Equal(new[] { "?" }, Caps("?"));
        Assert.Equal(new[] { "Ctrl", "|", "+" }, Caps("Ctrl+"));
    }

    [Fact]
    public void Interface_language_follows_the_setting_then_the_system_and_loads_the_english_strings()
    {
        var ui = CultureInfo.CurrentUICulture;
        try
        {
            Assert.Equal(TranslationSource.English, TranslationSource.Resolve("en-US"));
            CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
            Assert.Equal(TranslationSource.Chinese, TranslationSource.Resolve("auto"));
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Equal(TranslationSource.English, TranslationSource.Resolve(""));

            TranslationSource.Instance.CurrentLanguage = TranslationSource.English;
            Assert.Equal("Open", Loc.T("打开"));
            TranslationSource.Instance.CurrentLanguage = TranslationSource.Chinese;
            Assert.Equal("打开", Loc.T("打开"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = ui;
            TranslationSource.Instance.CurrentLanguage = TranslationSource.Chinese;
        }
    }

    [Fact]
    public void Every_string_the_built_code_localizes_has_its_english_text_and_every_help_topic_its_english_page()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "src", "Localization"))) dir = dir.Parent;
        var src = Path.Combine(dir.FullName, "src");
        // The built files as the csproj picks them: a piece file (*.N.*) only when PIECES-IN lists it, none on the OUT-LIST.
        var csproj = File.ReadAllText(Path.Combine(src, "PdfAnnotator.csproj"));
        string[] Listed(string mark, string attr) =>
            Regex.Matches(csproj.Split(mark)[1].Split("</ItemGroup>")[0], attr + @"=""([^""]+)""").Select(m => m.Groups[1].Value).ToArray();
        var (piecesIn, outList) = (Listed("PIECES-IN", "Include"), Listed("OUT-LIST", "Remove"));
        var pieceMarks = Regex.Matches(csproj, @"\*\*/\*(\.\d+\.)\*").Select(m => m.Groups[1].Value).ToArray();

        // A key is a literal, literals joined by +, or either literal branch of a ?: — the first argument of Loc.T / Loc.F
        // (bare T / F under `using static ...Loc`), the second of Loc.Has / Loc.LastIndexOf; in XAML {l:Loc key} and loc:Loc.Text="key".
        const string lit = @"@""(?:[^""]|"""")*""|""(?:[^""\\\r\n]|\\.)*""";
        const string lits = $@"(?:{lit})(?:\s*\+\s*(?:{lit}))*";
        string Key(string s) => string.Concat(Regex.Matches(s, lit).Select(m =>
            m.Value[0] == '@' ? m.Value[2..^1].Replace("\"\"", "\"") : Regex.Unescape(m.Value[1..^1])));
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories).Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml")))
        {
            var rel = Path.GetRelativePath(src, file).Replace('\\', '/');
            if (rel.StartsWith("bin/") || rel.StartsWith("obj/") || outList.Contains(rel)
                || pieceMarks.Any(Path.GetFileName(rel).Contains) && !piecesIn.Contains(rel)) continue;
            var text = File.ReadAllText(file);
            if (rel.EndsWith(".xaml"))
                keys.UnionWith(Regex.Matches(text, @"\{\w+:Loc\s+([^}]*)\}|\w+:Loc\.(?:Text|Content|ToolTip)=""([^""]*)""")
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value.Trim() : m.Groups[2].Value));
            else
            {
                // Members under #if REPEAT are not built; a whole-line comment is no call.
                text = Regex.Replace(text, @"#if REPEAT\b.*?#endif|^\s*//[^\n]*", "", RegexOptions.Singleline | RegexOptions.Multiline);
                var call = text.Contains("using static PdfAnnotator.Localization.Loc;") ? @"(?:\bLoc\.|(?<![\w.]))" : @"\bLoc\.";
                foreach (Match m in Regex.Matches(text, call + $@"(?:[TF]\(|(?:Has|LastIndexOf)\([^,""()]*,)(?:(?:{lit}|[^""?(),])*\?)?\s*({lits})\s*(?::\s*({lits})\s*)?[,)]"))
                    keys.UnionWith(m.Groups.Values.Skip(1).Where(g => g.Success).Select(g => Key(g.Value)));
            }
        }
        Assert.True(keys.Count > 1000, $"only {keys.Count} keys found");

        var en = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(src, "Localization", "Strings.en-US.json")))!;
        string Holes(string s) => string.Join(" ", Regex.Matches(s, @"\{\d+[^}]*\}").Select(m => m.Value).Order());
        Assert.Empty(keys.Where(k => !en.TryGetValue(k, out var e) || e.Length == 0 || Holes(e) != Holes(k)));
        Assert.Empty(PdfAnnotator.Help.HelpTopics.All.Select(t => t.Id).Where(id => !File.Exists(Path.Combine(src, "Help", "en-US", id + ".md"))));
    }
}
