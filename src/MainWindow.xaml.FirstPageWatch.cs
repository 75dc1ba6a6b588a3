/*
 * Defers actions until the first page is on screen. That point is the first render-idle signal
 * after any page image has shown, or a three-second fallback timer, whichever comes first.
 * AfterFirstPage queues actions until then, and MarkFirstPageShown fires once and posts the queue
 * at Background priority unless the window has closed.
 */
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;
using System;
using System.Buffers.Binary;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
namespace PdfAnnotator
{
    public partial class MainWindow
    {
        public void AfterFirstPage(Action action)
        {
            // Once the first page has shown, the action runs at once instead of being queued.
            if (_firstPageShown)
            {
                action();
                return;
            }
            _afterFirstPage += action;
        }

        private void InitFirstPageWatch()
        {
            PdfPageViewModel.ImageShown += OnPageImageShown;
            PdfPageViewModel.RendersIdle += OnRendersIdle;
            // Started on Loaded, so queued actions still run if no render signal arrives.
            _firstPageFallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _firstPageFallback.Tick += (_, _) => MarkFirstPageShown();
            Loaded += (_, _) => _firstPageFallback?.Start();
            // The queue is dropped before marking, so the events are detached but nothing runs.
            Closed += (_, _) =>
            {
                _windowClosed = true;
                _afterFirstPage = null;
                MarkFirstPageShown();
            };
        }

        private void OnPageImageShown() => _anyPageImageShown = true;

        private void OnRendersIdle()
        {
            if (_anyPageImageShown)
            {
                MarkFirstPageShown();
            }
        }

        private void MarkFirstPageShown()
        {
            // One-shot: the timer, idle and close can each call this.
            if (_firstPageShown)
            {
                return;
            }
            _firstPageShown = true;
            PdfPageViewModel.ImageShown -= OnPageImageShown;
            PdfPageViewModel.RendersIdle -= OnRendersIdle;
            _firstPageFallback?.Stop();
            _firstPageFallback = null;
            var actions = _afterFirstPage;
            _afterFirstPage = null;
            if (actions == null || _windowClosed)
            {
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                // Checked again because the window may close between posting and running.
                if (_windowClosed)
                {
                    return;
                }
                actions();
            }, DispatcherPriority.Background);
        }
    }
}
