using System;
using System.Collections.Generic;
using System.Windows;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// 阅读笔记：书（文件主键）某页上一段摘录或框选区域，连同写下的笔记；Rects 是摘录在页面上的位置（PDF 坐标）。
    /// </summary>
    public sealed class ReadingNote
    {
        public long Id { get; set; }
        public string BookHash { get; set; } = string.Empty;
        public int Page { get; set; }
        public string Quote { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public List<Rect> Rects { get; set; } = new();
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>没有摘录文字、只框了一块区域的笔记。</summary>
        public bool IsRegion => string.IsNullOrEmpty(Quote);

        /// <summary>摘录文字；框选区域的笔记给一个标签。</summary>
        public string QuoteOrLabel => IsRegion ? Loc.T("框选区域") : Quote;
    }
}
