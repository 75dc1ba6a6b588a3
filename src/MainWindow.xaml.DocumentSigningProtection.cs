using PdfAnnotator.Localization;
using System;
using System.IO;
using System.Windows;
namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>
        /// A signed file is protected unless it is a copy this session made through
        /// GuardSignedRewrite.
        /// </summary>
#if REPEAT // IsSignatureProtected: built from MainWindow.Signature.cs
        private bool IsSignatureProtected => _pdfDocument != null
            && !string.IsNullOrEmpty(_currentPdfPath)
            && _pdfDocument.SignatureCount > 0
            && !_signedRewriteAllowed.Contains(_currentPdfPath);
#endif

        private string SignedSaveAsHint()
        {
            return Loc.F("文件带有 {0} 个数字签名，改原文件会让签名失效，只能另存为新文件", _pdfDocument?.SignatureCount ?? 0);
        }

        /// <summary>
        /// Returns true when the caller may rewrite the file now. On a signed file it copies the
        /// file to a free name, opens the copy and queues reenter to run once the copy has loaded.
        /// It returns false so the caller stops and the original stays untouched.
        /// </summary>
        private bool GuardSignedRewrite(string feature, Action reenter)
        {
            if (!IsSignatureProtected)
            {
                return true;
            }
            var original = _currentPdfPath;
            if (ThemedMessageBox.Show(this, Loc.F("这个文件带有 {0} 个数字签名。{1}会改写文件，签名会因此失效，别人打开时会看到「签名后文档被修改」。\n\n要修改的话，先另存一份副本，在副本上改；原文件和签名保持不动。",
                    _pdfDocument!.SignatureCount, feature), Loc.T("文件带数字签名"),
                    MessageBoxButton.YesNo, MessageBoxImage.Information,
                    Loc.T("另存副本再修改"), Loc.T("取消")) != MessageBoxResult.Yes)
            {
                return false;
            }
            var dir = Path.GetDirectoryName(original) ?? ".";
            var name = Path.GetFileNameWithoutExtension(original);
            var dest = Path.Combine(dir, Loc.F("{0}（副本）.pdf", name));
            // Numbering starts at 2, because the unnumbered name counts as the first copy.
            for (var i = 2; File.Exists(dest); i++)
            {
                dest = Path.Combine(dir, Loc.F("{0}（副本 {1}）.pdf", name, i));
            }
            try
            {
                File.Copy(original!, dest);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, Loc.F("另存副本失败：{0}", ex.Message), Loc.T("文件带数字签名"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            WriteLog("[数字签名] 另存副本再修改：" + dest);
            // Marks the copy as allowed before loading it, so reenter passes this guard instead of
            // asking again.
            _signedRewriteAllowed.Add(dest);
            _afterLoad = (dest, reenter);
            LoadPdf(dest);
            Toast.Show(Loc.F("已另存为「{0}」，接下来的修改都在副本上。", Path.GetFileName(dest)), ToastKind.Info);
            return false;
        }
    }
}
