using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace PdfAnnotator;

/// <summary>
/// 浮动卡片（工具条、缩放胶囊、对话框卡片）的边框：自带一层柔和投影。
/// <see cref="SetShadow"/> 换掉或去掉投影（传 null）。
/// </summary>
public class ShadowBorder : Border
{
    public ShadowBorder()
    {
        SetShadow(this, new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.16 });
    }

    public static void SetShadow(Border border, Effect? shadow) => border.Effect = shadow;
}
