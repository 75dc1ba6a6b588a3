/*
 * Overlays one rendered PDF page and lets the user select, move, resize, delete and retype the
 * page objects held by the shared ObjectEditSession. Mouse positions are taken in surface space,
 * divided by K into user space, hit-tested against a snapshot fetched from the session, and turned
 * into session calls such as Select, Transform, Remove and Rewrite. Each change bumps the page
 * version, and PageChanged then triggers a fresh snapshot. A static list of weakly held instances
 * lets the static keyboard, delete and add-text entry points find the layer that shows the
 * selected page. While dragging, cropped bitmap ghosts preview the result until the session
 * reports a preview at or after the expected version. Text edits open a TextBox plus a format bar;
 * turning the tool off commits the typed text, while a session change discards it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator.ObjectEdit;

/// <summary>
/// 对象编辑画布：叠在页面图像之上。
///
/// 坐标走两套，别混用：
///   · 鼠标位置 / 选框 / 文本框 —— 都在画布空间（用户空间 × K，再由旋转和缩放变换对齐到页面）。
///   · 对象的边界、变换矩阵 —— 都在 *用户空间*（PDF 点）。
/// </summary>
public class ObjectEditLayer : Canvas
{
    /// <summary>
    /// Frozen brushes are immutable, so one static instance can be shared by every layer.
    /// </summary>
    static readonly Brush Accent = Frozen(new SolidColorBrush(Color.FromRgb(10, 132, 255)));
    static readonly Brush AccentFill = Frozen(new SolidColorBrush(Color.FromArgb(24, 10, 132, 255)));
    /// <summary>
    /// Weak references keep this registry from holding unloaded layers alive; dead entries are
    /// pruned on each Live() call.
    /// </summary>
    static readonly List<WeakReference<ObjectEditLayer>> _instances = new();
    static Brush Frozen(Brush b) { b.Freeze(); return b; }
    /// <summary>
    /// Converts PDF points (72 per inch) to WPF units (96 per inch): 1 pt = 1.333 units, so a
    /// 612-pt page edge is 816 surface units.
    /// </summary>
    const double K = 96.0 / 72.0;

    PdfPageViewModel? _vm;
    ObjectEditSession? _session;
    /// <summary>
    /// Last object list fetched for this page; it is null until Reload finishes and after any
    /// rebind.
    /// </summary>
    PageObjectSnapshot? _snapshot;
    /// <summary>
    /// Session page version the snapshot was taken at; -1 means no snapshot.
    /// </summary>
    int _snapshotVersion = -1;

    /// <summary>
    /// Hosts every adorner, ghost and editor, and carries the rotate and scale transform; clipping
    /// is off so frames and handles at the page edge stay visible.
    /// </summary>
    readonly Canvas _surface = new() { ClipToBounds = false };
    readonly Canvas _ghostLayer = new() { IsHitTestVisible = false };
    readonly Canvas _editHost = new();
    /// <summary>
    /// Non-null exactly while a text edit is open; OnMouseDown and CloseEditor key off it.
    /// </summary>
    TextBox? _editor;
    TextReplacement? _editTemplate;
    List<PageObjectInfo> _editOriginals = new();
    /// <summary>
    /// Box of the edited text when the editor opened, in user space.
    /// </summary>
    PdfBox _editBox;
    /// <summary>
    /// Copy of _editBox taken at the start of CommitTextEdit, before CloseEditor runs.
    /// </summary>
    PdfBox _editBoxAtCommit;
    /// <summary>
    /// Static, so arming "add text" applies to every page layer at once.
    /// </summary>
    static bool _armAddText;
    readonly RotateTransform _rotate = new();
    readonly ScaleTransform _scale = new();
    readonly Rectangle _hover, _frame, _marquee;
    /// <summary>
    /// Indexed in the same corner order as Corners(); HandleAt and ResizedBox rely on that
    /// numbering.
    /// </summary>
    readonly Border[] _handles = new Border[4];
    /// <summary>
    /// Dashed per-unit rectangles, removed and rebuilt on every UpdateAdorners.
    /// </summary>
    readonly List<Rectangle> _itemRects = new();

    enum DragKind { None, Move, Resize, Marquee }
    /// <summary>
    /// Objects captured at drag start; adorners follow these rather than the live selection until
    /// the drag ends.
    /// </summary>
    DragKind _drag = DragKind.None;
    Point _dragStart;
    List<PageObjectInfo> _dragObjects = new();
    /// <summary>
    /// _dragBox is the union at drag start and _dragResult the current target box; both are in user
    /// space.
    /// </summary>
    PdfBox _dragBox;
    int _dragHandle;
    PdfBox _dragResult;
    /// <summary>
    /// Stays false until the pointer leaves the dead zone, so a plain click never commits a
    /// transform.
    /// </summary>
    bool _dragMoved;
    /// <summary>
    /// Page version expected once the committed transform is applied; ghosts stay until a preview
    /// of at least this version arrives.
    /// </summary>
    int _ghostVersion = -1;

    /// <summary>
    /// Receives the page number, the file bytes and the drop point in user space.
    /// </summary>
    public static Action<int, byte[], Point>? ImageDropped { get; set; }

    /// <summary>Shift+Delete：删掉和选中对象同样的那些（由外部接管）。</summary>
    public static Action? DeleteSameRequested { get; set; }

    /// <summary>
    /// Returns a copied list taken under the lock, so callers can iterate while constructors
    /// register new layers.
    /// </summary>
    static IEnumerable<ObjectEditLayer> Live()
    {
        // Pruning and reading happen under one lock so a concurrent Add cannot interleave.
        lock (_instances)
        {
            _instances.RemoveAll(w => !w.TryGetTarget(out _));
            return _instances.Select(w => w.TryGetTarget(out var layer) ? layer : null)
                .OfType<ObjectEditLayer>().ToList();
        }
    }

    /// <summary>当前会话里、正显示着选区那一页的画布。</summary>
    static ObjectEditLayer? ActiveLayer(ObjectEditSession session)
        => Live().FirstOrDefault(l => ReferenceEquals(l._session, session) && l.IsLoaded
            && l._vm != null && l._vm.PageNumber == session.SelectedPage);

    /// <summary>
    /// Does nothing when there is no session, no loaded layer on the selected page, or an empty
    /// selection.
    /// </summary>
    public static void DeleteSelection()
    {
        var session = ObjectEditSession.Current;
        var layer = session == null ? null : ActiveLayer(session);
        var objs = layer?.SelectedObjects();
        if (session != null && layer != null && objs!.Count > 0)
            session.Remove(layer._vm!.PageNumber, objs);
    }

    /// <summary>选区里的原始对象（不含新插入的、改过字的）在清单里的序号。</summary>
    public static (int, List<int>)? SelectedOriginals()
    {
        var session = ObjectEditSession.Current;
        var layer = session == null ? null : ActiveLayer(session);
        var objs = layer?.SelectedObjects();
        if (layer == null || objs == null) return null;
        // Keeps only objects with a list index that were neither inserted nor rewritten in this
        // session.
        var indices = objs.Where(o => o.Index >= 0 && !o.InsertId.HasValue && !o.ReplaceId.HasValue)
            .Select(o => o.Index).ToList();
        // Null, not an empty list, when nothing qualifies.
        if (indices.Count == 0) return null;
        return (layer._vm!.PageNumber, indices);
    }

    /// <summary>编辑模式下的键盘：Esc / 删除 / 改字 / 方向键微移。处理了就返回 true。</summary>
    public static bool HandleKey(KeyEventArgs e)
    {
        // Without a current session no key is handled.
        var session = ObjectEditSession.Current;
        if (session == null) return false;
        var mods = Keyboard.Modifiers;
        // Escape first disarms add-text and only then clears the selection; neither of these needs
        // a layer.
        if (e.Key == Key.Escape && _armAddText) { ArmAddText(false); return true; }
        if (e.Key == Key.Escape && session.SelectedKeys.Count > 0) { session.ClearSelection(); return true; }
        var layer = ActiveLayer(session);
        if (layer == null) return false;
        var objs = layer.SelectedObjects();
        // Before the snapshot loads, every remaining key falls through unhandled.
        if (objs.Count == 0 || layer._snapshot == null) return false;
        // Shift+Delete is handled only when something subscribes; otherwise it falls through and
        // ends unhandled, because the plain delete branch requires no modifiers.
        if (e.Key == Key.Delete && mods == ModifierKeys.Shift && DeleteSameRequested != null)
        {
            DeleteSameRequested();
            return true;
        }
        if ((e.Key is Key.Back or Key.Delete) && mods == ModifierKeys.None)
        {
            session.Remove(layer._vm!.PageNumber, objs);
            return true;
        }
        // Enter or F2 opens the editor only when every selected object is text.
        if ((e.Key is Key.Enter or Key.F2) && mods == ModifierKeys.None && objs.All(o => o.Kind == PageObjectKind.Text))
        {
            layer.BeginTextEdit(objs);
            return true;
        }
        // Step in user-space points: Shift+Left moves by 10 pt, a plain arrow by 1 pt.
        double step = mods.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-step, 0.0),
            Key.Right => (step, 0.0),
            Key.Up => (0.0, -step),
            Key.Down => (0.0, step),
            _ => (0.0, 0.0),
        };
        // Any non-arrow key reaches here with zero offset and is left for other handlers.
        if (dx == 0 && dy == 0) return false;
        // Ctrl+arrow is never consumed here, even though the offset was computed.
        if (mods.HasFlag(ModifierKeys.Control)) return false;
        // Pure translation matrix; Shift+Down becomes (1,0,0,1,0,10).
        session.Transform(layer._vm!.PageNumber, objs, new Affine(1, 0, 0, 1, dx, dy), layer._snapshot.UserToDisplay);
        return true;
    }

    public ObjectEditLayer()
    {
        Background = Brushes.Transparent;
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = false;
        IsHitTestVisible = false;   // 编辑模式才接管

        // Rotate is applied before scale. As a layout transform, it makes the layer's measured
        // size follow the rotated, scaled page.
        _surface.LayoutTransform = new TransformGroup { Children = { _rotate, _scale } };
        Children.Add(_surface);

        // Ghosts go in first so they sit under the editor host (Z 20), the frame (Z 10) and the
        // handles (Z 11).
        _surface.Children.Add(_ghostLayer);
        _surface.Children.Add(_editHost);
        Panel.SetZIndex(_editHost, 20);

        _hover = new Rectangle { Stroke = Accent, IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            StrokeDashArray = new DoubleCollection { 3, 2 } };
        _frame = new Rectangle { Stroke = Accent, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        _marquee = new Rectangle { Stroke = Accent, Fill = AccentFill, IsHitTestVisible = false,
            Visibility = Visibility.Collapsed, StrokeDashArray = new DoubleCollection { 4, 3 } };
        _surface.Children.Add(_hover);
        _surface.Children.Add(_frame);
        _surface.Children.Add(_marquee);
        // Handles are not hit-testable; HandleAt finds them geometrically from the selection's
        // corners.
        for (int i = 0; i < 4; i++)
        {
            _handles[i] = new Border { Background = Brushes.White, BorderBrush = Accent,
                IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            _surface.Children.Add(_handles[i]);
        }
        // Registered for the layer's lifetime; Live() drops it once it is collected.
        lock (_instances) _instances.Add(new WeakReference<ObjectEditLayer>(this));

        // A new page view model rebinds the layer and drops any snapshot of the previous page.
        DataContextChanged += (_, _) => Attach(DataContext as PdfPageViewModel);

        // 会话在这个画布装载之后才被赋上（先装载图像 / 先进页 / 才点编辑都有可能），
        // 所以只靠 DataContextChanged 永远收不到第一次 —— 橡皮带就一直没接上。
        Loaded += (_, _) => { ObjectEditSession.CurrentChanged += OnSessionChanged; ObjectEditSession.ToolActiveChanged += OnToolActiveChanged; ThemeManager.Instance.PropertyChanged += Theme_Changed; ApplyTheme(); OnSessionChanged(); };
        // Static events are removed on unload so they stop reaching this layer; Bind(null) also
        // detaches the session's events.
        Unloaded += (_, _) => { ObjectEditSession.CurrentChanged -= OnSessionChanged; ObjectEditSession.ToolActiveChanged -= OnToolActiveChanged; ThemeManager.Instance.PropertyChanged -= Theme_Changed; Bind(null); };
        // 编辑工具激活后侧边栏要滚回顶部去选工具，WPF 会把焦点一路带到这条命中线上
        // 再把视口滚过来。直接吃掉请求就行 —— 命中线以下的页面早被挡在模态之外了。
        RequestBringIntoView += (_, ev) => ev.Handled = true;
        // Only the left button drives selection and dragging.
        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
        // During a drag the hover box is already hidden and the mouse is captured, so leave is
        // ignored then.
        MouseLeave += (_, _) => { if (_drag == DragKind.None) _hover.Visibility = Visibility.Collapsed; };
        // Losing capture mid-drag cancels without committing any transform.
        LostMouseCapture += (_, _) => { if (_drag != DragKind.None) CancelDrag(); };

        // Dropping image files inserts them on this page; see OnDrop.
        AllowDrop = true;
        DragOver += OnDragOver;
        Drop += OnDrop;
    }

    private void Theme_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the dark-theme flag matters here; other theme properties are ignored.
        if (e.PropertyName == nameof(ThemeManager.IsDarkTheme)) ApplyTheme();
    }

    private void ApplyTheme()
    {
        bool dark = ThemeManager.Instance.IsDarkTheme;
        // In dark theme the ghost and editor layers get the same effect, while frames and handles
        // do not; a new effect instance is built per layer on each call.
        _ghostLayer.Effect = dark ? new InvertWithOffsetEffect { OffsetRatio = 0.2549 } : null;
        _editHost.Effect = dark ? new InvertWithOffsetEffect { OffsetRatio = 0.2549 } : null;
    }

    // ───────── 绑定 ─────────

    void Attach(PdfPageViewModel? vm)
    {
        // Unhooks the old view model first, so geometry changes of a page no longer shown do not
        // move this surface.
        if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
        _vm = vm;
        if (_vm != null) _vm.PropertyChanged += Vm_PropertyChanged;
        // The old snapshot describes another page and must not survive the switch.
        _snapshot = null;
        _snapshotVersion = -1;
        UpdateTransform();
        ClearGhosts();
        Reload();
    }

    void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to page geometry or rotation move the surface; other view-model properties
        // are ignored.
        if (e.PropertyName is nameof(PdfPageViewModel.PageWidth) or nameof(PdfPageViewModel.PageHeight) or nameof(PdfPageViewModel.Rotation) or nameof(PdfPageViewModel.BaseLogicalWidth))
            // 等布局真正收口之后再量（Rotation 的属性变更往往先于布局）
            Dispatcher.BeginInvoke(new Action(() => { UpdateTransform(); UpdateAdorners(); }));
    }

    /// <summary>
    /// 画布取页面的逻辑尺寸，再套上旋转和缩放变换，跟页面图像对齐。
    /// </summary>
    void UpdateTransform()
    {
        // A base width of zero or less means the page is not measured yet, so the transform is
        // left as it was.
        var vm = _vm; if (vm == null || vm.BaseLogicalWidth <= 0) return;
        _surface.Width = vm.BaseLogicalWidth; _surface.Height = vm.BaseLogicalHeight;
        // At 90 or 270 degrees the displayed width comes from the unrotated height. For example,
        // base 816×1056 at rotation 90 with PageWidth 528 gives s = 528/1056 = 0.5.
        bool swap = vm.Rotation is 90 or 270;
        double logicalWidth = swap ? vm.BaseLogicalHeight : vm.BaseLogicalWidth;
        double s = vm.PageWidth / logicalWidth;
        // Falls back to 1 when the ratio is NaN or not positive.
        if (double.IsNaN(s) || s <= 0) s = 1;
        _rotate.Angle = vm.Rotation;
        _scale.ScaleX = _scale.ScaleY = s;
    }

    /// <summary>屏幕一像素折合的画布长度 —— 让边框、把手在任何缩放下都是固定的屏幕粗细。</summary>
    double Px => 1.0 / (_scale.ScaleX <= 0 ? 1 : _scale.ScaleX);

    // ───────── 会话 / 快照 ─────────

    void OnSessionChanged()
    {
        // 没装载就先不接，Loaded 时会再调一次。
        if (!IsLoaded) return;

        // Switching sessions drops an open edit without committing it.
        CancelTextEdit();
        Bind(ObjectEditSession.Current);
        // Input is taken only while a session exists and the tool is active; otherwise clicks pass
        // through to the page.
        IsHitTestVisible = _session != null && ObjectEditSession.ToolActive;
        Cursor = null;
        // The snapshot and ghosts belong to the old session and are discarded before Reload
        // fetches new ones.
        _snapshot = null; _snapshotVersion = -1; ClearGhosts();
        if (_drag != DragKind.None) CancelDrag();
        UpdateAdorners();
        Reload();
    }

    void OnToolActiveChanged()
    {
        // On deactivation the open text is committed, and any drag is cancelled so it cannot
        // finish later.
        if (!ObjectEditSession.ToolActive)
        {
            CommitTextEdit();   // 切走工具时别把输入丢了
            _hover.Visibility = Visibility.Collapsed;
            if (_drag != DragKind.None) CancelDrag();
        }
        IsHitTestVisible = _session != null && ObjectEditSession.ToolActive;
        UpdateAdorners();
    }

    void Bind(ObjectEditSession? session)
    {
        // Rebinding the same session is a no-op, which keeps handlers from being subscribed twice.
        if (ReferenceEquals(_session, session)) return;
        if (_session != null)
        {
            _session.PageChanged -= Session_PageChanged;
            _session.SelectionChanged -= UpdateAdorners;
            _session.PreviewRendered -= Session_PreviewRendered;
        }
        _session = session;
        if (_session != null)
        {
            _session.PageChanged += Session_PageChanged;
            _session.SelectionChanged += UpdateAdorners;
            _session.PreviewRendered += Session_PreviewRendered;
        }
    }

    void Session_PageChanged(int page)
    {
        // Version bumps on other pages do not concern this layer.
        if (_vm != null && page == _vm.PageNumber) Reload();
    }

    void Session_PreviewRendered(int page)
    {
        // Ghosts are removed only once a preview at least as new as the committed transform
        // exists, so the old picture never shows in between. The initial -1 lets any preview clear
        // them.
        if (_vm != null && page == _vm.PageNumber && _session != null && _session.Version(page) >= _ghostVersion) ClearGhosts();
    }

    /// <summary>抓清单。版本戳在 await 前后比一次，过期结果不落地（§A.17）。</summary>
    async void Reload()
    {
        // Session, view model and version are captured before the await, because the layer can be
        // rebound while the fetch runs.
        var session = _session;
        var vm = _vm;
        if (session == null || vm == null) return;
        int page = vm.PageNumber;
        // Compared after the await; a bump means an edit landed meanwhile and this list is already
        // stale.
        int version = session.Version(page);
        try
        {
            var snap = await session.GetObjectsAsync(page);
            // A result for a different session or page, or an older version, is dropped; the newer
            // Reload call will supply the fresh list.
            if (!ReferenceEquals(session, _session) || !ReferenceEquals(vm, _vm)
                || session.Version(page) != version) return;
            _snapshot = snap; _snapshotVersion = version;
            UpdateAdorners();
        }
        catch (Exception ex) { Logger.Log($"[对象编辑] 第 {page + 1} 页对象列表失败: {ex.Message}"); }
    }

    /// <summary>当前页的选区里仍然活着的对象（按清单顺序）。</summary>
    List<PageObjectInfo> SelectedObjects()
    {
        // Selections on another page count as empty here.
        if (_session == null || _vm == null || _snapshot == null || _session.SelectedPage != _vm.PageNumber)
            return new List<PageObjectInfo>();
        var keys = _session.SelectedKeys;
        // Keys missing from the snapshot are skipped, so deleted objects drop out.
        return _snapshot.Objects.Where(o => keys.Contains(o.Key)).ToList();
    }

    // ───────── 绘制 ─────────

    static PdfBox Union(IEnumerable<PageObjectInfo> objs)
    {
        // Requires at least one object, since Min over an empty sequence throws; every caller
        // checks the count or passes a hit.
        var list = objs.ToList();
        return new PdfBox(list.Min(o => o.Bounds.X0), list.Min(o => o.Bounds.Y0),
            list.Max(o => o.Bounds.X1), list.Max(o => o.Bounds.Y1));
    }

    /// <summary>用户空间边界 → 画布坐标（只为摆放 Canvas 子元素；判定一律在用户空间做）。</summary>
    static void Place(FrameworkElement el, PdfBox box, double pad = 0)
    {
        // Box (72,72)-(144,108) with pad 0 gives left 96, top 96, width 96, height 48; pad grows
        // every side by pad.
        Canvas.SetLeft(el, box.X0 * K - pad);
        Canvas.SetTop(el, box.Y0 * K - pad);
        // Clamped so an inverted box yields zero size rather than a negative width.
        el.Width = Math.Max(0, (box.X1 - box.X0) * K + 2 * pad);
        el.Height = Math.Max(0, (box.Y1 - box.Y0) * K + 2 * pad);
    }

    void UpdateAdorners()
    {
        // While dragging, the captured objects are shown even if the session selection changes.
        var objs = _drag == DragKind.None ? SelectedObjects() : _dragObjects;
        // Old per-unit rectangles are removed from the surface before the list is cleared.
        foreach (var r in _itemRects) _surface.Children.Remove(r);
        _itemRects.Clear();
        // No objects hides the frame and handles; the hover box is left as it is.
        if (objs.Count == 0)
        {
            _frame.Visibility = Visibility.Collapsed;
            foreach (var h in _handles) h.Visibility = Visibility.Collapsed;
            return;
        }
        double px = Px;
        // 拖动 / 缩放进行中用结果框，其余用当前边界
        var box = _drag is DragKind.Move or DragKind.Resize && _dragMoved ? _dragResult : Union(objs);

        // 一页多块单元：每一块各画一个虚线框，外面那个实线框是整体。
        var units = objs.GroupBy(o => o.Group < 0 ? o.Key : "g" + o.Group).ToList();
        // Units group by Group number, or by Key when Group is negative; dashed per-unit boxes are
        // drawn only when there are two or more units and no drag is running.
        if (units.Count > 1 && _drag == DragKind.None)
            foreach (var unit in units)
            {
                var r = new Rectangle { Stroke = Accent, StrokeThickness = px, IsHitTestVisible = false,
                    StrokeDashArray = new DoubleCollection { 2, 2 } };
                Place(r, Union(unit), px);
                _surface.Children.Add(r);
                _itemRects.Add(r);
            }

        // Thickness is given in screen pixels through Px, so it stays 1.5 pixels at any zoom.
        _frame.StrokeThickness = 1.5 * px;
        // Padded by 2 screen pixels, the same offset Corners uses, so the handles sit on the
        // frame's corners.
        Place(_frame, box, 2 * px);
        _frame.Visibility = Visibility.Visible;

        // Handles are 8 screen pixels square, centred on each corner.
        double hs = 8 * px;
        var pts = Corners(box);
        for (int i = 0; i < 4; i++)
        {
            var h = _handles[i];
            h.Width = h.Height = hs;
            h.BorderThickness = new Thickness(1.2 * px);
            Canvas.SetLeft(h, pts[i].X - hs / 2);
            Canvas.SetTop(h, pts[i].Y - hs / 2);
            h.Visibility = Visibility.Visible;
        }
        // Frame and handles stay above the dashed unit boxes added after them.
        Panel.SetZIndex(_frame, 10);
        foreach (var h in _handles) Panel.SetZIndex(h, 11);
    }

    /// <summary>框的四角（画布坐标），顺序：左上、右上、右下、左下。</summary>
    Point[] Corners(PdfBox box)
    {
        // At scale 2, o = 1 unit, so a corner lies 1 unit outside the box edge, matching the frame
        // padding.
        double o = 2 * Px;
        double x0 = box.X0 * K - o, y0 = box.Y0 * K - o, x1 = box.X1 * K + o, y1 = box.Y1 * K + o;
        return new[] { new Point(x0, y0), new Point(x1, y0), new Point(x1, y1), new Point(x0, y1) };
    }

    /// <summary>点着哪个把手，没有就 -1（容差按屏幕像素折算，恒定）。</summary>
    int HandleAt(Point p)
    {
        // Uses the selection's current union, not a drag result; it is only called when no drag is
        // running.
        var objs = SelectedObjects();
        if (objs.Count == 0) return -1;
        var pts = Corners(Union(objs));
        // 7 screen pixels of tolerance: at scale 2 that is 3.5 surface units on each axis.
        double tol = 7 * Px;
        for (int i = 0; i < 4; i++)
            if (Math.Abs(p.X - pts[i].X) <= tol && Math.Abs(p.Y - pts[i].Y) <= tol) return i;
        return -1;
    }

    // ───────── 命中判定（§C.2，逆序扫描） ─────────

    PageObjectInfo? HitTest(Point p)
    {
        // No hits until a snapshot is loaded.
        if (_snapshot == null) return null;
        // Only for dividing the surface position by K; rotation and zoom are already undone by
        // measuring against _surface.
        double x = p.X / K, y = p.Y / K;            // 画布 → 用户空间
        // 3 screen pixels in points: at scale 1, 3 / 1.333 = 2.25 pt.
        double tol = 3 * Px / K;                    // 容差按屏幕像素折算
        static bool Inside(PageObjectInfo o, double x, double y, double tol)
            => x >= o.Bounds.X0 - tol && x <= o.Bounds.X1 + tol && y >= o.Bounds.Y0 - tol && y <= o.Bounds.Y1 + tol;
        // 两遍扫描：常规对象优先。否则贯穿整页的底板在
        // 清单里永远排在文字之后、命中会被它吃掉，点空白会选中它。
        for (int i = _snapshot.Objects.Count - 1; i >= 0; i--)
            if (!_snapshot.Objects[i].Large && Inside(_snapshot.Objects[i], x, y, tol)) return _snapshot.Objects[i];
        // Objects flagged Large are hit only when no other object contains the point; both passes
        // scan from the end of the list.
        for (int i = _snapshot.Objects.Count - 1; i >= 0; i--)
            if (_snapshot.Objects[i].Large && Inside(_snapshot.Objects[i], x, y, tol)) return _snapshot.Objects[i];
        return null;
    }

    /// <summary>
    /// 单击选中的「整体」：同组的对象一起算。
    /// 按住 Alt 就是要单个选的那条岔路，返回单元素。
    /// </summary>
    List<PageObjectInfo> UnitOf(PageObjectInfo hit)
    {
        // Ungrouped objects, or any click with Alt held, select just the hit object.
        if (hit.Group < 0 || _snapshot == null || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            return new List<PageObjectInfo> { hit };
        // The result includes the hit object itself, in snapshot order.
        return _snapshot.Objects.Where(o => o.Group == hit.Group).ToList();
    }

    // ───────── 鼠标 ─────────

    static Cursor HandleCursor(int i) => i is 0 or 2 ? Cursors.SizeNWSE : Cursors.SizeNESW;

    /// <summary>
    /// Order matters: format bar, open editor, armed add-text, double-click, handle, object, then
    /// empty space.
    /// </summary>
    void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var session = _session;
        // Clicks are ignored until a snapshot exists.
        if (session == null || _vm == null || _snapshot == null) return;
        // 格式栏是本画布的子元素：点它的按钮也走这里，结果是文本框要么先被提交掉、
        // 要么被「这里开一个新文本框」顶掉 —— 选字体/字号/排版全废了。
        if (_formatBar is not null && IsInside(e.OriginalSource, _formatBar)) return;
        // 文本框开着的时候，别让这次点击顺手在画布上再开第二个 —— 该先走提交。
        if (_editor != null) { CommitTextEdit(); e.Handled = true; return; }
        // The layer takes focus so that keyboard focus is not left elsewhere.
        Keyboard.Focus(this);
        // Measured against _surface, whose layout transform undoes rotation and zoom, so dividing
        // by K yields user space.
        var p = e.GetPosition(_surface);
        int page = _vm.PageNumber;

        // 插入文本：准星状态下点一下，在落点开一个空文本框并直接编辑
        if (_armAddText) { ArmAddText(false); BeginNewText(p); e.Handled = true; return; }

        // 双击文本 = 改那段文字（直接进编辑框）
        if (e.ClickCount >= 2)
        {
            // A double-click on text edits its unit; on empty space it opens a new text box.
            var dblHit = HitTest(p);
            if (dblHit != null && dblHit.Kind == PageObjectKind.Text) BeginTextEdit(UnitOf(dblHit));
            else if (dblHit == null) BeginNewText(p);   // 双击空白 = 落点开一个文本框直接输
            // A double-click on a non-text object falls through to the normal single-click path.
            if (dblHit == null || dblHit.Kind == PageObjectKind.Text) { e.Handled = true; return; }
        }

        // Shift and Ctrl both mean "add to selection".
        bool add = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Handles are tested before objects, so a handle lying over another object still resizes.
        int h = HandleAt(p);
        if (h >= 0)
        {
            // The resize applies to the whole selection, not to the object under the handle.
            BeginDrag(DragKind.Resize, p, SelectedObjects());
            _dragHandle = h;
        }
        else if (HitTest(p) is { } hit)
        {
            // A selection on another page is not carried over.
            var selected = session.SelectedPage == page ? session.SelectedKeys.ToList() : new List<string>();
            var unit = UnitOf(hit).Select(o => o.Key).ToList();
            if (add)
            {
                // §C.2：shift+点把点中的对象从选区里删掉（再点一次加回来）
                if (unit.All(selected.Contains)) selected.RemoveAll(unit.Contains);
                else selected.AddRange(unit.Where(k => !selected.Contains(k)));
                // Toggle: unit {a,b} with selection {a,b,c} gives {c}; with {a} it gives {a,b}. No
                // drag or capture follows.
                session.Select(page, selected);
                e.Handled = true;
                return;
            }
            // Pressing on an already-selected object keeps the whole selection, so all of it moves
            // together.
            if (!selected.Contains(hit.Key)) session.Select(page, unit);
            BeginDrag(DragKind.Move, p, SelectedObjects());
        }
        else
        {
            // With a modifier the existing selection stays, and the marquee adds to it on release.
            if (!add) session.ClearSelection();
            BeginDrag(DragKind.Marquee, p, new List<PageObjectInfo>());
        }
        // Capture keeps move and up events arriving when the pointer leaves the layer.
        CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// For a marquee the list is empty and both boxes keep their old values; Marquee never reads
    /// them.
    /// </summary>
    void BeginDrag(DragKind kind, Point p, List<PageObjectInfo> objs)
    {
        _drag = kind; _dragStart = p; _dragObjects = objs; _dragMoved = false;
        if (objs.Count > 0) _dragBox = _dragResult = Union(objs);
    }

    void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Movement is ignored without a session.
        if (_session == null) return;
        var p = e.GetPosition(_surface);
        switch (_drag)
        {
            case DragKind.None:
            {
                // 光标跟着把手走（§C.4）—— 四角是斜向的双向箭头
                int handle = HandleAt(p);
                // When the pointer is over a handle, no object hit test is done.
                var hit = handle >= 0 ? null : HitTest(p);
                Cursor = handle >= 0 ? HandleCursor(handle) : hit != null ? Cursors.SizeAll : Cursors.Arrow;
                // Hover shows only for objects not already selected on this page.
                if (hit != null && !(_session.SelectedPage == _vm?.PageNumber && _session.SelectedKeys.Contains(hit.Key)))
                {
                    _hover.StrokeThickness = Px;
                    Place(_hover, Union(UnitOf(hit)), Px);
                    _hover.Visibility = Visibility.Visible;
                }
                else _hover.Visibility = Visibility.Collapsed;
                break;
            }
            case DragKind.Move:
            {
                // Offsets are in user space, while the dead-zone test below uses surface units.
                double dx = (p.X - _dragStart.X) / K, dy = (p.Y - _dragStart.Y) / K;
                // Until the pointer leaves a 3-pixel dead zone, nothing moves; after that, every
                // move updates.
                if (!_dragMoved && Math.Abs(p.X - _dragStart.X) < 3 * Px && Math.Abs(p.Y - _dragStart.Y) < 3 * Px) break;
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    // Shift locks the drag to the dominant axis: dx=5, dy=2 becomes dx=5, dy=0.
                    if (Math.Abs(dx) >= Math.Abs(dy)) dy = 0; else dx = 0;   // 锁定轴向
                }
                _dragMoved = true;
                _hover.Visibility = Visibility.Collapsed;
                // The result is always the start box shifted, never an accumulated value, so
                // rounding does not build up.
                _dragResult = new PdfBox((float)(_dragBox.X0 + dx), (float)(_dragBox.Y0 + dy),
                    (float)(_dragBox.X1 + dx), (float)(_dragBox.Y1 + dy));
                ShowGhosts();
                UpdateAdorners();
                break;
            }
            case DragKind.Resize:
                // Resizing has no dead zone, so any movement with a handle counts as a change.
                _dragMoved = true;
                _dragResult = ResizedBox(p);
                ShowGhosts();
                UpdateAdorners();
                break;
            case DragKind.Marquee:
            {
                // Rect normalizes the two corners, so dragging up or left still gives a positive
                // size.
                var rect = new Rect(_dragStart, p);
                Canvas.SetLeft(_marquee, rect.X); Canvas.SetTop(_marquee, rect.Y);
                _marquee.Width = rect.Width; _marquee.Height = rect.Height;
                _marquee.StrokeThickness = Px;
                _marquee.Visibility = Visibility.Visible;
                _hover.Visibility = Visibility.Collapsed;
                break;
            }
        }
    }

    /// <summary>
    /// Box (100,100)-(200,150), handle 2, pointer at (300,160) user: the fixed corner is (100,100),
    /// sx=2, sy=1.2, giving (100,100)-(300,160); with aspect kept, both become 2, giving
    /// (100,100)-(300,200).
    /// </summary>
    PdfBox ResizedBox(Point p)
    {
        var b = _dragBox;
        // 与拖动的把手相对的对角就是不动点
        double fx = _dragHandle is 0 or 3 ? b.X1 : b.X0;
        double fy = _dragHandle is 0 or 1 ? b.Y1 : b.Y0;
        double px = p.X / K, py = p.Y / K;
        // Floors of 0.1 keep the division safe for zero-width or zero-height objects.
        double w = Math.Max(0.1, b.X1 - b.X0), h = Math.Max(0.1, b.Y1 - b.Y0);
        // A scale never drops below 4/w, so the box keeps at least 4 pt on each side; the pointer
        // crossing the fixed corner mirrors the distance rather than flipping the box.
        double sx = Math.Max(4 / w, Math.Abs(px - fx) / w), sy = Math.Max(4 / h, Math.Abs(py - fy) / h);
        // 退化到零宽零高的对象（竖线 / 横线）本来就不能等比 —— 另一个维度按 1 走
        if (h < 2) sy = 1;
        if (w < 2) sx = 1;
        // Aspect is kept by default only when every object is an image, shading or form.
        bool prop = _dragObjects.All(o => o.Kind is PageObjectKind.Image or PageObjectKind.Shading or PageObjectKind.Form);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) prop = !prop;   // shift 切换等比 / 任意比例
        if (prop && h >= 2 && w >= 2) sx = sy = Math.Max(sx, sy);
        double nw = w * sx, nh = h * sy;
        // Left-side handles (0, 3) grow leftward from the fixed x; top handles (0, 1) grow upward.
        double x0 = _dragHandle is 0 or 3 ? fx - nw : fx;
        double y0 = _dragHandle is 0 or 1 ? fy - nh : fy;
        return new PdfBox((float)x0, (float)y0, (float)(x0 + nw), (float)(y0 + nh));
    }

    void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == DragKind.None) return;
        var kind = _drag;
        var p = e.GetPosition(_surface);
        var objs = _dragObjects;
        bool moved = _dragMoved;
        // Drag state is read before it is reset.
        var oldBox = _dragBox, newBox = _dragResult;
        // The drag is reset before the capture is released, because the release raises
        // LostMouseCapture, which would otherwise run CancelDrag.
        _drag = DragKind.None; _dragObjects = new List<PageObjectInfo>();
        if (IsMouseCaptured) ReleaseMouseCapture();
        _marquee.Visibility = Visibility.Collapsed;
        e.Handled = true;

        var session = _session;
        // If the binding disappeared mid-drag, only the visuals are cleaned up.
        if (session == null || _vm == null || _snapshot == null) { ClearGhosts(); UpdateAdorners(); return; }
        int page = _vm.PageNumber;

        if (kind == DragKind.Marquee)
        {
            var rect = new Rect(_dragStart, p);
            // A marquee under 3 pixels on both axes is a click, already handled on mouse down.
            if (rect.Width < 3 * Px && rect.Height < 3 * Px) return;          // 一个小点 = 点选已经处理过了
            // Rect corners converted to user space for comparison with the object bounds.
            double x0 = rect.Left / K, y0 = rect.Top / K, x1 = rect.Right / K, y1 = rect.Bottom / K;
            // 只取完整落在矩形内的对象：橡皮带只选「清楚落在范围内」的。
            var hits = _snapshot.Objects.Where(o => !o.Large
                && o.Bounds.X0 >= x0 && o.Bounds.Y0 >= y0 && o.Bounds.X1 <= x1 && o.Bounds.Y1 <= y1)
                .Select(o => o.Key);
            // With Shift or Ctrl held and the selection on this page, hits are merged into it
            // without duplicates; otherwise they replace it.
            var result = (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                && session.SelectedPage == page ? session.SelectedKeys.Concat(hits).Distinct() : hits;
            session.Select(page, result);
            return;
        }

        // Clicks without movement commit nothing.
        if (!moved || objs.Count == 0) { ClearGhosts(); UpdateAdorners(); return; }

        // Maps the start box onto the result box: for a move, a pure translation; for a resize,
        // scale plus offset about the fixed corner.
        var affine = Affine.RectToRect(oldBox, newBox);
        // Ghosts stay until the preview for the transformed version arrives; see
        // Session_PreviewRendered.
        _ghostVersion = session.Version(page) + 1;
        session.Transform(page, objs, affine, _snapshot!.UserToDisplay);
        UpdateAdorners();
    }

    void CancelDrag()
    {
        // Resets state without calling Transform, so the page keeps its objects where they were.
        _drag = DragKind.None; _dragObjects = new List<PageObjectInfo>();
        _marquee.Visibility = Visibility.Collapsed;
        ClearGhosts(); UpdateAdorners();
    }

    // ───────── 文本编辑 ─────────

    public static void ArmAddText(bool on = true)
    {
        // Setting the cursor on every live layer shows the armed state on every page.
        _armAddText = on;
        foreach (var layer in Live()) layer.Cursor = on ? Cursors.IBeam : null;
    }

    /// <summary>把所有打开的编辑框补提交掉 —— 别让没收尾的文字悬空。</summary>
    public static void CommitAllTextEdits()
    {
        // Commits the open edit, if any, on each live layer.
        foreach (var layer in Live()) layer.CommitTextEdit();
    }

    void BeginTextEdit(List<PageObjectInfo> unit)
    {
        // Empty units open nothing.
        if (_session == null || _vm == null || unit.Count == 0) return;
        int page = _vm.PageNumber;
        TextReplacement? t; List<PageObjectInfo> originals;
        // A single object that was already rewritten keeps editing its existing replacement; there
        // are no originals left to replace.
        if (unit.Count == 1 && unit[0].ReplaceId is { } rid)
        {
            t = _session.Replacement(page, rid);   // 改一次之后再进来：接着改同一个方案
            originals = new List<PageObjectInfo>();
        }
        else
        {
            // Runs already rewritten are left out, so only original text is rebuilt into a
            // paragraph.
            var runs = unit.Where(o => o.Kind == PageObjectKind.Text && o.Run != null && !o.ReplaceId.HasValue).ToList();
            t = ParagraphLayout.FromRuns(runs);
            // Whitespace-only text is treated as unreadable and gets the same warning.
            if (t != null && string.IsNullOrWhiteSpace(t.Text)) t = null;
            originals = runs;
        }
        if (t == null) { Toast.Warning(Loc.T("这段文字是斜的、竖排的或读不出内容，暂时不能直接改字")); return; }
        // The editor box is the union of the whole unit, not only its text runs.
        OpenEditor(t, originals, Union(unit));
    }

    void BeginNewText(Point surfacePoint)
    {
        // Requires a snapshot, because the new paragraph is laid out against the page width and
        // the existing objects.
        if (_session == null || _snapshot == null) return;
        var p = new Point(surfacePoint.X / K, surfacePoint.Y / K);
        var t = ParagraphLayout.NewAt(p.X, p.Y, _snapshot.Width, _snapshot.Objects);
        var (ascent, descent) = ParagraphLayout.Metrics(t);
        // Box from baseline − ascent×size to baseline + descent×size; ascent 0.8, descent 0.2,
        // size 12, baseline 100 gives y 90.4 to 102.4.
        var box = new PdfBox((float)t.X, (float)(t.Baseline - ascent * t.FontSize),
            (float)(t.X + t.Width), (float)(t.Baseline + descent * t.FontSize));
        OpenEditor(t, new List<PageObjectInfo>(), box, isNew: true);
    }

    bool _editIsNew;
    bool _editStyleChanged;

    void OpenEditor(TextReplacement t, List<PageObjectInfo> originals, PdfBox box, bool isNew = false)
    {
        // The selection is cleared so frame and handles disappear while editing.
        _session!.ClearSelection();
        _hover.Visibility = Visibility.Collapsed;
        _editTemplate = t; _editOriginals = originals;
        _editBox = box;   // 提交时拿来跟改完后的框比 —— 是不是挤到下面那块去了
        _editIsNew = isNew; _editStyleChanged = false;
        // The editor top is the higher of the box top and the first line's ascent, so the first
        // line is never clipped.
        double baseY = Math.Min(box.Y0, t.Baseline - ParagraphLayout.Metrics(t).Item1 * t.FontSize);
        double pad = Px;

        var editor = new TextBox
        {
            Text = t.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.White,
            BorderBrush = Accent,
            BorderThickness = new Thickness(1.5 * pad),
            Padding = new Thickness(0),
            MinHeight = (box.Y1 - baseY) * K + 3 * pad,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Block line height makes lines follow t.LineHeight exactly instead of font metrics.
        TextBlock.SetLineStackingStrategy(editor, LineStackingStrategy.BlockLineHeight);
        // Shifted by the border width so the text starts at t.X.
        Canvas.SetLeft(editor, t.X * K - 1.5 * pad);
        Canvas.SetTop(editor, baseY * K - 1.5 * pad);
        // Esc 放弃修改，Ctrl+Enter 提交；单独的 Enter 照常换行。
        editor.PreviewKeyDown += (_, ev) =>
        {
            // Escape discards the edit; Enter alone stays a newline because AcceptsReturn is on.
            if (ev.Key == Key.Escape) { CancelTextEdit(); ev.Handled = true; return; }
            if (ev.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            { CommitTextEdit(); ev.Handled = true; }
        };
        _editor = editor;
        // Style has to be applied after _editor is set, since ApplyEditorStyle reads the field.
        ApplyEditorStyle();
        _editHost.Children.Add(editor);
        // 不用 editor.Focus()：Canvas 里开框时转焦可能不落进 TextBox，
        // 表现就是框出来了但打字没有 —— 跟随 Loaded 转焦才稳。
        editor.Loaded += (_, _) => { Keyboard.Focus(editor); editor.CaretIndex = editor.Text.Length; };
        // The format bar is repositioned whenever wrapping changes the editor's height.
        editor.SizeChanged += (_, _) => PositionFormatBar();
        // One format bar per layer, added to the layer rather than the surface, so it is never
        // rotated or zoomed.
        if (_formatBar is null)
        {
            _formatBar = new PdfAnnotator.Annotations.TextBoxFormatBar(affectsAll: true); Panel.SetZIndex(_formatBar, 2000);
            _formatBar.StyleEdited += OnFormatEdited;
            // Deleting empties the text and commits, which takes the removal path in
            // CommitTextEdit.
            _formatBar.DeleteRequested += () => { if (_editor is null) return; _editor.Text = ""; CommitTextEdit(); };
            Children.Add(_formatBar);
        }
        _formatBar.Show(StyleOf(t));
        _formatBar.Visibility = Visibility.Visible;
        // Positioned after layout, since TranslatePoint needs the editor arranged.
        Dispatcher.BeginInvoke(new Action(PositionFormatBar), System.Windows.Threading.DispatcherPriority.Loaded);
        UpdateAdorners();
    }

    void ApplyEditorStyle()
    {
        // Does nothing without both an editor and a template.
        var editor = _editor; var t = _editTemplate; if (editor == null || t == null) return;
        var tf = ParagraphLayout.TypefaceOf(t, false);
        editor.FontFamily = tf.FontFamily; editor.FontStyle = tf.Style; editor.FontWeight = tf.Weight;
        // Points to WPF units: 12 pt becomes 16.
        editor.FontSize = t.FontSize * K;
        // Color is packed as 0xRRGGBB; the casts keep the low byte of each shift.
        editor.Foreground = new SolidColorBrush(Color.FromRgb(
            (byte)(t.Color >> 16), (byte)(t.Color >> 8), (byte)t.Color));
        // Align codes: 1 center, 2 right, 3 justify, anything else left.
        editor.TextAlignment = t.Align switch { 1 => TextAlignment.Center, 2 => TextAlignment.Right, 3 => TextAlignment.Justify, _ => TextAlignment.Left };
        editor.Width = t.Width * K + 3 * Px;
        // Line height is kept at least 1 unit.
        TextBlock.SetLineHeight(editor, Math.Max(1, t.LineHeight * K));
    }

    // ───── 文本格式栏（和注释窗的「文本框属性」同一组按钮，图标一致）─────

    PdfAnnotator.Annotations.TextBoxFormatBar? _formatBar;

    /// <summary>
    /// Packs the color back into "#RRGGBB"; the size is rounded to one decimal for display.
    /// </summary>
    static PdfAnnotator.Annotations.TextBoxStyle StyleOf(TextReplacement t) => new()
    {
        FontFamily = t.Family, FontSize = Math.Round(t.FontSize, 1),
        Color = $"#{(t.Color >> 16) & 255:X2}{(t.Color >> 8) & 255:X2}{(t.Color) & 255:X2}",
        Bold = t.Bold, Italic = t.Italic, Align = t.Align,
    };

    /// <summary>
    /// The template is modified in place, and CommitTextEdit sends it to the session later.
    /// </summary>
    void OnFormatEdited(Action<PdfAnnotator.Annotations.TextBoxStyle> change)
    {
        var t = _editTemplate; if (t is null || _editor is null) return;
        var s = StyleOf(t); change(s);
        var font = PdfAnnotator.Annotations.TextBoxFont.Find(s.FontFamily) ?? PdfAnnotator.Annotations.TextBoxFont.Default;
        // 整段都按一个字号走：行距 / 左缩进 / 首行缩进跟着一起等比放大，否则字看着不管事。
        if (s.FontSize > 0 && Math.Abs(s.FontSize - t.FontSize) > 0.01)
        {
            // Going from 10 to 12 pt gives ratio 1.2, so a line height of 14 becomes 16.8 and the
            // indents grow alike.
            double ratio = s.FontSize / t.FontSize;
            t.LineHeight *= ratio; t.Indent *= ratio; t.FirstIndent *= ratio; t.FontSize = s.FontSize;
        }
        // Unknown family names fall back to the default font.
        t.Family = font.Family;
        var c = PdfAnnotator.Annotations.TextBoxAnnotation.ParseColor(s.Color);
        t.Color = (uint)c.R << 16 | (uint)c.G << 8 | c.B;
        // Bold and italic stick only when the chosen font provides them.
        t.Bold = s.Bold && font.HasBold; t.Italic = s.Italic && font.HasItalic;
        t.Align = s.Align;
        _editStyleChanged = true;
        ApplyEditorStyle(); _formatBar?.Show(StyleOf(t));
        Keyboard.Focus(_editor);     // 别让按钮抢走焦点打断继续输
    }

    void PositionFormatBar()
    {
        // Before the editor loads there is no position to measure.
        if (_formatBar is null || _editor is null || !_editor.IsLoaded) return;
        // 格式栏放在文本框正上方；上面没地方时才挪到文本框下方。
        var o = _editor.TranslatePoint(new Point(0, 0), this);
        _formatBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var h = _formatBar.DesiredSize.Height;
        double y = o.Y - h - 6;
        // ActualHeight is in surface units, so it is multiplied by the zoom to get layer units.
        if (y < 0) y = o.Y + _editor.ActualHeight * (_scale.ScaleX <= 0 ? 1 : _scale.ScaleX) + 6;
        // The left edge is clamped at 0 so the bar never starts left of the layer.
        Canvas.SetLeft(_formatBar, Math.Max(0, o.X));
        Canvas.SetTop(_formatBar, y);
    }

    void CommitTextEdit()
    {
        // State is read before CloseEditor clears the fields.
        var editor = _editor; var t = _editTemplate;
        var originals = _editOriginals;
        bool isNew = _editIsNew;
        bool styled = _editStyleChanged;
        _editBoxAtCommit = _editBox;
        CloseEditor();
        var session = _session;
        if (editor == null || t == null || session == null || _vm == null) return;
        int page = _vm.PageNumber;
        // CRLF from the TextBox becomes LF and trailing whitespace is dropped before comparing
        // with the original text.
        string text = editor.Text.Replace("\r\n", "\n").TrimEnd();
        // 没改样式、文字也没变 = 空操作
        if (text == t.Text && !styled) return;

        // Text that is all whitespace deletes the paragraph.
        if (text.Trim().Length == 0)
        {
            // 清空 = 删掉这段原文（§E.4.1）。新建的文本框清空就是不想要了，直接无事发生。
            if (isNew) return;
            // A rewritten paragraph has no originals, so a placeholder carrying only its ReplaceId
            // and the text kind goes to Remove.
            var originalsForDeletion = originals.Count > 0
                ? originals
                : new List<PageObjectInfo>
                {
                    new PageObjectInfo
                    {
                        ReplaceId = t.Id,
                        Kind = PageObjectKind.Text
                    }
                };
            session.Remove(page, originalsForDeletion);
            return;
        }
        // The template is updated in place with the new text before Rewrite.
        t.Text = text;
        session.Rewrite(page, originals, t);
        // 改长了：看看改过之后这段占的地方是不是已经压到下面那块去了。
        var after = ParagraphLayout.Layout(t).Bounds;
        // The paragraph counts as overlapping only when it ends more than 0.3 line heights below
        // the old box; at line height 14 that is 4.2 pt.
        if (!isNew && after.Y1 > _editBoxAtCommit.Y1 + 0.3 * t.LineHeight)
            Toast.Show(Loc.T("改完这段比原来长，和下面的内容叠在一起了：可以删减文字，或把这段 / 下面的内容拖开"),
                ToastKind.Info, null, null, 6000);
    }

    /// <summary>
    /// Cancelling just closes the editor; the session is never called.
    /// </summary>
    void CancelTextEdit() => CloseEditor();

    void CloseEditor()
    {
        // Only the editor is removed; the format bar is hidden and reused.
        if (_editor != null) _editHost.Children.Remove(_editor);
        if (_formatBar is not null) _formatBar.Visibility = Visibility.Collapsed;
        _editor = null; _editTemplate = null;
        _editOriginals = new List<PageObjectInfo>();
        // Focus returns to the layer only while it is loaded and the tool is active.
        if (IsLoaded && _session != null && ObjectEditSession.ToolActive) Keyboard.Focus(this);
    }

    /// <summary>事件源和祖先有没有 visual/logical 关系 —— 判断一次点击有没有落在格式栏上。</summary>
    static bool IsInside(object? source, DependencyObject ancestor)
    {
        // Visuals walk the visual tree; other elements such as text runs walk the logical tree.
        for (var d = source as DependencyObject; d != null; d = d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (ReferenceEquals(d, ancestor)) return true;
        return false;
    }

    // ───────── 实时预览（§E.7） ─────────

    void ShowGhosts()
    {
        // Each call rebuilds all ghosts from scratch.
        _ghostLayer.Children.Clear();
        var vm = _vm;
        // Without a snapshot, or on a rotated page, ghosts are skipped.
        if (vm == null || _snapshot == null || vm.Rotation != 0) return;   // 旋转页不铺预览
        // The session's last preview is preferred over the page image.
        var source = _session?.LastPreview(vm.PageNumber) ?? vm.PageImage;  // 预览图已从位图里抠掉了原对象 —— 别铺在它上面
        if (source == null || _snapshot.Width <= 0) return;
        // Bitmap pixels per point: 1224 px over 612 pt gives 2.
        double scale = source.PixelWidth / _snapshot.Width;
        var affine = Affine.RectToRect(_dragBox, _dragResult);

        // 只给拖动中的前 60 个对象铺缩略图（§E.7.2）
        foreach (var o in _dragObjects.Take(60))
        {
            // Floor and ceiling widen the crop so partial pixels at the edges are kept.
            int x0 = (int)Math.Floor(o.Bounds.X0 * scale), y0 = (int)Math.Floor(o.Bounds.Y0 * scale);
            int x1 = (int)Math.Ceiling(o.Bounds.X1 * scale), y1 = (int)Math.Ceiling(o.Bounds.Y1 * scale);
            x0 = Math.Clamp(x0, 0, source.PixelWidth); x1 = Math.Clamp(x1, 0, source.PixelWidth);
            y0 = Math.Clamp(y0, 0, source.PixelHeight); y1 = Math.Clamp(y1, 0, source.PixelHeight);
            // Crops less than one pixel wide or high are skipped.
            if (x1 - x0 < 1 || y1 - y0 < 1) continue;
            // The crop rectangle is mapped back to user space and moved by the drag affine, so
            // every ghost moves or scales with the frame.
            var to = affine.MapBox(new PdfBox((float)(x0 / scale), (float)(y0 / scale), (float)(x1 / scale), (float)(y1 / scale)));
            var img = new Image { Source = new CroppedBitmap(source, new Int32Rect(x0, y0, x1 - x0, y1 - y0)),
                Stretch = Stretch.Fill, Opacity = 0.75 };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Fant);
            Place(img, to);
            _ghostLayer.Children.Add(img);
        }
    }

    /// <summary>
    /// Clears every ghost image.
    /// </summary>
    void ClearGhosts() => _ghostLayer.Children.Clear();

    // ───────── 拖入图片（§F.5.7） ─────────

    static string[]? ImageFiles(DragEventArgs e)
    {
        // Only file drops count; other drag data is rejected.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
        var files = (e.Data.GetData(DataFormats.FileDrop) as string[])?
            .Where(f => ObjectEditSession.ImageExtensions.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant())).ToArray();
        // Null when no file qualifies, so OnDragOver shows no drop effect.
        return files is { Length: > 0 } ? files : null;
    }

    void OnDragOver(object sender, DragEventArgs e)
    {
        // Without a session the event is left unhandled.
        if (_session == null) return;
        // Copy is offered only when at least one file qualifies.
        e.Effects = ImageFiles(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    void OnDrop(object sender, DragEventArgs e)
    {
        // Drops need both a session and a page.
        if (_session == null || _vm == null) return;
        var files = ImageFiles(e); if (files == null) return;
        e.Handled = true;
        var p = e.GetPosition(_surface);
        // Each file that loads is placed 16 pt further right and down; a failed file does not
        // advance the offset.
        int i = 0;
        foreach (var f in files)
        {
            try
            {
                // Reads each file synchronously; a read error only warns and the loop continues
                // with the next file.
                ImageDropped?.Invoke(_vm.PageNumber, File.ReadAllBytes(f), new Point(p.X / K + i * 16, p.Y / K + i * 16));
                i++;
            }
            catch (Exception ex) { Toast.Warning(Loc.F("读不了图片「{0}」：{1}", System.IO.Path.GetFileName(f), ex.Message)); }
        }
    }
}
