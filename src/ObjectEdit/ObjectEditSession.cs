/*
 * Holds one process-wide object-edit session for an opened PDF. A static Current and a tool flag
 * sit beside per-page edit sets in a dictionary, undo/redo stacks of cloned dictionaries, per-page
 * version counters that invalidate cached object snapshots, and background tasks for snapshots,
 * renders and text info. A mutating method first clones the whole edit state onto the undo stack,
 * changes one page's PageObjectEdits, then calls Changed, which bumps that page's version and
 * raises PageChanged and StateChanged. ObjectPreviewImage is a per-page WPF Image that follows
 * CurrentChanged and the session's PageChanged, renders a preview at the current zoom and reports
 * it back through NotifyPreviewRendered.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfAnnotator.Engine;
using PdfSharp.Pdf;
using Image = System.Windows.Controls.Image;

namespace PdfAnnotator.ObjectEdit;

/// <summary>「改对象」模式的会话：依据文档维度的源（PdfObjectDocument，只打开一次），加逐页编辑——
/// 改动在这层会话里活着，并进撤销栈。</summary>
public sealed class ObjectEditSession : IDisposable
{
    /// <summary>
    /// At most one session exists at a time: Start replaces it and End clears it.
    /// </summary>
    public static ObjectEditSession? Current { get; private set; }

    /// <summary>会话整体启闭时触发。</summary>
    public static event Action? CurrentChanged;

    /// <summary>改字/改图工具是否开着。</summary>
    public static bool ToolActive { get; private set; }

    public static event Action? ToolActiveChanged;

    /// <summary>开/关改字/改图工具时调。</summary>
    public static void SetToolActive(bool on)
    {
        // Returning early keeps ToolActiveChanged from firing when the flag does not actually
        // change.
        if (ToolActive == on) return;
        ToolActive = on;
        ToolActiveChanged?.Invoke();
    }

    public static ObjectEditSession Start(string path)
    {
        // Ending the old session first means subscribers may get CurrentChanged twice: once with
        // null, then with the new session.
        End();
        Current = new ObjectEditSession(path);
        CurrentChanged?.Invoke();
        return Current;
    }

    public static void End()
    {
        var s = Current;
        if (s == null) return;
        // Current is cleared before Dispose so any CurrentChanged handler already sees no session.
        Current = null;
        s.Dispose();
        CurrentChanged?.Invoke();
    }

    private readonly PdfObjectDocument _doc;
    /// <summary>
    /// Opened lazily inside TextInfoAsync and disposed in Dispose, both under _sharpLock, so the
    /// two never touch it at the same time.
    /// </summary>
    private PdfDocument? _sharp;
    private readonly object _sharpLock = new();
    /// <summary>
    /// Text info is cached per page for the whole session and is not keyed on the edit version,
    /// unlike _objects.
    /// </summary>
    private readonly Dictionary<int, Task<PageTextInfo?>> _textInfo = new();
    /// <summary>
    /// In-flight render snapshot tasks, pruned of completed ones on each add, so Dispose can wait
    /// for the rest.
    /// </summary>
    private readonly List<Task> _renders = new();

    /// <summary>
    /// Not readonly because Step swaps in a whole dictionary popped from a stack.
    /// </summary>
    private Dictionary<int, PageObjectEdits> _edits = new();
    /// <summary>
    /// Each entry is a deep clone of every page's edits, so one undo step restores all pages at
    /// once.
    /// </summary>
    private readonly Stack<Dictionary<int, PageObjectEdits>> _undo = new();
    private readonly Stack<Dictionary<int, PageObjectEdits>> _redo = new();
    /// <summary>每页一个版本号：编辑一改就自增。</summary>
    private readonly Dictionary<int, int> _versions = new();

    /// <summary>每页对象快照的缓存，key = 页码 + 编辑版本号：同一版编辑不重枚举。</summary>
    private readonly Dictionary<int, (int Version, Task<PageObjectSnapshot> Snapshot)> _objects = new();
    /// <summary>每页最近一份预览图。</summary>
    private readonly Dictionary<int, BitmapSource> _previews = new();
    private readonly HashSet<string> _selected = new();

    private ObjectEditSession(string path)
    {
        Path = path;
        _doc = PdfObjectDocument.Open(path);
    }

    public string Path { get; }
    public int SelectedPage { get; private set; } = -1;

    public event Action<int>? PageChanged;
    public event Action? StateChanged;
    /// <summary>编辑内容真的变了（已经排进撤销栈的那一刻）。</summary>
    public event Action? Edited;
    public event Action? SelectionChanged;

    /// <summary>会话作废：等正在进行的任务都到头再释放源。幂等——只有第一次生效。</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The task collections are copied synchronously, before any background work starts, so the
        // pool thread never enumerates dictionaries the UI thread may still change.
        var pending = _objects.Values.Select(v => v.Snapshot).ToArray();
        var infos = _textInfo.Values.ToArray();
        var renders = _renders.ToArray();
        _ = Task.Run(async () =>
        {
            // Faults are swallowed so a failed task cannot stop the document from being released.
            try { await Task.WhenAll(pending); } catch { }
            try { await Task.WhenAll(renders); } catch { }
            try { await Task.WhenAll(infos); } catch { }
            // The source document is disposed only after snapshots, renders and text-info tasks
            // have all finished.
            _doc.Dispose();
            lock (_sharpLock) { _sharp?.Dispose(); _sharp = null; }
        });
    }
    private bool _disposed;

    /// <summary>
    /// Pages whose edit set is empty do not count, even though Mutable may have left an empty entry
    /// in the dictionary.
    /// </summary>
    public bool IsDirty => _edits.Values.Any(e => !e.IsEmpty);

    /// <summary>全部脏页都只插入了署名（没有替换段落/删除对象/变换）。</summary>
    public bool OnlySignatures =>
        _edits.Values.Where(e => !e.IsEmpty).All(e =>
            e.Transforms.Count == 0 && e.Removed.Count == 0 && e.Replaced.Count == 0 &&
            e.Inserted.All(i => i.IsSignature));

    public int DirtyPageCount => _edits.Values.Count(e => !e.IsEmpty);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Returns the live instance, not a copy; code that hands it to a background thread clones it
    /// first.
    /// </summary>
    public PageObjectEdits? EditsFor(int page) => _edits.TryGetValue(page, out var e) && !e.IsEmpty ? e : null;

    /// <summary>
    /// The result is a deep copy, so later edits in the session cannot change it.
    /// </summary>
    public Dictionary<int, PageObjectEdits> SnapshotEdits() =>
        Clone(_edits).Where(p => !p.Value.IsEmpty).ToDictionary(p => p.Key, p => p.Value);

    private static Dictionary<int, PageObjectEdits> Clone(Dictionary<int, PageObjectEdits> src) =>
        src.ToDictionary(p => p.Key, p => p.Value.Clone());

    /// <summary>先把当前状态压进撤销栈，再拿该页的编辑实例。</summary>
    private PageObjectEdits Mutable(int page)
    {
        // Every call pushes an undo entry, and Edited fires here, before the caller has applied
        // its change.
        _undo.Push(Clone(_edits));
        _redo.Clear();
        Edited?.Invoke();
        if (!_edits.TryGetValue(page, out var e)) _edits[page] = e = new PageObjectEdits();
        return e;
    }

    private void Changed(IEnumerable<int> pages)
    {
        // Bumping the version makes the next GetObjectsAsync miss its cache; Distinct keeps a page
        // listed twice from being bumped twice.
        foreach (var p in pages.Distinct()) { _versions[p] = Version(p) + 1; PageChanged?.Invoke(p); }
        StateChanged?.Invoke();
    }

    /// <summary>页面编辑的当前版（内容一变就是新值）。</summary>
    public int Version(int page) => _versions.TryGetValue(page, out var v) ? v : 0;

    /// <summary>把一批对象一起变换：transform 是「向下的视口坐标」变换（画布上拖出来的），
    /// 进栈前先折成该页坐标系里同形的变换。</summary>
    public void Transform(int page, IReadOnlyCollection<PageObjectInfo> objects, Affine displayTransform, Affine userToDisplay)
    {
        // An empty batch or an identity drag returns before Mutable, so no empty undo step is
        // recorded; a non-invertible mapping cannot be conjugated.
        if (objects.Count == 0 || displayTransform.IsIdentity || !userToDisplay.IsInvertible) return;
        // Conjugates the drag by userToDisplay, so the same motion is expressed in the page's own
        // coordinate system.
        var userTransform = userToDisplay * displayTransform * userToDisplay.Invert();
        var edits = Mutable(page);
        foreach (var o in objects)
        {
            if (o.ReplaceId is { } rid)
            {
                var rep = edits.Replaced.Find(x => x.Id == rid);
                if (rep != null)
                {
                    // 替换段落：位置跟着挪，尺寸按横向缩放比例跟着变
                    var (newX, newBaseline) = displayTransform.Apply(rep.X, rep.Baseline);
                    // Sizes follow only the absolute horizontal factor: A = 2 doubles the width,
                    // line height, indents, spacing and font sizes, while skew or vertical scaling
                    // does not affect them.
                    var scale = Math.Abs(displayTransform.A);
                    rep.X = newX;
                    rep.Baseline = newBaseline;
                    rep.Width *= scale;
                    rep.LineHeight *= scale;
                    rep.Indent *= scale;
                    rep.FirstIndent *= scale;
                    rep.ParaSpacing *= scale;
                    // Styles are left untouched when the scale is 1 within 1e-9.
                    if (Math.Abs(scale - 1) > 1e-9)
                        rep.MapStyles(st => st with
                        {
                            FontSize = st.FontSize * scale,
                            CharSpacing = st.CharSpacing * scale,
                            Rise = st.Rise * scale,
                        });
                }
                // An object that carries a ReplaceId never falls through to the inserted-image or
                // original-object branches, even if no matching paragraph is found.
                continue;
            }
            if (o.InsertId is { } id)
            {
                var idx = edits.Inserted.FindIndex(x => x.Id == id);
                // The image matrix is composed with the page-space transform; an unknown Id is
                // silently ignored.
                if (idx >= 0) edits.Inserted[idx] = edits.Inserted[idx].CloneWith(edits.Inserted[idx].Matrix * userTransform);
            }
            else
            {
                // Transforms on original objects accumulate, starting from Identity the first time
                // an object is moved.
                edits.Transforms[o.Index] = (edits.Transforms.TryGetValue(o.Index, out var t) ? t : Affine.Identity) * userTransform;
            }
        }
        Changed([page]);
    }

    /// <summary>原地改替换段落：进撤销栈、替换该 Id 的那条，没有就追加；随后选中这一段落。</summary>
    public void Rewrite(int page, TextReplacement replacement)
    {
        var edits = Mutable(page);
        var i = edits.Replaced.FindIndex(x => x.Id == replacement.Id);
        // A clone is stored so the caller's instance cannot change session state afterwards.
        if (i >= 0) edits.Replaced[i] = replacement.Clone(); else edits.Replaced.Add(replacement.Clone());
        // Selection moves to the rewritten paragraph through the key of a PageObjectInfo that
        // carries only its ReplaceId.
        Select(page, [new PageObjectInfo { ReplaceId = replacement.Id }.Key]);
        Changed([page]);
    }

    /// <summary>按 Id 读一份副本；没有就 null。</summary>
    public TextReplacement? Replacement(int page, Guid id) =>
        _edits.TryGetValue(page, out var e)
            ? e.Replaced.Find(x => x.Id == id)?.Clone()
            : null;

    /// <summary>拿掉一个整段落替换——原文对象一并去掉，避免两份字叠着。</summary>
    public void RemoveParagraph(int page, TextReplacement paragraph)
    {
        var edits = Mutable(page);
        var src = paragraph.Sources.ToList();
        // Several Replaced entries can share one Id, so the sources of every part are collected
        // along with those of the passed paragraph.
        foreach (var sib in edits.Replaced.Where(x => x.Id == paragraph.Id)) src.AddRange(sib.Sources);
        edits.Replaced.RemoveAll(x => x.Id == paragraph.Id);
        // Negative source indices are skipped; removed objects also lose any pending transform.
        foreach (var s in src.Where(k => k >= 0)) { edits.Removed.Add(s); edits.Transforms.Remove(s); }
        ClearSelection();
        Changed([page]);
    }

    public void Remove(int page, IReadOnlyCollection<PageObjectInfo> objects)
    {
        if (objects.Count == 0) return;
        var edits = Mutable(page);
        foreach (var o in objects)
        {
            if (o.ReplaceId is { } rid)
            {
                // 删替换段落时，它出处的原文对象一并去掉
                foreach (var rep in edits.Replaced.Where(x => x.Id == rid))
                    foreach (var src in rep.Sources) { edits.Removed.Add(src); edits.Transforms.Remove(src); }
                edits.Replaced.RemoveAll(x => x.Id == rid);
            }
            else if (o.InsertId is { } id) edits.Inserted.RemoveAll(x => x.Id == id);
            else { edits.Removed.Add(o.Index); edits.Transforms.Remove(o.Index); }
        }
        ClearSelection();
        Changed([page]);
    }

    /// <summary>跨多页删除（一次进同一条撤销栈）：targets 页码 → 其上被删对象的序号。</summary>
    public void RemoveAcross(IReadOnlyDictionary<int, List<int>> targets)
    {
        if (targets.Count == 0) return;
        // Same steps as Mutable, but done once for all pages, so the whole batch is undone in one
        // step.
        _undo.Push(Clone(_edits));
        _redo.Clear();
        Edited?.Invoke();
        foreach (var (page, indices) in targets)
        {
            if (!_edits.TryGetValue(page, out var e)) _edits[page] = e = new PageObjectEdits();
            foreach (var i in indices) { e.Removed.Add(i); e.Transforms.Remove(i); }
        }
        ClearSelection();
        Changed(targets.Keys);
    }

    /// <summary>把拖进来的图插进某页（插在最上层）。返回这一块的 Id。
    /// signature=true 的是印章/签名。</summary>
    public Guid Insert(int page, byte[] data, int pixelWidth, int pixelHeight, Rect displayRect, Affine userToDisplay, bool signature = false)
    {
        // The image is built before Mutable, so the undo entry is pushed only right before the
        // add.
        var edit = NewImage(data, pixelWidth, pixelHeight, displayRect, userToDisplay, signature);
        Mutable(page).Inserted.Add(edit);
        Changed([page]);
        // The new block's Id is returned so the caller can refer to it later.
        return edit.Id;
    }

    /// <summary>把一批要插图的页面作为一次编辑动作排进历史记录。</summary>
    public void InsertAcross(IReadOnlyList<(int Page, byte[] Data, int PixelWidth, int PixelHeight, Rect DisplayRect, Affine UserToDisplay)> images)
    {
        if (images.Count == 0) return;
        _undo.Push(Clone(_edits));
        _redo.Clear();
        Edited?.Invoke();
        foreach (var image in images)
        {
            if (!_edits.TryGetValue(image.Page, out var edits))
                _edits[image.Page] = edits = new PageObjectEdits();
            // Every image in this batch is marked as a signature, whatever its content.
            edits.Inserted.Add(NewImage(
                image.Data,
                image.PixelWidth,
                image.PixelHeight,
                image.DisplayRect,
                image.UserToDisplay,
                signature: true));   // 这批一起加的都是印章/签名
        }
        ClearSelection();
        Changed(images.Select(i => i.Page));
    }

    private static InsertedImage NewImage(byte[] data, int pixelWidth, int pixelHeight, Rect displayRect, Affine userToDisplay, bool signature)
    {
        // displayRect 是视口坐标的左上起矩形：单位正方形折成 matrix (u,v)→(x,y) = (a·u+c·v+e, b·u+d·v+f)
        Affine viewRectMatrix = new(displayRect.Width, 0, 0, -displayRect.Height, displayRect.Left, displayRect.Bottom);
        // Composing with the inverse of userToDisplay moves the placement from display space into
        // page space.
        return new InsertedImage { Data = data, PixelWidth = pixelWidth, PixelHeight = pixelHeight, Matrix = viewRectMatrix * userToDisplay.Invert(), IsSignature = signature };
    }

    // ─────────── 撤销 ───────────

    public void Undo() => Step(_undo, _redo);
    public void Redo() => Step(_redo, _undo);

    /// <summary>
    /// Undo and Redo share this step; each pushes the current state onto the opposite stack, so the
    /// two alternate.
    /// </summary>
    private void Step(Stack<Dictionary<int, PageObjectEdits>> from, Stack<Dictionary<int, PageObjectEdits>> to)
    {
        if (from.Count == 0) return;
        var state = from.Pop();
        to.Push(Clone(_edits));
        // Pages that had edits before or after the swap all get a version bump, so pages emptied
        // by undo redraw too.
        var pages = _edits.Keys.Concat(state.Keys).Distinct().ToList();
        _edits = state;
        ClearSelection();
        Changed(pages);
    }

    // ─────────── 对象表 & 页渲染 ───────────

    public Task<PageObjectSnapshot> GetObjectsAsync(int page)
    {
        var version = Version(page);
        // On a cache hit the same task is returned, even if it faulted.
        if (_objects.TryGetValue(page, out var cached) && cached.Version == version) return cached.Snapshot;
        var edits = EditsFor(page)?.Clone();     // 解析在后台线程；编辑实例随后可能被改写
        // The snapshot runs on a pool thread against the cloned edits captured above.
        var task = Task.Run(() => _doc.Snapshot(page, edits, 0));
        _objects[page] = (version, task);
        // Text info loading starts as a side effect; its task is cached, not awaited here.
        _ = TextInfoAsync(page);
        return task;
    }

    public Task<PageTextInfo?> TextInfoAsync(int page)
    {
        if (_textInfo.TryGetValue(page, out var existing)) return existing;
        // After Dispose no new PdfSharp document is opened; already cached tasks are still
        // returned above.
        if (_disposed) return Task.FromResult<PageTextInfo?>(null);
        var task = Task.Run(() =>
        {
            try
            {
                // The lock serializes all PdfSharp access and keeps Dispose from closing the
                // document mid-read.
                lock (_sharpLock)
                {
                    _sharp ??= PdfSharpUtil.OpenForImport(Path);
                    // A page past the document's page count yields null.
                    if (page >= _sharp.PageCount) return null;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var info = PageTextInfo.Build(_sharp.Pages[page], _doc, page, m => Logger.Log(m));
                    Logger.Log($"[改字] 第 {page + 1} 页原文字体：{info?.Fonts.Count ?? 0} 个可沿用（{string.Join("、", info?.Fonts.Values.Select(f => $"{f.BaseName} {f.Count} 字") ?? Array.Empty<string>())}），用时 {sw.ElapsedMilliseconds} ms");
                    return info;
                }
            }
            catch (Exception ex) { Logger.Log($"[改字] 第 {page + 1} 页原文字体读取失败: {ex.Message}"); return null; }
        });
        // The task is cached even when it yields null, so a failed page is not retried.
        _textInfo[page] = task;
        return task;
    }

    /// <summary>渲出这一页去掉某个替换段落后的样子（段落本身和它出处的原文对象都不画）。</summary>
    public async Task<BitmapSource> RenderWithoutAsync(int page, TextReplacement paragraph, double pixelsPerPoint)
    {
        var edits = EditsFor(page)?.Clone() ?? new PageObjectEdits();
        // The preview hides the paragraph's own text and every original object it came from,
        // across all parts that share its Id.
        foreach (var part in edits.Replaced.Where(x => x.Id == paragraph.Id)) edits.Removed.UnionWith(part.Sources);
        edits.Replaced.RemoveAll(x => x.Id == paragraph.Id);
        edits.Removed.UnionWith(paragraph.Sources);
        var snap = Task.Run(() => _doc.Snapshot(page, edits, pixelsPerPoint));
        // Completed tasks are pruned on each add, keeping the list limited to work Dispose may
        // still need to wait for.
        _renders.RemoveAll(t => t.IsCompleted);
        _renders.Add(snap);
        var raw = (await snap).Bitmap;
        // The raw BGRA buffer is wrapped as Bgr32 at 96 dpi with a stride of width × 4; Freeze
        // lets it cross threads.
        var bmp = BitmapSource.Create(raw.Width, raw.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgr32, null, raw.Bgra, raw.Width * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>渲出这一页改过的样子；该页没有编辑就 null。</summary>
    public async Task<BitmapSource?> RenderPreviewAsync(int page, double pixelsPerPoint)
    {
        var edits = EditsFor(page)?.Clone();
        // A page with no edits is never rendered.
        if (edits == null) return null;
        var snap = Task.Run(() => _doc.Snapshot(page, edits, pixelsPerPoint));
        _renders.RemoveAll(t => t.IsCompleted);
        _renders.Add(snap);
        var raw = (await snap).Bitmap;
        var bmp = BitmapSource.Create(raw.Width, raw.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgr32, null, raw.Bgra, raw.Width * 4);
        bmp.Freeze();
        return bmp;
    }

    public event Action<int>? PreviewRendered;

    /// <summary>把刚出来的预览图注册给这一页（null 表示没预览了），并发 PreviewRendered。</summary>
    public void NotifyPreviewRendered(int page, BitmapSource? bmp)
    {
        // A null bitmap removes the page's cached preview, so LastPreview then returns null.
        if (bmp != null) _previews[page] = bmp; else _previews.Remove(page);
        PreviewRendered?.Invoke(page);
    }

    public BitmapSource? LastPreview(int page) => _previews.TryGetValue(page, out var b) ? b : null;

    // ─────────── 框选 ───────────

    public IReadOnlyCollection<string> SelectedKeys => _selected;

    public void Select(int page, IEnumerable<string> keys)
    {
        var list = keys.ToList();
        // Selecting the same set on the same page raises no SelectionChanged.
        if (SelectedPage == page && _selected.SetEquals(list)) return;
        // An empty key list sets the page to -1, so ClearSelection and an empty Select behave the
        // same.
        SelectedPage = list.Count > 0 ? page : -1;
        _selected.Clear();
        _selected.UnionWith(list);
        SelectionChanged?.Invoke();
    }

    public void ClearSelection() => Select(-1, []);

    // ─────────── 插图 ───────────

    public static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    /// <summary>拖进来的数据能不能当图插进对象编辑（解不出有效尺寸就 null）。</summary>
    public static (byte[] Data, int PixelWidth, int PixelHeight)? ProbeImage(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data, writable: false);
            // Only the first frame's size is read, using delayed creation; any decode exception
            // yields null, and the bytes are returned unchanged.
            var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            return frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ? null : (data, frame.PixelWidth, frame.PixelHeight);
        }
        catch { return null; }
    }

    public static byte[] EncodePng(BitmapSource source)
    {
        // Encodes a single frame to PNG and returns the bytes held in memory.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}

// 编辑会话的页面预览层：该页有待保存的编辑时显示编辑后的页面位图，否则隐藏；不参与命中测试。
public class ObjectPreviewImage : Image
{
    private PdfPageViewModel? _vm;
    private ObjectEditSession? _session;
    /// <summary>
    /// Debounces resizes so re-rendering happens only after the size stops changing.
    /// </summary>
    private readonly DispatcherTimer _resizeTimer;
    /// <summary>
    /// Scale of the last successful render, compared by the resize timer.
    /// </summary>
    private double _renderedScale;
    /// <summary>
    /// Incremented on each Refresh; an async render whose number is no longer current is discarded.
    /// </summary>
    private int _request;
    private readonly RotateTransform _rotate = new();

    public ObjectPreviewImage()
    {
        Stretch = Stretch.Fill;
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
        LayoutTransform = _rotate;   // 跟随页面旋转
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

        _resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _resizeTimer.Tick += (_, _) =>
        {
            _resizeTimer.Stop();
            double scale = PixelsPerPoint();
            // Re-renders only when the zoom has moved a lot: a render at 2.0 is redone above 2.5
            // or below 1.0.
            if (Source is not null && (scale > _renderedScale * 1.25 || scale < _renderedScale * 0.5))
                Refresh();
        };

        // A new page view model rewires rotation tracking and refreshes immediately.
        DataContextChanged += (_, _) => Attach(DataContext as PdfPageViewModel);
        Loaded += (_, _) =>
        {
            // Static events are subscribed only while loaded and removed in Unloaded, so a static
            // event cannot keep an unloaded control alive.
            ObjectEditSession.CurrentChanged += OnSessionChanged;
            ThemeManager.Instance.PropertyChanged += Theme_Changed;
            ApplyTheme();
            OnSessionChanged();
        };
        Unloaded += (_, _) =>
        {
            ObjectEditSession.CurrentChanged -= OnSessionChanged;
            ThemeManager.Instance.PropertyChanged -= Theme_Changed;
            // Binding to null detaches from the session's PageChanged.
            Bind(null);
        };
        // 尺寸变化后延迟判断是否需要按新比例重新渲染。
        SizeChanged += (_, _) =>
        {
            if (Source is not null)
            {
                _resizeTimer.Stop();
                _resizeTimer.Start();
            }
        };
    }

    private void Theme_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ThemeManager.InvertPages))
        {
            ApplyTheme();
        }
    }

    private void ApplyTheme()
    {
        // Without page inversion, or without the shader, any effect is removed.
        if (!ThemeManager.Instance.InvertPages || !InvertWithOffsetEffect.IsShaderAvailable)
        {
            Effect = null;
            return;
        }

        // An existing effect instance is reused rather than recreated.
        var effect = Effect as InvertWithOffsetEffect ?? new InvertWithOffsetEffect { OffsetRatio = 0.2549 };
        effect.SetPhotoRegions(
            DarkPhotoRegions.Enabled
                ? _vm?.PhotoRegionsUnrotated
                : null);

        Effect = effect;
    }

    private void Attach(PdfPageViewModel? vm)
    {
        if (_vm is not null) _vm.PropertyChanged -= Vm_PropertyChanged;
        _vm = vm;
        if (_vm is not null) _vm.PropertyChanged += Vm_PropertyChanged;
        // Rotation is copied immediately, not only on later PropertyChanged events.
        _rotate.Angle = _vm?.Rotation ?? 0;
        Refresh();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PdfPageViewModel.Rotation))
            _rotate.Angle = _vm?.Rotation ?? 0;

        if (e.PropertyName == nameof(PdfPageViewModel.PhotoRegions) && IsLoaded)
            ApplyTheme();
    }

    private void OnSessionChanged()
    {
        // Before Loaded, the Loaded handler makes this call itself.
        if (!IsLoaded) return;
        Bind(ObjectEditSession.Current);
        Refresh();
    }

    private void Bind(ObjectEditSession? session)
    {
        // The ReferenceEquals check prevents subscribing twice to the same session.
        if (ReferenceEquals(_session, session)) return;
        if (_session is not null) _session.PageChanged -= Session_PageChanged;
        _session = session;
        if (_session is not null) _session.PageChanged += Session_PageChanged;
    }

    private void Session_PageChanged(int page)
    {
        // Only changes to this control's own page trigger a re-render.
        if (_vm is not null && page == _vm.PageNumber)
            Refresh();
    }

    // 预览位图的逻辑单位 -> 屏幕像素，取该页的实际比例
    private double PixelsPerPoint()
    {
        var vm = _vm;
        // Zero means no usable size; Refresh then stops without touching the current image.
        if (vm is null || vm.BaseLogicalWidth <= 0) return 0;
        bool rot = vm.Rotation == 90 || vm.Rotation == 270;
        // Zoom is the displayed width over the base width, using the base height instead when the
        // page is rotated 90 or 270 degrees.
        double zoom = vm.PageWidth / (rot ? vm.BaseLogicalHeight : vm.BaseLogicalWidth);
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Converts points (1/72 inch) to device pixels: zoom 1 at a DPI scale of 1.5 gives 96/72 ×
        // 1.5 = 2.0, clamped to 0.5–8.
        return Math.Clamp(zoom * 96.0 / 72.0 * dpi, 0.5, 8.0);
    }

    private async void Refresh()
    {
        // The counter is incremented before any await, so any later Refresh invalidates this one's
        // result.
        int request = ++_request;
        var session = _session;
        var vm = _vm;
        // With no session, page or edits, the preview hides and the session is told that this page
        // has no preview.
        if (session is null || vm is null || session.EditsFor(vm.PageNumber) is null)
        {
            Source = null;
            Visibility = Visibility.Collapsed;
            if (session is not null && vm is not null)
                session.NotifyPreviewRendered(vm.PageNumber, null);
            return;
        }
        // 按画布当前的显示比例渲染预览，缩小视图时尺寸随之变小，控制内存消耗。
        var scale = PixelsPerPoint();
        // A zero scale leaves the existing Source as it is.
        if (scale <= 0) return;
        try
        {
            var bmp = await session.RenderPreviewAsync(vm.PageNumber, scale);
            // A result from an older request or a replaced session is dropped.
            if (request != _request || !ReferenceEquals(session, _session)) return;
            Source = bmp;
            _renderedScale = scale;
            // The render yields null if the page's edits vanished after the check above.
            Visibility = bmp is null ? Visibility.Collapsed : Visibility.Visible;
            session.NotifyPreviewRendered(vm.PageNumber, bmp);
        }
        catch (Exception ex)
        {
            // On failure the previous Source stays shown.
            Logger.Log($"[对象编辑] 第 {vm.PageNumber + 1} 页预览渲染失败: {ex.Message}");
        }
    }
}
