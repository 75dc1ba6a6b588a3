/*
 * Builds the floating toolbar's feature list, then lays out the bar, starts its auto-fade and sets
 * up its grip. Each entry pairs a toolbar element with an id, a separator group, a localized
 * label, a shortcut text and lambdas for its icon and state. Because these are lambdas rather than
 * fixed values, each is read again when it is evaluated; for example, the theme icon swaps as
 * _isDarkTheme changes.
 */
using PdfAnnotator.Localization;

namespace PdfAnnotator;

// User-resizable floating toolbar: per-feature visibility (window menu), progressive
// overflow as width shrinks (last feature drops first), and a collapse-to-grip mode.
public partial class MainWindow
{
    /// <summary>
    /// Must run after the toolbar elements exist, because each entry captures a live element such
    /// as PenMode or UndoButton.
    /// </summary>
    void InitToolbarLayout()
    {
        // Order matters here. FitToolbar walks this list from the end when the bar is too wide, so
        // theme overflows first and sidebar last. PinToolbarFeature also saves pins in this order
        // and drops ids that do not appear in the list.
        _toolbarFeatures = new()
        {
            // Group = separator band: sidebar | view tools | drawing + undo/redo
            // | page edits | output | theme.
            new("sidebar", 0, ToggleFileBrowserButton, Loc.T("侧栏"), "",
                () => ToolbarIcon("PanelLeftIcon"), () => IsSidebarOpen),
            new("select", 1, TextSelectMode, Loc.T("文本选择"), "",
                () => ToolbarIcon("TextCursorIcon"), () => IsToolOn(TextSelectMode)),
            new("regionAsk", 1, RegionAskMode, Loc.T("框选问 AI"), "",
                () => ToolbarIcon("RegionAskIcon"), () => IsToolOn(RegionAskMode)),
            new("translate", 1, TranslateToggleButton, Loc.T("翻译"), "",
                () => ToolbarIcon("LanguagesIcon"), () => _isTranslationOn),
            new("book", 1, LearningToggleButton, Loc.T("本文档"), "",
                () => ToolbarIcon("GraduationCapIcon"), () => _isLearningPanelOn),
            new("pen", 2, PenMode, Loc.T("笔"), "",
                () => ToolbarIcon("PenToolIcon"), () => IsToolOn(PenMode)),
            new("highlighter", 2, HighlighterMode, Loc.T("荧光笔"), "",
                () => ToolbarIcon("HighlighterIcon"), () => IsToolOn(HighlighterMode)),
            new("rect", 2, RectMode, Loc.T("形状"), "",
                // Tag holds the current shape geometry
                () => RectMode.Tag, () => IsToolOn(RectMode)),
            new("textbox", 2, TextBoxMode, Loc.T("文本框"), "",
                () => ToolbarIcon("TextBoxToolIcon"), () => IsToolOn(TextBoxMode)),
            new("eraser", 2, EraserMode, Loc.T("橡皮擦"), "",
                () => ToolbarIcon("EraserIcon"), () => IsToolOn(EraserMode)),
            new("undo", 2, UndoButton, Loc.T("撤销"), "Ctrl+Z",
                () => ToolbarIcon("UndoIcon"), null, () => UndoButton.IsEnabled || ObjectEdit.ObjectEditSession.ToolActive),
            new("redo", 2, RedoButton, Loc.T("恢复"), "Ctrl+Y",
                () => ToolbarIcon("RedoIcon"), null, () => RedoButton.IsEnabled || ObjectEdit.ObjectEditSession.ToolActive),
            new("edit", 3, ObjectEditMode, Loc.T("编辑"), "",
                () => ToolbarIcon("ObjectEditToolIcon"), () => IsToolOn(ObjectEditMode)),
            new("rotateLeft", 3, RotateLeftButton, Loc.T("逆时针旋转 90°"), "Ctrl+Shift+R",
                () => ToolbarIcon("RotateCcwIcon")),
            new("rotateRight", 3, RotateRightButton, Loc.T("顺时针旋转 90°"), "Ctrl+R",
                () => ToolbarIcon("RotateCwIcon")),
            new("pages", 3, MergeSplitButton, Loc.T("页面管理"), "",
                () => ToolbarIcon("LayoutGridIcon")),
            new("adClean", 3, AdCleanButton, Loc.T("清除广告 / 水印"), "",
                () => ToolbarIcon("BrushCleaningIcon")),
            new("stamp", 3, StampButton, Loc.T("页眉页脚 / 水印"), "",
                () => ToolbarIcon("StampIcon")),
            new("sign", 3, SignButton, Loc.T("签名 / 盖章"), "",
                () => ToolbarIcon("SignatureIcon"), null, () => _pdfDocument != null),
            new("export", 4, ShareButton, Loc.T("导出标记 PDF"), "",
                () => ToolbarIcon("FileDownIcon"), null, () => _pdfDocument != null),
            new("print", 4, PrintButton, Loc.T("打印"), "Ctrl+P",
                () => ToolbarIcon("PrinterIcon"), null, () => _pdfDocument != null),
            new("theme", 5, ThemeToggleButton, "", "",
                () => ToolbarIcon(_isDarkTheme ? "DayModeIcon" : "NightModeIcon")), // dynamic icon from _isDarkTheme
        };
        // ApplyToolbarLayout reads this list through VisibleIds to show or collapse each element
        // and its separators, so it must follow the assignment above.
        ApplyToolbarLayout();
        // InitToolbarAutoFade returns early once its timer exists, so a repeated call adds no
        // duplicate handlers.
        InitToolbarAutoFade();
        // InitToolbarGrip hooks only the radio buttons in ToolbarItemsPanel at this moment, then
        // sizes the grip for the current orientation and collapse state.
        InitToolbarGrip();
    }
}
