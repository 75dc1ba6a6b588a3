
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace PdfAnnotator.ScreenshotLine;

/// <summary>
/// 框选截图：先把整个虚拟屏幕定格成一张图，铺一层全屏窗口让用户拖出一块；松手后在选框下方
/// 给一排去处（挂上、问 AI、识别文字、钉在屏幕上、复制）。回车 = 挂上，Esc / 右键 = 不截了。
/// 挂上的图存进晾图架的截图文件夹；其他去处用的是临时文件，下一次截图会覆盖它。
/// </summary>
public static class LineCapture
{
    private static readonly string TempDir = System.IO.Path.Combine(LineStore.Root, "Temp");

    /// <summary>上次留下的临时截图删掉（托管者起来时调一次）。</summary>
    public static void CleanTemp()
    {
        try { if (System.IO.Directory.Exists(TempDir)) System.IO.Directory.Delete(TempDir, true); }
        catch (Exception ex) { Logger.Log("[晾图架] 清理临时截图失败: " + ex.Message); }
    }

    /// <summary>开始框选；选好后把去处、图片文件和选框（屏幕像素）交给 done。取消时不回调。</summary>
    public static void Start(Action<CaptureAction, string, Drawing.Rectangle?> done)
    {
        var bounds = WinForms.SystemInformation.VirtualScreen;
        Drawing.Bitmap shot;
        try
        {
            shot = new Drawing.Bitmap(bounds.Width, bounds.Height);
            using var g = Drawing.Graphics.FromImage(shot);
            g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
        }
        catch (Exception ex) { Logger.LogError("[晾图架] 截屏失败", ex); return; }
        new CaptureWindow(shot, bounds, done).Show();
    }

    private sealed class CaptureWindow : Window
    {
        private readonly Drawing.Bitmap _shot;
        private readonly Drawing.Rectangle _bounds;
        private readonly Action<CaptureAction, string, Drawing.Rectangle?> _done;
        private readonly Canvas _canvas = new();
        private readonly Rectangle _box = new() { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 1.5, Visibility = Visibility.Collapsed };
        private readonly Path _shade = new() { Fill = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)), IsHitTestVisible = false };
        private readonly StackPanel _bar = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        private Point? _from;
        private Rect _sel;

        public CaptureWindow(Drawing.Bitmap shot, Drawing.Rectangle bounds, Action<CaptureAction, string, Drawing.Rectangle?> done)
        {
            (_shot, _bounds, _done) = (shot, bounds, done);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;
            WindowStartupLocation = WindowStartupLocation.Manual;

            var image = new Image { Source = ToSource(shot), Stretch = Stretch.Fill };
            _canvas.Children.Add(image);
            _canvas.Children.Add(_shade);
            _canvas.Children.Add(_box);
            _canvas.Children.Add(_bar);
            Content = _canvas;
            _canvas.SizeChanged += (_, _) =>
            {
                image.Width = _canvas.ActualWidth; image.Height = _canvas.ActualHeight;
                UpdateShade();
            };

            Button(Localization.Loc.T("挂上"), CaptureAction.Done);
            Button(Localization.Loc.T("问 AI"), CaptureAction.AskAi);
            Button(Localization.Loc.T("识别文字"), CaptureAction.Ocr);
            Button(Localization.Loc.T("钉在屏幕上"), CaptureAction.Pin);
            Button(Localization.Loc.T("复制"), CaptureAction.Copy);

            SourceInitialized += (_, _) =>
            {
                // The window is placed in device pixels so it covers every monitor exactly.
                var m = PresentationSource.FromVisual(this)?.CompositionTarget.TransformFromDevice ?? Matrix.Identity;
                Left = _bounds.Left * m.M11; Top = _bounds.Top * m.M22;
                Width = _bounds.Width * m.M11; Height = _bounds.Height * m.M22;
            };
            MouseLeftButtonDown += (_, e) =>
            {
                if (e.OriginalSource is DependencyObject d && IsInBar(d)) return;
                _from = e.GetPosition(_canvas);
                _bar.Visibility = Visibility.Collapsed;
                CaptureMouse();
            };
            MouseMove += (_, e) =>
            {
                if (_from is not { } a || e.LeftButton != MouseButtonState.Pressed) return;
                _sel = new Rect(a, e.GetPosition(_canvas));
                UpdateShade();
            };
            MouseLeftButtonUp += (_, _) =>
            {
                if (_from is null) return;
                _from = null;
                ReleaseMouseCapture();
                if (_sel.Width < 4 || _sel.Height < 4) { _sel = Rect.Empty; UpdateShade(); return; }
                ShowBar();
            };
            MouseRightButtonUp += (_, _) => Cancel();
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) Cancel();
                else if (e.Key == Key.Enter && !_sel.IsEmpty && _sel.Width >= 4) Finish(CaptureAction.Done);
            };
            Closed += (_, _) => _shot.Dispose();
            _sel = Rect.Empty;
        }

        private bool IsInBar(DependencyObject d)
        {
            for (var x = d; x is not null; x = VisualTreeHelper.GetParent(x))
                if (x == _bar) return true;
            return false;
        }

        private void Button(string text, CaptureAction action)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 4, 0), Cursor = Cursors.Hand };
            b.Click += (_, _) => Finish(action);
            _bar.Children.Add(b);
        }

        private void UpdateShade()
        {
            var all = new RectangleGeometry(new Rect(0, 0, _canvas.ActualWidth, _canvas.ActualHeight));
            if (_sel.IsEmpty)
            {
                _shade.Data = all;
                _box.Visibility = Visibility.Collapsed;
                return;
            }
            _shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, all, new RectangleGeometry(_sel));
            _box.Visibility = Visibility.Visible;
            _box.Width = _sel.Width; _box.Height = _sel.Height;
            Canvas.SetLeft(_box, _sel.Left); Canvas.SetTop(_box, _sel.Top);
        }

        private void ShowBar()
        {
            _bar.Visibility = Visibility.Visible;
            _bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Below the box when there is room, otherwise inside its bottom edge.
            var top = _sel.Bottom + 6 + _bar.DesiredSize.Height <= _canvas.ActualHeight ? _sel.Bottom + 6 : _sel.Bottom - _bar.DesiredSize.Height - 6;
            Canvas.SetLeft(_bar, Math.Max(0, Math.Min(_sel.Right - _bar.DesiredSize.Width, _canvas.ActualWidth - _bar.DesiredSize.Width)));
            Canvas.SetTop(_bar, Math.Max(0, top));
        }

        private void Cancel() => Close();

        private async void Finish(CaptureAction action)
        {
            // The canvas spans the whole bitmap, so the selection scales to bitmap pixels by the ratio.
            double sx = _shot.Width / _canvas.ActualWidth, sy = _shot.Height / _canvas.ActualHeight;
            var px = Drawing.Rectangle.Intersect(new Drawing.Rectangle(
                (int)Math.Round(_sel.Left * sx), (int)Math.Round(_sel.Top * sy),
                (int)Math.Round(_sel.Width * sx), (int)Math.Round(_sel.Height * sy)),
                new Drawing.Rectangle(0, 0, _shot.Width, _shot.Height));
            if (px.Width <= 0 || px.Height <= 0) { Close(); return; }
            using var crop = _shot.Clone(px, _shot.PixelFormat);
            string path;
            try
            {
                path = action == CaptureAction.Done
                    ? System.IO.Path.Combine(LineStore.Folder, Localization.Loc.F("截图 {0}", DateTime.Now.ToString("yyyy-MM-dd HHmmss")) + ".png")
                    : System.IO.Path.Combine(TempDir, "capture.png");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                crop.Save(path, Drawing.Imaging.ImageFormat.Png);
                if (action == CaptureAction.Copy) await LineClipboard.SetImageAsync(crop);
            }
            catch (Exception ex)
            {
                Logger.LogError("[晾图架] 保存截图失败", ex);
                Close();
                return;
            }
            Close();
            var onScreen = new Drawing.Rectangle(px.Left + _bounds.Left, px.Top + _bounds.Top, px.Width, px.Height);
            _done(action, path, onScreen);
        }

        private static BitmapSource ToSource(Drawing.Bitmap bmp)
        {
            var h = bmp.GetHbitmap();
            try { var s = Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); s.Freeze(); return s; }
            finally { DeleteObject(h); }
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);
    }
}
