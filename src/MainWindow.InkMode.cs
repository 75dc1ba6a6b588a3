using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        #region InkCanvas 模式更新

        /// <summary>
        /// 更新InkCanvas的模式（画笔模式 vs 移动模式 vs 橡皮擦模式 vs 文本选择模式）
        /// </summary>
        private void UpdateInkMode()
        {
            // 离开文本选择时清掉选区
            if (!_isTextSelectionMode)
                DropTextSelection();
            // Any mode change drops a temporary pen override, so the canvases below take the
            // regular mode again.
            _penOverride = PenOverride.None;

            RefreshPageInputLayers();
        }

        /// <summary>
        /// 更新所有页面的TextSelectionLayer的IsHitTestVisible属性
        /// </summary>
        private void UpdateAllTextSelectionLayersHitTest()
        {
            if (PagesContainer == null) return;

            foreach (var page in _pages)
            {
                // Under virtualization, items that have not been generated have no container and
                // are skipped.
                var container = PagesContainer.ItemContainerGenerator.ContainerFromItem(page) as ContentPresenter;
                if (container == null) continue;
                if (FindVisualChild<Canvas>(container, "TextSelectionLayer") is { } textLayer)
                {
                    textLayer.IsHitTestVisible = TextLayerHitTestVisible;
                    // 区域选择模式下显式切成十字光标。
                    textLayer.Cursor = _isRegionSelectMode ? Cursors.Cross : null;
                    Logger.Verbose($"[文本选择] 更新页面 {page.PageNumber} 的TextSelectionLayer.IsHitTestVisible = {textLayer.IsHitTestVisible}");
                }
            }
        }

        /// <summary>
        /// 页内画笔/高亮的粗细倍率：页面长边 ÷ A4 长边，限制在 0.5 ~ 8 倍之间。
        /// 页面尺寸未知时返回 1。
        /// </summary>
        private static double GetPageInkScale(PdfPageViewModel? vm)
        {
            if (vm == null)
                return 1.0;
            var longSide = Math.Max(vm.BaseLogicalWidth, vm.BaseLogicalHeight);
            // A zero or negative size (for example, a page not yet measured) returns a neutral 1.
            // Without this guard, 0 / A4 would clamp to 0.5 and halve the ink.
            if (longSide <= 0)
                return 1.0;
            // Worked example: a page whose long side is twice the A4 long edge gives 2.0. A page
            // 20 times as long is capped at 8.0, and a very small page is raised to 0.5.
            return Math.Clamp(longSide / A4LongEdgeLogical, 0.5, 8.0);
        }

        /// <summary>
        /// A null canvas, or a DataContext that is not a PdfPageViewModel, falls through to the
        /// null branch and gives 1.0.
        /// </summary>
        private static double GetPageInkScale(InkCanvas inkCanvas) =>
            GetPageInkScale(inkCanvas?.DataContext as PdfPageViewModel);

        /// <summary>
        /// 应用InkCanvas的模式设置
        /// </summary>
        private void ApplyInkModeToCanvas(InkCanvas inkCanvas)
        {
            // 临时覆盖模式：画布保持可命中，非当前绘制画布不接收编辑输入
            if (_penOverride != PenOverride.None)
            {
                inkCanvas.IsHitTestVisible = true;
                // The canvas that is drawing right now keeps its EditingMode, so a stroke in
                // progress is not cut off when the override is applied again.
                if (!_isDrawing || inkCanvas != _currentDrawingCanvas)
                {
                    inkCanvas.EditingMode = InkCanvasEditingMode.None;
                }
                if (_penOverride == PenOverride.Ink)
                {
                    ApplyPenAttributes(inkCanvas);
                }
                return;
            }

            // 文本选择模式下，禁用InkCanvas的输入
            if (_isTextSelectionMode)
            {
                inkCanvas.IsHitTestVisible = false;
                inkCanvas.EditingMode = InkCanvasEditingMode.None;
                return;
            }

            // 非文本选择模式下，启用InkCanvas的输入
            inkCanvas.IsHitTestVisible = true;

            // 移动模式：InkCanvas 不消费输入（MouseDown 直接 return），
            // 笔划仍可在 OnPdfMouseDown 里 hit-test 命中并拖动，
            // IconBox / 链接 / InkCanvas 空白三处的 HitTestFilterCallback 也都基于 IsHitTestVisible 判断，不受影响。
            if (_isMoveMode)
            {
                inkCanvas.EditingMode = InkCanvasEditingMode.None;
                return;
            }
            if (_isEraserMode)
            {
                // 橡皮擦模式：整条笔划擦除
                inkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
                return;
            }

            // Pen mode also leaves EditingMode at None. This method only prepares the default
            // drawing attributes.
            inkCanvas.EditingMode = InkCanvasEditingMode.None;

            // 画笔模式 - 设置画笔属性
            inkCanvas.DefaultDrawingAttributes.Color = _currentColor;
            inkCanvas.DefaultDrawingAttributes.IsHighlighter = _isHighlighter;
            // 粗细跟着页面尺寸变化（见 GetPageInkScale）
            var strokeWidth = (_isHighlighter ? _highlighterThickness : _currentThickness)
                * GetPageInkScale(inkCanvas);
            inkCanvas.DefaultDrawingAttributes.Width = strokeWidth;
            inkCanvas.DefaultDrawingAttributes.Height = strokeWidth;
            // The highlighter and the rectangle tool always get uniform width, whatever
            // _penUniform says. Only the plain pen can use pressure and curve fitting.
            if (_penUniform || _isHighlighter || _isRectMode)
            {
                // 粗细统一：关掉贝塞尔曲线插值，保证整条线每个截面同宽；
                // 矩形工具也只需要均匀粗细。
                inkCanvas.DefaultDrawingAttributes.FitToCurve = false;
                inkCanvas.DefaultDrawingAttributes.IgnorePressure = true;
            }
            else
            {
                inkCanvas.DefaultDrawingAttributes.FitToCurve = true;
                inkCanvas.DefaultDrawingAttributes.IgnorePressure = false;
            }
        }

        // 批注画布加载时应用当前模式
        private void InkCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is InkCanvas inkCanvas)
            {
                ApplyInkModeToCanvas(inkCanvas);
                // 缩放倍率由布局变换组合体的缩放通道提供，新加载的画布要跟随当前视图缩放
                if (inkCanvas.LayoutTransform is TransformGroup tg && tg.Children.Count >= 2 &&
                    tg.Children[1] is ScaleTransform st)
                {
                    st.ScaleX = _currentZoom;
                    st.ScaleY = _currentZoom;
                }

                // 订阅笔划事件（-=/+= 先摘再挂，重复 Loaded 也不会双挂）
                inkCanvas.StrokeCollected -= InkCanvas_StrokeCollected;
                inkCanvas.StrokeCollected += InkCanvas_StrokeCollected;
                inkCanvas.StrokeErased -= InkCanvas_StrokeErased;
                inkCanvas.StrokeErased += InkCanvas_StrokeErased;
                inkCanvas.SelectionMoving -= InkCanvas_SelectionMoving;
                inkCanvas.SelectionMoving += InkCanvas_SelectionMoving;
                inkCanvas.SelectionResizing -= InkCanvas_SelectionResizing;
                inkCanvas.SelectionResizing += InkCanvas_SelectionResizing;

                // 订阅手写笔与触摸事件
                inkCanvas.PreviewStylusDown -= InkCanvas_PreviewStylusDown;
                inkCanvas.PreviewStylusDown += InkCanvas_PreviewStylusDown;
                inkCanvas.PreviewStylusMove -= InkCanvas_PreviewStylusMove;
                inkCanvas.PreviewStylusMove += InkCanvas_PreviewStylusMove;
                inkCanvas.PreviewStylusUp -= InkCanvas_PreviewStylusUp;
                inkCanvas.PreviewStylusUp += InkCanvas_PreviewStylusUp;
                inkCanvas.PreviewTouchDown -= InkCanvas_PreviewTouchDown;
                inkCanvas.PreviewTouchDown += InkCanvas_PreviewTouchDown;
                inkCanvas.PreviewTouchUp -= InkCanvas_PreviewTouchUp;
                inkCanvas.PreviewTouchUp += InkCanvas_PreviewTouchUp;

                // 订阅鼠标事件
                inkCanvas.PreviewMouseLeftButtonDown -= InkCanvas_PreviewMouseLeftButtonDown;
                inkCanvas.PreviewMouseLeftButtonDown += InkCanvas_PreviewMouseLeftButtonDown;
                inkCanvas.PreviewMouseMove -= InkCanvas_PreviewMouseMove;
                inkCanvas.PreviewMouseMove += InkCanvas_PreviewMouseMove;
                inkCanvas.PreviewMouseLeftButtonUp -= InkCanvas_PreviewMouseLeftButtonUp;
                inkCanvas.PreviewMouseLeftButtonUp += InkCanvas_PreviewMouseLeftButtonUp;
                inkCanvas.PreviewMouseRightButtonDown -= InkCanvas_PreviewMouseRightButtonDown;
                inkCanvas.PreviewMouseRightButtonDown += InkCanvas_PreviewMouseRightButtonDown;
                inkCanvas.StrokeErasing -= InkCanvas_StrokeErasing;
                inkCanvas.StrokeErasing += InkCanvas_StrokeErasing;

                // 拦掉 WPF 因聚焦而把批注画布 bring into view 的连带滚动
                inkCanvas.RequestBringIntoView -= InkCanvas_RequestBringIntoView;
                inkCanvas.RequestBringIntoView += InkCanvas_RequestBringIntoView;

                // 关闭按住和触摸反馈
                Stylus.SetIsPressAndHoldEnabled(inkCanvas, false);
                Stylus.SetIsTapFeedbackEnabled(inkCanvas, false);
            }
        }

        #endregion

        #region AI解释按钮
        private ControlTemplate RoundedButtonTemplate =>
            (ControlTemplate)FindResource("RoundedButtonTemplate");

        private Button EnsureTableCopyButton()
        {
            // Created once and reused. Later calls only return the same instance.
            if (_tableCopyButton != null) return _tableCopyButton;

            // 表格图标跟随主按钮文字色
            var copyIcon = new System.Windows.Shapes.Path
            {
                Data = (System.Windows.Media.Geometry)FindResource("TableCopyIcon"),
                Stretch = Stretch.Uniform,
                Width = 12, Height = 12,
                StrokeThickness = 1.4,
                StrokeLineJoin = PenLineJoin.Miter,
                Margin = new Thickness(-1, -1, 3, -1),
                VerticalAlignment = VerticalAlignment.Center
            };
            copyIcon.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "PrimaryButtonForeground");
            _tableCopyLabel = new TextBlock { Text = Localization.Loc.T("复制表格"), VerticalAlignment = VerticalAlignment.Center };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(copyIcon);
            content.Children.Add(_tableCopyLabel);

            var btn = new Button
            {
                Content = content,
                FontSize = DesignTokens.FontSizeCaption,
                Padding = new Thickness(9, 2, 10, 2),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Visibility = Visibility.Collapsed
            };
            // 使用主按钮的主题画刷
            btn.SetResourceReference(BackgroundProperty, "PrimaryButtonBackground");
            btn.SetResourceReference(ForegroundProperty, "PrimaryButtonForeground");
            // 胶囊形（主按钮模板，圆角随控件高）
            btn.Template = (ControlTemplate)FindResource("PillButtonTemplate");
            btn.SizeChanged += (_, ev) =>
            {
                // Half the height as the corner radius gives the pill shape, for example radius 12
                // for a height of 24. It is recomputed whenever the size changes.
                if (btn.Template.FindName("bd", btn) is Border bd)
                    bd.CornerRadius = new CornerRadius(ev.NewSize.Height / 2);
            };

            btn.Click += TableCopyButton_Click;
            // 按钮获得焦点时不触发连带滚动
            btn.RequestBringIntoView += (_, ev) => ev.Handled = true;

            _tableCopyButton = btn;
            return btn;
        }

        private void TableCopyButton_Click(object sender, RoutedEventArgs e)
        {
            // The table comes through Tag. An empty table or a missing table still gets Handled at
            // the end, but nothing is copied.
            if (sender is Button btn && btn.Tag is OcrTable table && table.Rows.Count > 0)
            {
                e.Handled = true;
                // 表格复制（TSV/HTML）需要相应授权
                if (!Licensing.Entitlements.Require("table_export", this)) return;
                if (ClipboardHelper.TrySetTable(table.ToTsv(), table.ToHtml()))
                {
                    _tableCopyLabel.Text = Localization.Loc.T("已复制");
                    // Each successful copy makes its own timer. The label goes back after 1.2 s,
                    // and each timer stops itself after one tick.
                    var reset = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1.2)
                    };
                    reset.Tick += (_, _) =>
                    {
                        _tableCopyLabel.Text = Localization.Loc.T("复制表格");
                        reset.Stop();
                    };
                    reset.Start();
                }
                else
                {
                    WriteLog("[表格复制] 失败: 剪贴板持续被其他程序占用");
                }
            }
            e.Handled = true;
        }

        private void HideTableCopyButton()
        {
            if (_tableCopyButton != null)
                _tableCopyButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 创建附属于选区的「问 AI」胶囊按钮（含「写想法」入口）。
        /// </summary>
        private Button EnsureAiExplainButton()
        {
            // Created once and reused. The label, the note part and the button all stay in fields
            // for later updates.
            if (_aiExplainButton != null)
                return _aiExplainButton;

            // 胶囊里的「问 AI」文字
            var label = new TextBlock
            {
                Text = Localization.Loc.T("问 AI"),
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "ToolbarIconBrush");
            _aiExplainLabel = label;

            // 「写想法」与分隔竖线放进同一个 StackPanel，随胶囊一起定位和显隐
            var separator = new System.Windows.Shapes.Rectangle
            {
                Width = 1,
                Height = 12,
                Margin = new Thickness(9, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            separator.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "ToolbarSeparatorBrush");

            var noteBtn = new Button
            {
                Content = Localization.Loc.T("写想法"),
                Focusable = false,
                Cursor = Cursors.Hand,
                ToolTip = Localization.Loc.T("记录选中内容和想法（可在右侧「本文档」中查看）"),
                Template = CreateFlatTextButtonTemplate()
            };
            noteBtn.SetResourceReference(ForegroundProperty, "ToolbarIconBrush");
            noteBtn.Click += (_, ev) =>
            {
                ev.Handled = true; // 别让事件冒泡到 InkCanvas/Window 去触发清屏
                WriteNoteFromSelection();
            };
            noteBtn.RequestBringIntoView += (_, ev) => ev.Handled = true;

            _aiNotePart = new StackPanel { Orientation = Orientation.Horizontal };
            _aiNotePart.Children.Add(noteBtn);
            _aiNotePart.Children.Add(separator);

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(_aiNotePart);
            content.Children.Add(label);

            var btn = new Button
            {
                Style = (Style)FindResource("AskAiPillButton"),
                Content = content
            };
            btn.Click += AiExplainButton_Click;
            btn.RequestBringIntoView += (_, ev) => ev.Handled = true; // 点击/落焦不触发 WPF 连带滚动批注画布
            // 指向尾巴随贴边方向翻转，几何由两个 tail 标记驱动（UpdateAskPillShape）。
            btn.SizeChanged += (_, _) => UpdateAskPillShape();

            _aiExplainButton = btn;
            return btn;
        }

        /// <summary>
        /// 按贴边方向重建胶囊的外形：圆角矩形与一个指向选区的尖角合并，写入模板中 shape 的 Data。
        /// _askPillTailRight/_askPillTailBottom=true 表示尖角在右/底侧。
        /// </summary>
        private void UpdateAskPillShape()
        {
            var btn = _aiExplainButton;
            if (btn == null) return;
            // The template is applied first so FindName can reach "shape" even before the button
            // has been rendered.
            btn.ApplyTemplate();
            if (btn.Template.FindName("shape", btn) is not System.Windows.Shapes.Path shape) return;
            var w = btn.ActualWidth;
            var h = btn.ActualHeight;
            // M mirrors a point drawn for the top-left corner onto the right and/or bottom edge.
            // One tail path then serves all four corners.
            Point M(double x, double y) => new(_askPillTailRight ? w - x : x, _askPillTailBottom ? h - y : y);
            // Before layout the size is zero. The shape is rebuilt on the next SizeChanged.
            if (w <= 0 || h <= 0) return;
            var cr = DesignTokens.RadiusFloating.TopLeft;
            var tail = new System.Windows.Media.StreamGeometry();
            using (var g = tail.Open())
            {
                // The tail starts outside the rounded corner and meets the top edge at cr + 4 and
                // the left edge at cr + 1. The union therefore covers the whole corner curve.
                g.BeginFigure(M(-5, -5), true, true);   // 尖角顶点伸到圆角外侧
                g.LineTo(M(cr + 4, .5), true, true);
                g.LineTo(M(.5, cr + 1), true, true);
            }
            var body = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, w, h), cr, cr);
            var combined = new System.Windows.Media.CombinedGeometry(System.Windows.Media.GeometryCombineMode.Union, body, tail);
            // The frozen geometry can no longer change, so every call builds a new one instead of
            // editing the old one.
            combined.Freeze();
            shape.Data = combined;
        }

#if REPEAT // AiExplainButton_Click(object,RoutedEventArgs): built from MainWindow.AiQuestion.cs
        private void AiExplainButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (BlockIfProtected())
            {
                HideAiExplainButton(false);
                return;
            }
            var selImage = _selAnswerImage;
            var imageLabel = _selAnswerLabel;
            // A negative _regionNotePage means there is no page and becomes null.
            var regionPage = _regionNotePage >= 0 ? (int?)_regionNotePage : null;
            var selText = (_aiExplainButton?.Tag as string) ?? string.Empty;
            Point? anchorScreen = null;
            Rect? sourceScreenRect = null;
            // 锚点 = 胶囊中心。取样放在 HideAiExplainButton 之前。
            if (_aiExplainButton is { IsVisible: true } && !AskComposer.IsVisible)
            {
                try
                {
                    anchorScreen = _aiExplainButton.TranslatePoint(
                        new Point(_aiExplainButton.ActualWidth / 2, _aiExplainButton.ActualHeight / 2), AskComposer);
                    // 区域图片：记下虚线框的位置，作为答案的来源
                    if (selImage != null && _askRegionRect is { IsVisible: true } region)
                        sourceScreenRect = region.TransformToVisual(AskComposer).TransformBounds(
                            new Rect(0, 0, region.ActualWidth, region.ActualHeight));
                }
                catch (InvalidOperationException) { /* 不在可视树：走正中锚点 */ }
            }
            HideAiExplainButton(true); // 清掉虚线框和按钮
            // The sweep runs only when a region rectangle was sampled, which means an image source
            // with a visible dashed frame.
            if (sourceScreenRect != null && _askRegionRect != null)
                RegionSweep.Start(_askRegionRect, false);
            // An image wins over text. A whitespace-only text with no image sends nothing.
            if (selImage != null)
                AskComposer.AddImage(selImage, imageLabel, anchorScreen, regionPage, sourceScreenRect);
            else if (!string.IsNullOrWhiteSpace(selText))
                AskComposer.AddSelectionText(selText, anchorScreen);
        }
#endif

        /// <summary>
        /// 附件卡片 / 想法标签点击：跳到原文档对应的页。
        /// </summary>
#if REPEAT // JumpToCitedPage(int): built from MainWindow.AiQuestion.cs
        private void JumpToCitedPage(int pageIndex)
        {
            if (_pdfDocument == null || _pages.Count == 0) return;
            // pageIndex is zero-based, so the message adds 1. Negative values are not checked
            // here.
            if (pageIndex >= _pages.Count)
            {
                Toast.Warning(Localization.Loc.F("本文档没有第 {0} 页", pageIndex + 1));
                return;
            }
            // Leaving the maximized state first makes the reader view visible for the scroll.
            if (AskComposer.IsMaximized) AskComposer.ExitMaximized();
            ScrollToPageWithOffset(pageIndex, 0);
        }
#endif

        /// <summary>
        /// 右侧学习面板供发问卡片停靠——按需首建（见 <see cref="_learningPanelInited"/>）。
        /// </summary>
#if REPEAT // ProvideAskPanel(): built from MainWindow.AiQuestion.cs
        private PdfAnnotator.Learning.LearningPanel ProvideAskPanel()
        {
            if (!_learningPanelInited)
            {
                InitLearningPanel();
                _learningPanelInited = true;
            }
            return LearningPanel;
        }
#endif

        private void AskComposer_MaximizedChanged(object? sender, EventArgs e)
        {
            // 卡片的家：首次记录其父容器
            _askComposerHome ??= AskComposer.Parent as Panel;
            if (!AskComposer.IsMaximized && AskComposer.IsDocked)
            {
                // 退出最大化且处于停靠状态：交给右侧面板停靠
                (AskComposer.Parent as Panel)?.Children.Remove(AskComposer);
                Grid.SetColumnSpan(AskComposer, 1);
                Panel.SetZIndex(AskComposer, 0);
                ProvideAskPanel().DockAsk(AskComposer);
                return;
            }
            // When maximized the card goes into the reader view, otherwise back to its recorded
            // home.
            var target = AskComposer.IsMaximized ? (Panel?)PdfReaderView : _askComposerHome;
            // Nothing to do when there is no target or the card already sits there.
            if (target == null || ReferenceEquals(AskComposer.Parent, target)) return;
            (AskComposer.Parent as Panel)?.Children.Remove(AskComposer);
            // When maximized, the card spans every column of PdfReaderView. When restored, the
            // span goes back to 1.
            Grid.SetColumnSpan(AskComposer, AskComposer.IsMaximized ? PdfReaderView.ColumnDefinitions.Count : 1);
            Panel.SetZIndex(AskComposer, AskComposer.IsMaximized ? 100 : 0); // 最大化时压住其他元素
            target.Children.Add(AskComposer);
        }

        private void AskComposer_DockedChanged(object? sender, EventArgs e)
        {
            _askComposerHome ??= AskComposer.Parent as Panel; // 先记住家再换位
            var panel = ProvideAskPanel();
            if (AskComposer.IsDocked)
            {
                (AskComposer.Parent as Panel)?.Children.Remove(AskComposer);
                Grid.SetColumnSpan(AskComposer, 1);
                Panel.SetZIndex(AskComposer, 0);
                panel.DockAsk(AskComposer);
            }
            else
            {
                panel.UndockAsk();
                // The card is re-added to its home only if undocking left it without a parent.
                if (_askComposerHome != null && AskComposer.Parent == null)
                    _askComposerHome.Children.Add(AskComposer);
            }
        }

        /// <summary>
        /// 展开右侧学习面板并定位到聊天 tab。
        /// </summary>
        private void ShowDockedAsk()
        {
            // 学习面板已分离为独立窗口时激活它，否则打开右侧面板
            if (_learningWindow != null) { _learningWindow.Activate(); }
            else if (!_isLearningPanelOn) LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
            LearningPanel.ShowAskTab();
        }

        /// <summary>
        /// 对话视图当前是否可见（决定胶囊显示「加入提问」还是「问 AI」）；
        /// 停靠时还要求学习面板打开且聊天 tab 正在显示。
        /// </summary>
        private bool IsAskConversationVisible =>
            AskComposer.IsOpen &&
            (!AskComposer.IsDocked || ((_isLearningPanelOn || _learningWindow != null) && LearningPanel.IsAskTabActive));

#if REPEAT // AskComposer_WaitingChanged(bool): built from MainWindow.AiQuestion.cs
        private void AskComposer_WaitingChanged(bool waiting)
        {
            // The previous sweep is stopped before a new one starts, so at most one waiting sweep
            // runs. It is null when not waiting or when there is no region frame.
            _waitingSweep?.Stop();
            _waitingSweep = waiting && _askRegionRect != null ? RegionSweep.Start(_askRegionRect, true) : null;
        }
#endif

#if REPEAT // AskComposer_Closed(object,EventArgs): built from MainWindow.AiQuestion.cs
        private void AskComposer_Closed(object? sender, EventArgs e)
        {
            // The "not Visible" pattern also covers a button that was never created.
            if (_aiExplainButton is not { Visibility: Visibility.Visible })
                RemoveAskRegionRect(); // 活动按钮会自己收尾；只收残留的一次性区域
            else
            {
                // 入口按钮还开着：切回「问 AI」入口态
                if (_aiExplainLabel != null)
                    _aiExplainLabel.Text = Localization.Loc.T("问 AI");
                _aiExplainButton.ToolTip = Localization.Loc.T("把选中的内容发给 AI 提问（Alt+Q）");
            }
        }
#endif

        /// <summary>
        /// 在选区旁创建并显示按钮；贴边时翻到另一侧。
        /// </summary>
        private void ShowAiExplainButton(Canvas canvas, Point pos, string text)
        {
            var btn = EnsureAiExplainButton();
            // The button moves between page canvases. It must leave its old host first, because a
            // visual can have only one parent.
            if (!ReferenceEquals(_aiExplainButtonHost, canvas))
            {
                (_aiExplainButtonHost as Panel)?.Children.Remove(btn);
                _aiExplainButtonHost = canvas;
            }
            if (!canvas.Children.Contains(btn))
                canvas.Children.Add(btn);

            // 文字来源：清掉图片来源，文字写进 Tag
            _selAnswerImage = null;
            btn.Tag = text;
            // 写想法只对有文字的选区出现
            if (_aiNotePart != null)
                _aiNotePart.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
            _regionNotePdfRect = null;
            if (_aiExplainLabel != null)
                _aiExplainLabel.Text = IsAskConversationVisible ? Localization.Loc.T("加入提问") : Localization.Loc.T("问 AI");
            btn.ToolTip = IsAskConversationVisible
                ? Localization.Loc.T("将选中内容添加到当前问 AI 对话（Alt+Q）")
                : Localization.Loc.T("把选中的内容发给 AI 提问（Alt+Q）");

            btn.Visibility = Visibility.Visible;
            Panel.SetZIndex(btn, 100);
            // Layout is forced so ActualWidth reflects the label text just set. The 60×20 fallback
            // applies while the canvas has not been laid out yet.
            btn.UpdateLayout();
            var btnW = btn.ActualWidth > 0 ? btn.ActualWidth : 60.0;
            var btnH = btn.ActualHeight > 0 ? btn.ActualHeight : 20.0;
            // Worked example: canvas width 400, pos.X 370, button width 60. Then 370 + 5 + 60 =
            // 435 > 400, so the tail goes right and x = 370 − 5 − 60 = 305.
            _askPillTailRight = pos.X + 5 + btnW > canvas.ActualWidth;
            _askPillTailBottom = pos.Y + 5 + btnH > canvas.ActualHeight;
            var x = _askPillTailRight ? pos.X - 5 - btnW : pos.X + 5;
            var y = _askPillTailBottom ? pos.Y - 5 - btnH : pos.Y + 5;
            // The clamp keeps the button inside the canvas. If the canvas is narrower than the
            // button, Max(0, …) wins and the button sits at 0.
            Canvas.SetLeft(btn, Math.Max(0, Math.Min(x, canvas.ActualWidth - btnW)));
            Canvas.SetTop(btn, Math.Max(0, Math.Min(y, canvas.ActualHeight - btnH)));
            UpdateAskPillShape();
        }
        #endregion
    }
}
