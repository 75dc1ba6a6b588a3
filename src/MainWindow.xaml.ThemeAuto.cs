using PdfAnnotator.Localization;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>
        /// Re-checks every minute and on a colour or general preference change, a clock change or
        /// resume. The static SystemEvents handlers are removed on close so they do not keep the
        /// window alive.
        /// </summary>
        private void InitThemeAuto()
        {
            _themeTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _themeTimer.Tick += (_, _) => EvaluateAutoTheme();
            _themeTimer.Start();
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnSystemThemeEvent;
            Microsoft.Win32.SystemEvents.TimeChanged += OnSystemTimeEvent;
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeEvent;
            Closed += (_, _) =>
            {
                _themeTimer.Stop();
                Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnSystemThemeEvent;
                Microsoft.Win32.SystemEvents.TimeChanged -= OnSystemTimeEvent;
                Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeEvent;
            };
        }

        private void OnSystemThemeEvent(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            if (e.Category == Microsoft.Win32.UserPreferenceCategory.Color || e.Category == Microsoft.Win32.UserPreferenceCategory.General)
            {
                Dispatcher.BeginInvoke(EvaluateAutoTheme);
            }
        }

#if REPEAT // OnSystemTimeEvent(object,EventArgs): built from MainWindow.Theme.cs
        private void OnSystemTimeEvent(object sender, EventArgs e) => Dispatcher.BeginInvoke(EvaluateAutoTheme);
#endif

        private void OnPowerModeEvent(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                Dispatcher.BeginInvoke(EvaluateAutoTheme);
            }
        }

        /// <summary>
        /// A manual override holds until the next sun event in Sun mode, or until the system light
        /// setting changes in System mode. Fixed modes are never switched here.
        /// </summary>
        private void EvaluateAutoTheme()
        {
            var mode = ThemeAuto.ModeOf(SettingsManager.Instance);
            if (mode == "Sun" && _themeOverrideUntil is { } until)
            {
                if (DateTime.Now < until)
                {
                    return;
                }
                _themeOverrideUntil = null;
            }
            if (mode == "System" && _themeOverrideSystemLight is { } light)
            {
                if (ThemeAuto.SystemUsesLightTheme() == light)
                {
                    return;
                }
                _themeOverrideSystemLight = null;
            }
            if (mode is "Sun" or "System")
            {
                SwitchTheme(ThemeAuto.Resolve(mode, DateTime.Now));
            }
        }

#if REPEAT // SetThemeMode(string): built from MainWindow.Theme.cs
        private void SetThemeMode(string mode)
        {
            SettingsManager.Instance.ThemeMode = mode;
            _themeOverrideUntil = null;
            _themeOverrideSystemLight = null;
            SettingsManager.Save();
            SwitchTheme(ThemeAuto.Resolve(mode, DateTime.Now));
            UpdateToolbarThemeIcon();
        }
#endif

        /// <summary>
        /// Flips what is shown now. In an automatic mode it sets a temporary override and leaves
        /// the mode alone; in a fixed mode the mode itself becomes the target.
        /// </summary>
#if REPEAT // ToggleThemeManually(): built from MainWindow.Theme.cs
        private void ToggleThemeManually()
        {
            // The tip is queued before the switch and checks _isDarkTheme when it runs, so it
            // shows only after switching to dark.
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_isDarkTheme)
                    {
                        OneTimeTip.Show(
                            "darkPhotos",
                            ThemeToggleButton,
                            Loc.T("夜间模式下照片只压暗、不反色，扫描页和线稿照常反色。不想要的话在 设置 · 外观 里关掉。"),
                            PlacementMode.Bottom);
                    }
                }),
                DispatcherPriority.Loaded);
            var s = SettingsManager.Instance;
            var current = s.Theme;
            var target = current == "Dark" ? "Light" : "Dark";
            // 现在看起来是什么样子，就切成反面的样子
            switch (ThemeAuto.ModeOf(s))
            {
                case "Sun":
                    {
                        var until = ThemeAuto.NextSunEvent(DateTime.Now);
                        _themeOverrideUntil = until;
                        Toast.Show(Loc.F("已临时切换，{0} 起恢复跟随日出日落", until.ToString("HH:mm")), ToastKind.Info, null, null, 4000);
                        break;
                    }
                case "System":
                    _themeOverrideSystemLight = ThemeAuto.SystemUsesLightTheme();
                    Toast.Show(Loc.T("已临时切换，系统主题变了之后恢复跟随系统"), ToastKind.Info, null, null, 4000);
                    break;
                default:
                    s.ThemeMode = target;
                    break;
            }
            SwitchTheme(target);
        }
#endif

        /// <summary>
        /// Saves and reapplies only on a real change. The toolbar icon is always refreshed, since
        /// the mode may have changed even when the theme did not.
        /// </summary>
#if REPEAT // SwitchTheme(string): built from MainWindow.Theme.cs
        private void SwitchTheme(string theme)
        {
            var s = SettingsManager.Instance;
            if (s.Theme != theme)
            {
                s.Theme = theme;
                SettingsManager.Save();
                App.ApplyTheme(theme);
                UpdateAllPdfInvertEffects();
                WriteLog($"主题切换为 {theme}（模式 {ThemeAuto.ModeOf(s)}）");
            }
            UpdateToolbarThemeIcon();
        }
#endif

        /// <summary>
        /// Reapplies the current theme so the new skin takes effect.
        /// </summary>
        private void ChooseSkin(string skin)
        {
            if (_settings.Skin == skin)
            {
                return;
            }
            _settings.Skin = skin;
            SettingsManager.Save();
            App.ApplyTheme(_settings.Theme);
            UpdateToolbarThemeIcon();
            WriteLog("配色风格切换为 " + skin);
        }
    }
}
