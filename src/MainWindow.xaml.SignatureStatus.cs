using PdfAnnotator.Engine;
using PdfAnnotator.Localization;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PdfAnnotator.Signatures;
namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>
        /// Cancels any verification still running and hides the pill, so results for one file never
        /// show on another.
        /// </summary>
        private void ResetSignatureState()
        {
            _signatureCts?.Cancel();
            _signatureCts = null;
            _signatures = null;
            _signaturesPath = null;
            SignaturePill.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A pending action queued for this exact path runs at Background priority, after the load
        /// work, and is cleared first so it runs only once. It runs before verification.
        /// </summary>
        private void OnDocumentLoadedForSignatures()
        {
            ResetSignatureState();
            if (_currentPdfPath != null && _afterLoad is (var path, var action) && IsSamePath(path, _currentPdfPath))
            {
                _afterLoad = null;
                Dispatcher.BeginInvoke(action, DispatcherPriority.Background);
            }
            VerifySignatures();
        }

        /// <summary>
        /// Verifies off the UI thread. A result is dropped if it was cancelled or the current file
        /// changed while it ran. Files with no signatures, or the setting off, leave the pill
        /// hidden.
        /// </summary>
        private async void VerifySignatures()
        {
            var path = _currentPdfPath;
            if (!_settings.ShowSignatureStatus || _pdfDocument == null || path == null || _pdfDocument.SignatureCount == 0)
            {
                return;
            }
            var cts = new CancellationTokenSource();
            _signatureCts = cts;
            SetSignaturePill(SignatureLevel.Unknown, Loc.T("正在验证签名…"));
            try
            {
                var results = await Task.Run(() => PdfSignatureVerifier.Verify(path, cts.Token));
                // A new load cancels this token through ResetSignatureState, but the path check
                // also covers a file switch that did not cancel.
                if (cts.IsCancellationRequested || !IsSamePath(path, _currentPdfPath ?? ""))
                {
                    return;
                }
                _signatures = results;
                _signaturesPath = path;
                var (level, text) = SignatureStatus.Overall(results);
                SetSignaturePill(level, text);
                WriteLog($"[数字签名] {Path.GetFileName(path)}：{results.Count} 个签名，{text}");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                WriteLog($"[数字签名] 验证失败: {ex}");
                // A failure after cancellation stays silent, so a stale error never replaces the
                // pill of the next file.
                if (!cts.IsCancellationRequested)
                {
                    SetSignaturePill(SignatureLevel.Unknown, Loc.T("签名无法验证"));
                }
            }
        }

        /// <summary>
        /// The click-for-details hint is left out while verification has no results, because
        /// clicking does nothing until _signatures is set.
        /// </summary>
#if REPEAT // SetSignaturePill(SignatureLevel,string): built from MainWindow.Signature.cs
        private void SetSignaturePill(SignatureLevel level, string text)
        {
            SignaturePillIcon.Data = SignatureStatus.Icon(level);
            SignaturePillIcon.Stroke = SignatureStatus.Color(level, this);
            SignaturePillButton.ToolTip = level == SignatureLevel.Unknown && _signatures == null
                ? text
                : text + "\n" + Loc.T("点击查看每个签名是谁签的、签名后文档有没有被改过");
            SignaturePill.Visibility = Visibility.Visible;
        }
#endif

        private void SignaturePill_MouseEnter(object sender, MouseEventArgs e)
        {
            SignatureCloseButton.Visibility = Visibility.Visible;
        }

        private void SignaturePill_MouseLeave(object sender, MouseEventArgs e)
        {
            SignatureCloseButton.Visibility = Visibility.Hidden;
        }

#if REPEAT // SignatureClose_Click(object,RoutedEventArgs): built from MainWindow.Signature.cs
        private void SignatureClose_Click(object sender, RoutedEventArgs e)
        {
            SignaturePill.Visibility = Visibility.Collapsed;
            SignatureCloseButton.Visibility = Visibility.Hidden;
        }
#endif

        /// <summary>
        /// Saves the setting, then re-runs from a clean state. Turning it off only hides the pill.
        /// </summary>
#if REPEAT // SetShowSignatureStatus(bool): built from MainWindow.Signature.cs
        private void SetShowSignatureStatus(bool show)
        {
            _settings.ShowSignatureStatus = show;
            SettingsManager.Save();
            ResetSignatureState();
            if (show) VerifySignatures();
        }
#endif

#if REPEAT // SignaturePill_Click(object,RoutedEventArgs): built from MainWindow.Signature.cs
        private void SignaturePill_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to show until a verification for the current path has finished.
            if (_signatures == null || _signaturesPath == null)
            {
                return;
            }
            var win = new SignatureWindow(_signaturesPath, _signatures) { Owner = this };
            if (win.ShowDialog() == true && win.RevisionToOpen is { } path)
            {
                LoadPdf(path);
                Toast.Show(Loc.T("这是签名那一刻的文件（临时副本），可以和原文件对照着看。"), ToastKind.Info);
            }
        }
#endif

    }
}
