using System;
using System.IO;
using System.Linq;
using System.Windows;
using PdfAnnotator.Annotations;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;
using PdfAnnotator.Stamp;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        private async void StampButton_Click(object sender, RoutedEventArgs e)
        {
            // Only one stamp, ad-clean or page-edit job runs at a time, so a click while one is
            // running does nothing.
            if (_stampRunning || _adCleanRunning || _pageEditRunning) return;
            if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath) || string.IsNullOrEmpty(_currentFileHash)) { ToastNeedDocument(); return; }
            if (BlockIfProtected()) return;
            if (HasPendingPageChanges)
            {
                Toast.Warning(Loc.F("存在{0}，请先保存或放弃后再添加页眉页脚", PendingPageChangesText()));
                return;
            }

            // Open text boxes are committed and annotations saved before the dialog builds its
            // temp file, so those edits are already written.
            TextBoxLayer.CommitAll();
            SaveAnnotations();
            var outlineFile = _currentPdfPath;
            // The temp file sits next to the original, e.g. "a.pdf" gives "a.pdf.stamp.tmp".
            var temp = outlineFile + ".stamp.tmp";
            var context = new StampContext(Path.GetFileNameWithoutExtension(outlineFile), System.DateTime.Now, ChapterLookup());
            // Clamps the current page into range; with zero pages the upper bound stays 0, so the
            // dialog opens on page 0.
            var startPage = Math.Clamp(_cachedPageIndex, 0, Math.Max(0, _pages.Count - 1));
            var win = new StampWindow(outlineFile, temp, _pages.Count, startPage, context, _settings.StampLast?.Clone()) { Owner = this };
            // For signed files the dialog only allows saving as a new file.
            if (IsSignatureProtected) win.ForceSaveAs(SignedSaveAsHint());
            if (win.ShowDialog() != true || win.ResultPath == null) return;

            if (win.Settings != null)
            {
                _settings.StampLast = win.Settings;
                SaveSettingsDelayed();
            }

            var summary = win.Removed
                ? Loc.T("已移除页眉页脚 / 水印")
                : Loc.F("已在 {0} 页加上页眉页脚 / 水印", win.StampedPages);
            // The flag is set only after the dialog closes, and the finally block clears it even
            // if saving throws.
            _stampRunning = true;
            try
            {
                if (win.SaveAsNew)
                {
                    // The copy's suffix names what happened: removal, watermark only (settings
                    // without header or footer), or header and footer.
                    var suffix = win.Removed ? Loc.T("（去页眉页脚）")
                        : win.Settings is { HasHeaderFooter: false } ? Loc.T("（水印）") : Loc.T("（页眉页脚）");
                    SaveStampedCopy(outlineFile, temp, suffix, summary);
                }
                else await ReplaceCurrentFileAsync(outlineFile, temp, [],
                    win.Removed ? Loc.T("去页眉页脚前") : Loc.T("加页眉页脚前"), Loc.T("页眉页脚 / 水印"), summary);
            }
            finally { _stampRunning = false; }
        }

        /// <summary>
        /// Returns null when the outline has no entry with a page and a title. Otherwise it maps a
        /// page to the title of the last entry starting at or before it. With entries at pages 0
        /// and 5, page 3 gives the first title and page 5 the second.
        /// </summary>
#if REPEAT // ChapterLookup(): built from MainWindow.xaml.PageStamp.cs
        private Func<int, string?>? ChapterLookup()
        {
            var chapters = (DocumentOutlinePanel?.CurrentTree ?? [])
                .Where(n => n.PageIndex >= 0 && !string.IsNullOrWhiteSpace(n.Title))
                .OrderBy(n => n.PageIndex)
                .Select(n => (n.PageIndex, Title: n.Title.Trim()))
                .ToList();
            if (chapters.Count == 0) return null;
            return page =>
            {
                string? title = null;
                foreach (var (index, chapterTitle) in chapters)
                {
                    // Stopping early depends on the ascending order above. Among entries on the
                    // same page, the last one wins.
                    if (index > page) break;
                    title = chapterTitle;
                }
                return title;
            };
        }
#endif

#if REPEAT // SaveStampedCopy(string,string,string,string): built from MainWindow.xaml.PageStamp.cs
        private void SaveStampedCopy(string path, string temp, string suffix, string summary)
        {
            var directory = Path.GetDirectoryName(path) ?? ".";
            var name = Path.GetFileNameWithoutExtension(path);
            var copyPath = Path.Combine(directory, name + suffix + ".pdf");
            // Never overwrites: "a（水印）.pdf" is followed by "a（水印） 2.pdf", then "a（水印） 3.pdf".
            for (var number = 2; File.Exists(copyPath); number++)
                copyPath = Path.Combine(directory, $"{name}{suffix} {number}.pdf");
            try
            {
                File.Move(temp, copyPath);
            }
            catch (Exception ex)
            {
                // A failed move leaves no temp file behind. Delete errors are swallowed so the
                // move error is the one shown.
                try { File.Delete(temp); } catch { }
                ThemedMessageBox.Show(this, Loc.F("保存失败：{0}", ex.Message), Loc.T("页眉页脚 / 水印"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            WriteLog("[页眉页脚] 另存为 " + copyPath);
            LoadPdf(copyPath);
            Toast.Success(summary + Loc.T("，已另存为副本"));
        }
#endif
    }
}
