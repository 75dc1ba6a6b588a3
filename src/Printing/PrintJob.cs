/*
 * Sends a list of document pages to a Windows printer through the GDI spooler calls. Run clones
 * the PrinterSetup and writes this job's orientation, duplex, grayscale and copy settings into the
 * clone's DEVMODE. It then builds the page order with BuildSequence, opens a DC, and walks
 * StartDoc, one StartPage/EndPage pair per sequence entry, and EndDoc. Each page is fitted by
 * PrintLayout.Place against the PaperMetrics read from that DC and drawn by the document's
 * RenderToDC. Nested finally blocks abort an unfinished job and delete the DC on every exit after
 * it is created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace PdfAnnotator.Printing
{
    /// <summary>
    /// Settings for one Run call; Copies below 1 is treated as 1 there.
    /// </summary>
    public sealed class PrintOptions
    {
        public PrintScaleMode Scale { get; set; }
        public int CustomScale { get; set; } = 100;
        public PrintOrientation Orientation { get; set; }
        /// <summary>0 单面 / 1 长边翻转 / 2 短边翻转。</summary>
        public int Duplex { get; set; }
        public bool Grayscale { get; set; }
        public bool IncludeMarks { get; set; } = true;
        /// <summary>
        /// Page indices passed to doc.GetPageSize and used to index the rotations list;
        /// BuildSequence copies them in the given order, and -1 is reserved for padding blanks.
        /// </summary>
        public List<int> Pages { get; set; } = [];
        public int Copies { get; set; } = 1;
        public bool Collate { get; set; } = true;
    }

    /// <summary>
    /// 把成文页推到打印机 DC。
    /// 驱动契约全归它管：StartDoc/StartPage/EndPage/EndDoc 顺序、份数/双面/灰度全交驱动、成对 Abort。
    /// </summary>
    public static class PrintJob
    {
        /// <summary>
        /// Last-error value after a failed StartDoc that Run reports as Outcome.Canceled instead of
        /// throwing.
        /// </summary>
        private const int ErrorCancelled = 1223;

        [DllImport("gdi32.dll", EntryPoint = "StartDocW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDoc(IntPtr dc, ref DOCINFO info);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern int StartPage(IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern int EndPage(IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern int EndDoc(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern int AbortDoc(IntPtr dc);

        public enum Outcome { Completed, Canceled }

        /// <summary>
        /// 出一份作业。份数策略：
        ///   · 驱动最大份数 ≥ 要求份数 且（不逐份或驱动支持逐份）→ 份数交驱动，页序只发一遍
        ///   · 否则程序自处理：整本=整个页序重复 N 遍；非整本=每页重复 N 份
        /// 双面且页数为奇数时，在份与份之间补一张空白页，避免下一份首页落在上一份反面（仅整本）。
        /// </summary>
        public static Outcome Run(PrinterSetup printer, PdfAnnotator.Engine.PdfPrintDocument doc,
            IReadOnlyList<int> rotations, PrintOptions options, string docName,
            Action<int, int>? progress, CancellationToken token, string? outputFile = null)
        {
            // Overrides go into a clone, so the caller's setup, including what the properties
            // dialog chose, is not changed by this job.
            var setup = printer.Clone();
            if (options.Orientation != PrintOrientation.Auto)
                setup.Landscape = options.Orientation == PrintOrientation.Landscape;
            // Duplex is only written when the driver reports duplex support; otherwise the DEVMODE
            // keeps its existing value.
            if (setup.SupportsDuplex) setup.Duplex = options.Duplex;
            if (options.Grayscale) setup.Monochrome = true;

            int copies = Math.Max(1, options.Copies);
            // Example: 3 copies, MaxCopies 999, Collate on, SupportsCollate false gives false, so
            // the driver gets 1 copy and the sequence is repeated 3 times; 1 copy is always
            // program-handled.
            bool nativeCopies = copies > 1 && setup.MaxCopies >= copies && (!options.Collate || setup.SupportsCollate);
            setup.SetCopies(nativeCopies ? copies : 1, options.Collate);

            // When the driver makes the copies, BuildSequence gets 1, so the pages are sent once.
            List<int> sequence = BuildSequence(options.Pages, nativeCopies ? 1 : copies, options.Collate,
                                               options.Duplex != 0);
            int total = sequence.Count;

            Logger.Log($"[打印] {setup.Name}：{options.Pages.Count} 页 × {copies} 份（{(nativeCopies ? "驱动" : "程序")}处理份数），" +
                       $"缩放 {options.Scale}，方向 {options.Orientation}，双面 {options.Duplex}，灰度 {options.Grayscale}，标记 {options.IncludeMarks}");

            // CreateDC throws if no DC can be made, so nothing exists to delete outside this try.
            IntPtr dc = setup.CreateDC();
            try
            {
                var info = new DOCINFO { cbSize = Marshal.SizeOf<DOCINFO>(), lpszDocName = docName, lpszOutput = outputFile };
                // A result of zero or less means the job did not start; the last error separates a
                // cancel from a real failure.
                if (StartDoc(dc, ref info) <= 0)
                {
                    int last = Marshal.GetLastWin32Error();
                    if (last == ErrorCancelled) return Outcome.Canceled; // 用户取消
                    throw new Win32Exception(last);
                }

                // Set only after EndDoc succeeds; the inner finally uses it to abort on
                // cancellation, exceptions, or an early return.
                bool committed = false;
                try
                {
                    // Read from the job DC, so the metrics reflect this job's orientation and
                    // paper.
                    PaperMetrics paper = PrinterSetup.MetricsOf(dc);
                    Logger.Log($"[打印] 纸张 {paper.WidthMm:F0}×{paper.HeightMm:F0} mm，{paper.DpiX}×{paper.DpiY} DPI，" +
                               $"可打印 {paper.PrintableWidth}×{paper.PrintableHeight} @ ({paper.OffsetX},{paper.OffsetY})");

                    for (int i = 0; i < sequence.Count; i++)
                    {
                        // Cancellation is checked only between pages; returning leaves committed
                        // false, so the job is aborted.
                        if (token.IsCancellationRequested) return Outcome.Canceled;
                        if (StartPage(dc) <= 0)
                            throw new Win32Exception(Marshal.GetLastWin32Error());

                        int page = sequence[i];
                        // A -1 entry still gets its StartPage/EndPage pair, which produces an
                        // empty sheet.
                        if (page >= 0)
                        {
                            (double pw, double ph) = doc.GetPageSize(page);
                            // Pages beyond the end of the rotations list print with rotation 0.
                            int pageRotation = page < rotations.Count ? rotations[page] : 0;
                            PagePlacement placement = PrintLayout.Place(pw, ph, pageRotation, paper, options);
                            doc.RenderToDC(dc, page, placement.X, placement.Y, placement.Width, placement.Height,
                                           placement.Rotate, options.Grayscale);
                        }

                        if (EndPage(dc) <= 0)
                            throw new Win32Exception(Marshal.GetLastWin32Error());

                        // Counts sequence entries, including repeats and blanks; for example, 3
                        // pages × 2 collated copies with duplex gives a total of 7.
                        progress?.Invoke(i + 1, total);
                    }

                    if (EndDoc(dc) <= 0)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    committed = true;
                    return Outcome.Completed;
                }
                finally
                {
                    if (!committed) AbortDoc(dc); // StartDoc 之后没走到 EndDoc 就撤销作业
                }
            }
            finally { PrinterSetup.DeleteDC(dc); }
        }

        /// <summary>-1 = 双面、页数为奇数时在份与份之间补出的空白占位页（调用方出空白页、不渲染内容）。</summary>
        internal static List<int> BuildSequence(IReadOnlyList<int> pages, int copies, bool collate, bool duplex)
        {
            // The capacity covers every page of every copy plus one possible blank per copy.
            var seq = new List<int>(pages.Count * copies + copies);
            // Example: pages [0,1,2], copies 2, collate on, duplex on gives [0,1,2,-1,0,1,2]; no
            // blank follows the last copy.
            if (copies <= 1 || collate)
            {
                for (int c = 0; c < copies; c++)
                {
                    seq.AddRange(pages);
                    if (duplex && pages.Count % 2 == 1 && c < copies - 1)
                        seq.Add(-1);
                }
            }
            else
            {
                // Uncollated: each page is repeated in place, for example [0,1] × 3 gives
                // [0,0,0,1,1,1], with no blanks.
                foreach (int p in pages)
                    for (int c = 0; c < copies; c++)
                        seq.Add(p);
            }
            return seq;
        }

        /// <summary>
        /// Matches the Win32 DOCINFOW layout; a non-null lpszOutput names the file to print to, and
        /// the datatype and fwType fields stay at their defaults.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOCINFO
        {
            public int cbSize;
            public string lpszDocName;
            public string? lpszOutput;
            public string? lpszDatatype;
            public int fwType;
        }
    }
}
