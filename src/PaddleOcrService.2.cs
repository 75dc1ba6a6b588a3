/*
 * Runs text detection and text recognition on a BGRA page bitmap with two ONNX Runtime sessions
 * and a character list loaded from the model directory, and returns words with per-character X
 * spans. Detection resamples the whole page into a tensor, thresholds the probability map into
 * connected regions and widens each bounding rectangle. Each box is then resampled to a
 * 48-pixel-high strip for recognition. Greedy CTC decoding of that strip gives the text, and the
 * decoded timesteps also place each character. Boxes are grouped into rows, or into layout regions
 * ordered by column when regions are supplied. Table regions can be read cell by cell through the
 * table structure service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using PdfAnnotator.Models;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PdfAnnotator;

/// <summary>
/// 本地 PaddleOCR（PP-OCRv5 移动端，ONNX）：文字检测 + 文字识别。
/// 多语言模型（含中文），单一模型覆盖中英日韩文本。
/// 检测/识别尺寸动态，CPU 推理。
/// 后处理向 RapidOCR/PaddleOCR 官方看齐：检测用概率图 + 连通域外接矩形 + unclip；
/// 识别按行高 48 px 等比缩放，CTC greedy 解码，字级坐标由 CTC 字符边界反推。
/// </summary>
public class PaddleOcrService : IDisposable
{
    /// <summary>
    /// True only when both sessions were created and the character list has at least one line;
    /// every recognition entry point returns empty output while this is false.
    /// </summary>
    public bool IsAvailable => _det != null && _rec != null && _dict.Length > 0;

    /// <summary>表格结构服务（用于表格识别）</summary>
    public TableStructureService? TableService { get; set; }

    public static string ModelDirectory =>
        ModelCatalog.PaddleOcr.Directory ?? ModelCatalog.PaddleOcr.DownloadDirectory;

    public static bool IsModelAvailable => ModelCatalog.PaddleOcr.IsInstalled;

    private const string DetFileName = "ch_PP-OCRv5_det_mobile.onnx";
    private const string RecFileName = "ch_PP-OCRv5_rec_mobile.onnx";
    private const string DictFileName = "ppocrv5_dict.txt";

    private readonly InferenceSession? _det, _rec;
    private readonly string[] _dict = Array.Empty<string>();
    private readonly string _detInputName = string.Empty;
    private readonly string _recInputName = string.Empty;

    /// <summary>
    /// Loads both sessions and the character list in one try block. If any step throws, the catch
    /// disposes whatever was created and nulls both sessions, so IsAvailable stays false.
    /// </summary>
    public PaddleOcrService()
    {
        try
        {
            string dir = ModelDirectory;
            // Intra-op threads use half the logical processors, with a minimum of 1. For example,
            // 8 processors give 4 threads and 1 processor gives 1.
            SessionOptions so = new()
            {
                IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
                EnableCpuMemArena = false, // 动态尺寸下减少显存/内存碎片
            };

            _det = new InferenceSession(Path.Combine(dir, DetFileName), so);
            _rec = new InferenceSession(Path.Combine(dir, RecFileName), so);
            // Only the first declared input name of each model is used when feeding tensors.
            _detInputName = _det.InputMetadata.Keys.First();
            _recInputName = _rec.InputMetadata.Keys.First();

            _dict = File.ReadAllLines(Path.Combine(dir, DictFileName));

            Logger.Log($"[OCR] PaddleOCR 引擎加载完成，字典 {_dict.Length} 字符");
        }
        catch (Exception ex)
        {
            Logger.Log("[OCR] PaddleOCR 引擎加载失败: " + ex.Message);
            _det?.Dispose(); _rec?.Dispose();
            _det = _rec = null;
        }
    }

    /// <summary>
    /// OCR 文字识别入口
    /// </summary>
    /// <param name="bgraPixels">BGRA 像素数据</param>
    /// <param name="width">图像宽度</param>
    /// <param name="height">图像高度</param>
    /// <param name="scale">输出坐标缩放比例</param>
    /// <param name="regions">可选的版面分析区域（提供时按区域识别）</param>
    public Task<List<OcrWord>> RecognizeAsync(byte[] bgraPixels, int width, int height, double scale, IReadOnlyList<LayoutRegion>? regions = null)
        => Task.Run(() => Recognize(bgraPixels, width, height, scale, regions));

    /// <summary>
    /// Detection always runs on the full page. Boxes are then routed either through layout-region
    /// grouping or, when there are no regions, through plain row grouping, with each box recognized
    /// as one word.
    /// </summary>
    private List<OcrWord> Recognize(byte[] bgra, int width, int height, double scale, IReadOnlyList<LayoutRegion>? regions)
    {
        List<OcrWord> words = new();
        if (!IsAvailable || width <= 0 || height <= 0) return words;

        List<DetBox> boxes = DetectTextBoxes(bgra, width, height);
        if (boxes.Count == 0) return words;

        if (regions != null && regions.Count > 0)
        {
            // 使用预提供的版面区域
            return RecognizeWithLayout(bgra, width, height, scale, boxes, regions);
        }

        // 无版面区域：按行聚类后直接识别
        List<List<DetBox>> rows = GroupIntoRows(boxes);
        foreach (List<DetBox> row in rows)
        {
            // Only the first non-empty word of each row is marked LineStart. Empty recognitions
            // are skipped without consuming the flag.
            bool lineStart = true;
            foreach (DetBox b in row)
            {
                RecText rec = RecognizeLine(bgra, width, height, b, 1.0);
                if (rec.IsEmpty) continue;
                OcrWord word = rec.ToWord(b.X, b.Y, b.W, b.H, scale);
                word.LineStart = lineStart;
                words.Add(word);
                lineStart = false;
            }
        }
        return words;
    }

    /// <summary>
    /// 版面分析 + OCR 主流程：
    /// 1. 版面分析返回区域列表（按 scale 换算到原图坐标）
    /// 2. 将文本框分配到所属区域
    /// 3. 按区域逐个做 OCR 识别
    /// 4. 块间排序：单栏按阅读顺序；多栏（X 范围显著重叠）按列，列间由左到右、列内由上到下
    /// </summary>
    private List<OcrWord> RecognizeWithLayout(byte[] bgra, int width, int height, double scale,
        List<DetBox> boxes, IReadOnlyList<LayoutRegion> regions)
    {
        // ① 原图坐标的区域列表
        List<DetBox> regionBoxes = new(regions.Count);
        List<LayoutCategory> regionCats = new(regions.Count);
        foreach (LayoutRegion r in regions)
        {
            // Region coordinates are multiplied by scale to reach pixel space. ToWord later
            // divides by the same scale, so output words come back in the caller's coordinate
            // units.
            regionBoxes.Add(new DetBox { X = r.X * scale, Y = r.Y * scale, W = r.W * scale, H = r.H * scale });
            regionCats.Add(r.Category);
        }

        // ② 将每个文本框分配到所属区域
        Dictionary<int, List<DetBox>> regionContents = new();
        foreach (DetBox b in boxes)
        {
            // A box belongs to the smallest region that contains its center. If no region contains
            // it, it goes to the region whose center is nearest by squared distance, so a box is
            // lost only when there are no regions at all.
            double cx = b.X + b.W / 2d, cy = b.Y + b.H / 2d;
            int best = -1;
            double bestArea = double.MaxValue;
            for (int i = 0; i < regionBoxes.Count; i++)
            {
                DetBox r = regionBoxes[i];
                if (cx >= r.X && cx <= r.X + r.W && cy >= r.Y && cy <= r.Y + r.H)
                {
                    double area = r.W * r.H;
                    if (area < bestArea) { bestArea = area; best = i; }
                }
            }
            if (best < 0)
            {
                double bestDist = double.MaxValue;
                for (int i = 0; i < regionBoxes.Count; i++)
                {
                    double ri_cx = regionBoxes[i].X + regionBoxes[i].W / 2d;
                    double ri_cy = regionBoxes[i].Y + regionBoxes[i].H / 2d;
                    double dist = (cx - ri_cx) * (cx - ri_cx) + (cy - ri_cy) * (cy - ri_cy);
                    if (dist < bestDist) { bestDist = dist; best = i; }
                }
            }
            // Boxes whose region is Abandon or Figure are dropped, and regions that received no
            // boxes never become blocks.
            if (best >= 0 && regionCats[best] != LayoutCategory.Abandon && regionCats[best] != LayoutCategory.Figure)
            {
                if (!regionContents.TryGetValue(best, out List<DetBox>? list))
                    regionContents[best] = list = new List<DetBox>();
                list.Add(b);
            }
        }

        List<Block> blocksList = new();
        // Dictionary order is not relied on, because OrderBlocks fixes the final block sequence.
        foreach (var kv in regionContents)
            blocksList.Add(new Block { Bounds = regionBoxes[kv.Key], Category = regionCats[kv.Key], Boxes = kv.Value });
        // ③ 排序区域：按阅读顺序（先上后下，先左后右）
        List<Block> blocks = OrderBlocks(blocksList);

        // ④ 按排序后的区域顺序识别
        List<OcrWord> words = new();
        foreach (Block block in blocks)
        {
            // blockStart marks the first emitted word of each block. It is passed by ref into the
            // table path so the flag is cleared there too.
            bool blockStart = true;
            // 表格区域且有表格识别服务：优先用结构识别的单元格文本
            if (block.Category == LayoutCategory.Table && TableService is { IsAvailable: true })
            {
                List<TableCell> cells = TableService.RecognizeSync(bgra, width, height,
                    block.Bounds.X, block.Bounds.Y, block.Bounds.W, block.Bounds.H);
                // When the table service finds no cells, control falls through to the ordinary
                // row-by-row recognition of the same boxes.
                if (cells.Count > 0)
                {
                    EmitTableWords(bgra, width, height, scale, block.Boxes, cells, words, ref blockStart);
                    continue;
                }
            }

            List<List<DetBox>> rows = GroupIntoRows(block.Boxes);
            // Every word in a Title block gets IsTitle, not just the first.
            bool isTitle = block.Category == LayoutCategory.Title;
            foreach (List<DetBox> row in rows)
            {
                bool lineStart = true;
                foreach (DetBox b in row)
                {
                    RecText rec = RecognizeLine(bgra, width, height, b, 1.0);
                    if (rec.IsEmpty) continue;
                    OcrWord word = rec.ToWord(b.X, b.Y, b.W, b.H, scale);
                    word.LineStart = lineStart;
                    word.BlockStart = blockStart;
                    word.IsTitle = isTitle;
                    words.Add(word);
                    lineStart = false;
                    blockStart = false;
                }
            }
        }
        return words;
    }

    /// <summary>
    /// 表格单元格识别：按单元格分组再识别。
    /// 整表一次识别时，单元格间的缝隙会被检测模型合并成按阅读顺序的单行，
    /// 无法按列还原；按单元格分组后识别则保序。
    /// 落入各单元格的文本框向单元格两端延伸，避免模型在裁剪边缘把末笔丢失；
    /// 输出的词按单元格几何定位。
    /// </summary>
    private void EmitTableWords(byte[] bgra, int width, int height, double scale,
        List<DetBox> boxes, List<TableCell> cells, List<OcrWord> words, ref bool blockStart)
    {
        // cb[k] holds the detected boxes that belong to cells[k]. Cells with no recognized text
        // emit nothing and do not advance prevRow.
        List<DetBox>[] cb = AssignToCells(boxes, cells);
        int prevRow = int.MinValue;
        // 单元格按阅读顺序（行主序）产出；行号变化即新行
        for (int k = 0; k < cells.Count; k++)
        {
            RecText cellRec = CellText(bgra, width, height, cb[k], cells[k]);
            if (cellRec.IsEmpty) continue;
            TableCell cell = cells[k];
            bool newLine = cell.Row != prevRow;
            prevRow = cell.Row;
            // The word rectangle is the cell rectangle, not the union of its text boxes. Character
            // boxes still come from recognition.
            OcrWord word = cellRec.ToWord(cell.X, cell.Y, cell.W, cell.H, scale);
            word.LineStart = newLine;
            word.BlockStart = blockStart;
            word.IsTableCell = true;
            word.TableRow = cell.Row; word.TableCol = cell.Col;
            word.TableRowSpan = cell.RowSpan; word.TableColSpan = cell.ColSpan;
            words.Add(word);
            blockStart = false;
        }
    }

    // ---------------- 表格单元格识别 ----------------

    /// <summary>
    /// 按单元格几何裁剪后逐格 OCR，返回与 cells 等长的阅读顺序文本列表。
    /// </summary>
    public List<string> RecognizeCells(byte[] bgra, int width, int height, List<TableCell> cells)
    {
        // The result always has one entry per cell, pre-filled with empty strings, so early
        // returns still match cells in length.
        List<string> texts = cells.Select(_ => string.Empty).ToList();
        if (!IsAvailable || cells.Count == 0) return texts;

        // The padding is 1% of the longer image side, with a minimum of 4. For example, a
        // 2000×1400 image gives pad 20.
        int pad = Math.Max(4, (int)(0.01 * Math.Max(width, height)));
        int cropX = Math.Max(0, (int)Math.Floor(cells.Min(c => c.X)) - pad);
        int cropY = Math.Max(0, (int)Math.Floor(cells.Min(c => c.Y)) - pad);
        int cropR = Math.Min(width, (int)Math.Ceiling(cells.Max(c => c.X + c.W)) + pad);
        int cropB = Math.Min(height, (int)Math.Ceiling(cells.Max(c => c.Y + c.H)) + pad);
        int cw = cropR - cropX, ch = cropB - cropY;
        // A crop narrower or shorter than 8 pixels is skipped and every entry stays empty.
        if (cw < 8 || ch < 8) return texts;

        byte[] crop = new byte[cw * ch * 4];
        // Copies the crop row by row as contiguous BGRA runs of cw*4 bytes each, starting at
        // column cropX of each source row.
        for (int y = 0; y < ch; y++)
            Buffer.BlockCopy(bgra, ((cropY + y) * width + cropX) * 4, crop, y * cw * 4, cw * 4);

        // Detection runs on the crop only. Boxes are then shifted back by the crop origin, because
        // CellText reads from the full image.
        List<DetBox> boxes = DetectTextBoxes(crop, cw, ch);
        for (int i = 0; i < boxes.Count; i++)
        {
            DetBox b = boxes[i];
            b.X += cropX; b.Y += cropY;
            boxes[i] = b;
        }

        List<DetBox>[] cb = AssignToCells(boxes, cells);
        for (int k = 0; k < cells.Count; k++)
            texts[k] = CellText(bgra, width, height, cb[k], cells[k]).Text.ToString();
        return texts;
    }

    /// <summary>把文本框跟随所属单元格分组（含中心点归属，其余按最近单元格中心）。</summary>
    private static List<DetBox>[] AssignToCells(List<DetBox> boxes, List<TableCell> cells)
    {
        // The array has one list per cell, so the caller can index it in parallel with cells.
        List<DetBox>[] assigned = new List<DetBox>[cells.Count];
        for (int k = 0; k < cells.Count; k++) assigned[k] = new List<DetBox>();
        foreach (DetBox b in boxes)
        {
            // Uses the same rule as region assignment: the smallest cell containing the box center
            // wins, and otherwise the nearest cell center. Every box is assigned whenever cells is
            // non-empty.
            double cx = b.X + b.W / 2, cy = b.Y + b.H / 2;
            int best = -1;
            double bestArea = double.MaxValue;
            for (int k = 0; k < cells.Count; k++)
            {
                TableCell c = cells[k];
                if (cx >= c.X && cx <= c.X + c.W && cy >= c.Y && cy <= c.Y + c.H)
                {
                    double area = c.W * c.H;
                    if (area < bestArea) { bestArea = area; best = k; }
                }
            }
            if (best < 0)
            {
                double bestDist = double.MaxValue;
                for (int k = 0; k < cells.Count; k++)
                {
                    double dx = cx - (cells[k].X + cells[k].W / 2), dy = cy - (cells[k].Y + cells[k].H / 2);
                    double dist = dx * dx + dy * dy;
                    if (dist < bestDist) { bestDist = dist; best = k; }
                }
            }
            if (best >= 0) assigned[best].Add(b);
        }
        return assigned;
    }

    /// <summary>
    /// Each box may grow horizontally by a quarter of its own height. For example, a 20-pixel-high
    /// box grows by up to 5 pixels on each side.
    /// </summary>
    private const double CellPadRatio = 0.25;
    /// <summary>
    /// The inset keeps the extended box off the cell border. It is 0.3% of the longer image side
    /// with a minimum of 2, so a 2000-pixel page gives 6.
    /// </summary>
    private const double CellInsetRatio = 0.003;
    /// <summary>
    /// Passed to RecognizeLine to widen the resampled strip by 1.5×, still capped at RecMaxWidth.
    /// </summary>
    private const double CellStretch = 1.5;

    /// <summary>单元格文本识别：把落入单元格的文本框向单元格两端延伸后逐框识别。</summary>
    private RecText CellText(byte[] bgra, int width, int height, List<DetBox> cb, TableCell cell)
    {
        RecText text = new();
        if (cb.Count == 0) return text;

        // Boxes whose Y differs by more than half the smaller height are ordered by Y; otherwise
        // they are ordered by X. This sorts the caller's list in place.
        cb.Sort((a, b) =>
            Math.Abs(a.Y - b.Y) > Math.Min(a.H, b.H) * 0.5 ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));

        // 单元格水平内缩边界；框延伸到两端（补单元格边缘末笔）
        double inset = Math.Max(2, CellInsetRatio * Math.Max(width, height));
        double leftBound = cell.X + inset, rightBound = cell.X + cell.W - inset;
        foreach (DetBox src in cb)
        {
            DetBox b = src;
            double pad = CellPadRatio * b.H;
            // Extension never shrinks a box. With X=110, pad 5 and leftBound 102, left becomes
            // 105. With leftBound 108 it becomes 108. With leftBound 112 it stays at 110.
            double left = Math.Min(b.X, Math.Max(b.X - pad, leftBound));
            double right = Math.Max(b.X + b.W, Math.Min(b.X + b.W + pad, rightBound));
            b.X = Math.Max(0, left);
            b.W = Math.Min(width, right) - b.X;

            RecText rec = RecognizeLine(bgra, width, height, b, CellStretch);
            if (rec.IsEmpty) continue;
            if (!text.IsEmpty)
            {
                // Each appended space gets its own Rect, which keeps Boxes at one entry per
                // character of Text.
                Rect prev = text.Boxes[^1], cur = rec.Boxes[0];
                // 框间补空格：同行时空格框宽为两框间距，跨行时宽为 0
                double gap = cur.Y + cur.Height / 2 < prev.Bottom
                    ? Math.Max(0, cur.X - prev.Right) : 0;
                // The separator rectangle starts at the previous box's right edge. When the next
                // box's vertical center is not above the previous bottom, the two are treated as
                // different lines and the rectangle has zero width.
                text.Text.Append(' ');
                text.Boxes.Add(new Rect(prev.Right, prev.Y, gap, prev.Height));
            }
            text.Append(rec);
        }
        return text;
    }

    // ---------------- 区域间阅读顺序 ----------------

    /// <summary>
    /// 区域间阅读顺序：按 X 范围把区域划分为列（任两区域 X 范围显著重叠即同列），
    /// 列间从左到右、列内从上到下。单栏页面下退化为纯 Y 顺序。
    /// </summary>
    private static List<Block> OrderBlocks(List<Block> blocks)
    {
        // Lists of zero or one block are returned as the same instance.
        if (blocks.Count <= 1) return blocks;

        // Blocks are visited in order of left edge. Each joins the first column whose X range
        // overlaps it by more than 30% of the narrower width. For example, block 50–300 against
        // column 40–290 overlaps by 240, which exceeds 0.3×250 = 75, so they merge.
        List<Block> sorted = blocks.OrderBy(b => b.Bounds.X).ToList();
        List<Column> columns = new();
        for (int i = 0; i < sorted.Count; i++)
        {
            DetBox b = sorted[i].Bounds;
            double L = b.X, R = b.X + b.W;
            Column? home = null;
            foreach (Column c in columns)
            {
                double inter = Math.Min(R, c.MaxR) - Math.Max(L, c.MinL);
                double smaller = Math.Min(b.W, c.MaxR - c.MinL);
                if (smaller > 0 && inter > 0.3 * smaller) { home = c; break; }
            }
            if (home == null)
            {
                columns.Add(new Column { MinL = L, MaxR = R, Items = { i } });
            }
            else
            {
                // The column's range widens to cover the block, so later blocks are tested against
                // the grown range.
                home.MinL = Math.Min(home.MinL, L);
                home.MaxR = Math.Max(home.MaxR, R);
                home.Items.Add(i);
            }
        }
        // Within each column, blocks are emitted by top edge. Columns are emitted by their
        // leftmost edge.
        columns.Sort((a, b) => a.MinL.CompareTo(b.MinL));

        List<Block> result = new(blocks.Count);
        foreach (Column c in columns)
            foreach (int i in c.Items.OrderBy(i => sorted[i].Bounds.Y))
                result.Add(sorted[i]);
        return result;
    }

    private sealed class Column
    {
        /// <summary>
        /// Horizontal extent of a column, kept as the union of its members' X ranges.
        /// </summary>
        public double MinL, MaxR;
        /// <summary>
        /// Indices into the X-sorted block list, not into the caller's list.
        /// </summary>
        public List<int> Items = new();
    }

    private sealed class Block
    {
        /// <summary>
        /// Region rectangle in pixel coordinates, used both for ordering and for the table service
        /// crop.
        /// </summary>
        public DetBox Bounds;
        public LayoutCategory Category;
        public List<DetBox> Boxes = new();
    }

    // ---------------- 文本框检测 ----------------

    // 检测参数（RapidOCR/PaddleOCR 标准）
    private const float BinaryThreshold = 0.3f;   // det_db_thresh
    /// <summary>
    /// Regions whose mean probability falls below this value are discarded even if they passed the
    /// binary threshold.
    /// </summary>
    private const float BoxScoreThreshold = 0.5f; // det_db_box_thresh（框均值概率阈值）
    private const double UnclipRatio = 1.6;       // det_db_unclip_ratio
    private const int DetMaxSide = 960;           // limit_side_len（边长上限）

    // 识别尺寸
    private const int RecHeight = 48;
    /// <summary>
    /// Recognition strips are at most this many pixels wide, so very long boxes are squeezed
    /// horizontally.
    /// </summary>
    private const int RecMaxWidth = 1536;
    private const float LineConfThreshold = 0.3f; // 行平均置信阈值
    private const double EmFromBoxHeight = 0.7;   // 基线字宽 = 0.7 × 行高

    // 与 RapidOCR/PaddleOCR 同一口径（BGR /255）
    private static readonly float[] DetMean = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] DetStdInv = { 1 / 0.229f, 1 / 0.224f, 1 / 0.225f };
    private static readonly float[] RecMean = { 0.5f, 0.5f, 0.5f };
    private static readonly float[] RecStdInv = { 1 / 0.5f, 1 / 0.5f, 1 / 0.5f };

    /// <summary>
    /// Axis-aligned box in pixel coordinates. As a struct, copies are edited and then written back
    /// into lists.
    /// </summary>
    private struct DetBox { public double X, Y, W, H; }

    /// <summary>DB 概率图：阈值分割 → 连通域 → 外接矩形 → unclip 外扩 → 小框过滤。</summary>
    private List<DetBox> DetectTextBoxes(byte[] bgra, int width, int height)
    {
        // 等比缩放到 limit_side_len 上限，32 对齐
        double ds = Math.Min(1.0, (double)DetMaxSide / Math.Max(width, height));
        // Each side is rounded to a multiple of 32, with a minimum of 32. For example, 2000×1000
        // gives ds 0.48 and a 960×480 tensor. Small images are never upscaled beyond their rounded
        // size.
        int dw = Math.Max(32, (int)Math.Round(width * ds / 32) * 32);
        int dh = Math.Max(32, (int)Math.Round(height * ds / 32) * 32);
        DenseTensor<float> input = ExtractTensor(bgra, width, height, 0, 0, width, height, dw, dh, DetMean, DetStdInv);
        float[] prob;
        using (IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs =
            _det!.Run(new[] { NamedOnnxValue.CreateFromTensor(_detInputName, input) }))
        {
            // The first output is flattened; FindBoxesFromProbMap reads it as a dw×dh map in
            // row-major order.
            prob = ((NamedOnnxValue)outputs.First()).AsTensor<float>().ToArray();
        }

        List<DetBox> boxes = FindBoxesFromProbMap(prob, dw, dh);
        // Maps boxes back from tensor space. In the 2000-wide example, sx is 2000/960 ≈ 2.08.
        double sx = (double)width / dw, sy = (double)height / dh;
        for (int i = 0; i < boxes.Count; i++)
        {
            DetBox b = boxes[i];
            b.X *= sx; b.Y *= sy; b.W *= sx; b.H *= sy;
            // 夹回图内
            b.X = Math.Max(0, b.X); b.Y = Math.Max(0, b.Y);
            b.W = Math.Min(width - b.X, b.W); b.H = Math.Min(height - b.Y, b.H);
            boxes[i] = b;
        }
        // Boxes under 4 pixels in either dimension after clamping are dropped.
        boxes.RemoveAll(b => b.W < 4 || b.H < 4);
        return boxes;
    }

    /// <summary>
    /// 纯 C# 4 邻接连通域（栈式遍历）+ 轴对齐外接矩形；
    /// 过滤过小或均值概率不足的区域后按 unclip 比例外扩。
    /// </summary>
    private static List<DetBox> FindBoxesFromProbMap(float[] prob, int w, int h)
    {
        List<DetBox> list = new();
        // Pixels are marked visited when pushed, not when popped, so each pixel enters the stack
        // at most once.
        bool[] visited = new bool[w * h];
        Stack<int> stack = new();
        for (int start = 0; start < prob.Length; start++)
        {
            if (visited[start] || prob[start] <= BinaryThreshold) continue;
            int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            double sum = 0; int count = 0;
            visited[start] = true; stack.Push(start);
            while (stack.Count > 0)
            {
                int p = stack.Pop();
                int x = p % w, y = p / w;
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
                sum += prob[p]; count++;
                if (x > 0 && !visited[p - 1] && prob[p - 1] > BinaryThreshold) { visited[p - 1] = true; stack.Push(p - 1); }
                if (x < w - 1 && !visited[p + 1] && prob[p + 1] > BinaryThreshold) { visited[p + 1] = true; stack.Push(p + 1); }
                if (y > 0 && !visited[p - w] && prob[p - w] > BinaryThreshold) { visited[p - w] = true; stack.Push(p - w); }
                if (y < h - 1 && !visited[p + w] && prob[p + w] > BinaryThreshold) { visited[p + w] = true; stack.Push(p + w); }
            }
            int cw = maxX - minX + 1, ch = maxY - minY + 1;
            // Components narrower or shorter than 3 pixels, or whose mean probability is below
            // BoxScoreThreshold, are skipped.
            if (cw < 3 || ch < 3 || sum / count < BoxScoreThreshold) continue;
            double area = (double)cw * ch;
            double perimeter = 2 * (cw + ch);
            // Offset is area×ratio÷perimeter. A 100×20 component gives 2000×1.6÷240 ≈ 13.3, so the
            // box becomes about 126.7×46.7. The result can go negative here and is clamped later
            // in DetectTextBoxes.
            double offset = area * UnclipRatio / perimeter; // unclip 外扩
            list.Add(new DetBox { X = minX - offset, Y = minY - offset, W = cw + 2 * offset, H = ch + 2 * offset });
        }
        return list;
    }

    /// <summary>
    /// Boxes are visited by vertical center. Each is tested only against the last box of every
    /// existing row. For example, Y 100 H 20 against Y 108 H 20 overlaps by 12, which exceeds 10,
    /// so it joins that row.
    /// </summary>
    private static List<List<DetBox>> GroupIntoRows(List<DetBox> boxes)
    {
        List<DetBox> sorted = boxes.OrderBy(b => b.Y + b.H / 2).ToList();
        List<List<DetBox>> rows = new();
        foreach (DetBox b in sorted)
        {
            List<DetBox>? home = null;
            foreach (List<DetBox> row in rows)
            {
                DetBox last = row[^1];
                double overlap = Math.Min(b.Y + b.H, last.Y + last.H) - Math.Max(b.Y, last.Y);
                if (overlap > 0.5 * Math.Min(b.H, last.H)) { home = row; break; }
            }
            if (home == null) { home = new List<DetBox>(); rows.Add(home); }
            home.Add(b);
        }
        // Within each row boxes are ordered left to right. Rows are ordered by their topmost box.
        foreach (List<DetBox> row in rows) row.Sort((a, c) => a.X.CompareTo(c.X));
        rows.Sort((a, c) => a.Min(b => b.Y).CompareTo(c.Min(b => b.Y)));
        return rows;
    }

    // ---------------- 识别 ----------------

    private RecText RecognizeLine(byte[] bgra, int width, int height, DetBox box, double stretch = 1.0)
    {
        RecText text = new();
        // stretch > 1 上限为 RecMaxWidth，超长文本被模型压缩
        int w = (int)Math.Round(box.W * RecHeight / box.H * stretch);
        // Width scales the box to 48 pixels high, then clamps to 16–1536. For example, a 300×30
        // box gives 480, or 720 with stretch 1.5.
        w = Math.Max(16, Math.Min(RecMaxWidth, w));

        DenseTensor<float> input = ExtractTensor(bgra, width, height, box.X, box.Y, box.W, box.H, w, RecHeight, RecMean, RecStdInv);
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs =
            _rec!.Run(new[] { NamedOnnxValue.CreateFromTensor(_recInputName, input) });
        Tensor<float> output = ((NamedOnnxValue)outputs.First()).AsTensor<float>();
        // The output is read as [batch, timestep, class]. Class 0 is blank, and class k maps to
        // line k−1 of the character list.
        int seqLen = output.Dimensions[1], nClasses = output.Dimensions[2];

        // CTC 贪心解码：
        //  时间步 arg-max 得到类别序列 → 合并相邻重复 → 丢弃空白
        //  每个字符取首个时间步的概率，平均置信低于阈值则整行丢弃
        List<string> symbols = new();
        List<double> centers = new();
        // Each timestep covers an equal slice of the original box width. This is what turns
        // timestep indices back into pixel X positions.
        double colWidth = box.W / seqLen;
        int prev = 0;   // 上一步类别
        // prevEnd holds the timestep where the current character began. The character's center is
        // the midpoint between that start and the timestep where its run ends. A run from t=3 to
        // t=5 that changes at t=6 gives a center at box.X + 4.5×colWidth.
        int prevEnd = 0;  // 上一个字符的起始列
        double sumProb = 0.0;
        int count = 0;
        // The extra pass at t == seqLen acts as a blank, which closes the final character's run so
        // centers ends up the same length as symbols.
        for (int t = 0; t <= seqLen; t++)
        {
            int bestClass = 0;
            float bestProb = 0;
            if (t < seqLen)
            {
                bestProb = output[0, t, 0];
                for (int c = 1; c < nClasses; c++)
                {
                    float p = output[0, t, c];
                    if (p > bestProb) { bestProb = p; bestClass = c; }
                }
            }

            // 字符编码边界（相邻重复合并）
            if (prev != 0 && bestClass != prev)
                centers.Add(box.X + (prevEnd + t) / 2.0 * colWidth);

            if (t == seqLen) break;

            if (bestClass != 0 && bestClass != prev)
            {
                // Class indices past the end of the list decode as a single space.
                symbols.Add(bestClass <= _dict.Length ? _dict[bestClass - 1] : " ");
                prevEnd = t;
                sumProb += bestProb;
                count++;
            }
            prev = bestClass;
        }
        // Only the first timestep's probability of each character enters the average. Lines
        // averaging below 0.3 return empty.
        if (count == 0 || sumProb / count < LineConfThreshold) return text;

        // 首尾空白/空格符（末尾空格符常对应句末的挂留脉冲）
        int lo = 0, hi = symbols.Count - 1;
        while (lo <= hi && string.IsNullOrWhiteSpace(symbols[lo])) lo++;
        while (hi >= lo && string.IsNullOrWhiteSpace(symbols[hi])) hi--;
        if (lo > hi) return text;
        // Whitespace-only symbols are trimmed from both ends of symbols and centers together,
        // keeping the two lists index-aligned.
        symbols = symbols.GetRange(lo, hi - lo + 1);
        centers = centers.GetRange(lo, hi - lo + 1);

        (double[] left, double[] right) = CharSpans(symbols, centers, box.X, box.X + box.W, box.H);
        for (int i = 0; i < symbols.Count; i++)
        {
            string symbol = symbols[i];
            double step = (right[i] - left[i]) / symbol.Length;
            for (int j = 0; j < symbol.Length; j++)
                text.Boxes.Add(new Rect(left[i] + j * step, box.Y, step, box.H));
            text.Text.Append(symbol);
        }

        return text;
    }

    /// <summary>
    /// 由 CTC 字符边界 + 字符标称宽度给出逐字 X 区间。
    /// 基线：em=0.7×行高、每符号宽 标称宽×em；相邻字符标称同为 1.0 时，
    /// 以其 CTC 中心间距的中位数纠正 em，上限为基线的 1.15 倍。
    /// </summary>
    private static (double[] left, double[] right) CharSpans(
        IReadOnlyList<string> symbols, IReadOnlyList<double> centers,
        double boxLeft, double boxRight, double boxHeight)
    {
        // wid[i] is the sum of the nominal widths of the symbol's chars.
        int n = symbols.Count;
        double[] wid = new double[n];
        for (int i = 0; i < n; i++)
            foreach (char c in symbols[i])
                wid[i] += OcrPageData.NominalWidth(c);

        // The baseline em is 0.7 of the box height, so a 40-pixel box gives 28.
        double em = EmFromBoxHeight * boxHeight;
        List<double> evidence = new();
        for (int i = 0; i + 1 < n; i++)
            if (wid[i] == 1.0 && wid[i + 1] == 1.0) evidence.Add(centers[i + 1] - centers[i]);
        if (evidence.Count > 0)
        {
            evidence.Sort();
            // The median spacing between neighbors that both have nominal width exactly 1.0
            // replaces em, but only up to 1.15× the baseline. A median of 25 gives min(32.2, 25) =
            // 25.
            em = Math.Min(em * 1.15, evidence[evidence.Count / 2]);
        }

        double[] left = new double[n], right = new double[n];
        for (int i = 0; i < n; i++)
        {
            left[i] = centers[i] - wid[i] * em / 2;
            right[i] = centers[i] + wid[i] * em / 2;
        }
        // 相邻重叠按标称宽比例分界
        for (int i = 0; i + 1 < n; i++)
            if (right[i] > left[i + 1])
            {
                // Overlapping neighbors share a boundary placed by width ratio. Centers 100 and
                // 120 with widths 1 and 0.5 split at 100 + 20×1/1.5 ≈ 113.3.
                double mid = centers[i] + (centers[i + 1] - centers[i]) * wid[i] / (wid[i] + wid[i + 1]);
                right[i] = mid; left[i + 1] = mid;
            }
        for (int i = 0; i < n; i++)
        {
            left[i] = Math.Max(boxLeft, left[i]);
            // Spans are clamped to the box, and right is kept no smaller than left, so widths are
            // never negative.
            right[i] = Math.Max(left[i], Math.Min(boxRight, right[i]));
        }
        return (left, right);
    }

    /// <summary>识别结果：文本与逐字框。</summary>
    private sealed class RecText
    {
        /// <summary>
        /// Text and Boxes grow together, one Rect per character.
        /// </summary>
        public bool IsEmpty => Text.Length == 0;
        public readonly StringBuilder Text = new();
        public readonly List<Rect> Boxes = new();

        public void Append(RecText other)
        {
            Text.Append(other.Text);
            Boxes.AddRange(other.Boxes);
        }

        /// <summary>
        /// Divides the rectangle and character boxes by scale. CharX stores X and width pairs
        /// rounded to one decimal.
        /// </summary>
        public OcrWord ToWord(double x, double y, double w, double h, double scale)
        {
            OcrWord word = new()
            {
                Text = Text.ToString(),
                X = x / scale, Y = y / scale, W = w / scale, H = h / scale,
            };
            double[] cx = new double[Boxes.Count * 2];
            double[] cy = new double[Boxes.Count * 2];
            bool flat = true;
            for (int i = 0; i < Boxes.Count; i++)
            {
                Rect r = Boxes[i];
                cx[2 * i] = Math.Round(r.X / scale, 1);
                cx[2 * i + 1] = Math.Round(r.Width / scale, 1);
                cy[2 * i] = Math.Round(r.Y / scale, 1);
                cy[2 * i + 1] = Math.Round(r.Height / scale, 1);
                // CharY is emitted only when some character box differs from the word's Y or
                // height by at least half a unit. That happens when cell text spans several lines.
                flat &= Math.Abs(r.Y - y) < 0.5 && Math.Abs(r.Height - h) < 0.5;
            }
            word.CharX = cx;
            if (!flat) word.CharY = cy;
            return word;
        }
    }

    /// <summary>
    /// 裁剪并归一化为 NCHW 张量（bilinear 重采样到目标尺寸，源外坐标钳位到边缘像素）。
    /// 按目标像素逐点遍历，输出写入 CHW 平面。
    /// </summary>
    private static DenseTensor<float> ExtractTensor(byte[] bgra, int srcW, int srcH, double rx, double ry, double rw, double rh, int dstW, int dstH, float[] mean, float[] stdInv)
    {
        // Tensor layout is [1, 3, dstH, dstW]. Channel c is filled from byte c of each pixel, and
        // the fourth byte is never read.
        DenseTensor<float> tensor = new(new[] { 1, 3, dstH, dstW });
        Span<float> data = tensor.Buffer.Span;
        // plane is the distance between channel blocks in the flat buffer.
        int plane = dstH * dstW;

        for (int dy = 0; dy < dstH; dy++)
        {
            // 源 y 区间：floor(sy) 与 floor(sy)+1，均钳位到 [0, H-1]
            double sy = ry + (dy + 0.5) * rh / dstH - 0.5;
            // Pixel centers are aligned. With rh 100 and dstH 50, dy 0 samples source row ry+0.5,
            // halfway between two rows.
            int yi = (int)Math.Floor(sy);
            double fy = sy - yi;
            // Neighbor rows and columns are clamped separately, so sampling past an edge repeats
            // the edge pixel instead of reading outside the buffer.
            int r2 = Math.Min(srcH - 1, Math.Max(0, yi + 1));
            int r1 = Math.Min(srcH - 1, Math.Max(0, yi));
            for (int dx = 0; dx < dstW; dx++)
            {
                double sx = rx + (dx + 0.5) * rw / dstW - 0.5;
                int xi = (int)Math.Floor(sx);
                double fx = sx - xi;
                int c2 = Math.Min(srcW - 1, Math.Max(0, xi + 1));
                int c1 = Math.Min(srcW - 1, Math.Max(0, xi));

                // 4 邻像素字节偏移（只取 BGR 三通道）
                int off00 = (r1 * srcW + c1) * 4;
                int off01 = (r1 * srcW + c2) * 4;
                int off10 = (r2 * srcW + c1) * 4;
                int off11 = (r2 * srcW + c2) * 4;
                // 双线性权重
                double w00 = (1 - fx) * (1 - fy), w01 = fx * (1 - fy), w10 = (1 - fx) * fy, w11 = fx * fy;
                int di = dy * dstW + dx;
                for (int c = 0; c < 3; c++)
                {
                    double v = bgra[off00 + c] * w00 + bgra[off01 + c] * w01 + bgra[off10 + c] * w10 + bgra[off11 + c] * w11;
                    // The channel value is scaled to 0–1, then has its mean subtracted and is
                    // multiplied by the inverse standard deviation for that channel.
                    data[c * plane + di] = ((float)v / 255f - mean[c]) * stdInv[c];
                }
            }
        }
        return tensor;
    }

    /// <summary>
    /// Either session may be null after a failed load.
    /// </summary>
    public void Dispose() { _det?.Dispose(); _rec?.Dispose(); }
}
