using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using PdfAnnotator.Localization;
using PdfAnnotator;
namespace PdfAnnotator;

/// <summary>
/// One row of the page recycle bin; StrokeData is nullable, so a row can carry no ink at all.
/// </summary>
public class PageRecycleItem
{
    public long Id { get; set; }
    public string PagePdfPath { get; set; } = string.Empty;
    public int OriginalPageIndex { get; set; }
    public byte[]? StrokeData { get; set; }
    public double BaseWidth { get; set; }
    public double BaseHeight { get; set; }
    public DateTime DeletedAt { get; set; }
}

/// <summary>
/// 页面回收区：列出删掉的带标记页，选中后「恢复」（交给调用方插回文档）或「彻底删除」。
/// </summary>
public class RecycleBinWindow : CardWindow
{
    private readonly ListBox _list = new() { Height = 260, SelectionMode = SelectionMode.Extended, Margin = new Thickness(0, 8, 0, 12) };

    /// <summary>点「恢复」时选中的条目（DialogResult 为 true）。</summary>
    public List<PageRecycleItem> Restored { get; } = new();

    /// <summary>「彻底删除」：调用方删库里的记录和页面文件。</summary>
    public event Action<PageRecycleItem>? PurgeRequested;

    public RecycleBinWindow(IEnumerable<PageRecycleItem> items)
    {
        Title = Loc.T("页面回收区");
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        foreach (var item in items.OrderByDescending(i => i.DeletedAt))
            _list.Items.Add(new ListBoxItem
            {
                Tag = item,
                Content = Loc.F("原第 {0} 页 · {1:yyyy-MM-dd HH:mm} 删除{2}", item.OriginalPageIndex + 1, item.DeletedAt,
                    item.StrokeData is { Length: > 0 } ? Loc.T(" · 带标记") : "")
            });

        var restore = new Button { Content = Loc.T("恢复"), IsDefault = true, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0) };
        var purge = new Button { Content = Loc.T("彻底删除"), MinWidth = 72, Margin = new Thickness(0, 0, 8, 0) };
        var close = new Button { Content = Loc.T("关闭"), IsCancel = true, MinWidth = 72 };
        restore.Click += (_, _) =>
        {
            Restored.AddRange(Selected());
            if (Restored.Count > 0) DialogResult = true;
        };
        purge.Click += (_, _) =>
        {
            foreach (var item in Selected())
            {
                PurgeRequested?.Invoke(item);
                _list.Items.Remove(_list.Items.Cast<ListBoxItem>().First(i => i.Tag == item));
            }
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(restore);
        buttons.Children.Add(purge);
        buttons.Children.Add(close);

        var root = new StackPanel { Margin = new Thickness(20), MinWidth = 360 };
        root.Children.Add(new TextBlock { Text = Loc.T("删掉的页里带标记的会留在这里，可以恢复或彻底删除。"), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(_list);
        root.Children.Add(buttons);
        Content = root;
    }

    private List<PageRecycleItem> Selected() =>
        _list.SelectedItems.Cast<ListBoxItem>().Select(i => (PageRecycleItem)i.Tag).ToList();
}
