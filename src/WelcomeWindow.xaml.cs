using System.Globalization;
using System.Windows;
using System.Windows.Input;
using PdfAnnotator.Licensing;

namespace PdfAnnotator;

/// <summary>
/// 账号创建成功后弹一次：询问显示名，并可在此处设置登录密码。密码可以留空
/// 直接点「完成」跳过。
/// 称呼会上报到账户服务，上报失败时提示错误、不关窗。
/// </summary>
public partial class WelcomeWindow : Window
{
    /// <summary>
    /// True while requests run; keeps Done disabled so the two calls are not sent twice.
    /// </summary>
    private bool _busy;

    public WelcomeWindow(string email)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        SubtitleText.Text = Localization.Loc.F("账号 {0} 已创建。", email);
        // 先把邮箱前缀填进去当默认称呼，焦点落在输入框上方便直接改
        NameBox.Text = Account.EmailPrefix(email);
        Placeholder.SetText(PasswordInput,
            Localization.Loc.F("密码（至少 {0} 位）", 8));
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
        // Runs once here because the TextChanged handler may not fire for the initial text.
        UpdateButtons();
    }

    public static void ShowWelcome(Window owner)
    {
        string? email = Account.Email;
        if (email == null)
        {
            // Without a signed-in email there is nothing to greet, so no dialog is shown.
            return;
        }

        WelcomeWindow dialog = new(email);
        if (owner != null && owner.IsLoaded)
        {
            dialog.Owner = owner;
        }
        dialog.ShowDialog();
    }

    /// <summary>
    /// Trimmed, so a name made only of spaces counts as empty and keeps Done disabled.
    /// </summary>
    private string DisplayName => NameBox.Text.Trim();

    private void UpdateButtons()
    {
        // 称呼不能为空，按字素计数最多 32 个
        bool nameOk = DisplayName.Length > 0
            && new StringInfo(DisplayName).LengthInTextElements <= 32;
        DoneButton.IsEnabled = !_busy && nameOk;
    }

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        StatusText.Visibility = Visibility.Collapsed;
        UpdateButtons();
    }

    private async void Done_Click(object sender, RoutedEventArgs e)
    {
        // Enter triggers the default button, so this guard repeats the enable check before any
        // work.
        if (!DoneButton.IsEnabled)
        {
            return;
        }
        string password = PasswordInput.Password;
        // Checking both boxes means a confirmation typed alone still fails the checks instead of
        // being silently ignored.
        bool setPassword = password.Length > 0 || ConfirmInput.Password.Length > 0;
        // 写了任何一个密码框才按密码处理；两个都空等于跳过
        if (setPassword && password.Length < 8)
        {
            // Length counts UTF-16 code units, not characters.
            ShowError(Localization.Loc.F("密码至少 {0} 位", 8), PasswordInput);
            return;
        }
        if (setPassword && password != ConfirmInput.Password)
        {
            ShowError(Localization.Loc.T("两次输入的密码不一样"), ConfirmInput);
            return;
        }

        SetBusy(true);
        // 先报称呼，成功了再设密码；任何一步失败都提示并留在窗口里
        ApiResult nameResult = await Account.SetDisplayNameAsync(DisplayName);
        // The password request reuses nameResult, so the check below reports whichever step
        // failed.
        if (nameResult.Ok && setPassword)
        {
            (nameResult, _) = await Account.SetPasswordAsync(password, null, null);
        }
        SetBusy(false);
        if (!nameResult.Ok)
        {
            // Focus goes to the field belonging to the step that most likely failed.
            ShowError(nameResult.Message, setPassword ? PasswordInput : (System.Windows.UIElement)NameBox);
            return;
        }

        // 设了密码就记上「用密码登录」
        if (setPassword)
        {
            SettingsManager.Instance.LoginWithPassword = true;
            SettingsManager.Save();
        }
        // The login preference is saved only after both requests succeed.
        DialogResult = true;
    }

    private void ShowError(string? message, System.Windows.UIElement focus)
    {
        StatusText.Text = message ?? "";
        StatusText.Visibility = string.IsNullOrEmpty(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
        focus.Focus();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Cursor = busy ? Cursors.Wait : null;
        UpdateButtons();
    }
}
