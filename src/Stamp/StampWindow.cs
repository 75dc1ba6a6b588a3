/*
 * Runs a dialog that lets the user set header, footer and watermark stamps for one PDF, shows a
 * debounced live preview, and writes the stamped result to a temporary file. Every control change
 * goes through Changed, which restarts a one-shot 250 ms timer; when it fires, RenderPreviewAsync
 * reads the settings with Collect, builds a preview PDF on a worker thread and rasterises it. The
 * source document is opened on a worker after the window loads, is shared with those preview
 * workers under _sourceLock, and is disposed when the window closes. When a header or footer slot
 * has focus, the preview zooms onto that spot with animated transforms. Apply and Remove run
 * PageStamper on a worker, then report through the public result properties and DialogResult.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfAnnotator.Annotations;
using PdfAnnotator.Engine;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.ObjectEdit;
using PdfSharp.Pdf;
using PdfAnnotator;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using TabControl = System.Windows.Controls.TabControl;

namespace PdfAnnotator.Stamp;

/// <summary>
/// 加页眉页脚 / 水印。参数改了就停 250ms 重画预览，后台线程上跑，不会卡住界面。
///
/// 应用：
///   · 结果写到临时文件，调用方再决定就地替换还是另存为新文件；
///   · 只加页码时不走保存闸门。
/// </summary>
public partial class StampWindow
{
    // 字号下拉的常用档；文字水印的字号下拉是 24–120pt。
    private static readonly double[] TextSizes = [7, 8, 9, 10, 10.5, 11, 12, 14, 16, 18];
    private static readonly double[] WmSizes = [24, 32, 40, 48, 54, 64, 72, 96, 120];
    private static readonly double[] Opacities = [0.10, 0.15, 0.20, 0.30, 0.50, 0.80, 1.00];
    private static readonly double[] Angles = [0, 30, 45, 60, 90, -30, -45];
    private static readonly double[] Scales = [0.15, 0.2, 0.3, 0.4, 0.5, 0.6, 0.8, 1.0];

    /// <summary>
    /// Long side in pixels for the preview bitmap: the normal value when no slot is focused, the
    /// larger one when zoomed. Pad is the gap in pixels that ApplyZoom keeps between the zoomed
    /// page and the clip edge.
    /// </summary>
    private const double NormalLongSide = 1400;
    private const double ZoomedLongSide = 3200;
    private const double Pad = 12;

    /// <summary>
    /// Results read by the caller once DialogResult is true; RunAsync sets them only after a run
    /// succeeds.
    /// </summary>
    public string? ResultPath { get; private set; }
    public bool SaveAsNew { get; private set; }
    public bool Removed { get; private set; }
    public int StampedPages { get; private set; }
    public StampSettings? Settings { get; private set; }

    private readonly string _pdfPath;
    private readonly string _tempPath;
    private readonly int _pageCount;
    private readonly StampContext _ctx;

    /// <summary>
    /// Zero-based index of the page shown in the preview; the constructor and GoPage keep it in
    /// 0..pageCount-1.
    /// </summary>
    private int _previewPage;
    // _source 在后台线程渲染预览时使用，主线程关窗口时释放，所以碰它的地方都要进这把锁。
    private PdfDocument? _source;
    private readonly object _sourceLock = new();
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// Incremented by each preview request; a render whose captured number no longer matches is
    /// stale and its result is dropped.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// True while Apply or Remove is running; it blocks closing, Cancel and a second run.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The header or footer text box that last had keyboard focus; Token_Click inserts tokens
    /// there. Starts at the footer centre box, so it is never null.
    /// </summary>
    private TextBox? _lastSlot;
    /// <summary>
    /// Starts true so loading settings into the controls does not schedule previews; Load turns it
    /// on and off again each time it runs.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Bytes of the chosen watermark image, set only when ProbeImage recognises the file; otherwise
    /// null while _imagePath still holds the chosen path.
    /// </summary>
    private byte[]? _imageData;
    private string _imagePath = "";

    public StampWindow(string pdfPath, string tempPath, int pageCount, int currentPage,
        StampContext ctx, StampSettings? lastUsed)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        _pdfPath = pdfPath;
        _tempPath = tempPath;
        _pageCount = pageCount;
        _ctx = ctx;
        // Math.Max keeps the upper bound at 0 when pageCount is 0, so Clamp never gets a range
        // below its lower bound.
        _previewPage = Math.Clamp(currentPage, 0, Math.Max(0, pageCount - 1));
        _lastSlot = FooterCenterBox;

        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The tick stops the timer first, so each burst of edits renders only once, 250 ms after
        // the last change.
        _previewTimer.Tick += async (_, _) => { _previewTimer.Stop(); await RenderPreviewAsync(); };

        FillChoices();
        Load(lastUsed ?? DefaultSettings());
        WireChanges();
        InitZoom();
        UpdatePageText();

        // The source PDF is opened only after the window has loaded, so the dialog appears before
        // the file is read.
        Loaded += async (_, _) => await OpenSourceAsync();
        // Closing is cancelled while a run is in progress; RunAsync clears _busy before it sets
        // DialogResult so its own close gets through.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
        Closed += (_, _) =>
        {
            // Disposal takes the lock, so a preview worker that is in the middle of
            // PageStamper.Preview finishes before the document goes away.
            _previewTimer.Stop();
            lock (_sourceLock) { _source?.Dispose(); _source = null; }
        };
    }

    /// <summary>
    /// Used when the caller passes no previous settings: only the centre footer slot is filled,
    /// with the page-number token.
    /// </summary>
    private static StampSettings DefaultSettings() => new()
    {
        FooterCenter = Loc.T("{页码}"),
    };

    // ── 下拉候选 ──────────────────────────────────────────────────────────

    // tag 都是 RGB（不带透明度位）。
    private static (string Name, uint Rgb)[] TextColors() =>
    [
        (Loc.T("灰色"), 0x595959), (Loc.T("浅灰"), 0x999999), (Loc.T("黑色"), 0x000000),
        (Loc.T("蓝色"), 0x1F5AA6), (Loc.T("红色"), 0xC62828),
    ];

    private static (string Name, uint Rgb)[] WmColors() =>
    [
        (Loc.T("灰色"), 0x808080), (Loc.T("浅灰"), 0xB0B0B0), (Loc.T("黑色"), 0x000000),
        (Loc.T("蓝色"), 0x1F5AA6), (Loc.T("红色"), 0xC62828),
    ];

    /// <summary>
    /// Every choice keeps its value in Tag, which Select and Tag&lt;T&gt; read back: a font family
    /// string, a double size, opacity, angle or scale, a uint RGB colour, or a page-preset template
    /// string.
    /// </summary>
    private static ComboBoxItem Item(string text, object tag) => new() { Content = text, Tag = tag };

    private void FillChoices()
    {
        foreach (var box in new[] { FontBox, WmFontBox })
            foreach (var f in TextBoxFont.Available)
                box.Items.Add(Item(f.Name, f.Family));

        foreach (var s in TextSizes) SizeBox.Items.Add(Item(s.ToString("0.#"), s));
        foreach (var s in WmSizes) WmSizeBox.Items.Add(Item(s.ToString("0"), s));
        foreach (var (name, rgb) in TextColors()) ColorBox.Items.Add(Item(name, rgb));
        foreach (var (name, rgb) in WmColors()) WmColorBox.Items.Add(Item(name, rgb));
        foreach (var o in Opacities) WmOpacityBox.Items.Add(Item((o * 100).ToString("0") + "%", o));
        foreach (var a in Angles) WmAngleBox.Items.Add(Item(a.ToString("0") + "°", a));
        foreach (var s in Scales)
            WmScaleBox.Items.Add(Item(Loc.F("页宽的 {0}%", (s * 100).ToString("0")), s));

        // The page presets store full templates built from the localised page and total tokens;
        // only their display text uses sample numbers.
        var p = Loc.T("{页码}");
        var t = Loc.T("{总页数}");
        foreach (var (text, value) in new[]
        {
            ("1", p),
            ("- 1 -", "- " + p + " -"),
            (Loc.T("第 1 页"), Loc.F("第 {0} 页", p)),
            (Loc.T("第 1 页，共 N 页"), Loc.F("第 {0} 页，共 {1} 页", p, t)),
            ("1 / N", p + " / " + t),
            ("Page 1 of N", "Page " + p + " of " + t),
        })
            PagePresetBox.Items.Add(Item(text, value));
    }

    /// <summary>
    /// Selects the item whose Tag matches the setting, so stored values that are not among the
    /// fixed choices still show something sensible.
    /// </summary>
    private static void Select(ComboBox box, object value)
    {
        // 完全匹配优先，其次最接近的数值 —— 设置里的值可能不在下拉档位里；
        // 取最近的那个，而不是让框落到第一项。
        ComboBoxItem? exact = null;
        // For double tags the nearest value wins: a saved size of 10.2 gives diffs of 0.2 for 10
        // and 0.3 for 10.5, so 10 is selected.
        double best = double.MaxValue;
        foreach (ComboBoxItem item in box.Items)
        {
            // Equals on boxed values matches only when both type and value match, so a double tag
            // never equals a uint setting.
            if (Equals(item.Tag, value)) { exact = item; break; }
            if (item.Tag is double d && value is double want)
            {
                var diff = Math.Abs(d - want);
                if (diff < best) { best = diff; exact = item; }
            }
            // For colours without an exact match, the first colour item is kept as a fallback, and
            // a later exact match still replaces it through the Equals check.
            if (item.Tag is uint c && value is uint wantC && exact == null) exact = item;
        }
        // Selects the first item when nothing matched, such as a font string that is not in the
        // list, and nothing when the box is empty.
        box.SelectedItem = exact ?? (box.Items.Count > 0 ? box.Items[0] : null);
    }

    /// <summary>
    /// Returns the selected item's Tag when it has type T, otherwise the fallback, for example when
    /// nothing is selected.
    /// </summary>
    private static T Tag<T>(ComboBox box, T fallback)
        => box.SelectedItem is ComboBoxItem item && item.Tag is T t ? t : fallback;

    /// <summary>页边距填的是毫米（就是尺子上的读数）；设置里存的是 pt。在两头换算，
    /// 不让别处的代码知道有毫米这回事。</summary>
    private static double PtToMm(double pt) => Math.Round(pt * 25.4 / 72, 1);
    /// <summary>
    /// 10 mm becomes 10 × 72 / 25.4 ≈ 28.35 pt, and PtToMm turns 28.35 pt back into 10.0 mm after
    /// rounding to one decimal.
    /// </summary>
    private static double MmToPt(double mm) => mm * 72.0 / 25.4;

    /// <summary>
    /// Copies stored settings into every control. The margins are shown in mm with an invariant
    /// decimal point, so D can parse them back in any UI culture.
    /// </summary>
    private void Load(StampSettings s)
    {
        _loading = true;
        HeaderLeftBox.Text = s.HeaderLeft;
        HeaderCenterBox.Text = s.HeaderCenter;
        HeaderRightBox.Text = s.HeaderRight;
        FooterLeftBox.Text = s.FooterLeft;
        FooterCenterBox.Text = s.FooterCenter;
        FooterRightBox.Text = s.FooterRight;

        Select(FontBox, s.Font);
        Select(SizeBox, s.FontSize);
        Select(ColorBox, s.Color);
        TopBox.Text = PtToMm(s.TopMargin).ToString("0.#", CultureInfo.InvariantCulture);
        BottomBox.Text = PtToMm(s.BottomMargin).ToString("0.#", CultureInfo.InvariantCulture);
        SideBox.Text = PtToMm(s.SideMargin).ToString("0.#", CultureInfo.InvariantCulture);
        MirrorCheck.IsChecked = s.Mirror;
        StartBox.Text = s.StartNumber.ToString();
        RangeBox.Text = s.PageRange;

        WatermarkCheck.IsChecked = s.WatermarkOn;
        WmImageRadio.IsChecked = s.WatermarkIsImage;
        WmTextRadio.IsChecked = !s.WatermarkIsImage;
        WmTextBox.Text = s.WatermarkText;
        Select(WmFontBox, s.WatermarkFont);
        Select(WmSizeBox, s.WatermarkFontSize);
        Select(WmColorBox, s.WatermarkColor);
        Select(WmOpacityBox, s.WatermarkOpacity);
        Select(WmAngleBox, s.WatermarkAngle);
        Select(WmScaleBox, s.WatermarkImageScale);
        WmTiledCheck.IsChecked = s.WatermarkTiled;
        WmBehindCheck.IsChecked = s.WatermarkBehind;

        // The watermark image is read again from its stored path; the image bytes themselves are
        // not taken from the settings.
        SetImage(s.WatermarkImagePath);
        UpdateWatermarkPanels();
        _loading = false;
    }

    /// <summary>
    /// Reads and probes the image file. A missing, unreadable or unrecognised file leaves
    /// _imageData null, and the label then asks for the file to be chosen again.
    /// </summary>
    private void SetImage(string? path)
    {
        _imagePath = path ?? "";
        _imageData = null;
        if (_imagePath.Length > 0)
        {
            try
            {
                var bytes = File.ReadAllBytes(_imagePath);
                // Only bytes that ProbeImage accepts are kept, so the path can be set while the
                // data stays null.
                if (ObjectEditSession.ProbeImage(bytes) != null) _imageData = bytes;
            }
            catch { }
        }

        // The label shows the file name when the image loaded, a not-found message when a path is
        // set but unusable, and a prompt when no path is set.
        WmImageName.Text = _imageData != null
            ? Path.GetFileName(_imagePath)
            : _imagePath.Length > 0
                ? Loc.F("找不到「{0}」，请重新选择", Path.GetFileName(_imagePath))
                : Loc.T("还没有选图片");
    }

    /// <summary>
    /// Builds settings from the controls. Bad or negative margin text falls back to 10, 10 and 20
    /// mm, and the margins are capped at 200, 200 and 300 mm. A start number that does not parse
    /// becomes 1 and is otherwise kept between -99999 and 999999.
    /// </summary>
    private StampSettings? Collect(bool showErrors = true)
    {
        var s = new StampSettings
        {
            HeaderLeft = HeaderLeftBox.Text,
            HeaderCenter = HeaderCenterBox.Text,
            HeaderRight = HeaderRightBox.Text,
            FooterLeft = FooterLeftBox.Text,
            FooterCenter = FooterCenterBox.Text,
            FooterRight = FooterRightBox.Text,
            Font = Tag(FontBox, "Microsoft YaHei"),
            FontSize = Tag(SizeBox, 9.0),
            Color = Tag(ColorBox, 0x595959u),
            TopMargin = MmToPt(Math.Min(D(TopBox, 10), 200)),
            BottomMargin = MmToPt(Math.Min(D(BottomBox, 10), 200)),
            SideMargin = MmToPt(Math.Min(D(SideBox, 20), 300)),
            Mirror = MirrorCheck.IsChecked == true,
            StartNumber = int.TryParse(StartBox.Text.Trim(), out var sn) ? Math.Clamp(sn, -99999, 999999) : 1,
            PageRange = RangeBox.Text.Trim(),

            WatermarkOn = WatermarkCheck.IsChecked == true,
            WatermarkIsImage = WmImageRadio.IsChecked == true,
            WatermarkText = WmTextBox.Text,
            WatermarkImagePath = _imagePath,
            WatermarkImageData = _imageData,
            WatermarkFont = Tag(WmFontBox, "Microsoft YaHei"),
            WatermarkFontSize = Tag(WmSizeBox, 54.0),
            WatermarkColor = Tag(WmColorBox, 0x808080u),
            WatermarkOpacity = Tag(WmOpacityBox, 0.20),
            WatermarkAngle = Tag(WmAngleBox, 45.0),
            WatermarkImageScale = Tag(WmScaleBox, 0.40),
            WatermarkTiled = WmTiledCheck.IsChecked == true,
            WatermarkBehind = WmBehindCheck.IsChecked == true,
        };

        // The range is parsed only to get its error message, which is shown on every call, preview
        // calls included. The settings are withheld only when showErrors is true.
        PageStamper.ParseRange(s.PageRange, _pageCount, out var err);
        RangeError.Text = err ?? "";
        if (err != null && showErrors) return null;
        return s;
    }

    /// <summary>
    /// Parses with the invariant culture, so "10,5" is rejected and the fallback is used; negative
    /// numbers also fall back.
    /// </summary>
    internal static double D(TextBox box, double fallback)
        => double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= 0
            ? d
            : fallback;

    private void WireChanges()
    {
        foreach (var tb in new[] { HeaderLeftBox, HeaderCenterBox, HeaderRightBox, FooterLeftBox, FooterCenterBox, FooterRightBox })
        {
            // Local copy so each handler records its own box as the token insertion slot.
            var box = tb;
            box.GotKeyboardFocus += (_, _) => _lastSlot = box;
            box.TextChanged += (_, _) => Changed();
        }
        foreach (var tb in new[] { TopBox, BottomBox, SideBox, StartBox, RangeBox, WmTextBox })
            tb.TextChanged += (_, _) => Changed();
        foreach (var box in new[] { FontBox, SizeBox, ColorBox, WmFontBox, WmSizeBox, WmColorBox,
                     WmOpacityBox, WmAngleBox, WmScaleBox })
            box.SelectionChanged += (_, _) => Changed();
        foreach (var cb in new[] { MirrorCheck, WatermarkCheck, WmTiledCheck, WmBehindCheck })
        {
            cb.Checked += (_, _) => Changed();
            cb.Unchecked += (_, _) => Changed();
        }
        // Only Checked is wired: checking one radio clears the other, so every switch raises
        // exactly one Checked event.
        foreach (var rb in new[] { WmTextRadio, WmImageRadio })
            rb.Checked += (_, _) => { UpdateWatermarkPanels(); Changed(); };

        // These handlers update the panels in addition to the Changed handlers wired above for the
        // same checkbox.
        WatermarkCheck.Checked += (_, _) => UpdateWatermarkPanels();
        WatermarkCheck.Unchecked += (_, _) => UpdateWatermarkPanels();
    }

    /// <summary>
    /// Dims and disables the watermark controls when the watermark is off, and shows either the
    /// text panel or the image panel.
    /// </summary>
    private void UpdateWatermarkPanels()
    {
        WatermarkPanel.IsEnabled = WatermarkCheck.IsChecked == true;
        WatermarkPanel.Opacity = WatermarkPanel.IsEnabled ? 1 : 0.5;
        var image = WmImageRadio.IsChecked == true;
        WmTextPanel.Visibility = image ? Visibility.Collapsed : Visibility.Visible;
        WmImagePanel.Visibility = image ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each change restarts the full 250 ms wait by stopping and starting the timer, so typing
    /// keeps postponing the preview.
    /// </summary>
    private void Changed()
    {
        if (_loading) return;
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    // ── 事件 ──────────────────────────────────────────────────────────────

    private void Token_Click(object sender, RoutedEventArgs e)
    {
        // Any tag other than the four listed keys inserts the date token.
        if (sender is not Button { Tag: string key }) return;
        var text = key switch
        {
            "page" => Loc.T("{页码}"),
            "pages" => Loc.T("{总页数}"),
            "chapter" => Loc.T("{章节}"),
            "file" => Loc.T("{文件名}"),
            _ => Loc.T("{日期}"),
        };
        // Inserts at the caret of the last focused slot, clamped to the text length.
        var box = _lastSlot!;
        // 插在上次编辑那一格的光标处，插完光标停在插入内容之后。
        var at = Math.Clamp(box.CaretIndex, 0, box.Text.Length);
        box.Text = box.Text.Insert(at, text);
        box.Focus();
        box.CaretIndex = at + text.Length;
    }

    /// <summary>
    /// Writes the chosen template into the centre footer slot, makes it the insertion target and
    /// zooms the preview there.
    /// </summary>
    private void PagePreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PagePresetBox.SelectedItem is not ComboBoxItem { Tag: string value }) return;
        FooterCenterBox.Text = value;
        _lastSlot = FooterCenterBox;
        SetFocusTarget((Band.Footer, 1));
    }

    private void PickImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("选择水印图片"),
            Filter = Loc.T("图片") + "|" + string.Join(";", ObjectEditSession.ImageExtensions.Select(x => "*" + x)),
        };
        if (dlg.ShowDialog(this) != true) return;

        SetImage(dlg.FileName);
        // SetImage reports a file that was read but not recognised as not found, so this replaces
        // that message with a format message.
        if (_imageData == null) WmImageName.Text = Loc.T("不是能识别的图片格式");
        Changed();
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e) => GoPage(_previewPage - 1);
    private void NextPage_Click(object sender, RoutedEventArgs e) => GoPage(_previewPage + 1);

    /// <summary>
    /// Out-of-range targets are clamped, and a clamp that lands on the current page does nothing. A
    /// real page change updates the zoom and renders at once instead of waiting for the timer.
    /// </summary>
    private void GoPage(int page)
    {
        page = Math.Clamp(page, 0, Math.Max(0, _pageCount - 1));
        if (page == _previewPage) return;
        _previewPage = page;
        UpdatePageText();
        ApplyZoom(animate: true);
        _ = RenderPreviewAsync();
    }

    private void UpdatePageText()
    {
        PageText.Text = Loc.F("第 {0} / {1} 页", _previewPage + 1, _pageCount);
        PrevPageButton.IsEnabled = _previewPage > 0;
        NextPageButton.IsEnabled = _previewPage < _pageCount - 1;
    }

    /// <summary>
    /// Opens the PDF, reads any previously stored stamp settings and checks for existing stamps,
    /// all on a worker thread.
    /// </summary>
    private async Task OpenSourceAsync()
    {
        try
        {
            var (doc, settings, has) = await Task.Run(() =>
            {
                var d = PdfSharpUtil.OpenForImport(_pdfPath);
                return (d, PageStamper.ReadSettings(d), PageStamper.HasStamps(d));
            });
            lock (_sourceLock) _source = doc;
            // The window may already be closed when the open finishes; the document is then
            // disposed and nothing else is done.
            if (!IsLoaded) { doc.Dispose(); return; }

            // Settings found in the file replace the ones passed to the constructor; Load
            // suppresses previews while it fills the controls, then one render follows.
            if (settings != null)
            {
                Load(settings);
                StatusText.Text = Loc.T("这个文件以前加过页眉页脚 / 水印，下面是当时的设置；应用后替换原来加的。");
            }
            RemoveButton.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            await RenderPreviewAsync();
        }
        catch (Exception ex)
        {
            Logger.Log($"[页眉页脚] 打开预览失败: {ex}");
            PreviewStatus.Text = Loc.F("无法预览：{0}", ex.Message);
        }
    }

    /// <summary>
    /// Renders the preview page with the current settings on a worker thread; the UI is updated
    /// only if no newer request started meanwhile.
    /// </summary>
    private async Task RenderPreviewAsync()
    {
        if (_source == null) return;

        // With an invalid page range the first call returns null, so the second call supplies the
        // settings anyway and the preview still renders while the range error is shown.
        var s = Collect(showErrors: true) ?? Collect(showErrors: false);
        var page = _previewPage;
        // The page, version and resolution are captured on the UI thread before the worker runs,
        // so later edits do not change this request.
        var version = ++_previewVersion;
        var longSide = PreviewLongSide;
        try
        {
            var (frame, pageW, pageH) = await Task.Run(() =>
            {
                byte[] png;
                lock (_sourceLock)
                {
                    // The window closed before the worker got the lock; returning null makes the
                    // caller skip the update.
                    if (_source == null) return ((BitmapSource?)null, 0.0, 0.0);
                    png = PageStamper.Preview(_source, page, s!, _ctx);
                }
                // A newer request has started, so the rasterising step is skipped for this stale
                // one.
                if (version != _previewVersion) return ((BitmapSource?)null, 0.0, 0.0);

                // 预览 PDF 先落到临时文件，再用渲染引擎栅格化成位图。
                var path = Path.Combine(Path.GetTempPath(), $"orchidnote-stamp-preview-{Guid.NewGuid():N}.pdf");
                // The bytes from PageStamper.Preview are written as a one-page PDF file so that
                // PdfEngine can open it.
                File.WriteAllBytes(path, png);
                try
                {
                    using var doc = PdfEngine.Open(path);
                    var pb = doc.GetPageBounds(0);
                    // The render scale maps the page's longer side to longSide pixels: a 595 × 842
                    // pt page at 1400 gives about 1.66, or roughly 989 × 1400 pixels.
                    var raw = doc.RenderPage(0, longSide / Math.Max(1f, Math.Max(pb.Width, pb.Height)));
                    // The frozen bitmap can be handed from the worker thread to the UI thread.
                    var bs = BitmapSource.Create(raw.Width, raw.Height, 96, 96, PixelFormats.Bgra32, null, raw.Bgra, raw.Width * 4);
                    bs.Freeze();
                    return (bs, (double)pb.Width, (double)pb.Height);
                }
                finally { try { File.Delete(path); } catch { } }
            });
            // The version is checked again after the await, because a newer request may have begun
            // while this one was rendering.
            if (frame == null || version != _previewVersion) return;
            PreviewImage.Source = frame;
            PreviewStatus.Visibility = Visibility.Collapsed;
            OnPreviewRendered(pageW, pageH, longSide);
        }
        catch (Exception ex)
        {
            if (version != _previewVersion) return;
            Logger.Log($"[页眉页脚] 预览失败: {ex}");
            PreviewStatus.Visibility = Visibility.Visible;
            PreviewStatus.Text = Loc.F("预览失败：{0}", ex.Message);
        }
    }

    // ── 应用 ──────────────────────────────────────────────────────────────

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The order of checks is: a valid range, a watermark image when the image watermark is on,
        // then some content to add.
        if (_busy) return;
        var s = Collect(showErrors: true);
        if (s == null) return;
        // Switching Tabs to index 1 also resets the preview to the whole page through the
        // SelectionChanged handler set up in InitZoom.
        if (s.WatermarkOn && s.WatermarkIsImage && s.WatermarkImageData == null)
        {
            Tabs.SelectedIndex = 1;
            StatusText.Text = Loc.T("图片水印还没有选图片。");
            return;
        }
        if (s.IsEmpty)
        {
            StatusText.Text = Loc.T("页眉、页脚、水印都是空的，没有要加的内容。");
            return;
        }

        // 只加页码不走闸门。
        var gate = s.IsPageNumbersOnly ? SaveGate.Mode.None : SaveGate.Ask("stamp", this);
        // Cancel from the gate stops here; any other mode is passed on to SaveGate.Finish after
        // stamping.
        if (gate == SaveGate.Mode.Cancel) return;
        await RunAsync(s, remove: false, gate);
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Removal reuses the same pipeline with empty settings and no gate; on success Removed is
        // true and Settings is null.
        await RunAsync(new StampSettings(), remove: true, SaveGate.Mode.None);
    }

    /// <summary>
    /// Stamps from _pdfPath into _tempPath on a worker thread and closes the dialog on success. On
    /// failure the temp file is deleted and the buttons are enabled again.
    /// </summary>
    private async Task RunAsync(StampSettings s, bool remove, SaveGate.Mode gate)
    {
        _busy = true;
        // All three buttons are disabled together so no second run or cancel can start while the
        // worker runs.
        RemoveButton.IsEnabled = CancelButton.IsEnabled = ApplyButton.IsEnabled = false;
        StatusText.Text = remove ? Loc.T("正在移除…") : Loc.T("正在生成…");

        try
        {
            StampedPages = await Task.Run(() =>
            {
                var n = PageStamper.Apply(_pdfPath, _tempPath, s, _ctx, Logger.Log);
                // Runs after PageStamper.Apply on the same worker, so it only sees a completed
                // temp file.
                SaveGate.Finish(_tempPath, gate);
                return n;
            });
            Removed = remove;
            Settings = remove ? null : s;
            SaveAsNew = SaveAsNewCheck.IsChecked == true;
            ResultPath = _tempPath;
            // _busy must be cleared before DialogResult closes the window, or the Closing handler
            // would cancel the close.
            _busy = false;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // A partly written temp file is removed so the caller never gets it, and the source
            // file stays untouched.
            try { if (File.Exists(_tempPath)) File.Delete(_tempPath); } catch { }
            Logger.Log($"[页眉页脚] 生成失败: {ex}");
            StatusText.Text = Loc.F("生成失败：{0}（原文件没有改动）", ex.Message);
            _busy = false;
            RemoveButton.IsEnabled = CancelButton.IsEnabled = ApplyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Forces the result to be saved as a new file: the checkbox is checked and locked, and the
    /// reason appears as its tooltip and in the status line.
    /// </summary>
    public void ForceSaveAs(string reason)
    {
        SaveAsNewCheck.IsChecked = true;
        SaveAsNewCheck.IsEnabled = false;
        SaveAsNewCheck.ToolTip = reason;
        StatusText.Text = reason + Loc.T("。");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        DialogResult = false;
    }

    // ── 自动缩放：焦点在哪一段上，预览就把那一段放大到中间；镜像时奇数索引页左右互换 ──────

    private double PreviewLongSide => _focus is null ? NormalLongSide : ZoomedLongSide;

    /// <summary>0=页眉 1=页脚。</summary>
    private enum Band { Header, Footer }

    /// <summary>
    /// Hooks every event that changes the zoom target or the clip geometry. A mouse click outside
    /// the focused controls clears keyboard focus and shows the whole page.
    /// </summary>
    private void InitZoom()
    {
        PreviewGotKeyboardFocus += (_, e) => OnFocusMoved(e.NewFocus as DependencyObject);
        MouseDown += (_, _) => { Keyboard.ClearFocus(); SetFocusTarget(null); };
        Tabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.Source, Tabs) && Tabs.SelectedIndex == 1) SetFocusTarget(null); };
        // Resizing the clip re-applies the zoom at once without animation, so the view tracks the
        // new size.
        PreviewClip.SizeChanged += (_, _) => ApplyZoom(animate: false);
        // Mirroring changes which side the left and right slots fall on for some pages, so the
        // zoom is recomputed.
        MirrorCheck.Checked += (_, _) => ApplyZoom(animate: true);
        MirrorCheck.Unchecked += (_, _) => ApplyZoom(animate: true);
    }

    /// <summary>
    /// Maps the element that took focus to a zoom target. The margin boxes keep the current
    /// segment, and the listed style and navigation controls leave the zoom as it is.
    /// </summary>
    private void OnFocusMoved(DependencyObject? el)
    {
        // A null element is ignored and the zoom stays as it is.
        if (el == null) return;
        // 聚焦的是下拉弹出层里的项时，先换成它所在的 ComboBox 再匹配。
        if (el is ComboBoxItem comboItem
            && ItemsControl.ItemsControlFromItemContainer(comboItem) is ComboBox comboBox)
            el = comboBox;

        if (Within(el, HeaderLeftBox)) SetFocusTarget((Band.Header, 0));
        else if (Within(el, HeaderCenterBox)) SetFocusTarget((Band.Header, 1));
        else if (Within(el, HeaderRightBox)) SetFocusTarget((Band.Header, 2));
        else if (Within(el, FooterLeftBox)) SetFocusTarget((Band.Footer, 0));
        else if (Within(el, FooterCenterBox)) SetFocusTarget((Band.Footer, 1));
        else if (Within(el, FooterRightBox)) SetFocusTarget((Band.Footer, 2));
        else if (Within(el, TopBox)) SetFocusTarget((Band.Header, _focus?.segment ?? 1));
        else if (Within(el, BottomBox)) SetFocusTarget((Band.Footer, _focus?.segment ?? 1));
        // 字号 / 颜色 / 页边距 / 页码设置 / 预览翻页 不改变缩放。
        else if (Within(el, FontBox) || Within(el, SizeBox) || Within(el, ColorBox) ||
                 Within(el, SideBox) || Within(el, MirrorCheck) || Within(el, StartBox) ||
                 Within(el, PagePresetBox) || Within(el, PrevPageButton) || Within(el, NextPageButton)) return;
        else SetFocusTarget(null);
    }

    // el 本身或它的某个祖先就是 target 时成立。沿视觉树往上找，没有视觉父级时走逻辑树。
    private static bool Within(DependencyObject? d, DependencyObject target)
    {
        // The walk stops after 64 parents so a cyclic or very deep tree cannot loop forever.
        for (var hops = 0; d != null && hops < 64; hops++)
        {
            if (ReferenceEquals(d, target)) return true;
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements such
            // as text content go through the logical tree.
            var isVisual = d is Visual || d is Visual3D;
            d = isVisual
                ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>target 是（页眉 / 页脚，段：0 左 1 中 2 右），null = 全页。</summary>
    private void SetFocusTarget((Band band, int segment)? target)
    {
        // An unchanged target does nothing, so repeated focus events do not restart the animation.
        if (Equals(_focus, target)) return;
        var first = _focus == null;
        _focus = target;

        ApplyZoom(animate: true);
        // 第一次放大时预览还是普通分辨率，按放大用的分辨率重画。
        if (first && target != null && _renderedLongSide < ZoomedLongSide) Changed();
    }

    /// <summary>
    /// Page size in points and the long side of the last rendered preview; ApplyZoom needs the page
    /// size to turn points into pixels.
    /// </summary>
    private double _pageW, _pageH, _renderedLongSide;
    private (Band band, int segment)? _focus;

    private void OnPreviewRendered(double pageW, double pageH, double longSide)
    {
        _pageW = pageW; _pageH = pageH; _renderedLongSide = longSide;
        // Queued at Loaded priority so layout has measured the new image before ApplyZoom reads
        // its ActualWidth and ActualHeight.
        Dispatcher.BeginInvoke(() => ApplyZoom(animate: true), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Computes the scale and offset that put the focused slot in the middle of the clip; with no
    /// target, or before layout and a render, it animates back to scale 1 at offset 0.
    /// </summary>
    private void ApplyZoom(bool animate)
    {
        double scale = 1, x = 0, y = 0;
        var imgW = PreviewImage.ActualWidth;
        var imgH = PreviewImage.ActualHeight;
        var cw = PreviewClip.ActualWidth;
        var ch = PreviewClip.ActualHeight;

        // Nothing is zoomed until both the layout sizes and the page size from a finished render
        // are known.
        if (_focus is { } f && imgW > 0 && imgH > 0 && cw > 0 && ch > 0 && _pageW > 0 && _pageH > 0)
        {
            // showErrors false always returns settings, so the margins are available even when the
            // range is invalid.
            var s = Collect(showErrors: false);
            var left = (cw - imgW) / 2;            // 图在 clip 里居中时的左上角
            var top = (ch - imgH) / 2;
            var k = imgW / _pageW;                 // 显示像素 / PDF 点
            // The zoom aims for the image to be about 1/0.55 times the clip width, kept between
            // 1.6 and 3.0; a 600 px clip with a 400 px image gives 600 / 220 ≈ 2.73.
            scale = Math.Clamp(cw / (0.55 * imgW), 1.6, 3.0);

            var band = f.segment;
            // On a mirrored layout, odd-index pages swap the left and right segments (0 and 2);
            // the centre segment stays.
            if (s!.Mirror && _previewPage % 2 == 1 && band != 1) band = 2 - band;
            // Side segments are aimed 50 pt inside the side margin; the centre segment is aimed at
            // half the page width.
            double col = band == 1 ? _pageW / 2 : band == 0 ? s.SideMargin + 50 : _pageW - s.SideMargin - 50;
            var row = f.band == Band.Header ? s.TopMargin : _pageH - s.BottomMargin;

            // 要把点 (col,row) 放到 clip 中央：x = cw/2 − left − col·k·scale；Clamp 不让出页面。
            x = Clamp(cw / 2 - left - col * k * scale, cw - Pad - left - imgW * scale, Pad - left);
            // Worked example: cw 600, imgW 400, pageW 595, centre footer; left = 100, k ≈ 0.672
            // and col·k·scale ≈ 545.5, so x ≈ 300 − 100 − 545.5 = −345.5, inside the bounds −602.9
            // and −88.
            y = Clamp(ch / 2 - top - row * k * scale, ch - Pad - top - imgH * scale, Pad - top);
        }

        Move(PreviewScale, ScaleTransform.ScaleXProperty, scale, animate);
        Move(PreviewScale, ScaleTransform.ScaleYProperty, scale, animate);
        Move(PreviewShift, TranslateTransform.XProperty, x, animate);
        Move(PreviewShift, TranslateTransform.YProperty, y, animate);
    }

    // lo > hi 时 Math.Clamp 会抛异常，直接取中间。
    private static double Clamp(double v, double lo, double hi)
        => lo > hi ? (lo + hi) / 2 : Math.Clamp(v, lo, hi);

    /// <summary>
    /// Without animation, the running animation is cleared first; otherwise it would keep
    /// overriding the value set directly. With animation, changes under 0.01 are skipped so a new
    /// animation does not restart needlessly.
    /// </summary>
    private static void Move(Animatable target, DependencyProperty prop, double to, bool animate)
    {
        if (!animate) { target.BeginAnimation(prop, null); target.SetValue(prop, to); return; }
        if (Math.Abs((double)target.GetValue(prop) - to) < 0.01) return;
        target.BeginAnimation(prop, new DoubleAnimation(to, DesignTokens.MotionSlow) { EasingFunction = DesignTokens.EaseOut });
    }
}
