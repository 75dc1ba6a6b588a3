/*
 * Wraps the account server's billing endpoints: it fetches plan and AI pack options, posts
 * checkout, portal and redeem requests, and opens any returned link in the default browser. Every
 * order call passes its URL through OpenBrowser, which refuses anything except https or loopback
 * http before starting a shell process. A successful plan lookup also stores the server's payment
 * provider in the static Provider property, which ProviderName reads later. The other helpers turn
 * plan codes, intervals, day counts and entitlement documents into localized display text.
 */
using System.Diagnostics;
using System.Net.Http;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 付款入口：服务器返回第三方支付平台的跳转链接、或客户门户链接，客户端用默认浏览器打开。
/// 套餐方案来自服务端下发的配置（可为空）。
/// </summary>
public static class Billing
{
    /// <summary>
    /// 买 AI 包：取服务器下发的 AI 包选项；下单后服务器返回跳转链接，客户端用浏览器打开。
    /// </summary>
    public static async Task<(ApiResult Result, IReadOnlyList<AiPackOption> Packs)> GetAiPacksAsync()
    {
        // A missing response becomes an empty list, even when the request fails, so callers can
        // bind the result without null checks; unlike the order calls, this read-only fetch passes
        // notifyAuthChanged false.
        var (result, resp) = await Account.RequestAsync<AiPacksResponse>(HttpMethod.Get, "/v1/billing/ai-packs", null, notifyAuthChanged: false);
        return (result, resp?.Packs ?? new List<AiPackOption>());
    }

    public static async Task<ApiResult> OpenAiPackCheckoutAsync(AiPackOption pack)
    {
        // Only the pack code is sent. The returned checkout URL is opened only when the request
        // succeeded; otherwise the failed result is returned unchanged.
        var (result, resp) = await Account.RequestAsync<UrlResponse>(HttpMethod.Post, "/v1/billing/paddle/ai-pack-checkout", new { pack = pack.Pack });
        return result.Ok ? OpenBrowser(resp?.Url) : result;
    }

    private sealed record PlansResponse(string? Provider, List<PlanOption> Options);
    private sealed record UrlResponse(string? Url);
    private sealed record AiPacksResponse(string? Provider, List<AiPackOption> Packs);

    /// <summary>套餐档位显示名（"免费版"/"Pro 版" 由 <see cref="TierName"/> 单独给）。</summary>
    public static string PlanName(string plan) => plan switch
    {
        "trial" => Loc.T("Pro 试用"),
        "pro" or "local" => "SyreVo Pro",
        "pro_ai" => "SyreVo Pro + AI",
        "dev" => Loc.T("开发模式"),
        _ => Loc.T("免费版"),
    };

    /// <summary>是否为 Pro 档（含试用、永久会员与开发模式）。</summary>
    public static bool IsPro(EntitlementDocument doc) =>
        doc.Plan is "trial" or "pro" or "pro_ai" or "local" or "dev";

    /// <summary>
    /// A two-way label: every plan that IsPro accepts, including trial and dev, shows the Pro tier,
    /// and every other value, unknown codes included, shows the free tier.
    /// </summary>
    public static string TierName(EntitlementDocument doc) =>
        IsPro(doc) ? Loc.T("Pro 版") : Loc.T("免费版");

    /// <summary>永久会员：plan=local，或 Pro 订阅的 period_end 在 2099 年及以后。</summary>
    public static bool IsLifetime(EntitlementDocument doc) =>
        doc.Plan == "local" || (doc.Plan is "pro" or "pro_ai" && doc.PeriodEnd is { } pe && pe.Year >= 2099);

    /// <summary>
    /// Returns the permanent label for lifetime members, and a local-time yyyy-MM-dd date for
    /// trial, pro or pro_ai plans that have a PeriodEnd. Any other case gives null, so free and dev
    /// plans, and plans with no end date, show no expiry line.
    /// </summary>
    public static string? ExpiryText(EntitlementDocument doc)
    {
        if (IsLifetime(doc)) return Loc.T("永久有效");
        return doc.Plan is "trial" or "pro" or "pro_ai"
            && doc.PeriodEnd is { } pe
                ? Loc.F("有效期至 {0}", pe.LocalDateTime.ToString("yyyy-MM-dd"))
                : null;
    }

    /// <summary>
    /// An unrecognized interval is returned as its raw code instead of a localized label.
    /// </summary>
    public static string IntervalName(string interval) => interval switch
    {
        "month" => Loc.T("月付"),
        "year" => Loc.T("年付"),
        _ => interval,
    };

    /// <summary>取主服务端当前配置的套餐方案及支付平台；服务不可达时 Options 为空。</summary>
    public static async Task<(ApiResult Result, IReadOnlyList<PlanOption> Options)> GetPlansAsync()
    {
        var (result, resp) = await Account.RequestAsync<PlansResponse>(HttpMethod.Get, "/v1/billing/plans", null, notifyAuthChanged: false);
        // Provider is overwritten only on success, so a failed call keeps the value an earlier
        // call stored, and Provider stays null if no call has succeeded.
        if (result.Ok)
            Provider = resp?.Provider;
        return (result, resp?.Options ?? new List<PlanOption>());
    }

    /// <summary>服务器报告的支付平台：dodo / creem / paddle，未知为 null。</summary>
    public static string? Provider { get; private set; }

    /// <summary>
    /// Reads the Provider cached by GetPlansAsync; until a plan lookup succeeds, this falls back to
    /// the generic localized payment-platform label.
    /// </summary>
    public static string ProviderName => Provider switch
    {
        "dodo" => "Dodo Payments",
        "creem" => "Creem",
        "paddle" => "Paddle",
        _ => Loc.T("第三方支付平台"),
    };

    public static async Task<ApiResult> OpenCheckoutAsync(PlanOption option)
    {
        // The plan and interval of the chosen option are sent together, and the server decides the
        // checkout link from that pair.
        var (result, resp) = await Account.RequestAsync<UrlResponse>(HttpMethod.Post, "/v1/billing/checkout",
            new { plan = option.Plan, interval = option.Interval });
        return result.Ok ? OpenBrowser(resp?.Url) : result;
    }

    private sealed record RedeemResponse(string? Plan, long Days, bool Lifetime, long CurrentPeriodEnd);

    /// <summary>兑换码开通结果：兑换码开通期限（如「30 个月」）、是否永久、到期日。</summary>
    public sealed record RedeemOutcome(string Duration, bool Lifetime, DateTimeOffset PeriodEnd);

    /// <summary>兑换激活码：服务器开通激活码中的时长，并把当前登录账号升级为 Pro。</summary>
    public static async Task<(ApiResult Result, RedeemOutcome? Outcome)> RedeemAsync(string code)
    {
        var (result, resp) = await Account.RequestAsync<RedeemResponse>(HttpMethod.Post, "/v1/redeem", new { code });
        if (!result.Ok || resp is null)
        {
            var message = result.Error switch
            {
                "invalid_code" => Loc.T("兑换码无效，请检查后重试"),
                "expired" => Loc.T("兑换码已过期"),
                "used_up" => Loc.T("兑换码已被使用"),
                "already_redeemed" => Loc.T("当前账号已兑换过此兑换码"),
                "lifetime" => Loc.T("当前账号已是永久会员，无需兑换"),
                "redeem_locked" => Loc.T("输错次数过多，请 1 小时后再试"),
                _ => (string?)null,
            };
            // Known error codes get a localized message and keep the original Error code for
            // callers. Unrecognized codes pass the server's result through untouched.
            return (message is null ? result : new ApiResult(false, message, result.Error), null);
        }

        // CurrentPeriodEnd arrives as Unix seconds, and Days is turned into display text by
        // DurationName.
        return (result, new RedeemOutcome(
            DurationName(resp.Days),
            resp.Lifetime,
            DateTimeOffset.FromUnixTimeSeconds(resp.CurrentPeriodEnd)));
    }

    /// <summary>
    /// Divisibility by 365 is checked before 30. So 730 days reads as 2 years, 90 as 3 months, 360
    /// as 12 months rather than a year, 45 as 45 days, and 0 as permanent.
    /// </summary>
    public static string DurationName(long days)
    {
        if (days == 0) return Loc.T("永久");
        if (days % 365 == 0) return Loc.F("{0} 年", days / 365);
        if (days % 30 == 0) return Loc.F("{0} 个月", days / 30);
        return Loc.F("{0} 天", days);
    }

    public static async Task<ApiResult> OpenPortalAsync()
    {
        var (result, resp) = await Account.RequestAsync<UrlResponse>(HttpMethod.Post, "/v1/billing/portal", null);
        return result.Ok ? OpenBrowser(resp?.Url) : result;
    }

    /// <summary>服务器报告当前账号没有在线订阅（按错误码或服务器原文判断）。</summary>
    public static bool IsNoOnlineSubscription(ApiResult result) =>
        result.Error == "no_online_subscription" || result.Message == "没有通过 Paddle 购买的订阅";

    /// <summary>仅允许 https（及本机 localhost）的支付/门户链接，避免异常响应打开任意协议。</summary>
    private static ApiResult OpenBrowser(string? url)
    {
        // Https is accepted for any host, but plain http only for loopback addresses. A null or
        // relative URL, or any other scheme, fails here and returns an invalid-link error without
        // launching anything.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            return new ApiResult(false, Loc.T("服务器返回的付款链接无效"));

        try
        {
            // UseShellExecute hands the URL to the operating system, which opens it in the user's
            // default browser.
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            return ApiResult.Success;
        }
        catch (Exception ex)
        {
            Logger.Log($"[付款] 打开浏览器失败: {ex.Message}");
            // The already validated absolute URL goes into the message so the user can open it by
            // hand.
            return new ApiResult(false, Loc.F("无法打开浏览器，请手动访问：{0}", uri.AbsoluteUri));
        }
    }
}
