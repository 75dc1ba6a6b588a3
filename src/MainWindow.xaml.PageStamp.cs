using PdfAnnotator.Annotations;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;
using PdfAnnotator.Stamp;
using System;
using System.IO;
using System.Linq;
using System.Windows;
namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>
        /// The flags keep stamping, ad cleaning and page editing from overlapping. Text boxes and
        /// annotations are saved before the dialog reads the file from disk.
        /// </summary>
#if REPEAT // StampButton_Click(object,RoutedEventArgs): built from MainWindow.Stamp.cs
        private async void StampButton_Click(object sender, RoutedEventArgs e)
        {
            if (_stampRunning || _adCleanRunning || _pageEditRunning)
            {
                return;
            }
            if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath) || string.IsNullOrEmpty(_currentFileHash))
            {
                ToastNeedDocument();
                return;
            }
            if (HasPendingPageChanges)
            {
                Toast.Warning(Loc.F("有{0}，请先保存或放弃再加页眉页脚", PendingPageChangesText()));
                return;
            }
            TextBoxLayer.CommitAll();
            SaveAnnotations(syncOcr: false, restartOcr: false);
            var path = _currentPdfPath!;
            var temp = path + ".stamp.tmp";
            var ctx = new StampContext(Path.GetFileNameWithoutExtension(path), DateTime.Now, ChapterLookup());
            // Keeps the preview page in range. With zero pages it falls back to 0.
            var previewPage = Math.Clamp(_cachedPageIndex, 0, Math.Max(0, _pages.Count - 1));
            var win = new StampWindow(path, temp, _pages.Count, previewPage, ctx, _settings.StampLast?.Clone())
            {
                Owner = this
            };
            // On a signed file the dialog can only save as a new file.
            if (IsSignatureProtected)
            {
                win.ForceSaveAs(SignedSaveAsHint());
            }
            if (win.ShowDialog() != true || win.ResultPath == null)
            {
                return;
            }
            if (win.Settings != null)
            {
                _settings.StampLast = win.Settings;
                SaveSettingsDelayed();
            }
            var summary = win.Removed
                ? Loc.T("已移除以前加的页眉页脚 / 水印。")
                : Loc.F("已在 {0} 页加上页眉页脚 / 水印。", win.StampedPages);
            _stampRunning = true;
            try
            {
                if (win.SaveAsNew)
                {
                    // The suffix names the copy: removal, watermark only (no header or footer), or
                    // header and footer.
                    SaveStampedCopy(path, temp, win.Removed ? Loc.T("（去页眉页脚）") : win.Settings is { HasHeaderFooter: false } ? Loc.T("（水印）") : Loc.T("（页眉页脚）"), summary);
                    return;
                }
                await ReplaceCurrentFileAsync(path, temp, Array.Empty<int>(), win.Removed ? Loc.T("去页眉页脚前") : Loc.T("加页眉页脚前"), Loc.T("页眉页脚 / 水印"), summary);
            }
            finally
            {
                _stampRunning = false;
            }
        }
#endif

        /// <summary>
        /// Maps a page index to the title of the last outline entry that starts at or before it.
        /// Example: entries at pages 0 and 5 give page 3 the first title and page 7 the second.
        /// Returns null when the outline has no usable entries.
        /// </summary>
        private Func<int, string?>? ChapterLookup()
        {
            var chapters = (DocumentOutlinePanel?.CurrentTree ?? Array.Empty<PdfOutlineNode>())
                .Where(n => n.PageIndex >= 0 && !string.IsNullOrWhiteSpace(n.Title))
                .OrderBy(n => n.PageIndex)
                .Select(n => (n.PageIndex, n.Title.Trim()))
                .ToList();
            if (chapters is not { Count: > 0 })
            {
                return null;
            }
            return page =>
            {
                string? current = null;
                foreach (var (start, title) in chapters)
                {
                    if (start > page)
                    {
                        break;
                    }
                    current = title;
                }
                return current;
            };
        }

        /// <summary>
        /// Moves the stamped temp file to a free name next to the original. The temp file is
        /// deleted if the move fails.
        /// </summary>
        private void SaveStampedCopy(string path, string temp, string suffix, string summary)
        {
            var dir = Path.GetDirectoryName(path) ?? ".";
            var name = Path.GetFileNameWithoutExtension(path);
            var dest = Path.Combine(dir, name + suffix + ".pdf");
            for (var i = 2; File.Exists(dest); i++)
            {
                dest = Path.Combine(dir, $"{name}{suffix} {i}.pdf");
            }
            try
            {
                File.Move(temp, dest);
            }
            catch (Exception ex)
            {
                try { File.Delete(temp); } catch { }
                ThemedMessageBox.Show(this, Loc.F("保存失败：{0}", ex.Message), Loc.T("页眉页脚 / 水印"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            WriteLog("[页眉页脚] 另存为 " + dest);
            LoadPdf(dest);
            Toast.Success(summary + Loc.F("已另存为「{0}」。", Path.GetFileName(dest)));
        }
    }
}
