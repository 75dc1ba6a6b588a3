/*
 * Draws a page thumbnail as a white sheet holding the page image with its ink strokes on top,
 * rotated as one piece and scaled uniformly into the available space. Every property change and
 * every DataContext change runs Update, which pushes the current values into the image, ink layer
 * and rotation. Update then sizes the sheet from the PageSlot's base size when that size is
 * positive, and otherwise from the thumbnail's own size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

namespace PdfAnnotator.PageEdit;

/// <summary>
/// 页面管理里的一张缩略图：白纸上铺页面图，上面叠这一页的墨迹，整张按 PaperRotation 转，
/// 再等比缩进格子里。纸按页面的基准尺寸（墨迹的坐标系）排，取自所在格子的 PageSlot。
/// </summary>
public sealed class PageThumbControl : Decorator
{
    public static readonly DependencyProperty ThumbnailProperty = DependencyProperty.Register(
        nameof(Thumbnail), typeof(ImageSource), typeof(PageThumbControl), new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty InkStrokesProperty = DependencyProperty.Register(
        nameof(InkStrokes), typeof(StrokeCollection), typeof(PageThumbControl), new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty PaperRotationProperty = DependencyProperty.Register(
        nameof(PaperRotation), typeof(int), typeof(PageThumbControl), new PropertyMetadata(0, Changed));

    public ImageSource? Thumbnail { get => (ImageSource?)GetValue(ThumbnailProperty); set => SetValue(ThumbnailProperty, value); }
    public StrokeCollection? InkStrokes { get => (StrokeCollection?)GetValue(InkStrokesProperty); set => SetValue(InkStrokesProperty, value); }
    public int PaperRotation { get => (int)GetValue(PaperRotationProperty); set => SetValue(PaperRotationProperty, value); }

    /// <summary>
    /// Fill stretches the image to the sheet, whose size is the ink's coordinate space, so strokes
    /// line up whatever the bitmap's resolution.
    /// </summary>
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private readonly InkPresenter _ink = new() { IsHitTestVisible = false };
    private readonly Grid _paper = new() { Background = Brushes.White };
    private readonly RotateTransform _rotate = new();

    public PageThumbControl()
    {
        _paper.Children.Add(_image);
        _paper.Children.Add(_ink);
        // A layout transform, unlike a render transform, changes the measured size, so the Viewbox
        // fits the rotated sheet.
        _paper.LayoutTransform = _rotate;
        Child = new Viewbox { Stretch = Stretch.Uniform, Child = _paper };
        DataContextChanged += (_, _) => Update();
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PageThumbControl)d).Update();

    private void Update()
    {
        _image.Source = Thumbnail;
        // A null stroke set is shown as an empty collection.
        _ink.Strokes = InkStrokes ?? new StrokeCollection();
        _rotate.Angle = PaperRotation;
        // With neither a sized slot nor a thumbnail, the sheet keeps its previous size.
        if (DataContext is PageSlot { BaseWidth: > 0, BaseHeight: > 0 } slot)
        {
            _paper.Width = slot.BaseWidth;
            _paper.Height = slot.BaseHeight;
        }
        else if (Thumbnail != null)
        {
            _paper.Width = Thumbnail.Width;
            _paper.Height = Thumbnail.Height;
        }
    }
}
