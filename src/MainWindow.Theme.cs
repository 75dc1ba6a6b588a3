using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>自动模式下每分钟重判一次主题。</summary>
        private DispatcherTimer? _themeTimer;

#if REPEAT // InitThemeAuto(): built from MainWindow.xaml.ThemeAuto.cs
        private void InitThemeAuto()
        {
            // The one-minute tick is what catches a sunrise or sunset passing while nothing else
            // happens.
            _themeTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _themeTimer.Tick += (_, _) => EvaluateAutoTheme();
            _themeTimer.Start();
            // 系统主题变化、改时间、睡眠唤醒时不等定时器，立刻重判一次；窗口关闭时摘掉这些系统事件。
            SystemEvents.UserPreferenceChanged += OnSystemThemeEvent;
            SystemEvents.TimeChanged += OnSystemTimeEvent;
            SystemEvents.PowerModeChanged += OnPowerModeEvent;
            // SystemEvents are static and keep references to their handlers, so they are unhooked
            // on close.
            Closed += (_, _) =>
            {
                _themeTimer.Stop();
                SystemEvents.UserPreferenceChanged -= OnSystemThemeEvent;
                SystemEvents.TimeChanged -= OnSystemTimeEvent;
                SystemEvents.PowerModeChanged -= OnPowerModeEvent;
            };
        }
#endif

#if REPEAT // OnSystemThemeEvent(object,UserPreferenceChangedEventArgs): built from MainWindow.xaml.ThemeAuto.cs
        private void OnSystemThemeEvent(object? sender, UserPreferenceChangedEventArgs e)
        {
            // Only colour and general preference changes can mean a system theme switch.
            // SystemEvents may be raised off the UI thread, hence the dispatch.
            if (e.Category == UserPreferenceCategory.Color
                || e.Category == UserPreferenceCategory.General)
                Dispatcher.BeginInvoke(EvaluateAutoTheme);
        }
#endif

        private void OnSystemTimeEvent(object? sender, EventArgs e) => Dispatcher.BeginInvoke(EvaluateAutoTheme);

#if REPEAT // OnPowerModeEvent(object,PowerModeChangedEventArgs): built from MainWindow.xaml.ThemeAuto.cs
        private void OnPowerModeEvent(object? sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume) Dispatcher.BeginInvoke(EvaluateAutoTheme);
        }
#endif

#if REPEAT // EvaluateAutoTheme(): built from MainWindow.xaml.ThemeAuto.cs
        private void EvaluateAutoTheme()
        {
            var mode = ThemeAuto.ModeOf(SettingsManager.Instance);
            // A manual toggle in sunrise and sunset mode holds until its stored time.
            if (mode == "Sun" && _themeOverrideUntil is { } until && DateTime.Now < until)
                return;
            // Past that time the override is dropped and the auto theme applies again.
            if (mode == "Sun") _themeOverrideUntil = null;
            if (mode == "System" && _themeOverrideSystemLight is { } systemLight)
            {
                // The override holds while the system theme is unchanged. Once the system flips,
                // it is dropped.
                if (ThemeAuto.SystemUsesLightTheme() == systemLight) return;
                _themeOverrideSystemLight = null;
            }
            // Fixed modes are never changed by the timer or system events.
            if (mode is "Sun" or "System")
                SwitchTheme(ThemeAuto.Resolve(mode, DateTime.Now));
        }
#endif

        /// <summary>手动选某一种模式，临时切换一起作废。</summary>
        private void SetThemeMode(string mode)
        {
            SettingsManager.Instance.ThemeMode = mode;
            _themeOverrideUntil = null;
            _themeOverrideSystemLight = null;
            SettingsManager.Save();
            SwitchTheme(ThemeAuto.Resolve(mode, DateTime.Now));
            UpdateToolbarThemeIcon();
        }

        /// <summary>
        /// 按钮切换亮 / 暗。自动模式下这是临时的——日出日落模式记到下一个切换点，
        /// 跟随系统模式记下当前系统主题，到点或者系统翻过来就作废。固定模式直接写设置。
        /// </summary>
        private void ToggleThemeManually()
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Checked in the deferred call so it reads the page invert state after SwitchTheme
                // below has applied the new theme.
                if (ThemeManager.Instance.InvertPages)
                    OneTimeTip.Show("darkPhotos",
                        UseCustomTitleBar ? TitleBarThemeButton : ThemeToggleButton,
                        Loc.T("夜间模式下照片仅调暗、不反色，扫描页和线稿正常反色。可在「设置 · 外观」中关闭。"),
                        System.Windows.Controls.Primitives.PlacementMode.Bottom);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
            var settings = SettingsManager.Instance;
            // Always the opposite of the theme currently in settings.
            var next = settings.Theme == "Dark" ? "Light" : "Dark";
            switch (ThemeAuto.ModeOf(settings))
            {
                case "Sun":
                    // The override lasts until the next sun event. If that is 18:42, the toast
                    // shows "18:42".
                    var until = ThemeAuto.NextSunEvent(DateTime.Now);
                    _themeOverrideUntil = until;
                    Toast.Show(Loc.F("临时切换，{0} 起恢复自动", until.ToString("HH:mm")));
                    break;
                case "System":
                    _themeOverrideSystemLight = ThemeAuto.SystemUsesLightTheme();
                    Toast.Show(Loc.T("临时切换，系统主题变化后恢复自动"));
                    break;
                default:
                    // In a fixed mode the toggle is stored as the mode itself, not as a temporary
                    // override.
                    settings.ThemeMode = next;
                    break;
            }
            SwitchTheme(next);
        }

        /// <summary>主题真的变了才保存、应用并刷新页面反色；工具栏图标每次都刷新。</summary>
        private void SwitchTheme(string theme)
        {
            var settings = SettingsManager.Instance;
            // Saving, applying and refreshing page inversion happen only on a real change, so
            // repeated auto checks cost nothing.
            if (settings.Theme != theme)
            {
                settings.Theme = theme;
                SettingsManager.Save();
                App.ApplyTheme(theme);
                UpdateAllPdfInvertEffects();
                WriteLog($"主题切换为 {theme}（模式 {ThemeAuto.ModeOf(settings)}）");
            }
            UpdateToolbarThemeIcon();
        }

        /// <summary>工具栏、缩放条、翻页条的底色和边框：亮色主题下底色换成 SurfaceColor，边框在主题边框色上加深不透明度。</summary>
        private void ApplyBars()
        {
            // In dark theme null is used, so bars keep the inherited background.
            var warnOverride = SettingsManager.Instance.Theme == "Dark"
                ? null
                : TryFindResource("SurfaceColor");
            foreach (var bar in new[] { DraggableToolbar, ZoomPill, PageNavPill })
            {
                // Local overrides from an earlier call are removed first, so switching to dark
                // does not keep the light background.
                bar.Resources.Remove("ToolbarBackgroundBrush");
                bar.Resources.Remove("ToolbarBorderBrush");
                if (warnOverride != null) bar.Resources["ToolbarBackgroundBrush"] = warnOverride;

                if (TryFindResource("ToolbarBorderBrush") is System.Windows.Media.SolidColorBrush chromeBorderBrush)
                {
                    var chromeBorder = chromeBorderBrush.Color;
                    // Alpha is raised by 1.6 and capped: A=100 becomes 160, and A=200 becomes 255
                    // instead of 320.
                    var quietBorder = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb((byte)Math.Min(255, chromeBorder.A * 1.6),
                                                            chromeBorder.R,
                                                            chromeBorder.G,
                                                            chromeBorder.B));
                    // The brush is frozen because it is only shared and read.
                    quietBorder.Freeze();
                    bar.Resources["ToolbarBorderBrush"] = quietBorder;
                }
                ShadowBorder.SetShadow(bar, null);
            }
        }

#if REPEAT // ChooseSkin(string): built from MainWindow.xaml.ThemeAuto.cs
        private void ChooseSkin(string skin)
        {
            if (_settings.Skin == skin) return;
            _settings.Skin = skin;
            SettingsManager.Save();
            // Applies the current light or dark theme again so the new skin takes effect.
            App.ApplyTheme(_settings.Theme);
            UpdateToolbarThemeIcon();
            WriteLog("主题切换为 " + skin);
        }
#endif

        private void ChooseAccent(string accent)
        {
            // Invalid accents are ignored, leaving settings unchanged.
            if (!ThemeCatalog.IsValidAccent(accent)) return;
            _settings.ThemeAccents ??= new();
            // Each skin remembers its own accent.
            _settings.ThemeAccents[_settings.Skin] = accent;
            SettingsManager.Save();
            App.ApplyTheme(_settings.Theme);
            WriteLog("主题 " + _settings.Skin + " 的强调色换成 " + accent);
        }

        /// <summary>
        /// 用系统取色对话框选自定义强调色。
        /// 返回是否真的选了——选了才覆盖强调色，点取消不换色。
        /// </summary>
        private bool PickCustomAccent(Window? owner)
        {
            // The dialog opens at the stored custom colour, or at the skin's accent if none
            // parses.
            var current = ThemeCatalog.TryParseHex(_settings.AccentCustomColor, out var stored)
                ? stored
                : ThemeCatalog.RawAccent(ThemeCatalog.AccentOf(_settings.Skin), false);
            using var dialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true, // 进来就是自定义调色板
                Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B),
            };
            var hwnd = owner == null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(owner).Handle;
            // With an owner handle the dialog is modal to that WPF window. Without one it opens
            // unowned.
            var result = hwnd == IntPtr.Zero ? dialog.ShowDialog() : dialog.ShowDialog(new Win32Owner(hwnd));
            if (result != System.Windows.Forms.DialogResult.OK) return false;
            // Only RGB is kept; the dialog's alpha is dropped.
            var hex = ThemeCatalog.ToHex(System.Windows.Media.Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
            _settings.AccentCustomColor = hex;
            ChooseAccent(hex);
            return true;
        }

        private void SetDarkInvertPages(bool on)
        {
            if (_settings.DarkInvertPages == on) return;
            _settings.DarkInvertPages = on;
            SettingsManager.Save();
            App.ApplyTheme(_settings.Theme); // 窗口壳子跟着变
            UpdateAllPdfInvertEffects();     // 页面效果由它单独控制，开关一翻就得跟上
            WriteLog("夜间模式页面反色: " + (on ? "开" : "关"));
        }
    }
}
