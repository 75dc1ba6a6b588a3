/*
 * Holds one page's state for the page-editing view. That state covers where the page came from,
 * its fixed size and rotation, its ink and note, and bindable UI flags. Each change-notifying
 * setter except Thumbnail raises PropertyChanged only when the value differs. Setters for values
 * that other properties derive from also raise those derived names, so bound views refresh them
 * together.
 */
using System.ComponentModel;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using PdfAnnotator.Localization;
using PdfAnnotator.Scan;

namespace PdfAnnotator.PageEdit;

public sealed class PageSlot : INotifyPropertyChanged
{
    public string SourcePath { get; init; } = string.Empty;

    public string? SourceKey { get; init; }

    public int SourceIndex { get; init; }

    /// <summary>
    /// Defaults to -1, so a slot built without an original index counts as foreign.
    /// </summary>
    public int OriginalIndex { get; init; } = -1;

    public long RecycleId { get; init; }

    public string? SourceLabel { get; init; }

    public bool IsForeign => OriginalIndex < 0;

    public ScanState? Scan { get; init; }

    public string? ScanOrigin { get; init; }

    public double BaseWidth { get; init; }

    public double BaseHeight { get; init; }

    public int BaseRotation { get; init; }

    private int _extraRotation;

    public int ExtraRotation
    {
        get => _extraRotation;
        set
        {
            // Normalizes any int into 0..359, so -90 becomes 270 and 450 becomes 90. Setting 360
            // when the current value is 0 is therefore a no-op and raises nothing.
            int v = ((value % 360) + 360) % 360;
            if (v == _extraRotation) return;
            _extraRotation = v;
            OnPropertyChanged(nameof(ExtraRotation));
            OnPropertyChanged(nameof(TotalRotation));
        }
    }

    /// <summary>
    /// Combines the fixed and user-added angles, e.g. base 270 plus extra 180 gives 450 % 360 = 90.
    /// </summary>
    public int TotalRotation => (BaseRotation + ExtraRotation) % 360;

    public byte[]? StrokeData { get; init; }

    public StrokeCollection DisplayStrokes { get; init; } = new StrokeCollection();

    public string? Note { get; init; }

    /// <summary>
    /// False for both null and empty stroke data.
    /// </summary>
    public bool HasStrokes => StrokeData is { Length: > 0 };


    public int RestoreIndex { get; init; }

    private BitmapSource? _thumbnail;

    /// <summary>
    /// Raises on every assignment, even with the same bitmap, so a re-rendered image always reaches
    /// the view.
    /// </summary>
    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            _thumbnail = value;
            OnPropertyChanged(nameof(Thumbnail));
        }
    }

    /// <summary>
    /// The thumbnail renderer reads this to skip re-rendering and writes it from its worker thread.
    /// After a render failure it is set to int.MaxValue so the slot is never retried.
    /// </summary>
    public int ThumbnailPixelWidth { get; set; }

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    private bool _cutAfter;

    /// <summary>拆分模式下这一页后面切一刀。</summary>
    public bool CutAfter
    {
        get => _cutAfter;
        set
        {
            if (_cutAfter == value) return;
            _cutAfter = value;
            OnPropertyChanged(nameof(CutAfter));
        }
    }

    private string? _segmentLabel;

    /// <summary>拆分模式下每一份第一页上的标签（「第 n 份 · 页码」），其余为 null。</summary>
    public string? SegmentLabel
    {
        get => _segmentLabel;
        set
        {
            if (_segmentLabel == value) return;
            _segmentLabel = value;
            OnPropertyChanged(nameof(SegmentLabel));
        }
    }

    private bool _segmentShaded;

    /// <summary>相邻的两份隔一份加底色。</summary>
    public bool SegmentShaded
    {
        get => _segmentShaded;
        set
        {
            if (_segmentShaded == value) return;
            _segmentShaded = value;
            OnPropertyChanged(nameof(SegmentShaded));
        }
    }

    private int _position;

    /// <summary>
    /// Compared with OriginalIndex + 1, so it is treated as a 1-based page number.
    /// </summary>
    public int Position
    {
        get => _position;
        set
        {
            if (_position == value) return;
            _position = value;
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(OriginText));
        }
    }

    /// <summary>
    /// Foreign pages show their source label. A native page shows nothing while it sits at its
    /// original 1-based spot. Otherwise it shows the original number, e.g. OriginalIndex 2 at
    /// Position 5 yields a label carrying 3.
    /// </summary>
    public string? OriginText => IsForeign
        ? SourceLabel
        : OriginalIndex + 1 == _position ? null : Loc.F("原第 {0} 页", OriginalIndex + 1);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
