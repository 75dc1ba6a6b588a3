using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

using PdfAnnotator.Updates;


namespace PdfAnnotator
{
    // 无边框关于对话框。
    public partial class AboutWindow : Window
    {
        private const string APP_NAME = "SyreVo";
        private const string COPYRIGHT_OWNER = "SyreVo";
        private const string COPYRIGHT_YEAR = "2024-2026";
        private const string CONTACT_EMAIL = "support@app.example";

        public AboutWindow()
        {
            InitializeComponent();
            WindowChromeHelper.Attach(this);
            WebsiteLink.NavigateUri = new Uri(Account.WebsiteUrl);
            WebsiteLinkText.Text = new Uri(Account.WebsiteUrl).Host.Replace("www.", "");
            VersionText.Text = Loc.F("版本 {0}", UpdateService.CurrentVersion);
            PreviewKeyDown += OnPreviewKeyDown;
        }

        // 按界面语言选中文或英文。
        private static string Text(string zh, string en)
        {
            return TranslationSource.Instance.IsChinese ? zh : en;
        }

        // Ctrl+Shift+U 在页脚打开本机授权码输入行。
        private System.Windows.Controls.TextBox? _codeBox;
        private System.Windows.Controls.TextBlock? _codeStatus;
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must be exactly Ctrl+Shift. Ctrl+Shift+Alt+U or plain Ctrl+U does not open
            // the row.
            if (e.Key != Key.U || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift))
            {
                return;
            }
            // PreviewKeyDown tunnels from the window down, so handling it here also stops the code
            // box itself from receiving the U key press.
            e.Handled = true; // 截住组合键，不再传给子控件
            ShowCodeInput();
        }

        // 不弹对话框，就地长在关于窗口的页脚里（那里本来只有第三方许可证和"好的"）。
        private void ShowCodeInput()
        {
            // The row is built only once per window. Pressing the combination again just refocuses
            // the existing box, so the footer never gets duplicate rows.
            if (_codeBox != null)
            {
                _codeBox.Focus(); // 已经开着，重按就把光标放回去
                return;
            }
            _codeBox = new TextBox
            {
                Padding = new Thickness(8, 6, 8, 6),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            };
            _codeBox.SetResourceReference(StyleProperty, "LearnTextBox");
            // Enter submits the same way as the button. Other keys go to the text box unchanged.
            _codeBox.KeyDown += (_, args) =>
            {
                if (args.Key == Key.Enter)
                {
                    Activate_Click();
                    args.Handled = true; // 回车已处理，不再往上传
                }
            };
            var confirm = new Button
            {
                Content = Text("提交", "Submit"),
                MinWidth = 64,
                Margin = new Thickness(8, 0, 0, 0),
            };
            confirm.SetResourceReference(StyleProperty, "LearnSecondaryButton");
            confirm.Click += (_, _) => Activate_Click();
            DockPanel.SetDock(confirm, Dock.Right);
            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            // The docked button must be added before the text box: the last DockPanel child fills
            // the remaining width, so this order makes the box stretch.
            row.Children.Add(confirm);
            row.Children.Add(_codeBox);
            _codeStatus = new TextBlock
            {
                Visibility = Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            };
            _codeStatus.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            _codeStatus.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeCaption");
            // 输入行与提示文字追加到页脚末尾
            FooterPanel.Children.Add(row);
            FooterPanel.Children.Add(_codeStatus);
            _codeBox.Focus();
        }

        private void Activate_Click()
        {
            bool ok;
            // Any exception from the activation call is reported in the status line and the row
            // stays open, so the user can retry; a false result is a wrong code, not a save
            // failure.
            try { ok = Entitlements.ActivateLocal(_codeBox!.Text); }
            catch (Exception ex)
            {
                Logger.LogError("保存本机授权失败", ex);
                ShowCodeStatus(Text("保存失败：", "Couldn't save: ") + ex.Message);
                return;
            }
            // On a wrong code the text is selected and focused again, so typing replaces the whole
            // entry instead of appending to it.
            if (!ok)
            {
                ShowCodeStatus(Text("不正确，请核对后重新输入（不区分大小写，横线可省略）", "That isn't right. Check it and try again (case doesn't matter, dashes are optional)."));
                _codeBox!.SelectAll();
                _codeBox.Focus();
                return;
            }
            // 成功就收起输入行，再弹窗告知
            var codeRow = _codeBox!.Parent as FrameworkElement;
            if (codeRow != null)
            {
                codeRow.Visibility = Visibility.Collapsed;
            }
            ThemedMessageBox.Show(this,
                Text("已永久开放 SyreVo 的全部功能，不需要登录，也不再联网验证。感谢一路以来的支持！",
                     "All SyreVo features are now permanently available, with no sign-in or online license check needed. Thank you for all your support!"),
                APP_NAME, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowCodeStatus(string text)
        {
            _codeStatus!.Text = text;
            _codeStatus.Visibility = Visibility.Visible;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ThirdPartyNotices_Click(object sender, RoutedEventArgs e)
        {
            // Fallback order: open the notices file if present, otherwise open the licenses
            // folder, otherwise warn that the installation is incomplete. Launch errors are only
            // logged.
            string dir = Path.Combine(AppContext.BaseDirectory, "licenses");
            string notices = Path.Combine(dir, "THIRD-PARTY-NOTICES.txt");
            try
            {
                if (File.Exists(notices))
                {
                    Process.Start(new ProcessStartInfo { FileName = notices, UseShellExecute = true });
                }
                else if (Directory.Exists(dir))
                {
                    Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
                }
                else
                {
                    ThemedMessageBox.Show(Loc.T("找不到第三方许可证文件（licenses 文件夹），请重新安装 SyreVo。"),
                        Loc.T("关于 SyreVo"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[关于] 打开第三方许可证失败: " + ex.Message);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The shell opens the URI with the system handler (browser or mail client). Marking
            // the event handled stops WPF from trying to navigate the window itself.
            Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
            e.Handled = true;
        }
    }
}
