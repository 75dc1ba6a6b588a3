using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Linq;
using System.ComponentModel;
using PdfAnnotator.Learning;
using PdfAnnotator.Localization;
using PdfAnnotator.PageEdit;
using PdfAnnotator.Settings;
using PdfAnnotator.Updates;
using PdfAnnotator.Licensing;
using PdfAnnotator.Controls;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using WinFormsDialog = System.Windows.Forms.FolderBrowserDialog;
using DrawingRectangle = System.Drawing.Rectangle;

namespace PdfAnnotator;

public partial class MainWindow : Window
{
    private static readonly TimeSpan DefaultPdfCheckInterval = TimeSpan.FromDays(30);

    /// <summary>
    /// Both titles must pass through this before comparing, or differing whitespace makes equal
    /// titles unequal.
    /// </summary>
#if REPEAT // StripWhitespace(string): built from MainWindow.StaticData.cs
    internal static string StripWhitespace(string s) => new string(s.Where(ch => !char.IsWhiteSpace(ch)).ToArray()); // 比较标题前抹掉所有空白(半角/全角/制表符),两边同一口径
#endif
    // 这一会儿的精读:不按墙钟、按活动算 —— 间歇超过这个数不算进去(吃饭去了/人走开了)。
    private static readonly TimeSpan ReadingIdleLimit = TimeSpan.FromMinutes(5);

#if REPEAT // FindResourceOrNull(string): built from MainWindow.StaticData.cs
    private object? FindResourceOrNull(string key) => TryFindResource(key);
#endif

    // 顶栏里算进首屏的按钮。
#if REPEAT // DefaultPinned: built from MainWindow.StaticData.cs
    private static readonly string[] DefaultPinned =
        { "sidebar", "select", "regionAsk", "translate", "book", "pen", "highlighter", "rect", "textbox", "eraser", "edit" };
#endif

    private static readonly TimeSpan ToolbarFadeDelay = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Fixed identifier under which a shape's kind is stored; changing it would leave previously
    /// saved shapes unrecognised.
    /// </summary>
    private static readonly Guid ShapeKindProperty = new("7C1E3B2A-5D64-4F0B-9A8E-2B6C0D1E4F53");

#if REPEAT // IsOn(ToggleButton): built from MainWindow.StaticData.cs
    internal static bool IsOn(System.Windows.Controls.Primitives.ToggleButton t) => t.IsChecked == true;
#endif

#if REPEAT // _isDarkTheme: built from MainWindow.StaticData.cs
    private static bool _isDarkTheme;
#endif

#if REPEAT // GetSurfaceColor(): built from MainWindow.StaticData.cs
    private System.Windows.Media.Color? GetSurfaceColor()
    {
        var res = TryFindResource("SurfaceColor");
        return (res as System.Windows.Media.SolidColorBrush)?.Color;
    }
#endif
    private static readonly TimeSpan RestoreHoldMaxDuration = TimeSpan.FromSeconds(5);

    // Word / Chrome 那套缩放档位
#if REPEAT // ZoomLadder: built from MainWindow.StaticData.cs
    private static readonly double[] ZoomLadder = { 0.25, 0.33, 0.5, 0.67, 0.75, 0.9, 1, 1.1, 1.25, 1.5, 1.75, 2, 2.5, 3 };
#endif
    // 历史记录的一条:标题取自文件名去掉扩展名(文件名本身就是当时那篇文章的标题),
    // Page 是读到第几页就停在哪儿,PageCount 用来算进度、判断是不是读完了。

#if REPEAT // HomeBook: built from MainWindow.StaticData.cs
    private sealed class HomeBook : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public string FullPath { get; }
        public string Title { get; }
        public bool IsCurrent { get; init; } // 就是现在打开着的那篇
        public int Page
        {
            get; set;
        } // 真实读到的页,0 = 没记过
        public int PageCount
        {
            get; set;
        }
        public DateTime? LastRead { get; set; } // 记录里现成的活动时间(空 = 从没读过)
        // 封面图,没有就是 null
        public BitmapSource? Cover
        {
            get; set;
        }
        public Visibility CoverVisibility => Cover == null ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>没有缩略图时给出书签风的淡色占位;有缩略图则隐藏占位。</summary>
        public Visibility PlaceholderVisibility => Cover != null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility CurrentVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;

        public string ProgressText
        {
            get; private set;
        } = "";

        public double ProgressWidth
        {
            get; private set;
        }

        public HomeBook(string path)
        {
            FullPath = path;
            // The title keeps everything before the last extension, so "a.b.pdf" becomes "a.b".
            Title = Path.GetFileNameWithoutExtension(path);
        }

        // 进度那行直接给成一串字:首页行上没有会自己换选项的 UI,显示什么就是什么。
        public void Update()
        {
            var parts = new List<string>();
            // Page 0 means no recorded position, so only the total page count is shown.
            if (Page > 0 && PageCount > 0)
                parts.Add(Loc.F("第 {0} / {1} 页", Math.Min(Page, PageCount), PageCount));
            else if (PageCount > 0)
                parts.Add(Loc.F("共 {0} 页", PageCount));
            // The open document gets no "how long ago" label; its current-marker already says it
            // is being read.
            if (!IsCurrent && LastRead is { } t)
                parts.Add(Ago(t));
            ProgressText = string.Join(" · ", parts);
            // Scales the full bar width by pages read; e.g. page 30 of 120 gives a quarter of
            // HomeProgressWidth. A page past the end is clamped so the bar never overflows.
            ProgressWidth = PageCount > 0 && Page > 0
                ? HomeProgressWidth * Math.Min(Page, PageCount) / PageCount
                : 0;
            // An empty property name tells bindings that every property changed, so one event
            // refreshes text, bar, cover and placeholder visibility together.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        // 首页(列表)那行:多早之前。
        private static string Ago(DateTime time)
        {
            // Compares calendar dates, not elapsed hours: something read at 23:59 yesterday counts
            // as one day ago. A future timestamp yields zero or less and shows as today.
            int days = (DateTime.Today - time.Date).Days;
            return days <= 0
                ? Loc.T("今天")
                : days == 1
                    ? Loc.T("昨天")
                    : days < 30
                        ? Loc.F("{0} 天前", days)
                        : time.ToString("yyyy-MM-dd");
        }
    }
#endif
    // 顶栏上的一个可展示位。Element 是那个按钮本身 —— 收纳/合并只挪进挪出,不碰类型。
    private sealed record ToolbarFeature(string Id, int Group, System.Windows.Controls.Primitives.ButtonBase Element, string Header, string Gesture, System.Func<object> Icon, System.Func<bool> IsActive = null!, System.Func<bool> IsEnabled = null!);

    /// <summary>
    /// MatchStart is an offset in the page text; Prefix, Hit and Suffix are the surrounding snippet
    /// shown in the results list, and PdfRects hold the highlight areas in PDF page coordinates.
    /// </summary>
    private class SearchMatch
    {
        public int PageIndex;
        public int MatchStart;
        public List<Rect> PdfRects = new();
        public string Prefix = string.Empty;
        public string Hit = string.Empty;
        public string Suffix = string.Empty;
    }
}
