/*
 * Asks for a password before an encrypted PDF is opened. EnsureAsync first tries the saved
 * password from PdfPasswords on the thread pool. If that works, or if the check itself throws, it
 * returns true without showing anything. Otherwise it forgets the saved password and shows this
 * dialog modally. Open_Click checks each attempt off the UI thread and saves a working password.
 * The dialog closes with a true result only on success.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>打开加密文档时要用户补一次密码；校验通过的密码存进 PdfPasswords。</summary>
    public partial class PdfPasswordWindow : CardWindow
    {
        private readonly string _path;
        private bool _busy;

        private PdfPasswordWindow(string path)
        {
            InitializeComponent();
            _path = path;
            SubtitleText.Text = Loc.F("「{0}」设了打开密码。加密文档只能查看。", Path.GetFileNameWithoutExtension(path));
            PasswordInput.PlaceholderText = Loc.T("密码");
            PasswordInput.PasswordChanged += (_, _) => UpdateButtons();
            Loaded += (_, _) => PasswordInput.FocusInput();
        }

        /// <summary>确保能打开这个文档：已存的密码能用时直接放行。
        /// 检查在线程池里做；预检本身出错时放行，交给后面的正式打开报错。</summary>
        public static async Task<bool> EnsureAsync(Window owner, string path)
        {
            bool ok;
            try
            {
                // The saved password may be missing or out of date; either way CheckPassword
                // decides.
                ok = await Task.Run(() => PdfEngine.CheckPassword(path, PdfPasswords.Get(path)));
            }
            catch (Exception ex)
            {
                Logger.Log("[密码] 预检打不开，交给正式打开报错: " + ex.Message);
                return true;
            }
            if (ok) return true;

            // The saved password has been rejected, so it is dropped before the user is asked
            // again.
            PdfPasswords.Forget(path);
            var win = new PdfPasswordWindow(path);
            // 启动路径上顶层窗口还没显示，这时设 Owner 会抛 —— 只有已加载才关联。
            if (owner.IsLoaded) win.Owner = owner;
            // Cancelling or closing the dialog gives a false or null result, and both map to
            // false.
            return win.ShowDialog() == true;
        }

        /// <summary>
        /// Opening stays disabled while a check runs or the field is empty.
        /// </summary>
        private void UpdateButtons() => OpenButton.IsEnabled = !_busy && PasswordInput.Password.Length > 0;

        private void PasswordInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter only submits when the button would, so empty or busy input is ignored.
            if (e.Key == Key.Enter && OpenButton.IsEnabled)
            {
                e.Handled = true;
                Open_Click(sender, e);
            }
        }

        private async void Open_Click(object sender, RoutedEventArgs e)
        {
            // The password is read on the UI thread before the background task starts.
            string password = PasswordInput.Password;
            SetBusy(true);
            string? error = null;
            bool ok;
            try
            {
                ok = await Task.Run(() => PdfEngine.CheckPassword(_path, password));
            }
            catch (Exception ex)
            {
                ok = false;
                error = ex.Message;
            }
            SetBusy(false);

            if (ok)
            {
                PdfPasswords.Set(_path, password);
                // DialogResult may only be set while the window is shown as a dialog, hence the
                // visibility check.
                if (IsVisible) DialogResult = true;
                return;
            }
            // An exception message takes priority over the generic wrong-password text.
            StatusText.Text = error ?? Loc.T("密码不对，再试一次");
            StatusText.Visibility = Visibility.Visible;
            // Selecting the old text lets the user type over it right away.
            PasswordInput.SelectAll();
            PasswordInput.FocusInput();
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // A null cursor restores the default.
            Cursor = busy ? Cursors.Wait : null;
            PasswordInput.IsEnabled = !busy;
            UpdateButtons();
        }
    }
}
