// Stand-in for the account / licensing server (src/Licensing/LicensingServer.cs), for tests only.
// It listens on 127.0.0.1 (free port); tests point the program at it through the program's own
// Data/licensing.dev.json. It answers the endpoints the program calls, from the request:
// it signs in nobody and grants no plan (logins, sessions, entitlements and redeem are refused),
// billing is unpaid (no plans, no packs, no checkout), no update or provider catalog is newer,
// and usage pings are checked and counted.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Stubs.Licensing;

public sealed class LicensingStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<JsonElement> _pings = new();

    public string Url { get; }

    /// <summary>Bodies of the usage pings received, in order.</summary>
    public IReadOnlyList<JsonElement> Pings => _pings.ToArray();

    public LicensingStandIn()
    {
        // A free port: bind a socket to port 0, read the port, release it for the listener.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Answer(ctx); }
            catch { Send(ctx.Response, 500, new { error = "internal", message = "stand-in failure" }); }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        string path = req.Url!.AbsolutePath.TrimEnd('/');
        string method = req.HttpMethod;
        JsonElement? body = ReadBody(req);
        bool hasToken = (req.Headers["Authorization"] ?? "").StartsWith("Bearer ", StringComparison.Ordinal)
                        && req.Headers["Authorization"]!.Length > "Bearer ".Length;

        switch (method, path)
        {
            case ("POST", "/v1/auth/email/code"):
                // A code can be asked for, but this server delivers none, so no code ever matches.
                if (!ValidEmail(Field(body, "email")))
                    Send(res, 400, new { error = "invalid_email", message = "邮箱格式不正确" });
                else
                    Send(res, 200, new { });
                return;
            case ("POST", "/v1/auth/email/login"):
                if (!ValidEmail(Field(body, "email")))
                    Send(res, 400, new { error = "invalid_email", message = "邮箱格式不正确" });
                else
                    Send(res, 401, new { error = "invalid_code", message = "验证码错误或已过期" });
                return;
            case ("POST", "/v1/auth/password/login"):
                if (!ValidEmail(Field(body, "email")))
                    Send(res, 400, new { error = "invalid_email", message = "邮箱格式不正确" });
                else
                    Send(res, 401, new { error = "invalid_credentials", message = "邮箱或密码错误" });
                return;
            case ("GET", "/v1/billing/plans"):
                // Unpaid: nothing can be bought here.
                Send(res, 200, new { provider = (string?)null, options = Array.Empty<object>() });
                return;
            case ("GET", "/v1/billing/ai-packs"):
                Send(res, 200, new { provider = (string?)null, packs = Array.Empty<object>() });
                return;
            case ("GET", "/v1/update/latest"):
            case ("GET", "/v1/llm/providers"):
                // Nothing newer than what the client runs.
                Send(res, 204, null);
                return;
            case ("POST", "/v1/stats/ping"):
                if (body is not { ValueKind: JsonValueKind.Object } ping
                    || string.IsNullOrEmpty(Field(body, "id")) || string.IsNullOrEmpty(Field(body, "ver"))
                    || !ping.TryGetProperty("login", out var login)
                    || login.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    Send(res, 400, new { error = "bad_request", message = "ping needs id, ver and login" });
                    return;
                }
                _pings.Enqueue(ping.Clone());
                Send(res, 204, null);
                return;
        }

        if (path.StartsWith("/v1/ai/", StringComparison.Ordinal))
        {
            // The official AI proxy speaks its own error shape; nobody here holds a session.
            Send(res, 401, new { error = new { code = "unauthorized", message = hasToken ? "会话无效" : "请先登录" } });
            return;
        }

        if (Authenticated.Contains((method, path)))
        {
            // Every account endpoint needs a session, and this server issued none.
            Send(res, 401, hasToken
                ? new { error = "invalid_token", message = "登录已失效，请重新登录" }
                : new { error = "unauthorized", message = "请先登录" });
            return;
        }

        Send(res, 404, new { error = "not_found", message = method + " " + path });
    }

    private static readonly HashSet<(string, string)> Authenticated =
    [
        ("POST", "/v1/auth/logout"),
        ("GET", "/v1/me"),
        ("POST", "/v1/me/display-name"),
        ("POST", "/v1/me/password"),
        ("GET", "/v1/entitlements"),
        ("POST", "/v1/billing/checkout"),
        ("POST", "/v1/billing/portal"),
        ("POST", "/v1/billing/paddle/ai-pack-checkout"),
        ("POST", "/v1/redeem"),
        ("GET", "/v1/store/ticket"),
        ("POST", "/v1/store/sync"),
    ];

    private static bool ValidEmail(string? email) =>
        email is not null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    private static string? Field(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static JsonElement? ReadBody(HttpListenerRequest req)
    {
        if (!req.HasEntityBody) return null;
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        string text = reader.ReadToEnd();
        try { return JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return null; }
    }

    private static void Send(HttpListenerResponse res, int status, object? payload)
    {
        res.StatusCode = status;
        if (payload is not null)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes);
        }
        res.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
