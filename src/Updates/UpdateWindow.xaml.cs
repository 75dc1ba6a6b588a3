/*
 * Dialog that presents an available update and drives its download. The constructor fills in the
 * title, size, release date and localized notes from the manifest. Install_Click runs
 * DownloadAsync with a token source that both the Later button and closing the window cancel. On
 * success it stores the installer path and closes with a true result; on failure it resets the
 * controls for a retry. Skip saves the offered version in settings and closes with false.
 */
using System.Windows;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Updates;

public partial class UpdateWindow : Window
{
    private readonly UpdateManifest _update;
    /// <summary>
    /// Non-null while a download is running; Install_Click uses it as a re-entry guard and resets
    /// it to null after a failure so Retry can start again.
    /// </summary>
    private CancellationTokenSource? _download;

    /// <summary>下载成功之后的安装包路径。</summary>
    public string? InstallerPath { get; private set; }

    public UpdateWindow(UpdateManifest update)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        _update = update;

        TitleText.Text = Loc.F("OrchidNote {0} 可以更新了", update.Version);
        // Converts bytes to MiB for display; 31457280 bytes shows as 30.
        var mb = update.Size / 1024.0 / 1024.0;
        SubtitleText.Text = update.ReleasedAt is { } date
            ? Loc.F("当前版本 {0}，新版本 {1} MB，发布于 {2:d}", UpdateService.CurrentVersion, mb.ToString("0.#"), date.ToLocalTime().Date)
            : Loc.F("当前版本 {0}，新版本 {1} MB", UpdateService.CurrentVersion, mb.ToString("0.#"));
        var notes = update.NotesFor(TranslationSource.Instance.CurrentLanguage);
        NotesText.Text = notes;
        // Hides the notes box when the localized notes are empty.
        NotesBorder.Visibility = notes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Closing the window cancels a running download so it stops writing once the window is
        // gone.
        Closing += (_, _) => _download?.Cancel();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_download is not null) return;
        _download = new CancellationTokenSource();
        InstallButton.IsEnabled = false;
        LaterButton.Content = Loc.T("取消");
        SkipLink.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Visible;
        StatusText.Text = Loc.T("正在下载…");

        // A Progress<T> created on the UI thread posts its reports back to that thread, so the
        // handler can update controls directly.
        var progress = new Progress<double>(p =>
        {
            Progress.Value = p;
            StatusText.Text = Loc.F("正在下载… {0:0}%", p * 100);
        });
        try
        {
            InstallerPath = await UpdateService.DownloadAsync(_update, progress, _download.Token);
            DialogResult = true; // 调用方拿 InstallerPath 去启动安装器
        }
        catch (OperationCanceledException) when (_download.IsCancellationRequested)
        {
            // 用户关窗或点了取消：什么都不做。
        }
        catch (Exception ex)
        {
            Logger.LogError("[更新] 下载失败", ex);
            // Clearing the source lets the next click start a fresh download.
            _download = null;
            InstallButton.IsEnabled = true;
            InstallButton.Content = Loc.T("重试");
            LaterButton.Content = Loc.T("以后再说");
            SkipLink.Visibility = Visibility.Visible;
            Progress.Visibility = Visibility.Collapsed;
            StatusText.Text = Loc.F("下载失败：{0}", ex.Message) + "\n" + Loc.F("也可以到官网 {0} 下载新版安装包。", Account.WebsiteUrl);
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // Cancels the running download before closing; the Closing handler would also cancel it.
        _download?.Cancel();
        DialogResult = false;
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Saves the offered version as skipped before closing with false.
        SettingsManager.Instance.SkippedUpdateVersion = _update.Version;
        SettingsManager.Save();
        DialogResult = false;
    }
}
