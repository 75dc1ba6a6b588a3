/*
 * Drives a full-screen page organizer over an ordered list of page slots and a separate recycle
 * list. Users can reorder, rotate, delete, insert files or images, fit pages to A4, run scan
 * clean-up, cut the sequence into segments and preview single pages; results leave only through
 * the split, apply, extract and exit events. Edits to order, rotation or the recycle list push a
 * snapshot onto the undo stack first and then call AfterChange, which renumbers positions and
 * refreshes buttons, summary, cut labels and thumbnails. Thumbnail work is debounced by a timer
 * and fed to a renderer as a list of wanted slots taken from the grid's visible range. A busy flag
 * set through SetBusy blocks most actions while background work runs, and Open must precede use
 * while CloseAsync releases files and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
using Microsoft.Win32;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.Scan;
using PdfAnnotator.ScreenshotLine;
using Shapes = System.Windows.Shapes;

namespace PdfAnnotator.PageEdit
{
    public partial class PageManagerView : UserControl
    {
        /// <summary>
        /// Width of the clickable strip for each cut marker; BuildCut puts the strip 9 units left
        /// of the cell's right edge, which is half of 18, so the strip is centered on the gap
        /// between cards.
        /// </summary>
        private const double CutHitWidth = 18d;
        private const double ScissorsSize = 16d;
        /// <summary>
        /// The dashed or solid cut line starts at 12% of the strip height and ends at 88%, so it is
        /// inset equally at both ends.
        /// </summary>
        private const double LineInset = 0.12;
        /// <summary>
        /// Card chrome is added to the thumbnail width in UpdateCellSize: with the starting thumb
        /// width of 150 the cell becomes 182 wide and round(150 × 1.414 + 72) = 284 high.
        /// </summary>
        private const double CardChromeWidth = 32d;
        private const double CardChromeHeight = 72d;
        /// <summary>
        /// Bounds for the Ctrl+wheel zoom, which moves the thumbnail width in steps of 20.
        /// </summary>
        private const double MinThumbWidth = 90d;
        private const double MaxThumbWidth = 320d;
        /// <summary>
        /// Custom drag format that marks an internal page move; only its presence is checked, and
        /// the string payload is never read.
        /// </summary>
        private const string DragFormat = "OrchidNote.PageManager.Slots";
        /// <summary>
        /// After the preview closes, a double-click within this many milliseconds does not reopen
        /// it, so the clicks that dismissed the overlay cannot immediately start a new preview.
        /// </summary>
        private const long DoubleClickGuardMs = 500L;

        /// <summary>
        /// Cell size is a dependency property so the item template can bind to it; the 182/288
        /// defaults are overwritten by UpdateCellSize in the constructor.
        /// </summary>
        public static readonly DependencyProperty CellWidthProperty =
            DependencyProperty.Register(nameof(CellWidth), typeof(double), typeof(PageManagerView), new PropertyMetadata(182d));

        public static readonly DependencyProperty CellHeightProperty =
            DependencyProperty.Register(nameof(CellHeight), typeof(double), typeof(PageManagerView), new PropertyMetadata(288d));

        /// <summary>
        /// Space kept free around the enlarged page; RequestPreviewBitmap subtracts it from the
        /// overlay size before fitting the page.
        /// </summary>
        public static readonly Thickness PreviewMargin = new Thickness(76, 60, 76, 60);

        private bool _cutMode;
        /// <summary>
        /// Created lazily by OverflowOrder because the buttons it lists exist only after
        /// InitializeComponent.
        /// </summary>
        private List<Button[]> _overflowOrder;
        /// <summary>
        /// Toolbar groups currently hidden, in the order they were hidden; FitToolStrip rebuilds it
        /// and ToolMore_Click reads it backwards.
        /// </summary>
        private readonly List<Button[]> _overflowed = new List<Button[]>();
        /// <summary>
        /// Taken from the list's control template in the constructor, after ApplyTemplate has run.
        /// </summary>
        private readonly ScrollViewer GridScroll;
        private AnnotationDatabase _db;
        private readonly ThumbnailRenderer _renderer;
        private readonly DispatcherTimer _thumbTimer;
        private double _thumbWidth = 150d;
        /// <summary>
        /// Order of slots at Open; it is the baseline for HasChanges and for counting removed pages
        /// in the summary.
        /// </summary>
        private List<PageSlot> _initialOrder = new List<PageSlot>();
        /// <summary>
        /// Each snapshot holds the slot order, the rotations and the recycle list as they were
        /// before one edit.
        /// </summary>
        private readonly Stack<Snapshot> _undo = new Stack<Snapshot>();
        private readonly Stack<Snapshot> _redo = new Stack<Snapshot>();
        /// <summary>
        /// Fixed end of a Shift range selection; SelectOnly, Ctrl-click, insert and restore move
        /// it.
        /// </summary>
        private PageSlot _anchor;
        /// <summary>
        /// Slot the keyboard moves from; only SelectOnly and SelectRange set it.
        /// </summary>
        private PageSlot _cursor;
        /// <summary>
        /// Slot under the last left press; it starts a drag once the pointer passes the system drag
        /// distance, and it is cleared on mouse-up.
        /// </summary>
        private PageSlot _pressedSlot;
        private Point _pressPoint;
        /// <summary>
        /// Set when an already selected card is pressed without modifiers, so the collapse to a
        /// single selection waits until mouse-up and a drag of the whole selection stays possible.
        /// </summary>
        private bool _pendingSingleSelect;
        private bool _busy;
        /// <summary>
        /// Cached grid panel; see GetPanel.
        /// </summary>
        private PageGridPanel _panel;
        private PageSlot _previewSlot;
        /// <summary>
        /// Pixel width of the bitmap currently in the preview, used to skip renders that would not
        /// be noticeably sharper.
        /// </summary>
        private int _previewPixelWidth;
        /// <summary>
        /// Tick count when the preview last closed; compared against DoubleClickGuardMs.
        /// </summary>
        private long _previewClosedAt;

        /// <summary>
        /// Raised with the segments in grid order, each segment being a run of slots up to and
        /// including a slot marked CutAfter.
        /// </summary>
        public event EventHandler<IReadOnlyList<IReadOnlyList<PageSlot>>> SplitRequested;
        public event EventHandler ApplyRequested;
        public event EventHandler<(IReadOnlyList<PageSlot>, PageExtractMode)> ExtractRequested;
        /// <summary>
        /// Carries an optional page index to show after leaving; the context menu passes the slot's
        /// OriginalIndex.
        /// </summary>
        public event EventHandler<int?> ExitRequested;

        public ObservableCollection<PageSlot> Slots { get; } = new ObservableCollection<PageSlot>();
        public ObservableCollection<PageSlot> RecycleSlots { get; } = new ObservableCollection<PageSlot>();

        public double CellWidth
        {
            get => (double)GetValue(CellWidthProperty);
            set => SetValue(CellWidthProperty, value);
        }

        public double CellHeight
        {
            get => (double)GetValue(CellHeightProperty);
            set => SetValue(CellHeightProperty, value);
        }

        public bool IsCutMode => _cutMode;

        public bool IsOpen => Visibility == Visibility.Visible;

        public bool IsBusy => _busy;

        /// <summary>
        /// Compares the current list with the Open-time list by reference and position, so
        /// reordering, removing or inserting slots all count, and so does any slot whose
        /// ExtraRotation is non-zero.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                if (Slots.Count != _initialOrder.Count)
                    return true;
                for (int i = 0; i < Slots.Count; i++)
                {
                    if (Slots[i] != _initialOrder[i] || Slots[i].ExtraRotation != 0)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Recycle ids of slots that came from the recycle list and now sit in the page list; each
        /// id appears once.
        /// </summary>
        public IReadOnlyCollection<long> ConsumedRecycleIds =>
            Slots.Where(s => s.RecycleId > 0L).Select(s => s.RecycleId).Distinct().ToList();

        private bool IsPreviewOpen => PreviewOverlay.Visibility == Visibility.Visible;

        /// <summary>
        /// Wires the grid and recycle lists to the two collections, creates the renderer and
        /// debounce timer, and hooks scroll, size, drag, key and theme events before the first
        /// Open.
        /// </summary>
        public PageManagerView()
        {
            InitializeComponent();
            // The toolbar is refitted whenever its width changes, so buttons collapse into the
            // overflow menu as the window narrows.
            ToolStrip.SizeChanged += (_, _) => FitToolStrip();
            PagesList.ItemsSource = Slots;
            RecycleList.ItemsSource = RecycleSlots;
            _renderer = new ThumbnailRenderer(Dispatcher);
            // One-shot debounce: the tick stops the timer before requesting thumbnails, and
            // ScheduleThumbnails restarts it, so a burst of scroll or resize events leads to one
            // request 80 ms after the last of them.
            _thumbTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(80) };
            _thumbTimer.Tick += (_, _) =>
            {
                _thumbTimer.Stop();
                RequestThumbnails();
            };
            // The template has to be applied now so that FindName can return the scroll viewer
            // before its events are hooked.
            PagesList.ApplyTemplate();
            GridScroll = (ScrollViewer)PagesList.Template.FindName("GridScroll", PagesList);
            // Scrolling changes which cells are visible, so both the thumbnail wish list and the
            // cut markers, which are drawn in a separate layer, are refreshed.
            GridScroll.ScrollChanged += (_, _) =>
            {
                ScheduleThumbnails();
                RedrawCuts();
            };
            GridScroll.SizeChanged += (_, _) => ScheduleThumbnails();
            // Drag handlers sit on the list itself; DragLeave hides the insertion caret when the
            // pointer leaves the grid.
            PagesList.DragEnter += GridScroll_DragOver;
            PagesList.DragOver += GridScroll_DragOver;
            PagesList.DragLeave += (_, _) => DropCaret.Visibility = Visibility.Collapsed;
            PagesList.Drop += GridScroll_Drop;
            // Any drag over the rest of the view that the grid did not handle is shown as not
            // droppable, and drops there are marked handled so they go no further.
            DragOver += (_, e) =>
            {
                if (!e.Handled)
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            };
            Drop += (_, e) => e.Handled = true;
            KeyDown += View_KeyDown;
            UpdateCellSize();
            // Only reacts to the page-inversion setting and only while open; every cached
            // thumbnail is dropped so pages render again in the new mode, and an open preview is
            // refreshed too.
            ThemeManager.Instance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(ThemeManager.InvertPages) || !IsOpen)
                    return;
                _renderer.DarkMode = ThemeManager.Instance.InvertPages;
                _renderer.Invalidate();
                foreach (var slot in Slots.Concat(RecycleSlots))
                {
                    slot.Thumbnail = null;
                    slot.ThumbnailPixelWidth = 0;
                }
                ScheduleThumbnails();
                if (IsPreviewOpen && _previewSlot != null)
                    ShowPreviewPage(_previewSlot);
            };
        }

        // ---- 切割 ----

        private void CutToggle_Click(object sender, RoutedEventArgs e)
        {
            SetCutMode(!_cutMode);
        }

        /// <summary>
        /// Turning cut mode on is refused while busy, but turning it off always works; markers, the
        /// export button, the summary and the toolbar fit are all updated because the split
        /// button's visibility changes the toolbar width.
        /// </summary>
        internal void SetCutMode(bool on)
        {
            if (_busy && on)
                return;
            _cutMode = on;
            CutLayer.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            SplitExportButton.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on)
                CutButton.SetResourceReference(Control.BackgroundProperty, "ButtonSelectedColor");
            else
                CutButton.ClearValue(Control.BackgroundProperty);
            UpdateCuts();
            UpdateSelectionUi();
            FitToolStrip();
            Focus();
        }

        /// <summary>
        /// Splits Slots into consecutive runs that end after each slot with CutAfter set; the flag
        /// on the final slot is ignored. Example: five slots with CutAfter on the 2nd and 5th give
        /// [1,2] and [3,4,5]. An empty list gives no segments.
        /// </summary>
        private List<List<PageSlot>> Segments()
        {
            var segments = new List<List<PageSlot>>();
            var current = new List<PageSlot>();
            for (int i = 0; i < Slots.Count; i++)
            {
                current.Add(Slots[i]);
                if (Slots[i].CutAfter && i < Slots.Count - 1)
                {
                    segments.Add(current);
                    current = new List<PageSlot>();
                }
            }
            if (current.Count > 0)
                segments.Add(current);
            return segments;
        }

        /// <summary>
        /// Only when cut mode is on and there are at least two segments, the first slot of each
        /// segment gets a label with the segment number and its page or page range, and every other
        /// segment (i = 1, 3, …) is shaded. Otherwise all labels and shading are cleared.
        /// </summary>
        private void UpdateCuts()
        {
            var segments = Segments();
            bool split = _cutMode && segments.Count > 1;
            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                for (int j = 0; j < segment.Count; j++)
                {
                    segment[j].SegmentLabel = split && j == 0
                        ? Loc.F("第 {0} 份 · {1}", i + 1,
                            segment.Count == 1
                                ? Loc.F("第 {0} 页", segment[0].Position)
                                : $"{segment[0].Position}–{segment[segment.Count - 1].Position}")
                        : null;
                    segment[j].SegmentShaded = split && i % 2 == 1;
                }
            }
            SplitExportButton.IsEnabled = split && !_busy;
            // The export caption includes the segment count only when a split exists.
            SplitExportText.Text = split ? Loc.F("拆分导出（{0} 个文件）", segments.Count) : Loc.T("拆分导出");
            RedrawCuts();
        }

        /// <summary>
        /// Markers are rebuilt from scratch on each call and only for cells the panel reports as
        /// visible. The last slot never gets one, which is why last is capped at Count − 2.
        /// </summary>
        private void RedrawCuts()
        {
            if (CutLayer == null)
                return;
            CutLayer.Children.Clear();
            if (!_cutMode || Slots.Count < 2)
                return;
            var panel = GetPanel();
            if (panel == null)
                return;
            var (first, last) = panel.VisibleRange();
            // A cut after the final page would not split anything, so the range stops at the
            // second-to-last slot.
            last = Math.Min(last, Slots.Count - 2);
            for (int i = Math.Max(0, first); i <= last; i++)
            {
                Rect cell = panel.CellRect(i);
                // The marker starts 14 units below the cell top at the cell's right edge, turned
                // into cut-layer coordinates because that layer lies outside the panel.
                Point origin = panel.TranslatePoint(new Point(cell.Right, cell.Top + 14d), CutLayer);
                // Leaves 14 units at the top and 54 at the bottom of the cell, with a minimum of
                // 24. Example: a 284-high cell gives a 216-high marker.
                double height = Math.Max(24d, cell.Height - 14d - 54d);
                CutLayer.Children.Add(BuildCut(Slots[i], origin.X, origin.Y, height));
            }
        }

        /// <summary>
        /// Builds one hit strip for the gap after a slot: a faint dashed line that brightens on
        /// hover when there is no cut, or a solid accent line with a scissors icon when there is
        /// one.
        /// </summary>
        private FrameworkElement BuildCut(PageSlot slot, double x, double y, double height)
        {
            bool isCut = slot.CutAfter;
            var hit = new Grid
            {
                Width = CutHitWidth,
                Height = height,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = isCut ? Loc.T("取消这一刀") : Loc.F("在第 {0} 页后切开", slot.Position)
            };
            // X = 9 puts the line in the middle of the 18-wide strip.
            var line = new Shapes.Line
            {
                X1 = 9d,
                X2 = 9d,
                Y1 = height * LineInset,
                Y2 = height * 0.88,
                StrokeThickness = 1d,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                SnapsToDevicePixels = true
            };
            if (!isCut)
                line.StrokeDashArray = new DoubleCollection { 3d, 3d };
            line.SetResourceReference(Shapes.Shape.StrokeProperty, isCut ? "AccentColor" : "SecondaryTextColor");
            if (!isCut)
                line.Opacity = 0.55;
            hit.Children.Add(line);
            if (isCut)
            {
                // The scissors icon is turned a quarter turn to face along the vertical cut and is
                // centered vertically in the strip.
                var scissors = new Shapes.Path
                {
                    Data = (Geometry)FindResource("ScissorsIcon"),
                    Stretch = Stretch.Uniform,
                    Width = ScissorsSize,
                    Height = ScissorsSize,
                    StrokeThickness = 1.25,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(-90d)
                };
                scissors.SetResourceReference(Shapes.Shape.StrokeProperty, "AccentColor");
                var canvas = new Canvas { Width = CutHitWidth, Height = height };
                Canvas.SetLeft(scissors, 1d);
                Canvas.SetTop(scissors, (height - ScissorsSize) / 2d);
                canvas.Children.Add(scissors);
                hit.Children.Add(canvas);
            }
            else
            {
                hit.MouseEnter += (_, _) =>
                {
                    line.Opacity = 1d;
                    line.SetResourceReference(Shapes.Shape.StrokeProperty, "AccentColor");
                };
                hit.MouseLeave += (_, _) =>
                {
                    line.Opacity = 0.55;
                    line.SetResourceReference(Shapes.Shape.StrokeProperty, "SecondaryTextColor");
                };
            }
            // Marked handled so the press does not reach the grid's selection and drag logic.
            // Toggling a cut is not recorded for undo.
            hit.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                if (_busy)
                    return;
                slot.CutAfter = !slot.CutAfter;
                UpdateCuts();
                UpdateSelectionUi();
            };
            // The strip would otherwise take wheel input, so the wheel delta is applied to the
            // grid's scroll offset directly.
            hit.MouseWheel += (_, e) =>
            {
                GridScroll.ScrollToVerticalOffset(GridScroll.VerticalOffset - e.Delta);
                e.Handled = true;
            };
            // Shifts left by half the strip width so the strip's center line lies on the cell's
            // right edge.
            Canvas.SetLeft(hit, x - 9d);
            Canvas.SetTop(hit, y);
            return hit;
        }

        private void SplitExport_Click(object sender, RoutedEventArgs e)
        {
            SplitExport();
        }

        /// <summary>
        /// Does nothing unless cut mode is on and there are at least two segments; the segments go
        /// out as read-only lists.
        /// </summary>
        private void SplitExport()
        {
            if (_busy || !_cutMode)
                return;
            var segments = Segments();
            if (segments.Count < 2)
                return;
            SplitRequested?.Invoke(this, segments.Select(s => (IReadOnlyList<PageSlot>)s).ToList());
        }

        /// <summary>
        /// Clears every cut flag, label and shading and leaves cut mode without calling UpdateCuts;
        /// Open calls it before AfterChange, which redraws anyway.
        /// </summary>
        private void ResetCuts()
        {
            foreach (var slot in Slots)
            {
                slot.CutAfter = false;
                slot.SegmentLabel = null;
                slot.SegmentShaded = false;
            }
            _cutMode = false;
            CutLayer.Visibility = Visibility.Collapsed;
            CutLayer.Children.Clear();
            SplitExportButton.Visibility = Visibility.Collapsed;
            CutButton.ClearValue(Control.BackgroundProperty);
        }

        // ---- 工具栏折叠 ----

        private List<Button[]> OverflowOrder()
        {
            return _overflowOrder ??= new List<Button[]>
            {
                new[] { RecycleButton },
                new[] { CutButton, SplitExportButton },
                new[] { ExtractButton, ExtractMenuButton },
                new[] { InsertButton },
                new[] { DeleteButton },
                new[] { RotateRightButton },
                new[] { RotateLeftButton },
                new[] { FitA4Button },
                new[] { ScanAdjustButton },
                new[] { RedoButton },
                new[] { UndoButton }
            };
        }

        /// <summary>
        /// Starts by showing every previously hidden button and all labels, then drops the labels
        /// if they do not fit, then hides groups one at a time in OverflowOrder until the items
        /// fit. The overflow button appears only in that last stage.
        /// </summary>
        private void FitToolStrip()
        {
            double available = ToolStrip.ActualWidth;
            if (available <= 0d)
                return;
            // Everything is restored first so each fit starts from the full strip (the split export
            // button only in cut mode). Labels are dropped before any group is hidden.
            foreach (var button in _overflowed.SelectMany(g => g))
                button.Visibility = button != SplitExportButton || _cutMode ? Visibility.Visible : Visibility.Collapsed;
            _overflowed.Clear();
            ToolMoreButton.Visibility = Visibility.Collapsed;
            SetToolLabels(true);
            // Separators are recomputed after each visibility change, since the measured width
            // depends on which separators are showing.
            UpdateToolSeparators();
            if (ToolItemsWidth() <= available)
                return;
            SetToolLabels(false);
            if (ToolItemsWidth() <= available)
                return;
            ToolMoreButton.Visibility = Visibility.Visible;
            foreach (var group in OverflowOrder())
            {
                foreach (var button in group)
                    button.Visibility = Visibility.Collapsed;
                _overflowed.Add(group);
                UpdateToolSeparators();
                if (ToolItemsWidth() <= available)
                    return;
            }
        }

        /// <summary>
        /// Width the tool items would take under a fresh measure, so it reflects visibility changes
        /// made in this same pass.
        /// </summary>
        private double ToolItemsWidth()
        {
            return LayoutMeasure.Fresh(ToolItems).Width;
        }

        /// <summary>
        /// Labels are the TextBlocks inside buttons whose content is a StackPanel; buttons with
        /// other content are left alone.
        /// </summary>
        private void SetToolLabels(bool show)
        {
            var labels = ToolItems.Children.OfType<Button>()
                .Select(b => b.Content)
                .OfType<StackPanel>()
                .SelectMany(sp => sp.Children.OfType<TextBlock>());
            foreach (var label in labels)
                label.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Separators are Rectangles. One shows only if a visible item appears after the previous
        /// shown separator and another visible item comes before the next separator. Example:
        /// hidden A, separator, visible B gives a hidden separator. A separator in first place is
        /// never changed.
        /// </summary>
        private void UpdateToolSeparators()
        {
            var items = ToolItems.Children.OfType<FrameworkElement>().Where(c => c != ToolMoreButton).ToList();
            bool visibleBefore = false;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (!(item is Shapes.Rectangle))
                {
                    if (item.Visibility == Visibility.Visible)
                        visibleBefore = true;
                }
                else if (i != 0)
                {
                    bool visibleAfter = false;
                    for (int j = i + 1; j < items.Count && !(items[j] is Shapes.Rectangle); j++)
                    {
                        if (items[j].Visibility == Visibility.Visible)
                        {
                            visibleAfter = true;
                            break;
                        }
                    }
                    bool show = visibleBefore && visibleAfter;
                    item.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    if (show)
                        visibleBefore = false;
                }
            }
        }

        /// <summary>
        /// Lists hidden groups in reverse hide order, so undo and redo, which are hidden last, come
        /// first. The extract group becomes its three modes, the cut group becomes a toggle plus
        /// export when in cut mode, and any other button raises its own Click so the normal handler
        /// runs.
        /// </summary>
        private void ToolMore_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = ToolMoreButton, Placement = PlacementMode.Bottom };
            foreach (var group in Enumerable.Reverse(_overflowed))
            {
                if (group[0] == ExtractButton)
                {
                    // The extract items follow the same rule as the toolbar buttons: not busy and
                    // at least one page selected.
                    bool enabled = !_busy && Selected().Count > 0;
                    foreach (var item in ExtractMenuItems())
                    {
                        item.IsEnabled = enabled;
                        menu.Items.Add(item);
                    }
                    continue;
                }
                if (group[0] == CutButton)
                {
                    var cutItem = MenuItemFor(_cutMode ? Loc.T("退出切割") : Loc.T("切割"), "ScissorsIcon", null, () => SetCutMode(!_cutMode));
                    cutItem.IsEnabled = !_busy;
                    menu.Items.Add(cutItem);
                    if (_cutMode)
                    {
                        var exportItem = MenuItemFor(SplitExportText.Text, "FileOutputIcon", null, SplitExport);
                        exportItem.IsEnabled = SplitExportButton.IsEnabled;
                        menu.Items.Add(exportItem);
                    }
                }
                else
                {
                    var button = group[0];
                    var (header, icon, gesture) = OverflowItemInfo(button);
                    var item = MenuItemFor(header, icon, gesture, () => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button)));
                    item.IsEnabled = button.IsEnabled;
                    menu.Items.Add(item);
                }
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Menu text, icon key and shortcut text for a hidden single button; any button not matched
        /// earlier, in practice the scan adjust button, gets the last entry.
        /// </summary>
        private (string Header, string Icon, string Gesture) OverflowItemInfo(Button button)
        {
            if (button == UndoButton)
                return (Loc.T("撤销"), "UndoIcon", "Ctrl+Z");
            if (button == RedoButton)
                return (Loc.T("重做"), "RedoIcon", "Ctrl+Y");
            if (button == RecycleButton)
                return (RecycleButtonText.Text, "ArchiveRestoreIcon", null);
            if (button == InsertButton)
                return (Loc.T("插入"), "FilePlusIcon", null);
            if (button == DeleteButton)
                return (Loc.T("删除"), "TrashIcon", "Delete");
            if (button == RotateRightButton)
                return (Loc.T("右转 90°"), "RotateCwIcon", "Ctrl+R");
            if (button == RotateLeftButton)
                return (Loc.T("左转 90°"), "RotateCcwIcon", "Ctrl+Shift+R");
            if (button == FitA4Button)
                return (Loc.T("适应 A4"), "ScalingIcon", null);
            return (Loc.T("图片处理"), "WandIcon", null);
        }

        // ---- 打开与关闭 ----

        public void Open(List<PageSlot> slots, IEnumerable<PageRecycleItem> recycle, int focusIndex, AnnotationDatabase db)
        {
            _db = db;
            // The temporary folder for image pages is emptied at the start of each session.
            ImagePageBuilder.ClearTempDir();
            _renderer.DarkMode = ThemeManager.Instance.InvertPages;
            _undo.Clear();
            _redo.Clear();
            _anchor = null;
            _cursor = null;
            Slots.Clear();
            foreach (var slot in slots)
                Slots.Add(slot);
            // A copy, so later edits to Slots do not change the baseline used by HasChanges.
            _initialOrder = slots.ToList();
            ResetCuts();
            RecycleSlots.Clear();
            foreach (var item in recycle)
            {
                if (File.Exists(item.PagePdfPath))
                    RecycleSlots.Add(FromRecycleItem(item));
            }
            RecycleDrawer.Visibility = Visibility.Collapsed;
            SetBusy(null);
            Visibility = Visibility.Visible;
            // false: the redo stack is already empty and nothing is pushed, so no history is
            // involved.
            AfterChange(false);
            // An out-of-range focus index is ignored. Scrolling waits until Loaded priority
            // because the grid has no layout for the new items yet.
            if (focusIndex >= 0 && focusIndex < Slots.Count)
            {
                SelectOnly(Slots[focusIndex]);
                Dispatcher.BeginInvoke(new Action(() => ScrollSlotIntoView(Slots[focusIndex], true)), DispatcherPriority.Loaded);
            }
            IEasingFunction ease = DesignTokens.EaseOut;
            Duration duration = DesignTokens.MotionBase;
            // Scales from 1.06 down to 1 about a point centered horizontally and a third of the
            // way down, while opacity goes from 0 to 1.
            EnterScale.CenterX = ActualWidth / 2d;
            EnterScale.CenterY = ActualHeight / 3d;
            EnterScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.06, 1d, duration) { EasingFunction = ease });
            EnterScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.06, 1d, duration) { EasingFunction = ease });
            BeginAnimation(OpacityProperty, new DoubleAnimation(0d, 1d, duration));
            Focus();
            Keyboard.Focus(this);
        }

        public Task ReleaseFilesAsync()
        {
            return _renderer.ReleaseAsync();
        }

        /// <summary>
        /// Hides the view and closes the preview without reselecting anything. It waits for the
        /// renderer to release its files before emptying the temp folder, then clears collections,
        /// history and pointer state.
        /// </summary>
        public async Task CloseAsync()
        {
            Visibility = Visibility.Collapsed;
            ClosePreview(false);
            _thumbTimer.Stop();
            await _renderer.ReleaseAsync();
            Slots.Clear();
            RecycleSlots.Clear();
            ImagePageBuilder.ClearTempDir();
            _initialOrder.Clear();
            _undo.Clear();
            _redo.Clear();
            _anchor = null;
            _cursor = null;
            _pressedSlot = null;
            SetBusy(null);
        }

        /// <summary>
        /// A non-null text turns busy on and shows it; null turns it off. The split export button
        /// is re-evaluated because its enabled state depends on busy.
        /// </summary>
        public void SetBusy(string text)
        {
            _busy = text != null;
            BusyOverlay.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
            if (text != null)
                BusyText.Text = text;
            if (_cutMode)
                SplitExportButton.IsEnabled = !_busy && Segments().Count > 1;
        }

        /// <summary>
        /// A recycled page comes from a one-page PDF, so it is read at SourceIndex 0. OriginalIndex
        /// −1 marks it as not from the current document, and RestoreIndex remembers where it sat;
        /// the label shows that index plus one.
        /// </summary>
        private static PageSlot FromRecycleItem(PageRecycleItem item)
        {
            return new PageSlot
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
                SourceLabel = Loc.F("回收区 · 原第 {0} 页", item.OriginalPageIndex + 1),
                Note = Loc.F("删除于 {0:yyyy-MM-dd HH:mm}", item.DeletedAt)
            };
        }

        /// <summary>
        /// Null, empty or unreadable stroke data all give an empty collection, so callers always
        /// get something they can show.
        /// </summary>
        internal static StrokeCollection DeserializeStrokes(byte[] data)
        {
            if (data == null || data.Length == 0)
                return new StrokeCollection();
            try
            {
                using (var stream = new MemoryStream(data))
                    return new StrokeCollection(stream);
            }
            catch
            {
                return new StrokeCollection();
            }
        }

        // ---- 状态刷新 ----

        private void AfterChange(bool pushedUndo = true)
        {
            if (pushedUndo)
                _redo.Clear();
            for (int i = 0; i < Slots.Count; i++)
                Slots[i].Position = i + 1;
            UndoButton.IsEnabled = _undo.Count > 0;
            RedoButton.IsEnabled = _redo.Count > 0;
            // Apply needs changes and at least one remaining page.
            ApplyButton.IsEnabled = HasChanges && Slots.Count > 0;
            EmptyHint.Visibility = Slots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RecycleButtonText.Text = RecycleSlots.Count > 0 ? Loc.F("回收区（{0}）", RecycleSlots.Count) : Loc.T("回收区");
            FitToolStrip();
            RecycleEmptyHint.Visibility = RecycleSlots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClearRecycleButton.IsEnabled = RecycleSlots.Count > 0;
            UpdateSelectionUi();
            UpdateCuts();
            ScheduleThumbnails();
        }

        /// <summary>
        /// Enables selection-dependent buttons and builds the summary from parts: total pages,
        /// selected count, removed baseline pages (with how many carry strokes), inserted pages, a
        /// generic unapplied-changes note, and the segment count in cut mode.
        /// </summary>
        private void UpdateSelectionUi()
        {
            int selectedCount = Slots.Count(s => s.IsSelected);
            bool any = selectedCount > 0;
            RotateLeftButton.IsEnabled = any;
            RotateRightButton.IsEnabled = any;
            DeleteButton.IsEnabled = any;
            ExtractButton.IsEnabled = any;
            ExtractMenuButton.IsEnabled = any;
            ScanAdjustButton.IsEnabled = any;
            FitA4Button.IsEnabled = any;
            SelectAllCheck.IsEnabled = Slots.Count > 0;
            // Three-state check: false with none selected, true with all selected, otherwise null
            // (indeterminate).
            SelectAllCheck.IsChecked = selectedCount == 0 ? false : selectedCount == Slots.Count ? true : (bool?)null;

            var parts = new List<string> { Loc.F("共 {0} 页", Slots.Count) };
            if (selectedCount > 0)
                parts.Add(Loc.F("已选 {0} 页", selectedCount));
            var kept = new HashSet<PageSlot>(Slots);
            // Removed means present at Open but no longer in the list, found by reference; slots
            // inserted and then deleted again are never counted.
            var removed = _initialOrder.Where(s => !kept.Contains(s)).ToList();
            if (removed.Count > 0)
            {
                int marked = removed.Count(s => s.HasStrokes);
                parts.Add(marked > 0
                    ? Loc.F("删除 {0} 页（{1} 页带标记，应用后进回收区）", removed.Count, marked)
                    : Loc.F("删除 {0} 页", removed.Count));
            }
            int inserted = Slots.Count(s => s.IsForeign);
            if (inserted > 0)
                parts.Add(Loc.F("插入 {0} 页", inserted));
            // The generic note appears only when the change is just reordering or rotation.
            if (removed.Count == 0 && inserted == 0 && HasChanges)
                parts.Add(Loc.T("有未应用的修改"));
            if (_cutMode && Segments().Count > 1)
                parts.Add(Loc.F("切成 {0} 份", Segments().Count));
            SummaryText.Text = string.Join(" · ", parts);
        }

        // ---- 撤销 / 重做 ----

        private Snapshot Capture()
        {
            var rotations = new Dictionary<PageSlot, int>();
            foreach (var slot in Slots)
                rotations[slot] = slot.ExtraRotation;
            foreach (var slot in RecycleSlots)
                rotations[slot] = slot.ExtraRotation;
            return new Snapshot(Slots.ToList(), rotations, RecycleSlots.ToList());
        }

        private void PushUndo()
        {
            _undo.Push(Capture());
        }

        /// <summary>
        /// Rebuilds both collections in place, then writes back each recorded rotation.
        /// </summary>
        private void Restore(Snapshot snap)
        {
            SyncCollection(Slots, snap.Order);
            SyncCollection(RecycleSlots, snap.Recycle);
            foreach (var pair in snap.Rotations)
                pair.Key.ExtraRotation = pair.Value;
        }

        /// <summary>
        /// Makes target equal desired using removals, moves and inserts instead of clearing, so
        /// existing item containers are reused. Example: target [A,B,C] with desired [C,A] removes
        /// B to get [A,C], then moves C from 1 to 0. It expects desired to have no duplicates.
        /// </summary>
        private static void SyncCollection(ObservableCollection<PageSlot> target, List<PageSlot> desired)
        {
            var wanted = new HashSet<PageSlot>(desired);
            for (int i = target.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(target[i]))
                    target.RemoveAt(i);
            }
            for (int i = 0; i < desired.Count; i++)
            {
                if (i >= target.Count || target[i] != desired[i])
                {
                    int existing = target.IndexOf(desired[i]);
                    if (existing >= 0)
                        target.Move(existing, i);
                    else
                        target.Insert(i, desired[i]);
                }
            }
        }

        /// <summary>
        /// The current state goes to the redo stack before the older one is restored, so Redo can
        /// return to it.
        /// </summary>
        private void Undo()
        {
            if (_busy || _undo.Count == 0)
                return;
            _redo.Push(Capture());
            Restore(_undo.Pop());
            AfterChange(false);
        }

        private void Redo()
        {
            if (_busy || _redo.Count == 0)
                return;
            _undo.Push(Capture());
            Restore(_redo.Pop());
            AfterChange(false);
        }

        // ---- 选择 ----

        private List<PageSlot> Selected()
        {
            // Returned in grid order, which later code relies on for first and last selected.
            return Slots.Where(s => s.IsSelected).ToList();
        }

        /// <summary>
        /// Also moves the range anchor and keyboard cursor to the slot.
        /// </summary>
        private void SelectOnly(PageSlot slot)
        {
            foreach (var s in Slots)
                s.IsSelected = s == slot;
            _anchor = slot;
            _cursor = slot;
            UpdateSelectionUi();
        }

        /// <summary>
        /// Selects everything between the anchor and the target; with no anchor in the list only
        /// the target is chosen. Non-additive clears the rest. Example: anchor at index 2 and
        /// target at 5 select 2–5.
        /// </summary>
        private void SelectRange(PageSlot to, bool additive)
        {
            _cursor = to;
            int anchorIndex = _anchor != null ? Slots.IndexOf(_anchor) : -1;
            int toIndex = Slots.IndexOf(to);
            if (anchorIndex < 0)
                anchorIndex = toIndex;
            int lo = Math.Min(anchorIndex, toIndex);
            int hi = Math.Max(anchorIndex, toIndex);
            for (int i = 0; i < Slots.Count; i++)
            {
                if (i >= lo && i <= hi)
                    Slots[i].IsSelected = true;
                else if (!additive)
                    Slots[i].IsSelected = false;
            }
            UpdateSelectionUi();
        }

        private void ClearSelection()
        {
            foreach (var slot in Slots)
                slot.IsSelected = false;
            UpdateSelectionUi();
        }

        private void SelectAll()
        {
            foreach (var slot in Slots)
                slot.IsSelected = true;
            UpdateSelectionUi();
        }

        // ---- 编辑操作 ----

        private void DeleteSelected()
        {
            var selected = Selected();
            if (_busy || selected.Count == 0)
                return;
            // Read before removal, because removal shifts indices.
            int firstIndex = Slots.IndexOf(selected[0]);
            PushUndo();
            foreach (var slot in selected)
            {
                slot.IsSelected = false;
                Slots.Remove(slot);
                if (slot.RecycleId > 0L && !RecycleSlots.Contains(slot))
                    RecycleSlots.Insert(0, slot);
            }
            if (Slots.Count > 0)
                SelectOnly(Slots[Math.Min(firstIndex, Slots.Count - 1)]);
            AfterChange(true);
        }

        /// <summary>
        /// Adds the delta to ExtraRotation without wrapping, so four right turns leave 360.
        /// </summary>
        private void RotateSelected(int delta)
        {
            var selected = Selected();
            if (_busy || selected.Count == 0)
                return;
            PushUndo();
            foreach (var slot in selected)
                slot.ExtraRotation += delta;
            AfterChange(true);
        }

        /// <summary>
        /// insertIndex is a gap index in the full list; it is converted to a gap among the
        /// unselected slots and the selection is inserted there as a block, keeping its order.
        /// Example: [A,B,C,D,E] with B and D selected and insertIndex 2: one unselected slot (A)
        /// lies before the gap, giving [A,B,D,C,E]. A move that changes nothing records no undo.
        /// </summary>
        private void MoveSelectedTo(int insertIndex)
        {
            var selected = Selected();
            if (_busy || selected.Count == 0)
                return;
            var rest = Slots.Where(s => !s.IsSelected).ToList();
            int target = Slots.Take(Math.Clamp(insertIndex, 0, Slots.Count)).Count(s => !s.IsSelected);
            var order = new List<PageSlot>(rest);
            order.InsertRange(target, selected);
            if (order.SequenceEqual(Slots))
                return;
            PushUndo();
            SyncCollection(Slots, order);
            AfterChange(true);
        }

        /// <summary>
        /// Inserts at the clamped index as one undoable step and leaves only the new slots
        /// selected. The scroll is deferred until the new containers have been laid out.
        /// </summary>
        private void InsertSlots(List<PageSlot> newSlots, int index)
        {
            if (newSlots.Count == 0)
                return;
            index = Math.Clamp(index, 0, Slots.Count);
            PushUndo();
            for (int i = 0; i < newSlots.Count; i++)
                Slots.Insert(index + i, newSlots[i]);
            foreach (var slot in Slots)
                slot.IsSelected = false;
            foreach (var slot in newSlots)
                slot.IsSelected = true;
            _anchor = newSlots[0];
            AfterChange(true);
            var first = newSlots[0];
            Dispatcher.BeginInvoke(new Action(() => ScrollSlotIntoView(first, false)), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Returns false only when busy; true does not mean any page was added.
        /// </summary>
        public async Task<bool> AppendFilesAsync(IReadOnlyList<string> paths)
        {
            if (_busy)
                return false;
            await InsertFilesAsync(paths, Slots.Count);
            return true;
        }

        /// <summary>
        /// The gap after the last selected slot, or the end of the list when nothing is selected.
        /// </summary>
        private int InsertIndexAfterSelection()
        {
            var selected = Selected();
            if (selected.Count <= 0)
                return Slots.Count;
            return Slots.IndexOf(selected[selected.Count - 1]) + 1;
        }

        /// <summary>
        /// Filters to PDFs and images, loads them on a worker thread while busy, turns each
        /// successful file into slots, reports failures together, and inserts everything in one
        /// undoable step.
        /// </summary>
        private async Task InsertFilesAsync(IEnumerable<string> paths, int index)
        {
            if (_busy || _db == null)
                return;
            // The database is captured before the background work, so the loader uses the instance
            // current at the start.
            var db = _db;
            var files = paths.Where(IsInsertable).ToList();
            if (files.Count == 0)
                return;
            // Image pages are sized to match the page next to the insertion point, measured before
            // busy begins.
            double widthPt = ReferenceWidthPt(index);
            SetBusy(Loc.T("正在读取插入的文件"));
            List<ForeignDoc> docs;
            try
            {
                docs = await Task.Run(() => files
                    .Select(p => ImagePageBuilder.IsImage(p) ? LoadImage(p, widthPt) : LoadForeign(p, db))
                    .ToList());
            }
            finally
            {
                // In finally so busy clears even if loading throws; the exception still propagates
                // to the caller.
                SetBusy(null);
            }

            var newSlots = new List<PageSlot>();
            var failures = new List<string>();
            foreach (var doc in docs)
            {
                if (doc.Error != null)
                {
                    failures.Add(Path.GetFileName(doc.Path) + "：" + doc.Error);
                    continue;
                }
                string name = Path.GetFileNameWithoutExtension(doc.Path);
                if (doc.ImagePages != null)
                {
                    for (int k = 0; k < doc.ImagePages.Count; k++)
                    {
                        string label = doc.ImagePages.Count > 1
                            ? Loc.F("图片 · {0} · 第 {1} 帧", name, k + 1)
                            : Loc.F("图片 · {0}", name);
                        // Only a single-frame image keeps its file path as the scan origin; frames
                        // of a multi-frame image do not.
                        newSlots.Add(ImageSlot(doc.ImagePages[k], label, null, doc.ImagePages.Count == 1 ? doc.Path : null));
                    }
                }
                else
                {
                    for (int page = 0; page < doc.Sizes.Count; page++)
                    {
                        // Pages without stored annotations get the default tuple, so strokes are
                        // null and rotation is 0.
                        doc.Annotations.TryGetValue(page, out var annotation);
                        byte[] strokes = annotation.Item1;
                        newSlots.Add(new PageSlot
                        {
                            SourcePath = doc.Path,
                            SourceKey = doc.Key,
                            SourceIndex = page,
                            OriginalIndex = -1,
                            BaseWidth = doc.Sizes[page].Width / 72d * 96d,
                            BaseHeight = doc.Sizes[page].Height / 72d * 96d,
                            BaseRotation = (annotation.Item2 % 360 + 360) % 360,
                            StrokeData = strokes != null && strokes.Length > 0 ? strokes : null,
                            DisplayStrokes = DeserializeStrokes(strokes),
                            SourceLabel = Loc.F("{0} · 第 {1} 页", name, page + 1)
                        });
                    }
                }
            }
            if (failures.Count > 0)
            {
                Logger.Log("[页面管理] 无法插入的文件: " + string.Join(" | ", failures));
                Toast.Warning(Loc.F("有 {0} 个文件无法插入", failures.Count));
            }
            InsertSlots(newSlots, index);
        }

        private static bool IsInsertable(string path)
        {
            return string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase) || ImagePageBuilder.IsImage(path);
        }

        /// <summary>
        /// Uses the slot before the gap, or failing that the one at the gap, or 595 pt (A4 width)
        /// for an empty list. Width is the displayed width, so a quarter-turned page uses its
        /// height. Example: BaseHeight 1122.5 at rotation 90 gives 841.9 pt.
        /// </summary>
        private double ReferenceWidthPt(int index)
        {
            PageSlot reference = index - 1 >= 0 && index - 1 < Slots.Count
                ? Slots[index - 1]
                : index < Slots.Count ? Slots[index] : null;
            if (reference == null)
                return 595d;
            return (reference.TotalRotation % 180 == 0 ? reference.BaseWidth : reference.BaseHeight) / 96d * 72d;
        }

        private static PageSlot ImageSlot(ImagePageBuilder.ImagePage page, string label, ScanState scan = null, string origin = null)
        {
            return new PageSlot
            {
                SourcePath = page.Path,
                SourceKey = null,
                SourceIndex = 0,
                OriginalIndex = -1,
                BaseWidth = page.WidthPt / 72d * 96d,
                BaseHeight = page.HeightPt / 72d * 96d,
                SourceLabel = label,
                Scan = scan,
                ScanOrigin = origin
            };
        }

        /// <summary>
        /// An image that yields no pages, or one that throws, becomes an error entry instead of
        /// stopping the batch.
        /// </summary>
        private static ForeignDoc LoadImage(string path, double widthPt)
        {
            try
            {
                var pages = ImagePageBuilder.BuildFromFile(path, widthPt);
                return pages.Count == 0
                    ? new ForeignDoc(path, null, new List<Size>(), new Dictionary<int, (byte[], int)>(), Loc.T("读不出图像"))
                    : new ForeignDoc(path, null, new List<Size>(), new Dictionary<int, (byte[], int)>(), null, pages);
            }
            catch (Exception ex)
            {
                return new ForeignDoc(path, null, new List<Size>(), new Dictionary<int, (byte[], int)>(),
                    Loc.T("无法读取这张图片（") + ex.Message + "）");
            }
        }

        /// <summary>
        /// Clipboard files take priority over clipboard image data. Any failure is logged and shown
        /// as a warning, not thrown.
        /// </summary>
        private async Task PasteAsync()
        {
            if (_busy)
                return;
            int index = InsertIndexAfterSelection();
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    var files = Clipboard.GetFileDropList().Cast<string>().Where(IsInsertable).ToList();
                    if (files.Count > 0)
                        await InsertFilesAsync(files, index);
                    return;
                }
                if (Clipboard.ContainsImage())
                {
                    BitmapSource image = LineClipboardWatcher.ReadImage();
                    if (image == null)
                        return;
                    var page = ImagePageBuilder.BuildFromBitmap(image, ReferenceWidthPt(index));
                    InsertSlots(new List<PageSlot> { ImageSlot(page, Loc.T("图片 · 粘贴的截图")) }, index);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[页面管理] 粘贴失败: " + ex.Message);
                Toast.Warning(Loc.T("粘贴失败"));
            }
        }

        /// <summary>
        /// Page sizes are read and the document disposed before annotations are looked up. If the
        /// annotation lookup fails the file is still inserted without strokes, while failing to
        /// open it produces an error entry.
        /// </summary>
        private static ForeignDoc LoadForeign(string path, AnnotationDatabase db)
        {
            try
            {
                List<Size> sizes;
                using (var doc = AppPdfDocument.Load(path))
                    sizes = doc.PageSizes.ToList();
                if (sizes.Count == 0)
                    return new ForeignDoc(path, null, sizes, new Dictionary<int, (byte[], int)>(), Loc.T("没有页面"));
                string key = null;
                var annotations = new Dictionary<int, (byte[], int)>();
                try
                {
                    key = FileKeyMigration.ResolveKey(path, db);
                    annotations = db.GetAllPageAnnotationBytes(key);
                }
                catch (Exception ex)
                {
                    Logger.Log("[页面管理] 读取插入文件的标记失败（按无标记插入）" + Path.GetFileName(path) + ": " + ex.Message);
                }
                return new ForeignDoc(path, key, sizes, annotations, null);
            }
            catch (Exception ex)
            {
                return new ForeignDoc(path, null, new List<Size>(), new Dictionary<int, (byte[], int)>(), ex.Message);
            }
        }

        // ---- 回收区 ----

        private void RestoreFromRecycle(PageSlot slot)
        {
            if (_busy || !RecycleSlots.Contains(slot))
                return;
            int index = Math.Clamp(slot.RestoreIndex, 0, Slots.Count);
            PushUndo();
            RecycleSlots.Remove(slot);
            slot.ExtraRotation = 0;
            Slots.Insert(index, slot);
            foreach (var s in Slots)
                s.IsSelected = s == slot;
            _anchor = slot;
            AfterChange(true);
            Dispatcher.BeginInvoke(new Action(() => ScrollSlotIntoView(slot, true)), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Permanent and not undoable: each item's database row is deleted first, then its page
        /// file if possible. If the database delete fails the item stays in the list; otherwise it
        /// leaves the list and every history snapshot.
        /// </summary>
        private void PurgeRecycle(IReadOnlyList<PageSlot> items)
        {
            if (_db == null || items.Count == 0)
                return;
            foreach (var item in items)
            {
                try
                {
                    _db.DeleteRecycleItem(item.RecycleId);
                    try
                    {
                        if (File.Exists(item.SourcePath))
                            File.Delete(item.SourcePath);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"[页面管理] 删除回收区条目失败 #{item.RecycleId}: {ex.Message}");
                    continue;
                }
                RecycleSlots.Remove(item);
                PurgeFromHistory(item);
            }
            AfterChange(false);
        }

        /// <summary>
        /// A stack enumerates from top to bottom, so it is reversed before re-pushing to keep the
        /// original order with the slot filtered out of every snapshot.
        /// </summary>
        private void PurgeFromHistory(PageSlot slot)
        {
            foreach (var stack in new[] { _undo, _redo })
            {
                var rebuilt = stack.Reverse()
                    .Select(s => new Snapshot(
                        s.Order.Where(x => x != slot).ToList(),
                        s.Rotations.Where(kv => kv.Key != slot).ToDictionary(kv => kv.Key, kv => kv.Value),
                        s.Recycle.Where(x => x != slot).ToList()))
                    .ToList();
                stack.Clear();
                foreach (var snapshot in rebuilt)
                    stack.Push(snapshot);
            }
        }

        // ---- 按钮 ----

        public void RequestExit(int? jumpTo = null)
        {
            if (_busy)
                return;
            if (HasChanges && ThemedMessageBox.Show(Window.GetWindow(this),
                    Loc.T("页面管理中有未应用的修改，退出后将丢弃这些修改。\n\n是否退出？"),
                    Loc.T("退出页面管理"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            ExitRequested?.Invoke(this, jumpTo);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            RequestExit();
        }

        /// <summary>
        /// Checks the button state because Ctrl+S calls this directly, bypassing the button.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || !ApplyButton.IsEnabled)
                return;
            ApplyRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            Undo();
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            Redo();
        }

        private void RotateLeft_Click(object sender, RoutedEventArgs e)
        {
            RotateSelected(-90);
        }

        private void RotateRight_Click(object sender, RoutedEventArgs e)
        {
            RotateSelected(90);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelected();
        }

        private async void Insert_Click(object sender, RoutedEventArgs e)
        {
            await PickAndInsertAsync(InsertIndexAfterSelection());
        }

        private async Task PickAndInsertAsync(int index)
        {
            if (_busy)
                return;
            var dialog = new OpenFileDialog
            {
                Filter = Loc.F("PDF 和图片|*.pdf;{0}|PDF 文件 (*.pdf)|*.pdf|图片|{1}", ImagePageBuilder.FilterPattern, ImagePageBuilder.FilterPattern),
                Multiselect = true,
                Title = Loc.T("选择要插入的 PDF 或图片")
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;
            await InsertFilesAsync(dialog.FileNames, index);
        }

        /// <summary>
        /// While busy the click has already toggled the check box, so the state is just re-synced.
        /// Otherwise it toggles between all and none.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                UpdateSelectionUi();
                return;
            }
            if (Slots.Count > 0 && Slots.All(s => s.IsSelected))
            {
                ClearSelection();
                return;
            }
            SelectAll();
        }

        private void ScanAdjust_Click(object sender, RoutedEventArgs e)
        {
            _ = ScanAdjustSelectedAsync();
        }

        private void FitA4_Click(object sender, RoutedEventArgs e)
        {
            _ = FitA4SelectedAsync();
        }

        /// <summary>
        /// Fits selected pages to A4 on a worker thread and replaces each changed page with a new
        /// slot whose strokes are scaled by the same factor. Pages that need no change return no
        /// result and stay as they are.
        /// </summary>
        internal async Task FitA4SelectedAsync()
        {
            var selected = Selected();
            if (_busy || selected.Count == 0)
                return;
            SetBusy(Loc.T("正在调整页面大小"));
            List<PageFitter.FitResult> results;
            try
            {
                results = await Task.Run(() => PageFitter.Fit(selected, (i, n) =>
                {
                    // Progress arrives on the worker thread and is sent to the UI thread, and only
                    // shown for batches larger than one while still busy.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_busy && n > 1)
                            BusyText.Text = Loc.F("正在调整页面大小 {0}/{1}", Math.Min(i + 1, n), n);
                    }));
                }));
            }
            catch (Exception ex)
            {
                Logger.Log($"[页面管理] 适应 A4 失败: {ex}");
                Toast.Warning(Loc.T("调整页面大小失败"));
                // The finally block has already cleared busy when this return runs.
                return;
            }
            finally
            {
                SetBusy(null);
            }

            if (results.Count == 0)
            {
                Toast.Show(selected.Count == 1 ? Loc.T("此页已是 A4") : Loc.T("所选页已经都是 A4"), ToastKind.Info);
                return;
            }
            var pairs = new List<(PageSlot, PageSlot)>();
            foreach (var result in results)
            {
                var original = result.Slot;
                byte[] strokes = PageFitter.ScaleStrokeData(original.StrokeData, result.Scale);
                var fitted = new PageSlot
                {
                    SourcePath = result.Path,
                    SourceKey = null,
                    SourceIndex = 0,
                    OriginalIndex = -1,
                    BaseWidth = result.BaseWidth,
                    BaseHeight = result.BaseHeight,
                    BaseRotation = original.BaseRotation,
                    StrokeData = strokes,
                    DisplayStrokes = DeserializeStrokes(strokes),
                    SourceLabel = original.IsForeign ? original.SourceLabel : Loc.F("A4 · 原第 {0} 页", original.OriginalIndex + 1),
                    Scan = original.Scan,
                    ScanOrigin = original.ScanOrigin
                };
                // Set after construction so the fitted page keeps the user's extra turns as well
                // as the base rotation.
                fitted.ExtraRotation = original.ExtraRotation;
                pairs.Add((original, fitted));
            }
            ReplaceSlots(pairs);
            int resampled = results.Count(r => r.Kind == PageFitter.FitKind.Resampled);
            var parts = new List<string> { Loc.F("已调整 {0} 页为 A4 大小", results.Count) };
            if (resampled > 0)
                parts.Add(Loc.F("其中 {0} 页图片按 300 dpi 压缩", resampled));
            if (selected.Count > results.Count)
                parts.Add(Loc.F("{0} 页已是 A4，未作调整", selected.Count - results.Count));
            Logger.Log("[页面管理] " + string.Join("；", parts));
        }

        /// <summary>
        /// Checks entitlement, plans sources on a worker thread, lets the scan dialog process them,
        /// and swaps each accepted result in for its page. Pages judged to be text are skipped and
        /// counted.
        /// </summary>
        private async Task ScanAdjustSelectedAsync()
        {
            var selected = Selected();
            if (_busy || selected.Count == 0)
                return;
            Window owner = Window.GetWindow(this);
            if (!Entitlements.Require("scan_enhance", owner))
                return;
            SetBusy(Loc.T("正在检查所选页"));
            List<ScanTarget> planned;
            try
            {
                planned = await Task.Run(() => PlanScan(selected));
            }
            catch (Exception ex)
            {
                Logger.Log("[页面管理] 图片处理检查页面失败: " + ex.Message);
                Toast.Warning(Loc.T("读取所选页失败"));
                return;
            }
            finally
            {
                SetBusy(null);
            }

            // Planning returns null for pages that are not image pages; those are the skipped
            // ones.
            var targets = planned.Where(t => t != null).ToList();
            int skipped = planned.Count - targets.Count;
            if (targets.Count == 0)
            {
                Toast.Warning(selected.Count == 1 ? Loc.T("本页为文字页，无需切边与美化") : Loc.T("所选页均为文字页，无需切边与美化"));
                return;
            }
            var window = new DocScanWindow(targets.Select(t => t.Request),
                targets.Count == 1 ? Loc.T("替换此页") : Loc.F("替换 {0} 页", targets.Count))
            {
                Owner = owner
            };
            if (window.ShowDialog() != true)
                return;
            var pairs = new List<(PageSlot, PageSlot)>();
            // Results are matched to targets by position; entries without a value were not
            // accepted and keep their pages.
            for (int k = 0; k < targets.Count && k < window.Results.Count; k++)
            {
                var result = window.Results[k];
                if (!result.HasValue)
                    continue;
                var target = targets[k];
                var replacement = ImageSlot(result.Value.Item1, target.Label, result.Value.Item2);
                replacement.ExtraRotation = target.KeepRotation;
                pairs.Add((target.Slot, replacement));
            }
            if (pairs.Count == 0)
                return;
            ReplaceSlots(pairs);
            var parts = new List<string> { pairs.Count == 1 ? Loc.T("已替换此页") : Loc.F("已替换 {0} 页", pairs.Count) };
            if (skipped > 0)
                parts.Add(Loc.F("跳过 {0} 页文字页", skipped));
            // Pages from the open document that carry strokes and pages inserted from elsewhere
            // that carry strokes are reported differently; only the second case also shows a
            // warning.
            int markedOwn = pairs.Count(p => p.Item1.HasStrokes && !p.Item1.IsForeign);
            if (markedOwn > 0)
                parts.Add(Loc.F("{0} 页带有标记，应用后移入回收区，可恢复", markedOwn));
            bool lostForeignMarks = pairs.Any(p => p.Item1.HasStrokes && p.Item1.IsForeign);
            if (lostForeignMarks)
                parts.Add(Loc.T("插入页的标记未能保留"));
            Logger.Log("[页面管理] " + string.Join("；", parts));
            if (lostForeignMarks)
                Toast.Warning(Loc.T("插入页的标记未能保留"));
        }

        /// <summary>
        /// Picks a scan source for each slot in this order: its existing scan state, then its
        /// original image file, then a render of the PDF page if that page is an image page;
        /// otherwise it adds null. Documents are opened once per path (case-insensitive) and
        /// disposed in finally.
        /// </summary>
        private static List<ScanTarget> PlanScan(List<PageSlot> slots)
        {
            var docs = new Dictionary<string, AppPdfDocument.ThreadLocalDocument>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var targets = new List<ScanTarget>();
                foreach (var slot in slots)
                {
                    string label = slot.IsForeign
                        ? slot.SourceLabel ?? Loc.T("图片处理")
                        : Loc.F("图片处理 · 原第 {0} 页", slot.OriginalIndex + 1);
                    string caption = Loc.F("第 {0} 页", slot.Position);
                    double widthPt = slot.BaseWidth / 96d * 72d;
                    if (slot.Scan != null && File.Exists(slot.Scan.SourcePath))
                    {
                        var state = slot.Scan;
                        // The scan state is passed in, so the dialog can carry on from earlier
                        // adjustments.
                        targets.Add(new ScanTarget(slot, new ScanRequest(() => state.SourcePath, caption, widthPt, state), slot.ExtraRotation, label));
                    }
                    else if (slot.ScanOrigin != null && File.Exists(slot.ScanOrigin))
                    {
                        string origin = slot.ScanOrigin;
                        targets.Add(new ScanTarget(slot, new ScanRequest(() => origin, caption, widthPt, null), slot.ExtraRotation, label));
                    }
                    else
                    {
                        if (!docs.TryGetValue(slot.SourcePath, out var doc))
                            docs[slot.SourcePath] = doc = new AppPdfDocument.ThreadLocalDocument(slot.SourcePath);
                        if (!doc.IsImagePage(slot.SourceIndex))
                        {
                            targets.Add(null);
                        }
                        else
                        {
                            // The rendered source already includes the page's total rotation, so
                            // the width is the rotated one and the kept rotation is 0.
                            double rotatedWidthPt = (slot.TotalRotation % 180 == 0 ? slot.BaseWidth : slot.BaseHeight) / 96d * 72d;
                            var source = slot;
                            // The render is passed as a callback and is not done during planning.
                            targets.Add(new ScanTarget(slot, new ScanRequest(() => RenderScanSource(source), caption, rotatedWidthPt, null), 0, label));
                        }
                    }
                }
                return targets;
            }
            finally
            {
                foreach (var doc in docs.Values)
                    doc.Dispose();
            }
        }

        /// <summary>
        /// Renders the page with its rotation at 300 DPI, or less if the longer side would pass
        /// 4000 px, and saves it as a JPEG under a unique name in the temp folder. Example: 595 ×
        /// 842 pt uses min(4.17, 4.75) = 4.17, about 2479 × 3508 px.
        /// </summary>
        private static string RenderScanSource(PageSlot slot)
        {
            using (var doc = new AppPdfDocument.ThreadLocalDocument(slot.SourcePath))
            {
                Size size = doc.GetPageSize(slot.SourceIndex);
                double scale = Math.Min(300d / 72d, 4000d / Math.Max(1d, Math.Max(size.Width, size.Height)));
                BitmapSource bitmap = doc.RenderToBitmapSource(slot.SourceIndex, scale, slot.TotalRotation);
                var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
                // Converted to 24-bit BGR before encoding, which drops any alpha channel.
                encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0d)));
                Directory.CreateDirectory(ImagePageBuilder.TempDir);
                string path = Path.Combine(ImagePageBuilder.TempDir, $"scan_src_{Guid.NewGuid():N}.jpg");
                using (var stream = File.Create(path))
                    encoder.Save(stream);
                return path;
            }
        }

        /// <summary>
        /// Swaps each old slot for its new one at the same index in one undoable step, skipping old
        /// slots no longer present, and selects the new ones. Callers must pass at least one pair,
        /// because the anchor is taken from the first.
        /// </summary>
        private void ReplaceSlots(List<(PageSlot, PageSlot)> pairs)
        {
            PushUndo();
            foreach (var (oldSlot, newSlot) in pairs)
            {
                int index = Slots.IndexOf(oldSlot);
                if (index < 0)
                    continue;
                oldSlot.IsSelected = false;
                Slots.RemoveAt(index);
                Slots.Insert(index, newSlot);
                // A replaced slot that came from the recycle list goes back there, as in
                // DeleteSelected.
                if (oldSlot.RecycleId > 0L && !RecycleSlots.Contains(oldSlot))
                    RecycleSlots.Insert(0, oldSlot);
            }
            foreach (var slot in Slots)
                slot.IsSelected = false;
            foreach (var pair in pairs)
                pair.Item2.IsSelected = true;
            _anchor = pairs[0].Item2;
            AfterChange(true);
        }

        private void Extract_Click(object sender, RoutedEventArgs e)
        {
            Extract(PageExtractMode.SinglePdf);
        }

        private void Extract(PageExtractMode mode)
        {
            var selected = Selected();
            if (_busy || selected.Count == 0)
                return;
            ExtractRequested?.Invoke(this, (selected, mode));
        }

        private void ExtractMenu_Click(object sender, RoutedEventArgs e)
        {
            // The dropdown opens only when extracting is possible, mirroring ExtractMenuButton's
            // enabled rule.
            if (_busy || Selected().Count == 0)
                return;
            var menu = new ContextMenu { PlacementTarget = ExtractButton, Placement = PlacementMode.Bottom };
            foreach (var item in ExtractMenuItems())
                menu.Items.Add(item);
            menu.IsOpen = true;
        }

        private List<MenuItem> ExtractMenuItems()
        {
            return new List<MenuItem>
            {
                MenuItemFor(Loc.T("提取为一个 PDF"), "FileOutputIcon", null, () => Extract(PageExtractMode.SinglePdf)),
                MenuItemFor(Loc.T("每页提取为一个 PDF"), "FileIcon", null, () => Extract(PageExtractMode.PdfPerPage)),
                MenuItemFor(Loc.T("每页提取为一张图片"), "ImageIcon", null, () => Extract(PageExtractMode.ImagePerPage))
            };
        }

        private void RecycleToggle_Click(object sender, RoutedEventArgs e)
        {
            // Thumbnails are re-planned because recycle thumbnails are only wanted while the
            // drawer is open.
            RecycleDrawer.Visibility = RecycleDrawer.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            ScheduleThumbnails();
        }

        private void RecycleRestore_Click(object sender, RoutedEventArgs e)
        {
            // The slot comes from the button's Tag, set by the recycle item template.
            if ((sender as FrameworkElement)?.Tag is PageSlot slot)
                RestoreFromRecycle(slot);
        }

        private void RecyclePurge_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || !((sender as FrameworkElement)?.Tag is PageSlot slot))
                return;
            if (ThemedMessageBox.Show(Window.GetWindow(this),
                    Loc.F("永久删除「{0}」？\n此页及其标记将无法恢复。", slot.SourceLabel),
                    Loc.T("彻底删除"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                PurgeRecycle(new[] { slot });
        }

        private void ClearRecycle_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || RecycleSlots.Count == 0)
                return;
            if (ThemedMessageBox.Show(Window.GetWindow(this),
                    Loc.F("永久删除回收区中的全部 {0} 页？\n这些页面及其标记将无法恢复。", RecycleSlots.Count),
                    Loc.T("清空回收区"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                PurgeRecycle(RecycleSlots.ToList());
        }

        // ---- 键盘 ----

        private void View_KeyDown(object sender, KeyEventArgs e)
        {
            if (_busy)
            {
                e.Handled = true;
                return;
            }
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (IsPreviewOpen)
            {
                switch (key)
                {
                    case Key.PageUp:
                    case Key.Left:
                    case Key.Up:
                        StepPreview(-1);
                        break;
                    case Key.PageDown:
                    case Key.Right:
                    case Key.Down:
                        StepPreview(1);
                        break;
                    case Key.Home:
                        StepPreviewTo(0);
                        break;
                    case Key.End:
                        StepPreviewTo(Slots.Count - 1);
                        break;
                    case Key.Enter:
                    case Key.Escape:
                    case Key.Space:
                        ClosePreview(true);
                        break;
                }
                e.Handled = true;
                return;
            }

            switch (key)
            {
                case Key.Back:
                case Key.Delete:
                    DeleteSelected();
                    break;
                case Key.Escape:
                    RequestExit();
                    break;
                case Key.Space:
                    // Space previews the keyboard cursor, or else the first selected slot, and
                    // does nothing if that slot has left the list.
                    var target = _cursor ?? Selected().FirstOrDefault();
                    if (target == null || !Slots.Contains(target))
                        return;
                    OpenPreview(target);
                    break;
                case Key.Left:
                    MoveFocus(-1, shift);
                    break;
                case Key.Right:
                    MoveFocus(1, shift);
                    break;
                case Key.Up:
                    // Up and Down move a whole row by the panel's column count.
                    MoveFocus(-Columns(), shift);
                    break;
                case Key.Down:
                    MoveFocus(Columns(), shift);
                    break;
                case Key.Home:
                    if (Slots.Count <= 0)
                        return;
                    MoveFocusTo(0, shift);
                    break;
                case Key.End:
                    if (Slots.Count <= 0)
                        return;
                    MoveFocusTo(Slots.Count - 1, shift);
                    break;
                case Key.A when ctrl:
                    SelectAll();
                    break;
                case Key.Z when ctrl:
                    // Ctrl+Shift+Z is also redo, alongside Ctrl+Y.
                    if (shift)
                        Redo();
                    else
                        Undo();
                    break;
                case Key.Y when ctrl:
                    Redo();
                    break;
                case Key.R when ctrl:
                    RotateSelected(shift ? -90 : 90);
                    break;
                case Key.V when ctrl:
                    _ = PasteAsync();
                    break;
                case Key.S when ctrl:
                    Apply_Click(this, new RoutedEventArgs());
                    break;
                default:
                    // Unhandled keys return early so e.Handled stays false.
                    return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Starts from the cursor, else the first selected slot, else goes to index 0; the target
        /// is clamped. Example: cursor at 7 with 4 columns and Up goes to 3; from 2, Up clamps to
        /// 0.
        /// </summary>
        private void MoveFocus(int delta, bool extend)
        {
            if (Slots.Count == 0)
                return;
            int current = _cursor != null ? Slots.IndexOf(_cursor) : -1;
            if (current < 0)
            {
                var selected = Selected();
                current = selected.Count > 0 ? Slots.IndexOf(selected[0]) : -1;
            }
            int next = current < 0 ? 0 : Math.Clamp(current + delta, 0, Slots.Count - 1);
            MoveFocusTo(next, extend);
        }

        /// <summary>
        /// With extend, a non-additive range from the anchor is selected; the cursor moves either
        /// way and the slot is scrolled into view.
        /// </summary>
        private void MoveFocusTo(int index, bool extend)
        {
            var slot = Slots[index];
            if (extend)
                SelectRange(slot, false);
            else
                SelectOnly(slot);
            ScrollSlotIntoView(slot, false);
        }

        // ---- 鼠标 ----

        private PageSlot SlotFromSource(object source)
        {
            for (var current = source as DependencyObject; current != null && current != PagesList;)
            {
                if (current is FrameworkElement element
                    && element.DataContext is PageSlot slot
                    && element is ContentPresenter presenter
                    && PagesList.ItemContainerGenerator.ItemFromContainer(presenter) == slot)
                    return slot;
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Takes focus so keys work after a click. Clicking empty grid clears the selection unless
        /// the click is on a scroll bar. A double-click opens the preview unless the preview closed
        /// within the guard time. Shift selects a range (additive with Ctrl), Ctrl toggles one
        /// card, and a plain press on a selected card postpones the single selection until
        /// mouse-up.
        /// </summary>
        private void PagesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
            var slot = SlotFromSource(e.OriginalSource);
            if (_busy)
                return;
            if (slot == null)
            {
                if (!IsInScrollBar(e.OriginalSource))
                    ClearSelection();
                return;
            }
            // Handled so the list's own selection handling does not run on page cards.
            e.Handled = true;
            if (e.ClickCount == 2)
            {
                if (Environment.TickCount64 - _previewClosedAt > DoubleClickGuardMs)
                    OpenPreview(slot);
                return;
            }
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            _pendingSingleSelect = false;
            if (shift)
            {
                SelectRange(slot, ctrl);
            }
            else if (ctrl)
            {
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
                _pendingSingleSelect = true;
            }
            _pressedSlot = slot;
            _pressPoint = e.GetPosition(this);
        }

        /// <summary>
        /// Starts a drag once the pointer moves past the system drag distance from the press. An
        /// unselected card is selected alone first, so the drag always carries the selection.
        /// DoDragDrop returns only after the drop ends, and then the caret is hidden.
        /// </summary>
        private void PagesList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_pressedSlot == null || e.LeftButton != MouseButtonState.Pressed || _busy)
                return;
            Point position = e.GetPosition(this);
            if (Math.Abs(position.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            var slot = _pressedSlot;
            _pressedSlot = null;
            _pendingSingleSelect = false;
            if (!slot.IsSelected)
                SelectOnly(slot);
            try
            {
                DragDrop.DoDragDrop(PagesList, new DataObject(DragFormat, "pages"), DragDropEffects.Move);
            }
            finally
            {
                DropCaret.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Completes the postponed single selection if no drag started in between.
        /// </summary>
        private void PagesList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_pendingSingleSelect && _pressedSlot != null)
                SelectOnly(_pressedSlot);
            _pendingSingleSelect = false;
            _pressedSlot = null;
        }

        private static bool IsInScrollBar(object source)
        {
            for (var current = source as DependencyObject; current != null;)
            {
                if (current is ScrollBar)
                    return true;
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// A right-click on an unselected card selects only that card, so the menu acts on what was
        /// clicked. Inserted pages cannot be opened in the reader until changes are applied, so
        /// that item stays disabled but still shows its tooltip.
        /// </summary>
        private void PagesList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
            var slot = SlotFromSource(e.OriginalSource);
            if (slot == null || _busy)
                return;
            e.Handled = true;
            if (!slot.IsSelected)
                SelectOnly(slot);
            var menu = new ContextMenu
            {
                PlacementTarget = this,
                Items = { MenuItemFor(Loc.T("放大预览"), "ZoomInIcon", Loc.T("空格"), () => OpenPreview(slot)) }
            };
            // Passes the slot's OriginalIndex as the page to jump to on exit; leaving still goes
            // through the unapplied-changes check.
            var openItem = MenuItemFor(Loc.T("在阅读区打开此页"), "BookOpenIcon", null, () => RequestExit(slot.OriginalIndex));
            if (slot.IsForeign)
            {
                openItem.IsEnabled = false;
                openItem.ToolTip = Loc.T("新插入的页面需应用更改后才能在阅读区打开");
                ToolTipService.SetShowOnDisabled(openItem, true);
            }
            menu.Items.Add(openItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor(Loc.T("左转 90°"), "RotateCcwIcon", "Ctrl+Shift+R", () => RotateSelected(-90)));
            menu.Items.Add(MenuItemFor(Loc.T("右转 90°"), "RotateCwIcon", "Ctrl+R", () => RotateSelected(90)));
            menu.Items.Add(MenuItemFor(Loc.T("删除"), "TrashIcon", "Delete", DeleteSelected));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor(Loc.T("在后面插入文件"), "FilePlusIcon", null, () => _ = PickAndInsertAsync(InsertIndexAfterSelection())));
            menu.IsOpen = true;
        }

        /// <summary>
        /// The icon is added only when both the geometry and the menu icon style resources are
        /// found. The gesture text is only shown; no key binding is created.
        /// </summary>
        private MenuItem MenuItemFor(string header, string iconKey, string gesture, Action action)
        {
            var item = new MenuItem
            {
                Header = header,
                InputGestureText = gesture ?? string.Empty
            };
            if (TryFindResource(iconKey) is Geometry geometry && TryFindResource("MenuIcon") is Style style)
                item.Icon = new Shapes.Path { Data = geometry, Style = style };
            item.Click += (_, _) => action();
            return item;
        }

        // ---- 网格 ----

        private PageGridPanel GetPanel()
        {
            if (_panel != null)
                return _panel;
            _panel = FindDescendant<PageGridPanel>(PagesList);
            return _panel;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first match.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match)
                    return match;
                var nested = FindDescendant<T>(child);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        /// <summary>
        /// Falls back to one column before the panel exists.
        /// </summary>
        private int Columns()
        {
            return GetPanel()?.Columns ?? 1;
        }

        /// <summary>
        /// Gap indices inside the list put the caret at the left edge of that cell. The gap after
        /// the last slot uses the right edge of the last cell. An empty list uses the left edge of
        /// cell 0. The caret is centered horizontally on the edge and inset 6 units from the cell
        /// top.
        /// </summary>
        private void ShowCaret(int index, PageGridPanel panel)
        {
            int count = Slots.Count;
            Rect cell = index < count ? panel.CellRect(index) : panel.CellRect(Math.Max(0, count - 1));
            double x = index < count || count == 0 ? cell.Left : cell.Right;
            Point point = panel.TranslatePoint(new Point(x, cell.Top), CaretLayer);
            DropCaret.Height = CellHeight - 12d;
            Canvas.SetLeft(DropCaret, point.X - DropCaret.Width / 2d);
            Canvas.SetTop(DropCaret, point.Y + 6d);
            DropCaret.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns the dropped files that can be inserted, images included, or an empty list when
        /// the data has no file list.
        /// </summary>
        private static List<string> DroppedPdfs(IDataObject data)
        {
            if (!data.GetDataPresent(DataFormats.FileDrop))
                return new List<string>();
            return ((string[])data.GetData(DataFormats.FileDrop)).Where(IsInsertable).ToList();
        }

        /// <summary>
        /// Internal moves show Move, file drops show Copy, and anything else or any drag while busy
        /// shows None. Near the top or bottom 48 units the grid scrolls by half the depth into that
        /// band. Example: pointer 8 units from the top scrolls up by 20. The caret follows the gap
        /// under the pointer.
        /// </summary>
        private void GridScroll_DragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            bool internalMove = e.Data.GetDataPresent(DragFormat);
            bool files = !internalMove && DroppedPdfs(e.Data).Count > 0;
            if (_busy || !internalMove && !files)
            {
                e.Effects = DragDropEffects.None;
                DropCaret.Visibility = Visibility.Collapsed;
                return;
            }
            e.Effects = internalMove ? DragDropEffects.Move : DragDropEffects.Copy;
            Point position = e.GetPosition(GridScroll);
            if (position.Y < 48d)
                GridScroll.ScrollToVerticalOffset(GridScroll.VerticalOffset - (48d - position.Y) / 2d);
            else if (position.Y > GridScroll.ViewportHeight - 48d)
                GridScroll.ScrollToVerticalOffset(GridScroll.VerticalOffset + (position.Y - (GridScroll.ViewportHeight - 48d)) / 2d);
            var panel = GetPanel();
            if (panel == null)
            {
                DropCaret.Visibility = Visibility.Collapsed;
                return;
            }
            ShowCaret(panel.InsertIndexAt(e.GetPosition(panel)), panel);
        }

        /// <summary>
        /// async void because it is an event handler. Internal drags reorder the selection; file
        /// drops insert at the gap, or at the end if the panel is missing.
        /// </summary>
        private async void GridScroll_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            DropCaret.Visibility = Visibility.Collapsed;
            if (_busy)
                return;
            var panel = GetPanel();
            int index = panel != null ? panel.InsertIndexAt(e.GetPosition(panel)) : Slots.Count;
            if (e.Data.GetDataPresent(DragFormat))
            {
                MoveSelectedTo(index);
                return;
            }
            var files = DroppedPdfs(e.Data);
            if (files.Count > 0)
                await InsertFilesAsync(files, index);
        }

        // ---- 预览 ----

        private void OpenPreview(PageSlot slot)
        {
            if (_busy || !Slots.Contains(slot))
                return;
            _pressedSlot = null;
            _pendingSingleSelect = false;
            PreviewOverlay.Visibility = Visibility.Visible;
            PreviewOverlay.UpdateLayout();
            ShowPreviewPage(slot);
            Focus();
        }

        /// <summary>
        /// Shows the cached thumbnail straight away as a placeholder, resets the recorded bitmap
        /// width so a sharper render is requested, and updates the caption and the previous and
        /// next buttons.
        /// </summary>
        private void ShowPreviewPage(PageSlot slot)
        {
            _previewSlot = slot;
            _previewPixelWidth = 0;
            PreviewPaper.Width = slot.BaseWidth;
            PreviewPaper.Height = slot.BaseHeight;
            PreviewRotate.Angle = slot.TotalRotation;
            PreviewImage.Source = slot.Thumbnail;
            PreviewInk.Strokes = slot.DisplayStrokes;
            int index = Slots.IndexOf(slot);
            string origin = slot.OriginText;
            PreviewCaption.Text = origin != null
                ? Loc.F("第 {0} / {1} 页 · {2}", index + 1, Slots.Count, origin)
                : Loc.F("第 {0} / {1} 页", index + 1, Slots.Count);
            PreviewPrevButton.IsEnabled = index > 0;
            PreviewNextButton.IsEnabled = index < Slots.Count - 1;
            RequestPreviewBitmap();
        }

        /// <summary>
        /// Fits the page as displayed (width and height swapped when turned a quarter) into the
        /// free area and asks for a bitmap wide enough in device pixels, at most 4000. Example:
        /// free area 1448 × 880, an upright 793 × 1122 page and DPI scale 1.25 give scale 0.784 and
        /// a width of 778 px.
        /// </summary>
        private void RequestPreviewBitmap()
        {
            var slot = _previewSlot;
            if (slot == null || !IsPreviewOpen)
                return;
            double availableWidth = PreviewOverlay.ActualWidth - PreviewMargin.Left - PreviewMargin.Right;
            double availableHeight = PreviewOverlay.ActualHeight - PreviewMargin.Top - PreviewMargin.Bottom;
            if (availableWidth <= 0d || availableHeight <= 0d || slot.BaseWidth <= 0d || slot.BaseHeight <= 0d)
                return;
            bool upright = slot.TotalRotation % 180 == 0;
            double shownWidth = upright ? slot.BaseWidth : slot.BaseHeight;
            double shownHeight = upright ? slot.BaseHeight : slot.BaseWidth;
            double scale = Math.Min(availableWidth / shownWidth, availableHeight / shownHeight);
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            int pixelWidth = (int)Math.Min(4000d, Math.Ceiling(slot.BaseWidth * scale * dpi));
            // Skips the render when the current bitmap is already at least 90% of the needed
            // width, so small resizes cause no new render.
            if (_previewPixelWidth >= pixelWidth * 0.9)
                return;
            _renderer.RequestPreview(slot, pixelWidth, (s, bmp) =>
            {
                // Drops results that arrive after the preview moved to another page or closed.
                if (s != _previewSlot || !IsPreviewOpen)
                    return;
                PreviewImage.Source = bmp;
                _previewPixelWidth = bmp.PixelWidth;
            });
        }

        private void StepPreview(int delta)
        {
            if (_previewSlot == null)
                return;
            StepPreviewTo(Slots.IndexOf(_previewSlot) + delta);
        }

        /// <summary>
        /// The index is clamped; asking for the page already shown does nothing.
        /// </summary>
        private void StepPreviewTo(int index)
        {
            if (Slots.Count == 0)
                return;
            index = Math.Clamp(index, 0, Slots.Count - 1);
            if (Slots[index] == _previewSlot)
                return;
            ShowPreviewPage(Slots[index]);
        }

        /// <summary>
        /// Cancels pending preview work, clears the image and ink, and records the close time for
        /// the double-click guard. With reselect, the previewed page becomes the only selection and
        /// is scrolled into view.
        /// </summary>
        private void ClosePreview(bool reselect = true)
        {
            if (!IsPreviewOpen)
                return;
            var slot = _previewSlot;
            PreviewOverlay.Visibility = Visibility.Collapsed;
            _renderer.CancelPreview();
            _previewSlot = null;
            _previewPixelWidth = 0;
            PreviewImage.Source = null;
            PreviewInk.Strokes = new StrokeCollection();
            _previewClosedAt = Environment.TickCount64;
            if (reselect && slot != null && Slots.Contains(slot))
            {
                SelectOnly(slot);
                ScrollSlotIntoView(slot, false);
            }
            Focus();
        }

        private void PreviewOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Clicks on the page itself are ignored; any other click on the overlay closes it.
            if (e.OriginalSource is Visual visual && PreviewPage.IsAncestorOf(visual))
                return;
            ClosePreview(true);
        }

        private void PreviewOverlay_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            // Wheel up steps to the previous page and wheel down to the next.
            StepPreview(e.Delta > 0 ? -1 : 1);
        }

        private void PreviewOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RequestPreviewBitmap();
        }

        private void PreviewPrev_Click(object sender, RoutedEventArgs e)
        {
            StepPreview(-1);
        }

        private void PreviewNext_Click(object sender, RoutedEventArgs e)
        {
            StepPreview(1);
        }

        private void PreviewClose_Click(object sender, RoutedEventArgs e)
        {
            ClosePreview(true);
        }

        // ---- 缩略图 ----

        private void UpdateCellSize()
        {
            CellWidth = Math.Round(_thumbWidth + CardChromeWidth);
            CellHeight = Math.Round(_thumbWidth * 1.414 + CardChromeHeight);
        }

        /// <summary>
        /// Only Ctrl+wheel zooms, by 20 per notch within the thumb bounds. At a bound the clamped
        /// width equals the current one and nothing changes, e.g. 320 plus 20 stays 320.
        /// </summary>
        private void PagesList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                return;
            e.Handled = true;
            double width = Math.Clamp(_thumbWidth + (e.Delta > 0 ? 20 : -20), MinThumbWidth, MaxThumbWidth);
            if (Math.Abs(width - _thumbWidth) < 0.5)
                return;
            _thumbWidth = width;
            UpdateCellSize();
            ScheduleThumbnails();
        }

        /// <summary>
        /// Restarting the timer pushes the request back 80 ms; nothing is scheduled while closed.
        /// </summary>
        private void ScheduleThumbnails()
        {
            if (!IsOpen)
                return;
            _thumbTimer.Stop();
            _thumbTimer.Start();
        }

        /// <summary>
        /// Builds the wanted list: visible slots first, then two screenfuls of rows alternating
        /// below and above, plus recycle slots at a fixed small width while the drawer is open.
        /// Thumbnails more than six screenfuls away are dropped. Example: 4 columns with 8–19
        /// visible give 3 rows, 24 prefetch steps each way, and a keep window reaching to index 91.
        /// </summary>
        private void RequestThumbnails()
        {
            if (!IsOpen)
                return;
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            int pixelWidth = (int)Math.Ceiling(_thumbWidth * dpi);
            var wanted = new List<(PageSlot, int)>();
            var panel = GetPanel();
            if (panel != null && Slots.Count > 0)
            {
                int columns = panel.Columns;
                var (first, last) = panel.VisibleRange();
                // Before the panel has measured, the range can be empty; the first three rows are
                // used instead.
                if (last < first)
                {
                    first = 0;
                    last = Math.Min(Slots.Count - 1, columns * 3 - 1);
                }
                int rows = Math.Max(1, (last - first + 1 + columns - 1) / columns);
                for (int i = first; i <= last; i++)
                    wanted.Add((Slots[i], pixelWidth));
                int prefetch = rows * 2 * columns;
                for (int n = 1; n <= prefetch; n++)
                {
                    if (last + n < Slots.Count)
                        wanted.Add((Slots[last + n], pixelWidth));
                    if (first - n >= 0)
                        wanted.Add((Slots[first - n], pixelWidth));
                }
                int keepFrom = first - rows * 6 * columns;
                int keepTo = last + rows * 6 * columns;
                for (int i = 0; i < Slots.Count; i++)
                {
                    if (i < keepFrom || i > keepTo)
                    {
                        var slot = Slots[i];
                        if (slot.Thumbnail != null)
                        {
                            slot.Thumbnail = null;
                            slot.ThumbnailPixelWidth = 0;
                        }
                    }
                }
            }
            if (RecycleDrawer.Visibility == Visibility.Visible)
            {
                // Recycle thumbnails target 96 device-independent units (64 × 1.5) multiplied by
                // the DPI scale.
                int recycleWidth = (int)Math.Ceiling(64d * dpi * 1.5);
                foreach (var slot in RecycleSlots)
                    wanted.Add((slot, recycleWidth));
            }
            _renderer.SetWanted(wanted);
        }

        /// <summary>
        /// Forces layout first so a slot added just now has a measured cell the panel can scroll
        /// to; slots not in the list are ignored.
        /// </summary>
        private void ScrollSlotIntoView(PageSlot slot, bool center)
        {
            int index = Slots.IndexOf(slot);
            if (index < 0)
                return;
            var panel = GetPanel();
            if (panel == null)
                return;
            PagesList.UpdateLayout();
            panel.ScrollToIndex(index, center);
        }

        /// <summary>
        /// Rotations are keyed by slot reference; slots not in the dictionary keep whatever
        /// rotation they have when restored.
        /// </summary>
        private sealed record Snapshot(List<PageSlot> Order, Dictionary<PageSlot, int> Rotations, List<PageSlot> Recycle);

        /// <summary>
        /// A non-null Error marks a failed file. ImagePages is set only for image files.
        /// Annotations map a page index to its stroke bytes and rotation.
        /// </summary>
        private sealed record ForeignDoc(
            string Path,
            string Key,
            List<Size> Sizes,
            Dictionary<int, (byte[], int)> Annotations,
            string Error,
            List<ImagePageBuilder.ImagePage> ImagePages = null);

        /// <summary>
        /// KeepRotation becomes the replacement slot's extra rotation: the original's extra turns,
        /// or 0 when the rotation is already in the source image.
        /// </summary>
        private sealed record ScanTarget(PageSlot Slot, ScanRequest Request, int KeepRotation, string Label);
    }
}
