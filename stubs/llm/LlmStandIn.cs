// Stand-in for an OpenAI-compatible LLM provider, for tests only (the real providers are outside
// servers). It serves POST /chat/completions (streamed as SSE, or whole) and GET /models on
// 127.0.0.1. Its answer is computed from the request: it counts the words of the last user
// message and echoes them back, e.g. "3 words: alpha beta gamma". A request whose Bearer key is
// not the expected one gets 401 with an OpenAI-style error body.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Stubs.Llm
{
    public sealed class LlmStandIn : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _loop;

        /// <summary>The key the stand-in accepts; empty accepts requests without a key.</summary>
        public string ApiKey { get; }
        /// <summary>Base URL as the program takes it (".../v1"), e.g. http://127.0.0.1:PORT/v1.</summary>
        public string BaseUrl { get; }
        /// <summary>Models listed by GET /models.</summary>
        public string[] Models { get; set; } = { "stand-in-chat", "stand-in-vision" };
        /// <summary>Last request bodies, for tests that look at what the program sent.</summary>
        public List<string> Requests { get; } = new();

        public LlmStandIn(string apiKey = "sk-test")
        {
            ApiKey = apiKey;
            int port = FreePort();
            BaseUrl = $"http://127.0.0.1:{port}/v1";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _loop = Task.Run(LoopAsync);
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => HandleAsync(ctx));
            }
        }

        private async Task HandleAsync(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                string path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                string key = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : "";
                if (ApiKey.Length > 0 && key != ApiKey)
                {
                    await WriteJson(res, 401, new { error = new { message = "Incorrect API key provided", type = "invalid_request_error", code = "invalid_api_key" } });
                    return;
                }
                if (ctx.Request.HttpMethod == "GET" && path.EndsWith("/models"))
                {
                    await WriteJson(res, 200, new { @object = "list", data = Models.Select(m => new { id = m, @object = "model" }).ToArray() });
                    return;
                }
                if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/chat/completions"))
                {
                    string body;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await r.ReadToEndAsync();
                    lock (Requests) Requests.Add(body);
                    await ChatAsync(res, body);
                    return;
                }
                await WriteJson(res, 404, new { error = new { message = "no route " + path } });
            }
            catch (Exception ex)
            {
                try { await WriteJson(res, 500, new { error = new { message = ex.Message } }); } catch { }
            }
        }

        private async Task ChatAsync(HttpListenerResponse res, string body)
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
            {
                await WriteJson(res, 400, new { error = new { message = "messages is required" } });
                return;
            }
            string model = root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
            string lastUser = "";
            int images = 0;
            foreach (var msg in messages.EnumerateArray())
            {
                if (msg.GetProperty("role").GetString() != "user") continue;
                var content = msg.GetProperty("content");
                if (content.ValueKind == JsonValueKind.String) { lastUser = content.GetString() ?? ""; images = 0; continue; }
                var sb = new StringBuilder();
                images = 0;
                foreach (var part in content.EnumerateArray())
                {
                    string type = part.GetProperty("type").GetString() ?? "";
                    if (type == "text") sb.Append(part.GetProperty("text").GetString()).Append(' ');
                    else if (type == "image_url") images++;
                }
                lastUser = sb.ToString();
            }
            var words = lastUser.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            string answer = $"{words.Length} words: {string.Join(' ', words)}";
            if (images > 0) answer += $" (+{images} image{(images > 1 ? "s" : "")})";
            int promptTokens = messages.EnumerateArray().Sum(x => x.GetRawText().Length / 4);
            int completionTokens = Math.Max(1, answer.Length / 4);

            bool stream = root.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True;
            if (!stream)
            {
                await WriteJson(res, 200, new
                {
                    id = "chatcmpl-standin",
                    @object = "chat.completion",
                    model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                    usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens },
                });
                return;
            }
            bool withUsage = root.TryGetProperty("stream_options", out var so)
                && so.TryGetProperty("include_usage", out var iu) && iu.ValueKind == JsonValueKind.True;
            res.StatusCode = 200;
            res.ContentType = "text/event-stream";
            res.SendChunked = true;
            var output = res.OutputStream;
            async Task Send(string data)
            {
                var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
                await output.WriteAsync(bytes);
                await output.FlushAsync();
            }
            // One chunk per word (with its following space), so the client has to join them.
            var pieces = new List<string> { $"{words.Length} words:" };
            pieces.AddRange(words.Select(w => " " + w));
            if (images > 0) pieces.Add($" (+{images} image{(images > 1 ? "s" : "")})");
            foreach (var piece in pieces)
                await Send(JsonSerializer.Serialize(new { id = "chatcmpl-standin", @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta = new { content = piece } } } }));
            if (withUsage)
                await Send(JsonSerializer.Serialize(new { id = "chatcmpl-standin", choices = Array.Empty<object>(), usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens } }));
            await Send("[DONE]");
            res.Close();
        }

        private static async Task WriteJson(HttpListenerResponse res, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            res.StatusCode = status;
            res.ContentType = "application/json";
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes);
            res.Close();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
