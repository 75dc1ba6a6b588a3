/*
 * Holds the records for a scan: ScanState keeps the source, quads, rotation and mode for
 * restoring, and ScanRequest carries a lazy source with optional restore state.
 */
namespace PdfAnnotator.Scan;

public sealed record ScanState(string SourcePath, System.Windows.Point[] Quad,
                               System.Windows.Point[] AutoQuad, int Rotation, ScanMode Mode);

/// <summary>
/// 调起扫描窗口时的入参。</summary>
public sealed record ScanRequest(
    // 真正耗时的就是这一行 RasterizeSource，所以它必须是懒的。用 string 调用点就是急的。
    // Source 由调用方先拿到自己的文档锁再调。
    Func<string> Source,
    string Caption,
    double PageWidthPt,
    ScanState? Restore = null);
