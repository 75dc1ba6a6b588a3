/*
 * Displays ReadingStats as two text lines, a 14-day bar chart and buttons for the longest-read
 * pages. SetStats rebuilds all three from scratch and accepts null; the constructor calls it with
 * null to show the empty state. Reading totals, today's time and page times below 60 seconds are
 * treated as not yet recorded. Clicking a page button raises PageActivated with the zero-based
 * page number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using PdfAnnotator.Localization;
using PdfAnnotator.Learning;

namespace PdfAnnotator.Notes
{
    /// <summary>
    /// 读书报告里那张统计卡：总时长 + 近 14 天的柱状图 + 停留最久的几页。
    /// 只管显示 ReadingStats。
    /// </summary>
    public partial class ReadingStatsCard : UserControl
    {
        public event Action<int>? PageActivated;            // 点停留最久的那几页跳过去

        public ReadingStatsCard()
        {
            InitializeComponent();
            SetStats(null);
        }

        public void SetStats(ReadingStats? stats)
        {
            // ---------- 文字 ----------
            if (stats is null || stats.TotalSeconds < 60)
            {
                // A null stats object gets its own message and an empty second line; stats with
                // less than a minute get a "just started" hint instead.
                TotalText.Text = stats is null ? Loc.T("还没有打开书") : Loc.T("刚开始读");
                SpanText.Text = stats is null ? "" : Loc.T("读满一分钟后开始记录");
            }
            else
            {
                TotalText.Text = Loc.F("累计 {0}", FormatDuration(stats.TotalSeconds));
                var span = Loc.F("读过 {0} 天", stats.DayCount);
                if (stats.FirstDay is { } first) span += Loc.F(" · 始于 {0}", NoteEditor.FormatDate(first));
                // Today's time is appended only once it reaches a full minute.
                if (stats.Days.TryGetValue(DateTime.Today, out var today) && today >= 60)
                    span += Loc.F(" · 今天 {0}", FormatDuration(today));
                SpanText.Text = span;
            }

            // ---------- 柱状图：今天在最右，固定给满 14 根，没读的那天留一截底 ----------
            var days = stats?.Days ?? new Dictionary<DateTime, long>();
            // The tallest of the last 14 days scales the chart, floored at 60 seconds. Example:
            // with a peak of 1800 s, a 900 s day is 44 × 900 / 1800 = 22 pixels tall, and a 10 s
            // day rounds up to the 4-pixel minimum.
            long max = Math.Max(60, Enumerable.Range(0, 14)
                .Select(i => days.GetValueOrDefault(DateTime.Today.AddDays(-i))).DefaultIfEmpty(0).Max());
            var accent = TryFindResource("SecondaryTextColor") as Brush ?? Brushes.Gray;
            var empty = TryFindResource("BorderColor") as Brush ?? Brushes.LightGray;
            Bars.ItemsSource = Enumerable.Range(0, 14).Select(i =>
            {
                // Item 0 is 13 days ago and item 13 is today, so today is the rightmost bar.
                var day = DateTime.Today.AddDays(i - 13);
                var seconds = days.GetValueOrDefault(day);
                // 没读的那天也留一小截灰底。
                double height = seconds <= 0 ? 3 : Math.Max(4, 44.0 * seconds / max);
                var tip = day.ToString(Loc.T("M月d日"), Loc.Culture) + "  " +
                          (seconds <= 0 ? Loc.T("没读") : FormatDuration(seconds));
                // Anonymous objects whose Height, Brush and ToolTip properties feed the bar item
                // template.
                return new { Height = height, Brush = seconds <= 0 ? empty : accent, ToolTip = tip };
            }).ToList();

            // ---------- 停留最久的几页 ----------
            TopPagesPanel.Children.Clear();
            // Pages under a minute are dropped, and the whole section collapses when none remain.
            var top = stats?.TopPages.Where(p => p.seconds >= 60).ToList() ?? new();
            TopPagesSection.Visibility = top.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            foreach (var (page, seconds) in top)
            {
                var chip = new Button
                {
                    Style = (System.Windows.Style)FindResource("LearnSecondaryButton"),
                    Padding = new System.Windows.Thickness(8, 2, 8, 2),
                    Margin = new System.Windows.Thickness(0, 0, 6, 4),
                    FontSize = (double)FindResource("FontSizeCaption"),
                    Content = Loc.F("第 {0} 页 · {1}", page + 1, FormatDuration(seconds)),
                    ToolTip = Loc.T("跳到这一页"),
                };
                var p = page;
                chip.Click += (_, _) => PageActivated?.Invoke(p);
                TopPagesPanel.Children.Add(chip);
            }
        }

        /// <summary>
        /// Minutes are truncated, and anything under an hour shows at least 1 minute. Example: 59 s
        /// gives 1 分钟, 3720 s gives 1 小时 2 分, and 7200 s gives 2 小时.
        /// </summary>
        internal static string FormatDuration(long seconds)
        {
            var minutes = seconds / 60;
            if (minutes < 60) return Loc.F("{0} 分钟", Math.Max(1, minutes));
            var hours = minutes / 60;
            var rest = minutes % 60;
            return rest == 0 ? Loc.F("{0} 小时", hours) : Loc.F("{0} 小时 {1} 分", hours, rest);
        }
    }
}
