/*
 * Global UI zoom stored as one frozen ScaleTransform in the application resources. Elements passed
 * to Attach reference that key dynamically, so replacing the resource in Apply rescales all of
 * them. Dialogs also get their fixed sizes multiplied. NullToHiddenConverter is a separate one-way
 * binding converter.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>界面控件的整体缩放。实现方式是一个全局 LayoutTransform(ScaleTransform) 资源;
/// 各界面通过 <see cref="Attach"/> 引用它,弹窗另由 ApplyToDialog 缩放尺寸。</summary>
public static class UiScale
{
    public const string ResourceKey = "UiScaleTransform";
    /// <summary>单步步进与可选项: 75% ~ 150%。</summary>
    public static readonly double[] Steps = { 0.75, 1.0, 1.1, 1.25, 1.5 };
    /// <summary>当前倍率(未开启时为 1.0)。</summary>
    public static double Value { get; private set; } = 1.0;
    /// <summary>倍率变化时广播(携旧值)。</summary>
    public static event Action<double>? Changed;

    /// <summary>设置全局倍率并刷新 Application 级变换资源(Freeze=true 以跨线程/跨树安全)。
    /// 钳制在 [Steps] 的首尾之间; 值变才广播 <see cref="Changed"/>。</summary>
    public static void Apply(double scale)
    {
        // Values are clamped to 0.75..1.5 but not snapped to a step: 1.3 stays 1.3 and 2.0 becomes
        // 1.5.
        scale = Math.Clamp(scale, Steps[0], Steps[^1]);
        double old = Value;
        Value = scale;
        var t = new ScaleTransform(scale, scale);
        t.Freeze();
        if (Application.Current != null)
            Application.Current.Resources[ResourceKey] = t;
        // The resource is replaced on every call, but Changed fires only when the value moved by
        // more than 0.001.
        if (Math.Abs(old - scale) > 1e-3) Changed?.Invoke(old);
    }

    /// <summary>让一个界面(工具栏/侧栏/面板)的 LayoutTransform 对全局倍率实时生效。</summary>
    public static void Attach(FrameworkElement element)
    {
        // A dynamic resource reference means later replacements of the key reach this element.
        element.SetResourceReference(FrameworkElement.LayoutTransformProperty, ResourceKey);
    }

    /// <summary>按当前倍率缩放一个即将弹出的窗口:
    /// 等比放大窗口宽/高、最小宽/高以及其 Content 根节点,保证字体+控件一起变大而布局比例不变。</summary>
    public static void ApplyToDialog(Window window)
    {
        // At 100% the dialog is neither attached nor resized.
        if (Math.Abs(Value - 1.0) < 1e-3) return;
        if (window.Content is not FrameworkElement root) return;
        Attach(root);
        // NaN (automatic size), infinity and 0 are left as they are. At 1.25, a width of 400
        // becomes 500.
        double Scale(double v) => double.IsNaN(v) || double.IsInfinity(v) || v == 0 ? v : v * Value;
        // A dimension sized to content is skipped, because the root's LayoutTransform already
        // enlarges it.
        if (window.SizeToContent is not (SizeToContent.Width or SizeToContent.WidthAndHeight))
        { window.Width = Scale(window.Width); window.MinWidth = Scale(window.MinWidth); }
        if (window.SizeToContent is not (SizeToContent.Height or SizeToContent.WidthAndHeight))
        { window.Height = Scale(window.Height); window.MinHeight = Scale(window.MinHeight); }
    }

    /// <summary>界面缩放倍率的显示标签(如 "100%")。</summary>
    public static string Name(double scale) =>
        $"{Math.Round(scale * 100)}%";
}

/// <summary>null → Hidden、non-null → Visible。隐藏时仍占位,不改变布局高度。</summary>
public class NullToHiddenConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value == null ? Visibility.Hidden : Visibility.Visible;
    /// <summary>
    /// Conversion works in one direction only.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
