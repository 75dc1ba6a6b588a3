/*
 * Defines the outline (bookmark) tree node and its JSON round trip. A node targets a page and a
 * vertical position, a URI, or nothing. Level and CanNavigate are kept out of the JSON, so
 * Deserialize rebuilds Level from nesting and replaces null child lists. Clone and CloneTree make
 * deep copies of nodes and forests.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfAnnotator
{
    /// <summary>大纲树的一个节点。</summary>
    public class PdfOutlineNode
    {
        public string Title { get; set; } = string.Empty;

        /// <summary>0 起的页序；没有可跳目标时为 -1。</summary>
        public int PageIndex { get; set; } = -1;

        /// <summary>到目标的纵向比例（0=页顶，1=页底），跳转时页面正好停在这里。</summary>
        public double YFraction { get; set; }

        /// <summary>外部链接。</summary>
        public string? Uri { get; set; }

        /// <summary>
        /// Deserialize replaces a JSON null here with an empty list, so code can enumerate it
        /// without checking.
        /// </summary>
        public List<PdfOutlineNode> Children { get; set; } = new();

        /// <summary>树里的深度，0 为顶层。</summary>
        [JsonIgnore]
        public int Level { get; set; }

        /// <summary>
        /// True only for a real page index. A node that has only a Uri reports false here.
        /// </summary>
        [JsonIgnore]
        public bool CanNavigate => PageIndex >= 0;

        /// <summary>
        /// Recursive deep copy: editing the copy's children never affects the original tree.
        /// </summary>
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
            foreach (var child in Children)
                copy.Children.Add(child.Clone());
            return copy;
        }

        public static List<PdfOutlineNode> CloneTree(IEnumerable<PdfOutlineNode> nodes)
        {
            var result = new List<PdfOutlineNode>();
            foreach (var node in nodes)
                result.Add(node.Clone());
            return result;
        }
    }

    /// <summary>大纲树的 JSON 读写。</summary>
    public static class OutlineJson
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public static string Serialize(IReadOnlyList<PdfOutlineNode> tree) =>
            JsonSerializer.Serialize(tree, Options);

        public static List<PdfOutlineNode> Deserialize(string json)
        {
            // A JSON literal null gives an empty tree rather than null.
            var tree = JsonSerializer.Deserialize<List<PdfOutlineNode>>(json, Options) ?? new List<PdfOutlineNode>();
            FixLevels(tree, 0);
            return tree;
        }

        /// <summary>
        /// Depth-first. Roots get level 0 and each child its parent's level plus one.
        /// </summary>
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
}
