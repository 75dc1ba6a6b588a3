/*
 * Tracks whether a Store subscription add-on is active and keeps that answer in a small JSON
 * cache, so IsProActive can respond without a Store call. RefreshAsync asks the Store for the app
 * license and picks the best matching add-on. It updates the shared _active/_expires pair, saves
 * and notifies only when they change, then reports the purchase to the signed-in account through
 * SyncToAccountAsync. PurchaseAsync finishes successful purchases by calling RefreshAsync. When
 * the process has no package identity, the public calls return early or report nothing active.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using WinRT.Interop;
using StoreLicense = Windows.Services.Store.StoreLicense;
using Windows.Services.Store;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 仅 Store 上架版(MSIX)的订阅购买与本地许可证管理。
/// 侧载版没有封装身份,Available 恒为 false,对外 API 一律安静降级。
/// </summary>
public static class StoreBilling
{
    // Partner Center 里登记的两个订阅的 InAppOfferToken。
    public const string MonthlyToken = "pro_monthly";
    public const string YearlyToken = "pro_yearly";
    /// <summary>
    /// Only add-ons whose offer token matches one of these, ignoring case, count as a subscription
    /// in RefreshAsync.
    /// </summary>
    static readonly string[] Tokens = [MonthlyToken, YearlyToken];

    const string ManageUrl = "https://account.microsoft.com/services";

    static StoreContext? _context;
    static bool _loaded;
    /// <summary>
    /// _active and _expires start as false/null and are filled from the cache the first time any
    /// reader finds _loaded false.
    /// </summary>
    static bool _active;
    static DateTimeOffset? _expires;

    /// <summary>本次进程是否运行在 Store(封装)身份下。</summary>
    public static bool Available => AppPackage.IsPackaged;

    /// <summary>订阅是否有效;过期则视为 Free。</summary>
    public static bool IsProActive
    {
        get
        {
            if (!Available) return false;
            if (!_loaded) LoadCache();
            // A null expiry counts as never expiring; a cached active licence whose expiry passed
            // an hour ago reads as inactive here even before any refresh.
            return _active && !(_expires is { } exp && exp < DateTimeOffset.UtcNow);
        }
    }

    /// <summary>当前订阅到期时间;非活动状态为 null。</summary>
    public static DateTimeOffset? Expires => IsProActive ? _expires : null;

    static StoreContext Context
    {
        get
        {
            if (_context is not null) return _context;
            // The context is created once, and its licence-change event is marshalled to the UI
            // dispatcher to run RefreshAsync; with no current App the event does nothing.
            _context = StoreContext.GetDefault();
            _context.OfflineLicensesChanged += (_, _) =>
                App.Current?.Dispatcher.BeginInvoke(new Action(() => _ = RefreshAsync()));
            return _context;
        }
    }

    /// <summary>查询当前应用许可证,刷新本地缓存并在状态变化时通知。</summary>
    public static async Task RefreshAsync()
    {
        if (!Available) return;
        try
        {
            var result = await Context.GetAppLicenseAsync();
            // Among active matching add-ons, the latest expiration wins: a monthly ending in 10
            // days and a yearly ending in 200 days yield the yearly one.
            var subs = result.AddOnLicenses.Values
                .Where(l => l.IsActive && Tokens.Contains(l.InAppOfferToken, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(l => l.ExpirationDate)
                .FirstOrDefault();
            bool active = subs is not null;
            // An expiration in year 9999 is stored as null, which IsProActive reads as having no
            // end.
            var expires = subs is not null && subs.ExpirationDate.Year < 9999
                ? subs.ExpirationDate : (DateTimeOffset?)null;

            // The cache must be read before assigning; otherwise a later LoadCache triggered by
            // IsProActive would overwrite these fresh values with stale cached ones.
            if (!_loaded) LoadCache();
            bool changed = active != _active || expires != _expires;
            (_active, _expires) = (active, expires);
            if (changed)
            {
                SaveCache();
                Logger.Log($"[Store] 订阅许可证：{(active ? $"有效，到期 {expires:u}" : "无")}");
                Entitlements.NotifyChanged();
            }
            // An active Store subscription is registered with the signed-in account, which is
            // where the entitlements come from.
            if (active) await SyncToAccountAsync();
        }
        catch (Exception ex)
        {
            Logger.Log("[Store] 查询许可证失败: " + ex.Message);
        }
    }

    /// <summary>向 Store 查询本应用的月付 / 年付订阅项;侧载版返回空列表,查询失败返回 null。</summary>
    public static async Task<IReadOnlyList<StorePlan>?> GetPlansAsync()
    {
        if (!Available) return Array.Empty<StorePlan>();
        try
        {
            // Only "Durable" products are requested; the token checks below decide which of them
            // are plans.
            var result = await Context.GetAssociatedStoreProductsAsync(new[] { "Durable" });
            if (result.ExtendedError is not null)
            {
                Logger.Log($"[Store] 取 add-on 失败: 0x{result.ExtendedError.HResult:X8}");
                // An error that still returned products falls through and lists them; null is
                // returned only when nothing came back, which callers can tell apart from the
                // empty list of an unpackaged run.
                if (result.Products.Count == 0) return null;
            }
            var plans = new List<StorePlan>();
            foreach (var product in result.Products.Values)
            {
                // A missing token becomes empty and matches neither plan, so the product is
                // skipped.
                string token = product.InAppOfferToken ?? "";
                string? period = token.Equals(MonthlyToken, StringComparison.OrdinalIgnoreCase) ? "month"
                    : token.Equals(YearlyToken, StringComparison.OrdinalIgnoreCase) ? "year"
                    : null;
                if (period is not null)
                    plans.Add(new StorePlan(token, product.StoreId, period, product.Price.FormattedPrice));
            }
            return plans;
        }
        catch (Exception ex)
        {
            Logger.Log("[Store] 取 add-on 失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 以 <paramref name="owner"/> 为父窗口拉起 Store 购买窗口并等待结果。
    /// </summary>
    /// <remarks><para>
    /// 支付框的父窗口句柄无法从 <see cref="Window"/> 自动取到,每次购买前都要显式设置;
    /// 设置失败只记日志,购买照常进行。
    /// </para></remarks>
    public static async Task<PurchaseOutcome> PurchaseAsync(StorePlan plan, Window owner)
    {
        try
        {
            // A fresh context is used here, so the owner window handle is attached to this
            // purchase's context and not to the shared one.
            var context = StoreContext.GetDefault();
            try { InitializeWithWindow.Initialize(context, new WindowInteropHelper(owner).Handle); }
            catch (Exception ex) { Logger.Log("[Store] 购买窗口挂父窗口失败: " + ex.Message); }
            var result = await context.RequestPurchaseAsync(plan.StoreId);
            Logger.Log($"[Store] 购买 {plan.Token}: {result.Status}"
                + (result.ExtendedError is { } err ? $" 0x{err.HResult:X8}" : ""));
            // Success and AlreadyPurchased both refresh so the cache and entitlements are current
            // before returning; NotPurchased is the user backing out, and every other status maps
            // to Failed.
            switch (result.Status)
            {
                case StorePurchaseStatus.Succeeded:
                case StorePurchaseStatus.AlreadyPurchased:
                    await RefreshAsync();
                    return PurchaseOutcome.Purchased;
                case StorePurchaseStatus.NotPurchased:
                    return PurchaseOutcome.Cancelled;
                default:
                    return PurchaseOutcome.Failed;
            }
        }
        catch (Exception ex)
        {
            Logger.Log("[Store] 购买失败: " + ex.Message);
            return PurchaseOutcome.Failed;
        }
    }

    /// <summary>打开系统订阅管理页(无论本机有没有订阅都能看 / 取消 / 管续费方式)。</summary>
    public static void OpenManage()
    {
        // Shell execute is required so the URL opens in the default browser instead of being
        // launched as a program.
        try { Process.Start(new ProcessStartInfo { FileName = ManageUrl, UseShellExecute = true }); }
        catch (Exception ex) { Logger.Log("[Store] 打开订阅管理页失败: " + ex.Message); }
    }

    /// <summary>用当前订阅到期时间生成一份 Pro 权益文档。</summary>
    internal static EntitlementDocument Document(
        Dictionary<string, bool> features, Dictionary<string, long> limits) => new()
    {
        Plan = "pro",
        PeriodEnd = Expires,
        Features = features,
        Limits = limits,
    };

    sealed record TicketResponse(string Ticket, string PublisherUserId);
    sealed record SyncResponse(int Subscriptions, int OtherAccount);

    /// <summary>把 Store 生成的 Store ID 密钥随票据上报,由服务端登记订阅。</summary>
    internal static async Task SyncToAccountAsync()
    {
        if (!Available || !Account.IsLoggedIn || !IsProActive) return;
        // The fingerprint combines email and round-trip expiry, so switching accounts or a renewal
        // that moves the expiry forces a new sync even inside the 12-hour window.
        string fingerprint = Account.Email + "|" + _expires?.ToString("O");
        if (fingerprint == _syncedFor
            && DateTime.UtcNow - _syncedAt < TimeSpan.FromHours(12))
            return;
        try
        {
            // The server's ticket and publisher user id are exchanged with the Store for a
            // purchase key, which is then posted back; any failed step returns without recording
            // the fingerprint, so the next call retries.
            var (ticketResult, ticket) = await Account.RequestAsync<TicketResponse>(HttpMethod.Get, "/v1/store/ticket", null, true);
            if (!ticketResult.Ok || ticket is null)
            {
                Logger.Log($"[Store] 取订阅同步令牌失败: {ticketResult.Error} {ticketResult.Message}");
                return;
            }
            string key = await Context.GetCustomerPurchaseIdAsync(ticket.Ticket, ticket.PublisherUserId);
            if (string.IsNullOrEmpty(key))
            {
                Logger.Log("[Store] Store 没有给出 Store ID 密钥");
                return;
            }
            var (result, response) = await Account.RequestAsync<SyncResponse>(
                HttpMethod.Post, "/v1/store/sync", new { purchaseKey = key }, true);
            if (!result.Ok)
            {
                Logger.Log($"[Store] 订阅同步到账号失败: {result.Error} {result.Message}");
                return;
            }
            // The throttle is recorded only after the server accepted the key.
            _syncedFor = fingerprint;
            _syncedAt = DateTime.UtcNow;
            // OtherAccount counts subscriptions the server already tied to another account; it is
            // logged but not acted on.
            Logger.Log($"[Store] 订阅已记到账号：{response?.Subscriptions} 条"
                + (response?.OtherAccount > 0 ? $"，另有 {response.OtherAccount} 条已记在其他账号" : ""));
        }
        catch (Exception ex)
        {
            Logger.Log("[Store] 订阅同步到账号失败: " + ex.Message);
        }
    }

    /// <summary>同一账号与到期时间在 12 小时内只补传一次订阅。</summary>
    static string? _syncedFor;
    /// <summary>
    /// Both throttle fields live only in memory, so each new process syncs again on its first
    /// active refresh.
    /// </summary>
    static DateTime _syncedAt;

    sealed record CachedLicense(bool Active, DateTimeOffset? Expires);

    static string CachePath => Path.Combine(AppPaths.DataDir, "store-license.json");

    static void LoadCache()
    {
        // The flag is set before reading, so a missing or unreadable file is not retried and the
        // state stays inactive with no expiry.
        _loaded = true;
        try
        {
            if (!File.Exists(CachePath)) return;
            var cached = JsonSerializer.Deserialize<CachedLicense>(File.ReadAllText(CachePath));
            if (cached is not null)
                (_active, _expires) = (cached.Active, cached.Expires);
        }
        catch
        {
            // 缓存读不出来时按无许可证处理。
        }
    }

    static void SaveCache()
    {
        try
        {
            // The whole file is replaced with the current pair; a failed write only logs, leaving
            // the in-memory state ahead of the file.
            File.WriteAllText(CachePath, JsonSerializer.Serialize(new CachedLicense(_active, _expires)));
        }
        catch (Exception ex)
        {
            Logger.Log("[Store] 保存许可证缓存失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Cancelled comes only from NotPurchased; exceptions and unrecognised statuses both give
    /// Failed.
    /// </summary>
    public enum PurchaseOutcome { Purchased, Cancelled, Failed }
}
