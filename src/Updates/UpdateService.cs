/*
 * Checks the licensing server for a newer client version, downloads and verifies its installer,
 * starts that installer, and prunes the download cache. CheckAsync fetches a signed manifest and
 * verifies it with the licensing public key. It returns the manifest only when the manifest's
 * three-part version is higher than the running one. DownloadAsync streams the installer into a
 * .partial sibling file, hashing and counting bytes as it goes, and gives the file its final name
 * only after the size and SHA-256 both match. LaunchInstaller starts the verified file, and
 * CleanupInstalled removes leftovers whose version no longer exceeds the current one.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Updates;

/// <summary>
/// 版本更新：问激活服务器要不要升级，要升就下载安装包、校验 SHA-256、启动安装器替换自己。
/// 版本说明用激活公钥验签，下载完再校验大小和 SHA-256。
/// </summary>
public static class UpdateService
{
    /// <summary>两次检查之间至少隔这么久。</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(20);

    /// <summary>当前客户端版本（<c>LicensingServer.ClientVersion</c>）去掉修订号。</summary>
    public static Version CurrentVersion
    {
        get => Version.TryParse(LicensingServer.ClientVersion, out var v) ? Trim(v) : new Version(0, 0, 0);
    }

    /// <summary>是否是安装版（程序目录里有卸载程序）。</summary>
    public static bool IsInstalledCopy
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            // An uninstaller next to the executable is the only thing this checks to tell an
            // installed copy from a portable one.
            return dir is not null && File.Exists(Path.Combine(dir, "unins000.exe"));
        }
    }

    /// <summary>安装包的下载缓存目录（放 LocalAppData，不进 roaming 同步）。</summary>
    public static string DownloadDir => Path.Combine(AppPaths.LocalDir, "updates");

    /// <summary>向激活服务器问最新版。</summary>
    public static async Task<CheckResult> CheckAsync(CancellationToken token = default)
    {
        // With no server configured there is nothing to ask, so the check fails without updating
        // the last-check timestamp.
        if (!LicensingServer.IsConfigured)
            return new CheckResult(Ok: false, Update: null, Error: Loc.T("未配置更新服务"));
        try
        {
            using var resp = await LicensingServer.SendAsync(
                url => new HttpRequestMessage(HttpMethod.Get, url + "/v1/update/latest"),
                token);
            // 无论有没有更新、结果能不能验签，“问过了”就算一次检查，别下次启动卡一下又问（就算返回 5xx）。
            SettingsManager.Instance.LastUpdateCheck = DateTimeOffset.UtcNow;
            SettingsManager.Save();

            // A 204 response means the server has nothing to offer, which counts as a successful
            // check with no update.
            if (resp.StatusCode == HttpStatusCode.NoContent)
                return new CheckResult(Ok: true, Update: null, Error: null);
            if (!resp.IsSuccessStatusCode)
                return new CheckResult(Ok: false, Update: null, Error: $"HTTP {(int)resp.StatusCode}");

            // Deserialization can yield null, and the ?. below treats that the same as a failed
            // signature.
            var signed = await resp.Content.ReadFromJsonAsync<SignedUpdateManifest>(UpdateManifest.Json, token);
            // 验签失败（伪造 / 不是我们服务器）就忽略：不引诱去下别人放的安装包。
            var update = signed?.Verify(LicensingServer.PublicKeyPem);
            if (update is null)
            {
                Logger.Log("[更新] 版本说明验签失败，忽略");
                return new CheckResult(Ok: false, Update: null, Error: Loc.T("验签失败"));
            }

            var newer = Trim(update.ParsedVersion) > CurrentVersion;
            Logger.Log($"[更新] 最新 {update.Version}，当前 {CurrentVersion}{(newer ? "，可更新" : "")}");
            return new CheckResult(Ok: true, Update: newer ? update : null, Error: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            // The filter lets a cancellation the caller asked for propagate. A cancellation
            // without the caller's token set, such as a timeout, ends up here as an ordinary
            // failed check.
            Logger.Log($"[更新] 检查失败: {ex.Message}");
            return new CheckResult(Ok: false, Update: null, Error: ex.Message);
        }
    }

    /// <summary>
    /// 下载安装包并校验 SHA-256。已有同版本缓存且校验过的直接复用。按下载量上报进度（0~1）。
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress,
        CancellationToken token)
    {
        Directory.CreateDirectory(DownloadDir);
        // The cache file name embeds the manifest version, which CleanupInstalled later parses
        // back out.
        var target = Path.Combine(DownloadDir, $"OrchidNote-Setup-{manifest.Version}.exe");

        // 同版本的缓存已经下过且校验上 → 直接复用（上次下完没装就走了），省一次下载。
        if (File.Exists(target) && await HashFileAsync(target, token) == manifest.Sha256.ToLowerInvariant())
        {
            // A cached file that already matches the expected hash is reused whole, so progress
            // jumps straight to 1.
            progress?.Report(1);
            return target;
        }

        // Deletes every file in the cache, including older installers and stale partial files,
        // before a fresh download so they do not accumulate.
        CleanDownloads();
        var partial = target + ".partial";
        using var http = CreateDownloadHttp();
        // ResponseHeadersRead lets the body be read as a stream in chunks instead of being
        // buffered in memory first.
        using var resp = await http.GetAsync(ResolveUrl(manifest.Url), HttpCompletionOption.ResponseHeadersRead, token);
        resp.EnsureSuccessStatusCode();

        // Hashing each chunk as it is written avoids a second pass over the file.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var input = await resp.Content.ReadAsStreamAsync(token))
        await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024,
            useAsync: true))
        {
            var buffer = new byte[64 * 1024];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                sha.AppendData(buffer, 0, read);
                done += read;
                // Stopping as soon as the count passes the expected size ends an oversized
                // response early. The .partial file is left for CleanDownloads or CleanupInstalled
                // to remove.
                if (done > manifest.Size)
                    throw new InvalidDataException(Loc.T("安装包比预期的大，已停止下载"));
                // Reports a fraction of the manifest size; 15 MiB received of 60 MiB reports 0.25.
                progress?.Report((double)done / manifest.Size);
            }
            // A short body, such as a dropped connection, ends the loop normally, so the exact
            // size has to be checked afterwards.
            if (done != manifest.Size)
                throw new InvalidDataException(Loc.T("安装包大小不对，可能没下载完整"));
        }

        // Both digests are lowercased, so a manifest written in uppercase hex still matches.
        if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != manifest.Sha256.ToLowerInvariant())
        {
            TryDelete(partial);
            throw new InvalidDataException(Loc.T("安装包校验失败（SHA-256 不一致），已删除"));
        }

        // Renaming only after verification keeps unverified bytes out of the final name that the
        // reuse check looks for.
        File.Move(partial, target, overwrite: true);
        Logger.Log($"[更新] 已下载 {target}");
        return target;
    }

    /// <summary>
    /// 启动安装包。安装器静默更新，<c>/relaunch=1</c> 让它装完重新拉起本程序。
    /// </summary>
    public static bool LaunchInstaller(string path)
    {
        try
        {
            // The switches request a silent install that closes running copies and relaunches the
            // app afterwards.
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /relaunch=1",
            });
            Logger.Log($"[更新] 已启动安装包 {path}");
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or FileNotFoundException)
        {
            // Only launch failures are caught; the caller gets false and the downloaded file stays
            // where it is.
            Logger.LogError("[更新] 启动安装包失败", ex);
            return false;
        }
    }

    /// <summary>清掉 updates 目录里已经没用的安装包（不比当前版本新 / 下坏的残留）。</summary>
    public static void CleanupInstalled()
    {
        try
        {
            if (!Directory.Exists(DownloadDir)) return;
            foreach (var file in Directory.GetFiles(DownloadDir))
            {
                var name = Path.GetFileName(file);
                // Partial downloads are removed regardless of the version in their name.
                if (name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(file);
                    continue;
                }
                // 文件名形如 OrchidNote-Setup-{Version}.exe。解析不出来的也当残留清掉。
                var ver = Path.GetFileNameWithoutExtension(name).Replace("OrchidNote-Setup-", "");
                // Installers for the running version or an older one are deleted: after updating
                // to 2.0.0, a cached 2.0.0 installer is removed while a 2.1.0 installer stays.
                if (!Version.TryParse(ver, out var v) || Trim(v) <= CurrentVersion)
                    TryDelete(file);
            }
        }
        catch (Exception ex)
        {
            // Cleanup failures are only logged, so they cannot break the caller.
            Logger.Log($"[更新] 清理下载目录失败: {ex.Message}");
        }
    }

    private static void CleanDownloads()
    {
        // Expects DownloadDir to exist; DownloadAsync creates it before calling this.
        foreach (var file in Directory.GetFiles(DownloadDir))
            TryDelete(file);
    }

    /// <summary>不是 http/https 绝对地址的，当相对路径连到激活服务器上。</summary>
    private static Uri ResolveUrl(string url)
    {
        // Relative or non-web URLs are joined to the server base. The added trailing slash and the
        // stripped leading slash keep any base path, so a base ending in /api and a url of
        // files/x.exe resolve to /api/files/x.exe under that base.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var abs) || abs.Scheme is not ("https" or "http"))
            return new Uri(new Uri(LicensingServer.Url.TrimEnd('/') + "/"), url.TrimStart('/'));
        return abs;
    }

    /// <summary>下载安装包用的 HttpClient：走系统代理（激活服务器在本机时不走）。</summary>
    private static HttpClient CreateDownloadHttp()
    {
        // A server URL that does not parse counts as not loopback, so the proxy stays on.
        var isLoopback = Uri.TryCreate(LicensingServer.Url, UriKind.Absolute, out var server) && server.IsLoopback;
        var http = new HttpClient(new HttpClientHandler { UseProxy = !isLoopback })
        {
            Timeout = TimeSpan.FromMinutes(30), // 安装包可能有几十 MB，给够时间
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"OrchidNote/{LicensingServer.ClientVersion}");
        return http;
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token);
        // Lowercase hex matches the form that DownloadAsync compares against.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        // Callers use this on leftovers, where a locked or missing file must not abort the
        // surrounding work.
        try { File.Delete(path); }
        catch { /* best effort */ }
    }

    /// <summary>只保留前三段，去掉修订号。</summary>
    private static Version Trim(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>
    /// 一次检查的结果。<paramref name="Ok"/> 为 false 时 <paramref name="Update"/> 为 null（没配置 / 网络错 /
    /// 验签失败）；Ok 时 <paramref name="Update"/> 非 null 表示有更新。
    /// </summary>
    public sealed record CheckResult(bool Ok, UpdateManifest? Update, string? Error);
}
