/*
 * Shows a modal prompt to fetch a missing model component and reports the result as the dialog
 * result. Ensure returns at once when the component is present; otherwise it opens the window. The
 * Download button runs ModelDownloader.DownloadAsync with a progress callback that drives the bar
 * and a status line fed by SpeedMeter. Success sets the dialog result to true, which closes the
 * window so that Ensure returns true. Cancel or close cancels the shared token source, and a
 * failure resets the buttons so that the user can retry.
 */
using System.Windows;
using System.Windows.Controls;


using PdfAnnotator.Localization;

namespace PdfAnnotator.Models;

/// <summary>「这一步需要下载 xxx MB」的窗口。<see cref="Ensure"/> 是给功能用的入口：模型已经在本机就什么都不显示，直接返回 true。
/// 下载本身在 <see cref="ModelDownloader"/>，这里只负责显示、取消和把失败说成人话。</summary>
public partial class ModelDownloadWindow : Window
{
    /// <summary>模型齐了就直接返回 true，否则弹窗问用户要不要现在下。</summary>
    public static bool Ensure(Window? owner, ModelComponent component, string purpose, string? note = null)
    {
        // Installed components never open a window, so calling Ensure before each use costs only
        // the directory check.
        if (component.IsInstalled)
            return true;

        var window = new ModelDownloadWindow(component, purpose, note);
        // Owner 要已经加载：拿没加载的窗口当 Owner 会抛异常。
        if (owner is not null && owner.IsLoaded)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog yields true only when DialogResult was set to true, which happens after a
        // successful download or when Manage finds the component installed. Cancel or close gives
        // false.
        return window.ShowDialog() == true;
    }

    private readonly ModelComponent _component;
    /// <summary>
    /// Non-null while a download runs. It is both the re-entry guard in Download_Click and the
    /// source that Closing and Cancel_Click cancel.
    /// </summary>
    private CancellationTokenSource? _download;

    public ModelDownloadWindow(ModelComponent component, string purpose, string? note = null)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        _component = component;
        TitleText.Text = Loc.F("需要下载「{0}」", component.Name);
        PurposeText.Text = purpose;

        var detail = Loc.F("约 {0}，只需下载一次。下载后在本机运行，你的文件不会上传。", FormatSize(component.TotalSize));
        if (!string.IsNullOrEmpty(note))
            detail += "\n" + note;
        DetailText.Text = detail;

        // Closing by any route, including setting DialogResult, cancels a running download. After
        // success it cancels a token whose work has already finished.
        Closing += (_, _) => _download?.Cancel();
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (_download is not null)
            return;
        _download = new CancellationTokenSource();
        DownloadButton.IsEnabled = false;
        CancelButton.Content = Loc.T("取消");
        ManageLink.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = Loc.T("正在连接…");

        SpeedMeter speed = new();
        // Progress created on the UI thread posts its callbacks back there, so they can touch
        // controls. The bar gets a 0–1 ratio, and a Total of 0 gives 0 rather than NaN.
        var progress = new Progress<ModelDownloadProgress>(p =>
        {
            Progress.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
            StatusText.Text = FormatProgress(p, speed.Update(p.Done));
        });

        try
        {
            await ModelDownloader.DownloadAsync(_component, progress, _download.Token);
            DialogResult = true;
        }
        catch (OperationCanceledException) when (_download.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A stall timeout also lands here: it cancels a linked token, not _download, so the
            // filter above lets it through. The user then sees a failure with Retry instead of a
            // silent close.
            Logger.LogError($"[模型] {_component.Id} 下载失败", ex);
            // Clearing the source lets the Retry click pass the guard and start again. The
            // downloader skips files already at their full size.
            _download = null;
            DownloadButton.IsEnabled = true;
            DownloadButton.Content = Loc.T("重试");
            CancelButton.Content = Loc.T("以后再说");
            ManageLink.Visibility = Visibility.Visible;
            Progress.Visibility = Visibility.Collapsed;
            StatusText.Text = Loc.F("下载失败：{0}", ex.Message) + "\n" + Loc.T("请检查网络后重试，已下载的部分会接着下。");
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _download?.Cancel();
        DialogResult = false;
    }

    private void Manage_Click(object sender, RoutedEventArgs e)
    {
        ModelManagerWindow.Show(this);
        // 用户可能在管理窗口里已经装好了。
        if (_component.IsInstalled)
            DialogResult = true;
    }

    /// <summary>
    /// Under 1 MiB the size is shown in whole KB, floored but at least 1: 500 bytes gives "1 KB"
    /// and 74012 gives "72 KB". Larger sizes are shown in rounded MB: 171866712 gives "164 MB".
    /// </summary>
    internal static string FormatSize(long bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024)} KB"
        : $"{bytes / 1024.0 / 1024:0} MB";

    /// <summary>进度文本：「1.2 / 3.0 MB · 0.5 MB/s」。速度在算出来之前不显示，别老显示「0 MB/s」吓人。</summary>
    internal static string FormatProgress(ModelDownloadProgress p, double bytesPerSecond)
    {
        // For example, 1258291 of 3145728 bytes gives "1.2 / 3.0 MB".
        var text = $"{p.Done / 1024.0 / 1024:0.0} / {p.Total / 1024.0 / 1024:0.0} MB";
        if (bytesPerSecond > 0)
            text += $" · {bytesPerSecond / 1024.0 / 1024:0.0} MB/s";
        return text;
    }

    /// <summary>下载速度：至少隔 1 秒才按实际收到的字节算一次，再和上次的结果平滑，免得数字上下乱跳。</summary>
    internal sealed class SpeedMeter
    {
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// -1 means there is no baseline yet, because 0 is a valid byte count.
        /// </summary>
        private long _markBytes = -1;
        private double _markTime;
        private double _speed;

        public double Update(long done)
        {
            var now = _clock.Elapsed.TotalSeconds;
            if (_markBytes < 0 || done < _markBytes)   // 刚进 / 重试，从这里另记
            {
                _markBytes = done;
                _markTime = now;
                return _speed;
            }

            var elapsed = now - _markTime;
            if (elapsed >= 1.0)                          // 至少攒够 1 秒再算一次，不要一有字节就刷新
            {
                var instant = (done - _markBytes) / elapsed;
                // The new rate is weighted 40%. For example, a first window of 2 MB in 1.2 s gives
                // 1.67 MB/s. A next window of 2.5 MB/s gives 0.6×1.67 + 0.4×2.5 ≈ 2.0 MB/s.
                _speed = _speed <= 0 ? instant : _speed * 0.6 + instant * 0.4;
                _markBytes = done;
                _markTime = now;
            }
            return _speed;
        }
    }
}
