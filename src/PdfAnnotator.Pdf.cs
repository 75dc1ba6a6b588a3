using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfAnnotator.Annotations;
using PdfAnnotator.Learning;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.Reading;
using PdfAnnotator.Settings;

namespace PdfAnnotator;

public partial class MainWindow
{
    async void SaveUnprotectedCopy()
    {
        if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath))
        {
            ToastNeedDocument();
            return;
        }
        // Only protected documents have a password to remove.
        if (!IsProtectedDocument)
        {
            Toast.Show(Loc.T("此文档没有打开密码"), ToastKind.Info);
            return;
        }

        var source = _currentPdfPath!;
        var dialog = new SaveFileDialog
        {
            Title = Loc.T("另存为无密码文档"),
            Filter = Loc.T("PDF 文件|*.pdf"),
            InitialDirectory = Path.GetDirectoryName(source),
            FileName = Loc.F("{0}（无密码）", Path.GetFileNameWithoutExtension(source)) + ".pdf",
            AddExtension = true,
            DefaultExt = ".pdf"
        };
        if (dialog.ShowDialog(this) != true) return;
        var dest = dialog.FileName;
        // The open encrypted source can't be overwritten, so saving onto it is refused.
        if (IsSamePath(dest, source))
        {
            ThemedMessageBox.Show(this, Loc.T("无法覆盖正在打开的加密文档，请使用其他文件名保存。"),
                Loc.T("另存为无密码文档"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Decryption and writing run off the UI thread. Failures are logged and shown, and the
            // current document stays open.
            await Task.Run(() => AppPdfDocument.SaveDecryptedCopy(source, dest));
        }
        catch (Exception ex)
        {
            WriteLog($"[密码] 另存为无密码文档失败: {ex}");
            ThemedMessageBox.Show(this, Loc.F("没能保存：{0}", ex.Message),
                Loc.T("另存为无密码文档"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        WriteLog("[密码] 已另存为无密码文档: " + Path.GetFileName(dest));
        // 接着打开刚保存的无密码副本继续读。
        LoadPdf(dest);
    }

    /// <summary>截图由这里接进 Ask AI。</summary>
#if REPEAT // AskAiAboutImage(string): built from MainWindow.Selection.cs
    public void AskAiAboutImage(string path)
    {
        if (PageManager.IsOpen)
        {
            Toast.Warning(Loc.T("请先退出页面管理再问 AI"));
            return;
        }
        if (!AskComposer.AddImageFile(path)) Toast.Warning(Loc.T("无法读取这张截图"));
    }
#endif

    // ---------- 文本划选 ----------

#if REPEAT // TextSelectionCanvas_Loaded(object,RoutedEventArgs): built from MainWindow.Selection.cs
    void TextSelectionCanvas_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Canvas canvas) return;
        // A canvas loaded after a mode switch takes the current mode's hit-testing and cursor
        // here.
        canvas.IsHitTestVisible = TextLayerHitTestVisible;
        canvas.Cursor = _isRegionSelectMode ? Cursors.Cross : null;
        canvas.MouseLeftButtonDown += TextSelectionCanvas_MouseLeftButtonDown;
        canvas.MouseMove += TextSelectionCanvas_MouseMove;
        canvas.MouseLeftButtonUp += TextSelectionCanvas_MouseLeftButtonUp;
        canvas.MouseLeave += TextSelectionCanvas_MouseLeave;
    }
#endif

#if REPEAT // TextSelectionCanvas_MouseLeftButtonDown(object,MouseButtonEventArgs): built from MainWindow.Selection.cs
    void TextSelectionCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_isRegionSelectMode)
        {
            RegionSelect_Down(sender as Canvas, e);
            return;
        }
        if (!_isTextSelectionMode || sender is not Canvas canvas || canvas.DataContext is not PdfPageViewModel vm)
            return;

        // Capture keeps MouseMove and MouseUp arriving while dragging past the canvas edge.
        canvas.CaptureMouse();
        // 输入框吃键盘时，点文档先把焦点归还给文档——否则之后的 Ctrl+C、Ctrl+Z、方向键
        // 还会继续由输入框消化，表现就是"选中了可复制却复制不了"。
        if (Keyboard.FocusedElement is TextBoxBase)
        {
            Keyboard.ClearFocus();
            MainScrollViewer?.Focus();
        }
        HideTableCopyButton();
        HideAiExplainButton();
        HideSelectionToolbar();
        _selection.Begin(canvas, vm, e.GetPosition(canvas));
        e.Handled = true;
    }
#endif

#if REPEAT // TextSelectionCanvas_MouseMove(object,MouseEventArgs): built from MainWindow.Selection.cs
    void TextSelectionCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_isRegionSelectMode)
        {
            RegionSelect_Move(sender as Canvas, e);
            return;
        }
        if (!_isTextSelectionMode || sender is not Canvas canvas) return;
        var point = e.GetPosition(canvas);
        if (!_selection.IsDragging)
        {
            if (canvas.DataContext is PdfPageViewModel vm) UpdateTableCopyButtonHover(canvas, vm, point);
            return;
        }
        _selection.Update(point);
        e.Handled = true;
    }
#endif

#if REPEAT // TextSelectionCanvas_MouseLeave(object,MouseEventArgs): built from MainWindow.Selection.cs
    void TextSelectionCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        // While dragging with capture, leaving the canvas must not hide the table button.
        if (_selection.IsDragging) return;
        HideTableCopyButton();
    }
#endif

#if REPEAT // TextSelectionCanvas_MouseLeftButtonUp(object,MouseButtonEventArgs): built from MainWindow.Selection.cs
    void TextSelectionCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isRegionSelectMode)
        {
            RegionSelect_Up(sender as Canvas, e);
            return;
        }
        if (!_isTextSelectionMode || !_selection.IsDragging || sender is not Canvas canvas) return;

        canvas.ReleaseMouseCapture();
        var point = e.GetPosition(canvas);
        // 没拖出选区的一次单击：命中一条文字标记就重新圈出来——带着那条标记的位置和文字重建一个
        // 选区，就能沿用浮条改色、取消的模式；点在空白处什么也不做。
        var clickedNotDragged = (point - _selection.DragStart).Length < 4;
        var selection = _selection.End(point);
        if (selection != null)
        {
            Logger.Verbose($"[文本选择] 选中 {selection.Text.Length} 字");
            ShowSelectionToolbar();
        }
        else if (clickedNotDragged && canvas.DataContext is PdfPageViewModel vm)
            SelectMarkAt(canvas, vm, point);
        e.Handled = true;
    }
#endif

#if REPEAT // SelectMarkAt(Canvas,PdfPageViewModel,Point): built from MainWindow.Selection.cs
    void SelectMarkAt(Canvas canvas, PdfPageViewModel vm, Point displayPos)
    {
        var hit = TextMarks.MarkAt(vm.Strokes, PageGeometry.DisplayPointToPdf(vm, displayPos));
        if (hit == null) return;

        var chars = vm.GetTextCharacters();
        var rects = hit.PdfRects();
        var (start, end) = TextSelection.RangeOf(chars, rects);
        // A negative start means the mark's rectangles match no character range on the page.
        var selection = start >= 0
            ? TextSelection.FromRange(vm.PageNumber, chars, start, end)
            // 对不回字符区间时，直接用这条标记自己的文字和矩形建选区。
            : new TextSelection(vm.PageNumber, hit.Text, rects, null, -1, -1);
        _selection.Select(canvas, vm, selection);
        ShowSelectionToolbar();
    }
#endif

#if REPEAT // ClearTextSelection(): built from MainWindow.Selection.cs
    void ClearTextSelection() { _selection.Clear(); HideSelectionToolbar(); }
#endif

    /// <summary>阅读态点文档外保留选区；在文档里开始新动作时由调用方主动丢弃。</summary>
#if REPEAT // DropTextSelection(): built from MainWindow.Selection.cs
    void DropTextSelection()
    {
        // 浮条还挂着时即使没有选区也要收起；没选区也没浮条，这一步就什么也不做。
        if (_selection.Current == null && !_selection.IsDragging && !_selectionToolbarWanted) return;
        ClearTextSelection();
        HideAiExplainButton();
    }
#endif

#if REPEAT // EnsureSelectionToolbar(): built from MainWindow.Selection.cs
    SelectionToolbar EnsureSelectionToolbar()
    {
        // Built once. The event subscriptions below would stack if this ran again, so the cached
        // bar is returned.
        if (_selectionToolbar != null) return _selectionToolbar;

        var bar = new SelectionToolbar { Visibility = Visibility.Collapsed };
        bar.HighlightRequested += color => ApplyTextMark(TextMarkKind.Highlight, color);
        bar.UnderlineRequested += () => ApplyTextMark(TextMarkKind.Underline, "#FFC8463A");
        bar.ClearRequested += ClearTextMarks;
        bar.CopyRequested += CopySelectionText;
        bar.TranslateRequested += TranslateSelection;
        bar.NoteRequested += WriteNoteFromSelection;
        bar.AskRequested += AskAiFromSelection;
        bar.SizeChanged += (_, _) => PlaceSelectionToolbar();
        // 滚轮落在浮条上照样滚文档；已被浮条里的控件自己处理过的不碰。
        bar.MouseWheel += (_, e) =>
        {
            if (e.Handled || MainScrollViewer == null) return;
            e.Handled = true;
            // The wheel event is re-raised on the scroll viewer as a tunnel then bubble pair. The
            // bubbling event is sent only if no preview handler claimed the tunnel one.
            var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                { RoutedEvent = UIElement.PreviewMouseWheelEvent };
            MainScrollViewer.RaiseEvent(forwarded);
            if (!forwarded.Handled)
                MainScrollViewer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                    { RoutedEvent = UIElement.MouseWheelEvent });
        };
        SelectionToolbarLayer.Children.Add(bar);
        // 层尺寸变化或滚动时，得显式把浮动条摆回去。
        SelectionToolbarLayer.SizeChanged += (_, _) => PlaceSelectionToolbar();
        if (MainScrollViewer != null) MainScrollViewer.ScrollChanged += (_, _) => PlaceSelectionToolbar();
        _selection.Relayout += PlaceSelectionToolbar;
        _selection.Dropped += HideSelectionToolbar;
        _selectionToolbar = bar;
        return bar;
    }
#endif

    void ShowSelectionToolbar()
    {
        var sel = _selection.Current;
        var vm = _selection.Page;
        if (sel == null || vm == null)
        {
            HideSelectionToolbar();
            return;
        }

        var bar = EnsureSelectionToolbar();
        // Chars is null for a selection rebuilt from a mark without a matching character range, so
        // the page's characters are used instead.
        var state = TextMarks.StateOf(vm.Strokes, sel, sel.Chars ?? vm.GetTextCharacters());
        bar.SetState(state.HighlightColor, state.Underlined, state.HasMarks);
        bar.SetReadOnly(IsProtectedDocument);
        bar.SetAskJoins(IsAskConversationVisible);
        _selectionToolbarWanted = true;
        PlaceSelectionToolbar();

        // 淡入。
        bar.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, DesignTokens.MotionFast) { EasingFunction = DesignTokens.EaseOut });
        // Loaded priority lets the bar finish layout before the tip attaches to it. Read-only
        // protected documents skip the tip.
        if (!IsProtectedDocument)
            Dispatcher.BeginInvoke(new Action(() =>
                    OneTimeTip.Show("select", bar, Loc.T("选中文字后可在此高亮、写想法或问 AI；单击已有高亮可更换颜色或取消。"),
                        PlacementMode.Top)),
                DispatcherPriority.Loaded);
    }

#if REPEAT // HideSelectionToolbar(): built from MainWindow.Selection.cs
    void HideSelectionToolbar()
    {
        _selectionToolbarWanted = false;
        _selectionTranslateCts?.Cancel();
        if (_selectionToolbar != null) _selectionToolbar.Visibility = Visibility.Collapsed;
    }
#endif

#if REPEAT // PlaceSelectionToolbar(): built from MainWindow.Selection.cs
    void PlaceSelectionToolbar()
    {
        var bar = _selectionToolbar;
        // 已经收起就别每次都弄一遍几何计算（滚动/缩放/窗口尺寸会来好多次）。
        if (bar == null || !_selectionToolbarWanted) return;
        var sel = _selection.Current; var host = _selection.Host; var vm = _selection.Page;
        if (sel == null || host == null || vm == null) { HideSelectionToolbar(); return; }

        var layer = SelectionToolbarLayer;
        var union = Rect.Empty;
        try
        {
            // TransformToVisual throws InvalidOperationException when host and layer share no
            // visual ancestor. An empty union then hides the bar.
            var toLayer = host.TransformToVisual(layer);
            foreach (var lineRect in sel.LineRects)
                union.Union(toLayer.TransformBounds(PageGeometry.PdfRectToDisplay(vm, lineRect)));
        }
        catch (InvalidOperationException) { union = Rect.Empty; }

        var view = new Rect(0, 0, layer.ActualWidth, layer.ActualHeight);
        if (union.IsEmpty || !union.IntersectsWith(view))
        {
            // Hidden rather than Collapsed, and _selectionToolbarWanted stays true. The bar
            // reappears on the next scroll that brings the selection back into view.
            bar.Visibility = Visibility.Hidden;
            return;
        }

        // Made visible before Measure because a collapsed element measures to zero size.
        bar.Visibility = Visibility.Visible;
        // Measured with infinite space so DesiredSize is the bar's natural size, independent of
        // the layer.
        bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = bar.DesiredSize.Width;
        var height = bar.DesiredSize.Height;
        Rect? blocked = null;
        if (DraggableToolbar.IsVisible)
        {
            try { blocked = DraggableToolbar.TransformToVisual(layer).TransformBounds(new Rect(DraggableToolbar.RenderSize)); }
            catch (InvalidOperationException) { }
        }
        // Centered on the selection, then clamped to an 8-unit margin. For example, a selection
        // centered at x=100 with a 300-wide bar gives min(-50, …) = -50, clamped to 8.
        var left = Math.Max(8, Math.Min(union.Left + union.Width / 2 - width / 2, view.Width - width - 8));
        // 垂直也不能只摆到"选区之上"：选区贴着画布上沿时，上方可能根本放不下。
        bool Fits(double top) => top >= 8 && top + height <= view.Height - 8
                                 && (blocked is not Rect b || !b.IntersectsWith(new Rect(left, top, width, height)));
        var above = union.Top - 8 - height;          // 首选放选区正上方
        var below = union.Bottom + 8;                // 上方放不下就翻到正下方
        var top = Fits(above) ? above : Fits(below) ? below
                  : Math.Max(8, Math.Min(above, view.Height - height - 8));  // 两边都放不下：夹在可视范围内
        Canvas.SetLeft(bar, left);
        Canvas.SetTop(bar, top);
    }
#endif

#if REPEAT // ApplyTextMark(TextMarkKind,string): built from MainWindow.Selection.cs
    void ApplyTextMark(TextMarkKind kind, string? color)
    {
        var sel = _selection.Current; var vm = _selection.Page;
        if (sel == null || vm == null) return;

        var change = TextMarks.Apply(vm.Strokes, sel, sel.Chars ?? vm.GetTextCharacters(), kind, color);
        // The snapshot is taken before the strokes change so undo restores the pre-mark state.
        PushUndoSnapshot(vm);
        // Only a brand-new mark gets the wipe animation; a merge into existing marks doesn't.
        if (change.Add != null && change.IsNew)
            HighlightLayer.WipeOnNextShow(change.Add);   // 只对新加的标记
        ReplaceStrokes(vm, change.Remove, change.Add);
        Logger.Verbose($"[文字标记] {kind} {(change.Add == null ? "取消" : change.IsNew ? "新加" : "合并")}，删 {change.Remove.Count} 条");
        DropTextSelection();
    }
#endif

#if REPEAT // ClearTextMarks(): built from MainWindow.Selection.cs
    void ClearTextMarks()
    {
        var sel = _selection.Current; var vm = _selection.Page;
        if (sel == null || vm == null) return;
        var removed = TextMarks.ClearAll(vm.Strokes, sel, sel.Chars ?? vm.GetTextCharacters());
        // No undo snapshot is pushed when nothing was removed, so an empty clear leaves the undo
        // history unchanged.
        if (removed.Count > 0)
        {
            PushUndoSnapshot(vm);
            ReplaceStrokes(vm, removed, null);
        }
        DropTextSelection();
    }
#endif

    /// <summary>有删有加时用一次 Replace 换掉；否则只删或只加。</summary>
#if REPEAT // ReplaceStrokes(PdfPageViewModel,List<Stroke>,Stroke): built from MainWindow.Selection.cs
    static void ReplaceStrokes(PdfPageViewModel vm, List<Stroke> remove, Stroke? add)
    {
        // Removal and addition go through one Replace, so listeners see a single change instead of
        // two.
        if (remove.Count > 0 && add != null)
            vm.Strokes.Replace(new StrokeCollection(remove), new StrokeCollection { add });
        else if (remove.Count > 0)
            vm.Strokes.Remove(new StrokeCollection(remove));
        else if (add != null)
            vm.Strokes.Add(add);
    }
#endif

#if REPEAT // CopySelectionText(): built from MainWindow.Selection.cs
    void CopySelectionText()
    {
        var text = _selection.Current?.Text;
        if (string.IsNullOrEmpty(text)) return;
        CopyTextToClipboard(text);
        DropTextSelection();
    }
#endif

    /// <summary>复制一段纯文本；失败时提示并给重试。返回是否成功。</summary>
#if REPEAT // CopyTextToClipboard(string): built from MainWindow.Selection.cs
    bool CopyTextToClipboard(string text)
    {
        if (ClipboardHelper.TrySetText(text))
        {
            Logger.Verbose($"[文本选择] 已复制 {text.Length} 字到剪贴板");
            // 成功前剪贴板曾被占用过，留一行 log 说明。
            if (ClipboardHelper.LastFailureInfo != null)
                WriteLog($"[文本选择] 剪贴板曾被占用: {ClipboardHelper.LastFailureInfo}");
            return true;
        }
        WriteLog($"[文本选择] 复制失败: {ClipboardHelper.LastFailureInfo}");
        Toast.Show(Loc.T("复制失败，剪贴板被其他程序占用"), ToastKind.Warning, Loc.T("重试"),
            () =>
            {
                if (ClipboardHelper.TrySetText(text)) Toast.Success(Loc.T("已复制"));
                else Toast.Warning(Loc.T("复制失败，剪贴板被其他程序占用"));
            });
        return false;
    }
#endif

    /// <summary>快捷键：跟"问 AI"按钮同一条路。只在选区浮条正挂着时才接——没有选区或浮条没出来
    /// 就算了，别让快捷键夺走本来会回到 PDF 的按键。</summary>
#if REPEAT // TryAskAiFromSelectionShortcut(): built from MainWindow.Selection.cs
    bool TryAskAiFromSelectionShortcut()
    {
        // Returning false leaves the key to its normal handling when no toolbar is showing.
        if (!_selectionToolbarWanted || _selection.Current == null) return false;
        AskAiFromSelection(_selectionToolbar);
        return true;
    }
#endif

    /// <param name="from">锚点：选区文字从哪个控件的中心飞进提问框。</param>
#if REPEAT // AskAiFromSelection(FrameworkElement): built from MainWindow.Selection.cs
    void AskAiFromSelection(FrameworkElement? from)
    {
        // 选区文字连同页码带进提问框。
        var sel = _selection.Current;
        if (sel is not { Text.Length: > 0 }) return;

        Point? anchor = null;
        // The fly-in anchor is computed only when the source control is on screen and the composer
        // is still hidden. TranslatePoint throws if the two aren't connected.
        if (from is { IsVisible: true } && !AskComposer.IsVisible)
            try
            {
                anchor = from.TranslatePoint(
                    new Point(from.ActualWidth / 2,
                              from.ActualHeight / 2),
                    AskComposer);
            }
            catch (InvalidOperationException) { }

        // Hiding first also cancels any translation in progress for this selection.
        HideSelectionToolbar();
        AskComposer.AddSelectionText(sel.Text, anchor, sel.PageIndex);
    }
#endif

#if REPEAT // TranslateSelection(): built from MainWindow.Selection.cs
    async void TranslateSelection()
    {
        var sel = _selection.Current;
        var bar = _selectionToolbar;
        if (sel == null || bar == null) return;

        var text = NormalizeQuote(sel.Text);
        if (text.Length == 0) return;

        // The entitlement check comes before the settings lookup, so an unentitled user never sees
        // the configuration prompt.
        if (!Entitlements.Require("ai_byok", this)) return;

        var llm = _settings.ResolveLlm("translation");
        if (llm == null)
        {
            bar.ShowTranslationError(LearningPanel.NotConfiguredMessage, Loc.T("去设置 AI"),
                () => { if (ShowLlmSettingsDialog(validate: true)) TranslateSelection(); });
            return;
        }

        // Only one selection translation runs at a time. Starting another cancels the previous
        // token, and HideSelectionToolbar cancels the same token.
        _selectionTranslateCts?.Cancel();
        var cts = _selectionTranslateCts = new CancellationTokenSource();
        bar.ShowTranslating();
        try
        {
            var r = await Task.Run(
                () => GetSelectionTranslator(llm.Value).Translate(text, cts.Token),
                cts.Token);
            // Each selection change yields a new object, so a reference check finds stale results.
            // A translation that finishes after the user selected something else is dropped
            // instead of shown on the new selection.
            if (cts.IsCancellationRequested || !ReferenceEquals(_selection.Current, sel)) return; // 选区变了，这次翻译作废
            // An empty or whitespace result shows the original text instead of a blank panel.
            bar.ShowTranslation(string.IsNullOrWhiteSpace(r) ? text : r);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (cts.IsCancellationRequested || !ReferenceEquals(_selection.Current, sel)) return;
            Logger.Log("[选区翻译] 失败: " + ex.Message);
            // A fatal API error points to settings, since retrying with the same configuration
            // would fail again.
            if (ex is LlmTranslationService.FatalApiException)
                bar.ShowTranslationError(ex.Message, Loc.T("去设置 AI"),
                    () => { if (ShowLlmSettingsDialog(validate: true)) TranslateSelection(); });
            else
                // 链路失败（网络、额度等）→ 给重试。
                bar.ShowTranslationError(ex.Message, Loc.T("重试"), TranslateSelection);
        }
    }
#endif

#if REPEAT // GetSelectionTranslator(ResolvedLlm): built from MainWindow.Selection.cs
    ITranslationEngine GetSelectionTranslator(ResolvedLlm llm)
    {
        var target = TranslationLanguages.Resolve(_settings.TranslateTo);
        // The cache key covers every setting the translator is built from. Changing the endpoint,
        // key, model, thinking flag or target language builds a fresh translator on the next call.
        var key = $"llm|{llm.BaseUrl}|{llm.ApiKey}|{llm.Model}|{llm.DisableThinking}|{target}";
        // This runs on a thread-pool thread via Task.Run, while DisposeSelectionTranslator runs on
        // the UI thread, so both take the same lock.
        lock (_selectionTranslatorLock)
        {
            if (_selectionTranslatorKey == key && _selectionTranslator != null) return _selectionTranslator;
            // The previous translator is disposed before being replaced, so only one instance is
            // held at a time.
            _selectionTranslator?.Dispose();
            _selectionTranslatorKey = key;
            _selectionTranslator = new LlmTranslationService(llm.BaseUrl, llm.ApiKey, llm.Model, llm.DisableThinking, target);
            return _selectionTranslator;
        }
    }
#endif

#if REPEAT // DisposeSelectionTranslator(): built from MainWindow.Selection.cs
    void DisposeSelectionTranslator()
    {
        // The in-flight request is cancelled before its translator is disposed.
        _selectionTranslateCts?.Cancel();
        lock (_selectionTranslatorLock)
        {
            _selectionTranslator?.Dispose();
            _selectionTranslator = null;
        }
    }
#endif

    /// <summary>
    /// 设置窗口：唯一的窗口，已经打开就回到最前、并按需跳转到指定分区/行。
    /// </summary>
#if REPEAT // OpenSettings(string,string): built from MainWindow.Selection.cs
    void OpenSettings(string? page = null, string? row = null)
    {
        if (_settingsWindow == null)
        {
            _settingsWindow = new SettingsWindow(SettingsPages(), null, 880, 760) { Owner = this };
            // Clearing the field on close lets the next call build a fresh window.
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            // Navigation happens before Show so the window opens on the requested page.
            _settingsWindow.Navigate(page, row);
            _settingsWindow.Show();
        }
        else
        {
            _settingsWindow.Navigate(page, row);
            _settingsWindow.Activate();
        }
    }
#endif

#if REPEAT // UserMenuSettings_Click(object,RoutedEventArgs): built from MainWindow.Selection.cs
    void UserMenuSettings_Click(object sender, RoutedEventArgs e) => OpenSettings();
#endif

    /// <summary>直接跳到"文字识别"分区。</summary>
#if REPEAT // OcrSettings_Click(object,RoutedEventArgs): built from MainWindow.Selection.cs
    void OcrSettings_Click(object sender, RoutedEventArgs e) => OpenSettings(page: "ocr");
#endif

    /// <summary>设置搜索条目。</summary>
#if REPEAT // SettingsIndex(): built from MainWindow.Selection.cs
    List<SettingsEntry> SettingsIndex() => SettingsWindow.Index(SettingsPages());
#endif

    /// <summary>设置侧边栏分区。</summary>
#if REPEAT // SettingsPages(): built from MainWindow.Selection.cs
    List<SettingsPage> SettingsPages() =>
    [
        new("general", Loc.T("通用"), "SettingsGearIcon", BuildGeneralSettings),
        new("appearance", Loc.T("外观"), "PaletteIcon", BuildAppearanceSettings),
        new("reading", Loc.T("阅读与标记"), "BookOpenIcon", BuildReadingSettings) { Group = Loc.T("阅读") },
        new("ocr", Loc.T("文字识别"), "ScanTextIcon", BuildOcrSettings),
        new("ai", Loc.T("AI"), "SparklesIcon", BuildAiSettings),
        new("screenshot", Loc.T("晾图架"), "ImageIcon", BuildScreenshotSettings),
        new("data", Loc.T("数据与备份"), "DatabaseBackupIcon", BuildDataSettings) { Group = Loc.T("账号与数据") },
        new("account", Loc.T("账号"), "UserRoundIcon", BuildAccountSettings),
        new("about", Loc.T("关于"), "InfoIcon", BuildAboutSettings),
    ];
#endif
}
