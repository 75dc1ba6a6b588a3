using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PdfAnnotator.Localization;
using PdfAnnotator.Licensing;
using PdfAnnotator.Updates;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        // ===== 自动更新（自托管 manifest）=====

        /// 启动满 20 秒后按固定间隔检查（期间顺手 ping 使用统计）；仅限安装版
#if REPEAT // InitUpdates(): built from MainWindow.ToolbarFade.cs
        private void InitUpdates()
        {
            // Runs before the install check, so cleanup happens on every copy.
            UpdateService.CleanupInstalled();
            if (!UpdateService.IsInstalledCopy || !LicensingServer.IsConfigured) return;
            _updateTimer = new()
            {
                Interval = TimeSpan.FromSeconds(20)
            };
            _updateTimer.Tick += async (_, _) =>
            {
                // The first tick comes after 20 seconds and later ticks hourly. The stored last
                // check time then limits real checks to UpdateService.CheckInterval.
                _updateTimer.Interval = TimeSpan.FromHours(1);
                // Not awaited, so a failing ping does not stop the update check.
                UsageStats.PingIfDueAsync();   // 使用统计
                if (_settings.LastUpdateCheck is DateTimeOffset last
                    && DateTimeOffset.UtcNow - last < UpdateService.CheckInterval) return;
                await CheckForUpdatesAsync(manual: false);
            };
            _updateTimer.Start();
        }
#endif

        private async void UserMenuCheckUpdate_Click(object sender, RoutedEventArgs e)
            => await CheckForUpdatesAsync(manual: true);

#if REPEAT // CheckForUpdatesAsync(bool): built from MainWindow.ToolbarFade.cs
        private async System.Threading.Tasks.Task CheckForUpdatesAsync(bool manual)
        {
            // Re-entrancy guard. A manual click during an automatic check is silently ignored.
            if (_updateChecking) return;
            _updateChecking = true;
            try
            {
                var result = await UpdateService.CheckAsync();
                var update = result.Update;
                if (update == null)
                {
                    if (!manual) return;    // 自动检查静默；手动检查把结果讲清楚
                    if (result.Ok) Toast.Success(Loc.F("已是最新版本（{0}）", UpdateService.CurrentVersion));
                    else Toast.Show(Loc.F("检查更新失败：{0}", result.Error),
                        ToastKind.Warning, null, null, 6000);
                    return;
                }
                if (manual) ShowUpdateWindow(update);
                else
                {
                    // 跳过版本后不再惊动；同一版本只提醒一次
                    if (update.Version == _settings.SkippedUpdateVersion
                        || update.Version == _updateNotifiedVersion) return;
                    _updateNotifiedVersion = update.Version;
                    Toast.Show(Loc.F("SyreVo {0} 可以更新了", update.Version), ToastKind.Info,
                        Loc.T("查看"), () => ShowUpdateWindow(update), 12000);
                }
            }
            finally { _updateChecking = false; }
        }
#endif

        /// 下载完成后关窗，交给 App 拉起安装器
#if REPEAT // ShowUpdateWindow(UpdateManifest): built from MainWindow.ToolbarFade.cs
        private void ShowUpdateWindow(UpdateManifest update)
        {
            var win = new Updates.UpdateWindow(update);
            if (IsLoaded) win.Owner = this;
            if (win.ShowDialog() != true || win.InstallerPath is not { } path) return;
            App.PendingInstaller = path;
            bool closed = false;
            // Close can be cancelled by a Closing handler. The flag tells whether the window
            // really closed.
            Closed += (_, _) => closed = true;     // 仅当 MainWindow 真正关掉后才拉起安装器
            Close();
            if (!closed)
            {
                // Clearing the pending path keeps the installer from launching on a later normal
                // exit.
                App.PendingInstaller = null;        // 取消了关闭 → 别让它悄悄装上
                Toast.Show(Loc.T("已取消关闭，安装包已下好，之后可以在「检查更新…」里安装。"),
                    ToastKind.Info, null, null, 6000);
                return;
            }
            Application.Current.Shutdown();
        }
#endif

        /// 登录状态 → 右上角用户区：登录为深色圈首字 + 名字；未登录为灰圈人形
#if REPEAT // UpdateUserStrip(): built from MainWindow.ToolbarFade.cs
        private void UpdateUserStrip()
        {
            bool logged = Account.DisplayName != null;
            string name = Account.DisplayName ?? Loc.T("未登录");
            UserNameText.Text = name;
            UserNameText.SetResourceReference(TextBlock.ForegroundProperty,
                logged ? "TextColor" : "SecondaryTextColor");
            // Uses the first text element, so a surrogate pair or combining sequence is not split.
            UserAvatarText.Text = logged ? FirstTextElement(name).ToUpperInvariant() : "";
            UserAvatarText.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
            UserAvatarIcon.Visibility = logged ? Visibility.Collapsed : Visibility.Visible;
            UserAvatarCircle.BorderThickness = new Thickness(logged ? 0 : 1);
            UserAvatarCircle.SetResourceReference(Border.BackgroundProperty,
                logged ? "TextColor" : "BackgroundColor");
        }
#endif

        /// 名字首字（可能是多个 char 的字形，如 emoji / 组合符）——保证 UTF-16 完整
        private static string FirstTextElement(string s)
            => s.Length == 0 ? "?" : StringInfo.GetNextTextElement(s, 0);

        private void UserMenuButton_Click(object sender, RoutedEventArgs e)
        {
            UserMenu.PlacementTarget = UserMenuButton;
            UserMenu.Placement = PlacementMode.Top;
            UserMenu.MinWidth = UserMenuButton.ActualWidth;
            UserMenu.IsOpen = true;
        }

        // ===== 订阅状态接入 =====

#if REPEAT // InitEntitlements(): built from MainWindow.ToolbarFade.cs
        private void InitEntitlements()
        {
            Account.Initialize();
            Entitlements.Initialize();
            Entitlements.Changed += UpdatePlanItem;
            Account.Changed += UpdatePlanItem;
            Account.Changed += UpdateUserStrip;
            UpdatePlanItem();
            UpdateUserStrip();
            // Fire-and-forget refreshes. Their results arrive through the Changed events
            // subscribed above.
            _ = Entitlements.RefreshAsync(force: true);
            _ = Account.RefreshProfileAsync();
            ContentRendered += (_, _) => Dispatcher.BeginInvoke(
                new Action(MaybeOpenFirstRunGuide), DispatcherPriority.ApplicationIdle);
        }
#endif

        /// Mock 源没有账户概念：隐藏登录项与「升级」
#if REPEAT // UpdatePlanItem(): built from MainWindow.ToolbarFade.cs
        private void UpdatePlanItem()
        {
            string plan = Entitlements.Current.Plan;
            // logged requires an online source. The account item header still reflects
            // Account.IsLoggedIn.
            bool online = !Entitlements.IsMockSource, logged = online && Account.IsLoggedIn;
            UserMenuAccountItem.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
            UserMenuAccountItem.Header = Account.IsLoggedIn ? Loc.T("退出登录") : Loc.T("登录");
            UserMenuAccountSeparator.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
            bool hasPro = plan is "pro" or "pro_ai";
            // The "local" plan gets neither upgrade nor manage.
            UserMenuUpgradeItem.Visibility = logged && !hasPro && plan != "local"
                ? Visibility.Visible : Visibility.Collapsed;
            UserMenuManageItem.Visibility = logged && hasPro ? Visibility.Visible : Visibility.Collapsed;
        }
#endif

        private void UserMenuUpgrade_Click(object sender, RoutedEventArgs e)
            => UpgradeWindow.ShowUpgrade(this);

#if REPEAT // UserMenuManage_Click(object,RoutedEventArgs): built from MainWindow.Startup.cs
        private async void UserMenuManage_Click(object sender, RoutedEventArgs e)
        {
            var r = await Billing.OpenPortalAsync();
            if (!r.Ok) ThemedMessageBox.Show(this,
                r.Message == "没有通过 Paddle 购买的订阅"
                    ? Loc.T("你的订阅不是在线购买的（由我们手动开通），调整请联系 support@app.example。")
                    : r.Message ?? Loc.T("打开失败"), Loc.T("管理订阅"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
#endif

        /// 用户主动设置或修改密码
        private async void UserMenuPassword_Click(object sender, RoutedEventArgs e)
            => await SetPasswordWindow.ShowAsync(this);
    }
}
