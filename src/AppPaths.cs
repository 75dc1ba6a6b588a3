/*
 * Decides where the program keeps its files. DataDir is computed once, on first access, by
 * ResolveDataDir. An ORCHIDNOTE_DATA_DIR value wins; otherwise %APPDATA%\OrchidNote is used,
 * created by renaming the first existing older directory, and loose files from the XPDF_Reader
 * directory are merged in. LocalDir and LegacyLocalDir are plain paths under local application
 * data, recomputed on each read and never created here.
 */
using System;
using System.IO;

namespace PdfAnnotator;

/// <summary>
/// 路径与身份。绝不写死任何网盘、用户名等个人路径。
/// 数据目录的解析：环境变量指定优先；否则默认 %APPDATA%\OrchidNote，
/// 不存在时把曾用名目录迁移过来。
/// </summary>
public static class AppPaths
{
    // 应用名：在程序集信息、标题、数据目录、文案里已用到；日志、草稿等也应沿用同一命名。

    /// <summary>数据目录用的应用名（首次启动时旧目录会自动迁移）。</summary>
    public const string AppName = "OrchidNote";
    /// <summary>曾用的数据目录名：%APPDATA%\XPDF_Reader。</summary>
    private const string LegacySidebarName = "XPDF_Reader";
    /// <summary>本地目录名。</summary>
    private const string LocalName = "Deft";
    private const string LegacyLocalName = "XPDF";

    /// <summary>
    /// 数据目录曾用过的名字，按顺序取第一个存在的目录迁移到新名下。
    /// </summary>
    private static readonly string[] LegacyNames = { LocalName, LegacyLocalName };

    /// <summary>
    /// Lazy runs ResolveDataDir once even with concurrent first readers, so the directory moves
    /// happen at most once per process.
    /// </summary>
    private static readonly Lazy<string> _dataDir = new(ResolveDataDir);

    public static string DataDir => _dataDir.Value; // 本机配置/书架（不随网盘）

    /// <summary>固定本地目录：视图状态等仅这台机器有意义、不该随网盘漂移的文件。</summary>
    public static string LocalDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LocalName);

    /// <summary>改名前的目录（只读用途）：定位残留运行时文件。</summary>
    public static string LegacyLocalDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyLocalName);

    /// <summary>
    /// 数据目录解析：环境变量指定优先 → 已存在的默认目录 → 迁移旧目录 → 默认 %APPDATA%\OrchidNote。
    /// 仅供冷启动时经 <see cref="DataDir"/> 解析。
    /// </summary>
    private static string ResolveDataDir()
    {
        // ORCHIDNOTE_DATA_DIR 供测试/调试指定数据目录
        var env = Environment.GetEnvironmentVariable("ORCHIDNOTE_DATA_DIR");
        // A non-empty variable is returned as is: the directory is not created, nothing is
        // migrated, and the legacy merge is skipped.
        if (env is { Length: > 0 })
        {
            return env;
        }

        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string defaultDir = Path.Combine(appData, AppName);

        // 默认目录不存在时，把第一个存在的旧目录改名过来
        if (!Directory.Exists(defaultDir))
        {
            // LocalName is tried before LegacyLocalName, both looked up under roaming application
            // data here.
            foreach (string name in LegacyNames)
            {
                string c = Path.Combine(appData, name);
                if (!Directory.Exists(c)) continue;
                try
                {
                    Directory.Move(c, defaultDir);
                }
                catch
                {
                    // 源目录正被占用等无法改名时不阻塞冷启动：沿用该目录继续工作，而不是误建一个全新目录
                    // （误建会让原目录里的标注、书架全部消失）
                    defaultDir = c;
                }
                // Stops after the first existing legacy directory, whether the move worked or not;
                // a later one is never moved.
                break;
            }
        }

        // Runs on every resolution that did not use the variable, including when defaultDir was
        // redirected to a legacy directory.
        MergeLegacySidebarDir(Path.Combine(appData, LegacySidebarName), defaultDir);
        return defaultDir;
    }

    /// <summary>
    /// 曾用名目录（%APPDATA%\XPDF_Reader）的数据合并进新目录：缺失文件移入新目录，已存在则跳过。
    /// </summary>
    private static void MergeLegacySidebarDir(string legacy, string dir)
    {
        try
        {
            if (!Directory.Exists(legacy))
            {
                return;
            }

            Directory.CreateDirectory(dir);
            // Only top-level files move; subdirectories stay. A file whose name already exists in
            // the target remains behind, which then keeps the legacy directory from being deleted.
            foreach (var file in Directory.GetFiles(legacy))
            {
                string dest = Path.Combine(dir, Path.GetFileName(file));
                if (!File.Exists(dest))
                {
                    File.Move(file, dest);
                }
            }

            // 目录已空则删除，否则保留（其中可能还有别的应用留下的内容）
            if (Directory.GetFileSystemEntries(legacy).Length == 0)
            {
                Directory.Delete(legacy);
            }
        }
        catch
        {
            // 迁移是尽力而为，失败时旧数据原地不动
        }
    }
}
