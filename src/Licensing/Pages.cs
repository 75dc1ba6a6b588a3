/*
 * Maps plan and interval codes to display text and drives the billing calls. These calls fetch the
 * plan options, or open the checkout or management page in the default browser once the server
 * returns a link.
 */
using System.Net.Http;
using System.Windows;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Licensing;

/// <summary>订阅计划（产品线）。</summary>
public sealed record PlanOption(string Plan, string Interval, string Label);

/// <summary>订阅计费（OrchidNote Pro）</summary>
public static class Billing
{
    // plan 名 → 界面显示名（产品名，不随语言变）
    public static string PlanName(string plan) => plan switch
    {
        "trial" => Loc.T("Pro 试用"),
        "pro" or "local" => "OrchidNote Pro",
        "pro_ai" => "OrchidNote Pro + AI",
        "dev" => Loc.T("开发模式"),
        _ => Loc.T("免费版"),
    };

    // 收费周期 月/年
    public static string IntervalName(string interval) => interval switch
    {
        "month" => Loc.T("月付"),
        "year" => Loc.T("年付"),
        _ => interval,                     // 其他周期直接显示原值
    };

    /// <summary>GET /v1/billing/plans 公开，未登录时也能请求。</summary>
    public static async Task<(ApiResult Result, IReadOnlyList<PlanOption> Options)> GetPlansAsync()
    {
        var (result, resp) = await Account.RequestAsync<PlansResponse>(HttpMethod.Get, "/v1/billing/plans",
            null, false);
        // A failed or empty response still yields an empty option list, so callers can bind it
        // without a null check.
        return (result, resp?.Options ?? []);
    }

    public static async Task<ApiResult> OpenCheckoutAsync(PlanOption option)
    {
        var (result, resp) = await Account.RequestAsync<UrlResponse>(HttpMethod.Post, "/v1/billing/paddle/checkout",
            new { plan = option.Plan, interval = option.Interval });
        // The browser opens only when the request succeeded; otherwise the request's own result is
        // returned unchanged.
        return result.Ok ? OpenBrowser(resp?.Url) : result;
    }

    public static async Task<ApiResult> OpenPortalAsync()
    {
        var (result, resp) = await Account.RequestAsync<UrlResponse>(HttpMethod.Post, "/v1/billing/paddle/portal");
        return result.Ok ? OpenBrowser(resp?.Url) : result;
    }

    // Only https (plain http only for loopback) — anything else gets rejected before Start.
    private static ApiResult OpenBrowser(string? url)
    {
        // A missing or relative link is rejected, as is plain http to any non-loopback host; plain
        // http to a loopback host passes.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            return new ApiResult(false, Loc.T("服务器返回的付款链接无效"));
        try
        {
            // Shell execution hands the address to the default browser. If the launch fails, the
            // message includes the address so the user can open it manually.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = uri.AbsoluteUri, UseShellExecute = true });
            return ApiResult.Success;
        }
        catch (Exception ex)
        {
            Logger.Log("[付款] 打开浏览器失败: " + ex.Message);
            return new ApiResult(false, Loc.F("无法打开浏览器，请手动访问：{0}", uri.AbsoluteUri));
        }
    }

    private sealed record PlansResponse(string Provider, List<PlanOption> Options);
    private sealed record UrlResponse(string Url);
}
