/*
 * Immutable record of one page change: page index, a kind given by one of four string constants, a
 * reference index defaulting to -1, and a timestamp. Inserted or rotated pages report NeedsOcr.
 */
namespace PdfAnnotator;

/// <summary>
/// 页面结构变更记录（插入、旋转、删除、移动）
/// </summary>
public sealed record PageChange(int PageIndex, string Kind, int RefIndex = -1, long CreatedAt = 0L)
{
    public const string Insert = "insert";
    public const string Rotate = "rotate";
    public const string Delete = "delete";
    public const string Move = "move";

    /// <summary>插入或旋转过的页面需要重新识别文字</summary>
    public bool NeedsOcr => Kind == Insert || Kind == Rotate;
}
