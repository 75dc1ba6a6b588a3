using System.Collections.Generic;

namespace PdfAnnotator.Models
{
    /// <summary>一个模型文件及其下载地址。</summary>
    public sealed record ModelFile(string RelativePath, long Size, string Sha256, IReadOnlyList<string> Urls);
}
