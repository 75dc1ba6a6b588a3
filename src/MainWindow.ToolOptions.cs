using PdfAnnotator.Localization;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;
#pragma warning disable CS4014
namespace PdfAnnotator;

public partial class MainWindow
{
    // 工具栏默认 Top 距离
#if REPEAT // ToolbarDefaultTop: built from MainWindow.xaml.cs
    private const double ToolbarDefaultTop = 10;
#endif

#if REPEAT // _isRegionSelectMode: built from MainWindow.xaml.cs
    private bool _isRegionSelectMode;
#endif
    
#if REPEAT // _isHighlighter: built from MainWindow.xaml.cs
    private bool _isHighlighter;
#endif
#if REPEAT // _isEraserMode: built from MainWindow.xaml.cs
    private bool _isEraserMode    ;
#endif
#if REPEAT // _isMoveMode: built from MainWindow.xaml.cs
    private bool _isMoveMode;
#endif
#if REPEAT // _isTextSelectionMode: built from MainWindow.xaml.cs
    private bool _isTextSelectionMode;
#endif
#if REPEAT // _tableCopyButton: built from MainWindow.xaml.cs
    private Button? _tableCopyButton;
#endif
#if REPEAT // _tableCopyLabel: built from MainWindow.xaml.cs
    private TextBlock? _tableCopyLabel;
#endif
#if REPEAT // _penUniform: built from MainWindow.xaml.cs
    private bool _penUniform;
#endif
#if REPEAT // _isRectMode: built from MainWindow.xaml.cs
    private bool _isRectMode;
#endif

    // 美工笔绘制模式：true=直线, false=自由绘制
#if REPEAT // _penStraightLineMode: built from MainWindow.xaml.cs
    private bool _penStraightLineMode;
#endif
    // 荧光笔绘制模式：true=直线, false=自由绘制
#if REPEAT // _highlighterStraightLineMode: built from MainWindow.xaml.cs
    private bool _highlighterStraightLineMode;
#endif

#if REPEAT // _lastClickedTool: built from MainWindow.xaml.cs
    private string _lastClickedTool = "Pen";
#endif
    /// <summary>
    /// The default is Pen, so a right-click made before any drawing tool is chosen still has a tool
    /// to return to.
    /// </summary>
#if REPEAT // _toolBeforeEraser: built from MainWindow.xaml.cs
    private string _toolBeforeEraser = "Pen";
#endif

    /// <summary>旋转到长边朝上时，与「横向 A4 纸（相对页逻辑 0°）」一致的长边逻辑 px（297mm @ 96DPI）。</summary>
#if REPEAT // A4LongEdgeLogical: built from MainWindow.xaml.cs
    private const double A4LongEdgeLogical = 297.0 / 25.4 * 96.0;
#endif

    #region 渲染逻辑暂存

#if REPEAT // _pages: built from MainWindow.Fields.cs
    private ObservableCollection<PdfPageViewModel> _pages = new();
#endif

    #endregion


    #region 批注管理

#if REPEAT // _currentColor: built from MainWindow.Startup.cs
    private Color _currentColor = Colors.Red;
#endif
#if REPEAT // _currentThickness: built from MainWindow.Startup.cs
    private double _currentThickness = 3.0;
#endif
#if REPEAT // _currentZoom: built from MainWindow.Startup.cs
    private double _currentZoom = 1.0;
#endif


#if REPEAT // _highlighterColor: built from MainWindow.Startup.cs
    private Color _highlighterColor = Colors.Yellow;
#endif
#if REPEAT // _highlighterThickness: built from MainWindow.Startup.cs
    private double _highlighterThickness = 12.0;
#endif

    // 保存笔的颜色和粗细，避免与荧光笔冲突
#if REPEAT // _penColor: built from MainWindow.Startup.cs
    private Color _penColor = Colors.Red;
#endif
#if REPEAT // _penThickness: built from MainWindow.Startup.cs
    private double _penThickness = 3.0;
#endif

    // 保存矩形工具的颜色和粗细
#if REPEAT // _rectColor: built from MainWindow.Startup.cs
    private Color _rectColor = Colors.DeepSkyBlue;
#endif
#if REPEAT // _rectThickness: built from MainWindow.Startup.cs
    private double _rectThickness = 3.0;
#endif

    /// <summary>最近使用的颜色和粗细（持久化）。</summary>
#if REPEAT // _settings: built from MainWindow.Startup.cs
    private AppSettings _settings = null!;
#endif

    /// <summary>更新颜色选项按钮列表</summary>
#if REPEAT // UpdateRecentColorsPanel(StackPanel,List<string>,string,RoutedEventHandler): built from MainWindow.ToolModes.cs
    private void UpdateRecentColorsPanel(StackPanel panel, List<string> recentColors, string groupName, RoutedEventHandler handler)
    {
        try
        {
            panel.Children.Clear();
            
            // 获取资源中的统一样式
            var buttonStyle = FindResource("ColorOptionStyle") as Style;

            // 添加最近使用的颜色
            var reversedColors = new List<string>(recentColors);
            foreach (var hexColor in reversedColors)
            {
                try
                {
                    // An unparsable hex entry throws here. Only that button is skipped; the rest
                    // of the panel is still built.
                    var color = (Color)ColorConverter.ConvertFromString(hexColor);
                    var rb = new RadioButton
                    {
                        GroupName = groupName,
                        Tag = hexColor,
                        Style = buttonStyle,  // 使用统一的样式
                        // 动态修改背景色（只改颜色，不改大小和形状）
                        Background = new SolidColorBrush(color)
                    };
                
                    // 设置选中状态
                    Color currentColor = Colors.Black;
                    // The colour to mark as selected is chosen from the group name. A name
                    // containing neither "Pen" nor "Rect" is treated as the highlighter.
                    if (groupName.Contains("Pen")) currentColor = _penColor;
                    else if (groupName.Contains("Rect")) currentColor = _rectColor;
                    else currentColor = _highlighterColor;
                
                    // Matching is by exact ARGB value, so a colour that differs only in alpha will
                    // not show as selected.
                    if (color == currentColor)
                    {
                        rb.IsChecked = true;
                    }
                
                    // 添加事件处理
                    rb.Checked += handler;
                
                    panel.Children.Add(rb);
                }
                catch (Exception ex)
                {
                    WriteLog($"创建颜色按钮失败: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"UpdateRecentColorsPanel 失败: {ex.Message}");
        }
    }
#endif

    /// <summary>更新粗细面板</summary>
#if REPEAT // UpdateSizePanel(StackPanel,double[],double,string): built from MainWindow.ToolModes.cs
    private void UpdateSizePanel(StackPanel panel, double[] sizes, double currentSize, string groupName)
    {
        try
        {
            panel.Children.Clear();
            
            // 获取资源中的统一样式
            var buttonStyle = FindResource("SizeOptionStyle") as Style;
            
            // Tag carries the on-screen circle diameter, not the stroke width. The real width is
            // captured in the closure below.
            double[] circleSizes = { 4, 6, 8, 10, 14 }; 

            for (int i = 0; i < sizes.Length; i++)
            {
                var logicSize = sizes[i];
                // Any entries beyond the fifth size all show an 18 px circle.
                double circleSize = i < circleSizes.Length ? circleSizes[i] : 18; 

                var rb = new RadioButton
                {
                    GroupName = groupName,
                    Tag = circleSize,
                    Style = buttonStyle
                };
                
                // Doubles are compared with a 0.1 tolerance, so a stored width like 3.0000001
                // still marks the matching button.
                if (Math.Abs(logicSize - currentSize) < 0.1) rb.IsChecked = true;
                
                rb.Checked += (s, e) =>
                {
                    // logicSize is declared inside the loop, so each button's handler keeps its
                    // own width. The width is stored per tool, and the live width changes only if
                    // that tool is active.
                    if (groupName == "PenSize") { _penThickness = logicSize; if (PenMode.IsChecked == true) { _currentThickness = logicSize; UpdateInkMode(); } }
                    else if (groupName == "HighlighterSize") { _highlighterThickness = logicSize; if (_isHighlighter) { _currentThickness = logicSize; UpdateInkMode(); } }
                    else if (groupName == "RectSize") { _rectThickness = logicSize; if (_isRectMode) { _currentThickness = logicSize; UpdateInkMode(); } }
                };
                
                panel.Children.Add(rb);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"UpdateSizePanel 失败: {ex.Message}");
        }
    }
#endif

#if REPEAT // CreateColorEllipseFactory(Color): built from MainWindow.ToolModes.cs
    private FrameworkElementFactory CreateColorEllipseFactory(Color color)
    {
        var ellipse = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        ellipse.SetValue(FrameworkElement.WidthProperty, 24.0);
        ellipse.SetValue(FrameworkElement.HeightProperty, 24.0);
        ellipse.SetValue(Shape.FillProperty, new SolidColorBrush(color));
        ellipse.SetValue(Shape.StrokeProperty, System.Windows.Media.Brushes.White);
        ellipse.SetValue(Shape.StrokeThicknessProperty, 1.0);
        return ellipse;
    }
#endif

#if REPEAT // PenCustomColor_Click(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void PenCustomColor_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Forms.ColorDialog();
        if (dlg.ShowDialog() == Forms.DialogResult.OK)
        {
            var color = Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B);
            _penColor = color;
            _currentColor = color;
            UpdateInkMode();
            UpdateToolColorIndicator(PenMode, _penColor);
        
            var colorHex = color.ToString();
            _settings.AddRecentColor("Pen", colorHex);
            SaveSettings();
            
            // 立即关闭并延迟打开
            PenOptionsPanel.IsOpen = false;
            Dispatcher.InvokeAsync(() => PenOptionsPanel.IsOpen = true, DispatcherPriority.Background);
        }
    }
#endif

#if REPEAT // HighlighterCustomColor_Click(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void HighlighterCustomColor_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Forms.ColorDialog();
        if (dlg.ShowDialog() == Forms.DialogResult.OK)
        {
            // A custom highlighter colour goes through ParseHighlighterColor so that picked and
            // preset colours are normalised the same way.
            var color = ParseHighlighterColor(Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B).ToString());
            _highlighterColor = color;
            _currentColor = color;
            UpdateInkMode();
            UpdateToolColorIndicator(HighlighterMode, _highlighterColor);
        
            var colorHex = color.ToString();
            _settings.AddRecentColor("Highlighter", colorHex);
            SaveSettings();
            
            HighlighterOptionsPanel.IsOpen = false;
            Dispatcher.InvokeAsync(() => HighlighterOptionsPanel.IsOpen = true, DispatcherPriority.Background);
        }
    }
#endif

#if REPEAT // RectCustomColor_Click(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void RectCustomColor_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Forms.ColorDialog();
        if (dlg.ShowDialog() == Forms.DialogResult.OK)
        {
            var color = Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B);
            _rectColor = color;
            _currentColor = color;
            UpdateInkMode();
            // 更新工具栏指示器
            UpdateToolColorIndicator(RectMode, _rectColor);
            // 保存颜色，并按统一设置持久化
            var colorHex = color.ToString();
            _settings.AddRecentColor("Rect", colorHex);
            SaveSettings();

            
            RectOptionsPanel.IsOpen = false;
            Dispatcher.InvokeAsync(() => RectOptionsPanel.IsOpen = true, DispatcherPriority.Background);
        }
    }
#endif
#if REPEAT // RectColor_Changed(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void RectColor_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string hex)
        {
            // ConvertFromString throws on a malformed Tag. Nothing in this handler catches it.
            _rectColor = (Color)ColorConverter.ConvertFromString(hex);
            if (_isRectMode) { _currentColor = _rectColor; UpdateInkMode(); }
            UpdateToolColorIndicator(RectMode, _rectColor);
            _settings.AddRecentColor("Rect", hex);
            SaveSettings();
            RectOptionsPanel.IsOpen = false;
            Dispatcher.InvokeAsync(() => RectOptionsPanel.IsOpen = true, DispatcherPriority.Background);
        }
    }
#endif

#if REPEAT // PenColor_Changed(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void PenColor_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string hex)
        {
            _penColor = (Color)ColorConverter.ConvertFromString(hex);
            if (PenMode.IsChecked == true) { _currentColor = _penColor; UpdateInkMode(); }
            UpdateToolColorIndicator(PenMode, _penColor);
            // 保存颜色
            _settings.AddRecentColor("Pen", hex);
            SaveSettings();
            // 在赋值完毕、工具栏更新后，再关闭 Popup 以触发回弹
            PenOptionsPanel.IsOpen = false;
            Dispatcher.InvokeAsync(() => PenOptionsPanel.IsOpen = true, DispatcherPriority.Background);
        }
    }
#endif

    private void PenSize_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string sizeStr)
        {
            // double.Parse uses the current culture and throws if the Tag text is not a number.
            _penThickness = double.Parse(sizeStr);
            if (PenMode.IsChecked == true) { _currentThickness = _penThickness; UpdateInkMode(); }
        }
    }

#if REPEAT // HighlighterColor_Changed(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void HighlighterColor_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string hex)
        {
            _highlighterColor = ParseHighlighterColor(hex);
            if (_isHighlighter) { _currentColor = _highlighterColor; UpdateInkMode(); }
            UpdateToolColorIndicator(HighlighterMode, _highlighterColor);
            // The normalised colour is stored rather than the raw Tag, so the recent list holds
            // the same form that _highlighterColor uses.
            _settings.AddRecentColor("Highlighter", _highlighterColor.ToString());
            SaveSettings();
            HighlighterOptionsPanel.IsOpen = false;
            Dispatcher.InvokeAsync(() => HighlighterOptionsPanel.IsOpen = true, DispatcherPriority.Background);
        }
    }
#endif

    private void HighlighterSize_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string sizeStr)
        {
            _highlighterThickness = double.Parse(sizeStr);
            if (_isHighlighter) { _currentThickness = _highlighterThickness; UpdateInkMode(); }
        }
    }

    /// <summary>橡皮擦模式选中</summary>
#if REPEAT // EraserMode_Checked(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void EraserMode_Checked(object sender, RoutedEventArgs e)
    {
        _isMoveMode = false;
        _isTextSelectionMode = false;
        _isEraserMode = true;
        _isRectMode = false;
        ExitRegionAskTool();
        _lastClickedTool = "Eraser";
        UpdateInkMode();
    }
#endif

    /// <summary>画板右键 → 切换橡皮擦/笔工具</summary>
#if REPEAT // InkCanvas_PreviewMouseRightButtonDown(object,MouseButtonEventArgs): built from MainWindow.ToolModes.cs
    private void InkCanvas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Right-click toggles between the eraser and the last drawing tool. A second right-click
        // returns to the tool that was active before the eraser.
        if (_isEraserMode)
        {
            // 右键 = 切换回之前的工具，而非直接取消选中
            switch (_toolBeforeEraser)
            {
                case "Pen": PenMode.IsChecked = true; break;
                case "Rect": RectMode.IsChecked = true; break;
                // Any remembered value other than Pen or Rect, including Highlighter, returns to
                // the highlighter.
                default: HighlighterMode.IsChecked = true; break;
            }
            e.Handled = true;
        }
        else if (_lastClickedTool is "Pen" or "Highlighter" or "Rect")
        {
            // The tool is remembered only when coming from a drawing tool. In move or text modes,
            // right-click is left unhandled and the eraser is not entered.
            _toolBeforeEraser = _lastClickedTool;
            EraserMode.IsChecked = true;
            e.Handled = true;
        }
    }
#endif

    /// <summary>美工笔绘制模式点击（直线/自由绘制）</summary>
#if REPEAT // PenDrawMode_Click(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void PenDrawMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb)
        {
            _penStraightLineMode = rb == PenStraightMode;
            _settings.PenStraightLineMode = _penStraightLineMode;
            SaveSettings();
            WriteLog($"笔绘制模式切换: {(_penStraightLineMode ? "直线" : "自由绘制")}");
        }
    }
#endif

#if REPEAT // PenStyle_Click(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void PenStyle_Click(object sender, RoutedEventArgs e)
    {
        _penUniform = sender == PenGelStyle;
        _settings.PenUniform = _penUniform;
        SaveSettings();
        UpdateInkMode();
        WriteLog($"笔触切换: {(_penUniform ? "签字笔" : "钢笔")}");
    }
#endif

    /// <summary>荧光笔绘制模式点击（直线/自由绘制）</summary>
#if REPEAT // HighlighterDrawMode_Click(object,RoutedEventArgs): built from MainWindow.ToolModes.cs
    private void HighlighterDrawMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb)
        {
            _highlighterStraightLineMode = rb == HighlighterStraightMode;
            _settings.HighlighterStraightLineMode = _highlighterStraightLineMode;
            SaveSettings();
            WriteLog($"荧光笔绘制模式切换: {(_highlighterStraightLineMode ? "直线" : "自由绘制")}");
        }
    }
#endif

    private void ColorButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton btn && btn.Tag is string hex)
        {
            _currentColor = (Color)ColorConverter.ConvertFromString(hex);
            UpdateInkMode();
        }
    }

    private void ThicknessButton_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton btn && btn.Tag is string sizeStr)
        {
            _currentThickness = double.Parse(sizeStr);
            // The highlighter reads _highlighterThickness, so refreshing the canvas here would
            // have no effect on it.
            if (!_isHighlighter) UpdateInkMode();
        }
    }

#if REPEAT // UpdateInkMode(): built from MainWindow.InkMode.cs
    private void UpdateInkMode()
    {
        // 模式切换时清除文本选择（切换工具不会触发 DropTextSelection）
        if (!_isTextSelectionMode) DropTextSelection();
        if (PagesContainer is null) return;

        foreach (var vm in _pages)
        {
            // Only pages that currently have a generated container are updated. The rest pick up
            // the current mode in InkCanvas_Loaded.
            if (PagesContainer.ItemContainerGenerator.ContainerFromItem(vm) is ContentPresenter cp)
            {
                var inkCanvas = FindVisualChild<InkCanvas>(cp);
                if (inkCanvas is not null) ApplyInkModeToCanvas(inkCanvas);

                var textCanvas = FindVisualChild<Canvas>(cp, "TextSelectionLayer");
                if (textCanvas is not null)
                {
                    // 区域框选模式下也允许在文字层开始拖框
                    textCanvas.IsHitTestVisible = _isTextSelectionMode || _isRegionSelectMode;
                    textCanvas.Cursor = _isRegionSelectMode ? Cursors.Cross : null;
                }
            }
        }
    }
#endif

#if REPEAT // UpdateAllTextSelectionLayersHitTest(): built from MainWindow.InkMode.cs
    private void UpdateAllTextSelectionLayersHitTest()
    {
        if (PagesContainer is null) return;

        foreach (var vm in _pages)
        {
            if (PagesContainer.ItemContainerGenerator.ContainerFromItem(vm) is ContentPresenter cp)
            {
                var textCanvas = FindVisualChild<Canvas>(cp, "TextSelectionLayer");
                if (textCanvas is not null)
                {
                    textCanvas.IsHitTestVisible = _isTextSelectionMode || _isRegionSelectMode;
                    // 区域框选模式下显示十字光标
                    textCanvas.Cursor = _isRegionSelectMode ? Cursors.Cross : null;
                    Logger.Verbose(
                        $"[文本选择] 更新页面 {vm.PageNumber} 的TextSelectionLayer.IsHitTestVisible = {textCanvas.IsHitTestVisible}");
                }
            }
        }
    }
#endif

    /// <summary>页面 InkCanvas 上笔刷逻辑宽度的尺度因数：按页面长边相对 A4 长边的大小线性缩放，
    /// 截断于 [0.5, 8]。竖版 A4 与横版 A4 完全等价；对大尺寸图纸会按比例加粗以保证视觉观感一致。</summary>
#if REPEAT // GetPageInkScale(PdfPageViewModel): built from MainWindow.InkMode.cs
    private static double GetPageInkScale(PdfPageViewModel? vm)
    {
        if (vm is null) return 1.0;

        // Only the longer edge is used, so the same page in portrait or landscape gets the same
        // scale.
        var longEdge = Math.Max(vm.BaseLogicalWidth, vm.BaseLogicalHeight);
        // An unmeasured page (zero or negative size) falls back to 1.0, so a stroke width never
        // becomes zero or negative.
        if (longEdge <= 0) return 1.0;

        // Logical stroke widths are multiplied by this factor. The A4 long edge here is 297 / 25.4
        // × 96 ≈ 1122.5 px. A page whose long edge is 2245 px scales by 2.0, so a 3 px pen draws 6
        // px wide. A page with a 400 px long edge computes to about 0.36, which is clamped up to
        // 0.5.
        return Math.Clamp(longEdge / A4LongEdgeLogical, 0.5, 8.0);
    }
#endif

#if REPEAT // GetPageInkScale(InkCanvas): built from MainWindow.InkMode.cs
    private static double GetPageInkScale(InkCanvas inkCanvas)
    {
        return GetPageInkScale(inkCanvas?.DataContext as PdfPageViewModel);
    }
#endif

#if REPEAT // ApplyInkModeToCanvas(InkCanvas): built from MainWindow.InkMode.cs
    private void ApplyInkModeToCanvas(InkCanvas inkCanvas)
    {
        // 文本选择模式：墨迹层完全禁用，文字层接管鼠标
        if (_isTextSelectionMode)
        {
            inkCanvas.IsHitTestVisible = false;
            inkCanvas.EditingMode = InkCanvasEditingMode.None;
            return;
        }

        // 非文本选择模式：恢复墨迹层并应用工具设置
        inkCanvas.IsHitTestVisible = true;

        // Move mode also keeps the layer hit-testable but sets EditingMode to None, so nothing is
        // drawn or erased.
        if (_isMoveMode)
        {
            inkCanvas.EditingMode = InkCanvasEditingMode.None;
            return;
        }

        if (_isEraserMode)
        {
            // 对象擦除：命中删除整笔
            inkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
            return;
        }

        // For drawing tools the canvas stays in EditingMode.None. Only the default drawing
        // attributes below are prepared here.
        inkCanvas.EditingMode = InkCanvasEditingMode.None;
        inkCanvas.DefaultDrawingAttributes.Color = _currentColor;

        inkCanvas.DefaultDrawingAttributes.IsHighlighter = _isHighlighter;

        // 实际笔画宽度 = UI 显示的逻辑粗细 × 页面相对 A4 的缩放
        var thickness = _isHighlighter ? _highlighterThickness : _currentThickness;
        var scale = GetPageInkScale(inkCanvas);
        // Width and Height are set together so the pen tip stays round at every page scale.
        inkCanvas.DefaultDrawingAttributes.Width = thickness * scale;
        inkCanvas.DefaultDrawingAttributes.Height = thickness * scale;
        // Gel pen, highlighter and rectangle strokes keep a constant width and are not
        // curve-smoothed. Only the fountain pen follows pressure and fits curves.
        if (_penUniform || _isHighlighter || _isRectMode)
        {
            inkCanvas.DefaultDrawingAttributes.FitToCurve = false;
            inkCanvas.DefaultDrawingAttributes.IgnorePressure = true;
        } else
        {
            inkCanvas.DefaultDrawingAttributes.FitToCurve = true;
            inkCanvas.DefaultDrawingAttributes.IgnorePressure = false;
        }
    }
#endif

#if REPEAT // InkCanvas_Loaded(object,RoutedEventArgs): built from MainWindow.InkMode.cs
    private void InkCanvas_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is InkCanvas inkCanvas)
        {
            // 1. 载入时立即应用当前工具模式
            ApplyInkModeToCanvas(inkCanvas);

            // 2. 绑定当前缩放比例
            if (inkCanvas.LayoutTransform is TransformGroup tg && tg.Children.Count >= 2)
            {
                if (tg.Children[1] is ScaleTransform st) 
                {
                    st.ScaleX = _currentZoom;
                    st.ScaleY = _currentZoom;
                }
            }

            // 笔画事件
            inkCanvas.StrokeCollected -= InkCanvas_StrokeCollected;
            inkCanvas.StrokeCollected += InkCanvas_StrokeCollected;
            inkCanvas.StrokeErased -= InkCanvas_StrokeErased;
            inkCanvas.StrokeErased += InkCanvas_StrokeErased;
            inkCanvas.SelectionMoving -= InkCanvas_SelectionMoving;
            inkCanvas.SelectionMoving += InkCanvas_SelectionMoving;
            inkCanvas.SelectionResizing -= InkCanvas_SelectionResizing;
            inkCanvas.SelectionResizing += InkCanvas_SelectionResizing;
            // 压感笔输入
            inkCanvas.PreviewStylusDown -= InkCanvas_PreviewStylusDown;
            inkCanvas.PreviewStylusDown += InkCanvas_PreviewStylusDown;
            inkCanvas.PreviewStylusMove -= InkCanvas_PreviewStylusMove;
            inkCanvas.PreviewStylusMove += InkCanvas_PreviewStylusMove;
            inkCanvas.PreviewStylusUp -= InkCanvas_PreviewStylusUp;
            inkCanvas.PreviewStylusUp += InkCanvas_PreviewStylusUp;
            // 触屏输入
            inkCanvas.PreviewTouchDown -= InkCanvas_PreviewTouchDown;
            inkCanvas.PreviewTouchDown += InkCanvas_PreviewTouchDown;
            inkCanvas.PreviewTouchUp -= InkCanvas_PreviewTouchUp;
            inkCanvas.PreviewTouchUp += InkCanvas_PreviewTouchUp;
            // 鼠标输入
            inkCanvas.PreviewMouseLeftButtonDown -= InkCanvas_PreviewMouseLeftButtonDown;
            inkCanvas.PreviewMouseLeftButtonDown += InkCanvas_PreviewMouseLeftButtonDown;
            inkCanvas.PreviewMouseMove -= InkCanvas_PreviewMouseMove;
            inkCanvas.PreviewMouseMove += InkCanvas_PreviewMouseMove;
            inkCanvas.PreviewMouseLeftButtonUp -= InkCanvas_PreviewMouseLeftButtonUp;
            inkCanvas.PreviewMouseLeftButtonUp += InkCanvas_PreviewMouseLeftButtonUp;
            // 右键点击切换橡皮擦/笔工具
            inkCanvas.PreviewMouseRightButtonDown -= InkCanvas_PreviewMouseRightButtonDown;
            inkCanvas.PreviewMouseRightButtonDown += InkCanvas_PreviewMouseRightButtonDown;
            inkCanvas.StrokeErasing -= InkCanvas_StrokeErasing;
            inkCanvas.StrokeErasing += InkCanvas_StrokeErasing;

            // 处理 InkCanvas 的 RequestBringIntoView，防止 ScrollViewer 抖动
            inkCanvas.RequestBringIntoView -= InkCanvas_RequestBringIntoView;
            inkCanvas.RequestBringIntoView += InkCanvas_RequestBringIntoView;

            // 禁用长按与点按反馈的系统交互
            Stylus.SetIsPressAndHoldEnabled(inkCanvas, false);
            Stylus.SetIsTapFeedbackEnabled(inkCanvas, false);
        }
    }
#endif

    /// <summary>圆角按钮模板</summary>
#if REPEAT // RoundedButtonTemplate: built from MainWindow.InkMode.cs
    private ControlTemplate RoundedButtonTemplate =>
        (ControlTemplate)FindResource("RoundedButtonTemplate");
#endif

    /// <summary>获取或创建表格复制按钮（单例）</summary>
#if REPEAT // EnsureTableCopyButton(): built from MainWindow.InkMode.cs
    private Button EnsureTableCopyButton()
    {
        // Only one copy button is ever created. Later calls return the same instance and reuse the
        // same label.
        if (_tableCopyButton is not null) return _tableCopyButton;

        // 复制图标
        var iconPath = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource("CopyIcon"),
            Stretch = Stretch.Uniform,
            Width = 11,
            Height = 11,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        iconPath.SetResourceReference(Shape.StrokeProperty, "PrimaryButtonForeground");

        _tableCopyLabel = new TextBlock
        {
            Text = Loc.T("复制表格"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        stack.Children.Add(iconPath);
        stack.Children.Add(_tableCopyLabel);

        var btn = new Button
        {
            Content = stack,
            FontSize = DesignTokens.FontSizeCaption,
            Padding = new Thickness(9, 2, 10, 2),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Visibility = Visibility.Collapsed
        };

        btn.SetResourceReference(Control.BackgroundProperty, "PrimaryButtonBackground");
        btn.SetResourceReference(Control.ForegroundProperty, "PrimaryButtonForeground");
        btn.Template = (ControlTemplate)FindResource("PillButtonTemplate");
        // Setting the corner radius to half the height keeps the pill shape rounded at whatever
        // font size or padding it lays out at.
        btn.SizeChanged += (_, ev) =>
        {
            if (btn.Template.FindName("bd", btn) is Border bd)
                bd.CornerRadius = new CornerRadius(ev.NewSize.Height / 2);
        };

        btn.Click += TableCopyButton_Click;
        // 防止滚动容器自动滚动到该按钮
        btn.RequestBringIntoView += (_, ev) => ev.Handled = true;
        _tableCopyButton = btn;
        return btn;
    }
#endif

#if REPEAT // TableCopyButton_Click(object,RoutedEventArgs): built from MainWindow.InkMode.cs
    private void TableCopyButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold an OcrTable with at least one row. Otherwise the click is
        // swallowed and does nothing.
        if (sender is Button btn && btn.Tag is OcrTable table && table.Rows.Count > 0)
        {
            // 剪贴板互斥占用由 ClipboardHelper.TrySetTable 内部重试处理
            if (ClipboardHelper.TrySetTable(table.ToTsv(), table.ToHtml()))
            {
                _tableCopyLabel!.Text = Loc.T("已复制");
                // Each successful copy starts its own timer. The label reads the copied message
                // for 1.2 seconds and then reverts.
                var resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
                resetTimer.Tick += (_, _) =>
                {
                    _tableCopyLabel.Text = Loc.T("复制表格");
                    resetTimer.Stop();
                };
                resetTimer.Start();
            }
            else
            {
                WriteLog("[表格复制] 失败: 剪贴板持续被其他程序占用");
            }
        }
        // The click is always marked handled so it does not bubble to the page underneath.
        e.Handled = true;
    }
#endif

#if REPEAT // HideTableCopyButton(): built from MainWindow.InkMode.cs
    private void HideTableCopyButton()
    {
        if (_tableCopyButton is not null)
            _tableCopyButton.Visibility = Visibility.Collapsed;
    }
#endif

    #endregion
}
