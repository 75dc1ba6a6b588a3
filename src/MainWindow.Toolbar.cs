/*
 * Decides which toolbar features appear as buttons and which go into the overflow ("more") menu.
 * Features are declared once in a fixed order. The pinned set comes from saved settings or
 * built-in defaults, and the visible set is the pinned set minus the ids that FitToolbar pushed
 * into _toolbarOverflow for lack of space. ApplyToolbarLayout turns the visible set into button
 * and separator visibility. The cached overflow menu is rebuilt on every open from whatever is not
 * visible, and its pin buttons write back to settings, which refits the toolbar.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace PdfAnnotator;

public partial class MainWindow
{
    private void InitToolbarLayout()
    {
        // List order is toolbar order: FitToolbar overflows from the end, PinToolbarFeature saves
        // ids in this order, and the overflow menu lists features in it. The integer is a group
        // number, and the menu inserts a separator wherever it changes. Entries without an active
        // check never get a check mark, and entries without an enabled check are always enabled in
        // the menu.
        _toolbarFeatures = new List<ToolbarFeature>
        {
            new("sidebar", 0, ToggleFileBrowserButton, Localization.Loc.T("侧栏"), "", () => IconLookup("PanelLeftIcon"), () => IsSidebarOpen),
            new("select", 1, TextSelectMode, Localization.Loc.T("文本选择"), "", () => IconLookup("TextCursorIcon"), () => IsOn(TextSelectMode)),
            new("regionAsk", 1, RegionAskMode, Localization.Loc.T("框选问 AI"), "", () => IconLookup("RegionAskIcon"), () => IsOn(RegionAskMode)),
            new("translate", 1, TranslateToggleButton, Localization.Loc.T("翻译"), "", () => IconLookup("LanguagesIcon"), () => _isTranslationOn),
            new("book", 1, LearningToggleButton, Localization.Loc.T("本书"), "", () => IconLookup("BookOpenTextIcon"), () => _isLearningPanelOn),
            new("pen", 2, PenMode, Localization.Loc.T("笔"), "", () => IconLookup("PenToolIcon"), () => IsOn(PenMode)),
            new("highlighter", 2, HighlighterMode, Localization.Loc.T("荧光笔"), "", () => IconLookup("HighlighterIcon"), () => IsOn(HighlighterMode)),
            new("rect", 2, RectMode, Localization.Loc.T("矩形"), "", () => IconLookup("SquareIcon"), () => IsOn(RectMode)),
            new("textbox", 2, TextBoxMode, Localization.Loc.T("文本框"), "", () => IconLookup("TextBoxToolIcon"), () => IsOn(TextBoxMode)),
            new("eraser", 2, EraserMode, Localization.Loc.T("橡皮擦"), "", () => IconLookup("EraserIcon"), () => IsOn(EraserMode)),
            new("undo", 2, UndoButton, Localization.Loc.T("撤销"), "Ctrl+Z", () => IconLookup("UndoIcon"), null, () => UndoButton.IsEnabled || ObjectEdit.ObjectEditSession.ToolActive),
            new("redo", 2, RedoButton, Localization.Loc.T("恢复"), "Ctrl+Y", () => IconLookup("RedoIcon"), null, () => RedoButton.IsEnabled || ObjectEdit.ObjectEditSession.ToolActive),
            new("edit", 3, ObjectEditMode, Localization.Loc.T("编辑"), "", () => IconLookup("ObjectEditToolIcon"), () => IsOn(ObjectEditMode)),
            new("rotateLeft", 3, RotateLeftButton, Localization.Loc.T("逆时针旋转 90°"), "Ctrl+Shift+R", () => IconLookup("RotateCcwIcon")),
            new("rotateRight", 3, RotateRightButton, Localization.Loc.T("顺时针旋转 90°"), "Ctrl+R", () => IconLookup("RotateCwIcon")),
            new("pages", 3, MergeSplitButton, Localization.Loc.T("页面管理…"), "", () => IconLookup("LayoutGridIcon")),
            new("adClean", 3, AdCleanButton, Localization.Loc.T("清除广告 / 水印…"), "", () => IconLookup("BrushCleaningIcon")),
            new("stamp", 3, StampButton, Localization.Loc.T("页眉页脚 / 水印…"), "", () => IconLookup("StampIcon")),
            new("sign", 3, SignButton, Localization.Loc.T("签名 / 盖章"), "", () => IconLookup("SignatureIcon"), null, () => _pdfDocument is not null),
            new("export", 4, ShareButton, Localization.Loc.T("导出标记 PDF…"), "", () => IconLookup("FileDownIcon"), null, () => _pdfDocument is not null),
            new("print", 4, PrintButton, Localization.Loc.T("打印…"), "Ctrl+P", () => IconLookup("PrinterIcon"), null, () => _pdfDocument is not null),
            new("theme", 5, ThemeToggleButton, "", "", () => IconLookup(_isDarkTheme ? "DayModeIcon" : "NightModeIcon")),
            new("settings", 5, ToolbarSettingsButton, Localization.Loc.T("设置"), "Ctrl+,", () => IconLookup("SettingsGearIcon")),
        };
        foreach (var f in _toolbarFeatures) AttachStashMenu(f);

        // The right-click menu on the overflow button only offers a reset; the left-click menu is
        // built separately in ToolbarMore_Click.
        ToolbarMoreButton.ContextMenu = new ContextMenu();
        ToolbarMoreButton.ContextMenu.Items.Add(MakeItem(Localization.Loc.T("工具栏恢复默认"), (_, _) => ResetToolbarLayout()));

        // Layout is applied before the auto-fade and grip setup, so both start from the final
        // button visibility.
        ApplyToolbarLayout();
        InitToolbarAutoFade();
        // The grip comes last: its tile follows the checked tool while the toolbar is collapsed.
        InitToolbarGrip();
    }

    private IEnumerable<string> DefaultPinnedIds()
    {
        IEnumerable<string> ids = DefaultPinned;
        // With the custom title bar, the defaults leave out "sidebar"; an explicitly saved pinned
        // list is not filtered here.
        if (UseCustomTitleBar) ids = ids.Where(id => id != "sidebar");
        return ids;
    }

    /// <summary>
    /// A null saved list means "use defaults". A fresh set is returned on each call, so callers may
    /// add to or remove from it freely.
    /// </summary>
    private HashSet<string> PinnedIds() =>
        new(_settings.ToolbarPinned ?? DefaultPinnedIds());

    private HashSet<string> VisibleIds()
    {
        var ids = PinnedIds();
        // Overflowed ids stay pinned but are hidden, so they show in the overflow menu without a
        // pin button.
        ids.ExceptWith(_toolbarOverflow);
        return ids;
    }

    private void SetToolbarPinned(IEnumerable<string>? ids)
    {
        // Null clears the saved list, so PinnedIds falls back to the defaults again. Saving and
        // refitting follow because the visible set may have changed.
        _settings.ToolbarPinned = ids?.ToList();
        SettingsManager.Save();
        FitToolbar();
    }

    private void ResetToolbarLayout()
    {
        _settings.ToolbarUserPlaced = false;
        // A horizontal toolbar is passed through ApplyToolbarOrientation(true) before the position
        // is saved. The pinned reset comes last because its FitToolbar call measures the restored
        // layout.
        if (ToolbarStackPanel.Orientation == Orientation.Horizontal) ApplyToolbarOrientation(true);
        SaveToolbarPosition();
        SetToolbarPinned(null);
    }

    private void PinToolbarFeature(string id, bool pinned)
    {
        var ids = PinnedIds();
        if (pinned) ids.Add(id); else ids.Remove(id);
        // Filtering _toolbarFeatures saves ids in declaration order instead of set order, and
        // drops saved ids that match no feature. For example, pinned {pen, select} plus "sidebar"
        // is saved as [sidebar, select, pen].
        SetToolbarPinned(_toolbarFeatures.Where(f => ids.Contains(f.Id)).Select(f => f.Id));
    }

    private void ApplyToolbarLayout()
    {
        static bool IsSep(FrameworkElement k) => k is Rectangle;

        var visible = VisibleIds();
        // Only feature elements are switched here; other children of the panel keep their own
        // visibility apart from the separators handled below.
        foreach (var f in _toolbarFeatures) f.Element.Visibility = visible.Contains(f.Id) ? Visibility.Visible : Visibility.Collapsed;

        var items = ToolbarItemsPanel.Children.OfType<FrameworkElement>().ToList();
        var seenVisible = false;
        // Trace for [A visible, sep1, B hidden, sep2, C visible]: at sep1 something is visible
        // above, but only hidden B lies below it, so sep1 collapses. At sep2, C lies below, so
        // sep2 shows. A and C end up with exactly one separator between them. ToolbarSeparator is
        // skipped and left as it is.
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (!IsSep(item))
            {
                if (item.Visibility == Visibility.Visible) seenVisible = true;
            }
            else if (item != ToolbarSeparator)
            {
                // A separator shows only with something visible since the last
                // shown separator and something visible before the next one.
                var hasVisibleBelow = false;
                for (var j = i + 1; j < items.Count && !IsSep(items[j]); j++)
                    if (items[j].Visibility == Visibility.Visible) { hasVisibleBelow = true; break; }
                var boundaryShown = seenVisible && hasVisibleBelow;
                item.Visibility = boundaryShown ? Visibility.Visible : Visibility.Collapsed;
                // Resetting after a shown separator requires another visible button before the
                // next separator can show, so two separators never appear back to back.
                if (boundaryShown) seenVisible = false;
            }
        }

        // Anchor the options popups to the overflow button when their tool
        // isn't on the toolbar.
        PenOptionsPanel.PlacementTarget = visible.Contains("pen") ? PenMode : ToolbarMoreButton;
        HighlighterOptionsPanel.PlacementTarget = visible.Contains("highlighter") ? HighlighterMode : ToolbarMoreButton;
        RectOptionsPanel.PlacementTarget = visible.Contains("rect") ? RectMode : ToolbarMoreButton;
    }

    /// <summary>主题字典里的图标几何（换主题后重新取，拿到的是当前主题的那份）。</summary>
    private object IconLookup(string key) => TryFindResource(key);

    /// <summary>
    /// Created on first use and then reused; BuildToolbarMoreMenu refills it on every open.
    /// </summary>
    private ContextMenu? _toolbarMoreMenu;

    private void ToolbarMore_Click(object sender, RoutedEventArgs e)
    {
        _toolbarMoreMenu ??= CreateToolbarMoreMenu();
        BuildToolbarMoreMenu(_toolbarMoreMenu);
        _toolbarMoreMenu.PlacementTarget = ToolbarMoreButton;
        // The menu opens to the right of a vertical toolbar and below a horizontal one.
        _toolbarMoreMenu.Placement = ToolbarStackPanel.Orientation == Orientation.Vertical
            ? PlacementMode.Right : PlacementMode.Bottom;
        _toolbarMoreMenu.IsOpen = true;
    }

    private ContextMenu CreateToolbarMoreMenu()
    {
        var menu = new ContextMenu();
        // Because the menu is cached, this Closed handler is attached only once.
        menu.Closed += (_, _) =>
        {
            // The fade timer may have fired while the menu was open.
            RestartToolbarFadeTimer();
            // Show the hint once the menu is gone.
            OneTimeTip.Show("palette", ToolbarMoreButton, Localization.Loc.T("找不到功能时按 Ctrl+K 搜一下，所有命令和设置都能搜到。"), PlacementMode.Bottom);
        };
        return menu;
    }

    private void BuildToolbarMoreMenu(ContextMenu menu)
    {
        // The cached menu still holds the previous open's items, so it is emptied first.
        menu.Items.Clear();
        var visible = VisibleIds();
        var group = -1;
        // This lists both unpinned features and pinned features pushed out by FitToolbar.
        foreach (var f in _toolbarFeatures.Where(f => !visible.Contains(f.Id)))
        {
            if (group != -1 && f.Group != group) menu.Items.Add(new Separator());
            group = f.Group;
            // An overflowed feature is already pinned, so a pin button would not bring it back for
            // lack of space.
            menu.Items.Add(MakeFeatureItem(f, canPin: !_toolbarOverflow.Contains(f.Id)));
            if (f.Id == "translate") menu.Items.Add(MakeTranslationEngineItem());
            if (f.Id == "export")
            {
                var tree = MakeItem(Localization.Loc.T("导出本目录及子目录所有带标记的 PDF"), ExportMarkedTree_Click);
                // Tree export needs an open document with a path and an annotation database, and
                // no batch export already running.
                tree.IsEnabled = !_batchExporting && _pdfDocument is not null && !string.IsNullOrEmpty(_currentPdfPath) && _annotationDb is not null;
                menu.Items.Add(tree);
            }
        }
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        var fade = MakeItem(Localization.Loc.T("阅读时工具栏自动变淡"), (s, _) =>
        {
            // A checkable MenuItem has already toggled IsChecked when Click fires, so this reads
            // the new state.
            _settings.ToolbarAutoFade = ((MenuItem)s).IsChecked;
            SettingsManager.Save();
            // Turning fading off also restores a toolbar that is currently faded.
            if (!_settings.ToolbarAutoFade) SetToolbarFaded(false);
        });
        fade.IsCheckable = true;
        fade.IsChecked = _settings.ToolbarAutoFade;
        fade.ToolTip = Localization.Loc.T("鼠标离开工具栏一会儿后变淡，靠近时恢复");
        menu.Items.Add(fade);
        // The reset entry appears only when pins were saved or the toolbar was placed by the user.
        if (_settings.ToolbarPinned is not null || IsToolbarUserPlaced())
            menu.Items.Add(MakeItem(Localization.Loc.T("工具栏恢复默认"), (_, _) =>
            {
                menu.IsOpen = false;
                ResetToolbarLayout();
            }));
    }

    /// Caption, check mark, keyboard hint and, while the item is hovered, a
    /// pin button that puts the feature back on the toolbar.
    private MenuItem MakeFeatureItem(ToolbarFeature f, bool canPin = true)
    {
        // The theme feature has an empty caption, so the text is chosen from the current theme.
        var header = f.Id == "theme"
            ? (_isDarkTheme ? Localization.Loc.T("切换到白天模式") : Localization.Loc.T("切换到夜间模式"))
            : f.Header;
        // The star column holds the caption; the auto columns keep the check, shortcut and pin
        // aligned at the right edge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = header, VerticalAlignment = VerticalAlignment.Center });
        // A null IsActive yields null, which is not true, so no check mark is drawn.
        if (f.IsActive?.Invoke() == true)
        {
            var check = new Path
            {
                Data = Geometry.Parse("M20 6 9 17l-5-5"), Width = 13, Height = 13,
                Stretch = Stretch.Uniform, StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Margin = new Thickness(13, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            // Resource references follow later theme switches instead of freezing the current
            // brush.
            check.SetResourceReference(Shape.StrokeProperty, "TextColor");
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
        }
        if (f.Gesture.Length > 0)
        {
            var hint = new TextBlock
            {
                Text = f.Gesture, Margin = new Thickness(24, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            hint.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeBody");
            Grid.SetColumn(hint, 2);
            grid.Children.Add(hint);
        }
        // The pin is hidden with Opacity instead of Visibility, so its space stays reserved and
        // showing it on hover does not shift the row.
        var pinIcon = new Path { Width = 14, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.5,
            RenderTransformOrigin = new Point(0.5, 0.5) };
        pinIcon.SetResourceReference(Path.DataProperty, "PinIcon");
        pinIcon.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
        var pin = new Button
        {
            Content = pinIcon, Width = 22, Height = 22, Margin = new Thickness(14, -4, -4, -4),
            Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, Focusable = false, ToolTip = Localization.Loc.T("放到工具栏"), Opacity = 0,
            Template = PinButtonTemplate(),
        };
        pin.Click += (_, e) =>
        {
            e.Handled = true; // don't invoke the feature behind the freshly pinned button
            PinToolbarFeature(f.Id, true);
            // Rebuilding the open menu removes the newly pinned feature if it now fits. If
            // FitToolbar overflowed it again, it is listed without a pin button.
            if (_toolbarMoreMenu is not null) BuildToolbarMoreMenu(_toolbarMoreMenu);
        };
        Grid.SetColumn(pin, 3);
        if (canPin) grid.Children.Add(pin);

        // Items with no IsEnabled check default to enabled.
        var item = new MenuItem { Header = grid, Icon = MakeMenuIcon(f.Icon()), IsEnabled = f.IsEnabled?.Invoke() ?? true };
        item.Click += (_, _) => InvokeFeature(f);
        item.MouseEnter += (_, _) => pin.Opacity = 1;
        item.MouseLeave += (_, _) => pin.Opacity = 0;
        return item;
    }

    private void FitToolbar()
    {
        // Fitting is skipped before layout (canvas width 0), when every feature would otherwise
        // measure as overflowing.
        if (_toolbarFeatures.Count == 0 || ToolbarCanvas.ActualWidth <= 0) return;

        // While collapsed, the existing overflow set is kept and only the placement is refreshed.
        if (!_toolbarCollapsed)
        {
            // Overflow is cleared and re-applied, so measurement always starts from the full
            // pinned set.
            _toolbarOverflow.Clear();
            ApplyToolbarLayout();
            var vertical = ToolbarStackPanel.Orientation == Orientation.Vertical;
            // This is the canvas extent along the toolbar axis, less a fixed 16 DIPs; for example,
            // a 600-wide canvas gives 584 for a horizontal toolbar.
            var available = (vertical ? ToolbarCanvas.ActualHeight : ToolbarCanvas.ActualWidth) - 4 - 12;
            // Move features into the overflow menu from the end until the
            // toolbar fits.
            var visible = VisibleIds();
            // Features are overflowed from the last one backwards and the toolbar is re-measured
            // after each. Each re-layout also updates the separators before the next measurement.
            // In the worst case every visible feature ends up overflowed.
            foreach (var f in _toolbarFeatures.AsEnumerable().Reverse().Where(f => visible.Contains(f.Id)))
            {
                var size = MeasureToolbar();
                if ((vertical ? size.Height : size.Width) <= available) break;
                _toolbarOverflow.Add(f.Id);
                ApplyToolbarLayout();
            }
        }
        // Placement runs whether or not the overflow was recalculated.
        PlaceToolbar();
    }

    private Size MeasureToolbar() => LayoutMeasure.Fresh(DraggableToolbar);
}
