using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PdfAnnotator.Localization;
using PdfAnnotator.Engine;
using PdfAnnotator.Signatures;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        private void SetSignaturePill(SignatureLevel level, string text)
        {
            SignaturePillIcon.Data = SignatureStatus.Icon(level);
            SignaturePillIcon.Stroke = SignatureStatus.Color(level, this);
            // The click hint is added only when clicking can show something. An Unknown status
            // with no signature list gets the plain text.
            SignaturePillButton.ToolTip = level == SignatureLevel.Unknown && _signatures == null
                ? text
                : text + "\n" + Loc.T("点击查看签名人及签名后文档是否被修改");
            SignaturePill.Visibility = Visibility.Visible;
        }

#if REPEAT // SignaturePill_MouseEnter(object,MouseEventArgs): built from MainWindow.xaml.SignatureStatus.cs
        private void SignaturePill_MouseEnter(object sender, MouseEventArgs e)
            => SignatureCloseButton.Visibility = Visibility.Visible;
#endif

        /// <summary>
        /// Hidden, not Collapsed, so the close button keeps its space and the pill does not change
        /// width on hover.
        /// </summary>
#if REPEAT // SignaturePill_MouseLeave(object,MouseEventArgs): built from MainWindow.xaml.SignatureStatus.cs
        private void SignaturePill_MouseLeave(object sender, MouseEventArgs e)
            => SignatureCloseButton.Visibility = Visibility.Hidden;
#endif

        private void SignatureClose_Click(object sender, RoutedEventArgs e)
        {
            SignaturePill.Visibility = Visibility.Collapsed;
            SignatureCloseButton.Visibility = Visibility.Hidden;
        }

        private void SetShowSignatureStatus(bool show)
        {
            _settings.ShowSignatureStatus = show;
            SettingsManager.Save();
            // State is reset both ways. Turning the setting off clears the pill, and turning it on
            // verifies again from scratch.
            ResetSignatureState();
            if (show) VerifySignatures();
        }

        private void SignaturePill_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until verification has produced both a signature list and its file
            // path.
            if (_signatures == null || _signaturesPath == null) return;
            var window = new SignatureWindow(_signaturesPath, _signatures) { Owner = this };
            if (window.ShowDialog() == true && window.RevisionToOpen is { } path)
            {
                LoadPdf(path);
                Toast.Show(Loc.T("这是签名时的文件副本"), ToastKind.Info, null, null, 6000);
            }
        }

        /// <summary>
        /// A signed file is protected unless its exact path was whitelisted when a working copy was
        /// made. The copy still carries the signatures.
        /// </summary>
        private bool IsSignatureProtected => _pdfDocument != null
            && !string.IsNullOrEmpty(_currentPdfPath)
            && _pdfDocument.SignatureCount > 0
            && !_signedRewriteAllowed.Contains(_currentPdfPath);

#if REPEAT // SignedSaveAsHint(): built from MainWindow.xaml.DocumentSigningProtection.cs
        private string SignedSaveAsHint() => Loc.F("文件带有 {0} 个数字签名，修改原文件将使签名失效，仅可另存为新文件",
            _pdfDocument?.SignatureCount ?? 0);
#endif

        /// <summary>
        /// 带签名文件要改，先问一句。答是就在旁边复制一份、切到副本上，加载后重新进入这次修改。
        /// 返回 true 表示文件没带签名、可以直接改；返回 false 调用方就此打住。
        /// </summary>
#if REPEAT // GuardSignedRewrite(string,Action): built from MainWindow.xaml.DocumentSigningProtection.cs
        private bool GuardSignedRewrite(string feature, Action reenter)
        {
            if (!IsSignatureProtected) return true;
            var original = _currentPdfPath!;
            var answer = ThemedMessageBox.Show(this,
                Loc.F("此文件带有 {0} 个数字签名。{1}将修改文件并使签名失效，其他人打开时会显示「签名后文档被修改」。\n\n如需修改，请先另存副本，原文件和签名保持不变。", _pdfDocument!.SignatureCount, feature),
                Loc.T("文件带数字签名"), MessageBoxButton.YesNo, MessageBoxImage.Information,
                Loc.T("另存副本再修改"), Loc.T("取消"));
            if (answer != MessageBoxResult.Yes) return false;

            var directory = Path.GetDirectoryName(original) ?? ".";
            var name = Path.GetFileNameWithoutExtension(original);
            // Copy names, e.g. "a（副本）.pdf", then "a（副本 2）.pdf", "a（副本 3）.pdf".
            var copyPath = Path.Combine(directory, Loc.F("{0}（副本）.pdf", name));
            for (var number = 2; File.Exists(copyPath); number++)
                copyPath = Path.Combine(directory, Loc.F("{0}（副本 {1}）.pdf", name, number));
            try
            {
                // Copy does not overwrite. A file that appeared after the existence check makes it
                // throw, and the error is shown.
                File.Copy(original, copyPath);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, Loc.F("另存副本失败：{0}", ex.Message), Loc.T("文件带数字签名"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            WriteLog("[数字签名] 另存副本再修改：" + copyPath);
            // The copy is whitelisted before it loads, so the re-entered edit is not asked about
            // again.
            _signedRewriteAllowed.Add(copyPath);
            // The re-entry is stored with the copy's path so it is picked up once that file loads.
            _afterLoad = (copyPath, reenter);
            LoadPdf(copyPath);
            Toast.Show(Loc.T("已另存为副本，之后的修改都在副本上"), ToastKind.Info, null, null, 6000);
            // Returns false even when the copy succeeded: the caller stops here, and the edit
            // continues through the re-entry on the copy.
            return false;
        }
#endif
    }
}
