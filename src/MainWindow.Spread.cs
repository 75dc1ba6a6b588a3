/*
 * Switches pages between single and double spread. The choice lives in a dependency property, is
 * loaded per file from stored page state, and is saved back when the user changes it. After a
 * change, the zoom or fit-to-width scale is recomputed once layout has settled, because the row
 * width changes.
 */
using System;
using System.Windows;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        public PageSpread PageSpread
        {
            get => (PageSpread)GetValue(PageSpreadProperty);
            set => SetValue(PageSpreadProperty, value);
        }

        /// <summary>正在双页排列（且不止一页，只有一页时两种排法一个样）。</summary>

        private bool IsSpreadActive => PageSpread != PageSpread.Single && _pages.Count > 1;

        /// <summary>当前的行布局。每次用都现建，不在这里存一份。</summary>

        private PageRowLayout CurrentRowLayout() => PageRowLayout.Build(_pages, PageSpread, 12);

        /// <summary>
        /// 整行适合宽度的缩放比：宽度按"两页减一条间距"算，高度不参与（翻页本来就是滚一屏）。
        /// 单页时还是原来的算法，行布局没有间距这一说。
        /// </summary>
        private double FitWidthScaleFor(double availableWidth, double baseWidth, int pageCount)
        {
            // A zero or negative base width returns scale 0 instead of dividing by it.
            if (baseWidth <= 0) return 0;
            // The 12 is the same gap passed to PageRowLayout.Build. Example: available 1212 and
            // base 600 give (1212−12)/1200 = 1.0 in double spread, but 1212/600 = 2.02 in single.
            return PageSpread != PageSpread.Single && pageCount > 1
                ? (availableWidth - 12) / (2 * baseWidth)
                : availableWidth / baseWidth;
        }

        private void LoadPageSpreadFor(string filePath)
        {
            var stored = _pageStateManager.TryGetState(filePath)?.Spread ?? PageSpread.Single;
            // Any stored value other than Single maps to Double, so only these two values reach
            // the property.
            PageSpread = stored == PageSpread.Single ? PageSpread.Single : PageSpread.Double;
        }

        private void SetPageSpread(PageSpread spread)
        {
            // With no document, or with no change, nothing is set, saved or logged.
            if (_pdfDocument == null || PageSpread == spread) return;
            PageSpread = spread;
            if (!string.IsNullOrEmpty(_currentPdfPath)) _pageStateManager.UpdateSpread(_currentPdfPath, spread);
            WriteLog($"页面排法 → {spread}");
            // 排法变了整行的宽度就变了；缩放量本身不变，嵌回侧栏得按新宽度重算一次
            Dispatcher.InvokeAsync(() =>
            {
                // In fit mode the scale is recomputed from the new row width. Otherwise the zoom
                // amount stays the same and only the panel is updated.
                if (IsFitMode) FitToWidthNow();
                else UpdatePanelZoom();
                // Runs the visibility check once after the relayout, so the pages now in view are
                // handled.
                VisibilityCheck_Tick(null, EventArgs.Empty);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SpreadSingle_Click(object sender, RoutedEventArgs e) => SetPageSpread(PageSpread.Single);

        private void SpreadDouble_Click(object sender, RoutedEventArgs e) => SetPageSpread(PageSpread.Double);

        private void UpdateSpreadMenuChecks()
        {
            SpreadSingleMenuItem.IsChecked = PageSpread == PageSpread.Single;
            SpreadDoubleMenuItem.IsChecked = PageSpread == PageSpread.Double;
        }
    }
}
