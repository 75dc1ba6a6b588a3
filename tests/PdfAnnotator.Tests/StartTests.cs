using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfAnnotator;

namespace PdfAnnotator.Tests;

/// The start: theme dictionaries, the one-window-per-PDF registry and the log.
public class StartTests
{
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    static string SrcDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "src", "Themes")))
                return Path.Combine(dir.FullName, "src");
        throw new DirectoryNotFoundException("src/Themes");
    }

    static HashSet<string> Keys(string file) =>
        XDocument.Load(file).Root!.Elements().Select(e => (string?)e.Attribute(X + "Key"))
            .Where(k => k != null).Select(k => k!).ToHashSet();

    /// Every key the built code and XAML look up by name (FindResource, SetResourceReference,
    /// {StaticResource}, icon names ...) less the keys a XAML file defines for itself.
    static SortedSet<string> KeysTheCodeNames(string src)
    {
        var call = new Regex(@"(?:FindResource|TryFindResource|SetResourceReference|DynamicResourceExtension|IconLookup|ToolbarIcon|\.Style|\.Bind|Token)\((?:[^()""]|\([^()]*\))*?""([A-Za-z][A-Za-z0-9_]*)""");
        var icon = new Regex(@"""([A-Z][A-Za-z0-9]*Icon)""");
        var xaml = new Regex(@"\{(?:StaticResource|DynamicResource)\s+([A-Za-z0-9_]+)\s*\}");
        var piece = new Regex(@"\.\d+\.");
        var needed = new SortedSet<string>();
        var local = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, file).Replace('\\', '/');
            if (rel.StartsWith("obj/") || rel.StartsWith("bin/") || rel.StartsWith("Themes/") || piece.IsMatch(Path.GetFileName(file))) continue;
            if (file.EndsWith(".cs"))
            {
                var text = File.ReadAllText(file);
                foreach (Match m in call.Matches(text)) needed.Add(m.Groups[1].Value);
                foreach (Match m in icon.Matches(text)) needed.Add(m.Groups[1].Value);
            }
            else if (file.EndsWith(".xaml"))
            {
                var text = File.ReadAllText(file);
                foreach (Match m in xaml.Matches(text)) needed.Add(m.Groups[1].Value);
                foreach (Match m in Regex.Matches(text, @"x:Key=""([^""]+)""")) local.Add(m.Groups[1].Value);
            }
        }
        needed.ExceptWith(local);
        return needed;
    }

    [Fact]
    public void ThemesHoldEveryKeyTheCodeNames_InLightAndDark_AndSkinsOnlyOverride()
    {
        var src = SrcDir();
        var light = Keys(Path.Combine(src, "Themes", "LightTheme.xaml"));
        var dark = Keys(Path.Combine(src, "Themes", "DarkTheme.xaml"));
        var needed = KeysTheCodeNames(src);
        Assert.True(needed.Count > 150, $"only {needed.Count} keys found in the code");
        Assert.Empty(needed.Where(k => !light.Contains(k)));
        Assert.Empty(needed.Where(k => !dark.Contains(k)));
        Assert.True(light.SetEquals(dark), "light and dark hold different keys: " +
            string.Join(", ", light.Except(dark).Concat(dark.Except(light))));

        // App.ApplyTheme loads Themes/Skins/{skin}.{Light|Dark}.xaml for every skin but "Claude".
        foreach (var skin in new[] { "Linear", "Notion", "Vercel", "Supabase" })
            foreach (var variant in new[] { "Light", "Dark" })
            {
                var keys = Keys(Path.Combine(src, "Themes", "Skins", $"{skin}.{variant}.xaml"));
                Assert.NotEmpty(keys);
                Assert.Empty(keys.Where(k => !light.Contains(k)));
            }

        // CardWindow takes its parts by name from the template of the theme's CardWindowStyle.
        var parts = Regex.Matches(File.ReadAllText(Path.Combine(src, "CardWindow.cs")), @"GetTemplateChild\(""(\w+)""\)")
            .Select(m => (string?)m.Groups[1].Value).ToHashSet();
        Assert.Equal(3, parts.Count);
        foreach (var theme in new[] { "LightTheme", "DarkTheme" })
        {
            var style = XDocument.Load(Path.Combine(src, "Themes", theme + ".xaml")).Root!.Elements()
                .Single(e => (string?)e.Attribute(X + "Key") == "CardWindowStyle");
            Assert.Subset(style.Descendants().Select(e => (string?)e.Attribute(X + "Name")).ToHashSet(), parts);
        }
    }

    [Fact]
    public void FileInstanceRegistry_HandsActivateNavigateAndMergeToTheWindowThatHasTheFile()
    {
        var path = Path.Combine(Path.GetTempPath(), $"start-{Guid.NewGuid():N}.pdf");
        int activated = 0;
        (int? page, string? find) navigated = default;
        IReadOnlyList<string>? merged = null;
        try
        {
            Assert.False(FileInstanceRegistry.TryActivateExisting(path));
            Assert.Equal(FileInstanceRegistry.MergeAnswer.NotOpen, FileInstanceRegistry.RequestMerge(path, new() { "a.pdf" }));

            FileInstanceRegistry.Register(path,
                () => Interlocked.Increment(ref activated),
                files => { merged = files; return Task.FromResult(FileInstanceRegistry.MergeAnswer.Applied); },
                (p, f) => navigated = (p, f));
            Thread.Sleep(200);

            // The same file named another way reaches the same window.
            var other = Path.Combine(Path.GetDirectoryName(path)!, ".", Path.GetFileName(path));
            Assert.True(FileInstanceRegistry.TryActivateExisting(other));
            Assert.Equal(1, activated);
            Assert.True(FileInstanceRegistry.TryActivateExisting(path, new OpenTarget(path, 7, "needle")));
            Assert.Equal((7, "needle"), navigated);
            Assert.Equal(FileInstanceRegistry.MergeAnswer.Applied,
                FileInstanceRegistry.RequestMerge(path, new() { "a.pdf", "b.pdf" }));
            Assert.Equal(new[] { "a.pdf", "b.pdf" }, merged);
            // Another file is not this window's.
            Assert.False(FileInstanceRegistry.TryActivateExisting(path + ".other.pdf"));
        }
        finally { FileInstanceRegistry.Unregister(); }
        Thread.Sleep(200);
        Assert.False(FileInstanceRegistry.TryActivateExisting(path));
        Assert.Equal(1, activated);
    }

    [Fact]
    public void Logger_WritesEachEntryToThisRunsFileInTheLogFolder()
    {
        var line = $"start-log-{Guid.NewGuid():N}";
        Logger.Log(line);
        Logger.Flush();
        var file = Logger.GetLogFilePath();
        Assert.NotNull(file);
        Assert.Equal(Path.Combine(AppPaths.DataDir, "Logs"), Path.GetDirectoryName(file));
        using var reader = new StreamReader(new FileStream(file!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains(line, reader.ReadToEnd());
    }
}
