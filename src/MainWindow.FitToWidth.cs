/*
 * Keeps the page zoom in one of three modes: fit width, fit page, or a fixed percentage. In a fit
 * mode, the scale comes from the first page's size (with rotation applied) and the scroll viewer's
 * size, is clamped to the slider range and is written to ZoomSlider.Value. Manual actions such as
 * picking a preset leave fit mode first, so the slider then holds a fixed value. The flags
 * _autoFitToWidth and _fitPage are mirrored into _settings, and they decide the zoom label and
 * which preset menu items are checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace PdfAnnotator;

public partial class MainWindow
{
    // =====================================================================
    //  缩放功能
    // =====================================================================

    private void FitToWidthNow() {
        // With no pages there is nothing to measure, so the zoom stays as it is.
        if (_pages.Count == 0) return;

        // 以第一页为代表
        var repPage     = _pages[0];
        // At 90 or 270 degrees the page lies on its side, so width and height swap; a 600 by 800
        // page rotated 90 is fitted by its 800.
        bool rot        = repPage.Rotation == 90 || repPage.Rotation == 270;
        double baseWidth  = rot ? repPage.BaseLogicalHeight : repPage.BaseLogicalWidth;
        double baseHeight = rot ? repPage.BaseLogicalWidth  : repPage.BaseLogicalHeight;

        // 获取可用宽度（优先使用 ScrollViewer 的宽度）
        UpdateLayout();
        // UpdateLayout runs first so ActualWidth reflects the current window; the vertical
        // scrollbar thickness is subtracted, and without a scroll viewer 80 percent of the window
        // width is used.
        double availableW;
        if (MainScrollViewer != null)
            availableW = MainScrollViewer.ActualWidth - VerticalScrollBarThickness;
        else
            availableW = ActualWidth * 0.8;

        WriteLog($"FitToWidthNow: 基础宽度={baseWidth} (旋转={repPage.Rotation}°), 可用宽度={availableW}");

        // A zero page width, or a width not above 100 (as before the first layout),
        // leaves the zoom unchanged.
        if (baseWidth > 0 && availableW > 100) {
            double scale = FitWidthScaleFor(availableW, baseWidth, _pages.Count);
            // Fit-page mode also caps the scale by height: with a viewer 912 high and a page 900
            // high, (912 - 12) / 900 gives 1.0, so a width fit of 1.3 drops to 1.0.
            if (_fitPage && baseHeight > 0 && MainScrollViewer != null
                && MainScrollViewer.ActualHeight > 100) {
                scale = Math.Min(scale, (MainScrollViewer.ActualHeight - 12) / baseHeight); // 适合页面:同时约束高度
            }
            // Clamping here means a very wide or narrow window cannot ask for a zoom outside the
            // slider's range.
            scale = Math.Max(ZoomSlider.Minimum, Math.Min(ZoomSlider.Maximum, scale));  // 钳入范围，保证滑块与实际一致
            WriteLog($"设置缩放为: {scale:F3} ({scale * 100:F1}%)");
            ZoomSlider.Value = scale;
        }
    }

    private void MoveMode_Checked(object sender, RoutedEventArgs e)
    {
        // The other tool flags are cleared and any inline region selection ends before
        // UpdateInkMode reads the flags.
        _isMoveMode = true;
        _isTextSelectionMode = false;
        _isEraserMode = false;
        _isRectMode = false;
        ExitRegionAskTool();
        _lastClickedTool = "Move";
        UpdateInkMode();
    }

    // ---- 适应模式 ----------------------------------------------------

    /// <summary>适应模式（宽度/页面）：统一的判定口径。</summary>
    private bool IsFitMode => _autoFitToWidth || _fitPage;

    /// <summary>参考页宽：各页宽度按整点聚类后，数量最多的那组的宽度。
    /// 全是奇异页也能选出“最普遍”的那个，而不是退化成最大页。空集返回 A4。</summary>
    private static double ReferencePageWidth(IEnumerable<double> widths) =>
        widths.Where(w => w > 1)
              .GroupBy(w => Math.Round(w))
              .OrderByDescending(g => g.Count())
              .FirstOrDefault()?.Key ?? A4WidthPt;

    /// <summary>某文档进入固定缩放档时应用的比例：该文档上一次在固定档的最后比例；从未调整过则取设置值。</summary>
    private double ManualZoomForDocument(FilePageState? state) =>
        Math.Clamp(state is { Zoom: > 0 } ? state.Zoom : _settings.ManualZoomLevel * A4WidthPt / _docRefWidthPt,
                   ZoomSlider.Minimum, ZoomSlider.Maximum);

    /// <summary>当前档位的 A4 等效比例：有进入前的档位时以它为准，否则取当前比例；
    /// 参考页宽按档位折算回 A4。</summary>
    private double CurrentZoomAsA4 =>
        (_zoomBeforePanel ?? _currentZoom) * _docRefWidthPt / A4WidthPt;

    /// <summary>手动调整入口：适应模式下退出适应，改为固定比例。
    /// 百分比与适应模式互斥——要百分比就必须退出适应。</summary>
    private void EnterManualZoom(string reason)
    {
        // In fixed mode this returns at once, so repeated manual changes neither log nor refresh
        // the label.
        if (!IsFitMode)
            return;
        _autoFitToWidth = false;
        _fitPage = false;
        _settings.AutoFitToWidth = false;
        _settings.FitPage = false;
        WriteLog("退出适应模式 → 固定比例（" + reason + "）");
        UpdateZoomText();
    }

    private void ZoomFitWidth_Click(object sender, RoutedEventArgs e)
        => SetFitMode(fitWidth: true, fitPage: false);

    private void ZoomFitPage_Click(object sender, RoutedEventArgs e)
        => SetFitMode(fitWidth: false, fitPage: true);

    /// <summary>切换适应模式（宽度/页面/固定三择一）。</summary>
    private void SetFitMode(bool fitWidth, bool fitPage) {
        // Passing false for both selects fixed zoom; the fit is recomputed only when a fit mode is
        // now active, and the choice is saved.
        _autoFitToWidth = fitWidth;
        _fitPage = fitPage;
        _settings.AutoFitToWidth = fitWidth;
        _settings.FitPage = fitPage;
        WriteLog(fitWidth ? "切换到自动适应窗口宽度模式"
               : fitPage ? "切换到适合页面模式" : "切换到固定缩放模式");
        if (IsFitMode) FitToWidthNow();
        UpdateZoomText();
        SaveSettings();
    }

    /// <summary>放大镜预设项点击：进入固定档并设比例。
    /// 适应模式下的当前比例是算出来的怪数（如 104.87%），不是档位值——
    /// 先退出适应，再设置预设比例。</summary>
    private void ZoomPreset_Click(object sender, RoutedEventArgs e) {
        if (sender is not MenuItem mi) return;
        // The tag is parsed with the invariant culture, so a tag of 1.5 means 150% in any locale;
        // tags that do not parse do nothing.
        if (mi.Tag is string s && double.TryParse(s, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double z)) {
            // Fit mode is left before the value is set, so the label then shows the preset
            // percentage instead of a fit label.
            EnterManualZoom(Localization.Loc.F("选择预设 {0:P0}", z));
            ZoomSlider.Value = Math.Clamp(z, ZoomSlider.Minimum, ZoomSlider.Maximum);
        }
    }

    /// <summary>单按钮+菜单：点击在按钮上方弹出预设菜单。</summary>
    private void ZoomPresetButton_Click(object sender, RoutedEventArgs e) {
        // The menu opens above its button; a button without a context menu does nothing.
        if (sender is not Button b || b.ContextMenu == null) return;
        b.ContextMenu.PlacementTarget = b;
        b.ContextMenu.Placement = PlacementMode.Top;
        b.ContextMenu.IsOpen = true;
    }

    /// <summary>弹出时按当前缩放重算复选框（适应模式以适应状态为准：WPF不维护两个复选框的互斥）。</summary>
    private void ZoomPresetMenu_Opened(object sender, RoutedEventArgs e) {
        if (sender is not ContextMenu menu) return;
        // Fit items follow their flags. A preset is checked only in fixed mode and within 0.005 of
        // the current zoom, so 1.0 is checked at 1.003 but not at 1.006.
        foreach (var mi in menu.Items.OfType<MenuItem>()) {
            if (mi == ZoomFitWidthMenuItem)      mi.IsChecked = _autoFitToWidth;
            else if (mi == ZoomFitPageMenuItem)  mi.IsChecked = _fitPage;
            else if (mi.Tag is string s
                     && double.TryParse(s, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out double z))
                mi.IsChecked = !IsFitMode && Math.Abs(z - _currentZoom) < 0.005; // 适应状态下固定档位全不勾选
        }
        UpdateSpreadMenuChecks();
    }

    /// <summary>更新缩放百分比显示</summary>
    private void UpdateZoomText() {
        if (ZoomText == null) return;
        // Fit modes show a label instead of a number; otherwise the zoom is rounded, so 1.046
        // shows 105%.
        ZoomText.Text = _autoFitToWidth ? Localization.Loc.T("适合宽度")
                      : _fitPage        ? Localization.Loc.T("适合页面")
                      : $"{(int)Math.Round(_currentZoom * 100)}%";
    }

    /// <summary>
    /// Both this and the click handler recompute the fit without changing the mode flags.
    /// </summary>
    private void FitToWidth() {
        FitToWidthNow();
    }

    private void FitToWidth_Click(object sender, RoutedEventArgs e) {
        FitToWidthNow();
    }

}
