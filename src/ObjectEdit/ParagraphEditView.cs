/*
 * Hosts an in-place paragraph editor in which a hidden-caret TextBox (Input) receives keystrokes
 * and owns the raw text, while this element keeps a per-character style list, runs its own layout
 * and draws text, selection, caret, frame and resize handles itself. Every TextBox change is
 * diffed into a layout-index edit range that rebuilds the style list and remaps any fixed line
 * breaks. Selection is kept as anchor/active layout indices and mirrored both ways with the
 * TextBox, which is nudged on its Canvas so its own caret sits under the drawn one. Style,
 * paragraph, wrap and edge-drag changes each push a snapshot onto private undo/redo stacks, and
 * Result returns the edited paragraph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PdfAnnotator.Engine;

namespace PdfAnnotator.ObjectEdit;

/// <summary>
/// In-place rich-text editor for an imported paragraph, laid out with
/// ParagraphLayout and drawn at a 96/72 scale.
/// </summary>
internal sealed class ParagraphEditView : FrameworkElement
{
    /// <summary>
    /// Multiplier from layout units (points) to WPF device-independent units; every layout
    /// coordinate is multiplied by K when drawn and pointer positions are divided by K, e.g. 12
    /// points becomes 16 units.
    /// </summary>
    private const double K = 96.0 / 72.0;

    /// <summary>
    /// Outline, wrap guides and edge handles are drawn only when this brush is set; AffectsRender
    /// repaints on change.
    /// </summary>
    public static readonly DependencyProperty StrokeBrushProperty =
        DependencyProperty.Register(nameof(StrokeBrush), typeof(Brush), typeof(ParagraphEditView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Selection highlight is drawn only when this brush is non-null and the selection is
    /// non-empty.
    /// </summary>
    public static readonly DependencyProperty SelectionBrushProperty =
        DependencyProperty.Register(nameof(SelectionBrush), typeof(Brush), typeof(ParagraphEditView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? StrokeBrush { get => (Brush?)GetValue(StrokeBrushProperty); set => SetValue(StrokeBrushProperty, value); }
    public Brush? SelectionBrush { get => (Brush?)GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }

    /// <summary>The TextBox that receives keyboard input and owns the raw text.</summary>
    public TextBox Input { get; }

    /// <summary>
    /// Size of one screen pixel in this element's units, used to keep stroke widths, handle sizes
    /// and hit tolerances constant on screen.
    /// </summary>
    public double Px { get; set; } = 1;
    /// <summary>
    /// Rectangle last drawn by OnRender (cover, layout bounds and frame, inflated by 2 Px);
    /// Rect.Empty until the first render.
    /// </summary>
    public Rect Area { get; private set; } = Rect.Empty;
    /// <summary>
    /// Raised asynchronously after OnRender finds that Area has moved, so handlers run outside the
    /// render pass.
    /// </summary>
    public event Action? AreaChanged;
    /// <summary>
    /// Raised whenever the selection or layout changes, so a listener can re-read CurrentStyle.
    /// </summary>
    public event Action? StyleShown;
    /// <summary>
    /// Carries one of the three literal names below; the view itself applies no formatting for
    /// these shortcuts.
    /// </summary>
    public event Action<string>? ShortcutFormat; // bold | italic | underline

    // --- Document -----------------------------------------------------------

    private TextReplacement _para;
    /// <summary>
    /// Snapshot of the state at open, compared by Modified; only _initialStyles is copied into a
    /// separate list.
    /// </summary>
    private readonly string _initialText;
    private readonly List<CharStyle> _initialStyles;
    private readonly ParaGeometry _initialGeometry;
    private readonly CharStyle _initialBase;
    /// <summary>
    /// One CharStyle per layout index of _text; OnTextChanged keeps its length equal to
    /// _text.Length.
    /// </summary>
    private List<CharStyle> _styles;
    private string _text;
    private readonly PdfBox _cover;
    /// <summary>
    /// Cached layout; null means stale, and Layout() rebuilds it on next use.
    /// </summary>
    private ParagraphLayoutResult? _layout;
    private bool _caretOn = true;
    /// <summary>
    /// Layout index at which the next SyncSelection should mark the caret as sitting at a wrapped
    /// line's end; -1 means none, and it is consumed on every sync.
    /// </summary>
    private int _pendingLineEnd = -1;
    private readonly DispatcherTimer _blink;
    /// <summary>
    /// Horizontal position in layout units kept across consecutive Up/Down/PageUp/PageDown moves so
    /// the caret returns to its column after passing short lines.
    /// </summary>
    private double? _goalX;

    /// <summary>
    /// _selAnchor is the fixed end and _selActive the moving end, so the anchor may be greater than
    /// the active end.
    /// </summary>
    private int _selAnchor, _selActive; // normalized layout indices
    /// <summary>
    /// True while Select pushes a selection into Input, so the SelectionChanged handler does not
    /// read it back and lose the anchor direction.
    /// </summary>
    private bool _settingSelection;
    /// <summary>
    /// True while Step restores a snapshot, so OnTextChanged only syncs _text and pushes no undo or
    /// style remap.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Snap guide x positions in layout units, since DragEdgeTo compares them with the pointer
    /// divided by K.
    /// </summary>
    public IReadOnlyList<double> SnapX { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Anchor used while dragging a text selection with the mouse captured.
    /// </summary>
    private int _dragAnchor;
    /// <summary>
    /// Disambiguates a caret index shared by the end of a soft-wrapped line and the start of the
    /// next: true draws it at the end of the earlier line.
    /// </summary>
    private bool _atLineEnd;
    /// <summary>
    /// Optional image painted under the text instead of the white fill; _backgroundRect is its
    /// target rectangle in this element's coordinates.
    /// </summary>
    private ImageSource? _background;
    private Rect _backgroundRect;
    private int _dragEdge; // 0 none, -1 left, +1 right
    private TextReplacement? _dragStart;    // paragraph at drag start (escape reverts)

    /// <summary>
    /// Snapshots of text, styles, paragraph and selection; any new snapshot clears _redo.
    /// </summary>
    private readonly Stack<UndoState> _undo = new(), _redo = new();
    /// <summary>
    /// Time of the last typing snapshot or coalesced keystroke; DateTime.MinValue forces the next
    /// typing edit to open a new snapshot.
    /// </summary>
    private DateTime _lastTyping = DateTime.MinValue;
    /// <summary>
    /// Whether the paragraph opened with automatic wrapping (no fixed breaks), compared by
    /// Modified.
    /// </summary>
    private readonly bool _initialAutoWrap;

    /// <summary>
    /// Works on a clone of the paragraph with normalized text, so the caller's object is not
    /// edited; the initial fields are captured before any handler is attached.
    /// </summary>
    public ParagraphEditView(TextReplacement paragraph, PdfBox cover, TextBox input)
    {
        _para = paragraph.Clone();
        _text = ParagraphLayout.Normalize(paragraph.Text);
        _para.Text = _text;
        _styles = _para.PerChar();
        _initialText = _text;
        _initialStyles = new List<CharStyle>(_styles);
        _initialGeometry = _para.Geometry;
        _initialBase = _para.Base;
        _initialAutoWrap = _para.FixedBreaks == null;
        _cover = cover;
        Input = input;
        // Undo is handled by this view's own stacks through Ctrl+Z/Ctrl+Y in OnInputKey, so the
        // TextBox's own history is turned off.
        input.IsUndoEnabled = false;
        // Keyboard focus stays in Input; clicks on this element move focus there explicitly.
        Focusable = false;
        Cursor = Cursors.IBeam;
        input.TextChanged += (_, e) => OnTextChanged(e);
        // A selection made in the TextBox itself (keys or shortcuts) is read back unless Select is
        // the one setting it; a repaint and style refresh happen in both cases.
        input.SelectionChanged += (_, _) =>
        {
            if (!_settingSelection)
            {
                SyncSelection();
            }
            Changed();
            StyleShown?.Invoke();
        };
        input.PreviewKeyDown += OnInputKey;
        input.GotKeyboardFocus += (_, _) => Changed();
        input.LostKeyboardFocus += (_, _) => InvalidateVisual();

        // The menu commands target Input so clipboard actions act on the TextBox's text and
        // selection.
        var menu = new ContextMenu();
        foreach (var command in new[] { ApplicationCommands.Cut, ApplicationCommands.Copy, ApplicationCommands.Paste })
        {
            menu.Items.Add(new MenuItem { Command = command, CommandTarget = input });
        }
        ContextMenu = menu;

        // Toggles caret visibility on each tick; Changed restarts it so the caret stays visible
        // right after every edit or move.
        _blink = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(530) };
        _blink.Tick += (_, _) =>
        {
            _caretOn = !_caretOn;
            InvalidateVisual();
        };
        Loaded += (_, _) => _blink.Start();
        Unloaded += (_, _) => _blink.Stop();
    }

    /// <summary>
    /// True when text, any per-character style, geometry, base style or wrap mode differs from the
    /// opening snapshot; the text is read from Input, not from _text.
    /// </summary>
    public bool Modified =>
        ParagraphLayout.Normalize(Input.Text) != _initialText
        || !_styles.SequenceEqual(_initialStyles)
        || _para.Geometry != _initialGeometry
        || !Equals(_para.Base, _initialBase)
        || (_para.FixedBreaks == null) != _initialAutoWrap;

    // Selection in layout indices, origin-tagged so Shift+arrows extend.
    public (int s, int e) Selection => (Math.Min(_selAnchor, _selActive), Math.Max(_selAnchor, _selActive));

    /// Mixed selection resolves by the first selected character;
    /// a caret takes the style of the character just before it.
    public CharStyle CurrentStyle
    {
        // Examples: selection (3,7) gives _styles[3]; caret at 5 gives _styles[4]; caret at 5 with
        // _text[4] == '\n' gives _styles[5]. An empty style list falls back to the paragraph base.
        get
        {
            var (s, e) = Selection;
            if (_styles.Count == 0)
            {
                return _para.Base;
            }

            int i = e > s ? s : Math.Max(0, s - 1);

            // A caret on a line's end (trailing space / break) takes the
            // line's own style, not the previous line's.
            if (e == s && s > 0 && s - 1 < _text.Length && _text[s - 1] == '\n' && s < _styles.Count)
            {
                i = s;
            }

            return _styles[Math.Clamp(i, 0, _styles.Count - 1)];
        }
    }

    /// Apply a transform to the selection, or (no selection) to the whole
    /// paragraph, including future typing.
    public void ApplyStyle(Func<CharStyle, CharStyle> f)
    {
        // Every style change opens its own undo step; only typing is coalesced.
        PushUndo(false);
        var (s, e) = Selection;
        if (e > s)
        {
            for (int i = s; i < e && i < _styles.Count; i++)
            {
                _styles[i] = f(_styles[i]);
            }
        }
        else
        {
            for (int i = 0; i < _styles.Count; i++)
            {
                _styles[i] = f(_styles[i]);
            }

            // Updating the base as well keeps the chosen style when the text is emptied, since
            // OnTextChanged falls back to it for an empty style list.
            _para.Base = f(_para.Base);
        }

        Relayout();
    }

    /// <summary>
    /// Caller mutates the live paragraph directly; the snapshot is taken before the mutation so
    /// undo restores the earlier state.
    /// </summary>
    public void ChangeParagraph(Action<TextReplacement> change)
    {
        PushUndo(false);
        change(_para);
        Relayout();
    }

    public bool AutoWrap => _para.FixedBreaks == null;

    /// <summary>
    /// Turning auto-wrap off freezes the breaks of the current layout as fixed breaks, so the lines
    /// look the same until text changes them.
    /// </summary>
    public void SetAutoWrap(bool on)
    {
        if (on == AutoWrap)
        {
            return;
        }

        PushUndo(false);
        _para.FixedBreaks = on ? null : new List<LineBreak>(Layout().Breaks);
        Relayout();
    }

    public TextReplacement Paragraph => _para;

    /// <summary>
    /// Builds the output from a clone, taking the text from Input and compacting the per-character
    /// styles, leaving the live paragraph unchanged.
    /// </summary>
    public TextReplacement Result()
    {
        var p = _para.Clone();
        p.Text = ParagraphLayout.Normalize(Input.Text);
        p.Styles = TextReplacement.Compact(_styles);
        return p;
    }

    // --- Drag-resize of the box (preview; geometry snaps to guides) ---------

    /// <summary>True while an edge resize drag is in progress (before release commits it).</summary>
    public bool IsDragging => _dragEdge != 0;

    /// <summary>Abort an in-progress edge drag, reverting to the paragraph at its start.</summary>
    public bool CancelDrag()
    {
        // Restores the start clone and drops the snapshot pushed when the drag began, so a
        // cancelled drag leaves no undo step.
        if (_dragEdge == 0 || _dragStart == null) return false;
        _para = _dragStart;
        if (_undo.Count > 0) _undo.Pop();
        _dragEdge = 0;
        _dragStart = null;
        // _dragEdge is already zero here, so the OnLostMouseCapture raised by this release returns
        // early instead of relaying out a second time.
        if (IsMouseCaptured) ReleaseMouseCapture();
        Relayout();
        return true;
    }

    /// <summary>Semantic edge handle clicked. -1 left, +1 right, 0 none.</summary>
    public void BeginEdgeDrag(int edge)
    {
        // Starts a drag without capturing the mouse; positions must then come through DragEdge,
        // and EndEdgeDrag or CancelDrag finishes it.
        if (edge == 0 || _dragEdge != 0) return;
        PushUndo(false);
        _dragEdge = edge;
        _dragStart = _para.Clone();
    }

    public void DragEdge(Point p)
    {
        if (_dragEdge == 0 || _dragStart == null) return;
        DragEdgeTo(p);
    }

    /// <summary>
    /// Keeps the current dragged geometry and the undo snapshot from drag start.
    /// </summary>
    public void EndEdgeDrag()
    {
        if (_dragEdge == 0) return;
        _dragEdge = 0;
        _dragStart = null;
        Relayout();
    }

    /// <summary>
    /// The image is drawn into pageRect but clipped to Area at render time.
    /// </summary>
    public void SetBackground(ImageSource image, Rect pageRect)
    {
        _background = image;
        _backgroundRect = pageRect;
        InvalidateVisual();
    }

    /// <summary>
    /// Drops the cached layout and refreshes caret, paint, input alignment and style listeners.
    /// </summary>
    private void Relayout()
    {
        _layout = null;
        Changed();
        StyleShown?.Invoke();
    }

    /// <summary>Re-diff of the whole text on change; maps breaks and styles.</summary>
    private void OnTextChanged(TextChangedEventArgs? args)
    {
        // Works in layout indices on normalized strings; _text still holds the pre-edit text at
        // this point.
        string now = ParagraphLayout.Normalize(Input.Text), old = _text;
        if (_restoring) { _text = now; _layout = null; Changed(); return; }
        if (now == old) return;
        var (edited, re, inserted) = EditRange(old, now, args);
        // A pure insertion typed while the caret sits at a wrapped line's end keeps the caret, and
        // any fixed break there, after the new text.
        bool lineEnd = _atLineEnd && re == edited && inserted > 0;
        // New characters take the style of the character before the edit, else the one after it,
        // else the base; e.g. typing at index 0 of "abc" uses _styles[0].
        var fill = edited > 0 && edited - 1 < _styles.Count ? _styles[edited - 1] : edited < _styles.Count ? _styles[edited] : _para.Base;
        // The snapshot is taken before _styles and _text change, and the old text is passed
        // because _text will be overwritten below.
        PushUndo(true, old);
        var styles = new List<CharStyle>(now.Length);
        // Keeps styles before the edit, fills the inserted run, then keeps those after the removed
        // range, so the new list matches now.Length.
        styles.AddRange(_styles.Take(edited));
        for (int i = 0; i < inserted; i++) styles.Add(fill);
        styles.AddRange(_styles.Skip(re));
        _styles = styles;
        // When all text is deleted, the base keeps the last style so retyping continues in it.
        if (_styles.Count == 0) _para.Base = fill;
        var fixedBreaks = _para.FixedBreaks;
        if (fixedBreaks != null)
        {
            _para.FixedBreaks = MapBreaks(fixedBreaks, now, edited, re, inserted, lineEnd);
        }
        _text = now;
        _layout = null;
        if (lineEnd)
        {
            // The caret should land right after the inserted text; SyncSelection reads this index
            // to keep it on the wrapped line's end.
            _pendingLineEnd = edited + inserted;
            _atLineEnd = true;
        }
        Changed();
    }

    /// Narrow diff of one text change to a layout-index range.
    private (int edited, int re, int inserted) EditRange(string old, string now, TextChangedEventArgs? args)
    {
        // Fast path: converts the TextBox's single reported change from raw to layout indices,
        // then accepts it only if the unchanged prefix and suffix really match between old and
        // now.
        if (args != null && args.Changes.Count == 1)
        {
            var c = args.Changes.First();
            var raw = Input.Text;
            int rawStart = ParagraphLayout.ToLayoutIndex(raw, c.Offset);
            int rawInserted = ParagraphLayout.ToLayoutIndex(raw, c.Offset + c.AddedLength) - rawStart;
            // Removed length follows from the length difference; e.g. old length 10, now length 9,
            // inserted 1 gives removed 2.
            int rawRemoved = old.Length - (now.Length - rawInserted);
            if (rawInserted >= 0 && rawRemoved >= 0
                && rawStart + rawRemoved <= old.Length && rawStart + rawInserted <= now.Length
                && string.CompareOrdinal(now, 0, old, 0, rawStart) == 0
                && string.CompareOrdinal(now, rawStart + rawInserted, old, rawStart + rawRemoved,
                                         old.Length - rawStart - rawRemoved) == 0)
            {
                return (rawStart, rawStart + rawRemoved, rawInserted);
            }
        }
        // Fallback diff by common prefix and suffix; e.g. "hello" to "help" gives prefix 3, suffix
        // 0, so (3, 5, 1).
        int p = 0;
        while (p < old.Length && p < now.Length && old[p] == now[p]) p++;
        int s = 0;
        while (s < old.Length - p && s < now.Length - p && old[old.Length - 1 - s] == now[now.Length - 1 - s]) s++;
        return (p, old.Length - s, now.Length - p - s);
    }

    /// <summary>
    /// Map a fixed-break list across an edit: breaks before <paramref name="p"/>
    /// survive, breaks inside the replaced range are dropped, breaks after it
    /// shift with the text.
    /// </summary>
    private static List<LineBreak> MapBreaks(
        List<LineBreak> breaks, string now, int p, int re, int inserted, bool atLineEnd)
    {
        // Net length change; e.g. replacing indices 4..6 by one character gives shift -1, so a
        // break at 10 moves to 9.
        int shift = inserted - (re - p);
        var list = new List<LineBreak>(breaks.Count);
        foreach (var b in breaks)
        {
            var index = b.Index;
            // A break exactly at the edit start only moves for a pure insertion typed at a line
            // end; otherwise it stays put.
            if (index >= p && (index != p || atLineEnd && re == p))
            {
                if (index == p) index += inserted; // typed at this break: lands after it
                else if (index < re) continue;     // line re-wrapping
                else index += shift;
            }
            // Keeps only breaks strictly inside the text, not right after a newline, and strictly
            // increasing, which also removes duplicates created by the mapping.
            if (index > 0 && index < now.Length && now[index - 1] != '\n'
                && (list.Count == 0 || list[^1].Index < index))
            {
                list.Add(b with { Index = index });
            }
        }
        return list;
    }

    /// <summary>
    /// Typing within one second of the previous typing edit joins the existing snapshot, so a burst
    /// of keystrokes undoes as one step.
    /// </summary>
    private void PushUndo(bool typing, string? oldText = null)
    {
        var now = DateTime.UtcNow;
        if (typing && (now - _lastTyping).TotalSeconds < 1 && _undo.Count > 0)
        {
            _lastTyping = now; // coalesce burst into one snapshot
            return;
        }
        // A non-typing snapshot resets the timer, so typing after a style change starts a fresh
        // step.
        _lastTyping = typing ? now : DateTime.MinValue;
        _undo.Push(new UndoState(oldText ?? _text, new List<CharStyle>(_styles), _para.Clone(), _selAnchor, _selActive));
        _redo.Clear();
    }

    private void Undo() => Step(_undo, _redo);

    private void Redo() => Step(_redo, _undo);

    /// <summary>
    /// Saves the current state onto the other stack before restoring, so undo and redo mirror each
    /// other.
    /// </summary>
    private void Step(Stack<UndoState> from, Stack<UndoState> to)
    {
        if (from.Count == 0)
        {
            return;
        }
        var s = from.Pop();
        to.Push(new UndoState(_text, new List<CharStyle>(_styles), _para.Clone(), _selAnchor, _selActive));
        _lastTyping = DateTime.MinValue;
        // Suppresses OnTextChanged's diff and undo push while the TextBox text is replaced; the
        // finally block clears the flag even if the assignment throws.
        _restoring = true;
        try
        {
            _styles = new List<CharStyle>(s.Styles);
            _para = s.Para.Clone();
            // Input.Text is only reassigned when it differs, avoiding a change event when just
            // styles or geometry are restored.
            if (ParagraphLayout.Normalize(Input.Text) != s.Text)
            {
                Input.Text = s.Text;
            }
            _text = s.Text;
        }
        finally { _restoring = false; }
        _layout = null;
        // Select also pushes the restored selection into the TextBox and refreshes the view.
        Select(s.Anchor, s.Active);
        StyleShown?.Invoke();
    }

    /// <summary>
    /// Lays out a throw-away clone carrying the current text and compacted styles, so the live
    /// paragraph keeps its own Text and Styles.
    /// </summary>
    private ParagraphLayoutResult Layout()
    {
        if (_layout == null)
        {
            var p = _para.Clone();
            p.Text = _text;
            p.Styles = TextReplacement.Compact(_styles);
            _layout = ParagraphLayout.Layout(p);
        }
        return _layout;
    }

    /// <summary>
    /// Convert between TextBox (raw) indices and layout indices against the current Input text.
    /// </summary>
    private int ToLayout(int raw) => ParagraphLayout.ToLayoutIndex(Input.Text, raw);
    private int ToRaw(int index) => ParagraphLayout.ToRawIndex(Input.Text, index);

    private LayoutLine LineOf(int index)
    {
        var lines = Layout().Lines;
        // The break index is the start of the next line; prefer that (no-wrap
        // caret must be on the new line). Only the end-of-text falls back.
        var line = lines.FirstOrDefault(l => l.Holds(index));
        // Only an index no line holds falls back: past the start goes to the last line, index 0 to
        // the first.
        return line ?? (index > 0 ? lines[^1] : lines[0]);
    }

    /// The line holding the caret, preferring a wrapped line's end when the caret sits there.
    private LayoutLine CaretLine()
    {
        if (_atLineEnd)
        {
            // At a wrap end the same index also starts the next line; the flag selects the earlier
            // line.
            var wrapEnd = Layout().Lines.FirstOrDefault(l => IsWrapEnd(l, _selActive));
            if (wrapEnd != null) return wrapEnd;
        }
        return LineOf(_selActive);
    }

    /// <summary>
    /// A soft-wrapped (non-final) line whose end and limit both equal the index.
    /// </summary>
    private static bool IsWrapEnd(LayoutLine line, int index) =>
        !line.LastOfParagraph && line.End == index && line.Limit == index;

    private void Changed()
    {
        // Any change shows the caret at once and restarts the blink interval.
        _caretOn = true;
        if (_blink.IsEnabled)
        {
            _blink.Stop();
            _blink.Start();
        }
        InvalidateVisual();
        // Deferred to Loaded priority so the TextBox has measured its new text before its caret
        // position is read.
        Dispatcher.BeginInvoke(new Action(AlignInput), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Moves the input TextBox on its canvas so that its own caret lines up
    /// with the drawn caret.
    /// </summary>
    private void AlignInput()
    {
        // The TextBox can only be positioned when it sits directly on a Canvas.
        if (!Input.IsLoaded || Input.Parent is not Canvas)
        {
            return;
        }
        var line = CaretLine();
        // Rectangle of the TextBox's own caret, in TextBox coordinates, at the raw index matching
        // the active end.
        var rect = Input.GetRectFromCharacterIndex(Math.Clamp(ToRaw(_selActive), 0, Input.Text.Length));
        if (rect.IsEmpty || double.IsInfinity(rect.X) || double.IsNaN(rect.X))
        {
            return;
        }
        double left = Canvas.GetLeft(Input);
        double top = Canvas.GetTop(Input);
        if (double.IsNaN(left))
        {
            left = 0;
        }
        if (double.IsNaN(top))
        {
            top = 0;
        }
        // Offset that moves the TextBox's caret onto the drawn caret; e.g. drawn x 40, TextBox
        // caret x 12 and left 20 gives dx 8, so left becomes 28.
        double dx = line.CaretXAt(_selActive) * K - rect.X - left;
        double dy = (line.Baseline - line.Ascent) * K - rect.Y - top;
        // Shifts of half a unit or less are ignored, so repeated alignment does not keep jittering
        // the box.
        if (Math.Abs(dx) > 0.5)
        {
            Canvas.SetLeft(Input, left + dx);
        }
        if (Math.Abs(dy) > 0.5)
        {
            Canvas.SetTop(Input, top + dy);
        }
    }

    /// <summary>Convert the input's raw selection to the anchor/active model (mouse/keyboard selection).</summary>
    private void SyncSelection()
    {
        int a = ToLayout(Input.SelectionStart);
        int b = ToLayout(Input.SelectionStart + Input.SelectionLength);
        // The pending line-end index is consumed on every call, including calls that return early
        // below.
        int lineEndPos = _pendingLineEnd;
        _pendingLineEnd = -1;
        // An unchanged range keeps the existing direction and line-end flag.
        if (Math.Min(_selAnchor, _selActive) == a && Math.Max(_selAnchor, _selActive) == b)
        {
            return; // selection unchanged; keep _atLineEnd as last set
        }
        // Only a caret exactly at the index set by OnTextChanged keeps the wrapped-line-end
        // placement.
        _atLineEnd = a == b && a == lineEndPos;
        if (a == b)
        {
            _selAnchor = _selActive = a;
        }
        else if (_selAnchor == a)
        {
            _selActive = b;
        }
        else if (_selAnchor == b)
        {
            _selActive = a;
        }
        else
        {
            _selAnchor = a;
            _selActive = b;
        }
        // A selection made outside vertical moves forgets the remembered column.
        _goalX = null;
    }

    /// <summary>Set the selection to the anchor and active indices; both are clamped into the text bounds.</summary>
    private void Select(int anchor, int active, bool atLineEnd = false)
    {
        // Both ends are clamped to 0..text length before conversion, so stale snapshot or drag
        // indices stay in range.
        int n = _text.Length;
        anchor = Math.Clamp(anchor, 0, n);
        active = Math.Clamp(active, 0, n);
        int raw0 = ToRaw(Math.Min(anchor, active));
        int raw1 = ToRaw(Math.Max(anchor, active));
        // Pushing the range into the TextBox raises SelectionChanged; the guard stops it from
        // being read back as a new selection.
        _settingSelection = true;
        try
        {
            Input.Select(raw0, raw1 - raw0);
        }
        finally
        {
            _settingSelection = false;
        }
        _selAnchor = anchor;
        _selActive = active;
        _atLineEnd = atLineEnd;
        Changed();
        StyleShown?.Invoke();
    }

    /// <summary>
    /// Extending keeps the current anchor; otherwise the caret collapses to the index.
    /// </summary>
    private void MoveTo(int index, bool extend, bool atLineEnd = false) =>
        Select(extend ? _selAnchor : index, index, atLineEnd);

    // --- Keyboard -------------------------------------------------------------

    private void OnInputKey(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        // Only pure Ctrl or Ctrl+Shift chords are shortcuts; Ctrl+Shift+Z and Ctrl+Y both redo.
        if (mods is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift))
        {
            bool shift = (mods & ModifierKeys.Shift) != 0;
            switch (e.Key)
            {
                case Key.B when !shift:
                    ShortcutFormat?.Invoke("bold");
                    e.Handled = true;
                    return;
                case Key.I when !shift:
                    ShortcutFormat?.Invoke("italic");
                    e.Handled = true;
                    return;
                case Key.U when !shift:
                    ShortcutFormat?.Invoke("underline");
                    e.Handled = true;
                    return;
                case Key.Z when !shift:
                    Undo();
                    e.Handled = true;
                    return;
                case Key.Y:
                case Key.Z:
                    Redo();
                    e.Handled = true;
                    return;
            }
        }
        // Other Ctrl/Alt combinations go to the TextBox and end a vertical-move series.
        if ((mods & (ModifierKeys.Control | ModifierKeys.Alt)) != 0)
        {
            _goalX = null;
            return;
        }
        bool extend = (mods & ModifierKeys.Shift) != 0;
        // Vertical moves, Home and End follow the drawn layout's lines instead of being left to
        // the TextBox; PageUp/PageDown move 1000 lines, which in practice clamps to the text start
        // or end.
        switch (e.Key)
        {
            case Key.Up: MoveLines(-1, extend); break;
            case Key.Down: MoveLines(1, extend); break;
            case Key.PageUp: MoveLines(-1000, extend); break;
            case Key.PageDown: MoveLines(1000, extend); break;
            case Key.Home:
                MoveTo(CaretLine().Start, extend);
                _goalX = null;
                break;
            case Key.End:
            {
                var line = CaretLine();
                // End on a soft-wrapped line places the caret at that line's end rather than the
                // next line's start.
                MoveTo(line.End, extend, IsWrapEnd(line, line.End));
                _goalX = null;
                break;
            }
            default:
                _goalX = null;
                return;
        }
        e.Handled = true;
    }

    private void MoveLines(int delta, bool extend)
    {
        var lines = Layout().Lines;
        // A caret line not found in the list falls back to the first line.
        int i = Math.Max(0, lines.IndexOf(CaretLine()));
        double x = _goalX ?? lines[i].CaretXAt(_selActive);
        int j = i + delta;
        // Moving above the first line goes to index 0, below the last to the text end; otherwise
        // the nearest caret position to the remembered x.
        int target = j < 0 ? 0 : j >= lines.Count ? _text.Length : NearestInLine(lines[j], x);
        MoveTo(target, extend, j >= 0 && j < lines.Count && IsWrapEnd(lines[j], target));
        // The goal is stored after MoveTo, because Select does not clear it and the next vertical
        // move reuses it.
        _goalX = x;
    }

    /// <summary>
    /// CaretX holds one x per caret position counted from line.Start; ties keep the earlier
    /// position.
    /// </summary>
    private static int NearestInLine(LayoutLine line, double x)
    {
        int best = line.Start;
        double bd = double.MaxValue;
        for (int k = 0; k < line.CaretX.Length; k++)
        {
            double d = Math.Abs(line.CaretX[k] - x);
            if (d < bd)
            {
                bd = d;
                best = line.Start + k;
            }
        }
        return best;
    }

    // --- Mouse ----------------------------------------------------------------

    private (int index, bool atLineEnd) HitAt(Point p)
    {
        var layout = Layout();
        // Pointer converted to layout units; the chosen line is the one whose vertical middle is
        // nearest.
        double ux = p.X / K, uy = p.Y / K;
        var line = layout.Lines.OrderBy(l => Math.Abs(uy - (l.Baseline - (l.Ascent - l.Descent) / 2))).First();
        int i = NearestInLine(line, ux);
        // Keeps the caret from landing between the halves of a surrogate pair.
        if (i > 0 && i < _text.Length && char.IsLowSurrogate(_text[i]))
        {
            i--;
        }
        return (i, IsWrapEnd(line, i));
    }

    private int IndexAt(Point p) => HitAt(p).index;

    // Handle positions from the paragraph geometry.

    private const double EdgeHandleD = 7;
    /// <summary>
    /// Left and right wrap edges of the paragraph box in WPF units.
    /// </summary>
    private (double left, double right) Frame => (_para.X * K, (_para.X + _para.Width) * K);

    /// <summary>
    /// Handles sit 2 Px outside each frame edge, vertically centred on Area (0 before the first
    /// render).
    /// </summary>
    private (Point left, Point right) HandleCenters()
    {
        var (left, right) = Frame;
        double mid = Area.IsEmpty ? 0 : (Area.Top + Area.Bottom) / 2;
        return (new(left - 2 * Px, mid), new(right + 2 * Px, mid));
    }

    /// <summary>-1 left handle, +1 right handle, 0 none.</summary>
    private int EdgeAt(Point p)
    {
        if (Area.IsEmpty) return 0;
        var (lh, rh) = HandleCenters();
        double half = EdgeHandleD * Px;

        bool Near(Point c) => Math.Abs(p.X - c.X) <= half && Math.Abs(p.Y - c.Y) <= half + 3 * Px;

        if (Near(rh)) return 1;
        if (Near(lh)) return -1;
        return 0;
    }

    /// <summary>
    /// Only called with _dragStart set; geometry is always recomputed from the drag-start clone,
    /// not from the previous move.
    /// </summary>
    private void DragEdgeTo(Point p)
    {
        var start = _dragStart!;

        double ux = p.X / K;

        // Snap the dragged edge to any nearby boundary before clamping:
        // guides come from SnapX, plus the original edges of the paragraph.
        var snap = SnapX.ToList();
        if (start.OriginalGeometry is { } og)
        {
            snap.Add(og.X);
            snap.Add(og.X + og.Width);
        }

        // Tolerance of 6 screen pixels in layout units, e.g. 4.5 at Px 1; each hit narrows it, so
        // the closest guide wins and ties keep the first one found.
        double tol = 6 * Px / K; // 6 screen px
        double snapX = ux;
        foreach (double g in snap)
        {
            if (Math.Abs(g - snapX) < tol)
            {
                tol = Math.Abs(g - snapX);
                ux = g;
            }
        }

        // Minimum width is 6 units or twice the font size, whichever is larger; e.g. 12-point text
        // gives 24.
        double minW = Math.Max(6, 2 * start.FontSize);
        // The right handle moves only the right edge; the left handle keeps the right edge fixed
        // and clamps X so the width stays at least minW.
        if (_dragEdge > 0)
        {
            _para.X = start.X;
            _para.Width = Math.Max(minW, ux - start.X);
        }
        else
        {
            double right = start.X + start.Width;
            _para.X = Math.Min(ux, right - minW);
            _para.Width = right - _para.X;
        }

        // Snapping back to the exact original edge restores byte-identical
        // geometry (no drag at all → no change).
        if (start.OriginalGeometry is { } o)
        {
            // Results within 1e-6 of the original geometry are set back to its exact values, so
            // snapping to the original edges leaves the geometry unchanged.
            if (Math.Abs(_para.X - o.X) < 1e-6 && Math.Abs(_para.Width - o.Width) < 1e-6)
            {
                _para.X = o.X;
                _para.Width = o.Width;
            }
        }
        // Repaints and realigns without Changed, so the caret blink is not restarted on every
        // move.
        _layout = null;
        InvalidateVisual();
        Dispatcher.BeginInvoke(new Action(AlignInput), DispatcherPriority.Loaded);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Clicks route keyboard input into the TextBox, the real text owner.
        Keyboard.Focus(Input);
        if (e.ClickCount == 1)
        {
            // Only a single click can start an edge drag; the snapshot is pushed before the start
            // clone is taken, and the capture is needed for OnMouseMove to route moves to
            // DragEdgeTo.
            int edge = EdgeAt(e.GetPosition(this));
            if (edge != 0)
            {
                PushUndo(false);
                _dragEdge = edge;
                _dragStart = _para.Clone();
                CaptureMouse();
                return;
            }
        }
        var (index, atLineEnd) = HitAt(e.GetPosition(this));
        string t = _text;
        // Double click selects a word, triple click the text between the surrounding newlines.
        if (e.ClickCount == 2)
        {
            var (ws, we) = WordAt(t, index);
            Select(ws, we);
            return;
        }
        if (e.ClickCount >= 3)
        {
            // Start of the newline-delimited line; e.g. "ab\ncd" with index 4 finds the newline at
            // 2 and starts at 3.
            int ls = t.LastIndexOf('\n', Math.Max(0, index - 1)) + 1;
            if (index == 0)
            {
                ls = 0;
            }
            int le = t.IndexOf('\n', index);
            Select(ls, le < 0 ? t.Length : le);
            return;
        }
        // Shift-click extends from the existing anchor, and the captured drag keeps extending from
        // the same anchor.
        bool extend = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        _dragAnchor = extend ? _selAnchor : index;
        MoveTo(index, extend, atLineEnd);
        _goalX = null;
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        e.Handled = true;
        var p = e.GetPosition(this);
        // An edge drag takes priority over selection dragging while captured.
        if (_dragEdge != 0 && IsMouseCaptured)
        {
            DragEdgeTo(p);
            return;
        }
        if (IsMouseCaptured)
        {
            // Drag-select from the anchor to the index under the pointer.
            Select(_dragAnchor, IndexAt(p));
            return;
        }
        // Without capture, only the cursor shape changes to show an edge handle.
        Cursor = EdgeAt(p) != 0 ? Cursors.SizeWE : Cursors.IBeam;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (IsMouseCaptured)
        {
            // Releasing capture raises OnLostMouseCapture, which ends any edge drag.
            ReleaseMouseCapture();
        }
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Also runs when capture is lost for other reasons; the drag is kept as it stands, with
        // its undo snapshot.
        if (_dragEdge == 0) return;
        _dragEdge = 0;
        _dragStart = null;
        Relayout();
    }

    /// <summary>Double-click word boundaries (CJK per ideograph, else letter/digit/underscore/apostrophe run).</summary>
    internal static (int s, int e) WordAt(string text, int i)
    {
        // Kind 1 is a CJK letter, kind 2 a letter, digit, apostrophe or underscore, 0 anything
        // else; a word is the run of neighbours of the same kind.
        static int Kind(char c)
        {
            if (ParagraphLayout.IsCjk(c) && char.IsLetter(c))
            {
                return 1;
            }
            return char.IsLetterOrDigit(c) || c is '\'' or '_' ? 2 : 0;
        }
        if (text.Length == 0)
        {
            return (0, 0);
        }
        // An index at the end or on a newline looks at the character before it; e.g. "ab cd" at
        // index 5 gives (3, 5).
        int pos = Math.Clamp(i < text.Length && text[i] != '\n' ? i : i - 1, 0, text.Length - 1);
        int kind = Kind(text[pos]);
        // A character of kind 0 (space, punctuation) is selected on its own.
        if (kind == 0)
        {
            return (pos, pos + 1);
        }
        int s = pos, e = pos + 1;
        while (s > 0 && Kind(text[s - 1]) == kind)
        {
            s--;
        }
        while (e < text.Length && Kind(text[e]) == kind)
        {
            e++;
        }
        return (s, e);
    }

    // --- Render ---------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        // Area joins the cover box, layout bounds and frame edges, inflated by 2 Px, so it grows
        // but never shrinks below the original cover.
        var layout = Layout();
        double px = Px;
        var cover = layout.Bounds;
        var (le, ge) = Frame;
        var area = new Rect(new Point(Math.Min(Math.Min(_cover.X0, cover.X0) * K, le), Math.Min(_cover.Y0, cover.Y0) * K),
            new Point(Math.Max(Math.Max(_cover.X1, cover.X1) * K, ge), Math.Max(_cover.Y1, cover.Y1) * K));
        area.Inflate(2 * px, 2 * px);
        if (area != Area)
        {
            Area = area;
            // Raised after this render pass at Loaded priority, only when Area actually changed.
            Dispatcher.BeginInvoke(new Action(() => AreaChanged?.Invoke()), DispatcherPriority.Loaded);
        }
        if (_background != null)
        {
            dc.PushClip(new RectangleGeometry(area)); // never overpaint neighbours
            dc.DrawImage(_background, _backgroundRect);
            dc.Pop();
        }
        else
        {
            dc.DrawRectangle(Brushes.White, null, area); // full ownership of the cover
        }
        if (StrokeBrush != null)
        {
            var stroke = new Pen(StrokeBrush, 1.5 * px);
            dc.DrawRectangle(null, stroke, area);
            // Dashed wrap-width guides and square edge handles.
            var guide = new Pen(StrokeBrush, 1 * px) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
            // Wrap guides are drawn only when the frame edge lies at least 3 Px inside the
            // outline.
            if (ge < area.Right - 3 * px) dc.DrawLine(guide, new Point(ge, area.Top), new Point(ge, area.Bottom));
            if (le > area.Left + 3 * px) dc.DrawLine(guide, new Point(le, area.Top), new Point(le, area.Bottom));

            double S = 8 * px;
            var (lh, rh) = HandleCenters();
            foreach (var c in new[] { lh, rh })
            {
                dc.DrawRectangle(Brushes.White, new(StrokeBrush, 1.2 * px), new Rect(c.X - S / 2, c.Y - S / 2, S, S));
            }
        }
        int start = Math.Min(_selAnchor, _selActive);
        int end = Math.Max(_selAnchor, _selActive);
        // Stale selection indices are clamped to the current text before drawing.
        start = Math.Clamp(start, 0, _text.Length);
        end = Math.Clamp(end, 0, _text.Length);

        // Selection highlight (clipped to line)
        if (end > start && SelectionBrush != null)
        {
            foreach (var line in layout.Lines)
            {
                // A paragraph's final line also highlights one position past its limit; a wrapped
                // line stops at its limit.
                int contentEnd = line.LastOfParagraph ? line.Limit + 1 : line.Limit;
                if (end <= line.Start || start >= contentEnd)
                {
                    continue;
                }
                double x0 = line.CaretXAt(Math.Max(start, line.Start));
                double x1 = line.CaretXAt(Math.Min(end, line.End));
                // A selection continuing past the line's end extends by 0.3 of the line height to
                // show the line break is selected.
                if (end > line.End)
                {
                    x1 += 0.3 * (line.Ascent + line.Descent); // mark newline
                }
                if (x1 > x0)
                {
                    dc.DrawRectangle(SelectionBrush, null, new Rect(new Point(x0 * K, (line.Baseline - line.Ascent) * K),
                        new Point(x1 * K, (line.Baseline + line.Descent) * K)));
                }
            }
        }

        float ppd = (float)VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Per-render cache of frozen brushes keyed by packed color, with red, green and blue taken
        // from bits 16-23, 8-15 and 0-7.
        var brushes = new Dictionary<uint, Brush>();
        Brush BrushFor(uint c)
        {
            if (brushes.TryGetValue(c, out var b))
            {
                return b;
            }
            var brush = new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c));
            brush.Freeze();
            return brushes[c] = brush;
        }

        foreach (var run in layout.Runs)
        {
            DrawRun(dc, run, BrushFor(run.Style.Color), ppd);
        }
        foreach (var d in layout.Decorations)
        {
            dc.DrawRectangle(BrushFor(d.Style.Color), null,
                new Rect(new Point(d.X0 * K, (d.Y - d.Thickness / 2) * K), new Point(d.X1 * K, (d.Y + d.Thickness / 2) * K)));
        }

        // Caret
        if (end == start && _caretOn && Input.IsKeyboardFocused)
        {
            var line = CaretLine();
            double x = line.CaretXAt(start) * K;
            dc.DrawRectangle(Brushes.Black, null, new Rect(new Point(x - 0.5 * px, (line.Baseline - line.Ascent) * K),
                new Point(x + 1 * px, (line.Baseline + line.Descent) * K)));
        }
    }

    /// Draws a run through the face's PDF glyph outlines when it has them,
    /// otherwise as a system glyph run.
    private static void DrawRun(DrawingContext dc, LayoutRun run, Brush brush, float ppd)
    {
        // Empty runs draw nothing; both paths step over surrogate pairs and read positions by the
        // index of the pair's first half.
        if (run.Text.Length == 0)
        {
            return;
        }
        var style = run.Style;
        double pt = style.FontSize * K;
        double skew = run.Face.FakeItalic ? 0.2126 : 0;
        double baseline = run.Baseline * K;

        // PDF outline path: each glyph is placed by its own transform scaling by size and
        // horizontal Scale, flipping y, shearing for fake italic and moving to the character's x
        // on the baseline.
        if (run.Face.Pdf is { } table)
        {
            var bold = run.Face.FakeBold ? new Pen(brush, 0.02857142857142857) : null;
            for (int i = 0; i < run.Text.Length; i++)
            {
                int cp = run.Text[i];
                int at = i;
                if (char.IsHighSurrogate(run.Text[i]) && i + 1 < run.Text.Length)
                {
                    cp = char.ConvertToUtf32(run.Text[i], run.Text[++i]);
                }
                // Characters missing from the table, or without outlines, are skipped while later
                // glyphs keep their positions.
                if (!table.TryGet(cp, out var glyph) || glyph.Geometry == null)
                {
                    continue;
                }
                dc.PushTransform(new MatrixTransform(pt * style.Scale, 0, pt * skew, -pt, run.Xs[at] * K, baseline));
                dc.DrawGeometry(brush, bold, glyph.Geometry);
                dc.Pop();
            }
            return;
        }

        // System font path: one GlyphRun; without a typeface the run is not drawn.
        var glyphTypeface = ParagraphLayout.GlyphsOf(run.Face);
        if (glyphTypeface == null)
        {
            return;
        }
        var glyphs = new List<ushort>(run.Text.Length);
        var advances = new List<double>(run.Text.Length);
        double s = style.Scale > 0 ? style.Scale : 1;
        for (int i = 0; i < run.Text.Length; i++)
        {
            int cp = run.Text[i];
            int at = i;
            if (char.IsHighSurrogate(run.Text[i]) && i + 1 < run.Text.Length)
            {
                cp = char.ConvertToUtf32(run.Text[i], run.Text[++i]);
            }
            // Unmapped characters fall back to glyph 0.
            glyphs.Add(glyphTypeface.CharacterToGlyphMap.TryGetValue(cp, out var gi) ? gi : (ushort)0);
            // Advance is the gap to the next character's x, or the run's own advance for the last
            // one, divided by s because the transform below scales by s again.
            double next = i + 1 < run.Text.Length ? run.Xs[i + 1] : run.Xs[at] + run.Adv[at];
            advances.Add((next - run.Xs[at]) * K / s);
        }
        var origin = new Point(run.X * K, baseline);
        var gr = new GlyphRun(glyphTypeface, 0, false, pt, ppd, glyphs, origin, advances, null, null, null, null, null, null);

        bool skewed = skew != 0 || Math.Abs(s - 1) > 1e-6;
        if (skewed)
        {
            // Maps x to s*x - skew*y + (1-s)*origin.X + skew*origin.Y, which leaves the origin
            // fixed while scaling horizontally and shifting points above the baseline to the
            // right.
            dc.PushTransform(new MatrixTransform(s, 0, -skew, 1, (1 - s) * origin.X + skew * origin.Y, 0));
        }
        if (run.Face.FakeBold)
        {
            // Fake bold strokes the run's outline geometry with a width derived from the font
            // size, on top of the fill.
            dc.DrawGeometry(brush, new Pen(brush, ParagraphLayout.FakeBoldWidth(style.FontSize) * K), gr.BuildGeometry());
        }
        else
        {
            dc.DrawGlyphRun(brush, gr);
        }
        if (skewed)
        {
            dc.Pop();
        }
    }

    /// <summary>
    /// Snapshot of text, style list, paragraph clone and both selection ends, restored by Step.
    /// </summary>
    private sealed record UndoState(string Text, List<CharStyle> Styles, TextReplacement Para, int Anchor, int Active);
}
