/*
 * Defines the feature key strings shared by entitlement documents, panels and toolbar buttons,
 * maps them to display names, and marks which keys need only a login.
 */
namespace PdfAnnotator.Licensing;

/// <summary>
/// 产品功能名 — 与 entitlement-contract.md 一致。
/// 面板按 Features[name]==false 禁用；工具栏按钮共用同名键。
/// </summary>
public static class FeatureKeys
{
    // 见 L-05 / L-11（定价）/ L-15（新功能入口）
    public const string AdClean = "ad_clean";
    public const string ObjectEdit = "object_edit";
    public const string Stamp = "stamp";
    public const string PageManager = "page_manager";
    public const string ExportMarked = "export_marked";
    public const string OutlineGenerate = "outline_generate";
    public const string AiByok = "ai_byok";
    public const string DocExport = "doc_export";
    public const string TableExport = "table_export";
    public const string ScanEnhance = "scan_enhance";
    public const string SealSeam = "seal_seam";
    public const string AiCredits = "ai_credits";

    /// <summary>键 → 界面名（要求登录 / 需要订阅弹窗都经它取名）；未知键原样返回</summary>
    public static string NameOf(string key) => Names.TryGetValue(key, out var n) ? n : key;

    /// <summary>
    /// These keys also seed the all-enabled development document and the offline-license document,
    /// which turns on every key except AiCredits, so a feature is unlocked in those modes only if
    /// its key is listed here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>
    {
        [AdClean] = "清除广告 / 水印",
        [ObjectEdit] = "编辑对象",
        [Stamp] = "页眉页脚 / 水印",
        [PageManager] = "页面管理（合并 / 拆分）",
        [ExportMarked] = "批量导出标记",
        [OutlineGenerate] = "自动生成书签",
        [AiByok] = "AI 功能",
        [AiCredits] = "官方 AI 额度",
        [DocExport] = "导出为 Word / Markdown",
        [TableExport] = "复制表格",
        [ScanEnhance] = "图片处理",
        [SealSeam] = "骑缝章",
    };

    /// <summary>免费功能 — 未登录功能门直接拉登录窗（而不是说「需要订阅」），登录后即可用。</summary>
    public static readonly IReadOnlySet<string> LoginFree = new HashSet<string> { AiByok };
}
