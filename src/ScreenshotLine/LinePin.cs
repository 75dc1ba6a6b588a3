using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace PdfAnnotator.ScreenshotLine;

/// <summary>
/// 钉在屏幕上的一张图：置顶、无边框，拖着走；滚轮缩放，双击或 Esc 收掉。
/// 从框选来的钉在原处（<c>at</c> 是屏幕像素），从晾图架来的放在鼠标附近。
/// </summary>
public sealed class LinePin : Window
{
    private readonly BitmapSource _image;
    private double _zoom = 1;

    public LinePin(string path, Drawing.Rectangle? at = null)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;   // the file stays free to move or delete
        bmp.UriSource = new Uri(Path.GetFullPath(path));
        bmp.EndInit();
        bmp.Freeze();
        _image = bmp;

        Title = Path.GetFileName(path);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var picture = new Image { Source = _image, Stretch = Stretch.Fill, Cursor = Cursors.SizeAll };
        Content = new Border
        {
            Child = picture, BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(160, 0x1E, 0x90, 0xFF)),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.4 },
            Margin = new Thickness(8),
        };

        SourceInitialized += (_, _) =>
        {
            // Image pixels map to device pixels, so the pin covers exactly what was captured.
            var m = PresentationSource.FromVisual(this)?.CompositionTarget.TransformFromDevice ?? Matrix.Identity;
            picture.Width = _image.PixelWidth * m.M11;
            picture.Height = _image.PixelHeight * m.M22;
            if (at is { } r) { Left = r.Left * m.M11 - 9; Top = r.Top * m.M22 - 9; }
            else
            {
                var p = WinForms.Cursor.Position;
                Left = p.X * m.M11 - 20; Top = p.Y * m.M22 - 20;
            }
        };
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { Close(); return; }
            DragMove();
        };
        MouseWheel += (_, e) =>
        {
            _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 0.2, 5);
            picture.LayoutTransform = new ScaleTransform(_zoom, _zoom);
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        var menu = new ContextMenu();
        var copy = new MenuItem { Header = Localization.Loc.T("复制") };
        copy.Click += async (_, _) =>
        {
            // The file may have left the line since the pin opened; a failed read is logged.
            try { await LineClipboard.SetFileAsync(path); }
            catch (Exception ex) { Logger.Log("[晾图架] 复制失败 " + Path.GetFileName(path) + ": " + ex.Message); }
        };
        var close = new MenuItem { Header = Localization.Loc.T("关闭") };
        close.Click += (_, _) => Close();
        menu.Items.Add(copy);
        menu.Items.Add(close);
        ContextMenu = menu;
    }
}
