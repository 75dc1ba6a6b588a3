/*
 * Account keeps the signed-in state for the licensing server in one static Session that holds the
 * token, email, user id and display name. Initialize loads the Session from a DPAPI-protected
 * file, and SaveSession rewrites that file whenever a login or a name change alters it. Every
 * public operation goes through RequestAsync, which attaches the current token as a Bearer header,
 * turns failures into localized ApiResult messages and drops the session on a 401. Initialize must
 * run first, because it gives Entitlements its token source and the rejection hook that ends in
 * ClearLocal. A completed login saves the session, raises Changed and then refreshes entitlements,
 * while logout resets entitlements to free.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PdfAnnotator.Localization;
using Microsoft.Win32;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 客户端账号系统（对接自建服务器）。
/// 服务器没有与软件合法性绑定的私钥——客户端拿不了任何可重放的签名件；
/// 登录态只是一个持续校验的会话令牌，存 DPAPI 保护的本地文件。
/// 协议见同级目录 server/API.md。
/// </summary>
public static class Account
{
    /// <summary>
    /// The only shared login state: null means logged out, and every property and request below
    /// reads it at the moment it is used.
    /// </summary>
    private static Session? _session;

    /// <summary>密码至少 8 位</summary>
    public const int MinPasswordLength = 8;
    /// <summary>用户名最多允许的字符数</summary>
    public const int MaxDisplayNameLength = 32;
    /// <summary>服务条款/隐私条款版本号；条码文案必须与之逐字一致（见 server/API.md）。</summary>
    public const string TermsVersion = "2026-09-27";

    /// <summary>中文界面使用 /cn/ 下的简体中文内容，其他语言使用网站根目录下的英文内容。</summary>
    public static string WebsiteUrl => TranslationSource.Instance.IsChinese
        ? "https://www.notes-app.example/cn/"
        : "https://www.notes-app.example/";
    /// <summary>
    /// These are computed on each read, so the terms and privacy links follow the interface
    /// language whenever it changes.
    /// </summary>
    public static string TermsUrl => $"{WebsiteUrl}terms.html";
    public static string PrivacyUrl => $"{WebsiteUrl}privacy.html";

    /// <summary>
    /// The same path is used by load, save and delete, so the session file always lives in the data
    /// directory.
    /// </summary>
    private static string SessionPath => Path.Combine(AppPaths.DataDir, "account.dat");

    public static bool IsLoggedIn => _session != null;
    /// <summary>当前会话令牌（官方 AI 代理用）；未登录为 null。</summary>
    public static string? AccessToken => _session?.Token;
    public static string? Email => _session?.Email;
    public static string? DisplayName => _session is null
        ? null
        : (string.IsNullOrWhiteSpace(_session.DisplayName) ? EmailPrefix(_session.Email) : _session.DisplayName);

    /// <summary>服务器未给昵称时的兜底：邮箱 @ 之前那段</summary>
    public static string EmailPrefix(string email) => email.Split('@')[0];
    /// <summary>最近一次登录返回的试用期。</summary>
    public static TrialInfo? LastLoginTrial { get; private set; }
    /// <summary>
    /// Set only by CompleteLoginAsync from the server's IsNewUser flag; logout does not reset it or
    /// LastLoginTrial.
    /// </summary>
    public static bool LastLoginCreatedAccount { get; private set; }

    /// <summary>登录态变化时触发（登录 / 退出 / 服务器拒收令牌）。</summary>
    public static event Action? Changed;

    /// <summary>本机识别码：原始 GUID 只在本机散列后上报。</summary>
    private static readonly Lazy<string?> _machineId = new(() =>
    {
        // Lazy runs this once, on the first login request, and caches the result, including null.
        // The 64-bit registry view is opened so that a 32-bit process reads the same key.
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The GUID is trimmed and lowercased, prefixed with a fixed tag, hashed with SHA-256
            // and sent as 64 lowercase hex characters.
            string? guid = key?.GetValue("MachineGuid") as string;
            return guid is { Length: > 0 }
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("deft-machine-v1:" + guid.Trim().ToLowerInvariant()))).ToLowerInvariant()
                : null; // 读不到就不绑，不能用机器名兜底
        }
        catch (Exception ex)
        {
            // On failure the identifier stays null for the rest of the process, and login requests
            // send machineId as null.
            Logger.Log("[账号] 读取本机标识失败: " + ex.Message);
            return null;
        }
    });

    /// <summary>
    /// Call once at startup; each call adds another SessionRejected handler.
    /// </summary>
    public static void Initialize()
    {
        _session = LoadSession();
        // 注入给 Entitlements 的令牌通道与失效回调，放在最早的初始化里，早于任何登录态检查。
        Entitlements.AccessTokenProvider = () => _session?.Token;
        // When Entitlements reports that the server refused the token, local state is cleared
        // exactly as on logout, without a server call.
        Entitlements.SessionRejected += () =>
        {
            Logger.Log("[账号] 令牌已失效，退出登录");
            ClearLocal();
        };
    }

    // ---------------- 对外操作 ----------------

    /// <summary>发送邮箱验证码（中英双语模板按 TranslationSource 当前语言选择）</summary>
    public static async Task<ApiResult> SendCodeAsync(string email)
    {
        string lang = TranslationSource.Instance.CurrentLanguage;
        // Only the status matters here; the body is read as a plain object and then discarded.
        return (await RequestAsync<object>(HttpMethod.Post, "/v1/auth/email/code", new { email, lang })).Result;
    }

    /// <summary>邮箱 + 验证码登录，未注册则自动创建账号。成功后立即把订阅状态拉一次。</summary>
    public static async Task<ApiResult> LoginAsync(string email, string code)
    {
        // Both login paths send the same device fields, so the server sees the machine name, the
        // accepted terms version and the hashed machine identifier, which may be null.
        var (result, body) = await RequestAsync<LoginResponse>(HttpMethod.Post, "/v1/auth/email/login",
            new { email, code, deviceLabel = Environment.MachineName, termsAccepted = TermsVersion, machineId = _machineId.Value });
        return await CompleteLoginAsync(result, body);
    }

    /// <summary>邮箱 + 密码登录</summary>
    public static async Task<ApiResult> PasswordLoginAsync(string email, string password)
    {
        var (result, body) = await RequestAsync<LoginResponse>(HttpMethod.Post, "/v1/auth/password/login",
            new { email, password, deviceLabel = Environment.MachineName, termsAccepted = TermsVersion, machineId = _machineId.Value });
        return await CompleteLoginAsync(result, body);
    }

    /// <summary>向服务器核实当前登录态，顺便刷新本地缓存的昵称。</summary>
    public static async Task<(ApiResult Result, Profile? Profile)> GetProfileAsync()
    {
        // With authenticated: true and no session, this returns "please log in" without any
        // network call. A 401 here also logs the user out inside RequestAsync.
        var (result, body) = await RequestAsync<Profile>(HttpMethod.Get, "/v1/me", null, authenticated: true);
        if (result.Ok && body is not null) UpdateCachedDisplayName(body.DisplayName);
        return (result, body);
    }

    /// <summary>静默刷新资料（程序回前台时用）；没登录或失败都无所谓</summary>
    public static async Task RefreshProfileAsync()
    {
        // The result is ignored; when logged out nothing is sent.
        if (_session is not null) await GetProfileAsync();
    }

    public static async Task<ApiResult> SetDisplayNameAsync(string displayName)
    {
        var (result, body) = await RequestAsync<DisplayNameResponse>(HttpMethod.Post, "/v1/me/display-name",
            new { displayName }, authenticated: true);
        // The name the server echoes back is cached, not the argument, so any server-side trimming
        // or change is what the interface shows.
        if (result.Ok && body is not null) UpdateCachedDisplayName(body.DisplayName);
        return result;
    }

    private static void UpdateCachedDisplayName(string displayName)
    {
        // Saving and raising Changed are skipped when the name is unchanged, which avoids a file
        // write and listener work.
        if (_session is null || _session.DisplayName == displayName) return; // 会发 Changed 事件，没变就别让订阅方空跑
        _session.DisplayName = displayName;
        SaveSession(_session);
        Changed?.Invoke();
    }

    /// <summary>
    /// 设置或修改登录密码：已设过的账号带 currentPassword，邮件验证码由 code 带上（见 server/API.md）。
    /// </summary>
    public static async Task<(ApiResult Result, int SignedOut)> SetPasswordAsync(
        string newPassword, string? currentPassword, string? code)
    {
        var (result, body) = await RequestAsync<SetPasswordResponse>(HttpMethod.Post, "/v1/me/password",
            new { newPassword, currentPassword, code }, authenticated: true);
        // SignedOut is 0 whenever the request failed or the body was missing.
        return (result, body?.SignedOutSessions ?? 0);
    }

    private static async Task<ApiResult> CompleteLoginAsync(ApiResult result, LoginResponse? body)
    {
        // A success without a body becomes a generic server error; a failed result is passed back
        // unchanged.
        if (!result.Ok || body is null)
            return result.Ok ? new ApiResult(false, Loc.T("服务器返回异常")) : result;

        _session = new Session
        {
            Token = body.Token,
            Email = body.User.Email,
            UserId = body.User.Id,
            DisplayName = body.User.DisplayName,
        };
        // _session is assigned before RefreshAsync runs, because Entitlements reads the token
        // through the provider set in Initialize; refreshing earlier would go out unauthenticated.
        LastLoginCreatedAccount = body.IsNewUser;
        LastLoginTrial = body.Trial;
        SaveSession(_session);
        Changed?.Invoke();
        await Entitlements.RefreshAsync(true);
        return ApiResult.Success;
    }

    public static async Task LogoutAsync()
    {
        // The session is copied to a local so the token stays available across the await, even if
        // ClearLocal nulls the field meanwhile.
        var session = _session;
        if (session is not null)
        {
            // The server call is best effort: its status is not checked, errors are only logged,
            // and local state is cleared either way.
            try
            {
                using HttpResponseMessage _ = await LicensingServer.SendAsync(url =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url + "/v1/auth/logout");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
                    return req;
                });
            }
            catch (Exception ex)
            {
                Logger.Log("[账号] 注销令牌失败（忽略）: " + ex.Message);
            }
        }
        ClearLocal();
    }

    /// <summary>
    /// Clearing ends with Changed so listeners see the logged-out state after entitlements are
    /// already reset to free.
    /// </summary>
    private static void ClearLocal()
    {
        _session = null;
        // A failed delete is ignored; the in-memory session is already gone, but the file could
        // reload it on the next start.
        try { File.Delete(SessionPath); } catch { }
        Entitlements.ResetToFree();
        Changed?.Invoke();
    }

    // ---------------- HTTP ----------------

    internal static async Task<(ApiResult Result, T? Body)> RequestAsync<T>(
        HttpMethod method, string path, object? body, bool authenticated = false, bool notifyAuthChanged = true)
    {
        // This check comes before the session check, so an unconfigured server reports that first,
        // even for authenticated calls.
        if (!LicensingServer.IsConfigured) return (new ApiResult(false, Loc.T("账号服务尚未开通")), default);
        if (authenticated && _session is null) return (new ApiResult(false, Loc.T("请先登录")), default);

        try
        {
            // The token is read before the send delegate is built, so a concurrent ClearLocal
            // cannot null the session inside the delegate. A signed-in session goes with every
            // call (billing and redeem act on the current account); authenticated only makes it
            // required.
            string? accessToken = _session?.Token;
            using HttpResponseMessage response = await LicensingServer.SendAsync(url =>
            {
                var request = new HttpRequestMessage(method, url + path);
                // Requests and responses share the EntitlementDocument.Json options, so property
                // naming matches in both directions.
                if (body is not null) request.Content = JsonContent.Create(body, options: EntitlementDocument.Json);
                if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                return request;
            });

            if (response.IsSuccessStatusCode)
            {
                var data = await response.Content.ReadFromJsonAsync<T>(EntitlementDocument.Json);
                return (ApiResult.Success, data);
            }

            if (accessToken is not null && notifyAuthChanged && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 on a call that carried the session drops the local session, resets
                // entitlements and raises Changed, so callers only ever see a failure result here.
                // Calls without a session such as a failed login, and public calls that pass
                // notifyAuthChanged: false, fall through to the server's own error message instead.
                ClearLocal();
                return (new ApiResult(false, Loc.T("登录已失效，请重新登录")), default);
            }

            ErrorBody? error = null;
            // Non-JSON error bodies, such as proxy pages, leave error null instead of throwing.
            try { error = await response.Content.ReadFromJsonAsync<ErrorBody>(EntitlementDocument.Json); }
            catch { /* 解析失败就退回状态码文案 */ }
            string? message = error?.Message;
            if (message is null && response.StatusCode == HttpStatusCode.TooManyRequests)
                message = Loc.T("操作太频繁，请稍后再试");
            // The message is chosen in order: the server's message, then the rate-limit text for
            // 429, then a status text; for example, 503 with no body gives "服务器出错（503）". The
            // server's error code is passed on for callers to match.
            return (new ApiResult(false, message ?? Loc.F("服务器出错（{0}）", (int)response.StatusCode), error?.Error), default);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logger.Log($"[账号] 请求 {path} 失败: {ex.Message}");
            return (new ApiResult(false, Loc.T("无法连接服务器，请检查网络")), default);
        }
    }

    // ---------------- 本地会话文件 ----------------

    private static Session? LoadSession()
    {
        try
        {
            if (!File.Exists(SessionPath)) return null;
            byte[] cipher = File.ReadAllBytes(SessionPath);
            // CurrentUser scope means the file decrypts only for the same Windows user; a copied
            // file fails here and counts as logged out.
            byte[] plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<Session>(plain, EntitlementDocument.Json);
            // A missing or empty token counts as no session, so a partial file never produces a
            // logged-in state.
            return string.IsNullOrEmpty(session?.Token) ? null : session;
        }
        catch (Exception ex)
        {
            Logger.Log("[账号] 读取登录状态失败（按未登录处理）: " + ex.Message);
            return null;
        }
    }

    private static void SaveSession(Session session)
    {
        try
        {
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(session, EntitlementDocument.Json);
            // The whole file is rewritten each time, and a failure is only logged, so the
            // in-memory session can be newer than the disk copy.
            File.WriteAllBytes(SessionPath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) { Logger.Log("[账号] 保存登录状态失败: " + ex.Message); }
    }

    // ---------------- 数据结构 ----------------

    private sealed class Session
    {
        /// <summary>
        /// The empty defaults keep missing fields from becoming null, and LoadSession rejects an
        /// empty token.
        /// </summary>
        public string Token { get; set; } = "";
        public string Email { get; set; } = "";
        public string UserId { get; set; } = "";
        public string? DisplayName { get; set; }
    }

    private sealed record LoginResponse(string Token, long ExpiresAt, bool IsNewUser, LoginUser User, TrialInfo? Trial);
    private sealed record LoginUser(string Id, string Email, string DisplayName);
    /// <summary>
    /// TrialInfo is public because LastLoginTrial exposes it to callers.
    /// </summary>
    public sealed record TrialInfo(string Status, long? EndsAt);

    private sealed record SetPasswordResponse(int SignedOutSessions);
    private sealed record DisplayNameResponse(string DisplayName);

    /// <summary>
    /// Profile is public as the second value returned by GetProfileAsync.
    /// </summary>
    public sealed record Profile(string Email, string DisplayName, bool HasPassword, bool RecentLogin);
    private sealed record ErrorBody(string Error, string Message);
}
