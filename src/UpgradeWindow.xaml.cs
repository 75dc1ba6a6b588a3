/*
 * Builds the upgrade choices as radio-button cards and carries out whichever one is checked. After
 * Loaded, cards come either from the store catalogue or from the online billing service, and a
 * redeem card always comes last. Each card's Tag is a PlanOption, a StorePlan, a placeholder
 * interval string or RedeemTag, and it decides the button label, the note and the branch Pay_Click
 * takes. Online checkout opens in the browser, and a timer then compares entitlements against the
 * snapshot in _before until they change or the time limit passes. Store purchases and redemptions
 * finish in place, and every success closes the dialog with DialogResult true.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>升级到 Pro 版：在线订阅方案与会员卡兑换。</summary>
public partial class UpgradeWindow : CardWindow
{
    /// <summary>
    /// Grouping limit for the code box: 16 characters become four dash-separated groups, as in
    /// ABCD-EFGH-IJKL-MNOP, while a 17th character removes all dashes.
    /// </summary>
    private const int CardCodeLength = 16;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The limit is checked only when CheckPaidAsync starts, so the tick that finds it exceeded
    /// stops the timer but still does one last refresh.
    /// </summary>
    private static readonly TimeSpan PollLimit = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Sentinel for the redeem card, matched by reference identity so it can never equal a plan
    /// object or a placeholder string.
    /// </summary>
    private static readonly object RedeemTag = new object();

    private readonly DispatcherTimer _poll = new DispatcherTimer { Interval = PollInterval };
    /// <summary>
    /// Plan and subscription flag taken just before checkout opens; CheckPaidAsync counts any
    /// change from this pair as the payment arriving.
    /// </summary>
    private (string Plan, bool OnlineSubscription) _before;
    /// <summary>
    /// Set while FormatCode writes CodeBox.Text, because that write raises TextChanged again and
    /// would otherwise re-enter formatting.
    /// </summary>
    private bool _formatting;
    private DateTime _pollStarted;
    private bool _waitingForPayment;
    /// <summary>
    /// Stops a timer tick and a manual refresh from running two entitlement refreshes at the same
    /// time.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// True while SetBusy brackets an awaited call; Pay_Click ignores clicks and TextChanged leaves
    /// the status text alone.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Result of loading plans, kept so ShowDefaultStatus can show it again whenever the status
    /// returns to idle; null means there is nothing to report.
    /// </summary>
    private string? _plansMessage;
    private bool _plansMessageIsError;

    public UpgradeWindow()
    {
        InitializeComponent();

        // Filters clipboard text before it reaches the box, and FormatCode then groups it.
        DataObject.AddPastingHandler(CodeBox, CodeBox_Pasting);
        // Both the timer and the refresh button go through CheckPaidAsync, and its _polling flag
        // keeps them from overlapping.
        _poll.Tick += async (_, _) => await CheckPaidAsync();
        // Without this the timer would keep refreshing entitlements after the dialog has gone.
        Closed += (_, _) => _poll.Stop();
        // CenterOwner places the nearly empty card; the cards added after Loaded grow it, so each
        // change in size moves the window by half of it, keeping the window centred where it was.
        SizeChanged += (_, e) =>
        {
            // Size changes before Loaded come from the first layout, which CenterOwner already
            // places.
            if (!IsLoaded) return;
            // Example: the width grows from 400 to 520, so Left moves 60 to the left and the
            // centre stays put.
            Left -= (e.NewSize.Width - e.PreviousSize.Width) / 2;
            Top -= (e.NewSize.Height - e.PreviousSize.Height) / 2;
        };
        // Plans load after the window is shown, so the status line can say they are being fetched.
        Loaded += async (_, _) => await LoadPlansAsync();
    }

    /// <summary>显示升级窗口；owner 尚未加载时不设为所有者。</summary>
    public static bool ShowUpgrade(Window owner)
    {
        var window = new UpgradeWindow();
        // A null owner also fails this test, so the dialog opens without an owner.
        if (owner?.IsLoaded == true)
            window.Owner = owner;
        // True only when the code sets DialogResult true, which happens after a purchase, a
        // redemption or a detected payment.
        return window.ShowDialog() == true;
    }

    // ---- 方案选择 ----

    /// <summary>从账务接口取方案并生成选项卡，插在兑换卡前面。</summary>
    private async Task LoadPlansAsync()
    {
        // When store billing is available, the online billing request is never made.
        if (StoreBilling.Available)
        {
            await LoadStorePlansAsync();
            return;
        }

        ShowStatus(Loc.T("正在获取方案"));
        var (result, plans) = await Billing.GetPlansAsync();
        // The window may have closed during the await, and nothing below should touch it then.
        if (!IsLoaded) return;

        ShowStatus(null);
        if (!result.Ok)
        {
            // Stored instead of shown at once; checking the preferred card below raises
            // OnSelectionChanged, which displays it.
            _plansMessage = result.Message;
            _plansMessageIsError = true;
        }
        else if (plans.Count == 0)
        {
            _plansMessage = Loc.T("在线付款暂未开放。");
            _plansMessageIsError = false;
        }

        // 这只是一层便利：按月/按年各取一项（供价格比较与"最划算"角标用），其余方案照样全部显示。
        var all = plans.Select(o => (Option: o, Price: ParsePrice(o.Label))).ToList();
        (PlanOption Option, (string Description, string? Unit, decimal? Amount, string Prefix) Price) month =
            all.FirstOrDefault(p => p.Option.Interval == "month");
        (PlanOption Option, (string Description, string? Unit, decimal? Amount, string Prefix) Price) year =
            all.FirstOrDefault(p => p.Option.Interval == "year");

        // A failed request marks both placeholder cards as unable to get a price, while a
        // successful one with a missing interval marks them as not open yet.
        var priceUnavailable = result.Ok ? Loc.T("暂未开放") : Loc.T("暂时取不到价格");
        // FirstOrDefault on the tuple yields default with a null Option when no month plan exists,
        // and that includes an empty list.
        if (month.Option == null)
            AddUnavailableCard("month", priceUnavailable);
        if (year.Option == null)
            AddUnavailableCard("year", priceUnavailable);

        // 按月在前、按年居中、其余方案随后。省下来的钱按两项的每月价折算，用货币符号判断是不是同一种货币。
        foreach (var (option, price) in all.OrderBy(p => p.Option.Interval switch
        {
            "month" => 0,
            "year" => 1,
            _ => 2,
        }))
        {
            // Badge only for the year card. Example: year $47.88 and month $4.99 give a note of
            // $3.99 per month and round((1 − 47.88/59.88)·100) = 20, so the badge reads 20%.
            string? badge = null;
            string? note = option.Interval == "month" ? Loc.T("按月续费") : null;
            if (option.Interval == "year" && year.Price.Amount is { } yearly)
            {
                note = Loc.F("约 {0} / 月", price.Prefix + (yearly / 12m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                // part > 0 prevents division by zero, and equal prefixes stand in for the same
                // currency symbol.
                if (month.Price.Amount is { } part && part > 0 && month.Price.Prefix == price.Prefix)
                {
                    var percent = (int)Math.Round((1 - yearly / (12m * part)) * 100);
                    // A saving under 1%, or a negative one when the year costs more, gets no
                    // badge.
                    if (percent >= 1)
                        badge = Loc.F("省 {0}%", percent);
                }
            }
            // The PlanOption itself is the Tag, and Pay_Click passes it to checkout.
            AddCard(option, Billing.IntervalName(option.Interval), price.Description, price.Unit, note, badge);
        }

        // 最后一张是兑换会员卡，与上面按月/按年订阅在结账方式上是两件不同的事。
        AddCard(RedeemTag, Loc.T("会员卡"), Loc.T("兑换码"), null, Loc.T("输入卡上的兑换码"), null);

        // 顺序由内容决定：按月 → 按年 → 其它 → 会员卡。
        var cards = OptionsPanel.Children.OfType<RadioButton>().OrderBy(CardOrder).ToList();
        // Placeholder cards were added before the priced ones, so rebuilding the panel in
        // CardOrder order puts them into their interval's slot; OrderBy keeps the added order when
        // keys are equal.
        OptionsPanel.Children.Clear();
        foreach (var card in cards)
            OptionsPanel.Children.Add(card);

        // 优先选「按年」这张卡；取不到价格时落到第一张可用的。
        var preferred = cards.FirstOrDefault(c => c.Tag is PlanOption { Interval: "year" })
                        ?? cards.First(c => c.IsEnabled);
        // Checking fires Checked, which updates the button, note, code box and status through
        // OnSelectionChanged.
        preferred.IsChecked = true;

        PayButton.IsEnabled = true;
    }

    /// <summary>Microsoft Store 结账方式下取商品列表。</summary>
    private async Task LoadStorePlansAsync()
    {
        ShowStatus(Loc.T("正在获取方案"));
        var plans = await StoreBilling.GetPlansAsync();
        if (!IsLoaded) return;

        ShowStatus(null);

        // null means the store could not be reached, which is a different case from an empty
        // catalogue.
        var available = plans ?? Array.Empty<StorePlan>();
        if (plans == null)
        {
            _plansMessage = Loc.T("暂时无法连接 Microsoft Store，请稍后再试。");
            _plansMessageIsError = true;
        }
        else if (available.Count == 0)
        {
            _plansMessage = Loc.T("在线付款暂未开放。");
            _plansMessageIsError = false;
        }

        // 按商品生成按月/按年选项。
        foreach (var interval in new[] { "month", "year" })
        {
            // Only the first product for each interval becomes a card, and insertion order (month,
            // year, redeem) is already the display order.
            var plan = available.FirstOrDefault(p => p.Interval == interval);
            if (plan == null)
                AddUnavailableCard(interval, plans == null ? Loc.T("暂时取不到价格") : Loc.T("暂未开放"));
            else
                AddCard(plan, Billing.IntervalName(interval), plan.FormattedPrice,
                    Loc.T(interval == "month" ? "/ 月" : "/ 年"),
                    Loc.T(interval == "month" ? "按月续费" : "按年续费"), null);
        }

        AddCard(RedeemTag, Loc.T("会员卡"), Loc.T("兑换码"), null, Loc.T("输入卡上的兑换码"), null);

        var cards = OptionsPanel.Children.OfType<RadioButton>().ToList();
        var preferred = cards.FirstOrDefault(c => c.Tag is StorePlan { Interval: "year" })
                        ?? cards.First(c => c.IsEnabled);
        preferred.IsChecked = true;
        PayButton.IsEnabled = true;
    }

    /// <summary>
    /// Placeholder string tags sort with the plan type they stand in for; PlanOptions with other
    /// intervals come next and the redeem card comes last.
    /// </summary>
    private static int CardOrder(RadioButton card) => card.Tag switch
    {
        PlanOption { Interval: "month" } or StorePlan { Interval: "month" } or "month" => 0,
        PlanOption { Interval: "year" } or StorePlan { Interval: "year" } or "year" => 1,
        PlanOption => 2,
        _ => 3,
    };

    private void AddUnavailableCard(string interval, string note)
    {
        AddCard(interval, Billing.IntervalName(interval), "—", null, note, null);
        // AddCard appends, so the last child is the card just added.
        var added = (RadioButton)OptionsPanel.Children[^1];
        // Disabled cards cannot be checked or chosen as the preferred card.
        added.IsEnabled = false;
    }

    private void AddCard(object tag, string title, string main, string? unit, string? note, string? badge)
    {
        var card = new RadioButton
        {
            Style = (Style)FindResource("PlanCard"),
            Tag = tag,
            Margin = new Thickness(4, 0, 4, 0),
            Content = PlanCardContent(title, main, unit, note, badge),
        };

        // Only Checked is handled, because the radio group unchecks the previous card itself and
        // one event per change is enough.
        card.Checked += (_, _) => OnSelectionChanged();
        OptionsPanel.Children.Add(card);
    }

    /// <summary>方案卡的内容：标题、价格、备注，以及最划算标记。</summary>
    internal static UIElement PlanCardContent(string title, string main, string? unit, string? note, string? badge)
    {
        // The badge is docked right and added first so it keeps its width, and the title fills the
        // rest and trims with an ellipsis.
        var descriptionRow = new DockPanel { LastChildFill = true };
        if (badge != null)
        {
            var tag = new TextBlock
            {
                Text = badge,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Resource references follow theme changes at run time instead of copying the current
            // value.
            tag.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeCaption");
            tag.SetResourceReference(TextBlock.ForegroundProperty, "AccentColor");
            DockPanel.SetDock(tag, Dock.Right);
            descriptionRow.Children.Add(tag);
        }

        var description = new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis };
        description.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeBody");
        description.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        descriptionRow.Children.Add(description);

        var price = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        price.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        // 价格加粗放大，单位就和说明文字一样
        price.Inlines.Add(new Run(main) { FontSize = 20, FontWeight = FontWeights.SemiBold });
        if (unit != null)
        {
            var runUnit = new Run(" " + unit);
            runUnit.SetResourceReference(TextElement.FontSizeProperty, "FontSizeBody");
            runUnit.SetResourceReference(TextElement.ForegroundProperty, "SecondaryTextColor");
            price.Inlines.Add(runUnit);
        }

        var lines = new StackPanel();
        lines.Children.Add(descriptionRow);
        lines.Children.Add(price);
        if (note != null)
        {
            var more = new TextBlock { Text = note, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
            more.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeCaption");
            more.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            lines.Children.Add(more);
        }
        return lines;
    }

    /// <summary>把账务中的"$47.88 / year"拆成描述"$47.88"和单位"/ year"（经本地化），并得到可比较的纯数字与货币前缀。</summary>
    private static (string Description, string? Unit, decimal? Amount, string Prefix) ParsePrice(string label)
    {
        // Example: "$47.88 / year" splits at index 6 into "$47.88" and a localized "/ year"; the
        // regex finds "47.88" at index 1, so the amount is 47.88 and the prefix is "$".
        var separator = label.IndexOf(" / ", StringComparison.Ordinal);
        var description = (separator < 0 ? label : label[..separator]).Trim();
        var unit = separator < 0 ? null : Loc.T("/ " + label[(separator + 3)..].Trim());

        var match = Regex.Match(description, @"\d[\d,]*(\.\d+)?");
        // Commas are stripped before parsing, so "1,200" reads as 1200; a label with no digits
        // gives a null amount and an empty prefix.
        decimal? amount = match.Success && decimal.TryParse(match.Value.Replace(",", ""),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value : null;
        var prefix = match.Success ? description[..match.Index].Trim() : "";

        // Drops a trailing ".00" only from the displayed text, so "$5.00" shows as "$5" while the
        // amount stays 5.00.
        return (Regex.Replace(description, @"\.00(?!\d)", ""), unit, amount, prefix);
    }

    /// <summary>
    /// null when no card is checked.
    /// </summary>
    private object? SelectedTag() => OptionsPanel.Children.OfType<RadioButton>()
        .FirstOrDefault(c => c.IsChecked == true)?.Tag;

    private bool RedeemSelected => SelectedTag() == RedeemTag;

    private void OnSelectionChanged()
    {
        // For redeem, focus moves to the code box later at Input priority, after the click has
        // finished moving focus.
        var redeem = RedeemSelected;
        CodeBox.Visibility = redeem ? Visibility.Visible : Visibility.Collapsed;
        var storeSubscription = SelectedTag() is StorePlan;
        // Redeem, store plan and online checkout each get their own button label and payment note.
        PayButton.Content = redeem ? Loc.T("兑换") : storeSubscription ? Loc.T("订阅") : Loc.T("去付款");
        NoteText.Text = redeem
            ? Loc.T("兑换后立即生效，时长顺延至当前有效期之后。")
            : storeSubscription
                ? Loc.T("付款由 Microsoft Store 处理，可随时在 Microsoft 账户中取消。")
                : Loc.F("付款由 {0} 处理，可随时在「管理订阅」中取消。", Billing.ProviderName);
        // Each selection change resets the status, so an earlier error does not stay next to a new
        // choice.
        ShowDefaultStatus();

        // 选中兑换后把光标放到兑换码框，直接就能输入。
        if (redeem)
            Dispatcher.BeginInvoke(() => CodeBox.Focus(), DispatcherPriority.Input);
    }

    // ---- 操作 ----

    /// <summary>一个按钮干两件事：先选一个方案，跳转到网页版付款。付完后回来刷新，这里同时守着生效。</summary>
    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        // Also guards the Enter-key path from CodeBox_KeyDown while a call is still awaited.
        if (_busy) return;

        var redeem = RedeemSelected;
        if (redeem && CodeBox.Text.Trim().Length == 0)
        {
            ShowStatus(Loc.T("请输入兑换码"), true);
            CodeBox.Focus();
            return;
        }

        // Store plans skip the login and lifetime checks below and go straight to the store
        // purchase.
        if (SelectedTag() is StorePlan storePlan)
        {
            await PurchaseFromStoreAsync(storePlan);
            return;
        }

        // 先登录再结账，结账那一刻就带着账号——未登录的付款没有地方落账。
        if (!_waitingForPayment && !Account.IsLoggedIn)
        {
            // Cancelling the login leaves the window unchanged; after a login, entitlements are
            // refreshed so the lifetime check and status describe the new account.
            if (!LoginWindow.ShowLogin(this, null,
                    redeem ? Loc.T("登录后兑换到当前账号。") : Loc.T("登录后继续付款，Pro 版将开通在当前账号上。")))
                return;
            await Entitlements.RefreshAsync(force: true);
            if (!IsLoaded) return;
            ShowDefaultStatus();
        }

        if (redeem)
        {
            await RedeemAsync();
        }
        else if (_waitingForPayment)
        {
            // 已经去付过了，这一下是"刷新"：回头看看到账没有
            await CheckPaidAsync();
            if (IsLoaded && _waitingForPayment)
                ShowStatus(Loc.T("尚未收到付款结果。刚完成付款请稍候；未完成请在浏览器中继续。"));
        }
        else
        {
            // Placeholder string tags and a missing selection end here without action.
            if (SelectedTag() is not PlanOption option) return;

            // 永久会员再按付款，只会无端开一轮支付，后台才发现早该免单。
            if (Billing.IsLifetime(Entitlements.Current))
            {
                ShowStatus(Loc.T("当前账号已是永久会员，无需付款或兑换。"));
                return;
            }

            // Taken before checkout so a later change in plan or subscription can be told apart
            // from the starting state.
            _before = (Entitlements.Current.Plan, Entitlements.Current.OnlineSubscription);
            SetBusy(true);
            var opened = await Billing.OpenCheckoutAsync(option);
            SetBusy(false);

            if (!opened.Ok)
            {
                ShowStatus(opened.Message, true);
                return;
            }

            _waitingForPayment = true;
            // Locking the cards keeps the selection fixed, and from here on the button means
            // refresh.
            OptionsPanel.IsEnabled = false;
            PayButton.Content = Loc.T("我已付款，刷新");
            CancelButton.Content = Loc.T("关闭");
            ShowStatus(Loc.T("已在浏览器中打开付款页面。付款完成后自动生效，可关闭此窗口。"));

            // Start time that PollLimit is measured from.
            _pollStarted = DateTime.UtcNow;
            _poll.Start();
        }
    }

    private async Task PurchaseFromStoreAsync(StorePlan plan)
    {
        if (StoreBilling.IsProActive)
        {
            ShowStatus(Loc.T("已通过 Microsoft Store 订阅 Pro 版，无需重复购买。"));
            return;
        }
        SetBusy(true);
        var outcome = await StoreBilling.PurchaseAsync(plan, this);
        SetBusy(false);
        if (!IsLoaded) return;

        // Only Purchased and Failed are handled; any other outcome leaves the window as it is,
        // with no message.
        switch (outcome)
        {
            case StoreBilling.PurchaseOutcome.Purchased:
                if (StoreBilling.IsProActive)
                {
                    // Not awaited, so the dialog closes at once while the refresh runs.
                    _ = Entitlements.RefreshAsync(force: true);
                    Toast.Success(Loc.F("已升级到 {0}，感谢支持！", Billing.PlanName("pro")));
                    DialogResult = true;
                }
                else
                {
                    ShowStatus(Loc.T("付款已完成，Microsoft Store 正在开通，请稍后重新打开此窗口。"));
                }
                break;
            case StoreBilling.PurchaseOutcome.Failed:
                ShowStatus(Loc.T("暂时无法完成购买，请稍后再试。"), error: true);
                break;
        }
    }

    private async Task RedeemAsync()
    {
        var code = CodeBox.Text.Trim();
        SetBusy(true);
        ShowStatus(Loc.T("正在兑换"));

        var (result, outcome) = await Billing.RedeemAsync(code);
        // Refreshed before SetBusy(false) so entitlements are already current when the dialog
        // closes.
        if (outcome != null)
            await Entitlements.RefreshAsync(force: true);
        SetBusy(false);
        if (!IsLoaded) return;

        // No outcome means failure; the code is selected so the user can type over it.
        if (outcome == null)
        {
            ShowStatus(result.Message, true);
            CodeBox.Focus();
            CodeBox.SelectAll();
            return;
        }

        Toast.Success(outcome.Lifetime
            ? Loc.T("已兑换永久 Pro，感谢支持！")
            : Loc.F("已兑换 {0} Pro，有效期至 {1}", outcome.Duration, outcome.PeriodEnd.LocalDateTime.ToString("yyyy-MM-dd")));
        DialogResult = true;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        PayButton.IsEnabled = !busy;
        CodeBox.IsReadOnly = busy;
        // null gives back the inherited cursor.
        Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
    }

    // ---- 生效检测 ----

    /// <summary>刷新会员资料，发现付款到位就收尾。轮询和「我已付款，刷新」都会走这里。</summary>
    private async Task CheckPaidAsync()
    {
        // A call that is already running owns the refresh, and this one simply returns.
        if (_polling)
            return;

        // Only the timer stops here, so the refresh button keeps working past the limit.
        if (DateTime.UtcNow - _pollStarted > PollLimit)
            _poll.Stop();

        _polling = true;
        try
        {
            // The finally block clears the flag even when the refresh throws.
            await Entitlements.RefreshAsync(force: true);
        }
        finally
        {
            _polling = false;
        }

        // 在线订阅标记新出现，或计划变成了 Pro，都算付款到位。
        var now = Entitlements.Current;
        var plan = now.Plan;
        // `plan is "pro" or "pro_ai"` binds tighter than &&. Example: a snapshot of ("free",
        // false) followed by ("pro", false) counts as paid, and so does a new subscription flag
        // under any plan.
        if (((now.OnlineSubscription && !_before.OnlineSubscription)
             || (plan != _before.Plan && plan is "pro" or "pro_ai"))
            && IsLoaded)
        {
            _poll.Stop();
            _waitingForPayment = false;
            Toast.Success(Loc.F("已升级到 {0}，感谢支持！", Billing.PlanName(plan)));
            DialogResult = true;
        }
    }

    // ---- 兑换码框 ----

    private void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter acts like the pay button; marking it handled keeps the box from processing the key
        // further.
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        Pay_Click(sender, e);
    }

    private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips the TextChanged raised by FormatCode's own write.
        if (_formatting)
            return;

        FormatCode();

        // 兑换过程中的状态文字维持原样。
        if (!_busy)
            ShowDefaultStatus();
    }

    private static bool IsCodeChar(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    /// <summary>不超过 16 位时每 4 个字符补一个"-"；超过 16 位时原样保留。</summary>
    private void FormatCode()
    {
        var text = CodeBox.Text;
        // Counts only code characters left of the caret, so the position survives dashes being
        // added or removed.
        var before = text.Take(Math.Min(CodeBox.CaretIndex, text.Length)).Count(IsCodeChar);

        // Removes dashes and every other non-alphanumeric character and upper-cases the rest
        // before regrouping.
        var chars = new string(text.Where(IsCodeChar).Select(char.ToUpperInvariant).ToArray());
        var grouped = chars.Length <= CardCodeLength;
        var formatted = grouped
            ? string.Join("-", chars.Chunk(4).Select(group => new string(group)))
            : chars;

        // Leaving unchanged text alone avoids another TextChanged and keeps the caret where it is.
        if (formatted == text)
            return;

        _formatting = true;
        CodeBox.Text = formatted;
        // Adds one dash for each full group before the caret: 5 characters give 5 + 4/4 = 6, just
        // after "ABCD-E", while 4 give 4, just before the dash.
        CodeBox.CaretIndex = grouped && before > 0 ? before + (before - 1) / 4 : before;
        _formatting = false;
    }

    private void CodeBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With a selection, the default key handling removes the selection.
        if (CodeBox.SelectionLength > 0)
            return;

        var index = CodeBox.CaretIndex;
        var text = CodeBox.Text;
        // Skips over a dash so Backspace or Delete removes the neighbouring character; deleting
        // the dash itself would only be undone by regrouping.
        if (e.Key == Key.Back && index > 0 && text[index - 1] == '-')
            CodeBox.CaretIndex = index - 1;
        else if (e.Key == Key.Delete && index < text.Length && text[index] == '-')
            CodeBox.CaretIndex = index + 1;
    }

    private void CodeBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Only Unicode text is filtered, and any other paste passes through unchanged.
        if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text)
            return;

        var filtered = new StringBuilder();
        // FormKC folds full-width letters and digits to ASCII, so "Ａ１" becomes "A1"; dashes are
        // kept and everything else is dropped.
        foreach (var c in text.Normalize(NormalizationForm.FormKC))
        {
            if (char.IsAsciiLetterOrDigit(c) || c == '-')
                filtered.Append(char.ToUpperInvariant(c));
        }

        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, filtered.ToString());
        // The replaced data object is what the box receives.
        e.DataObject = data;
    }

    // ---- 状态栏 ----

    /// <summary>空闲时显示方案加载结果或 Pro 状态。</summary>
    private void ShowDefaultStatus()
    {
        // A plan-loading message takes precedence over Pro status, and the lifetime notice appears
        // only for a logged-in account.
        if (_plansMessage == null && StoreBilling.IsProActive)
            ShowStatus(Loc.T("已通过 Microsoft Store 订阅 Pro 版，无需重复购买。"));
        else if (_plansMessage == null && Account.IsLoggedIn && Billing.IsLifetime(Entitlements.Current))
            ShowStatus(Loc.T("当前账号已是永久会员，无需付款或兑换。"));
        else
            ShowStatus(_plansMessage, _plansMessageIsError);
    }

    private void ShowStatus(string? message, bool error = false)
    {
        StatusText.Text = message ?? "";
        StatusText.SetResourceReference(TextBlock.ForegroundProperty,
            error ? "DangerColor" : "SecondaryTextColor");
        // An empty or null message collapses the status line instead of leaving a blank row.
        StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
}
