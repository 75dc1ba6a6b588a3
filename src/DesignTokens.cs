/*
 * Exposes typed design values (font sizes, corner radii, spacing, font family, animation durations
 * and easing) looked up by key in the current application's resources. Each has a hard-coded
 * fallback used when there is no Application or the resource is missing or of another type. Values
 * are looked up on every access, so nothing is cached. Motion is zeroed at three levels:
 * ApplySystemMotionSetting overwrites the duration resources when client-area animation is off,
 * GetMotion returns zero in that case regardless of resources, and Anim zeroes any caller-supplied
 * duration. AfterNextFrame defers work until the second rendering callback.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator
{
    /// <summary>
    /// 从 Application.Resources 读取设计令牌。
    ///
    /// 所有非几何布局数值（字号、圆角、间距）都应通过此类获取，
    /// 而不是硬编码 double/CornerRadius 字面量。
    /// </summary>
    public static class DesignTokens
    {
        // ---- 字号 ----
        public static double FontSizeCaption => GetDouble("FontSizeCaption", 11);
        public static double FontSizeBody => GetDouble("FontSizeBody", 12);
        public static double FontSizeBodyLarge => GetDouble("FontSizeBodyLarge", 13);
        public static double FontSizeTitle => GetDouble("FontSizeTitle", 14);
        public static double FontSizeHeading => GetDouble("FontSizeHeading", 16);

        // ---- 圆角 ----
        public static CornerRadius RadiusSmall => GetCornerRadius("RadiusSmall", 6);
        public static CornerRadius RadiusLarge => GetCornerRadius("RadiusLarge", 8);
        public static CornerRadius RadiusFloating => GetCornerRadius("RadiusFloating", 8);
        public static CornerRadius RadiusDialog => GetCornerRadius("RadiusDialog", 14);
        public static CornerRadius RadiusCard => GetCornerRadius("RadiusCard", 12);

        // ---- 间距 ----
        public static double SpaceXS => GetDouble("SpaceXS", 4);
        public static double SpaceS => GetDouble("SpaceS", 8);
        public static double SpaceM => GetDouble("SpaceM", 12);
        public static double SpaceL => GetDouble("SpaceL", 16);

        // ---- 字体族 ----
        public static FontFamily AppFontFamily =>
            Application.Current?.TryFindResource("AppFontFamily") as FontFamily
            ?? new FontFamily("Microsoft YaHei UI");

        // ---- 动效 ----
        public static Duration MotionFast => GetMotion("MotionFast", 120);
        public static Duration MotionBase => GetMotion("MotionBase", 180);
        public static Duration MotionSlow => GetMotion("MotionSlow", 240);
        public static Duration MotionIdle => GetMotion("MotionIdle", 400);

        /// <summary>
        /// Without an "EaseOut" resource a new CubicBezierEase with control values 0.2, 0, 0, 1 is
        /// built on each access.
        /// </summary>
        public static System.Windows.Media.Animation.IEasingFunction EaseOut =>
            Application.Current?.TryFindResource("EaseOut") as System.Windows.Media.Animation.IEasingFunction
            ?? new CubicBezierEase(0.2, 0, 0, 1);

        /// <summary>
        /// Same lookup pattern as EaseOut, with 0.3, 0, 1, 1 as fallback values.
        /// </summary>
        public static System.Windows.Media.Animation.IEasingFunction EaseIn =>
            Application.Current?.TryFindResource("EaseIn") as System.Windows.Media.Animation.IEasingFunction
            ?? new CubicBezierEase(0.3, 0, 1, 1);

        /// <summary>
        /// 遵循系统「减少动画」设置。
        /// True 时正常播放动效，False 时动画时长归零。
        /// </summary>
        public static bool MotionEnabled => SystemParameters.ClientAreaAnimation;

        /// <summary>动效时长：系统关了动画时为 0（动画一步到位）。</summary>
        public static Duration Anim(Duration duration) => MotionEnabled ? duration : new Duration(TimeSpan.Zero);

        /// <summary>
        /// 等渲染回调第 2 次到来后执行 <paramref name="start"/>，
        /// 让控件先在可见状态下完成 Measure/Arrange，再开始动画。
        /// </summary>
        public static void AfterNextFrame(Action start)
        {
            // Captured by the lambda and incremented on each Rendering callback.
            int frames = 0;
            // Declared as null first so the lambda can refer to itself when unsubscribing.
            EventHandler? tick = null;
            tick = (_, _) =>
            {
                if (++frames < 2) return; // 第 1 次回调还赶不上这次布局
                // Unsubscribing before calling start means start runs once, and a throwing start
                // leaves no handler attached.
                System.Windows.Media.CompositionTarget.Rendering -= tick;
                start();
            };
            // Rendering fires once per frame: the first callback sets frames to 1 and returns, the
            // second calls start.
            System.Windows.Media.CompositionTarget.Rendering += tick;
        }

        /// <summary>
        /// 系统「减少动画」打开时，把时长令牌归零。
        /// DoubleAnimation/ColorAnimation 收到 0 时会立刻跳到终值（无动画）。
        /// 必须在 Application.Startup 里调用，在任何窗口打开之前。
        /// </summary>
        public static void ApplySystemMotionSetting()
        {
            var resources = System.Windows.Application.Current?.Resources;
            // With animations enabled the XAML durations stay untouched; with no Application there
            // is nothing to change.
            if (resources == null || MotionEnabled) return;

            // Only these four keys are overwritten; font, radius and spacing tokens keep their
            // resource values.
            foreach (var key in new[] { "MotionFast", "MotionBase", "MotionSlow", "MotionIdle" })
                resources[key] = new Duration(TimeSpan.Zero);
        }

        private static Duration GetMotion(string key, double fallbackMs)
        {
            // Checked before the lookup, so readers through this class get zero even if the
            // resources still hold non-zero durations.
            if (!MotionEnabled) return new Duration(TimeSpan.Zero);
            var v = System.Windows.Application.Current?.TryFindResource(key);
            // E.g. with no "MotionBase" resource and motion enabled, MotionBase is 180 ms.
            return v is Duration d ? d : new Duration(TimeSpan.FromMilliseconds(fallbackMs));
        }

        private static double GetDouble(string key, double fallback)
        {
            var v = System.Windows.Application.Current?.TryFindResource(key);
            // Only a boxed double matches; a resource stored as int or string falls back, e.g.
            // GetDouble("SpaceM", 12) returns 12.
            return v is double d ? d : fallback;
        }

        private static CornerRadius GetCornerRadius(string key, double fallback)
        {
            var v = System.Windows.Application.Current?.TryFindResource(key);
            // The fallback applies one value to all four corners, e.g. RadiusDialog becomes 14 on
            // every corner.
            return v is CornerRadius cr ? cr : new CornerRadius(fallback);
        }
    }
}
