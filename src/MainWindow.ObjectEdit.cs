using PdfAnnotator.Annotations;
using PdfAnnotator.Controls;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.Models;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using Color = System.Windows.Media.Color;
using RadioButton = System.Windows.Controls.RadioButton;
using MessageBox = PdfAnnotator.ThemedMessageBox;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        #region 编辑对象（原版式编辑）

        private void InitObjectEdit()
        {
            // A dropped image is placed at its center. An armed image also passes the size it was
            // drawn at.
            ObjectEditLayer.ImageDropped = (page, data, center) => InsertObjectImageAsync(page, data, center);
            ObjectEditLayer.ArmedImagePlaced = (page, data, center, size) => InsertObjectImageAsync(page, data, center, 0, size);
            ObjectEditLayer.DeleteSameRequested = () => _ = DeleteSameOnAllPagesAsync();
            ObjectEditSession.CurrentChanged += () =>
            {
                var s = ObjectEditSession.Current;
                // Handlers are attached to each new current session so the bar follows its state
                // and selection.
                if (s != null) { s.StateChanged += UpdateObjectEditBar; s.SelectionChanged += UpdateObjectEditBar; }
                UpdateObjectEditBar();
            };
            ObjectEditSession.ToolActiveChanged += UpdateObjectEditBar;
        }

        private bool IsObjectEditActive => ObjectEditSession.ToolActive;

        private void ObjectEditMode_Checked(object sender, RoutedEventArgs e)
        {
            // The previous tool is remembered unless it is ObjectEdit itself, so restoring never
            // lands back on this mode.
            if (_lastClickedTool != "ObjectEdit") _toolBeforeObjectEdit = _lastClickedTool;
            if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath))
            { ToastNeedDocument(); Dispatcher.BeginInvoke(new Action(RestoreToolAfterObjectEdit)); return; }
            if (RejectToolIfProtected()) return;
            // The signed-file guard runs only when a new session would start for this file. Its
            // retry callback re-checks the mode.
            if (ObjectEditSession.Current?.Path != _currentPdfPath && !GuardSignedRewrite(Loc.T("编辑模式"), () => ObjectEditMode.IsChecked = true))
            { Dispatcher.BeginInvoke(new Action(RestoreToolAfterObjectEdit)); return; }
            _isMoveMode = false;
            _isTextSelectionMode = false;
            _isEraserMode = false;
            _isHighlighter = false;
            _isRectMode = false;
            ExitRegionAskTool();
            HideAllOptionPanels();
            _lastClickedTool = "ObjectEdit";
            UpdateInkMode();   // 笔迹交互在编辑对象模式下关闭
            TextBoxLayer.CommitAll();   // 正文文本框与编辑对象的命中互斥；批注文本框随批注层保留

            if (ObjectEditSession.Current?.Path != _currentPdfPath)
            {
                try { ObjectEditSession.Start(_currentPdfPath!); }
                catch (Exception ex)
                {
                    WriteLog($"[对象编辑] 打开失败: {ex}");
                    MessageBox.Show(this, Loc.F("无法编辑此文件的对象：{0}", ex.Message), Loc.T("编辑对象"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    Dispatcher.BeginInvoke(new Action(RestoreToolAfterObjectEdit)); return;
                }
                // 首次使用给一次提示：到底是在改正文还是在做覆盖
                var settings = SettingsManager.Instance;
                // The tips list is created on first use.
                var shown = settings.TipsShown ??= new();
                if (!shown.Contains("objectEdit"))
                {
                    shown.Add("objectEdit");
                    // Saved at once so the tip appears only once, even if the app exits before the
                    // next save.
                    SettingsManager.Save();
                    Toast.Show(Loc.T("拖动对象移动，Delete 删除，双击文字修改"), durationMs: 6000);
                }
            }
            ObjectEditSession.SetToolActive(true);
            UpdateObjectEditBar();
        }

        private void ObjectEditMode_Unchecked(object sender, RoutedEventArgs e)
        {
            // 切走工具前先提交正在编辑的文字，避免丢掉最后的输入
            ObjectEditLayer.CommitAllTextEdits();
            ObjectEditLayer.ArmAddText(false);
            ObjectEditLayer.DisarmImage();
            ObjectEditSession.Current?.ClearSelection();
            ObjectEditSession.SetToolActive(false);
            // While ending or saving, the session is left alone; that path ends it itself.
            if (_objectEditEnding || _objectEditSaving) return;
            // 会话没有改动：关工具就直接结束会话
            var s = ObjectEditSession.Current;
            // A dirty session stays open so its changes can still be saved or discarded from the
            // bar.
            if (s != null && !s.IsDirty) ObjectEditSession.End();
            UpdateObjectEditBar();
        }

        private void EndObjectEdit(bool restoreTool)
        {
            // Checking the restored tool unchecks this mode, which runs the Unchecked handler.
            // This flag makes that handler skip ending the session again.
            _objectEditEnding = true;
            try
            {
                ObjectEditLayer.CommitAllTextEdits();
                ObjectEditLayer.DisarmImage();
                ObjectEditSession.End();
                // If the mode is still checked and restoreTool is false, the tool stays active.
                if (ObjectEditMode.IsChecked == true)
                {
                    if (restoreTool) RestoreToolAfterObjectEdit();
                }
                else ObjectEditSession.SetToolActive(false);
            }
            finally { _objectEditEnding = false; }
            UpdateObjectEditBar();
        }

        private void RestoreToolAfterObjectEdit()
        {
            // An unknown or empty previous tool falls back to text selection.
            RadioButton target = _toolBeforeObjectEdit switch
            {
                "Pen" => PenMode,
                "Highlighter" => HighlighterMode,
                "Rect" => RectMode,
                "TextBox" => TextBoxMode,
                "Eraser" => EraserMode,
                "RegionAsk" => RegionAskMode,
                _ => TextSelectMode
            };
            // Updated before checking the target, so ObjectEdit is not left as the last clicked
            // tool.
            if (_lastClickedTool == "ObjectEdit") _lastClickedTool = _toolBeforeObjectEdit;
            target.IsChecked = true;
        }

        private void EditUndo()
        {
            var s = ObjectEditSession.Current;
            if (s != null && s.CanUndo) s.Undo();
            UpdateObjectEditBar();
        }
        private void EditRedo()
        {
            var s = ObjectEditSession.Current;
            if (s != null && s.CanRedo) s.Redo();
            UpdateObjectEditBar();
        }

        private void UpdateObjectEditBar()
        {
            var s = ObjectEditSession.Current;
            // 没有会话也没有待保存的改动时隐藏编辑栏
            bool pending = HasPendingPageChanges;
            ObjectEditBar.Visibility = s != null || pending ? Visibility.Visible : Visibility.Collapsed;
            if (ObjectEditBar.Visibility != Visibility.Visible) return;
            // 工具未激活时只保留状态和保存/放弃按钮
            bool active = ObjectEditSession.ToolActive && s != null;
            // Status priority: saving first, then pending changes, then the plain mode label.
            ObjectEditStatusText.Text = _objectEditSaving ? Loc.T("正在保存")
                : pending ? PendingPageChangesText()
                : Loc.T("编辑模式");
            bool idle = !_objectEditSaving;
            var actVis = active ? Visibility.Visible : Visibility.Collapsed;
            ObjectEditAddTextButton.Visibility = actVis;
            ObjectEditInsertButton.Visibility = actVis;
            ObjectEditDeleteButton.Visibility = actVis;
            ObjectEditDeleteSameButton.Visibility = actVis;
            ObjectEditUndoButton.Visibility = actVis;
            ObjectEditRedoButton.Visibility = actVis;
            ObjectEditUndoButton.IsEnabled = idle && s?.CanUndo == true;
            ObjectEditRedoButton.IsEnabled = idle && s?.CanRedo == true;
            ObjectEditDeleteButton.IsEnabled = idle && s != null && s.SelectedKeys.Count > 0;
            // Delete-same stays disabled while a search is running, so searches never overlap.
            ObjectEditDeleteSameButton.IsEnabled = idle && !_deleteSameRunning && s != null && s.SelectedKeys.Count > 0;
            ObjectEditInsertButton.IsEnabled = idle;
            ObjectEditAddTextButton.IsEnabled = idle;
            ObjectEditSaveButton.IsEnabled = idle && pending;
            ObjectEditDiscardButton.IsEnabled = idle;
        }

        private void ObjectEditUndo_Click(object sender, RoutedEventArgs e) => EditUndo();
        private void ObjectEditRedo_Click(object sender, RoutedEventArgs e) => EditRedo();
        private void ObjectEditDelete_Click(object sender, RoutedEventArgs e) => ObjectEditLayer.DeleteSelection();
        private void ObjectEditDeleteSame_Click(object sender, RoutedEventArgs e) => _ = DeleteSameOnAllPagesAsync();

        /// <summary>删除所有页面上与选中对象相同的内容，作为当前会话的一步，可撤销</summary>
#if REPEAT // DeleteSameOnAllPagesAsync(): built from MainWindow.PageEditHelpers.cs
        private async Task DeleteSameOnAllPagesAsync()
        {
            var session = ObjectEditSession.Current;
            // Guard against re-entry and against changing the session while it saves.
            if (session == null || _deleteSameRunning || _objectEditSaving) return;
            if (ObjectEditLayer.SelectedOriginals() is not (int cur, List<int> curObjects)) { Toast.Show(Loc.T("请先选中页面上的对象")); return; }
            _deleteSameRunning = true;
            UpdateObjectEditBar();
            try
            {
                string path = session.Path;
                var byPage = await Task.Run(() => PdfCleaner.FindSame(path, cur, curObjects));
                if (session != ObjectEditSession.Current) return;   // 这期间换了会话就丢弃结果
                // The current page's selected objects are always removed, even if the search did
                // not report them, and none are added twice.
                if (!byPage.TryGetValue(cur, out var pageRemove)) byPage[cur] = pageRemove = new();
                foreach (int o in curObjects) if (!pageRemove.Contains(o)) pageRemove.Add(o);

                session.RemoveAcross(byPage);
                // The count includes the current page. Matches on 3 other pages give 4, and
                // exactly 1 means only this page.
                Toast.Success(byPage.Count - 1 > 0
                    ? Loc.F("已在 {0} 页删除，Ctrl+Z 撤销", byPage.Count)
                    : Loc.T("其他页面没有相同内容，仅删除了本页"));
            }
            catch (Exception ex)
            {
                WriteLog($"[对象编辑] 所有页删除失败: {ex}");
                Toast.Warning(Loc.T("查找失败"));
            }
            finally { _deleteSameRunning = false; UpdateObjectEditBar(); }
        }
#endif

        private void ObjectEditAddText_Click(object sender, RoutedEventArgs e)
        {
            ObjectEditLayer.DisarmImage();   // 一次只武装一个：从贴图改点文字就撤掉贴图
            // 只是置"待放置"，下一次左键点击写文本框（看上去什么都没发生，先说明）
            ObjectEditLayer.ArmAddText(true);
            Toast.Show(Loc.T("点击页面放置文字，按 Esc 取消"));
        }

        #endregion
    }
}
