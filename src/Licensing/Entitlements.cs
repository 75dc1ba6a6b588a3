/*
 * Holds the process-wide entitlement state and answers feature checks against it. Initialize seeds
 * the state synchronously from the mock file or the verified on-disk cache, and RefreshAsync later
 * replaces it from the mock file or the server. Every replacement goes through Apply, which raises
 * Changed only when the content differs. Current puts an active offline license ahead of the
 * stored document and downgrades an expired document on each read, so Has and Require always judge
 * against whichever source was applied last.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 订阅权益 — 云端授权（L-05）
/// 启动时拉取，缓存 entitlements.json；离线沿用上次的有效授权。
/// 服务端未配置时走本地模拟授权（entitlements.mock.json，缺失时全部功能开放 →「开发模式」）。
/// </summary>
public static class Entitlements
{
    /// <summary>
    /// Starts fully unlocked until Initialize runs, so a feature check made before Initialize sees
    /// every feature enabled.
    /// </summary>
    private static EntitlementDocument _doc = EntitlementDocument.Unrestricted();
    private static DateTime _lastRefresh = DateTime.MinValue;
    /// <summary>
    /// Set once the outdated-client toast has been shown and never reset, so the warning appears at
    /// most once per process.
    /// </summary>
    private static bool _versionWarned;

    // 离线授权：开放除官方 AI 额度外的全部功能；Limits 留空——AI 额度不属于离线授权。
    private static readonly EntitlementDocument LocalDoc = new()
    {
        Plan = "local",
        Features = FeatureKeys.Names.Keys.ToDictionary(k => k, k => k != FeatureKeys.AiCredits),
    };

    /// <summary>调试用模拟授权文件（缺失时全部功能开放）。</summary>
    private static string MockPath => Path.Combine(AppPaths.DataDir, "entitlements.mock.json");
    /// <summary>
    /// The signed envelope is stored here rather than the plain document, so LoadCache re-verifies
    /// the signature on every read.
    /// </summary>
    private static string CachePath => Path.Combine(AppPaths.DataDir, "entitlements.json");

    /// <summary>是否走本地模拟授权（服务端未配置）。</summary>
    public static bool IsMockSource => !LicensingServer.IsConfigured;

    /// <summary>返回当前访问令牌；为 null 或返回空时按未登录处理。</summary>
    public static Func<string?>? AccessTokenProvider { get; set; }

    /// <summary>服务端判定会话不再有效（被顶号等）的信号 — Account 绑定。</summary>
    public static event Action? SessionRejected;

    /// <summary>权益变更时触发（供界面刷新）</summary>
    public static event Action? Changed;

    public static EntitlementDocument Current
    {
        get
        {
            if (LocalLicense.IsActive) return LocalDoc;     // 离线授权优先于订阅
            // Expiry is checked on each read rather than when the document is stored, so a
            // document that lapses while the app runs falls back to a fresh Free() instance
            // without waiting for a refresh.
            return _doc.IsExpired ? EntitlementDocument.Free() : _doc;
        }
    }

    /// <summary>应用离线授权码。成功后权益立即切换。</summary>
    public static bool ActivateLocal(string code)
    {
        if (!LocalLicense.TryActivate(code)) return false;
        Changed?.Invoke();
        return true;
    }

    /// <summary>权益来源在外部变化（Store 许可证）时通知界面刷新。</summary>
    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>功能是否可用。</summary>
    public static bool Has(string feature) =>
        (Current.Features.TryGetValue(feature, out var v) && v) ||
        // 登录即可用：服务端没部署时 IsMockSource 仍为 true，不能连 AI 工具一起放开
        (!IsMockSource && Account.IsLoggedIn && FeatureKeys.LoginFree.Contains(feature));

    /// <summary>数量型上限（如 ai_credits_monthly）；无上限或无授权时返回 fallback。</summary>
    public static long Limit(string key, long fallback = -1) =>
        Current.Limits.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>
    /// 功能门 — 可用返回 true，否则弹窗引导升级并返回 false。
    /// 分四种情形（产品定义见 L-11）：Mock（服务器未部署）→ 介绍；
    /// 未登录且功能免费登录即用 → 直接拉登录窗；未登录且需订阅 → 登录/购买；已登录未购买该功能 → 升级。
    /// </summary>
    public static bool Require(string feature, Window? owner = null)
    {
        // Returns before any dialog when the feature is already available; the owner falls back to
        // the main window only when a dialog is actually needed.
        if (Has(feature)) return true;
        owner ??= Application.Current?.MainWindow;
        var name = Loc.T(FeatureKeys.NameOf(feature));

        if (IsMockSource)
        {
            // 模拟授权下没有登录 / 订阅通道，只作介绍
            ThemedMessageBox.Show(owner, Loc.F("「{0}」是 OrchidNote Pro 功能。\n\n账号登录与订阅即将上线。", name), Loc.T("需要 OrchidNote Pro"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Has grants LoginFree features to any logged-in user when the source is not mock, so this
        // branch can re-check Has right after the login window closes without a refresh.
        if (!Account.IsLoggedIn && FeatureKeys.LoginFree.Contains(feature))
            // 免费功能不说「需要订阅」—— 登录后同一扇门开着
            return LoginWindow.ShowLogin(owner,
                       Loc.F("登录后使用「{0}」", name),
                       Loc.F("「{0}」免费，登录后就能用。新账号还送 30 天 OrchidNote Pro 免费试用。", name),
                       Loc.T("以后再说")) && Has(feature);

        if (!Account.IsLoggedIn)
        {
            var choice = ThemedMessageBox.Show(owner,
                Loc.F("「{0}」是 OrchidNote Pro 功能。\n\n新账号登录即可免费试用 30 天全部功能；已订阅的话登录即可使用。现在登录吗？", name),
                Loc.T("需要 OrchidNote Pro"), MessageBoxButton.YesNo, MessageBoxImage.Information);
            // A No answer returns without opening the login window; after login Has must still
            // report the feature, so logging in to an account without it returns false.
            return choice == MessageBoxResult.Yes && LoginWindow.ShowLogin(owner) && Has(feature);
        }

        var upgrade = ThemedMessageBox.Show(owner,
            Loc.F("你当前的套餐不含「{0}」。\n\n要看看升级方案吗？", name),
            Loc.T("需要 OrchidNote Pro"), MessageBoxButton.YesNo, MessageBoxImage.Information);
        return upgrade == MessageBoxResult.Yes && UpgradeWindow.ShowUpgrade(owner) && Has(feature);
    }

    /// <summary>启动时读取缓存（同步，快）</summary>
    public static void Initialize()
    {
        // For the mock source the cache is never read: the mock file, or full unlock when that
        // file is missing, decides everything.
        if (IsMockSource) { _doc = LoadMock(); return; }
        // A null token counts as not logged in, so a previous user's cache is ignored; a cache
        // that is missing, unreadable or fails verification also gives the free tier.
        _doc = AccessTokenProvider?.Invoke() == null
            ? EntitlementDocument.Free()            // 未登录：不使用缓存
            : LoadCache() ?? EntitlementDocument.Free();
    }

    /// <summary>异步从服务器刷新（内置节流）</summary>
    public static async Task RefreshAsync(bool force = false, CancellationToken token = default)
    {
        // Unless forced, the server path refreshes at most once a minute; for the mock source the
        // window is zero, so the check never blocks and each call rereads the file.
        if (!force && DateTime.UtcNow - _lastRefresh < TimeSpan.FromMinutes(IsMockSource ? 0 : 1)) return;
        _lastRefresh = DateTime.UtcNow;
        var next = IsMockSource ? LoadMock() : await FetchFromServerAsync(token);
        // Null means the fetch failed, was rejected or did not verify; the current document stays
        // in place, so offline use continues on the last applied entitlements.
        if (next == null) return;

        Apply(next);
        WarnIfClientTooOld(next);
    }

    /// <summary>服务端确认会话无效时调用 — 删除缓存并回落免费态</summary>
    public static void ResetToFree()
    {
        try { File.Delete(CachePath); } catch { }
        Apply(EntitlementDocument.Free());
    }

    /// <summary>换新权益并在内容有变化时通知 UI。</summary>
    private static void Apply(EntitlementDocument next)
    {
        // Change detection compares JSON serializations rather than references, so reapplying an
        // equal document, such as an unchanged mock reload, raises no Changed event.
        var before = JsonSerializer.Serialize(_doc, EntitlementDocument.Json);
        _doc = next;
        if (JsonSerializer.Serialize(next, EntitlementDocument.Json) != before) Changed?.Invoke();
    }

    private static EntitlementDocument LoadMock()
    {
        try
        {
            if (!File.Exists(MockPath))
                return EntitlementDocument.Unrestricted();
            return JsonSerializer.Deserialize<EntitlementDocument>(
                File.ReadAllText(MockPath), EntitlementDocument.Json) ?? EntitlementDocument.Free();
        }
        catch (Exception ex)
        {
            Logger.Log("读取模拟授权失败: " + ex.Message);
            return EntitlementDocument.Free();
        }
    }

    private static EntitlementDocument? LoadCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return null;
            return JsonSerializer.Deserialize<SignedEntitlements>(File.ReadAllText(CachePath),
                EntitlementDocument.Json)?.Verify(LicensingServer.PublicKeyPem);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<EntitlementDocument?> FetchFromServerAsync(CancellationToken token)
    {
        // 免费版（未登录）：免费档权益是客户端常量 — 不请求、不缓存、不验签
        var accessToken = AccessTokenProvider?.Invoke();
        // Returns Free() instead of null so RefreshAsync actively applies the free tier rather
        // than keeping an earlier logged-in document.
        if (string.IsNullOrEmpty(accessToken)) return EntitlementDocument.Free();
        try
        {
            using var resp = await LicensingServer.SendAsync(
                url => new HttpRequestMessage(HttpMethod.Get, url + "/v1/entitlements")
                    { Headers = { Authorization = new("Bearer", accessToken) } }, token);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                SessionRejected?.Invoke();          // 顶号 / 会话无效 — 清令牌回免费态
                // Null makes RefreshAsync change nothing itself; any downgrade comes from the
                // SessionRejected handlers.
                return null;
            }
            if (!resp.IsSuccessStatusCode) return null;

            var signed = await resp.Content.ReadFromJsonAsync<SignedEntitlements>(EntitlementDocument.Json, token);
            var doc = signed?.Verify(LicensingServer.PublicKeyPem);
            if (doc == null)
            {
                Logger.Log("授权验签失败");
                return null;
            }

            // The cache is written only after verification succeeds, and the signed form is kept
            // so the next start can check it again.
            File.WriteAllText(CachePath, JsonSerializer.Serialize(signed, EntitlementDocument.Json));
            return doc;
        }
        catch (Exception ex)
        {
            Logger.Log("获取授权失败: " + ex.Message);
            return null;
        }
    }

    private static void WarnIfClientTooOld(EntitlementDocument doc)
    {
        if (_versionWarned || string.IsNullOrEmpty(doc.MinClientVersion)) return;
        if (!Version.TryParse(doc.MinClientVersion, out var min) ||
            !Version.TryParse(LicensingServer.ClientVersion, out var cur) || cur >= min) return;
        _versionWarned = true;
        Toast.Show(Loc.F("当前版本过旧，请更新到 {0} 或以上。", min), ToastKind.Warning, null, null, 8000);
    }
}
