/*
 * Builds the main window's entire visual tree in code. InitializeComponent makes a two-row grid
 * and calls BuildTitleBar and BuildPdfReaderView, and the latter calls the sidebar, option popup,
 * home, toolbar, edit bar and pill builders. Each builder creates its controls, attaches their
 * event handlers, and stores the controls in the internal fields the rest of the partial class
 * uses. Appearance comes from SetResourceReference keys, so swapping the theme's resource
 * dictionaries restyles controls without rebuilding them. The page list is made from
 * FrameworkElementFactory templates: a scroll template, a per-page template that stacks the
 * rendered image under the annotation layers, and a book template for the home shelf.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Media;
using Rectangle = System.Windows.Shapes.Rectangle;
using ShapePath = System.Windows.Shapes.Path;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        // ================= ウィンドウ枠・タイトルバー =================
        internal Grid WindowContentGrid;
        /// <summary>
        /// Row 0 of WindowContentGrid, made by BuildTitleBar with two columns: a star column
        /// holding the sidebar button, the centred title and the action buttons, and the Auto
        /// column TitleBarButtonsColumn holding the caption buttons.
        /// </summary>
        internal Grid TitleBar;
        internal Button TitleBarSidebarButton;
        /// <summary>
        /// Spans both title bar columns and is centred, so it centres on the full window width
        /// rather than on the star column; it is created with no text.
        /// </summary>
        internal TextBlock TitleBarText;
        /// <summary>
        /// A Border pinned to the top of the title bar across both columns; it is given no size,
        /// brush or thickness in this file.
        /// </summary>
        internal Border TitleBarTopEdge;
        internal StackPanel TitleBarActions;
        internal Button TitleBarAskButton;
        internal Button TitleBarThemeButton;
        /// <summary>
        /// Minimize, maximize and close, in that order; this panel sets the inherited icon font for
        /// all three.
        /// </summary>
        internal StackPanel CaptionButtons;
        internal Button CaptionMaxButton;
        /// <summary>
        /// The maximize button's content. It is created empty, so the button shows no glyph until
        /// this TextBlock's Text is set.
        /// </summary>
        internal TextBlock CaptionMaxGlyph;

        // ================= メイン領域・サイドバー =================
        internal Grid MainContentGrid;
        internal Grid PdfReaderView;
        /// <summary>
        /// Column 0 of PdfReaderView, holding the sidebar; it keeps the default 1* width and
        /// FileBrowserSplitter resizes it against the document column.
        /// </summary>
        internal ColumnDefinition FileBrowserColumn;
        /// <summary>
        /// Column 4 of PdfReaderView, holding LearningPanel; LearningSplitter in column 3 resizes
        /// it against the document column.
        /// </summary>
        internal ColumnDefinition LearningColumn;
        internal Grid SidebarContainer;
        internal Button UserMenuButton;
        internal Border UserAvatarCircle;
        internal TextBlock UserAvatarText;
        internal ShapePath UserAvatarIcon;
        internal TextBlock UserNameText;
        internal TextBlock UserPlanText;
        /// <summary>
        /// Attached to UserMenuButton as its ContextMenu, so a right click on the button opens it
        /// by default.
        /// </summary>
        internal ContextMenu UserMenu;
        internal MenuItem UserMenuHeaderItem;
        internal TextBlock UserMenuEmailText;
        internal TextBlock UserMenuPlanText;
        internal MenuItem UserMenuLanguageItem;
        internal MenuItem UserMenuUpgradeItem;
        internal MenuItem UserMenuManageItem;
        internal Separator UserMenuAccountSeparator;
        internal MenuItem UserMenuAccountItem;
        internal ShapePath UserMenuAccountIcon;
        internal Grid SidebarTabsHost;
        internal StackPanel SidebarTabsPanel;
        internal RadioButton SidebarFilesTab;
        internal RadioButton SidebarOutlineTab;
        internal ShapePath OutlineEditedMark;
        internal RadioButton SidebarSearchTab;
        /// <summary>
        /// The three sidebar panels share row 2 of SidebarContainer and overlap in that one cell;
        /// SidebarTab_Checked, shared by the three tabs, chooses among them.
        /// </summary>
        internal FileBrowserPanel FileBrowserPanel;
        internal OutlinePanel DocumentOutlinePanel;
        internal SearchResultsPanel SearchResultsPanel;
        internal GridSplitter FileBrowserSplitter;
        internal Border TitleBarDivider;

        // ================= ツールオプション ポップアップ =================
        internal Popup PenOptionsPanel;
        internal RadioButton PenFountainStyle;
        internal RadioButton PenGelStyle;
        /// <summary>
        /// Created empty; the colour swatches and size choices are not added in this file.
        /// </summary>
        internal StackPanel PenRecentColorsPanel;
        internal StackPanel PenSizePanel;
        internal RadioButton PenFreehandMode;
        internal RadioButton PenStraightMode;
        internal Popup HighlighterOptionsPanel;
        internal StackPanel HighlighterRecentColorsPanel;
        internal StackPanel HighlighterSizePanel;
        internal RadioButton HighlighterFreehandMode;
        internal RadioButton HighlighterStraightMode;
        internal Popup RectOptionsPanel;
        internal StackPanel ShapeKindPanel;
        internal RadioButton ShapeRectOption;
        internal RadioButton ShapeEllipseOption;
        internal RadioButton ShapeArrowOption;
        internal RadioButton ShapeCheckOption;
        internal RadioButton ShapeCrossOption;
        internal StackPanel RectRecentColorsPanel;
        internal StackPanel RectSizePanel;

        // ================= ページ表示・ホーム =================
        internal ItemsControl PagesContainer;
        /// <summary>
        /// A Canvas added to documentArea right after the pages, so it draws over them but under
        /// home, the toolbar and the floating bars.
        /// </summary>
        internal Canvas SelectionToolbarLayer;
        internal Border HomeView;
        internal TextBlock HomeWeekText;
        internal Button HomeBackButton;
        internal ItemsControl HomeBooks;
        internal Grid HomeEmpty;
        internal TextBlock HomeDropHint;

        // ================= ツールバー =================
        internal Canvas ToolbarCanvas;
        /// <summary>
        /// ShadowBorder must convert to Border: InitializeComponent puts it into a Border[] to give
        /// it the pill style.
        /// </summary>
        internal ShadowBorder DraggableToolbar;
        internal StackPanel ToolbarStackPanel;
        internal Border GripIcon;
        internal Viewbox GripDots;
        internal Grid GripTool;
        internal ShapePath GripToolPath;
        internal Border GripToolColorBar;
        internal StackPanel ToolbarItemsPanel;
        internal Button ToggleFileBrowserButton;
        internal RadioButton TextSelectMode;
        internal RadioButton RegionAskMode;
        internal RadioButton MoveMode;
        internal ToggleButton TranslateToggleButton;
        internal MenuItem RetranslatePageMenuItem;
        internal MenuItem RetranslateDocumentMenuItem;
        internal MenuItem TranslationEngineLocalMenuItem;
        internal MenuItem TranslationEngineLlmMenuItem;
        internal ToggleButton LearningToggleButton;
        internal RadioButton PenMode;
        internal RadioButton HighlighterMode;
        internal RadioButton RectMode;
        internal RadioButton TextBoxMode;
        internal RadioButton EraserMode;
        internal Button UndoButton;
        internal Button RedoButton;
        internal RadioButton ObjectEditMode;
        internal Button RotateLeftButton;
        internal Button RotateRightButton;
        internal Button MergeSplitButton;
        internal Button AdCleanButton;
        internal Button StampButton;
        internal Button SignButton;
        internal Button ShareButton;
        internal MenuItem ExportMarkedTreeMenuItem;
        internal MenuItem ExportMarkedFolderCopyMenuItem;
        internal MenuItem ExportWordMenuItem;
        internal MenuItem ExportMarkdownMenuItem;
        internal Button PrintButton;
        internal Button ThemeToggleButton;
        internal Button ToolbarCustomizeButton;
        internal Rectangle ToolbarSeparator;
        internal Button ToolbarSettingsButton;
        internal Button ToolbarMoreButton;
        /// <summary>
        /// The Auto column of TitleBar; only CaptionButtons is placed in it.
        /// </summary>
        internal ColumnDefinition TitleBarButtonsColumn;

        // ================= オブジェクト編集バー・署名 =================
        internal ShadowBorder ObjectEditBar;
        internal TextBlock ObjectEditStatusText;
        internal Button ObjectEditAddTextButton;
        internal Button ObjectEditInsertButton;
        internal Button ObjectEditSignButton;
        internal Button ObjectEditDeleteButton;
        internal Button ObjectEditDeleteSameButton;
        internal Button ObjectEditUndoButton;
        internal Button ObjectEditRedoButton;
        internal Button ObjectEditDiscardButton;
        internal Button ObjectEditSaveButton;
        internal Grid SignaturePill;
        internal Button SignaturePillButton;
        internal ShapePath SignaturePillIcon;
        internal Button SignatureCloseButton;

        // ================= ズーム・ページ移動・OCR =================
        internal ShadowBorder ZoomPill;
        internal Button ZoomOutButton;
        internal Button ZoomPresetButton;
        internal TextBlock ZoomText;
        internal ContextMenu ZoomPresetMenu;
        internal MenuItem ZoomFitWidthMenuItem;
        internal MenuItem ZoomFitPageMenuItem;
        internal MenuItem SpreadSingleMenuItem;
        internal MenuItem SpreadDoubleMenuItem;
        internal Slider ZoomSlider;
        /// <summary>
        /// Bottom-centre Grid holding PageNavPill with OcrOutlinePath laid over it in the same
        /// cell; OcrMenu is its ContextMenu.
        /// </summary>
        internal Grid PageNavPillHost;
        internal ContextMenu OcrMenu;
        internal MenuItem OcrFastStatusItem;
        internal MenuItem OcrAccurateStatusItem;
        internal MenuItem OcrFastMenuItem;
        internal MenuItem OcrAccurateMenuItem;
        internal MenuItem OcrPauseMenuItem;
        internal Separator OcrLayoutSeparator;
        internal MenuItem OcrLayoutMenuItem;
        internal ShadowBorder PageNavPill;
        internal TextBox PageInputBox;
        internal TextBlock PageSlashText;
        internal TextBlock PageTotalText;
        internal ShapePath OcrOutlinePath;

        // ================= 翻訳進捗・学習・オーバーレイ =================
        internal Border TranslationProgressPanel;
        internal TextBlock TranslationProgressText;
        internal ProgressBar TranslationProgressBar;
        internal PdfAnnotator.Learning.AskAiComposer AskComposer;
        internal PdfAnnotator.Notes.NoteEditor NoteEditorOverlay;
        internal PdfAnnotator.PageEdit.PageManagerView PageManager;
        internal GridSplitter LearningSplitter;
        internal PdfAnnotator.Learning.LearningPanel LearningPanel;
        /// <summary>
        /// Added to MainContentGrid after PdfReaderView, so it draws over the whole reading view,
        /// including the sidebar and the learning panel.
        /// </summary>
        internal ToastHost ToastHostPanel;

        /// <summary>
        /// Builds the tree top down: drag-and-drop wiring, the outer grid (Auto title row, star
        /// content row), the title bar, then MainContentGrid holding the reader view and the toast
        /// host. The pill-style loop must come after BuildPdfReaderView, because that call creates
        /// the four bars and they are null before it. Content is set last, once the tree is
        /// complete. Window-level DragEnter, DragOver and Drop, together with AllowDrop, let files
        /// be dropped anywhere on the window, over any child that does not handle the drag first.
        /// </summary>
        private void InitializeComponent()
        {
            AllowDrop = true;
            // Texts that set no foreground inherit the theme's, as card windows do (CardWindowStyle).
            SetResourceReference(ForegroundProperty, "TextColor");
            Drop += MainWindow_Drop;
            DragEnter += MainWindow_DragEnter;
            DragOver += MainWindow_DragOver;

            WindowContentGrid = new Grid();
            WindowContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            WindowContentGrid.RowDefinitions.Add(new RowDefinition());

            BuildTitleBar();
            Grid.SetRow(TitleBar, 0);
            WindowContentGrid.Children.Add(TitleBar);

            MainContentGrid = new Grid();
            Grid.SetRow(MainContentGrid, 1);
            WindowContentGrid.Children.Add(MainContentGrid);

            BuildPdfReaderView();
            MainContentGrid.Children.Add(PdfReaderView);
            // The floating bars draw the theme's bar background and border (ApplyBars and the toolbar fade override these keys).
            foreach (var bar in new Border[] { DraggableToolbar, ZoomPill, PageNavPill, ObjectEditBar }) bar.SetResourceReference(StyleProperty, "PillContainerStyle");

            ToastHostPanel = new ToastHost();
            MainContentGrid.Children.Add(ToastHostPanel);

            Content = WindowContentGrid;
        }

        /// <summary>
        /// Lays out the custom caption. Column 0 holds the left sidebar button, the right-aligned
        /// action area and the centred title. Column 1 holds the three caption buttons. Only the
        /// parts marked hit-test visible receive clicks, because the rest of the bar is a window
        /// drag area.
        /// </summary>
        private void BuildTitleBar()
        {
            TitleBar = new Grid { Height = TitleBarHeight }; // the WindowChrome caption height
            // The unnamed star column is added first, so it is index 0 and TitleBarButtonsColumn
            // is index 1, which matches Grid.SetColumn(CaptionButtons, 1); children with no column
            // set fall into index 0.
            TitleBarButtonsColumn = new ColumnDefinition { Width = GridLength.Auto };
            TitleBar.ColumnDefinitions.Add(new ColumnDefinition());
            TitleBar.ColumnDefinitions.Add(TitleBarButtonsColumn);

            // Uses the same handler as the toolbar's ToggleFileBrowserButton, so both buttons
            // toggle the same sidebar.
            TitleBarSidebarButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            TitleBarSidebarButton.Click += ToggleFileBrowser_Click;
            // Glyph puts the PanelLeftIcon resource in Tag, draws it as the content, and sets the
            // ScreenTip title.
            Glyph(TitleBarSidebarButton, "PanelLeftIcon", Localization.Loc.T("侧栏"));

            // Only alignment is set, so the block sizes to its text and stays centred as the
            // window width changes.
            TitleBarText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            TitleBarTopEdge = new Border { VerticalAlignment = VerticalAlignment.Top };

            // The ask and theme buttons are the two title-bar actions; TitleBarThemeButton shares
            // ThemeToggleButton_Click with the toolbar's theme button.
            TitleBarAskButton = new Button();
            TitleBarAskButton.Click += TitleBarAsk_Click;
            Glyph(TitleBarAskButton, "SparklesIcon", Localization.Loc.T("问 AI"));
            TitleBarThemeButton = new Button();
            TitleBarThemeButton.Click += ThemeToggleButton_Click;
            // UpdateToolbarThemeIcon gives both theme buttons their icon (Tag) and tip.
            Glyph(TitleBarThemeButton);
            // Horizontal row in the order ask, theme.
            TitleBarActions = new StackPanel { Orientation = Orientation.Horizontal };
            TitleBarActions.Children.Add(TitleBarAskButton);
            TitleBarActions.Children.Add(TitleBarThemeButton);

            // The caption glyphs (CaptionMaxGlyph's too) are Segoe MDL2 Assets code points.
            var minimizeButton = new Button { Content = "\uE921" };
            // The minimize and close buttons keep no field; their handlers are attached here and
            // cannot be detached from elsewhere.
            minimizeButton.Click += CaptionMinimize_Click;
            CaptionMaxGlyph = new TextBlock();
            // The content is a TextBlock, not a string, so the glyph can be changed through
            // CaptionMaxGlyph without replacing the content.
            CaptionMaxButton = new Button { Content = CaptionMaxGlyph };
            var closeButton = new Button { Content = "\uE8BB" };
            closeButton.Click += CaptionClose_Click;
            CaptionButtons = new StackPanel { Orientation = Orientation.Horizontal };
            // FontFamily is an inherited attached property, so it reaches all three buttons' text,
            // the string contents included; a style setter for FontFamily on a button would take
            // precedence over it.
            TextElement.SetFontFamily(CaptionButtons, new FontFamily("Segoe MDL2 Assets"));
            CaptionButtons.Children.Add(minimizeButton);
            CaptionButtons.Children.Add(CaptionMaxButton);
            CaptionButtons.Children.Add(closeButton);

            // Right-aligned inside column 0 with no column set, so the action buttons end just
            // left of the caption column.
            var rightArea = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            rightArea.Children.Add(TitleBarActions);
            // The caption buttons sit in the reserved right column; title and top edge span both.
            Grid.SetColumn(CaptionButtons, 1);
            // The title and top edge span both columns so they measure against the full bar width.
            Grid.SetColumnSpan(TitleBarText, 2);
            Grid.SetColumnSpan(TitleBarTopEdge, 2);
            // The bar lies in the WindowChrome caption; only parts marked hit-test visible take clicks there.
            foreach (var part in new UIElement[] { TitleBarSidebarButton, rightArea, CaptionButtons }) System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(part, true);
            // All six title bar buttons take CaptionButtonStyle by dynamic reference, so a theme
            // swap restyles them.
            foreach (var button in new[] { TitleBarSidebarButton, TitleBarAskButton, TitleBarThemeButton, minimizeButton, CaptionMaxButton, closeButton }) button.SetResourceReference(StyleProperty, "CaptionButtonStyle");

            // Children are added in drawing order: later children draw over earlier ones where
            // they overlap, and the caption buttons come last.
            TitleBar.Children.Add(TitleBarSidebarButton);
            TitleBar.Children.Add(TitleBarText);
            TitleBar.Children.Add(TitleBarTopEdge);
            TitleBar.Children.Add(rightArea);
            TitleBar.Children.Add(CaptionButtons);
        }

        /// <summary>
        /// Five columns: 0 sidebar, 1 sidebar splitter, 2 document area (star), 3 learning
        /// splitter, 4 learning panel. documentArea is a single-cell grid, so the order in which
        /// children are added to it is their stacking order, from the divider at the bottom to the
        /// page manager at the top. Each Build call sets the field that the next line adds, so each
        /// call must stay ahead of its Add.
        /// </summary>
        private void BuildPdfReaderView()
        {
            PdfReaderView = new Grid();
            FileBrowserColumn = new ColumnDefinition();
            // A new ColumnDefinition defaults to a width of 1*; the learning column starts closed
            // (width 0, its splitter and panel collapsed) until the learning toggle opens it.
            LearningColumn = new ColumnDefinition { Width = new GridLength(0) };
            // The columns are added in index order; the Grid.SetColumn calls below (0 to 4) rely
            // on this order.
            PdfReaderView.ColumnDefinitions.Add(FileBrowserColumn);
            // Column 1 is Auto, so it takes the 4 px width of FileBrowserSplitter.
            PdfReaderView.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            PdfReaderView.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            PdfReaderView.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            PdfReaderView.ColumnDefinitions.Add(LearningColumn);

            // BuildSidebar sets SidebarContainer, which is used on the next line.
            BuildSidebar();
            Grid.SetColumn(SidebarContainer, 0);
            PdfReaderView.Children.Add(SidebarContainer);

            // PreviousAndNext makes this splitter resize columns 0 and 2 on either side of it, not
            // its own Auto column.
            // A splitter has no width of its own; 4 px with a transparent background can be grabbed.
            FileBrowserSplitter = new GridSplitter { ResizeBehavior = GridResizeBehavior.PreviousAndNext, Width = 4, Background = Brushes.Transparent };
            // The splitter's own column; PreviousAndNext makes its drag resize columns 0 and 2.
            Grid.SetColumn(FileBrowserSplitter, 1);
            PdfReaderView.Children.Add(FileBrowserSplitter);

            // One cell with no rows or columns: every child overlaps the others and places itself
            // by alignment and margin.
            var documentArea = new Grid();
            Grid.SetColumn(documentArea, 2);
            PdfReaderView.Children.Add(documentArea);

            // First child, so it is the bottom layer; it is pinned to the top edge of the document
            // area.
            TitleBarDivider = new Border { VerticalAlignment = VerticalAlignment.Top };
            documentArea.Children.Add(TitleBarDivider);

            // A Popup shows its Child in a separate window, so its place in documentArea does not
            // put it under the pages; being in the tree gives the popup content a parent to
            // resolve its resource references through.
            BuildPenOptionsPanel();
            documentArea.Children.Add(PenOptionsPanel);
            BuildHighlighterOptionsPanel();
            documentArea.Children.Add(HighlighterOptionsPanel);
            BuildRectOptionsPanel();
            documentArea.Children.Add(RectOptionsPanel);
            // A popup has no background of its own: the option cards take the theme's tool popup card.
            foreach (var popup in new[] { PenOptionsPanel, HighlighterOptionsPanel, RectOptionsPanel }) ((Border)popup.Child).SetResourceReference(StyleProperty, "ToolPopupBorderStyle");

            // The pages are the bottom layer, and everything added after this overlays them.
            // The panel lays pages out one or two to a row after the window's PageSpread.
            var pagesPanel = new FrameworkElementFactory(typeof(PageStackPanel));
            // The pages panel is created inside the ItemsControl's template within this window, so
            // FindAncestor with level 1 reaches this MainWindow; the panel follows changes only if
            // PageSpread notifies them.
            pagesPanel.SetBinding(PageStackPanel.SpreadProperty, new Binding(nameof(PageSpread)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(MainWindow), 1) });
            // Template, panel and item template are set together, so the ScrollViewer's
            // ItemsPresenter hosts a PageStackPanel of page templates.
            PagesContainer = new ItemsControl
            {
                Template = BuildPagesScrollTemplate(),
                ItemsPanel = new ItemsPanelTemplate(pagesPanel),
                ItemTemplate = BuildPageTemplate(),
            };
            // The pages are added after the divider and the popups, so they lie above the divider.
            documentArea.Children.Add(PagesContainer);

            // Added after the pages, so the selection toolbar canvas draws over them.
            SelectionToolbarLayer = new Canvas();
            documentArea.Children.Add(SelectionToolbarLayer);

            // Home is added over the pages and the selection layer, so while it is visible it
            // covers both.
            BuildHomeView();
            documentArea.Children.Add(HomeView);

            // The toolbar canvas is added after home, so the toolbar stays on top of the home
            // view.
            BuildToolbar();
            documentArea.Children.Add(ToolbarCanvas);

            // The edit bar, the signature pill, the zoom pill and the page pill follow in this
            // order, each above the one before it.
            BuildObjectEditBar();
            documentArea.Children.Add(ObjectEditBar);

            BuildSignaturePill();
            documentArea.Children.Add(SignaturePill);

            BuildZoomPill();
            documentArea.Children.Add(ZoomPill);

            BuildPageNavPill();
            documentArea.Children.Add(PageNavPillHost);

            // The text sits above the bar in a vertical StackPanel.
            TranslationProgressText = new TextBlock();
            TranslationProgressBar = new ProgressBar();
            var progressContent = new StackPanel();
            progressContent.Children.Add(TranslationProgressText);
            progressContent.Children.Add(TranslationProgressBar);
            // The floating parts sit at an edge of the document area instead of stretching over the
            // pages; the progress panel shows only while a translation runs.
            TranslationProgressPanel = new Border { Child = progressContent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 64), Visibility = Visibility.Collapsed };
            documentArea.Children.Add(TranslationProgressPanel);

            // Added after the progress panel, so it draws above it where they overlap.
            AskComposer = new PdfAnnotator.Learning.AskAiComposer();
            documentArea.Children.Add(AskComposer);

            // The note card floats over the middle of the pages instead of stretching over them.
            NoteEditorOverlay = new PdfAnnotator.Notes.NoteEditor { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Width = 420 };
            documentArea.Children.Add(NoteEditorOverlay);

            // The last child of documentArea, so it draws over every other document-area part
            // while visible.
            PageManager = new PdfAnnotator.PageEdit.PageManagerView();
            documentArea.Children.Add(PageManager);

            // Column 3 is Auto, so while the splitter is collapsed the column is 0 wide;
            // PreviousAndNext makes it resize columns 2 and 4.
            LearningSplitter = new GridSplitter { ResizeBehavior = GridResizeBehavior.PreviousAndNext, Width = 4, Background = Brushes.Transparent, Visibility = Visibility.Collapsed };
            Grid.SetColumn(LearningSplitter, 3);
            PdfReaderView.Children.Add(LearningSplitter);

            // Column 4 starts at width 0 and the panel starts collapsed, so the document area
            // takes the full width until both change.
            LearningPanel = new PdfAnnotator.Learning.LearningPanel { Visibility = Visibility.Collapsed };
            Grid.SetColumn(LearningPanel, 4);
            PdfReaderView.Children.Add(LearningPanel);
        }

        /// <summary>
        /// Three rows: the user button (Auto), the tabs (Auto), and the panel area (star) holding
        /// all three panels in one cell. The files tab is checked last, after every panel exists,
        /// because SidebarTab_Checked runs at that moment.
        /// </summary>
        private void BuildSidebar()
        {
            SidebarContainer = new Grid();
            SidebarContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            SidebarContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            SidebarContainer.RowDefinitions.Add(new RowDefinition());

            // ユーザー ボタン
            UserAvatarText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The avatar text and this icon overlap in one cell of avatarContent; nothing here
            // hides either one.
            UserAvatarIcon = new ShapePath();
            // Style and geometry both come by dynamic reference, so the icon follows the theme's
            // IconPath style and UserRoundIcon geometry.
            UserAvatarIcon.SetResourceReference(FrameworkElement.StyleProperty, "IconPath");
            UserAvatarIcon.SetResourceReference(ShapePath.DataProperty, "UserRoundIcon");
            var avatarContent = new Grid();
            avatarContent.Children.Add(UserAvatarText);
            avatarContent.Children.Add(UserAvatarIcon);
            // The Border's size and shape are left to styling; here it only wraps the two
            // overlapping avatar parts.
            UserAvatarCircle = new Border { Child = avatarContent };

            UserNameText = new TextBlock();
            UserPlanText = new TextBlock();
            var userTexts = new StackPanel();
            userTexts.Children.Add(UserNameText);
            userTexts.Children.Add(UserPlanText);

            // The avatar sits to the left of the name and plan lines.
            var userButtonContent = new StackPanel { Orientation = Orientation.Horizontal };
            userButtonContent.Children.Add(UserAvatarCircle);
            userButtonContent.Children.Add(userTexts);

            UserMenuButton = new Button { Content = userButtonContent };
            // A left click goes to UserMenuButton_Click; a right click opens UserMenu by WPF's
            // default ContextMenu handling.
            UserMenuButton.Click += UserMenuButton_Click;

            // ユーザー メニュー
            UserMenu = new ContextMenu();
            // Runs on every opening, before the user sees the items.
            UserMenu.Opened += UserMenu_Opened;

            UserMenuEmailText = new TextBlock();
            UserMenuPlanText = new TextBlock();
            var headerContent = new StackPanel();
            headerContent.Children.Add(UserMenuEmailText);
            headerContent.Children.Add(UserMenuPlanText);
            // The header item's Header is the StackPanel of email and plan texts, not a string.
            UserMenuHeaderItem = new MenuItem { Header = headerContent };
            UserMenu.Items.Add(UserMenuHeaderItem);

            // The settings, palette and help items keep no field; only their Click handlers
            // connect them.
            var settingsItem = new MenuItem { Header = Localization.Loc.T("设置") };
            settingsItem.Click += UserMenuSettings_Click;
            UserMenu.Items.Add(settingsItem);

            UserMenuLanguageItem = new MenuItem { Header = Localization.Loc.T("切换语言") };
            UserMenu.Items.Add(UserMenuLanguageItem);

            var paletteItem = new MenuItem { Header = Localization.Loc.T("命令面板") };
            paletteItem.Click += UserMenuPalette_Click;
            UserMenu.Items.Add(paletteItem);

            var helpItem = new MenuItem { Header = Localization.Loc.T("帮助手册") };
            helpItem.Click += UserMenuHelp_Click;
            UserMenu.Items.Add(helpItem);

            UserMenuUpgradeItem = new MenuItem { Header = Localization.Loc.T("升级 Pro") };
            UserMenuUpgradeItem.Click += UserMenuUpgrade_Click;
            UserMenu.Items.Add(UserMenuUpgradeItem);

            UserMenuManageItem = new MenuItem { Header = Localization.Loc.T("管理订阅") };
            UserMenuManageItem.Click += UserMenuManage_Click;
            UserMenu.Items.Add(UserMenuManageItem);

            // Separates the account item from the items above it.
            UserMenuAccountSeparator = new Separator();
            UserMenu.Items.Add(UserMenuAccountSeparator);

            UserMenuAccountIcon = new ShapePath();
            UserMenuAccountIcon.SetResourceReference(FrameworkElement.StyleProperty, "MenuIcon");
            // The item's Header is not set here; its icon takes the MenuIcon style but no geometry
            // in this file.
            UserMenuAccountItem = new MenuItem { Icon = UserMenuAccountIcon };
            UserMenuAccountItem.Click += UserMenuAccount_Click;
            UserMenu.Items.Add(UserMenuAccountItem);

            // When the menu opens through ContextMenuService, its PlacementTarget is this button.
            UserMenuButton.ContextMenu = UserMenu;
            Grid.SetRow(UserMenuButton, 0);
            SidebarContainer.Children.Add(UserMenuButton);

            // サイドバー タブ
            SidebarFilesTab = new RadioButton { Content = Localization.Loc.T("文件") };
            // All three tabs share this handler, which gets the checked tab as sender. The tabs
            // have no GroupName and share SidebarTabsPanel as parent, so WPF groups them and
            // checking one unchecks the others.
            SidebarFilesTab.Checked += SidebarTab_Checked;

            // A small accent dot, shown only while the outline is the user's edited one (UpdateOutlineEditedMark).
            OutlineEditedMark = new ShapePath { Data = new EllipseGeometry(new Point(3, 3), 3, 3), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            // The dot's fill follows the theme's AccentColor by dynamic reference.
            OutlineEditedMark.SetResourceReference(ShapePath.FillProperty, "AccentColor");
            // The outline tab's content is a horizontal label plus the dot, so the dot sits just
            // right of the text.
            SidebarOutlineTab = new RadioButton { Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = Localization.Loc.T("大纲") }, OutlineEditedMark } } };
            SidebarOutlineTab.Checked += SidebarTab_Checked;

            SidebarSearchTab = new RadioButton { Content = Localization.Loc.T("搜索") };
            SidebarSearchTab.Checked += SidebarTab_Checked;

            SidebarTabsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            SidebarTabsPanel.Children.Add(SidebarFilesTab);
            SidebarTabsPanel.Children.Add(SidebarOutlineTab);
            SidebarTabsPanel.Children.Add(SidebarSearchTab);

            // A Grid around the tab row, placed in row 1.
            SidebarTabsHost = new Grid();
            SidebarTabsHost.Children.Add(SidebarTabsPanel);
            Grid.SetRow(SidebarTabsHost, 1);
            SidebarContainer.Children.Add(SidebarTabsHost);

            // サイドバー パネル
            FileBrowserPanel = new PdfAnnotator.FileBrowserPanel();
            DocumentOutlinePanel = new OutlinePanel();
            SearchResultsPanel = new PdfAnnotator.SearchResultsPanel();
            // The sidebar panels report back only through these events; the window handles
            // opening, outline navigation, and search request, activation, clearing and stepping.
            FileBrowserPanel.FileOpened += FileBrowserPanel_FileOpened;
            DocumentOutlinePanel.NavigateRequested += DocumentOutlinePanel_NavigateRequested;
            SearchResultsPanel.SearchRequested += SearchResultsPanel_SearchRequested;
            SearchResultsPanel.ResultActivated += SearchResultsPanel_ResultActivated;
            SearchResultsPanel.SearchCleared += SearchResultsPanel_SearchCleared;
            SearchResultsPanel.NavigateStepRequested += SearchResultsPanel_NavigateStepRequested;
            // All three panels go in row 2, the star row, so each can fill the height below the
            // tabs.
            Grid.SetRow(FileBrowserPanel, 2);
            Grid.SetRow(DocumentOutlinePanel, 2);
            Grid.SetRow(SearchResultsPanel, 2);
            SidebarContainer.Children.Add(FileBrowserPanel);
            SidebarContainer.Children.Add(DocumentOutlinePanel);
            SidebarContainer.Children.Add(SearchResultsPanel);
            // The files tab is checked once the panels exist, so SidebarTab_Checked shows only
            // the file browser.
            SidebarFilesTab.IsChecked = true;
        }

        /// <summary>
        /// Stacks four rows in the popup card: pen style, colours (recent swatches plus a custom
        /// button), sizes, and draw mode. Opened fires each time the popup shows.
        /// </summary>
        private void BuildPenOptionsPanel()
        {
            PenOptionsPanel = new Popup();
            PenOptionsPanel.Opened += PenOptionsPanel_Opened;

            // The style buttons use Click, not Checked: Click also fires when the checked option
            // is clicked again, and it does not fire when code sets IsChecked.
            PenFountainStyle = new RadioButton { Content = Localization.Loc.T("钢笔") };
            PenFountainStyle.Click += PenStyle_Click;
            PenGelStyle = new RadioButton { Content = Localization.Loc.T("签字笔") };
            PenGelStyle.Click += PenStyle_Click;
            // Style and draw mode sit in different parent panels, so they form two separate radio
            // groups without a GroupName.
            var stylePanel = new StackPanel { Orientation = Orientation.Horizontal };
            stylePanel.Children.Add(PenFountainStyle);
            stylePanel.Children.Add(PenGelStyle);

            // The recent swatches are added to this panel elsewhere; the custom colour button
            // always follows them in colorRow.
            PenRecentColorsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            var customColorButton = new Button { Content = Localization.Loc.T("自定义颜色") };
            customColorButton.Click += PenCustomColor_Click;
            var colorRow = new StackPanel { Orientation = Orientation.Horizontal };
            colorRow.Children.Add(PenRecentColorsPanel);
            colorRow.Children.Add(customColorButton);

            // Created empty; the size choices are not added in this file.
            PenSizePanel = new StackPanel { Orientation = Orientation.Horizontal };

            PenFreehandMode = new RadioButton { Content = Localization.Loc.T("自由绘制") };
            PenFreehandMode.Click += PenDrawMode_Click;
            PenStraightMode = new RadioButton { Content = Localization.Loc.T("直线") };
            PenStraightMode.Click += PenDrawMode_Click;
            // Freehand and straight share one handler and one parent, so they are one radio group.
            var drawModePanel = new StackPanel { Orientation = Orientation.Horizontal };
            drawModePanel.Children.Add(PenFreehandMode);
            drawModePanel.Children.Add(PenStraightMode);

            var content = new StackPanel();
            content.Children.Add(stylePanel);
            content.Children.Add(colorRow);
            content.Children.Add(PenSizePanel);
            content.Children.Add(drawModePanel);
            // The Border is the card that BuildPdfReaderView styles with ToolPopupBorderStyle.
            PenOptionsPanel.Child = new Border { Child = content };
        }

        /// <summary>
        /// Builds the same popup as the pen without the style row: colours, sizes and draw mode,
        /// with handlers of its own.
        /// </summary>
        private void BuildHighlighterOptionsPanel()
        {
            HighlighterOptionsPanel = new Popup();
            HighlighterOptionsPanel.Opened += HighlighterOptionsPanel_Opened;

            HighlighterRecentColorsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            var customColorButton = new Button { Content = Localization.Loc.T("自定义颜色") };
            customColorButton.Click += HighlighterCustomColor_Click;
            var colorRow = new StackPanel { Orientation = Orientation.Horizontal };
            colorRow.Children.Add(HighlighterRecentColorsPanel);
            colorRow.Children.Add(customColorButton);

            HighlighterSizePanel = new StackPanel { Orientation = Orientation.Horizontal };

            // The highlighter's draw mode buttons are a radio group of their own, apart from the
            // pen's, because they have a different parent panel.
            HighlighterFreehandMode = new RadioButton { Content = Localization.Loc.T("自由绘制") };
            HighlighterFreehandMode.Click += HighlighterDrawMode_Click;
            HighlighterStraightMode = new RadioButton { Content = Localization.Loc.T("直线") };
            HighlighterStraightMode.Click += HighlighterDrawMode_Click;
            var drawModePanel = new StackPanel { Orientation = Orientation.Horizontal };
            drawModePanel.Children.Add(HighlighterFreehandMode);
            drawModePanel.Children.Add(HighlighterStraightMode);

            var content = new StackPanel();
            content.Children.Add(colorRow);
            content.Children.Add(HighlighterSizePanel);
            content.Children.Add(drawModePanel);
            HighlighterOptionsPanel.Child = new Border { Child = content };
        }

        /// <summary>
        /// Builds the shape popup: a row of five shape kinds, then colours and sizes, with no draw
        /// mode row.
        /// </summary>
        private void BuildRectOptionsPanel()
        {
            RectOptionsPanel = new Popup();
            RectOptionsPanel.Opened += RectOptionsPanel_Opened;

            // ShapeKind_Click and SyncShapeKindOptions read the kind from Uid.
            ShapeRectOption = new RadioButton { Uid = "rect" };
            // Glyph replaces the content with an icon path and stores the SquareIcon resource in
            // Tag; the Uid strings set above are what the handlers compare.
            Glyph(ShapeRectOption, "SquareIcon", Localization.Loc.T("矩形"));
            ShapeRectOption.Click += ShapeKind_Click;
            ShapeEllipseOption = new RadioButton { Uid = "ellipse" };
            Glyph(ShapeEllipseOption, "EllipseShapeIcon", Localization.Loc.T("椭圆"));
            ShapeEllipseOption.Click += ShapeKind_Click;
            ShapeArrowOption = new RadioButton { Uid = "arrow" };
            Glyph(ShapeArrowOption, "ArrowShapeIcon", Localization.Loc.T("箭头"));
            ShapeArrowOption.Click += ShapeKind_Click;
            ShapeCheckOption = new RadioButton { Uid = "check" };
            Glyph(ShapeCheckOption, "CheckShapeIcon", Localization.Loc.T("对勾"));
            ShapeCheckOption.Click += ShapeKind_Click;
            ShapeCrossOption = new RadioButton { Uid = "cross" };
            Glyph(ShapeCrossOption, "CrossShapeIcon", Localization.Loc.T("叉号"));
            ShapeCrossOption.Click += ShapeKind_Click;
            // The five kind buttons share this parent, so they are one radio group;
            // ShapeKind_Click gets the clicked one as sender.
            ShapeKindPanel = new StackPanel { Orientation = Orientation.Horizontal };
            ShapeKindPanel.Children.Add(ShapeRectOption);
            ShapeKindPanel.Children.Add(ShapeEllipseOption);
            ShapeKindPanel.Children.Add(ShapeArrowOption);
            ShapeKindPanel.Children.Add(ShapeCheckOption);
            ShapeKindPanel.Children.Add(ShapeCrossOption);

            RectRecentColorsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            var customColorButton = new Button { Content = Localization.Loc.T("自定义颜色") };
            customColorButton.Click += RectCustomColor_Click;
            var colorRow = new StackPanel { Orientation = Orientation.Horizontal };
            colorRow.Children.Add(RectRecentColorsPanel);
            colorRow.Children.Add(customColorButton);

            // Created empty, like the pen's and highlighter's size panels.
            RectSizePanel = new StackPanel { Orientation = Orientation.Horizontal };

            var content = new StackPanel();
            content.Children.Add(ShapeKindPanel);
            content.Children.Add(colorRow);
            content.Children.Add(RectSizePanel);
            RectOptionsPanel.Child = new Border { Child = content };
        }

        /// <summary>
        /// Home is a vertical stack: a header row (week text, open and back buttons), the book
        /// shelf, the empty-shelf guide link, and the drop hint. The stack itself hides none of
        /// them; it builds them all.
        /// </summary>
        private void BuildHomeView()
        {
            // Created with no text.
            HomeWeekText = new TextBlock();

            var openPdfButton = new Button { Content = Localization.Loc.T("打开文件") };
            openPdfButton.Click += OpenPdf_Click;

            // HomeBackButton has a field and openPdfButton does not, so only the back button can
            // be reached from elsewhere.
            HomeBackButton = new Button { Content = Localization.Loc.T("返回") };
            HomeBackButton.Click += HomeBack_Click;

            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(HomeWeekText);
            header.Children.Add(openPdfButton);
            header.Children.Add(HomeBackButton);

            // The books stand side by side like a shelf and wrap to the next row.
            HomeBooks = new ItemsControl
            {
                ItemTemplate = BuildHomeBookTemplate(),
                ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))),
            };

            // A Hyperlink is an inline element, so it sits in a TextBlock's Inlines; its Click
            // handler is attached to the link itself.
            var guideLink = new Hyperlink(new Run(Localization.Loc.T("打开上手指南")));
            guideLink.Click += HomeGuide_Click;
            var guideText = new TextBlock();
            guideText.Inlines.Add(guideLink);
            // A Grid around the guide text, kept as HomeEmpty so it can be shown or hidden as one.
            HomeEmpty = new Grid();
            HomeEmpty.Children.Add(guideText);

            HomeDropHint = new TextBlock { Text = Localization.Loc.T("把 PDF 拖到这里打开") };

            // Added in this order from top to bottom.
            var content = new StackPanel();
            content.Children.Add(header);
            content.Children.Add(HomeBooks);
            content.Children.Add(HomeEmpty);
            content.Children.Add(HomeDropHint);

            HomeView = new Border { Child = content };
            // Home lies over the reading area, so it needs its own background to cover the pages.
            HomeView.SetResourceReference(Border.BackgroundProperty, "AppBackgroundColor");
        }

        /// <summary>
        /// The toolbar is a ShadowBorder on ToolbarCanvas. It holds the grip and then
        /// ToolbarItemsPanel, whose children appear left to right in the order they are added. The
        /// tool modes are RadioButtons that share one parent, so they form one group: checking a
        /// mode unchecks the previous one and raises Unchecked on it. After the items, the tool
        /// style is applied to the RadioButtons, and the drag handlers are attached to the toolbar
        /// border.
        /// </summary>
        private void BuildToolbar()
        {
            ToolbarCanvas = new Canvas();

            // グリップ
            GripDots = new Viewbox();
            // GripDots and GripTool overlap in one cell of gripContent; GripTool layers
            // GripToolColorBar over GripToolPath.
            GripToolPath = new ShapePath();
            GripToolColorBar = new Border();
            GripTool = new Grid();
            GripTool.Children.Add(GripToolPath);
            GripTool.Children.Add(GripToolColorBar);
            var gripContent = new Grid();
            gripContent.Children.Add(GripDots);
            gripContent.Children.Add(GripTool);
            GripIcon = new Border { Child = gripContent };

            // ツール ボタン
            ToolbarItemsPanel = new StackPanel { Orientation = Orientation.Horizontal };

            // Shares ToggleFileBrowser_Click with TitleBarSidebarButton.
            ToggleFileBrowserButton = new Button();
            Glyph(ToggleFileBrowserButton, "PanelLeftIcon", Localization.Loc.T("侧栏"));
            ToggleFileBrowserButton.Click += ToggleFileBrowser_Click;
            ToolbarItemsPanel.Children.Add(ToggleFileBrowserButton);

            // Mode buttons react to Checked, so their handlers run whenever the mode becomes
            // active, whether a user click or code checks it.
            TextSelectMode = new RadioButton();
            Glyph(TextSelectMode, "TextCursorIcon", Localization.Loc.T("文本选择"));
            TextSelectMode.Checked += TextSelectMode_Checked;
            ToolbarItemsPanel.Children.Add(TextSelectMode);

            RegionAskMode = new RadioButton();
            Glyph(RegionAskMode, "RegionAskIcon", Localization.Loc.T("框选问 AI"));
            RegionAskMode.Checked += RegionAskMode_Checked;
            ToolbarItemsPanel.Children.Add(RegionAskMode);

            // Text content with no Glyph call, so it has no icon in Tag and no ScreenTip title.
            MoveMode = new RadioButton { Content = Localization.Loc.T("移动") };
            MoveMode.Checked += MoveMode_Checked;
            ToolbarItemsPanel.Children.Add(MoveMode);

            // A ToggleButton, not a RadioButton, so it is not in the mode group and its checked
            // state is independent of the modes.
            TranslateToggleButton = new ToggleButton();
            Glyph(TranslateToggleButton, "LanguagesIcon", Localization.Loc.T("翻译"));
            TranslateToggleButton.Click += TranslateToggle_Click;
            // Attached as the ContextMenu, so a right click opens the translation menu while a
            // left click goes to TranslateToggle_Click.
            var translationMenu = new ContextMenu();
            translationMenu.Opened += TranslationMenu_Opened;
            RetranslatePageMenuItem = new MenuItem { Header = Localization.Loc.T("重新翻译本页") };
            RetranslatePageMenuItem.Click += RetranslatePage_Click;
            translationMenu.Items.Add(RetranslatePageMenuItem);
            RetranslateDocumentMenuItem = new MenuItem { Header = Localization.Loc.T("重新翻译整个文件") };
            RetranslateDocumentMenuItem.Click += RetranslateDocument_Click;
            translationMenu.Items.Add(RetranslateDocumentMenuItem);
            // IsCheckable lets WPF flip each item's IsChecked on its own click; the two engine
            // items are not a group by themselves.
            TranslationEngineLocalMenuItem = new MenuItem { Header = Localization.Loc.T("本地离线翻译（免费，不联网）"), IsCheckable = true };
            TranslationEngineLocalMenuItem.Click += TranslationEngineLocal_Click;
            TranslationEngineLlmMenuItem = new MenuItem { Header = Localization.Loc.T("大模型 API 翻译（质量更高，需联网）"), IsCheckable = true };
            TranslationEngineLlmMenuItem.Click += TranslationEngineLlm_Click;
            var engineMenu = new MenuItem { Header = Localization.Loc.T("翻译引擎") };
            // Opening the submenu checks the engine in use.
            engineMenu.SubmenuOpened += TranslationEngineMenu_Opened;
            engineMenu.Items.Add(TranslationEngineLocalMenuItem);
            engineMenu.Items.Add(TranslationEngineLlmMenuItem);
            translationMenu.Items.Add(engineMenu);
            var translateSettingsItem = new MenuItem { Header = Localization.Loc.T("翻译设置") };
            translateSettingsItem.Click += TranslateSettings_Click;
            translationMenu.Items.Add(translateSettingsItem);
            TranslateToggleButton.ContextMenu = translationMenu;
            ToolbarItemsPanel.Children.Add(TranslateToggleButton);

            // Also a ToggleButton, independent of the mode group.
            LearningToggleButton = new ToggleButton();
            Glyph(LearningToggleButton, "BookOpenTextIcon", Localization.Loc.T("本书"));
            LearningToggleButton.Click += LearningToggle_Click;
            ToolbarItemsPanel.Children.Add(LearningToggleButton);

            PenMode = new RadioButton();
            Glyph(PenMode, "PenToolIcon", Localization.Loc.T("笔"));
            PenMode.Checked += PenMode_Checked;
            // Checked and Click together: Checked fires once when the pen becomes active, while
            // Click also fires when the already-checked pen is clicked again, where Checked does
            // not.
            PenMode.Click += PenMode_Click;
            ToolbarItemsPanel.Children.Add(PenMode);

            HighlighterMode = new RadioButton();
            Glyph(HighlighterMode, "HighlighterIcon", Localization.Loc.T("荧光笔"));
            HighlighterMode.Checked += HighlighterMode_Checked;
            HighlighterMode.Click += HighlighterMode_Click;
            ToolbarItemsPanel.Children.Add(HighlighterMode);

            RectMode = new RadioButton();
            Glyph(RectMode, "SquareIcon", Localization.Loc.T("矩形"));
            RectMode.Checked += RectMode_Checked;
            RectMode.Click += RectMode_Click;
            ToolbarItemsPanel.Children.Add(RectMode);

            // Checked and Unchecked both have handlers, so leaving the text box mode for any other
            // mode in the group runs TextBoxMode_Unchecked.
            TextBoxMode = new RadioButton();
            Glyph(TextBoxMode, "TextBoxToolIcon", Localization.Loc.T("文本框"));
            TextBoxMode.Checked += TextBoxMode_Checked;
            TextBoxMode.Unchecked += TextBoxMode_Unchecked;
            ToolbarItemsPanel.Children.Add(TextBoxMode);

            EraserMode = new RadioButton();
            Glyph(EraserMode, "EraserIcon", Localization.Loc.T("橡皮擦"));
            EraserMode.Checked += EraserMode_Checked;
            ToolbarItemsPanel.Children.Add(EraserMode);

            // Undo and redo are Buttons outside the mode group, so they act without changing the
            // mode.
            UndoButton = new Button();
            Glyph(UndoButton, "UndoIcon", Localization.Loc.T("撤销"));
            UndoButton.Click += Undo_Click;
            ToolbarItemsPanel.Children.Add(UndoButton);

            RedoButton = new Button();
            Glyph(RedoButton, "RedoIcon", Localization.Loc.T("恢复"));
            RedoButton.Click += Redo_Click;
            ToolbarItemsPanel.Children.Add(RedoButton);

            // Like TextBoxMode, it has an Unchecked handler that runs when another mode in the
            // group is checked.
            ObjectEditMode = new RadioButton();
            Glyph(ObjectEditMode, "ObjectEditToolIcon", Localization.Loc.T("编辑"));
            ObjectEditMode.Checked += ObjectEditMode_Checked;
            ObjectEditMode.Unchecked += ObjectEditMode_Unchecked;
            ToolbarItemsPanel.Children.Add(ObjectEditMode);

            RotateLeftButton = new Button();
            Glyph(RotateLeftButton, "RotateCcwIcon", Localization.Loc.T("逆时针旋转 90°"));
            RotateLeftButton.Click += RotateLeft_Click;
            ToolbarItemsPanel.Children.Add(RotateLeftButton);

            RotateRightButton = new Button();
            Glyph(RotateRightButton, "RotateCwIcon", Localization.Loc.T("顺时针旋转 90°"));
            // The counterclockwise button uses RotateLeft_Click; the clockwise one uses
            // Rotate_Click.
            RotateRightButton.Click += Rotate_Click;
            ToolbarItemsPanel.Children.Add(RotateRightButton);

            MergeSplitButton = new Button();
            Glyph(MergeSplitButton, "LayoutGridIcon", Localization.Loc.T("页面管理…"));
            MergeSplitButton.Click += MergeSplit_Click;
            ToolbarItemsPanel.Children.Add(MergeSplitButton);

            AdCleanButton = new Button();
            Glyph(AdCleanButton, "BrushCleaningIcon", Localization.Loc.T("清除广告 / 水印…"));
            AdCleanButton.Click += AdCleanButton_Click;
            ToolbarItemsPanel.Children.Add(AdCleanButton);

            StampButton = new Button();
            Glyph(StampButton, "StampIcon", Localization.Loc.T("页眉页脚 / 水印…"));
            StampButton.Click += StampButton_Click;
            ToolbarItemsPanel.Children.Add(StampButton);

            SignButton = new Button();
            Glyph(SignButton, "SignatureIcon", Localization.Loc.T("签名 / 盖章"));
            SignButton.Click += SignButton_Click;
            ToolbarItemsPanel.Children.Add(SignButton);

            // A left click goes to Share_Click; a right click opens shareMenu, whose Opened
            // handler runs first on each opening.
            ShareButton = new Button();
            Glyph(ShareButton, "FileDownIcon", Localization.Loc.T("导出标记 PDF…"));
            ShareButton.Click += Share_Click;
            var shareMenu = new ContextMenu();
            shareMenu.Opened += ShareMenu_Opened;
            ExportMarkedTreeMenuItem = new MenuItem { Header = Localization.Loc.T("批量导出带标记的 PDF") };
            ExportMarkedTreeMenuItem.Click += ExportMarkedTree_Click;
            shareMenu.Items.Add(ExportMarkedTreeMenuItem);
            ExportMarkedFolderCopyMenuItem = new MenuItem { Header = Localization.Loc.T("导出带标记的文件夹副本") };
            ExportMarkedFolderCopyMenuItem.Click += ExportMarkedFolderCopy_Click;
            shareMenu.Items.Add(ExportMarkedFolderCopyMenuItem);
            // The vector-flatten item keeps no field; only its Click handler connects it.
            var exportVectorItem = new MenuItem { Header = Localization.Loc.T("导出矢量打平 PDF") };
            exportVectorItem.Click += ExportVectorFlattenedPdf_Click;
            shareMenu.Items.Add(exportVectorItem);
            ExportWordMenuItem = new MenuItem { Header = Localization.Loc.T("导出为 Word") };
            ExportWordMenuItem.Click += ExportWord_Click;
            shareMenu.Items.Add(ExportWordMenuItem);
            ExportMarkdownMenuItem = new MenuItem { Header = Localization.Loc.T("导出为 Markdown") };
            ExportMarkdownMenuItem.Click += ExportMarkdown_Click;
            shareMenu.Items.Add(ExportMarkdownMenuItem);
            ShareButton.ContextMenu = shareMenu;
            ToolbarItemsPanel.Children.Add(ShareButton);

            PrintButton = new Button();
            Glyph(PrintButton, "PrinterIcon", Localization.Loc.T("打印…"));
            PrintButton.Click += Print_Click;
            ToolbarItemsPanel.Children.Add(PrintButton);

            ThemeToggleButton = new Button();
            // No icon key or title: Tag and the tip are left for the running code, as Glyph's
            // summary says.
            Glyph(ThemeToggleButton);
            ThemeToggleButton.Click += ThemeToggleButton_Click;
            ToolbarItemsPanel.Children.Add(ThemeToggleButton);

            // Text content with no Glyph, so no ScreenTip title.
            ToolbarCustomizeButton = new Button { Content = Localization.Loc.T("自定义工具栏") };
            ToolbarCustomizeButton.Click += ToolbarCustomize_Click;
            ToolbarItemsPanel.Children.Add(ToolbarCustomizeButton);

            ToolbarSettingsButton = new Button();
            Glyph(ToolbarSettingsButton, "SettingsGearIcon", Localization.Loc.T("设置"));
            // An inline lambda that ignores both arguments; being anonymous, it cannot be removed
            // with -=.
            ToolbarSettingsButton.Click += (_, _) => OpenSettings();
            ToolbarItemsPanel.Children.Add(ToolbarSettingsButton);

            // The one separator ApplyToolbarLayout never hides: it sets the overflow button apart.
            ToolbarSeparator = new Rectangle();
            // Placed right before the overflow button, which is the last child.
            ToolbarItemsPanel.Children.Add(ToolbarSeparator);

            ToolbarMoreButton = new Button();
            Glyph(ToolbarMoreButton, "DotsVerticalIcon", Localization.Loc.T("更多"));
            ToolbarMoreButton.Click += ToolbarMore_Click;
            ToolbarItemsPanel.Children.Add(ToolbarMoreButton);

            // The tools take the toolbar tool style, whose template holds the colour bar UpdateToolColorIndicator fills.
            foreach (var tool in ToolbarItemsPanel.Children.OfType<RadioButton>()) tool.SetResourceReference(StyleProperty, "ToolbarToolButton");
            // The tool-style loop above matches only RadioButtons, so the two ToggleButtons and
            // the plain Buttons keep whatever style they otherwise get. This panel puts the grip
            // to the left of the items.
            ToolbarStackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            ToolbarStackPanel.Children.Add(GripIcon);
            ToolbarStackPanel.Children.Add(ToolbarItemsPanel);

            // ButtonBase marks MouseLeftButtonDown handled, so these bubbling handlers do not
            // receive presses on the buttons; a drag starts only from unhandled areas such as the
            // grip.
            DraggableToolbar = new ShadowBorder { Child = ToolbarStackPanel };
            DraggableToolbar.MouseLeftButtonDown += Toolbar_MouseLeftButtonDown;
            DraggableToolbar.MouseMove += Toolbar_MouseMove;
            DraggableToolbar.MouseLeftButtonUp += Toolbar_MouseLeftButtonUp;
            // No Canvas.Left or Top is set here, so the toolbar starts at the canvas origin.
            ToolbarCanvas.Children.Add(DraggableToolbar);
        }

        /// <summary>
        /// A horizontal row: the status text, then add text, insert image, sign, delete, delete on
        /// all pages, undo, redo, discard and save. The bar starts collapsed and centred at the
        /// top.
        /// </summary>
        private void BuildObjectEditBar()
        {
            // Vertically centred so the status text lines up with the taller icon buttons.
            ObjectEditStatusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

            ObjectEditAddTextButton = new Button { Content = Localization.Loc.T("添加文字") };
            ObjectEditAddTextButton.Click += ObjectEditAddText_Click;
            ObjectEditInsertButton = new Button();
            Glyph(ObjectEditInsertButton, "ImageIcon", Localization.Loc.T("插入图片"));
            ObjectEditInsertButton.Click += ObjectEditInsert_Click;
            ObjectEditSignButton = new Button();
            Glyph(ObjectEditSignButton, "SignatureIcon", Localization.Loc.T("签名 / 盖章"));
            ObjectEditSignButton.Click += ObjectEditSign_Click;
            ObjectEditDeleteButton = new Button();
            Glyph(ObjectEditDeleteButton, "TrashIcon", Localization.Loc.T("删除"));
            ObjectEditDeleteButton.Click += ObjectEditDelete_Click;
            // The text-labelled buttons (add text, delete same, discard, save) have no Glyph, so
            // they have no ScreenTip title.
            ObjectEditDeleteSameButton = new Button { Content = Localization.Loc.T("所有页删除") };
            ObjectEditDeleteSameButton.Click += ObjectEditDeleteSame_Click;
            ObjectEditUndoButton = new Button();
            Glyph(ObjectEditUndoButton, "UndoIcon", Localization.Loc.T("撤销"));
            ObjectEditUndoButton.Click += ObjectEditUndo_Click;
            ObjectEditRedoButton = new Button();
            Glyph(ObjectEditRedoButton, "RedoIcon", Localization.Loc.T("恢复"));
            ObjectEditRedoButton.Click += ObjectEditRedo_Click;
            ObjectEditDiscardButton = new Button { Content = Localization.Loc.T("放弃修改") };
            ObjectEditDiscardButton.Click += ObjectEditDiscard_Click;
            ObjectEditSaveButton = new Button { Content = Localization.Loc.T("保存修改") };
            ObjectEditSaveButton.Click += ObjectEditSave_Click;

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(ObjectEditStatusText);
            content.Children.Add(ObjectEditAddTextButton);
            content.Children.Add(ObjectEditInsertButton);
            content.Children.Add(ObjectEditSignButton);
            content.Children.Add(ObjectEditDeleteButton);
            content.Children.Add(ObjectEditDeleteSameButton);
            content.Children.Add(ObjectEditUndoButton);
            content.Children.Add(ObjectEditRedoButton);
            content.Children.Add(ObjectEditDiscardButton);
            content.Children.Add(ObjectEditSaveButton);

            // Collapsed, not Hidden, so while off it takes no layout space in documentArea.
            ObjectEditBar = new ShadowBorder { Child = content, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12), Visibility = Visibility.Collapsed };
        }

        /// <summary>
        /// The pill is a top-right grid with the pill button and a close button in the same cell.
        /// The close button is aligned to the grid's top-right corner and draws over the pill
        /// because it is added later. MouseEnter and MouseLeave are attached to the whole grid, so
        /// moving between the two buttons does not raise MouseLeave.
        /// </summary>
        private void BuildSignaturePill()
        {
            SignaturePill = new Grid { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12) };
            SignaturePill.MouseEnter += SignaturePill_MouseEnter;
            SignaturePill.MouseLeave += SignaturePill_MouseLeave;

            // Given no geometry or style in this file.
            SignaturePillIcon = new ShapePath();
            SignaturePillButton = new Button { Content = SignaturePillIcon };
            SignaturePillButton.Click += SignaturePill_Click;

            // Hidden, not Collapsed, so the close button keeps its layout space and showing it
            // does not resize the pill grid.
            SignatureCloseButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Hidden
            };
            SignatureCloseButton.Click += SignatureClose_Click;
            Glyph(SignatureCloseButton, "CloseXIcon", Localization.Loc.T("关闭"));

            // Added second, so it draws over the pill button.
            SignaturePill.Children.Add(SignaturePillButton);
            SignaturePill.Children.Add(SignatureCloseButton);
        }

        /// <summary>
        /// The pill is a horizontal row: zoom out, the preset button showing ZoomText, zoom in, and
        /// the slider. The preset menu lists fit width, fit page, seven fixed zooms and the two
        /// spread choices, in that order. The slider's ValueChanged is hooked after its range is
        /// set.
        /// </summary>
        private void BuildZoomPill()
        {
            // Text content; the zoom-in button later gets an icon through Glyph instead.
            ZoomOutButton = new Button { Content = Localization.Loc.T("缩小") };
            ZoomOutButton.Click += ZoomOut_Click;

            ZoomText = new TextBlock();
            // The button's content is the ZoomText block, so the zoom label can change without
            // replacing the content.
            ZoomPresetButton = new Button { Content = ZoomText };
            ZoomPresetButton.Click += ZoomPresetButton_Click;

            ZoomPresetMenu = new ContextMenu();
            // Runs on each opening, before the items show.
            ZoomPresetMenu.Opened += ZoomPresetMenu_Opened;
            ZoomFitWidthMenuItem = new MenuItem { Header = Localization.Loc.T("适合宽度") };
            ZoomFitWidthMenuItem.Click += ZoomFitWidth_Click;
            ZoomPresetMenu.Items.Add(ZoomFitWidthMenuItem);
            ZoomFitPageMenuItem = new MenuItem { Header = Localization.Loc.T("适合页面") };
            ZoomFitPageMenuItem.Click += ZoomFitPage_Click;
            ZoomPresetMenu.Items.Add(ZoomFitPageMenuItem);
            // The seven preset items have no field and share one handler. ZoomPreset_Click
            // therefore has only the sender to tell which preset was chosen: its Tag.
            foreach (string zoom in new[] { "0.5", "0.75", "1", "1.25", "1.5", "2", "3" })
            {
                // The Tag keeps the invariant string and the header shows percent: "1.25" parses
                // as 1.25 even where the culture's decimal separator is a comma, and 1.25 × 100
                // gives "125%". Each listed value is exact in binary, so every header is a whole
                // number.
                var presetItem = new MenuItem { Tag = zoom, Header = $"{double.Parse(zoom, System.Globalization.CultureInfo.InvariantCulture) * 100}%" };
                presetItem.Click += ZoomPreset_Click;
                ZoomPresetMenu.Items.Add(presetItem);
            }
            SpreadSingleMenuItem = new MenuItem { Header = Localization.Loc.T("单页") };
            SpreadSingleMenuItem.Click += SpreadSingle_Click;
            ZoomPresetMenu.Items.Add(SpreadSingleMenuItem);
            SpreadDoubleMenuItem = new MenuItem { Header = Localization.Loc.T("双页") };
            SpreadDoubleMenuItem.Click += SpreadDouble_Click;
            ZoomPresetMenu.Items.Add(SpreadDoubleMenuItem);
            // The menu is the preset button's ContextMenu, so a right click opens it by default
            // and ZoomPresetButton_Click handles left clicks.
            ZoomPresetButton.ContextMenu = ZoomPresetMenu;

            // Zoom in keeps no field, unlike ZoomOutButton.
            var zoomInButton = new Button();
            zoomInButton.Click += ZoomIn_Click;
            Glyph(zoomInButton, "ZoomInIcon", Localization.Loc.T("放大"));

            // The zoom range 25%–300% (the ends of ZoomLadder); zoom steps and fits clamp to it.
            ZoomSlider = new Slider { Minimum = 0.25, Maximum = 3.0, Width = 120 };
            // Attached after the initializer, so any change to Value caused by setting Minimum and
            // Maximum happens before the handler is hooked; later Value changes made by code do
            // raise it.
            ZoomSlider.ValueChanged += ZoomSlider_ValueChanged;

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(ZoomOutButton);
            content.Children.Add(ZoomPresetButton);
            content.Children.Add(zoomInButton);
            content.Children.Add(ZoomSlider);

            // ShadowBorder takes the pill style in InitializeComponent.
            ZoomPill = new ShadowBorder { Child = content, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12) };
        }

        /// <summary>
        /// The page pill is a bottom-centre host grid holding the page input, " / " and the total,
        /// with OcrOutlinePath laid over the pill. OcrMenu is the host's ContextMenu: two status
        /// lines, fast and accurate modes, pause, a separator, the layout download item and OCR
        /// settings.
        /// </summary>
        private void BuildPageNavPill()
        {
            PageNavPillHost = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12) };
            // A tunnelling handler on the host runs before the TextBox inside sees the right
            // click, so the host handles it first even over the input box.
            PageNavPillHost.PreviewMouseRightButtonUp += PageNavPillHost_PreviewMouseRightButtonUp;

            OcrMenu = new ContextMenu();
            OcrMenu.Opened += OcrMenu_Opened;
            // The two status items and the pause item get no header in this file.
            OcrFastStatusItem = new MenuItem();
            OcrMenu.Items.Add(OcrFastStatusItem);
            OcrAccurateStatusItem = new MenuItem();
            OcrMenu.Items.Add(OcrAccurateStatusItem);
            OcrFastMenuItem = new MenuItem { Header = Localization.Loc.T("快速模式") };
            OcrFastMenuItem.Click += OcrFastMode_Click;
            OcrMenu.Items.Add(OcrFastMenuItem);
            OcrAccurateMenuItem = new MenuItem { Header = Localization.Loc.T("高精度模式") };
            OcrAccurateMenuItem.Click += OcrAccurateMode_Click;
            OcrMenu.Items.Add(OcrAccurateMenuItem);
            OcrPauseMenuItem = new MenuItem();
            OcrPauseMenuItem.Click += OcrPause_Click;
            OcrMenu.Items.Add(OcrPauseMenuItem);
            OcrLayoutSeparator = new Separator();
            // OcrLayoutSeparator and OcrLayoutMenuItem have fields, so they can be hidden
            // together.
            OcrMenu.Items.Add(OcrLayoutSeparator);
            OcrLayoutMenuItem = new MenuItem { Header = Localization.Loc.T("下载版面识别组件") };
            OcrLayoutMenuItem.Click += OcrDownloadLayout_Click;
            OcrMenu.Items.Add(OcrLayoutMenuItem);
            var ocrSettingsItem = new MenuItem { Header = Localization.Loc.T("文字识别设置") };
            ocrSettingsItem.Click += OcrSettings_Click;
            OcrMenu.Items.Add(ocrSettingsItem);
            // Placed on the host, not on PageNavPill, so the menu covers the outline path too.
            PageNavPillHost.ContextMenu = OcrMenu;

            PageInputBox = new TextBox();
            PageInputBox.GotKeyboardFocus += PageInputBox_GotKeyboardFocus;
            PageInputBox.LostKeyboardFocus += PageInputBox_LostKeyboardFocus;
            // Pasting does not raise PreviewTextInput, so typed text goes through PreviewTextInput
            // and pasted text through the Pasting handler added below; keys like Enter go through
            // PreviewKeyDown.
            PageInputBox.PreviewTextInput += PageInputBox_PreviewTextInput;
            PageInputBox.PreviewKeyDown += PageInputBox_PreviewKeyDown;
            DataObject.AddPastingHandler(PageInputBox, PageInputBox_Pasting);

            PageSlashText = new TextBlock { Text = " / " };
            // Created empty.
            PageTotalText = new TextBlock();

            var pageContent = new StackPanel { Orientation = Orientation.Horizontal };
            pageContent.Children.Add(PageInputBox);
            pageContent.Children.Add(PageSlashText);
            pageContent.Children.Add(PageTotalText);
            // SizeChanged runs whenever the pill's size changes, for example when the page count
            // text gets longer.
            PageNavPill = new ShadowBorder { Child = pageContent };
            PageNavPill.SizeChanged += PageNavPill_SizeChanged;

            // Added after the pill in the same cell, so it draws over the pill; it has no geometry
            // in this file.
            OcrOutlinePath = new ShapePath();

            PageNavPillHost.Children.Add(PageNavPill);
            PageNavPillHost.Children.Add(OcrOutlinePath);
        }

        /// <summary>
        /// The pages' ItemsControl shows its items inside a ScrollViewer; ScrollViewer_Loaded takes
        /// it as MainScrollViewer and hooks scrolling, wheel zoom, resize and thumb drags.
        /// </summary>
        private ControlTemplate BuildPagesScrollTemplate()
        {
            // Every ItemsControl that uses this template gets its own ScrollViewer instance, and
            // the handlers below are attached to each instance.
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            // Both bars are Auto, so each shows only when the pages overflow that direction, for
            // example when the zoom makes a page wider than the viewport.
            scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            // PageStackPanel scrolls itself (IScrollInfo) and realizes only the rows near the
            // viewport; the ScrollViewer hands it the scrolling only with CanContentScroll on.
            scroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
            // The scroll area background follows the theme's ScrollViewerBackground by dynamic
            // reference.
            scroll.SetResourceReference(Control.BackgroundProperty, "ScrollViewerBackground");
            scroll.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(ScrollViewer_Loaded));
            // Touch pinch zoom: manipulation events are raised only where manipulation is enabled.
            scroll.SetValue(UIElement.IsManipulationEnabledProperty, true);
            scroll.AddHandler(UIElement.ManipulationDeltaEvent, new EventHandler<System.Windows.Input.ManipulationDeltaEventArgs>(ScrollViewer_ManipulationDelta));
            // The ItemsPresenter hosts the ItemsPanel (PageStackPanel) and is the ScrollViewer's
            // direct content, which is where ScrollContentPresenter looks for an IScrollInfo
            // panel.
            scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            // The vertical bar takes the 12 px the fit-width and fit-page arithmetic leaves for it.
            return new ControlTemplate(typeof(ItemsControl)) { VisualTree = scroll, Resources = { [SystemParameters.VerticalScrollBarWidthKey] = VerticalScrollBarThickness } };
        }

        /// <summary>
        /// One page (a PdfPageViewModel): the rendered image at the page's display size, and over
        /// it, at the base logical size scaled by the zoom (the ScaleTransform is the second child
        /// of each layer's TransformGroup), the ink canvas, the translation layer and the layout
        /// debug layer; the search highlights and the text selection layer at display size; the text highlights
        /// (under the ink), reading notes, text boxes, form fields and object edits attach themselves.
        /// </summary>
        private DataTemplate BuildPageTemplate()
        {
            // The page's Grid is sized to the display size PageWidth × PageHeight, and every layer
            // shares its single cell, so later children draw over earlier ones.
            var page = new FrameworkElementFactory(typeof(Grid));
            page.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(PdfPageViewModel.PageWidth)));
            page.SetBinding(FrameworkElement.HeightProperty, new Binding(nameof(PdfPageViewModel.PageHeight)));
            page.SetResourceReference(Panel.BackgroundProperty, "PdfBackground");

            // Stretch.Fill sizes the image to the Grid whatever the bitmap's pixel size, so the
            // display size, not the bitmap, sets the shape.
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding(nameof(PdfPageViewModel.PageImage)));
            image.SetValue(Image.StretchProperty, Stretch.Fill);
            // Dark-page inversion by shader (null without one; the CPU path inverts the bitmap).
            image.SetBinding(UIElement.EffectProperty, new Binding(nameof(PdfPageViewModel.PageEffect)));
            // PdfImage_Loaded brings the page up to the current theme (it reads the parent Grid's page).
            image.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(PdfImage_Loaded));
            // The image is the first child, so every layer after it draws above it.
            page.AppendChild(image);
            // A page with unsaved object edits shows the engine's edited render over the page image.
            page.AppendChild(new FrameworkElementFactory(typeof(PdfAnnotator.ObjectEdit.ObjectPreviewImage)));
            // Text highlights lie under the ink; like the note, text-box, form and object layers
            // below, the layer takes its page from the DataContext and fills the page at display size.
            page.AppendChild(new FrameworkElementFactory(typeof(PdfAnnotator.Annotations.HighlightLayer)));

            // Appends a layer at base logical size with Left/Top alignment, and on load gives it
            // its own rotate-then-scale transform group. Layers stack in the order they are
            // created below: translation, ink, then after the display layers, the debug layer. The
            // name is optional, and null leaves the layer unnamed, as for the ink canvas.
            FrameworkElementFactory Layer(Type type, string? name)
            {
                // The two-argument factory constructor takes the type and the template part name.
                var layer = new FrameworkElementFactory(type, name);
                // The factory's name is the template's part name; Name is what the code's lookups compare (as x:Name sets it).
                if (name != null) layer.SetValue(FrameworkElement.NameProperty, name);
                // Base size times the zoom in the ScaleTransform gives the laid-out size: at zoom
                // 1.5, a layer 600 wide at base lays out 900 wide.
                layer.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(PdfPageViewModel.BaseLogicalWidth)));
                layer.SetBinding(FrameworkElement.HeightProperty, new Binding(nameof(PdfPageViewModel.BaseLogicalHeight)));
                // Left and Top pin the layer's origin to the page's top-left corner; with an
                // explicit size and Stretch alignment, the Grid would centre it instead.
                layer.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                layer.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
                // Each layer gets its own transforms (a template would share one frozen instance);
                // this handler is added first, so it runs before the layer's own Loaded handler.
                layer.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
                {
                    // The group is created only when the transform is not already a
                    // TransformGroup, so a layer loaded again keeps its group and the zoom it has.
                    // A new group takes _currentZoom as it is at load time. The rotation binding's
                    // pattern needs the RotateTransform first, and IsDataBound stops a reload from
                    // binding the angle twice.
                    if (sender is FrameworkElement element && element.LayoutTransform is not TransformGroup)
                        element.LayoutTransform = new TransformGroup { Children = { new RotateTransform(), new ScaleTransform(_currentZoom, _currentZoom) } };
                    // The layers draw in unrotated page coordinates, so they turn with the page's display rotation (as TextBoxLayer turns its surface).
                    if (sender is FrameworkElement turned && turned.LayoutTransform is TransformGroup { Children: [RotateTransform turn, ..] } && !BindingOperations.IsDataBound(turn, RotateTransform.AngleProperty))
                        BindingOperations.SetBinding(turn, RotateTransform.AngleProperty, new Binding("DataContext." + nameof(PdfPageViewModel.Rotation)) { Source = turned });
                }));
                // Appended on each call, which is why the order of the calls below is the stacking
                // order.
                page.AppendChild(layer);
                return layer;
            }

            // The translation covers the page's own text, under the ink and the selection; it only shows, so input passes on.
            var translation = Layer(typeof(Canvas), "TranslationLayer");
            // Not hit-testable, so clicks and ink input over the translation go to the layers
            // above.
            translation.SetValue(UIElement.IsHitTestVisibleProperty, false);
            // Added after the Layer's own handler, so TranslationCanvas_Loaded sees the transform
            // group already in place.
            translation.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(TranslationCanvas_Loaded));

            // Unnamed, unlike the other layers.
            var ink = Layer(typeof(InkCanvas), null);
            ink.SetBinding(InkCanvas.StrokesProperty, new Binding(nameof(PdfPageViewModel.Strokes)));
            // Transparent, not null, so the page shows through while the whole canvas still
            // receives pointer input; a null background would let input through the empty areas.
            ink.SetValue(InkCanvas.BackgroundProperty, Brushes.Transparent);
            // Also runs after Layer's transform handler, because Layer added that handler first.
            ink.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(InkCanvas_Loaded));

            // Search highlights and the text selection layer work in display coordinates
            // (PageGeometry: PageWidth x PageHeight, redrawn when the page size changes), so they
            // fill the page as it is shown, with no transform.
            FrameworkElementFactory DisplayLayer(string name)
            {
                // No size is set; a Canvas in the page Grid's cell stretches to PageWidth ×
                // PageHeight.
                var layer = new FrameworkElementFactory(typeof(Canvas), name);
                layer.SetValue(FrameworkElement.NameProperty, name);
                page.AppendChild(layer);
                return layer;
            }

            // Not hit-testable, so the highlights never take input from the layers above or below.
            var search = DisplayLayer("SearchHighlightLayer");
            search.SetValue(UIElement.IsHitTestVisibleProperty, false);
            search.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(SearchHighlightLayer_Loaded));
            // Loaded and Unloaded pair, so work started while the layer is shown can be undone
            // when a recycled container drops it.
            search.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(SearchHighlightLayer_Unloaded));
            // A recycled page container can be bound to another page without a reload; DataContextChanged
            // is a plain CLR event, so it is joined once the layer exists (-= first, as Loaded repeats).
            search.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                // The sender is the layer instance this template made for one page, so each
                // instance joins its own DataContextChanged once.
                var layer = (FrameworkElement)sender;
                layer.DataContextChanged -= SearchHighlightLayer_DataContextChanged;
                layer.DataContextChanged += SearchHighlightLayer_DataContextChanged;
            }));

            var selection = DisplayLayer("TextSelectionLayer");
            // A transparent background makes the whole canvas hit-testable, so selection drags
            // start anywhere on the page, not only on drawn children.
            selection.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            selection.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(TextSelectionCanvas_Loaded));

            // Made through Layer, unlike the search and selection canvases, so it draws in logical
            // coordinates under the zoom and rotation; it is not hit-testable.
            var debug = Layer(typeof(Canvas), "LayoutDebugLayer");
            debug.SetValue(UIElement.IsHitTestVisibleProperty, false);

            // These four layers are appended last, so they stack above the selection layer in this
            // order: notes, text boxes, form fields, object edits.
            page.AppendChild(new FrameworkElementFactory(typeof(PdfAnnotator.Notes.NoteMarksLayer)));
            page.AppendChild(new FrameworkElementFactory(typeof(PdfAnnotator.Annotations.TextBoxLayer)));
            page.AppendChild(new FrameworkElementFactory(typeof(PdfAnnotator.Forms.FormFieldLayer)));
            page.AppendChild(new FrameworkElementFactory(typeof(PdfAnnotator.ObjectEdit.ObjectEditLayer)));

            // The page sits centred in the scroll area with a hairline edge.
            var frame = new FrameworkElementFactory(typeof(Border));
            frame.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            // PageStackPanel gives each page its height plus the gap below it; the page keeps to the top.
            frame.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            // The 1 px edge adds 2 px to the frame's width and height beyond the page size, for
            // example a 900 × 1200 page gives a 902 × 1202 frame.
            frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            frame.SetResourceReference(Border.BorderBrushProperty, "ReaderPageEdgeBrush");
            frame.AppendChild(page);
            // The template is typed to PdfPageViewModel, and as the ItemsControl's ItemTemplate it
            // is used for every item.
            return new DataTemplate(typeof(PdfPageViewModel)) { VisualTree = frame };
        }

        /// <summary>An icon button: the theme geometry goes into Tag, where UpdateSidebarButtons,
        /// UpdateToolbarThemeIcon and ApplyShapeKindIcon swap it and UpdateGripTool reads it; the
        /// content is an IconPath path drawing whatever Tag holds, and ScreenTip gives the name.
        /// With no key the running code sets Tag and the tip itself.</summary>
        private static void Glyph(ButtonBase button, string? iconKey = null, string? title = null)
        {
            // Tag holds a dynamic reference, so a theme swap replaces the geometry; without a key
            // Tag is left as it was.
            if (iconKey != null) button.SetResourceReference(FrameworkElement.TagProperty, iconKey);
            var icon = new ShapePath();
            icon.SetResourceReference(FrameworkElement.StyleProperty, "IconPath");
            // Bound with the button as Source, so the drawn icon follows every later change to
            // Tag.
            icon.SetBinding(ShapePath.DataProperty, new Binding(nameof(FrameworkElement.Tag)) { Source = button });
            // Replaces any earlier content; the shape kind buttons, for example, are created with
            // no content and get only the icon.
            button.Content = icon;
            // Only when a title is given; the theme button calls skip it.
            if (title != null) ScreenTip.SetTitle(button, title);
        }

        /// <summary>A home-view book: a flat button with its cover, title and progress line;
        /// HomeBook_Click opens it.</summary>
        private DataTemplate BuildHomeBookTemplate()
        {
            // A fixed height of 160 with Image's default Uniform stretch, so each cover's width
            // follows its aspect ratio.
            var cover = new FrameworkElementFactory(typeof(Image));
            cover.SetBinding(Image.SourceProperty, new Binding(nameof(HomeBook.Cover)));
            cover.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(HomeBook.CoverVisibility)));
            cover.SetValue(FrameworkElement.HeightProperty, 160.0);
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new Binding(nameof(HomeBook.Title)));
            // The ellipsis appears only when the title's width is constrained; nothing in this
            // template limits it.
            title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            var progress = new FrameworkElementFactory(typeof(TextBlock));
            progress.SetBinding(TextBlock.TextProperty, new Binding(nameof(HomeBook.ProgressText)));
            var content = new FrameworkElementFactory(typeof(StackPanel));
            content.AppendChild(cover);
            content.AppendChild(title);
            content.AppendChild(progress);
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetResourceReference(FrameworkElement.StyleProperty, "SidebarNavRow");
            // One shared handler for all books; it gets the clicked button as sender, whose
            // DataContext is that book's item.
            button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(HomeBook_Click));
            button.AppendChild(content);
            // No DataType, since it is used only as HomeBooks' ItemTemplate.
            return new DataTemplate { VisualTree = button };
        }
    }
}
