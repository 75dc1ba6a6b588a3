using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning;

/// <summary>
/// 全书思维导图：书名为根，各章为一级分支，章下是该章导图 Markdown 解析出的要点（<see cref="MindmapMarkdown"/>）。
/// 点节点翻到它的页；点节点旁的 ± 折叠 / 展开；还没有导图的章，点「生成」就让学习栏生成。
/// 右键章节让 AI 标出重点；右键要点可到本章的页里找它的原文，或自己标 / 取消重点。
/// 折叠状态按书存在学习库（MindmapViewState）。
/// </summary>
public sealed class MindmapWindow : Window
{
    private readonly LearningPanel _panel;
    private readonly MindmapCanvas _canvas;
    private readonly ScrollViewer _scroll;
    private HashSet<string> _collapsed = new();

    public string BookHash { get; }
    private readonly string _bookTitle;

    public MindmapWindow(LearningPanel panel, BookRecord book)
    {
        _panel = panel;
        BookHash = book.FileHash;
        _bookTitle = book.Title;
        Title = Loc.F("思维导图 - {0}", book.Title);
        Width = 960;
        Height = 640;
        _canvas = new MindmapCanvas(this);
        _scroll = new ScrollViewer
        {
            Content = _canvas,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        _scroll.SetResourceReference(BackgroundProperty, "BackgroundColor");
        Content = _scroll;
        LoadViewState();
        RebuildFromHost(book);
        Closed += (_, _) => SaveViewState();
    }

    /// <summary>按学习栏当前的章节与导图重建整张图。</summary>
    public void RebuildFromHost(BookRecord? book)
    {
        var root = new MindNode
        {
            Kind = MindNodeKind.Book,
            PlainText = book?.Title ?? _bookTitle,
            Key = "",
        };
        root.Runs.Add(new MindRun { Text = root.PlainText, Bold = true });
        int branch = 0;
        foreach (var row in _panel.Chapters)
        {
            var chapter = new MindNode
            {
                Kind = MindNodeKind.Chapter,
                Parent = root,
                Depth = 1,
                Chapter = row,
                Branch = branch++,
                PlainText = row.Title,
                Page = row.StartPage,
            };
            chapter.Runs.Add(new MindRun { Text = row.Title, Bold = true });
            root.Children.Add(chapter);
            if (row.HasMindmap) MindmapMarkdown.ParseInto(chapter, row.MindmapMarkdown!);
            // 没读到的章节淡一些（进度见学习栏）。
            chapter.Dim = !row.IsDone && !row.HasMindmap;
        }
        MindmapMarkdown.AssignKeys(root);
        foreach (var n in root.SelfAndDescendants())
            n.Collapsed = n.Kind != MindNodeKind.Book && _collapsed.Contains(n.Key);
        _canvas.SetRoot(root);
    }

    /// <summary>一章的导图变了（生成 / 更新 / 标重点）。</summary>
    public void OnChapterChanged(ChapterRow row, bool changed = true)
    {
        if (changed) RebuildFromHost(null);
    }

    /// <summary>阅读进度变了：重画章节的深浅。</summary>
    public void OnProgressChanged() => RebuildFromHost(null);

    /// <summary>滚到这一章并展开它。</summary>
    public void FocusChapter(ChapterRow row)
    {
        var node = _canvas.Root?.Children.FirstOrDefault(c => c.Chapter != null
            && c.Chapter.Title == row.Title && c.Chapter.StartPage == row.StartPage);
        if (node == null) return;
        if (node.Collapsed) Toggle(node);
        _canvas.UpdateLayout();
        _scroll.ScrollToVerticalOffset(Math.Max(0, node.Bounds.Top - 80));
        _scroll.ScrollToHorizontalOffset(Math.Max(0, node.Bounds.Left - 40));
    }

    internal void Toggle(MindNode node)
    {
        node.Collapsed = !node.Collapsed;
        if (node.Collapsed) _collapsed.Add(node.Key); else _collapsed.Remove(node.Key);
        _canvas.Relayout();
    }

    internal void OpenNode(MindNode node)
    {
        if (node.Kind == MindNodeKind.Chapter && node.Chapter is { HasMindmap: false } row)
        {
            _ = _panel.GrowChapterAsync(row, auto: false);
            return;
        }
        int page = node.EffectivePage;
        if (page >= 0) _panel.NavigateTo(page, node.Kind == MindNodeKind.Chapter ? node.Chapter!.YFraction : 0);
    }

    /// <summary>让 AI 给一章的导图标重点：学习栏发请求，结果在这里存下。</summary>
    internal async void MarkKeyPoints(ChapterRow row)
    {
        var md = await _panel.RequestKeyPointsAsync(row);
        if (md == null) return;
        _panel.SaveChapterMarkdown(row, md);
        RebuildFromHost(null);
    }

    /// <summary>给一个要点加上 / 去掉重点（粗体），存回本章导图。</summary>
    internal void ToggleImportant(ChapterRow row, int line)
    {
        if (row.MindmapMarkdown is not { } md) return;
        _panel.SaveChapterMarkdown(row, MindmapMarkdown.ToggleImportant(md, line));
        RebuildFromHost(null);
    }

    /// <summary>在本章的页里找这个要点的原文并翻过去；找不到就翻到它所在标题的页。</summary>
    internal async void LocateSource(MindNode node)
    {
        if (node.Chapter is not { } row) return;
        int page = await _panel.LocateTextAsync(row, node.PlainText);
        if (page < 0) page = node.EffectivePage;
        if (page >= 0) _panel.NavigateTo(page, 0);
    }

    private void LoadViewState()
    {
        try
        {
            var json = _panel.Db?.GetMindmapViewState(BookHash);
            if (!string.IsNullOrEmpty(json))
                _collapsed = JsonSerializer.Deserialize<HashSet<string>>(json) ?? new HashSet<string>();
        }
        catch (Exception ex) { Logger.Log("[导图] 读视图状态失败: " + ex.Message); }
    }

    private void SaveViewState()
    {
        try { _panel.Db?.SaveMindmapViewState(BookHash, JsonSerializer.Serialize(_collapsed)); }
        catch (Exception ex) { Logger.Log("[导图] 存视图状态失败: " + ex.Message); }
    }

    /// <summary>横向展开的树：根在左，每层一列，子树按高度竖排。</summary>
    private sealed class MindmapCanvas : FrameworkElement
    {
        private const double ColumnGap = 48, RowGap = 8, PadX = 10, PadY = 5, Margin0 = 24, FoldSize = 14;
        private static readonly Color[] BranchColors =
        {
            Color.FromRgb(0x3B, 0x82, 0xF6), Color.FromRgb(0x10, 0xB9, 0x81), Color.FromRgb(0xF5, 0x9E, 0x0B),
            Color.FromRgb(0xEF, 0x44, 0x44), Color.FromRgb(0x8B, 0x5C, 0xF6), Color.FromRgb(0x06, 0xB6, 0xD4),
        };
        private readonly MindmapWindow _owner;
        private Size _extent;
        public MindNode? Root { get; private set; }

        public MindmapCanvas(MindmapWindow owner) { _owner = owner; Cursor = Cursors.Arrow; }

        public void SetRoot(MindNode root) { Root = root; Relayout(); }

        public void Relayout()
        {
            if (Root == null) return;
            double dpi = VisualTreeHelper.GetDpi(_owner).PixelsPerDip;
            foreach (var n in Root.SelfAndDescendants()) Format(n, dpi);
            Measure(Root);
            var columns = new List<double>();
            Widths(Root, columns);
            Place(Root, Margin0, Margin0, columns);
            double right = Root.SelfAndDescendants().Where(Visible).Max(n => n.Bounds.Right);
            _extent = new Size(right + Margin0 + FoldSize, Root.SubtreeHeight + Margin0 * 2);
            InvalidateMeasure();
            InvalidateVisual();
        }

        private static bool Visible(MindNode n)
        {
            for (var p = n.Parent; p != null; p = p.Parent) if (p.Collapsed) return false;
            return true;
        }

        private void Format(MindNode n, double dpi)
        {
            var fg = (TryFindResource("TextColor") as Brush) ?? Brushes.Black;
            double size = n.Kind switch { MindNodeKind.Book => 18, MindNodeKind.Chapter => 15, _ => 13 };
            string text = n.Kind == MindNodeKind.Chapter && n.Chapter is { HasMindmap: false }
                ? n.PlainText + "  " + Loc.T("（生成）") : n.PlainText;
            var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Microsoft YaHei UI, Segoe UI"), FontStyles.Normal,
                    n.Kind != MindNodeKind.Topic || n.Important ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                size, fg, dpi) { MaxTextWidth = 320, Trimming = TextTrimming.None };
            if (n.Dim) ft.SetForegroundBrush((TryFindResource("SecondaryTextColor") as Brush) ?? Brushes.Gray);
            n.Text = ft;
        }

        private static double NodeHeight(MindNode n) => n.Text!.Height + PadY * 2;

        private static double Measure(MindNode n)
        {
            double own = NodeHeight(n);
            if (n.Collapsed || n.Children.Count == 0) return n.SubtreeHeight = own;
            double kids = n.Children.Sum(Measure) + RowGap * (n.Children.Count - 1);
            return n.SubtreeHeight = Math.Max(own, kids);
        }

        private static void Widths(MindNode n, List<double> columns)
        {
            while (columns.Count <= n.Depth) columns.Add(0);
            columns[n.Depth] = Math.Max(columns[n.Depth], n.Text!.Width + PadX * 2);
            if (!n.Collapsed) foreach (var c in n.Children) Widths(c, columns);
        }

        private static void Place(MindNode n, double x, double top, List<double> columns)
        {
            double h = NodeHeight(n);
            n.Bounds = new Rect(x, top + (n.SubtreeHeight - h) / 2, n.Text!.Width + PadX * 2, h);
            n.TextOrigin = new Point(x + PadX, n.Bounds.Top + PadY);
            n.FoldRect = n.HasChildren
                ? new Rect(n.Bounds.Right + 2, n.Bounds.Top + (h - FoldSize) / 2, FoldSize, FoldSize)
                : Rect.Empty;
            if (n.Collapsed) return;
            double kids = n.Children.Sum(c => c.SubtreeHeight) + RowGap * (n.Children.Count - 1);
            double y = top + (n.SubtreeHeight - kids) / 2;
            double nextX = x + columns[n.Depth] + ColumnGap;
            foreach (var c in n.Children)
            {
                Place(c, nextX, y, columns);
                y += c.SubtreeHeight + RowGap;
            }
        }

        protected override Size MeasureOverride(Size availableSize) => _extent;

        protected override void OnRender(DrawingContext dc)
        {
            if (Root == null) return;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(_extent));
            var line = (TryFindResource("BorderColor") as Brush) ?? Brushes.LightGray;
            foreach (var n in Root.SelfAndDescendants().Where(Visible))
            {
                var color = BranchColors[n.Branch % BranchColors.Length];
                var pen = new Pen(new SolidColorBrush(color), n.Depth <= 1 ? 2 : 1.2);
                if (!n.Collapsed)
                    foreach (var c in n.Children)
                    {
                        var from = new Point((n.FoldRect.IsEmpty ? n.Bounds.Right : n.FoldRect.Right), n.Bounds.Top + n.Bounds.Height / 2);
                        var to = new Point(c.Bounds.Left, c.Bounds.Top + c.Bounds.Height / 2);
                        var geo = new StreamGeometry();
                        using (var g = geo.Open())
                        {
                            g.BeginFigure(from, false, false);
                            double mid = (from.X + to.X) / 2;
                            g.BezierTo(new Point(mid, from.Y), new Point(mid, to.Y), to, true, true);
                        }
                        dc.DrawGeometry(null, new Pen(new SolidColorBrush(BranchColors[c.Branch % BranchColors.Length]), c.Depth <= 1 ? 2 : 1.2), geo);
                    }
                Brush? fill = n.Kind switch
                {
                    MindNodeKind.Book => new SolidColorBrush(Color.FromArgb(0x30, color.R, color.G, color.B)),
                    MindNodeKind.Chapter => new SolidColorBrush(Color.FromArgb(0x22, color.R, color.G, color.B)),
                    _ when n.Important => new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xE0, 0x6A)),
                    _ => null,
                };
                dc.DrawRoundedRectangle(fill, n.Kind == MindNodeKind.Topic ? null : pen, n.Bounds, 6, 6);
                if (n.Kind == MindNodeKind.Topic)
                    dc.DrawLine(pen, n.Bounds.BottomLeft, n.Bounds.BottomRight);
                dc.DrawText(n.Text!, n.TextOrigin);
                if (!n.FoldRect.IsEmpty)
                {
                    var r = n.FoldRect;
                    dc.DrawEllipse((TryFindResource("BackgroundColor") as Brush) ?? Brushes.White, new Pen(line, 1),
                        new Point(r.Left + r.Width / 2, r.Top + r.Height / 2), r.Width / 2, r.Height / 2);
                    var sign = new Pen((TryFindResource("SecondaryTextColor") as Brush) ?? Brushes.Gray, 1.2);
                    dc.DrawLine(sign, new Point(r.Left + 4, r.Top + r.Height / 2), new Point(r.Right - 4, r.Top + r.Height / 2));
                    if (n.Collapsed)
                        dc.DrawLine(sign, new Point(r.Left + r.Width / 2, r.Top + 4), new Point(r.Left + r.Width / 2, r.Bottom - 4));
                }
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (Root == null) return;
            var p = e.GetPosition(this);
            foreach (var n in Root.SelfAndDescendants().Where(Visible))
            {
                if (!n.FoldRect.IsEmpty && n.FoldRect.Contains(p)) { _owner.Toggle(n); e.Handled = true; return; }
                if (n.Bounds.Contains(p)) { _owner.OpenNode(n); e.Handled = true; return; }
            }
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            var p = e.GetPosition(this);
            var node = Root?.SelfAndDescendants().Where(Visible).FirstOrDefault(n => n.Bounds.Contains(p));
            if (node?.Chapter is not { } row) return;
            var menu = new ContextMenu { PlacementTarget = this };
            if (node.Kind == MindNodeKind.Chapter && row.HasMindmap)
            {
                var mark = new MenuItem { Header = Loc.T("标出重点"), IsEnabled = !row.IsGenerating };
                mark.Click += (_, _) => _owner.MarkKeyPoints(row);
                menu.Items.Add(mark);
            }
            else if (node.Kind == MindNodeKind.Topic)
            {
                var source = new MenuItem { Header = Loc.T("原文") };
                source.Click += (_, _) => _owner.LocateSource(node);
                var important = new MenuItem { Header = Loc.T("重点"), IsCheckable = true, IsChecked = node.Important, IsEnabled = !row.IsGenerating };
                important.Click += (_, _) => _owner.ToggleImportant(row, node.Line);
                menu.Items.Add(source);
                menu.Items.Add(important);
            }
            else return;
            menu.IsOpen = true;
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Root == null) return;
            var p = e.GetPosition(this);
            bool hit = Root.SelfAndDescendants().Where(Visible).Any(n => n.Bounds.Contains(p) || (!n.FoldRect.IsEmpty && n.FoldRect.Contains(p)));
            Cursor = hit ? Cursors.Hand : Cursors.Arrow;
        }
    }
}
