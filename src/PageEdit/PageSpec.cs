/*
 * Holds an immutable snapshot of one page: its source file, indexes, rotation, base size and
 * stroke bytes. From copies a PageSlot's nine values into a new record, and Deconstruct returns
 * them in the constructor's order for positional unpacking.
 */
namespace PdfAnnotator.PageEdit;

public sealed record PageSpec
{
    /// <summary>
    /// The parameters use the property names, so the this-qualified assignments are needed to tell
    /// each property apart from its parameter.
    /// </summary>
    public PageSpec(string SourcePath, string SourceKey, int SourceIndex, int OriginalIndex, long RecycleId, int TotalRotation, double BaseWidth, double BaseHeight, byte[] StrokeData)
    {
        this.SourcePath = SourcePath;
        this.SourceKey = SourceKey;
        this.SourceIndex = SourceIndex;
        this.OriginalIndex = OriginalIndex;
        this.RecycleId = RecycleId;
        this.TotalRotation = TotalRotation;
        this.BaseWidth = BaseWidth;
        this.BaseHeight = BaseHeight;
        this.StrokeData = StrokeData;
    }

    public string SourcePath { get; init; }
    public string SourceKey { get; init; }
    public int SourceIndex { get; init; }
    public int OriginalIndex { get; init; }
    public long RecycleId { get; init; }
    public int TotalRotation { get; init; }
    public double BaseWidth { get; init; }
    public double BaseHeight { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two specs whose stroke bytes match but
    /// sit in different arrays are not equal.
    /// </summary>
    public byte[] StrokeData { get; init; }

    /// <summary>
    /// The stroke array reference is passed on as it is and is not copied here.
    /// </summary>
    public static PageSpec From(PageSlot s) => new(
        s.SourcePath,
        s.SourceKey,
        s.SourceIndex,
        s.OriginalIndex,
        s.RecycleId,
        s.TotalRotation,
        s.BaseWidth,
        s.BaseHeight,
        s.StrokeData);

    /// <summary>
    /// The out parameters follow the constructor's order, so positional patterns line up with
    /// construction; reordering either one breaks callers that unpack by position.
    /// </summary>
    public void Deconstruct(out string SourcePath, out string SourceKey, out int SourceIndex, out int OriginalIndex, out long RecycleId, out int TotalRotation, out double BaseWidth, out double BaseHeight, out byte[] StrokeData)
    {
        SourcePath = this.SourcePath;
        SourceKey = this.SourceKey;
        SourceIndex = this.SourceIndex;
        OriginalIndex = this.OriginalIndex;
        RecycleId = this.RecycleId;
        TotalRotation = this.TotalRotation;
        BaseWidth = this.BaseWidth;
        BaseHeight = this.BaseHeight;
        StrokeData = this.StrokeData;
    }
}
