namespace PdfAnnotator.Models;

/// <summary>一次下载的进展。<see cref="Total"/> 是全部文件的字节数（不是当前文件的），进度条按它走：整个组件一条进度。</summary>
public readonly record struct ModelDownloadProgress(long Done, long Total);
