/*
 * Holds callers' actions until the first page is shown, then runs them once on the dispatcher at
 * Background priority. The page counts as shown when a batch of renders goes idle after at least
 * one page image appeared, when a 3-second fallback timer fires, or when the window closes.
 * Whichever comes first unhooks the static render events and stops the timer.
 */
using System;
using System.Windows;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        public void AfterFirstPage(Action action)
        {
            // Once the first page is shown, the action runs synchronously. Before that, actions
            // are combined into one multicast delegate and later run in the order they were added.
            if (_firstPageShown) { action(); return; }
            _afterFirstPage += action;
        }

        private void InitFirstPageWatch()
        {
            PdfPageViewModel.ImageShown += OnPageImageShown;
            PdfPageViewModel.RendersIdle += OnRendersIdle;
            // The fallback timer makes sure queued actions still run if rendering never reports
            // idle. It only starts counting once the window has loaded.
            _firstPageFallback = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _firstPageFallback.Tick += (_, _) => MarkFirstPageShown();
            Loaded += (_, _) => _firstPageFallback?.Start();
            // The queue is cleared before the call, so on close no action runs. The call is still
            // needed to unhook the static events, which would otherwise keep referencing this
            // window.
            Closed += (_, _) => { _windowClosed = true; _afterFirstPage = null; MarkFirstPageShown(); };
        }

        private void OnPageImageShown() => _anyPageImageShown = true;

        private void OnRendersIdle() // 渲染队列空闲（一批渲染结束）
        {
            // Idle on its own is not enough: a batch ending before any image appeared does not
            // count.
            if (_anyPageImageShown) MarkFirstPageShown();
        }

        private void MarkFirstPageShown()
        {
            // This guard makes the method run once, so later triggers do nothing.
            if (_firstPageShown) return;
            _firstPageShown = true;
            PdfPageViewModel.ImageShown -= OnPageImageShown;
            PdfPageViewModel.RendersIdle -= OnRendersIdle;
            _firstPageFallback?.Stop();
            _firstPageFallback = null;
            var actions = _afterFirstPage;
            _afterFirstPage = null;
            if (actions == null || _windowClosed) return;
            // The closed flag is checked again because the window can close before this deferred
            // call runs.
            Dispatcher.BeginInvoke(() => { if (!_windowClosed) actions(); }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
