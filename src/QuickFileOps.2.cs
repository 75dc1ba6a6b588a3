/*
 * Runs quick merge, convert-to-PDF and split operations on a list of files, and writes every
 * output PDF into a numbered subfolder of a staging directory rather than beside the originals.
 * Run first removes expired staging batches and reduces the input to distinct existing paths. For
 * a PDF merge it may hand the request to an already open window; otherwise it dispatches to one
 * operation. That operation fills a Plan with the originals to move away, the staged outputs with
 * their destination folders, and a user message. Plan.Write stores that record as plan.txt, and
 * ShowDone later reads its MSG line back for a tray balloon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>资源管理器右键的快捷操作（合并 / 转 PDF / 拆分）。
    /// 结果先写到暂存目录，并记下移走和新增的文件，供撤销使用。</summary>
    public static class QuickFileOps
    {
        /// <summary>临时文件留多久。</summary>
        public const int KeepDays = 30;

        /// <summary>合并请求已交给已打开的同一文件窗口处理</summary>
        private const int HandledByWindow = 3;

        /// <summary>
        /// CleanOldBatches scans the subfolders of this root and deletes those older than KeepDays.
        /// </summary>
        public static string UndoRoot => Path.Combine(AppPaths.LocalDir, "undo");

        private static readonly string[] ImageExtensions =
            { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        /// <summary>
        /// Only the extension is checked, case-insensitively, so "SCAN.PNG" counts as an image
        /// whatever the file actually contains.
        /// </summary>
        public static bool IsImage(string path) =>
            ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

        public static bool IsPdf(string path) =>
            string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

        /// <returns>0 成功；1 失败（已弹窗）；2 没有可处理的文件（已弹窗）；3 已交给已打开的窗口（那边会弹窗）</returns>
        public static int Run(string op, string staging, IReadOnlyList<string> files)
        {
            try
            {
                // Expired batches are purged before every run; CleanOldBatches swallows its own
                // errors, so a locked or unreadable folder never stops the operation.
                CleanOldBatches();
                Directory.CreateDirectory(staging);
                var plan = new Plan(staging);
                // Missing paths are dropped and the rest made absolute and deduplicated
                // case-insensitively, keeping input order, so list[0] is the first existing file
                // given; for example ["a.pdf", "A.PDF", "gone.pdf"] becomes a single entry.
                var list = files.Where(File.Exists).Select(Path.GetFullPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                // The handoff is tried only for a merge of at least two files that starts with a
                // PDF. When it returns true, nothing is written to staging and 3 is returned, even
                // if the window reported Busy or Failed.
                if (op == "merge" && list.Count >= 2 && IsPdf(list[0]) && TryMergeInOpenWindow(list))
                {
                    return HandledByWindow;
                }

                switch (op)
                {
                    case "merge": Merge(plan, list); break;
                    case "convert": Convert(plan, list); break;
                    case "split": Split(plan, list); break;
                    default: throw new ArgumentException(Loc.F("未知的快捷操作：{0}", op));
                }

                // An empty plan, such as split given only single-page PDFs, shows the operation's
                // own message or a default, returns 2 and writes no plan.txt.
                if (plan.In.Count == 0 && plan.Away.Count == 0)
                {
                    ShowInfo(plan.Message.Length > 0 ? plan.Message : Loc.T("没有需要处理的文件"));
                    return 2;
                }

                // The plan is written only after every output file has been saved, so it lists
                // only finished files.
                plan.Write();
                Logger.Log($"[快捷操作] {op}：移走 {plan.Away.Count} 个，新增 {plan.In.Count} 个，暂存 {staging}");
                return 0;
            }
            catch (Exception ex)
            {
                // Every exception ends here, including an unknown op and Merge's
                // InvalidOperationException; it is logged, shown in a modal error box, and Run
                // returns 1.
                Logger.LogError($"[快捷操作] {op} 失败", ex);
                ThemedMessageBox.Show(Loc.F("处理失败：{0}", ex.Message), "OrchidNote",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>第一个文件保留原名为合并后的文件，其余并入其后，都可撤销。</summary>
        private static void Merge(Plan plan, List<string> files)
        {
            // Fewer than two distinct existing files throws, and Run reports this as failure 1.
            if (files.Count < 2)
            {
                throw new InvalidOperationException(Loc.T("没有可合并的文件"));
            }

            var first = files[0];
            var sources = MergeSources(files);
            if (sources.Count == 0)
            {
                throw new InvalidOperationException(Loc.T("没有可合并的 PDF 或图片"));
            }

            var folder = Path.GetDirectoryName(first)!;
            var firstIsPdf = IsPdf(first);
            // A PDF first file reserves its own name with awayFreed, so the merged file takes the
            // place of the original, which is moved away. An image first file such as "photo.jpg"
            // yields "photo.pdf", or "photo (1).pdf" if that already exists.
            var name = firstIsPdf ? plan.ReserveName(folder, Path.GetFileName(first), awayFreed: true)
                                  : plan.ReserveName(folder, Path.GetFileNameWithoutExtension(first) + ".pdf");
            var path = plan.StagedPath(name);

            using (var doc = PdfSharpUtil.NewDocument())
            {
                // The first file always comes first, even when it is an image, followed by the
                // sources in list order. For example, [a.pdf, b.png, c.txt, d.pdf] gives the pages
                // of a, then an image page for b, then the pages of d; c.txt is skipped and left
                // in place.
                foreach (var file in files.Take(1).Concat(sources))
                {
                    AppendFile(doc, file);
                }
                doc.Save(path);
            }

            // Only the first file and the merged sources are recorded as moved away; skipped files
            // are not.
            plan.Away.Add(first);
            plan.Away.AddRange(sources);
            plan.In.Add((path, folder));
            plan.Message = firstIsPdf
                ? Loc.F("已把 {0} 个文件追加到 {1}（Ctrl+Z 可撤销）", sources.Count, name)
                : Loc.F("已把 {0} 与 {1} 个文件合并为 {2}（Ctrl+Z 可撤销）",
                    Path.GetFileName(first), sources.Count, name);
        }

        /// <summary>
        /// Sources are the files after the first that are PDFs or images and do not resolve to the
        /// first file's full path.
        /// </summary>
        private static List<string> MergeSources(List<string> files) =>
            files.Skip(1).Where(f => (IsPdf(f) || IsImage(f)) && !SamePath(f, files[0])).ToList();

        /// <summary>
        /// 首个文件已在某个窗口里打开时，把合并请求交给那个窗口。
        /// </summary>
        private static bool TryMergeInOpenWindow(List<string> files)
        {
            // Without any mergeable source there is nothing to send, so Run falls through to its
            // own merge.
            var sources = MergeSources(files);
            if (sources.Count == 0)
            {
                return false;
            }

            var name = Path.GetFileName(files[0]);
            var answer = FileInstanceRegistry.RequestMerge(files[0], sources);
            // NoWindow means no open window owns the file, so the normal staged merge proceeds.
            if (answer == FileInstanceRegistry.MergeAnswer.NoWindow)
            {
                return false;
            }

            Logger.Log($"[快捷操作] merge：{name} 正在 OrchidNote 里打开，交给窗口处理，结果 {answer}");
            // Any other answer counts as handled; only Busy and Failed show a balloon from this
            // process.
            if (answer == FileInstanceRegistry.MergeAnswer.Busy)
            {
                ShowInfo(Loc.F("「{0}」正在 OrchidNote 里处理（应用页面修改、编辑对象等），没有合并。处理完再拖一次。", name));
            }
            else if (answer == FileInstanceRegistry.MergeAnswer.Failed)
            {
                ShowInfo(Loc.F("「{0}」正在 OrchidNote 里打开，但那个窗口没有回应，没有合并。", name));
            }
            return true;
        }

        private static void Convert(Plan plan, List<string> files)
        {
            // Only images are converted; PDFs and other files are ignored, and each image gets its
            // own PDF in its own staging slot.
            var images = files.Where(IsImage).ToList();
            foreach (var file in images)
            {
                var folder = Path.GetDirectoryName(file)!;
                var name = plan.ReserveName(folder, Path.GetFileNameWithoutExtension(file) + ".pdf");
                var path = plan.StagedPath(name);

                using (var doc = PdfSharpUtil.NewDocument())
                {
                    AppendFile(doc, file);
                    doc.Save(path);
                }

                plan.Away.Add(file);
                plan.In.Add((path, folder));
            }

            // The single-image wording is used only when exactly one image was converted, and it
            // reads the name from the only In entry.
            plan.Message = images.Count == 1
                ? Loc.F("已转换为 {0}（Ctrl+Z 可撤销）", Path.GetFileName(plan.In[0].path))
                : Loc.F("已把 {0} 张图片转换为 PDF（Ctrl+Z 可撤销）", images.Count);
        }

        /// <summary>原文件保留：每页一个新文件。</summary>
        private static void Split(Plan plan, List<string> files)
        {
            // made counts output pages; singles counts PDFs with at most one page, which are
            // skipped.
            int made = 0, singles = 0;
            foreach (var file in files.Where(IsPdf))
            {
                using var doc = PdfSharpUtil.OpenForImport(file);
                if (doc.PageCount <= 1)
                {
                    singles++;
                    continue;
                }

                var folder = Path.GetDirectoryName(file)!;
                var stem = Path.GetFileNameWithoutExtension(file);
                // Output names use one-based page numbers; report.pdf with 3 pages gives
                // report_1.pdf to report_3.pdf, each renamed with " (n)" on conflict. Nothing is
                // added to Away, so the source stays.
                for (int i = 0; i < doc.PageCount; i++)
                {
                    var name = plan.ReserveName(folder, $"{stem}_{i + 1}.pdf");
                    var path = plan.StagedPath(name);

                    using (var part = PdfSharpUtil.NewDocument())
                    {
                        part.AddPage(doc.Pages[i]);
                        part.Save(path);
                    }

                    plan.In.Add((path, folder));
                    made++;
                }
            }

            // Any produced file wins; otherwise a message for single-page input is preferred over
            // one for no PDF at all.
            plan.Message = made > 0
                ? Loc.F("已拆分为 {0} 个单页文件，原文件保留（Ctrl+Z 可撤销）", made)
                : singles > 0 ? Loc.T("只有 1 页，无需拆分") : Loc.T("没有可拆分的 PDF");
        }

        /// <summary>
        /// Every page of a PDF input is imported in order; any other file is treated as an image
        /// and becomes one page.
        /// </summary>
        private static void AppendFile(PdfDocument doc, string file)
        {
            if (IsPdf(file))
            {
                using var src = PdfSharpUtil.OpenForImport(file);
                foreach (PdfPage page in src.Pages)
                {
                    doc.AddPage(page);
                }
                return;
            }

            // 图片页面大小按像素尺寸换算
            var image = PdfSharpUtil.CreateImage(doc, File.ReadAllBytes(file));
            // The page size is derived from the image's pixel width and height by ImagePdfSize.
            var (width, height) = ImagePdfSize.PageSize(image.PixelWidth, image.PixelHeight);
            PdfSharpUtil.AddImagePage(doc, image, width, height);
        }

        /// <summary>读出暂存目录里记下的说明，提示用户结果。</summary>
        public static void ShowDone(string staging)
        {
            // This default is kept if plan.txt is missing, unreadable or has no MSG line.
            var message = Loc.T("处理完成");
            try
            {
                // The file is read as UTF-16 to match the encoding used by Plan.Write; [4..]
                // strips the "MSG\t" prefix.
                var line = File.ReadAllLines(Path.Combine(staging, "plan.txt"), Encoding.Unicode)
                    .FirstOrDefault(l => l.StartsWith("MSG\t", StringComparison.Ordinal));
                if (line != null)
                {
                    message = line[4..];
                }
            }
            catch
            {
                // 显示不出说明也不影响已经保存好的文件
            }
            ShowInfo(message);
        }

        /// <summary>
        /// 托盘气泡提示：这个进程没有界面，普通的模态消息框会突兀地夺走焦点。
        /// </summary>
        private static void ShowInfo(string message)
        {
            try
            {
                // The tray icon lives only for this call and is disposed when the using scope
                // ends, which removes it from the tray.
                using var tip = new System.Windows.Forms.NotifyIcon
                {
                    Visible = true,
                    Icon = System.Drawing.SystemIcons.Information,
                };
                try
                {
                    // The process executable's associated icon replaces the stock information icon
                    // when it can be extracted.
                    var exe = Environment.ProcessPath;
                    if (exe != null)
                    {
                        var icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                        if (icon != null)
                        {
                            tip.Icon = icon;
                        }
                    }
                }
                catch
                {
                    // 图标取不到时用上面的默认图标
                }
                tip.ShowBalloonTip(3000, "OrchidNote", message, System.Windows.Forms.ToolTipIcon.Info);
                // 等气泡显示完再退出，否则进程一结束气泡就没了
                var until = DateTime.Now.AddSeconds(3.5);
                while (DateTime.Now < until)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch
            {
                // 说明弹不出来不影响操作本身的结果
            }
        }

        /// <summary>清掉超过 <see cref="KeepDays"/> 天的批次。比较批次文件夹的创建时间。</summary>
        private static void CleanOldBatches()
        {
            // The current undo root is cleaned first; the legacy location is then cleaned and
            // removed step by step.
            CleanOldBatches(UndoRoot);

            // 旧的存放位置：清理后删除。
            var legacy = AppPaths.LegacyLocalDir;
            if (!Directory.Exists(legacy))
            {
                return;
            }

            CleanOldBatches(Path.Combine(legacy, "undo"));
            try
            {
                // The legacy pdfium folder is deleted recursively, together with its contents.
                Directory.Delete(Path.Combine(legacy, "pdfium"), true);
            }
            catch
            {
                // 仍被进程占用时留到下次启动清理。
            }
            try
            {
                // This non-recursive delete succeeds only once the old batches have all been
                // removed and the folder is empty; the legacy folder itself is removed last for
                // the same reason.
                Directory.Delete(Path.Combine(legacy, "undo"));
            }
            catch
            {
                // 仍被进程占用或不是空目录时留到下次启动清理。
            }
            try
            {
                Directory.Delete(legacy);
            }
            catch
            {
                // 仍有文件或被占用时留到下次启动清理。
            }
        }

        private static void CleanOldBatches(string root)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    return;
                }

                foreach (var dir in Directory.GetDirectories(root))
                {
                    try
                    {
                        // Age is measured from the folder's creation time, so with KeepDays = 30 a
                        // batch created 31 days ago is deleted and one created 29 days ago is
                        // kept. Each folder has its own try so one failure does not stop the rest.
                        if (Directory.GetCreationTime(dir) < DateTime.Now.AddDays(-KeepDays))
                        {
                            Directory.Delete(dir, recursive: true);
                        }
                    }
                    catch
                    {
                        // 有文件被占用时留到下次清理
                    }
                }
            }
            catch
            {
                // 临时目录取不到（权限等）不影响本次操作
            }
        }

        /// <summary>
        /// Both paths are made absolute and compared case-insensitively, so "a.pdf" and
        /// "C:\dir\A.PDF" match when the working directory is C:\dir.
        /// </summary>
        private static bool SamePath(string a, string b) =>
            string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>一次操作的结果清单：移走的原文件、暂存的新文件及其目标文件夹、说明。</summary>
        private sealed class Plan
        {
            private readonly string _staging;
            /// <summary>
            /// Incremented per staged file, this gives each output its own folder new/0, new/1 and
            /// so on, so equal final names for different destination folders never collide in
            /// staging.
            /// </summary>
            private int _slot;

            public readonly List<string> Away = new();
            public readonly List<(string path, string folder)> In = new();
            public string Message = string.Empty;

            /// <summary>
            /// Holds the full destination paths already handed out in this plan, so two outputs
            /// never get the same name even before either exists on disk.
            /// </summary>
            private readonly HashSet<string> _reserved = new(StringComparer.OrdinalIgnoreCase);

            public Plan(string staging)
            {
                _staging = staging;
            }

            /// <summary>在目标文件夹里找一个不冲突的文件名；awayFreed 时原名可沿用（原文件会被移走）。</summary>
            public string ReserveName(string folder, string fileName, bool awayFreed = false)
            {
                // The method tries the plain name, then "stem (1).ext", "stem (2).ext" and so on.
                // A candidate is taken if it was reserved earlier or exists as a file or folder;
                // awayFreed lets only the unnumbered name ignore the disk. For example, if a_1.pdf
                // exists, a split of a.pdf gets a_1 (1).pdf.
                var stem = Path.GetFileNameWithoutExtension(fileName);
                var ext = Path.GetExtension(fileName);
                for (int n = 0; ; n++)
                {
                    var candidate = n == 0 ? fileName : $"{stem} ({n}){ext}";
                    var full = Path.Combine(folder, candidate);
                    var onDisk = File.Exists(full) || Directory.Exists(full);
                    var taken = _reserved.Contains(full) || (onDisk && !(awayFreed && n == 0));
                    if (!taken)
                    {
                        _reserved.Add(full);
                        return candidate;
                    }
                }
            }

            public string StagedPath(string finalName)
            {
                // The folder is created immediately so that the caller can save straight to the
                // returned path.
                var dir = Path.Combine(_staging, "new", (_slot++).ToString());
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, finalName);
            }

            /// <summary>
            /// Output is one tab-separated record per line: AWAY lines with an original path, IN
            /// lines with a staged path and its destination folder, then one MSG line.
            /// </summary>
            public void Write()
            {
                var sb = new StringBuilder();
                foreach (var away in Away)
                {
                    sb.Append("AWAY\t").Append(away).Append('\n');
                }
                foreach (var (path, folder) in In)
                {
                    sb.Append("IN\t").Append(path).Append('\t').Append(folder).Append('\n');
                }
                // Newlines and tabs in the message become spaces so it stays a single field on a
                // single line.
                sb.Append("MSG\t").Append(Message.Replace('\n', ' ').Replace('\t', ' ')).Append('\n');
                // This is UTF-16 little-endian with a byte order mark, which ShowDone reads back
                // with Encoding.Unicode.
                File.WriteAllText(Path.Combine(_staging, "plan.txt"), sb.ToString(),
                    new UnicodeEncoding(false, true));
            }
        }
    }
}
