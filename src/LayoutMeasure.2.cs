/*
 * Marks every UIElement in a visual subtree as needing measure, then measures the root with
 * unlimited space, so its DesiredSize reflects current content rather than an earlier constraint.
 */
using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator;

/// <summary>强制对一棵可见树做一次「新鲜」测量并返回它真实需要的 DesiredSize。
/// 用于像设置面板这样需要在用户打开之前就知道自己有多大的元素（保证箭头永远指向实际位置，
/// 而不是上一回残留的旧尺寸）。</summary>
public static class LayoutMeasure
{
    /// <summary>让整棵树的测量缓存失效再测量：InvalidateMeasure 不会向下传播引起它的那次变更，
    /// 极端布局下（如旋转后立刻弹开）仅靠一次 Measure 可能仍拿到宿主残留的 DesiredSize。</summary>
    public static Size Fresh(UIElement root)
    {
        InvalidateTree(root);
        root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return root.DesiredSize;
    }

    private static void InvalidateTree(DependencyObject d)
    {
        // Nodes that are not UIElements are not invalidated, but their children are still walked.
        if (d is UIElement e) e.InvalidateMeasure();
        int count = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < count; i++) InvalidateTree(VisualTreeHelper.GetChild(d, i));
    }
}
