/*
 * Shows a topmost, non-activating, transparent strip that slides down from the top edge of a
 * screen, with the image and video files from LineStore hanging as cards on a sagging rope. A 40
 * ms poll reads the cursor and mouse buttons through Win32. A short dwell in the middle half of
 * the top edge reveals the strip, and leaving it retracts the strip unless Toggle forced it open.
 * Add, Replace and Remove change LineStore and then call Rebuild, which recreates every card.
 * Layout then sets each card's target X, and Place eases the drawn CurX toward it on each render
 * frame while ticking is on. Card gestures and menus either act locally or raise events, and the
 * shell pushes settings back through the public properties.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfPanel = System.Windows.Controls.Panel;
using WpfBrushes = System.Windows.Media.Brushes;

namespace PdfAnnotator.ScreenshotLine;

/// <summary>
/// 晾图架：截图挂在一根绳子上，从屏幕顶边垂下来。
/// </summary>
public sealed class LineWindow : Window
{
    // ---------- Win32 ----------
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint h, int i, int v);
    /// <summary>
    /// These extended styles are OR-ed onto the existing ones in SourceInitialized handlers.
    /// NOACTIVATE stops clicks from taking focus, TOOLWINDOW keeps the window out of the taskbar
    /// and Alt+Tab, and TRANSPARENT lets mouse input pass through. Only the fly-in overlay gets
    /// TRANSPARENT.
    /// </summary>
    private const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x80, WS_EX_TRANSPARENT = 0x20;
    private const int GWL_EXSTYLE = -20;
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    /// <summary>
    /// Returns the cursor in physical screen pixels, so Poll can track it while the pointer is
    /// outside this window.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    /// <summary>
    /// The high bit (0x8000) is set while the key is down. Poll uses virtual keys 0x01 and 0x02,
    /// the left and right mouse buttons.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);

    // ---------- 交互时序 ----------
    private const double RevealDelay = 0.25;   // 顶边停留这么久才弹出
    private const double RetractDelay = 0.5;   // 离开后这么久收起
    /// <summary>
    /// The reveal zone is centred on the screen. On a 1920-pixel-wide screen the cursor must be
    /// within 480 of x = 960, so the zone runs from 480 to 1440.
    /// </summary>
    private const double RevealZone = 0.5;     // 热区只占顶部中间这一段
    private const double HoldDelay = 0.6;      // 按住这么久直接进入标记

    // ---------- 整根绳子的单一量 ----------
    private double K => ItemH / 120;
    private double Grip => _rope.Grip * K;
    private double FrameTop => _rope.FrameTop * K;
    private double RopeY => _rope.RopeY(K);
    /// <summary>
    /// Add enforces this limit by evicting the entry with the oldest HungAt time.
    /// </summary>
    private const int MaxOnLine = 50;
    private const double Pad = 24;
    /// <summary>
    /// Caps the resting sag and reserves that much vertical room in BarH.
    /// </summary>
    private const double MaxSag = 30;
    private double ItemGap => 22 * K;
    /// <summary>
    /// The bounce is a damped sine: amplitude 9 (times the rope's BounceScale), decaying by a
    /// factor of e every 0.42 s, with a period of 0.62 s, and cut off after BounceTime. FlyIn also
    /// uses BounceTime as its landing timeout.
    /// </summary>
    private const double BounceAmp = 9;
    private const double BounceDecay = 0.42;
    private const double BouncePeriod = 0.62;
    private const double BounceTime = 1.5;
    /// <summary>
    /// The window height is the rope line, plus maximum sag, plus the clip area above a card, plus
    /// the tallest card, plus the rope's space below it, plus 40 of slack. It changes whenever
    /// ItemH or the rope changes.
    /// </summary>
    private double BarH => RopeY + MaxSag + FrameTop + TallH + _rope.Below * K + 40;

    /// <summary>
    /// Any value other than Small or Large gets the medium label, matching the fallback in
    /// SizeScale.
    /// </summary>
    public static string SizeName(string size) => size switch { "Small" => Localization.Loc.T("小"), "Large" => Localization.Loc.T("大"), _ => Localization.Loc.T("中") };
    private static double SizeScale(string size) => size switch { "Small" => 0.8, "Large" => 1.25, _ => 1.0 };

    /// <summary>菜单点出来的动作，交给外壳分发。</summary>
    public event System.Action<LineAction, string>? ActionRequested;

    /// <summary>菜单切换「只看 24 小时」，交给外壳写设置。这里的改由外壳推回来。</summary>
    public event System.Action<bool>? RecentOnlyChanged;

    /// <summary>菜单切换绳子形态，交给外壳写设置。这里的改由外壳推回来。</summary>
    public event System.Action<string>? RopeStyleChanged;

    /// <summary>
    /// Raised by the "new on right" menu check box. The window changes only when the shell sets
    /// NewOnRight.
    /// </summary>
    public event System.Action<bool>? NewOnRightChanged;

    /// <summary>
    /// A filter change clears the scroll offset and rebuilds every card from LineStore.Visible.
    /// </summary>
    public bool RecentOnly
    {
        get => _recentOnly;
        set
        {
            if (_recentOnly == value) return;
            _recentOnly = value;
            _scroll = 0;   // 筛选变了，旧位置没地方对应
            Rebuild();
        }
    }
    private bool _recentOnly = true;

    /// <summary>
    /// Replaced as a whole object by the RopeStyle setter, never mutated in place.
    /// </summary>
    private LineRope _rope = new("Hemp");
    public string RopeStyle
    {
        get => _rope.Id;
        set
        {
            // The value is normalized before the equality check, so the early return compares
            // canonical ids.
            value = LineRope.Normalize(value);
            if (_rope.Id == value) return;
            // The old rope is deactivated before being dropped, and the new one is active only
            // while the strip is shown.
            _rope.SetActive(false);
            _rope = new LineRope(value);
            _rope.SetActive(_shown);
            // Clearing the Top animation lets the Top that PlaceAt assigns take effect, because a
            // running or held animation overrides a local value.
            BeginAnimation(TopProperty, null);
            // PlaceAt reruns UpdateSizes, which recomputes Height from the new rope's
            // measurements.
            PlaceAt(_screen, _shown);
            Rebuild();
        }
    }

    private string _itemSize = "Medium";

    /// <summary>图片大小三档。</summary>
    public static readonly string[] Sizes = { "Small", "Medium", "Large" };
    public string ItemSize
    {
        get => _itemSize;
        set
        {
            // Unknown size names fall back to Medium before the comparison.
            value = Sizes.Contains(value) ? value : "Medium";
            if (_itemSize == value) return;
            _itemSize = value;
            // Same order as in RopeStyle: stop the Top animation, re-place with new sizes, then
            // rebuild the cards.
            BeginAnimation(TopProperty, null);
            PlaceAt(_screen, _shown);
            Rebuild();
        }
    }

    /// <summary>菜单改图片大小，外壳写设置。</summary>
    public event System.Action<string>? ItemSizeChanged;

    /// <summary>
    /// Derives every card dimension from the current screen's height in DIPs. For example, 1080
    /// DIPs gives 129.6 as 12 %, within the clamp. Large scales that to 162, giving TallH 234.9,
    /// WideH 48.6, MinW 64.8 and MaxW 324.
    /// </summary>
    private void UpdateSizes()
    {
        var dpi = PresentationSource.FromVisual(this);
        // Screen bounds are device pixels, and M22 converts them to DIPs. Before the window has a
        // presentation source the factor is 1.
        var h = _screen.Bounds.Height * (dpi?.CompositionTarget.TransformFromDevice.M22 ?? 1);
        ItemH = System.Math.Clamp(h * 0.12, 100, 150) * SizeScale(_itemSize);
        TallH = ItemH * 1.45;
        WideH = ItemH * 0.30;       // 宽截图的框，比绳线高不了多少
        MinW = ItemH * 0.4;
        MaxW = ItemH * 2;
        // This must come after ItemH and TallH are set, because BarH reads them.
        Height = BarH;          // 高度是派生量
        // Thumbnails are decoded at twice TallH. The height is static and shared, so when it moves
        // by more than a pixel the whole cache is cleared and images are decoded again at the new
        // size. TallH 174 gives 348, the initial value.
        if (System.Math.Abs(ThumbH - TallH * 2) > 1) { ThumbH = TallH * 2; Thumbs.Clear(); }
    }
    /// <summary>
    /// Starting values, replaced by UpdateSizes on the first PlaceAt.
    /// </summary>
    private double ItemH = 120, TallH = 174, WideH = 44, MinW = 48, MaxW = 384;
    private static double ThumbH = 348;
    /// <summary>新图挂在哪一端。外壳写设置、提醒菜单。</summary>
    public bool NewOnRight
    {
        get => _newOnRight;
        // Only the end used for new cards changes. Rebuild re-lays the cards, and unremembered
        // positions follow Remembered's fallback.
        set { if (_newOnRight == value) return; _newOnRight = value; Rebuild(); }
    }
    private bool _newOnRight = false;

    /// <summary>
    /// _forced marks a manual reveal that Poll must not auto-retract. _wasPressed lets
    /// CloseOnOutsideClick detect press edges. _ticking records whether OnFrame is subscribed to
    /// rendering.
    /// </summary>
    private bool _shown, _forced, _dragging, _menuOpen, _wasPressed, _ticking;
    private ContextMenu? _openMenu;
    /// <summary>
    /// Path of the card whose action bar is open, so a second click on the same card closes the
    /// bar.
    /// </summary>
    private string? _actionsFor;
    /// <summary>
    /// The card being slid sideways. Place does not ease it, because the pointer moves it directly.
    /// </summary>
    private Hung? _slide;
    private string? _flying;            // 从框选区域飞过来的那张：飞行期间藏着它
    private double _scroll;
    /// <summary>
    /// X of every card when a slide began. SlotFor compares against these values, so neighbours
    /// moving aside do not change which slot is chosen.
    /// </summary>
    private Dictionary<Hung, double>? _startX;
    /// <summary>
    /// The same start positions as an array. While sliding, Layout reuses them as fixed slot
    /// targets when the card count matches.
    /// </summary>
    private double[]? _slotX;

    private readonly Canvas _canvas = new();
    private readonly List<Hung> _hung = new();
    /// <summary>
    /// Drives Poll, which handles reveal, retract and outside-click checks.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = System.TimeSpan.FromMilliseconds(40) };
    private readonly Popup _actions = new() { AllowsTransparency = true, StaysOpen = true, Placement = PlacementMode.Relative };
    private readonly TextBlock _toast = new() { Foreground = WpfBrushes.White, FontSize = 13, Padding = new Thickness(12, 4, 12, 4), IsHitTestVisible = false };
    private readonly Border _toastHost;

    /// <summary>
    /// MaxValue means the timer has not started. Poll stamps the current time on the first
    /// qualifying tick and compares elapsed seconds after that.
    /// </summary>
    private System.DateTime _edgeSince = System.DateTime.MaxValue, _awaySince = System.DateTime.MaxValue;
    /// <summary>
    /// Until this time Poll keeps the strip shown even with the cursor away, so a newly added card
    /// stays visible.
    /// </summary>
    private System.DateTime _flashUntil = System.DateTime.MinValue;
    /// <summary>
    /// MinValue makes the age in BounceNow far beyond BounceTime, so there is no bounce until
    /// Bounce is called.
    /// </summary>
    private System.DateTime _bounceAt = System.DateTime.MinValue;

    /// <summary>记着最近交给过本架的路径，防止重复入架。</summary>
    private readonly Dictionary<string, System.DateTime> _justAdded = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first screen used, until Reveal or Toggle picks the screen under the cursor or capture.
    /// </summary>
    private System.Windows.Forms.Screen _screen = System.Windows.Forms.Screen.PrimaryScreen!;

    public LineWindow()
    {
        Title = "SyreVo Screenshot Rack";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Height = BarH;
        UseLayoutRounding = true;
        // Display formatting snaps glyphs to the pixel grid, alongside UseLayoutRounding above.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);   // 整数字号对齐像素栅格

        _toastHost = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(220, 30, 30, 30)),
            CornerRadius = new CornerRadius(12),
            Child = _toast, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0),
            IsHitTestVisible = false, Opacity = 0,
        };
        // The toast is added after the canvas, so it draws above the rope and cards.
        Content = new Grid { Children = { _canvas, _toastHost } };

        // Each wheel notch shifts by 80. Layout then clamps the offset into range, or resets it to
        // 0 when all cards fit.
        MouseWheel += (_, e) =>
        {
            _scroll += e.Delta > 0 ? 80 : -80;
            Layout(snap: true);
        };
        // The window handle exists only from SourceInitialized on, so the extended styles are
        // applied here. The window then starts parked above its screen.
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            PlaceAt(_screen, visible: false);
        };
        // Polling starts only after the first build, so Poll never sees an empty card list from
        // before loading.
        Loaded += (_, _) => { Rebuild(); _poll.Start(); };
        // Unsubscribing from CompositionTarget.Rendering matters because that static event would
        // otherwise keep calling into a closed window.
        Closed += (_, _) => { _poll.Stop(); StopTicking(); _rope.SetActive(false); };
        _poll.Tick += (_, _) => Poll();
        // Every position depends on W, which reads ActualWidth, so a width change triggers a full
        // rebuild.
        SizeChanged += (_, _) => Rebuild();
    }

    // ---------- 栽种 ----------

    public void Add(string path, System.Drawing.Rectangle? from = null)
    {
        // 若 5 秒内已入架且还在表里，这次就是重复的一次，别挂两张一样的。
        var now = System.DateTime.UtcNow;
        // A repeat Add counts as a duplicate only if the path was added within 5 s and is still in
        // the list. A path that was removed in between can be added again at once.
        if (_justAdded.TryGetValue(path, out var prevT) && (now - prevT).TotalSeconds < 5 && LineStore.Items.Contains(path)) return;
        // Expired entries are collected with ToList first, because the dictionary cannot be
        // changed while it is being enumerated.
        foreach (var k in _justAdded.Where(kv => (now - kv.Value).TotalSeconds > 5).Select(kv => kv.Key).ToList()) _justAdded.Remove(k);
        _justAdded[path] = now;

        LineStore.Forget(path);   // 重新挂上一个重名文件，新截图应该排在前面
        // The new path goes to the end that matches the "new on right" setting.
        if (_newOnRight) LineStore.Items.Add(path);
        else LineStore.Items.Insert(0, path);
        LineStore.HungAt[path] = System.DateTime.Now;
        // Each pass evicts the path with the earliest HungAt. A path without a timestamp counts as
        // MinValue and is evicted first.
        while (LineStore.Items.Count > MaxOnLine)
        {
            LineStore.Forget(LineStore.Items.MinBy(p => LineStore.HungAt.TryGetValue(p, out var t) ? t : System.DateTime.MinValue)!);
        }
        LineStore.Save();
        // The same path may now hold new pixels, so its cached thumbnail is dropped and will be
        // decoded again.
        Thumbs.Remove(path);
        // When new cards go on the right, MinValue is clamped by Layout to the smallest offset,
        // which scrolls to the right end. When they go on the left, 0 shows the left end.
        _scroll = _newOnRight ? double.MinValue : 0;

        // With a capture rectangle, the strip reveals on the screen that holds the capture.
        var screen = from is { } f ? System.Windows.Forms.Screen.FromRectangle(f) : _screen;
        // Only images that come with a source rectangle fly in. Videos and plain adds just bounce.
        bool takeOff = from != null && !LineStore.IsVideo(path);
        // This is set before Rebuild, so Rebuild creates the new card at zero opacity.
        _flying = takeOff ? path : null;
        Rebuild();
        Reveal(screen);
        // The flight takes 0.52 s, so the hold after a flight is longer: 2.2 s instead of 1.6 s.
        _flashUntil = System.DateTime.UtcNow.AddSeconds(takeOff ? 2.2 : 1.6);
        _awaySince = System.DateTime.MaxValue;

        // If the new path is not among the built cards, _flying is cleared so nothing stays
        // hidden, and the rope just bounces.
        if (takeOff && _hung.FirstOrDefault(h => h.Path == path) is { } target)
        {
            FlyIn(target, from!.Value);
        }
        else
        {
            _flying = null;
            Bounce();
        }
    }

    /// <summary>
    /// 标记保存：新文件住到原文件的位置上。
    /// </summary>
    private void Replace(string old, string now)
    {
        // Both thumbnails are dropped: the old path's image is stale, and the new path may reuse a
        // cached name.
        Thumbs.Remove(old);
        Thumbs.Remove(now);
        var i = LineStore.Items.IndexOf(old);
        // Paths are compared without case, the same way the thumbnail cache and _justAdded compare
        // them.
        if (!string.Equals(old, now, System.StringComparison.OrdinalIgnoreCase))
        {
            // Stamping the new path here makes an Add of the same file within 5 s a no-op, as long
            // as the path is still listed.
            _justAdded[now] = System.DateTime.UtcNow;
            // Any existing entry for the new path is removed first so it is never listed twice.
            // The index is then looked up again because that removal can shift it.
            LineStore.Items.Remove(now);
            i = LineStore.Items.IndexOf(old);
            if (i >= 0) LineStore.Items[i] = now; else LineStore.Items.Insert(0, now);
            // The card keeps the original hang time, so the recent-only filter and eviction still
            // treat it by when the old file was hung.
            LineStore.HungAt[now] = LineStore.HungAt.TryGetValue(old, out var t) ? t : System.DateTime.Now;
            LineStore.HungAt.Remove(old);
            // The remembered horizontal position moves to the new path, so the card stays where
            // the user placed it.
            if (LineStore.Pos.Remove(old, out var x)) LineStore.Pos[now] = x;
        }
        else if (i < 0) { LineStore.Items.Insert(0, now); LineStore.HungAt[now] = System.DateTime.Now; }
        LineStore.Save();
        Rebuild();
    }

    /// <summary>文件移到回收站。</summary>
    private static void Trash(string path)
    {
        try
        {
            // Uses the VisualBasic FileSystem helper to send the file to the Recycle Bin, with
            // only error dialogs shown. Failures are logged and not rethrown.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
        catch (System.Exception ex) { Logger.Log("[晾图架] 删除失败 " + Path.GetFileName(path) + ": " + ex.Message); }
    }

    /// <summary>挂下来。trash 为真时文件同时移到回收站，否则文件留在原处。</summary>
    private void Remove(string path, bool trash)
    {
        // The store entry is forgotten and saved before the optional trash, so a failed delete
        // still takes the card off the rope.
        LineStore.Forget(path);
        LineStore.Save();
        Thumbs.Remove(path);
        if (trash) Trash(path);
        Rebuild();
    }

    // ---------- 版式 ----------

    private double W => ActualWidth > 0 ? ActualWidth : _screen.Bounds.Width;
    /// <summary>
    /// The sag is 1.5 % of the width, clamped to 12..30, then scaled by the rope. For example, W
    /// 1920 gives 28.8, W 2560 hits the cap of 30, and W 600 is raised to 12.
    /// </summary>
    private double Sag => System.Math.Min(MaxSag, System.Math.Max(12, W * 0.015)) * _rope.SagScale;

    /// <summary>
    /// A parabola through both ends at RopeY, reaching RopeY + sag at the middle. With t = x/W
    /// clamped to 0..1, t = 0.25 gives 4·0.25·0.75 = 0.75 of the sag.
    /// </summary>
    private double RopeAt(double x, double sag) =>
        RopeY + 4 * sag * System.Math.Clamp(x / W, 0, 1) * (1 - System.Math.Clamp(x / W, 0, 1));

    /// <summary>
    /// The slope is the derivative of RopeAt, 4·sag·(1−2t)/W, converted to degrees. It is positive
    /// on the left half, where y grows downward, zero at the centre and negative on the right.
    /// </summary>
    private double SlopeAt(double x, double sag) =>
        System.Math.Atan(4 * sag * (1 - 2 * System.Math.Clamp(x / W, 0, 1)) / W) * 180 / System.Math.PI;

    /// <summary>挂上后绳子额外下垂多少，随时间衰减。</summary>
    private double BounceNow()
    {
        // A negative age (clock moved back) or an age past BounceTime returns 0.
        var age = (System.DateTime.UtcNow - _bounceAt).TotalSeconds;
        if (age < 0 || age > BounceTime) return 0;
        // The sine starts at 0. Its peak is near a quarter period (0.155 s), at about 9·e^(−0.37)
        // ≈ 6.2 before BounceScale, and it then rings down.
        return BounceAmp * _rope.BounceScale * System.Math.Exp(-age / BounceDecay) * System.Math.Sin(2 * System.Math.PI * age / BouncePeriod);
    }

    /// <summary>
    /// Restarting the clock and ticking is enough: Place reads BounceNow every frame until the
    /// window passes.
    /// </summary>
    private void Bounce()
    {
        _bounceAt = System.DateTime.UtcNow;
        _rope.OnHang();
        StartTicking();
    }

    /// <summary>
    /// All cards are discarded and made again. The action bar and slide state refer to the old
    /// elements, so they are cleared first.
    /// </summary>
    private void Rebuild()
    {
        CloseActions();
        _slide = null;
        _startX = null;
        _slotX = null;
        _canvas.Children.Clear();
        _hung.Clear();
        // The rope layer is added first, so every card draws on top of it.
        _canvas.Children.Add(_rope.Layer);
        var list = LineStore.Visible(_recentOnly);
        // The hint appears only when the filter hides everything but the store is not empty. An
        // empty store shows just the rope.
        if (list.Count == 0 && LineStore.Items.Count > 0) AddHiddenHint(W);
        for (int i = 0; i < list.Count; i++)
        {
            var (w, h) = SizeOf(list[i]);
            // El is filled in after construction because MakeItem needs the card's transforms. All
            // three transforms pivot at the top-centre grip point.
            var hung = new Hung { Path = list[i], El = null!, W = w, H = h,
                Swing = new RotateTransform(0, w / 2, Grip),
                Tilt = new RotateTransform(0, w / 2, Grip),
                Lift = new ScaleTransform(1, 1, w / 2, Grip) };
            hung.El = MakeItem(hung, i);
            // 飞行期间这张先藏着，落地那一刻才显示
            if (list[i] == _flying) hung.El.Opacity = 0;
            _hung.Add(hung);
            _canvas.Children.Add(hung.El);
        }
        // Snapping puts every card at its target at once, with no easing after a rebuild.
        Layout(snap: true);
    }

    /// <summary>全部摆下装得下吗。装不下才用滚动。</summary>
    private bool Fits => _hung.Sum(h => h.W) + System.Math.Max(0, _hung.Count - 1) * ItemGap + 48 <= W;

    /// <summary>
    /// 排布：装得下就按记住的位置摊开，装不下就按滚动量顺着排。
    /// </summary>
    private void Layout(bool snap, Hung? reserve = null, int reserveAt = -1, bool settle = false)
    {
        // The reserved card (the one being slid) is pulled out and put back at reserveAt, clamped
        // to the list, so the others close up around its slot.
        var order = _hung.Where(h => h != reserve).ToList();
        if (reserve != null) order.Insert(System.Math.Clamp(reserveAt, 0, order.Count), reserve);

        // When everything fits, remembered positions are used and the scroll offset has no
        // meaning, so it is reset.
        if (Fits)
        {
            _scroll = 0;
            // Fixed start positions act as slots only while sliding and only if no card was added
            // or removed since the slide began.
            var slots = reserve != null && _slotX?.Length == order.Count ? _slotX : null;
            // When settling, the dropped card asks to stay where it was released. Other cards take
            // the slot position for their index, or their remembered one.
            var free = Spread(order, (i, h) => h == reserve && settle ? h.CurX : slots?[i] ?? Remembered(h));
            // While the slide is in progress the dragged card stays under the pointer. Only the
            // others get spread positions.
            for (int i = 0; i < order.Count; i++) order[i].X = (order[i] == reserve && !settle) ? reserve!.CurX : free[i];
        }
        else
        {
            // The total counts one gap per card plus a leading Pad. The smallest offset lets the
            // row end at W − Pad. For example, total 2500 with W 1920 allows offsets from −604 to
            // 0.
            double total = order.Count * ItemGap + Pad + order.Sum(h => h.W);
            double min = System.Math.Min(0, W - total - Pad);
            _scroll = System.Math.Max(min, System.Math.Min(0, _scroll));
            double x = Pad + _scroll;
            foreach (var h in order) { h.X = x; x += h.W + ItemGap; }
        }

        // Snapping sets drawn positions equal to targets. Otherwise Place eases toward them frame
        // by frame.
        if (snap) foreach (var h in order) h.CurX = h.X;

        if (snap) Place();
        else StartTicking();
    }

    /// <summary>
    /// 按想要的位置摊开，左右各留边，相邻之间至少隔一个间距。
    /// </summary>
    private double[] Spread(List<Hung> order, System.Func<int, Hung, double>? want = null)
    {
        // Runs two passes. The forward pass clamps each card inside the margins and pushes it
        // right of its left neighbour plus the gap. The backward pass pulls cards left so the last
        // one ends by W − Pad. For example, W 1000 with two 200-wide cards both wanting 900 ends
        // at 554 and 776.
        int n = order.Count;
        var x = new double[n];
        for (int i = 0; i < n; i++)
        {
            var h = order[i];
            x[i] = System.Math.Clamp(want != null ? want(i, h) : Remembered(h), Pad, W - Pad - h.W);
            if (i > 0) x[i] = System.Math.Max(x[i], x[i - 1] + order[i - 1].W + ItemGap);
        }
        for (int i = n - 1; i >= 0; i--)
            x[i] = System.Math.Min(x[i], i == n - 1 ? W - Pad - order[i].W : x[i + 1] - ItemGap - order[i].W);
        return x;
    }

    /// <summary>
    /// Stored positions are fractions of the width for the card's centre. For example, 0.5 with W
    /// 1920 and a 200-wide card gives 860. A card with no entry asks for ±MaxValue, which Spread
    /// clamps to the end where new cards go.
    /// </summary>
    private double Remembered(Hung h) =>
        LineStore.Pos.TryGetValue(h.Path, out var f)
            ? f * W - h.W / 2
            : (_newOnRight ? double.MaxValue : double.MinValue);

    /// <summary>
    /// Saving centre fractions keeps positions meaningful after the width or item size changes.
    /// </summary>
    private void RememberPositions()
    {
        if (!Fits) return;   // 滚动的不算挪过
        foreach (var h in _hung) LineStore.Pos[h.Path] = (h.X + h.W / 2) / W;
    }

    // ---------- 逐帧推进 ----------

    private void StartTicking()
    {
        // This guard keeps OnFrame from being subscribed twice, which would ease cards twice per
        // frame.
        if (_ticking) return;
        _ticking = true;
        CompositionTarget.Rendering += OnFrame;
    }

    private void StopTicking()
    {
        if (!_ticking) return;
        _ticking = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, System.EventArgs e)
    {
        // Frames stop once nothing is easing, bouncing or sliding.
        if (!Place()) StopTicking();
    }

    /// <summary>把绳子和所有截图摆到当前 CurX 上。返回是否还有东西在动。</summary>
    private bool Place()
    {
        // The frame counts as moving during the bounce window or a slide, even when no card needs
        // easing.
        var bounce = BounceNow();
        bool moving = System.DateTime.UtcNow - _bounceAt <= System.TimeSpan.FromSeconds(BounceTime) || _slide != null;
        var sag = Sag + bounce;

        _rope.Update(W, RopeY, sag);   // 先推形状，下面的挂钩才能按它定位

        foreach (var h in _hung)
        {
            if (h != _slide)
            {
                // Each frame covers 28 % of the remaining distance, and within 0.4 the card snaps
                // to its target. For example, a 100 gap shrinks to 72, then to about 52.
                var d = h.X - h.CurX;
                if (System.Math.Abs(d) > 0.4) { h.CurX += d * 0.28; moving = true; }
                else h.CurX = h.X;
            }

            var cx = h.CurX + h.W / 2;
            // The card's top is set so its grip point sits on the rope at the card's centre.
            h.Top = RopeAt(cx, sag) - Grip;
            // Only ropes with Tilt turn cards, by 70 % of the rope's slope at that point.
            if (_rope.Tilt) h.Tilt.Angle = SlopeAt(cx, sag) * 0.7;
            Canvas.SetLeft(h.El, h.CurX);
            Canvas.SetTop(h.El, h.Top);
        }
        return moving;
    }

    /// <summary>筛选后一张都不剩时给个提示，点一下显示全部。</summary>
    private void AddHiddenHint(double w)
    {
        var pill = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 36, 36, 38)),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 6, 14, 6), Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = Localization.Loc.F("最近 24 小时没有截图 · 显示全部 {0} 张", LineStore.Items.Count),
                Foreground = WpfBrushes.White, FontSize = 13,
            },
        };
        // This only asks the shell. The filter changes when the shell sets RecentOnly back.
        pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; RecentOnlyChanged?.Invoke(false); };
        // The hint is measured by hand so its DesiredSize can centre it before any layout pass.
        pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(pill, (w - pill.DesiredSize.Width) / 2);
        Canvas.SetTop(pill, RopeY + Sag + 16);
        _canvas.Children.Add(pill);
    }

    // ---------- 截图本身 ----------

    private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource?> Thumbs = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the cached image, or decodes one no taller than ThumbH.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource? Thumb(string path)
    {
        if (Thumbs.TryGetValue(path, out var cached)) return cached;
        try
        {
            var opaque = LineClipboardWatcher.OpaqueFile(path);
            // A bitmap from OpaqueFile is used only for paths that LineStore.IsOurs rejects. It is
            // scaled down, never up. For example, 2000 pixels high with ThumbH 348 gives a scale
            // of 0.174.
            if (opaque != null && !LineStore.IsOurs(path))
            {
                var scale = System.Math.Min(1, ThumbH / System.Math.Max(1, opaque.PixelHeight));
                var t = new System.Windows.Media.Imaging.TransformedBitmap(opaque, new ScaleTransform(scale, scale));
                t.Freeze(); return Thumbs[path] = t;
            }
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards. Freezing makes the bitmap immutable and shareable.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
            // With only the height given, the decoder keeps the aspect ratio for the width.
            bi.DecodePixelHeight = (int)ThumbH;
            bi.UriSource = new System.Uri(path);
            bi.EndInit();
            bi.Freeze();
            return Thumbs[path] = bi;
        }
        catch { return Thumbs[path] = null; }
    }

    /// <summary>
    /// 大小按图片自己的长宽比定。
    /// </summary>
    private (double w, double h) SizeOf(string path)
    {
        // Keeps the card area near ideal² whatever the aspect ratio: w = ideal·√r and h =
        // ideal/√r. With ItemH 120, ideal is 134.4, so a 16:9 card is 179.2 × 100.8.
        double ideal = ItemH * 1.12;
        double ratio;
        if (LineStore.IsVideo(path)) ratio = 16.0 / 9;
        else
        {
            var b = Thumb(path);
            // An unreadable or empty image gets a square card.
            if (b == null || b.PixelHeight == 0 || b.PixelWidth == 0) return (ideal, ideal);
            ratio = (double)b.PixelWidth / b.PixelHeight;
        }

        double w = ideal * System.Math.Sqrt(ratio), h = ideal / System.Math.Sqrt(ratio);
        // Very tall images are capped at TallH and narrowed to match. For example, ratio 0.25
        // would be 268.8 high, so it becomes 174 × 43.5, which the final clamp widens to MinW.
        if (h > TallH) { h = TallH; w = h * ratio; }   // 控高：极窄不撑高绳子
        // Very wide images are capped at MaxW. The final clamps can then move the card off the
        // image's ratio, and the picture then letterboxes inside the card.
        if (w > MaxW) { w = MaxW; h = w / ratio; }
        return (System.Math.Clamp(w, MinW, MaxW), System.Math.Clamp(h, WideH, TallH));
    }

    private FrameworkElement MakeItem(Hung hung, int index)
    {
        var path = hung.Path;
        double w = hung.W, h = hung.H;
        // The frame's height adds the clip area above the card and 4 of bottom margin. A
        // transparent background makes the whole rectangle hit-testable.
        var frame = new Grid { Width = w, Height = FrameTop + h + 4, Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.Hand };
        Border pic;
        var inner = new Border();
        Rect face;
        // Ropes with a Mount draw a silk mat whose padding comes from the mount. Other ropes use a
        // dark rounded card.
        if (_rope.Mount is { } m)
        {
            pic = new Border
            {
                Margin = new Thickness(0, FrameTop, 0, 4), CornerRadius = new CornerRadius(0.6 * K),
                Background = LineRope.SilkBrush,
                Padding = new Thickness(m.Left * K, m.Top * K, m.Right * K, m.Bottom * K),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10 * K, ShadowDepth = 2.6 * K, Opacity = 0.38 },
            };
            inner.BorderBrush = LineRope.SilkLine; inner.BorderThickness = new Thickness(0.5);
            // The image face is the card size minus the scaled mount padding.
            face = new Rect(0, 0, w - (m.Left + m.Right) * K, h - (m.Top + m.Bottom) * K);
            inner.Clip = new RectangleGeometry(face);
        }
        else
        {
            pic = new Border
            {
                Margin = new Thickness(0, FrameTop, 0, 4), CornerRadius = new CornerRadius(8 * K),
                Background = new SolidColorBrush(Color.FromRgb(40, 40, 44)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), BorderThickness = new Thickness(1.5),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12 * K, ShadowDepth = 3 * K, Opacity = 0.45 },
            };
            // The face is shrunk by 3 for the 1.5 border on each side.
            face = new Rect(0, 0, w - 3, h - 3);
            inner.Clip = new RectangleGeometry(face, 6.5 * K, 6.5 * K);
        }

        if (LineStore.IsVideo(path))
        {
            inner.Child = new TextBlock
            {
                Text = "▶", FontSize = 34, Foreground = WpfBrushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        }
        else
        {
            var src = Thumb(path);
            // The image fills and crops only when its ratio is within 4 % of the face, so little
            // is cut off. For example, 1.78 on a 1.75 face fills, while anything further off
            // letterboxes.
            bool fills = src is { PixelHeight: > 0 } && System.Math.Abs((double)src.PixelWidth / src.PixelHeight / (face.Width / face.Height) - 1) < 0.04;
            inner.Child = new Image { Source = src, Stretch = fills ? Stretch.UniformToFill : Stretch.Uniform };
        }

        pic.Child = inner;
        frame.Children.Add(pic);
        // The rope's clip element is added after the picture, so it draws over the card's top
        // edge.
        frame.Children.Add(_rope.MakeClip(K, w, h, path));

        var close = new Border   // ✕，平时藏起
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            Margin = new Thickness(0, FrameTop + 4, 4, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
            Visibility = Visibility.Collapsed, Cursor = Cursors.Arrow,
            ToolTip = Localization.Loc.T("取下（文件留在截图文件夹里）"),
            Child = new TextBlock { Text = "✕", Foreground = WpfBrushes.White, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; Remove(path, trash: false); };
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; };   // 别被当成拖动
        // Cards narrower than 64 get no close button.
        if (w >= 64) frame.Children.Add(close);

        frame.MouseEnter += (_, _) => close.Visibility = Visibility.Visible;
        frame.MouseLeave += (_, _) => close.Visibility = Visibility.Collapsed;
        // The transforms apply in this order: swing, then slope tilt, then the lift while
        // dragging.
        frame.RenderTransform = new TransformGroup { Children = { hung.Swing, hung.Tilt, hung.Lift } };

        // 只是个晃动感
        double max = 2 * _rope.SwingScale * (index % 2 == 0 ? 1 : -1);
        // Each later card swings 0.13 s longer, so the row does not move in step.
        var a = new DoubleAnimationUsingKeyFrames
        {
            Duration = System.TimeSpan.FromSeconds(3.4 + index * 0.13)
        };
        // Six evenly spaced keyframes ring down to 0. The animation has no repeat, so it settles
        // once.
        double[] steps = { 1.0, -0.62, 0.38, -0.2, 0.08, 0.0 };
        for (int r = 0; r < steps.Length; r++)
            a.KeyFrames.Add(new EasingDoubleKeyFrame(max * steps[r], KeyTime.FromPercent((r + 1.0) / steps.Length), new SineEase { EasingMode = EasingMode.EaseInOut }));
        hung.Swing.BeginAnimation(RotateTransform.AngleProperty, a);

        frame.ContextMenu = BuildMenu(path);
        // Tracking the open menu lets Poll treat it as busy and lets an outside click close it.
        frame.ContextMenu.Opened += (s, _) => { _menuOpen = true; _openMenu = (ContextMenu)s!; };
        frame.ContextMenu.Closed += (_, _) => { _menuOpen = false; _openMenu = null; };
        Wire(frame, path);
        return frame;
    }

    private ContextMenu BuildMenu(string path)
    {
        var menu = new ContextMenu();
        void Item(string header, System.Action click, bool enabled = true)
        {
            var it = new MenuItem { Header = header, IsEnabled = enabled };
            it.Click += (_, _) => click();
            menu.Items.Add(it);
        }
        var video = LineStore.IsVideo(path);
        Item(Localization.Loc.T("问 AI"), () => ActionRequested?.Invoke(LineAction.AskAi, path), enabled: !video);
        Item(Localization.Loc.T("识别文字"), () => ActionRequested?.Invoke(LineAction.Ocr, path), enabled: !video);
        Item(Localization.Loc.T("新建为 PDF…"), () => ActionRequested?.Invoke(LineAction.NewPdf, path), enabled: !video);
        // Enabled only when the whole store, not only the visible cards, holds more than one
        // non-video file.
        Item(Localization.Loc.T("全部截图合成 PDF…"), () => ActionRequested?.Invoke(LineAction.AllToPdf, path), enabled: LineStore.Items.Count(p => !LineStore.IsVideo(p)) > 1);
        menu.Items.Add(ImagePdfSizeMenu());
        menu.Items.Add(new Separator());
        Item(Localization.Loc.T("复制"), () => CopyToClipboard(path));
        Item(Localization.Loc.T("打开"), () => Open(path));
        Item(Localization.Loc.T("标记"), () => Markup(path), enabled: !video);
        Item(Localization.Loc.T("打开文件位置"), () => ShellReveal.Select(new[] { path }));
        menu.Items.Add(new Separator());
        Item(Localization.Loc.T("取下"), () => Remove(path, trash: false));
        Item(Localization.Loc.T("删除（移到回收站）"), () => Remove(path, trash: true));
        menu.Items.Add(new Separator());
        // WPF toggles IsChecked before Click runs, so the event carries the new state. The window
        // itself waits for the shell to set the property.
        var recent = new MenuItem { Header = Localization.Loc.T("只显示最近 24 小时"), IsCheckable = true, IsChecked = _recentOnly };
        recent.Click += (_, _) => RecentOnlyChanged?.Invoke(recent.IsChecked); menu.Items.Add(recent);
        var right = new MenuItem { Header = Localization.Loc.T("新图挂在右边"), IsCheckable = true, IsChecked = _newOnRight };
        right.Click += (_, _) => NewOnRightChanged?.Invoke(right.IsChecked); menu.Items.Add(right);
        menu.Items.Add(RopeStyleMenu());
        var size = new MenuItem { Header = Localization.Loc.T("图片大小") };
        foreach (var s in Sizes)
        {
            var it = new MenuItem { Header = SizeName(s), IsCheckable = true, IsChecked = s == _itemSize };
            // The foreach variable is new on each iteration, so each item raises its own size
            // name.
            it.Click += (_, _) => ItemSizeChanged?.Invoke(s);
            size.Items.Add(it);
        }
        menu.Items.Add(size);
        return menu;
    }

    /// <summary>
    /// 绳子的样子。
    /// </summary>
    private MenuItem RopeStyleMenu() =>
        LineRope.StyleMenu(_rope.Id, id => RopeStyleChanged?.Invoke(id));

    private static MenuItem ImagePdfSizeMenu()
    {
        var size = new MenuItem { Header = Localization.Loc.T("图片转 PDF 页面大小") };
        foreach (var mode in ImagePdfSize.Modes)
        {
            var it = new MenuItem { Header = ImagePdfSize.Name(mode), ToolTip = ImagePdfSize.Tip(mode), IsCheckable = true, IsChecked = ImagePdfSize.Mode == mode };
            // Sets the shared mode directly. No event is raised, and the other items' check marks
            // update only when a menu is built again.
            it.Click += (_, _) => ImagePdfSize.Mode = mode;
            size.Items.Add(it);
        }
        return size;
    }

    /// <summary>
    /// Each card keeps its own press state in these closures. Press and hold opens markup, a small
    /// move picks a slide or a file drag, and release without moving toggles the action bar.
    /// </summary>
    private void Wire(FrameworkElement el, string path)
    {
        var down = new Point();
        double grab = 0;    // 拖起那一下手指抓在小图上的什么位置，滑动时保持
        bool pressed = false, sliding = false, held = false;
        var hold = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(HoldDelay) };   // 按住这么久直接进入标记

        // The card is looked up by element each time, and the result is null once a rebuild has
        // replaced it.
        Hung? Mine() => _hung.FirstOrDefault(h => h.El == el);

        hold.Tick += (_, _) =>
        {
            hold.Stop();
            // Firing after release or after a slide has begun does nothing. Setting held stops the
            // later button-up from toggling the action bar.
            if (!pressed || sliding) return;
            held = true;
            el.ReleaseMouseCapture();
            Markup(path);
        };

        el.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click cancels the press and opens the file with its default app.
            if (e.ClickCount == 2) { pressed = false; hold.Stop(); CloseActions(); Open(path); return; }
            pressed = true; held = sliding = false;
            down = e.GetPosition(this);
            // Keeps the offset from the card's left edge to the pointer, so the card does not jump
            // when the slide starts.
            grab = down.X - (Mine()?.CurX ?? 0);
            // Capture keeps move and up events coming to this card even when the pointer leaves
            // it.
            el.CaptureMouse();
            hold.Start();
        };
        el.MouseMove += (_, e) =>
        {
            if (!pressed || held || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(this);
            var d = p - down;
            if (Mine() is not { } hung) return;

            if (!sliding)
            {
                // Nothing happens until the pointer has moved 8 pixels (|dx| + |dy|), which leaves
                // room for plain clicks.
                if (System.Math.Abs(d.X) + System.Math.Abs(d.Y) < 8) return;
                hold.Stop(); CloseActions();
                // A mostly downward motion starts a file drag. A sideways or upward motion starts
                // a slide.
                if (d.Y > System.Math.Abs(d.X))
                {   // 向下拖：文件拖放
                    pressed = false;
                    el.ReleaseMouseCapture();
                    Drag(el, path);
                    return;
                }
                sliding = true;
                StartSlide(hung);
            }

            // While sliding, going 36 pixels below the card cancels the slide without committing
            // and switches to a file drag.
            if (p.Y > hung.Top + FrameTop + hung.H + 36)
            {   // 滑动中拖出下方就改成文件拖放
                sliding = false; pressed = false;
                EndSlide(hung, commit: false);
                el.ReleaseMouseCapture();
                Drag(el, path);
                return;
            }

            // The card may go at most half its width past either window edge.
            hung.CurX = System.Math.Clamp(p.X - grab, -hung.W / 2, W - hung.W / 2);
            Layout(snap: false, hung, SlotFor(hung));
        };
        el.MouseLeftButtonUp += (_, _) =>
        {
            hold.Stop();
            bool wasSliding = sliding;
            sliding = false;
            el.ReleaseMouseCapture();
            if (wasSliding)
            {
                if (Mine() is { } hung) EndSlide(hung, commit: true);
            }
            else if (pressed && !held) ToggleActions(el, path);
            pressed = false;
        };
        // If capture is taken away mid-slide, the slide is committed as if the button had been
        // released.
        el.LostMouseCapture += (_, _) =>
        {
            if (!sliding) return;
            sliding = false; pressed = false;
            if (Mine() is { } hung) EndSlide(hung, commit: true);
        };
    }

    /// <summary>拖着的这张现在落在第几格。</summary>
    private int SlotFor(Hung h)
    {
        // The slot is the number of other cards whose starting centre lies left of the dragged
        // card's centre. For example, starting centres 100, 300 and 500 with the dragged centre at
        // 350 give slot 2.
        double cx = h.CurX + h.W / 2;
        return _hung.Count(o => o != h && ((_startX?.TryGetValue(o, out var x) == true ? x : o.X) + o.W / 2) < cx);
    }

    /// <summary>拖起来：其余截图现在站着的位置记下来。</summary>
    private void StartSlide(Hung h)
    {
        // The snapshot must come before _slide is set, so SlotFor and Layout see the positions
        // from before the drag.
        _startX = _hung.ToDictionary(o => o, o => o.X);
        _slotX = _hung.Select(o => o.X).ToArray();
        _slide = h;
        WpfPanel.SetZIndex(h.El, 10);
        h.Lift.ScaleX = h.Lift.ScaleY = 1.04;
        StartTicking();
    }

    /// <summary>放下：commit 时挪到新格并记住顺序和位置。</summary>
    private void EndSlide(Hung h, bool commit)
    {
        if (_slide != h) return;
        // The slot is computed while the start snapshot still exists, so it matches what the user
        // saw.
        int slot = SlotFor(h);
        _slide = null;
        WpfPanel.SetZIndex(h.El, 0);
        h.Lift.ScaleX = h.Lift.ScaleY = 1;
        // Removing the animation and zeroing the angle ends the card's swing.
        h.Swing.BeginAnimation(RotateTransform.AngleProperty, null);
        h.Swing.Angle = 0;
        if (commit)
        {
            // The card list is reordered to match the drop slot. The store is updated only when
            // the slot changed, and it is saved either way.
            int was = _hung.IndexOf(h);
            _hung.Remove(h);
            _hung.Insert(slot, h);
            if (slot != was) Reorder(h, slot);
            // Settling places the dropped card where it was released and spreads the others, and
            // RememberPositions then saves all centre fractions.
            Layout(snap: false, h, slot, settle: true);
            RememberPositions();
            LineStore.Save();
        }
        _startX = null;
        _slotX = null;
        // A final non-snapping layout without a reserved card lets everything ease into its normal
        // position.
        Layout(snap: false);
    }

    /// <summary>在存储的总表里把这张挪到可见邻居之间。</summary>
    private void Reorder(Hung h, int slot)
    {
        // The full list can hold cards that the filter hides. The moved path is placed just before
        // its new right-hand visible neighbour, or just after its left one, so hidden entries keep
        // their order.
        var items = LineStore.Items;
        items.Remove(h.Path);
        int at;
        if (slot + 1 < _hung.Count) at = items.IndexOf(_hung[slot + 1].Path);
        else at = slot > 0 ? items.IndexOf(_hung[slot - 1].Path) + 1 : 0;
        items.Insert(System.Math.Clamp(at, 0, items.Count), h.Path);
        LineStore.Save();
    }

    // ---------- 飞行 ----------

    /// <summary>
    /// 截图从框选区域飞到绳上自己的格子。
    /// </summary>
    private void FlyIn(Hung target, System.Drawing.Rectangle from)
    {
        System.Windows.Media.Imaging.BitmapSource? src;
        try
        {
            var fi = new System.Windows.Media.Imaging.BitmapImage();
            fi.BeginInit();
            fi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            fi.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
            fi.UriSource = new System.Uri(target.Path);
            // Captures wider than 1600 pixels are decoded at most 1600 wide, keeping the aspect
            // ratio.
            if (from.Width > 1600) fi.DecodePixelWidth = 1600;   // 大截图别按原尺寸解码
            fi.EndInit();
            fi.Freeze();
            src = fi;
        }
        catch { src = null; }
        // If the image cannot be decoded, the card is shown and bounced at once.
        if (src == null) { Land(target); return; }

        var dpi = PresentationSource.FromVisual(this);
        // Uses this window's DPI to turn the capture rectangle and the screen's bounds into DIPs.
        double scale = dpi?.CompositionTarget.TransformFromDevice.M11 ?? 1;
        double scaleY = dpi?.CompositionTarget.TransformFromDevice.M22 ?? 1;
        var sr = _screen.Bounds;

        var canvas = new Canvas();
        // A separate click-through window covers the whole screen, so the tile can fly over
        // anything on its way to the rope.
        var fly = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = WpfBrushes.Transparent, Topmost = true,
            ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
            Left = sr.X * scale, Top = sr.Y * scaleY,
            Width = sr.Width * scale, Height = sr.Height * scaleY,
            Content = canvas, Title = "SyreVo Screenshot Rack Fly",
        };
        fly.SourceInitialized += (_, _) =>
        {
            var fh = new WindowInteropHelper(fly).Handle;
            SetWindowLong(fh, GWL_EXSTYLE, GetWindowLong(fh, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT);
        };

        var tile = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromRgb(40, 40, 44)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), BorderThickness = new Thickness(1.5),
            Child = new Image { Source = src, Stretch = Stretch.Uniform },
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.5 },
        };
        canvas.Children.Add(tile);

        // The start rectangle is the capture, relative to the screen's origin, in DIPs.
        Rect start = new((from.X - sr.X) * scale, (from.Y - sr.Y) * scaleY, from.Width * scale, from.Height * scaleY);
        // The tile lands where Place would draw the card's face: rope height at the card's centre,
        // minus the grip, plus the clip area. It uses the resting sag with no bounce.
        double landTop = RopeAt(target.X + target.W / 2, Sag) - Grip + FrameTop;
        Rect dest = new(target.X, landTop, target.W, target.H);
        Canvas.SetLeft(tile, start.X); Canvas.SetTop(tile, start.Y);
        tile.Width = start.Width; tile.Height = start.Height;

        fly.Show();
        var dur = System.TimeSpan.FromMilliseconds(520);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        // Only the height animation reports completion. All four animations share a duration, so
        // that one event marks the landing.
        var ah = new DoubleAnimation(start.Height, dest.Height, dur) { EasingFunction = ease };
        bool landed = false;
        // 保险：动画的 Completed 没来也要落地
        var guard = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(BounceTime) };
        // Both the animation and the guard call this. The flag makes sure only the first call
        // closes the overlay and shows the card.
        void LandOnce()
        {
            if (landed) return;
            landed = true;
            guard.Stop();
            fly.Close();
            Land(target);
        }
        ah.Completed += (_, _) => LandOnce();
        tile.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(start.X, dest.X, dur) { EasingFunction = ease });
        tile.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(start.Y, dest.Y, dur) { EasingFunction = ease });
        tile.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(start.Width, dest.Width, dur) { EasingFunction = ease });
        tile.BeginAnimation(FrameworkElement.HeightProperty, ah);

        guard.Tick += (_, _) => LandOnce();
        guard.Start();
    }

    /// <summary>飞到位：显示绳上那张，弹一下。</summary>
    private void Land(Hung target)
    {
        // Clearing _flying here keeps a later Rebuild from hiding the card again.
        if (_flying == target.Path) _flying = null;
        var h = _hung.FirstOrDefault(h => h.Path == target.Path);
        // The card is looked up again by path, because a rebuild during the flight may have
        // replaced the element.
        if (h != null) h.El.Opacity = 1;
        Bounce();
    }

    // ---------- 按钮栏 ----------

    private void ToggleActions(FrameworkElement el, string path)
    {
        // Clicking the same card again closes its bar.
        if (_actions.IsOpen && _actionsFor == path) { CloseActions(); return; }
        var hung = _hung.FirstOrDefault(h => h.El == el);
        if (hung == null) return;

        bool video = LineStore.IsVideo(path);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
        void Action(string text, System.Action click, bool separatorBefore = false)
        {
            if (separatorBefore)
                bar.Children.Add(new Border { Width = 1, Background = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), Margin = new Thickness(6, 8, 6, 8) });

            var label = new TextBlock { Text = text, Foreground = System.Windows.Media.Brushes.White, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            var btn = new Border { Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(6), Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.Hand, Child = label };
            var hover = new SolidColorBrush(Color.FromRgb(64, 64, 68));
            btn.MouseEnter += (_, _) => btn.Background = hover;
            btn.MouseLeave += (_, _) => btn.Background = System.Windows.Media.Brushes.Transparent;
            // The bar is closed before the action runs, so an action that opens a window does not
            // leave it behind.
            btn.MouseLeftButtonUp += (_, e) => { e.Handled = true; CloseActions(); click(); };
            bar.Children.Add(btn);
        }

        if (!video)
        {
            Action(Localization.Loc.T("问 AI"), () => ActionRequested?.Invoke(LineAction.AskAi, path));
            Action(Localization.Loc.T("识别文字"), () => ActionRequested?.Invoke(LineAction.Ocr, path));
            Action(Localization.Loc.T("标记"), () => Markup(path));
        }
        Action(Localization.Loc.T("复制"), () => CopyToClipboard(path));
        if (!video) Action(Localization.Loc.T("钉在屏幕上"), () => ActionRequested?.Invoke(LineAction.Pin, path));
        else Action(Localization.Loc.T("打开"), () => Open(path));   // 视频标记不了，打开更有意义
        Action(Localization.Loc.T("打开文件位置"), () => ShellReveal.Select(new[] { path }));
        Action(Localization.Loc.T("取下"), () => Remove(path, trash: false), separatorBefore: true);
        var host = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(245, 36, 36, 38)),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(8),
            Child = bar,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.4 },
        };
        // The bar is measured first so its width can centre it under the card.
        host.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _actions.Child = host;
        _actions.PlacementTarget = _canvas;
        double w = host.DesiredSize.Width;
        // The bar is centred on the card and clamped so it stays within the window width.
        _actions.HorizontalOffset = System.Math.Clamp(hung.CurX + hung.W / 2 - w / 2, 0, System.Math.Max(0, W - w));
        // Places the bar just below the card, past the rope's space below the card.
        _actions.VerticalOffset = hung.Top + FrameTop + hung.H + _rope.Below * K;
        _actionsFor = path;
        _actions.IsOpen = true;
    }

    private void CloseActions()
    {
        _actions.IsOpen = false;
        _actionsFor = null;
    }

    /// <summary>
    /// 把文件拖出去。对方按移动接收时，这张从绳子上取下。
    /// </summary>
    private void Drag(FrameworkElement el, string path)
    {
        // DoDragDrop blocks until the drop ends. Meanwhile _dragging counts as busy, so Poll will
        // not retract the strip.
        _dragging = true;
        try
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { path });
            // If the target accepts the drop as a move, the card is taken down, and the file is
            // left to whatever the target did with it.
            if (DragDrop.DoDragDrop(el, data, DragDropEffects.Copy | DragDropEffects.Move) == DragDropEffects.Move)
            {
                Remove(path, trash: false);
            }
        }
        finally { _dragging = false; }
    }

    /// <summary>
    /// An exception means the file could not be read. A false result from SetFileAsync means the
    /// clipboard was busy.
    /// </summary>
    private async void CopyToClipboard(string path)
    {
        bool ok;
        try { ok = await LineClipboard.SetFileAsync(path); }
        catch (System.Exception ex) { Logger.Log("[晾图架] 复制失败 " + Path.GetFileName(path) + ": " + ex.Message); ShowToast(Localization.Loc.T("这张截图读不出来"), 0.9); return; }
        ShowToast(ok ? Localization.Loc.T("已复制") : Localization.Loc.T("剪贴板被占用，请再试一次"), 0.9);
    }

    public void ShowToast(string text, double seconds = 0.9)
    {
        _toast.Text = text;
        // The toast fades in over 100 ms, holds until the given time, then fades out over 0.3 s.
        // For example, 0.9 s is gone at 1.2 s. A new toast replaces the running animation.
        var a = new DoubleAnimationUsingKeyFrames();
        a.KeyFrames.Add(new LinearDoubleKeyFrame(1, System.TimeSpan.FromMilliseconds(100)));
        a.KeyFrames.Add(new LinearDoubleKeyFrame(1, System.TimeSpan.FromSeconds(seconds)));
        a.KeyFrames.Add(new LinearDoubleKeyFrame(0, System.TimeSpan.FromSeconds(seconds + 0.3)));
        _toastHost.BeginAnimation(OpacityProperty, a);
    }

    private static void Open(string path)
    {
        // Shell execution opens the file with its registered app. Failures are only logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (System.Exception ex) { Logger.Log("[晾图架] 打开失败 " + Path.GetFileName(path) + ": " + ex.Message); }
    }

    /// <summary>
    /// 打开标记编辑器；视频直接打开。保存后新文件替换原来那张。
    /// </summary>
    private void Markup(string path)
    {
        // Videos cannot be marked up, so they are opened instead.
        if (LineStore.IsVideo(path)) { Open(path); return; }
        CloseActions();
        LineEditor ed;
        try { ed = new LineEditor(path); }
        catch (System.Exception ex) { Logger.Log("[晾图架] 打开标记失败 " + Path.GetFileName(path) + ": " + ex.Message); ShowToast(Localization.Loc.T("这张截图读不出来"), 0.9); return; }
        // The editor reports the saved path, and Replace swaps it into the original card's place.
        ed.Saved += (now) => { Replace(path, now); ShowToast(Localization.Loc.T("已保存标记"), 0.9); };
        ed.Show(); ed.Activate();
    }

    // ---------- 显隐 ----------

    public bool IsShown => _shown;

    /// <summary>手动切换显隐；手动弹出的不自动收起。</summary>
    public void Toggle()
    {
        // Hiding by hand clears the forced flag. Showing by hand sets it on the screen under the
        // cursor, and Poll then leaves the strip open until toggled again.
        if (_shown) { _forced = false; Retract(); return; }
        _forced = true;
        Reveal(System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position));
    }

    private void PlaceAt(System.Windows.Forms.Screen s, bool visible)
    {
        // _screen is set first, because UpdateSizes reads its bounds.
        _screen = s;
        UpdateSizes();
        var dpi = PresentationSource.FromVisual(this);
        double scale = dpi?.CompositionTarget.TransformFromDevice.M11 ?? 1;
        double scaleY = dpi?.CompositionTarget.TransformFromDevice.M22 ?? 1;
        Left = s.Bounds.X * scale;
        Width = s.Bounds.Width * scale;
        // Hidden means parked its full height plus 40 above the screen's top edge.
        Top = visible ? s.Bounds.Y * scaleY : s.Bounds.Y * scaleY - Height - 40;
    }

    private void Reveal(System.Windows.Forms.Screen s)
    {
        // Nothing happens when the strip is already shown on this screen. A different screen moves
        // it by parking it and sliding it in again.
        if (_shown && s.Equals(_screen)) return;
        LineStore.Prune();
        PlaceAt(s, visible: false);
        _shown = true;
        _rope.SetActive(true);
        var dpi = PresentationSource.FromVisual(this);
        double scaleY = dpi?.CompositionTarget.TransformFromDevice.M22 ?? 1;
        // Slides down to the screen top over 260 ms with ease-out. Rebuild then recreates the
        // cards at the sizes of the new screen.
        BeginAnimation(TopProperty, new DoubleAnimation(s.Bounds.Y * scaleY, System.TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
        Rebuild();
    }

    private void Retract()
    {
        if (!_shown) return;
        _shown = false;
        _rope.SetActive(false);
        CloseActions();
        var dpi = PresentationSource.FromVisual(this);
        double scaleY = dpi?.CompositionTarget.TransformFromDevice.M22 ?? 1;
        // Slides back to the parked position over 220 ms with ease-in. Cards stay built, so the
        // next reveal on the same screen is immediate.
        BeginAnimation(TopProperty, new DoubleAnimation(_screen.Bounds.Y * scaleY - Height - 40, System.TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        });
    }

    /// <summary>
    /// 在外面按下鼠标时关掉右键菜单和按钮栏。
    /// </summary>
    private void CloseOnOutsideClick(bool pressed)
    {
        // Acts only on the poll where a button goes from up to down, so a held button closes
        // things once.
        bool press = pressed && !_wasPressed;
        _wasPressed = pressed;
        if (!press) return;

        // The open context menu stays open if the click lands on it or on any open submenu.
        if (_openMenu is { IsOpen: true } m && !CursorInMenu(m)) m.IsOpen = false;

        // The action bar closes when a click lands neither on this window nor on the bar.
        if (!IsMouseOver && _actions.IsOpen && !CursorIn(_actions.Child as FrameworkElement))
            CloseActions();
    }

    private static bool CursorIn(FrameworkElement? el)
    {
        // Returns false when the element is hidden or not connected to a presentation source, the
        // case where PointToScreen would fail.
        if (el == null || !el.IsVisible || PresentationSource.FromVisual(el) == null) return false;
        GetCursorPos(out var c);
        var a = el.PointToScreen(new Point(0, 0));
        var b = el.PointToScreen(new Point(el.ActualWidth, el.ActualHeight));
        // PointToScreen gives physical pixels like GetCursorPos. Min and max make the test work
        // even when the corners come back flipped.
        return c.X >= System.Math.Min(a.X, b.X) && c.X <= System.Math.Max(a.X, b.X)
            && c.Y >= System.Math.Min(a.Y, b.Y) && c.Y <= System.Math.Max(a.Y, b.Y);
    }

    private static bool CursorInMenu(ItemsControl menu)
    {
        if (CursorIn(menu)) return true;
        foreach (var sub in menu.Items.OfType<MenuItem>().Where(i => i.IsSubmenuOpen))
        {
            // The submenu popup is found by either of two template part names, then searched
            // recursively for deeper open submenus.
            var p = (sub.Template.FindName("SubMenuPopup", sub) ?? sub.Template.FindName("PART_Popup", sub)) as Popup;
            if (p?.Child is FrameworkElement el && (CursorIn(el) || CursorInMenu(sub))) return true;
        }
        return false;
    }

    /// <summary>指针是否在绳子或某张截图（含按钮栏位置）上。</summary>
    private bool OverContent(Point p)
    {
        // Any point above the rope line plus 12 counts as over content, so the band near the top
        // keeps the strip open.
        if (p.Y < RopeAt(p.X, Sag) + 12) return true;
        foreach (var h in _hung)
        {
            // Each card's area covers its frame and the space below it where the action bar opens,
            // grown by 6 on every side.
            var r = new Rect(h.CurX, h.Top, h.W, FrameTop + h.H + _rope.Below * K);
            r.Inflate(6, 6);
            if (r.Contains(p)) return true;
        }
        return false;
    }

    private void Poll()
    {
        // Each tick reads the cursor, detects outside clicks, and then runs the reveal timer and
        // the retract timer.
        GetCursorPos(out var c);
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(c.X, c.Y));
        // The top edge counts within 1 pixel of the screen's top.
        bool atTop = c.Y <= screen.Bounds.Y + 1;
        bool inZone = atTop && System.Math.Abs(c.X - (screen.Bounds.X + screen.Bounds.Width / 2.0)) <= screen.Bounds.Width * RevealZone / 2;
        var dpi = PresentationSource.FromVisual(this);
        double toDevice = dpi?.CompositionTarget.TransformToDevice.M22 ?? 1;
        // The cursor is converted to DIPs relative to the screen and tested only when the strip is
        // shown on this same screen. The M22 factor is used for both axes.
        bool over = _shown && screen.Equals(_screen) && OverContent(new Point((c.X - screen.Bounds.X) / toDevice, (c.Y - screen.Bounds.Y) / toDevice));
        bool left = (GetAsyncKeyState(0x01) & 0x8000) != 0;
        CloseOnOutsideClick(left || (GetAsyncKeyState(0x02) & 0x8000) != 0);
        // Any drag, slide, open menu or hovered action bar holds off retracting.
        bool busy = _dragging || _slide != null || _menuOpen || (_actions.IsOpen && _actions.Child?.IsMouseOver == true);

        // The dwell counts only while the left button is up. Leaving the zone resets it.
        if (inZone && !left)
        {
            if (_edgeSince == System.DateTime.MaxValue) _edgeSince = System.DateTime.UtcNow;
            // After 0.25 s of dwell the strip is revealed if hidden or shown on another screen. An
            // automatic reveal clears _forced, so it can retract again.
            if ((System.DateTime.UtcNow - _edgeSince).TotalSeconds >= RevealDelay && (!_shown || !screen.Equals(_screen)))
            {
                _forced = false;
                Reveal(screen);
            }
            _awaySince = System.DateTime.MaxValue;
        }
        else _edgeSince = System.DateTime.MaxValue;

        if (_shown && !_forced)
        {
            // Hovering the content, touching the top edge, being busy or being within the flash
            // window resets the away timer.
            if (over || atTop || busy || System.DateTime.UtcNow < _flashUntil)
            {
                _awaySince = System.DateTime.MaxValue;
                return;
            }
            if (_awaySince == System.DateTime.MaxValue) _awaySince = System.DateTime.UtcNow;
            // The strip retracts after 0.5 s of continuous absence.
            if ((System.DateTime.UtcNow - _awaySince).TotalSeconds >= RetractDelay) Retract();
        }
    }

    /// <summary>
    /// X is the layout target and CurX the drawn position that Place eases toward X. Top is set by
    /// Place from the rope, and W and H are the card size from SizeOf.
    /// </summary>
    private sealed class Hung
    {
        public required string Path;
        public required FrameworkElement El;
        public double W;
        public double H;
        public double X;
        public double CurX;
        public double Top;
        public required RotateTransform Swing;
        public required RotateTransform Tilt;
        public required ScaleTransform Lift;
    }
}
