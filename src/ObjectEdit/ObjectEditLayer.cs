/*
 * Draws selection chrome for the page objects of one PDF page and turns mouse, keyboard and
 * drag-drop input into calls on the shared ObjectEditSession, which holds the object lists, the
 * selection and the applied edits. Each instance follows a page view model and lays a rotated,
 * scaled surface over the page. It reloads a PageObjectSnapshot whenever the session reports that
 * page changed, and draws hover, frame, handle and marquee rectangles from it. Move and resize
 * drags end in one affine sent to the session, and cropped-bitmap ghosts stay up until that
 * version is rendered. Text edits open a hidden TextBox, a ParagraphEditView and a floating style
 * bar, then commit a TextReplacement back to the session.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PdfAnnotator.Annotations;
using PdfAnnotator.Engine;

namespace PdfAnnotator.ObjectEdit;

/// <summary>PDF 对象编辑的页面层 — 只渲染和接输入，不持有修改状态（状态在 <see cref="ObjectEditSession"/>）。</summary>
/// <remarks>
/// 本层跟随页面旋转铺一个原始尺寸的容器（见 <see cref="UpdateTransform"/>），
/// 所有屏幕坐标再除以 <see cref="K"/> 即为版面点。
/// </remarks>
public class ObjectEditLayer : Canvas
{
    /// <summary>
    /// Surface units per layout point: a point at layout (x, y) sits at (x·K, y·K) on _surface,
    /// before the surface's own rotation and scale, so a 10pt offset spans about 13.33 units.
    /// </summary>
    private const double K = 4.0 / 3;

    /// <summary>编辑态装饰的颜色 key。</summary>
    private const string StrokeKey = "SelectionStrokeBrush";
    /// <summary>
    /// Both keys are bound with SetResourceReference, so the hover box, frame, marquee, handles and
    /// edit view pick up a new brush whenever the resource is replaced.
    /// </summary>
    private const string FillKey = "SelectionFillBrush";

    /// <summary>
    /// Page this layer shows; Attach moves the PropertyChanged subscription whenever DataContext
    /// changes.
    /// </summary>
    private PdfPageViewModel? _vm;
    private ObjectEditSession? _session;
    /// <summary>
    /// Latest object list for the page; null until Reload accepts one, and reset on page or session
    /// change so hit tests and adorners never use another page's bounds.
    /// </summary>
    private PageObjectSnapshot? _snapshot;
    /// <summary>
    /// Session version that produced _snapshot; -1 means none has been accepted yet.
    /// </summary>
    private int _snapshotVersion = -1;
    /// <summary>
    /// Holds every adorner, ghost and editor; its LayoutTransform aligns it with the rendered page,
    /// see UpdateTransform.
    /// </summary>
    private readonly Canvas _surface;
    /// <summary>
    /// Drag ghosts and the armed-image preview; not hit-testable, so clicks pass through the
    /// ghosts.
    /// </summary>
    private readonly Canvas _ghostLayer;
    /// <summary>
    /// Parent of the open ParagraphEditView and hidden TextBox, kept above the ghosts by ZIndex 20.
    /// </summary>
    private readonly Canvas _editHost;
    /// <summary>
    /// Hidden TextBox that takes typing and IME input while an edit is open; the rest of the class
    /// treats a non-null value as "an editor is open".
    /// </summary>
    private TextBox? _editor;
    private ParagraphEditView? _view;
    /// <summary>
    /// Paragraph the edit started from; CommitTextEdit compares its text with the result to decide
    /// whether anything changed.
    /// </summary>
    private TextReplacement? _editTemplate;
    /// <summary>
    /// Box of the edited unit in layout points; also used to find the column when alignment
    /// changes.
    /// </summary>
    private PdfBox _editBox;
    /// <summary>
    /// Copy of _editBox taken before CloseEditor runs, so the overflow check in CommitTextEdit
    /// still has the original bottom edge.
    /// </summary>
    private PdfBox _editBoxAtCommit;
    /// <summary>
    /// True for text opened by BeginNewText; an emptied new paragraph is dropped instead of
    /// removing anything from the page.
    /// </summary>
    private bool _editIsNew;
    /// <summary>
    /// Incremented on each background render request and by CloseEditor; a render whose number no
    /// longer matches is discarded.
    /// </summary>
    private int _backgroundRequest;
    private readonly RotateTransform _rotate;
    private readonly ScaleTransform _scale;
    /// <summary>
    /// Hover outline for the unit under the pointer, the selection frame and the rubber band; all
    /// three are created once and reused.
    /// </summary>
    private readonly Rectangle _hover, _frame, _marquee;
    /// <summary>
    /// Four handles; corner mode uses all of them in top-left, top-right, bottom-right, bottom-left
    /// order, side mode only the first two for left and right.
    /// </summary>
    private readonly Border[] _handles;
    /// <summary>
    /// Per-unit dashed outlines for multi-unit selections; removed and rebuilt on every
    /// UpdateAdorners.
    /// </summary>
    private readonly List<Rectangle> _itemRects = new();

    /// <summary>
    /// Move and Resize transform objects, Width drags an edge of the text editor, Marquee selects
    /// by rectangle.
    /// </summary>
    private enum DragKind { None, Move, Resize, Width, Marquee }
    private enum HandleMode { None, Corners, Sides }

    /// <summary>
    /// Gesture in progress; set by BeginDrag and reset to None by OnMouseUp, FinishWidthDrag or
    /// CancelDrag.
    /// </summary>
    private DragKind _drag = DragKind.None;
    private Point _dragStart;
    /// <summary>
    /// Objects captured at drag start; UpdateAdorners draws from this list instead of the live
    /// selection while a drag runs, and BeginTextEdit compares it by reference to see whether the
    /// width drag that opened it is still running.
    /// </summary>
    private List<PageObjectInfo> _dragObjects = new();
    /// <summary>
    /// Union of the dragged objects at drag start, the source rectangle of the final affine.
    /// </summary>
    private PdfBox _dragBox;
    /// <summary>
    /// Index of the corner handle grabbed for Resize; ResizedBox anchors at the opposite corner.
    /// </summary>
    private int _dragHandle;
    /// <summary>
    /// Selection keys saved when a width drag opens the editor, because OpenEditor clears the
    /// selection; FinishWidthDrag puts them back.
    /// </summary>
    private List<string> _widthKeys = new();
    /// <summary>
    /// Target rectangle the drag would produce; equals _dragBox until the pointer moves.
    /// </summary>
    private PdfBox _dragResult;
    /// <summary>
    /// Stays false until the pointer passes the move threshold or any resize or width motion
    /// occurs, so a plain click never sends a transform.
    /// </summary>
    private bool _dragMoved;
    /// <summary>
    /// Session version expected after the last transform; ghosts stay up until a preview of at
    /// least this version is rendered, and -1 lets any preview clear them.
    /// </summary>
    private int _ghostVersion = -1;

    /// <summary>拖入图片：页码、图片数据、版面点。</summary>
    public static Action<int, byte[], Point>? ImageDropped { get; set; }

    /// <summary>“点击放置”模式下点中页面 → 页码, data, 版面点, 版面点尺寸。</summary>
    public static Action<int, byte[], Point, Size>? ArmedImagePlaced { get; set; }

    // 全部当前实例（弱引用）
    private static readonly List<WeakReference<ObjectEditLayer>> _instances = [];

    private static IEnumerable<ObjectEditLayer> Live()
    {
        lock (_instances)
        {
            // Collected layers are pruned, then the live ones are copied into a new list while the
            // lock is held, so callers can enumerate freely while constructors keep adding
            // entries.
            _instances.RemoveAll(w => !w.TryGetTarget(out _));
            return _instances.Select(w => w.TryGetTarget(out var a) ? a : null).OfType<ObjectEditLayer>().ToList(); // 枚举时不可改集合
        }
    }

    // 只有正在显示这一页的层处理
    private static ObjectEditLayer? ActiveLayer(ObjectEditSession session) =>
        Live().FirstOrDefault(l => ReferenceEquals(l._session, session) && l.IsLoaded && l._vm != null
            && l._vm.PageNumber == session.SelectedPage);

    /// <summary>删掉当前选中 — 工具栏/菜单的入口。</summary>
    public static void DeleteSelection()
    {
        var session = ObjectEditSession.Current;
        // ActiveLayer picks the live layer bound to this session that is loaded and shows the
        // session's selected page; without such a layer nothing is removed.
        var layer = session == null ? null : ActiveLayer(session);
        var sel = layer?.SelectedObjects();
        // sel is only dereferenced after layer is known to be non-null, because the && chain stops
        // at the first false test.
        if (session != null && layer != null && sel.Count > 0) session.Remove(layer._vm.PageNumber, sel);
    }

    /// <summary>选中里原生文字的原文索引 — 没选中或选的不是原生文字就返回 null。</summary>
    public static (int Page, List<int> Indexes)? SelectedOriginals()
    {
        var session = ObjectEditSession.Current;
        var layer = session == null ? null : ActiveLayer(session);
        var sel = layer?.SelectedObjects();
        if (layer == null || sel == null) return null;
        // Keeps only untouched native objects: a non-negative Index and neither an InsertId nor a
        // ReplaceId. Example: two original lines plus one inserted paragraph yield the two
        // original indexes.
        var idx = sel.Where(o => o.Index >= 0 && o.InsertId == null && o.ReplaceId == null).Select(o => o.Index).ToList();
        // An empty list becomes null, so callers have a single "nothing usable" case.
        return idx.Count == 0 ? null : (layer._vm.PageNumber, idx);
    }

    /// <summary>请求宿主把同类对象全删了。</summary>
    public static Action? DeleteSameRequested { get; set; }

    /// <summary>对象编辑的按键 — 窗口第一道 PreviewKeyDown 分发。返回 true 已处理。</summary>
    public static bool HandleKey(System.Windows.Input.KeyEventArgs e)
    {
        var session = ObjectEditSession.Current;
        // Without a current session the key goes on to the window's other handlers.
        if (session == null) return false;
        var mods = Keyboard.Modifiers;

        // 宽度拖动中 Esc → 取消
        var wl = Live().FirstOrDefault(l => l._drag == DragKind.Width);
        // Escape is matched in priority order: an active width drag, then add-text mode, then an
        // armed image, then the selection; one press undoes only the first that applies.
        if (e.Key == System.Windows.Input.Key.Escape && wl != null) { wl.CancelDrag(); return true; }

        // Esc 取消新增文字 / 放置图片 / 选中
        if (e.Key == System.Windows.Input.Key.Escape && _armAddText) { ArmAddText(false); return true; }
        if (e.Key == System.Windows.Input.Key.Escape && _armedImage != null) { DisarmImage(); return true; }
        if (e.Key == System.Windows.Input.Key.Escape && session.SelectedKeys.Count > 0)
        { session.ClearSelection(); return true; }

        // The remaining keys act on objects, so they need the layer showing the selected page, a
        // non-empty selection and a loaded snapshot.
        var layer = ActiveLayer(session);
        if (layer == null) return false;
        var sel = layer.SelectedObjects();
        if (sel.Count == 0 || layer._snapshot == null) return false;

        // Shift+Delete = 删除同类
        if (e.Key == System.Windows.Input.Key.Delete && mods == System.Windows.Input.ModifierKeys.Shift
            && DeleteSameRequested != null)
        { DeleteSameRequested(); return true; }

        // Delete / Backspace 删除
        if ((e.Key == System.Windows.Input.Key.Delete || e.Key == System.Windows.Input.Key.Back) && mods == 0)
        { session.Remove(layer._vm.PageNumber, sel); return true; }

        // F2 / Enter = 改字
        if ((e.Key == System.Windows.Input.Key.F2 || e.Key == System.Windows.Input.Key.Enter) && mods == 0
            && sel.All(o => o.Kind == PageObjectKind.Text || o.SavedText is {}))
        { layer.BeginTextEdit(sel); return true; }

        // 方向键：Shift 10pt，带 Ctrl 的不处理
        var step = (mods & System.Windows.Input.ModifierKeys.Shift) != 0 ? 10.0 : 1;
        // Offsets are in layout points with y growing downward, matching Bounds whose Y0 is drawn
        // at the top; Shift+Right gives (10, 0), plain Up gives (0, -1).
        var (dx, dy) = e.Key switch
        {
            System.Windows.Input.Key.Left => (-step, 0.0),
            System.Windows.Input.Key.Right => (step, 0.0),
            System.Windows.Input.Key.Up => (0.0, -step),
            System.Windows.Input.Key.Down => (0.0, step),
            _ => (0.0, 0.0),
        };
        if (dx == 0 && dy == 0) return false;
        // Ctrl+arrow returns false so other handlers can use it.
        if ((mods & System.Windows.Input.ModifierKeys.Control) != 0) return false;
        // A pure translation, passed with the snapshot's UserToDisplay as every transform call in
        // this class does.
        session.Transform(layer._vm.PageNumber, sel, new Affine(1, 0, 0, 1, dx, dy), layer._snapshot.UserToDisplay);
        return true;
    }

    /// <summary>
    /// The layer starts without hit testing; OnSessionChanged and OnToolActiveChanged turn it on
    /// only while a session exists and the tool is active, so the page below gets the mouse
    /// otherwise.
    /// </summary>
    public ObjectEditLayer()
    {
        Background = Brushes.Transparent;
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = false;
        IsHitTestVisible = false;

        _surface = new Canvas { ClipToBounds = false };
        _ghostLayer = new Canvas { IsHitTestVisible = false };
        _editHost = new Canvas();
        _rotate = new RotateTransform();
        _scale = new ScaleTransform();
        // Rotation comes before scale; as a LayoutTransform it also changes the surface's layout
        // size, so a 90° page takes the swapped width and height.
        _surface.LayoutTransform = new TransformGroup { Children = { _rotate, _scale } };

        Children.Add(_surface);
        _surface.Children.Add(_ghostLayer);
        _surface.Children.Add(_editHost);
        // 编辑层盖在虚影上面
        Panel.SetZIndex(_editHost, 20);

        // Dashed hover and marquee outlines set them apart from the solid selection frame.
        _hover = new Rectangle { IsHitTestVisible = false, Visibility = Visibility.Collapsed, StrokeDashArray = [3, 2] };
        _frame = new Rectangle { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        _marquee = new Rectangle { IsHitTestVisible = false, Visibility = Visibility.Collapsed, StrokeDashArray = [4, 3] };
        _hover.SetResourceReference(Shape.StrokeProperty, StrokeKey);
        _frame.SetResourceReference(Shape.StrokeProperty, StrokeKey);
        _marquee.SetResourceReference(Shape.StrokeProperty, StrokeKey);
        _marquee.SetResourceReference(Shape.FillProperty, FillKey);
        _surface.Children.Add(_hover);
        _surface.Children.Add(_frame);
        _surface.Children.Add(_marquee);

        _handles = new Border[4];
        for (var i = 0; i < 4; i++)
        {
            _handles[i] = new Border { Background = Brushes.White, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            _handles[i].SetResourceReference(Border.BorderBrushProperty, StrokeKey);
            _surface.Children.Add(_handles[i]);
        }

        // Kept by weak reference so the static instance list never holds a discarded layer alive;
        // Live prunes the dead entries.
        lock (_instances) _instances.Add(new WeakReference<ObjectEditLayer>(this));

        // A new DataContext re-attaches to its page view model, which also resets the snapshot and
        // reloads.
        DataContextChanged += (_, _) => Attach(DataContext as PdfPageViewModel);
        // Static session and theme events are hooked on Loaded and released on Unloaded, so no
        // static event keeps an unloaded layer; Loaded also catches up with whatever session is
        // current.
        Loaded += (_, _) => { ObjectEditSession.CurrentChanged += OnSessionChanged; ObjectEditSession.ToolActiveChanged += OnToolActiveChanged;
            ThemeManager.Instance.PropertyChanged += Theme_Changed; ApplyTheme(); OnSessionChanged(); };
        Unloaded += (_, _) => { ObjectEditSession.CurrentChanged -= OnSessionChanged; ObjectEditSession.ToolActiveChanged -= OnToolActiveChanged;
            ThemeManager.Instance.PropertyChanged -= Theme_Changed; Bind(null); };
        RequestBringIntoView += (_, ev) => ev.Handled = true; // 捕获拿焦点时阻止容器 BringIntoView，否则会卡住滚动条
        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
        // Hover is hidden on leave only when no drag is running; the armed-image preview is hidden
        // in every case.
        MouseLeave += (_, _) => { if (_drag == DragKind.None) _hover.Visibility = Visibility.Collapsed; if (_armGhost != null) _armGhost.Visibility = Visibility.Collapsed; };
        // Losing capture in the middle of a drag cancels the gesture.
        LostMouseCapture += (_, _) => { if (_drag != DragKind.None) CancelDrag(); };

        // 拖入图片落到本页
        AllowDrop = true;
        DragOver += OnDragOver;
        Drop += OnDrop;
    }

    private void Theme_Changed(object? sender, PropertyChangedEventArgs e)
    {
        // Only the page inversion setting matters here; other theme properties are ignored.
        if (e.PropertyName == nameof(ThemeManager.InvertPages)) ApplyTheme();
    }

    private void ApplyTheme()
    {
        // Inversion needs both the theme setting and shader support; otherwise both effects are
        // removed.
        var inv = ThemeManager.Instance.InvertPages && InvertWithOffsetEffect.IsShaderAvailable;
        // 页面反色时虚影和编辑框跟着反色
        _ghostLayer.Effect = inv ? new InvertWithOffsetEffect { OffsetRatio = 0.2549 } : null;
        _editHost.Effect = inv ? new InvertWithOffsetEffect { OffsetRatio = 0.2549 } : null;
    }

    private void Attach(PdfPageViewModel? vm)
    {
        // The old view model is unhooked first, so one layer never listens to two pages.
        if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
        _vm = vm;
        if (_vm != null) _vm.PropertyChanged += Vm_PropertyChanged;
        // The old snapshot belongs to the previous page; clearing it blocks hit tests until Reload
        // returns.
        _snapshot = null;
        _snapshotVersion = -1;
        UpdateTransform();
        ClearGhosts();
        Reload();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Size, rotation or base size changes re-fit the surface and adorners; the work is posted
        // to the dispatcher instead of running inside the notification.
        if (e.PropertyName is nameof(PdfPageViewModel.PageWidth) or nameof(PdfPageViewModel.PageHeight)
            or nameof(PdfPageViewModel.Rotation) or nameof(PdfPageViewModel.BaseLogicalWidth))
            Dispatcher.BeginInvoke(() => { UpdateTransform(); UpdateAdorners(); });
    }

    /// <summary>把屏幕方向对齐到版面 — 容器按 BaseLogicalSize 铺，
    /// 再套旋转和缩放，于是所有元素坐标 = 版面点 × <see cref="K"/>。</summary>
    private void UpdateTransform()
    {
        var vm = _vm;
        // Nothing is sized until the view model knows its unrotated logical width.
        if (vm == null || vm.BaseLogicalWidth <= 0) return;
        _surface.Width = vm.BaseLogicalWidth;
        _surface.Height = vm.BaseLogicalHeight;
        var rotated = vm.Rotation is 90 or 270;
        // Scale maps the unrotated surface onto the displayed page; at 90° or 270° the displayed
        // width matches the unrotated height. Example: base 816×1056, rotation 90, PageWidth 1584
        // gives s = 1584 / 1056 = 1.5.
        var s = vm.PageWidth / (rotated ? vm.BaseLogicalHeight : vm.BaseLogicalWidth);
        // A NaN or non-positive result, for instance from a zero base height, falls back to 1.
        if (double.IsNaN(s) || s <= 0) s = 1;
        _rotate.Angle = vm.Rotation;
        _scale.ScaleX = _scale.ScaleY = s;
        // An open edit view draws with Px, so it gets the new value and is redrawn; the toolbar is
        // repositioned after layout.
        if (_view is {} v)
        {
            v.Px = Px;
            v.InvalidateVisual();
            Dispatcher.BeginInvoke(PositionFormatBar, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Surface units per screen unit, the inverse of the scale; strokes and tolerances multiply by
    /// it to keep one on-screen size. At scale 1.5 Px ≈ 0.667, so the 1.5·Px frame stroke is 1
    /// surface unit and 1.5 screen units at any zoom.
    /// </summary>
    private double Px => 1 / (_scale.ScaleX <= 0 ? 1 : _scale.ScaleX);

    private void OnSessionChanged()
    {
        // Ignored while unloaded; the Loaded handler calls this again.
        if (!IsLoaded) return;
        // A session switch discards an open text edit without committing it, before rebinding.
        CancelTextEdit();
        Bind(ObjectEditSession.Current);
        // Hit testing follows session and tool state, so the page underneath receives clicks
        // whenever editing is off.
        IsHitTestVisible = _session != null && ObjectEditSession.ToolActive;
        Cursor = null;
        _snapshot = null;
        _snapshotVersion = -1;
        ClearGhosts();
        if (_drag != DragKind.None) CancelDrag();
        UpdateAdorners();
        Reload();
    }

    /// <summary>选择/直接编辑工具启用状态变化 — 关掉时提交文字框、清掉悬停框。</summary>
    private void OnToolActiveChanged()
    {
        // Turning the tool off commits an open edit, unlike a session switch, which discards it.
        if (!ObjectEditSession.ToolActive)
        {
            CommitTextEdit();
            _hover.Visibility = Visibility.Collapsed;
            if (_drag != DragKind.None) CancelDrag();
        }
        IsHitTestVisible = _session != null && ObjectEditSession.ToolActive;
        UpdateAdorners();
    }

    private void Bind(ObjectEditSession? session)
    {
        // Rebinding to the same session does nothing, so repeated Loaded or session events never
        // add handlers twice.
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

    /// <summary>
    /// Only changes to this layer's page trigger a reload.
    /// </summary>
    private void Session_PageChanged(int page) { if (_vm != null && page == _vm.PageNumber) Reload(); }

    /// <summary>引擎把新的预览渲染好了 — 仅当这次编辑已经渲染出来时才撤掉虚影。</summary>
    private void Session_PreviewRendered(int page)
    {
        // Comparing with >= also clears the ghosts when a version newer than the expected one is
        // rendered.
        if (_vm != null && page == _vm.PageNumber && _session != null && _session.Version(page) >= _ghostVersion)
            ClearGhosts();
    }

    /// <summary>拉一份新的对象列表（切页、撤销/重做、改完都会触发，版本号对得上才采纳）。</summary>
    private async void Reload()
    {
        // Session, view model and version are captured before the await, so the check after it can
        // tell whether they are still current.
        var session = _session;
        var vm = _vm;
        if (session == null || vm == null) return;
        var page = vm.PageNumber;
        var version = session.Version(page);
        try
        {
            var snap = await session.GetObjectsAsync(page);
            // 等待期间状态又变了 — 就别用这份了，马上会有下一次 Reload
            if (!ReferenceEquals(session, _session) || !ReferenceEquals(vm, _vm) || session.Version(page) != version) return;
            _snapshot = snap;
            _snapshotVersion = version;
            UpdateAdorners();
        }
        catch (Exception ex) { Logger.Log($"[对象编辑] 第 {page + 1} 页对象列表失败: {ex.Message}"); }
    }

    private List<PageObjectInfo> SelectedObjects()
    {
        var s = _session;
        // Empty when the selection belongs to another page, so a layer never applies selection
        // keys to its own snapshot by mistake.
        if (s == null || _vm == null || _snapshot == null || s.SelectedPage != _vm.PageNumber) return new();
        var keys = s.SelectedKeys;
        // Result follows snapshot order, not selection order; keys missing from the snapshot are
        // dropped.
        return _snapshot.Objects.Where(o => keys.Contains(o.Key)).ToList();
    }

    /// <summary>多选全集框 — 四坐标 min/max。</summary>
    private static PdfBox Union(IEnumerable<PageObjectInfo> objs)
    {
        // Callers pass at least one object; Min and Max throw on an empty sequence.
        var all = objs.ToList();
        return new PdfBox(all.Min(o => o.Bounds.X0), all.Min(o => o.Bounds.Y0), all.Max(o => o.Bounds.X1), all.Max(o => o.Bounds.Y1));
    }

    // ------------------------------------------------------------------ 选择框绘制（版面点 → 屏幕坐标）

    private static void Place(FrameworkElement el, PdfBox box, double pad = 0)
    {
        // pad grows the box equally on each side, e.g. pad 2 moves the left edge 2 units out and
        // widens it by 4; a negative extent is clamped to zero size.
        Canvas.SetLeft(el, box.X0 * K - pad);
        Canvas.SetTop(el, box.Y0 * K - pad);
        el.Width = Math.Max(0, (box.X1 - box.X0) * K + 2 * pad);
        el.Height = Math.Max(0, (box.Y1 - box.Y0) * K + 2 * pad);
    }

    private void UpdateAdorners()
    {
        // During a drag the captured objects are drawn, otherwise the live selection.
        var sel = _drag == DragKind.None ? SelectedObjects() : _dragObjects;
        // Outlines from the previous call are removed first so they never pile up.
        foreach (var r in _itemRects) _surface.Children.Remove(r);
        _itemRects.Clear();
        if (sel.Count == 0)
        {
            _frame.Visibility = Visibility.Collapsed;
            foreach (var h in _handles) h.Visibility = Visibility.Collapsed;
            return;
        }
        var px = Px;
        // While a Move or Resize has moved, frame and handles follow the drag target; otherwise
        // they wrap the selection union.
        var preview = (_drag is DragKind.Move or DragKind.Resize) && _dragMoved ? _dragResult : Union(sel);
        // 每个单元各画一虚线框（拖动中不画）
        var groups = sel.GroupBy(o => o.Group >= 0 ? "g" + o.Group : o.Key).ToList();
        // The "g" prefix keeps a group number apart from an object key, so every object of group 3
        // forms one unit and each ungrouped object is a unit of its own; outlines appear only with
        // two or more units and no drag.
        if (groups.Count > 1 && _drag == DragKind.None)
            foreach (var g in groups)
            {
                var r = new Rectangle { StrokeThickness = px, IsHitTestVisible = false, StrokeDashArray = [2, 2] };
                r.SetResourceReference(Shape.StrokeProperty, StrokeKey);
                Place(r, Union(g), px);
                _surface.Children.Add(r);
                _itemRects.Add(r);
            }
        if (_drag == DragKind.Width && _view != null)
        {
            // 宽度拖动：选中框和手柄都不画 — 编辑框本身就是宽度的反馈
            _frame.Visibility = Visibility.Collapsed;
            foreach (var h in _handles) h.Visibility = Visibility.Collapsed;
            return;
        }
        // The frame stroke is 1.5 screen units and padded 2 screen units outward at any zoom.
        _frame.StrokeThickness = 1.5 * px;
        Place(_frame, preview, 2 * px);
        _frame.Visibility = Visibility.Visible;
        var handleSize = 8 * px;
        // ModeOf decides how many handles exist; the loop collapses the unused ones.
        var pts = HandlePoints(preview, ModeOf(sel));
        for (var i = 0; i < _handles.Length; i++)
        {
            var h = _handles[i];
            if (i >= pts.Length) { h.Visibility = Visibility.Collapsed; continue; }
            h.Width = h.Height = handleSize;
            h.BorderThickness = new Thickness(1.2 * px);
            Canvas.SetLeft(h, pts[i].X - handleSize / 2);
            Canvas.SetTop(h, pts[i].Y - handleSize / 2);
            h.Visibility = Visibility.Visible;
        }
        // Frame and handles are raised above the per-unit outlines added earlier.
        Panel.SetZIndex(_frame, 10);
        foreach (var h in _handles) Panel.SetZIndex(h, 11);
    }

    /// <summary>原生文字、改写过的段或保存过的文字。</summary>
    private static bool IsText(PageObjectInfo o) => o.Kind == PageObjectKind.Text || o.ReplaceId != null || o.SavedText != null;

    /// <summary>选中态的手柄：不含文字 → 四角；单个改写段/保存的文字 → 左右两边；
    /// 同一单元且全是原生文字行 → 左右两边；其余没有手柄。</summary>
    private static HandleMode ModeOf(List<PageObjectInfo> sel)
    {
        if (sel.Count == 0) return HandleMode.None;
        if (!sel.Any(IsText)) return HandleMode.Corners;
        // Example: one rewritten paragraph gives Sides; an image plus a shape gives Corners; a
        // native line plus an image in another unit gives None.
        if (sel.Count == 1 && (sel[0].ReplaceId != null || sel[0].SavedText != null)) return HandleMode.Sides;
        // Side handles for native text need a single unit whose members are all native text runs
        // without a rewrite.
        if (sel.Select(o => o.Group >= 0 ? "g" + o.Group : o.Key).Distinct().Count() != 1
            || !sel.All(o => o.Kind == PageObjectKind.Text && o.Run != null && o.ReplaceId == null)) return HandleMode.None;
        return HandleMode.Sides;
    }

    private Point[] HandlePoints(PdfBox box, HandleMode mode)
    {
        // 手柄外移 2px，不压字
        var ins = 2 * Px;
        // The box is converted to surface units and pushed 2 screen units outward on every side;
        // side handles sit at the vertical middle.
        var (x0, y0, x1, y1) = (box.X0 * K - ins, box.Y0 * K - ins, box.X1 * K + ins, box.Y1 * K + ins);
        return mode switch
        {
            HandleMode.Corners => [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)],
            HandleMode.Sides => [new(x0, (y0 + y1) / 2), new(x1, (y0 + y1) / 2)],
            _ => [],
        };
    }

    /// <summary>屏幕点命中的手柄序号，没有则 -1。</summary>
    private int HandleAt(Point p)
    {
        // Uses the live selection union, so it matches the handles only while no drag preview is
        // shown.
        var sel = SelectedObjects();
        if (sel.Count == 0) return -1;
        var pts = HandlePoints(Union(sel), ModeOf(sel));
        // A square of ±7 screen units around each handle centre, wider than the 4-unit half-size
        // of an 8-unit handle, so near misses still grab.
        var tol = 7 * Px;
        for (var i = 0; i < pts.Length; i++)
            if (Math.Abs(p.X - pts[i].X) <= tol && Math.Abs(p.Y - pts[i].Y) <= tol) return i;
        return -1;
    }

    // ------------------------------------------------------------------ 选中/命中

    /// <summary>点中的对象 — 小对象优先，大块背景最后。</summary>
    private PageObjectInfo? HitTest(Point p)
    {
        if (_snapshot == null) return null;
        // The pointer goes to layout points; the 3-unit tolerance is expressed in points too, e.g.
        // at scale 1.5 it is 3·0.667/1.333 = 1.5pt.
        var x = p.X / K;
        var y = p.Y / K;
        var tol = 3 * Px / K;
        bool Inside(PageObjectInfo o) => x >= o.Bounds.X0 - tol && x <= o.Bounds.X1 + tol && y >= o.Bounds.Y0 - tol && y <= o.Bounds.Y1 + tol;
        // Two passes from the end of the list: any small object beats a Large one even if the
        // Large one comes later, and within a pass later entries win.
        for (var i = _snapshot.Objects.Count - 1; i >= 0; i--)
            if (!_snapshot.Objects[i].Large && Inside(_snapshot.Objects[i])) return _snapshot.Objects[i];
        for (var i = _snapshot.Objects.Count - 1; i >= 0; i--)
            if (_snapshot.Objects[i].Large && Inside(_snapshot.Objects[i])) return _snapshot.Objects[i];
        return null;
    }

    /// <summary>点击选中时要带上一起的对象：有组就是整组（Alt 强制单个）。</summary>
    private List<PageObjectInfo> UnitOf(PageObjectInfo hit)
    {
        // Ungrouped objects, a missing snapshot or a held Alt give just the hit object; otherwise
        // every snapshot object of the same group.
        if (hit.Group < 0 || _snapshot == null || (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            return [hit];
        return _snapshot.Objects.Where(o => o.Group == hit.Group).ToList();
    }

    /// <summary>
    /// In corner mode handles 0 and 2 (top-left, bottom-right) share one diagonal, hence NWSE;
    /// handles 1 and 3 use NESW.
    /// </summary>
    private Cursor HandleCursor(int i)
        => ModeOf(SelectedObjects()) == HandleMode.Sides ? Cursors.SizeWE : (i is 0 or 2 ? Cursors.SizeNWSE : Cursors.SizeNESW);

    // ------------------------------------------------------------------ 鼠标

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var session = _session;
        // Clicks before the first snapshot has arrived are ignored.
        if (session == null || _vm == null || _snapshot == null) return;
        // 点到浮动工具条上（它挂在对象层里）— 不算点页面，别把选中清掉
        if (_formatBar != null && IsInside(e.OriginalSource, _formatBar)) return;
        // With an editor open, a click anywhere on the layer commits it and is consumed, so it
        // never also selects or starts a drag.
        if (_editor != null) { CommitTextEdit(); e.Handled = true; return; } // 点外面就是确认
        // The layer is Focusable, so later key presses no longer go to a previously focused
        // control.
        Keyboard.Focus(this);
        var p = e.GetPosition(_surface);
        var page = _vm.PageNumber;

        // 放置图片 — 选图后点第一下就放下
        if (_armedImage is { } pick)
        {
            DisarmImage();
            // Placement receives the click point in layout points plus the armed size; the preview
            // ghost is centred on that same point.
            ArmedImagePlaced?.Invoke(page, pick.Data, new Point(p.X / K, p.Y / K), new Size(pick.Width, pick.Height));
            e.Handled = true;
            return;
        }
        // Add-text mode is one-shot: it is switched off on every layer, then an editor opens at
        // the click.
        if (_armAddText) { ArmAddText(false); BeginNewText(p); e.Handled = true; return; }

        // 双击文字 → 改字；双击空白 → 就地新增文字
        if (e.ClickCount >= 2)
        {
            // On a double click, text opens the editor, empty space starts new text, and any other
            // object falls through to normal selection and move handling.
            var dHit = HitTest(p);
            var dText = dHit is { Kind: PageObjectKind.Text } or { SavedText: {} };
            if (dText) BeginTextEdit(UnitOf(dHit!));
            else if (dHit == null) BeginNewText(p);
            if (dHit == null || dText) { e.Handled = true; return; }
        }

        // Shift and Ctrl both mean toggle.
        var shift = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;
        var h = HandleAt(p);
        var handleSel = h >= 0 ? SelectedObjects() : null;
        // A side handle starts a width drag and opens the editor silently, with edge -1 for the
        // left handle and 1 for the right; the editor opens asynchronously, so BeginTextEdit later
        // checks that this drag is still running.
        if (handleSel != null && ModeOf(handleSel) == HandleMode.Sides)
        {
            BeginDrag(DragKind.Width, p, handleSel);
            _widthKeys = [.. session.SelectedKeys]; // 结束时若选中被清空就恢复
            BeginTextEdit(handleSel, h == 0 ? -1 : 1);
        }
        else if (h >= 0) { BeginDrag(DragKind.Resize, p, SelectedObjects()); _dragHandle = h; }
        else
        {
            var hit = HitTest(p);
            if (hit != null)
            {
                // A selection on another page counts as empty, so toggling starts fresh on this
                // page.
                var current = session.SelectedPage == page ? session.SelectedKeys.ToList() : new List<string>();
                var unit = UnitOf(hit).Select(o => o.Key).ToList();
                if (shift)
                {
                    // Ctrl/Shift 点击 = 单元的增删（已全部选中才整体撤）
                    if (unit.All(current.Contains)) current.RemoveAll(unit.Contains);
                    else current.AddRange(unit.Where(k => !current.Contains(k)));
                    // Example: with {a} selected, Ctrl-clicking group {b, c} adds both and a
                    // second Ctrl-click removes both; with only b selected the click adds c
                    // instead of removing b. The toggle returns without capturing the mouse.
                    session.Select(page, current);
                    e.Handled = true;
                    return;
                }
                if (!current.Contains(hit.Key))
                    session.Select(page, unit); // 点到选中集之外的对象才重选
                // The drag uses the selection after any reselect, so pressing on one member of a
                // multi-selection moves all of it.
                BeginDrag(DragKind.Move, p, SelectedObjects());
            }
            else
            {
                // Empty space clears the selection unless Shift or Ctrl is held, then starts a
                // marquee that may extend it.
                if (!shift) session.ClearSelection();
                BeginDrag(DragKind.Marquee, p, new());
            }
        }
        // Capture keeps move and up events coming even when the pointer leaves the layer.
        CaptureMouse();
        e.Handled = true;
    }

    private void BeginDrag(DragKind kind, Point p, List<PageObjectInfo> objs)
    {
        _drag = kind;
        _dragStart = p;
        _dragObjects = objs;
        _dragMoved = false;
        // An empty list, as for a marquee, leaves _dragBox and _dragResult as they were; marquee
        // code never reads them.
        if (objs.Count > 0) _dragBox = _dragResult = Union(objs);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_session == null) return;
        var p = e.GetPosition(_surface);
        // While an image is armed and nothing is dragged, the only feedback is the preview
        // following the pointer.
        if (_armedImage is {} && _drag == DragKind.None) { ShowArmGhost(p); return; }
        switch (_drag)
        {
            case DragKind.None:
                var h = HandleAt(p);
                var hit = h >= 0 ? null : HitTest(p);
                Cursor = h >= 0 ? HandleCursor(h) : hit != null ? Cursors.SizeAll : Cursors.Arrow;
                // The hover outline appears only for an object not already selected on this page,
                // so it never doubles the selection frame.
                if (hit != null && (_session.SelectedPage != _vm?.PageNumber || !_session.SelectedKeys.Contains(hit.Key)))
                {
                    // 悬停：把点击会选中的同一单元（组 = 整组）画出来
                    _hover.StrokeThickness = Px;
                    Place(_hover, Union(UnitOf(hit)), Px);
                    _hover.Visibility = Visibility.Visible;
                }
                else { _hover.Visibility = Visibility.Collapsed; }
                break;
            case DragKind.Move:
                // 偏移 = 按下点 → 当前点
                var dx = (p.X - _dragStart.X) / K;
                var dy = (p.Y - _dragStart.Y) / K;
                // The first 3 screen units of motion are ignored; once _dragMoved is true, no
                // threshold applies.
                if (!_dragMoved && Math.Abs(p.X - _dragStart.X) < 3 * Px && Math.Abs(p.Y - _dragStart.Y) < 3 * Px) return;
                // Offsets are in points: a surface offset of (12, 3) gives dx 9 and dy 2.25; with
                // Shift the smaller axis is zeroed, leaving (9, 0).
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    // Shift 轴向锁定 — 哪个轴的位移大就锁哪个
                    if (Math.Abs(dx) >= Math.Abs(dy)) dy = 0; else dx = 0;
                }
                _dragMoved = true;
                _hover.Visibility = Visibility.Collapsed;
                // The start union shifted by the offset; on release the session gets the affine
                // from the start box to this box.
                _dragResult = new((float)(_dragBox.X0 + dx), (float)(_dragBox.Y0 + dy), (float)(_dragBox.X1 + dx), (float)(_dragBox.Y1 + dy));
                ShowGhosts();
                UpdateAdorners();
                break;
            case DragKind.Resize:
                _dragMoved = true;
                _dragResult = ResizedBox(p);
                ShowGhosts();
                UpdateAdorners();
                break;
            case DragKind.Width:
                _dragMoved = true;
                // The pointer is given to the view in its own coordinates, and the view moves the
                // grabbed edge.
                _view?.DragEdge(e.GetPosition(_view));
                break;
            case DragKind.Marquee:
                // A Rect built from two corners has a positive width and height whichever way the
                // pointer went.
                var rect = new Rect(_dragStart, p);
                Canvas.SetLeft(_marquee, rect.X);
                Canvas.SetTop(_marquee, rect.Y);
                _marquee.Width = rect.Width;
                _marquee.Height = rect.Height;
                _marquee.StrokeThickness = Px;
                _marquee.Visibility = Visibility.Visible;
                _hover.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>拖手柄后的目标框 — 以对角为锚点；全是图片/表单时保比例，按住 Shift 反转。</summary>
    private PdfBox ResizedBox(Point p)
    {
        var o = _dragBox;
        // The anchor is the corner opposite the grabbed handle: left handles (0, 3) anchor at X1,
        // top handles (0, 1) at Y1.
        var ax = _dragHandle is 0 or 3 ? (double)o.X1 : o.X0; // 对角
        var ay = _dragHandle is 0 or 1 ? (double)o.Y1 : o.Y0;
        var rx = p.X / K;
        var ry = p.Y / K;
        var w0 = Math.Max(0.1, o.X1 - o.X0);
        var h0 = Math.Max(0.1, o.Y1 - o.Y0);
        // Scale factors never let a side shrink below 4pt.
        var sx = Math.Max(4 / w0, Math.Abs(rx - ax) / w0);
        var sy = Math.Max(4 / h0, Math.Abs(ry - ay) / h0);
        // Sides thinner than 2pt, such as a horizontal rule, keep scale 1 in that direction.
        if (h0 < 2) sy = 1; // 扁平的方向不缩放
        if (w0 < 2) sx = 1;
        // Images and forms scale proportionally and other objects freely; Shift flips that choice,
        // and proportional scaling takes the larger factor.
        var proportional = _dragObjects.All(c => c.Kind is PageObjectKind.Image or PageObjectKind.Form)
            != ((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        if (proportional && h0 >= 2 && w0 >= 2) sx = sy = Math.Max(sx, sy);
        var w = w0 * sx;
        var h = h0 * sy;
        // Example: box 0..100 × 0..50, handle 2 dragged to (150, 60) in points: sx 1.5, sy 1.2,
        // proportional gives both 1.5, so the result is 0..150 × 0..75 anchored at the top-left.
        var left = _dragHandle is 0 or 3 ? ax - w : ax;
        var bottom = _dragHandle is 0 or 1 ? ay - h : ay;
        return new((float)left, (float)bottom, (float)(left + w), (float)(bottom + h));
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == DragKind.None) return;
        // Drag state is copied to locals and reset before ReleaseMouseCapture, so the
        // LostMouseCapture handler sees no drag and does not cancel.
        var drag = _drag;
        var p = e.GetPosition(_surface);
        var objs = _dragObjects;
        var moved = _dragMoved;
        var box0 = _dragBox;
        var box1 = _dragResult;
        (_drag, _dragObjects) = (DragKind.None, new());
        if (IsMouseCaptured) ReleaseMouseCapture();
        _marquee.Visibility = Visibility.Collapsed;
        e.Handled = true;

        var session = _session;
        // Width drags finish before the session check, since FinishWidthDrag tests the session
        // itself.
        if (drag == DragKind.Width) { FinishWidthDrag(commit: true); return; }
        if (session == null || _vm == null || _snapshot == null) { ClearGhosts(); UpdateAdorners(); return; }
        var page = _vm.PageNumber;

        if (drag == DragKind.Marquee)
        {
            var rect = new Rect(_dragStart, p);
            // A rectangle under 3 screen units in both directions counts as a click on empty
            // space, whose selection was already cleared on mouse down.
            if (rect.Width < 3 * Px && rect.Height < 3 * Px) return;
            var (dx0, dy0, dx1, dy1) = (rect.Left / K, rect.Top / K, rect.Right / K, rect.Bottom / K);
            // Only non-Large objects lying wholly inside the rectangle are taken; touching it is
            // not enough.
            var keys = _snapshot.Objects.Where(o => !o.Large
                && o.Bounds.X0 >= dx0 && o.Bounds.Y0 >= dy0 && o.Bounds.X1 <= dx1 && o.Bounds.Y1 <= dy1).Select(o => o.Key);
            // Extending applies only to a selection on this page; otherwise the new keys replace
            // it.
            var extended = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0 && session.SelectedPage == page;
            var next = extended ? session.SelectedKeys.Concat(keys).Distinct() : keys;
            session.Select(page, next);
            return;
        }

        // A press and release that never crossed the threshold just clears ghosts and redraws.
        if (!moved || objs.Count == 0) { ClearGhosts(); UpdateAdorners(); return; }
        // One affine maps the start union onto the final box and is applied to every dragged
        // object.
        var affine = Affine.RectToRect(box0, box1);
        _ghostVersion = session.Version(page) + 1; // 引擎应用后的版本 — 等它那份渲染回来才撤虚影（见 Session_PreviewRendered）
        session.Transform(page, objs, affine, _snapshot.UserToDisplay);
        UpdateAdorners();
    }

    /// <summary>结束宽度拖动 — 提交或取消编辑框，选中被清空时恢复进入前的选中。</summary>
    private void FinishWidthDrag(bool commit)
    {
        // Drag state is cleared first, so the commit or cancel and UpdateAdorners below run with
        // no drag active.
        _drag = DragKind.None;
        _dragObjects = new();
        var keys = _widthKeys;
        _widthKeys = new();
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (_view != null)
        {
            if (commit)
            {
                // The edge drag is ended in the view before CommitTextEdit reads the view's
                // result.
                _view.EndEdgeDrag();
                CommitTextEdit();
            }
            else
            {
                _view.CancelDrag();
                CancelTextEdit();
            }
        }
        var session = _session;
        // The saved selection comes back only if nothing else was selected in the meantime.
        if (session != null && _vm != null && session.SelectedKeys.Count == 0 && keys.Count > 0)
            session.Select(_vm.PageNumber, keys);
        UpdateAdorners();
    }

    private void CancelDrag()
    {
        // Width drags also close the editor, without committing.
        if (_drag == DragKind.Width) { FinishWidthDrag(commit: false); return; }
        _drag = DragKind.None;
        _dragObjects = new();
        _marquee.Visibility = Visibility.Collapsed;
        // Ghosts go at once because no transform was sent.
        ClearGhosts();
        UpdateAdorners();
    }

    // ------------------------------------------------------------------ 放置图片 / 改字

    public static bool ImageArmed => _armedImage != null;

    /// <summary>挂着的图片，下一次点页面放下（data + 版面点尺寸）。</summary>
    private static (byte[] Data, double Width, double Height, ImageSource Preview)? _armedImage;
    /// <summary>
    /// Per-layer preview of the armed picture; created on first hover and reused afterwards.
    /// </summary>
    private Image? _armGhost;
    /// <summary>
    /// Static like _armedImage, so the mode spans every page; ArmImage turns it off, while
    /// ArmAddText leaves an armed image in place.
    /// </summary>
    private static bool _armAddText;
    /// <summary>
    /// Created on the first non-silent edit and kept; it sits in the layer's own Children, outside
    /// the rotated surface, so it stays upright.
    /// </summary>
    private TextBoxFormatBar? _formatBar;

    /// <summary>开/关“新增文字”模式 — 开着时下一次点页面就在点处开编辑框。</summary>
    public static void ArmAddText(bool on = true)
    {
        // The cursor is set on every live layer so all pages show the mode.
        _armAddText = on;
        foreach (var l in Live()) l.Cursor = on ? Cursors.IBeam : null;
    }

    /// <summary>交出图片、进入“点击放置”模式。</summary>
    public static void ArmImage(byte[] data, ImageSource preview, double widthPt, double heightPt)
    {
        // Add-text mode is cleared first, which also resets cursors before the crosshair is set.
        ArmAddText(false);
        _armedImage = (data, widthPt, heightPt, preview);
        foreach (var l in Live()) l.Cursor = Cursors.Cross;
    }

    public static void DisarmImage()
    {
        // Does nothing when no image is armed, so repeated calls leave cursors alone.
        if (_armedImage == null) return;
        _armedImage = null;
        foreach (var l in Live())
        {
            l.Cursor = null;
            if (l._armGhost != null) l._armGhost.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowArmGhost(Point p)
    {
        if (_armedImage is not { } a) return;
        Cursor = Cursors.Cross;
        _hover.Visibility = Visibility.Collapsed;
        // Sized at the armed size in points times K and centred on the pointer, matching the point
        // later passed to ArmedImagePlaced.
        _armGhost ??= new Image { Opacity = 0.75, IsHitTestVisible = false, Stretch = Stretch.Fill };
        if (_armGhost.Parent == null) _ghostLayer.Children.Add(_armGhost);
        _armGhost.Source = a.Preview;
        (_armGhost.Width, _armGhost.Height) = (a.Width * K, a.Height * K);
        Canvas.SetLeft(_armGhost, p.X - _armGhost.Width / 2);
        Canvas.SetTop(_armGhost, p.Y - _armGhost.Height / 2);
        _armGhost.Visibility = Visibility.Visible;
    }

    /// <summary>提交所有打开的文字框。</summary>
    public static void CommitAllTextEdits()
    {
        // Each layer commits its own editor; a layer without one gets a null result and sends
        // nothing to the session.
        foreach (var l in Live()) l.CommitTextEdit();
    }

    /// <summary>原地改字 — 按选中单元取段落模板，在原位开编辑框；widthEdge ≠ 0 时接着拖该侧边缘。</summary>
    private async void BeginTextEdit(List<PageObjectInfo> unit, int widthEdge = 0)
    {
        // Runs on the UI thread around an await; the state is re-checked after it because the
        // session, page, editor or drag may change while the font info loads.
        var session = _session;
        var vm = _vm;
        if (session == null || vm == null || unit.Count == 0) return;
        var page = vm.PageNumber;
        PageTextInfo? info = null;
        try
        {
            var infoTask = session.TextInfoAsync(page);
            // Font info is awaited for at most 2 seconds; on timeout or error the edit opens with
            // info null.
            if (await Task.WhenAny(infoTask, Task.Delay(2000)) == infoTask) info = await infoTask;
        }
        catch (Exception ex) { Logger.Log("[改字] 原文字体: " + ex.Message); }
        // An editor opened during the wait wins, and this call gives up.
        if (!ReferenceEquals(session, _session) || !ReferenceEquals(vm, _vm) || _editor != null) return;
        // 等待期间宽度拖动已结束 → 不再打开
        if (widthEdge != 0 && !(_drag == DragKind.Width && ReferenceEquals(_dragObjects, unit))) return;
        TextReplacement? template;
        // Three template sources: a rewritten paragraph's stored replacement from the session; a
        // saved text object, cloned and told to drop its own object index; otherwise a paragraph
        // laid out from the unit's untouched native text runs.
        if (unit.Count == 1 && unit[0].ReplaceId is {} rid) template = session.Replacement(page, rid);   // 改写过的段
        else if (unit.Count == 1 && unit[0].SavedText is {} saved)
        {
            template = saved.Clone();
            template.Drop = [unit[0].Index];
            template.Page = info;
        }
        else
        {
            template = ParagraphLayout.FromRuns(unit.Where(o => o.Kind == PageObjectKind.Text && o.Run != null && o.ReplaceId == null).ToList(),
                info, _snapshot?.Objects);
            // Whitespace-only text counts as not editable and ends in the warning below.
            if (template != null && string.IsNullOrWhiteSpace(template.Text)) template = null;
        }
        if (template == null)
        {
            Toast.Warning(Localization.Loc.T("此段文字暂不支持直接修改"));
            return;
        }
        // The box is the unit's union; width-edge opens are silent, without focus or toolbar.
        OpenEditor(template, Union(unit), isNew: false, silent: widthEdge != 0);
        if (widthEdge != 0 && _view is {} v)
        {
            v.BeginEdgeDrag(widthEdge);
            // 已经拖动过 → 用当前指针位置立刻跟一次，不必等下一次 MouseMove
            if (_dragMoved) v.DragEdge(Mouse.GetPosition(v));
            UpdateAdorners();
        }
    }

    /// <summary>就地新增文字 — 在点击处按页面现有文字的样式开编辑框。</summary>
    private async void BeginNewText(Point surfacePoint)
    {
        var session = _session;
        var vm = _vm;
        if (session == null || vm == null || _snapshot == null) return;
        PageTextInfo? info = null;
        try
        {
            var infoTask = session.TextInfoAsync(vm.PageNumber);
            // 字体信息最多等 2 秒，超时就不带它
            if (await Task.WhenAny(infoTask, Task.Delay(2000)) == infoTask) info = await infoTask;
        }
        catch (Exception ex) { Logger.Log("[改字] 原文字体: " + ex.Message); }
        if (!ReferenceEquals(session, _session) || !ReferenceEquals(vm, _vm) || _snapshot == null || _editor != null) return;
        var t = ParagraphLayout.NewAt(surfacePoint.X / K, surfacePoint.Y / K, _snapshot.Width, _snapshot.Objects, info);
        var (asc, desc) = ParagraphLayout.Metrics(t.Base, info);
        var size = t.Base.FontSize;
        // The box runs from the ascent above the baseline to the descent below it. Example:
        // baseline 700, size 12, asc 0.9, desc 0.2 give Y0 689.2 and Y1 702.4.
        var box = new PdfBox((float)t.X, (float)(t.Baseline - asc * size), (float)(t.X + t.Width), (float)(t.Baseline + desc * size));
        OpenEditor(t, box, isNew: true);
    }

    /// <summary>开编辑框 — 原地铺 ParagraphEditView 和隐藏的 TextBox，并显示样式工具条。</summary>
    private void OpenEditor(TextReplacement t, PdfBox box, bool isNew, bool silent = false)
    {
        // Clearing the selection makes HandleKey ignore Delete and arrow keys while typing; width
        // drags saved their keys beforehand.
        _session.ClearSelection();
        _hover.Visibility = Visibility.Collapsed;
        _editTemplate = t;
        _editBox = box;
        _editIsNew = isNew;
        var asc = ParagraphLayout.Metrics(t.MainStyle, t.Page).Asc;
        // Top is the smaller of the box top and the main style's ascent line, so tall first-line
        // glyphs are not cut off.
        var top = Math.Min(box.Y0, t.Baseline - asc * t.FontSize);
        var editor = new TextBox
        {
            Text = t.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Background = Brushes.Transparent, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Opacity = 0, IsHitTestVisible = false, // 只为接样式和输入法；显示在 ParagraphEditView 里
        };
        // BlockLineHeight makes the TextBox use exactly the line height set in ShowEditorStyle.
        TextBlock.SetLineStackingStrategy(editor, LineStackingStrategy.BlockLineHeight);
        Canvas.SetLeft(editor, t.X * K);
        Canvas.SetTop(editor, top * K);
        editor.PreviewKeyDown += (_, ev) =>
        {
            // Esc：先取消边缘拖动，没有在拖就放弃编辑；Ctrl+Enter 提交
            if (ev.Key == Key.Escape)
            {
                if (_view?.CancelDrag() != true) CancelTextEdit();
                ev.Handled = true;
            }
            else if (ev.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control) { CommitTextEdit(); ev.Handled = true; }
        };
        _editor = editor;
        // SnapX holds the column's left and right edges for edge snapping; it is empty when they
        // cannot be found.
        var view = new ParagraphEditView(t, box, editor) { Px = Px, SnapX = ColumnEdges(box, t.FontSize) };
        view.SetResourceReference(ParagraphEditView.StrokeBrushProperty, StrokeKey);
        view.SetResourceReference(ParagraphEditView.SelectionBrushProperty, FillKey);
        view.AreaChanged += PositionFormatBar;          // 选区/换行变了 → 工具条跟着移
        view.StyleShown += ShowEditorStyle;         // 光标处样式变了 → 同步工具条
        view.ShortcutFormat += OnShortcutFormat;    // ctrl+b/i/u
        _view = view;
        _editHost.Children.Add(view);
        // Both sit under _editHost, so they share its rotation, scale and inversion effect.
        _editHost.Children.Add(editor);                 // 编辑框接 IME（隐藏），显示在 view
        // The caret moves to the end once the TextBox is loaded; focus is taken only when not
        // silent, so a width drag keeps its mouse gesture.
        editor.Loaded += (_, _) => { editor.CaretIndex = editor.Text.Length; if (!silent) Keyboard.Focus(editor); };
        // The background render arrives later; CloseEditor invalidates it if the editor closes
        // first.
        LoadEditorBackground(t);

        // 静默打开（宽度拖动进入）：不弹工具条
        if (silent)
        {
            ShowEditorStyle();
            UpdateAdorners();
            return;
        }
        // 浮动样式工具条 — 挂在对象层里，只建一次
        if (_formatBar == null)
        {
            _formatBar = new TextBoxFormatBar(true);
            Panel.SetZIndex(_formatBar, 2000);
            _formatBar.StyleEdited += OnFormatEdited;
            // Delete on the bar empties the text and commits, which CommitTextEdit turns into
            // removing the paragraph, or dropping a new one.
            _formatBar.DeleteRequested += () => { if (_editor != null) { _editor.Text = ""; CommitTextEdit(); } };
            Children.Add(_formatBar);
        }
        ShowEditorStyle();
        _formatBar.Visibility = Visibility.Visible;
        // Positioned after layout so the view's Area has been measured.
        Dispatcher.BeginInvoke(PositionFormatBar, System.Windows.Threading.DispatcherPriority.Loaded);
        UpdateAdorners();
    }

    /// <summary>编辑框所在栏的左右边（版面点），供边缘拖动吸附。</summary>
    private double[] ColumnEdges(PdfBox box, double fontSize)
    {
        if (_snapshot == null || _vm == null) return Array.Empty<double>();
        try
        {
            // Ruled table cell bounds feed the column search, so a paragraph inside a cell can
            // snap to the cell; any failure is logged and disables snapping.
            var cells = _vm.Document.GetRuledTables(_vm.PageNumber).SelectMany(x => x.Cells).Select(c => c.Bounds).ToList();
            var (l, r) = ParagraphLayout.ColumnOf(box, _snapshot.Objects, _snapshot.Width, cells, fontSize);
            return [l, r];
        }
        catch (Exception ex) { Logger.Log("[改字] 栏的范围: " + ex.Message); return Array.Empty<double>(); }
    }

    /// <summary>把去掉该段后渲染的页面交给编辑框作底图。</summary>
    private async void LoadEditorBackground(TextReplacement t)
    {
        var session = _session;
        var vm = _vm;
        var view = _view;
        if (session == null || vm == null || view == null || _snapshot == null) return;
        // The request number is taken before the await; the result is used only if it is still the
        // newest and the same view is open.
        var request = ++_backgroundRequest;
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Render scale in pixels per point: zoom × K × DPI, clamped to 0.5..8. Example: zoom 1.5
        // at 125% DPI gives 1.5 × 1.333 × 1.25 = 2.5.
        var scale = Math.Clamp(_scale.ScaleX * K * dpi, 0.5, 8);
        // Full page rectangle in surface units, the area the rendered background covers.
        var pageRect = new Rect(0, 0, _snapshot.Width * K, _snapshot.Height * K);
        try
        {
            var bg = await session.RenderWithoutAsync(vm.PageNumber, t, scale);
            if (request != _backgroundRequest || !ReferenceEquals(view, _view) || bg == null) return;
            view.SetBackground(bg, pageRect);
        }
        catch (Exception ex) { Logger.Log("[改字] 编辑框底图失败: " + ex.Message); }
    }

    /// <summary>把光标处的样式同步到工具条和隐藏的 TextBox。</summary>
    private void ShowEditorStyle()
    {
        var view = _view;
        var editor = _editor;
        if (view == null || editor == null) return;
        // The toolbar shows the caret's character style plus paragraph settings; the hidden
        // TextBox takes the same font, size, weight and line height so its metrics follow the
        // visible paragraph.
        var cs = view.CurrentStyle;
        var para = view.Paragraph;
        _formatBar?.Show(StyleOf(cs, para));
        var font = ParagraphLayout.FontOf(cs.Family); // 编辑框的显示字体也要换
        editor.FontFamily = new FontFamily(font.Family);
        editor.FontStyle = cs.Italic ? FontStyles.Italic : FontStyles.Normal;
        editor.FontWeight = cs.Bold ? FontWeights.Bold : FontWeights.Normal;
        editor.FontSize = Math.Max(1, cs.FontSize * K);
        editor.Width = para.Width * K + 3 * Px; // 段容器宽 + 光标宽
        TextBlock.SetLineHeight(editor, Math.Max(1, para.LineHeight * K));
    }

    /// <summary>光标处字符 + 段落 → 样式条快照。</summary>
    private static TextBoxStyle StyleOf(CharStyle cs, TextReplacement para)
    {
        // Document fonts are listed most-used first, each keyed with a "pdf:" prefix that sets
        // them apart from system families.
        var fonts = para.Page is { } page
            ? page.Fonts.Values.OrderByDescending(f => f.Count)
                .Select(f => ("pdf:" + f.ResName, DisplayName(f))).ToList()
            : [];
        // The pdf: form is used only if the page info still has that resource. Scripted sizes are
        // stored at 0.65×, so dividing shows full size (6.5 gives 10). Colour 0x336699 becomes
        // "#336699". Line spacing is height over size (14 at size 10 gives 1.4, and 0 at size 0).
        // No fixed breaks means auto wrap.
        var s = new TextBoxStyle
        {
            FontFamily = cs.PdfFont != null && para.Page?.Font(cs.PdfFont) != null ? "pdf:" + cs.PdfFont : cs.Family,
            FontSize = Math.Round(cs.Script != 0 ? cs.FontSize / 0.65 : cs.FontSize, 1),
            Color = $"#{(cs.Color >> 16) & 255u:X2}{(cs.Color >> 8) & 255u:X2}{cs.Color & 255u:X2}",
            Bold = cs.Bold, Italic = cs.Italic, Underline = cs.Underline, Strike = cs.Strike,
            Script = cs.Script, CharSpacing = Math.Round(cs.CharSpacing, 2),
            Align = para.Align, LineSpacing = para.FontSize > 0 ? Math.Round(para.LineHeight / para.FontSize, 2) : 0, AutoWrap = para.FixedBreaks == null,
            DocumentFonts = fonts,
        };
        return s;
    }

    /// <summary>PDF 资源字体的展示名 — BaseFont 不是可打印 ASCII 时退到资源名。</summary>
    private static string DisplayName(PdfFontTable f)
    {
        // The trimmed base name is shown only if it is non-empty and every character is printable
        // ASCII other than '#'; otherwise a localized label with the resource name is used.
        var n = f.BaseName.Trim();
        return n.Length > 0 && n.All(c => c >= 32 && c < 127 && c != '#') ? n : Localization.Loc.F("文档字体 {0}", f.ResName);
    }

    /// <summary>字体族名 — 丢掉减号/逗号后的变体和字重/角度后缀。</summary>
    internal static string Base(string name)
    {
        // Example: "Arial-BoldMT" gives "Arial", then "arial"; "TimesNewRomanPS" loses "PS" and
        // gives "timesnewroman". Suffixes are tried in the listed order, each removed repeatedly,
        // but never when it is the whole name.
        var s = name.Split('-', ',')[0];
        foreach (var w in new[] { "MT", "PS", "Bold", "Italic", "Oblique" })
            while (s.EndsWith(w, StringComparison.Ordinal) && s.Length > w.Length) s = s[..^w.Length];
        return s.ToLowerInvariant();
    }

    // ctrl+b/i/u — 作用语义同样式条
    private void OnShortcutFormat(string what)
    {
        var view = _view;
        if (view == null) return;
        var cs = view.CurrentStyle;
        // Toggles against the caret's current style and reuses OnFormatEdited, so shortcuts and
        // toolbar share one path; any value other than bold or italic toggles underline.
        OnFormatEdited(what switch
        {
            "bold" => s => s.Bold = !cs.Bold,
            "italic" => s => s.Italic = !cs.Italic,
            _ => s => s.Underline = !cs.Underline,
        });
    }

    /// <summary>样式工具条的改动：段落属性改整段，字符属性改选区或光标处。</summary>
    private void OnFormatEdited(Action<TextBoxStyle> change)
    {
        var view = _view;
        if (view == null || _editor == null) return;
        // Before and after snapshots come from StyleOf; the toolbar's change runs on a clone, and
        // only the properties that differ are applied below.
        var p0 = view.Paragraph;
        var before = StyleOf(view.CurrentStyle, p0);
        var after = before.Clone();
        change(after);
        // 对齐：容器扩到所在栏；行距：换行高
        if (after.Align != before.Align || Math.Abs(after.LineSpacing - before.LineSpacing) > 1e-3 && after.LineSpacing > 0)
            view.ChangeParagraph(t =>
            {
                // Changing alignment widens the paragraph box to its column and never shrinks it:
                // X becomes min(X, left) and the right edge max(X + Width, right).
                if (after.Align != t.Align && _snapshot != null)
                {
                    var cells = _vm?.Document.GetRuledTables(_vm.PageNumber).SelectMany(x => x.Cells).Select(c => c.Bounds).ToList();
                    var (l, r) = ParagraphLayout.ColumnOf(_editBox, _snapshot.Objects, _snapshot.Width, cells, t.FontSize);
                    var right = Math.Max(t.X + t.Width, r);
                    t.X = Math.Min(t.X, l);
                    t.Width = right - t.X;
                    t.Align = after.Align;
                }
                // Spacing converts back to a height: 1.5 at size 12 gives 18.
                if (Math.Abs(after.LineSpacing - before.LineSpacing) > 1e-3 && after.LineSpacing > 0)
                    t.LineHeight = after.LineSpacing * t.FontSize;
            });
        if (after.AutoWrap != before.AutoWrap)
            view.SetAutoWrap(after.AutoWrap);
        if (after.FontFamily != before.FontFamily || Math.Abs(after.FontSize - before.FontSize) > 1e-3
            || !string.Equals(after.Color, before.Color, StringComparison.OrdinalIgnoreCase)
            || after.Bold != before.Bold || after.Italic != before.Italic || after.Underline != before.Underline || after.Strike != before.Strike
            || after.Script != before.Script || Math.Abs(after.CharSpacing - before.CharSpacing) > 1e-3)
        {
            // 有选区就只改选中的字符；无选区改光标处样式
            var (selStart, selEnd) = view.Selection;
            // Font size before the change, kept for scaling the paragraph metrics below.
            var oldSize = p0.FontSize;
            // Apply runs on each selected character, or on the caret style when nothing is
            // selected.
            view.ApplyStyle(cs => Apply(cs, before, after, p0.Page));
            // 无选区改字号时行高/缩进/段距按比例跟随
            if (selEnd == selStart && Math.Abs(after.FontSize - before.FontSize) > 1e-3 && oldSize > 0)
            {
                // Example: size 10 to 12 gives scale 1.2, so a line height of 14 becomes 16.8 and
                // indents and paragraph spacing grow alike.
                var scale = view.Paragraph.FontSize / oldSize;
                if (Math.Abs(scale - 1) > 1e-6)
                    view.ChangeParagraph(t =>
                    {
                        t.LineHeight *= scale;
                        t.Indent *= scale;
                        t.FirstIndent *= scale;
                        t.ParaSpacing *= scale;
                    });
            }
        }
        ShowEditorStyle();
        // Keyboard focus goes back to the hidden TextBox so typing continues after a toolbar
        // click.
        Keyboard.Focus(_editor);
    }

    /// <summary>单个字符改成目标样式 — 字重/风格改动时尽量换成同族的嵌入字型。</summary>
    private static CharStyle Apply(CharStyle cs, TextBoxStyle before, TextBoxStyle after, PageTextInfo? info)
    {
        // Only properties that differ between before and after are touched, so one toolbar edit
        // keeps every other per-character setting.
        if (after.FontFamily != before.FontFamily)
        {
            if (after.FontFamily.StartsWith("pdf:", StringComparison.Ordinal))
            {
                var name = after.FontFamily[4..];
                var pf = info?.Font(name);
                // A document font adds its own bold and italic flags but never clears flags
                // already set; a system family drops the PDF font reference.
                cs = cs with { PdfFont = name, Bold = cs.Bold || (pf?.Bold ?? false), Italic = cs.Italic || (pf?.Italic ?? false) };
            }
            else cs = cs with { PdfFont = null, Family = after.FontFamily };
        }
        var sizeChanged = Math.Abs(after.FontSize - before.FontSize) > 1e-3 && after.FontSize > 0;
        if (sizeChanged || after.Script != before.Script)
        {
            var curFull = cs.Script != 0 ? cs.FontSize / 0.65 : cs.FontSize; // 存的是缩小后的，还原成全尺寸再比
            var effFull = sizeChanged ? after.FontSize : curFull;
            // target is the new script when it changed, else the character's own. When recomputed,
            // a non-zero script stores 0.65× of the full size, positive rises by 0.35× and
            // negative drops by 0.14×; full 10 as superscript gives size 6.5 raised 3.5.
            var target = after.Script != before.Script ? after.Script : cs.Script;
            if (after.Script == before.Script && cs.Script != 0)
            {
                // Script unchanged on a scripted character: size and rise scale together. Example:
                // stored 6.5 (full 10) resized to 12 gives ratio 1.2 and size 7.8.
                var baseRatio = effFull / Math.Max(0.01, curFull);
                cs = cs with { FontSize = cs.FontSize * baseRatio, Rise = cs.Rise * baseRatio };
            }
            else
                cs = cs with
                {
                    FontSize = target != 0 ? effFull * 0.65 : effFull,
                    Rise = target > 0 ? 0.35 * effFull : target < 0 ? -0.14 * effFull : 0,
                };
        }
        if (!string.Equals(after.Color, before.Color, StringComparison.OrdinalIgnoreCase))
        {
            var c = TextBoxAnnotation.ParseColor(after.Color);
            cs = cs with { Color = ((uint)c.R << 16) | ((uint)c.G << 8) | c.B, ColorOp = null }; // 换了颜色，原颜色操作符作废
        }
        if (after.Bold != before.Bold) cs = cs with { Bold = after.Bold };
        if (after.Italic != before.Italic) cs = cs with { Italic = after.Italic };
        // If Variant finds no match, only the flags change and the current PDF font is kept.
        if (after.Bold != before.Bold || after.Italic != before.Italic)
        {
            // 原生字型也挑一个字重/风格相符的同族字型
            var pdf = info?.Font(cs.PdfFont);
            if (pdf != null && Variant(info!, pdf, cs.Bold, cs.Italic) is {} alt)
                cs = cs with { PdfFont = alt.ResName };
        }
        if (after.Underline != before.Underline) cs = cs with { Underline = after.Underline };
        if (after.Strike != before.Strike) cs = cs with { Strike = after.Strike };
        if (Math.Abs(after.CharSpacing - before.CharSpacing) > 1e-3) cs = cs with { CharSpacing = after.CharSpacing };
        return cs;
    }

    /// <summary>同族找一个字重/风格符合要求的 PDF 字型 — 原字型已经符合就不换。</summary>
    private static PdfFontTable? Variant(PageTextInfo info, PdfFontTable font, bool bold, bool italic)
    {
        // Returns null when the font already matches; otherwise the most-used font with the same
        // Base family and the requested flags, or null when there is none.
        if (font.Bold == bold && font.Italic == italic) return null;
        var root = Base(font.BaseName);
        return info.Fonts.Values.Where(f => f.Bold == bold && f.Italic == italic && Base(f.BaseName) == root)
            .OrderByDescending(f => f.Count).FirstOrDefault();
    }

    /// <summary>工具条放在文本块外上方（左缘对齐），不压文字；放不下就翻到下方。</summary>
    private void PositionFormatBar()
    {
        // Skipped until the view is loaded and its area is non-empty.
        if (_formatBar == null || _view == null || !_view.IsLoaded || _view.Area.IsEmpty) return;
        var area = _view.Area;
        // Area corners go through _editHost's rotation and scale into layer coordinates; their
        // bounding box places the bar.
        var pts = new[] { area.TopLeft, area.TopRight, area.BottomLeft, area.BottomRight }
            .Select(c => _editHost.TranslatePoint(c, this)).ToList();
        var left = pts.Min(c => c.X);
        var top = pts.Min(c => c.Y);
        var bottom = pts.Max(c => c.Y);
        _formatBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var barH = _formatBar.DesiredSize.Height;
        // 6 units above the block, or 6 below it if that would go past the layer's top; the left
        // edge is clamped at 0.
        var y = top - barH - 6;
        if (y < 0) y = bottom + 6;
        Canvas.SetLeft(_formatBar, Math.Max(0, left));
        Canvas.SetTop(_formatBar, y);
    }

    /// <summary>提交编辑框 — 改写、删除或新增；文字超出原框时提示。</summary>
    private void CommitTextEdit()
    {
        // State is copied and the editor closed before any session call, so nothing below sees a
        // half-open editor.
        var view = _view;
        var template = _editTemplate;
        var isNew = _editIsNew;
        _editBoxAtCommit = _editBox;
        var result = view?.Result();
        var modified = view?.Modified == true;
        CloseEditor();
        var session = _session;
        if (result == null || template == null || session == null || _vm == null) return;
        var page = _vm.PageNumber;

        var text = result.Text.TrimEnd();       // 去掉尾部空白（连同样式）
        if (text.Length < result.Text.Length)
        {
            // Per-character styles are cut to the trimmed length and compacted again so styles and
            // text keep the same length.
            result.Styles = TextReplacement.Compact(result.PerChar().Take(text.Length));
            result.Text = text;
        }

        // 没改过 → 不提交
        if (!modified && result.Text == template.Text) return;
        // All-blank text removes an existing paragraph; a new one is simply dropped.
        if (text.Trim().Length == 0)
        {
            if (isNew) return;
            session.RemoveParagraph(page, template);
            return;
        }
        session.Rewrite(page, result);
        // The laid-out result is compared with the original bottom edge: with line height 14 and
        // original Y1 500, the warning shows only past 504.2.
        var laid = ParagraphLayout.Layout(result);
        // 文字超出原框 0.3 行以上 — 提示可能与下方内容重叠
        if (!isNew && laid.Bounds.Y1 > _editBoxAtCommit.Y1 + 0.3 * result.LineHeight)
            Toast.Show(Localization.Loc.T("文字过长，与下方内容重叠"), ToastKind.Warning, durationMs: 6000);
    }

    /// <summary>
    /// Discarding needs no session call; the editor is only closed.
    /// </summary>
    private void CancelTextEdit() => CloseEditor();

    private void CloseEditor()
    {
        // Invalidates any background render still pending for this editor.
        _backgroundRequest++;
        if (_editor != null) _editHost.Children.Remove(_editor);
        if (_view != null)
        {
            // Handlers are removed so a closed view no longer moves or updates the toolbar.
            _view.AreaChanged -= PositionFormatBar;
            _view.StyleShown -= ShowEditorStyle;
            _view.ShortcutFormat -= OnShortcutFormat;
            _editHost.Children.Remove(_view);
        }
        if (_formatBar != null) _formatBar.Visibility = Visibility.Collapsed;
        _editor = null;
        _view = null;
        _editTemplate = null;
        // Focus returns to the layer only while it can still take input.
        if (IsLoaded && _session != null && ObjectEditSession.ToolActive) Keyboard.Focus(this);
    }

    private static bool IsInside(object source, DependencyObject ancestor)
    {
        var e = source as DependencyObject;
        while (e != null)
        {
            if (ReferenceEquals(e, ancestor)) return true;
            // Visuals climb the visual tree and other elements, such as text content, the logical
            // tree, so a click on text inside the toolbar still counts as inside.
            e = e is Visual || e is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(e) : LogicalTreeHelper.GetParent(e);
        }
        return false;
    }

    // ------------------------------------------------------------------ 拖动虚影（对象本身的裁剪图，变换后）

    private void ShowGhosts()
    {
        // Ghosts are rebuilt from scratch on every move.
        _ghostLayer.Children.Clear();
        var vm = _vm;
        if (vm == null || _snapshot == null || vm.Rotation != 0) return; // 旋转页面不画虚影
        var img = _session?.LastPreview(vm.PageNumber) ?? vm.PageImage; // 优先引擎刚渲的整页预览
        if (img == null || _snapshot.Width <= 0) return;
        // Pixels per layout point, e.g. 1224 px over a 612pt page gives 2; bounds are rounded
        // outward to whole pixels and clamped to the image.
        var scale = img.PixelWidth / _snapshot.Width;
        var affine = Affine.RectToRect(_dragBox, _dragResult);
        foreach (var o in _dragObjects.Take(60)) // 数量封顶
        {
            var x0 = (int)Math.Floor(o.Bounds.X0 * scale);
            var y0 = (int)Math.Floor(o.Bounds.Y0 * scale);
            var x1 = (int)Math.Ceiling(o.Bounds.X1 * scale);
            var y1 = (int)Math.Ceiling(o.Bounds.Y1 * scale);
            x0 = Math.Clamp(x0, 0, img.PixelWidth);
            x1 = Math.Clamp(x1, 0, img.PixelWidth);
            y0 = Math.Clamp(y0, 0, img.PixelHeight);
            y1 = Math.Clamp(y1, 0, img.PixelHeight);
            // Objects wholly outside the image or under a pixel in size get no ghost.
            if (x1 - x0 < 1 || y1 - y0 < 1) continue;
            var cropped = new CroppedBitmap(img, new Int32Rect(x0, y0, x1 - x0, y1 - y0));
            // The crop's own rectangle, converted back to points, goes through the drag affine, so
            // the ghost lands where the object will go.
            var target = affine.MapBox(new PdfBox((float)(x0 / scale), (float)(y0 / scale), (float)(x1 / scale), (float)(y1 / scale)));
            var ghost = new Image { Source = cropped, Stretch = Stretch.Fill, Opacity = 0.75 };
            RenderOptions.SetBitmapScalingMode(ghost, BitmapScalingMode.HighQuality);
            Place(ghost, target);
            _ghostLayer.Children.Add(ghost);
        }
    }

    private void ClearGhosts() => _ghostLayer.Children.Clear();

    // ------------------------------------------------------------------ 图片拖放落位

    private static string[]? ImageFiles(DragEventArgs e)
    {
        // Keeps dropped paths whose lowercased extension is in ImageExtensions; null when none
        // remain, which both drag handlers read as "not an image drop".
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
        var files = (e.Data.GetData(DataFormats.FileDrop) as string[])?
            .Where(f => ObjectEditSession.ImageExtensions.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant())).ToArray();
        return files is { Length: > 0 } ? files : null;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (_session == null) return;
        // The Copy effect is offered only for image files.
        e.Effects = ImageFiles(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (_session == null || _vm == null) return;
        var files = ImageFiles(e);
        if (files == null) return;
        e.Handled = true;
        var p = e.GetPosition(_surface);
        var n = 0;
        foreach (var f in files)
        {
            try
            {
                // Each successful file lands 16pt right and down from the previous one; a failed
                // read does not advance n, so no gap is left.
                ImageDropped?.Invoke(_vm.PageNumber, File.ReadAllBytes(f), new Point(p.X / K + n * 16, p.Y / K + n * 16));
                n++;
            }
            catch (Exception ex)
            {
                Logger.Log($"[对象编辑] 读图片失败 {f}: {ex.Message}");
                // Read failures are grouped under one key, so several bad files can be reported
                // together by count.
                Toast.Grouped("image-read", Localization.Loc.F("无法读取图片「{0}」", System.IO.Path.GetFileName(f)), System.IO.Path.GetFileName(f),
                    count => Localization.Loc.F("{0} 张图片无法读取", count), ToastKind.Warning);
            }
        }
    }
}
