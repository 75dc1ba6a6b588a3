using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfAnnotator.Localization;
using WinForms = System.Windows.Forms;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
#if REPEAT // DefaultPdfCheckInterval: built from MainWindow.Constants.cs
        private static readonly TimeSpan DefaultPdfCheckInterval = TimeSpan.FromDays(30);
#endif
#if REPEAT // ReadingIdleLimit: built from MainWindow.Constants.cs
        private static readonly TimeSpan ReadingIdleLimit = TimeSpan.FromMinutes(5);
#endif
        private static readonly string[] ShapeKinds = { "rect", "ellipse", "arrow", "check", "cross" };
        /// <summary>
        /// Points are in a unit box centred on the origin.
        /// </summary>
        private static readonly (double X, double Y)[] CheckUnit =
        {
            (-0.5, 0.03125), (-0.1875, 0.34375), (0.5, -0.34375),
        };
        private static readonly (double X, double Y)[] CrossUnit =
        {
            (-0.4, -0.4), (0.4, 0.4), (0.0, 0.0), (0.4, -0.4), (-0.4, 0.4),
        };
        public static readonly DependencyProperty PageSpreadProperty =
            DependencyProperty.Register(
                nameof(PageSpread),
                typeof(PageSpread),
                typeof(MainWindow),
                new PropertyMetadata(PageSpread.Single));

        // 工具条的默认顺序，重置就还原成这份。
        private static readonly string[] DefaultPinned =
        {
            "sidebar", "select", "regionAsk", "translate", "book", "pen", "highlighter", "rect", "eraser",
            "undo", "redo", "edit", "rotateLeft", "rotateRight", "pages", "export",
        };

#if REPEAT // ToolbarFadeDelay: built from MainWindow.Constants.cs
        private static readonly TimeSpan ToolbarFadeDelay = TimeSpan.FromSeconds(5);
#endif

#if REPEAT // ShapeKindProperty: built from MainWindow.Constants.cs
        private static readonly Guid ShapeKindProperty = new("7C1E3B2A-5D64-4F0B-9A8E-2B6C0D1E4F53");
#endif

        private sealed class HomeBook : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            public string FullPath { get; }
            public string Title { get; }
            public int Page { get; set; }
            public int PageCount { get; set; }
            public DateTime? LastRead { get; set; }
            public BitmapSource? Cover { get; set; }

            public HomeBook(string path)
            {
                FullPath = path;
                Title = Path.GetFileNameWithoutExtension(path);
            }

            public Visibility CoverVisibility => Cover != null ? Visibility.Visible : Visibility.Collapsed;
            public Visibility PlaceholderVisibility => Cover == null ? Visibility.Visible : Visibility.Collapsed;
            public Visibility CurrentVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;

            public bool IsCurrent { get; init; }

            // 按读到哪一页折成比例，没读以前不占宽度。
            public double ProgressWidth { get; private set; }
            public string ProgressText { get; private set; } = "";

            public void Update()
            {
                var parts = new List<string>();
                // A saved page past the end still reads as "200 / 200" for a 200-page book.
                if (Page > 0 && PageCount > 0)
                    parts.Add(Loc.F("第 {0} / {1} 页", Math.Min(Page, PageCount), PageCount));
                else if (PageCount > 0)
                    parts.Add(Loc.F("共 {0} 页", PageCount));

                // 当前这本在 Strip 上正亮着，再标一句"现在"是废话。
                if (!IsCurrent && LastRead is { } last)
                    parts.Add(Ago(last));

                ProgressText = string.Join(" · ", parts);
                // Page is clamped to PageCount, so 50 of 200 fills a quarter of HomeProgressWidth
                // and a page past the end fills it all. A zero page or count gives 0 and never
                // divides by zero.
                ProgressWidth = PageCount > 0 && Page > 0
                    ? HomeProgressWidth * Math.Min(Page, PageCount) / PageCount : 0;
                // An empty name tells bindings that every property changed, so the computed
                // visibilities refresh too. Setting Cover alone raises nothing.
                PropertyChanged?.Invoke(this, new(string.Empty));
            }

            private static string Ago(DateTime time)
            {
                // This counts calendar dates, not elapsed hours, so 23:59 yesterday reads as
                // yesterday. A future time gives days <= 0 and shows as today, and 30 days or more
                // shows the date.
                var days = (DateTime.Today - time.Date).Days;
                return days switch
                {
                    <= 0 => Loc.T("今天"),
                    1 => Loc.T("昨天"),
                    < 30 => Loc.F("{0} 天前", days),
                    _ => time.ToString("yyyy-MM-dd"),
                };
            }
        }

        private sealed class Win32Owner : WinForms.IWin32Window
        {
            public Win32Owner(nint handle)
            {
                Handle = handle;
            }

            public nint Handle { get; }
        }

#if REPEAT // ToolbarFeature: built from MainWindow.Constants.cs
        private sealed record ToolbarFeature(
            string Id,
            int Group,
            ButtonBase Element,
            string Header,
            string Gesture,
            Func<object> Icon,
            Func<bool>? IsActive = null,
            Func<bool>? IsEnabled = null);
#endif

#if REPEAT // SearchMatch: built from MainWindow.Constants.cs
        private class SearchMatch
        {
            public int PageIndex;
            public int MatchStart;
            public List<Rect> PdfRects = new();
            public string Prefix = string.Empty;
            public string Hit = string.Empty;
            public string Suffix = string.Empty;
        }
#endif

        private static bool _isDarkTheme = false;

#if REPEAT // RestoreHoldMaxDuration: built from MainWindow.Constants.cs
        private static readonly TimeSpan RestoreHoldMaxDuration = TimeSpan.FromSeconds(5);
#endif

        /// <summary>
        /// Steps run in ascending order, and 1.0 is one of them.
        /// </summary>
        private static readonly double[] ZoomLadder =
        {
            0.25, 0.33, 0.5, 0.67, 0.75, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0,
        };

        private static readonly Thickness ToolbarCollapsedPadding = new(2);

        /// <summary>
        /// This removes inner whitespace too, so "a b\tc" becomes "abc".
        /// </summary>
        internal static string StripWhitespace(string s) => new(s.Where(ch => !char.IsWhiteSpace(ch)).ToArray());

        private object? FindResourceOrNull(string key) => TryFindResource(key);

        /// <summary>
        /// A null (indeterminate) state counts as off.
        /// </summary>
        internal static bool IsOn(ToggleButton t) => t.IsChecked == true;

        /// <summary>
        /// This is null when the resource is missing or is not a SolidColorBrush.
        /// </summary>
        private Color? GetSurfaceColor() => (TryFindResource("SurfaceColor") as SolidColorBrush)?.Color;
    }
}
