/*
 * Resolves the licensing base addresses and signature key once in the static constructor,
 * optionally from a development override file. Every request goes through SendAsync, which rotates
 * through the candidate addresses on connection failures and remembers the one that answered. Url
 * and IsConfigured read that remembered address, and the shared HttpClient is created on first
 * use.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 授权服务端基地址 + 验签公钥。
/// 生产地址与公钥内嵌；Data/licensing.dev.json 存在时可覆盖二者（调试用）——
/// 调通后不要长期保留调试文件。只做元数据联网（auth/entitlements/devices/account/updates/billing/webdav/diagnostics），无遥测。
/// </summary>
public static class LicensingServer
{
    // 生产服务端；调试时可用 licensing.dev.json 覆盖。
    private const string ProductionUrl = "https://www.primary-licensing.example";
    private const string FallbackUrl   = "https://www.fallback-licensing.example"; // DNS/TLS 故障时唯一回退

    public static IReadOnlyList<string> Urls { get; }
    // 当前使用的基地址。
    public static string Url => Urls[_active];

    // 生产公钥由构建内嵌；调试覆盖可替换它。
    private const string ProductionPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWsBv3wtwe/mEhu4B8HZ6GntbRpSd\n" +
        "o/D6sXyNxNcRvO7T52U74gzfqFiX1Dm0CxzheScMiIy27eQAQCikgpEl5Q==\n" +
        "-----END PUBLIC KEY-----\n";

    public static string PublicKeyPem { get; }

    /// <summary>两项齐备则走服务端，否则走模拟授权。</summary>
    public static bool IsConfigured => Url.Length > 0 && PublicKeyPem.Length > 0;

    /// <summary>调试覆盖文件（Data/licensing.dev.json）。</summary>
    private sealed class DevOverride
    {
        public string? ServerUrl { get; set; }
        public string? PublicKeyPem { get; set; }
        public string? PublicKeyPath { get; set; }
    }

    static LicensingServer()
    {
        var url = ProductionUrl;
        var key = ProductionPublicKeyPem;
        var overridden = false;
        try
        {
            var file = Path.Combine(AppPaths.DataDir, "licensing.dev.json");
            if (File.Exists(file))
            {
                var o = JsonSerializer.Deserialize<DevOverride>(File.ReadAllText(file), EntitlementDocument.Json);
                if (o != null)
                {
                    // Only a ServerUrl disables the fallback, and overriding just the key keeps
                    // both production addresses. An empty ServerUrl becomes the sole address,
                    // which makes IsConfigured false and switches entitlements to the mock source.
                    overridden = o.ServerUrl != null; // 指定了调试地址 ⇒ 不回退
                    url = o.ServerUrl ?? url;
                    // Key precedence is the inline PEM, then the file at PublicKeyPath if it
                    // exists, and otherwise the embedded key.
                    key = o.PublicKeyPem
                          ?? (o.PublicKeyPath != null && File.Exists(o.PublicKeyPath) ? File.ReadAllText(o.PublicKeyPath) : key);
                    Logger.Log("[授权] 使用调试服务端 " + url);
                }
            }
        }
        catch (Exception ex) { Logger.Log("[授权] 读取 licensing.dev.json 失败: " + ex.Message); }
        // 指定了调试地址时只用它；否则生产域 + 备用域（DNS/TLS 故障回退）。
        var production = ProductionUrl.TrimEnd('/');
        Urls = overridden
            ? [url.TrimEnd('/')]
            : [production, FallbackUrl];
        PublicKeyPem = key;
    }

    /// <summary>
    /// 联网请求（Entitlement/Devices/Account/Updates/Billing/WebDAV/诊断上传）唯一入口。
    /// 连接层故障（HttpRequestException 或超时）时换下一个候选域重试；
    /// <paramref name="build"/> 接收基地址并组装完整 URL。
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(Func<string, HttpRequestMessage> build,
                                                            CancellationToken token = default)
    {
        // A failure is retried only while another candidate remains, so the last candidate's
        // exception propagates. A cancellation requested by the caller is never retried, while a
        // TaskCanceledException raised by the client timeout is.
        for (var start = 0; start < Urls.Count; start++)
        {
            // Starts from the address that last succeeded; with two addresses and _active at 1,
            // the order is 1 then 0.
            var index = (_active + start) % Urls.Count;
            try
            {
                // The request is built anew for each attempt, because a sent HttpRequestMessage
                // cannot be sent again.
                var response = await Http.SendAsync(build(Urls[index]), token);
                // Any HTTP response, including an error status, counts as reachable and becomes
                // the starting address for later calls.
                _active = index;
                return response;
            }
            catch (HttpRequestException) when (start + 1 < Urls.Count)
            {
            }
            catch (TaskCanceledException) when (!token.IsCancellationRequested && start + 1 < Urls.Count)
            {
            }
        }
        throw new InvalidOperationException("未配置授权服务器");
    }

    private static HttpClient? _http;
    private static int _active;

    public static HttpClient Http => _http ??= CreateHttp();

    public static string ClientVersion =>
        (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0)).ToString();

    private static HttpClient CreateHttp()
    {
        // The JSON requests here are control traffic. System proxy discovery
        // adds no value for a loopback development server, so loopback gets a
        // direct connection.
        var loopback = Uri.TryCreate(Url, UriKind.Absolute, out var uri) && uri.IsLoopback;
        // Loopback is judged from Url at first use, so the proxy choice stays fixed for the
        // process even if _active later switches.
        var handler = new HttpClientHandler { UseProxy = !loopback };
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("OrchidNote/" + ClientVersion);
        return http;
    }
}
