using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

// Active tool = whichever RadioButton is checked (robust across panel bookkeeping)
public partial class MainWindow
{
    /// <summary>
    /// The first checked RadioButton in panel order wins. The result is null when no tool is
    /// checked.
    /// </summary>
    RadioButton? CurrentToolButton() => ToolbarItemsPanel.Children
        .OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);

    void InitToolbarGrip()
    {
        // Only radio buttons present at this call are hooked. Both events are needed so the grip
        // also updates when the tool is cleared.
        foreach (var r in ToolbarItemsPanel.Children.OfType<RadioButton>())
        {
            r.Checked += (_, _) => UpdateGripTool();
            r.Unchecked += (_, _) => UpdateGripTool();
        }
        UpdateToolbarGrip();
    }

    void UpdateToolbarGrip()
    {
        // Guards calls made before the named elements exist.
        if (GripIcon == null || ToolbarStackPanel == null) return;
        var vertical = ToolbarStackPanel.Orientation == System.Windows.Controls.Orientation.Vertical;

        if (_toolbarCollapsed)
        {
            // Collapsed, the grip becomes a square tile that shows the active tool.
            GripIcon.Width = GripIcon.Height = 28; // square, same height as the other controls
            GripIcon.Cursor = null;
        }
        else
        {
            // Expanded, it is an 8px strip across the bar's thickness, lying along the bar's
            // direction.
            GripIcon.Width = vertical ? 28 : ToolbarGripThickness;
            GripIcon.Height = vertical ? ToolbarGripThickness : 28;
            var bleed = -5.0; // dots overhang the 8px grip on both ends
            GripDots.Margin = vertical ? new Thickness(0, bleed, 0, bleed) : new Thickness(bleed, 0, bleed, 0);
            // Rotated so the dots run along the vertical strip.
            GripDots.LayoutTransform = vertical ? new RotateTransform(-90) : Transform.Identity;
            GripIcon.Cursor = System.Windows.Input.Cursors.SizeAll;
        }
        GripDots.Visibility = _toolbarCollapsed ? Visibility.Collapsed : Visibility.Visible;

        GripTool.Visibility = _toolbarCollapsed ? Visibility.Visible : Visibility.Collapsed;
        UpdateGripTool();
    }

    void UpdateGripTool()
    {
        if (GripIcon == null || ToolbarItemsPanel == null) return;

        // Live binding (not a snapshot): the tool's Tag glyph may change later
        var tool = CurrentToolButton();
        // With no tool checked, the grip falls back to TextSelectMode's glyph, so it always shows
        // one.
        GripToolPath.SetBinding(System.Windows.Shapes.Path.DataProperty,
            new Binding("Tag") { Source = tool ?? (object)TextSelectMode });
        GripToolPath.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,
            tool != null ? "ToolbarSelectedIconBrush" : "ToolbarIconBrush");

        // Only pen, highlighter and shape carry a colour bar. Every other tool hides it.
        var barColor = tool == PenMode ? (System.Windows.Media.Color?)_penColor
            : tool == HighlighterMode ? _highlighterColor
            : tool == RectMode ? _rectColor
            : null;
        GripToolColorBar.Visibility = barColor.HasValue ? Visibility.Visible : Visibility.Collapsed;
        if (barColor is {} barC)
        {
            GripToolColorBar.Background = new System.Windows.Media.SolidColorBrush(barC);
            OutlineColorBarIfFaint(GripToolColorBar, barC);
        }

        // Collapsed = selected tool glyph (click = reopen); expanded = inline show/hide toggle
        ScreenTip.SetTitle(GripIcon, _toolbarCollapsed && tool != null ? ScreenTip.GetTitle(tool) : null);
        ScreenTip.SetText(GripIcon, _toolbarCollapsed ? Loc.T("点击展开，按住拖动") : Loc.T("点击收起，按住拖动"));
    }

    // Settings-backed: absent = code default (DefaultPinned); explicit list wins;
    // empty list supported.
#if REPEAT // PinnedIds(): built from MainWindow.Toolbar.cs
    HashSet<string> PinnedIds()
    {
        // A null setting means DefaultPinned, but an empty list means nothing is pinned. The copy
        // keeps later removals out of settings and defaults.
        var set = new HashSet<string>(_settings.ToolbarPinned ?? DefaultPinned);
        if (UseCustomTitleBar) { set.Remove("sidebar"); set.Remove("theme"); } // 侧栏 / 主题 live in the custom title bar
        return set;
    }
#endif
#if REPEAT // VisibleIds(): built from MainWindow.Toolbar.cs
    HashSet<string> VisibleIds()
    {
        var set = PinnedIds();
        // Overflowed features stay pinned, so they return when the bar fits again.
        set.ExceptWith(_toolbarOverflow);
        return set;
    }
#endif
#if REPEAT // SetToolbarPinned(IEnumerable<string>): built from MainWindow.Toolbar.cs
    void SetToolbarPinned(IEnumerable<string>? ids)
    {
        // Null clears back to defaults. The change is saved at once and the bar refitted.
        _settings.ToolbarPinned = ids?.ToList();
        SettingsManager.Save();
        FitToolbar();
    }
#endif

#if REPEAT // ResetToolbarLayout(): built from MainWindow.Toolbar.cs
    void ResetToolbarLayout()
    {
        // Reset clears placement, orientation and pins, saving each before the refit.
        _settings.ToolbarUserPlaced = false;
        if (ToolbarStackPanel.Orientation == System.Windows.Controls.Orientation.Horizontal)
            ApplyToolbarOrientation(true);
        SaveToolbarPosition();
        SetToolbarPinned(null);
    }
#endif

#if REPEAT // PinToolbarFeature(string,bool): built from MainWindow.Toolbar.cs
    void PinToolbarFeature(string id, bool pinned)
    {
        var ids = PinnedIds();
        if (pinned) ids.Add(id); else ids.Remove(id);
        // Rebuilt in feature-list order, which also drops ids that are not in the list.
        SetToolbarPinned(_toolbarFeatures.Where(f => ids.Contains(f.Id)).Select(f => f.Id));
    }
#endif

    // Visibility: per-feature pin ∩ not progressively-overflowed; hide separators with
    // nothing visible on either side (no double, doubled-up, or trailing dividers).
#if REPEAT // ApplyToolbarLayout(): built from MainWindow.Toolbar.cs
    void ApplyToolbarLayout()
    {
        static bool IsSep(System.Windows.FrameworkElement k) => k is System.Windows.Shapes.Rectangle;
        var visible = VisibleIds();
        foreach (var f in _toolbarFeatures)
            f.Element.Visibility = visible.Contains(f.Id) ? Visibility.Visible : Visibility.Collapsed;

        // Separator = pill joint (nothing visible on either side renders nothing)
        var kids = ToolbarItemsPanel.Children.OfType<System.Windows.FrameworkElement>().ToList();
        // Tracks whether a visible item appeared since the last drawn separator.
        bool leftVisible = false;
        for (var i = 0; i < kids.Count; i++)
        {
            var k = kids[i];
            bool vis;
            if (!IsSep(k))
            {
                vis = k.Visibility == Visibility.Visible;
                if (vis) leftVisible = true;
                continue;
            }
            bool rightVisible = false;
            // Looks right only up to the next separator, i.e. within this group.
            for (var j = i + 1; j < kids.Count && !IsSep(kids[j]); j++)
                if (kids[j].Visibility == Visibility.Visible) { rightVisible = true; break; }
            vis = leftVisible && rightVisible;
            k.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            // With A | hidden group | B, the first separator has nothing visible on its right and
            // the second has A and B. That gives exactly one divider.
            if (vis) leftVisible = false; // a drawn separator is a real joint
        }

        // Pen popups anchor to whatever slot they're in – orphaned ones fall back to ⋮
        PenOptionsPanel.PlacementTarget = visible.Contains("pen") ? PenMode : ToolbarCustomizeButton;
        HighlighterOptionsPanel.PlacementTarget = visible.Contains("highlighter") ? HighlighterMode : ToolbarCustomizeButton;
        RectOptionsPanel.PlacementTarget = visible.Contains("rect") ? RectMode : ToolbarCustomizeButton;
    }
#endif

    void ToolbarCustomize_Click(object sender, RoutedEventArgs e) => OpenToolbarWindow(null);
}
