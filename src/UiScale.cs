/*
 * Keeps one frozen ScaleTransform in application resources under ResourceKey. Elements tied in
 * through Attach reference it as their LayoutTransform, so Apply rescales them all by replacing
 * that single resource. Apply also switches the text formatting mode of open windows and raises
 * Changed with the previous value. ApplyToDialog additionally scales a dialog's explicit pixel
 * sizes.
 */
using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator;

/// <summary>
/// 界面缩放：按细分档把缩放变换放进应用资源，界面元素用 LayoutTransform 引用它。
/// </summary>
public static class UiScale
{
    public const string ResourceKey = "UiScaleTransform";

    /// <summary>细分档（五档）。</summary>
    public static readonly double[] Steps = { 0.75, 1.0, 1.1, 1.25, 1.5 };

    public static double Value { get; private set; } = 1.0;
    public static event Action<double>? Changed;

    public static void Apply(double scale)
    {
        // The value is clamped to 0.75..1.5 but not snapped to Steps: 2.0 becomes 1.5, and 1.05
        // stays 1.05.
        scale = Math.Clamp(scale, Steps[0], Steps[^1]);
        var old = Value;
        Value = scale;
        var t = new ScaleTransform(scale, scale);
        // A frozen transform can be shared by every element that references the resource.
        t.Freeze();
        if (Application.Current is not null)
        {
            Application.Current.Resources[ResourceKey] = t;
            // 各窗口的文字渲染模式跟随缩放档切换
            foreach (Window w in Application.Current.Windows)
                ApplyTextMode(w);
        }

        // The resource and text mode are refreshed on every call, but Changed fires only for a
        // real change and carries the old value.
        if (Math.Abs(old - scale) > 0.001)
            Changed?.Invoke(old);
    }

    /// <summary>当前缩放档对应的文字渲染模式（100% = Display 最锐；其他档 = Ideal 不发糊）。</summary>
    public static TextFormattingMode TextMode =>
        Math.Abs(Value - 1.0) < 0.001 ? TextFormattingMode.Display : TextFormattingMode.Ideal;

    public static void ApplyTextMode(Window window) =>
        TextOptions.SetTextFormattingMode(window, TextMode);

    /// <summary>让元素的布局变换引用当前缩放资源。</summary>
    public static void Attach(FrameworkElement element) =>
        element.SetResourceReference(FrameworkElement.LayoutTransformProperty, ResourceKey);

    /// <summary>对话框/菜单这类小组件缩放：显式设置的固定像素尺寸（不能指望自动缩放）乘同一系数，再挂上布局变换——内容才一起变。</summary>
    public static void ApplyToDialog(Window window)
    {
        // NaN (auto size), infinity and 0 pass through unscaled; only real pixel sizes are
        // multiplied.
        static double Scale(double v) => double.IsNaN(v) || double.IsInfinity(v) || v == 0 ? v : v * Value;
        // At 100%, or when the content is not a FrameworkElement, the dialog is left untouched.
        if (Math.Abs(Value - 1.0) < 0.001 || window.Content is not FrameworkElement content) return;
        Attach(content);
        // Dimensions the window sizes to its content already follow the layout transform, so only
        // fixed dimensions are multiplied.
        if (window.SizeToContent is not (System.Windows.SizeToContent.Width or System.Windows.SizeToContent.WidthAndHeight))
        {
            window.Width = Scale(window.Width);
            window.MinWidth = Scale(window.MinWidth);
        }
        if (window.SizeToContent is not (System.Windows.SizeToContent.Height or System.Windows.SizeToContent.WidthAndHeight))
        {
            window.Height = Scale(window.Height);
            window.MinHeight = Scale(window.MinHeight);
        }
    }

    /// <summary>
    /// For example, 1.25 gives "125%".
    /// </summary>
    public static string Name(double scale) => $"{Math.Round(scale * 100)}%";
}
