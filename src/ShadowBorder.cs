using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PdfAnnotator
{
    /// <summary>
    /// 带投影的 Border：投影画在身后一层同形的底板上，内容本身不套 Effect，文字不会因此发虚。
    /// 投影用 <see cref="SetShadow"/> 设置，null = 无投影。
    /// </summary>
    public class ShadowBorder : Border
    {
        public static readonly DependencyProperty ShadowProperty =
            DependencyProperty.RegisterAttached("Shadow", typeof(Effect), typeof(ShadowBorder),
                new FrameworkPropertyMetadata(null, OnShadowChanged));

        public static Effect? GetShadow(DependencyObject element) => (Effect?)element.GetValue(ShadowProperty);

        public static void SetShadow(DependencyObject element, Effect? value) => element.SetValue(ShadowProperty, value);

        private static void OnShadowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ShadowBorder border) border._backdrop.Effect = e.NewValue as Effect;
        }

        private readonly Border _backdrop = new() { IsHitTestVisible = false };

        public ShadowBorder()
        {
            _backdrop.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
            _backdrop.SetBinding(BorderBrushProperty, new Binding(nameof(BorderBrush)) { Source = this });
            _backdrop.SetBinding(BorderThicknessProperty, new Binding(nameof(BorderThickness)) { Source = this });
            _backdrop.SetBinding(CornerRadiusProperty, new Binding(nameof(CornerRadius)) { Source = this });
            AddVisualChild(_backdrop);
        }

        protected override int VisualChildrenCount => base.VisualChildrenCount + 1;

        protected override Visual GetVisualChild(int index) => index == 0 ? _backdrop : base.GetVisualChild(index - 1);

        protected override Size MeasureOverride(Size constraint)
        {
            _backdrop.Measure(constraint);
            return base.MeasureOverride(constraint);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            _backdrop.Arrange(new Rect(arrangeSize));
            return base.ArrangeOverride(arrangeSize);
        }
    }
}
