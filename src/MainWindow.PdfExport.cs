/*
 * Exports the open PDF with its annotations, either as one flattened copy or as a batch over a
 * folder tree, and drives the draggable floating toolbar. The batch path confirms with the user,
 * captures the current document's in-memory strokes and outline, runs MarkedPdfBatchExporter on a
 * worker thread with a cancellable progress toast, then reports counts and failures. The
 * single-copy path renders each page through RenderPageWithAnnotationsAsync, saves it as a PNG in
 * a private temp folder, and has ImagePdfWriter join the PNGs with the outline before the folder
 * is deleted. The toolbar handlers share the drag fields: mouse down starts a drag, move shifts
 * and clamps the toolbar, and up either toggles collapse for a short press or saves the position
 * and picks an orientation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Text.Json;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>
    /// MainWindow：PDF 加标记导出与浮动工具栏
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>将根目录下所有含标记的副本 PDF 导出到对应的「带标记的PDF」子文件夹</summary>
        private async void ExportMarkedTree_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard: the flag is set just before the worker starts and cleared in the
            // finally block, so a second click during a running batch is ignored.
            if (_batchExporting) return;
            // A false result from the entitlement check ends the handler with nothing exported.
            if (!PdfAnnotator.Licensing.Entitlements.Require("export_marked", this)) return;
            // A path, a loaded document and the annotation database are all required, because the
            // current file's strokes and outline come from this window's state.
            if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null || _annotationDb == null)
            {
                ToastNeedDocument(); return;
            }
            // 所选文件「所在的目录」下的子树
            string rootDir = Path.GetDirectoryName(_currentPdfPath) ?? "";
            // An empty rootDir, from a path with no directory part, fails this check and ends the
            // handler.
            if (!Directory.Exists(rootDir)) return;

            if (ThemedMessageBox.Show(this,
                    Loc.F("将扫描以下目录及其所有子目录，把有标记的 PDF 导出到各自的「{0}」文件夹：\n{1}\n\n同名文件会被覆盖。是否继续？",
                          MarkedPdfExport.FolderName, rootDir),
                    Loc.T("批量导出带标记的 PDF"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;

            // 当前打开的 PDF 以内存中的笔画与大纲参与导出
            var (currentPath, currentPages, currentOutline) = SnapshotCurrentForBatch();
            // The worker lambda captures this local, so it keeps the same database reference even
            // if the field is replaced while the export runs.
            var dbForSnapshots = _annotationDb;

            _batchExporting = true;
            // The toast's Report callback and cancellation Token go straight to the exporter;
            // cancelling ends the run with result.Canceled set.
            var progress = Toast.Progress(Loc.T("正在批量导出带标记的 PDF"), cancellable: true);
            try
            {
                WriteLog("========== 开始批量导出带标记PDF: " + rootDir + " ==========");
                var exporter = new MarkedPdfBatchExporter(dbForSnapshots, WriteLog);
                // The scan and export run on the thread pool while the UI stays responsive; an
                // exception thrown there surfaces here and goes to the catch block.
                MarkedPdfBatchExporter.Result result = await Task.Run(() =>
                    exporter.Export(rootDir, currentPath, currentPages, currentOutline,
                        progress.Report, progress.Token));
                // Closes the progress toast before the report dialog appears; the finally block
                // disposes it again for paths that throw.
                progress.Dispose();

                var report = new System.Text.StringBuilder();
                if (result.Canceled) report.AppendLine(Loc.T("已取消，其余文件未导出。"));
                report.AppendLine(Loc.F("扫描 PDF：{0} 个", result.Scanned));
                report.AppendLine(Loc.F("有标记并已导出：{0} 个", result.Exported));
                if (result.Failed.Count > 0)
                {
                    report.AppendLine(Loc.F("失败：{0} 个", result.Failed.Count));
                    // At most ten failures are listed by file name; with 13 failures, ten lines
                    // are shown followed by the pointer to debug.log.
                    foreach (var (path, error) in result.Failed.Take(10))
                        report.AppendLine($"  {Path.GetFileName(path)}：{error}");
                    if (result.Failed.Count > 10) report.AppendLine(Loc.T("  其余见 debug.log"));
                }
                report.AppendLine();
                report.Append(Loc.T("是否打开扫描的根目录？"));

                // The title reflects cancellation and the icon switches to a warning when any file
                // failed; answering Yes opens the root folder.
                var openRoot = ThemedMessageBox.Show(this, report.ToString(),
                    result.Canceled ? Loc.T("批量导出已取消") : Loc.T("批量导出完成"),
                    MessageBoxButton.YesNo,
                    result.Failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                if (openRoot == MessageBoxResult.Yes)
                {
                    // A failure to start Explorer is only logged, so the report still counts as
                    // finished.
                    try { System.Diagnostics.Process.Start("explorer.exe", rootDir); }
                    catch (Exception ex) { WriteLog("打开目录失败: " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                WriteLog("批量导出失败: " + ex.Message + "\n" + ex.StackTrace);
                ThemedMessageBox.Show(this, Loc.F("批量导出失败：{0}", ex.Message), Loc.T("错误"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                progress.Dispose();
                _batchExporting = false;
            }
        }

        /// <summary>
        /// 「另存为带标记 PDF」：将当前文档连同批注与大纲生成一份新的 PDF。
        /// </summary>
        private async Task ExportFlattenedPdf()
        {
            {
                string directory = Path.GetDirectoryName(_currentPdfPath) ?? "";
                string filename = Path.GetFileNameWithoutExtension(_currentPdfPath);
                // The output sits beside the source with a localized suffix, so "a.pdf" becomes
                // "a" plus that suffix in the same folder.
                string outputPath = Path.Combine(directory, filename + Loc.T("_标注版.pdf"));

                // When the target cannot be written, the method returns without building anything
                // or showing a progress window.
                if (!EnsureOutputWritable(outputPath))
                {
                    return;
                }

                Window? progressWindow = null;
                TextBlock? progressText = null;

                try
                {
                    WriteLog("========== 开始生成分享PDF ==========");
                    WriteLog($"源文件: {Path.GetFileName(_currentPdfPath)}");
                    WriteLog($"目标文件: {Path.GetFileName(outputPath)}");
                    WriteLog($"页数: {_pages.Count}");

                    // Shown with Show rather than ShowDialog, so execution continues into the
                    // await below while the window stays up.
                    progressWindow = new Window
                    {
                        Title = Loc.T("正在生成PDF"),
                        Width = 300,
                        Height = 100,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = this,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.ToolWindow
                    };
                    progressText = new TextBlock
                    {
                        Text = Loc.T("正在处理"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = DesignTokens.FontSizeTitle
                    };
                    progressWindow.Content = progressText;
                    progressWindow.Show();

                    // The progress text block is passed in so the generator can report the current
                    // page and the merge step.
                    await GenerateAnnotatedPdfAsync(outputPath, progressText);

                    progressWindow.Close();

                    WriteLog("PDF生成成功！");

                    Toast.Success(Loc.F("已生成「{0}」", Path.GetFileName(outputPath)), Loc.T("打开文件夹"), () =>
                    {
                        // The toast's action opens Explorer with the new file selected; any
                        // failure there is ignored.
                        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + outputPath + "\""); }
                        catch { }
                    });
                }
                catch (Exception ex)
                {
                    WriteLog($"生成PDF失败: {ex.Message}");
                    WriteLog($"堆栈跟踪: {ex.StackTrace}");
                    if (ex.InnerException != null)
                    {
                        WriteLog($"内部异常: {ex.InnerException.Message}");
                        WriteLog($"内部堆栈: {ex.InnerException.StackTrace}");
                    }

                    // Null when the failure happened before the window was created.
                    progressWindow?.Close();

                    ThemedMessageBox.Show(
                        Loc.F("生成PDF失败：{0}\n\n详细信息已记录到 debug.log 文件中。\n\n可能的原因：\n1. 目标文件被其他程序占用\n2. 磁盘空间不足\n3. 没有写入权限", ex.Message),
                        Loc.T("错误"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>将渲染好的位图按页面旋转角度(90度整数倍)旋转，使导出的坐标系与阅读视图一致。</summary>
        private static System.Windows.Media.Imaging.BitmapSource RotateBitmap(System.Windows.Media.Imaging.BitmapSource source, int rotation)
        {
            // Normalizes any multiple of 90 into 0–359, e.g. -90 becomes 270 and 450 becomes 90.
            rotation = (rotation % 360 + 360) % 360;
            if (rotation == 0) return source;
            var transformed = new System.Windows.Media.Imaging.TransformedBitmap(source,
                new System.Windows.Media.RotateTransform(rotation));
            // Freezing makes the rotated bitmap read-only so it can be encoded without further
            // changes.
            transformed.Freeze();
            return transformed;
        }

        private async Task GenerateAnnotatedPdfAsync(string outputPath, TextBlock? progressText = null)
        {
            // Checked first, before any temp folder is created.
            if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath))
                throw new InvalidOperationException(Loc.T("没有打开的 PDF 文档"));

            // A new GUID per export keeps concurrent or leftover exports from sharing page files.
            string tempDir = Path.Combine(Path.GetTempPath(), "OrchidNote_" + Guid.NewGuid().ToString());
            WriteLog("创建临时目录: " + tempDir);
            Directory.CreateDirectory(tempDir);

            try
            {
                // Every page is rendered and written to disk before the PDF is assembled, so
                // memory holds only one rendered page at a time.
                for (int i = 0; i < _pages.Count; i++)
                {
                    var page = _pages[i];
                    WriteLog($"开始渲染第 {i + 1} 页");

                    if (progressText != null)
                    {
                        // Updates to the text block go through the window's Dispatcher, which owns
                        // the control.
                        Dispatcher.Invoke(() =>
                        {
                            progressText.Text = Loc.F("正在处理第 {0}/{1} 页", i + 1, _pages.Count);
                        });
                    }

                    var bitmapSource = await RenderPageWithAnnotationsAsync(page, i);
                    string tempImagePath = Path.Combine(tempDir, $"page_{i}.png");
                    SaveBitmapSourceToPng(bitmapSource, tempImagePath);
                    Logger.Verbose($"第 {i + 1} 页已保存到: {tempImagePath}");
                }

                if (progressText != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        progressText.Text = Loc.T("正在合并 PDF");
                    });
                }

                WriteLog("开始创建PDF文档");
                // 每页以该页 PNG 为图像，页面尺寸取原 PDF 页面尺寸。
                var pageImages = new List<ImagePdfWriter.PageImage>();
                for (int i = 0; i < _pages.Count; i++)
                {
                    var size = _pdfDocument.PageSizes[i];
                    // 页面带 90/270 度旋转时宽高对调，传入的是与旋转后位图一致的视觉尺寸。
                    int rot = (_pages[i].Rotation % 360 + 360) % 360;
                    // A 612×792 page rotated 90 or 270 degrees is passed as 792×612, matching the
                    // rotated bitmap.
                    bool swap = rot == 90 || rot == 270;
                    pageImages.Add(new ImagePdfWriter.PageImage(
                        Path.Combine(tempDir, $"page_{i}.png"),
                        swap ? size.Height : size.Width,
                        swap ? size.Width : size.Height));
                }
                // The outline comes from the panel's current tree and may be null when there is no
                // panel.
                ImagePdfWriter.Write(outputPath, pageImages,
                    DocumentOutlinePanel?.CurrentTree,
                    WriteLog);

                WriteLog("PDF文件已保存: " + Path.GetFileName(outputPath));
            }
            catch (Exception innerEx)
            {
                WriteLog("GenerateAnnotatedPdf 异常: " + innerEx.GetType().Name);
                WriteLog("异常消息: " + innerEx.Message);
                WriteLog("堆栈跟踪: " + innerEx.StackTrace);
                // The original exception is kept as InnerException, which the caller logs
                // separately.
                throw new Exception(Loc.F("生成PDF时出错: {0}\n详细信息: {1}", innerEx.Message, innerEx.ToString()), innerEx);
            }
            finally
            {
                // Cleanup runs on success and failure alike; a cleanup error is only logged so it
                // cannot replace an export error.
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        WriteLog("清理临时目录: " + tempDir);
                        Directory.Delete(tempDir, true);
                    }
                }
                catch (Exception cleanupEx)
                {
                    WriteLog("清理临时文件失败: " + cleanupEx.Message);
                }
            }
        }

        private async Task<System.Windows.Media.Imaging.BitmapSource> RenderPageWithAnnotationsAsync(PdfPageViewModel page, int pageIndex)
        {
            // Pages are rendered at three times their base size, so strokes are scaled up to match
            // below.
            double renderScale = 3.0; // 高分辨率渲染

            System.Windows.Media.Imaging.BitmapSource pdfBitmapSource;
            int rotation = (page.Rotation % 360 + 360) % 360;

            // Rendering holds _renderLock, so it does not overlap other renders that use the same
            // lock; the thread-local document is disposed inside the lock.
            await _renderLock.WaitAsync();
            try
            {
                using var tempDoc = _pdfDocument!.CreateThreadLocalDocument();
                // Rendered with rotation 0 so that stroke coordinates, which are in unrotated page
                // space, line up; rotation is applied last.
                pdfBitmapSource = tempDoc.RenderToBitmapSource(pageIndex, renderScale, 0);
            }
            finally
            {
                _renderLock.Release();
            }

            int width = pdfBitmapSource.PixelWidth;
            int height = pdfBitmapSource.PixelHeight;

            // 计算缩放因子：笔画坐标(96 DPI)换算到渲染位图像素
            double scaleX = (renderScale * 72.0) / 96.0;
            double scaleY = (renderScale * 72.0) / 96.0;

            // 文本高亮由与预览共用的像素管线直接绘制到像素缓冲
            int stride = width * 4;
            byte[] pixels = new byte[height * stride];
            pdfBitmapSource.CopyPixels(pixels, stride, 0);
            // Text highlights are painted into the raw pixel buffer first, with the same scale
            // matrix, so they sit under the ink strokes drawn afterwards.
            Annotations.HighlightPainter.Paint(pixels, width, height, stride, page.Strokes,
                new System.Windows.Media.Matrix(scaleX, 0, 0, scaleY, 0, 0));

            // 高亮绘制完成后，再绘制其余笔画
            var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var originalBdPre = bitmap.LockBits(
                new System.Drawing.Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // A single block copy works because a 32-bit GDI+ row is exactly width × 4 bytes, the
            // same stride as the buffer.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, originalBdPre.Scan0, pixels.Length);
            bitmap.UnlockBits(originalBdPre);

            // DrawStrokeOnGraphics skips text highlights, so each stroke is drawn by exactly one
            // of the two pipelines.
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                foreach (var stroke in page.Strokes)
                {
                    DrawStrokeOnGraphics(graphics, stroke, scaleX);
                }
            }

            // 将 Bitmap 转换为 WPF BitmapSource，然后按页面旋转角度旋转（90度整数倍）
            var bd = bitmap.LockBits(
                new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            try
            {
                // BitmapSource.Create copies the locked pixels, which lets the finally block
                // unlock and dispose the GDI+ bitmap after the result is built.
                var bitmapSource = System.Windows.Media.Imaging.BitmapSource.Create(
                    bitmap.Width,
                    bitmap.Height,
                    96 * renderScale,
                    96 * renderScale,
                    PixelFormats.Bgra32,
                    null,
                    bd.Scan0,
                    bd.Stride * bitmap.Height,
                    bd.Stride);

                // Frozen before rotation so it can back the TransformedBitmap and be encoded
                // later.
                bitmapSource.Freeze();

                return RotateBitmap(bitmapSource, rotation);
            }
            finally
            {
                bitmap.UnlockBits(bd);
                bitmap.Dispose();
            }
        }

        private void DrawStrokeOnGraphics(System.Drawing.Graphics graphics, System.Windows.Ink.Stroke stroke, double scale)
        {
            // 文本高亮已由像素管线(HighlightPainter)绘制，这里跳过。
            if (PdfAnnotator.Annotations.TextHighlight.IsHighlight(stroke)) return;

            var attrs = stroke.DrawingAttributes;
            var color = attrs.Color;

            var stylusPoints = stroke.StylusPoints;
            // DrawLines needs at least two points, so single-point strokes are not drawn.
            if (stylusPoints.Count < 2) return;

            var points = new System.Drawing.PointF[stylusPoints.Count];
            for (int i = 0; i < stylusPoints.Count; i++)
            {
                // Both axes use the one scale value because scaleX and scaleY are computed the
                // same way.
                points[i] = new System.Drawing.PointF(
                    (float)(stylusPoints[i].X * scale),
                    (float)(stylusPoints[i].Y * scale));
            }

            // A stroke 2 units wide becomes a 4.5 pixel pen at the 2.25 factor.
            float penWidth = (float)(attrs.Width * scale);

            if (attrs.IsHighlighter)
            {
                // Highlighter strokes are drawn at a fixed alpha of 128, half opacity, whatever
                // alpha the stroke stores.
                using (var pen = new System.Drawing.Pen(
                    System.Drawing.Color.FromArgb(128, color.R, color.G, color.B),
                    penWidth))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                    try
                    {
                        // A drawing error on one stroke is swallowed so the rest of the page still
                        // renders.
                        graphics.DrawLines(pen, points);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {
                // Ordinary ink keeps the stroke's own alpha.
                using (var pen = new System.Drawing.Pen(
                    System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B),
                    penWidth))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                    try
                    {
                        graphics.DrawLines(pen, points);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void SaveBitmapSourceToPng(System.Windows.Media.Imaging.BitmapSource bitmapSource, string filePath)
        {
            // FileMode.Create overwrites an existing file of the same name.
            using var fileStream = new FileStream(filePath, FileMode.Create);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapSource));
            encoder.Save(fileStream);
        }

        private void PdfImage_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is Image image)
            {
                // The view model is read from the DataContext of the image's parent Grid; any
                // other parent leaves the image untouched.
                var pageViewModel = (System.Windows.Media.VisualTreeHelper.GetParent(image) as Grid)?.DataContext as PdfPageViewModel;
                if (pageViewModel != null)
                {
                    // 图像加载时按当前主题刷新页面图像
                    pageViewModel.RefreshImageForTheme();
                }
            }
        }

        private void ApplyInvertEffectToImage(Image image)
        {
            // 不做反转，保持PDF原始颜色
        }

        /// <summary>
        /// 反转位图颜色，白色反转为黑色，黑色反转为白色
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource InvertBitmapColors(System.Windows.Media.Imaging.BitmapSource source)
        {
            try
            {
                // 创建一个可写的副本位图
                var format = PixelFormats.Bgra32;
                // The buffer is sized at four bytes per pixel and the result is built as Bgra32 at
                // the source's DPI.
                int width = source.PixelWidth;
                int height = source.PixelHeight;
                int bytesPerPixel = 4; // Bgra32格式
                int stride = width * bytesPerPixel;
                byte[] pixels = new byte[height * stride];

                // 复制原始像素数据
                source.CopyPixels(pixels, stride, 0);

                // Steps one pixel at a time, changing blue, green and red and leaving alpha as it
                // was.
                for (int i = 0; i < pixels.Length; i += bytesPerPixel)
                {
                    byte b = pixels[i];
                    byte g = pixels[i + 1];
                    byte r = pixels[i + 2];
                    // Alpha通道 (pixels[i + 3]) 保持不变

                    pixels[i] = InvertColorWithOffset(b, 65);    // 蓝色通道
                    pixels[i + 1] = InvertColorWithOffset(g, 65); // 绿色通道
                    pixels[i + 2] = InvertColorWithOffset(r, 65); // 红色通道
                }

                // 创建新的位图
                var invertedBitmap = System.Windows.Media.Imaging.BitmapSource.Create(
                    width, height, source.DpiX, source.DpiY, format, null, pixels, stride);

                invertedBitmap.Freeze();
                return invertedBitmap;
            }
            catch (Exception ex)
            {
                WriteLog("反转图像颜色失败: " + ex.Message);
                // On any failure the original bitmap is returned unchanged, so callers always get
                // an image.
                return source; // 如果失败，返回原始图像
            }
        }

        /// <summary>
        /// 反转颜色值并添加灰度偏移，使结果更自然
        /// </summary>
        private byte InvertColorWithOffset(byte originalValue, int baseOffset)
        {
            // 1. 计算反转值
            int invertedValue = 255 - originalValue;

            // 2. 计算灰度偏移，白色区域偏移更大，黑色区域偏移更小
            double factor = (double)originalValue / 255.0; // 原始亮度因子
            // The offset grows with the original brightness: 255 becomes 0 + 65 = 65, 0 stays 255
            // + 0 = 255, and 128 becomes 127 + 32 = 159.
            int grayOffset = (int)(baseOffset * factor);   // 基于原始亮度的灰度偏移

            // 3. 应用偏移，使黑色区域变为深色而非纯黑
            int result = invertedValue + grayOffset;

            // 4. 确保结果在有效范围内
            return (byte)Math.Min(255, Math.Max(0, result));
        }

        private T? FindVisualChild<T>(DependencyObject parent, string? name = null) where T : DependencyObject
        {
            // Depth-first search: each child is tested before its own subtree, and the first match
            // is returned; a null name matches any child of type T.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T tChild)
                {
                    if (name == null)
                    {
                        return tChild;
                    }
                    else if (child is FrameworkElement element && element.Name == name)
                    {
                        return tChild;
                    }
                }

                var result = FindVisualChild<T>(child, name);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        private void Toolbar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                // Capturing the mouse keeps move and up events coming to this border even when the
                // pointer leaves it mid-drag.
                _isDraggingToolbar = true;
                _toolbarDragStartPoint = e.GetPosition(this);
                _toolbarDragDistance = 0;
                // Recorded at press time so the release handler can tell a click on the grip from
                // a drag.
                _toolbarPressOnGrip = IsPointOverGrip(e);
                border.CaptureMouse();
                e.Handled = true;
            }
        }

        private bool IsPointOverGrip(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (GripIcon == null) return false;
            var point = e.GetPosition(GripIcon);
            // The grip's hit area extends 8 pixels past its bounds on every side.
            return point.X >= -8 && point.Y >= -8
                && point.X <= GripIcon.ActualWidth + 8
                && point.Y <= GripIcon.ActualHeight + 8;
        }

        private void Toolbar_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDraggingToolbar)
            {
                if (sender is Border border)
                {
                    var currentPoint = e.GetPosition(this);
                    var deltaVector = currentPoint - _toolbarDragStartPoint;

                    double newLeft = Canvas.GetLeft(border) + deltaVector.X;
                    double newTop = Canvas.GetTop(border) + deltaVector.Y;

                    // Keeps the toolbar inside the canvas; with a 1000 pixel canvas and a 450
                    // pixel toolbar, Left stays between 0 and 550.
                    newLeft = Math.Max(0, Math.Min(newLeft, ToolbarCanvas.ActualWidth - border.ActualWidth));
                    newTop = Math.Max(0, Math.Min(newTop, ToolbarCanvas.ActualHeight - border.ActualHeight));

                    Canvas.SetLeft(border, newLeft);
                    Canvas.SetTop(border, newTop);

                    // Sums the path length, not the net displacement, so a wiggle that ends where
                    // it started still counts as a drag.
                    _toolbarDragDistance += deltaVector.Length;
                    // Moving the reference point makes each delta relative to the previous move
                    // event, not to the press.
                    _toolbarDragStartPoint = currentPoint;
                    e.Handled = true;
                }
            }
        }

        private void Toolbar_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isDraggingToolbar)
            {
                if (sender is Border border)
                {
                    _isDraggingToolbar = false;
                    border.ReleaseMouseCapture();

                    // A press that moved less than 4 pixels counts as a click; it toggles collapse
                    // when it was on the grip or when the toolbar is collapsed.
                    if (_toolbarDragDistance < 4 && (_toolbarPressOnGrip || _toolbarCollapsed))
                    {
                        ToggleToolbarCollapse();
                    }
                    else
                    {
                        UpdateToolbarOrientation(Canvas.GetLeft(border));
                        // Only a real drag marks the position as user-placed; a short press that
                        // did not toggle still saves the position.
                        if (_toolbarDragDistance >= 4) _settings.ToolbarUserPlaced = true;
                        SaveToolbarPosition();
                        _settings.Save();
                        FitToolbar();
                    }

                    e.Handled = true;
                }
            }
        }

        private void UpdateToolbarOrientation(double toolbarLeft)
        {
            // A collapsed toolbar keeps its orientation.
            if (ToolbarStackPanel == null || _toolbarCollapsed) return;

            var now = DateTime.Now;
            // Changes are debounced: within OrientationChangeDebounceMs of the last switch, no new
            // switch happens.
            if ((now - _lastOrientationChange).TotalMilliseconds < OrientationChangeDebounceMs) return;

            bool isVertical = ToolbarStackPanel.Orientation == System.Windows.Controls.Orientation.Vertical;
            // Fixed estimates of the toolbar's width stand in for its measured size when finding
            // the right edge.
            double toolbarWidth = isVertical ? 50 : 450;
            // With a 1200 pixel canvas, a horizontal toolbar at Left 700 is 1200 − (700 + 450) =
            // 50 pixels from the right edge.
            double distanceFromRight = ToolbarCanvas.ActualWidth - (toolbarLeft + toolbarWidth);

            // Either edge closer than EdgeThreshold gives a vertical toolbar; otherwise it becomes
            // horizontal.
            bool shouldBeVertical = toolbarLeft < EdgeThreshold || distanceFromRight < EdgeThreshold;

            if (shouldBeVertical != isVertical)
            {
                ApplyToolbarOrientation(shouldBeVertical);
                _lastOrientationChange = now;
            }
        }

        // Floating (horizontal) palette vs. edge-docked (vertical) ribbon shape.
        private static double ToolbarCornerRadius =>
            DesignTokens.RadiusFloating.TopLeft;

        /// <summary>
        /// Vertical toolbars get extra padding at top and bottom, horizontal ones at left and
        /// right.
        /// </summary>
        private static System.Windows.Thickness ToolbarPadding(bool vertical) =>
            vertical ? new System.Windows.Thickness(2, 8, 2, 8)
                     : new System.Windows.Thickness(8, 2, 8, 2);

        private void ApplyToolbarOrientation(bool vertical)
        {
            if (ToolbarStackPanel == null || DraggableToolbar == null) return;

            ToolbarStackPanel.Orientation = vertical
                ? System.Windows.Controls.Orientation.Vertical
                : System.Windows.Controls.Orientation.Horizontal;

            if (ToolbarItemsPanel != null)
            {
                ToolbarItemsPanel.Orientation = vertical
                    ? System.Windows.Controls.Orientation.Vertical
                    : System.Windows.Controls.Orientation.Horizontal;
            }

            DraggableToolbar.CornerRadius = new System.Windows.CornerRadius(ToolbarCornerRadius);
            DraggableToolbar.Padding = ToolbarPadding(vertical);

            if (ToolbarItemsPanel != null)
            {
                // Separators are matched by reference to this style; when the resource is not
                // found, no separator is resized.
                var sepStyle = ToolbarStackPanel.TryFindResource("ToolbarSeparatorStyle")
                    as System.Windows.Style;
                foreach (var separator in ToolbarItemsPanel.Children
                    .OfType<System.Windows.Shapes.Rectangle>())
                {
                    // Separators are identified by their shared style object.
                    if (sepStyle != null && separator.Style == sepStyle)
                    {
                        // A separator is a 1×16 vertical line in a horizontal toolbar and a 16×1
                        // horizontal line in a vertical one.
                        separator.Width = vertical ? 16 : 1;
                        separator.Height = vertical ? 1 : 16;
                        separator.Margin = vertical
                            ? new System.Windows.Thickness(0, 4, 0, 4)
                            : new System.Windows.Thickness(4, 0, 4, 0);
                    }
                }
            }

            // The grip is refreshed after the panels have switched orientation.
            UpdateToolbarGrip();

            foreach (var popup in new[] { PenOptionsPanel, HighlighterOptionsPanel, RectOptionsPanel })
            {
                if (popup == null) continue;
                // The option popups open to the right of a vertical toolbar and below a horizontal
                // one, 8 pixels away.
                popup.Placement = vertical
                    ? System.Windows.Controls.Primitives.PlacementMode.Right
                    : System.Windows.Controls.Primitives.PlacementMode.Bottom;
                popup.HorizontalOffset = vertical ? 8 : 0;
                popup.VerticalOffset = vertical ? 0 : 8;
            }
        }
    }

}
