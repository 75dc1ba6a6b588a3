/*
 * Shows a side-by-side preview of a chapter's current and proposed child outline entries before
 * the caller replaces them. Both trees are flattened depth-first, and each entry is reduced to a
 * page-plus-trimmed-title key. Set membership then decides colouring: old entries with no match in
 * the new set are muted, and new entries with no match in the old set use the accent brush. The
 * header reports the added and removed counts, and the buttons only set DialogResult.
 */
using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator.PageEdit
{
    public partial class ChapterOutlineDiffWindow : Window
    {
        public ChapterOutlineDiffWindow(
            string chapterTitle,
            IReadOnlyList<PdfOutlineNode> oldChildren,
            IReadOnlyList<PdfOutlineNode> newChildren)
        {
            InitializeComponent();
            WindowChromeHelper.Attach(this, null);

            // Keys go into sets, so entries sharing a page and title count once in the added and
            // removed totals.
            var oldKeys = Flatten(oldChildren, 0).Select(x => Key(x.Node)).ToHashSet();
            var newKeys = Flatten(newChildren, 0).Select(x => Key(x.Node)).ToHashSet();
            var added = newKeys.Count(k => !oldKeys.Contains(k));
            var removed = oldKeys.Count(k => !newKeys.Contains(k));

            HeaderText.Text = Localization.Loc.F("只替换「{0}」下面的子目录，本章标题和其他章节不变。", chapterTitle)
                + (Localization.TranslationSource.Instance.IsChinese ? "" : " ")
                + Localization.Loc.F("与现在相比：新增 {0} 条、去掉 {1} 条（强调色为新增）。", added, removed);

            var text = (Brush)FindResource("TextColor");
            var accent = (Brush)FindResource("AccentColor");
            var muted = (Brush)FindResource("SecondaryTextColor");

            OldList.ItemsSource = Flatten(oldChildren, 0)
                .Select(x => ToLine(x.Node, x.Depth, newKeys.Contains(Key(x.Node)) ? text : muted)).ToList();
            NewList.ItemsSource = Flatten(newChildren, 0)
                .Select(x => ToLine(x.Node, x.Depth, oldKeys.Contains(Key(x.Node)) ? text : accent)).ToList();

            // An empty input replaces the flattened list with a single muted placeholder line.
            if (oldChildren.Count == 0)
                OldList.ItemsSource = new[] { new Line(Localization.Loc.T("（没有子目录）"), "", new Thickness(0), muted) };
            if (newChildren.Count == 0)
                NewList.ItemsSource = new[] { new Line(Localization.Loc.T("（本章没识别到子标题）"), "", new Thickness(0), muted) };
        }

        /// <summary>
        /// Example: page index 4 with title " Intro " gives key "4|Intro", so whitespace
        /// differences alone are not counted as a change.
        /// </summary>
        private static string Key(PdfOutlineNode n) => $"{n.PageIndex}|{n.Title.Trim()}";

        /// <summary>
        /// Indentation is 16 per nesting level; the page label is one-based and left blank for a
        /// negative page index.
        /// </summary>
        private static Line ToLine(PdfOutlineNode n, int depth, Brush brush) =>
            new(n.Title, n.PageIndex >= 0 ? Localization.Loc.F("第 {0} 页", n.PageIndex + 1) : "", new Thickness(depth * 16, 0, 0, 0), brush);

        /// <summary>
        /// Pre-order walk: each node comes before its children, which get depth + 1; evaluation is
        /// lazy, so every enumeration walks the tree again.
        /// </summary>
        private static IEnumerable<(PdfOutlineNode Node, int Depth)> Flatten(IEnumerable<PdfOutlineNode> nodes, int depth)
        {
            foreach (var n in nodes)
            {
                yield return (n, depth);
                foreach (var c in Flatten(n.Children, depth + 1))
                    yield return c;
            }
        }

        private void Replace_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private sealed record Line(string Title, string PageLabel, Thickness Indent, Brush Brush);
    }
}
