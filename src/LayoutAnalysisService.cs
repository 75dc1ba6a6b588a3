/*
 * Runs an ONNX layout-detection model over a rendered page image and turns its detections into
 * LayoutRegion objects. The constructor loads the session, the class labels from the "character"
 * metadata entry and the first two output names; if loading fails the session stays null and every
 * analysis returns an empty list. Analyze stretches the BGRA pixels into an 800x800 RGB tensor,
 * runs the model with im_shape, image and scale_factor, and reads rows of class, score, box and
 * optional order. PostProcess then removes duplicate, oversized, tiny and contained boxes before
 * labels are mapped to categories and coordinates are divided by the caller's scale.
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
    /// PP-DocLayoutV3 官方三输入推理引擎：im_shape + image + scale_factor。
    /// </summary>
    public class LayoutAnalysisService : IDisposable
    {
        /// <summary>
        /// One detection, with coordinates treated as source-image pixels; Area clamps inverted
        /// extents to zero, so a box with X2 &lt; X1 has area 0.
        /// </summary>
        private sealed class Det
        {
            public string Label = string.Empty;
            public float Score;
            public float X1;
            public float Y1;
            public float X2;
            public float Y2;
            /// <summary>
            /// Reading order from the seventh output column when present, otherwise the row index.
            /// </summary>
            public float Order;
            public float Area => Math.Max(0f, X2 - X1) * Math.Max(0f, Y2 - Y1);
        }

        /// <summary>
        /// Side length of the square model input; pages are stretched to it without keeping aspect
        /// ratio.
        /// </summary>
        private const int InputSize = 800;

        /// <summary>
        /// 版面检测置信阈值。
        /// </summary>
        private const float ScoreThreshold = 0.4f;

        private const string ModelFileName = "pp_doc_layoutv3.onnx";

        /// <summary>
        /// Null when loading failed; IsAvailable reports this.
        /// </summary>
        private readonly InferenceSession? _session;
        /// <summary>
        /// Indexed by the class id in output column 0; empty when the metadata has no "character"
        /// entry.
        /// </summary>
        private readonly string[] _labels = Array.Empty<string>();
        /// <summary>
        /// At most two names: the box output first, then an optional detection-count output.
        /// </summary>
        private readonly string[] _outputNames = Array.Empty<string>();

        public bool IsAvailable => _session != null;
        public static string ModelDirectory =>
            Models.ModelCatalog.Layout.Directory ?? Models.ModelCatalog.Layout.DownloadDirectory;
        public static bool IsModelAvailable => Models.ModelCatalog.Layout.IsInstalled;

        public LayoutAnalysisService()
        {
            try
            {
                // Uses half the cores but at least one, e.g. 8 cores give 4 threads and 1 core
                // gives 1.
                var options = new SessionOptions
                {
                    IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
                    EnableCpuMemArena = false,
                };
                _session = new InferenceSession(Path.Combine(ModelDirectory, ModelFileName), options);
                _labels = _session.ModelMetadata.CustomMetadataMap.TryGetValue("character", out var charset)
                    ? charset.Split('\n').Select(s => s.Trim()).ToArray()
                    : Array.Empty<string>();
                _outputNames = _session.OutputMetadata.Keys.Take(2).ToArray();
                Logger.Log($"[Layout] PP-DocLayoutV3 引擎加载完成（{_labels.Length} 类）");
            }
            catch (Exception ex)
            {
                Logger.Log("[Layout] PP-DocLayoutV3 引擎加载失败: " + ex.Message);
                // Reached with a live session only if a step after session creation threw, so it
                // is released before being cleared.
                _session?.Dispose();
                _session = null;
            }
        }

        /// <summary>
        /// Runs on the thread pool; bgra holds width*height*4 bytes in B,G,R,A order, and scale
        /// converts pixel results back to caller units.
        /// </summary>
        public Task<List<LayoutRegion>> AnalyzeAsync(byte[] bgra, int width, int height, double scale)
            => Task.Run(() => Analyze(bgra, width, height, scale));

        private List<LayoutRegion> Analyze(byte[] bgra, int width, int height, double scale)
        {
            var regions = new List<LayoutRegion>();
            // Unavailable engine or zero/negative size yields an empty list, not an exception.
            if (!IsAvailable || width <= 0 || height <= 0) return regions;

            var input = BuildInputTensor(bgra, width, height);
            // Fixed at 800x800 because BuildInputTensor always produces that size.
            var imShape = new DenseTensor<float>(new[] { (float)InputSize, InputSize }, new[] { 1, 2 });
            // Height ratio first, then width ratio; e.g. a 1600x1200 (w x h) page gives [0.667,
            // 0.5].
            var scaleFactor = new DenseTensor<float>(new[] { (float)InputSize / height, (float)InputSize / width }, new[] { 1, 2 });

            var dets = new List<Det>();
            using var results = _session!.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor("im_shape", imShape),
                NamedOnnxValue.CreateFromTensor("image", input),
                NamedOnnxValue.CreateFromTensor("scale_factor", scaleFactor),
            }, _outputNames);
            // Each row holds class, score, x1, y1, x2, y2 and, when n >= 7, an order value.
            var boxesTensor = results.First(r => r.Name == _outputNames[0]).AsTensor<float>();
            int n = boxesTensor.Dimensions[1];
            int rows = boxesTensor.Dimensions[0];
            if (_outputNames.Length > 1)
            {
                var countTensor = results.First(r => r.Name == _outputNames[1]).AsTensor<int>();
                // The count output caps how many rows are read as real detections.
                if (countTensor.Length > 0) rows = Math.Min(rows, countTensor.GetValue(0));
            }
            for (int i = 0; i < rows; i++)
            {
                int cls = (int)boxesTensor[new[] { i, 0 }];
                float score = boxesTensor[new[] { i, 1 }];
                // Negative class ids are skipped, and the threshold is strict, so a score of
                // exactly 0.4 is rejected.
                if (cls < 0 || score <= ScoreThreshold) continue;
                dets.Add(new Det
                {
                    Label = cls < _labels.Length ? _labels[cls] : string.Empty,
                    Score = score,
                    X1 = boxesTensor[new[] { i, 2 }],
                    Y1 = boxesTensor[new[] { i, 3 }],
                    X2 = boxesTensor[new[] { i, 4 }],
                    Y2 = boxesTensor[new[] { i, 5 }],
                    Order = n >= 7 ? boxesTensor[new[] { i, 6 }] : i,
                });
            }

            // Post-processing runs on unclamped pixel boxes, before scaling.
            dets = PostProcess(dets, width, height);

            // OrderBy is stable, so equal Order values keep their post-processed sequence.
            foreach (var d in dets.OrderBy(d => d.Order))
            {
                // MapLabel returns null only for inline_formula, so those boxes never reach the
                // output; unknown labels become PlainText.
                var category = MapLabel(d.Label);
                if (category == null) continue;
                // Boxes are clamped to the page, and anything under 2 pixels wide or high after
                // clamping is discarded.
                double x1 = Math.Clamp(d.X1, 0, width), y1 = Math.Clamp(d.Y1, 0, height);
                double x2 = Math.Clamp(d.X2, 0, width), y2 = Math.Clamp(d.Y2, 0, height);
                if (x2 - x1 < 2 || y2 - y1 < 2) continue;
                // Dividing by scale maps back to caller units, e.g. x1 = 300 at scale 2 gives X =
                // 150.
                regions.Add(new LayoutRegion
                {
                    Category = category.Value,
                    X = x1 / scale,
                    Y = y1 / scale,
                    W = (x2 - x1) / scale,
                    H = (y2 - y1) / scale,
                    Score = d.Score,
                });
            }
            return regions;
        }

        /// <summary>
        /// PP-DocLayoutV3 类别到段落标签和块类型的映射。
        /// </summary>
        private static LayoutCategory? MapLabel(string label) => label switch
        {
            "doc_title" or "paragraph_title" => LayoutCategory.Title,
            "header" or "footer" or "number" or "header_image" or "footer_image" => LayoutCategory.Abandon,
            "image" or "chart" or "seal" => LayoutCategory.Figure,
            "figure_title" or "chart_title" => LayoutCategory.FigureCaption,
            "table" => LayoutCategory.Table,
            "table_title" => LayoutCategory.TableCaption,
            "vision_footnote" => LayoutCategory.TableFootnote,
            "display_formula" or "formula" => LayoutCategory.IsolateFormula,
            "formula_number" => LayoutCategory.FormulaCaption,
            "inline_formula" => null,
            _ => LayoutCategory.PlainText,
        };

        /// <summary>
        /// 布局后处理：同类去重、尺寸过滤、包含关系去重。
        /// </summary>
        private static List<Det> PostProcess(List<Det> dets, int width, int height)
        {
            // Greedy suppression in descending score order, so the higher-scoring box of an
            // overlapping pair survives.
            var kept = new List<Det>();
            foreach (var d in dets.OrderByDescending(d => d.Score))
            {
                // Same-label boxes are duplicates at IoU >= 0.6; different labels only at IoU >=
                // 0.98.
                bool dup = kept.Any(k => PaddleIoU(k, d) >= (k.Label == d.Label ? 0.6 : 0.98));
                if (!dup) kept.Add(d);
            }
            // Oversized images are removed only when more than one detection remains, and if that
            // would remove everything the unfiltered list is kept.
            if (kept.Count > 1)
            {
                double pageArea = (double)width * height;
                // Landscape pages use the tighter limit; e.g. on a 1000x800 page an image whose
                // clipped area exceeds 0.82 * 800000 = 656000 is dropped.
                double limit = width > height ? 0.82 : 0.93;
                var filtered = kept.Where(d => d.Label != "image" || ClippedArea(d, width, height) <= limit * pageArea).ToList();
                if (filtered.Count > 0) kept = filtered;
            }
            // Pairwise containment pass; kept is still in descending score order here.
            var dropped = new bool[kept.Count];
            for (int i = 0; i < kept.Count; i++)
            {
                // Boxes under 6 pixels in either dimension are marked dropped, which also stops
                // them suppressing later boxes.
                if (kept[i].X2 - kept[i].X1 < 6 || kept[i].Y2 - kept[i].Y1 < 6) dropped[i] = true;
                for (int j = i + 1; j < kept.Count; j++)
                {
                    if (dropped[i] || dropped[j]) continue;
                    double ov = OverlapOfSmaller(kept[i], kept[j]);
                    bool ai = kept[i].Label == "inline_formula", aj = kept[j].Label == "inline_formula";
                    if (ai || aj)
                    {
                        // When an inline formula overlaps more than half of the smaller box, only
                        // the inline formula side is dropped, never the other region.
                        if (ov > 0.5) { dropped[i] |= ai; dropped[j] |= aj; }
                        continue;
                    }
                    if (ov <= 0.7) continue;
                    // An image overlapping a region of a different label is kept alongside it.
                    if ((kept[i].Label == "image" || kept[j].Label == "image") && kept[i].Label != kept[j].Label) continue;
                    // The smaller box is dropped; on equal area the later, lower-scoring box j
                    // goes.
                    if (kept[i].Area >= kept[j].Area) dropped[j] = true; else dropped[i] = true;
                }
            }
            return kept.Where((d, i) => !dropped[i]).ToList();
        }

        /// <summary>
        /// 检测框的 IoU 计算。
        /// </summary>
        private static double PaddleIoU(Det a, Det b)
        {
            // Uses an inclusive-pixel +1 convention, e.g. (0,0,9,9) and (5,0,14,9) give inter 5*10
            // = 50, areas 100 each, IoU 50/150 = 0.33.
            double iw = Math.Max(0, Math.Min(a.X2, b.X2) - Math.Max(a.X1, b.X1) + 1);
            double ih = Math.Max(0, Math.Min(a.Y2, b.Y2) - Math.Max(a.Y1, b.Y1) + 1);
            double inter = iw * ih;
            double areaA = (a.X2 - a.X1 + 1) * (a.Y2 - a.Y1 + 1);
            double areaB = (b.X2 - b.X1 + 1) * (b.Y2 - b.Y1 + 1);
            return inter / (areaA + areaB - inter);
        }

        /// <summary>
        /// 两个区域重叠面积与较小区域面积的比例。
        /// </summary>
        private static double OverlapOfSmaller(Det a, Det b)
        {
            double iw = Math.Max(0, Math.Min(a.X2, b.X2) - Math.Max(a.X1, b.X1));
            double ih = Math.Max(0, Math.Min(a.Y2, b.Y2) - Math.Max(a.Y1, b.Y1));
            double small = Math.Min(a.Area, b.Area);
            // A zero-area smaller box yields 0, so degenerate boxes never count as contained.
            return small <= 0 ? 0 : iw * ih / small;
        }

        /// <summary>
        /// 区域在页面内的裁剪面积。
        /// </summary>
        private static double ClippedArea(Det d, int width, int height)
        {
            // Clips the box to the page before measuring, so parts outside the image do not count.
            double iw = Math.Min(width, d.X2) - Math.Max(0, d.X1);
            double ih = Math.Min(height, d.Y2) - Math.Max(0, d.Y1);
            return Math.Max(0, iw) * Math.Max(0, ih);
        }

        /// <summary>
        /// 将页面图像缩放并归一化为模型输入张量。
        /// </summary>
        private static DenseTensor<float> BuildInputTensor(byte[] bgra, int srcW, int srcH)
        {
            // NCHW layout 1x3x800x800 with separate R, G and B planes.
            var tensor = new DenseTensor<float>(new[] { 1, 3, InputSize, InputSize });
            var data = tensor.Buffer.Span;
            const int plane = InputSize * InputSize;
            for (int dy = 0; dy < InputSize; dy++)
            {
                // Bilinear sampling with half-pixel centres, e.g. srcH = 1600 and dy = 0 give sy =
                // 0.5, blending rows 0 and 1 equally.
                double sy = (dy + 0.5) * srcH / InputSize - 0.5;
                int y0 = (int)Math.Floor(sy);
                double fy = sy - y0;
                // Neighbour indices are clamped so edge pixels repeat instead of reading out of
                // bounds.
                int y1 = Math.Min(srcH - 1, Math.Max(0, y0 + 1));
                y0 = Math.Min(srcH - 1, Math.Max(0, y0));
                for (int dx = 0; dx < InputSize; dx++)
                {
                    double sx = (dx + 0.5) * srcW / InputSize - 0.5;
                    int x0 = (int)Math.Floor(sx);
                    double fx = sx - x0;
                    int x1 = Math.Min(srcW - 1, Math.Max(0, x0 + 1));
                    x0 = Math.Min(srcW - 1, Math.Max(0, x0));
                    int p00 = (y0 * srcW + x0) * 4, p01 = (y0 * srcW + x1) * 4;
                    int p10 = (y1 * srcW + x0) * 4, p11 = (y1 * srcW + x1) * 4;
                    double w00 = (1 - fx) * (1 - fy), w01 = fx * (1 - fy), w10 = (1 - fx) * fy, w11 = fx * fy;
                    int o = dy * InputSize + dx;
                    for (int c = 0; c < 3; c++)
                    {
                        // BGRA byte order means channel 0 reads offset 2 (red) and channel 2 reads
                        // offset 0 (blue); alpha is ignored.
                        int src = 2 - c;
                        double v = bgra[p00 + src] * w00 + bgra[p01 + src] * w01 + bgra[p10 + src] * w10 + bgra[p11 + src] * w11;
                        // Values are scaled to [0,1] only, with no mean or standard-deviation
                        // normalization.
                        data[c * plane + o] = (float)(v / 255.0);
                    }
                }
            }
            return tensor;
        }

        /// <summary>
        /// Releases the ONNX session if one was loaded.
        /// </summary>
        public void Dispose() => _session?.Dispose();
    }
}
