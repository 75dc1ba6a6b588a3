/*
 * Runs the shell menu's merge, convert and split actions in a short-lived process. Every new PDF
 * is saved into its own numbered folder under a staging directory, and plan.txt records which
 * originals to move away and where each staged file belongs. Run clears expired batches,
 * normalises the selection and may hand a merge to a window that already has the target open.
 * Otherwise it dispatches to one operation, which fills a Plan and saves the plan file only when
 * something changed. Notices go through QuickNoticeWindow, which forwards text over a per-user
 * named pipe to an existing notice or shows one itself and listens for more.
 */
using System.IO;
using System.Threading;
using System.Windows;
using PdfAnnotator.Localization;
using PdfSharp.Pdf;

namespace PdfAnnotator;

/// <summary>
/// 资源管理器右键菜单「合并 / 转换 / 拆分」在子进程里执行的逻辑。
/// 
/// 设计原则：一次选择造成的文件变动构成一个「批次」，完全写在暂存目录里；
/// 对原文件只有两种操作：移走（可还原）、新建（删批次即可）。这样无论执行到哪一步进程被杀，
/// 撤销（Ctrl+Z）都能精确地恢复到操作之前的状态。
/// </summary>
public static class QuickFileOps
{
    /// <summary>暂存批次的保留天数，过期的批次在下次运行时删除。</summary>
    public const int KeepDays = 30;

    /// <summary>
    /// Run's exit code when an open window took the merge; the other codes are 0 (plan written), 1
    /// (exception shown) and 2 (nothing to do).
    /// </summary>
    const int HandledByWindow = 3;

    /// <summary>
    /// IsImage compares these ignoring case, so "Scan.JPG" counts as an image.
    /// </summary>
    static readonly string[] ImageExtensions =
        { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

    /// <summary>操作暂存区的固定位置。</summary>
    public static string UndoRoot => Path.Combine(AppPaths.LocalDir, "undo");

    public static bool IsImage(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static bool IsPdf(string path) =>
        string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Errors from any step, including unknown op names, are caught below, logged and shown in a
    /// message box, and the method returns 1.
    /// </summary>
    public static int Run(string op, string staging, IReadOnlyList<string> files)
    {
        try
        {
            CleanOldBatches();
            Directory.CreateDirectory(staging);
            var plan = new Plan(staging);
            // Missing paths are dropped, the rest become full paths and case-insensitive
            // duplicates are removed, so "a.pdf" and "A.PDF" in one selection give a single entry.
            var valid = files.Where(File.Exists).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // 取第一个文件若已在 SyreVo 打开，则把它交给那个窗口处理（可编辑合并）。
            if (op == "merge" && valid.Count >= 2 && IsPdf(valid[0]))
            {
                // False means the target is not open in a window or there is nothing to append, so
                // the disk merge below still runs.
                if (TryMergeInOpenWindow(valid))
                    return HandledByWindow;
            }

            switch (op)
            {
                case "merge": Merge(plan, valid); break;
                case "convert": Convert(plan, valid); break;
                case "split": Split(plan, valid); break;
                default: throw new ArgumentException(Loc.F("未知的快捷操作：{0}", op));
            }
            // An empty plan writes no plan.txt, so ShowDone for this staging folder would show
            // only its default title.
            if (plan.In.Count == 0 && plan.Away.Count == 0)
            {
                ShowInfo(plan.Message.Length > 0 ? plan.Message : Loc.T("没有需要处理的文件"), ToastKind.Info);
                return 2;
            }
            // Written only after every staged PDF has been saved; an exception before this leaves
            // staged files but no plan.
            plan.Write();
            Logger.Log($"[快捷操作] {op}：移走 {plan.Away.Count} 个，新增 {plan.In.Count} 个，暂存 {staging}");
            return 0;
        }
        catch (Exception ex)
        {
            Logger.LogError("[快捷操作] " + op + " 失败", ex);
            ThemedMessageBox.Show(Loc.F("处理失败：{0}", ex.Message), "SyreVo",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    // ---------------- 合并 ----------------

    static void Merge(Plan plan, List<string> files)
    {
        // Needs a target plus at least one other entry; MergeSources then filters that entry down
        // to PDFs and images.
        if (files.Count < 2) throw new InvalidOperationException(Loc.T("没有可合并的文件"));
        var target = files[0];
        var sources = MergeSources(files);
        if (sources.Count == 0) throw new InvalidOperationException(Loc.T("没有可合并的 PDF 或图片"));

        var folder = Path.GetDirectoryName(target)!;
        var targetIsPdf = IsPdf(target);
        // 合并到 PDF：结果沿用最前那个文件的名字（原文件移走，由合并结果顶替）。
        var name = targetIsPdf
            ? plan.ReserveName(folder, Path.GetFileName(target), awayFreed: true)
            : plan.ReserveName(folder, Path.GetFileNameWithoutExtension(target) + ".pdf");
        var staged = plan.StagedPath(name);

        using (var doc = PdfSharpUtil.NewDocument())
        {
            // The target's pages come first, then each source in selection order.
            foreach (var f in files.Take(1).Concat(sources))
                AppendFile(doc, f);
            doc.Save(staged);
        }

        // Every input is moved away, including an image target, since its content now lives in the
        // merged PDF.
        plan.Away.Add(target);
        plan.Away.AddRange(sources);
        plan.In.Add((staged, folder));
        plan.Message = targetIsPdf
            ? Loc.F("已将 {0} 个文件追加到 {1}（Ctrl+Z 可撤销）", sources.Count, name)
            : Loc.F("已将 {0} 与 {1} 个文件合并为 {2}（Ctrl+Z 可撤销）", Path.GetFileName(target), sources.Count, name);
    }

    /// <summary>选中列表中可追加的文件（PDF / 图片，排除作为合并目标的第一个）。</summary>
    static List<string> MergeSources(List<string> files) =>
        files.Skip(1).Where(f => (IsPdf(f) || IsImage(f)) && !SamePath(f, files[0])).ToList();

    /// <summary>
    /// 取第一个文件若正在 SyreVo 中打开，把余下的文件交给那个窗口，在其中接到文档末尾。
    /// 已处理（成功或主动回报的失败）返回 true；未被占用返回 false，由调用方走磁盘合并流程。
    /// </summary>
    static bool TryMergeInOpenWindow(List<string> files)
    {
        var sources = MergeSources(files);
        if (sources.Count == 0) return false;

        var target = files[0];
        var fileName = Path.GetFileName(target);
        // Any answer other than NotOpen ends the quick action here.
        var answer = FileInstanceRegistry.RequestMerge(target, sources);
        if (answer == FileInstanceRegistry.MergeAnswer.NotOpen) return false;

        Logger.Log($"[快捷操作] merge：{fileName} 正在 SyreVo 里打开，交给窗口处理，结果 {answer}");
        if (answer == FileInstanceRegistry.MergeAnswer.Busy)
            ShowInfo(Loc.F("「{0}」正在 SyreVo 中处理，未能合并。请处理完成后重试。", fileName),
                ToastKind.Warning);
        else if (answer == FileInstanceRegistry.MergeAnswer.Failed)
            ShowInfo(Loc.F("「{0}」已在 SyreVo 中打开，但窗口无响应，未能合并。", fileName),
                ToastKind.Warning);
        // Busy and Failed also return true after their warning, so no disk merge runs and Run
        // returns HandledByWindow.
        return true;
    }

    // ---------------- 转换 ----------------

    static void Convert(Plan plan, List<string> files)
    {
        // 每张图片单独成一个 PDF，文件名不变（扩展名换成 .pdf）；原图移走。
        var images = files.Where(IsImage).ToList();
        // Files that are not images are ignored; each image is appended as the only page of its
        // own new document.
        foreach (var img in images)
        {
            var folder = Path.GetDirectoryName(img)!;
            var name = plan.ReserveName(folder, Path.GetFileNameWithoutExtension(img) + ".pdf");
            var staged = plan.StagedPath(name);
            using (var doc = PdfSharpUtil.NewDocument())
            {
                AppendFile(doc, img);
                doc.Save(staged);
            }
            plan.Away.Add(img);
            plan.In.Add((staged, folder));
        }
        // plan.In[0] is only read in the single-image case, where exactly one entry was added.
        plan.Message = images.Count == 1
            ? Loc.F("已转换为 {0}（Ctrl+Z 可撤销）", Path.GetFileName(plan.In[0].target))
            : Loc.F("已将 {0} 张图片转换为 PDF（Ctrl+Z 可撤销）", images.Count);
    }

    // ---------------- 拆分 ----------------

    static void Split(Plan plan, List<string> files)
    {
        var produced = 0;
        var singles = 0;
        foreach (var file in files.Where(IsPdf))
        {
            // 以只读方式打开：拆分只从原文抽取页面，绝不改写原文件。
            using var src = PdfSharpUtil.OpenForImport(file);
            // A one-page PDF is only counted, so the message can say why nothing was produced.
            if (src.PageCount <= 1) { singles++; continue; }

            var folder = Path.GetDirectoryName(file)!;
            var baseName = Path.GetFileNameWithoutExtension(file);
            for (var i = 0; i < src.PageCount; i++)
            {
                // "report.pdf" with 3 pages yields report_1.pdf to report_3.pdf, or "report_1
                // (1).pdf" if that name is already taken.
                var name = plan.ReserveName(folder, $"{baseName}_{i + 1}.pdf");
                var staged = plan.StagedPath(name);
                using var one = PdfSharpUtil.NewDocument();
                // The page is copied from src, which stays open until after one is saved.
                one.AddPage(src.Pages[i]);
                one.Save(staged);
                // 原文件不动，不移走。
                plan.In.Add((staged, folder));
                produced++;
            }
        }
        // Produced files take precedence; otherwise the message distinguishes single-page PDFs
        // from no PDFs at all.
        plan.Message = produced > 0
            ? Loc.F("已拆分为 {0} 个单页文件，原文件保留（Ctrl+Z 可撤销）", produced)
            : singles > 0 ? Loc.T("只有 1 页，无需拆分") : Loc.T("没有可拆分的 PDF");
    }

    /// <summary>把一个文件（PDF 或图片）的页面/图片追加到目标文档末尾。</summary>
    static void AppendFile(PdfSharp.Pdf.PdfDocument doc, string file)
    {
        if (IsPdf(file))
        {
            using var src = PdfSharpUtil.OpenForImport(file);
            foreach (PdfPage page in src.Pages) doc.AddPage(page);
        }
        else
        {
            // 图片直接创建在目标文档里，不另外起一份 PdfDocument。
            var image = PdfSharpUtil.CreateImage(doc, File.ReadAllBytes(file));
            // The page size comes from the image's pixel size, so each image gets a page sized for
            // that image.
            var (pageW, pageH) = ImagePdfSize.PageSize(image.PixelWidth, image.PixelHeight);
            PdfSharpUtil.AddImagePage(doc, image, pageW, pageH);
        }
    }

    // ---------------- 通知（复用应用内置带深浅色与样式的 Toast 弹窗） ----------------

    /// <summary>读取批次记录里的消息并显示完成通知；读不到时显示默认标题。</summary>
    public static void ShowDone(string staging)
    {
        var title = Loc.T("处理完成");
        try
        {
            // Read back in UTF-16, the encoding Plan.Write uses.
            var line = File.ReadAllLines(Path.Combine(staging, "plan.txt"), System.Text.Encoding.Unicode)
                .FirstOrDefault(l => l.StartsWith("MSG\t", StringComparison.Ordinal));
            // Drops the 4-character "MSG\t" prefix; a missing or unreadable plan.txt keeps the
            // default title.
            if (line != null) title = line[4..];
        }
        catch { }
        ShowInfo(title);
    }

    /// <summary>
    /// 操作完成提示（合并/拆分/转换都复用同一个弹窗）。
    /// 存在时不新开一个弹窗：把消息交给已有的那个，4 秒计时重新开始，标题变为「已完成 N 项」。
    /// 这样工作流多发几个快捷操作时不会叠出一摞弹窗。
    /// </summary>
    static void ShowInfo(string message, ToastKind kind = ToastKind.Success)
    {
        // Blocks until the notice closes or has been forwarded; failures are only logged, so a
        // notice problem never changes Run's exit code.
        try { QuickNoticeWindow.ShowAndWait(message, kind); }
        catch (Exception ex) { Logger.Log("[快捷操作] 通知显示失败: " + ex.Message); }
    }

    // ---------------- 工具 ----------------

    static void CleanOldBatches()
    {
        CleanOldBatches(UndoRoot);
        // 顺手收掉旧位置的残留。
        var legacy = AppPaths.LegacyLocalDir;
        if (!Directory.Exists(legacy)) return;
        CleanOldBatches(Path.Combine(legacy, "undo"));
        // The legacy pdfium folder is removed recursively; the undo and legacy folders use
        // non-recursive deletes, which only succeed once empty, so unexpired legacy batches
        // survive.
        try { Directory.Delete(Path.Combine(legacy, "pdfium"), true); } catch { }
        try { Directory.Delete(Path.Combine(legacy, "undo")); } catch { }
        try { Directory.Delete(legacy); } catch { }
    }

    static void CleanOldBatches(string root)
    {
        try
        {
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.GetDirectories(root))
            {
                try
                {
                    // Each batch folder has its own try, so one locked folder does not stop the
                    // rest from being removed.
                    if (Directory.GetCreationTime(dir) < DateTime.Now.AddDays(-KeepDays))
                        Directory.Delete(dir, true);
                }
                catch { }
            }
        }
        catch { }
    }

    static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    // ---------------- 批次计划 ----------------

    sealed class Plan
    {
        /// <summary>
        /// _reserved holds every full path handed out in this batch, so two results never get the
        /// same name even before either exists on disk.
        /// </summary>
        readonly string _staging;
        readonly HashSet<string> _reserved = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counter for staging subfolders, one per staged file.
        /// </summary>
        int _slot;

        /// <summary>
        /// Away lists originals to move out; In pairs each staged file with the folder it belongs
        /// in.
        /// </summary>
        public readonly List<string> Away = new();
        public readonly List<(string target, string folder)> In = new();
        public string Message = string.Empty;

        public Plan(string staging) => _staging = staging;

        /// <summary>在目标文件夹里为一个要新建的文件挑一个不冲突的名字；若用来替换一个将被移走的文件则不加序号。</summary>
        public string ReserveName(string folder, string fileName, bool awayFreed = false)
        {
            var name = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            for (var n = 0; ; n++)
            {
                var candidate = n == 0 ? fileName : $"{name} ({n}){ext}";
                var full = Path.Combine(folder, candidate);
                // && binds tighter than ||: a name reserved in this batch is always taken, and an
                // existing file is ignored only for the unnumbered name when awayFreed is set.
                var taken = _reserved.Contains(full)
                            || (File.Exists(full) || Directory.Exists(full)) && (!awayFreed || n != 0);
                if (!taken)
                {
                    _reserved.Add(full);
                    return candidate;
                }
            }
        }

        public string StagedPath(string finalName)
        {
            // A separate numbered folder per file lets two results named "a.pdf" for different
            // destination folders coexist in staging while keeping their final names.
            var dir = Path.Combine(_staging, "new", _slot++.ToString());
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, finalName);
        }

        public void Write()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var f in Away) sb.Append("AWAY\t").Append(f).Append('\n');
            foreach (var (target, folder) in In) sb.Append("IN\t").Append(target).Append('\t').Append(folder).Append('\n');
            // Newlines and tabs become spaces so the message stays one field on one line, as
            // ShowDone expects.
            sb.Append("MSG\t").Append(Message.Replace('\n', ' ').Replace('\t', ' ')).Append('\n');
            File.WriteAllText(Path.Combine(_staging, "plan.txt"), sb.ToString(), System.Text.Encoding.Unicode);
        }
    }
}

/// <summary>
/// 快捷操作（合并 / 拆分 / 转换）的完成通知。
/// 存在时重用这个窗口：追加一行、标题变成「已完成 N 项」，不会叠出好几个弹窗。
/// </summary>
public sealed class QuickNoticeWindow : Window
{
    /// <summary>
    /// How long the notice stays before fading, restarted by each new message and paused while
    /// hovered.
    /// </summary>
    const int ShowMs = 4000;

    /// <summary>
    /// The user name in the pipe name keeps each user's notices separate.
    /// </summary>
    static string PipeName =>
        "SyreVo.QuickNotice." + Environment.UserName;

    /// <summary>
    /// 显示操作完成通知；若已有实例则转交给它，自己返回（短命进程不必陪着等淡出）。
    /// 否则在本进程显示，等窗口关闭才返回，以免进程一结束窗口就没了。
    /// </summary>
    public static void ShowAndWait(string message, ToastKind kind = ToastKind.Success)
    {
        if (TryForward(message)) return;

        var window = new QuickNoticeWindow();
        window._card.SetKind(kind);
        window.Add(message);
        // A nested dispatcher frame keeps the timer, animations and pipe messages running inside
        // this call until Closed stops it.
        var frame = new System.Windows.Threading.DispatcherFrame();
        window.Closed += (_, _) => frame.Continue = false;
        window.Show();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool WaitNamedPipe(string name, uint timeoutMs);

    /// <summary>已有通知窗口在监听时，把消息经命名管道转交给它。</summary>
    static bool TryForward(string message)
    {
        // With no pipe the call fails with some other error, so this process shows its own window;
        // error 121 means a listener exists but its single instance is busy, so a connect is still
        // tried.
        if (!WaitNamedPipe(@"\\.\pipe\" + PipeName, 1) &&
            System.Runtime.InteropServices.Marshal.GetLastWin32Error() != 121 /*ERROR_SEM_TIMEOUT*/)
            return false;
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(
                ".", PipeName, System.IO.Pipes.PipeDirection.Out);
            // Throws on timeout, which makes TryForward return false and the caller show its own
            // window.
            client.Connect(400);
            var bytes = System.Text.Encoding.UTF8.GetBytes(message);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch { return false; }
    }

    async Task ListenAsync()
    {
        while (!_closing.IsCancellationRequested)
        {
            try
            {
                // One instance at a time; each client connection carries exactly one message, read
                // until the client disconnects.
                using var server = new System.IO.Pipes.NamedPipeServerStream(
                    PipeName, System.IO.Pipes.PipeDirection.In, 1,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_closing.Token);
                using var reader = new StreamReader(server, System.Text.Encoding.UTF8);
                var text = (await reader.ReadToEndAsync()).Trim();
                // The await resumes through the dispatcher that started ListenAsync, so Add runs
                // on the window's thread; blank messages are ignored.
                if (text.Length > 0) Add(text);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Logger.Log("[快捷操作通知] 管道监听结束: " + ex.Message); break; }
        }
    }

    readonly NoticeCard _card = new();
    readonly List<string> _messages = new();
    readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(ShowMs),
    };
    readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// Set once by HideAndExit; it blocks new messages and timer restarts during the fade-out.
    /// </summary>
    bool _hiding;

    QuickNoticeWindow()
    {
        Title = "SyreVo";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // Not activating keeps focus where the user was working.
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        _card.Margin = new Thickness(8);
        _card.CloseRequested += () => HideAndExit();
        Content = _card;
        _timer.Tick += (_, _) => HideAndExit();
        _card.MouseEnter += (_, _) => _timer.Stop();
        _card.MouseLeave += (_, _) => { if (!_hiding) _timer.Start(); };
        // SizeToContent grows the window as lines are added, so it is repositioned to stay in the
        // corner.
        SizeChanged += (_, _) => PlaceBottomRight();
        Loaded += (_, _) =>
        {
            PlaceBottomRight();
            _ = ListenAsync();
            BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                0, 1, DesignTokens.MotionBase));
        };
        // Also stops the listener when the window closes without HideAndExit.
        Closed += (_, _) => _closing.Cancel();
    }

    void Add(string message)
    {
        if (_hiding) return;

        _messages.Add(message);
        // From the second message on, the card switches to a list titled with the count.
        if (_messages.Count == 1)
        {
            _card.ShowMessage(message);
        }
        else
        {
            // 各条消息各自成行；若它们自带同一段说明，折成公共说明而不是逐条重复
            var items = _messages.ConvertAll(NoticeCard.Split);
            var first = items[0].detail;
            // A detail is shared only when every message has the same one; otherwise none is
            // shown.
            var commonDetail = items.Exists(p => p.detail != first) ? null : first;
            _card.Show(Localization.Loc.F("已完成 {0} 项", _messages.Count), items.ConvertAll(p => p.message), commonDetail);
        }

        // Each message restarts the full 4-second countdown unless the pointer is over the card.
        _timer.Stop();
        if (!_card.IsMouseOver) _timer.Start();
    }

    void HideAndExit()
    {
        if (_hiding) return;
        _hiding = true;
        _timer.Stop();
        // The listener stops before the fade starts, so a sender arriving now shows its own
        // window.
        _closing.Cancel();
        var anim = new System.Windows.Media.Animation.DoubleAnimation(
            Opacity, 0, DesignTokens.MotionFast);
        // Close raises Closed, which ends the frame ShowAndWait is waiting on.
        anim.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, anim);
    }

    /// <summary>贴在主屏工作区的右下角。</summary>
    void PlaceBottomRight()
    {
        var area = SystemParameters.WorkArea;
        // ActualWidth and ActualHeight keep the window 8 units from the work area's right and
        // bottom edges.
        Left = area.Right - ActualWidth - 8;
        Top = area.Bottom - ActualHeight - 8;
    }
}
