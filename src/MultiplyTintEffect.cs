/*
 * Defines a WPF shader effect that multiplies a grayscale mask brush by a tint color. The compiled
 * pixel shader is loaded once from the Shaders folder under the application base directory and
 * shared by all instances. If loading fails, instances carry no pixel shader, and IsAvailable lets
 * callers check for that beforehand.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Effects;

namespace PdfAnnotator;

/// <summary>
/// 正片叠底着色：把一层灰度蒙版乘上一种颜色，暗处压得重、亮处几乎不变。
///
/// 像素着色器从程序目录下的 Shaders/MultiplyTint.ps 加载；文件缺失或加载失败时
/// 不设置着色器，<see cref="IsAvailable"/> 为 false，调用方自行着色。
/// </summary>
public class MultiplyTintEffect : ShaderEffect
{
    /// <summary>着色器是否加载成功。</summary>
    public static bool IsAvailable => Shader != null;

    /// <summary>从程序目录下的 Shaders/MultiplyTint.ps 加载着色器；拿不到时返回 null。</summary>
    private static PixelShader? Load()
    {
        try
        {
            // Resolved against the application base directory, not the working directory.
            string path = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Shaders", "MultiplyTint.ps");
            // A missing file gives null without logging; only exceptions are logged.
            if (!File.Exists(path)) return null;
            return new PixelShader { UriSource = new Uri(path, UriKind.Absolute) };
        }
        catch (Exception ex) { Logger.Log("[GPU] 正片叠底着色器加载失败: " + ex.Message); return null; }
    }

    /// <summary>
    /// Set once by the static initializer and shared by every instance.
    /// </summary>
    private static readonly PixelShader? Shader = Load();

    /// <summary>
    /// Sampler register 0 receives the mask brush.
    /// </summary>
    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(MultiplyTintEffect), 0);   // 灰度蒙版

    // 默认着色：黄色
    public static readonly DependencyProperty TintProperty = DependencyProperty.Register(
        "Tint", typeof(System.Windows.Media.Color), typeof(MultiplyTintEffect),
        new UIPropertyMetadata(System.Windows.Media.Colors.Yellow, PixelShaderConstantCallback(0)));

    public MultiplyTintEffect()
    {
        if (Shader == null) return;   // 着色器不可用时不设置
        PixelShader = Shader;
        // Pushing both values here lets the defaults, including the yellow tint, reach the shader
        // before either property is set.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(TintProperty);
    }

    /// <summary>灰度蒙版。</summary>
    public System.Windows.Media.Brush Input
    {
        get => (System.Windows.Media.Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    /// <summary>
    /// Setting Tint copies the color into shader constant register 0 through the callback in its
    /// metadata.
    /// </summary>
    public System.Windows.Media.Color Tint
    {
        get => (System.Windows.Media.Color)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }
}
