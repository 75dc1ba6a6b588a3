/*
 * Runs a modal sign-in dialog where the user enters an email and then either requests a six-digit
 * code or types a password. A newly created account then gets an optional profile step to set a
 * display name and password. ShowLogin builds the window, applies the caption and texts, and
 * blocks on ShowDialog. It reports success only if a login set _loggedIn. Handlers change shared
 * flags (_busy, _sending, _secondsLeft, _codeSentTo, _passwordMode) and then call UpdateButtons,
 * which derives every button's state from them, while a one-second timer drives the resend
 * countdown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>登录 / 注册窗口：邮箱 + 验证码，或账号密码。</summary>
    public partial class LoginWindow : CardWindow
    {
        /// <summary>
        /// Length of the local resend cooldown, and also the upper bound accepted for a wait time
        /// reported by the server.
        /// </summary>
        private const int ResendSeconds = 60;

        private static readonly Regex EmailPattern =
            new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        /// <summary>倒计时的刷新，每秒一次。</summary>
        private readonly DispatcherTimer _countdown = new DispatcherTimer
        { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>剩余秒数；大于 0 时"获取验证码"按钮不可用。</summary>
        private int _secondsLeft;

        /// <summary>网络请求期间为 true，冻结登录按钮避免重复提交。</summary>
        private bool _busy;

        /// <summary>发信请求在途：期间"获取验证码"按钮不可用。</summary>
        private bool _sending;

        /// <summary>已成功发出验证码的邮箱（为 null 时按钮显示"获取验证码"，否则显示"重新发送"）。</summary>
        private string _codeSentTo;

        /// <summary>true = 当前处于密码登录模式。</summary>
        private bool _passwordMode;

        /// <summary>调用方指定的窗口标题（AI 登录提示会传入）。</summary>
        private string _customTitle;

        /// <summary>登录成功（验证码或密码）后置 true，用于区分「带着令牌关闭」与「在登录前关闭」。</summary>
        private bool _loggedIn;

        /// <summary>切换到资料步骤后置 true：下一次高度变化时把顶边上移变化量的一半，
        /// 让卡片保持垂直居中。</summary>
        private bool _recenterOnResize;

        public LoginWindow()
        {
            // Must run first, because every following line uses controls defined in the XAML.
            InitializeComponent();
            PasswordInput.PlaceholderText = Loc.T("密码");
            PasswordInput.PasswordChanged += (_, __) => UpdateButtons();
            PasswordInput.KeyDown += PasswordInput_KeyDown;
            NewPasswordInput.PlaceholderText = Loc.F("密码（至少 {0} 位）", 8);
            NameBox.MaxLength = 32;
            // Paste does not go through PreviewTextInput, so this handler is the only filter that
            // keeps pasted non-digits out of the code box.
            DataObject.AddPastingHandler(CodeBox, CodeBox_Pasting);
            _countdown.Tick += (_, __) => Tick();
            // Stopping the timer on close keeps Tick from updating a window that is already gone.
            Closed += (_, __) => _countdown.Stop();
            Loaded += (_, __) => EmailBox.Focus();
            SizeChanged += OnSizeSettled;
            // Starts in the mode saved after the last successful login; SetMode also sets the
            // title and the initial button state.
            SetMode(SettingsManager.Instance.LoginWithPassword);
        }

        /// <summary>
        /// 弹出登录窗口（模态）。登录成功返回 true；用户取消或关闭返回 false。
        /// </summary>
        public static bool ShowLogin(Window owner, string title = null, string intro = null, string laterText = null)
        {
            var win = new LoginWindow();
            // The owner is attached only once it is loaded; otherwise the dialog centers on the
            // screen instead.
            if (owner != null && owner.IsLoaded) win.Owner = owner;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.Configure(title, intro, laterText);
            win.ShowDialog();
            // A closed dialog without a login counts as cancel, and the trial notice is shown only
            // after the dialog has closed.
            if (!win._loggedIn) return false;
            ShowTrialResult();
            return true;
        }

        /// <param name="title">可选，自定义标题（默认 "登录 / 注册"）。</param>
        /// <param name="intro">可选，标题下方的说明文字（说明为什么弹出）。</param>
        /// <param name="laterText">可选，底部关闭链接的文字。null = 隐藏。</param>
        private void Configure(string title, string intro, string laterText)
        {
            _customTitle = title;
            UpdateTitle();
            IntroText.Text = intro ?? "";
            IntroText.Visibility = intro != null ? Visibility.Visible : Visibility.Collapsed;
            LaterText.Text = laterText ?? "";
            LaterLink.Visibility = laterText != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>登录即自动开通试用后给个提示，在登录窗口关闭后弹出。</summary>
        private static void ShowTrialResult()
        {
            var trial = Account.LastLoginTrial;
            if (trial == null) return;
            switch (trial.Status)
            {
                // The when-clause means a granted status without an end time falls through
                // silently, as does any status other than the two handled here.
                case "granted" when trial.EndsAt is long endsAt:
                    // Days are rounded from seconds remaining, so 7 days plus 2 hours gives 7.08,
                    // which becomes 7. Anything under half a day would round to 0, which Max
                    // raises to 1.
                    int days = Math.Max(1, (int)Math.Round((endsAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400.0));
                    Toast.Show(Loc.F("已开通 {0} 天 Pro 版试用，有效期至 {1:yyyy-MM-dd}", days, DateTimeOffset.FromUnixTimeSeconds(endsAt).LocalDateTime),
                               ToastKind.Success, durationMs: 8000);
                    break;
                case "machine_used":
                    Toast.Show(Loc.T("此设备已使用过试用，新账号不再赠送"), ToastKind.Info, durationMs: 8000);
                    break;
            }
        }

        // ---- 协议链接（打开官网） ----

        private void Terms_Click(object sender, RoutedEventArgs e) => OpenUrl(Account.TermsUrl);
        private void Privacy_Click(object sender, RoutedEventArgs e) => OpenUrl(Account.PrivacyUrl);

        private static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the shell so the default browser opens it; a
            // failure is only logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Logger.Log("[账号] 打开 " + url + " 失败: " + ex.Message); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // ---- 界面状态 ----

        private string Email => EmailBox.Text.Trim();
        private bool EmailValid => EmailPattern.IsMatch(Email);

        private void UpdateTitle()
        {
            // A caller-supplied title always wins over the mode-based default.
            TitleText.Text = _customTitle ?? (_passwordMode ? Loc.T("登录") : Loc.T("登录或注册"));
            Title = TitleText.Text;
        }

        private void UpdateButtons()
        {
            // Sending needs all four conditions at once: not logging in, no send in flight,
            // countdown finished, and a valid-looking email.
            SendCodeButton.IsEnabled = !_busy && !_sending && _secondsLeft == 0 && EmailValid;
            // While counting down, the label shows the remaining seconds. Afterwards it says
            // "resend" only if a send was started and not rolled back by a failure.
            SendCodeButton.Content = _secondsLeft > 0 ? Loc.F("重新发送 ({0})", _secondsLeft)
                : _codeSentTo == null ? Loc.T("获取验证码") : Loc.T("重新发送");
            // In code mode exactly six characters are required; the input filters ensure these can
            // only be digits.
            LoginButton.IsEnabled = !_busy && EmailValid && (_passwordMode ? PasswordInput.Password.Length > 0 : CodeBox.Text.Length == 6);
        }

        private void SetMode(bool password)
        {
            _passwordMode = password;
            PasswordInput.Visibility = password ? Visibility.Visible : Visibility.Collapsed;
            CodeRow.Visibility = password ? Visibility.Collapsed : Visibility.Visible;
            SwitchModeText.Text = password ? Loc.T("用验证码登录") : Loc.T("用密码登录");
            UpdateTitle();
            // Clears any message left over from the other mode.
            ShowStatus(null, false);
            UpdateButtons();
        }

        // 各输入框的 Enter 逐个接上，让回车直接进入对应的下一步。

        private void SwitchMode_Click(object sender, RoutedEventArgs e)
        {
            SetMode(!_passwordMode);
            // Moves focus to the first field that still needs input after switching.
            if (!EmailValid) EmailBox.Focus();
            else if (_passwordMode) PasswordInput.FocusInput();
            else CodeBox.Focus();
        }

        private void Input_TextChanged(object sender, TextChangedEventArgs e) => UpdateButtons();

        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateButtons();
            // Auto-submits as soon as six digits arrive, typed or pasted. The IsEnabled check
            // stops this while a login is running or the email is invalid.
            if (CodeBox.Text.Length == 6 && LoginButton.IsEnabled) Login_Click(sender, e);
        }

        private void PasswordInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
            {
                e.Handled = true;
                Login_Click(sender, e);
            }
        }

        /// <summary>
        /// Rejects any typed input that contains a non-digit character.
        /// </summary>
        private void CodeBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = !e.Text.All(char.IsDigit);

        private void CodeBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // The default paste is always cancelled and replaced by the digits only, so "Code: 12
            // 34-56" becomes "123456". Digits past six are dropped, and text without digits leaves
            // the box unchanged.
            e.CancelCommand();
            if (!(e.DataObject.GetData(DataFormats.UnicodeText) is string text)) return;
            string digits = new string(text.Where(char.IsDigit).Take(6).ToArray());
            if (digits.Length == 0) return;
            CodeBox.Text = digits;
            CodeBox.CaretIndex = digits.Length;
        }

        private void EmailBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Enter moves to the password field in password mode. In code mode it sends a code if
            // sending is allowed, or jumps to the code box when a code is already pending for this
            // same address.
            if (_passwordMode) PasswordInput.FocusInput();
            else if (SendCodeButton.IsEnabled) SendCode_Click(sender, e);
            else if (_codeSentTo == Email) CodeBox.Focus();
        }

        private void CodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
            {
                e.Handled = true;
                Login_Click(sender, e);
            }
        }

        private async void SendCode_Click(object sender, RoutedEventArgs e)
        {
            // This guard matters because Enter in the email box also calls this method, bypassing
            // the button's own enabled state.
            if (!SendCodeButton.IsEnabled) return;
            string email = Email;                                    // 点击瞬间快照，防止请求在途时改框导致验证码发给 A 再登录 B
            // Kept so that a failed send can restore the previous label state.
            string previous = _codeSentTo;
            _sending = true;
            _codeSentTo = email;
            _secondsLeft = ResendSeconds;
            _countdown.Start();                                      // 发出去就立即起算，请求在途期间不可再点
            ShowStatus(Loc.F("正在向 {0} 发送验证码", email), false);
            UpdateButtons();
            CodeBox.Focus();

            var result = await Account.SendCodeAsync(email);
            _sending = false;

            if (_loggedIn) return;                                   // 等待期间已登录，丢弃结果

            if (result.Ok)
            {
                ShowStatus(Loc.F("验证码已发送至 {0}，10 分钟内有效。如未收到，请检查垃圾邮件。", email), false);
            }
            else if (result.Error == "too_frequent")
            {
                // 服务端仍在节流窗口内，按它给的剩余秒数对齐
                var m = Regex.Match(result.Message ?? "", @"\d+");
                // The first run of digits in the server message is taken as seconds, so "retry in
                // 37s" gives 37. Values outside 1–60 are ignored and the local 60-second countdown
                // stays.
                if (m.Success && int.TryParse(m.Value, out var wait) && wait > 0 && wait <= ResendSeconds)
                    _secondsLeft = wait;
                // Treated as informational rather than an error, since the server is only
                // throttling.
                ShowStatus(Loc.F("验证码已发送至 {0}，请查收邮件。", email), false);
            }
            else
            {
                // 发送失败：停止倒计时，恢复之前的发送状态并提示错误

                _countdown.Stop();
                _secondsLeft = 0;
                _codeSentTo = previous;
                ShowStatus(result.Message, true);
            }
            UpdateButtons();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as sending; Enter and auto-submit call this method directly.
            if (!LoginButton.IsEnabled) return;
            bool password = _passwordMode;                           // 请求发出时的模式，防止中途切换
            SetBusy(true);
            // Email and password are read when the request starts. SetBusy has already disabled
            // those boxes, so they cannot change mid-request.
            var result = password
                ? await Account.PasswordLoginAsync(Email, PasswordInput.Password)
                : await Account.LoginAsync(Email, CodeBox.Text);
            SetBusy(false);

            if (result.Ok)
            {
                // 登录成功先停倒计时，防止关闭期间走到 Tick。
                _loggedIn = true;
                _countdown.Stop();
                // 记住登录方式：只在登录成功后才保存，登录失败不写盘。
                if (SettingsManager.Instance.LoginWithPassword != password)
                {
                    SettingsManager.Instance.LoginWithPassword = password;
                    SettingsManager.Save();
                }
                // A newly created account stays in the window for the profile step. _loggedIn is
                // already true, so closing from there still counts as a successful login.
                if (Account.LastLoginCreatedAccount && Account.Email is string createdEmail)
                    ShowProfileStep(createdEmail);
                else
                    Close();
            }
            else
            {
                ShowStatus(result.Message, true);
                // On failure, the field just used is selected so the user can retype it directly.
                if (password)
                {
                    PasswordInput.SelectAll();
                    PasswordInput.FocusInput();
                }
                else
                {
                    CodeBox.SelectAll();
                    CodeBox.Focus();
                }
            }
        }

        private void Tick()
        {
            // Decrements first, so a value of 1 reaches 0 on this tick and stops the timer; the
            // clamp keeps the value from going below zero.
            if (--_secondsLeft <= 0)
            {
                _secondsLeft = 0;
                _countdown.Stop();
            }
            UpdateButtons();
        }

        /// <summary>
        /// Disables the inputs of both panels. The send and login buttons follow _busy through
        /// UpdateButtons instead.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            EmailBox.IsEnabled = !busy;
            PasswordInput.IsEnabled = !busy;
            SwitchModeLink.IsEnabled = !busy;
            NameBox.IsEnabled = !busy;
            NewPasswordInput.IsEnabled = !busy;
            DoneButton.IsEnabled = !busy;
            // A null cursor returns the window to its default cursor.
            Cursor = busy ? Cursors.Wait : null;
            UpdateButtons();
        }

        private void ShowStatus(string message, bool error)
        {
            StatusText.Text = message ?? "";
            // A resource reference is used rather than a fixed brush, so the color follows the
            // named resource.
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerColor" : "SecondaryTextColor");
            StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        // ---- 注册引导：验证码通过后新账号继续设置资料。

        private void ShowProfileStep(string email)
        {
            ProfileEmailText.Text = email;
            Title = Loc.T("账号已创建");
            // Armed only if the window is already loaded, so that only the resize caused by the
            // panel swap gets corrected.
            _recenterOnResize = IsLoaded;           // 紧接着的 SizeChanged 用来补顶边
            SignInPanel.Visibility = Visibility.Collapsed;
            ProfilePanel.Visibility = Visibility.Visible;
            NameBox.Focus();
        }

        // 资料步骤让卡片高度变化，顶边不动会让卡片偏离居中；补回高度变化的一半。
        private void OnSizeSettled(object sender, SizeChangedEventArgs e)
        {
            // This is one-shot: the flag clears on the first height change. For example, growing
            // from 420 to 560 moves Top up by 70.
            if (!_recenterOnResize || !e.HeightChanged) return;
            _recenterOnResize = false;
            Top -= (e.NewSize.Height - e.PreviousSize.Height) / 2;
        }

        private void ProfileInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !_busy)
            {
                e.Handled = true;
                Done_Click(sender, e);
            }
        }

        private async void Done_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            string name = NameBox.Text.Trim();
            string password = NewPasswordInput.Password;
            // An empty password is allowed and skips that step. Passwords of 1–7 characters are
            // rejected locally before any request is made.
            if (password.Length > 0 && password.Length < 8)
            {
                ShowProfileError(Loc.F("密码至少 {0} 位", 8), true);
                return;
            }

            SetBusy(true);
            // Starts as success so that, when the name is left empty, the password step still
            // runs.
            ApiResult result = ApiResult.Success;
            if (name.Length > 0) result = await Account.SetDisplayNameAsync(name);
            // Recorded before result is overwritten, so the error handling can focus the field
            // whose request failed.
            bool nameFailed = !result.Ok;
            if (result.Ok && password.Length > 0)
                result = (await Account.SetPasswordAsync(password, null, null)).Result;
            SetBusy(false);

            if (!result.Ok)
            {
                ShowProfileError(result.Message, !nameFailed);
                return;
            }
            // Once a password is set, the next login opens in password mode.
            if (password.Length > 0)
            {
                SettingsManager.Instance.LoginWithPassword = true;
                SettingsManager.Save();
            }
            Close();
        }

        /// <summary>
        /// The password flag chooses which field receives focus: the new-password box when true,
        /// the name box otherwise.
        /// </summary>
        private void ShowProfileError(string message, bool password)
        {
            ProfileStatusText.Text = message ?? "";
            ProfileStatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            if (password) NewPasswordInput.FocusInput();
            else NameBox.Focus();
        }
    }
}
