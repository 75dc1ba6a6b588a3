/*
 * Exercises two groups of behaviour against real files. CoreTests builds small PDFs with PDFsharp
 * in a temporary folder for each test instance. It stamps and strips the watermark, and drives the
 * content-stream editor on raw operator bytes. SettingsTests works on the shared data folder and
 * on process-wide singletons: it saves and reloads settings, creates, lists and stages a local
 * backup, and checks theme switching and the sun-based automatic theme. xUnit makes a new
 * CoreTests instance per test, so each test gets its own folder, which Dispose deletes
 * recursively.
 */
using System.Text;
using PdfAnnotator;
using PdfAnnotator.Engine;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator.Tests;

/// <summary>The free-version watermark and the content-stream editor on PDFs the test makes.</summary>
public class CoreTests : IDisposable
{
    /// <summary>
    /// A fresh folder per instance, so file names such as doc2.pdf never collide between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("orchid-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Each page gets one filled rectangle through AppendContent. Later checks look for its "re f"
    /// operator to prove the watermark edits leave the page's own drawing in place. The file name
    /// carries the page count, so two calls with the same count write the same file.
    /// </summary>
    private string MakePdf(int pages)
    {
        var path = Path.Combine(_dir, $"doc{pages}.pdf");
        using var doc = new PdfDocument();
        for (int i = 0; i < pages; i++)
        {
            var page = doc.AddPage();
            PdfSharpUtil.AppendContent(page, "0 0 1 rg 10 10 50 50 re f");
        }
        doc.Save(path);
        return path;
    }

    private static string PageContent(string path, int index)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // Latin1 maps each byte to one char, so the content bytes turn into a string for substring
        // checks. A page whose content reads as null becomes an empty string.
        return Encoding.Latin1.GetString(PdfSharpUtil.ReadPageContent(doc.Pages[index]) ?? Array.Empty<byte>());
    }

    [Fact]
    public void Watermark_is_stamped_once_per_page_and_removed_again()
    {
        var path = MakePdf(2);
        // Applying the stamp twice must not add a second one: the regex below finds exactly one ")
        // Tj" per page. The parentheses in the text come back escaped as \( and \), as PDF literal
        // strings need.
        FreeWatermark.Apply(path, "Made with (Orchid)");
        FreeWatermark.Apply(path, "Made with (Orchid)");

        for (int i = 0; i < 2; i++)
        {
            var content = PageContent(path, i);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(content, @"\) Tj"));
            Assert.Contains(@"(Made with \(Orchid\)) Tj", content);
            Assert.Contains("10 10 50 50 re f", content);
        }

        // Remove returns how many pages it stripped. That is 2 the first time and 0 once no stamp
        // is left, and the rectangle survives both calls.
        Assert.Equal(2, FreeWatermark.Remove(path));
        Assert.DoesNotContain("Tj", PageContent(path, 0));
        Assert.Contains("10 10 50 50 re f", PageContent(path, 0));
        Assert.Equal(0, FreeWatermark.Remove(path));
    }

    [Fact]
    public void Content_stream_editor_removes_and_wraps_operations()
    {
        // One text object (BT to ET) followed by one path (m, l, S), as raw content bytes.
        var content = Encoding.ASCII.GetBytes("BT /F1 12 Tf 10 20 Td (Hello) Tj ET 5 5 m 20 20 l S");
        var editor = ContentStreamEditor.Parse(content);
        // PDFium's view of the page: one text object, then one path object.
        var map = editor.MapObjects(new[] { ContentStreamEditor.Text, ContentStreamEditor.Path }, _ => 0);
        Assert.NotNull(map);

        // map[0] is the editor's index for the text object. Removing it drops BT through ET and
        // keeps the path.
        var removed = Encoding.ASCII.GetString(editor.Remove(new[] { map![0] }));
        Assert.DoesNotContain("(Hello)", removed);
        Assert.Contains("5 5 m 20 20 l S", removed);

        // Edit takes indexes to remove (none here) and a matrix per object to wrap in q ... cm ...
        // Q. "1 0 0 1 30 0" moves the path 30 pt right. The text is still present, so Edit works
        // from the parsed content, not from the bytes Remove returned.
        var moved = Encoding.ASCII.GetString(editor.Edit(Array.Empty<int>(),
            new Dictionary<int, string> { [map[1]] = "1 0 0 1 30 0" }));
        Assert.Contains("q 1 0 0 1 30 0 cm 5 5 m 20 20 l S Q", moved);
        Assert.Contains("(Hello) Tj", moved);
    }
}

/// <summary>Settings, local backup and the automatic theme, in the data folder the tests point at.</summary>
public class SettingsTests
{
    [Fact]
    public void Settings_are_saved_and_read_back_with_llm_switches_kept_apart()
    {
        // Keeps the old instance so the test can prove Reload swaps in a new object rather than
        // refreshing this one.
        var s = SettingsManager.Instance;
        s.PenThickness = 3.5;
        s.TranslationUseLlm = true;
        SettingsManager.Save();
        SettingsManager.Reload();

        Assert.NotSame(s, SettingsManager.Instance);
        Assert.Equal(3.5, SettingsManager.Instance.PenThickness);
        Assert.True(SettingsManager.Instance.TranslationUseLlm);
        // Both files live in AppPaths.DataDir. The LLM switch is written only to llm-api.json and
        // never to settings.json.
        Assert.DoesNotContain("TranslationUseLlm", File.ReadAllText(Path.Combine(AppPaths.DataDir, "settings.json")));
        Assert.Contains("\"TranslationUseLlm\": true", File.ReadAllText(Path.Combine(AppPaths.DataDir, "llm-api.json")));
    }

    [Fact]
    public void Backup_is_listed_with_its_time_and_staged_for_the_next_start()
    {
        var settingsFile = Path.Combine(AppPaths.DataDir, "settings.json");
        SettingsManager.Instance.PenThickness = 4.25;
        SettingsManager.Save();
        var db = Path.Combine(AppPaths.DataDir, "learning.db");
        // Pooling=False makes disposing the connection close the database file, so the backup
        // reads a finished file.
        using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={db};Pooling=False;"))
        {
            conn.Open();
            using var cmd = new System.Data.SQLite.SQLiteCommand("CREATE TABLE IF NOT EXISTS t(v TEXT); INSERT INTO t VALUES('kept');", conn);
            cmd.ExecuteNonQuery();
        }

        // The lower bound ends up two seconds before the call, so a backup time recorded at
        // whole-second precision still falls in range.
        var before = DateTime.Now.AddSeconds(-1);
        var zip = LocalBackup.Create("test");
        Assert.NotNull(zip);
        var (path, at) = Assert.Single(LocalBackup.List(), b => b.Path == zip);
        Assert.InRange(at, before.AddSeconds(-1), DateTime.Now);
        Assert.Equal(at, LocalBackup.ReadTime(zip!)!.Value, TimeSpan.FromSeconds(1));

        // The live settings are changed after the backup. This way the staged copy (4.25) and the
        // live file (9) can be told apart.
        File.WriteAllText(settingsFile, "{\"PenThickness\": 9}");
        LocalBackup.StageRestore(zip!);
        // StageRestore unpacks the zip into restore_pending and writes a "ready" marker file
        // there.
        var staged = Path.Combine(AppPaths.DataDir, "restore_pending");
        Assert.True(File.Exists(Path.Combine(staged, "ready")));
        Assert.Contains("4.25", File.ReadAllText(Path.Combine(staged, "settings.json")));

        // Under the test runner other processes share this one's name ("dotnet"), which is what
        // another open window looks like: the restore waits and the live data stays.
        Assert.True(LocalBackup.OtherInstancesRunning());
        // Because other instances are seen, the live file keeps 9 and the marker stays. The test
        // deletes the staging folder itself so later tests do not find it.
        Assert.NotNull(LocalBackup.ApplyPendingRestore());
        Assert.Contains("9", File.ReadAllText(settingsFile));
        Assert.True(File.Exists(Path.Combine(staged, "ready")));
        Directory.Delete(staged, true);
    }

    [Fact]
    public void A_foreign_zip_is_not_staged_for_restore()
    {
        // A zip holding only settings.json, not made by LocalBackup.Create. StageRestore rejects
        // it and leaves no staging folder behind.
        var zip = Path.Combine(Path.GetTempPath(), $"foreign-{Guid.NewGuid():N}.zip");
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            archive.CreateEntry("settings.json");
        Assert.Throws<InvalidDataException>(() => LocalBackup.StageRestore(zip));
        Assert.False(Directory.Exists(Path.Combine(AppPaths.DataDir, "restore_pending")));
    }

    [Fact]
    public void Turning_page_inversion_off_in_the_dark_theme_reaches_the_inverted_layers()
    {
        // The theme is put in dark with inversion on before the handler is attached, so only
        // events from the change under test are recorded.
        var theme = ThemeManager.Instance;
        var raised = new List<string?>();
        System.ComponentModel.PropertyChangedEventHandler seen = (_, e) => raised.Add(e.PropertyName);
        SettingsManager.Instance.DarkInvertPages = true;
        theme.IsDarkTheme = true;
        theme.PropertyChanged += seen;
        try
        {
            // SetDarkInvertPages stores the switch, then UpdateAllPdfInvertEffects sets the unchanged theme again.
            SettingsManager.Instance.DarkInvertPages = false;
            theme.IsDarkTheme = true;
            // Only InvertPages is raised. Setting IsDarkTheme to its current value raises nothing
            // for the theme itself.
            Assert.Equal(new[] { nameof(ThemeManager.InvertPages) }, raised);
            Assert.False(theme.InvertPages);
        }
        finally
        {
            // Puts back the light theme and inversion on, because these singletons outlive the
            // test.
            theme.PropertyChanged -= seen;
            theme.IsDarkTheme = false;
            SettingsManager.Instance.DarkInvertPages = true;
        }
    }

    [Fact]
    public void Automatic_theme_follows_the_sun_and_falls_back_to_the_old_setting()
    {
        var summer = new DateTime(2026, 6, 21);
        var (sunrise, sunset, fixedDay) = ThemeAuto.SunTimes(summer);
        Assert.Null(fixedDay);
        // noon is halfway between sunrise and sunset. It must resolve to Light in Sun mode, half
        // an hour after sunset to Dark, and any unknown mode string to Light.
        var noon = sunrise + (sunset - sunrise) / 2;
        Assert.Equal(ThemeAuto.Light, ThemeAuto.Resolve(ThemeAuto.Sun, noon));
        Assert.Equal(ThemeAuto.Dark, ThemeAuto.Resolve(ThemeAuto.Sun, sunset.AddMinutes(30)));
        Assert.Equal(ThemeAuto.Light, ThemeAuto.Resolve("anything", sunset.AddMinutes(30)));
        // Seen from midday, the next sun event is that same day's sunset.
        Assert.True(ThemeAuto.NextSunEvent(noon) == sunset);

        // With an empty ThemeMode the mode comes from the older Theme value. A set ThemeMode wins
        // over it.
        Assert.Equal(ThemeAuto.Dark, ThemeAuto.ModeOf(new AppSettings { ThemeMode = "", Theme = "Dark" }));
        Assert.Equal(ThemeAuto.Sun, ThemeAuto.ModeOf(new AppSettings { ThemeMode = ThemeAuto.Sun, Theme = "Dark" }));
    }
}
