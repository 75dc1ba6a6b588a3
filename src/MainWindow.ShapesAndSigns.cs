using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using PdfAnnotator.Engine;
using PdfAnnotator.Updates;
using PdfAnnotator.Licensing;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.Sign;
using PdfAnnotator.Signatures;
using PdfAnnotator.Settings;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

public partial class MainWindow : Window
{
#if REPEAT // BuildAboutSettings(SettingsBuilder): built from MainWindow.xaml.SettingsSheet.cs
    private void BuildAboutSettings(SettingsBuilder b)
    {
        b.Info("version", Loc.T("版本"), UpdateService.CurrentVersion.ToString());
        b.Buttons("checkUpdate", Loc.T("检查更新"),
            _settings.LastUpdateCheck is { } at ? Loc.F("上次检查：{0:yyyy-MM-dd HH:mm}", at.LocalDateTime) : null,
            (Loc.T("检查"), () => UserMenuCheckUpdate_Click(this, new())));
        b.Buttons("help", Loc.T("帮助手册"), null,
            (Loc.T("打开"), () => OpenHelp(null)));
        b.Buttons("guide", Loc.T("上手指南"), null,
            (Loc.T("打开"), () => { OpenGuide(); Activate(); }));
        b.Buttons("shortcuts", Loc.T("快捷键"), null,
            (Loc.T("查看"), () => Shortcuts.ShowSheet(this)));
        b.Buttons("about", Loc.T("关于 OrchidNote"), null,
            (Loc.T("打开"), ShowAboutDialog));
    }
#endif

    private static string NormalizeShapeKind(string? kind)
        => ShapeKinds.Contains(kind) ? kind! : "rect";

    private bool IsStampShape => _shapeKind is "check" or "cross";

    private void ShapeKind_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton button) return;
        _shapeKind = NormalizeShapeKind(button.Uid);
        _settings.ShapeKind = _shapeKind;
        SaveSettings();
        ApplyShapeKindIcon();
    }

    // 把当前形状的图标挂到矩形工具按钮上
    private void ApplyShapeKindIcon()
    {
        var key = _shapeKind switch
        {
            "ellipse" => "EllipseShapeIcon",
            "arrow" => "ArrowShapeIcon",
            "check" => "CheckShapeIcon",
            "cross" => "CrossShapeIcon",
            _ => "SquareIcon",
        };
        // A resource reference is used, so the icon follows theme changes.
        RectMode.SetResourceReference(FrameworkElement.TagProperty, key);
    }

    private void SyncShapeKindOptions()
    {
        foreach (var button in ShapeKindPanel.Children.OfType<RadioButton>())
            button.IsChecked = button.Uid == _shapeKind;
    }

    // 浮层是独立窗口、底下没有可叠的背景：把颜色一步步往背景的反方向推，直到与背景的对比度够用
    private Color PopupTone(Color c)
    {
        c.A = 255;  // 浮层是独立窗口，没有可叠加的底
        var background = TryFindResource("BackgroundColor") is SolidColorBrush brush ? brush.Color : Colors.White;
        background.A = 255;
        // The colour is pushed toward whichever of white or black contrasts more with the
        // background.
        var toward = ThemeCatalog.Contrast(background, Colors.White) > ThemeCatalog.Contrast(background, Colors.Black)
            ? Colors.White : Colors.Black;
        var cc = c;
        // Every step mixes from the original colour rather than the last result, and at most 8
        // steps are taken, so the tone moves at most 80% of the way. For example, the third step
        // gives 30% of the way.
        for (var k = 1; k <= 8 && ThemeCatalog.Contrast(cc, background) < 2.2; k++)
        {
            var t = 0.10 * k;
            cc = Color.FromRgb((byte)Math.Round(c.R + (toward.R - c.R) * t),
                               (byte)Math.Round(c.G + (toward.G - c.G) * t),
                               (byte)Math.Round(c.B + (toward.B - c.B) * t));
        }
        return cc;
    }

    private List<Point> BuildShapePoints(Point start, Point current, double inkScale)
    {
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var points = new List<Point>();
        switch (_shapeKind)
        {
            case "ellipse":
            {
                var end = shift ? SquareCorner(start, current) : current;
                var cx = (start.X + end.X) / 2; var cy = (start.Y + end.Y) / 2;
                var rx = Math.Abs(end.X - start.X) / 2; var ry = Math.Abs(end.Y - start.Y) / 2;
                // There are 73 points at 5° steps; the last one repeats the first and closes the
                // outline.
                for (var i = 0; i <= 72; i++)
                {
                    var a = 2 * Math.PI * i / 72;
                    points.Add(new Point(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a)));
                }
                break;
            }
            case "arrow":
            {
                var end = shift ? SnapTo45(start, current) : SnapToAngle(start, current);
                var dx = end.X - start.X; var dy = end.Y - start.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                points.Add(start);
                points.Add(end);
                // A near-zero shaft would divide by zero when normalising the direction, so the
                // head is left out.
                if (len <= 0.5) break;
                // The wing is capped at 45% of the shaft, so short arrows keep a head shorter than
                // the shaft. With thickness 2 and scale 1 the limit is 14; a 20-long shaft gets 9.
                var wing = Math.Min(len * 0.45, (9 + 2.5 * _currentThickness) * inkScale);
                var bx = -dx / len; var by = -dy / len;
                const double spread = 28 * Math.PI / 180; // 28°

                // 从箭头尖沿反方向转过 angle，伸出一个翼长
                Point WingPoint(double angle)
                {
                    var cos = Math.Cos(angle); var sin = Math.Sin(angle);
                    return new Point(end.X + wing * (bx * cos - by * sin), end.Y + wing * (bx * sin + by * cos));
                }

                points.Add(WingPoint(spread));
                // The polyline returns to the tip between the two wings, so the head is drawn as
                // one continuous stroke.
                points.Add(end);
                points.Add(WingPoint(-spread));
                break;
            }
            case "check":
            case "cross":
            {
                var interiorSide = (24 + 2 * _currentThickness) * inkScale;
                var drag = 2 * Math.Max(Math.Abs(current.X - start.X), Math.Abs(current.Y - start.Y));
                // The mark never gets smaller than the base size. With thickness 2 and scale 1,
                // that size is 28.
                var side = Math.Max(interiorSide, drag);
                foreach (var (x, y) in _shapeKind == "check" ? CheckUnit : CrossUnit)
                    points.Add(new Point(start.X + x * side, start.Y + y * side));
                break;
            }
            default:
            {
                var end = shift ? SquareCorner(start, current) : current;
                points.Add(start);
                points.Add(new Point(end.X, start.Y));
                points.Add(end);
                points.Add(new Point(start.X, end.Y));
                // The rectangle ends on its first corner again, so the outline is closed.
                points.Add(start);
                break;
            }
        }
        return points;
    }

    private static Point SquareCorner(Point start, Point current)
    {
        var side = Math.Max(Math.Abs(current.X - start.X), Math.Abs(current.Y - start.Y));
        // When the cursor is level with the start on an axis, Math.Sign is 0 and that coordinate
        // stays at the start. This gives a flat shape rather than a square.
        return new Point(start.X + Math.Sign(current.X - start.X) * side,
            start.Y + Math.Sign(current.Y - start.Y) * side);
    }

    private static Point SnapTo45(Point start, Point current)
    {
        var dx = current.X - start.X; var dy = current.Y - start.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // The angle is rounded to the nearest multiple of 45°, and the drag length is kept.
        var angle = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
        return new Point(start.X + len * Math.Cos(angle), start.Y + len * Math.Sin(angle));
    }

    private void SignButton_Click(object sender, RoutedEventArgs e)
        => ShowSignPopup(SignButton);

    private void ObjectEditSign_Click(object sender, RoutedEventArgs e)
        => ShowSignPopup(ObjectEditSignButton);

    private void ShowSignPopup(FrameworkElement anchor)
    {
        if (_pdfDocument == null) { ToastNeedDocument(); return; }
        // With an empty library there is nothing to pick from, so creating a signature starts
        // directly.
        if (SignLibrary.Items.Count == 0) { CreateSignAndPlace(); return; }
        _signPopup ??= new Popup { StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.None };
        // The popup is closed first so that the new target and placement take effect when it opens
        // again.
        _signPopup.IsOpen = false;
        // A hidden anchor cannot host the popup, so the popup is centred over the pages instead.
        if (!anchor.IsVisible)
        {
            _signPopup.PlacementTarget = PagesContainer;
            _signPopup.Placement = PlacementMode.Center;
            _signPopup.HorizontalOffset = _signPopup.VerticalOffset = 0;
        }
        else
        {
            _signPopup.PlacementTarget = anchor;
            bool bottom = anchor == ObjectEditSignButton, side = ToolbarStackPanel.Orientation == System.Windows.Controls.Orientation.Vertical;
            // The object-edit button opens the popup above itself. Toolbar buttons open it to the
            // right in a vertical toolbar and below in a horizontal one.
            _signPopup.Placement = bottom ? PlacementMode.Top : side ? PlacementMode.Right : PlacementMode.Bottom;
            _signPopup.HorizontalOffset = !bottom && side ? 8 : 0;
            _signPopup.VerticalOffset = bottom ? -8 : (side ? 0 : 8);
        }
        _signPopup.Child = BuildSignPopupContent();
        _signPopup.IsOpen = true;
    }

    private UIElement BuildSignPopupContent()
    {
        var wrap = new WrapPanel { MaxWidth = 420 };
        foreach (var item in SignLibrary.Items) wrap.Children.Add(SignTile(item));
        var create = SignMenuButton(Loc.T("新建签名"), () => { _signPopup.IsOpen = false; CreateSignAndPlace(); });
        var seam = SignMenuButton(Loc.T("骑缝章"), () => { _signPopup.IsOpen = false; ShowSealSeamDialog(); });
        var footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        footer.Children.Add(create);
        footer.Children.Add(seam);
        var shell = new StackPanel();
        shell.Children.Add(wrap);
        shell.Children.Add(footer);
        var popupBorder = new ShadowBorder { Child = shell };
        if (TryFindResource("ToolPopupBorderStyle") is Style popupStyle) popupBorder.Style = popupStyle;
        return popupBorder;
    }

    private FrameworkElement SignTile(SignItem item)
    {
        var image = new Image
        {
            Source = SignLibrary.Thumbnail(item, 240),
            Stretch = Stretch.Uniform,
            Margin = new Thickness(8, 6, 8, 6),
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
        var tile = new Border
        {
            Width = 132, Height = 64, Margin = new Thickness(0, 0, 6, 6), BorderThickness = new Thickness(1),
            Background = Brushes.White, Cursor = Cursors.Hand,
            Child = image,
            ToolTip = item.Kind == SignKind.Seal ? Loc.T("印章") : Loc.T("签名"),
        };
        tile.SetResourceReference(Border.CornerRadiusProperty, "RadiusSmall");
        tile.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
        tile.MouseEnter += (_, _) => tile.SetResourceReference(Border.BorderBrushProperty, "AccentColor");
        tile.MouseLeave += (_, _) => tile.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
        tile.MouseLeftButtonUp += (_, _) => { if (_signPopup != null) _signPopup.IsOpen = false; PlaceSign(item); };
        var delete = new Button
        {
            Width = 20, Height = 20, MinWidth = 0, Padding = new Thickness(0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 8, 0), Visibility = Visibility.Collapsed,
            ToolTip = Loc.T("删除这个签名"),
            Content = new System.Windows.Shapes.Path
            {
                Data = TryFindResource("CloseXIcon") as Geometry, Width = 12, Height = 12,
                Stretch = Stretch.Uniform, StrokeThickness = 2, Stroke = Brushes.DimGray,
            },
        };
        if (TryFindResource("LearnIconButton") is Style deleteStyle) delete.Style = deleteStyle;
        delete.Click += (_, ev) =>
        {
            // The click is marked handled so it does not bubble further up the tree.
            ev.Handled = true;
            if (ThemedMessageBox.Show(this, Loc.T("删除这个签名？已经放到文档里的不受影响。"), Loc.T("签名"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, Loc.T("删除"), Loc.T("取消"),
                    null, null) != MessageBoxResult.Yes) return;
            // The anchor is read before removal. The popup is reopened only while signatures
            // remain, and the page-centred fallback is mapped back to the toolbar button.
            var anchor = _signPopup?.PlacementTarget as FrameworkElement;
            SignLibrary.Remove(item);
            if (anchor != null && SignLibrary.Items.Count > 0)
                ShowSignPopup(anchor == PagesContainer ? SignButton : anchor);
        };
        var grid = new Grid();
        grid.Children.Add(tile);
        grid.Children.Add(delete);
        grid.MouseEnter += (_, _) => delete.Visibility = Visibility.Visible;
        grid.MouseLeave += (_, _) => delete.Visibility = Visibility.Collapsed;
        return grid;
    }

    private Button SignMenuButton(string text, Action click)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 3, 10, 3) };
        if (TryFindResource("LearnSecondaryButton") is Style secondary) b.Style = secondary;
        b.Click += (_, _) => click();
        return b;
    }

    private void CreateSignAndPlace()
    {
        var create = new SignCreateWindow(false) { Owner = this };
        if (create.ShowDialog() == true && create.Created != null) PlaceSign(create.Created);
    }

    private void PlaceSign(SignItem item)
    {
        if (!EnterObjectEditForSign()) return;
        var png = SignLibrary.ReadPng(item);
        var decoded = png == null ? null : ObjectEditSession.ProbeImage(png);
        var thumb = SignLibrary.Thumbnail(item, 600);
        if (png == null || decoded == null || thumb == null)
        {
            Toast.Warning(Loc.T("这个签名的图片读不出来了"));
            return;
        }
        // Millimetres are converted to PDF points: 40 mm / 25.4 × 72 ≈ 113.4 pt. The height keeps
        // the image's aspect ratio.
        var width = item.WidthMm / 25.4 * 72.0;
        var height = width * decoded.Value.PixelHeight / decoded.Value.PixelWidth;
        ObjectEditLayer.ArmImage(png, thumb, width, height);
        Toast.Show(Loc.T("点击页面放置签名，按 Esc 取消"));
    }

    // 放签名前先切到对象编辑模式；切不过去或没有当前会话就不放
    private bool EnterObjectEditForSign()
    {
        if (_pdfDocument == null) { ToastNeedDocument(); return false; }
        if (!IsObjectEditActive) ObjectEditMode.IsChecked = true;
        // Checking the mode button may not switch modes, so the state is tested again afterwards.
        return IsObjectEditActive && ObjectEditSession.Current != null;
    }

    private void ShowSealSeamDialog()
    {
        if (_pdfDocument == null) { ToastNeedDocument(); return; }
        if (_pages.Count < 2)
        {
            Toast.Show(Loc.T("骑缝章至少要盖两页"));
            return;
        }
        // The entitlement check comes only after the cheaper document and page-count checks.
        if (!Entitlements.Require("seal_seam", this)) return;
        var dialog = new SealSeamWindow(_pages.Count, _cachedPageIndex) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Item == null) return;
        _ = ApplySealSeamAsync(dialog.Item, dialog.FirstPage, dialog.LastPage,
            dialog.VerticalFraction, dialog.WidthMm);
    }

    private async Task ApplySealSeamAsync(SignItem item, int first, int last, double fraction, double widthMm)
    {
        if (!EnterObjectEditForSign()) return;
        // EnterObjectEditForSign returned true only with a current session, so this is non-null.
        var session = ObjectEditSession.Current!;
        var png = SignLibrary.ReadPng(item);
        BitmapSource? seal = null;
        if (png != null) try
        {
            using var stream = new MemoryStream(png);
            var frame = BitmapDecoder.Create(
                stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            // The seal is brought to one pixel format before slicing, so every slice is encoded
            // the same way.
            seal = frame.Format == PixelFormats.Bgra32
                ? frame : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            seal.Freeze();
        } catch (Exception ex) { WriteLog("[骑缝章] 读印章失败: " + ex.Message); }
        if (seal == null)
        {
            Toast.Warning(Loc.T("这个签名的图片读不出来了"));
            return;
        }
        var sealW = widthMm / 25.4 * 72.0;
        var sealH = sealW * seal.PixelHeight / seal.PixelWidth;
        var inserts = new List<(int page, byte[] png, int width, int height, Rect rect, Affine mapping)>();
        try
        {
            foreach (var (groupFirst, count) in SealSeamWindow.Groups(first, last))
            for (var i = 0; i < count; i++)
            {
                var page = groupFirst + i;
                // Slice edges are rounded from the same formula, so neighbouring slices share an
                // edge and together cover the seal with no gap or overlap. For a 100 px seal over
                // 3 pages the edges are 0, 33, 67, 100, giving widths 33, 34 and 33.
                var x0 = (int)Math.Round((double)i * seal.PixelWidth / count);
                var x1 = (int)Math.Round((double)(i + 1) * seal.PixelWidth / count);
                // A slice can be empty only when a group has more pages than the seal has pixel
                // columns; that page then gets no piece.
                if (x1 <= x0) continue;
                var slice = new CroppedBitmap(seal, new System.Windows.Int32Rect(x0, 0, x1 - x0, seal.PixelHeight));
                var snapshot = await session.GetObjectsAsync(page);
                // The awaited read may finish after the object-edit session was replaced; in that
                // case nothing is inserted at all.
                if (session != ObjectEditSession.Current) return;
                var w = sealW * (x1 - x0) / seal.PixelWidth;
                // 竖向位置按比例取，再夹在页内，章不伸出上下边
                var y = Math.Clamp(snapshot.Height * fraction - sealH / 2,
                    0, Math.Max(0, snapshot.Height - sealH));
                // Each slice sits flush against the right edge of its page, so the pieces meet
                // across the page edges.
                var rect = new Rect(snapshot.Width - w, y, w, sealH);
                inserts.Add((page, InkCutout.EncodePng(slice), x1 - x0, seal.PixelHeight, rect, snapshot.UserToDisplay));
            }
        }
        catch (Exception ex)
        {
            WriteLog($"[骑缝章] 准备失败: {ex}");
            Toast.Warning(Loc.T("骑缝章没能盖上"));
            return;
        }
        // Every slice is prepared before anything is inserted, so a failure while preparing leaves
        // no page half-stamped.
        session.InsertAcross(inserts);
        // Page numbers are logged 1-based.
        WriteLog($"[骑缝章] 第 {first + 1}–{last + 1} 页，{inserts.Count} 片，宽 {widthMm} mm，位置 {fraction:P0}");
        Toast.Show(Loc.F("已在 {0} 页盖上骑缝章，点「保存」写入文件", inserts.Count));
    }

    // ---------------- 数字签名 ----------------

#if REPEAT // ResetSignatureState(): built from MainWindow.xaml.SignatureStatus.cs
    private void ResetSignatureState()
    {
        _signatureCts?.Cancel();
        _signatureCts = null;
        _signatures = null;
        _signaturesPath = null;
        SignaturePill.Visibility = Visibility.Collapsed;
    }
#endif

#if REPEAT // OnDocumentLoadedForSignatures(): built from MainWindow.xaml.SignatureStatus.cs
    private void OnDocumentLoadedForSignatures()
    {
        ResetSignatureState();
        var loadedPath = _currentPdfPath;
        // The pending action runs only for the file it was queued for, and it is cleared first so
        // it runs at most once.
        if (_afterLoad is (string target, Action afterLoad) && loadedPath != null && IsSamePath(target, loadedPath))
        {
            _afterLoad = null;
            // 放到渲染之后再执行
            Dispatcher.BeginInvoke(afterLoad, DispatcherPriority.Background);
        }
        VerifySignatures();
    }
#endif

#if REPEAT // VerifySignatures(): built from MainWindow.xaml.SignatureStatus.cs
    private async void VerifySignatures()
    {
        var path = _currentPdfPath;
        if (!_settings.ShowSignatureStatus || _pdfDocument == null || path == null
            || _pdfDocument.SignatureCount == 0)
            return;
        var cts = new CancellationTokenSource();
        // The source is stored before awaiting, so ResetSignatureState can cancel this run when
        // another document loads.
        _signatureCts = cts;
        SetSignaturePill(SignatureLevel.Unknown, Loc.T("正在验证签名"));
        try
        {
            var result = await Task.Run(
                () => PdfSignatureVerifier.Verify(path, cts.Token));
            // Results are dropped if this run was cancelled or the user has switched to another
            // file meanwhile.
            if (cts.IsCancellationRequested || !IsSamePath(path, _currentPdfPath ?? "")) return;
            _signatures = result;
            _signaturesPath = path;
            var (level, text) = SignatureStatus.Overall(result);
            SetSignaturePill(level, text);
            WriteLog($"[数字签名] {Path.GetFileName(path)}：{result.Count} 个签名，{text}");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            WriteLog($"[数字签名] 验证失败: {ex}");
            // A cancelled run leaves the pill alone, because a newer load owns it.
            if (!cts.IsCancellationRequested) SetSignaturePill(SignatureLevel.Unknown, Loc.T("签名无法验证"));
        }
    }
#endif
}
