using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PdfAnnotator.Annotations;
using PdfAnnotator.Learning;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.Models;
using PdfAnnotator.Reading;
using PdfAnnotator.Settings;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rescales the sidebar and learning-panel widths by the ratio of new to old UI scale, so
        /// panels keep their proportion to the content. For example, going from 1.0 to 1.25 turns a
        /// 300px sidebar into 375px.
        /// </summary>
        private void OnUiScaleChanged(double old)
        {
            double factor = UiScale.Value / old;
            if (IsSidebarOpen)
            {
                FileBrowserColumn.MinWidth = SidebarMinWidth;
                FileBrowserColumn.Width = new GridLength(FileBrowserColumn.ActualWidth * factor);
            }
            // The stored width is scaled even while the panel is hidden, so it reopens at the
            // scaled size.
            _learningPanelWidth *= factor;
            if (_isLearningPanelOn && LearningColumn.ActualWidth > 0)
            {
                // The learning panel is clamped so the reader keeps at least 410px after the
                // sidebar and panel take their share. For a 1400px reader view and a 300px
                // sidebar, the panel can grow to at most 690px.
                double maxWidth = PdfReaderView.ActualWidth - FileBrowserColumn.Width.Value - 410;
                // LearningMinWidth wins over maxWidth when the window is too narrow for both, so
                // the panel never shrinks below its minimum.
                _learningPanelWidth = Math.Max(LearningMinWidth, Math.Min(_learningPanelWidth, maxWidth));
                LearningColumn.MinWidth = LearningMinWidth;
                LearningColumn.Width = new GridLength(_learningPanelWidth);
            }
            FitAfterPanels();
        }

        private bool IsSidebarOpen => SidebarContainer.Visibility == Visibility.Visible;

        private void UpdateSidebarButtons(bool open)
        {
            Geometry icon = TryFindResource(open ? "PanelLeftCloseIcon" : "PanelLeftIcon") as Geometry;
            string title = open ? Loc.T("隐藏侧边栏") : Loc.T("显示侧边栏");
            foreach (FrameworkElement button in new FrameworkElement[] { ToggleFileBrowserButton, TitleBarSidebarButton })
            {
                if (icon != null)
                {
                    button.Tag = icon;
                }
                ScreenTip.SetTitle(button, title);
            }
        }

        private void FitAfterPanels()
        {
            if (IsFitMode && _pdfDocument != null && _pages.Count > 0)
            {
                // Refitting is queued at Background priority so it runs after the grid has applied
                // the new column widths; fitting right away would measure the old layout.
                Dispatcher.InvokeAsync(FitToWidthNow, DispatcherPriority.Background);
            }
        }

        public void AskAiAboutImage(string path)
        {
            if (PageManager.IsOpen)
            {
                Toast.Warning(Loc.T("先退出页面管理再问 AI"));
                return;
            }
            if (!AskComposer.AddImageFile(path))
            {
                Toast.Warning(Loc.T("无法读取这张截图"));
            }
        }

        private void TextSelectionCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Canvas canvas)
            {
                return;
            }
            canvas.IsHitTestVisible = _isTextSelectionMode || _isRegionSelectMode;
            canvas.Cursor = _isRegionSelectMode ? Cursors.Cross : null;
            canvas.MouseLeftButtonDown += TextSelectionCanvas_MouseLeftButtonDown;
            canvas.MouseMove += TextSelectionCanvas_MouseMove;
            canvas.MouseLeftButtonUp += TextSelectionCanvas_MouseLeftButtonUp;
            canvas.MouseLeave += TextSelectionCanvas_MouseLeave;
        }

        private void TextSelectionCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isRegionSelectMode)
            {
                RegionSelect_Down(sender as Canvas, e);
                return;
            }
            if (!_isTextSelectionMode || sender is not Canvas canvas || canvas.DataContext is not PdfPageViewModel vm)
            {
                return;
            }
            // The canvas captures the mouse so MouseMove and MouseUp still arrive when the drag
            // leaves the page. The capture is released in MouseLeftButtonUp.
            canvas.CaptureMouse();
            // Focus is pulled out of any text box, so keyboard shortcuts act on the reader instead
            // of typing into the box.
            if (Keyboard.FocusedElement is TextBoxBase)
            {
                Keyboard.ClearFocus();
                MainScrollViewer?.Focus();
            }
            HideTableCopyButton();
            HideAiExplainButton(false);
            HideSelectionToolbar();
            _selection.Begin(canvas, vm, e.GetPosition(canvas));
            e.Handled = true;
        }

        private void TextSelectionCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isRegionSelectMode)
            {
                RegionSelect_Move(sender as Canvas, e);
                return;
            }
            if (!_isTextSelectionMode || sender is not Canvas canvas)
            {
                return;
            }
            Point position = e.GetPosition(canvas);
            if (!_selection.IsDragging)
            {
                if (canvas.DataContext is PdfPageViewModel vm)
                {
                    UpdateTableCopyButtonHover(canvas, vm, position);
                }
                return;
            }
            _selection.Update(position);
            e.Handled = true;
        }

        private void TextSelectionCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            // The table copy button is kept while dragging, because the pointer leaving the canvas
            // under capture does not end the selection.
            if (_selection.IsDragging)
            {
                return;
            }
            HideTableCopyButton();
        }

        private void TextSelectionCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isRegionSelectMode)
            {
                RegionSelect_Up(sender as Canvas, e);
                return;
            }
            if (!_isTextSelectionMode || !_selection.IsDragging || sender is not Canvas canvas)
            {
                return;
            }
            canvas.ReleaseMouseCapture();
            Point position = e.GetPosition(canvas);
            // Movement under 4px counts as a click rather than a drag. A click that selects no
            // text falls through to picking an existing mark under the pointer.
            bool isClick = (position - _selection.DragStart).Length < 4;
            TextSelection selection = _selection.End(position);
            if (selection != null)
            {
                Logger.Verbose($"[文本选择] 选中 {selection.Text.Length} 字");
                ShowSelectionToolbar();
            }
            else if (isClick && canvas.DataContext is PdfPageViewModel vm)
            {
                SelectMarkAt(canvas, vm, position);
            }
            e.Handled = true;
        }

        private void SelectMarkAt(Canvas canvas, PdfPageViewModel vm, Point displayPos)
        {
            TextHighlight mark = TextMarks.MarkAt(vm.Strokes, PageGeometry.DisplayPointToPdf(vm, displayPos));
            if (mark == null)
            {
                return;
            }
            List<TextCharacter> chars = vm.GetTextCharacters();
            List<Rect> rects = mark.PdfRects();
            // A negative start means the mark's rectangles no longer match the page's characters.
            // The selection is then built from the mark's stored text and rectangles with no
            // character range.
            var (start, end) = TextSelection.RangeOf(chars, rects);
            TextSelection selection = start >= 0
                ? TextSelection.FromRange(vm.PageNumber, chars, start, end)
                : new TextSelection(vm.PageNumber, mark.Text, rects, null, -1, -1);
            _selection.Select(canvas, vm, selection);
            ShowSelectionToolbar();
        }

        private void ClearTextSelection()
        {
            _selection.Clear();
            HideSelectionToolbar();
        }

        private void DropTextSelection()
        {
            // Returns early when nothing is selected or shown, so callers can drop the selection
            // freely without side effects.
            if (_selection.Current == null && !_selection.IsDragging && !_selectionToolbarWanted)
            {
                return;
            }
            ClearTextSelection();
            HideAiExplainButton(false);
        }

        /// <summary>
        /// The toolbar is created lazily on first use and wired once. The layer, scroll and
        /// selection events stay subscribed for the life of the window, so this must not run twice.
        /// </summary>
        private SelectionToolbar EnsureSelectionToolbar()
        {
            if (_selectionToolbar != null)
            {
                return _selectionToolbar;
            }
            var toolbar = new SelectionToolbar { Visibility = Visibility.Collapsed };
            toolbar.HighlightRequested += color => ApplyTextMark(TextMarkKind.Highlight, color);
            toolbar.UnderlineRequested += () => ApplyTextMark(TextMarkKind.Underline, "#FFC8463A");
            toolbar.ClearRequested += ClearTextMarks;
            toolbar.CopyRequested += CopySelectionText;
            toolbar.TranslateRequested += TranslateSelection;
            toolbar.NoteRequested += WriteNoteFromSelection;
            toolbar.AskRequested += AskAiFromSelection;
            toolbar.SizeChanged += (_, _) => PlaceSelectionToolbar();
            // Wheel input over the floating toolbar is forwarded to the scroll viewer: first as a
            // preview event, then as a bubbling event only if nothing handled the preview. This
            // keeps zoom handlers that listen on the preview working while the pointer is over the
            // toolbar.
            toolbar.MouseWheel += (_, e) =>
            {
                if (e.Handled || MainScrollViewer == null)
                {
                    return;
                }
                e.Handled = true;
                var preview = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.PreviewMouseWheelEvent };
                MainScrollViewer.RaiseEvent(preview);
                if (!preview.Handled)
                {
                    MainScrollViewer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent });
                }
            };
            SelectionToolbarLayer.Children.Add(toolbar);
            SelectionToolbarLayer.SizeChanged += (_, _) => PlaceSelectionToolbar();
            if (MainScrollViewer != null)
            {
                MainScrollViewer.ScrollChanged += (_, _) => PlaceSelectionToolbar();
            }
            _selection.Relayout += PlaceSelectionToolbar;
            _selection.Dropped += HideSelectionToolbar;
            _selectionToolbar = toolbar;
            return toolbar;
        }

#if REPEAT // ShowSelectionToolbar(): built from PdfAnnotator.Pdf.cs
        private void ShowSelectionToolbar()
        {
            TextSelection selection = _selection.Current;
            PdfPageViewModel vm = _selection.Page;
            if (selection == null || vm == null)
            {
                HideSelectionToolbar();
                return;
            }
            SelectionToolbar bar = EnsureSelectionToolbar();
            TextMarks.State state = TextMarks.StateOf(vm.Strokes, selection, selection.Chars ?? vm.GetTextCharacters());
            bar.SetState(state.HighlightColor, state.Underlined, state.HasMarks);
            bar.SetAskJoins(AskComposer.IsOpen);
            // The wanted flag must be set before placing the toolbar, because
            // PlaceSelectionToolbar does nothing while it is false.
            _selectionToolbarWanted = true;
            PlaceSelectionToolbar();
            bar.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, DesignTokens.MotionFast) { EasingFunction = DesignTokens.EaseOut });
            // The one-time tip is deferred to Loaded priority so the toolbar has been laid out and
            // can act as the tip's anchor.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OneTimeTip.Show("select", bar, Loc.T("选中文字后，直接在这里高亮、写想法或问 AI；单击已有的高亮可以换颜色或取消。"), PlacementMode.Top);
            }), DispatcherPriority.Loaded);
        }
#endif

        private void HideSelectionToolbar()
        {
            _selectionToolbarWanted = false;
            // Hiding the toolbar also cancels any translation in flight, so a late result cannot
            // appear for a selection that has gone.
            _selectionTranslateCts?.Cancel();
            if (_selectionToolbar != null)
            {
                _selectionToolbar.Visibility = Visibility.Collapsed;
            }
        }

        private void PlaceSelectionToolbar()
        {
            SelectionToolbar bar = _selectionToolbar;
            if (bar == null || !_selectionToolbarWanted)
            {
                return;
            }
            TextSelection selection = _selection.Current;
            Canvas host = _selection.Host;
            PdfPageViewModel vm = _selection.Page;
            if (selection == null || host == null || vm == null)
            {
                HideSelectionToolbar();
                return;
            }
            Canvas layer = SelectionToolbarLayer;
            Rect bounds = Rect.Empty;
            try
            {
                // TransformToVisual throws if the page canvas and the layer no longer share a
                // visual ancestor, for example while the page is being recycled. The toolbar is
                // then treated as having no position.
                GeneralTransform transform = host.TransformToVisual(layer);
                foreach (Rect lineRect in selection.LineRects)
                {
                    bounds.Union(transform.TransformBounds(PageGeometry.PdfRectToDisplay(vm, lineRect)));
                }
            }
            catch (InvalidOperationException)
            {
                bounds = Rect.Empty;
            }
            Rect view = new Rect(0, 0, layer.ActualWidth, layer.ActualHeight);
            if (bounds.IsEmpty || !bounds.IntersectsWith(view))
            {
                // Hidden rather than Collapsed: the selection stays wanted, so scrolling it back
                // into view brings the toolbar back.
                bar.Visibility = Visibility.Hidden;
                return;
            }
            bar.Visibility = Visibility.Visible;
            bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = bar.DesiredSize.Width;
            double h = bar.DesiredSize.Height;
            Rect? blocked = null;
            if (DraggableToolbar.IsVisible)
            {
                try
                {
                    blocked = DraggableToolbar.TransformToVisual(layer).TransformBounds(new Rect(DraggableToolbar.RenderSize));
                }
                catch (InvalidOperationException)
                {
                }
            }
            // The toolbar is centered on the selection but kept at least 8px inside the layer's
            // left and right edges.
            double left = Math.Max(8, Math.Min(bounds.Left + bounds.Width / 2 - w / 2, view.Width - w - 8));

            bool Fits(double top)
            {
                if (top >= 8 && top + h <= view.Height - 8)
                {
                    if (blocked.HasValue)
                    {
                        return !blocked.Value.IntersectsWith(new Rect(left, top, w, h));
                    }
                    return true;
                }
                return false;
            }

            double above = bounds.Top - 8 - h;
            double below = bounds.Bottom + 8;
            // The toolbar goes above the selection if it fits, otherwise below it. If neither fits
            // within the 8px margins, or the draggable toolbar is in the way, it goes above and is
            // clamped into the view even if that overlaps.
            double placedTop = Fits(above) ? above : Fits(below) ? below : Math.Max(8, Math.Min(above, view.Height - h - 8));
            Canvas.SetLeft(bar, left);
            Canvas.SetTop(bar, placedTop);
        }

        private void ApplyTextMark(TextMarkKind kind, string color)
        {
            TextSelection selection = _selection.Current;
            PdfPageViewModel vm = _selection.Page;
            if (selection == null || vm == null)
            {
                return;
            }
            TextMarks.Change change = TextMarks.Apply(vm.Strokes, selection, selection.Chars ?? vm.GetTextCharacters(), kind, color);
            // The undo snapshot is taken before the strokes change, so undo restores the marks
            // from before this edit.
            PushUndoSnapshot(vm);
            if (change.Add != null && change.IsNew)
            {
                // Only a brand-new mark gets the wipe-in animation; a mark merged into an existing
                // one does not.
                HighlightLayer.WipeOnNextShow(change.Add);
            }
            ReplaceStrokes(vm, change.Remove, change.Add);
            Logger.Verbose($"[文字标记] {kind} {(change.Add == null ? "取消" : change.IsNew ? "新加" : "合并")}，删 {change.Remove.Count} 条");
            DropTextSelection();
        }

        private void ClearTextMarks()
        {
            TextSelection selection = _selection.Current;
            PdfPageViewModel vm = _selection.Page;
            if (selection == null || vm == null)
            {
                return;
            }
            List<Stroke> removed = TextMarks.ClearAll(vm.Strokes, selection, selection.Chars ?? vm.GetTextCharacters());
            // No snapshot is taken when nothing was removed, so an empty clear adds no undo step.
            if (removed.Count > 0)
            {
                PushUndoSnapshot(vm);
                ReplaceStrokes(vm, removed, null);
            }
            DropTextSelection();
        }

        private static void ReplaceStrokes(PdfPageViewModel vm, List<Stroke> remove, Stroke add)
        {
            // Removal and addition go through a single Replace, so stroke-change listeners see one
            // change rather than two.
            if (remove.Count > 0 && add != null)
            {
                vm.Strokes.Replace(new StrokeCollection(remove), new StrokeCollection { add });
                return;
            }
            if (remove.Count > 0)
            {
                vm.Strokes.Remove(new StrokeCollection(remove));
                return;
            }
            if (add != null)
            {
                vm.Strokes.Add(add);
            }
        }

        private void CopySelectionText()
        {
            string text = _selection.Current?.Text;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (CopyTextToClipboard(text))
            {
                Toast.Success(Loc.T("已复制"), null, null);
            }
            DropTextSelection();
        }

        private bool CopyTextToClipboard(string text)
        {
            if (ClipboardHelper.TrySetText(text))
            {
                Logger.Verbose($"[文本选择] 已复制 {text.Length} 字到剪贴板");
                // A copy can succeed only after retries; the earlier busy-clipboard failure is
                // still logged.
                if (ClipboardHelper.LastFailureInfo != null)
                {
                    WriteLog("[文本选择] 剪贴板曾被占用: " + ClipboardHelper.LastFailureInfo);
                }
                return true;
            }
            WriteLog("[文本选择] 复制失败: " + ClipboardHelper.LastFailureInfo);
            Toast.Show(Loc.T("复制失败：剪贴板被其他程序占用，请稍后重试"), ToastKind.Warning, Loc.T("重试"), () =>
            {
                if (ClipboardHelper.TrySetText(text))
                {
                    Toast.Success(Loc.T("已复制"), null, null);
                    return;
                }
                Toast.Warning(Loc.T("复制失败：剪贴板被其他程序占用，请稍后重试"));
            }, 4000, null, null);
            return false;
        }

        private void AskAiFromSelection(FrameworkElement from)
        {
            TextSelection selection = _selection.Current;
            string text = selection?.Text;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            Point? origin = null;
            // A start point for the composer's animation is computed only when the composer is
            // closed and the button is on screen. Otherwise the composer opens without an origin.
            if (from != null && from.IsVisible && !AskComposer.IsVisible)
            {
                try
                {
                    origin = from.TranslatePoint(new Point(from.ActualWidth / 2, from.ActualHeight / 2), AskComposer);
                }
                catch (InvalidOperationException)
                {
                }
            }
            HideSelectionToolbar();
            AskComposer.AddSelectionText(text, origin, selection.PageIndex);
        }

        private bool TryAskAiFromSelectionShortcut()
        {
            if (!_selectionToolbarWanted || _selection.Current == null)
            {
                return false;
            }
            AskAiFromSelection(_selectionToolbar);
            return true;
        }

        private async void TranslateSelection()
        {
            TextSelection sel = _selection.Current;
            SelectionToolbar bar = _selectionToolbar;
            if (sel == null || bar == null)
            {
                return;
            }
            string text = NormalizeQuote(sel.Text);
            if (text.Length == 0)
            {
                return;
            }
            ResolvedLlm? llm = null;
            if (_settings.TranslationUseLlm)
            {
                if (!Entitlements.Require("ai_byok", this))
                {
                    return;
                }
                llm = _settings.ResolveLlm("translation");
                if (!llm.HasValue)
                {
                    bar.ShowTranslationError(LearningPanel.NotConfiguredMessage, Loc.T("去设置 AI"), () =>
                    {
                        if (ShowLlmSettingsDialog(true))
                        {
                            TranslateSelection();
                        }
                    });
                    return;
                }
            }
            else if (!ModelDownloadWindow.Ensure(this, ModelCatalog.Translation, Loc.T("离线翻译需要英译中模型。"), Loc.T("也可以右键翻译按钮切换为「大模型 API 翻译」，无需下载模型。")))
            {
                return;
            }
            // Any earlier translation is cancelled, and this run checks its own token and that the
            // selection is unchanged. This way only the latest request for the current selection
            // updates the toolbar.
            _selectionTranslateCts?.Cancel();
            CancellationTokenSource cts = _selectionTranslateCts = new CancellationTokenSource();
            bar.ShowTranslating();
            try
            {
                // A null engine is turned into an exception inside the task, so it surfaces
                // through the same error path as other failures.
                string translated = await Task.Run(() =>
                    (GetSelectionTranslator(llm) ?? throw new InvalidOperationException(Loc.T("翻译模型加载失败，请在用户菜单「本地模型…」里删除离线翻译组件后重新下载")))
                        .Translate(text, cts.Token), cts.Token);
                if (cts.IsCancellationRequested || _selection.Current != sel)
                {
                    return;
                }
                // An empty or whitespace result shows the source text instead of a blank box.
                bar.ShowTranslation(string.IsNullOrWhiteSpace(translated) ? text : translated);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (cts.IsCancellationRequested || _selection.Current != sel)
                {
                    return;
                }
                Logger.Log("[选区翻译] 失败: " + ex.Message);
                // A fatal API error offers to open AI settings instead of a retry, because
                // retrying with the same configuration would fail again.
                if (ex is LlmTranslationService.FatalApiException)
                {
                    bar.ShowTranslationError(ex.Message, Loc.T("去设置 AI"), () =>
                    {
                        if (ShowLlmSettingsDialog(true))
                        {
                            TranslateSelection();
                        }
                    });
                    return;
                }
                bar.ShowTranslationError(ex.Message, Loc.T("重试"), TranslateSelection);
            }
        }

        private ITranslationEngine GetSelectionTranslator(ResolvedLlm? llm)
        {
            // The cache key includes every LLM setting, so changing any of them disposes the old
            // engine and builds a new one. The key "local" stands for the offline model.
            string target = TranslationLanguages.Resolve(_settings.TranslateTo);
            string key = llm is ResolvedLlm keyed
                ? $"llm|{keyed.BaseUrl}|{keyed.ApiKey}|{keyed.Model}|{keyed.DisableThinking}|{target}"
                : "local";
            // The lock guards engine creation and disposal, which run on worker threads through
            // Task.Run and on the UI thread at shutdown.
            lock (_selectionTranslatorLock)
            {
                if (_selectionTranslatorKey == key && _selectionTranslator != null)
                {
                    return _selectionTranslator;
                }
                _selectionTranslator?.Dispose();
                _selectionTranslatorKey = key;
                if (llm is ResolvedLlm config)
                {
                    _selectionTranslator = new LlmTranslationService(config.BaseUrl, config.ApiKey, config.Model, config.DisableThinking, target);
                }
                else
                {
                    // TryCreate may return null. The key is still stored, so the next call tries
                    // to create the engine again because the engine is null.
                    _selectionTranslator = TranslationService.TryCreate("opus-mt-en-zh");
                }
                return _selectionTranslator;
            }
        }

        private void DisposeSelectionTranslator()
        {
            _selectionTranslateCts?.Cancel();
            lock (_selectionTranslatorLock)
            {
                _selectionTranslator?.Dispose();
                _selectionTranslator = null;
            }
        }

        private void OpenSettings(string page = null, string row = null)
        {
            if (_settingsWindow == null)
            {
                // Only one settings window exists at a time. Closing it clears the field so the
                // next call creates a fresh one; otherwise the open window is navigated and
                // brought forward.
                _settingsWindow = new SettingsWindow(SettingsPages()) { Owner = this };
                _settingsWindow.Closed += (_, _) => _settingsWindow = null;
                _settingsWindow.Navigate(page, row);
                _settingsWindow.Show();
                return;
            }
            _settingsWindow.Navigate(page, row);
            if (_settingsWindow.WindowState == WindowState.Minimized)
            {
                _settingsWindow.WindowState = WindowState.Normal;
            }
            _settingsWindow.Activate();
        }

        private void UserMenuSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettings(null, null);
        }

        private void TranslateSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettings("translate", null);
        }

        private void OcrSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettings("ocr", null);
        }

        private List<SettingsEntry> SettingsIndex()
        {
            return SettingsWindow.Index(SettingsPages());
        }

        private List<SettingsPage> SettingsPages()
        {
            return new List<SettingsPage>
            {
                new SettingsPage("general", Loc.T("通用"), "SettingsGearIcon", BuildGeneralSettings),
                new SettingsPage("appearance", Loc.T("外观"), "PaletteIcon", BuildAppearanceSettings),
                new SettingsPage("reading", Loc.T("阅读与标记"), "BookOpenIcon", BuildReadingSettings),
                new SettingsPage("translate", Loc.T("翻译"), "LanguagesIcon", BuildTranslateSettings),
                new SettingsPage("ocr", Loc.T("文字识别"), "ScanIcon", BuildOcrSettings),
                new SettingsPage("ai", Loc.T("AI"), "SparklesIcon", BuildAiSettings),
                new SettingsPage("screenshot", Loc.T("晾图架"), "ImageIcon", BuildScreenshotSettings),
                new SettingsPage("data", Loc.T("数据与备份"), "ArchiveRestoreIcon", BuildDataSettings),
                new SettingsPage("account", Loc.T("账号"), "UserRoundIcon", BuildAccountSettings),
                new SettingsPage("about", Loc.T("关于"), "InfoIcon", BuildAboutSettings),
            };
        }
    }
}
