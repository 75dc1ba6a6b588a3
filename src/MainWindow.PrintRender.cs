using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;
using Graphics = System.Drawing.Graphics;

namespace PdfAnnotator;

// 输出辅助：导出带标注 PDF、批量导出带标记的 PDF、打印
public partial class MainWindow
{
#if REPEAT // ExportMarkedTree_Click(object,RoutedEventArgs): built from MainWindow.PdfExport.cs
    private async void ExportMarkedTree_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second batch export starting while one is still running. The flag is
        // cleared only in the finally block below.
        if (_batchExporting) return;
        if (!Licensing.Entitlements.Require("export_marked", this)) return;

        if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null || _annotationDb == null)
        {
            ToastNeedDocument();
            return;
        }

        string rootDir = Path.GetDirectoryName(_currentPdfPath) ?? "";
        if (!Directory.Exists(rootDir)) return;

        var confirm = ThemedMessageBox.Show(this,
            Loc.F("将扫描以下目录及其所有子目录，把有标记的 PDF 导出到各自的「{0}」文件夹：\n{1}\n\n同名文件会被覆盖。是否继续？", MarkedPdfExport.FolderName, rootDir),
            Loc.T("批量导出带标记的 PDF"),
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // Saves to the database first, because the exporter reads annotations from the database
        // for every file except the open one. A failed save is only logged, and the export goes on
        // with whatever the database already holds.
        try { SaveAnnotationsToDatabase(); } catch (Exception ex) { WriteLog("批量导出前保存标注失败: " + ex.Message); }

        // 当前书已打开：把内存里各页的样子（画过线没保存的也算在内）塞给导出器，改过的书导出结果就是改完的样子
        var currentPages = _pages.Select(vm => (IAnnotatedPage)new AnnotatedPageData(vm.Strokes.Clone(), vm.Rotation, vm.BaseLogicalWidth, vm.BaseLogicalHeight)).ToList();
        // Copies these into locals so the Task.Run lambda does not read fields that may change
        // while it runs.
        string currentPath = _currentPdfPath;
        var db = _annotationDb;

        _batchExporting = true;
        var progress = Toast.Progress(Loc.T("正在批量导出带标记的 PDF"), cancellable: true);
        try
        {
            WriteLog("========== 开始批量导出带标记PDF: " + rootDir + " ==========");

            var exporter = new MarkedPdfBatchExporter(db, WriteLog);
            var curOutline = GetCustomOutlineForExport();
            // The outline tree is cloned for the same reason as the strokes. A null outline is
            // passed through as null.
            var currentOutline = curOutline != null ? PdfOutlineNode.CloneTree(curOutline) : null;
            MarkedPdfBatchExporter.Result result = await Task.Run(
                () => exporter.Export(rootDir, currentPath, currentPages, currentOutline, progress.Report, progress.Token));
            // Closes the progress toast before the summary dialog opens. The finally block
            // disposes it again so that the exception path also closes it.
            progress.Dispose();

            var summary = new System.Text.StringBuilder();
            if (result.Canceled) summary.AppendLine(Loc.T("已取消，剩下的没有导出。"));
            summary.AppendLine(Loc.F("扫描 PDF：{0} 个", result.Scanned));
            summary.AppendLine(Loc.F("有标记并已导出：{0} 个", result.Exported));
            if (result.Failed.Count > 0)
            {
                summary.AppendLine(Loc.F("失败：{0} 个", result.Failed.Count));
                // At most ten failures are listed in the dialog; the rest go only to the log.
                foreach (var (fp, msg) in result.Failed.Take(10))
                    summary.AppendLine($"  {Path.GetFileName(fp)}：{msg}");
                if (result.Failed.Count > 10) summary.AppendLine(Loc.T("  …（其余见 debug.log）"));
            }
            summary.AppendLine();
            summary.Append(Loc.T("是否打开扫描的根目录？"));

            var open = ThemedMessageBox.Show(this, summary.ToString(),
                result.Canceled ? Loc.T("批量导出已取消") : Loc.T("批量导出完成"),
                MessageBoxButton.YesNo, result.Failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            if (open == MessageBoxResult.Yes)
            {
                try { Process.Start("explorer.exe", rootDir); } catch (Exception ex) { WriteLog("打开目录失败: " + ex.Message); }
            }
        }
        catch (Exception ex)
        {
            WriteLog("批量导出失败: " + ex.Message + "\n" + ex.StackTrace);
            ThemedMessageBox.Show(this, Loc.F("批量导出失败：{0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            progress.Dispose();
            _batchExporting = false;
        }
    }
#endif

#if REPEAT // ExportFlattenedPdf(): built from MainWindow.PdfExport.cs
    private async Task ExportFlattenedPdf()
    {
        string dir = Path.GetDirectoryName(_currentPdfPath) ?? "";
        string name = Path.GetFileNameWithoutExtension(_currentPdfPath);
        // The output sits next to the source under a localized suffix, so any earlier export with
        // the same name is replaced.
        string outputPath = Path.Combine(dir, name + Loc.T("_标注版.pdf"));
        // Stops before any window is shown if the target cannot be written.
        if (!EnsureOutputWritable(outputPath)) return;

        Window? progressWindow = null;
        TextBlock? progressText = null;
        try
        {
            WriteLog("========== 开始生成分享PDF ==========");
            WriteLog("源文件: " + Path.GetFileName(_currentPdfPath));
            WriteLog("目标文件: " + Path.GetFileName(outputPath));
            WriteLog($"页数: {_pages.Count}");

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
                Text = Loc.T("正在处理，请稍候..."),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = DesignTokens.FontSizeTitle
            };
            progressWindow.Content = progressText;
            progressWindow.Show();

            // 生成PDF
            await GenerateAnnotatedPdfAsync(outputPath, progressText);

            // On the exception path the catch block closes the window instead, which is why
            // progressWindow is nullable.
            progressWindow.Close();

            WriteLog("PDF生成成功！");

            Toast.Success(Loc.F("已生成：{0}", Path.GetFileName(outputPath)),
                Loc.T("打开所在文件夹"), () =>
                {
                    try { Process.Start("explorer.exe", "/select,\"" + outputPath + "\""); } catch { }
                });
        }
        catch (Exception ex)
        {
            WriteLog("生成PDF失败: " + ex.Message);
            WriteLog("堆栈跟踪: " + ex.StackTrace);
            if (ex.InnerException != null)
            {
                WriteLog("内部异常: " + ex.InnerException.Message);
                WriteLog("内部堆栈: " + ex.InnerException.StackTrace);
            }
            progressWindow?.Close();
            ThemedMessageBox.Show(Loc.F("生成PDF失败：{0}\n\n详细信息已记录到 debug.log 文件中。\n\n可能的原因：\n1. 目标文件被其他程序占用\n2. 磁盘空间不足\n3. 没有写入权限", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
#endif

#if REPEAT // Print_Click(object,RoutedEventArgs): built from MainWindow.PageRotation.cs (the print window with preview and options)
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Commits any open text box into the ink layer before anything reads the pages.
        TextBoxLayer.CommitAll();  // 先确保输入框中的内容都固定到墨迹层
        if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
        {
            ToastNeedDocument();
            return;
        }

        try
        {
            WriteLog("========== 开始打印PDF ==========");
            WriteLog($"文件: {Path.GetFileName(_currentPdfPath)}");
            WriteLog($"页数: {_pages.Count}");
            
            bool includeAnnotations = false;  // 默认不包含标注
            
            WriteLog($"打印选项 - 包含标注: {includeAnnotations}");

            PrintDialog printDialog = new PrintDialog();
            
            // 设置页面范围选项
            printDialog.PageRangeSelection = PageRangeSelection.AllPages;
            printDialog.UserPageRangeEnabled = true;
            printDialog.CurrentPageEnabled = true;
            printDialog.MinPage = 1;
            // Limits the range the dialog accepts to the document's page count, which is 1-based.
            printDialog.MaxPage = (uint)_pages.Count;

            if (printDialog.ShowDialog() == true)
            {
                WriteLog($"用户选择了打印机: {printDialog.PrintQueue.Name}");
                WriteLog($"页面范围选择: {printDialog.PageRangeSelection}");

                // 获取用户选择的页面范围
                int startPage = 1;
                int endPage = _pages.Count;

                if (printDialog.PageRangeSelection == PageRangeSelection.UserPages)
                {
                    startPage = printDialog.PageRange.PageFrom;
                    endPage = printDialog.PageRange.PageTo;
                    WriteLog($"用户指定页面范围: {startPage} - {endPage}");
                }
                else if (printDialog.PageRangeSelection == PageRangeSelection.CurrentPage)
                {
                    var cur = GetCurrentPageViewModel();
                    if (cur != null)
                    {
                        // PageNumber is 0-based, because startPage - 1 is used as the index
                        // further down, so 1 is added to make it a 1-based page number. If there
                        // is no current page, the full range stays in place.
                        startPage = endPage = cur.PageNumber + 1;
                        WriteLog($"打印当前页面: {startPage}");
                    }
                }

                // 验证页面范围
                startPage = Math.Max(1, Math.Min(startPage, _pages.Count));
                endPage = Math.Max(startPage, Math.Min(endPage, _pages.Count));

                WriteLog($"实际打印页面范围: {startPage} - {endPage}");
                
                // 检测所有页面的方向
                var landscapePages = new List<int>();
                // The landscape list holds 0-based page indices, so it matches the indices passed
                // to the paginator.
                for (int i = startPage - 1; i < endPage; i++)
                {
                    var page = _pages[i];
                    if (page.BaseLogicalWidth > page.BaseLogicalHeight)
                    {
                        landscapePages.Add(i);
                    }
                }

                WriteLog($"检测到 {landscapePages.Count} 个横向页面，将自动逆时针旋转90度");

                if (printDialog.PrintTicket != null)
                {
                    // Every sheet is printed portrait. Pages wider than they are tall are listed
                    // above so the paginator can rotate them onto the portrait sheet.
                    printDialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait;
                }
                WriteLog("打印方向: 竖向 (A4)");
                
                // 获取打印区域大小
                var availableWidth = printDialog.PrintableAreaWidth;
                var availableHeight = printDialog.PrintableAreaHeight;
                WriteLog($"打印区域大小: {availableWidth} x {availableHeight}");

                // 显示打印准备窗口
                Window? loadingWindow = null;
                TextBlock? loadingText = null;
                
                try
                {
                    loadingWindow = new Window
                    {
                        Title = Loc.T("正在准备打印"),
                        Width = 300,
                        Height = 100,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = this,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.ToolWindow
                    };

                    loadingText = new TextBlock
                    {
                        Text = Loc.T("正在准备打印，请稍候..."),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = DesignTokens.FontSizeTitle
                    };
                    loadingWindow.Content = loadingText;
                    loadingWindow.Show();

                    // 创建打印文档
                    var paginator = new PdfPrintPaginator(this, _pages, _pdfDocument, _renderLock, startPage - 1, endPage - 1, new Size(availableWidth, availableHeight), loadingText, landscapePages, includeAnnotations);

                    loadingWindow.Close();

                    WriteLog("开始打印...");

                    // 开始打印
                    printDialog.PrintDocument(paginator,
                        "OrchidNote - " + Path.GetFileName(_currentPdfPath));

                    WriteLog("打印任务已发送到打印机");

                    // 打印已发送，作为普通成功提示
                    Toast.Success(Loc.T("打印任务已发送到打印机"));
                }
                catch (Exception paginatorEx)
                {
                    loadingWindow?.Close();
                    throw;
                }
            }
            else
            {
                WriteLog("用户取消了打印");
            }
            
            WriteLog("========== 打印操作完成 ==========");
        }
        catch (Exception ex)
        {
            WriteLog("打印失败: " + ex.Message);
            WriteLog("堆栈跟踪: " + ex.StackTrace);
            ThemedMessageBox.Show(Loc.F("打印失败：{0}\n\n详细信息已记录到 debug.log 文件中。", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
#endif

    /// <summary>
    /// Renders a single page at twice the scale that fits the printable area, so the printout stays
    /// sharp. For example, a 600 x 800 page printed into 720 x 960 has a fit scale of 1.2 and is
    /// rendered at 2.4.
    /// </summary>
    private BitmapSource RenderPageForPrint(PdfPageViewModel page, int pageIndex, double targetWidth, double targetHeight)
    {
        double scaleX = targetWidth / page.BaseLogicalWidth;
        double scaleY = targetHeight / page.BaseLogicalHeight;
        // 按打印区域缩放的 2 倍渲染，保证打印清晰
        double renderScale = Math.Min(scaleX, scaleY) * 2;

        // 获取旋转参数
        int rotation = page.Rotation;

        // 使用线程安全方式渲染
        _renderLock.Wait();
        BitmapSource originalBitmap;
        try
        {
            using var threadDoc = _pdfDocument!.CreateThreadLocalDocument();
            // The page is rendered unrotated (rotation 0). Stroke coordinates are in unrotated
            // page space, so they are drawn first and the whole bitmap is rotated last.
            originalBitmap = threadDoc.RenderToBitmapSource(pageIndex, renderScale, 0);
        }
        finally
        {
            _renderLock.Release();
        }

        // A page without strokes skips the round trip through the pixel buffer and GDI+.
        if (page.Strokes.Count == 0)
        {
            // 没有标注：直接旋转返回
            return RotateBitmap(originalBitmap, rotation);
        }

        // 处理标注
        int originalWidth = originalBitmap.PixelWidth;
        int originalHeight = originalBitmap.PixelHeight;
        // This is the factor applied to stroke coordinates and widths. With renderScale 3.0 it is
        // 2.25, so a stroke point at x = 100 lands on pixel 225.
        double bitmapScale = renderScale * 72.0 / 96.0;
        // The stride assumes 4 bytes per pixel. CopyPixels and the 32bpp GDI+ bitmap below share
        // the same B, G, R, A byte order, so the buffer can be copied over unchanged.
        int stride = originalWidth * 4;
        var pixels = new byte[originalHeight * stride];
        originalBitmap.CopyPixels(pixels, stride, 0);
        // Highlights are painted into the raw pixels first. DrawStrokeOnGraphics skips highlight
        // strokes, so they are not drawn a second time on top.
        Annotations.HighlightPainter.Paint(pixels, originalWidth, originalHeight, stride,
            page.Strokes, new System.Windows.Media.Matrix(bitmapScale, 0, 0, bitmapScale, 0, 0));
        var pixelBitmap = new System.Drawing.Bitmap(originalWidth, originalHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bitData = pixelBitmap.LockBits(
            new System.Drawing.Rectangle(0, 0, originalWidth, originalHeight),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitData.Scan0, pixels.Length);
        pixelBitmap.UnlockBits(bitData);

        // 创建 Graphics 并绘制标注（和导出PDF一样的做法）
        using (Graphics graphics = Graphics.FromImage(pixelBitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // 绘制所有标注
            foreach (var stroke in page.Strokes)
            {
                DrawStrokeOnGraphics(graphics, stroke, bitmapScale);
            }
        }

        // 锁定像素，直接交给 BitmapSource.Create
        var pd = pixelBitmap.LockBits(new System.Drawing.Rectangle(0, 0, pixelBitmap.Width, pixelBitmap.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var annotatedSource = BitmapSource.Create(
                pixelBitmap.Width, pixelBitmap.Height,
                96 * renderScale, 96 * renderScale,
                PixelFormats.Bgra32, null,
                pd.Scan0, pd.Stride * pixelBitmap.Height, pd.Stride);
            annotatedSource.Freeze();

            // 旋转返回
            return RotateBitmap(annotatedSource, rotation);
        }
        finally
        {
            // The bits stay locked until BitmapSource.Create has read from Scan0. They are
            // unlocked before the bitmap is disposed.
            pixelBitmap.UnlockBits(pd);
            pixelBitmap.Dispose();
        }
    }

    /// <summary>
    /// 旋转 BitmapSource
    /// </summary>
#if REPEAT // RotateBitmap(BitmapSource,int): built from MainWindow.PdfExport.cs
    private static BitmapSource RotateBitmap(BitmapSource source, int rotation)
    {
        // Brings any multiple of 90 into 0..359, negative values included. For example, -90
        // becomes 270 and 450 becomes 90.
        rotation = ((rotation % 360) + 360) % 360;  // 归一化到 0-359
        
        if (rotation == 0)
            return source;  // 不旋转
        
        // The transformed bitmap is frozen so it can be used from threads other than the one that
        // created it.
        var transformedBitmap = new TransformedBitmap(source, new System.Windows.Media.RotateTransform(rotation));
        transformedBitmap.Freeze();
        return transformedBitmap;
    }
#endif

    /// <summary>
    /// 生成带标注的PDF（每页渲染成图片后合成 PDF）
    /// </summary>
#if REPEAT // GenerateAnnotatedPdfAsync(string,TextBlock): built from MainWindow.PdfExport.cs
    private async Task GenerateAnnotatedPdfAsync(string outputPath, TextBlock? progressText = null)
    {
        if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath))
        {
            throw new InvalidOperationException(Loc.T("没有打开的PDF文档"));
        }

        // The GUID makes the temp folder unique for each export, so two exports never share page
        // files. The finally block deletes it whether the export succeeds or fails.
        string tempDir = Path.Combine(Path.GetTempPath(), "OrchidNote_" + Guid.NewGuid().ToString());
        WriteLog("创建临时目录: " + tempDir);
        Directory.CreateDirectory(tempDir);

        try
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                var page = _pages[i];
                WriteLog($"开始渲染第 {i + 1} 页");
                
                if (progressText != null)
                {
                    // Dispatcher.Invoke is used because after an await the method is not
                    // guaranteed to be on the UI thread that owns progressText.
                    Dispatcher.Invoke(() =>
                    {
                        progressText.Text = Loc.F("正在处理第 {0}/{1} 页...", i + 1, _pages.Count);
                    });
                }
                
                BitmapSource pageImage = await RenderPageWithAnnotationsAsync(page, i);
                
                // Files are named by page index. The second loop rebuilds the same paths, so both
                // loops must use the same name pattern.
                string tempFilePath = Path.Combine(tempDir, $"page_{i}.png");
                SaveBitmapSourceToPng(pageImage, tempFilePath);
                
                Logger.Verbose($"第 {i + 1} 页已保存到: {tempFilePath}");
            }

            if (progressText != null)
            {
                Dispatcher.Invoke(() =>
                {
                    progressText.Text = Loc.T("正在合并PDF...");
                });
            }

            WriteLog("开始创建PDF文档");

            var images = new List<ImagePdfWriter.PageImage>();
            for (int i = 0; i < _pages.Count; i++)
            {
                var size = _pdfDocument.PageSizes[i];
                // The PNG is already rotated, so for 90 and 270 the page width and height are
                // swapped to match it. For example, a 595 x 842 page with Rotation 90 is written
                // as 842 x 595.
                int rot = (_pages[i].Rotation % 360 + 360) % 360;
                bool swapped = rot == 90 || rot == 270;
                images.Add(new ImagePdfWriter.PageImage(
                    Path.Combine(tempDir, $"page_{i}.png"),
                    swapped ? size.Height : size.Width,
                    swapped ? size.Width : size.Height));
            }

            // 把当前书的书签带进导出结果（用内存里的当前值，没存盘的改动也带上）
            ImagePdfWriter.Write(outputPath, images, DocumentOutlinePanel?.CurrentTree, WriteLog);

            WriteLog("PDF文件已保存: " + Path.GetFileName(outputPath));
        }
        catch (Exception ex)
        {
            WriteLog("GenerateAnnotatedPdf 异常: " + ex.GetType().Name);
            WriteLog("异常消息: " + ex.Message);
            WriteLog("堆栈跟踪: " + ex.StackTrace);
            // The original exception is kept as the inner exception. Its full text also goes into
            // the message that is shown to the user.
            throw new Exception(Loc.F("生成PDF时出错: {0}\n详细信息: {1}", ex.Message, ex.ToString()), ex);
        }
        finally
        {
            // A failed cleanup is only logged, so it cannot replace the exception from the try
            // block.
            try
            {
                if (Directory.Exists(tempDir))
                {
                    WriteLog("清理临时目录: " + tempDir);
                    Directory.Delete(tempDir, true);
                }
            }
            catch (Exception ex)
            {
                WriteLog("清理临时文件失败: " + ex.Message);
            }
        }
    }
#endif

    /// <summary>
    /// 渲染带标注的PDF页面（异步版本，使用线程安全的渲染）
    /// </summary>
#if REPEAT // RenderPageWithAnnotationsAsync(PdfPageViewModel,int): built from MainWindow.PdfExport.cs
    private async Task<BitmapSource> RenderPageWithAnnotationsAsync(PdfPageViewModel page, int pageIndex)
    {
        // A fixed 3x scale is used for the shared PDF, whatever the screen zoom.
        double renderScale = 3.0;

        // 获取旋转参数（归一化到 0-360 度范围）
        int rotation = ((page.Rotation % 360) + 360) % 360;

        // 使用线程安全方式渲染
        await _renderLock.WaitAsync();
        BitmapSource originalBitmap;
        try
        {
            // Each render opens its own thread-local document, and the lock lets only one renderer
            // run at a time.
            using var threadDoc = _pdfDocument!.CreateThreadLocalDocument();
            originalBitmap = threadDoc.RenderToBitmapSource(pageIndex, renderScale, 0);
        }
        finally
        {
            _renderLock.Release();
        }

        // 处理标注
        int originalWidth = originalBitmap.PixelWidth;
        int originalHeight = originalBitmap.PixelHeight;
        double bitmapScale = renderScale * 72.0 / 96.0;
        int stride = originalWidth * 4;

        var pixels = new byte[originalHeight * stride];
        originalBitmap.CopyPixels(pixels, stride, 0);
        HighlightPainter.Paint(pixels, originalWidth, originalHeight, stride,
            page.Strokes, new System.Windows.Media.Matrix(bitmapScale, 0, 0, bitmapScale, 0, 0));

        var pixelBitmap = new System.Drawing.Bitmap(originalWidth, originalHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bitData = pixelBitmap.LockBits(new System.Drawing.Rectangle(0, 0, originalWidth, originalHeight),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        Marshal.Copy(pixels, 0, bitData.Scan0, pixels.Length);
        pixelBitmap.UnlockBits(bitData);
        using (Graphics graphics = Graphics.FromImage(pixelBitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // SourceOver blends translucent strokes over the page instead of replacing the pixels
            // underneath.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            // 高质量绘制
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

            foreach (var stroke in page.Strokes)
            {
                DrawStrokeOnGraphics(graphics, stroke, bitmapScale);
            }
        }

        var pd = pixelBitmap.LockBits(new System.Drawing.Rectangle(0, 0, pixelBitmap.Width, pixelBitmap.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var annotatedSource = BitmapSource.Create(
                pixelBitmap.Width, pixelBitmap.Height,
                96 * renderScale, 96 * renderScale,
                PixelFormats.Bgra32, null,
                pd.Scan0, pd.Stride * pixelBitmap.Height, pd.Stride);
            annotatedSource.Freeze();

            // 应用旋转
            return RotateBitmap(annotatedSource, rotation);
        }
        finally
        {
            pixelBitmap.UnlockBits(pd);
            pixelBitmap.Dispose();
        }
    }
#endif

    /// <summary>
    /// 在 Graphics 上绘制笔画
    /// </summary>
#if REPEAT // DrawStrokeOnGraphics(Graphics,Stroke,double): built from MainWindow.PdfExport.cs
    private void DrawStrokeOnGraphics(System.Drawing.Graphics graphics, Stroke stroke, double scale)
    {
        // 高亮层由HighlightPainter处理，避免重复
        if (Annotations.TextHighlight.IsHighlight(stroke)) return;

        var attributes = stroke.DrawingAttributes;
        var color = attributes.Color;

        var strokePoints = stroke.StylusPoints;
        // DrawLines needs at least two points, so a single-point stroke is not drawn.
        if (strokePoints.Count < 2) return;

        var points = new System.Drawing.PointF[strokePoints.Count];
        for (int i = 0; i < strokePoints.Count; i++)
        {
            points[i] = new System.Drawing.PointF(
                (float)(strokePoints[i].X * scale),
                (float)(strokePoints[i].Y * scale));
        }

        // The pen width is scaled by the same factor as the points, so strokes keep their
        // thickness relative to the page.
        float penWidth = (float)(attributes.Width * scale);

        if (attributes.IsHighlighter)
        {
            // 高亮笔：使用半透明的笔画颜色
            using (var pen = new System.Drawing.Pen(
                System.Drawing.Color.FromArgb(128, color.R, color.G, color.B),
                penWidth))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                try
                {
                    graphics.DrawLines(pen, points);
                }
                catch (Exception ex)
                {
                    // 忽略渲染错误
                }
            }
        }
        else
        {
            // 普通笔：使用实际颜色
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
                catch (Exception ex)
                {
                    // 忽略渲染错误
                }
            }
        }
    }
#endif


    /// <summary>
    /// 保存 BitmapSource 到 PNG 文件
    /// </summary>
#if REPEAT // SaveBitmapSourceToPng(BitmapSource,string): built from MainWindow.PdfExport.cs
    private void SaveBitmapSourceToPng(BitmapSource bitmapSource, string filePath)
    {
        // FileMode.Create overwrites an existing file of the same name.
        using (var fileStream = new FileStream(filePath, FileMode.Create))
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            encoder.Save(fileStream);
        }
    }
#endif

#if REPEAT // PdfImage_Loaded(object,RoutedEventArgs): built from MainWindow.PdfExport.cs
    private void PdfImage_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Image image)
        {
            // The page view model is found through the image's parent Grid. If the parent is not a
            // Grid, nothing happens.
            if ((VisualTreeHelper.GetParent(image) as Grid)?.DataContext is PdfPageViewModel page)
            {
                page.RefreshImageForTheme();
            }
        }
    }
#endif

#if REPEAT // ApplyInvertEffectToImage(Image): built from MainWindow.PdfExport.cs
    private void ApplyInvertEffectToImage(Image image)
    {
    }
#endif

    /// <summary>
    /// 反转图像颜色（B、G、R 通道，Alpha 不变）
    /// </summary>
#if REPEAT // InvertBitmapColors(BitmapSource): built from MainWindow.PdfExport.cs
    private BitmapSource InvertBitmapColors(BitmapSource source)
    {
        try
        {
            var format = PixelFormats.Bgra32;
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            int stride = width * 4;
            var pixels = new byte[height * stride];
            // The stride assumes 4 bytes per pixel, matching the Bgra32 format used to rebuild the
            // image.
            source.CopyPixels(pixels, stride, 0);

            // Only the B, G and R bytes are changed; every fourth byte, the alpha, is left as it
            // is.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte blue = pixels[i];
                byte green = pixels[i + 1];
                byte red = pixels[i + 2];
                pixels[i] = InvertColorWithOffset(blue, 65);
                pixels[i + 1] = InvertColorWithOffset(green, 65);
                pixels[i + 2] = InvertColorWithOffset(red, 65);
            }

            var inverted = BitmapSource.Create(width, height, source.DpiX, source.DpiY, format, null, pixels, stride);
            inverted.Freeze();
            return inverted;
        }
        catch (Exception ex)
        {
            WriteLog("反转图像颜色失败: " + ex.Message);
            // If the inversion fails, the unchanged source is returned, so the caller always gets
            // an image back.
            return source;
        }
    }
#endif

    /// <summary>
    /// 反色并按原亮度加上一部分偏移
    /// </summary>
#if REPEAT // InvertColorWithOffset(byte,int): built from MainWindow.PdfExport.cs
    private byte InvertColorWithOffset(byte originalValue, int baseOffset)
    {
        int inverted = 255 - originalValue;
        double brightness = originalValue / 255.0;
        // The offset grows with the original brightness. For example, 200 becomes 55 + (int)(65 ×
        // 0.784) = 55 + 50 = 105. Black (0) stays at 255, and white (255) becomes 65 instead of 0.
        int offset = (int)(baseOffset * brightness);
        int result = inverted + offset;
        // The result is clamped to 0..255 before the cast to byte, so it never wraps around.
        return (byte)Math.Min(255, Math.Max(0, result));
    }
#endif

    /// <summary>
    /// 在可视树中查找指定类型（可选指定名称）的子元素
    /// </summary>
#if REPEAT // FindVisualChild: built from MainWindow.PdfExport.cs
    private T? FindVisualChild<T>(DependencyObject parent, string? name = null) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // The search is depth-first and returns the first match. A child of the right type
            // with the wrong name is still searched below.
            if (child is T match && (name == null || (child is FrameworkElement element && element.Name == name)))
            {
                return match;
            }

            var found = FindVisualChild<T>(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
#endif

    #region Toolbar Dragging
#if REPEAT // Toolbar_MouseLeftButtonDown(object,MouseButtonEventArgs): built from MainWindow.PdfExport.cs
    private void Toolbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border toolbarBorder)
        {
            _isDraggingToolbar = true;
            _toolbarDragStartPoint = e.GetPosition(this);
            _toolbarDragDistance = 0;
            // Whether the press began on the grip is recorded now, because the drag distance is
            // measured from this point later.
            _toolbarPressOnGrip = IsPointOverGrip(e);
            // Capturing the mouse keeps move and release events coming even after the cursor
            // leaves the toolbar.
            toolbarBorder.CaptureMouse();
            e.Handled = true;
        }
    }
#endif
    #endregion Toolbar Dragging
}
