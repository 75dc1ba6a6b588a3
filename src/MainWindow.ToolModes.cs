using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PdfAnnotator;

public partial class MainWindow
{
    #region 工具模式事件处理

    /// <summary>
    /// 文本选择模式激活
    /// </summary>
#if REPEAT // TextSelectMode_Checked(object,RoutedEventArgs): built from MainWindow.MarkdownExport.cs
    private void TextSelectMode_Checked(object sender, RoutedEventArgs e)
    {
        _isTextSelectionMode = true;
        _isMoveMode = false;
        _isEraserMode = false;
        _isRectMode = false;
        ExitRegionAskTool();
        _lastClickedTool = "TextSelect";

        // 文本选择模式不使用InkCanvas
        UpdateInkMode();

        // 更新所有文字选择层的命中测试状态
        UpdateAllTextSelectionLayersHitTest();
    }
#endif

    /// <summary>
    /// 画笔模式激活
    /// </summary>
    private void PenMode_Checked(object sender, RoutedEventArgs e)
    {
        // A refused tool returns before any flag changes, so the previous tool state stays as it
        // was.
        if (RejectToolIfProtected()) return;
        _isMoveMode = false;
        _isTextSelectionMode = false;
        _isEraserMode = false;
        _isHighlighter = false;
        _isRectMode = false;
        ExitRegionAskTool();

        // 设置当前颜色和粗细为画笔的值
        _currentColor = _penColor;
        _currentThickness = _penThickness;
        // Colour and thickness are set before UpdateInkMode is called, so it sees the pen's
        // values.
        UpdateInkMode();
        UpdateToolColorIndicator(PenMode, _penColor);

        // On a ToggleButton the Checked event is raised before Click, so the flag set here tells
        // the following PenMode_Click that this click only selected the pen and must not open its
        // panel.
        if (_lastClickedTool != "Pen")
        {
            // 首次选中，只设置模式，不打开面板
            _lastClickedTool = "Pen";
            _justSwitchedTool = true;
            HideAllOptionPanels();
        }
        else
        {
            // 已经是画笔模式，允许再次点击打开面板
            _justSwitchedTool = false;
        }
    }

    /// <summary>
    /// 画笔工具点击时触发（用于打开/关闭浮层面板）
    /// </summary>
#if REPEAT // PenMode_Click(object,RoutedEventArgs): built from MainWindow.MarkdownExport.cs
    private void PenMode_Click(object sender, RoutedEventArgs e)
    {
        // Consumes the flag set in PenMode_Checked, so the click that first selects the pen only
        // switches tools. Later clicks, with the pen already checked, toggle its panel.
        if (_justSwitchedTool)
        {
            _justSwitchedTool = false;  // 重置标志
            return;
        }

        // Clicks while another tool was the last one clicked do nothing here.
        if (_lastClickedTool == "Pen")
        {
            if (PenOptionsPanel.IsOpen)
            {
                HideAllOptionPanels();
            }
            else
            {
                // Other panels are closed first so only one options panel is open at a time.
                HideAllOptionPanels();

                PenOptionsPanel.IsOpen = true;
            }
        }
    }
#endif


    /// <summary>
    /// 荧光笔模式激活
    /// </summary>
    private void HighlighterMode_Checked(object sender, RoutedEventArgs e)
    {
        if (RejectToolIfProtected()) return;
        _isMoveMode = false;
        _isTextSelectionMode = false;
        _isEraserMode = false;
        _isHighlighter = true;
        _isRectMode = false;
        ExitRegionAskTool();

        // 设置当前颜色和粗细为荧光笔的值
        _currentColor = _highlighterColor;
        _currentThickness = _highlighterThickness;
        UpdateInkMode();
        UpdateToolColorIndicator(HighlighterMode, _highlighterColor);

        if (_lastClickedTool != "Highlighter")
        {
            // 首次选中，只设置模式，不打开面板
            _lastClickedTool = "Highlighter";
            _justSwitchedTool = true;
            HideAllOptionPanels();
        }
        else
        {
            // 已经是荧光笔模式，允许再次点击打开面板
            _justSwitchedTool = false;
        }
    }

    /// <summary>
    /// 荧光笔工具点击时触发（用于打开/关闭浮层面板）
    /// </summary>
#if REPEAT // HighlighterMode_Click(object,RoutedEventArgs): built from MainWindow.MarkdownExport.cs
    private void HighlighterMode_Click(object sender, RoutedEventArgs e)
    {
        // Same one-shot flag as the pen: the click that selects the tool is swallowed, and later
        // clicks toggle the panel.
        if (_justSwitchedTool)
        {
            _justSwitchedTool = false;  // 重置标志
            return;
        }

        if (_lastClickedTool == "Highlighter")
        {
            if (HighlighterOptionsPanel.IsOpen)
            {
                HideAllOptionPanels();
            }
            else
            {
                HideAllOptionPanels();
                HighlighterOptionsPanel.IsOpen = true;
            }
        }
    }
#endif

    /// <summary>
    /// 不认识区域工具激活（复用现成的区域选择模式；非标注工具，不进工具初始化的“切走收起”）
    /// </summary>
    private void RegionAskMode_Checked(object sender, RoutedEventArgs e)
    {
        if (RejectToolIfProtected()) return;
        _isMoveMode = false;
        _isTextSelectionMode = false;
        _isEraserMode = false;
        _isRectMode = false;
        _lastClickedTool = "RegionAsk";
        HideAllOptionPanels();
        UpdateInkMode();
        // ExitRegionAskTool is not called in this handler because the handler itself enters region
        // selection.
        EnterRegionSelectMode(inline: true);
    }

    /// <summary>切走标注工具时退出内嵌区域选择</summary>
#if REPEAT // ExitRegionAskTool(): built from MainWindow.MarkdownExport.cs
    private void ExitRegionAskTool()
    {
        // Only an inline region selection is ended; one started any other way stays active.
        if (_isRegionSelectMode && _regionInline) ExitRegionSelectMode();
    }
#endif

    /// <summary>
    /// 矩形工具激活
    /// </summary>
    private void RectMode_Checked(object sender, RoutedEventArgs e)
    {
        if (RejectToolIfProtected()) return;
        _isMoveMode = false;
        _isTextSelectionMode = false;
        _isEraserMode = false;
        _isHighlighter = false;
        _isRectMode = true;
        ExitRegionAskTool();

        _currentColor = _rectColor;
        _currentThickness = _rectThickness;
        UpdateInkMode();
        UpdateToolColorIndicator(RectMode, _rectColor);

        if (_lastClickedTool != "Rect")
        {
            _lastClickedTool = "Rect";
            _justSwitchedTool = true;
            HideAllOptionPanels();
        }
        else
        {
            _justSwitchedTool = false;
        }
    }

    /// <summary>
    /// 矩形工具点击时触发（用于打开/关闭浮层面板）
    /// </summary>
#if REPEAT // RectMode_Click(object,RoutedEventArgs): built from MainWindow.MarkdownExport.cs
    private void RectMode_Click(object sender, RoutedEventArgs e)
    {
        // Same one-shot flag as the pen and highlighter.
        if (_justSwitchedTool)
        {
            _justSwitchedTool = false;
            return;
        }

        if (_lastClickedTool == "Rect")
        {
            if (RectOptionsPanel.IsOpen)
            {
                HideAllOptionPanels();
            }
            else
            {
                HideAllOptionPanels();
                RectOptionsPanel.IsOpen = true;
            }
        }
    }
#endif


    /// <summary>
    /// 隐藏所有选项面板
    /// </summary>
#if REPEAT // HideAllOptionPanels(): built from MainWindow.MarkdownExport.cs
    private void HideAllOptionPanels()
    {
        // Null checks let this run before the named panels are assigned.
        if (PenOptionsPanel != null) PenOptionsPanel.IsOpen = false;
        if (HighlighterOptionsPanel != null) HighlighterOptionsPanel.IsOpen = false;
        if (RectOptionsPanel != null) RectOptionsPanel.IsOpen = false;
    }
#endif

    /// <summary>
    /// 面板打开事件：同步状态
    /// </summary>
    private void RectOptionsPanel_Opened(object sender, EventArgs e)
    {
        SyncShapeKindOptions();
        // Every open rebuilds the colour and size buttons, which the close-and-reopen in the
        // colour handlers depends on.
        UpdateRecentColorsPanel(RectRecentColorsPanel, _settings.RectRecentColors, "RectColor", RectColor_Changed);
        UpdateSizePanel(RectSizePanel, new[] { 1.0, 2.0, 4.0, 6.0, 8.0 }, _rectThickness, "RectSize");
    }

#if REPEAT // PenOptionsPanel_Opened(object,EventArgs): built from MainWindow.MarkdownExport.cs
    private void PenOptionsPanel_Opened(object sender, EventArgs e)
    {
        UpdateRecentColorsPanel(PenRecentColorsPanel, _settings.PenRecentColors, "PenColor", PenColor_Changed);
        UpdateSizePanel(PenSizePanel, new[]{1.0,2.0,4.0,6.0,8.0}, _penThickness, "PenSize");
        // Radio states are reloaded from the stored flags on every open.
        if (_penUniform) PenGelStyle.IsChecked = true; else PenFountainStyle.IsChecked = true;
        if (_penStraightLineMode) PenStraightMode.IsChecked = true; else PenFreehandMode.IsChecked = true;
    }
#endif
#if REPEAT // HighlighterOptionsPanel_Opened(object,EventArgs): built from MainWindow.MarkdownExport.cs
    private void HighlighterOptionsPanel_Opened(object sender, EventArgs e)
    {
        UpdateRecentColorsPanel(HighlighterRecentColorsPanel, _settings.HighlighterRecentColors, "HighlighterColor", HighlighterColor_Changed);
        // Sizes pair with the tip diameters in UpdateSizePanel by position.
        UpdateSizePanel(HighlighterSizePanel, new[] { 12.0, 16.0, 20.0, 24.0, 28.0 }, _highlighterThickness, "HighlighterSize");
        if (_highlighterStraightLineMode) HighlighterStraightMode.IsChecked = true; 
        else HighlighterFreehandMode.IsChecked = true;
    }
#endif

    /// <summary>
    /// 动态生成颜色选项
    /// </summary>
    private void UpdateRecentColorsPanel(StackPanel panel, List<string> recentColors, string groupName, RoutedEventHandler handler)
    {
        try
        {
            panel.Children.Clear();

            // 防止当前使用的颜色不在列表中
            var currentUsedColor = groupName.Contains("Pen") ? _penColor :
                                  (groupName.Contains("Rect") ? _rectColor : _highlighterColor);
            // The group name picks the tool: "Pen" means the pen, "Rect" the rectangle, and
            // anything else the highlighter. If that tool's colour is missing from the list, it is
            // added and saved before the buttons are built. Names that fail to parse count as no
            // match.
            bool exists = recentColors.Any(name =>
            {
                try { return ((Color)ColorConverter.ConvertFromString(name)) == currentUsedColor; }
                catch { return false; }
            });
            if (!exists)
            {
                _settings.AddRecentColor(groupName.Contains("Pen") ? "Pen" : (groupName.Contains("Rect") ? "Rect" : "Highlighter"), currentUsedColor.ToString());
                SettingsManager.Save();
            }

            var style = FindResource("ColorOptionStyle") as Style;

            // The loop walks a copy of the list, so a change to the settings list cannot break the
            // enumeration.
            foreach (var colorName in new List<string>(recentColors))
            {
                // A bad colour name skips only its own button; the rest of the panel is still
                // built.
                try
                {
                    var color = (Color)ColorConverter.ConvertFromString(colorName);
                    var rb = new RadioButton { GroupName = groupName, Tag = colorName, Style = style };    // 复用共享样式

                    // 圆点背景色 = 该颜色
                    rb.Background = new SolidColorBrush(color);

                    // 描边 = 同色系加深
                    rb.BorderBrush = new SolidColorBrush(PopupTone(color));

                    // IsChecked is set before the handler is attached, so marking the current
                    // colour does not fire the handler, which would save settings and reopen the
                    // panel.
                    if (color == (groupName.Contains("Pen") ? _penColor : (groupName.Contains("Rect") ? _rectColor : _highlighterColor)))
                        rb.IsChecked = true;

                    rb.Checked += handler;
                    panel.Children.Add(rb);
                }
                catch (Exception ex) { WriteLog($"创建颜色按钮失败: {ex.Message}"); }
            }
        }
        catch (Exception ex) { WriteLog($"UpdateRecentColorsPanel 失败: {ex.Message}"); }
    }

    /// <summary>
    /// 动态生成粗细选项
    /// </summary>
    private void UpdateSizePanel(StackPanel panel, double[] sizes, double currentSize, string groupName)
    {
        try
        {
            panel.Children.Clear();

            var style = FindResource("SizeOptionStyle") as Style;

            double[] tipPoints =  { 4.0, 6.0, 8.0, 10.0, 14.0 };      // 笔头直径
            var panelColor = groupName == "PenSize" ? _penColor : (groupName == "RectSize" ? _rectColor : _highlighterColor);
            var drawnTone = PopupTone(panelColor);  // 选项用同色系绘制
            var glyphBrush = new SolidColorBrush(drawnTone);
            // One brush is shared by every option, and freezing makes it unchangeable.
            glyphBrush.Freeze();

            for (int i = 0; i < sizes.Length; i++)
            {
                double logicSize = sizes[i];
                // Drawn tip diameters pair with sizes by index. A sixth or later size falls back
                // to 18. Example: the first option draws 4 inside a box of 11.
                double tip = i < tipPoints.Length ? tipPoints[i] : 18;

                var rb = new RadioButton
                {
                    GroupName = groupName,
                    Tag = new SizeOptionVisual(tip, tip + 7.0),
                    Foreground = glyphBrush,
                    Style = style              // 复用共享样式
                };
                
                // A 0.1 tolerance matches the stored thickness; if no size is that close, no
                // option is checked.
                if (Math.Abs(logicSize - currentSize) < 0.1) rb.IsChecked = true;
                // logicSize is declared inside the loop, so each lambda keeps its own value. The
                // tool's thickness is always stored, but the live stroke changes only while that
                // tool is active.
                rb.Checked += (s, e) =>
                {
                    if (groupName == "PenSize") 
                    { 
                        _penThickness = logicSize; 
                        if (PenMode.IsChecked == true) 
                        { 
                            _currentThickness = logicSize; UpdateInkMode(); 
                        } 
                    }
                    else if (groupName == "HighlighterSize") 
                    { 
                        _highlighterThickness = logicSize; 
                        if (_isHighlighter) 
                        { 
                            _currentThickness = logicSize; UpdateInkMode();  
                        } // 实时调整粗细
                    }
                    else if (groupName == "RectSize")
                    {
                        _rectThickness = logicSize;
                        if (_isRectMode) { _currentThickness = logicSize; UpdateInkMode(); }
                    }
                };
                panel.Children.Add(rb);
            }
        }
        catch (Exception ex) { WriteLog($"UpdateSizePanel 失败: {ex.Message}"); }
    }

    /// <summary>
    /// 创建纯色圆点（用于颜色按钮）
    /// </summary>
    private FrameworkElementFactory CreateColorEllipseFactory(Color color)
    {
        var ellipse = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        ellipse.SetValue(WidthProperty, 24.0);      // 增大点击区域
        ellipse.SetValue(HeightProperty, 24.0);     // 增大点击区域
        ellipse.SetValue(System.Windows.Shapes.Shape.FillProperty, new SolidColorBrush(color));
        ellipse.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Brushes.White);
        ellipse.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.0);
        return ellipse;
    }


    private void PenCustomColor_Click(object sender, RoutedEventArgs e)
    {
        // 调用系统颜色选择器
        var dlg = new System.Windows.Forms.ColorDialog();
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            var color = Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B);
            _penColor = color;
            _currentColor = color;
            UpdateInkMode();

            // 更新工具栏指示器
            UpdateToolColorIndicator(PenMode, _penColor);

            // 添加到历史记录
            string colorName = color.ToString();
            _settings.AddRecentColor("Pen", colorName);
            SaveSettings();

            // 关闭并重新打开面板以刷新历史颜色显示
            PenOptionsPanel.IsOpen = false;
            // Reopening is deferred at Background priority so the close is processed first and
            // Opened fires again. The Opened handler rebuilds the recent colour buttons.
            Dispatcher.InvokeAsync(() => PenOptionsPanel.IsOpen = true, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void HighlighterCustomColor_Click(object sender, RoutedEventArgs e)
    {
        // 调用系统颜色选择器
        var dlg = new System.Windows.Forms.ColorDialog();
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            var selected = Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B);
            // The pick passes through ParseHighlighterColor, so the stored colour and its recent
            // entry are that result, not the raw pick.
            var color = ParseHighlighterColor(selected.ToString());
            _highlighterColor = color;
            _currentColor = color;
            UpdateInkMode();

            // 更新工具栏指示器
            UpdateToolColorIndicator(HighlighterMode, _highlighterColor);

            // 添加到历史记录
            string colorName = color.ToString();
            _settings.AddRecentColor("Highlighter", colorName);
            SaveSettings();

            // 关闭并重新打开面板以刷新历史颜色显示
            HighlighterOptionsPanel.IsOpen = false;
            Dispatcher.InvokeAsync(() => HighlighterOptionsPanel.IsOpen = true, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void RectCustomColor_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.ColorDialog();
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        var color = Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B);
        _rectColor = color;
        _currentColor = color;
        UpdateInkMode();
        UpdateToolColorIndicator(RectMode, _rectColor);
        _settings.AddRecentColor("Rect", color.ToString());
        SaveSettings();   // 改动持久化，否则下次启动丢失
        RectOptionsPanel.IsOpen = false;
        Dispatcher.InvokeAsync(() => RectOptionsPanel.IsOpen = true, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// 颜色选择事件 - 矩形
    /// </summary>
    private void RectColor_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string colorStr)
        {
            _rectColor = (Color)ColorConverter.ConvertFromString(colorStr);
            // The rectangle colour is stored even when another tool is active; the live colour
            // changes only in rectangle mode.
            if (_isRectMode) { _currentColor = _rectColor; UpdateInkMode(); }
            UpdateToolColorIndicator(RectMode, _rectColor);
            _settings.AddRecentColor("Rect", colorStr);
            SaveSettings();
            RectOptionsPanel.IsOpen = false;
            Dispatcher.InvokeAsync(() => RectOptionsPanel.IsOpen = true, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// 颜色选择事件 - 画笔
    /// </summary>
    private void PenColor_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string colorStr)
        {
            // ConvertFromString throws on text it cannot read. These tags come from
            // UpdateRecentColorsPanel, which only builds buttons for names that parsed.
            _penColor = (Color)ColorConverter.ConvertFromString(colorStr);
            // 仅在画笔当前是激活状态时更新
            if (PenMode.IsChecked == true) { _currentColor = _penColor; UpdateInkMode(); }

            // 更新工具栏指示器
            UpdateToolColorIndicator(PenMode, _penColor);

            _settings.AddRecentColor("Pen", colorStr);
            SaveSettings();
            PenOptionsPanel.IsOpen = false; // 选中后关闭
            // 使用 Dispatcher 延迟重新打开面板，以刷新最近颜色列表
            Dispatcher.InvokeAsync(() => PenOptionsPanel.IsOpen = true, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// 粗细选择事件 - 画笔
    /// </summary>
#if REPEAT // PenSize_Changed(object,RoutedEventArgs): built from MainWindow.ToolOptions.cs
    private void PenSize_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string sizeStr)
        {
            _penThickness = double.Parse(sizeStr);
            if (PenMode.IsChecked == true)
            {
                _currentThickness = _penThickness;
                UpdateInkMode();
            }
        }
    }
#endif

    /// <summary>
    /// 颜色选择事件 - 荧光笔
    /// </summary>
    private void HighlighterColor_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string colorStr)
        {
            _highlighterColor = ParseHighlighterColor(colorStr);
            if (_isHighlighter) { _currentColor = _highlighterColor; UpdateInkMode(); }

            // 更新工具栏指示器
            UpdateToolColorIndicator(HighlighterMode, _highlighterColor);

            // Stores the parsed colour's string rather than the tag, so the recent entry matches
            // the colour applied.
            _settings.AddRecentColor("Highlighter", _highlighterColor.ToString());
            SaveSettings();
            HighlighterOptionsPanel.IsOpen = false; // 选中后关闭
            // 使用 Dispatcher 延迟重新打开面板，以刷新最近颜色列表
            Dispatcher.InvokeAsync(() => HighlighterOptionsPanel.IsOpen = true, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// 粗细选择事件 - 荧光笔
    /// </summary>
#if REPEAT // HighlighterSize_Changed(object,RoutedEventArgs): built from MainWindow.ToolOptions.cs
    private void HighlighterSize_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string sizeStr)
        {
            _highlighterThickness = double.Parse(sizeStr);
            if (_isHighlighter)
            {
                _currentThickness = _highlighterThickness;
                UpdateInkMode();
            }
        }
    }
#endif

    /// <summary>
    /// 橡皮模式激活
    /// </summary>
    private void EraserMode_Checked(object sender, RoutedEventArgs e)
    {
        if (RejectToolIfProtected()) return;
        _isMoveMode = false;
        _isTextSelectionMode = false;
        _isEraserMode = true;
        _isRectMode = false;
        ExitRegionAskTool();
        _lastClickedTool = "Eraser";
        UpdateInkMode();
    }

    private void InkCanvas_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null) return;  // 排除真笔的侧键（笔侧橡皮）：那是笔，不是键鼠右键切橡皮
        // Right-click toggles the eraser. In eraser mode it returns to the tool in
        // _toolBeforeEraser, and any value other than Pen or Rect goes to the highlighter. From
        // pen, highlighter or rectangle it saves that tool and switches to the eraser. Other tools
        // leave the event unhandled.
        if (_isEraserMode)
        {
            switch (_toolBeforeEraser)
            {
                case "Pen": PenMode.IsChecked = true; break;
                case "Rect": RectMode.IsChecked = true; break;
                default: HighlighterMode.IsChecked = true; break;
            }
            e.Handled = true;   // 屏蔽 InkCanvas 对 Stylus 右键的 UseEraser 映射
        }
        else if (_lastClickedTool == "Pen" || _lastClickedTool == "Highlighter" || _lastClickedTool == "Rect")
        {
            // Saved before EraserMode is checked, because EraserMode_Checked overwrites
            // _lastClickedTool with "Eraser".
            _toolBeforeEraser = _lastClickedTool;
            EraserMode.IsChecked = true;
            e.Handled = true;   // 同样屏蔽：避免"手指戳右键切橡皮"被 Stylus UseEraser 映射接住
        }
    }

    /// <summary>
    /// 画笔绘制模式切换 - 直线/自由绘制
    /// </summary>
    private void PenDrawMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb)
        {
            // Any radio button other than PenStraightMode means freehand.
            _penStraightLineMode = (rb == PenStraightMode);
            _settings.PenStraightLineMode = _penStraightLineMode;
            SaveSettings();
            WriteLog($"笔绘制模式切换: {(_penStraightLineMode ? "直线" : "自由绘制")}");
        }
    }

    /// <summary>
    /// 签字笔/钢笔 切换（均匀 vs 压力曲线）
    /// </summary>
    private void PenStyle_Click(object sender, RoutedEventArgs e)
    {
        // This handler refreshes the ink mode. The straight-line handlers only store and save
        // their flag.
        _penUniform = (sender == PenGelStyle);
        _settings.PenUniform = _penUniform;
        SaveSettings();
        UpdateInkMode();
        WriteLog($"笔触切换: {(_penUniform ? "签字笔" : "钢笔")}");
    }

    /// <summary>
    /// 荧光笔绘制模式切换 - 直线/自由绘制
    /// </summary>
    private void HighlighterDrawMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb)
        {
            _highlighterStraightLineMode = (rb == HighlighterStraightMode);
            _settings.HighlighterStraightLineMode = _highlighterStraightLineMode;
            SaveSettings();
            WriteLog($"荧光笔绘制模式切换: {(_highlighterStraightLineMode ? "直线" : "自由绘制")}");
        }
    }

    /// <summary>
    /// 颜色选择事件（Tag 存 Hex）
    /// </summary>
#if REPEAT // ColorButton_Checked(object,RoutedEventArgs): built from MainWindow.ToolOptions.cs
    private void ColorButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string colorStr)
        {
            _currentColor = (Color)ColorConverter.ConvertFromString(colorStr);
            UpdateInkMode();
        }
    }
#endif

    /// <summary>
    /// 粗细选择事件（Tag 存数值字符串）
    /// </summary>
#if REPEAT // ThicknessButton_Checked(object,RoutedEventArgs): built from MainWindow.ToolOptions.cs
    private void ThicknessButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string thicknessStr)
        {
            // double.Parse reads the tag in the current culture and throws on text it cannot
            // parse.
            _currentThickness = double.Parse(thicknessStr);
            if (!_isHighlighter) UpdateInkMode();
        }
    }
#endif

    #endregion
}
