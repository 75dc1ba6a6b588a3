/*
 * Tracks a mouse-drag text selection on one page canvas and draws it as highlight rectangles.
 * Begin attaches to a canvas and page view model and snapshots the page's characters. Update
 * recomputes the selection from the drag start to the pointer, and End keeps the result or clears
 * it when the drag is short or selects nothing. While attached, the controller redraws after page
 * width or rotation changes and drops the selection when the canvas's DataContext switches to
 * another page; Clear removes the marks and unsubscribes.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace PdfAnnotator.Reading
{
    public sealed class TextSelectionController
    {
        /// <summary>
        /// A release less than this many display pixels from the start yields no selection; for
        /// example, a release 3 px away is treated as a click.
        /// </summary>
        public const double MinDragPixels = 4;

        /// <summary>
        /// Rectangles currently on the host canvas; each redraw removes them from whatever panel
        /// holds them before adding new ones.
        /// </summary>
        private readonly List<Rectangle> _marks = new();
        private Canvas? _host;
        private PdfPageViewModel? _page;
        private Point _start;
        /// <summary>
        /// The character snapshot exists only during a drag; End and Clear release it.
        /// </summary>
        private List<TextCharacter>? _chars;

        public TextSelection? Current { get; private set; }
        public Canvas? Host => _host;
        public PdfPageViewModel? Page => _page;

        public bool IsDragging { get; private set; }
        public Point DragStart => _start;

        public event Action? Relayout;
        public event Action? Dropped;

        public void Begin(Canvas canvas, PdfPageViewModel vm, Point displayPos)
        {
            // Clear detaches from the previous page and canvas first, so no handlers stay on the
            // old objects.
            Clear();
            Attach(canvas, vm);

            _start = displayPos;
            _chars = vm.GetTextCharacters();
            IsDragging = true;
        }

        public void Update(Point displayPos)
        {
            if (!IsDragging || _page is null || _chars is null) return;
            Current = Compute(displayPos);
            Draw();
        }

        public TextSelection? End(Point displayPos)
        {
            // Without an active drag, End returns the existing selection unchanged, for example
            // one set by Select.
            if (!IsDragging) return Current;
            IsDragging = false;

            TextSelection? finished = (displayPos - _start).Length < MinDragPixels
                ? null
                : Compute(displayPos);

            // A kept selection can still be redrawn, because Draw uses Current's rectangles rather
            // than the characters.
            _chars = null;
            if (finished is null || finished.IsEmpty)
            {
                Clear();
                return null;
            }

            Current = finished;
            Draw();
            return finished;
        }

        public void Select(Canvas canvas, PdfPageViewModel vm, TextSelection selection)
        {
            Clear();
            Attach(canvas, vm);
            // IsDragging stays false, so Update ignores pointer moves for this selection.
            Current = selection;
            Draw();
        }

        public void Clear()
        {
            foreach (var m in _marks)
                (m.Parent as Panel)?.Children.Remove(m);
            _marks.Clear();
            Current = null;
            IsDragging = false;
            _chars = null;
            Attach(null, null);
        }

        public void ForgetPage(PdfPageViewModel vm)
        {
            // Clears only when vm is the attached page.
            if (ReferenceEquals(_page, vm)) Clear();
        }

        private TextSelection? Compute(Point displayPos)
        {
            if (_page is null || _chars is null) return null;
            return TextSelection.FromDrag(
                _page.PageNumber,
                _chars,
                PageGeometry.DisplayPointToPdf(_page, _start),
                PageGeometry.DisplayPointToPdf(_page, displayPos));
        }

        private void Draw()
        {
            foreach (var m in _marks)
                (m.Parent as Panel)?.Children.Remove(m);
            _marks.Clear();

            if (Current is null || _host is null || _page is null) return;

            foreach (var pdfRect in Current.LineRects)
            {
                var d = PageGeometry.PdfRectToDisplay(_page, pdfRect);
                var mark = new Rectangle { Width = d.Width, Height = d.Height, IsHitTestVisible = false };
                // A dynamic resource fill follows resource changes; a ZIndex of 999 and disabled
                // hit testing keep the marks on top without catching the mouse.
                mark.SetResourceReference(Shape.FillProperty, "TextSelectionBrush");

                Canvas.SetLeft(mark, d.Left);
                Canvas.SetTop(mark, d.Top);
                Panel.SetZIndex(mark, 999);

                _host.Children.Add(mark);
                _marks.Add(mark);
            }
        }

        private void Attach(Canvas? canvas, PdfPageViewModel? vm)
        {
            if (_page is not null) _page.PropertyChanged -= Page_PropertyChanged;
            if (_host is not null) _host.DataContextChanged -= Host_DataContextChanged;

            _host = canvas;
            _page = vm;

            if (_page is not null) _page.PropertyChanged += Page_PropertyChanged;
            if (_host is not null) _host.DataContextChanged += Host_DataContextChanged;
        }

        private void Host_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext change that lands on the same page keeps the selection; any other
            // value clears it and raises Dropped.
            if (ReferenceEquals(e.NewValue, _page)) return;

            Clear();
            Dropped?.Invoke();
        }

        private void Page_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is not (nameof(PdfPageViewModel.PageWidth)
                                     or nameof(PdfPageViewModel.Rotation)))
                return;

            // Only width or rotation changes get here; the redraw and Relayout are queued on the
            // dispatcher instead of running inside the notification.
            _host?.Dispatcher.BeginInvoke(new Action(() =>
            {
                Draw();
                Relayout?.Invoke();
            }));
        }
    }
}
