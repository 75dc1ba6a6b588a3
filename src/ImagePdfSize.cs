using System.IO;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 图片转 PDF 时的页面大小（资源管理器「转换为 PDF」、拖图片合并、晾图架共用）。
/// 这几处分属不同进程，选项存在数据目录下的一个小文件里。
/// </summary>
public static class ImagePdfSize
{
    private const string Original = "image";
    private const string A4 = "a4";
    private const double A4WidthPt = 595.28;

    public static IReadOnlyList<string> Modes { get; } = new[] { Original, A4 };

    private static string FilePath => Path.Combine(AppPaths.DataDir, "image_pdf_size.txt");

    public static string Mode
    {
        get
        {
            try
            {
                var m = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : "";
                return Modes.Contains(m) ? m : Original;
            }
            catch { return Original; }
        }
        set
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllText(FilePath, Modes.Contains(value) ? value : Original);
            }
            catch (Exception ex) { Logger.Log("[图片转 PDF] 保存页面大小失败: " + ex.Message); }
        }
    }

    public static string Name(string mode) => mode == A4 ? Loc.T("A4 宽") : Loc.T("与图片一致");

    public static string Tip(string mode) => mode == A4
        ? Loc.T("页宽统一为 A4（21 cm），页高按图片比例")
        : Loc.T("按图片像素大小（96 dpi）定页面大小");

    /// <summary>像素尺寸 → 页面宽高（pt）。</summary>
    public static (double Width, double Height) PageSize(int pixelWidth, int pixelHeight)
    {
        int w = Math.Max(1, pixelWidth), h = Math.Max(1, pixelHeight);
        return Mode == A4 ? (A4WidthPt, A4WidthPt * h / w) : (w * 72.0 / 96.0, h * 72.0 / 96.0);
    }
}
