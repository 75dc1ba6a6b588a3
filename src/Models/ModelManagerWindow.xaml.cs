/*
 * Shows a dialog listing each catalog model component with its install state and one action button
 * that downloads, cancels or deletes it. BuildRows creates each row's controls once and keeps them
 * in a Row. Refresh rewrites a row from the component's disk state. OnAction decides what the
 * button does from the row's Download token first, then from installation. A non-null Download
 * token marks a running download, and closing the window cancels all of them.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Models;

public partial class ModelManagerWindow : Window
{
    private readonly List<Row> _rows = [];

    public static void Show(Window? owner)
    {
        var window = new ModelManagerWindow();
        // Attaches to the owner only when it is already loaded; otherwise the dialog centers on
        // screen.
        if (owner is { IsLoaded: true })
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Blocks until the dialog closes.
        window.ShowDialog();
    }

    public ModelManagerWindow()
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        BuildRows();
        // Cancelling here makes each pending OnAction finish through its cancellation handler.
        Closing += (_, _) =>
        {
            foreach (var row in _rows)
                row.Download?.Cancel();
        };
    }

    // 一次性搭好每行的控件，之后只改文字和按钮状态
    private void BuildRows()
    {
        foreach (var component in ModelCatalog.All)
        {
            var nameText = new TextBlock
            {
                Text = component.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = (double)FindResource("FontSizeBody"),
            };
            var descText = new TextBlock
            {
                Text = component.Description,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
                FontSize = (double)FindResource("FontSizeCaption"),
            };
            descText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            var statusText = new TextBlock
            {
                Margin = new Thickness(0, 4, 0, 0),
                FontSize = (double)FindResource("FontSizeCaption"),
            };
            statusText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            var progressBar = new ProgressBar
            {
                Height = 3,
                Margin = new Thickness(0, 6, 0, 0),
                Minimum = 0,
                Maximum = 1,
                BorderThickness = new Thickness(0),
                Visibility = Visibility.Collapsed,
            };
            progressBar.SetResourceReference(Control.BackgroundProperty, "BorderColor");
            progressBar.SetResourceReference(Control.ForegroundProperty, "TextColor");

            var actionButton = new Button
            {
                MinWidth = 72,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var textStack = new StackPanel();
            textStack.Children.Add(nameText);
            textStack.Children.Add(descText);
            textStack.Children.Add(statusText);
            textStack.Children.Add(progressBar);

            var dock = new DockPanel { Margin = new Thickness(14, 12, 14, 12) };
            DockPanel.SetDock(actionButton, Dock.Right);
            dock.Children.Add(actionButton);
            dock.Children.Add(textStack);

            var container = new Border { Child = dock };
            // _rows holds only earlier rows, so the first row gets no top separator and each later
            // one does.
            if (_rows.Count > 0)
            {
                container.BorderThickness = new Thickness(0, 1, 0, 0);
                container.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
            }
            RowsPanel.Children.Add(container);

            var row = new Row
            {
                Component = component,
                Status = statusText,
                Action = actionButton,
                Progress = progressBar,
            };
            // The lambda captures this row, so each button acts only on its own component.
            actionButton.Click += (_, _) => OnAction(row);
            _rows.Add(row);
            // Sets the initial text and button before the window is shown.
            Refresh(row);
        }
    }

    // 按当前磁盘状态刷新一行的文字和按钮
    private void Refresh(Row row)
    {
        var component = row.Component;
        // Every branch starts from the idle layout, so leftovers from a download or error state
        // are reset.
        row.Progress.Visibility = Visibility.Collapsed;
        row.Action.Visibility = Visibility.Visible;
        if (!component.IsInstalled)
        {
            row.Status.Text = Loc.F("未安装 · 约 {0}", ModelDownloadWindow.FormatSize(component.TotalSize));
            row.Action.Content = Loc.T("下载");
            row.Action.Style = (Style)FindResource("LearnPrimaryButton");
        }
        else if (component.IsInUserDirectory)
        {
            row.Status.Text = Loc.F("已安装 · {0}", ModelDownloadWindow.FormatSize(component.TotalSize));
            row.Action.Content = Loc.T("删除");
            row.Action.Style = (Style)FindResource("LearnSecondaryButton");
        }
        else
        {
            // 安装包自带的，删不动，只显示状态
            row.Status.Text = Loc.F("已安装（随安装包自带）· {0}", ModelDownloadWindow.FormatSize(component.TotalSize));
            // Hiding the button means OnAction never runs for a bundled component, so it cannot be
            // deleted from here.
            row.Action.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Async void because it is a click handler; every exception is caught below, so none escapes
    /// to the dispatcher.
    /// </summary>
    private async void OnAction(Row row)
    {
        // 下载进行中：这个按钮变成取消
        if (row.Download is { } running)
        {
            running.Cancel();
            return;
        }
        // No download is running, so an installed component's button means Delete.
        if (row.Component.IsInstalled)
        {
            Delete(row);
            return;
        }

        var cancel = new CancellationTokenSource();
        // Set before the await, so a second click reaches the cancel branch instead of starting a
        // parallel download.
        row.Download = cancel;
        row.Action.Content = Loc.T("取消");
        row.Action.Style = (Style)FindResource("LearnSecondaryButton");
        row.Progress.Value = 0;
        row.Progress.Visibility = Visibility.Visible;
        row.Status.Text = Loc.T("正在连接…");

        var speed = new ModelDownloadWindow.SpeedMeter();
        // Progress<T> captures the UI context here, so the callback can touch controls directly.
        var progress = new Progress<ModelDownloadProgress>(p =>
        {
            // For example, Done 50 of Total 200 gives 0.25; an unknown Total of 0 shows an empty
            // bar instead of dividing by zero.
            row.Progress.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
            row.Status.Text = ModelDownloadWindow.FormatProgress(p, speed.Update(p.Done));
        });
        try
        {
            await ModelDownloader.DownloadAsync(row.Component, progress, cancel.Token);
            // Cleared before Refresh so the next click is not treated as a cancel.
            row.Download = null;
            Refresh(row);
        }
        catch (OperationCanceledException) when (row.Download?.IsCancellationRequested == true)
        {
            // Reached only when this row's own token was cancelled, by the button or by closing.
            // Other cancellations go to the general handler.
            row.Download = null;
            // After closing, the window is no longer loaded, so the row is not redrawn.
            if (IsLoaded) Refresh(row);
        }
        catch (Exception ex)
        {
            Logger.LogError("[模型] " + row.Component.Id + " 下载失败", ex);
            row.Download = null;
            // Refresh restores the not-installed layout; the two lines after it then replace its
            // button label and status with the retry prompt and error.
            Refresh(row);
            row.Action.Content = Loc.T("重试");
            row.Status.Text = Loc.F("下载失败：{0}", ex.Message);
        }
    }

    private void Delete(Row row)
    {
        var component = row.Component;
        var result = ThemedMessageBox.Show(this,
            Loc.F("删除「{0}」？\n\n可以释放 {1} 磁盘空间，以后用到时会再提示下载。",
                component.Name, ModelDownloadWindow.FormatSize(component.TotalSize)),
            Loc.T("删除组件"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Anything but OK, including closing the box, leaves the component untouched.
        if (result != MessageBoxResult.OK) return;

        try
        {
            // Only IO and access errors are handled; any other exception propagates to the caller.
            ModelDownloader.Delete(component);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 模型被锁住时文件删不掉，提示重启后再删
            Logger.Log($"[模型] 删除 {component.Id} 失败: {ex.Message}");
            ThemedMessageBox.Show(this, Loc.T("组件正在使用中，请重启 OrchidNote 后再删除。"),
                Loc.T("删除组件"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Runs after a success or a handled failure, so the row shows whatever state remains on
        // disk.
        Refresh(row);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var dir = Path.Combine(AppPaths.DataDir, "models");
        try
        {
            // Created first so Explorer can open the folder even before any model was downloaded.
            Directory.CreateDirectory(dir);
            // The path is quoted so a directory containing spaces reaches Explorer as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure is only logged; the dialog stays as it is.
            Logger.Log($"[模型] 打开文件夹失败: {ex.Message}");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Groups one component with the controls that Refresh and OnAction update for it.
    /// </summary>
    private sealed class Row
    {
        public required ModelComponent Component;
        public required TextBlock Status;
        public required Button Action;
        public required ProgressBar Progress;
        /// <summary>
        /// Non-null only while that row's download is in progress.
        /// </summary>
        public CancellationTokenSource? Download;
    }
}
