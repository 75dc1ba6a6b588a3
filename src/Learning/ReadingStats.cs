/*
 * Holds reading-time figures for display: overall seconds, per-day seconds keyed by local date,
 * the day count and first and last days, and the most-read pages with zero-based page numbers.
 */
using System;
using System.Collections.Generic;

namespace PdfAnnotator.Learning;

/// <summary>阅读时长统计：总时长 + 按天数据。</summary>
public class ReadingStats
{
    public long TotalSeconds { get; set; }

    /// <summary>按天累计阅读秒数（本地日期）。</summary>
    public Dictionary<DateTime, long> Days { get; set; } = new();

    /// <summary>有阅读记录的天数。</summary>
    public int DayCount { get; set; }

    /// <summary>最早一天 / 最晚一天；一天都没有时为 null。</summary>
    public DateTime? FirstDay { get; set; }
    public DateTime? LastDay { get; set; }

    /// <summary>阅读时长最长的若干页：页码（0 起）+ 秒数。</summary>
    public List<(int page, long seconds)> TopPages { get; set; } = new();
}
