using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfAnnotator.Learning;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.Reading;
using Cursors = System.Windows.Input.Cursors;

namespace PdfAnnotator;

public partial class MainWindow
{
    /// <summary>
    /// 「问 AI」药丸：建一次、复用；换源只改父面板。
    /// 前半段是「写想法」，后半段是「问 AI」。
    /// </summary>
#if REPEAT // EnsureAiExplainButton(): built from MainWindow.InkMode.cs
    private Button EnsureAiExplainButton()
    {
        if (_aiExplainButton != null)
        {
            return _aiExplainButton;
        }
        var Label = new TextBlock
        {
            Text = Loc.T("问 AI"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Label.SetResourceReference(TextBlock.ForegroundProperty, "ToolbarIconBrush");
        _aiExplainLabel = Label;
        var Note = new Button
        {
            Content = Loc.T("写想法"),
            Focusable = false,
            Cursor = Cursors.Hand,
            ToolTip = Loc.T("把选中的内容和此刻的感受记下来（右侧「本书」里能找到）"),
            Template = CreateFlatTextButtonTemplate(),
        };
        Note.SetResourceReference(Control.ForegroundProperty, "ToolbarIconBrush");
        Note.Click += (_, ev) => { ev.Handled = true; WriteNoteFromSelection(); };
        Note.RequestBringIntoView += (_, ev) => ev.Handled = true;
        var Separator = new Rectangle
        {
            Width = 1,
            Height = 12,
            Margin = new Thickness(9, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Separator.SetResourceReference(Shape.FillProperty, "ToolbarSeparatorBrush");
        _aiNotePart = new StackPanel { Orientation = Orientation.Horizontal };
        _aiNotePart.Children.Add(Note);
        _aiNotePart.Children.Add(Separator);
        var Body = new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
        Body.Children.Add(_aiNotePart);
        Body.Children.Add(Label);
        var result = new Button
        {
            Style = (Style)FindResource("AskAiPillButton"),
            Content = Body,
        };
        result.Click += AiExplainButton_Click;
        result.RequestBringIntoView += (_, ev) => ev.Handled = true;
        result.SizeChanged += (_, _) => UpdateAskPillShape();
        _aiExplainButton = result;
        return result;
    }
#endif

    /// <summary>重塑药丸外形：圆角矩形并上一只小尾巴，尾巴长在哪个角由
    /// _askPillTailRight / _askPillTailBottom 决定。</summary>
#if REPEAT // UpdateAskPillShape(): built from MainWindow.InkMode.cs
    private void UpdateAskPillShape()
    {
        var Button = _aiExplainButton;
        if (Button == null)
        {
            return;
        }
        // The template part named "shape" can only be found once the template has been applied,
        // which may not have happened yet on the first call.
        Button.ApplyTemplate();
        if (Button.Template.FindName("shape", Button) is not Path Ring)
        {
            return;
        }
        var W = Button.ActualWidth;
        var H = Button.ActualHeight;
        // Mirrors a point given from the top-left corner to the corner the tail sits on, so one
        // tail outline serves all four corners. With W=80 and _askPillTailRight set, M(14, 0.5)
        // gives x=66.
        Point M(double x, double y) => new Point(_askPillTailRight ? W - x : x, _askPillTailBottom ? H - y : y);
        // Before the first layout pass the size is zero, and a zero-sized rectangle would give a
        // broken outline, so the shape waits for the SizeChanged that follows.
        if (W <= 0 || H <= 0)
        {
            return;
        }
        var Tail = new StreamGeometry();
        using (var Ctx = Tail.Open())
        {
            // The tail starts 5 units outside the corner and its two other points lie on the pill
            // edges, so the union adds a small spike pointing away from the pill toward the
            // selection.
            Ctx.BeginFigure(M(-5, -5), true, true);
            Ctx.LineTo(M(14, 0.5), true, true);
            Ctx.LineTo(M(0.5, 11), true, true);
        }
        var Pill = new RectangleGeometry(new Rect(0, 0, W, H), 10, 10);
        var Outline = new CombinedGeometry(GeometryCombineMode.Union, Pill, Tail);
        Outline.Freeze();
        Ring.Data = Outline;
    }
#endif

    /// <summary>气泡里「问 AI」点下：把等在按钮上的内容交给提问框。
    /// 图片 → 连同标签、页码和原地选区一起加进去；文本 → 作为选中文字加进去。</summary>
    private void AiExplainButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Copy everything the pill holds before HideAiExplainButton runs, because hiding clears
        // _selAnswerImage and _regionNotePdfRect.
        var PngForConversation = _selAnswerImage;
        var LabelForConversation = _selAnswerLabel;
        // A negative _regionNotePage means no page is known, and it is passed on as null.
        var PageIndex = _regionNotePage >= 0 ? _regionNotePage : (int?)null;
        var TextAnswer = (_aiExplainButton?.Tag as string) ?? string.Empty;
        Point? AnswerInComposer = null;
        Rect? RegionInComposer = null;
        var FromButton = _aiExplainButton;
        // The hand-off point and region are only measured while the pill is on screen and the
        // composer is still hidden. TranslatePoint throws InvalidOperationException when the two
        // elements share no visual ancestor, and then both stay null.
        if (FromButton != null && FromButton.IsVisible && !AskComposer.IsVisible)
        {
            try
            {
                AnswerInComposer = FromButton.TranslatePoint(
                    new Point(FromButton.ActualWidth / 2, FromButton.ActualHeight / 2), AskComposer);
                if (PngForConversation != null && _askRegionRect is { IsVisible: true } RegionRect)
                {
                    RegionInComposer = RegionRect.TransformToVisual(AskComposer).TransformBounds(
                        new Rect(0, 0, RegionRect.ActualWidth, RegionRect.ActualHeight));
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
        // keepRegionRect keeps the on-page region frame in place so the sweep below can run on it.
        HideAiExplainButton(keepRegionRect: true);
        // 发出去的区域原地框留着，沿边扫一圈
        if (RegionInComposer != null && _askRegionRect != null)
        {
            RegionSweep.Start(_askRegionRect, false);
        }
        if (PngForConversation != null)
        {
            AskComposer.AddImage(PngForConversation, LabelForConversation, AnswerInComposer, PageIndex, RegionInComposer);
        }
        else if (!string.IsNullOrWhiteSpace(TextAnswer))
        {
            AskComposer.AddSelectionText(TextAnswer, AnswerInComposer);
        }
    }

    /// <summary>跳到被引用的页。</summary>
    private void JumpToCitedPage(int pageIndex)
    {
        if (_pdfDocument == null || _pages.Count == 0)
        {
            return;
        }
        if (pageIndex >= _pages.Count)
        {
            Toast.Warning(Loc.F("本文档没有第 {0} 页", pageIndex + 1));
            return;
        }
        if (AskComposer.IsMaximized)
        {
            // 最大化时先退回工作面再跳页
            AskComposer.ExitMaximized();
        }
        ScrollToPageWithOffset(pageIndex, 0);
    }

    private PdfAnnotator.Learning.LearningPanel ProvideAskPanel()
    {
        // 惰性初始化：第一次用时才初始化药箱
        if (!_learningPanelInited)
        {
            InitLearningPanel();
            _learningPanelInited = true;
        }
        return LearningPanel;
    }

    /// <summary>输入框最大化时挪到阅读区铺满，复原时放回原来的面板。</summary>
#if REPEAT // AskComposer_MaximizedChanged(object,EventArgs): built from MainWindow.InkMode.cs
    private void AskComposer_MaximizedChanged(object? sender, EventArgs e)
    {
        // The first parent seen is remembered as the home panel, so the composer can go back to it
        // after being maximized.
        _askComposerHome ??= AskComposer.Parent as Panel;
        Panel? Target = AskComposer.IsMaximized ? PdfReaderView : _askComposerHome;
        if (Target == null || ReferenceEquals(AskComposer.Parent, Target))
        {
            return;
        }
        (AskComposer.Parent as Panel)?.Children.Remove(AskComposer);
        // When maximized, the composer spans every column of the reading grid and sits above the
        // pages (z 100).
        Grid.SetColumnSpan(AskComposer, AskComposer.IsMaximized ? PdfReaderView.ColumnDefinitions.Count : 1);
        Panel.SetZIndex(AskComposer, AskComposer.IsMaximized ? 100 : 0);
        Target.Children.Add(AskComposer);
    }
#endif

    private void AskComposer_WaitingChanged(bool waiting)
    {
        // Any earlier sweep is stopped first, so at most one waiting sweep runs at a time.
        _waitingSweep?.Stop();
        _waitingSweep = waiting && _askRegionRect != null ? RegionSweep.Start(_askRegionRect, true) : null;
    }

    private void AskComposer_Closed(object? sender, EventArgs e)
    {
        // If the pill is already hidden, nothing is waiting to be sent, so the region frame is
        // dropped. Otherwise the pill goes back to its "ask AI" wording, because no conversation
        // is open to add to.
        if (_aiExplainButton == null || _aiExplainButton.Visibility != Visibility.Visible)
        {
            RemoveAskRegionRect();
            return;
        }
        if (_aiExplainLabel != null)
        {
            _aiExplainLabel.Text = Loc.T("问 AI");
        }
        _aiExplainButton.ToolTip = Loc.T("把选中的内容发给 AI 提问（Alt+Q）");
    }

    /// <summary>在选区旁弹出「问 AI」药丸；放不下时翻到源的左边 / 上边。</summary>
#if REPEAT // ShowAiExplainButton(Canvas,Point,string): built from MainWindow.InkMode.cs
    private void ShowAiExplainButton(Canvas canvas, Point pos, string text)
    {
        var Pill = EnsureAiExplainButton();
        if (!ReferenceEquals(_aiExplainButtonHost, canvas))
        {
            _aiExplainButtonHost?.Children.Remove(Pill);
            _aiExplainButtonHost = canvas;
        }
        if (!canvas.Children.Contains(Pill))
        {
            canvas.Children.Add(Pill);
        }
        _selAnswerImage = null;
        Pill.Tag = text;
        if (_aiNotePart != null)
        {
            _aiNotePart.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }
        _regionNotePdfRect = null;
        if (_aiExplainLabel != null)
        {
            _aiExplainLabel.Text = AskComposer.IsOpen ? Loc.T("加入提问") : Loc.T("问 AI");
        }
        Pill.ToolTip = AskComposer.IsOpen
            ? Loc.T("把选中的内容加到正在进行的问 AI 对话里（Alt+Q）")
            : Loc.T("把选中的内容发给 AI 提问（Alt+Q）");
        Pill.Visibility = Visibility.Visible;
        Panel.SetZIndex(Pill, 100);
        // The pill is measured right away so the flip test uses its real size. The 60×20 fallback
        // only covers a layout that has not produced a size yet.
        Pill.UpdateLayout();
        var W = Pill.ActualWidth > 0 ? Pill.ActualWidth : 60;
        var H = Pill.ActualHeight > 0 ? Pill.ActualHeight : 20;
        // The pill sits 5 units below and right of pos. It flips to the left or upward only when
        // it would cross the canvas edge. With pos.X=500, W=60 and a canvas 540 wide, 565>540, so
        // X=435 and the tail moves to the right corner.
        _askPillTailRight = pos.X + 5 + W > canvas.ActualWidth;
        _askPillTailBottom = pos.Y + 5 + H > canvas.ActualHeight;
        var X = _askPillTailRight ? pos.X - 5 - W : pos.X + 5;
        var Y = _askPillTailBottom ? pos.Y - 5 - H : pos.Y + 5;
        // Clamping keeps the pill inside the canvas even after flipping, for example when the
        // canvas is narrower than the pill.
        Canvas.SetLeft(Pill, Math.Max(0, Math.Min(X, canvas.ActualWidth - W)));
        Canvas.SetTop(Pill, Math.Max(0, Math.Min(Y, canvas.ActualHeight - H)));
        UpdateAskPillShape();
    }
#endif

    private void ShowAiExplainButtonForImage(Canvas canvas, Point pos, byte[] png, string label, int pageIndex = -1, Rect? pdfRect = null)
    {
        // This first resets the pill as a text source with empty text, which hides the note part.
        // The image fields are set after, because ShowAiExplainButton clears _selAnswerImage.
        ShowAiExplainButton(canvas, pos, string.Empty);
        _selAnswerImage = png;
        _selAnswerLabel = label;
        _regionNotePdfRect = pdfRect;
        _regionNotePage = pageIndex;
        // Writing a note needs a PDF rectangle to anchor it, so the note part shows for images
        // only when pdfRect is given.
        if (_aiNotePart != null && pdfRect.HasValue)
        {
            _aiNotePart.Visibility = Visibility.Visible;
        }
    }

    private void HideAiExplainButton(bool keepRegionRect = false)
    {
        _selAnswerImage = null;
        _regionNotePdfRect = null;
        if (!keepRegionRect)
        {
            RemoveAskRegionRect();
        }
        if (_aiExplainButton != null)
        {
            _aiExplainButton.Visibility = Visibility.Collapsed;
        }
    }

    private void RemoveAskRegionRect()
    {
        _waitingSweep?.Stop();
        _waitingSweep = null;
        if (_askRegionRect == null)
        {
            return;
        }
        (_askRegionRect.Parent as Canvas)?.Children.Remove(_askRegionRect);
        _askRegionRect = null;
    }

    /// <summary>确保药箱露脸：没初始化就先初始化，弹出时提窗口，关着就打开。</summary>
    private void EnsureLearningVisible()
    {
        if (!_learningPanelInited)
        {
            InitLearningPanel();
            _learningPanelInited = true;
        }
        // 弹出沉浸药箱：药箱在窗口里，要让它露脸就得把窗口提上来
        if (_learningWindow != null)
        {
            _learningWindow.Activate();
            return;
        }
        if (_isLearningPanelOn)
        {
            return;
        }
        LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
    }

    /// <summary>药箱弹出成独立窗口 / 收回。</summary>
    private void ToggleLearningPopOut()
    {
        if (_learningWindow != null)
        {
            _learningWindow.Close();
            return;
        }
        PopOutLearningPanel();
    }

    private void PopOutLearningPanel()
    {
        if (_learningWindow != null)
        {
            _learningWindow.Activate();
            return;
        }
        if (_isRegionSelectMode && !_regionInline)
        {
            ExitRegionSelectMode();
        }
        // 药箱从阅读区摘出来，放进独立窗口
        (PdfReaderView.Children).Remove(LearningPanel);
        LearningColumn.MinWidth = 0;
        LearningColumn.Width = new GridLength(0);
        LearningSplitter.Visibility = Visibility.Collapsed;
        // The in-window toggle is marked off, so closing the window and then calling
        // LearningToggle_Click turns it back on.
        _isLearningPanelOn = false;
        LearningToggleButton.ClearValue(Button.BackgroundProperty);
        _learningWindow = new PdfAnnotator.Learning.LearningWindow(LearningPanel)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = Left + ActualWidth - 420,
            Top = Top + 40
        };
        _learningWindow.Closed += LearningWindow_Closed;
        LearningPanel.Visibility = Visibility.Visible;
        LearningPanel.SetPoppedOut(true);
        _learningWindow.Show();
    }

    private void LearningWindow_Closed(object? sender, EventArgs e)
    {
        var Window = _learningWindow;
        // The field is cleared before anything else, so LearningToggle_Click below does not see a
        // live window and just re-activate it.
        _learningWindow = null;
        Window?.DetachPanel();
        // While the app is shutting down, the panel is not put back into the main window.
        if (_appClosing)
        {
            return;
        }
        // 关窗：药箱放回阅读区
        if (!(PdfReaderView.Children).Contains(LearningPanel))
        {
            // Column 4 is the learning column in PdfReaderView.
            Grid.SetColumn(LearningPanel, 4);
            (PdfReaderView.Children).Add(LearningPanel);
        }
        LearningPanel.SetPoppedOut(false);
        _isLearningPanelOn = false;
        LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
    }

    /// <summary>悬停在 OCR 识别出的表格上时，在表格右上角显示「复制表格」按钮。Tag 存 OcrTable。</summary>
    private void UpdateTableCopyButtonHover(Canvas canvas, PdfPageViewModel vm, Point pos)
    {
        var Tables = _ocrManager?.GetTables(vm.PageNumber);
        if (Tables == null || Tables.Count == 0)
        {
            // 这一页还没有表格定位结果：请求一次，先收起按钮
            _ocrManager?.RequestTablePages(new[] { vm.PageNumber });
            HideTableCopyButton();
            return;
        }
        // A scale of zero or less means the page has no usable display size, so a hit test would
        // mean nothing.
        if (PageGeometry.PdfToDisplayScale(vm) <= 0)
        {
            HideTableCopyButton();
            return;
        }
        var PdfPos = PageGeometry.DisplayPointToPdf(vm, pos);
        OcrTable? HitTable = null;
        foreach (var Table in Tables)
        {
            if (!Table.Bounds.IsEmpty && Table.Bounds.Contains(PdfPos.X, PdfPos.Y))
            {
                HitTable = Table;
                break;
            }
        }
        var Pill = EnsureTableCopyButton();
        if (HitTable == null)
        {
            // 鼠标正移到按钮上：离开了表格也先别收
            if (_tableCopyButton!.Visibility == Visibility.Visible
                && ReferenceEquals(_tableCopyButtonHost, canvas))
            {
                var PillLeft = Canvas.GetLeft(Pill);
                var PillTop = Canvas.GetTop(Pill);
                var PillW = Pill.ActualWidth;
                var PillH = Pill.ActualHeight;
                // A 6-unit margin around the button keeps it showing while the pointer crosses the
                // gap between the table and the button.
                if (pos.X >= PillLeft - 6 && pos.X <= PillLeft + PillW + 6
                    && pos.Y >= PillTop - 6 && pos.Y <= PillTop + PillH + 6)
                {
                    return;
                }
            }
            HideTableCopyButton();
            return;
        }
        if (!ReferenceEquals(_tableCopyButtonHost, canvas))
        {
            (_tableCopyButtonHost as Panel)?.Children.Remove(Pill);
            if (!(canvas.Children).Contains(Pill))
            {
                (canvas.Children).Add(Pill);
            }
            _tableCopyButtonHost = canvas;
        }
        else if (!(canvas.Children).Contains(Pill))
        {
            (canvas.Children).Add(Pill);
        }
        Pill.Tag = HitTable;
        Pill.Visibility = Visibility.Visible;
        Panel.SetZIndex(Pill, 100);
        Pill.UpdateLayout();
        var W = Pill.ActualWidth > 0 ? Pill.ActualWidth : 72;
        var H = Pill.ActualHeight > 0 ? Pill.ActualHeight : 20;
        var TableRect = PageGeometry.PdfRectToDisplay(vm, HitTable.Bounds);
        var ButtonX = TableRect.Right - W;
        // The button is placed 4 units above the table's top-right corner. If that would go above
        // the canvas, it moves just inside the table's top edge instead.
        var ButtonY = TableRect.Top - H - 4;
        if (ButtonY < 0)
        {
            ButtonY = TableRect.Top + 2;
        }
        if (ButtonX < 0)
        {
            ButtonX = 0;
        }
        Canvas.SetLeft(Pill, ButtonX);
        Canvas.SetTop(Pill, ButtonY);
    }

    private void RestartBackgroundServicesAfterRotation()
    {
        if (_pdfDocument == null)
        {
            return;
        }
        StartOcrForCurrentDocument();
        if (_isTranslationOn)
        {
            StartTranslationForCurrentDocument();
        }
    }

    private void StartOcrForCurrentDocument()
    {
        if (_pdfDocument == null || IsProtectedDocument) return;
        if (_ocrManager == null)
        {
            _ocrManager = new OcrManager();
            _ocrManager.ProgressChanged += OcrManager_ProgressChanged;
            _ocrManager.Completed += OcrManager_Completed;
            // 这页的 OCR 一出（不是非要等整册做完）就重试卡在「等 OCR」上的译段
            _ocrManager.PageCompleted += pageIndex => _translationManager?.NotifyOcrPageReady(pageIndex);
        }
        _ocrManager.FastMode = _settings.OcrFastMode;
        SetOcrOutline(OcrOutlineState.None, 0);
        List<int>? ChangedPageIndexes = null;
        try
        {
            if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
            {
                // Only pages whose recorded changes need OCR are passed on. If the list is null
                // because there is no db, no hash or a read error, Start gets no changed-page
                // list.
                ChangedPageIndexes = _annotationDb.GetPageChanges(_currentFileHash).Where(c => c.NeedsOcr).Select(c => c.PageIndex).ToList();
            }
        }
        catch (Exception ex)
        {
            WriteLog($"[OCR] 读取页面变动记录失败: {ex.Message}");
        }
        _ocrManager.Start(_pdfDocument, _currentFileHash,
            () => Math.Max(0, _cachedPageIndex), ChangedPageIndexes);
    }

    /// <summary>打开 / 收起右侧药箱；药箱已弹出成窗口时只把窗口提上来。</summary>
    private void LearningToggle_Click(object sender, RoutedEventArgs e)
    {
        if (!_learningPanelInited)
        {
            InitLearningPanel();
            _learningPanelInited = true;
        }
        if (_learningWindow != null)
        {
            _learningWindow.Activate();
            return;
        }
        // The toggle is flipped only when the panel is docked. While it is popped out, this just
        // brings the window forward.
        _isLearningPanelOn = !_isLearningPanelOn;
        if (_isLearningPanelOn)
        {
            LearningColumn.MinWidth = LearningMinWidth;
            LearningColumn.Width = new GridLength(_learningPanelWidth);
            LearningPanel.Visibility = Visibility.Visible;
            LearningSplitter.Visibility = Visibility.Visible;
            LearningToggleButton.SetResourceReference(Button.BackgroundProperty, "ToolbarIconActiveBackground");
            LearningPanel.ReloadChapters();
            LearningPanel.ReloadHistory();  // 恢复上次的对话
            ReloadNotes();                  // 「本书」视图的想法
            return;
        }
        if (_isRegionSelectMode && !_regionInline)
        {
            ExitRegionSelectMode();
        }
        if (LearningColumn.ActualWidth > 0)
        {
            // The width is saved before the column collapses, so reopening restores the size the
            // user dragged to.
            _learningPanelWidth = LearningColumn.ActualWidth;
        }
        LearningColumn.MinWidth = 0;
        LearningColumn.Width = new GridLength(0);
        LearningPanel.Visibility = Visibility.Collapsed;
        LearningSplitter.Visibility = Visibility.Collapsed;
        LearningToggleButton.ClearValue(Button.BackgroundProperty);
    }

    private void InitLearningPanel()
    {
        LearningPanel.Settings = _settings;
        var LearningDb = GetLearningDb();
        LearningPanel.Db = LearningDb;
        var exDb = LearningDb;
        // There is only one static hook, so the last panel to be set up wins. Logging errors are
        // swallowed so a failed db write never breaks an LLM call.
        LlmClient.OnExchange = ex =>
        {
            ex.BookHash = string.IsNullOrEmpty(_currentFileHash) ? null : _currentFileHash;
            try { exDb.AddLlmExchange(ex); } catch { }
        };
        LearningPanel.CurrentBookProvider = () =>
        {
            if (string.IsNullOrEmpty(_currentFileHash) || string.IsNullOrEmpty(_currentPdfPath))
            {
                return null;
            }
            return new BookRecord
            {
                FileHash = _currentFileHash,
                Title = System.IO.Path.GetFileNameWithoutExtension(_currentPdfPath),
                FilePath = _currentPdfPath,
                PageCount = _pages.Count,
            };
        };
        LearningPanel.CurrentPageProvider = () => Math.Max(0, _cachedPageIndex);
        LearningPanel.OutlineProvider = () => _pdfDocument != null ? DocumentOutlinePanel?.CurrentTree : null;
        LearningPanel.EnsureLlmConfigured = () =>
            Entitlements.Require("ai_byok", this)
            && (IsLlmConfigured() || ShowLlmSettingsDialog(true));
        LearningPanel.CanUseLlmSilently = () =>
            Entitlements.Has("ai_byok") && _settings.ResolveLlm("mindmap") != null;
        LearningPanel.PageTextProvider = async (pageIndex, cancellationToken) =>
        {
            var d = _pdfDocument;
            if (d == null)
            {
                return null;
            }
            var native = await Task.Run(() => ExtractNativeText(d, pageIndex), cancellationToken);
            if (!string.IsNullOrWhiteSpace(native))
            {
                return native;
            }
            // 没有原生文字层：退回 OCR
            if (_ocrManager == null)
            {
                StartOcrForCurrentDocument();
            }
            // This polls the OCR result up to 40 times at 250 ms, about 10 seconds. Cancelling
            // stops the wait early, and the final read may still return null.
            for (var i = 0; i < 40; i++)
            {
                var p = _ocrManager?.GetPage(pageIndex);
                if (p != null && !string.IsNullOrWhiteSpace(p.Text))
                {
                    return p.Text;
                }
                try { await Task.Delay(250, cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
            return _ocrManager?.GetPage(pageIndex)?.Text;
        };
        LearningPanel.CloseRequested += (_, __) =>
        {
            if (_isLearningPanelOn)
            {
                LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
            }
        };
        LearningPanel.SettingsRequested += (_, __) => ShowLlmSettingsDialog(false);
        LearningPanel.RegionCaptureProvider = onCaptured => CaptureRegionTo(onCaptured);
        LearningPanel.PopOutRequested += (_, __) => ToggleLearningPopOut();
        LearningPanel.GenerateOutlineRequested += (_, __) => DocumentOutlinePanel_AutoGenerateRequested(this, EventArgs.Empty);
        WirePageChangeHandlers();
        LearningPanel.NavigateToPageRequested = (pageIndex, offset) =>
        {
            if (_pdfDocument == null || _pages.Count == 0)
            {
                return;
            }
            pageIndex = Math.Clamp(pageIndex, 0, _pages.Count - 1);
            // The offset is kept below 1 so it stays inside the target page.
            ScrollToPageWithOffset(pageIndex, Math.Clamp(offset, 0, 0.999));
        };
    }

    /// <summary>取一页的原生文字层；图片页或出错时返回空串。</summary>
    private static string ExtractNativeText(AppPdfDocument doc, int pageIndex)
    {
        try
        {
            if (pageIndex < 0 || pageIndex >= doc.PageCount)
            {
                return string.Empty;
            }
            // Each call opens its own thread-local document because this runs on a worker thread
            // through Task.Run.
            using var LocalDoc = doc.CreateThreadLocalDocument();
            if (LocalDoc.IsImagePage(pageIndex))
            {
                return string.Empty;
            }
            var Blocks = LocalDoc.GetTextBlocks(pageIndex);
            if (Blocks == null || Blocks.Count == 0)
            {
                return string.Empty;
            }
            var Sb = new StringBuilder();
            foreach (var Block in Blocks)
            {
                if (!string.IsNullOrWhiteSpace(Block.Item2))
                {
                    Sb.AppendLine(Block.Item2);
                }
            }
            return Sb.ToString();
        }
        catch (Exception ex)
        {
            Logger.Log($"[AI学习] 取页面文本失败(页 {pageIndex + 1}): {ex.Message}");
            return string.Empty;
        }
    }

    public void EnterRegionSelectMode(bool inline = false)
    {
        // Inline region selection can start with no document loaded, but panel-bound selection
        // needs one open.
        if (_pdfDocument == null && !inline)
        {
            return;
        }
        if (!inline)
        {
            EnsureLearningVisible();
        }
        _regionInline = inline;
        _isRegionSelectMode = true;
        UpdateAllTextSelectionLayersHitTest();
    }
}
