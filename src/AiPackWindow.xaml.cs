/*
 * Lets the user buy an AI credit pack. On load it requests the available packs and, if logged in,
 * the balance at the same time, then shows one radio card per pack sorted by token count. Pay
 * first ensures the user is logged in and records the purchased-token total as a baseline, then
 * opens checkout in the browser. After that, a timer calls CheckPaidAsync every five seconds until
 * the total grows past the baseline, which sets DialogResult to true. The _busy and _polling flags
 * block overlapping calls, and polling stops on close or after twenty minutes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 购买官方 AI 额度包：列出服务器提供的额度包，选定后在浏览器打开付款页；付款异步入账，
/// 这里按固定间隔回问剩余额度，一看到到账就关窗。
/// </summary>
public partial class AiPackWindow : CardWindow
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Measured from _pollStarted; once exceeded, the timer is stopped on the next check.
    /// </summary>
    private static readonly TimeSpan PollLimit = TimeSpan.FromMinutes(20);

    private readonly DispatcherTimer _poll = new() { Interval = PollInterval };
    /// <summary>
    /// Purchased-token total read just before checkout; arrival is detected as growth above it.
    /// </summary>
    private long _purchasedBefore;
    private DateTime _pollStarted;
    /// <summary>
    /// Once set, Pay triggers a manual check instead of opening another checkout.
    /// </summary>
    private bool _waitingForPayment;
    /// <summary>
    /// Prevents a timer tick from starting a second balance request while the previous one is still
    /// awaiting.
    /// </summary>
    private bool _polling;
    private bool _busy;

    public AiPackWindow()
    {
        InitializeComponent();
        _poll.Tick += async (_, _) => await CheckPaidAsync();
        // Stopping the timer on close keeps ticks from touching a closed window.
        Closed += (_, _) => _poll.Stop();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>打开「购买额度包」；true = 已成功入账（调用方据此更新 AI 面板的额度显示）。</summary>
    public static bool ShowBuy(Window? owner)
    {
        var w = new AiPackWindow();
        // WPF rejects an Owner that has not been shown, hence the IsLoaded check.
        if (owner != null && owner.IsLoaded) w.Owner = owner;
        // True only when CheckPaidAsync sets DialogResult; any other way of closing yields false.
        return w.ShowDialog() == true;
    }

    private async Task LoadAsync()
    {
        ShowStatus(Loc.T("正在获取额度包"), error: false);
        // The packs request is started before the balance is awaited, so both run concurrently.
        var packsTask = Billing.GetAiPacksAsync();
        if (Account.IsLoggedIn) await RefreshBalanceAsync();
        var (packsResult, packs) = await packsTask;
        // The window may have been closed while the requests were pending.
        if (!IsLoaded) return;

        ShowStatus(null);
        foreach (var pack in packs.OrderBy(p => p.Tokens))
        {
            // Unrecognised pack ids are labelled by their token amount.
            var name = pack.Pack switch
            {
                "standard" => Loc.T("标准包"),
                "large" => Loc.T("大包"),
                _ => OfficialAi.TokensText(pack.Tokens),
            };
            var option = new RadioButton
            {
                Style = (Style)FindResource("PlanCard"),
                Tag = pack,
                Margin = new Thickness(4, 0, 4, 0),
            };
            option.Content = UpgradeWindow.PlanCardContent(name, pack.Label, null,
                Loc.F("约 {0} 次问答", OfficialAi.QuestionsFor(pack.Tokens)) + "\n" + OfficialAi.TokensText(pack.Tokens), null);
            OptionsPanel.Children.Add(option);
        }
        // With no cards, a successful but empty reply shows a neutral notice, while a failed
        // request shows its message as an error.
        if (OptionsPanel.Children.Count == 0)
        {
            ShowStatus(packsResult.Ok ? Loc.T("额度包暂未开放购买。") : packsResult.Message, error: !packsResult.Ok);
            return;
        }
        ((RadioButton)OptionsPanel.Children[^1]).IsChecked = true;
        PayButton.IsEnabled = true;
    }

    /// <summary>刷新余额文字并返回已购额度；未登录 / 离线返回 null。</summary>
    private async Task<long?> RefreshBalanceAsync()
    {
        var (result, info) = await OfficialAi.GetUsageAsync();
        // A null RemainingTokens below means the account is unlimited, not unknown.
        if (!IsLoaded || !result.Ok || info == null) return null;
        BalanceText.Text = info.RemainingTokens is { } rest
            ? Loc.F("当前剩余：约 {0} 次问答（{1}）", OfficialAi.QuestionsFor(rest), OfficialAi.TokensText(rest))
            : Loc.T("当前账号的官方 AI 不限量。");
        // Returns the cumulative purchased total rather than the remaining amount, because
        // spending would lower the remaining amount and hide a purchase.
        return info.PurchasedTokens;
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!Account.IsLoggedIn)
        {
            if (!LoginWindow.ShowLogin(this, null, Loc.T("登录后继续付款，额度将充入当前账号。")))
                return;
            // After a fresh login, entitlements and the balance are refreshed for the newly
            // signed-in account.
            await Entitlements.RefreshAsync();
            if (!IsLoaded) return;
            await RefreshBalanceAsync();
        }
        if (_waitingForPayment)
        {
            await CheckPaidAsync();
            if (IsLoaded && _waitingForPayment)
                ShowStatus(Loc.T("尚未收到付款结果。刚完成付款请稍候；未完成请在浏览器中继续。"), error: false);
            return;
        }
        var pack = OptionsPanel.Children.OfType<RadioButton>().FirstOrDefault(c => c.IsChecked == true)?.Tag as AiPackOption;
        if (pack == null) return;

        SetBusy(true);
        // An unreadable balance gives a baseline of 0, so the first readable total counts entirely
        // as bought; for example, a later 500000 would be reported as a 500000-token purchase.
        _purchasedBefore = await RefreshBalanceAsync() ?? 0;
        var result = await Billing.OpenAiPackCheckoutAsync(pack);
        // Busy is cleared before the IsLoaded check, but only matters if the window is still open.
        SetBusy(false);
        if (!IsLoaded) return;
        if (!result.Ok)
        {
            ShowStatus(result.Message, error: true);
            return;
        }

        // Options are disabled so the chosen pack can't change while waiting for payment.
        _waitingForPayment = true;
        OptionsPanel.IsEnabled = false;
        PayButton.Content = Loc.T("我已付款，刷新");
        CancelButton.Content = Loc.T("关闭");
        ShowStatus(Loc.T("已在浏览器中打开付款页面。付款完成后额度自动到账，可关闭此窗口。"), error: false);
        _pollStarted = DateTime.UtcNow;
        _poll.Start();
    }

    private async Task CheckPaidAsync()
    {
        if (_polling) return;
        // After the limit the timer stops, yet this check still runs, and manual clicks can keep
        // calling it.
        if (DateTime.UtcNow - _pollStarted > PollLimit) _poll.Stop();
        _polling = true;
        long? now;
        try { now = await RefreshBalanceAsync(); }
        finally { _polling = false; }
        // For example, a baseline of 200000 and a current total of 700000 give 500000 bought, and
        // the toast shows questions for 500000.
        if (now is { } purchased && purchased > _purchasedBefore && IsLoaded)
        {
            _poll.Stop();
            _waitingForPayment = false;
            var bought = purchased - _purchasedBefore;
            Toast.Success(Loc.F("AI 额度已到账：约 {0} 次问答", OfficialAi.QuestionsFor(bought)));
            // Setting DialogResult closes the dialog and makes ShowBuy return true.
            DialogResult = true;
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        PayButton.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
    }

    private void ShowStatus(string? message, bool error = false)
    {
        StatusText.Text = message ?? "";
        // A resource reference, so the colour follows theme changes.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerColor" : "SecondaryTextColor");
        StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
}
