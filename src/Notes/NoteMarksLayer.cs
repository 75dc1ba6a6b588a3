/*
 * Draws the marks for reading notes over one page. Rebuild asks the static Provider for the notes
 * on the page, converts each PDF rect to display coordinates, and draws either a dashed outline
 * for region notes or thin accent lines along each quoted rect, plus a pencil badge that raises
 * the static NoteClicked. Every instance adds a weak reference to a shared list, so RefreshAll can
 * rebuild all live layers. Rebuild clears and recreates all children on load, resize, DataContext
 * change, and view model rotation or width changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfAnnotator.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfAnnotator.Learning;
using PdfAnnotator.Reading;

namespace PdfAnnotator.Notes
{
    /// <summary>
    /// 铺在 PdfPage 内容上的一层，显示「随手写在书边上」的批注：
    /// 引用下划一道色线，右侧一个铅笔小徽章，点了就是那条想法。
    /// </summary>
    public class NoteMarksLayer : Canvas
    {
        /// <summary>
        /// While this is null, Rebuild draws nothing. It is called with the view model's page
        /// number and returns that page's notes.
        /// </summary>
        public static Func<int, IReadOnlyList<ReadingNote>>? Provider { get; set; }
        public static event Action<ReadingNote, FrameworkElement>? NoteClicked;

        PdfPageViewModel? _vm;
        /// <summary>
        /// The list holds weak references so it does not keep layers alive. Each use is locked
        /// because both constructors and RefreshAll touch it.
        /// </summary>
        static readonly List<System.WeakReference<NoteMarksLayer>> _instances = new();

        public NoteMarksLayer()
        {
            IsHitTestVisible = true;      // 只是角标可点，含义在标记上
            ClipToBounds = false;
            lock (_instances) _instances.Add(new System.WeakReference<NoteMarksLayer>(this));
            DataContextChanged += (_, _) => Attach(DataContext as PdfPageViewModel);
            SizeChanged += (_, _) => Rebuild();
            Loaded += (_, _) => Rebuild();
        }

        /// <summary>
        /// 人写的想法变了——所有在屏幕上的标记都跟着更新。
        /// </summary>
        public static void RefreshAll()
        {
            lock (_instances)
            {
                // Entries whose layer has been collected are pruned before rebuilding the
                // remaining ones.
                _instances.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var weak in _instances)
                    if (weak.TryGetTarget(out var layer)) layer.Rebuild();
            }
        }

        void Attach(PdfPageViewModel? vm)
        {
            // Unsubscribing from the old view model stops it from triggering rebuilds of this
            // layer.
            if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = vm;
            if (_vm != null) _vm.PropertyChanged += Vm_PropertyChanged;
            Rebuild();
        }

        void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only rotation and page width change the geometry. The rebuild is queued on the
            // dispatcher rather than run inside the notification.
            if (e.PropertyName == nameof(PdfPageViewModel.Rotation) ||
                e.PropertyName == nameof(PdfPageViewModel.PageWidth))
                Dispatcher.BeginInvoke(Rebuild);
        }

        void Rebuild()
        {
            Children.Clear();
            var vm = _vm;
            // Children are cleared before these checks, so a layer with no view model, no provider
            // or zero width ends up empty.
            if (vm is null || Provider is null || vm.PageWidth <= 0) return;
            var notes = Provider(vm.PageNumber);
            if (notes is null || notes.Count == 0) return;

            foreach (var note in notes)
            {
                // A note with no rects has nothing to anchor a mark to.
                if (note.Rects.Count == 0) continue;
                var displayRects = note.Rects.Select(r => PageGeometry.PdfRectToDisplay(vm, r)).ToList();

                const double badgeSize = 18;
                if (note.IsRegion)
                {
                    // A manually selected display area. Keep it visibly
                    // rectangular: no underline, but a dashed accent outline over
                    // the content and a clickable rounded badge near its corner.
                    var box = displayRects[0];
                    // A region note uses only its first rect. The 1-pixel minimum keeps a
                    // degenerate rect visible.
                    var frame = new Rectangle
                    {
                        Width = Math.Max(1, box.Width), Height = Math.Max(1, box.Height),
                        StrokeThickness = 1.4,
                        StrokeDashArray = new DoubleCollection { 4, 3 },
                        RadiusX = 3, RadiusY = 3,
                        IsHitTestVisible = false,
                        Opacity = 0.75,
                    };
                    // A resource reference follows theme changes to AccentColor.
                    frame.SetResourceReference(Shape.StrokeProperty, "AccentColor");
                    SetLeft(frame, box.Left); SetTop(frame, box.Top);
                    Children.Add(frame);

                    // The badge straddles the top-right corner, half outside the
                    // frame, and stays within the layer.
                    var badge = CreateBadge(note);
                    // The badge centre sits on the corner, clamped to the layer. Example:
                    // ActualWidth 310 and box.Right 300 give min(291, 292) = 291; box.Right 310
                    // gives min(301, 292) = 292.
                    SetLeft(badge, Math.Min(box.Right - badgeSize / 2, Math.Max(0, ActualWidth - badgeSize)));
                    SetTop(badge, Math.Max(0, box.Top - badgeSize / 2));
                    Children.Add(badge);
                    continue;
                }
                const double thickness = 1.6;
                foreach (var r in displayRects)
                {
                    // At 90 or 270 degrees text runs vertically, so the line is thin in width and
                    // spans the rect's height.
                    var swap = vm.Rotation == 90 || vm.Rotation == 270;
                    // 细线，跟随引用范围；整页旋转后只交换主轴尺寸。
                    var strike = new Rectangle
                    {
                        Width = swap ? thickness : Math.Max(1, r.Width),
                        Height = swap ? Math.Max(1, r.Height) : thickness,
                        IsHitTestVisible = false,
                        Opacity = 0.75,
                    };
                    strike.SetResourceReference(Shape.FillProperty, "AccentColor");
                    // At 90 degrees the line sits one pixel left of the rect, at 270 degrees it
                    // sits on the right edge, and unrotated it sits half a pixel below the bottom.
                    SetLeft(strike, swap ? (vm.Rotation == 90 ? r.Left - 1 : r.Right) : r.Left);
                    SetTop(strike, swap ? r.Top : r.Bottom + 0.5);
                    Children.Add(strike);
                }

                // 右侧铅笔小徽章，行尾放不下时往左收，保证始终在页内。
                var last = displayRects[^1];
                {
                    var badge = CreateBadge(note);
                    // The badge goes 3 pixels past the last rect, clamped like the region badge,
                    // and is centred vertically. Example: a rect at top 100 with height 14 gives
                    // top 100 + (14 − 18) / 2 = 98.
                    SetLeft(badge, Math.Min(last.Right + 3, Math.Max(0, ActualWidth - badgeSize)));
                    SetTop(badge, last.Top + (last.Height - badgeSize) / 2);
                    Children.Add(badge);
                }
            }
        }

        static FrameworkElement CreateBadge(ReadingNote note)
        {
            const double badgeSize = 18;
            // Every note badge references the one shared pencil icon path.
            var pencil = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Application.Current.FindResource("PenLineIcon")
                       as System.Windows.Media.Geometry,
                Stretch = Stretch.Uniform,
                Width = 10, Height = 10,
                Stroke = Brushes.White,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var badge = new Border
            {
                Width = badgeSize, Height = badgeSize,
                CornerRadius = new CornerRadius(badgeSize / 2),
                Child = pencil,
                Cursor = Cursors.Hand, Opacity = 0.9,
                ToolTip = string.IsNullOrWhiteSpace(note.Note) ? Loc.T("（还没写想法）") : Trim(note.Note, 120),
            };
            badge.SetResourceReference(Border.BackgroundProperty, "AccentColor");
            badge.MouseEnter += (_, _) => badge.Opacity = 1;
            badge.MouseLeave += (_, _) => badge.Opacity = 0.9;
            // Marking the press as handled stops it from reaching handlers beneath the badge.
            badge.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
            badge.PreviewMouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // The badge itself is passed along so a listener can place UI relative to it.
                NoteClicked?.Invoke(note, badge);
            };
            return badge;
        }

        /// <summary>
        /// Example: a 130-character string with max 120 becomes its first 120 characters plus an
        /// ellipsis.
        /// </summary>
        static string Trim(string s, int max) => s.Length <= max ? s : s[..max] + "…";
    }
}
