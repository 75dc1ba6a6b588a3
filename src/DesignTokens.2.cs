/*
 * Reads typed design values from the WPF application's resources each time a property is read. If
 * there is no current application, the key is missing, or the resource has another type, it falls
 * back to a fixed default. Each property goes through one of three private helpers that do the
 * lookup and type check. Motion durations also follow the OS animation setting and become zero
 * when animations are off. ApplySystemMotionSetting writes those zeros into the resources so
 * DynamicResource bindings see them too, and AfterNextFrame defers an action through the render
 * loop.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator
{
    /// <summary>
    /// Runtime access to design tokens defined in the application resources.
    /// Use this from C# when you need a value directly (e.g., font size in code-built UI,
    /// animation duration, corner radius math). For XAML, prefer DynamicResource bindings:
    ///   FontSize="{DynamicResource FontSizeBody}"
    /// </summary>
    public static class DesignTokens
    {
        // ------------------------------------------------------------
        // Typography
        // ------------------------------------------------------------
        public static double FontSizeCaption    => GetDouble("FontSizeCaption",    11);
        /// <summary>
        /// No value is cached, so each read repeats the lookup and picks up later resource changes.
        /// A resource stored as a boxed int rather than a double fails the type check, so the
        /// fallback 12 is returned instead.
        /// </summary>
        public static double FontSizeBody       => GetDouble("FontSizeBody",       12);
        public static double FontSizeBodyLarge  => GetDouble("FontSizeBodyLarge",  13);
        public static double FontSizeTitle      => GetDouble("FontSizeTitle",      14);
        public static double FontSizeHeading    => GetDouble("FontSizeHeading",    16);

        // ------------------------------------------------------------
        // Corner radii
        // ------------------------------------------------------------
        public static CornerRadius RadiusSmall    => GetCornerRadius("RadiusSmall",    6);
        public static CornerRadius RadiusLarge    => GetCornerRadius("RadiusLarge",    10);
        public static CornerRadius RadiusFloating => GetCornerRadius("RadiusFloating", 14);

        // ------------------------------------------------------------
        // Spacing
        // ------------------------------------------------------------
        public static double SpaceXS => GetDouble("SpaceXS", 4);
        public static double SpaceS  => GetDouble("SpaceS",  8);
        public static double SpaceM  => GetDouble("SpaceM", 12);
        public static double SpaceL  => GetDouble("SpaceL", 16);

        // ------------------------------------------------------------
        // Font family
        // ------------------------------------------------------------
        public static FontFamily AppFontFamily =>
            Application.Current?.TryFindResource("AppFontFamily") as FontFamily
            ?? new FontFamily("Microsoft YaHei UI");

        // ------------------------------------------------------------
        // Motion
        // ------------------------------------------------------------
        public static Duration MotionFast  => GetMotion("MotionFast",  120);
        /// <summary>
        /// While animations are disabled, each of these returns zero whatever the resources hold;
        /// MotionBase gives 0 ms rather than 180.
        /// </summary>
        public static Duration MotionBase  => GetMotion("MotionBase",  180);
        public static Duration MotionSlow  => GetMotion("MotionSlow",  240);
        public static Duration MotionIdle  => GetMotion("MotionIdle",  400);

        /// <summary>
        /// A found resource is used only if it implements IEasingFunction; otherwise a new easing
        /// object is created on every read.
        /// </summary>
        public static System.Windows.Media.Animation.IEasingFunction EaseOut =>
            Application.Current?.TryFindResource("EaseOut") as System.Windows.Media.Animation.IEasingFunction
            ?? new CubicBezierEase(0.2, 0, 0, 1);

        public static System.Windows.Media.Animation.IEasingFunction EaseIn =>
            Application.Current?.TryFindResource("EaseIn") as System.Windows.Media.Animation.IEasingFunction
            ?? new CubicBezierEase(0.3, 0, 1, 1);

        /// <summary>
        /// True if the user has not disabled animations in OS accessibility settings.
        /// Always check before starting a non-essential animation:
        ///   if (DesignTokens.MotionEnabled) PlayAnimation();
        /// </summary>
        public static bool MotionEnabled => SystemParameters.ClientAreaAnimation;

        /// <summary>
        /// 等当前 WPF 窗口经过两个完整渲染周期后再执行 start，让起始状态先稳定渲染，
        /// 再开始变化。
        /// </summary>
        public static void AfterNextFrame(System.Action start)
        {
            // frames counts Rendering events since subscribing: the first event is skipped and
            // start runs on the second.
            int frames = 0;
            System.EventHandler? tick = null;
            // tick is declared first as null so the lambda can refer to itself when it
            // unsubscribes.
            tick = (_, _) =>
            {
                if (++frames < 2) return;
                // Unsubscribing before calling start makes start run only once, even if later
                // frames render.
                System.Windows.Media.CompositionTarget.Rendering -= tick!;
                start();
            };
            System.Windows.Media.CompositionTarget.Rendering += tick;
        }

        /// <summary>
        /// Call once at startup if you want motion durations to collapse to zero
        /// when the OS has animations disabled.
        /// </summary>
        public static void ApplySystemMotionSetting()
        {
            // With no application there is no dictionary to write to, so nothing changes.
            var res = Application.Current?.Resources;
            if (res is null) return;

            if (!MotionEnabled)
            {
                // These entries are written only when animations are off; a later call with
                // animations on does not restore the earlier durations.
                foreach (string k in new[] { "MotionFast", "MotionBase", "MotionSlow", "MotionIdle" })
                    res[k] = new Duration(TimeSpan.Zero);
            }
        }

        // ------------------------------------------------------------
        // Internal helpers
        // ------------------------------------------------------------
        private static Duration GetMotion(string key, double fallbackMs)
        {
            // The OS setting is checked first, so it overrides any stored duration.
            if (!MotionEnabled) return new Duration(TimeSpan.Zero);
            // Only a Duration resource is accepted; a TimeSpan stored under the key falls through
            // to the millisecond fallback.
            if (Application.Current?.TryFindResource(key) is Duration d) return d;
            return new Duration(TimeSpan.FromMilliseconds(fallbackMs));
        }

        private static double GetDouble(string key, double fallback)
        {
            if (Application.Current?.TryFindResource(key) is double d) return d;
            return fallback;
        }

        private static CornerRadius GetCornerRadius(string key, double fallback)
        {
            if (Application.Current?.TryFindResource(key) is CornerRadius cr) return cr;
            // One number becomes a uniform radius, so 10 yields 10 on all four corners.
            return new CornerRadius(fallback);
        }
    }
}
