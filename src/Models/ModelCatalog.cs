/*
 * Declares the model components the app can use and works out where each one sits on disk. Each
 * component holds a list of files with size, SHA-256 and an ordered URL list. Its directory is
 * looked up again on every read: a custom locator if one was given, otherwise the first of the
 * download and install folders that contains every file. The static catalog holds the four
 * components and a change event that the downloader raises, and it removes folders under the data
 * directory that no component names any more.
 */
using System.IO;

using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Models;

/// <summary>一组必须一起下载的文件。</summary>
/// <param name="subDirectory">放在 <c>&lt;数据目录&gt;/models/</c> 下的文件夹名。</param>
/// <param name="bundled">离线版把它随 exe 一起发。</param>
/// <param name="locate">模型由别的组件代为管理时用：给了就用它，不再去查各个子目录。</param>
public sealed class ModelComponent(
    string id,
    Func<string> name,
    Func<string> description,
    string subDirectory,
    IReadOnlyList<ModelFile> files,
    bool bundled = false,
    Func<string?>? locate = null)
{
    /// <summary>
    /// Used as the label in the download and delete log messages.
    /// </summary>
    public string Id { get; } = id;
    /// <summary>显示名。写成函数而不是常量：每次取都重新翻译，界面换了语种也跟着换字。</summary>
    public string Name => _name();
    public string Description => _description();
    /// <summary>
    /// These delegates back Name and Description and run on every read, so a caller that keeps the
    /// returned string keeps the old language.
    /// </summary>
    private readonly Func<string> _name = name, _description = description;
    public string SubDirectory { get; } = subDirectory;

    public IReadOnlyList<ModelFile> Files { get; } = files;
    /// <summary>
    /// Sums the declared sizes, not the bytes on disk: PaddleOcr is 4819576 + 16631306 + 74012 =
    /// 21524894 bytes, which FormatSize shows as "21 MB". It is also the Total in every progress
    /// report, so one bar spans the whole component.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);
    public bool Bundled { get; } = bundled;

    /// <summary>下载版的保存位置（可写），<c>&lt;数据目录&gt;/models/{目录}</c>。</summary>
    public string DownloadDirectory => Path.Combine(AppPaths.DataDir, "models", SubDirectory);
    /// <summary>离线版的随包位置，<c>&lt;安装目录&gt;/models/{目录}</c>。</summary>
    public string BundledDirectory => Path.Combine(AppContext.BaseDirectory, "models", SubDirectory);

    /// <summary>顺序：下载版的可写目录、离线版的随包目录。</summary>
    private IEnumerable<string> Candidates()
    {
        // The download folder comes first, so a downloaded copy wins over the bundled one when
        // both are complete. The Bundled flag is not consulted here, so both places are checked
        // for every component.
        yield return DownloadDirectory;
        yield return BundledDirectory;
    }

    /// <summary>模型所在的目录；不在任何位置就是 null。</summary>
    public string? Directory => _locate != null
        ? _locate()
        : Candidates().FirstOrDefault(HasAllFiles);

    /// <summary>
    /// When a locator is given, Directory returns whatever it yields and HasAllFiles is never run,
    /// so IsInstalled depends on the locator alone.
    /// </summary>
    private readonly Func<string?>? _locate = locate;

    /// <summary>
    /// Every read repeats the lookup and the file-existence checks, so it reflects a download or
    /// delete made a moment earlier, at the cost of disk access each time.
    /// </summary>
    public bool IsInstalled => Directory is not null;

    /// <summary>模型所在目录就是 <see cref="DownloadDirectory"/>（<c>&lt;数据目录&gt;/models/{目录}</c>）。</summary>
    public bool IsInUserDirectory
    {
        get
        {
            var dir = Directory;
            // Both sides go through GetFullPath, drop a trailing backslash and are compared
            // ignoring case, so "C:\Data\models\table\" equals "c:\data\models\table". A located
            // component whose folder lies elsewhere gives false.
            return dir is not null && Path.GetFullPath(dir).TrimEnd('\\').Equals(Path.GetFullPath(DownloadDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Presence of each file under its RelativePath is all that is checked here, not its size or
    /// hash.
    /// </summary>
    private bool HasAllFiles(string dir) => Files.All(f => File.Exists(Path.Combine(dir, f.RelativePath)));
}

/// <summary>这个应用要用到哪些模型，都在这里声明。加一个新模型就在这加一项。</summary>
public static class ModelCatalog
{
    // ModelScope 是面向国内的首选地址；hf-mirror 作为退路。
    private const string RapidOcr = "https://www.modelscope.cn/models/RapidAI/RapidOCR/resolve/master";
    private const string RapidLayout = "https://www.modelscope.cn/models/RapidAI/RapidLayout/resolve/v1.2.0/onnx/pp_doc_layout";
    private const string RapidTable = "https://www.modelscope.cn/models/RapidAI/RapidTable/resolve/v2.0.0";
    private const string OpusModelScope = "https://www.modelscope.cn/models/Xenova/opus-mt-en-zh/resolve/master";
    private const string OpusHfMirror = "https://hf-mirror.com/Xenova/opus-mt-en-zh/resolve/main";

    /// <summary>一个模型的下载状态变了（装上、删掉），通知正在看「下载补充组件」的窗口刷新自己那一行。<see cref="ModelDownloader"/> 负责发；放在这里是为了让那个窗口只认模型、不认怎么下载。</summary>
    public static event Action<ModelComponent>? Changed;
    /// <summary>
    /// Handlers run synchronously on the calling thread. With no subscriber, the null-conditional
    /// call does nothing.
    /// </summary>
    internal static void RaiseChanged(ModelComponent component) => Changed?.Invoke(component);

    /// <summary>opus 的文件先试 ModelScope，再试 hf-mirror。</summary>
    private static ModelFile Opus(string rel, long size, string sha256) => new(
        rel, size, sha256, new[] { $"{OpusModelScope}/{rel}", $"{OpusHfMirror}/{rel}" });

    public static readonly ModelComponent PaddleOcr = new(
        id: "ocr",
        name: () => Loc.T("文字识别组件"),
        description: () => Loc.T("PP-OCRv5，识别扫描版 PDF 里的文字（简体、繁体、英文、日文）"),
        subDirectory: "paddle-ocr",
        bundled: true,
        files:
        [
            new(
                "ch_PP-OCRv5_det_mobile.onnx",
                4819576, "4d97c44a20d30a81aad087d6a396b08f786c4635742afc391f6621f5c6ae78ae",
                [$"{RapidOcr}/onnx/PP-OCRv5/det/ch_PP-OCRv5_det_mobile.onnx"]),
            new(
                "ch_PP-OCRv5_rec_mobile.onnx",
                16631306, "5825fc7ebf84ae7a412be049820b4d86d77620f204a041697b0494669b1742c5",
                [$"{RapidOcr}/onnx/PP-OCRv5/rec/ch_PP-OCRv5_rec_mobile.onnx"]),
            new(
                "ppocrv5_dict.txt",
                74012, "d1979e9f794c464c0d2e0b70a7fe14dd978e9dc644c0e71f14158cdf8342af1b",
                [$"{RapidOcr}/paddle/PP-OCRv5/rec/ch_PP-OCRv5_rec_mobile/ppocrv5_dict.txt"]),
        ]);

    public static readonly ModelComponent Table = new(
        id: "table",
        name: () => Loc.T("表格识别组件"),
        description: () => Loc.T("SLANet-plus，把扫描页里的表格还原成行列"),
        subDirectory: "table",
        bundled: true,
        files:
        [
            new("slanet-plus.onnx", 7758305, "d57a942af6a2f57d6a4a0372573c696a2379bf5857c45e2ac69993f3b334514b",
                [$"{RapidTable}/slanet-plus.onnx"]),
        ]);

    public static readonly ModelComponent Layout = new(
        id: "layout",
        name: () => Loc.T("版面识别组件"),
        description: () => Loc.T("PP-DocLayoutV3，识别标题、正文、分栏、图表区域，让识别结果的阅读顺序更准，也用于导出 Markdown"),
        subDirectory: "layout",
        bundled: false,
        files:
        [
            new("pp_doc_layoutv3.onnx", 130502330, "250dbad1dfb9e4983fab75e1bf5085cd56ec3f41d5c7d0f8623ec74856e7aa67",
                [$"{RapidLayout}/pp_doc_layoutv3.onnx"]),
        ]);

    /// <summary>离线翻译不随包发，要单独下。位置始终交给 <see cref="TranslationService.FindModelDirectory"/>。</summary>
    public static readonly ModelComponent Translation = new(
        id: "translation",
        name: () => Loc.T("离线翻译组件"),
        description: () => Loc.T("opus-mt-en-zh，英文译中文，不联网、不用大模型 API"),
        subDirectory: "opus-mt-en-zh",
        bundled: false,
        locate: () => TranslationService.FindModelDirectory("opus-mt-en-zh"),
        files:
        [
            Opus("source.spm", 806435L, "5775ddc9e3ff2fae91554da56468ad35ff56edaba870fea74447bc7234bfdaa8"),
            Opus("vocab.json", 1747795L, "22c957348eed495ee925afc40a36da3e387c8a34a734c8486967c2dca271613e"),
            Opus("onnx/encoder_model_quantized.onnx", 52899742L, "d3b7912bf6a9bd27e4c074c2df91d4ff3d5b4bc5f7f6c8d7cc9c805c98fbafee"),
            Opus("onnx/decoder_model_quantized.onnx", 59842102L, "2c66a3981099b40edbb3a0d65e015d05964d42fecb9780f8422776eff5939112"),
            Opus("onnx/decoder_with_past_model_quantized.onnx", 56570638L, "ae0e8420f002b7202ab1d5e1fc4f8843ba65bb99362520527089171f2b3351b5"),
        ]);

    /// <summary>
    /// DeleteRetiredModels keeps only folders named by the SubDirectory of these entries, so a
    /// component dropped from this list has its downloaded folder removed at the next cleanup.
    /// </summary>
    public static IReadOnlyList<ModelComponent> All { get; } =
        [PaddleOcr, Layout, Table, Translation];

    /// <summary>删掉 <c>&lt;数据目录&gt;/models/</c> 下不再属于任何组件的文件夹（旧版本用过、现在已不用的模型）。</summary>
    public static void DeleteRetiredModels()
    {
        // Only the writable data-directory models folder is scanned. Copies under the install
        // folder are left alone.
        var root = Path.Combine(AppPaths.DataDir, "models");
        if (!System.IO.Directory.Exists(root)) return;
        // The set ignores case, as Windows file names do, so a folder named "Table" is still kept
        // for the "table" component.
        var current = All.Select(c => c.SubDirectory).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in System.IO.Directory.GetDirectories(root).Where(d => !current.Contains(Path.GetFileName(d))))
        {
            // Each folder gets its own try, so a locked folder is logged and the remaining folders
            // are still processed.
            try { System.IO.Directory.Delete(dir, recursive: true); Logger.Log($"[模型] 已删除不再使用的 {dir}"); }
            catch (Exception ex) { Logger.Log($"[模型] 删除不再使用的 {dir} 失败: {ex.Message}"); }
        }
    }
}
