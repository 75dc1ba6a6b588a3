/*
 * Runs an object-editing session over one open PDF and shows its result as a preview layer on each
 * page view. A single static Current session is created by Start and released by End. Each edit
 * pushes a deep copy of all pending per-page edits onto the undo stack, changes them, then calls
 * Changed. Changed bumps that page's version, which keys the background object cache, and raises
 * PageChanged and StateChanged. ObjectPreviewImage binds to the current session when loaded and
 * re-renders its page's bitmap on PageChanged for that page. It reports each bitmap back through
 * NotifyPreviewRendered so LastPreview can hand it out later.
 */
using PdfAnnotator.Engine;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;

// 对象编辑运行期。编辑状态绑定到会话，不绑定视觉树：
//   - ObjectEditSession      —— 文档 + 每页待保存编辑 + 撤销栈 + 对象缓存 + 全局选中；
//   - ObjectPreviewImage     —— 覆盖在每个 PdfPageViewModel 上的预览层，按该页自己的 RotateTransform 摆放。
namespace PdfAnnotator.ObjectEdit
{
    public sealed class ObjectEditSession : IDisposable
    {
        // 全局当前会话（进入/退出编辑模式控制）。退出时释放；切换文档时应先退出编辑模式防止竞态。
        public static ObjectEditSession? Current { get; private set; }

        /// <summary>
        /// Opened in the constructor; Dispose releases it only after pending background snapshot
        /// and render tasks have settled.
        /// </summary>
        private readonly PdfObjectDocument _doc;
        private bool _disposed;

        public string Path { get; }

        public event Action<int>? PageChanged;
        public event Action? StateChanged;       // 未保存状态 / 撤销栈 / 选中集合变化
        public event Action? Edited;             // 用户在画布上编辑（移动/删除/插入/改文字）
        public event Action? SelectionChanged;   // 选中集合变化（视觉框选）

        // 会话模式激活（文字工具在工具栏上被选中）。预览并非由此门控，只和页面适配程度有关（见 ObjectPreviewImage.Refresh）。
        public static bool ToolActive { get; private set; }
        public static event Action? ToolActiveChanged;
        /// <summary>
        /// ToolActiveChanged fires only on a real change, so repeating the current value is silent.
        /// </summary>
        public static void SetToolActive(bool on)
        {
            if (ToolActive == on) return;
            ToolActive = on;
            ToolActiveChanged?.Invoke();
        }

        // 每页待保存的编辑
        private Dictionary<int, PageObjectEdits> _edits = new();
        // 撤销步骤：记录"修改前"的整体编辑快照；按文档操作顺序全局维护。
        private readonly Stack<Dictionary<int, PageObjectEdits>> _undo = new();
        private readonly Stack<Dictionary<int, PageObjectEdits>> _redo = new();
        /// <summary>
        /// Per-page edit counter bumped by Changed; a page with no entry reads as 0. It tags cached
        /// snapshots, so any edit invalidates that page's cache.
        /// </summary>
        private readonly Dictionary<int, int> _versions = new();
        /// <summary>
        /// One capture task per page, paired with the version it was started for.
        /// </summary>
        private readonly Dictionary<int, (int Version, Task<PageObjectSnapshot> Task)> _objects = new();
        /// <summary>
        /// In-flight preview renders, tracked so Dispose can wait for them; finished ones are
        /// pruned whenever a new render starts.
        /// </summary>
        private readonly List<Task<PageObjectSnapshot>> _renders = new();

        // 最近一次预览位图，挂载时先填上避免闪烁
        private readonly Dictionary<int, BitmapSource> _previews = new();

        public int SelectedPage { get; private set; } = -1;
        private readonly HashSet<string> _selected = new();

        private ObjectEditSession(string path)
        {
            Path = path;
            // If opening throws, no session exists, and Current stays null because Start already
            // ran End.
            _doc = PdfObjectDocument.Open(path);
        }

        // start 之前应已调 End。
        public static ObjectEditSession Start(string path)
        {
            // Ending the previous session first keeps at most one session holding an open
            // document.
            End();
            Current = new ObjectEditSession(path);
            CurrentChanged?.Invoke();
            return Current;
        }

        // 释放并清空 Current。文档退出时也要调，防止活引用不释放锁住磁盘文件。
        public static event Action? CurrentChanged;
        public static void End()
        {
            var s = Current;
            if (s is null) return;
            // Current is cleared before disposal, so CurrentChanged handlers and later lookups
            // already see no session.
            Current = null;
            s.Dispose();
            CurrentChanged?.Invoke();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Gathers both cached captures and preview renders. The document is disposed on a pool
            // thread once all of them have completed or faulted, so no background Snapshot call
            // runs against a disposed document. Dispose itself returns at once.
            var pending = _objects.Values.Select(v => v.Task).Concat(_renders).ToArray();
            Task.Run(async () =>
            {
                try { await Task.WhenAll(pending); } catch { /* 页面删除与编辑器退出可能竞争，都是尽力释放 */ }
                _doc.Dispose();
            });
        }

        /// <summary>
        /// A page whose entry exists but is empty, such as after deleting its only inserted image,
        /// does not count as dirty.
        /// </summary>
        public bool IsDirty
            => _edits.Values.Any(e => !e.IsEmpty);
        public int DirtyPageCount
            => _edits.Values.Count(e => !e.IsEmpty);
        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;
        /// <summary>
        /// Returns the live object rather than a copy; the background callers in this class clone
        /// it before use.
        /// </summary>
        public PageObjectEdits? EditsFor(int page)
            => _edits.TryGetValue(page, out var e) && !e.IsEmpty ? e : null;

        // 去掉空页的深拷贝，用于保存
        public Dictionary<int, PageObjectEdits> SnapshotEdits()
            => Clone(_edits)
                .Where(p => !p.Value.IsEmpty)
                .ToDictionary(p => p.Key, p => p.Value);
        // 逐页深拷贝
        private static Dictionary<int, PageObjectEdits> Clone(Dictionary<int, PageObjectEdits> src)
            => src.ToDictionary(p => p.Key, p => p.Value.Clone());

        // 把当前状态压入撤销栈并清空重做栈。必须在改之前调用。
        private PageObjectEdits Mutable(int page)
        {
            // The copy must be taken before any change so undo restores the pre-edit state. Any
            // new edit drops the redo history.
            _undo.Push(Clone(_edits));
            _redo.Clear();
            Edited?.Invoke();
            // The page entry is created after the snapshot, so undoing the first edit on a page
            // restores a dictionary without that page.
            if (!_edits.TryGetValue(page, out var edits)) _edits[page] = edits = new PageObjectEdits();
            return edits;
        }

        private void Changed(IEnumerable<int> pages)
        {
            foreach (var p in pages.Distinct())
            {
                // Raising the version makes the next GetObjectsAsync for this page recapture
                // instead of reusing the cached task.
                _versions[p] = Version(p) + 1;
                PageChanged?.Invoke(p);
            }
            StateChanged?.Invoke();
        }

        public int Version(int page) => _versions.TryGetValue(page, out var v) ? v : 0;

        // ---- 编辑操作 ----
        // displayTransform：显示坐标中的仿射，经 userToDisplay 换算为用户空间中的等价变换。

        public void Transform(int page, IReadOnlyCollection<PageObjectInfo> objects,
                              Affine displayTransform, Affine userToDisplay)
        {
            // Returns without pushing an undo step when there is nothing to move, the move is
            // identity, or display coordinates cannot be mapped back.
            if (objects.Count == 0 || displayTransform.IsIdentity || !userToDisplay.IsInvertible) return;
            // 用户空间中的等价变换：先到显示坐标，施加 displayTransform，再退回。
            var substituted = userToDisplay * displayTransform * userToDisplay.Invert();
            var edits = Mutable(page);
            foreach (var o in objects)
            {
                // Text replacements carry no matrix. Only their anchor is passed through
                // displayTransform, and every size field is multiplied by the absolute A
                // component. For example, A = 1.5 turns a 12-point font into 18.
                if (o.ReplaceId is { } rid)
                {
                    var r = edits.Replaced.Find(x => x.Id == rid);
                    if (r is null) continue;
                    var (nx, ny) = displayTransform.Apply(r.X, r.Baseline);
                    var s = Math.Abs(displayTransform.A);
                    r.X = nx; r.Baseline = ny;
                    r.FontSize *= s; r.Width *= s; r.LineHeight *= s; r.Indent *= s; r.FirstIndent *= s;
                }
                else if (o.InsertId is { } id)
                {
                    int i = edits.Inserted.FindIndex(x => x.Id == id);
                    // Inserted images are swapped for a copy whose matrix has the substitute
                    // appended, so successive moves compose.
                    if (i >= 0) edits.Inserted[i] = edits.Inserted[i].CloneWith(edits.Inserted[i].Matrix * substituted);
                }
                else
                {
                    // Original objects accumulate one matrix per index. Each call multiplies the
                    // stored matrix by the new one, starting from identity, so two drags add up.
                    edits.Transforms[o.Index] = (edits.Transforms.TryGetValue(o.Index, out var acc)
                        ? acc
                        : Affine.Identity) * substituted;
                }
            }
            Changed([page]);
        }

        public void Remove(int page, IReadOnlyCollection<PageObjectInfo> objects)
        {
            // An empty selection pushes no undo step.
            if (objects.Count == 0) return;
            var edits = Mutable(page);
            foreach (var o in objects)
            {
                if (o.ReplaceId is { } rid)
                    edits.Replaced.RemoveAll(x => x.Id == rid);
                else if (o.InsertId is { } id)
                    edits.Inserted.RemoveAll(x => x.Id == id);
                else
                {
                    // Originals are only marked removed; any pending transform for the index is
                    // dropped because it would no longer show.
                    edits.Removed.Add(o.Index);
                    edits.Transforms.Remove(o.Index);
                }
            }
            // Selection is cleared because its keys may name objects that are now gone.
            ClearSelection();
            Changed([page]);
        }

        // 跨页批量删除（框选一次性选中的）。用单步撤销记录。
        public void RemoveAcross(IReadOnlyDictionary<int, List<int>> targets)
        {
            if (targets.Count == 0) return;
            // The same steps as Mutable, taken once for all target pages, so the whole batch
            // undoes as one step.
            _undo.Push(Clone(_edits));
            _redo.Clear();
            Edited?.Invoke();
            foreach (var (p, indices) in targets)
            {
                // Targets are original object indices only, so they always go to Removed, never to
                // Replaced or Inserted.
                if (!_edits.TryGetValue(p, out var edits)) _edits[p] = edits = new PageObjectEdits();
                foreach (var i in indices)
                {
                    edits.Removed.Add(i);
                    edits.Transforms.Remove(i);
                }
            }
            ClearSelection();
            Changed(targets.Keys);
        }

        public Guid Insert(int page, byte[] data, int pixelWidth, int pixelHeight,
                           Rect displayRect, Affine userToDisplay)
        {
            // Maps the unit square onto displayRect with y flipped, so (0,0) lands at bottom-left.
            // Example: Left 10, Top 20, size 100×50 gives Affine(100, 0, 0, -50, 10, 70).
            // Composing with the inverse of userToDisplay turns it into a user-space placement.
            var displayMatrix = new Affine(displayRect.Width, 0, 0, -displayRect.Height,
                                            displayRect.Left, displayRect.Bottom);
            var img = new InsertedImage
            {
                Data = data, PixelWidth = pixelWidth, PixelHeight = pixelHeight,
                Matrix = displayMatrix * userToDisplay.Invert(),
            };
            // Mutable pushes the undo snapshot before the image is added.
            Mutable(page).Inserted.Add(img);
            Changed([page]);
            return img.Id;
        }

        /// <summary>
        /// A clone is returned so that changes by the caller cannot skip the undo history.
        /// </summary>
        public TextReplacement? Replacement(int page, Guid id)
            => _edits.TryGetValue(page, out var e) ? e.Replaced.Find(x => x.Id == id)?.Clone() : null;

        // 用改写结果替换原位文字。重复提交 ID 相同的替换时覆盖。
        public void Rewrite(int page, IReadOnlyCollection<PageObjectInfo> originals, TextReplacement replacement)
        {
            var edits = Mutable(page);
            // Only real original objects are hidden; entries with a negative index, an existing
            // replacement or an insertion are left alone.
            foreach (var o in originals.Where(o => o.Index >= 0 && o.ReplaceId is null && o.InsertId is null))
            {
                edits.Removed.Add(o.Index);
                edits.Transforms.Remove(o.Index);
            }
            // Resubmitting with the same Id overwrites in place, so repeated rewrites keep a
            // single replacement entry.
            int rep = edits.Replaced.FindIndex(x => x.Id == replacement.Id);
            if (rep >= 0) edits.Replaced[rep] = replacement.Clone();
            else edits.Replaced.Add(replacement.Clone());
            // The new replacement becomes the selection, keyed through a PageObjectInfo carrying
            // only its ReplaceId.
            Select(page, [new PageObjectInfo { ReplaceId = replacement.Id }.Key]);
            Changed([page]);
        }

        public void Undo() => Step(_undo, _redo);
        public void Redo() => Step(_redo, _undo);

        /// <summary>
        /// Undo and redo share this routine: pop a state from one stack, push the current state
        /// onto the other, install the popped state.
        /// </summary>
        private void Step(Stack<Dictionary<int, PageObjectEdits>> from, Stack<Dictionary<int, PageObjectEdits>> to)
        {
            if (from.Count == 0) return;
            var prev = from.Pop();
            to.Push(Clone(_edits));
            // Pages present in either state are refreshed. Undoing the first insert on page 3
            // restores a state without page 3, but page 3 is still listed from the current edits.
            var affected = _edits.Keys.Concat(prev.Keys).Distinct().ToList();
            // The popped dictionary is installed without copying; it was already a private deep
            // copy and is no longer on either stack.
            _edits = prev;
            ClearSelection();
            Changed(affected);
        }

        // ---- 对象捕获 ----

        // 当页对象在后台捕获，按页与编辑版本缓存。
        public Task<PageObjectSnapshot> GetObjectsAsync(int page)
        {
            int version = Version(page);
            // A hit returns the same task, which may still be running, so concurrent callers share
            // one capture.
            if (_objects.TryGetValue(page, out var cached) && cached.Version == version)
                return cached.Task;
            // Edits are cloned so the background capture works on a fixed state even if the user
            // keeps editing.
            var edits = EditsFor(page)?.Clone();
            var task = Task.Run(() => _doc.Snapshot(page, edits, 0));
            _objects[page] = (version, task);
            return task;
        }

        // pixelsPerPoint 相对该页的坐标系逻辑单位；由调用方（当前视图的缩放）给出。
        public async Task<BitmapSource?> RenderPreviewAsync(int page, double pixelsPerPoint)
        {
            var edits = EditsFor(page)?.Clone();
            // A page with no pending edits yields null without starting a render.
            if (edits is null) return null;
            _renders.RemoveAll(t => t.IsCompleted);
            var render = Task.Run(() => _doc.Snapshot(page, edits, pixelsPerPoint));
            _renders.Add(render);
            var bmp = (await render).Bitmap;
            // Wraps the raw buffer at 4 bytes per pixel as stride. Freezing makes the bitmap
            // immutable and usable from other threads.
            var src = BitmapSource.Create(bmp.Width, bmp.Height, 96, 96,
                                          PixelFormats.Bgr32, null, bmp.Bgra, bmp.Width * 4);
            src.Freeze();
            return src;
        }

        public event Action<int>? PreviewRendered;
        // ObjectPreviewImage 每次刷新后通知。
        public void NotifyPreviewRendered(int page, BitmapSource? bmp)
        {
            // A null removes the stored bitmap, so LastPreview does not return a stale preview
            // after a page's edits are gone.
            if (bmp is not null) _previews[page] = bmp; else _previews.Remove(page);
            PreviewRendered?.Invoke(page);
        }

        public BitmapSource? LastPreview(int page)
            => _previews.TryGetValue(page, out var b) ? b : null;

        // ---- 选择（文档级，同一时刻只选中一页上的对象）----
        // keys 使用 PageObjectInfo.Key。

        public IReadOnlyCollection<string> SelectedKeys => _selected;

        public void Select(int page, IEnumerable<string> keys)
        {
            var list = keys.ToList();
            // Same page and same keys means no change, so no SelectionChanged fires. An empty list
            // always sets SelectedPage to -1.
            if (SelectedPage == page && _selected.SetEquals(list)) return;
            SelectedPage = list.Count > 0 ? page : -1;
            _selected.Clear();
            _selected.UnionWith(list);
            SelectionChanged?.Invoke();
        }

        public void ClearSelection() => Select(-1, []);

        // ---- 图片解码 ----

        // 使用 WPF 图片解码探测插入图片的字节和像素宽高。
        public static (byte[] Data, int Width, int Height)? ProbeImage(byte[] data)
        {
            try
            {
                // Any decoding exception, or a first frame with zero size, gives null. On success
                // the input bytes are returned unchanged beside the first frame's pixel size.
                using var ms = new MemoryStream(data, writable: false);
                var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.DelayCreation,
                                                   BitmapCacheOption.None);
                var frame = decoder.Frames[0];
                if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0) return null;
                return (data, frame.PixelWidth, frame.PixelHeight);
            }
            catch { return null; }
        }

        public static byte[] EncodePng(BitmapSource source)
        {
            var enc = new PngBitmapEncoder();
            // Writes only the given bitmap as a single PNG frame.
            enc.Frames.Add(BitmapFrame.Create(source));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        public static readonly string[] ImageExtensions =
            [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];
    }

    // 编辑会话的页面预览层：该页有待保存的编辑时显示编辑后的页面位图，否则隐藏；不参与命中测试。
    public class ObjectPreviewImage : Image
    {
        private PdfPageViewModel? _vm;
        private ObjectEditSession? _session;
        /// <summary>
        /// Debounces resize: each SizeChanged restarts it, so the scale is checked 300 ms after the
        /// last resize.
        /// </summary>
        private readonly DispatcherTimer _resizeTimer;
        /// <summary>
        /// Scale at which the current Source was rendered, compared against the live scale on each
        /// debounce tick.
        /// </summary>
        private double _renderedScale;
        /// <summary>
        /// Increased by each Refresh; an awaited render applies only if its number is still the
        /// latest.
        /// </summary>
        private int _request;
        private readonly RotateTransform _rotate = new();

        public ObjectPreviewImage()
        {
            // Fill stretches a bitmap rendered at an older scale over the whole page until a
            // re-render replaces it.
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
                // Re-renders only outside a band. If rendered at 2.0, that means above 2.5 or
                // below 1.0; smaller zoom changes just stretch the existing bitmap.
                if (Source is not null && (scale > _renderedScale * 1.25 || scale < _renderedScale * 0.5))
                    Refresh();
            };

            // Re-attaches whenever the page view model changes, including when a page container is
            // reused for another page.
            DataContextChanged += (_, _) => Attach(DataContext as PdfPageViewModel);
            Loaded += (_, _) =>
            {
                // Subscriptions to static and shared events are made on Loaded and undone on
                // Unloaded, because those events would otherwise keep unloaded controls
                // referenced.
                ObjectEditSession.CurrentChanged += OnSessionChanged;
                ThemeManager.Instance.PropertyChanged += Theme_Changed;
                ApplyTheme();
                OnSessionChanged();
            };
            Unloaded += (_, _) =>
            {
                ObjectEditSession.CurrentChanged -= OnSessionChanged;
                ThemeManager.Instance.PropertyChanged -= Theme_Changed;
                // Dropping the session removes the PageChanged handler.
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
            if (e.PropertyName == nameof(ThemeManager.IsDarkTheme))
            {
                ApplyTheme();
            }
        }

        private void ApplyTheme()
        {
            if (!ThemeManager.Instance.IsDarkTheme)
            {
                Effect = null;
                return;
            }

            // Reuses an existing effect instance and only updates its photo regions.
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
            // Rotation is set before Refresh, so a new preview appears in the page's orientation.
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
            // Ignored until loaded; the Loaded handler calls this again.
            if (!IsLoaded) return;
            Bind(ObjectEditSession.Current);
            Refresh();
        }

        private void Bind(ObjectEditSession? session)
        {
            // The reference check prevents subscribing twice to the same session.
            if (ReferenceEquals(_session, session)) return;
            if (_session is not null) _session.PageChanged -= Session_PageChanged;
            _session = session;
            if (_session is not null) _session.PageChanged += Session_PageChanged;
        }

        private void Session_PageChanged(int page)
        {
            // Only edits on this control's own page trigger a re-render.
            if (_vm is not null && page == _vm.PageNumber)
                Refresh();
        }

        // 预览位图的逻辑单位 -> 屏幕像素，取该页的实际比例
        private double PixelsPerPoint()
        {
            var vm = _vm;
            // A zero result means sizes are not known yet; Refresh skips rendering in that case.
            if (vm is null || vm.BaseLogicalWidth <= 0) return 0;
            bool rot = vm.Rotation == 90 || vm.Rotation == 270;
            // At 90 or 270 degrees the displayed width spans the page's base height. Example: 1224
            // DIP shown for base 612 gives zoom 2. With 96/72 and a DPI scale of 1.5, that yields
            // 4 pixels per point, clamped to the 0.5–8 range.
            double zoom = vm.PageWidth / (rot ? vm.BaseLogicalHeight : vm.BaseLogicalWidth);
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            return Math.Clamp(zoom * 96.0 / 72.0 * dpi, 0.5, 8.0);
        }

        private async void Refresh()
        {
            // The request number, session and view model are captured before the await, because
            // all three can change while the render runs.
            int request = ++_request;
            var session = _session;
            var vm = _vm;
            if (session is null || vm is null || session.EditsFor(vm.PageNumber) is null)
            {
                Source = null;
                Visibility = Visibility.Collapsed;
                // Reporting null lets the session drop its cached preview for this page.
                if (session is not null && vm is not null)
                    session.NotifyPreviewRendered(vm.PageNumber, null);
                return;
            }
            // 按画布当前的显示比例渲染预览，缩小视图时尺寸随之变小，控制内存消耗。
            var scale = PixelsPerPoint();
            // Without usable metrics the current Source is left as is rather than hidden.
            if (scale <= 0) return;
            try
            {
                var bmp = await session.RenderPreviewAsync(vm.PageNumber, scale);
                // The result is discarded if a newer Refresh started or the session was swapped
                // during the render.
                if (request != _request || !ReferenceEquals(session, _session)) return;
                Source = bmp;
                _renderedScale = scale;
                Visibility = bmp is null ? Visibility.Collapsed : Visibility.Visible;
                session.NotifyPreviewRendered(vm.PageNumber, bmp);
            }
            catch (Exception ex)
            {
                // A failed render is only logged, leaving the previous bitmap in place; the page
                // number is shown one-based.
                Logger.Log($"[对象编辑] 第 {vm.PageNumber + 1} 页预览渲染失败: {ex.Message}");
            }
        }
    }
}
