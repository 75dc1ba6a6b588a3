/*
 * A print dialog that collects printer, page range, copies, scaling, orientation, duplex,
 * grayscale and marks choices, and shows one selected page drawn by the engine on a scaled sheet
 * of the measured paper. Choosing a printer opens it and reads its duplex support on worker
 * threads, then measures the paper. Nearly every option change ends in RefreshPreview, which also
 * decides whether Print is enabled. Two generation counters drop background results that a newer
 * request has overtaken, and _ready mutes handlers while the constructor sets initial values.
 * Print publishes Printer and Options, writes the choices back to settings and closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Printing
{
    /// <summary>自绘的打印设置窗口：所见即所得的纸面预览 + 打印机原生的页面设置。</summary>
    public partial class PrintWindow : CardWindow
    {
        private readonly PrintContext _context;
        private readonly AppSettings _settings;
        /// <summary>
        /// The opened printer for the current selection; null while connecting, after a failed
        /// open, or with no printers installed, and Print stays disabled while it is null.
        /// </summary>
        private PrinterSetup? _printer;
        /// <summary>
        /// Paper geometry for the preview; it holds the A4 fallback until a measurement succeeds
        /// and goes back to it when a measurement returns null.
        /// </summary>
        private PaperMetrics _paper = PaperMetrics.A4Fallback;
        /// <summary>
        /// Position within the SelectedPages list, not a document page number; it is reset to 0
        /// when the range changes and clamped on every refresh.
        /// </summary>
        private int _previewIndex;
        // 每次刷新都带一个代号：快速连点翻页时，只有最后一次刷新的结果会上屏
        private int _previewGeneration;
        /// <summary>
        /// Incremented only on printer selection; RefreshPaperAsync reads it without incrementing,
        /// so a measurement is thrown away only when a different printer gets picked meanwhile.
        /// </summary>
        private int _printerGeneration;
        /// <summary>
        /// False during construction so the SelectionChanged and TextChanged handlers fired by
        /// setting initial control values return early.
        /// </summary>
        private bool _ready;

        /// <summary>
        /// Printer and Options are set only in Print_Click, so the caller should read them only
        /// after the dialog returns true.
        /// </summary>
        public PrinterSetup? Printer { get; private set; }
        public PrintOptions? Options { get; private set; }

        public PrintWindow(PrintContext context, AppSettings settings)
        {
            InitializeComponent();
            _context = context;
            _settings = settings;

            AllPagesRadio.Content = Loc.F("全部（共 {0} 页）", context.PageCount);
            CurrentPageRadio.Content = Loc.F("当前页（第 {0} 页）", context.CurrentPage + 1);
            Placeholder.SetText(PageRangeBox, Loc.T("如 1-5, 8, 11-13"));

            CopiesBox.Text = "1";
            CollateCheck.IsChecked = settings.PrintCollate;
            // Any unknown or missing saved string falls to index 0, which SelectedScale maps to
            // Fit.
            ScaleCombo.SelectedIndex = settings.PrintScale switch
            {
                "actual" => 1,
                "shrink" => 2,
                "custom" => 3,
                _ => 0
            };
            // Clamped to 1–999, the same range the CustomScale property enforces.
            CustomScaleBox.Text = Math.Clamp(settings.PrintCustomScale, 1, 999).ToString();
            OrientationCombo.SelectedIndex = settings.PrintOrientation switch
            {
                "portrait" => 1,
                "landscape" => 2,
                _ => 0
            };
            DuplexCombo.SelectedIndex = 0;
            MarksCheck.IsEnabled = context.HasMarks;
            // A saved "print marks" preference only applies when the document actually has marks.
            MarksCheck.IsChecked = context.HasMarks && settings.PrintMarks;
            GrayscaleCheck.IsChecked = settings.PrintGrayscale;
            UpdateCustomScaleVisibility();

            var printers = PrinterSetup.InstalledPrinters();
            foreach (var p in printers) PrinterCombo.Items.Add(p);
            // If the saved printer is no longer installed this falls back to the system default,
            // which may itself be null or not listed; the selection below checks that.
            string? preferred = printers.Contains(settings.PrintPrinter) ? settings.PrintPrinter : PrinterSetup.DefaultPrinter();
            // Turned on before SelectedItem is assigned so that assignment runs
            // PrinterCombo_SelectionChanged and starts loading the printer.
            _ready = true;
            if (printers.Count == 0)
            {
                PrinterCombo.IsEnabled = PropertiesButton.IsEnabled = DuplexCombo.IsEnabled = false;
                PaperText.Text = Loc.T("没有可用的打印机");
                // With no printer _printer stays null, so this leaves Print disabled.
                UpdatePrintButton();
            }
            else
            {
                PrinterCombo.SelectedItem = preferred != null && printers.Contains(preferred) ? preferred : printers[0];
            }
            CopiesBox.TextChanged += (_, _) => UpdatePrintButton();
            // The first preview waits for Loaded because RefreshPreview sizes the sheet from
            // PreviewHost.ActualWidth and ActualHeight, which are still zero before layout.
            Loaded += (_, _) =>
            {
                RefreshPreview();
                PrintButton.Focus();
            };
            PreviewKeyDown += Window_PreviewKeyDown;
        }

        private async void PrinterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready || PrinterCombo.SelectedItem is not string name) return;
            // Each await below is followed by a check against this value, so a slow open of a
            // printer chosen earlier cannot overwrite the newer choice.
            int gen = ++_printerGeneration;
            // Cleared first so Print is disabled during the connection.
            _printer = null;
            UpdatePrintButton();
            PaperText.Text = Loc.T("正在连接打印机");

            var setup = await Task.Run(() => PrinterSetup.Open(name));
            if (gen != _printerGeneration) return;
            _printer = setup;
            if (setup == null)
            {
                PaperText.Text = Loc.T("打印机无法连接");
                DuplexCombo.IsEnabled = PropertiesButton.IsEnabled = false;
                UpdatePrintButton();
                return;
            }

            bool duplex = await Task.Run(() => setup.SupportsDuplex);
            if (gen != _printerGeneration) return;
            DuplexCombo.IsEnabled = duplex;
            // The printer's Duplex value is used directly as the combo index, so both must follow
            // the same order.
            DuplexCombo.SelectedIndex = duplex ? setup.Duplex : 0;
            PropertiesButton.IsEnabled = true;
            UpdatePrintButton();
            await RefreshPaperAsync();
        }

        /// <summary>打开打印机自己的页面设置</summary>
        private async void Properties_Click(object sender, RoutedEventArgs e)
        {
            if (_printer == null) return;
            var owner = new WindowInteropHelper(this).Handle;
            // A false return from the driver dialog leaves everything unchanged.
            if (!_printer.ShowProperties(owner)) return;
            if (DuplexCombo.IsEnabled) DuplexCombo.SelectedIndex = _printer.Duplex;
            // Orientation is synced to the driver's choice only when not on Auto, so Auto stays
            // Auto.
            if (OrientationCombo.SelectedIndex != 0) OrientationCombo.SelectedIndex = _printer.Landscape ? 2 : 1;
            await RefreshPaperAsync();
        }

        /// <summary>按当前选择重新读取纸张尺寸，并刷新预览</summary>
        private async Task RefreshPaperAsync()
        {
            if (_printer == null) return;
            // The dialog's orientation is applied to the Clone() result rather than to _printer;
            // Auto keeps the printer's own orientation.
            var setup = _printer.Clone();
            var orientation = SelectedOrientation;
            if (orientation != PrintOrientation.Auto)
                setup.Landscape = orientation == PrintOrientation.Landscape;

            int gen = _printerGeneration;
            var paper = await Task.Run(() => setup.Measure());
            if (gen != _printerGeneration) return;
            // A null measurement falls back to A4 so the preview can still be drawn.
            _paper = paper ?? PaperMetrics.A4Fallback;
            string size = Loc.F("{0} × {1} 毫米", Math.Round(_paper.WidthMm), Math.Round(_paper.HeightMm));
            // Sizes are rounded to whole millimetres, for example 215.9 × 279.4 shows as 216 ×
            // 279, with the form name in front when the printer supplies one.
            PaperText.Text = setup.FormName != null ? $"{setup.FormName} · {size}" : size;
            RefreshPreview();
        }

        /// <summary>
        /// Indexes mirror the constructor's mapping from saved strings; index 0 and anything
        /// unexpected mean Auto.
        /// </summary>
        private PrintOrientation SelectedOrientation => OrientationCombo.SelectedIndex switch
        {
            1 => PrintOrientation.Portrait,
            2 => PrintOrientation.Landscape,
            _ => PrintOrientation.Auto
        };

        private PrintScaleMode SelectedScale => ScaleCombo.SelectedIndex switch
        {
            1 => PrintScaleMode.Actual,
            2 => PrintScaleMode.Shrink,
            3 => PrintScaleMode.Custom,
            _ => PrintScaleMode.Fit
        };

        /// <summary>
        /// Empty, non-numeric or overflowing text gives 100; otherwise the value is clamped, so "0"
        /// becomes 1 and "5000" becomes 999.
        /// </summary>
        private int CustomScale => int.TryParse(CustomScaleBox.Text, out int v)
            ? Math.Clamp(v, 1, 999)
            : 100;

        /// <summary>
        /// Unparsable text gives 0, which disables Print; BuildOptions raises it to at least 1
        /// anyway.
        /// </summary>
        private int Copies => int.TryParse(CopiesBox.Text, out int v) ? v : 0;

        /// <summary>当前选择的打印页，下标从 0 起</summary>
        private List<int>? SelectedPages()
        {
            if (CurrentPageRadio.IsChecked == true)
                return new List<int> { _context.CurrentPage };
            if (CustomPagesRadio.IsChecked == true)
                return PrintLayout.ParsePageRange(PageRangeBox.Text, _context.PageCount);
            return Enumerable.Range(0, _context.PageCount).ToList();
        }

        /// <summary>按对话框上的当前选择组装打印选项。</summary>
        private PrintOptions BuildOptions(List<int> pages) => new()
        {
            Pages = pages,
            Copies = Math.Max(1, Copies),
            Collate = CollateCheck.IsChecked == true,
            Scale = SelectedScale,
            CustomScale = CustomScale,
            Orientation = SelectedOrientation,
            Duplex = DuplexCombo.IsEnabled ? Math.Max(0, DuplexCombo.SelectedIndex) : 0,
            Grayscale = GrayscaleCheck.IsChecked == true,
            IncludeMarks = MarksCheck.IsEnabled && MarksCheck.IsChecked == true
        };

        /// <summary>
        /// Shared handler for options that affect only the layout, so the paper is not measured
        /// again.
        /// </summary>
        private void Option_Changed(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            UpdateCustomScaleVisibility();
            RefreshPreview();
        }

        /// <summary>
        /// Orientation changes the paper's dimensions, so with a printer it measures again;
        /// RefreshPaperAsync then refreshes the preview itself.
        /// </summary>
        private async void Orientation_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            if (_printer != null) await RefreshPaperAsync();
            else RefreshPreview();
        }

        private void UpdateCustomScaleVisibility()
        {
            CustomScalePanel.Visibility = ScaleCombo.SelectedIndex == 3
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CustomScaleBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_ready) RefreshPreview();
        }

        private void Range_Changed(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            _previewIndex = 0;
            // Clicking the range box checks the Custom radio through GotKeyboardFocus; the focus
            // guard avoids moving focus again in that case.
            if (CustomPagesRadio.IsChecked == true && !PageRangeBox.IsKeyboardFocused)
                PageRangeBox.Focus();
            RefreshPreview();
        }

        private void PageRangeBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CustomPagesRadio.IsChecked = true;
        }

        private void PageRangeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_ready) return;
            _previewIndex = 0;
            RefreshPreview();
        }

        private void Digits_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed input is rejected whole if any character is not an ASCII digit; other
            // non-numeric text is covered by the TryParse fallbacks in CustomScale and Copies.
            e.Handled = e.Text.Any(c => c < '0' || c > '9');
        }

        private void UpdatePrintButton()
        {
            var pages = SelectedPages();
            bool pagesOk = pages != null;
            // The message tells an empty box apart from a malformed or out-of-range one, but it is
            // only made visible while Custom is selected.
            RangeError.Text = pagesOk
                ? ""
                : string.IsNullOrWhiteSpace(PageRangeBox.Text)
                    ? Loc.T("请输入要打印的页码")
                    : Loc.F("页码写法不对，或超出 1–{0}", _context.PageCount);
            RangeError.Visibility = !pagesOk && CustomPagesRadio.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
            // Print needs an opened printer, a valid page list and at least one copy.
            PrintButton.IsEnabled = _printer != null && pagesOk && Copies >= 1;
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e) => MovePreview(-1);
        private void NextPage_Click(object sender, RoutedEventArgs e) => MovePreview(1);

        private void MovePreview(int delta)
        {
            var pages = SelectedPages();
            if (pages == null || pages.Count == 0) return;
            // Clamped so stepping past either end does nothing; with 3 pages at index 2, +1 clamps
            // back to 2 and no refresh happens.
            int next = Math.Clamp(_previewIndex + delta, 0, pages.Count - 1);
            if (next == _previewIndex) return;
            _previewIndex = next;
            RefreshPreview();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Paging keys are left alone while a text box or combo has focus, so caret movement
            // and item selection keep working.
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
                return;
            if (e.Key == Key.PageUp || e.Key == Key.Left)
            {
                MovePreview(-1);
                e.Handled = true;
            }
            else if (e.Key == Key.PageDown || e.Key == Key.Right)
            {
                MovePreview(1);
                e.Handled = true;
            }
        }

        private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The IsLoaded check leaves the first preview to the Loaded handler.
            if (_ready && IsLoaded) RefreshPreview();
        }

        // ── 预览：把「纸张 + 一页落纸位置」交给引擎真正画出来 ──

        private async void RefreshPreview()
        {
            // Re-checking the Print button on every refresh is how most option changes reach it.
            UpdatePrintButton();
            // Incremented before any await; each resume compares against it so only the newest
            // refresh writes to the UI.
            int gen = ++_previewGeneration;

            var pages = SelectedPages();
            if (pages == null || pages.Count == 0)
            {
                PreviewPageText.Text = "";
                PrevPageButton.IsEnabled = NextPageButton.IsEnabled = false;
                PaperBorder.Visibility = Visibility.Hidden;
                PreviewStatus.Text = Loc.T("没有要打印的页面");
                PreviewStatus.Visibility = Visibility.Visible;
                return;
            }
            // Keeps an index left over from a longer page list in range.
            _previewIndex = Math.Clamp(_previewIndex, 0, pages.Count - 1);
            PreviewPageText.Text = $"{_previewIndex + 1} / {pages.Count}";
            PrevPageButton.IsEnabled = _previewIndex > 0;
            NextPageButton.IsEnabled = _previewIndex < pages.Count - 1;

            var options = BuildOptions(pages);
            var paper = _paper;
            int page = pages[_previewIndex];
            // Rotations can be shorter than the page count; a missing entry means no rotation.
            int rotation = page < _context.Rotations.Count ? _context.Rotations[page] : 0;

            // 预览区可用的尺寸，据此算出纸面的显示比例
            double availW = Math.Max(50, PreviewHost.ActualWidth - 32);
            double availH = Math.Max(50, PreviewHost.ActualHeight - 32);
            // The sheet is fitted to the box: with 400×600 available and a 595×842 sheet,
            // min(0.672, 0.713) gives 0.672.
            double scale = Math.Min(availW / paper.PhysicalWidth, availH / paper.PhysicalHeight);
            PaperBorder.Width = paper.PhysicalWidth * scale + 2;
            PaperBorder.Height = paper.PhysicalHeight * scale + 2;
            PaperCanvas.Width = paper.PhysicalWidth * scale;
            PaperCanvas.Height = paper.PhysicalHeight * scale;

            PdfPrintDocument source;
            try
            {
                // A task that has already completed skips the loading message; otherwise the sheet
                // is hidden until the source arrives.
                var sourceTask = _context.GetSource(options.IncludeMarks);
                if (!sourceTask.IsCompleted)
                {
                    PreviewStatus.Text = Loc.T("正在准备预览");
                    PreviewStatus.Visibility = Visibility.Visible;
                    PaperBorder.Visibility = Visibility.Hidden;
                }
                source = await sourceTask;
            }
            catch (Exception ex)
            {
                // A failure from an outdated refresh is dropped silently so it cannot hide a newer
                // preview.
                if (gen != _previewGeneration) return;
                Logger.Log($"[打印] 预览准备失败: {ex}");
                PreviewStatus.Text = Loc.T("无法生成预览");
                PreviewStatus.Visibility = Visibility.Visible;
                PaperBorder.Visibility = Visibility.Hidden;
                return;
            }
            if (gen != _previewGeneration) return;
            // Only the X DPI factor is used, for both axes, to size the bitmap in device pixels.
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;

            try
            {
                var rendered = await Task.Run(() =>
                {
                    var (pageW, pageH) = source.GetPageSize(page);
                    var place = PrintLayout.Place(pageW, pageH, rotation, paper, options);
                    // The pixel size is the placement size times the display scale times the DPI,
                    // and never less than 1.
                    int w = Math.Max(1, (int)Math.Round(place.Width * scale * dpi));
                    int h = Math.Max(1, (int)Math.Round(place.Height * scale * dpi));
                    // 预览分辨率有上限：最长边不超过纸面显示尺寸长边的两倍
                    double capDiu = Math.Max(paper.PhysicalWidth, paper.PhysicalHeight) * scale * dpi * 2;
                    // For example, a sheet shown 400 units long at DPI 1.5 gives a cap of 1200, so
                    // a 1500×1000 render has bm 1.25 and shrinks to 1200×800.
                    double bm = Math.Max(w, h) / capDiu;
                    if (bm > 1) { w = Math.Max(1, (int)(w / bm)); h = Math.Max(1, (int)(h / bm)); }
                    var pixels = source.RenderPreview(page, w, h, place.Rotate, options.Grayscale);
                    // The stride is w*4 for Bgra32; at 96 DPI the on-screen size comes from the
                    // Width and Height set below, not from the pixel count.
                    var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
                    // Freezing is what lets a bitmap built on the worker thread be used by the UI
                    // thread.
                    bitmap.Freeze();
                    return (bitmap, place);
                });
                var (image, place) = rendered;
                if (gen != _previewGeneration) return;

                PageImage.Source = image;
                PageImage.Width = place.Width * scale;
                PageImage.Height = place.Height * scale;
                // The placement coordinates are shifted by the paper's OffsetX/OffsetY before
                // scaling onto the sheet canvas.
                Canvas.SetLeft(PageImage, (place.X + paper.OffsetX) * scale);
                Canvas.SetTop(PageImage, (place.Y + paper.OffsetY) * scale);
                PreviewStatus.Visibility = Visibility.Collapsed;
                PaperBorder.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                if (gen != _previewGeneration) return;
                Logger.Log($"[打印] 预览渲染失败: {ex}");
                PreviewStatus.Text = Loc.T("无法生成预览");
                PreviewStatus.Visibility = Visibility.Visible;
                PaperBorder.Visibility = Visibility.Hidden;
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var pages = SelectedPages();
            // Repeats the Print button's conditions in case the click arrives while they no longer
            // hold.
            if (_printer == null || pages == null || Copies < 1) return;
            Options = BuildOptions(pages);
            Printer = _printer;
            _settings.PrintPrinter = _printer.Name;
            // These strings must match the ones the constructor's switches read back, or the
            // choice falls to the default on the next open.
            _settings.PrintScale = Options.Scale switch
            {
                PrintScaleMode.Actual => "actual",
                PrintScaleMode.Shrink => "shrink",
                PrintScaleMode.Custom => "custom",
                _ => "fit"
            };
            _settings.PrintCustomScale = Options.CustomScale;
            _settings.PrintOrientation = Options.Orientation switch
            {
                PrintOrientation.Portrait => "portrait",
                PrintOrientation.Landscape => "landscape",
                _ => "auto"
            };
            // When the document has no marks, the disabled checkbox does not overwrite the saved
            // preference.
            if (MarksCheck.IsEnabled) _settings.PrintMarks = MarksCheck.IsChecked == true;
            _settings.PrintGrayscale = Options.Grayscale;
            _settings.PrintCollate = Options.Collate;
            // Setting DialogResult closes the modal dialog, and the caller then reads Printer and
            // Options.
            DialogResult = true;
        }
    }
}
