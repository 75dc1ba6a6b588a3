/*
 * Holds one reading note: its page, an optional quoted passage, the user's own text and the
 * PDF-coordinate rectangles it covers. A note with rectangles but no quote counts as a region, and
 * its label uses the 1-based page, so Page 4 shows as page 5.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PdfAnnotator.Learning;

/// <summary>读书时写下的一条想法：引用的原文（或框选的区域）加上自己的话。</summary>
public class ReadingNote
{
    public long Id { get; set; }
    public string BookHash { get; set; }
    /// <summary>0 起的页码。</summary>
    public int Page { get; set; }
    /// <summary>选中的原文；框选区域的想法没有原文，为空。</summary>
    public string Quote { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>原文各行（或框选区域）在页上的位置，PDF 坐标。</summary>
    public List<Rect> Rects { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>框选区域写的想法（没有原文，只有一块位置）。</summary>
    public bool IsRegion => string.IsNullOrEmpty(Quote) && Rects.Count > 0;

    /// <summary>原文；框选区域的想法用「第 n 页选区」代替。</summary>
    public string QuoteOrLabel => IsRegion ? Localization.Loc.F("第 {0} 页选区", Page + 1) : Quote ?? "";
}
