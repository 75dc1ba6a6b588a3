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
    /// SLANet-plus 表格结构识别：把表格区域裁出来，模型逐步输出 HTML 结构记号（&lt;tr&gt;、&lt;td&gt;…）
    /// 和每个单元格的框，还原成带行列与合并关系的单元格。
    /// </summary>
    public class TableStructureService : IDisposable
    {
        private const int InputSize = 488;
        private const string ModelFileName = "slanet-plus.onnx";
        private const string BeginToken = "sos";
        private const string EndToken = "eos";

        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        private static readonly float[] StdInv = { 1f / 0.229f, 1f / 0.224f, 1f / 0.225f };

        private readonly InferenceSession? _session;
        private readonly string _inputName = string.Empty;
        private readonly string[] _tokens = Array.Empty<string>();

        public bool IsAvailable => _session != null && _tokens.Length > 2;
        public static string ModelDirectory =>
            Models.ModelCatalog.Table.Directory ?? Models.ModelCatalog.Table.DownloadDirectory;
        public static bool IsModelAvailable => Models.ModelCatalog.Table.IsInstalled;

        public TableStructureService()
        {
            try
            {
                var options = new SessionOptions
                {
                    IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
                    EnableCpuMemArena = false,
                };
                _session = new InferenceSession(Path.Combine(ModelDirectory, ModelFileName), options);
                _inputName = _session.InputMetadata.Keys.First();
                // The structure vocabulary is in the model's "character" metadata, one token per
                // line. An empty cell "<td></td>" is one token and a bare "<td>" is not used; the
                // begin and end tokens frame the list.
                var dict = _session.ModelMetadata.CustomMetadataMap.TryGetValue("character", out var charset)
                    ? charset.Split('\n').Select(s => s.TrimEnd('\r')).Where(s => s.Length > 0).ToList()
                    : new List<string>();
                if (!dict.Contains("<td></td>")) dict.Add("<td></td>");
                dict.Remove("<td>");
                _tokens = new[] { BeginToken }.Concat(dict).Append(EndToken).ToArray();
                Logger.Log($"[Table] SLANet-plus 引擎加载完成（{_tokens.Length} 个结构记号）");
            }
            catch (Exception ex)
            {
                Logger.Log("[Table] SLANet-plus 引擎加载失败: " + ex.Message);
                _session?.Dispose();
                _session = null;
            }
        }

        public Task<List<TableCell>> RecognizeAsync(byte[] bgra, int width, int height,
            double x, double y, double w, double h)
            => Task.Run(() => RecognizeSync(bgra, width, height, x, y, w, h));

        /// <summary>
        /// Cells of the table in the region (x, y, w, h) of the image, in image pixels. When the page
        /// shows a ruled grid there (read on linePixels, the page before stroke thickening, when
        /// given), its cells are used, with the rule width; otherwise the model's cells. Empty when
        /// nothing is found.
        /// </summary>
        public List<TableCell> RecognizeSync(byte[] bgra, int width, int height,
            double x, double y, double w, double h, byte[]? linePixels = null)
        {
            var cells = new List<TableCell>();
            if (width > 0 && height > 0
                && TableLineGrid.Detect(linePixels ?? bgra, width, height, x, y, w, h) is { Count: > 0 } ruled)
                return ruled;
            if (!IsAvailable || width <= 0 || height <= 0) return cells;
            int x0 = Math.Max(0, (int)Math.Floor(x)), y0 = Math.Max(0, (int)Math.Floor(y));
            int x1 = Math.Min(width, (int)Math.Ceiling(x + w)), y1 = Math.Min(height, (int)Math.Ceiling(y + h));
            int cw = x1 - x0, ch = y1 - y0;
            if (cw < 8 || ch < 8) return cells;

            var input = BuildInputTensor(bgra, width, x0, y0, cw, ch);
            float[] structure, locs;
            int steps, classes, locDim;
            using (var outputs = _session!.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, input) }))
            {
                // Two outputs: cell boxes [1, steps, 8] (four corners, normalized to the crop) and
                // structure probabilities [1, steps, tokens]; told apart by their last dimension.
                var tensors = outputs.Select(o => o.AsTensor<float>()).ToList();
                var probs = tensors.First(t => t.Dimensions[2] == _tokens.Length || t.Dimensions[2] > 8);
                var boxes = tensors.First(t => !ReferenceEquals(t, probs));
                steps = probs.Dimensions[1];
                classes = probs.Dimensions[2];
                locDim = boxes.Dimensions[2];
                structure = probs.ToArray();
                locs = boxes.ToArray();
            }

            var tokens = new List<(string Token, int Step)>();
            for (int t = 0; t < steps; t++)
            {
                int best = 0;
                float bestVal = float.MinValue;
                for (int c = 0; c < classes; c++)
                {
                    var v = structure[t * classes + c];
                    if (v > bestVal) { bestVal = v; best = c; }
                }
                if (best >= _tokens.Length) continue;
                var token = _tokens[best];
                if (t > 0 && token == EndToken) break;
                if (token == BeginToken || token == EndToken) continue;
                tokens.Add((token, t));
            }
            return BuildCells(tokens, locs, locDim, x0, y0, cw, ch);
        }

        /// <summary>
        /// Walks the structure tokens: each &lt;tr&gt; opens a row; each cell token ("&lt;td&gt;&lt;/td&gt;", or
        /// "&lt;td" followed by its span attributes up to "&gt;") takes the next free column of the
        /// row, skipping columns held by a row span from above. The cell's box is the one predicted
        /// at its token's step.
        /// </summary>
        private static List<TableCell> BuildCells(List<(string Token, int Step)> tokens, float[] locs, int locDim,
            int ox, int oy, int cw, int ch)
        {
            var cells = new List<TableCell>();
            var occupied = new HashSet<(int, int)>();
            int row = -1, col = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                var (token, step) = tokens[i];
                if (token == "<tr>")
                {
                    row++;
                    col = 0;
                    continue;
                }
                if (token != "<td></td>" && token != "<td") continue;
                if (row < 0) row = 0;
                int rowSpan = 1, colSpan = 1;
                if (token == "<td")
                {
                    // Attributes follow until the closing ">" token.
                    for (i++; i < tokens.Count && tokens[i].Token != ">" && !tokens[i].Token.StartsWith("<"); i++)
                    {
                        var a = tokens[i].Token;
                        var n = SpanValue(a);
                        if (a.Contains("colspan")) colSpan = n;
                        else if (a.Contains("rowspan")) rowSpan = n;
                    }
                }
                while (occupied.Contains((row, col))) col++;
                for (int r = 0; r < rowSpan; r++)
                    for (int c = 0; c < colSpan; c++)
                        occupied.Add((row + r, col + c));

                int b = step * locDim;
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                for (int k = 0; k + 1 < locDim; k += 2)
                {
                    minX = Math.Min(minX, locs[b + k]); maxX = Math.Max(maxX, locs[b + k]);
                    minY = Math.Min(minY, locs[b + k + 1]); maxY = Math.Max(maxY, locs[b + k + 1]);
                }
                minX = Math.Clamp(minX, 0, 1); maxX = Math.Clamp(maxX, 0, 1);
                minY = Math.Clamp(minY, 0, 1); maxY = Math.Clamp(maxY, 0, 1);
                cells.Add(new TableCell
                {
                    X = ox + minX * cw,
                    Y = oy + minY * ch,
                    W = (maxX - minX) * cw,
                    H = (maxY - minY) * ch,
                    Row = row,
                    Col = col,
                    RowSpan = rowSpan,
                    ColSpan = colSpan,
                });
                col += colSpan;
            }
            return cells;
        }

        private static int SpanValue(string attribute)
        {
            var digits = new string(attribute.Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out var n) && n > 0 ? n : 1;
        }

        /// <summary>
        /// The crop resized to fit 488 on its longer side (aspect kept), normalized like the other
        /// Paddle models and padded with zeros to 488×488 at the right and bottom.
        /// </summary>
        private static DenseTensor<float> BuildInputTensor(byte[] bgra, int stride, int ox, int oy, int cw, int ch)
        {
            var tensor = new DenseTensor<float>(new[] { 1, 3, InputSize, InputSize });
            double ratio = InputSize / (double)Math.Max(cw, ch);
            int dw = Math.Max(1, (int)Math.Round(cw * ratio)), dh = Math.Max(1, (int)Math.Round(ch * ratio));
            for (int y = 0; y < dh; y++)
            {
                int sy = oy + Math.Min(ch - 1, (int)(y / ratio));
                for (int x = 0; x < dw; x++)
                {
                    int sx = ox + Math.Min(cw - 1, (int)(x / ratio));
                    int i = (sy * stride + sx) * 4;
                    // BGR planes in byte order, as the OCR detector and recognizer take them.
                    for (int c = 0; c < 3; c++)
                        tensor[0, c, y, x] = (bgra[i + c] / 255f - Mean[c]) * StdInv[c];
                }
            }
            return tensor;
        }

        public void Dispose() => _session?.Dispose();
    }
}
