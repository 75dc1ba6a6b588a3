using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PdfAnnotator.Licensing;

namespace PdfAnnotator;

/// <summary>
/// 升级：后端给出可选方案，在浏览器付款，
/// 窗口轮询后端直到套餐变化，变成付费套餐就自动关窗。
/// </summary>
public partial class UpgradeWindow : Window
{
    /// <summary>轮询间隔。只在这个窗口开着、且在等付款结果时才发请求。</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    /// <summary>轮询上限；一直没付完就停止自动查询，由用户按钮触发</summary>
    private static readonly TimeSpan PollLimit = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Ticks only run while waiting for a payment result; Pay_Click starts the timer, and it stops
    /// on upgrade, on close or after PollLimit.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = PollInterval };
    /// <summary>进窗口时的套餐。轮询看到它变了，就说明付款已确认。</summary>
    private readonly string _planBefore = Entitlements.Current.Plan;
    /// <summary>
    /// Set when polling starts; CheckPaidAsync compares against it to enforce PollLimit.
    /// </summary>
    private DateTime _pollStarted;
    /// <summary>
    /// Once true, the pay button no longer opens checkout and instead triggers an immediate check.
    /// </summary>
    private bool _waitingForPayment;
    /// <summary>
    /// Guards against overlapping refreshes when a timer tick and a button click arrive while a
    /// refresh is still pending.
    /// </summary>
    private bool _polling;

    public UpgradeWindow()
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        // The async lambda is fire-and-forget; CheckPaidAsync's own flag, not the timer, prevents
        // concurrent runs.
        _poll.Tick += async (_, _) => await CheckPaidAsync();
        Closed += (_, _) => _poll.Stop();
        // Plans are fetched only after the window is shown, so status text is visible during the
        // request.
        Loaded += async (_, _) => await LoadPlansAsync();
    }

    public static bool ShowUpgrade(Window owner)
    {
        UpgradeWindow dialog = new();
        if (owner != null && owner.IsLoaded)
        {
            dialog.Owner = owner;
        }
        // ShowDialog returns null or false unless CheckPaidAsync set DialogResult to true after an
        // upgrade.
        return dialog.ShowDialog() == true;
    }

    private async Task LoadPlansAsync()
    {
        ShowStatus(Localization.Loc.T("正在获取方案…"), false);
        (ApiResult result, var plans) = await Billing.GetPlansAsync();
        if (!result.Ok)
        {
            ShowStatus(result.Message, true);
            return;
        }
        // An empty list is a normal answer, not an error, so the message is shown in the neutral
        // color.
        if (plans.Count == 0)
        {
            ShowStatus(Localization.Loc.T("在线付款暂未开放，敬请期待。"), false);
            return;
        }
        ShowStatus(null);

        foreach (PlanOption plan in plans)
        {
            RadioButton radio = new()
            {
                GroupName = "plan",
                Tag = plan,
                Content = $"{Billing.PlanName(plan.Plan)} · {Billing.IntervalName(plan.Interval)}　{LocalizePriceLabel(plan.Label)}",
                IsChecked = OptionsPanel.Children.Count == 0,
            };
            OptionsPanel.Children.Add(radio);
        }
        // Pay stays disabled until at least one option exists, so SelectedOption normally finds a
        // choice.
        PayButton.IsEnabled = true;
    }

    /// <summary>后端返回的标签带中文后缀（/ 月、/ 年），按当前语言把后缀换掉</summary>
    private static string LocalizePriceLabel(string label)
    {
        return label
            .Replace("/ 月", Localization.Loc.T("/ 月"))
            .Replace("/ 年", Localization.Loc.T("/ 年"));
    }

    private PlanOption? SelectedOption()
    {
        foreach (object child in OptionsPanel.Children)
        {
            if (child is RadioButton radio && radio.IsChecked == true
                && radio.Tag is PlanOption option)
            {
                return option;
            }
        }
        return null;
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        if (_waitingForPayment)
        {
            await CheckPaidAsync();
            // The refresh may have closed the window via DialogResult; IsLoaded avoids writing
            // status to a closed dialog.
            if (IsLoaded && _waitingForPayment)
            {
                ShowStatus(Localization.Loc.T("还没收到付款结果。刚付完的话稍等几秒；没付完请在浏览器里继续。"));
            }
            return;
        }
        PlanOption? option = SelectedOption();
        if (option == null)
        {
            return;
        }
        PayButton.IsEnabled = false;
        Cursor = Cursors.Wait;
        ApiResult result = await Billing.OpenCheckoutAsync(option);
        Cursor = null;
        // Re-enabled even on success, because the same button becomes the manual refresh button
        // below.
        PayButton.IsEnabled = true;
        if (!result.Ok)
        {
            ShowStatus(result.Message, true);
            return;
        }
        _waitingForPayment = true;
        OptionsPanel.IsEnabled = false;
        PayButton.Content = Localization.Loc.T("我已付款，刷新");
        CancelButton.Content = Localization.Loc.T("关闭");
        ShowStatus(Localization.Loc.T("已在浏览器打开付款页面。付款完成后这里会自动更新，也可以先关掉这个窗口，稍后打开用户菜单查看。"));
        _pollStarted = DateTime.UtcNow;
        _poll.Start();
    }

    private async Task CheckPaidAsync()
    {
        if (_polling)
        {
            return;
        }
        // The limit only stops the timer; this call still refreshes once, and later manual clicks
        // keep working.
        if (DateTime.UtcNow - _pollStarted > PollLimit)
        {
            _poll.Stop();
        }
        _polling = true;
        try
        {
            await Entitlements.RefreshAsync(force: true);
        }
        finally
        {
            _polling = false;
        }
        string plan = Entitlements.Current.Plan;
        // Any change away from the starting plan counts, unless the new plan is "free"; IsLoaded
        // avoids setting DialogResult on a closed window.
        if (plan != _planBefore && plan != "free" && IsLoaded)
        {
            _poll.Stop();
            _waitingForPayment = false;
            Toast.Success(Localization.Loc.F("已升级到 {0}，感谢支持！", Billing.PlanName(plan)));
            DialogResult = true;
        }
    }

    private void ShowStatus(string? message, bool error = false)
    {
        StatusText.Text = message ?? "";
        StatusText.SetResourceReference(TextBlock.ForegroundProperty,
            error ? "DangerColor" : "SecondaryTextColor");
        StatusText.Visibility = string.IsNullOrEmpty(message)
            ? Visibility.Collapsed : Visibility.Visible;
    }
}
