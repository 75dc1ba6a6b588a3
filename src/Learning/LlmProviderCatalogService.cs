/*
 * Supplies the active LLM provider catalog from three sources: an embedded built-in resource, a
 * signed cache file in the data directory, and a signed download from the licensing server.
 * Current lazily chooses the higher-revision one of the built-in copy and the verified cache.
 * RefreshAsync may later replace it with a newer verified download and rewrite the cache file.
 * Both static fields are assigned without locking, and the refresh compares against Current, so it
 * triggers the initial load if nothing has read the catalog yet.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PdfAnnotator.Licensing;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// 本地模型可连的服务商（供应商、默认地址、类型）的单一数据源。
    ///
    /// 优先级：联网清单（带版本与签名） > 上次取到的本地缓存 > 程序自带的内置清单。
    ///
    /// 清单随联网更新会变，取回来后用发行方的公钥验签，没被动过才采用。
    /// 离线时就退回上次那份，从未联过网就退回程序自带的，绝不会没得用。
    /// </summary>
    public static class LlmProviderCatalogService
    {
        /// <summary>
        /// Null until the first read of Current; after that it is replaced only by a successful
        /// refresh.
        /// </summary>
        private static LlmProviderCatalog _current;
        /// <summary>
        /// Keeps the single refresh task for the process lifetime, so even a failed or unchanged
        /// result is reused rather than retried before restart.
        /// </summary>
        private static Task<bool> _refresh;

        private static string CachePath => Path.Combine(AppPaths.DataDir, "llm-providers.json");

        /// <summary>
        /// 现在生效的那一份清单。
        /// 首次访问时先拿内置与缓存那份应着，保证这一刻一定有得用。
        /// </summary>
        public static LlmProviderCatalog Current => _current ?? (_current = LoadInitial());

        /// <summary>从能立刻拿到的两份里挑一份用。网络还没来得及答，先用着手上这份。</summary>
        private static LlmProviderCatalog LoadInitial()
        {
            var builtIn = LoadBuiltIn();
            var cached = LoadCache();
            // The cache wins only when strictly newer: built-in 5 with cached 5 gives built-in,
            // cached 6 gives cached, and a cache older than a newer built-in copy is ignored.
            return cached != null && cached.Revision > builtIn.Revision ? cached : builtIn;
        }

        /// <summary>程序自带的那份。打进程序集时的内置资源，是最底的保底。</summary>
        private static LlmProviderCatalog LoadBuiltIn()
        {
            using Stream stream = typeof(LlmProviderCatalogService).Assembly
                .GetManifestResourceStream("OrchidNote.llm-providers.json")
                ?? throw new System.InvalidOperationException("缺少内置的 llm-providers.json");
            using var reader = new StreamReader(stream);
            // A missing or unparseable resource throws instead of returning null, since this is
            // the last fallback and Current must not be null.
            return LlmProviderCatalog.Parse(reader.ReadToEnd())
                   ?? throw new System.InvalidOperationException("内置的 llm-providers.json 格式不对");
        }

        /// <summary>上次从服务器取到、验签通过的那份。内容有没有被动过只看这里，不看文件权限。</summary>
        private static LlmProviderCatalog LoadCache()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;
                // The whole signed envelope is stored on disk, so it is verified again on every
                // load.
                var signed = System.Text.Json.JsonSerializer.Deserialize<SignedLlmProviderCatalog>(
                    File.ReadAllText(CachePath), LlmProviderCatalog.Json);
                // A null result, from an empty file or a failed verification, makes LoadInitial
                // fall back to the built-in copy.
                return signed?.Verify(LicensingServer.PublicKeyPem);
            }
            catch (System.Exception ex)
            {
                // Any read, parse or verification error is logged and treated the same as having
                // no cache.
                Logger.Log("[服务商清单] 读缓存失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 去服务器拿新清单。每次启动只做一次，之后再叫直接拿这次的结果。
        /// 重叠调用不会发出第二个请求。
        /// </summary>
        public static Task<bool> RefreshAsync() => _refresh ?? (_refresh = RefreshCoreAsync());

        /// <summary>
        /// 只在拿到比手上更新、且验签通过的版本时返回 true。
        /// </summary>
        private static async Task<bool> RefreshCoreAsync()
        {
            // With no server configured, false is returned and, through _refresh, kept for the
            // rest of the run.
            if (!LicensingServer.IsConfigured) return false;
            try
            {
                // The same token is passed to the request and to the body read, so 15 seconds
                // bounds both together.
                using var cts = new CancellationTokenSource(System.TimeSpan.FromSeconds(15));
                using var resp = await LicensingServer.SendAsync(
                    url => new HttpRequestMessage(HttpMethod.Get, url + "/v1/llm/providers"), cts.Token);
                // 204 No Content is treated like a failure status: nothing new to apply.
                if (resp.StatusCode == System.Net.HttpStatusCode.NoContent || !resp.IsSuccessStatusCode)
                    return false;

                var signed = await resp.Content.ReadFromJsonAsync<SignedLlmProviderCatalog>(
                    LlmProviderCatalog.Json, cts.Token);
                var verified = signed?.Verify(LicensingServer.PublicKeyPem);
                if (verified == null)
                {
                    // 验签不过说明中间被动过手脚，直接不用。
                    Logger.Log("[服务商清单] 验签失败，忽略");
                    return false;
                }
                // Reading Current here loads the initial built-in/cache choice first if needed, so
                // the comparison is against the catalog actually in use.
                if (verified.Revision <= Current.Revision) return false;   // 没有比手上这份新，服务器说的都是旧话。

                // The signed form is written, not the verified catalog, so LoadCache can check it
                // again; if the write throws, _current stays unchanged and false is returned.
                File.WriteAllText(CachePath, System.Text.Json.JsonSerializer.Serialize(signed, LlmProviderCatalog.Json));
                _current = verified;
                Logger.Log($"[服务商清单] 已更新到第 {verified.Revision} 版");
                return true;
            }
            catch (System.Exception ex)
            {
                // 没联上网就罢了，下次启动再试。手上这份照常用，絕不弹错白吓人。
                Logger.Log("[服务商清单] 联网更新失败: " + ex.Message);
                return false;
            }
        }
    }
}
