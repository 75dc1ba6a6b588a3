using System.IO;
using System.Net.Http;

using PdfAnnotator.Localization;

namespace PdfAnnotator.Models;

public static partial class ModelDownloader
{
    /// <summary>下一个文件：每个地址试 <see cref="AttemptsPerUrl"/> 次，先下到 <c>.part</c>（断了从断点续），大小和 SHA256 都对上才改名成正式文件。</summary>
    private static async Task DownloadFileAsync(HttpClient http, ModelFile file, string target, IProgress<long>? progress, CancellationToken token)
    {
        var part = target + ".part";
        Exception? last = null;
        foreach (var url in file.Urls)
        {
            for (var attempt = 1; attempt <= AttemptsPerUrl; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await FetchAsync(http, url, part, file.Size, progress, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A dropped or stalled connection keeps the .part file, so the next attempt
                    // resumes where this one stopped.
                    last = ex;
                    Logger.Log($"[模型] {file.RelativePath} 第 {attempt} 次下载失败（{url}）: {ex.Message}");
                    continue;
                }
                if (await VerifyAsync(part, file, token))
                {
                    File.Move(part, target, overwrite: true);
                    return;
                }
                // The bytes are all there but wrong: this address serves another file, so it is
                // not asked again.
                TryDelete(part);
                last = new InvalidDataException(Loc.T("文件校验失败，下载的内容不对"));
                Logger.Log($"[模型] {file.RelativePath} 校验失败（{url}）");
                break;
            }
        }
        throw last ?? new IOException(Loc.T("没有可用的下载地址"));
    }
}
