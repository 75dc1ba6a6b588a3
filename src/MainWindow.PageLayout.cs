namespace PdfAnnotator;

using Microsoft.Win32;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;
using PdfAnnotator.Reading;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfGroup = System.Windows.Media.GeneralTransformGroup;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfTransform = System.Windows.Media.Transform;

public partial class MainWindow : Window
{
    // ——— 首页 ———
    /// 首页是一座书架：在读的书用封面摆着，缺什么直说。
    /// 打开书认的是封面，不是那一串全名——见 HomeBook.Update 的注释
    private bool HomeOpen => HomeView.Visibility == Visibility.Visible;
    private bool HasOpenDocument => !string.IsNullOrEmpty(_currentPdfPath) && _pdfDocument != null;

#if REPEAT // ShowHome(): built from MainWindow.cs
    private void ShowHome()
    {
        if (!HasOpenDocument)
        {
            // A window with no book open still records that its first page was shown.
            MarkFirstPageShown();  // 一本都没开（最近读的都没了）的窗口也留下痕迹：不是幽灵
            Title = "OrchidNote";
            ResetSignatureState();
        }
        // 首页叠在窗口上（见 XAML 上 HomeView 的注释）：底下的阅读区不动，收起首页就回到原位。
        // 有书时所有入口都该作返回——底下那几颗骨架按钮在暗区里几乎看不见
        HomeBackButton.Visibility = HasOpenDocument ? Visibility.Visible : Visibility.Collapsed;
        // The home view is refreshed before it is made visible, so stale books never flash on
        // screen.
        RefreshHome();
        HomeView.Visibility = Visibility.Visible;
        PageNavPillHost.Visibility = Visibility.Collapsed;
        ZoomPill.Visibility = Visibility.Collapsed;
    }
#endif

#if REPEAT // HideHome(): built from MainWindow.cs
    private void HideHome()
    {
        // Home stays visible when no book is open, because there would be nothing underneath to
        // return to.
        if (!HomeOpen || !HasOpenDocument) return;
        HomeView.Visibility = Visibility.Collapsed;
        PageNavPillHost.Visibility = Visibility.Visible;
        ZoomPill.Visibility = Visibility.Visible;
        Keyboard.Focus(this);
    }
#endif

    private void ToggleHome()
    {
        // 有书在开：每个入口的开关语义都是「退出上层、回到阅读」。
        // 首页仍作显式兼容入口；一直以来首页按钮只有「打开」，Ctrl+Shift+O 按两次就把自己隐藏了
        if (HomeOpen) HideHome(); else ShowHome();
    }

#if REPEAT // RefreshHome(): built from MainWindow.cs
    private void RefreshHome()
    {
        // Empty and missing paths are dropped, and paths are de-duplicated ignoring case, before
        // the HomeMaxBooks cap is applied. Missing files therefore do not use up shelf slots.
        var books = (SettingsManager.Instance.RecentFiles ?? new List<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(HomeMaxBooks)
            .Select(CreateHomeBook)
            .ToList();

        HomeBooks.ItemsSource = books;
        HomeEmpty.Visibility = books.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HomeDropHint.Visibility = books.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Covers load in the background without being awaited, and each book updates itself when
        // its cover arrives.
        foreach (var book in books) LoadHomeCoverAsync(book);
        RefreshHomeWeek();
    }
#endif

    private HomeBook CreateHomeBook(string path)
    {
        var book = new HomeBook(path) { IsCurrent = HasOpenDocument && IsSamePath(path, _currentPdfPath) };
        if (book.IsCurrent)
        {
            // 正在读的这本：进度取真实位置，而不是存起来的数——读到一半退出再回来，书架上要能看出来
            book.Page = GetCurrentPageIndexByRealPosition() + 1;
            book.PageCount = _pdfDocument!.PageCount;
            book.LastRead = DateTime.Now;
        }
        else
        {
            FilePageState? state = _pageStateManager.TryGetState(path);
            if (state != null) { book.Page = state.LastPageIndex + 1; book.LastRead = state.LastAccessTime; }
        }
        book.Update();
        return book;
    }

    private async Task LoadHomeCoverAsync(HomeBook book)
    {
        BookCovers.Cover? cover = await BookCovers.GetAsync(book.FullPath);
        if (cover == null) return;
        book.Cover = cover.Image;
        // For the current book, the page count from the open document is kept.
        if (!book.IsCurrent) book.PageCount = cover.PageCount;  // 没读过的书，页数要等封面取回来
        book.Update();
    }

    /// 本周读了多久：和统计页同一份数据（账本才是事实来源）；这里只摆一行静的，别因为查数字把首页拖慢
    private void RefreshHomeWeek()
    {
        DateTime today = DateTime.Today;
        // This goes back to Monday of the current week. For example, Sunday has DayOfWeek 0, and
        // (0+6)%7 gives 6 days back. Monday gives 0 days back.
        DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        Task.Run(() =>
        {
            // The query runs off the UI thread. A failure logs the error and counts as 0 seconds,
            // which leaves the text blank.
            try { return GetLearningDb().GetReadingSecondsSince(monday); }
            catch (Exception ex) { Logger.Log($"[在读] 读取本周阅读时长失败: {ex.Message}"); return 0L; }
        }).ContinueWith(t =>
        {
            long min = t.Result / 60;
            // For example, 95 minutes is shown as "1 hour 35". A week under one minute shows
            // nothing.
            HomeWeekText.Text = min <= 0 ? "" : min < 60 ? Loc.F("本周读了 {0} 分钟", min) : Loc.F("本周读了 {0} 小时 {1} 分", min / 60, min % 60);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void HomeBook_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is not HomeBook book) return;
        // 叠合模式下首页是叠在阅读区上的：点正在读的这本，就是「收起首页，回到读」
        if (book.IsCurrent) { HideHome(); return; }
        LoadPdf(book.FullPath);
    }

    private void HomeBack_Click(object sender, RoutedEventArgs e)
    {
        HideHome();  // 收起首页，底下还是刚才读的位置
    }

    private void HomeGuide_Click(object sender, RoutedEventArgs e)
    {
        OpenGuide();
    }

    // ——— 链接跳转：点 Word / 报告里的交叉引用、目录项、网址 ———
    private void InitLinkNavigation()
    {
        PagesContainer.PreviewMouseMove += PagesContainer_LinkMouseMove;
        PagesContainer.PreviewMouseLeftButtonDown += PagesContainer_LinkMouseDown;
        PagesContainer.PreviewMouseLeftButtonUp += PagesContainer_LinkMouseUp;
        PagesContainer.MouseLeave += (_, _) => SetHoverLink(null);
        PagesContainer.PreviewMouseUp += PagesContainer_LinkXButton;     // 前进 / 后退 = 返回上一处
        PreviewKeyDown += MainWindow_LinkBackKey;
    }

    /// 高亮 / 矩形 / 颜料 / 屏蔽这些拖动要用左键，那时候点到链接不该触发跳转
    private bool LinksActive => (_isTextSelectionMode || _isMoveMode) && !_isRegionSelectMode
                                && !IsObjectEditActive && !PageManager.IsOpen;

    private IReadOnlyList<PdfLink> LinksForPage(int pageIndex)
    {
        var doc = _pdfDocument;
        if (doc == null) return Array.Empty<PdfLink>();
        if (!ReferenceEquals(doc, _linkCacheDoc))
        {
            // A different document object clears the per-page link cache. The back stack is
            // cleared only when the file path also changes, so reopening the same file keeps
            // back-navigation.
            _linkCache.Clear();
            if (_linkCacheDoc != null && doc.FilePath != _linkCacheDoc.FilePath) _linkBackStack.Clear();
            _linkCacheDoc = doc;
        }
        if (!_linkCache.TryGetValue(pageIndex, out var links))
        {
            links = doc.GetLinks(pageIndex);
            _linkCache[pageIndex] = links;
        }
        return links;
    }

    /// 鼠标下是不是一个链接：只查鼠标所在的那一页
    private PdfLink? LinkAt(MouseEventArgs e)
    {
        if (_pdfDocument == null) return null;
        PdfPageViewModel? page = null;
        // The walk climbs from the hit element to its page view model. Visual parents are used for
        // visuals and logical parents otherwise, and it stops at PagesContainer.
        for (DependencyObject? cur = e.OriginalSource as DependencyObject; cur != null;
             cur = cur is System.Windows.Media.Visual || cur is System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
        {
            if (cur is FrameworkElement fe && fe.DataContext is PdfPageViewModel vm)
            {
                page = vm;
                break;
            }
            if (cur == PagesContainer) break;
        }
        if (page == null) return null;
        int pageIndex = page.PageNumber;
        var links = LinksForPage(pageIndex);
        if (links.Count == 0) return null;
        Canvas? canvas = FindTextSelectionCanvasForPage(pageIndex);
        if (canvas == null) return null;
        // The mouse point is converted into PDF coordinates. Each link rectangle is widened by 1
        // unit so that thin links are easier to hit.
        var point = PdfAnnotator.Reading.PageGeometry.DisplayPointToPdf(page, e.GetPosition(canvas));
        foreach (var link in links)
            foreach (var b in link.Bounds)
                if (point.X >= b.X0 - 1f && point.X <= b.X1 + 1f && point.Y >= b.Y0 - 1f && point.Y <= b.Y1 + 1f)
                    return link;
        return null;
    }

    private void PagesContainer_LinkMouseMove(object sender, MouseEventArgs e)
    {
        // Hover is cleared while the left button is dragging, unless the drag started on a link.
        if (!LinksActive || (e.LeftButton == MouseButtonState.Pressed && _linkPress == null)) { SetHoverLink(null); return; }
        SetHoverLink(LinkAt(e));
    }

    /// 链接上显示手型：真有链接时才盖掉原来的指针
#if REPEAT // SetHoverLink(PdfLink): built from MainWindow.cs, which also opens the target-page preview
    private void SetHoverLink(PdfLink? link)
    {
        if (ReferenceEquals(link, _hoverLink)) return;
        _hoverLink = link;
        if (link != null)
        {
            Mouse.OverrideCursor = Cursors.Hand;
            _linkCursorSet = true;
            if (_linkToolTip == null) _linkToolTip = new ToolTip { Placement = PlacementMode.Mouse };
            // The tooltip is closed before its content changes and then reopened, so it moves to
            // the new mouse position.
            _linkToolTip.IsOpen = false;
            _linkToolTip.Content = link.Uri != null ? Shorten(link.Uri, 80) : Loc.F("跳到第 {0} 页", link.TargetPage + 1);
            _linkToolTip.PlacementTarget = PagesContainer;
            _linkToolTip.IsOpen = true;
        }
        else
        {
            // The cursor is cleared only if this code set it and it is still the hand, so an
            // override set elsewhere survives.
            if (_linkCursorSet && ReferenceEquals(Mouse.OverrideCursor, Cursors.Hand)) Mouse.OverrideCursor = null;
            _linkCursorSet = false;
            if (_linkToolTip != null) _linkToolTip.IsOpen = false;
        }
    }
#endif

    /// <summary>
    /// For example, a 100-character url becomes 79 characters plus "…", 80 in all.
    /// </summary>
#if REPEAT // Shorten(string,int): built from MainWindow.cs
    private static string Shorten(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";
#endif

    // 按住移动超过几个像素就当拖读、不跳转（和工具栏拖动一个思路）；真正跳转放到抬键之后做
    private void PagesContainer_LinkMouseDown(object sender, MouseButtonEventArgs e)
    {
        _linkPress = null;
        if (!LinksActive) return;
        var link = LinkAt(e);
        if (link != null) _linkPress = (link, PagesContainer.PointToScreen(e.GetPosition(PagesContainer)));
    }

#if REPEAT // PagesContainer_LinkMouseUp(object,MouseButtonEventArgs): built from MainWindow.cs
    private void PagesContainer_LinkMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_linkPress is not var (link, start)) return;
        _linkPress = null;
        if (!LinksActive) return;
        var end = PagesContainer.PointToScreen(e.GetPosition(PagesContainer));
        // More than 4 screen pixels of movement between press and release counts as a drag, not a
        // click.
        if (Math.Abs(end.X - start.X) > LinkClickSlop || Math.Abs(end.Y - start.Y) > LinkClickSlop) return;   // 是拖读
        if (!ReferenceEquals(LinkAt(e), link)) return;                                // 抬键时没在链接上
        var captured = link;
        // The jump is posted at Input priority, so the rest of mouse-up handling finishes first.
        Dispatcher.BeginInvoke(new Action(() => ActivateLink(captured)), DispatcherPriority.Input);
    }
#endif

    private void ActivateLink(PdfLink link)
    {
        SetHoverLink(null);
        if (link.Uri != null) { OpenExternalLink(link.Uri); return; }
        // An out-of-range target page is ignored.
        if (link.TargetPage < 0 || link.TargetPage >= _pages.Count) return;

        var here = CurrentViewPosition();
        if (here.HasValue)
        {
            _linkBackStack.Add(here.Value);
            // The back stack holds at most 50 positions, and the oldest is dropped first.
            if (_linkBackStack.Count > LinkBackStackLimit) _linkBackStack.RemoveAt(0);
        }

        double fraction = LinkTargetFraction(link);
        WriteLog($"[链接] 跳到第 {link.TargetPage + 1} 页 (页内 {fraction:F3})");
        ScrollToPageWithOffset(link.TargetPage, fraction);
        Toast.Show(Loc.F("已跳到第 {0} 页", link.TargetPage + 1), ToastKind.Info,
            Loc.T("返回"), () => NavigateLinkBack(), 5000);
    }
}
