/*
 * Reads text from a BGRA page image using two ONNX Runtime models and turns it into positioned
 * words. A detection model produces a probability map, which is flood-filled into line boxes. Each
 * box is cropped, resized and decoded with greedy CTC against a character dictionary into text
 * with per-character rectangles and confidences. Boxes can be read as plain rows, or grouped into
 * layout regions placed in column reading order. Table regions and snapshots can instead be read
 * cell by cell, then cleaned of low-confidence punctuation and given normalized amount separators.
 * All geometry is in image pixels until ToWord divides by scale to get page units.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace PdfAnnotator
{
    /// <summary>
    /// Owns the detection and recognition sessions and the dictionary, which are loaded once in the
    /// constructor and shared by every call. Dispose releases the two sessions.
    /// </summary>
    public class PaddleOcrService : System.IDisposable
    {
        /// <summary>
        /// A detection-map pixel counts as text only when its probability is strictly above this
        /// value.
        /// </summary>
        private const float BinaryThreshold = 0.3f;
        /// <summary>
        /// A connected component is kept only if the mean probability over its pixels reaches this
        /// value.
        /// </summary>
        private const float BoxScoreThreshold = 0.5f;
        /// <summary>
        /// Scales the outward growth of each detected component (see FindBoxesFromProbMap).
        /// </summary>
        private const double UnclipRatio = 1.6;
        /// <summary>
        /// The longest side of the detection input is scaled down to at most this many pixels;
        /// images are never scaled up.
        /// </summary>
        private const int DetMaxSide = 960;
        /// <summary>
        /// Every line crop is resampled to this height for the recognition model.
        /// </summary>
        private const int RecHeight = 48;
        /// <summary>
        /// Upper bound on the resampled line width; the lower bound is 16.
        /// </summary>
        private const int RecMaxWidth = 1536;
        /// <summary>
        /// Lines whose mean per-symbol confidence falls below this are discarded entirely.
        /// </summary>
        private const float LineConfThreshold = 0.30f;
        /// <summary>
        /// Horizontal padding added around a line inside a cell, as a fraction of the line height.
        /// </summary>
        private const double CellPadRatio = 0.25;
        /// <summary>
        /// Inset from an unruled cell's edges, as a fraction of the larger image side (at least 2
        /// px).
        /// </summary>
        private const double CellInsetRatio = 0.003;
        /// <summary>
        /// Widening factor for cell crops, and the height ratio up to which a cell line keeps its
        /// own vertical extent.
        /// </summary>
        private const double CellStretch = 1.5;
        /// <summary>
        /// Punctuation read below this confidence is a candidate for removal in DropSpecks.
        /// </summary>
        private const float SpeckProb = 0.9f;
        /// <summary>
        /// Single-glyph tokens read below this confidence may be dropped when other tokens remain.
        /// </summary>
        private const float FragmentProb = 0.5f;
        /// <summary>
        /// Nominal em as a fraction of line height, before the stride-based refinement in
        /// CharSpans.
        /// </summary>
        private const double EmFromBoxHeight = 0.7;

        /// <summary>
        /// Per-channel detection normalization, applied as (byte/255 - mean) * stdInv in
        /// ExtractTensor.
        /// </summary>
        private static readonly float[] DetMean = { 0.485f, 0.456f, 0.406f };
        private static readonly float[] DetStdInv = { 1f / 0.229f, 1f / 0.224f, 1f / 0.225f };
        /// <summary>
        /// Recognition normalization: (v - 0.5) * 2 maps [0,1] bytes onto [-1,1].
        /// </summary>
        private static readonly float[] RecMean = { 0.5f, 0.5f, 0.5f };
        private static readonly float[] RecStdInv = { 2f, 2f, 2f };

        private const string DetFileName = "ch_PP-OCRv5_det_mobile.onnx";
        private const string RecFileName = "ch_PP-OCRv5_rec_mobile.onnx";
        private const string DictFileName = "ppocrv5_dict.txt";

        private readonly InferenceSession _det;
        private readonly InferenceSession _rec;
        /// <summary>
        /// The empty default keeps IsAvailable false if loading fails before the dictionary is
        /// read.
        /// </summary>
        private readonly string[] _dict = System.Array.Empty<string>();
        private readonly string _detInputName = string.Empty;
        private readonly string _recInputName = string.Empty;
        /// <summary>
        /// Characters that count as specks at the start of a line.
        /// </summary>
        private const string SpeckLead = ".。，,：:;；、'\"”’`·";
        /// <summary>
        /// Trailing specks that may be cut regardless of what precedes them.
        /// </summary>
        private const string SpeckTrail = "，,;；、'\"“‘`·";
        /// <summary>
        /// Trailing period and colon forms, which are cut only when the preceding kept glyph is a
        /// digit.
        /// </summary>
        private const string SpeckTrailAfterDigit = ".。：:";

        // Invoice amounts: grouped thousands with a two-decimal tail, either locale
        // (1.234,56 / 1,234.56).
        private static readonly System.Text.RegularExpressions.Regex AmountPattern =
            new(@"(?<![\d.,])\d{1,3}(?:[.,]\d{3})+[.,]\d{2}(?![\d.,])",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);


        /// <summary>
        /// All three resources must be present. Recognize and RecognizeCells return empty results
        /// otherwise.
        /// </summary>
        public bool IsAvailable => _det != null && _rec != null && _dict.Length > 0;

        /// <summary>
        /// Optional table-cell segmenter. When set and available, table regions get
        /// the lattice recognizer (§10.7): detect text, assign to cells, read each
        /// cell as a unit. Null keeps flat line recognition for tables.
        /// </summary>
        public TableStructureService TableService { get; set; }

        /// <summary>
        /// Uses the catalog's installed directory and falls back to its download directory when
        /// that is null.
        /// </summary>
        public static string ModelDirectory =>
            Models.ModelCatalog.PaddleOcr.Directory ?? Models.ModelCatalog.PaddleOcr.DownloadDirectory;

        public static bool IsModelAvailable => Models.ModelCatalog.PaddleOcr.IsInstalled;

        /// <summary>
        /// Any failure while loading leaves the service unavailable instead of throwing.
        /// </summary>
        public PaddleOcrService()
        {
            try
            {
                var dir = ModelDirectory;
                // Uses half the logical processors for intra-op threads, never fewer than one, and
                // turns off the CPU memory arena.
                var so = new SessionOptions
                {
                    IntraOpNumThreads = System.Math.Max(1, System.Environment.ProcessorCount / 2),
                    EnableCpuMemArena = false
                };
                _det = new InferenceSession(System.IO.Path.Combine(dir, DetFileName), so);
                _rec = new InferenceSession(System.IO.Path.Combine(dir, RecFileName), so);
                // The models are fed by their first declared input name, so each model is assumed
                // to take a single input tensor.
                _detInputName = _det.InputMetadata.Keys.First();
                _recInputName = _rec.InputMetadata.Keys.First();
                // Line k-1 of the dictionary file is the text for recognition class k. Class 0 is
                // the CTC blank.
                _dict = File.ReadAllLines(System.IO.Path.Combine(dir, DictFileName));
                Logger.Log($"[OCR] PaddleOCR 引擎加载完成，字典 {_dict.Length} 字符");
            }
            catch (System.Exception ex)
            {
                // Disposes whichever session was created and nulls both, so IsAvailable reports
                // false for the life of the object.
                Logger.Log($"[OCR] PaddleOCR 引擎加载失败: {ex.Message}");
                _det?.Dispose();
                _rec?.Dispose();
                _det = null;
                _rec = null;
            }
        }

        /// <summary>
        /// Recognizes every text line in one image (one job per document page).
        /// Returns words with upper-left coordinates in page units.
        /// </summary>
        public Task<List<OcrWord>> RecognizeAsync(byte[] bgraPixels, int width, int height, double scale,
            IReadOnlyList<LayoutRegion> regions = null, byte[] linePixels = null)
        {
            // Runs the whole synchronous pipeline on a thread-pool task. scale is image pixels per
            // page unit.
            return Task.Run(() => Recognize(bgraPixels, width, height, scale, regions, linePixels));
        }

        private List<OcrWord> Recognize(byte[] bgra, int width, int height, double scale,
            IReadOnlyList<LayoutRegion> regions, byte[] linePixels)
        {
            var words = new List<OcrWord>();
            // An unavailable engine or an empty image yields an empty list, not an exception.
            if (!IsAvailable || width <= 0 || height <= 0) return words;

            // Detection runs once over the full page; layout and tables only regroup these boxes.
            var boxes = DetectTextBoxes(bgra, width, height);
            if (boxes.Count == 0) return words;

            // With layout regions, grouping, ordering and table handling move to
            // RecognizeWithLayout.
            if (regions != null && regions.Count > 0)
                return RecognizeWithLayout(bgra, width, height, scale, boxes, regions, linePixels);

            // Rows come back top to bottom and each row left to right. LineStart marks the first
            // word actually recognized in a row, so a row whose leading boxes decode empty still
            // starts a line.
            foreach (var row in GroupIntoRows(boxes))
            {
                var first = true;
                foreach (var box in row)
                {
                    var rec = RecognizeLine(bgra, width, height, box);
                    if (rec.IsEmpty) continue;
                    var w = rec.ToWord(box.X, box.Y, box.W, box.H, scale);
                    w.LineStart = first;
                    words.Add(w);
                    first = false;
                }
            }
            return words;
        }

        private List<OcrWord> RecognizeWithLayout(byte[] bgra, int width, int height, double scale,
            List<DetBox> boxes, IReadOnlyList<LayoutRegion> regions, byte[] linePixels)
        {
            // Assign each detected line to the smallest region containing its center.
            // Lines in abandoned and figure regions are dropped.
            var regionBounds = new List<DetBox>(regions.Count);
            // regionBounds and regionCat are parallel lists indexed like regions. Region
            // coordinates are page units, so multiplying by scale puts them in the same pixel
            // space as the detection boxes.
            var regionCat = new List<LayoutCategory>(regions.Count);
            foreach (var r in regions)
            {
                regionBounds.Add(new DetBox { X = r.X * scale, Y = r.Y * scale, W = r.W * scale, H = r.H * scale });
                regionCat.Add(r.Category);
            }

            var groups = new Dictionary<int, List<DetBox>>();
            foreach (var box in boxes)
            {
                double cx = box.X + box.W / 2, cy = box.Y + box.H / 2;
                int best = -1; var bestArea = double.MaxValue;
                for (int i = 0; i < regionBounds.Count; i++)
                {
                    var rb = regionBounds[i];
                    // Containment is inclusive on all edges, so a center exactly on a border
                    // counts as inside.
                    if (cx < rb.X || cx > rb.X + rb.W || cy < rb.Y || cy > rb.Y + rb.H) continue;
                    var area = rb.W * rb.H;
                    // When regions nest, the smallest one containing the center wins, so a caption
                    // inside a figure region goes to the caption.
                    if (area < bestArea) { bestArea = area; best = i; }
                }
                if (best < 0)
                {
                    // Center in no region: nearest center wins, so boundary slivers are
                    // still recognized.
                    var bestD = double.MaxValue;
                    for (int i = 0; i < regionBounds.Count; i++)
                    {
                        var rb = regionBounds[i];
                        double dx = cx - (rb.X + rb.W / 2), dy = cy - (rb.Y + rb.H / 2);
                        var d = dx * dx + dy * dy;
                        if (d < bestD) { bestD = d; best = i; }
                    }
                }
                // Lines assigned to Abandon or Figure regions are skipped, even when they only got
                // there through the nearest-center fallback.
                if (best < 0 || regionCat[best] == LayoutCategory.Abandon || regionCat[best] == LayoutCategory.Figure)
                    continue;
                if (!groups.TryGetValue(best, out var lines))
                    groups[best] = lines = new List<DetBox>();
                lines.Add(box);
            }

            var blocks = new List<Block>();
            foreach (var kv in groups)
                blocks.Add(new Block { Bounds = regionBounds[kv.Key], Category = regionCat[kv.Key], Boxes = kv.Value });

            // Only regions that received at least one line become blocks, so empty regions never
            // affect column detection.
            var ordered = OrderBlocks(blocks);

            var all = new List<OcrWord>();
            foreach (var block in ordered)
            {
                var blockStart = true;
                // The table service reads the block rectangle in pixels; linePixels passes through
                // unchanged.
                if (block.Category == LayoutCategory.Table && TableService != null && TableService.IsAvailable)
                {
                    var cells = TableService.RecognizeSync(bgra, width, height,
                        block.Bounds.X, block.Bounds.Y, block.Bounds.W, block.Bounds.H, linePixels);
                    if (cells.Count > 0)
                    {
                        // Cell-based output replaces flat line reading for this block. If the
                        // service finds no cells, the block falls through to ordinary row
                        // recognition.
                        EmitTableWords(bgra, width, height, scale, block.Boxes, cells, all, ref blockStart);
                        continue;
                    }
                }
                foreach (var row in GroupIntoRows(block.Boxes))
                {
                    var lineFirst = true;
                    // Title is a property of the whole block, so every word read from a Title
                    // region is flagged.
                    var title = block.Category == LayoutCategory.Title;
                    foreach (var box in row)
                    {
                        var rec = RecognizeLine(bgra, width, height, box);
                        if (rec.IsEmpty) continue;
                        var w = rec.ToWord(box.X, box.Y, box.W, box.H, scale);
                        w.LineStart = lineFirst;
                        // BlockStart stays true until the first non-empty word in the block, so it
                        // lands on the first word actually emitted.
                        w.BlockStart = blockStart;
                        w.IsTitle = title;
                        all.Add(w);
                        lineFirst = false;
                        blockStart = false;
                    }
                }
            }
            return all;
        }

        /// <summary>
        /// Lattice recognition of a table body (§10.7): assign the detected lines to
        /// cells, read each cell as one horizontal unit, and emit one word per cell
        /// with its rectangle so the text layer can place it in the correct cell
        /// instead of the flow.
        /// </summary>
        private void EmitTableWords(byte[] bgra, int width, int height, double scale,
            List<DetBox> boxes, List<TableCell> cells, List<OcrWord> words, ref bool blockStart)
        {
            // Cells carrying a positive LineWidth are ruled. Every cell must be ruled to use
            // overlap splitting; otherwise each line goes whole to one cell by its center.
            var cellBoxes = cells.All(c => c.LineWidth > 0)
                ? SplitToCells(boxes, cells)
                : AssignToCells(boxes, cells);

            // A word starts a line when its row differs from the previous read.
            var prevRow = int.MinValue;
            for (int i = 0; i < cells.Count; i++)
            {
                var rec = CellText(bgra, width, height, cellBoxes[i], cells[i]);
                if (rec.IsEmpty) continue;
                var c = cells[i];
                // Empty cells are skipped before prevRow is updated, so the first non-empty cell
                // of each row gets LineStart. Rows are detected by change, not by order, so the
                // cells list needs same-row cells to be adjacent.
                var firstOfRow = c.Row != prevRow;
                prevRow = c.Row;
                // The word takes the cell rectangle, not the text extent, so the text layer places
                // it by cell.
                var w = rec.ToWord(c.X, c.Y, c.W, c.H, scale);
                w.LineStart = firstOfRow;
                w.BlockStart = blockStart;
                w.IsTableCell = true;
                w.TableRow = c.Row;
                w.TableCol = c.Col;
                w.TableRowSpan = c.RowSpan;
                w.TableColSpan = c.ColSpan;
                words.Add(w);
                blockStart = false;
            }
        }

        /// <summary>
        /// Reads one snapshot of a single transparent table object (Ctrl+Q): each cell
        /// rectangle is a recognition unit, so header and body text through the gridlines
        /// — which the line detector merges into one block — stay in their own cells.
        /// Returns one string per cell.
        /// </summary>
        public List<string> RecognizeCells(byte[] bgra, int width, int height, List<TableCell> cells)
        {
            // The result always has one entry per cell, in cell order, with empty strings where
            // nothing was read.
            var texts = cells.Select(_ => string.Empty).ToList();
            if (!IsAvailable || cells.Count == 0) return texts;

            // One pad of slack around the cells' bounding box.
            var pad = System.Math.Max(4, (int)(0.01 * System.Math.Max(width, height)));
            int clipX0 = System.Math.Max(0, (int)System.Math.Floor(cells.Min(c => c.X)) - pad);
            int clipY0 = System.Math.Max(0, (int)System.Math.Floor(cells.Min(c => c.Y)) - pad);
            int clipX1 = System.Math.Min(width, (int)System.Math.Ceiling(cells.Max(c => c.X + c.W)) + pad);
            int clipY1 = System.Math.Min(height, (int)System.Math.Ceiling(cells.Max(c => c.Y + c.H)) + pad);
            var clipW = clipX1 - clipX0;
            var clipH = clipY1 - clipY0;
            // A clip under 8 px on either side is too small to detect in, so all cells stay empty.
            if (clipW < 8 || clipH < 8) return texts;

            // Copies the clipped rectangle row by row into its own BGRA buffer, so detection sees
            // only the table area and scales it on its own.
            var sub = new byte[clipW * clipH * 4];
            for (int y = 0; y < clipH; y++)
                System.Buffer.BlockCopy(bgra, ((clipY0 + y) * width + clipX0) * 4, sub, y * clipW * 4, clipW * 4);
            var boxes = DetectTextBoxes(sub, clipW, clipH);
            for (int i = 0; i < boxes.Count; i++)
            {
                var b = boxes[i];
                // Moves the boxes back into full-image pixels, because the cell rectangles and
                // CellText work in full-image coordinates.
                b.X += clipX0;
                b.Y += clipY0;
                boxes[i] = b;
            }

            var cellBoxes = cells.All(c => c.LineWidth > 0)
                ? SplitToCells(boxes, cells)
                : AssignToCells(boxes, cells);
            for (int i = 0; i < cells.Count; i++)
                texts[i] = CellText(bgra, width, height, cellBoxes[i], cells[i]).Text.ToString();
            return texts;
        }

        /// <summary>Each line box goes to the smallest-area cell whose rectangle
        /// contains its center; outside every cell, nearest cell center.</summary>
        private static List<DetBox>[] AssignToCells(List<DetBox> boxes, List<TableCell> cells)
        {
            // dst[i] collects the line boxes for cells[i]. Every cell gets a list, even an empty
            // one.
            var dst = new List<DetBox>[cells.Count];
            for (int i = 0; i < cells.Count; i++) dst[i] = new List<DetBox>();

            foreach (var box in boxes)
            {
                double cx = box.X + box.W / 2, cy = box.Y + box.H / 2;
                int best = -1; var bestArea = double.MaxValue;
                // Of the cells containing the center, the smallest-area one wins, which favours a
                // single cell over a spanning one.
                for (int i = 0; i < cells.Count; i++)
                {
                    var cell = cells[i];
                    if (cx < cell.X || cx > cell.X + cell.W || cy < cell.Y || cy > cell.Y + cell.H) continue;
                    var area = cell.W * cell.H;
                    if (area < bestArea) { bestArea = area; best = i; }
                }
                // A center inside no cell falls back to the nearest cell center by squared
                // distance.
                if (best < 0)
                {
                    var bestD = double.MaxValue;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        double dx = cx - (cells[i].X + cells[i].W / 2), dy = cy - (cells[i].Y + cells[i].H / 2);
                        var d = dx * dx + dy * dy;
                        if (d < bestD) { bestD = d; best = i; }
                    }
                }
                // best stays -1 only when cells is empty, and then the box is dropped.
                if (best >= 0) dst[best].Add(box);
            }
            return dst;
        }

        /// <summary>
        /// Cell splitter for ruled tables (§10.7). Each line box is intersected with
        /// every cell it overlaps, so a line the detector merged across a shared
        /// stroke feeds each of those cells. Lines no cell accepts fall back to
        /// center assignment.
        /// </summary>
        private static List<DetBox>[] SplitToCells(List<DetBox> boxes, List<TableCell> cells)
        {
            var dst = new List<DetBox>[cells.Count];
            for (int i = 0; i < cells.Count; i++) dst[i] = new List<DetBox>();
            // Boxes that overlap no cell well enough are collected here and assigned by center
            // afterwards.
            var orphans = new List<DetBox>();

            foreach (var box in boxes)
            {
                var hit = false;
                for (int i = 0; i < cells.Count; i++)
                {
                    var cell = cells[i];
                    // The ruled inset narrows the cell horizontally only, so antialiased vertical
                    // rules are not read as glyphs. The vertical band uses the full cell height.
                    var inset = RuledInset(cell);
                    var left = System.Math.Max(box.X, cell.X + inset);
                    var right = System.Math.Min(box.X + box.W, cell.X + cell.W - inset);
                    var top = System.Math.Max(box.Y, cell.Y);
                    var bottom = System.Math.Min(box.Y + box.H, cell.Y + cell.H);
                    var bandH = bottom - top;
                    // No positive-area intersection with this cell.
                    if (bandH <= 0 || right <= left) continue;

                    // The overlap must cover half the shorter height and a usable width.
                    if (bandH < 0.5 * System.Math.Min(box.H, cell.H)) continue;
                    // The clipped width must be at least 0.4 of the smaller of band and line
                    // height. For a 20 px high band that is 8 px, so slivers of text crossing a
                    // rule are not read.
                    if (right - left < 0.4 * System.Math.Min(bandH, box.H)) continue;

                    // A line centered in this cell with comparable height keeps its own
                    // vertical extent.
                    var cy = box.Y + box.H / 2;
                    // A line whose center lies in this cell and whose height is at most 1.5 times
                    // the cell's keeps its full height, so ascenders and descenders cut by the
                    // cell edge survive. Otherwise the crop is the clipped band.
                    if (cy >= cell.Y && cy <= cell.Y + cell.H && box.H <= CellStretch * cell.H)
                    {
                        top = box.Y;
                        bottom = box.Y + box.H;
                    }

                    // A single line may add a piece to several cells, one for each cell it
                    // crosses.
                    dst[i].Add(new DetBox { X = left, Y = top, W = right - left, H = bottom - top });
                    hit = true;
                }
                // Only lines that fed no cell at all become orphans.
                if (!hit) orphans.Add(box);
            }

            if (orphans.Count > 0)
            {
                // AssignToCells returns one list per cell, so the index-wise merge lines up.
                var assigned = AssignToCells(orphans, cells);
                for (int i = 0; i < cells.Count; i++) dst[i].AddRange(assigned[i]);
            }
            return dst;
        }

        // Half the rule width plus an antialias margin
        private static double RuledInset(TableCell cell) => cell.LineWidth / 2 + 2;

        /// <summary>Recognizes a cell's assigned line crops (left-to-right within a row,
        /// rows top-to-bottom), padded within the cell, and joins them with spaces.</summary>
        private RecText CellText(byte[] bgra, int width, int height, List<DetBox> cb, TableCell cell)
        {
            // An empty cell returns an empty RecText, which callers treat as no text.
            var text = new RecText();
            if (cb.Count == 0) return text;
            // Two boxes count as one row when their tops differ by no more than half the smaller
            // height; in that case they order by X, otherwise by Y.
            cb.Sort((a, b) => System.Math.Abs(a.Y - b.Y) > System.Math.Min(a.H, b.H) * 0.5
                ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));

            var ruled = cell.LineWidth > 0;
            // Ruled cells use the rule inset. Unruled cells use 0.3% of the larger image side, at
            // least 2 px; for example, 1000 px gives 3.
            var inset = ruled ? RuledInset(cell) : System.Math.Max(2, CellInsetRatio * System.Math.Max(width, height));
            var cellLeft = cell.X + inset;
            var cellRight = cell.X + cell.W - inset;
            foreach (var box in cb)
            {
                var b = box;
                var pad = CellPadRatio * b.H;
                // Padding grows outward up to the inset cell edge but never shrinks the box. For
                // example, X = 100, H = 20 gives pad 5; with cellLeft 98, left becomes min(100,
                // max(95, 98)) = 98.
                var left = System.Math.Min(b.X, System.Math.Max(b.X - pad, cellLeft));
                var right = System.Math.Max(b.X + b.W, System.Math.Min(b.X + b.W + pad, cellRight));
                // In ruled cells the crop is also clipped to the inset edges, even where that cuts
                // into the detected box.
                if (ruled)
                {
                    left = System.Math.Max(left, cellLeft);
                    right = System.Math.Min(right, cellRight);
                }
                // Crops narrower than 2 px are skipped.
                if (right - left < 2) continue;
                b.X = System.Math.Max(0, left);
                b.W = System.Math.Min(width, right) - b.X;
                // The stretch widens the resampled crop by 1.5 times, so short cell text gets more
                // decode steps.
                var line = RecognizeLine(bgra, width, height, b, CellStretch);
                if (line.IsEmpty) continue;

                // Between consecutive pieces a space is inserted with its own box, keeping Text,
                // Boxes and Probs the same length.
                if (!text.IsEmpty)
                {
                    var prev = text.Boxes[text.Boxes.Count - 1];
                    var curr = line.Boxes[0];
                    // Same row: the separating space spans the gap; row change: zero width
                    var sameRow = curr.Y + curr.Height / 2 < prev.Bottom;
                    // On the same row the space box spans the gap to the next piece; across rows
                    // it has zero width.
                    var gap = sameRow ? System.Math.Max(0, curr.X - prev.Right) : 0;
                    text.Text.Append(' ');
                    text.Boxes.Add(new System.Windows.Rect(prev.Right, prev.Y, gap, prev.Height));
                    // The inserted space gets confidence 1, so it never counts as low-confidence
                    // in DropSpecks.
                    text.Probs.Add(1f);
                }
                text.Append(line);
            }
            // Cleaning runs on the joined cell text, so tokens from different pieces are weighed
            // together.
            var cleaned = DropSpecks(text);
            FixAmountSeparators(cleaned);
            return cleaned;
        }

        /// <summary>Normalizes grouped-thousands amounts: every separator before the
        /// two-digit tail becomes a comma and the decimal separator a period.
        /// Geometry and probabilities are untouched.</summary>
        private static void FixAmountSeparators(RecText rec)
        {
            // A match needs at least 8 characters (for example "1.234,56"), so shorter text cannot
            // contain one.
            if (rec.Text.Length < 8) return;

            var matches = AmountPattern.Matches(rec.Text.ToString());

            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                // The pattern always ends in a separator plus two digits, so the decimal separator
                // sits three characters before the match end.
                var decimalAt = m.Index + m.Length - 3;
                for (int j = m.Index; j < decimalAt; j++)
                {
                    // For example, "1.234,56" becomes "1,234,56" here and then "1,234.56" below.
                    // The length is unchanged, so Boxes and Probs stay aligned.
                    if (rec.Text[j] == '.') rec.Text[j] = ',';
                }
                rec.Text[decimalAt] = '.';
            }
        }

        /// <summary>Removes low-confidence punctuation: a line of nothing but such
        /// specks is dropped, single-glyph low-confidence tokens go when other tokens
        /// carry the line, leading specks are cut, and trailing specks are cut unless
        /// a period or colon among them follows a non-digit.</summary>
        private static RecText DropSpecks(RecText rec)
        {
            // Any character from any of the three speck sets counts for the all-speck test.
            bool IsSpeck(char w) =>
                SpeckLead.IndexOf(w) >= 0 || SpeckTrail.IndexOf(w) >= 0 ||
                (SpeckTrailAfterDigit.IndexOf(w) >= 0);

            var s = rec.Text.ToString();
            var n = s.Length;
            // Geometry is removed per character, so input without exactly one probability per
            // character is returned unchanged.
            if (n == 0 || rec.Probs.Count != n) return rec;

            bool IsLow(int i, float limit) => rec.Probs[i] < limit;
            // A line made only of spaces and low-confidence specks becomes empty.
            if (Enumerable.Range(0, n).All(k => s[k] == ' ' || (IsSpeck(s[k]) && IsLow(k, SpeckProb))))
                return new RecText();

            // keep[i] decides whether character i survives. The passes below only ever clear
            // flags.
            var keep = new bool[n];
            Array.Fill(keep, true);

            // Token-level pass: single-glyph tokens read below fragment confidence
            // are dropped when another token carries the line.
            var tokens = new List<(int From, int To)>();
            // Tokens are maximal runs of non-space characters, given as half-open index ranges.
            for (int i = 0; i < n;)
            {
                if (s[i] == ' ') { i++; continue; }
                int j = i;
                while (j < n && s[j] != ' ') j++;
                tokens.Add((i, j));
                i = j;
            }
            if (tokens.Count > 1)
            {
                // A single glyph is one char or one surrogate pair, and its first code unit must
                // be below FragmentProb.
                bool SingleGlyph((int From, int To) t) =>
                    (t.To - t.From == 1 || (t.To - t.From == 2 && char.IsSurrogatePair(s, t.From))) &&
                    IsLow(t.From, FragmentProb);
                var singles = tokens.Where((System.Func<(int From, int To), bool>)(SingleGlyph)).ToList();
                // Drops them only if some but not all tokens are such fragments, so a line is
                // never emptied by this pass.
                if (singles.Count > 0 && singles.Count < tokens.Count)
                    foreach (var t in singles)
                        for (int k = t.From; k < t.To; k++) keep[k] = false;
            }

            // Lead-in: low-confidence punctuation before the first real glyph
            for (int i = 0; i < n; i++)
            {
                if (!keep[i]) continue;
                if (s[i] == ' ') continue;
                // Only low-confidence lead-set characters are cut, and the scan stops at the first
                // character that is not one.
                if (SpeckLead.IndexOf(s[i]) >= 0 && IsLow(i, SpeckProb))
                    keep[i] = false;
                else
                    break;
            }

            // from ends up just past the last kept non-space character. Everything after it, such
            // as trailing spaces, is cleared.
            int from = n;
            while (from > 0 && (!keep[from - 1] || s[from - 1] == ' ')) keep[--from] = false;

            // Trail: low-confidence trailing punctuation is dropped; when a period or
            // colon is among it, only right after a digit.
            var marked = from;
            var hasPeriod = false;
            // Walks left over the trailing run of low-confidence trail-set or period-class
            // characters, skipping spaces and already-dropped characters.
            while (marked > 0)
            {
                var i = marked - 1;
                if (!keep[i] || s[i] == ' ') { marked--; continue; }
                var rejectable = SpeckTrail.IndexOf(s[i]) >= 0;
                var periodClass = SpeckTrailAfterDigit.IndexOf(s[i]) >= 0;
                // The run stops at the first character that is neither kind of speck or that has
                // confidence at least SpeckProb.
                if (!(rejectable || periodClass) || !IsLow(i, SpeckProb)) break;
                hasPeriod |= periodClass;
                marked--;
            }
            // prev is the last kept non-space character before the run, or -1 if there is none.
            var prev = marked - 1;
            while (prev >= 0 && (!keep[prev] || s[prev] == ' ')) prev--;
            // A run without a period or colon is always cut. With one, it is cut only after a
            // digit. For example, "Total 45." with a low-confidence '.' loses the dot, while
            // "Note:" keeps its colon.
            if (marked < from && (!hasPeriod || (prev >= 0 && char.IsDigit(s[prev]))))
            {
                for (int k = marked; k < from; k++) keep[k] = false;
            }


            // Rebuilds text, boxes and probabilities from the kept indices so the three lists stay
            // parallel.
            var result = new RecText();
            for (int i = 0; i < n; i++)
            {
                if (!keep[i]) continue;
                // Leading spaces and repeated spaces left by removals are collapsed.
                if (s[i] == ' ')
                {
                    if (result.IsEmpty) continue;
                    if (result.Text[result.Text.Length - 1] == ' ') continue;
                }
                result.Text.Append(s[i]);
                result.Boxes.Add(rec.Boxes[i]);
                result.Probs.Add(rec.Probs[i]);
            }
            // Trims trailing spaces, keeping the three lists the same length.
            while (!result.IsEmpty && result.Text[result.Text.Length - 1] == ' ')
            {
                result.Text.Length--;
                result.Boxes.RemoveAt(result.Boxes.Count - 1);
                result.Probs.RemoveAt(result.Probs.Count - 1);
            }
            return result;
        }

        /// <summary>
        /// A layout region in pixels, its category and the line boxes assigned to it.
        /// </summary>
        private sealed class Block
        {
            public DetBox Bounds;
            public LayoutCategory Category;
            public List<DetBox> Boxes = new();
        }

        /// <summary>
        /// The horizontal extent of a column grows as blocks join it. Items holds indices into the
        /// X-sorted block list.
        /// </summary>
        private sealed class Column
        {
            public double MinL;
            public double MaxR;
            public List<int> Items = new();
        }

        /// <summary>
        /// Parallel lists: one rectangle and one confidence per char of Text, in image pixels.
        /// </summary>
        private sealed class RecText
        {
            public readonly System.Text.StringBuilder Text = new();
            public readonly List<System.Windows.Rect> Boxes = new();
            public readonly List<float> Probs = new();

            public bool IsEmpty => Text.Length == 0;

            public void Append(RecText other)
            {
                Text.Append(other.Text);
                Boxes.AddRange(other.Boxes);
                Probs.AddRange(other.Probs);
            }

            /// <summary>
            /// Converts pixel geometry to page units by dividing by scale. CharX holds (x, width)
            /// pairs per character rounded to 0.1, and CharY holds (y, height) pairs.
            /// </summary>
            public OcrWord ToWord(double x, double y, double w, double h, double scale)
            {
                var word = new OcrWord { Text = Text.ToString(), X = x / scale, Y = y / scale, W = w / scale, H = h / scale };
                var charX = new double[Boxes.Count * 2];
                var charY = new double[Boxes.Count * 2];
                var flat = true;
                for (int i = 0; i < Boxes.Count; i++)
                {
                    var r = Boxes[i];
                    charX[2 * i] = System.Math.Round(r.X / scale, 1);
                    charX[2 * i + 1] = System.Math.Round(r.Width / scale, 1);
                    charY[2 * i] = System.Math.Round(r.Y / scale, 1);
                    charY[2 * i + 1] = System.Math.Round(r.Height / scale, 1);
                    // flat stays true only while every character box matches the word's top and
                    // height to within half a pixel.
                    flat &= System.Math.Abs(r.Y - y) < 0.5 && System.Math.Abs(r.Height - h) < 0.5;
                }
                word.CharX = charX;
                // CharY is attached only when some character box departs from the word's vertical
                // extent, as with cell text joined across rows.
                if (!flat) word.CharY = charY;
                return word;
            }
        }

        /// <summary>
        /// Reading order: blocks are grouped into columns by horizontal span overlap,
        /// so right-column captions anchored at lower body lines read after the whole
        /// left column instead of interleaving with it. Columns read left to right,
        /// their blocks top to bottom.
        /// </summary>
        private static List<Block> OrderBlocks(List<Block> blocks)
        {
            // Zero or one block needs no ordering.
            if (blocks.Count <= 1) return blocks;

            // Blocks are visited left to right, so each column is seeded by its leftmost block.
            var sorted = blocks.OrderBy(b => b.Bounds.X).ToList();
            var columns = new List<Column>();
            for (int idx = 0; idx < sorted.Count; idx++)
            {
                var bb = sorted[idx].Bounds;
                var left = bb.X;
                var right = bb.X + bb.W;
                Column hit = null;
                foreach (var c in columns)
                {
                    var overlap = System.Math.Min(right, c.MaxR) - System.Math.Max(left, c.MinL);
                    var minSpan = System.Math.Min(bb.W, c.MaxR - c.MinL);
                    // A block joins the first column whose span it overlaps by more than 30% of
                    // the narrower span. For example, a block at [350,700] against a column at
                    // [0,400] overlaps 50, which is below 0.3 × 350 = 105, so it starts a new
                    // column.
                    if (minSpan > 0 && overlap > 0.3 * minSpan) { hit = c; break; }
                }
                if (hit == null)
                    columns.Add(new Column { MinL = left, MaxR = right, Items = { idx } });
                else
                {
                    // The column widens to cover the block, which can let later blocks join it.
                    hit.MinL = System.Math.Min(hit.MinL, left);
                    hit.MaxR = System.Math.Max(hit.MaxR, right);
                    hit.Items.Add(idx);
                }
            }

            // Columns are read left to right by their left edge.
            columns.Sort((a, b) => a.MinL.CompareTo(b.MinL));

            var result = new List<Block>(blocks.Count);
            foreach (var c in columns)
            {
                // Inside a column, blocks go top to bottom by their top edge.
                foreach (var idx in c.Items.OrderBy(i => sorted[i].Bounds.Y))
                    result.Add(sorted[idx]);
            }
            return result;
        }

        /// <summary>
        /// Probability-map segmentation (DB, unclip ratio 1.6).
        /// Returns boxes in source-image pixels.
        /// </summary>
        private List<DetBox> DetectTextBoxes(byte[] bgra, int width, int height)
        {
            // For example, a 1000×800 image gives ratio 0.96. Each side is rounded to a multiple
            // of 32 (at least 32), giving 960×768. The map is then scaled back to source pixels by
            // width/dstW and height/dstH.
            double ratio = System.Math.Min(1.0, DetMaxSide / (double)System.Math.Max(width, height));
            int dstW = System.Math.Max(32, (int)System.Math.Round(width * ratio / 32) * 32);
            int dstH = System.Math.Max(32, (int)System.Math.Round(height * ratio / 32) * 32);

            // The whole image is resampled into the detection tensor.
            var input = ExtractTensor(bgra, width, height, 0, 0, width, height, dstW, dstH, DetMean, DetStdInv);

            float[] prob;
            // Only the first output is read. It is taken as a dstW×dstH probability map in
            // row-major order.
            using (var outputs = _det.Run(new[] { NamedOnnxValue.CreateFromTensor(_detInputName, input) }))
                prob = outputs.First().AsTensor<float>().ToArray();

            // Boxes come back in map coordinates and are scaled to source pixels below.
            var boxes = FindBoxesFromProbMap(prob, dstW, dstH);

            double sx = (double)width / dstW, sy = (double)height / dstH;
            for (int i = 0; i < boxes.Count; i++)
            {
                var b = boxes[i];
                b.X *= sx; b.Y *= sy; b.W *= sx; b.H *= sy;
                // Clamps to the image bounds, since unclipping can push a box past any edge.
                b.X = System.Math.Max(0, b.X); b.Y = System.Math.Max(0, b.Y);
                b.W = System.Math.Min(width - b.X, b.W); b.H = System.Math.Min(height - b.Y, b.H);
                boxes[i] = b;
            }
            // Boxes thinner than 4 px in either direction after clamping are dropped.
            boxes.RemoveAll(b => b.W < 4 || b.H < 4);
            return boxes;
        }

        /// <summary>
        /// An axis-aligned rectangle in pixels.
        /// </summary>
        private struct DetBox { public double X, Y, W, H; }

        /// <summary>
        /// Labels 4-connected regions above BinaryThreshold with an explicit stack, so large
        /// regions cannot overflow the call stack. Each region becomes its bounding rectangle.
        /// </summary>
        private static List<DetBox> FindBoxesFromProbMap(float[] prob, int w, int h)
        {
            var boxes = new List<DetBox>();
            var visited = new bool[w * h];
            var stack = new Stack<int>();

            for (int start = 0; start < prob.Length; start++)
            {
                // Every above-threshold pixel is visited once; later starts skip pixels already
                // claimed by a region.
                if (visited[start] || prob[start] <= BinaryThreshold) continue;

                int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
                double sum = 0; int count = 0;

                // Pixels are marked visited when pushed, not when popped, so none is pushed twice.
                visited[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int p = stack.Pop();
                    int px = p % w, py = p / w;
                    if (px < minX) minX = px;
                    if (px > maxX) maxX = px;
                    if (py < minY) minY = py;
                    if (py > maxY) maxY = py;
                    sum += prob[p];
                    count++;

                    // The px and py bounds checks stop left/right neighbours from wrapping across
                    // rows and up/down from leaving the map.
                    if (px > 0 && !visited[p - 1] && prob[p - 1] > BinaryThreshold) { visited[p - 1] = true; stack.Push(p - 1); }
                    if (px < w - 1 && !visited[p + 1] && prob[p + 1] > BinaryThreshold) { visited[p + 1] = true; stack.Push(p + 1); }
                    if (py > 0 && !visited[p - w] && prob[p - w] > BinaryThreshold) { visited[p - w] = true; stack.Push(p - w); }
                    if (py < h - 1 && !visited[p + w] && prob[p + w] > BinaryThreshold) { visited[p + w] = true; stack.Push(p + w); }
                }

                double bw = maxX - minX + 1, bh = maxY - minY + 1;
                // Regions smaller than 3 map pixels in either direction are noise.
                if (bw < 3 || bh < 3) continue;
                // The mean probability over the region's own pixels must reach BoxScoreThreshold.
                if (sum / count < BoxScoreThreshold) continue;

                // DB unclip: grow the component outward by area*ratio/perimeter
                double area = bw * bh, perimeter = 2 * (bw + bh);
                // For a 100×20 region, area 2000 and perimeter 240 give an offset of 2000 × 1.6 /
                // 240 ≈ 13.3, so the box grows to about 126.7×46.7.
                double offset = area * UnclipRatio / perimeter;
                boxes.Add(new DetBox
                {
                    X = minX - offset, Y = minY - offset,
                    W = bw + 2 * offset, H = bh + 2 * offset
                });
            }
            return boxes;
        }

        /// <summary>Rows of line boxes: vertical centers overlap by more than half the shorter line height.</summary>
        private static List<List<DetBox>> GroupIntoRows(List<DetBox> boxes)
        {
            // Boxes are taken in order of vertical center, so each row fills top down.
            var sorted = boxes.OrderBy(b => b.Y + b.H / 2).ToList();
            var rows = new List<List<DetBox>>();
            foreach (var b in sorted)
            {
                List<DetBox> target = null;
                foreach (var row in rows)
                {
                    // Each new box is compared with the last box added to each row, and it joins
                    // the first row where the overlap exceeds half the smaller height.
                    var last = row[row.Count - 1];
                    var overlap = System.Math.Min(b.Y + b.H, last.Y + last.H) - System.Math.Max(b.Y, last.Y);
                    if (overlap > 0.5 * System.Math.Min(b.H, last.H)) { target = row; break; }
                }
                if (target == null)
                {
                    target = new List<DetBox>();
                    rows.Add(target);
                }
                target.Add(b);
            }
            // Within a row, left to right by left edge.
            foreach (var row in rows) row.Sort((a, b) => a.X.CompareTo(b.X));
            // Rows are ordered by the topmost box they contain.
            rows.Sort((a, b) => a.Min(x => x.Y).CompareTo(b.Min(x => x.Y)));
            return rows;
        }

        /// <summary>
        /// Decodes one box into text with per-character rectangles. It returns empty if confidence
        /// is too low or nothing but whitespace is read.
        /// </summary>
        private RecText RecognizeLine(byte[] bgra, int width, int height, DetBox box, double stretch = 1)
        {
            var text = new RecText();

            // Width keeps the box aspect ratio at height 48, times stretch. For example, a 300×30
            // box gives 480, or 720 with stretch 1.5, clamped to 16..1536.
            int targetW = (int)System.Math.Round(box.W * RecHeight / box.H * stretch);
            targetW = System.Math.Max(16, System.Math.Min(RecMaxWidth, targetW));

            var input = ExtractTensor(bgra, width, height, box.X, box.Y, box.W, box.H,
                targetW, RecHeight, RecMean, RecStdInv);

            using var outputs = _rec.Run(new[] { NamedOnnxValue.CreateFromTensor(_recInputName, input) });
            var output = outputs.First().AsTensor<float>();
            // The output is read as [batch, steps, classes], using batch 0 only.
            int steps = output.Dimensions[1], classes = output.Dimensions[2];
            var dense = output as DenseTensor<float>;
            // Reads a dense tensor's buffer in place and copies the tensor to an array only
            // otherwise.
            var values = dense != null ? dense.Buffer.Span : output.ToArray().AsSpan();

            // CTC greedy decode: per step the best class; each run of a non-blank
            // class is one symbol, centered at the midpoint of its run.
            var symbols = new List<string>();
            var chars = new List<double>();
            var probs = new List<float>();
            // Each decode step covers an equal share of the box width in source pixels.
            double stepW = box.W / steps;
            int last = 0, lastStep = 0;
            double probSum = 0; int probCount = 0;
            // The loop runs one step past the end with best = 0 so the final open run gets its
            // center.
            for (int t = 0; t <= steps; t++)
            {
                int best = 0; float bestVal = 0;
                if (t < steps)
                {
                    var slice = values.Slice(t * classes, classes);
                    bestVal = slice[0];
                    for (int c = 1; c < classes; c++) if (slice[c] > bestVal) { bestVal = slice[c]; best = c; }
                }

                // When a non-blank run ends, its center is the midpoint between its first step and
                // the current step. For example, class 5 at steps 1 and 2 followed by a blank at
                // step 3 gives box.X + 2 × stepW.
                if (last != 0 && best != last) chars.Add(box.X + (lastStep + t) / 2.0 * stepW);
                if (t == steps) break;

                // A new symbol starts on any non-blank class different from the previous step,
                // including the same class after a blank.
                if (best != 0 && best != last)
                {
                    // A class beyond the dictionary decodes as a space.
                    symbols.Add(best <= _dict.Length ? _dict[best - 1] : " ");
                    probs.Add(bestVal);
                    lastStep = t;
                    probSum += bestVal;
                    probCount++;
                }
                else if (best != 0 && bestVal > probs[probs.Count - 1])
                {
                    // Mean line confidence uses each symbol's first-step value, while the
                    // per-symbol probability keeps the maximum over its run.
                    probs[probs.Count - 1] = bestVal; // repeated class: keep best point estimate
                }
                // Remembering blanks too lets repeats split by a blank count as two symbols.
                last = best;
            }

            // Lines whose mean symbol confidence is below the threshold are dropped.
            if (probCount == 0 || probSum / probCount < LineConfThreshold) return text;

            // Whitespace symbols at either end are trimmed.
            int first = 0, after = symbols.Count - 1;
            while (first <= after && string.IsNullOrWhiteSpace(symbols[first])) first++;
            while (after >= first && string.IsNullOrWhiteSpace(symbols[after])) after--;
            // Nothing but whitespace was read.
            if (first > after) return text;
            // symbols, chars and probs always hold one entry per symbol, so trimming by the same
            // range keeps them aligned.
            symbols = symbols.GetRange(first, after - first + 1);
            chars = chars.GetRange(first, after - first + 1);
            probs = probs.GetRange(first, after - first + 1);

            // Turns symbol centers into left/right extents clipped to the box.
            var (lefts, rights) = CharSpans(symbols, chars, box.X, box.X + box.W, box.H);
            for (int i = 0; i < symbols.Count; i++)
            {
                var s = symbols[i];
                // A dictionary entry of several chars shares its span evenly; every char gets the
                // full box height and the symbol's confidence.
                var charW = (rights[i] - lefts[i]) / s.Length;
                for (int k = 0; k < s.Length; k++)
                {
                    text.Boxes.Add(new System.Windows.Rect(lefts[i] + k * charW, box.Y, charW, box.H));
                    text.Probs.Add(probs[i]);
                }
                text.Text.Append(s);
            }
            return text;
        }

        /// <summary>
        /// Per-symbol spans: each symbol's nominal width times an em, centered on its
        /// decode center. The em is 0.7 of the box height, or the median stride
        /// between adjacent full-width symbols when that is below 1.15 em.
        /// Overlapping neighbors meet at a width-weighted point between their
        /// centers; spans are clipped to the box.
        /// </summary>
        private static (double[] Left, double[] Right) CharSpans(IReadOnlyList<string> symbols, IReadOnlyList<double> centers,
            double boxLeft, double boxRight, double boxHeight)
        {
            // norm[i] is the symbol's total nominal width in ems, summed over its chars.
            int n = symbols.Count;
            var norm = new double[n];
            for (int i = 0; i < symbols.Count; i++)
            {
                var sym = symbols[i];
                for (int j = 0; j < sym.Length; j++)
                    norm[i] += OcrPageData.NominalWidth(sym[j]);
            }

            // For example, a 40 px high box gives an em of 28.
            var em = EmFromBoxHeight * boxHeight;
            var strides = new System.Collections.Generic.List<double>();
            for (int k = 0; k + 1 < n; k++)
            {
                // Only neighbours whose nominal width is exactly 1 em give a stride sample.
                if (norm[k] == 1 && norm[k + 1] == 1)
                    strides.Add(centers[k + 1] - centers[k]);
            }
            if (strides.Count > 0)
            {
                strides.Sort();
                // The median stride replaces the em but is capped at 1.15 em. A median of 25 px
                // against 28 px gives 25; a median of 40 px is capped at 32.2.
                em = Math.Min(em * 1.15, strides[strides.Count / 2]);
            }

            var left = new double[n];
            var right = new double[n];
            for (int k = 0; k < n; k++)
            {
                // Each span is norm × em wide, centered on the decode center.
                left[k] = centers[k] - norm[k] * em / 2;
                right[k] = centers[k] + norm[k] * em / 2;
            }
            for (int k = 0; k + 1 < n; k++)
            {
                // Only overlaps are resolved; gaps between spans are left as they are.
                if (right[k] > left[k + 1])
                {
                    // Overlap: split at the width-weighted point between the two centers.
                    var boundary = centers[k] + (centers[k + 1] - centers[k]) * norm[k] / (norm[k] + norm[k + 1]);
                    // The split point sits between the centers in proportion to the left symbol's
                    // share of the two widths; equal widths meet halfway.
                    right[k] = boundary;
                    left[k + 1] = boundary;
                }
            }
            for (int k = 0; k < n; k++)
            {
                // Clipping to the box keeps every span inside it, and right never ends up less
                // than left.
                left[k] = Math.Max(boxLeft, left[k]);
                right[k] = Math.Max(left[k], Math.Min(boxRight, right[k]));
            }

            return (left, right);
        }

        /// <summary>RGB tensor = normalize(bgra / 255) of src (rx,ry,rw,rh) resampled bilinearly
        /// to (dstW,dstH): source center pos = (dst + 0.5) * winSpan/dstSpan - 0.5,
        /// four-neighbor blend, edge-clamped.</summary>
        private static DenseTensor<float> ExtractTensor(byte[] bgra, int srcW, int srcH,
            double rx, double ry, double rw, double rh, int dstW, int dstH, float[] mean, float[] stdInv)
        {
            // NCHW layout with batch 1. Channel c occupies a contiguous plane of dstH×dstW floats.
            var tensor = new DenseTensor<float>(new[] { 1, 3, dstH, dstW });
            var span = tensor.Buffer.Span;
            int plane = dstH * dstW;
            for (int y = 0; y < dstH; y++)
            {
                // Samples at output pixel centers mapped into the source window. For example, a
                // 100 px window resampled to 50 reads source rows ry + 0.5, ry + 2.5, and so on.
                double fy = ry + (y + 0.5) * rh / dstH - 0.5;
                int o0 = (int)Math.Floor(fy);
                double t = fy - o0;
                // Neighbour indices are clamped to the image, so windows extending past an edge
                // repeat the edge pixels.
                int y1 = Math.Min(srcH - 1, Math.Max(0, o0 + 1));
                o0 = Math.Min(srcH - 1, Math.Max(0, o0));
                for (int x = 0; x < dstW; x++)
                {
                    double fx = rx + (x + 0.5) * rw / dstW - 0.5;
                    int l0 = (int)Math.Floor(fx);
                    double s = fx - l0;
                    int x1 = Math.Min(srcW - 1, Math.Max(0, l0 + 1));
                    l0 = Math.Min(srcW - 1, Math.Max(0, l0));
                    // Byte offsets of the four neighbouring pixels in the 4-byte-per-pixel buffer.
                    int o1 = (o0 * srcW + l0) * 4, o2 = (o0 * srcW + x1) * 4;
                    int o3 = (y1 * srcW + l0) * 4, o4 = (y1 * srcW + x1) * 4;
                    // Bilinear weights, which always sum to 1.
                    double w1 = (1 - s) * (1 - t), w2 = s * (1 - t), w3 = (1 - s) * t, w4 = s * t;
                    int outIdx = y * dstW + x;
                    for (int c = 0; c < 3; c++)
                    {
                        double px = bgra[o1 + c] * w1 + bgra[o2 + c] * w2 + bgra[o3 + c] * w3 + bgra[o4 + c] * w4;
                        // Channel c takes byte c of each source pixel and is paired with mean[c]
                        // and stdInv[c].
                        span[c * plane + outIdx] = ((float)px / 255f - mean[c]) * stdInv[c];
                    }
                }
            }
            return tensor;
        }

        /// <summary>
        /// Both sessions may be null after a failed load.
        /// </summary>
        public void Dispose()
        {
            _det?.Dispose();
            _rec?.Dispose();
        }
    }
}
