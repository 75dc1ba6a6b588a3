/*
 * Plain data holder for one recorded document: file hash, original path, page count and
 * timestamps, with strings defaulting to empty.
 */
using System;

namespace PdfAnnotator;

/// <summary>
/// 数据库中记录的文档信息
/// </summary>
public class DocumentInfo
{
    public string FileHash { get; set; } = string.Empty;
    public string OriginalPath { get; set; } = string.Empty;
    public DateTime LastModified { get; set; }
    public int PageCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
