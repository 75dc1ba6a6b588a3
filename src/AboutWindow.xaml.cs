/*
 * Builds the about dialog, filling the website link, its short host text and the version text when
 * it is constructed. A hidden Ctrl+Shift+U shortcut adds a code entry row and a status line to the
 * footer, once per window. Enter or the submit button passes the typed code to
 * Entitlements.ActivateLocal, and the result appears in the status line or a message box. The
 * notices handler and the hyperlinks hand their targets to the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using PdfAnnotator.Localization;
using PdfAnnotator.Licensing;
using PdfAnnotator.Updates;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Key = System.Windows.Input.Key;

namespace PdfAnnotator;

/// <summary>
/// 「关于 SyreVo」窗口：版本号 · 官网链接 · 第三方许可证（打开本地 licenses 文件夹）· 版权。
/// </summary>
public partial class AboutWindow : CardWindow
{
    public AboutWindow()
    {
        InitializeComponent();
        WebsiteLink.NavigateUri = new Uri(Account.WebsiteUrl);
        WebsiteLinkText.Text = new Uri(Account.WebsiteUrl).Host.Replace("www.", "");
        VersionText.Text = Loc.F("版本 {0}", UpdateService.CurrentVersion);
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private const string APP_NAME = "SyreVo";
    private const string COPYRIGHT_OWNER = "SyreVo";
    private const string COPYRIGHT_YEAR = "2024-2026";
    private const string CONTACT_EMAIL = "support@notes-vendor.example";

    /// <summary>按当前界面语言取中文或英文字符串。</summary>
    private static string Text(string zh, string en)
        => global::PdfAnnotator.Localization.TranslationSource.Instance.IsChinese ? zh : en;

    /// <summary>在关于窗里按 Ctrl+Shift+U 输入授权码。</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers is compared for equality, so Control and Shift must be the only modifiers
        // held; Ctrl+Alt+Shift+U does not match.
        if (e.Key != Key.U || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift))
            return;

        // Marking the tunnelling preview event handled keeps the U keystroke from reaching the
        // focused control.
        e.Handled = true;
        ShowCodeInput();
    }

    private TextBox? _codeBox;
    private TextBlock? _codeStatus;

    private void ShowCodeInput()
    {
        // The row is built only on the first press; later presses just refocus the existing box,
        // so the footer never gets a second row.
        if (_codeBox != null)
        {
            _codeBox.Focus();
            return;
        }

        _codeBox = new TextBox
        {
            Padding = new Thickness(8, 6, 8, 6),
            FontFamily = new FontFamily("Consolas"),
        };
        _codeBox.SetResourceReference(StyleProperty, "LearnTextBox");
        // Enter submits the same way as the button.
        _codeBox.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                Activate_Click();
                args.Handled = true;
            }
        };

        var submit = new Button { Content = Text("提交", "Submit"), MinWidth = 64, Margin = new Thickness(8, 0, 0, 0) };
        submit.SetResourceReference(StyleProperty, "LearnSecondaryButton");
        submit.Click += (_, _) => Activate_Click();

        // The submit button is added first so it takes the right edge, and the text box, added
        // last, fills the remaining width.
        DockPanel.SetDock(submit, Dock.Right);
        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(submit);
        row.Children.Add(_codeBox);

        // Starts collapsed; ShowCodeStatus makes it visible the first time there is something to
        // report.
        _codeStatus = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _codeStatus.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        _codeStatus.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeCaption");

        FooterPanel.Children.Add(row);
        FooterPanel.Children.Add(_codeStatus);
        _codeBox.Focus();
    }

    private void Activate_Click()
    {
        bool ok;
        // _codeBox is non-null here because Activate_Click is reached only from handlers created
        // after the box is assigned in ShowCodeInput.
        try { ok = Entitlements.ActivateLocal(_codeBox!.Text); }
        catch (Exception ex)
        {
            // 写 config 失败时不退回成功态（否则用户只是这次能用，下次启动又要试用）
            Logger.LogError("保存本机授权失败", ex);
            ShowCodeStatus(Text("保存失败：", "Couldn't save: ") + ex.Message);
            return;
        }
        // A rejected code is selected and refocused so the user can overwrite it directly.
        if (!ok)
        {
            ShowCodeStatus(Text("不正确，请核对后重新输入（不区分大小写，横线可省略）",
                "That isn't right. Check it and try again (case doesn't matter, dashes are optional)."));
            _codeBox.SelectAll();
            _codeBox.Focus();
            return;
        }

        ((Panel)_codeBox.Parent).Visibility = Visibility.Collapsed;   // 激活后按钮区没意义了
        ThemedMessageBox.Show(this,
            Text("已永久开放 SyreVo 的全部功能，不需要登录，也不再联网验证。感谢一路以来的支持！",
                 "All SyreVo features are now permanently available, with no sign-in or online license check needed. Thank you for all your support!"),
            APP_NAME,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void ShowCodeStatus(string text)
    {
        _codeStatus!.Text = text;
        _codeStatus.Visibility = Visibility.Visible;
    }

    private void ThirdPartyNotices_Click(object sender, RoutedEventArgs e)
    {
        // The licenses folder is looked up next to the application's base directory.
        var folder = Path.Combine(AppContext.BaseDirectory, "licenses");
        var file = Path.Combine(folder, "THIRD-PARTY-NOTICES.txt");
        try
        {
            // Opens the notices file if present, otherwise the folder, otherwise shows a warning;
            // a failure to launch either one is only logged.
            if (File.Exists(file))
                Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = true });
            else if (Directory.Exists(folder))
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            else
                ThemedMessageBox.Show(Loc.T("找不到第三方许可证文件（licenses 文件夹），请重新安装 SyreVo。"),
                    Loc.T("关于 SyreVo"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Logger.Log("[关于] 打开第三方许可证失败: " + ex.Message);
        }
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the link with the default handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = e.Uri.AbsoluteUri,
            UseShellExecute = true
        });
        // Handled so the Hyperlink does not attempt its own navigation.
        e.Handled = true;
    }
}
