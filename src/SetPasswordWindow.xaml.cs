/*
 * Runs the dialog that sets or changes the account's login password. The verification mode (none,
 * current password, or emailed code) is chosen from the profile that ShowAsync fetches.
 * SetVerification shows the matching panel. Input changes, busy changes and countdown ticks all
 * lead to UpdateButtons, which recomputes both buttons from the shared fields. A successful send
 * starts a one-second timer that blocks resending for ResendSeconds. On certain server error
 * codes, Save switches mode instead of closing. On success it stores the signed-out session count
 * and sets DialogResult true for ShowAsync to report.
 */
using PdfAnnotator.Licensing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>设置 / 修改登录密码。
/// 验证的三种形态（和 Web 端一样）：近期登录过 → 不验证；改密码 → 当前密码；
/// 没设过 → 邮箱验证码。形态跟账号当前状态走，客户端不替服务器做这个判断。</summary>
public partial class SetPasswordWindow : Window
{
    /// <summary>
    /// Seconds the send button stays disabled after a successful send; Tick counts down from here
    /// to 0.
    /// </summary>
    private const int ResendSeconds = 60;

    private readonly string _email;
    private Verification _verification;
    /// <summary>
    /// Ticks on the UI dispatcher, so Tick can update controls directly; it is stopped when the
    /// window closes.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Zero means no countdown is running, and UpdateButtons enables sending only at zero.
    /// </summary>
    private int _secondsLeft;
    private bool _codeSent;                        // 发过验证码、按钮改叫「重新发送」
    /// <summary>
    /// True while a server call is in flight; it disables both buttons, so a second send or save
    /// can't start, including through Enter in ConfirmInput.
    /// </summary>
    private bool _busy;

    /// <summary>保存成功后被别的设备顶掉的会话数，给外面的提示用。</summary>
    private int _signedOutSessions;

    public SetPasswordWindow(Account.Profile profile)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this, null);

        _email = profile.Email;
        _countdown.Tick += (_, _) => Tick();
        Closed += (_, _) => _countdown.Stop();

        Title = TitleText.Text = profile.HasPassword ? Loc.T("修改登录密码") : Loc.T("设置登录密码");
        SubtitleText.Text = profile.HasPassword
            ? Loc.F("修改 {0} 的登录密码。保存后，其他设备上的登录会失效。", _email)
            : Loc.F("给 {0} 设一个密码，之后可以用邮箱和密码登录，验证码登录照常可用。", _email);
        Placeholder.SetText(NewPasswordInput, Loc.F("新密码（至少 {0} 位）", 8));

        // A recent login skips verification entirely; otherwise an existing password is verified
        // with itself, and an account with no password falls back to an emailed code.
        SetVerification(profile.RecentLogin ? Verification.None
            : profile.HasPassword ? Verification.CurrentPassword
            : Verification.Code);

        // Focus waits for Loaded, so the input FirstInput picks for the chosen mode gets it once
        // the window is shown.
        Loaded += (_, _) => FirstInput().Focus();
    }

    /// <summary>弹出窗口。先拉一次资料拿状态；拿不到就提示一句，不带着空窗口去。</summary>
    public static async Task ShowAsync(Window owner)
    {
        var (result, profile) = await Account.GetProfileAsync();
        // On failure no dialog opens; the server message is shown, or a generic one when it is
        // null.
        if (!result.Ok || profile is null)
        {
            ThemedMessageBox.Show(owner, result.Message ?? Loc.T("服务器返回异常"), Loc.T("登录密码"),
                MessageBoxButton.OK, MessageBoxImage.Warning, null, null, null);
            return;
        }

        var dialog = new SetPasswordWindow(profile);
        // WPF throws when Owner is set to a window that has not been shown, hence the IsLoaded
        // check.
        if (owner.IsLoaded) dialog.Owner = owner;
        // Cancelling or closing yields false or null, and nothing is reported.
        if (dialog.ShowDialog() != true) return;

        Toast.Success(dialog._signedOutSessions > 0
            ? Loc.F("密码已保存，另外 {0} 台设备已退出登录", dialog._signedOutSessions)
            : Loc.T("密码已保存"), null, null);
    }

    /// <summary>三种形态的面板一次只亮一块。</summary>
    private void SetVerification(Verification verification)
    {
        _verification = verification;
        CurrentPasswordInput.Visibility = verification == Verification.CurrentPassword ? Visibility.Visible : Visibility.Collapsed;
        // The forgot link belongs to the current-password panel, so it copies that input's
        // visibility.
        ForgotLinkText.Visibility = CurrentPasswordInput.Visibility;
        CodeRow.Visibility = verification == Verification.Code ? Visibility.Visible : Visibility.Collapsed;
        // A mode change alters what VerificationFilled requires, so the buttons are recomputed.
        UpdateButtons();
    }

    /// <summary>
    /// The code box gets focus only once a code has been sent; before that the send button does,
    /// and with no verification focus goes straight to the new password.
    /// </summary>
    private UIElement FirstInput() => _verification switch
    {
        Verification.CurrentPassword => CurrentPasswordInput,
        Verification.Code => _codeSent ? CodeBox : SendCodeButton,
        _ => NewPasswordInput,
    };

    /// <summary>
    /// A code needs exactly 6 characters; CodeBox_PreviewTextInput keeps them digits.
    /// </summary>
    private bool VerificationFilled => _verification switch
    {
        Verification.CurrentPassword => CurrentPasswordInput.Password.Length > 0,
        Verification.Code => CodeBox.Text.Length == 6,
        _ => true,
    };

    private void UpdateButtons()
    {
        // Right after a send, _secondsLeft is 60, so the button is disabled and reads 重新发送 (60);
        // at 0 it re-enables as 重新发送.
        SendCodeButton.IsEnabled = !_busy && _secondsLeft == 0;
        SendCodeButton.Content = _secondsLeft > 0 ? Loc.F("重新发送 ({0})", _secondsLeft)
            : _codeSent ? Loc.T("重新发送") : Loc.T("获取验证码");

        // Whether the two new passwords match is checked only on save, not here.
        SaveButton.IsEnabled = !_busy && VerificationFilled
            && NewPasswordInput.Password.Length >= 8
            && ConfirmInput.Password.Length > 0;
    }

    private void Input_Changed(object sender, RoutedEventArgs e) => UpdateButtons();

    // 验证码必须是数字
    private void CodeBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    private void ConfirmInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter with Save enabled counts, so Enter cannot skip the length rules or fire while
        // busy.
        if (e.Key != Key.Enter || !SaveButton.IsEnabled) return;
        e.Handled = true;
        Save_Click(sender, e);
    }

    private void Forgot_Click(object sender, RoutedEventArgs e)
    {
        // Lets a user who forgot the current password continue with a code; clearing the status
        // removes any earlier error.
        SetVerification(Verification.Code);
        ShowStatus(null, false);
        SendCodeButton.Focus();
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        var result = await Account.SendCodeAsync(_email);
        // Busy is cleared before the result is checked, so the buttons come back on both paths.
        SetBusy(false);

        if (!result.Ok)
        {
            ShowStatus(result.Message, true);
            return;
        }

        _codeSent = true;
        ShowStatus(Loc.F("验证码已发到 {0}，10 分钟内有效。没收到的话看看垃圾邮件。", _email), false);

        // The countdown starts only after a successful send; after a failure the button stays
        // enabled for an immediate retry.
        _secondsLeft = ResendSeconds;
        _countdown.Start();
        UpdateButtons();
        CodeBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // 确认框这里只做个提醒、不发请求——省一趟往返，利索些。
        if (NewPasswordInput.Password != ConfirmInput.Password)
        {
            ShowStatus(Loc.T("两次输入的新密码不一样"), true);
            ConfirmInput.SelectAll();
            ConfirmInput.Focus();
            return;
        }

        SetBusy(true);
        // Only the credential for the current mode is sent; with None both are null.
        var (result, signedOut) = await Account.SetPasswordAsync(
            NewPasswordInput.Password,
            _verification == Verification.CurrentPassword ? CurrentPasswordInput.Password : null,
            _verification == Verification.Code ? CodeBox.Text : null);
        SetBusy(false);

        if (result.Ok)
        {
            // Stored before DialogResult, because setting DialogResult closes the window and
            // ShowAsync reads this value afterwards.
            _signedOutSessions = signedOut;
            DialogResult = true;
            return;
        }

        // 「近期登录」是入口判定、做到保存那一下可能已经过期，兜底跳到验证码；
        // 「输错了当前密码」给的是当前密码的面板，直接切过去，不让人对着验证码框干等。
        if (result.Error == "verification_required")
            SetVerification(Verification.Code);
        else if (result.Error == "wrong_current_password" && _verification == Verification.None)
            SetVerification(Verification.CurrentPassword);

        // Any other error keeps the mode; focus goes to the first input of whichever mode is now
        // active.
        ShowStatus(result.Message, true);
        FirstInput().Focus();
    }

    private void Tick()
    {
        // Clamping to 0 keeps the exact zero check in UpdateButtons true.
        if (--_secondsLeft <= 0)
        {
            _secondsLeft = 0;
            _countdown.Stop();
        }
        UpdateButtons();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Cursor = busy ? Cursors.Wait : null;
        UpdateButtons();
    }

    private void ShowStatus(string? message, bool error)
    {
        StatusText.Text = message ?? "";
        // A resource reference, so the colour follows theme changes.
        StatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            error ? "DangerColor" : "SecondaryTextColor");
        StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private enum Verification
    {
        None = 0,
        CurrentPassword = 1,
        Code = 2,
    }
}
