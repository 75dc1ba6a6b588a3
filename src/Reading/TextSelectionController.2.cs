/*
 * Tracks one mouse text selection on one page canvas at a time. Begin attaches to a canvas and
 * page view model and caches the page's characters. Update rebuilds the selection from the drag
 * start to the current point in PDF coordinates and redraws the highlight rectangles, and End
 * finalizes it, treating tiny moves as clicks. Attach subscribes to the page's width and rotation
 * changes, which trigger a redraw and Relayout. It also subscribes to the canvas's data-context
 * changes: recycling the canvas to another page clears everything and raises Dropped.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace PdfAnnotator.Reading;

/// <summary>用鼠标在 PDF 页上拖出一段文本（逐字选取）。</summary>
public sealed class TextSelectionController
{
    /// <summary>小于它视为单击而不是拖动。</summary>
    public const double MinDragPixels = 4.0;

    private Canvas? _host;
    private PdfPageViewModel? _page;
    private Point _start;
    /// <summary>
    /// Characters of the page, held only while a drag is in progress.
    /// </summary>
    private List<TextCharacter>? _chars;
    /// <summary>
    /// Highlight rectangles currently on a canvas, kept so every redraw and Clear can remove them.
    /// </summary>
    private readonly List<Rectangle> _marks = new();

    public TextSelection? Current { get; private set; }
    public Canvas? Host => _host;
    public PdfPageViewModel? Page => _page;
    public bool IsDragging { get; private set; }
    /// <summary>拖拽起点（页上的显示坐标）。</summary>
    public Point DragStart => _start;

    /// <summary>页面重排了，选区标记的位置要重画。</summary>
    public event Action? Relayout;
    /// <summary>选区被作废了（换了一页）。</summary>
    public event Action? Dropped;

    /// <summary>在页上按下左键。</summary>
    public void Begin(Canvas canvas, PdfPageViewModel vm, Point displayPos)
    {
        Clear();
        Attach(canvas, vm);
        _start = displayPos;
        _chars = vm.GetTextCharacters();
        IsDragging = true;
    }

    public void Update(Point displayPos)
    {
        if (!IsDragging || _page == null || _chars == null) return;
        Current = Compute(displayPos);
        Draw();
    }

    /// <summary>松开左键，返回这次拖出来的选区（几乎没动就当没选）。</summary>
    public TextSelection? End(Point displayPos)
    {
        // When no drag is in progress, for example after Select, the existing selection is left as
        // is.
        if (!IsDragging) return Current;
        IsDragging = false;

        // Example: a drag from (10,10) to (12,13) moves about 3.6 px, which is under 4, so it
        // counts as a click and clears everything.
        TextSelection? result = (displayPos - _start).Length < MinDragPixels
            ? null
            : Compute(displayPos);
        _chars = null;

        if (result == null || result.IsEmpty)
        {
            Clear();
            return null;
        }

        Current = result;
        Draw();
        return result;
    }

    /// <summary>代码里直接圈一段选区。</summary>
    public void Select(Canvas canvas, PdfPageViewModel vm, TextSelection selection)
    {
        Clear();
        Attach(canvas, vm);
        Current = selection;
        Draw();
    }

    public void Clear()
    {
        foreach (var r in _marks)
            (r.Parent as Panel)?.Children.Remove(r);
        _marks.Clear();
        Current = null;
        IsDragging = false;
        _chars = null;
        // Passing nulls unsubscribes both event handlers, so a cleared controller no longer reacts
        // to the old page or canvas.
        Attach(null, null);
    }

    /// <summary>某一页被回收了，且它就是当前这页才清。</summary>
    public void ForgetPage(PdfPageViewModel vm)
    {
        if (ReferenceEquals(_page, vm)) Clear();
    }

    private TextSelection? Compute(Point displayPos)
    {
        // Both points are converted to PDF coordinates, so the selection does not depend on
        // display size; Draw converts the line rectangles back.
        if (_page == null || _chars == null) return null;
        return TextSelection.FromDrag(
            _page.PageNumber,
            _chars,
            PageGeometry.DisplayPointToPdf(_page, _start),
            PageGeometry.DisplayPointToPdf(_page, displayPos));
    }

    private void Draw()
    {
        foreach (var r in _marks)
            (r.Parent as Panel)?.Children.Remove(r);
        _marks.Clear();

        if (Current == null || _host == null || _page == null) return;

        foreach (var line in Current.LineRects)
        {
            var disp = PageGeometry.PdfRectToDisplay(_page, line);
            // Not hit-testable, so mouse input reaches the page beneath the highlight.
            var rect = new Rectangle
            {
                Width = disp.Width,
                Height = disp.Height,
                IsHitTestVisible = false,
            };
            // A resource reference, so the fill follows later changes to the brush resource.
            rect.SetResourceReference(Shape.FillProperty, "TextSelectionBrush");

            Canvas.SetLeft(rect, disp.Left);
            Canvas.SetTop(rect, disp.Top);
            Panel.SetZIndex(rect, 999); // 盖在文字和批注的图层上
            _host.Children.Add(rect);
            _marks.Add(rect);
        }
    }

    private void Attach(Canvas? canvas, PdfPageViewModel? vm)
    {
        // Old handlers are removed before new ones are added, so switching pages never leaves
        // duplicate or stale subscriptions.
        if (_page != null) _page.PropertyChanged -= Page_PropertyChanged;
        if (_host != null) _host.DataContextChanged -= Host_DataContextChanged;

        _host = canvas;
        _page = vm;

        if (_page != null) _page.PropertyChanged += Page_PropertyChanged;
        if (_host != null) _host.DataContextChanged += Host_DataContextChanged;
    }

    /// <summary>画布又换了一页（ListBox 回收条目）就作废，不留前一页的选区。</summary>
    private void Host_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to a different data context drops the selection.
        if (ReferenceEquals(e.NewValue, _page)) return;
        Clear();
        Dropped?.Invoke();
    }

    private void Page_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PdfPageViewModel.PageWidth) &&
            e.PropertyName != nameof(PdfPageViewModel.Rotation))
            return;

        // Only width and rotation changes move the rectangles; the redraw is queued on the canvas
        // dispatcher rather than run inside the notification.
        _host?.Dispatcher.BeginInvoke(() =>
        {
            Draw();
            Relayout?.Invoke();
        });
    }
}
