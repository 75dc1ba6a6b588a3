using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using PdfAnnotator.Annotations;
using PdfAnnotator.Forms;
using PdfAnnotator.Localization;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.Printing;
using Clipboard = System.Windows.Clipboard;
using ColorConverter = System.Windows.Media.ColorConverter;
using DrawBitmap = System.Drawing.Bitmap;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Graphics = System.Drawing.Graphics;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a frozen copy of src with the strokes burned in. strokeScale maps stroke
        /// coordinates to pixels, so 2.0 puts a point at (10, 20) on pixel (20, 40). Highlighters
        /// are painted first, so the other ink lands on top of them.
        /// </summary>
        private BitmapSource DrawStrokesOnBitmap(BitmapSource src, StrokeCollection strokes,
                                                  double strokeScale)
        {
            // GDI+ Format32bppArgb stores bytes as B, G, R, A, the same layout as WPF Bgra32, so
            // the buffer moves between the two without any channel swap.
            var pixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;

            // 1) 源图转成 BGRA32，再拷出像素
            var converted = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int w = converted.PixelWidth, h = converted.PixelHeight, stride = w * 4;
            var pixels = new byte[h * stride];
            converted.CopyPixels(pixels, stride, 0);

            // 2) 荧光笔先画进像素缓冲
            PdfAnnotator.Annotations.HighlightPainter.Paint(pixels, w, h, stride, strokes,
                new System.Windows.Media.Matrix(strokeScale, 0, 0, strokeScale, 0, 0));

            // 3) 其余笔迹用 GDI+ 画在这块缓冲上
            using var bmp = new DrawBitmap(w, h, pixelFormat);

            // 把像素缓冲拷进位图
            var bData = bmp.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, pixelFormat);
            // Copies the whole buffer in one block. This relies on a 32-bit GDI+ bitmap having a
            // stride of exactly w * 4, the same as the buffer's.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bData.Scan0, pixels.Length);
            bmp.UnlockBits(bData);

            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // Every stroke in the collection is passed here, including the ones
                // HighlightPainter already painted.
                foreach (var stroke in strokes)
                {
                    DrawStrokeOnGraphics(g, stroke, strokeScale);
                }
            }

            // 再把 bmp 转回 WPF BitmapSource 返回
            var rect = new Rectangle(0, 0, w, h);
            var bmpData = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, pixelFormat);
            try
            {
                // BitmapSource.Create copies the locked pixels, so the finally block can unlock
                // after the result exists. Freeze lets the result be used from other threads.
                var bs = BitmapSource.Create(w, h, src.DpiX, src.DpiY, PixelFormats.Bgra32, null, bmpData.Scan0, bmpData.Stride * h, bmpData.Stride);
                bs.Freeze();
                return bs;
            }
            finally
            {
                bmp.UnlockBits(bmpData);
            }
        }

        // 角度归一到 [0, 360)
        private static int NormalizeRotation(int r) => ((r % 360) + 360) % 360;

        /// <summary>
        /// Counts pages whose normalized rotation is non-zero, so 360 and -360 count as unrotated.
        /// Normalizing -90 gives 270, and 450 gives 90.
        /// </summary>
        private int RotatedPageCount => _pages.Count(p => NormalizeRotation(p.Rotation) != 0);

        /// <summary>当前文件为什么写不进旋转（原因文字）；permanent 表示原因来自文档本身。</summary>
        private string RotationBlockReason(out bool permanent)
        {
            // Only a reason reported by the document sets permanent. The read-only flag and file
            // errors leave it false.
            permanent = false;

            // With no open file nothing is blocked, so null is returned.
            if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath))
            {
                return null;
            }

            string blocked = _pdfDocument.RewriteBlockReason;

            if (blocked != null)
            {
                permanent = true;

                return blocked;
            }

            try
            {
                if ((File.GetAttributes(_currentPdfPath) & FileAttributes.ReadOnly) != 0)
                {
                    return Loc.T("文件是只读的");
                }
            }
            catch (Exception ex)
            {
                // A failure reading the attributes, such as a missing file, is itself shown as the
                // reason.
                return ex.Message;
            }

            return null;
        }

        private int PendingRotationCount
        {
            get
            {
                // Also zero while the page manager is open, and after SkipRotationWrite gave up on
                // this path.
                if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath)
                    || string.IsNullOrEmpty(_currentFileHash) || _annotationDb == null
                    || PageManager.IsOpen
                    || _rotationWriteSkipped.Contains(_currentPdfPath)
                    || RotatedPageCount == 0)
                {
                    return 0;
                }

                // Rotations that cannot be written count as zero, so they never trigger the save
                // prompt on leaving.
                return (RotationBlockReason(out _) is null) ? RotatedPageCount : 0;
            }
        }

        /// <summary>
        /// 第一次旋转时，如果旋转存不进文件，就说明原因：旋转只在本程序里显示。
        /// 每份文档只提示一次。
        /// </summary>
        private void NotifyIfRotationDisplayOnly()
        {
            // Fires only when the first page gets rotated. HashSet.Add returns false for a path
            // already notified, so each path is told at most once. The path is marked before the
            // reason is checked.
            if (string.IsNullOrEmpty(_currentPdfPath) || RotatedPageCount != 1 || !_rotationNoticeShown.Add(_currentPdfPath))
            {
                return;
            }

            string reason = RotationBlockReason(out bool permanent);

            if (reason is null)
            {
                return;
            }

            Toast.Show(Loc.F(permanent ? "{0}，旋转仅在 OrchidNote 中显示" : "{0}，旋转暂时仅在 OrchidNote 中显示", reason),
                ToastKind.Info, durationMs: 6000);
        }

        /// <summary>
        /// 打开文档时已有旋转却暂时存不进文件，就提示一次；原因来自文档本身或能保存时不提示。
        /// </summary>
        private void NotifyDisplayOnlyRotationsOnOpen()
        {
            if (RotatedPageCount == 0 || string.IsNullOrEmpty(_currentPdfPath))
            {
                return;
            }

            string reason = RotationBlockReason(out bool permanent);

            // Reasons that come from the document itself are not shown on open.
            if (reason is null || permanent)
            {
                return;
            }

            // Marking the path here stops NotifyIfRotationDisplayOnly from showing the same toast
            // again for this document.
            _rotationNoticeShown.Add(_currentPdfPath);

            Toast.Show(Loc.F("{0}，旋转暂时仅在 OrchidNote 中显示", reason), ToastKind.Info, durationMs: 6000);
        }

        /// <summary>
        /// 有未保存的旋转、对象编辑或表单填写。
        /// </summary>
        private bool HasPendingPageChanges
        {
            get => PendingRotationCount > 0 || (ObjectEditSession.Current?.IsDirty ?? false) || HasPendingFormFills;
        }

        private string PendingPageChangesText()
        {
            int forms = PendingFormFillCount;
            bool rest = PendingRotationCount > 0 || (ObjectEditSession.Current?.IsDirty ?? false);

            // When only form fills are pending, the page summary is left out entirely.
            if (forms > 0 && !rest)
            {
                return Loc.F("表单填写 {0} 项未保存", forms);
            }

            return forms > 0 ? Loc.F("{0}；表单填写 {1} 项", PendingPagesText(), forms) : PendingPagesText();
        }

        private string PendingPagesText()
        {
            var session = ObjectEditSession.Current;
            var edited = session?.IsDirty == true ? session.SnapshotEdits().Keys.ToHashSet() : new HashSet<int>();
            // Rotated pages count only when PendingRotationCount allows it, so rotations that
            // cannot be saved stay out of the text.
            var rotated = PendingRotationCount > 0
                ? Enumerable.Range(0, _pages.Count).Where(i => NormalizeRotation(_pages[i].Rotation) != 0).ToHashSet()
                : new HashSet<int>();
            // Pages that are both rotated and edited count once: rotated {0, 2} and edited {2, 5}
            // give 3.
            int dirty = edited.Union(rotated).Count();

            return edited.Count > 0 && rotated.Count > 0
                ? Loc.F("{0} 页修改未保存（旋转 {1} 页、编辑 {2} 页）", dirty, rotated.Count, edited.Count)
                : Loc.F("{0} 页修改未保存", dirty);
        }

        /// <summary>
        /// 设置页面显示方向：横竖变了就换宽高，清掉选区，重载页图，并记入标注库。
        /// </summary>
        private void SetPageDisplayRotation(PdfPageViewModel vm, int rotation)
        {
            int before = vm.Rotation;
            vm.Rotation = NormalizeRotation(rotation);

            WriteLog($"页面 {vm.PageNumber + 1} 旋转: {before}° → {vm.Rotation}°");

            // Width and height swap only when the quarter-turn parity changes: 0→90 swaps, 90→270
            // does not.
            if ((before % 180 == 0) != (vm.Rotation % 180 == 0))
            {
                (vm.PageWidth, vm.PageHeight) = (vm.PageHeight, vm.PageWidth);
            }

            ClearTextSelectionStateForRotation(vm);

            // The image is dropped and the layout updated before the visibility pass and the
            // reload, so both see the swapped page size.
            vm.UnloadImage();
            UpdateLayout();
            VisibilityCheck_Tick(this, EventArgs.Empty);
            vm.LoadImageAsync();

            // Saving to the annotation store keeps the display rotation.
            SaveAnnotations(false, false);

            UpdateObjectEditBar();
        }

        /// <summary>
        /// 离开当前文档前让用户决定是否保存页面修改；返回 false 表示取消离开。
        /// closing 表示是关窗口的路径。
        /// </summary>
        private async Task<bool> ResolvePageChangesBeforeLeaveAsync(bool closing)
        {
            // Open text edits and form fields are committed first, so HasPendingPageChanges sees
            // them.
            ObjectEditLayer.CommitAllTextEdits();

            FormFieldLayer.CommitAll();

            if (!HasPendingPageChanges)
            {
                if (ObjectEditSession.Current != null)
                {
                    EndObjectEdit(restoreTool: !closing);
                }

                return true;
            }

            var choice = ThemedMessageBox.Show(this,
                PendingRotationCount > 0 ? Loc.F("{0}。\n\n离开前保存到文件吗？放弃修改的话，旋转过的页会转回原方向。", PendingPageChangesText())
                                         : Loc.F("{0}。\n\n离开前保存到文件吗？", PendingPageChangesText()),
                Loc.T("保存修改"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                Loc.T("保存"), Loc.T("放弃修改"));

            if (choice == MessageBoxResult.Cancel)
            {
                return false;
            }

            if (choice == MessageBoxResult.No)
            {
                // The pages are not re-rendered, since the document is being left.
                DiscardPageChanges(rerender: false, restoreTool: !closing);

                return true;
            }

            // Leaving goes ahead unless saving failed. When closing, quiet suppresses the save
            // notices.
            return await SavePageChangesAsync(reload: false, quiet: closing, restoreTool: !closing)
                   != PageSaveResult.Failed;
        }

        /// <summary>丢弃对象编辑、表单填写和旋转；旋转过的页转回原方向。</summary>
        private void DiscardPageChanges(bool rerender, bool restoreTool)
        {
            ObjectEditLayer.CommitAllTextEdits();

            if (ObjectEditSession.Current != null)
            {
                EndObjectEdit(restoreTool);
            }

            FormFieldLayer.CommitAll();
            _formSession?.DiscardAll();

            bool rotated = false;

            foreach (var p in _pages)
            {
                if (NormalizeRotation(p.Rotation) != 0)
                {
                    rotated = true;
                    // With rerender, SetPageDisplayRotation already saves annotations for each
                    // page. Without it, Rotation is set directly, and the single save below
                    // records the change.
                    if (rerender)
                    {
                        SetPageDisplayRotation(p, 0);
                    }
                    else
                    {
                        p.Rotation = 0;
                    }
                }
            }

            if (rotated && !rerender)
            {
                SaveAnnotations(false, false);
            }

            UpdateObjectEditBar();
        }

        private async Task ResolvePageChangesThenCloseAsync()
        {
            try
            {
                if (!await ResolvePageChangesBeforeLeaveAsync(closing: true))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure while resolving is logged, and the window still closes.
                WriteLog($"[保存页面修改] 关窗口前处理失败: {ex}");
            }

            // Set before Close, so the flag is already true while the window closes.
            _closeAfterPageChanges = true;

            Close();
        }

        private static string PageList(IEnumerable<int> pages)
        {
            var list = pages.ToList();

            // Page indices are 0-based and shown 1-based, at most eight of them: indices 0 to 9
            // give 1 through 8 plus the "等" suffix.
            return string.Join("、", list.Take(8).Select(p => p + 1)) + (list.Count > 8 ? Loc.T(" 等") : "");
        }

        /// <summary>记下当前页位置，再清掉当前文档状态。</summary>
        private void ForgetDocumentAfterReplace(string path)
        {
            // The last page is not recorded while a page restore is in progress.
            if (_cachedPageIndex >= 0 && !_isRestoringPage)
            {
                _pageStateManager.UpdateLastPage(path, _cachedPageIndex, _cachedIntraFraction);
            }

            _pages.Clear();
            _currentFileHash = null;
            _currentPdfPath = null;
            _annotationsDirty = false;
        }

        private void SkipRotationWrite(string path, string reason, bool quiet)
        {
            // Recording the path makes PendingRotationCount return 0 for it from now on, so its
            // rotations are no longer offered for saving.
            _rotationWriteSkipped.Add(path);

            WriteLog("[保存页面修改] 旋转不写入 " + Path.GetFileName(path) + "：" + reason);

            if (!quiet)
            {
                Toast.Show(Loc.T("旋转未能保存到文件，仅在 OrchidNote 中显示"), ToastKind.Info, durationMs: 6000);
            }
        }

        /// <summary>删除文件，失败就忽略。</summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }

        // 侧栏 / 学习栏的宽随界面缩放
        private static double SidebarWidth => 280 * UiScale.Value;
        /// <summary>
        /// At UiScale 1.25 these minimums become 250 and 375.
        /// </summary>
        private static double SidebarMinWidth => 200 * UiScale.Value;
        private static double LearningMinWidth => 300 * UiScale.Value;

        /// <summary>
        /// 把需要随界面缩放的区域挂到 <see cref="UiScale"/> 上；缩放变了再调整栏宽。
        /// </summary>
        private void InitUiScale()
        {
            var sized = new FrameworkElement[]
            {
                SidebarContainer,
                ToolbarCanvas, PageNavPillHost, ZoomPill,
                LearningPanel, AskComposer, ToastHostPanel,
            };
            foreach (var e in sized)
            {
                UiScale.Attach(e);
            }
            // UiScale.Apply ran before this window existed, so the window takes its text mode here.
            UiScale.ApplyTextMode(this);

            UiScale.Changed += OnUiScaleChanged;
            Closed += (_, _) => UiScale.Changed -= OnUiScaleChanged;
        }

#if REPEAT // OnUiScaleChanged(double): built from MainWindow.Selection.cs
        private void OnUiScaleChanged(double old)
        {
            // Example: a scale change from 1.0 to 1.25 turns a 280-wide file column into 350.
            double ratio = UiScale.Value / old;

            // 侧栏列宽按比例缩放
            if (IsSidebarOpen)
            {
                FileBrowserColumn.MinWidth = SidebarMinWidth;
                FileBrowserColumn.Width = new GridLength(FileBrowserColumn.ActualWidth * ratio);
            }

            // 学习栏的偏好宽也按比例缩放；开着的话再按可用空间夹取
            _learningPanelWidth *= ratio;
            if (_isLearningPanelOn && LearningColumn.ActualWidth > 0)
            {
                // The learning panel may use the viewer width minus the file column minus 410. If
                // that is below LearningMinWidth, the minimum wins.
                double reader = PdfReaderView.ActualWidth - FileBrowserColumn.Width.Value - 410;
                _learningPanelWidth = Math.Max(LearningMinWidth, Math.Min(_learningPanelWidth, reader));
                LearningColumn.MinWidth = LearningMinWidth;
                LearningColumn.Width = new GridLength(_learningPanelWidth);
            }

            // 栏宽变了，Fit 模式下重新适配
            FitAfterPanels();
        }
#endif

        /// <summary>侧栏当前是否可见。</summary>
#if REPEAT // IsSidebarOpen: built from MainWindow.Selection.cs
        private bool IsSidebarOpen => SidebarContainer.Visibility == Visibility.Visible;
#endif

#if REPEAT // UpdateSidebarButtons(bool): built from MainWindow.Selection.cs
        private void UpdateSidebarButtons(bool open)
        {
            var icon = TryFindResource(open ? "PanelLeftCloseIcon" : "PanelLeftIcon") as Geometry;
            string tip = open ? Loc.T("隐藏侧边栏") : Loc.T("显示侧边栏");

            foreach (FrameworkElement button in new FrameworkElement[] { ToggleFileBrowserButton, TitleBarSidebarButton })
            {
                if (icon != null)
                {
                    button.Tag = icon;
                }

                ScreenTip.SetTitle(button, tip);
            }
        }
#endif

        /// <summary>栏宽变了，Fit 模式下重新适配宽度。</summary>
#if REPEAT // FitAfterPanels(): built from MainWindow.Selection.cs
        private void FitAfterPanels()
        {
            if (IsFitMode && _pdfDocument != null && _pages.Count > 0)
            {
                // Runs later at Background priority, after pending layout work.
                Dispatcher.InvokeAsync(FitToWidthNow, DispatcherPriority.Background);
            }
        }
#endif

        /// <summary>算 Fit 模式下的缩放比例；算不出返回 0。</summary>
        private double FitWidthScale()
        {
            if (_pages.Count == 0 || MainScrollViewer is null)
            {
                return 0;
            }

            // Only the first page is measured, so documents with mixed page sizes fit by page 0.
            var sample = _pages[0];

            // 横放的页按高当宽
            double logicalW = sample.Rotation is 90 or 270 ? sample.BaseLogicalHeight : sample.BaseLogicalWidth;

            UpdateLayout(); // 侧栏宽写进 Width 后还没排版，ActualWidth 读到的是上一个值
            // 12 is kept out of the viewer width as a margin.
            double available = MainScrollViewer.ActualWidth - VerticalScrollBarThickness;

            // Returns 0 for a zero-width page or for a viewer no wider than 100.
            if (logicalW <= 0 || available <= 100)
            {
                return 0;
            }

            return Math.Clamp(FitWidthScaleFor(available, logicalW, _pages.Count), ZoomSlider.Minimum, ZoomSlider.Maximum);
        }

        /// <summary>
        /// 学习栏或双页开着而页面放不下时临时缩小；放得下了就还原之前的固定比例。
        /// </summary>
        private void UpdatePanelZoom()
        {
            if (IsFitMode || _pdfDocument == null || _pages.Count == 0)
            {
                return;
            }

            // While the page is temporarily shrunk, _zoomBeforePanel holds the user's fixed zoom.
            // Otherwise the current zoom is the reference.
            double panelZoom = _zoomBeforePanel ?? _currentZoom;
            double next = panelZoom;

            if (_isLearningPanelOn || IsSpreadActive)
            {
                double fit = FitWidthScale();

                if (fit > 0)
                {
                    next = Math.Min(panelZoom, fit);
                }
            }

            // Differences under 0.005 count as equal. Example: with a fixed zoom of 150% and a fit
            // of 120%, the slider goes to 120% and 150% is remembered. Once the fit reaches 150%
            // again, the slider returns to 150% and the memory is cleared.
            if (Math.Abs(next - panelZoom) < 0.005)
            {
                if (_zoomBeforePanel.HasValue)
                {
                    _zoomBeforePanel = null;
                    SetPanelZoom(panelZoom);
                    WriteLog($"右侧栏关了 / 放得下了：还原固定比例 {panelZoom:P0}");
                }

                return;
            }

            _zoomBeforePanel = panelZoom;

            // The slider moves only when the target differs from the current zoom by more than
            // 0.001.
            if (Math.Abs(next - _currentZoom) > 0.001)
            {
                SetPanelZoom(next);
                WriteLog($"右侧栏开着，页面放不下：临时缩到 {next:P0}（原 {panelZoom:P0}）");
            }
        }

        /// <summary>
        /// 改缩放滑块的值；期间打上标记，滑块事件据此知道这是面板引起的缩放。
        /// </summary>
        private void SetPanelZoom(double zoom)
        {
            // The flag is cleared in finally, so an exception from the slider change cannot leave
            // it set.
            _settingPanelZoom = true;

            try
            {
                ZoomSlider.Value = Math.Clamp(zoom, ZoomSlider.Minimum, ZoomSlider.Maximum);
            }
            finally
            {
                _settingPanelZoom = false;
            }
        }

        /// <summary>
        /// 当前是否是会画出墨迹的工具（笔、荧光笔、矩形），且不在移动 / 划词 / 橡皮擦模式。
        /// </summary>
        private bool IsInkToolActive => !_isMoveMode && !_isTextSelectionMode && !_isEraserMode
                                        && _lastClickedTool is "Pen" or "Highlighter" or "Rect";

        // ───────── 手写笔 ─────────
        /// <summary>开启了用笔直接书写，且当前在划词或移动模式。</summary>
        private bool PenDirectInkApplies => _penDirectInk && (_isTextSelectionMode || _isMoveMode);

        /// <summary>按笔的状态决定怎样覆盖当前工具：橡皮、墨水或不覆盖。只认手写笔，不认触摸。</summary>
        private PenOverride PenOverrideFor(StylusDevice sd)
        {
            // Touch and mouse get no override; only a Stylus-type tablet device does.
            if (sd?.TabletDevice is null || sd.TabletDevice.Type != TabletDeviceType.Stylus)
            {
                return PenOverride.None;
            }

            // 加密文档、页面管理、对象编辑、区域选择时不覆盖
            if (IsProtectedDocument || PageManager.IsOpen || IsObjectEditActive || _isRegionSelectMode)
            {
                return PenOverride.None;
            }

            // The inverted (eraser) end is checked before the barrel button, so it erases even
            // when no drawing tool is active.
            if (sd.Inverted)
            {
                return PenOverride.Erase;
            }

            // 按着笔杆键：能写字就当橡皮
            if (IsBarrelPressed(sd))
            {
                // The barrel button erases only where the pen would otherwise draw.
                return (IsInkToolActive || PenDirectInkApplies) ? PenOverride.Erase : PenOverride.None;
            }

            if (PenDirectInkApplies)
            {
                return PenOverride.Ink;
            }

            return PenOverride.None;
        }

        /// <summary>
        /// 笔杆键是否按下；读取失败当作没按。
        /// </summary>
        private static bool IsBarrelPressed(StylusDevice sd)
        {
            // Any exception while reading the buttons is swallowed and treated as not pressed.
            try
            {
                foreach (StylusButton b in sd.StylusButtons)
                {
                    if (b.Guid == StylusPointProperties.BarrelButton.Id
                        && b.StylusButtonState == StylusButtonState.Down)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// 给页面滚动容器挂上笔悬停监听，随笔的状态切换覆盖。
        /// </summary>
        private void HookPenHover(ScrollViewer sv)
        {
            sv.PreviewStylusInRange += (_, e) => SetPenOverride(PenOverrideFor(e.StylusDevice));
            sv.PreviewStylusInAirMove += (_, e) => SetPenOverride(PenOverrideFor(e.StylusDevice));

            // 笔离开（且没在画）就取消覆盖
            sv.PreviewStylusOutOfRange += (_, _) => { if (!_isDrawing) SetPenOverride(PenOverride.None); };
            sv.StylusLeave += (_, _) => { if (!_isDrawing) SetPenOverride(PenOverride.None); };

            // 真正的鼠标移动（不是笔）时取消覆盖
            sv.PreviewMouseMove += (_, e) => { if (e.StylusDevice == null && _penOverride != PenOverride.None) SetPenOverride(PenOverride.None); };
        }

        private void SetPenOverride(PenOverride v)
        {
            // 同值跳过：悬停事件很频繁
            if (v == _penOverride)
            {
                return;
            }

            _penOverride = v;
            RefreshPageInputLayers();
        }

        /// <summary>
        /// 刷新页面上的输入层：墨水控件的编辑模式、文字层命中和光标。
        /// </summary>
        private void RefreshPageInputLayers()
        {
            // 笔覆盖时停用表单层
            FormFieldLayer.SetActive(LinksActive && _penOverride == PenOverride.None);

            if (PagesContainer == null)
            {
                return;
            }

            foreach (var vm in _pages)
            {
                // Only pages with a realized container are updated; the rest are skipped.
                var container = PagesContainer.ItemContainerGenerator.ContainerFromItem(vm) as ContentPresenter;
                if (container == null)
                {
                    continue;
                }

                if (this.FindVisualChild<InkCanvas>(container) is { } inkCanvas)
                {
                    ApplyInkModeToCanvas(inkCanvas);
                }

                if (this.FindVisualChild<Canvas>(container, "TextSelectionLayer") is { } textLayer)
                {
                    textLayer.IsHitTestVisible = TextLayerHitTestVisible;
                    textLayer.Cursor = _isRegionSelectMode ? Cursors.Cross : null;
                }
            }
        }

        /// <summary>
        /// 文字层只在划词或区域选择模式、且没有笔覆盖时接收命中。
        /// </summary>
        private bool TextLayerHitTestVisible =>
            (_isTextSelectionMode || _isRegionSelectMode) && _penOverride == PenOverride.None;

        /// <summary>把笔的颜色、粗细和压感设置套到墨水层上（粗细按该页的墨水缩放换算）。</summary>
        private void ApplyPenAttributes(InkCanvas inkCanvas)
        {
            var attrs = inkCanvas.DefaultDrawingAttributes;

            attrs.Color = _penColor;
            attrs.IsHighlighter = false;

            // Thickness 2 on a page with ink scale 1.5 gives a width of 3.
            double widthScale = _penThickness * GetPageInkScale(inkCanvas);
            attrs.Width = widthScale;
            attrs.Height = widthScale;
            // 均匀粗细时不拟合曲线、不看压力
            attrs.FitToCurve = !_penUniform;
            attrs.IgnorePressure = _penUniform;
        }

        #region 打印

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Pending text boxes and form fields are committed first, so the snapshot includes
            // them.
            TextBoxLayer.CommitAll();
            FormFieldLayer.CommitAll();

            if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null || _pages.Count == 0)
            {
                ToastNeedDocument();

                return;
            }

            // 标注、旋转、待填表单都取这一刻的快照，打印期间再改也不影响这次打印
            string path = _currentPdfPath;

            // Rotation is passed as 0 here; page rotations reach the print job separately through
            // rotations.
            List<IAnnotatedPage> marks = _pages.Select<PdfPageViewModel, IAnnotatedPage>(vm => new AnnotatedPageData(
                new StrokeCollection(vm.Strokes.Select(s => s.Clone())),
                0, vm.BaseLogicalWidth, vm.BaseLogicalHeight)).ToList();

            var rotations = _pages.Select(p => p.Rotation).ToList();
            // fills is null when no form fills are pending.
            Dictionary<string, FormValue> fills = HasPendingFormFills ? new(_formSession.Pending) : null;

            var src = new PrintSources(path, IsProtectedDocument, marks, fills);

            // CurrentPage is clamped into 0..PageCount-1 and falls back to 0 when there is no
            // current page.
            var window = new PrintWindow(new PrintContext
            {
                PageCount = _pages.Count,
                CurrentPage = Math.Clamp(GetCurrentPageViewModel()?.PageNumber ?? 0, 0, _pages.Count - 1),
                Rotations = rotations,
                HasMarks = src.HasMarks,
                GetSource = src.Get,
            }, _settings)
            { Owner = this };

            if (window.ShowDialog() != true || window.Printer == null || window.Options == null)
            {
                // A cancelled dialog disposes the sources here. Otherwise RunPrintJobAsync owns
                // them and disposes them.
                src.Dispose();

                return;
            }

            SaveSettings();
            // The returned task is discarded. RunPrintJobAsync catches and reports its own
            // failures.
            _ = RunPrintJobAsync(window.Printer, window.Options, src, rotations, Path.GetFileName(path));
        }

        /// <summary>在后台线程打印，显示进度；结束后释放打印源。</summary>
        private async Task RunPrintJobAsync(PrinterSetup printer, PrintOptions options, PrintSources sources,
                                            IReadOnlyList<int> rotations, string fileName)
        {
            using var progress = Toast.Progress(Loc.F("正在打印「{0}」", fileName), true);

            try
            {
                var doc = await sources.Get(options.IncludeMarks);

                // LongRunning asks for a dedicated thread for the print job instead of a pool
                // thread.
                var outcome = await Task.Factory.StartNew(
                    () => PrintJob.Run(printer, doc, rotations, options, "OrchidNote - " + fileName,
                        progress.Report, progress.Token, null),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                WriteLog($"[打印] {fileName}: {outcome}");

                if (outcome == PrintJob.Outcome.Completed)
                {
                    Toast.Success(Loc.T("已发送到打印机"));

                    return;
                }

                // Any outcome other than Completed is reported as cancelled.
                Toast.Show(Loc.T("已取消打印"), ToastKind.Info, durationMs: 0);
            }
            catch (Exception ex)
            {
                WriteLog($"[打印] 失败: {ex}");
                ThemedMessageBox.Show(this, Loc.F("打印失败：{0}\n\n详细信息已记录到 debug.log 文件中。", ex.Message),
                    Loc.T("打印"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                sources.Dispose();
            }
        }

        #endregion

        /// <summary>文档是否带打开密码。</summary>
        private bool IsProtectedDocument => _pdfDocument?.HasOpenPassword ?? false;

        /// <summary>加密文档时提示（静默期间不提示）并返回 true。</summary>
        private bool BlockIfProtected()
        {
            if (!IsProtectedDocument)
            {
                return false;
            }

            if (!_protectedQuiet)
            {
                ToastProtected();
            }

            // Returns true even while quiet; only the toast is suppressed.
            return true;
        }

        /// <summary>
        /// 加密文档时拒绝切换工具，并切回划词。
        /// </summary>
        private bool RejectToolIfProtected()
        {
            if (!BlockIfProtected()) return false;
            // Switching back is queued on the dispatcher, so it runs after the current tool
            // handler returns.
            Dispatcher.BeginInvoke(new Action(() => TextSelectMode.IsChecked = true));
            return true;
        }

        /// <summary>提示加密文档只能查看，并给出另存为无密码文档的入口。</summary>
        private void ToastProtected() =>
            Toast.Show(Loc.T("加密文档只能查看"), ToastKind.Info,
                Loc.T("另存为无密码文档"), () => SaveUnprotectedCopy(), durationMs: 0);

        /// <summary>加密文档打开后：切回划词，关掉选项面板、提问框、翻译和学习栏。</summary>
        private void EnterProtectedModeIfNeeded()
        {
            if (!IsProtectedDocument)
            {
                return;
            }

            WriteLog("[密码] 加密文档，只读打开");

            // The tool is switched only when it is not already text select, avoiding a redundant
            // toggle.
            if (_lastClickedTool != "TextSelect" || !TextSelectMode.IsChecked.GetValueOrDefault())
            {
                TextSelectMode.IsChecked = true;
            }

            HideAllOptionPanels();
            if (AskComposer.IsOpen) AskComposer.Close();

            if (_isTranslationOn)
            {
                _isTranslationOn = false;
                SetToolbarToggleLit(TranslateToggleButton, false);
                UpdateAllTranslationCanvases();
            }

            // 关学习栏时不重复提示
            _protectedQuiet = true;
            try
            {
                _learningWindow?.Close();
                if (_isLearningPanelOn)
                {
                    LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
                }
            }
            finally
            {
                // Reset in finally, so a failure while closing the learning panel does not leave
                // toasts muted.
                _protectedQuiet = false;
            }

            ToastProtected();
        }
    }
}
