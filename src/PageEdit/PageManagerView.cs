/*
 * Keeps an editable draft of one document's pages as a grid of PageSlot objects, plus a recycle
 * drawer, and never touches the PDF itself. Every edit first pushes a Snapshot of grid order,
 * recycle membership and extra rotations onto the undo stack, then changes Slots and calls
 * AfterChange, which renumbers positions, refreshes buttons, the summary line and the toolbar fit,
 * and schedules thumbnails. Open must run first: it sets the database, the initial order that
 * HasChanges and the summary compare against, and the visibility that gates thumbnail work.
 * Applying, exiting and extracting are only raised as events for the outer code, and CloseAsync
 * clears the draft. File reading, page fitting and scan planning run on worker threads behind a
 * busy overlay, and _busy makes the other edits refuse to run meanwhile.
 */
using PdfAnnotator.Localization;
using PdfAnnotator.ScreenshotLine;
using PdfAnnotator.Scan;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PdfAnnotator.PageEdit
{
    /// <summary>
    /// 阅读区内的"页面管理"：用页面网格编辑当前文档的页面。
    ///
    /// 所有破坏性操作（删除 / 旋转 / 排序）都只在这张网格里编辑一份草稿
    /// （<see cref="Slots"/>）。不动 PDF、不落库；应用由外层通过 <see cref="ApplyRequested"/> 完成。
    ///
    /// 删除的页不会被真正删掉：应用时它们连带自己的标记一起进回收区，
    /// 回收区里可以恢复或彻底删除。
    /// </summary>
    public partial class PageManagerView : UserControl
    {
        /// <summary>PagesList 模板里的滚动容器。</summary>
        private readonly ScrollViewer GridScroll;

        /// <summary>
        /// Set only by Open. InsertFilesAsync and PurgeRecycle return without doing anything while
        /// it is null, so nothing is inserted or purged before the first Open.
        /// </summary>
        private AnnotationDatabase _db;

        /// <summary>撤销 / 重做的历史（整份草稿，含回收区）。</summary>
        private readonly Stack<Snapshot> _undo = new Stack<Snapshot>();
        /// <summary>
        /// Undo fills this stack and Redo drains it. AfterChange empties it whenever a new undoable
        /// edit is made, so a fresh edit drops the redo branch. PurgeFromHistory rewrites both
        /// stacks in place.
        /// </summary>
        private readonly Stack<Snapshot> _redo = new Stack<Snapshot>();

        /// <summary>
        /// Receives the wanted list from RequestThumbnails and the preview requests. Its DarkMode
        /// is copied from the theme on Open and again on every theme change while the view is open.
        /// </summary>
        private readonly ThumbnailRenderer _renderer;
        /// <summary>
        /// One-shot debounce at Background priority. ScheduleThumbnails restarts it, so a burst of
        /// scroll and size events ends in one RequestThumbnails call, made 80 ms after the last
        /// event.
        /// </summary>
        private readonly DispatcherTimer _thumbTimer;

        /// <summary>宽度不够时收进"更多"菜单的按钮组。</summary>
        private readonly List<Button[]> _overflowed = new List<Button[]>();

        /// <summary>宽度不够时按这个顺序把按钮组收进"更多"菜单。</summary>
        private List<Button[]> _overflowOrder;
        /// <summary>
        /// Built lazily on first use because the buttons come from the XAML. Groups are hidden
        /// front to back, so the recycle button goes first and undo goes last. The extract button
        /// and its drop-down arrow form one group, so they always hide together.
        /// </summary>
        private List<Button[]> OverflowOrder() => _overflowOrder ??= new()
        {
            new[] { RecycleButton },
            new[] { ExtractButton, ExtractMenuButton },
            new[] { InsertButton }, new[] { DeleteButton }, new[] { RotateRightButton }, new[] { RotateLeftButton },
            new[] { FitA4Button }, new[] { ScanAdjustButton }, new[] { RedoButton }, new[] { UndoButton },
        };

        /// <summary>网格内拖动页面时用的数据格式。</summary>
        private const string DragFormat = "OrchidNote.PageManager.Slots";

        /// <summary>
        /// _anchor is the fixed end of a Shift range and the start of Ctrl toggles. _cursor is the
        /// moving end that arrow keys step from and that Space previews. Both can point at a slot
        /// that has since left Slots, and the readers look it up with IndexOf or Contains.
        /// </summary>
        private PageSlot _anchor, _cursor;
        /// <summary>
        /// Press state for click-versus-drag. The slot is set on a left press over a page and
        /// cleared when a drag starts, when the button is released, or when the preview opens.
        /// </summary>
        private PageSlot _pressedSlot;
        /// <summary>
        /// Recorded in this control's coordinates, the same space PagesList_PreviewMouseMove
        /// measures in, so the system drag thresholds can be compared directly.
        /// </summary>
        private Point _pressPoint;
        /// <summary>
        /// True only when the press landed on a page that was already selected without modifiers.
        /// It then waits for mouse-up to collapse the selection to that page, and a drag clears it
        /// first.
        /// </summary>
        private bool _pendingSingleSelect;
        /// <summary>
        /// Written only by SetBusy. While true, edits, key handling, drag and drop, and the toolbar
        /// actions return early.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Cached by GetPanel after the first visual-tree search that finds it.
        /// </summary>
        private PageGridPanel _panel;

        #region 格子尺寸

        /// <summary>
        /// Thumbnail width in device-independent units. Ctrl+wheel changes it in steps of 20, held
        /// between MinThumbWidth and MaxThumbWidth. UpdateCellSize turns it into the cell size, and
        /// RequestThumbnails turns it into the render pixel width.
        /// </summary>
        private double _thumbWidth = 150;

        /// <summary>格子外壳与页面之间的横向余量。</summary>
        private const double CardChromeWidth = 32;

        /// <summary>格子外壳的竖向余量（含页码与来源标签）。</summary>
        private const double CardChromeHeight = 72;

        private const double MinThumbWidth = 90;
        private const double MaxThumbWidth = 320;

        /// <summary>
        /// The defaults are overwritten at once: the constructor calls UpdateCellSize, which sets
        /// 150 + 32 = 182 for the width.
        /// </summary>
        public static readonly DependencyProperty CellWidthProperty = DependencyProperty.Register(
            nameof(CellWidth), typeof(double), typeof(PageManagerView), new PropertyMetadata(182d));

        /// <summary>
        /// Also replaced in the constructor, by round(150 × 1.414 + 72) = round(284.1) = 284.
        /// </summary>
        public static readonly DependencyProperty CellHeightProperty = DependencyProperty.Register(
            nameof(CellHeight), typeof(double), typeof(PageManagerView), new PropertyMetadata(288d));

        /// <summary>网格里一个格子的宽度。</summary>
        public double CellWidth
        {
            get => (double)GetValue(CellWidthProperty);
            set => SetValue(CellWidthProperty, value);
        }

        /// <summary>网格里一个格子的高度。</summary>
        public double CellHeight
        {
            get => (double)GetValue(CellHeightProperty);
            set => SetValue(CellHeightProperty, value);
        }

        #endregion

        /// <summary>当前草稿：网格里的页面顺序。</summary>
        public ObservableCollection<PageSlot> Slots { get; } = new ObservableCollection<PageSlot>();

        /// <summary>回收区里的条目（跟随撤销/重做整体替换）。</summary>
        public ObservableCollection<PageSlot> RecycleSlots { get; } = new ObservableCollection<PageSlot>();

        /// <summary>打开时的起始顺序：应用时据此算出哪些原页被删了。</summary>
        private List<PageSlot> _initialOrder = new List<PageSlot>();

        /// <summary>这次会话里从回收区恢复到网格的条目。</summary>
        public IReadOnlyCollection<long> ConsumedRecycleIds => Slots
            .Where(s => s.RecycleId > 0).Select(s => s.RecycleId).Distinct().ToList();

        public PageManagerView()
        {
            // Must run before anything below, because the named elements (ToolStrip, PagesList,
            // the buttons) exist only after it.
            InitializeComponent();

            // Each width change recomputes from the fully expanded toolbar, so widening the window
            // brings hidden buttons back.
            ToolStrip.SizeChanged += (_, _) => FitToolStrip();

            // The grid binds straight to the draft collection, so every Insert, Move and RemoveAt
            // on Slots shows up without a refresh.
            PagesList.ItemsSource = Slots;
            RecycleList.ItemsSource = RecycleSlots;

            _renderer = new ThumbnailRenderer(Dispatcher);

            _thumbTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(80),
            };
            // Stopping inside Tick makes the timer fire once per schedule instead of every 80 ms.
            _thumbTimer.Tick += (_, _) => { _thumbTimer.Stop(); RequestThumbnails(); };

            // PagesList 的滚动容器在模板里，得拿到实际模板里的 ScrollViewer 自己挂。
            PagesList.ApplyTemplate();
            // The cast would throw if the template had no element named GridScroll. ApplyTemplate
            // just above makes sure the template has been applied, so FindName can see the part
            // this early.
            GridScroll = (ScrollViewer)PagesList.Template.FindName("GridScroll", PagesList);
            // Scrolling and resizing both change which cells are visible, so each one reschedules
            // thumbnail loading.
            GridScroll.ScrollChanged += (_, _) => ScheduleThumbnails();
            GridScroll.SizeChanged += (_, _) => ScheduleThumbnails();

            // 网格内排序和文件拖入都挂在 PagesList 上。
            PagesList.DragEnter += GridScroll_DragOver;
            // DragEnter and DragOver share one handler, so the caret and the drop effect are right
            // from the first frame of a drag.
            PagesList.DragOver += GridScroll_DragOver;
            PagesList.DragLeave += (_, _) => DropCaret.Visibility = Visibility.Collapsed;
            PagesList.Drop += GridScroll_Drop;

            // 网格以外的区域不接受拖放。
            DragOver += (_, e) =>
            {
                // Drag events that PagesList's handler already marked handled bubble up here too.
                // The Handled check keeps their Move or Copy effect and refuses only drags over
                // the rest of the view.
                if (!e.Handled) { e.Effects = DragDropEffects.None; e.Handled = true; }
            };
            Drop += (_, e) => e.Handled = true;
            KeyDown += View_KeyDown;

            // Gives CellWidth and CellHeight their real values from the starting thumbnail width
            // before the first layout.
            UpdateCellSize();

            // 主题切换后缓存的缩略图要清掉重画。只在打开期间处理；关着的时候
            // 下次 Open 会按最新主题重画。
            ThemeManager.Instance.PropertyChanged += (_, e) =>
            {
                // Reacts only to the dark-theme property and only while open. A closed view picks
                // up the theme when Open copies it into the renderer.
                if (e.PropertyName != nameof(ThemeManager.IsDarkTheme) || !IsOpen) return;
                _renderer.DarkMode = ThemeManager.Instance.IsDarkTheme;
                _renderer.Invalidate();
                // Thumbnails in both the grid and the recycle drawer are dropped. A zero
                // ThumbnailPixelWidth marks them as missing, and the scheduled pass requests them
                // again in the new theme.
                foreach (var slot in Slots.Concat(RecycleSlots))
                {
                    slot.Thumbnail = null;
                    slot.ThumbnailPixelWidth = 0;
                }
                ScheduleThumbnails();
                // An open preview is redrawn through ShowPreviewPage, which also resets its pixel
                // width so a full-size bitmap is fetched again.
                if (IsPreviewOpen && _previewSlot is { } slot2) ShowPreviewPage(slot2);
            };
        }

        /// <summary>
        /// Tied to Visibility, so once CloseAsync collapses the view, ScheduleThumbnails and
        /// RequestThumbnails stop doing anything.
        /// </summary>
        public bool IsOpen => Visibility == Visibility.Visible;
        public bool IsBusy => _busy;

        /// <summary>
        /// Compares by reference with the order captured in Open, so undoing a delete back to the
        /// same objects reports no change. Replaced pages are new objects and count as changes. A
        /// page rotated right and then left has ExtraRotation 0 again and does not count.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                if (Slots.Count != _initialOrder.Count) return true;
                for (var i = 0; i < Slots.Count; i++)
                    if (!ReferenceEquals(Slots[i], _initialOrder[i]) || Slots[i].ExtraRotation != 0) return true;
                return false;
            }
        }

        #region 工具栏收放

        /// <summary>宽度不够时先收起文字标签，再按 <see cref="OverflowOrder"/> 把按钮收进"更多"菜单。</summary>
        private void FitToolStrip()
        {
            // A toolbar that has no width yet (not laid out or collapsed) is left alone, because
            // every comparison against zero would hide everything.
            var available = ToolStrip.ActualWidth;
            if (available <= 0) return;

            // Starts every pass from the fully expanded state: hidden groups come back, the More
            // button goes away and the labels are shown, and only then is the width measured.
            foreach (var button in _overflowed.SelectMany(g => g)) button.Visibility = Visibility.Visible;
            _overflowed.Clear();
            ToolMoreButton.Visibility = Visibility.Collapsed;
            SetToolLabels(true);
            UpdateToolSeparators();
            // The first fallback keeps every button but hides the text labels. Groups move into
            // the More menu only if the icons alone still do not fit.
            if (ToolItemsWidth() <= available) return;

            SetToolLabels(false);
            if (ToolItemsWidth() <= available) return;

            ToolMoreButton.Visibility = Visibility.Visible;
            // Hides one group at a time in OverflowOrder, checking the width after each. If every
            // group is hidden and it still does not fit, the loop ends with all of them in the
            // menu.
            foreach (var group in OverflowOrder())
            {
                foreach (var button in group) button.Visibility = Visibility.Collapsed;
                _overflowed.Add(group);
                UpdateToolSeparators();
                if (ToolItemsWidth() <= available) return;
            }
        }

        /// <summary>
        /// Width of the toolbar's item panel measured after the latest visibility changes, compared
        /// against the strip's actual width.
        /// </summary>
        private double ToolItemsWidth() => LayoutMeasure.Fresh(ToolItems).Width;

        /// <summary>
        /// Only buttons whose content is a StackPanel have their TextBlocks toggled. Buttons with
        /// other content keep their appearance.
        /// </summary>
        private void SetToolLabels(bool show)
        {
            foreach (var label in ToolItems.Children.OfType<Button>().Select(b => b.Content)
                         .OfType<StackPanel>().SelectMany(sp => sp.Children.OfType<TextBlock>()))
                label.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>分隔线只留在两侧都有可见按钮的位置。</summary>
        private void UpdateToolSeparators()
        {
            // Walks the toolbar items, skipping the More button. visibleBefore records whether a
            // visible button has appeared since the last separator that was shown. A separator is
            // shown only if a visible button also follows before the next separator. For example,
            // with A, separator, hidden B, separator, C: the first separator hides because only
            // hidden B follows it, the second one shows, and the result reads A | C.
            var items = ToolItems.Children.OfType<FrameworkElement>()
                .Where(c => !ReferenceEquals(c, ToolMoreButton)).ToList();
            var visibleBefore = false;
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item is not System.Windows.Shapes.Rectangle)
                {
                    if (item.Visibility == Visibility.Visible) visibleBefore = true;
                    continue;
                }
                // A separator in first place is left in whatever state it already has.
                if (i == 0) continue;

                var visibleAfter = false;
                for (var j = i + 1; j < items.Count && items[j] is not System.Windows.Shapes.Rectangle; j++)
                {
                    if (items[j].Visibility == Visibility.Visible) { visibleAfter = true; break; }
                }
                var show = visibleBefore && visibleAfter;
                item.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                // Once a separator is shown, the next one needs a new visible button before it, so
                // two separators never appear back to back.
                if (show) visibleBefore = false;
            }
        }

        /// <summary>
        /// The menu is rebuilt on each click from _overflowed, in reverse, so the group hidden last
        /// is listed first. Each ordinary button becomes an item that raises that hidden button's
        /// Click event, which runs the same handler as a normal click, and the item copies the
        /// button's IsEnabled.
        /// </summary>
        private void ToolMore_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = ToolMoreButton, Placement = PlacementMode.Bottom };
            foreach (var group in Enumerable.Reverse(_overflowed))
            {
                // The extract group becomes the three extract items rather than a single proxy.
                // Their enabled state is worked out here from busy and selection, because the
                // hidden buttons' state covers only the one action.
                if (ReferenceEquals(group[0], ExtractButton))
                {
                    var enabled = !_busy && Selected().Count > 0;
                    foreach (var extractItem in ExtractMenuItems())
                    {
                        extractItem.IsEnabled = enabled;
                        menu.Items.Add(extractItem);
                    }
                    continue;
                }

                var button = group[0];
                var (header, icon, gesture) = OverflowItemInfo(button);
                var item = MenuItemFor(header, icon, gesture,
                    () => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button)));
                item.IsEnabled = button.IsEnabled;
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Maps a button to its menu header, icon resource key and shortcut text. Every group
        /// leader in OverflowOrder has its own line except ScanAdjustButton, which gets the final
        /// fallback. The extract group never reaches this method.
        /// </summary>
        private (string Header, string Icon, string Gesture) OverflowItemInfo(Button button)
        {
            if (button == UndoButton) return (Loc.T("撤销"), "UndoIcon", "Ctrl+Z");
            if (button == RedoButton) return (Loc.T("重做"), "RedoIcon", "Ctrl+Y");
            if (button == RecycleButton) return (RecycleButtonText.Text, "ArchiveRestoreIcon", null);
            if (button == InsertButton) return (Loc.T("插入"), "FilePlusIcon", null);
            if (button == DeleteButton) return (Loc.T("删除"), "TrashIcon", "Delete");
            if (button == RotateRightButton) return (Loc.T("右转 90°"), "RotateCwIcon", "Ctrl+R");
            if (button == RotateLeftButton) return (Loc.T("左转 90°"), "RotateCcwIcon", "Ctrl+Shift+R");
            if (button == FitA4Button) return (Loc.T("适应 A4"), "ScalingIcon", null);
            return (Loc.T("图片处理"), "WandIcon", null);
        }

        #endregion

        #region 预览状态

        /// <summary>
        /// Window in milliseconds after ClosePreview during which a double-click on a page does not
        /// open the preview again.
        /// </summary>
        private const long DoubleClickGuardMs = 500;

        private PageSlot _previewSlot;
        /// <summary>
        /// Pixel width of the sharp bitmap now shown in the preview. 0 means only the grid
        /// thumbnail is showing, which makes RequestPreviewBitmap ask for a render.
        /// </summary>
        private int _previewPixelWidth;
        /// <summary>
        /// Environment.TickCount64 value stamped by ClosePreview. The double-click guard compares
        /// against it.
        /// </summary>
        private long _previewClosedAt;

        #endregion

        #region 打开 / 关闭

        public void Open(List<PageSlot> slots, IEnumerable<PageRecycleItem> recycle, int focusIndex, AnnotationDatabase db)
        {
            // Keep this before any insert or purge. Both of them bail out while _db is null.
            _db = db;
            _renderer.DarkMode = ThemeManager.Instance.IsDarkTheme;
            // Clears the temp folder where rendered scan sources are written, so files from a
            // previous session are gone before this one creates new ones.
            ImagePageBuilder.ClearTempDir();
            _undo.Clear(); _redo.Clear();

            Slots.Clear();
            foreach (var slot in slots) Slots.Add(slot);
            // A separate list holding the same PageSlot objects, so later moves in Slots leave it
            // alone and HasChanges can compare references.
            _initialOrder = slots.ToList();
            _anchor = _cursor = null;

            RecycleSlots.Clear();
            foreach (var item in recycle)
                if (File.Exists(item.PagePdfPath)) RecycleSlots.Add(FromRecycleItem(item));
            RecycleDrawer.Visibility = Visibility.Collapsed;

            SetBusy(null);
            Visibility = Visibility.Visible;
            // Runs after Visibility is set, because ScheduleThumbnails does nothing while IsOpen
            // is false. pushedUndo false keeps it from touching the redo stack, which is empty
            // anyway.
            AfterChange(pushedUndo: false);

            // An out-of-range focusIndex, such as -1, leaves nothing selected. The scroll is
            // posted at Loaded priority so the panel has laid out the new items before it scrolls.
            if (focusIndex >= 0 && focusIndex < Slots.Count)
            {
                SelectOnly(Slots[focusIndex]);
                Dispatcher.BeginInvoke(new Action(() => ScrollSlotIntoView(Slots[focusIndex], center: true)), DispatcherPriority.Loaded);
            }

            // 焦点不在这个控件内时 KeyDown 收不到（Ctrl+Z、Ctrl+A 这些），
            // 进来就要把键盘焦点要过来。
            Focus();
            Keyboard.Focus(this);

            // 打开时轻微缩放回到 1.00 并淡入。
            var easing = DesignTokens.EaseOut;
            var duration = DesignTokens.MotionBase;
            // The scale pivots at the horizontal centre and one third of the way down. It animates
            // from 1.06 to 1 while opacity fades from 0 to 1 over the same duration.
            EnterScale.CenterX = ActualWidth / 2;
            EnterScale.CenterY = ActualHeight / 3;
            EnterScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(1.06, 1, duration) { EasingFunction = easing });
            EnterScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(1.06, 1, duration) { EasingFunction = easing });
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration));
        }

        /// <summary>把外部传来的文件插到最后；正忙时返回 false。</summary>
        public async Task<bool> AppendFilesAsync(IReadOnlyList<string> paths)
        {
            // true only means the call was not refused for being busy. If no path is insertable,
            // or no database is set, nothing is inserted and the result is still true.
            if (_busy) return false;
            await InsertFilesAsync(paths, Slots.Count);
            return true;
        }

        /// <summary>释放渲染器占着的文件句柄。</summary>
        public async Task ReleaseFilesAsync()
        {
            await _renderer.ReleaseAsync();
        }

        /// <summary>关闭面板并清空草稿。</summary>
        public async Task CloseAsync()
        {
            // Collapsing first makes IsOpen false, so no thumbnail pass can start while the rest
            // of the teardown runs.
            Visibility = Visibility.Collapsed;
            // reselect false because the grid is about to be cleared and there is nothing to
            // reselect or scroll to.
            ClosePreview(reselect: false);
            _thumbTimer.Stop();
            // Awaited before the temp folder is cleared, so the renderer has let go of the files
            // first.
            await _renderer.ReleaseAsync();
            Slots.Clear();
            RecycleSlots.Clear();
            ImagePageBuilder.ClearTempDir();
            _initialOrder.Clear();
            _undo.Clear(); _redo.Clear();
            _anchor = _cursor = null;
            _pressedSlot = null;
            SetBusy(null);
        }

        public void SetBusy(string text)
        {
            // A null text clears busy. Any other text, including an empty one, sets it. BusyText
            // is left as it was when clearing.
            _busy = text != null;
            BusyOverlay.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
            if (text != null) BusyText.Text = text;
        }

        /// <summary>把一个回收区条目变成网格里的一页。</summary>
        private static PageSlot FromRecycleItem(PageRecycleItem item) => new PageSlot
        {
            SourcePath = item.PagePdfPath,
            SourceKey = null,
            SourceIndex = 0,
            OriginalIndex = -1,
            RecycleId = item.Id,
            RestoreIndex = item.OriginalPageIndex,
            BaseWidth = item.BaseWidth,
            BaseHeight = item.BaseHeight,
            StrokeData = item.StrokeData,
            DisplayStrokes = DeserializeStrokes(item.StrokeData),
            SourceLabel = PdfAnnotator.Localization.Loc.F("回收区 · 原第 {0} 页", item.OriginalPageIndex + 1),
            Note = PdfAnnotator.Localization.Loc.F("删除于 {0:yyyy-MM-dd HH:mm}", item.DeletedAt),
        };

        /// <summary>
        /// Never returns null: null, empty or unreadable ink data all give an empty collection, so
        /// callers can bind the result directly.
        /// </summary>
        internal static StrokeCollection DeserializeStrokes(byte[] data)
        {
            if (data == null || data.Length == 0) return new StrokeCollection();
            try
            {
                using var ms = new MemoryStream(data);
                return new StrokeCollection(ms);
            }
            catch
            {
                return new StrokeCollection();
            }
        }

        #endregion

        #region 状态刷新

        private void AfterChange(bool pushedUndo = true)
        {
            // Only an edit that pushed a snapshot empties redo. Undo, Redo, Open and purges pass
            // false so their redo history survives.
            if (pushedUndo) _redo.Clear();

            // Positions are 1-based and follow the current draft order. PlanScan uses them in its
            // page labels.
            for (var i = 0; i < Slots.Count; i++) Slots[i].Position = i + 1;

            UndoButton.IsEnabled = _undo.Count > 0;
            RedoButton.IsEnabled = _redo.Count > 0;
            // Apply needs both a change and at least one remaining page, so a draft with every
            // page deleted cannot be applied.
            ApplyButton.IsEnabled = HasChanges && Slots.Count > 0;
            EmptyHint.Visibility = Slots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RecycleButtonText.Text = RecycleSlots.Count > 0
                ? Loc.F("回收区（{0}）", RecycleSlots.Count)
                : Loc.T("回收区");
            // Runs after the recycle text is updated, because the count in that label changes the
            // button's width.
            FitToolStrip();
            RecycleEmptyHint.Visibility = RecycleSlots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClearRecycleButton.IsEnabled = RecycleSlots.Count > 0;

            UpdateSelectionUi();
            ScheduleThumbnails();
        }

        private void UpdateSelectionUi()
        {
            // Counts only slots in the grid. Recycle entries have no selection here.
            var n = Slots.Count(s => s.IsSelected);
            var has = n > 0;
            RotateLeftButton.IsEnabled = has;
            RotateRightButton.IsEnabled = has;
            DeleteButton.IsEnabled = has;
            ExtractButton.IsEnabled = has;
            ExtractMenuButton.IsEnabled = has;
            ScanAdjustButton.IsEnabled = has;
            FitA4Button.IsEnabled = has;
            SelectAllCheck.IsEnabled = Slots.Count > 0;
            // 三态：未选 / 全选 / 部分选中。
            SelectAllCheck.IsChecked = n == 0 ? false : (n == Slots.Count ? true : null);

            var parts = new List<string> { Loc.F("共 {0} 页", Slots.Count) };
            if (n > 0) parts.Add(Loc.F("已选 {0} 页", n));

            var kept = new HashSet<PageSlot>(Slots);
            // Deleted pages are the pages from Open that are no longer in the grid by reference.
            // Pages inserted this session and then deleted never appear here.
            var removed = _initialOrder.Where(s => !kept.Contains(s)).ToList();
            if (removed.Count > 0)
            {
                var marked = removed.Count(s => s.HasStrokes);
                parts.Add(marked > 0
                    ? Loc.F("删除 {0} 页（{1} 页带标记，应用后进回收区）", removed.Count, marked)
                    : Loc.F("删除 {0} 页", removed.Count));
            }

            var inserted = Slots.Count(s => s.IsForeign);
            if (inserted > 0) parts.Add(Loc.F("插入 {0} 页", inserted));
            // The generic notice appears only when neither a delete nor an insert explains
            // HasChanges, which leaves reorders, extra rotations and replacements. For example, 10
            // pages with 2 deleted (one of them marked) and 3 selected reads as "共 8 页 · 已选 3 页 ·
            // 删除 2 页（1 页带标记，应用后进回收区）".
            if (removed.Count == 0 && inserted == 0 && HasChanges) parts.Add(Loc.T("有未应用的修改"));

            SummaryText.Text = string.Join(" · ", parts);
        }

        /// <summary>
        /// A snapshot holds only order, recycle membership and ExtraRotation. Other PageSlot
        /// properties are not saved, so undo works by swapping whole objects back in, which is why
        /// replacements build new slots instead of changing old ones.
        /// </summary>
        private Snapshot Capture()
        {
            var rotations = new Dictionary<PageSlot, int>();
            foreach (var slot in Slots) rotations[slot] = slot.ExtraRotation;
            foreach (var slot in RecycleSlots) rotations[slot] = slot.ExtraRotation;
            return new Snapshot(Slots.ToList(), rotations, RecycleSlots.ToList());
        }

        private void PushUndo() => _undo.Push(Capture());

        private void Restore(Snapshot snap)
        {
            // Reorders both collections onto the same objects first, then puts back each stored
            // rotation. Slots that are missing from the snapshot's dictionary keep their current
            // rotation.
            SyncCollection(Slots, snap.Order);
            SyncCollection(RecycleSlots, snap.Recycle);
            foreach (var kv in snap.Rotations) kv.Key.ExtraRotation = kv.Value;
        }

        /// <summary>把集合改成给定的顺序（同一批对象，只是移位）。</summary>
        private static void SyncCollection(ObservableCollection<PageSlot> target, List<PageSlot> desired)
        {
            // Removes unwanted items first, from the end so indices stay valid, then walks the
            // desired order and moves or inserts. For example, target A,B,C with desired C,A,D:
            // removing B leaves A,C; C moves from 1 to 0; A already matches; D is inserted, giving
            // C,A,D.
            var keep = new HashSet<PageSlot>(desired);
            for (var i = target.Count - 1; i >= 0; i--)
                if (!keep.Contains(target[i])) target.RemoveAt(i);
            for (var i = 0; i < desired.Count; i++)
            {
                if (i < target.Count && ReferenceEquals(target[i], desired[i])) continue;
                var at = target.IndexOf(desired[i]);
                if (at >= 0) target.Move(at, i); else target.Insert(i, desired[i]);
            }
        }

        private void Undo()
        {
            if (_busy || _undo.Count == 0) return;
            // The current state goes onto redo before the stored state is applied, so Redo can
            // return to exactly this point.
            _redo.Push(Capture());
            Restore(_undo.Pop());
            AfterChange(pushedUndo: false);
        }

        private void Redo()
        {
            if (_busy || _redo.Count == 0) return;
            _undo.Push(Capture());
            Restore(_redo.Pop());
            AfterChange(pushedUndo: false);
        }

        #endregion

        #region 选择与编辑

        /// <summary>
        /// The result follows grid order, not click order. InsertIndexAfterSelection and
        /// DeleteSelected rely on that.
        /// </summary>
        private List<PageSlot> Selected() => Slots.Where(s => s.IsSelected).ToList();

        private void SelectOnly(PageSlot slot)
        {
            // Sets both anchor and cursor, so a later Shift action extends from this page.
            foreach (var s in Slots) s.IsSelected = ReferenceEquals(s, slot);
            _anchor = _cursor = slot;
            UpdateSelectionUi();
        }

        private void SelectRange(PageSlot to, bool additive)
        {
            _cursor = to;
            // If there is no anchor, or it has left the grid, the range shrinks to the target
            // alone. For example, anchor at index 2 and target at index 5 select indices 2 through
            // 5. With additive (Ctrl+Shift), pages outside the range keep their state.
            var a = _anchor != null ? Slots.IndexOf(_anchor) : -1;
            var b = Slots.IndexOf(to);
            if (a < 0) a = b;
            var lo = Math.Min(a, b);
            var hi = Math.Max(a, b);
            for (var i = 0; i < Slots.Count; i++)
                if (i >= lo && i <= hi) Slots[i].IsSelected = true;
                else if (!additive) Slots[i].IsSelected = false;
            UpdateSelectionUi();
        }

        private void ClearSelection()
        {
            foreach (var s in Slots) s.IsSelected = false;
            UpdateSelectionUi();
        }

        private void SelectAll()
        {
            foreach (var s in Slots) s.IsSelected = true;
            UpdateSelectionUi();
        }

        private void DeleteSelected()
        {
            var selected = Selected();
            if (_busy || selected.Count == 0) return;

            // The index of the first selected page is taken before removal, and the selection then
            // lands on whatever sits there afterwards. For example, deleting indices 3 and 4 out
            // of 5 pages leaves 3 pages, and index min(3, 2) = 2 is selected.
            var position = Slots.IndexOf(selected[0]);
            PushUndo();
            foreach (var s in selected)
            {
                s.IsSelected = false;
                Slots.Remove(s);
                // Pages that came from the recycle drawer in this session go straight back to the
                // top of the drawer. Other pages only leave the grid, and turning them into
                // recycle entries happens when the draft is applied.
                if (s.RecycleId > 0 && !RecycleSlots.Contains(s)) RecycleSlots.Insert(0, s);
            }

            // If the grid ends up empty, nothing is selected and the anchor and cursor keep
            // pointing at removed slots.
            if (Slots.Count > 0) SelectOnly(Slots[Math.Min(position, Slots.Count - 1)]);
            AfterChange();
        }

        private void RotateSelected(int delta)
        {
            var selected = Selected();
            if (_busy || selected.Count == 0) return;

            PushUndo();
            // The delta is added without wrapping to 0–359, and HasChanges treats any value other
            // than 0 as a change.
            foreach (var s in selected) s.ExtraRotation += delta;
            AfterChange();
        }

        private void MoveSelectedTo(int insertIndex)
        {
            var selected = Selected();
            if (_busy || selected.Count == 0) return;

            // insertIndex is counted in the current grid, selected pages included, so the number
            // of unselected pages before it is the insertion point among the pages that stay. For
            // example, in A,B,C,D,E with B and D selected and a drop at 4, A and C come before it,
            // so the pages are placed at 2 to give A,C,B,D,E.
            var keepers = Slots.Where(s => !s.IsSelected).ToList();
            var position = Slots.Take(Math.Clamp(insertIndex, 0, Slots.Count)).Count(s => !s.IsSelected);

            var result = new List<PageSlot>(keepers);
            result.InsertRange(position, selected);
            // A move that leaves the order unchanged returns before PushUndo, so it adds no empty
            // undo step.
            if (result.SequenceEqual(Slots)) return;

            PushUndo();
            SyncCollection(Slots, result);
            AfterChange();
        }

        /// <summary>往 <paramref name="index"/> 处插入 <paramref name="newSlots"/>（算一次撤销记录）。</summary>
        private void InsertSlots(List<PageSlot> newSlots, int index)
        {
            // An empty list returns before PushUndo, so a failed or empty insert leaves no undo
            // step. The index is clamped to the range 0 to Count.
            if (newSlots.Count == 0) return;
            index = Math.Clamp(index, 0, Slots.Count);

            PushUndo();
            for (var i = 0; i < newSlots.Count; i++) Slots.Insert(index + i, newSlots[i]);

            // 插入的页成当前选区：想继续动手就不用再点一遍。
            foreach (var s in Slots) s.IsSelected = false;
            foreach (var s in newSlots) s.IsSelected = true;
            // Only the anchor moves to the first inserted page. The cursor stays where it was, so
            // the next arrow key steps from the old cursor.
            _anchor = newSlots[0];
            AfterChange();

            var first = newSlots[0];
            // Deferred to Loaded priority so the new items have containers and positions before
            // the panel scrolls.
            Dispatcher.BeginInvoke(new Action(() => ScrollSlotIntoView(first, center: false)), DispatcherPriority.Loaded);
        }

        /// <summary>在"当前选择之后"插入；什么都没选就插到最后。</summary>
        private int InsertIndexAfterSelection()
        {
            var selected = Selected();
            // Inserts just after the last selected page in grid order. For example, with pages 2
            // and 5 selected out of 8, it returns index 5, which is before the sixth page. With
            // nothing selected it returns Count, the end.
            return selected.Count > 0 ? Slots.IndexOf(selected[^1]) + 1 : Slots.Count;
        }

        /// <summary>读文件并把页插进网格（正在忙、没有可插入的文件就什么都不做）。</summary>
        private async Task InsertFilesAsync(IEnumerable<string> paths, int index)
        {
            if (_busy || _db == null) return;
            var files = paths.Where(IsInsertable).ToList();
            if (files.Count == 0) return;
            // The database and the reference width are taken on the UI thread before the worker
            // starts, because the worker must not read Slots or the field.
            var db = _db;
            var widthPt = ReferenceWidthPt(index);

            SetBusy(Loc.T("正在读取插入的文件…"));
            List<ForeignDoc> docs;
            try
            {
                // LoadImage and LoadForeign catch their own failures and return a ForeignDoc
                // carrying an Error, so one bad file does not stop the rest. The finally clears
                // busy even if the task itself throws, and that exception then reaches the caller.
                docs = await Task.Run(() => files.Select(p => ImagePageBuilder.IsImage(p)
                    ? LoadImage(p, widthPt)
                    : LoadForeign(p, db)).ToList());
            }
            finally { SetBusy(null); }

            var added = new List<PageSlot>();
            var skipped = new List<string>();
            foreach (var doc in docs)
            {
                if (doc.Error != null)
                {
                    skipped.Add($"{Path.GetFileName(doc.Path)}：{doc.Error}");
                    continue;
                }
                var name = Path.GetFileNameWithoutExtension(doc.Path);
                // Each image frame becomes its own page. A single-frame image records its file as
                // the scan origin so that image processing can reuse it directly. A multi-frame
                // image records none.
                if (doc.ImagePages != null)
                {
                    for (var i = 0; i < doc.ImagePages.Count; i++)
                        added.Add(ImageSlot(doc.ImagePages[i],
                            doc.ImagePages.Count > 1 ? Loc.F("图片 · {0} · 第 {1} 帧", name, i + 1) : Loc.F("图片 · {0}", name),
                            origin: doc.ImagePages.Count == 1 ? doc.Path : null));
                    continue;
                }
                for (var i = 0; i < doc.Sizes.Count; i++)
                {
                    // A page with no stored annotation gets the default tuple, with null data and
                    // rotation 0.
                    doc.Annotations.TryGetValue(i, out var note);
                    added.Add(new PageSlot
                    {
                        SourcePath = doc.Path,
                        SourceKey = doc.Key,
                        SourceIndex = i,
                        OriginalIndex = -1,
                        BaseWidth = doc.Sizes[i].Width / 72d * 96d,
                        BaseHeight = doc.Sizes[i].Height / 72d * 96d,
                        BaseRotation = (note.Rotation % 360 + 360) % 360,
                        StrokeData = note.Data is { Length: > 0 } ? note.Data : null,
                        DisplayStrokes = DeserializeStrokes(note.Data),
                        SourceLabel = Loc.F("{0} · 第 {1} 页", name, i + 1),
                    });
                }
            }

            // The skipped files are reported before the insert. If no page was added, InsertSlots
            // returns at once and only the warning is shown.
            if (skipped.Count > 0) Toast.Warning(Loc.T("以下文件无法插入：\n") + string.Join("\n", skipped));
            InsertSlots(added, index);

            if (added.Count > 0)
            {
                var keepAnnotations = added.Count(s => s.HasStrokes);
                Toast.Show(keepAnnotations > 0
                    ? Loc.F("已插入 {0} 页，其中 {1} 页带标记", added.Count, keepAnnotations)
                    : Loc.F("已插入 {0} 页", added.Count));
            }
        }

        /// <summary>
        /// Only the extension is checked: .pdf in any letter case, or whatever ImagePageBuilder
        /// counts as an image.
        /// </summary>
        private static bool IsInsertable(string path)
            => string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)
               || ImagePageBuilder.IsImage(path);

        /// <summary>缺省页宽：插入点挨着的页的宽度（PDF 点），拿不到就按 A4。</summary>
        private double ReferenceWidthPt(int index)
        {
            // Prefers the page just before the insertion point, then the page at it. An empty grid
            // falls back to 595 pt, the A4 width.
            var neighbor = index - 1 >= 0 && index - 1 < Slots.Count ? Slots[index - 1]
                : index < Slots.Count ? Slots[index] : null;
            if (neighbor == null) return 595;
            var rotated = neighbor.TotalRotation % 180 != 0;
            // Uses the width as displayed. For example, a page of 793.3 × 1122.5 with a total
            // rotation of 90 takes the height, 1122.5 / 96 × 72 ≈ 842 pt.
            return (rotated ? neighbor.BaseHeight : neighbor.BaseWidth) / 96d * 72d;
        }

        /// <summary>把一张图片页变成网格里的一页（PDF 点换算成 WPF 像素）。</summary>
        private static PageSlot ImageSlot(ImagePageBuilder.ImagePage page, string label, ScanState scan = null, string origin = null) => new PageSlot
        {
            SourcePath = page.Path,
            SourceKey = null,
            SourceIndex = 0,
            OriginalIndex = -1,
            BaseWidth = page.WidthPt / 72d * 96d,
            BaseHeight = page.HeightPt / 72d * 96d,
            SourceLabel = label,
            Scan = scan,
            ScanOrigin = origin,
        };

        /// <summary>读一个待插入的图片（读不出来就记一条错误后继续插其他文件）。</summary>
        private static ForeignDoc LoadImage(string path, double widthPt)
        {
            try
            {
                var pages = ImagePageBuilder.BuildFromFile(path, widthPt);
                // An image that yields no pages is returned as an error entry, so it is reported
                // among the skipped files and not silently dropped.
                return pages.Count == 0
                    ? new ForeignDoc(path, null, new(), new(), Loc.T("读不出图像"))
                    : new ForeignDoc(path, null, new(), new(), null, pages);
            }
            catch (Exception ex)
            {
                return new ForeignDoc(path, null, new(), new(), Loc.T("无法读取这张图片（") + ex.Message + "）");
            }
        }

        #region 粘贴入口

        private async Task PasteAsync()
        {
            if (_busy) return;
            // The insertion point is fixed before any await, so it refers to the selection as it
            // was when paste was pressed.
            var at = InsertIndexAfterSelection();
            try
            {
                // A file list on the clipboard takes priority over image data. If none of the
                // files is insertable, nothing happens.
                if (Clipboard.ContainsFileDropList())
                {
                    var files = Clipboard.GetFileDropList().Cast<string>().Where(IsInsertable).ToList();
                    if (files.Count > 0) await InsertFilesAsync(files, at);
                    return;
                }
                if (Clipboard.ContainsImage())
                {
                    // A null bitmap ends the paste without a message. Clipboard errors and errors
                    // from building or inserting the page all end in the warning toast below.
                    var bitmap = LineClipboardWatcher.ReadImage();
                    if (bitmap == null) return;
                    var page = ImagePageBuilder.BuildFromBitmap(bitmap, ReferenceWidthPt(at));
                    InsertSlots(new List<PageSlot> { ImageSlot(page, Loc.T("图片 · 粘贴的截图")) }, at);
                    Toast.Show(Loc.T("已插入 1 页截图"));
                }
            }
            catch (Exception ex)
            {
                Toast.Warning(Loc.T("粘贴失败：") + ex.Message);
            }
        }

        #endregion

        private static ForeignDoc LoadForeign(string path, AnnotationDatabase db)
        {
            try
            {
                List<Size> sizes;
                // Only the page sizes are read, and the document is disposed before the database
                // lookup, so the file is not held open during it.
                using (var doc = AppPdfDocument.Load(path)) sizes = doc.PageSizes.ToList();
                if (sizes.Count == 0) return new ForeignDoc(path, null, sizes, new(), Loc.T("没有页面"));

                string key = null;
                var notes = new Dictionary<int, (byte[], int)>();
                // Reading annotations has its own catch. On failure the pages are still inserted,
                // with no marks; key stays null if key resolution itself failed.
                try
                {
                    key = FileKeyMigration.ResolveKey(path, db);
                    notes = db.GetAllPageAnnotationBytes(key);
                }
                catch (Exception ex)
                {
                    // 读不出标记不该连页都插不进来：标记对插入的页是"带过来"，不是插入的前提。
                    Logger.Log("[页面管理] 读取插入文件的标记失败（按无标记插入）" + Path.GetFileName(path) + ": " + ex.Message);
                }
                return new ForeignDoc(path, key, sizes, notes, null);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unreadable PDF, becomes an error entry with the
                // exception message, which the caller lists among the skipped files.
                return new ForeignDoc(path, null, new(), new(), ex.Message);
            }
        }

        /// <summary>把回收区的一条恢复到它原来的位置。</summary>
        private void RestoreFromRecycle(PageSlot slot)
        {
            if (_busy || !RecycleSlots.Contains(slot)) return;
            // RestoreIndex is the page's original zero-based index, clamped to the current grid.
            // For example, index 12 in an 8-page draft restores the page to the end.
            var index = Math.Clamp(slot.RestoreIndex, 0, Slots.Count);

            PushUndo();
            RecycleSlots.Remove(slot);
            // Rotation is reset so the restored page shows at its stored orientation. The undo
            // snapshot pushed just before still holds the old value.
            slot.ExtraRotation = 0;
            Slots.Insert(index, slot);
            // Selects only the restored page and makes it the anchor, so the next Shift action
            // extends from it.
            foreach (var s in Slots) s.IsSelected = ReferenceEquals(s, slot);
            _anchor = slot;
            AfterChange();

            Dispatcher.BeginInvoke(new Action(() => ScrollSlotIntoView(slot, center: true)), DispatcherPriority.Loaded);
        }

        /// <summary>彻底删除回收区条目（删行 + 删切片文件）；顺带从撤销/重做历史里抹掉，
        /// 否则后面撤销一步就把一个永久删除的页面从回收区捞回来了。</summary>
        private void PurgeRecycle(IReadOnlyList<PageSlot> items)
        {
            // For each item, the database row is deleted first. If that throws, the item stays in
            // the drawer and in history. A failure to delete the slice file is ignored once the
            // row is gone.
            if (_db == null || items.Count == 0) return;
            foreach (var item in items)
            {
                try
                {
                    _db.DeleteRecycleItem(item.RecycleId);
                    try { if (File.Exists(item.SourcePath)) File.Delete(item.SourcePath); } catch { }
                }
                catch (Exception ex)
                {
                    Logger.Log($"[页面管理] 删除回收区条目失败 #{item.RecycleId}: {ex.Message}");
                    continue;
                }
                RecycleSlots.Remove(item);
                PurgeFromHistory(item);
            }
            // Purging is not undoable, so this refresh passes false and keeps the redo stack,
            // which PurgeFromHistory has already cleaned.
            AfterChange(pushedUndo: false);
        }

        private void PurgeFromHistory(PageSlot slot)
        {
            foreach (var stack in new[] { _undo, _redo })
            {
                // Reverse enumerates the stack from bottom to top, so pushing the rebuilt
                // snapshots back in that order keeps the original stack order. Each snapshot is
                // rebuilt without the purged slot in its grid order, its rotations and its recycle
                // list.
                var kept = stack.Reverse()
                    .Select(s => new Snapshot(
                        s.Order.Where(x => !ReferenceEquals(x, slot)).ToList(),
                        s.Rotations.Where(kv => !ReferenceEquals(kv.Key, slot)).ToDictionary(kv => kv.Key, kv => kv.Value),
                        s.Recycle.Where(x => !ReferenceEquals(x, slot)).ToList()))
                    .ToList();
                stack.Clear();
                foreach (var s in kept) stack.Push(s);
            }
        }

        /// <summary>
        /// 关闭面板。参数为非空时顺带把阅读区切到那一页
        /// （右键菜单的"在阅读区打开"）。
        /// </summary>
        public event EventHandler<System.Nullable<int>> ExitRequested;

        /// <summary>
        /// jumpTo is the page's original index in the document. The context menu disables this for
        /// inserted pages. Asking for confirmation depends only on HasChanges.
        /// </summary>
        public void RequestExit(int? jumpTo = null)
        {
            if (_busy) return;
            if (HasChanges && ThemedMessageBox.Show(Window.GetWindow(this),
                    Loc.T("页面管理里还有未应用的修改，退出后这些修改会丢弃。\n\n确定退出吗？"),
                    Loc.T("退出页面管理"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Raising the event does not close the view. The outer code decides that, presumably
            // by calling CloseAsync.
            ExitRequested?.Invoke(this, jumpTo);
        }

        #region 按钮 & 快捷键

        private void Cancel_Click(object sender, RoutedEventArgs e) => RequestExit();

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Checking ApplyButton.IsEnabled makes Ctrl+S, which calls this handler directly,
            // follow the same rule as the button.
            if (_busy || !ApplyButton.IsEnabled) return;
            ApplyRequested?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ApplyRequested;

        private void Undo_Click(object sender, RoutedEventArgs e) => Undo();
        private void Redo_Click(object sender, RoutedEventArgs e) => Redo();
        private void RotateLeft_Click(object sender, RoutedEventArgs e) => RotateSelected(-90);
        private void RotateRight_Click(object sender, RoutedEventArgs e) => RotateSelected(90);
        private void Delete_Click(object sender, RoutedEventArgs e) => DeleteSelected();

        private async void Insert_Click(object sender, RoutedEventArgs e) => await PickAndInsertAsync(InsertIndexAfterSelection());

        /// <summary>
        /// The first filter entry accepts PDFs and images together, then come PDF-only and
        /// image-only entries. Cancelling the dialog inserts nothing.
        /// </summary>
        private async Task PickAndInsertAsync(int index)
        {
            if (_busy) return;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Loc.F("PDF 和图片|*.pdf;{0}|PDF 文件 (*.pdf)|*.pdf|图片|{1}",
                         ImagePageBuilder.FilterPattern, ImagePageBuilder.FilterPattern),
                Multiselect = true,
                Title = Loc.T("选择要插入的 PDF 或图片"),
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            await InsertFilesAsync(dialog.FileNames, index);
        }

        /// <summary>"全选 / 取消全选"单按钮：已经全选时点一下就是取消，反之全选。</summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // While busy, the click has already toggled the checkbox, so the UI is refreshed to
            // put its state back.
            if (_busy) { UpdateSelectionUi(); return; }
            // Acts as a toggle: when every page is selected it clears the selection, otherwise it
            // selects all. An empty grid goes to SelectAll, which changes nothing.
            if (Slots.Count > 0 && Slots.All(s => s.IsSelected)) ClearSelection();
            else SelectAll();
        }

        /// <summary>
        /// The returned task is not awaited. The scan method catches its own planning errors and
        /// reports them in a toast.
        /// </summary>
        private void ScanAdjust_Click(object sender, RoutedEventArgs e) => ScanAdjustSelectedAsync();

        /// <summary>
        /// Also not awaited. FitA4SelectedAsync catches fitting errors itself and shows them in a
        /// toast.
        /// </summary>
        private void FitA4_Click(object sender, RoutedEventArgs e) => FitA4SelectedAsync();

        internal async Task FitA4SelectedAsync()
        {
            var sel = Selected();
            if (_busy || sel.Count == 0) return;

            SetBusy(Loc.T("正在调整页面大小…"));
            List<PageFitter.FitResult> fitted;
            try
            {
                // The progress callback runs on the worker thread and posts to the UI. It rewrites
                // the busy text only while still busy and only for more than one page. For
                // example, i = 2 and n = 5 shows 3/5.
                fitted = await Task.Run(() => PageFitter.Fit(sel, (i, n) =>
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (_busy && n > 1) BusyText.Text = Loc.F("正在调整页面大小 {0}/{1}…", Math.Min(i + 1, n), n);
                    })));
            }
            catch (Exception ex)
            {
                Logger.Log($"[页面管理] 适应 A4 失败: {ex}");
                Toast.Warning(Loc.T("调整页面大小失败：") + ex.Message);
                return;
            }
            finally { SetBusy(null); }

            // An empty result means no selected page needed fitting, so nothing is replaced and no
            // undo step is added.
            if (fitted.Count == 0)
            {
                Toast.Show(sel.Count == 1 ? Loc.T("这一页已经是 A4 大小") : Loc.T("所选页已经都是 A4 大小"));
                return;
            }

            var pairs = new List<(PageSlot, PageSlot)>();
            foreach (var r in fitted)
            {
                var old = r.Slot;
                // Ink is scaled by the same factor as the page, so marks keep their place on the
                // new page size. Document pages get a new "A4 · 原第 N 页" label, and inserted pages
                // keep theirs.
                var data = PageFitter.ScaleStrokeData(old.StrokeData, r.Scale);
                var slot = new PageSlot
                {
                    SourcePath = r.Path,
                    SourceKey = null,
                    SourceIndex = 0,
                    OriginalIndex = -1,
                    BaseWidth = r.BaseWidth,
                    BaseHeight = r.BaseHeight,
                    BaseRotation = old.BaseRotation,
                    StrokeData = data,
                    DisplayStrokes = DeserializeStrokes(data),
                    SourceLabel = old.IsForeign ? old.SourceLabel : Loc.F("A4 · 原第 {0} 页", old.OriginalIndex + 1),
                    Scan = old.Scan,
                    ScanOrigin = old.ScanOrigin,
                };
                // ExtraRotation is set after construction. Because the snapshot taken by
                // ReplaceSlots refers to the old slot, undo brings back the old object and its
                // rotation.
                slot.ExtraRotation = old.ExtraRotation;
                pairs.Add((old, slot));
            }
            ReplaceSlots(pairs);

            var resampled = fitted.Count(r => r.Kind == PageFitter.FitKind.Resampled);
            var msg = new List<string> { Loc.F("已调整 {0} 页为 A4 大小", fitted.Count) };
            if (resampled > 0) msg.Add(Loc.F("其中 {0} 页图片按 300 dpi 压缩", resampled));
            // The difference between selected and fitted pages is reported as pages already A4, so
            // the toast accounts for every selected page.
            if (sel.Count > fitted.Count) msg.Add(Loc.F("{0} 页本来就是 A4，没动", sel.Count - fitted.Count));
            Toast.Show(string.Join("；", msg));
        }

        /// <summary>
        /// 对所选的扫描页做图片处理，处理结果替换原页；文字页跳过。
        /// </summary>
        private async Task ScanAdjustSelectedAsync()
        {
            var sel = Selected();
            if (_busy || sel.Count == 0) return;
            var owner = Window.GetWindow(this);
            SetBusy(Loc.T("正在检查所选页…"));
            List<ScanTarget> plan;
            try
            {
                // Planning opens PDFs and can render pages, so it runs on a worker. Busy is
                // cleared in the finally before the dialog is shown.
                plan = await Task.Run(() => PlanScan(sel));
            }
            catch (Exception ex)
            {
                Logger.Log("[页面管理] 图片处理检查页面失败: " + ex.Message);
                Toast.Warning(Loc.T("读取所选页失败：") + ex.Message);
                return;
            }
            finally { SetBusy(null); }
            // PlanScan returns null for text pages. Those count as skipped, and the dialog
            // receives only the real requests, in selection order.
            var requests = plan.Where(t => t != null).ToList();
            var skipped = plan.Count - requests.Count;
            if (requests.Count == 0)
            {
                // 选中页都是排好版的正常文字页，不做图片处理。
                Toast.Warning(sel.Count == 1
                    ? Loc.T("这一页有正常的文字，不是扫描图片，不能做图片处理")
                    : Loc.T("所选页都有正常的文字，不是扫描图片，不能做图片处理"));
                return;
            }

            var dialog = new DocScanWindow(requests.Select(t => t.Request),
                requests.Count == 1 ? Loc.T("替换这一页") : Loc.F("替换 {0} 页", requests.Count))
            { Owner = owner };
            if (dialog.ShowDialog() != true) return;

            var pairs = new List<(PageSlot, PageSlot)>();
            // Dialog results line up with requests by index. A null result means that page was not
            // processed and is skipped, and the loop stops at the shorter of the two lists.
            for (var i = 0; i < requests.Count && i < dialog.Results.Count; i++)
            {
                if (dialog.Results[i] is not { } result) continue;
                // The scan state returned by the dialog is saved on the new slot, so a later
                // image-processing pass on it goes through the first branch of PlanScan.
                var slot = ImageSlot(result.Item1, requests[i].Label, result.Item2);
                // 沿用原页需要保留的旋转。
                slot.ExtraRotation = requests[i].KeepRotation;
                pairs.Add((requests[i].Slot, slot));
            }
            if (pairs.Count == 0) return;

            ReplaceSlots(pairs);
            var parts = new List<string> { pairs.Count == 1 ? Loc.T("已替换这一页") : Loc.F("已替换 {0} 页", pairs.Count) };
            if (skipped > 0) parts.Add(Loc.F("跳过 {0} 页文字页", skipped));
            // Counts only replaced pages from the document that had marks, because only those are
            // described as going to the recycle drawer after apply. Marks on replaced inserted
            // pages are reported as not carried over.
            var kept = pairs.Count(p => p.Item1.HasStrokes && !p.Item1.IsForeign);
            if (kept > 0) parts.Add(Loc.F("{0} 页原页带标记，应用后进回收区，可以恢复", kept));
            if (pairs.Any(p => p.Item1.HasStrokes && p.Item1.IsForeign)) parts.Add(Loc.T("插入页上的标记没有带过来"));
            Toast.Show(string.Join("；", parts));
        }

        /// <summary>
        /// 把每个所选页变成图片处理的来源：已有扫描状态的沿用原图，插入的单张图片沿用图片本身；
        /// 排好版的文字页返回 null（跳过）；其余的按页渲染成图片。
        /// </summary>
        private static List<ScanTarget> PlanScan(List<PageSlot> slots)
        {
            // 同一个 PDF 的多页共用一份句柄，用完一次性释放。
            var docs = new Dictionary<string, AppPdfDocument.ThreadLocalDocument>(StringComparer.OrdinalIgnoreCase);
            // Handles opened for text-page checks are cached per path, ignoring letter case, and
            // all of them are disposed in the finally whether planning succeeds or throws.
            try
            {
                var result = new List<ScanTarget>();
                for (var i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    var label = slot.IsForeign ? (slot.SourceLabel ?? Loc.T("图片处理"))
                        : Loc.F("图片处理 · 原第 {0} 页", slot.OriginalIndex + 1);
                    var pageLabel = Loc.F("第 {0} 页", slot.Position);
                    // The third request argument here is the page's base width converted to
                    // points. In the render branch it is the width as displayed.
                    var previewHeight = slot.BaseWidth / 96d * 72;
                    // The three sources are tried in order: a previous scan's source image if its
                    // file still exists, then the original image file of a single inserted image,
                    // and finally rendering the PDF page. The first two keep the page's
                    // ExtraRotation because the source image is not rotated.
                    if (slot.Scan is { SourcePath: { } sp } state && File.Exists(sp))
                        result.Add(new ScanTarget(slot, new(() => sp, pageLabel, previewHeight, state), slot.ExtraRotation, label));
                    else if (slot.ScanOrigin is { } origin && File.Exists(origin))
                        result.Add(new ScanTarget(slot, new(() => origin, pageLabel, previewHeight), slot.ExtraRotation, label));
                    else
                    {
                        if (!docs.TryGetValue(slot.SourcePath, out var doc))
                            docs[slot.SourcePath] = doc = new AppPdfDocument.ThreadLocalDocument(slot.SourcePath);
                        // Pages that IsImagePage rejects get a null entry, which keeps the result
                        // the same length as the selection and marks that page as skipped.
                        if (!doc.IsImagePage(slot.SourceIndex)) { result.Add(null); continue; }
                        var dimension = (slot.TotalRotation % 180 == 0 ? slot.BaseWidth : slot.BaseHeight) / 96d * 72;
                        var src = slot;
                        // The render is deferred into a delegate that opens its own document
                        // later, because the cached handle is disposed when planning ends. The
                        // rotation is baked into the render, so KeepRotation is 0.
                        result.Add(new ScanTarget(slot, new(() => RenderScanSource(src), pageLabel, dimension), 0, label));
                    }
                }
                return result;
            }
            finally
            {
                foreach (var doc in docs.Values) doc.Dispose();
            }
        }

        private static string RenderScanSource(PageSlot slot)
        {
            using var doc = new AppPdfDocument.ThreadLocalDocument(slot.SourcePath);
            var size = doc.GetPageSize(slot.SourceIndex);
            // Renders at 300 dpi, but never more than 4000 pixels on the longer side. For example,
            // A4 at 595 × 842 pt gives min(4.17, 4000 / 842 = 4.75) = 4.17. A 2000-pt page gives
            // 2.0.
            var scale = Math.Min(300.0 / 72.0, 4000.0 / Math.Max(1, Math.Max(size.Width, size.Height)));
            var source = doc.RenderToBitmapSource(slot.SourceIndex, scale, slot.TotalRotation);
            var jpeg = new JpegBitmapEncoder { QualityLevel = 95 };
            // Converted to Bgr24 before JPEG encoding at quality 95, so any alpha channel is
            // dropped.
            jpeg.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0)));
            Directory.CreateDirectory(ImagePageBuilder.TempDir);
            // A new GUID in the file name keeps each render from overwriting another. ClearTempDir
            // in Open and CloseAsync removes these files.
            var path = Path.Combine(ImagePageBuilder.TempDir, $"scan_src_{Guid.NewGuid():N}.jpg");
            using var stream = File.Create(path);
            jpeg.Save(stream);
            return path;
        }

        /// <summary>用新页替换网格里的原页（原页若来自回收区就放回回收区）。</summary>
        private void ReplaceSlots(List<(PageSlot Old, PageSlot New)> pairs)
        {
            // All replacements form one undo step. An old page that is no longer in the grid is
            // skipped, and its replacement is not inserted.
            PushUndo();
            foreach (var (old, fresh) in pairs)
            {
                var at = Slots.IndexOf(old);
                if (at < 0) continue;
                old.IsSelected = false;
                Slots.RemoveAt(at);
                Slots.Insert(at, fresh);
                // Old pages that came from the recycle drawer go back to its top. Other old pages
                // simply leave the grid and count as deleted against the initial order.
                if (old.RecycleId > 0 && !RecycleSlots.Contains(old)) RecycleSlots.Insert(0, old);
            }
            foreach (var s in Slots) s.IsSelected = false;
            foreach (var (_, fresh) in pairs) fresh.IsSelected = true;
            // The anchor goes to the first new page. The new pages become the selection, so
            // another action can follow without clicking again.
            _anchor = pairs[0].New;
            AfterChange();
        }
        #endregion

        private void Extract_Click(object sender, RoutedEventArgs e) => Extract(PageExtractMode.SinglePdf);

        private void Extract(PageExtractMode mode)
        {
            var selected = Selected();
            if (_busy || selected.Count == 0) return;
            // Passes the selection in grid order along with the mode. Writing the output is left
            // to the event's handler.
            ExtractRequested?.Invoke(this, (selected, mode));
        }

        private void ExtractMenu_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || Selected().Count == 0) return;
            var menu = new ContextMenu { PlacementTarget = ExtractButton, Placement = PlacementMode.Bottom };
            foreach (var item in ExtractMenuItems()) menu.Items.Add(item);
            menu.IsOpen = true;
        }

        private List<MenuItem> ExtractMenuItems() => new()
        {
            MenuItemFor(Loc.T("提取为一个 PDF…"), "FileOutputIcon", null, () => Extract(PageExtractMode.SinglePdf)),
            MenuItemFor(Loc.T("每页提取为一个 PDF…"), "FileIcon", null, () => Extract(PageExtractMode.PdfPerPage)),
            MenuItemFor(Loc.T("每页提取为一张图片…"), "ImageIcon", null, () => Extract(PageExtractMode.ImagePerPage)),
        };

        public event EventHandler<(IReadOnlyList<PageSlot> Slots, PageExtractMode Mode)> ExtractRequested;

        private void RecycleToggle_Click(object sender, RoutedEventArgs e)
        {
            // Recycle thumbnails are requested only while the drawer is visible, so toggling it
            // reschedules the thumbnail pass.
            RecycleDrawer.Visibility = RecycleDrawer.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            ScheduleThumbnails();
        }

        private void RecycleRestore_Click(object sender, RoutedEventArgs e)
        {
            // The Tag on the clicked element identifies the recycle entry. Any other Tag is
            // ignored.
            if ((sender as FrameworkElement)?.Tag is PageSlot slot) RestoreFromRecycle(slot);
        }

        private void RecyclePurge_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || (sender as FrameworkElement)?.Tag is not PageSlot slot) return;
            if (ThemedMessageBox.Show(Window.GetWindow(this),
                    Loc.F("彻底删除「{0}」？\n这一页和它的标记都无法再找回。", slot.SourceLabel),
                    Loc.T("彻底删除"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            PurgeRecycle(new[] { slot });
        }

        private void ClearRecycle_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || RecycleSlots.Count == 0) return;
            // Asks once for the whole drawer, then purges a copy of the list, because PurgeRecycle
            // removes items from RecycleSlots as it goes.
            if (ThemedMessageBox.Show(Window.GetWindow(this),
                    Loc.F("彻底删除回收区里的全部 {0} 页？\n这些页和它们的标记都无法再找回。", RecycleSlots.Count),
                    Loc.T("清空回收区"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            PurgeRecycle(RecycleSlots.ToList());
        }

        private void View_KeyDown(object sender, KeyEventArgs e)
        {
            // While busy, every key is marked handled, so no shortcut reaches the window outside
            // this view either.
            if (_busy)
            {
                e.Handled = true;
                return;
            }

            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // With Alt held WPF reports Key.System and puts the real key in SystemKey, so this
            // mapping lets the switches see the real key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // While the preview is open, it takes every key. Arrows and page keys step through
            // pages, Home and End jump, and Escape, Return or Space close it.
            if (IsPreviewOpen)
            {
                switch (key)
                {
                    case Key.Left or Key.Up or Key.PageUp: StepPreview(-1); break;
                    case Key.Right or Key.Down or Key.PageDown: StepPreview(1); break;
                    case Key.Home: StepPreviewTo(0); break;
                    case Key.End: StepPreviewTo(Slots.Count - 1); break;
                    case Key.Escape or Key.Return or Key.Space: ClosePreview(); break;
                }
                e.Handled = true;
                return;
            }

            switch (key)
            {
                case Key.Delete or Key.Back: DeleteSelected(); break;
                case Key.A when ctrl: SelectAll(); break;
                // Ctrl+Shift+Z has to come before the Ctrl+Z case, because the Ctrl+Z guard alone
                // would also match it and undo instead.
                case Key.Z when ctrl && shift: Redo(); break;
                case Key.Z when ctrl: Undo(); break;
                case Key.Y when ctrl: Redo(); break;
                case Key.R when ctrl: RotateSelected(shift ? -90 : 90); break;
                case Key.V when ctrl: _ = PasteAsync(); break;
                case Key.S when ctrl: Apply_Click(this, new()); break;
                case Key.Escape: RequestExit(); break;
                case Key.Space:
                    // 空格预览当前光标页（没有光标就预览已选的第一页）。
                    if ((_cursor ?? Selected().FirstOrDefault()) is not { } target || !Slots.Contains(target)) return;
                    OpenPreview(target);
                    break;
                case Key.Left: MoveFocus(-1, shift); break;
                case Key.Right: MoveFocus(1, shift); break;
                // Up and Down move by one row using the panel's column count.
                case Key.Up: MoveFocus(-Columns(), shift); break;
                case Key.Down: MoveFocus(Columns(), shift); break;
                case Key.Home when Slots.Count > 0: MoveFocusTo(0, shift); break;
                case Key.End when Slots.Count > 0: MoveFocusTo(Slots.Count - 1, shift); break;
                default: return;
            }
            e.Handled = true;
        }

        private void MoveFocus(int delta, bool extend)
        {
            if (Slots.Count == 0) return;
            // Without a usable cursor, movement starts from the first selected page. With no
            // selection either, it goes to page 0 whatever the delta. For example, with 4 columns,
            // Up from index 5 reaches 1, and Up from index 2 clamps to 0.
            var current = _cursor != null ? Slots.IndexOf(_cursor) : -1;
            if (current < 0)
            {
                var firstSelected = Selected();
                current = firstSelected.Count > 0 ? Slots.IndexOf(firstSelected[0]) : -1;
            }
            var next = current < 0 ? 0 : Math.Clamp(current + delta, 0, Slots.Count - 1);
            MoveFocusTo(next, extend);
        }

        private void MoveFocusTo(int index, bool extend)
        {
            var slot = Slots[index];
            if (extend) SelectRange(slot, false);
            else SelectOnly(slot);
            // Uses the smallest scroll that shows the page, so arrow keys do not jump the view.
            ScrollSlotIntoView(slot, center: false);
        }

        #endregion

        #region 鼠标交互

        /// <summary>按下的位置落在某一页上就返回那一页；落在空白处返回 null。</summary>
        private PageSlot SlotFromSource(object source)
        {
            // Walks up from the element hit until PagesList. Only an item container whose item is
            // the slot counts. Elements inside the card share its DataContext and resolve through
            // their container further up.
            var d = source as DependencyObject;
            while (d != null && ReferenceEquals(d, PagesList) == false)
            {
                if (d is FrameworkElement fe && fe.DataContext is PageSlot slot)
                {
                    // 只认页面的项容器本身。
                    if (fe is ContentPresenter cp && PagesList.ItemContainerGenerator.ItemFromContainer(cp) == slot)
                        return slot;
                }
                // The visual parent is used for visual elements, 2D or 3D. Other elements, such as
                // text runs, climb through the logical tree instead.
                d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        private void PagesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 点页面要把键盘焦点拉进来，快捷键才会落到这里。
            Focus();
            var slot = SlotFromSource(e.OriginalSource);
            if (_busy) return;
            if (slot == null)
            {
                // 点在空白处清空选择；点在滚动条上不动选择。
                if (!IsInScrollBar(e.OriginalSource)) ClearSelection();
                return;
            }

            // Marking the event handled stops the list's own selection handling.
            // PageSlot.IsSelected is the only selection model.
            e.Handled = true;
            // 双击打开预览。刚关掉预览后 500ms 内的双击不再打开，免得打开/关闭闪一下。
            if (e.ClickCount == 2)
            {
                // The second click of a double-click opens the preview unless it came within 500
                // ms of closing one.
                if (Environment.TickCount64 - _previewClosedAt > DoubleClickGuardMs) OpenPreview(slot);
                return;
            }

            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            _pendingSingleSelect = false;
            if (shift)
            {
                // Shift extends from the anchor. Adding Ctrl keeps the pages outside the range
                // selected.
                SelectRange(slot, ctrl);
            }
            else if (ctrl)
            {
                // Ctrl toggles this one page and moves the anchor to it, even when the page was
                // just unselected.
                slot.IsSelected = !slot.IsSelected;
                _anchor = slot;
                UpdateSelectionUi();
            }
            else if (!slot.IsSelected)
            {
                SelectOnly(slot);
            }
            else
            {
                // 已经是选区里的一页：拖拽要带着整组走，单选须等到松手且没发生拖拽。
                _pendingSingleSelect = true;
            }

            _pressedSlot = slot;
            _pressPoint = e.GetPosition(this);
        }

        private void PagesList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_pressedSlot == null || e.LeftButton != MouseButtonState.Pressed || _busy) return;

            var point = e.GetPosition(this);
            // The drag starts only after the pointer moves past the system minimum drag distance
            // on either axis.
            if (Math.Abs(point.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(point.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            var dragged = _pressedSlot;
            _pressedSlot = null;
            _pendingSingleSelect = false;

            // 拖的页不在选区里（例如刚 Ctrl 取消选中）就只拖这一页。
            if (!dragged.IsSelected) SelectOnly(dragged);

            try
            {
                // The payload is only a marker string. GridScroll_Drop moves whatever is selected
                // at that moment. DoDragDrop blocks until the drag ends, and the finally hides the
                // caret however it ends.
                DragDrop.DoDragDrop(PagesList, new DataObject(DragFormat, "pages"), DragDropEffects.Move);
            }
            finally
            {
                DropCaret.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// If no drag started, a plain press on an already selected page now collapses the
        /// selection to that page.
        /// </summary>
        private void PagesList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_pendingSingleSelect && _pressedSlot != null) SelectOnly(_pressedSlot);
            _pendingSingleSelect = false;
            _pressedSlot = null;
        }

        /// <summary>按下的位置是否在滚动条上。</summary>
        private static bool IsInScrollBar(object source)
        {
            var d = source as DependencyObject;
            while (d != null)
            {
                // Climbs through the same visual-or-logical parent chain, so any thumb or arrow
                // inside a scrollbar counts.
                if (d is ScrollBar) return true;
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        private void PagesList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
            var slot = SlotFromSource(e.OriginalSource);
            if (slot == null || _busy) return;
            e.Handled = true;

            // 只在点的未选中的项上右键时改选当前项（和资源管理器一致），
            // 否则右键菜单会作用在一个用户看不见的选择上。
            if (!slot.IsSelected) SelectOnly(slot);

            // The menu is placed on the view rather than the page. Its actions read the selection
            // when clicked, not when the menu was built.
            var menu = new ContextMenu { PlacementTarget = this };
            menu.Items.Add(MenuItemFor(Loc.T("放大预览"), "ZoomInIcon", Loc.T("空格"), () => OpenPreview(slot)));
            var openInReader = MenuItemFor(Loc.T("在阅读区打开这一页"), "BookOpenIcon", null,
                () => RequestExit(slot.OriginalIndex));
            // Pages added this session have no original index to open, so the item stays visible
            // but disabled, with its tooltip shown even while disabled.
            if (slot.IsForeign)
            {
                openInReader.IsEnabled = false;
                openInReader.ToolTip = Loc.T("这一页是新加进来的，应用更改后才能在阅读区打开");
                ToolTipService.SetShowOnDisabled(openInReader, true);
            }
            menu.Items.Add(openInReader);
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor(Loc.T("左转 90°"), "RotateCcwIcon", "Ctrl+Shift+R", () => RotateSelected(-90)));
            menu.Items.Add(MenuItemFor(Loc.T("右转 90°"), "RotateCwIcon", "Ctrl+R", () => RotateSelected(90)));
            menu.Items.Add(MenuItemFor(Loc.T("删除"), "TrashIcon", "Delete", DeleteSelected));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor(Loc.T("在后面插入文件…"), "FilePlusIcon", null, async () => await PickAndInsertAsync(InsertIndexAfterSelection())));
            menu.IsOpen = true;
        }

        private MenuItem MenuItemFor(string header, string iconKey, string gesture, Action action)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture ?? string.Empty };
            // The icon is set only when both the geometry and the MenuIcon style are found, and
            // otherwise the item has text only.
            if (TryFindResource(iconKey) is Geometry geometry && TryFindResource("MenuIcon") is Style style)
                item.Icon = new System.Windows.Shapes.Path { Data = geometry, Style = style };
            // Every item runs its action through a closure captured here, so the menu owns no
            // other state.
            item.Click += (_, _) => action();
            return item;
        }

        #endregion

        #region 网格

        /// <summary>PagesList 模板里的 PageGridPanel。</summary>
        private PageGridPanel GetPanel()
        {
            // 首次查到后缓存：面板在模板实例化时就定下了，不必反复遍历可视树。
            return _panel ??= FindDescendant<PageGridPanel>(PagesList);
        }

        /// <summary>
        /// Depth-first search that returns the first match found, or null.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T found) return found;
                var deeper = FindDescendant<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// Falls back to one column while the panel cannot be found yet.
        /// </summary>
        private int Columns() => GetPanel()?.Columns ?? 1;

        private void ShowCaret(int index, PageGridPanel panel)
        {
            var slotCount = Slots.Count;
            // Inserting past the end uses the last cell's right edge. For example, with 5 pages
            // and index 5, the caret sits at the right of cell 4. With no pages, it uses
            // CellRect(0) and its left edge.
            var rect = index < slotCount ? panel.CellRect(index) : panel.CellRect(Math.Max(0, slotCount - 1));

            // 放在插入位置那一格的左边缘；插到最后时放在最后一格的右边缘。
            var x = index < slotCount || slotCount == 0 ? rect.Left : rect.Right;
            var point = panel.TranslatePoint(new Point(x, rect.Top), CaretLayer);
            // The caret is 12 units shorter than a cell and starts 6 below the cell top, so it
            // sits centred vertically, and it is centred on the boundary horizontally.
            DropCaret.Height = CellHeight - 12;
            Canvas.SetLeft(DropCaret, point.X - DropCaret.Width / 2);
            Canvas.SetTop(DropCaret, point.Y + 6);
            DropCaret.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns the dropped paths that IsInsertable accepts, which means PDFs or images, and an
        /// empty list if the drop holds no files.
        /// </summary>
        private static List<string> DroppedPdfs(IDataObject data) =>
            !data.GetDataPresent(DataFormats.FileDrop)
                ? new List<string>()
                : ((string[])data.GetData(DataFormats.FileDrop)).Where(IsInsertable).ToList();

        private void GridScroll_DragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;

            // Page drags from inside the grid take priority, so the file check is skipped when the
            // private format is present.
            var inner = e.Data.GetDataPresent(DragFormat);
            var files = !inner && DroppedPdfs(e.Data).Count > 0;

            if (_busy || (!inner && !files))
            {
                e.Effects = DragDropEffects.None;
                DropCaret.Visibility = Visibility.Collapsed;
                return;
            }
            e.Effects = inner ? DragDropEffects.Move : DragDropEffects.Copy;

            // 在顶部 / 底部附近 48px 内自动滚动。
            var point = e.GetPosition(GridScroll);
            // Auto-scroll speed grows with how deep the pointer is in the 48-unit edge band. For
            // example, at Y = 8 each DragOver scrolls up by (48 - 8) / 2 = 20.
            if (point.Y < 48) GridScroll.ScrollToVerticalOffset(GridScroll.VerticalOffset - (48 - point.Y) / 2);
            else if (point.Y > GridScroll.ViewportHeight - 48)
                GridScroll.ScrollToVerticalOffset(GridScroll.VerticalOffset + (point.Y - (GridScroll.ViewportHeight - 48)) / 2);

            var panel = GetPanel();
            if (panel == null) { DropCaret.Visibility = Visibility.Collapsed; return; }
            // The caret index comes from the panel in the same coordinates that Drop uses, so the
            // caret shows where the drop will land.
            ShowCaret(panel.InsertIndexAt(e.GetPosition(panel)), panel);
        }

        private async void GridScroll_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            DropCaret.Visibility = Visibility.Collapsed;
            if (_busy) return;

            var panel = GetPanel();
            // With no panel, a drop inserts at the end.
            var target = panel?.InsertIndexAt(e.GetPosition(panel)) ?? Slots.Count;

            // An internal drag becomes one MoveSelectedTo step, and files are read and inserted at
            // the same index.
            if (e.Data.GetDataPresent(DragFormat)) { MoveSelectedTo(target); return; }

            var files = DroppedPdfs(e.Data);
            if (files.Count > 0) await InsertFilesAsync(files, target);
        }

        #endregion

        #region 预览

        private bool IsPreviewOpen => PreviewOverlay.Visibility == Visibility.Visible;

        private void OpenPreview(PageSlot slot)
        {
            // Pressed and pending-select state are cleared, so the mouse-up that follows a
            // double-click cannot change the selection.
            if (_busy || !Slots.Contains(slot)) return;
            _pressedSlot = null;
            _pendingSingleSelect = false;

            PreviewOverlay.Visibility = Visibility.Visible;
            // Forces a layout so the overlay has real ActualWidth and ActualHeight before
            // RequestPreviewBitmap sizes the render.
            PreviewOverlay.UpdateLayout();
            ShowPreviewPage(slot);
            Focus();
        }

        private void ShowPreviewPage(PageSlot slot)
        {
            _previewSlot = slot;
            // Setting the pixel width to 0 first makes RequestPreviewBitmap always ask for a fresh
            // render for the new page.
            _previewPixelWidth = 0;

            PreviewPaper.Width = slot.BaseWidth;
            PreviewPaper.Height = slot.BaseHeight;
            PreviewRotate.Angle = slot.TotalRotation;
            // The grid thumbnail is shown at once, and the sharper bitmap from
            // RequestPreviewBitmap replaces it when it arrives.
            PreviewImage.Source = slot.Thumbnail;
            PreviewInk.Strokes = slot.DisplayStrokes;

            var index = Slots.IndexOf(slot);
            PreviewCaption.Text = slot.OriginText is { } origin
                ? Loc.F("第 {0} / {1} 页 · {2}", index + 1, Slots.Count, origin)
                : Loc.F("第 {0} / {1} 页", index + 1, Slots.Count);
            // Previous and next are disabled at the ends of the grid, matching the clamping in
            // StepPreviewTo.
            PreviewPrevButton.IsEnabled = index > 0;
            PreviewNextButton.IsEnabled = index < Slots.Count - 1;

            RequestPreviewBitmap();
        }

        public static readonly Thickness PreviewMargin = new(76, 60, 76, 60);

        private void RequestPreviewBitmap()
        {
            var slot = _previewSlot;
            if (slot == null || !IsPreviewOpen) return;

            var availableWidth = PreviewOverlay.ActualWidth - PreviewMargin.Left - PreviewMargin.Right;
            var availableHeight = PreviewOverlay.ActualHeight - PreviewMargin.Top - PreviewMargin.Bottom;
            if (availableWidth <= 0 || availableHeight <= 0 || slot.BaseWidth <= 0 || slot.BaseHeight <= 0) return;

            var rotated = slot.TotalRotation % 180 != 0;
            var logicalWidth = rotated ? slot.BaseHeight : slot.BaseWidth;
            var logicalHeight = rotated ? slot.BaseWidth : slot.BaseHeight;
            // Fits the displayed page inside the overlay minus the margins. For example, 1200 ×
            // 800 free for an unrotated 793 × 1122 page gives min(1.51, 0.71) = 0.71. At 150% DPI
            // that renders about 849 px wide, with an upper limit of 4000.
            var logicalScale = Math.Min(availableWidth / logicalWidth, availableHeight / logicalHeight);
            var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            var pixelWidth = (int)Math.Min(4000, Math.Ceiling(slot.BaseWidth * logicalScale * dpi));

            // 已有一张够清楚的图就不重画（窗口尺寸变化时反复触发这里）。
            if (_previewPixelWidth >= pixelWidth * 0.9) return;

            _renderer.RequestPreview(slot, pixelWidth, (s, bmp) =>
            {
                // Ignores results for a page that is no longer previewed, or when the preview has
                // closed.
                if (!ReferenceEquals(s, _previewSlot) || !IsPreviewOpen) return;
                PreviewImage.Source = bmp;
                _previewPixelWidth = bmp.PixelWidth;
            });
        }

        private void StepPreview(int delta)
        {
            if (_previewSlot == null) return;
            // If the previewed page has left the grid, IndexOf gives -1 and the target is clamped,
            // so stepping lands at the start.
            StepPreviewTo(Slots.IndexOf(_previewSlot) + delta);
        }

        private void StepPreviewTo(int index)
        {
            if (Slots.Count == 0) return;
            index = Math.Clamp(index, 0, Slots.Count - 1);
            // Stepping past either end is clamped to the same page and does nothing.
            if (ReferenceEquals(Slots[index], _previewSlot)) return;
            ShowPreviewPage(Slots[index]);
        }

        private void ClosePreview(bool reselect = true)
        {
            if (!IsPreviewOpen) return;
            var slot = _previewSlot;

            PreviewOverlay.Visibility = Visibility.Collapsed;
            // Cancels the pending render, and the preview slot is cleared below, so a late result
            // cannot fill a closed preview.
            _renderer.CancelPreview();
            _previewSlot = null;
            _previewPixelWidth = 0;
            PreviewImage.Source = null;
            PreviewInk.Strokes = new StrokeCollection();
            // The close time feeds the double-click guard in the mouse-down handler.
            _previewClosedAt = Environment.TickCount64;

            // After closing, the page that was previewed becomes the selection and is scrolled
            // into view, if it is still in the grid.
            if (reselect && slot != null && Slots.Contains(slot))
            {
                SelectOnly(slot);
                ScrollSlotIntoView(slot, center: false);
            }
            Focus();
        }

        private void PreviewOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // 点在页面上不关，点在页面外的背景上关掉预览。
            if (e.OriginalSource is Visual v && PreviewPage.IsAncestorOf(v)) return;
            ClosePreview();
        }

        private void PreviewOverlay_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 预览背景本来就是半透明的，滚动不处理就会把底层网格滚起来。
            e.Handled = true;
            // Wheel up goes to the previous page and wheel down to the next, one page per event
            // whatever the delta.
            StepPreview(e.Delta > 0 ? -1 : 1);
        }

        private void PreviewOverlay_SizeChanged(object sender, SizeChangedEventArgs e) => RequestPreviewBitmap();

        private void PreviewPrev_Click(object sender, RoutedEventArgs e) => StepPreview(-1);
        private void PreviewNext_Click(object sender, RoutedEventArgs e) => StepPreview(1);
        private void PreviewClose_Click(object sender, RoutedEventArgs e) => ClosePreview();

        #endregion

        #region 格子尺寸与缩略图调度

        private void UpdateCellSize()
        {
            // The height uses a ratio of 1.414, close to A4 portrait, and adds room for the label.
            // For example, 150 gives 182 × round(212.1 + 72) = 284.
            CellWidth = Math.Round(_thumbWidth + CardChromeWidth);
            CellHeight = Math.Round(_thumbWidth * 1.414 + CardChromeHeight);
        }

        private void PagesList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            e.Handled = true;

            // Ctrl+滚轮按固定步进缩放缩略图，列数由面板自己算。
            var next = Math.Clamp(_thumbWidth + (e.Delta > 0 ? 20 : -20), MinThumbWidth, MaxThumbWidth);
            if (Math.Abs(next - _thumbWidth) < 0.5) return;

            _thumbWidth = next;
            UpdateCellSize();
            ScheduleThumbnails();
        }

        private void ScheduleThumbnails()
        {
            // Does nothing while closed. Otherwise it restarts the timer, so only the last request
            // in a burst triggers a pass.
            if (!IsOpen) return;
            _thumbTimer.Stop();
            _thumbTimer.Start();
        }

        private void RequestThumbnails()
        {
            if (!IsOpen) return;

            var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Thumbnails are rendered at device pixels. For example, 150 at 125% DPI gives
            // ceil(187.5) = 188 px.
            var pixelWidth = (int)Math.Ceiling(_thumbWidth * dpi);

            var wanted = new List<(PageSlot, int)>();
            var panel = GetPanel();
            if (panel != null && Slots.Count > 0)
            {
                var columns = panel.Columns;
                var (first, last) = panel.VisibleRange();
                // An empty visible range, for instance before the first layout, falls back to the
                // first three rows.
                if (last < first) { first = 0; last = Math.Min(Slots.Count - 1, columns * 3 - 1); }

                // Rows are rounded up. For example, with 4 columns and visible indices 8 to 19,
                // rows = 3, the halo is 24 pages on each side, and pages beyond 72 slots from
                // either end of the visible range are unloaded.
                var rows = Math.Max(1, ((last - first + 1) + columns - 1) / columns);

                // The visible pages are added first, then pages alternately below and above, so
                // the list goes outward from the viewport.
                for (var i = first; i <= last; i++) wanted.Add((Slots[i], pixelWidth));

                // 视口上下各两屏也提前渲染，滚动时少见空白。
                var halo = rows * 2 * columns;
                for (var i = 1; i <= halo; i++)
                {
                    if (last + i < Slots.Count) wanted.Add((Slots[last + i], pixelWidth));
                    if (first - i >= 0) wanted.Add((Slots[first - i], pixelWidth));
                }

                // 离开视口 6 屏以外的直接卸掉，免得滚动深时还占着内存。
                var tooFarAbove = first - rows * 6 * columns;
                var tooFarBelow = last + rows * 6 * columns;
                for (var i = 0; i < Slots.Count; i++)
                {
                    if (i >= tooFarAbove && i <= tooFarBelow) continue;
                    var slot = Slots[i];
                    // Setting the pixel width to 0 along with the bitmap marks the page as needing
                    // a render when it comes back into range.
                    if (slot.Thumbnail != null) { slot.Thumbnail = null; slot.ThumbnailPixelWidth = 0; }
                }
            }

            // 回收区打开时也要有缩略图（宽度固定，只在抽屉开着时登记）。
            if (RecycleDrawer.Visibility == Visibility.Visible)
            {
                // Recycle thumbnails use a fixed width of 64 units times 1.5 at the current DPI,
                // which is 96 px at 100%.
                var recycleWidth = (int)Math.Ceiling(64 * dpi * 1.5);
                foreach (var slot in RecycleSlots) wanted.Add((slot, recycleWidth));
            }

            // The whole wanted list is handed over each pass. Pages left out of it are left to the
            // renderer.
            _renderer.SetWanted(wanted);
        }

        /// <summary>
        /// 把某一页滚进视口。center=true 用在打开时定位、从回收区恢复这类需要看清上下文的场合；
        /// 其他跟随滚动用最小滚动量。
        /// </summary>
        private void ScrollSlotIntoView(PageSlot slot, bool center)
        {
            var index = Slots.IndexOf(slot);
            if (index < 0) return;
            var panel = GetPanel();
            if (panel == null) return;

            // 刚替换过集合时网格可能还没布局。
            PagesList.UpdateLayout();
            panel.ScrollToIndex(index, center);
        }

        #endregion

        #region 记录类型

        /// <summary>一份可撤销的快照：网格 + 各页的额外旋转 + 回收区。</summary>
        private sealed record Snapshot(
            List<PageSlot> Order,
            Dictionary<PageSlot, int> Rotations,
            List<PageSlot> Recycle);

        /// <summary>读进来待插入的文件：PDF 的页尺寸和标记，或图片页；读不了时带错误信息。</summary>
        private sealed record ForeignDoc(
            string Path,
            string Key,
            List<Size> Sizes,
            Dictionary<int, (byte[] Data, int Rotation)> Annotations,
            string Error,
            List<ImagePageBuilder.ImagePage> ImagePages = null);

        /// <summary>图片处理时每个所选页的来源与替换信息。</summary>
        private sealed record ScanTarget(PageSlot Slot, ScanRequest Request, int KeepRotation, string Label);

        #endregion
    }
}
