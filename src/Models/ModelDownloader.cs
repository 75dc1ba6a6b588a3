/*
 * Fetches a component's files over HTTP into its writable download folder, one file after another,
 * and reports byte progress summed across the whole component. FetchAsync resumes a partial file
 * with a Range request and falls back to a full download when the server ignores the range. A
 * 30-second inactivity timer replaces the client's overall timeout. After a full download or a
 * delete, the catalog's Changed event is raised so that open windows refresh.
 */
using System.IO;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Models;

public static partial class ModelDownloader
{
    /// <summary>连不通的 URL 试几次再放弃。</summary>
    private const int AttemptsPerUrl = 3;

    /// <summary>这么久收不到一个字节就当连接夯住了。<see cref="HttpClient.Timeout"/> 管的是整次请求，大文件会被它误杀，所以那里设成无限，改由这里按停顿计时。</summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    /// <summary>把组件所有文件下到 <see cref="ModelComponent.DownloadDirectory"/>。已经下好且大小对的文件跳过，下到一半断了也从断点继续。</summary>
    public static async Task DownloadAsync(ModelComponent component, IProgress<ModelDownloadProgress>? progress, CancellationToken token)
    {
        // The target is always the data-directory copy, even for components that also ship with
        // the install.
        var dir = component.DownloadDirectory;
        Directory.CreateDirectory(dir);
        var total = component.TotalSize;
        var finished = 0L;

        using var http = CreateHttp();
        foreach (var file in component.Files)
        {
            // Paths such as "onnx/encoder_model_quantized.onnx" get backslashes, and the next line
            // creates the "onnx" parent folder.
            var target = Path.Combine(dir, file.RelativePath.Replace('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A file already at its declared size counts as done with no request; its hash is not
            // checked on this path.
            if (File.Exists(target) && new FileInfo(target).Length == file.Size)
            {
                finished += file.Size;
                progress?.Report(new(finished, total));
                continue;
            }

            var before = finished;
            // before is captured per file, so this file's bytes are added to the earlier files: 10
            // MB skipped plus 3 MB received reports 13 MB of Total.
            var reporter = progress is null ? null : new Progress<long>(done => progress.Report(new(before + done, total)));
            await DownloadFileAsync(http, file, target, reporter, token);
            finished += file.Size;
            progress?.Report(new(finished, total));
        }
        Logger.Log($"[模型] {component.Id} 下载完成 → {dir}");
        // Raised only after every file has finished. An exception in the loop leaves the event
        // unraised.
        ModelCatalog.RaiseChanged(component);
    }

    /// <summary>删掉这个组件在 <see cref="ModelComponent.DownloadDirectory"/> 里的那份（另一份随离线版一起，不归这里管）。</summary>
    public static void Delete(ModelComponent component)
    {
        var dir = component.DownloadDirectory;
        // Only the download copy is removed. A bundled copy stays, so IsInstalled can still be
        // true afterwards.
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
        Logger.Log($"[模型] 已删除 {component.Id}（{dir}）");
        ModelCatalog.RaiseChanged(component);
    }

    private static async Task FetchAsync(HttpClient http, string url, string part, long expected, IProgress<long>? progress, CancellationToken token)
    {
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // A part file longer than the expected size is discarded and the file is fetched from
        // zero.
        if (have > expected)
        {
            TryDelete(part);
            have = 0;
        }

        // 字节已经齐了就不用再请求。
        if (have == expected)
            return;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);

        // The linked source fires when the user cancels or when 30 s pass without being re-armed.
        // It governs the headers wait and every read.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
        stall.CancelAfter(StallTimeout);
        using var resp = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);

        resp.EnsureSuccessStatusCode();
        // A server that ignores Range answers 200 with the whole file. append is then false, and
        // FileMode.Create truncates the part so that counting restarts at 0.
        var append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
        if (!append)
            have = 0;
        progress?.Report(have);

        await using var input = await resp.Content.ReadAsStreamAsync(stall.Token);
        await using var output = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        var buffer = new byte[64 * 1024];
        while (true)
        {
            // 每读一块都重新计时：只有真的停住才算超时。
            stall.CancelAfter(StallTimeout);
            var read = await input.ReadAsync(buffer.AsMemory(), stall.Token);
            if (read == 0)
                break;
            // The write uses only the user token; the stall timer applies only to network reads.
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            have += read;
            if (have > expected)
            {
                // The stream was opened with FileShare.None, so it is closed first or the delete
                // would fail.
                output.Close();
                TryDelete(part);
                throw new InvalidDataException(Loc.T("文件比预期的大，已停止下载"));
            }
            progress?.Report(have);
        }
        // A stream that ends early leaves its bytes on disk, and the next call resumes from that
        // length.
        if (have != expected)
            throw new IOException(Loc.T("连接中断，文件没有下载完整"));
    }

    /// <summary>大小和 SHA256 都对上才算下载完整。</summary>
    private static async Task<bool> VerifyAsync(string path, ModelFile file, CancellationToken token)
    {
        // Length is checked first, so a wrong-sized file is rejected without hashing it.
        if (new FileInfo(path).Length != file.Size)
            return false;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        // The hex digest comes back upper-case. Both sides are lowered, so the expected hash may
        // be written in either case.
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant();
        return digest == file.Sha256.ToLowerInvariant();
    }

    // 系统代理用 UseProxy（默认）才吃得到。
    private static HttpClient CreateHttp()
    {
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        http.Timeout = Timeout.InfiniteTimeSpan;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SyreVo/" + LicensingServer.ClientVersion);
        return http;
    }

    private static void TryDelete(string path)
    {
        // Delete errors are ignored and the caller carries on.
        try { File.Delete(path); }
        catch { }
    }
}
