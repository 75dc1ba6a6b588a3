/*
 * Models a bookmark tree as PdfOutlineNode objects, reads and writes it as JSON, and writes it
 * into a PdfSharp document's outline. A node points either to a zero-based page with a vertical
 * position given as a fraction of the page height, or to an external URI. Level is not serialized,
 * so Deserialize rebuilds it from nesting depth after reading. PdfOutlineWriter.Replace clears the
 * document's outline and then appends every node recursively. For each node it writes a page
 * destination, a URI action or a bare title, and it logs the total number of entries written.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using PdfSharp.Pdf;

namespace PdfAnnotator
{
    /// <summary>
    /// 大纲的一个节点。
    /// </summary>
    public class PdfOutlineNode
    {
        /// <summary>
        /// When this is empty or whitespace, the writer substitutes a localized placeholder title.
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>0 起的页码</summary>
        public int PageIndex { get; set; } = -1;

        /// <summary>页内纵坐标，0 = 页顶，1 = 页底。用比例是为了换算时不必查页高。</summary>
        public double YFraction { get; set; }

        /// <summary>
        /// JSON can set this to null; Deserialize replaces null with an empty list before anything
        /// walks the tree.
        /// </summary>
        public List<PdfOutlineNode> Children { get; set; } = new();

        /// <summary>
        /// 是外部链接时的地址。
        /// </summary>
        public string? Uri { get; set; }

        /// <summary>
        /// Only checks for a non-negative index; the writer also requires the index to be below the
        /// page count.
        /// </summary>
        [JsonIgnore]
        public bool CanNavigate => PageIndex >= 0;

        /// <summary>
        /// Depth from the root, where top-level nodes are 0. Because of JsonIgnore it is restored
        /// by FixLevels after reading.
        /// </summary>
        [JsonIgnore]
        public int Level { get; set; }

        /// <summary>深拷一份，供编辑器放进可改副本——取消时原树一点都不能变</summary>
        public PdfOutlineNode Clone()
        {
            var copy = new PdfOutlineNode
            {
                Title = Title,
                PageIndex = PageIndex,
                YFraction = YFraction,
                Uri = Uri,
                Level = Level
            };
            // Children are cloned recursively, so adding, removing or editing nodes in the copy
            // never reaches the original tree.
            foreach (var child in Children)
                copy.Children.Add(child.Clone());
            return copy;
        }

        public static List<PdfOutlineNode> CloneTree(IEnumerable<PdfOutlineNode> nodes)
        {
            var list = new List<PdfOutlineNode>();
            foreach (var node in nodes) list.Add(node.Clone());
            return list;
        }
    }

    /// <summary>
    /// 大纲的 JSON 读写。
    /// </summary>
    public static class OutlineJson
    {
        /// <summary>
        /// WhenWritingNull omits Uri from the output for page-targeted nodes.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // 标题里的中文原样写出
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public static string Serialize(IReadOnlyList<PdfOutlineNode> tree)
            => JsonSerializer.Serialize(tree, Options);

        public static List<PdfOutlineNode> Deserialize(string json)
        {
            // A JSON document that is just the literal null deserializes to null, which becomes an
            // empty tree here.
            var list = JsonSerializer.Deserialize<List<PdfOutlineNode>>(json, Options)
                       ?? new List<PdfOutlineNode>();
            FixLevels(list, 0);
            return list;
        }

        // Level 不序列化，读回来全是 0，这里按层级补上
        private static void FixLevels(List<PdfOutlineNode> nodes, int level)
        {
            foreach (var node in nodes)
            {
                node.Level = level;
                node.Children ??= new List<PdfOutlineNode>();
                FixLevels(node.Children, level + 1);
            }
        }
    }

    /// <summary>
    /// 把整棵大纲写进 PDF。没有有效目标的节点只写标题。
    /// </summary>
    public static class PdfOutlineWriter
    {
        public static void Replace(PdfDocument pdf, IReadOnlyList<PdfOutlineNode> tree, Action<string>? log = null)
        {
            if (pdf == null) throw new ArgumentNullException(nameof(pdf));

            // Clearing first makes this a full replacement rather than an append to existing
            // bookmarks.
            pdf.Outlines.Clear();

            int written = 0;
            foreach (var node in tree)
                written += Append(pdf, pdf.Outlines, node, log);

            log?.Invoke($"[大纲] 已写入 {written} 个书签");
        }

        private static int Append(PdfDocument pdf, PdfOutlineCollection parent, PdfOutlineNode node, Action<string>? log)
        {
            var title = string.IsNullOrWhiteSpace(node.Title) ? Localization.Loc.T("(无标题)") : node.Title;
            var item = new PdfOutline { Title = title, Opened = true };
            // The entry is attached before any target is chosen, so a node without a target still
            // appears with its title and children.
            parent.Add(item);

            var pageCount = pdf.PageCount;
            // An out-of-range index, e.g. 10 in a 5-page document, falls through to the Uri branch
            // as if no page were set.
            if (node.PageIndex >= 0 && node.PageIndex < pageCount)
            {
                var page = pdf.Pages[node.PageIndex];
                var (left, topUser) = ToUserSpace(page, node.YFraction);

                item.DestinationPage = page;
                item.PageDestinationType = PdfPageDestinationType.Xyz;
                item.Left = left;
                item.Top = topUser;
                // An XYZ destination with a null zoom keeps the viewer's current zoom and only
                // scrolls to left/top.
                item.Zoom = null;
            }
            else if (!string.IsNullOrEmpty(node.Uri))
            {
                // 外部链接目标
                var action = new PdfDictionary(pdf);
                action.Elements["/S"] = new PdfName("/URI");
                action.Elements["/URI"] = new PdfString(node.Uri);
                item.Elements["/A"] = action;
            }
            else
            {
                // 什么目标都没有：只写标题，不写死链接
                log?.Invoke("[大纲] 「" + title + "」没有有效目标，只写标题");
            }

            // The returned count covers this node plus all of its descendants, which Replace sums
            // for the log line.
            var count = 1;
            foreach (var child in node.Children)
                count += Append(pdf, item.Outlines, child, log);
            return count;
        }

        /// <summary>含旋转的显示坐标 → PDF 用户坐标（用户空间不含 /Rotate）</summary>
        private static (double left, double top) ToUserSpace(PdfPage page, double yFraction)
        {
            var (x0, y0, x1, y1) = PdfSharpUtil.CropBox(page);
            var w = x1 - x0;
            var h = y1 - y0;
            // NaN becomes 0 and the value is clamped to [0, 0.9999]. For example, 0.25 on an
            // unrotated crop box of (0,0)-(612,792) gives top = 792 − 0.25·792 = 594.
            var fy = Math.Clamp(double.IsNaN(yFraction) ? 0 : yFraction, 0d, 0.9999);

            // For each /Rotate, the fraction is applied along the user-space axis that appears
            // vertical on screen, and the other coordinate is pinned to a crop-box edge.
            return PdfSharpUtil.NormalizeRotation(page.Rotate) switch
            {
                90 => (x0 + fy * w, y1),
                180 => (x0, y0 + fy * h),
                270 => (x1 - fy * w, y1),
                _ => (x0, y1 - fy * h)
            };
        }
    }
}
