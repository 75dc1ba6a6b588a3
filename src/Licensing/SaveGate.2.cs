/*
 * Decides before a save whether the file is written clean, with a watermark, or not at all, and
 * Finish then applies that choice to the saved file. Ask loops and rechecks the feature
 * entitlement on each pass: a logged-out user is sent to log in, a logged-in user without the
 * entitlement chooses between upgrading and a watermarked save, and a failed upgrade asks again.
 */
using System.Net.Http;
using System.Windows;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 保存前的 Pro 检查：
///
/// - 有这项功能的权益 → 保存，完事；
/// - 已登录 + 没权益 → 问"升级 Pro / 带水印保存"，升级成功就不带水印；
/// - 没登录 → 要求先登录账号，登录完再检查一次。
///
/// 水印每页右下角一行小字，不遮挡内容。
/// 开发时 <see cref="Entitlements.IsMockSource"/> 不要求登录，只给"带水印保存"。
/// </summary>
public static class SaveGate
{
    public enum Mode
    {
        /// <summary>不带水印保存（Pro 用户）。</summary>
        Clean,
        /// <summary>保存时加上水印。</summary>
        Watermark,
        /// <summary>用户拒绝了登录或开通 Pro，保存也取消。</summary>
        Cancel,
        /// <summary>
        /// Finish neither adds nor removes a watermark for this value or for Cancel.
        /// </summary>
        None,
    }

    /// <summary>
    /// 询问保存方式。
    /// 返回 <c>Cancel</c> 就说明用户不想继续保存，别写文件。
    /// </summary>
    public static Mode Ask(string feature, Window? owner)
    {
        while (true)
        {
            if (Entitlements.Has(feature)) return Mode.Clean;

            owner ??= Application.Current?.MainWindow;
            var name = Loc.T(FeatureKeys.NameOf(feature));

            // Under a mock entitlement source, login is never offered and the watermark dialog
            // shows a single OK button.
            var canLogIn = !Entitlements.IsMockSource;
            var loggedIn = Account.IsLoggedIn;

            // 没登录就要求先登录：模拟源照旧放行（开发预览）。
            if (canLogIn && !loggedIn)
            {
                var r = ThemedMessageBox.Show(owner,
                    Loc.F("保存「{0}」改过的文件需要先登录账号。\n\n" +
                          "新账号登录即可免费试用 OrchidNote Pro 30 天，试用期间保存不带水印；" +
                          "不开会员也可以登录后选择带水印保存（每页右下角一行小字「{1}」）。",
                        name, Text),
                    Loc.T("保存"), MessageBoxButton.OKCancel, MessageBoxImage.Information,
                    yes: Loc.T("登录"));
                // A successful login restarts the loop so that the new account's entitlements are
                // checked before asking again.
                if (r == MessageBoxResult.OK &&
                    LoginWindow.ShowLogin(owner, null, null, null, true))
                    continue;   // 登录完再确认一次权益
                return Mode.Cancel;
            }

            var upgradeHint = canLogIn
                ? Loc.T("升级 Pro 后保存不带水印；以后用 Pro 再保存一次，水印也会去掉。")
                : "";
            var choice = ThemedMessageBox.Show(owner,
                Loc.F("「{0}」是 OrchidNote Pro 功能，可以照常保存，每页右下角会加一行小字「{1}」。\n\n{2}",
                    name, Text, upgradeHint).TrimEnd(),
                Loc.T("保存"),
                canLogIn ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel,
                MessageBoxImage.Information,
                yes: canLogIn ? Loc.T("升级 Pro") : Loc.T("带水印保存"),
                no: canLogIn ? Loc.T("带水印保存") : null);

            if (!canLogIn)
            {
                // 只有一个"带水印保存"按钮。
                return choice == MessageBoxResult.OK ? Mode.Watermark : Mode.Cancel;
            }

            if (choice == MessageBoxResult.No) return Mode.Watermark;
            // Any result other than Yes or No, such as closing the dialog, cancels the save.
            if (choice != MessageBoxResult.Yes) return Mode.Cancel;

            // Returns Clean only when the upgrade window reports success and the entitlement now
            // exists; otherwise the loop repeats.
            if (UpgradeWindow.ShowUpgrade(owner) && Entitlements.Has(feature))
                return Mode.Clean;
            // 没升级成功就再问一次。
        }
    }

    /// <summary>水印文字（带官网域名）。</summary>
    public static string Text
    {
        get
        {
            var host = "pdf-editor.example";
            try { host = new System.Uri(Account.WebsiteUrl).Host.Replace("www.", ""); }
            catch { }
            return "Edited with OrchidNote · " + host;
        }
    }

    /// <summary>按选择给已保存的文件加水印或去水印。</summary>
    public static void Finish(string path, Mode mode)
    {
        // Clean calls Remove, so a file that was saved earlier with a watermark loses it.
        if (mode == Mode.Watermark) FreeWatermark.Apply(path, Text, Logger.Log);
        else if (mode == Mode.Clean) FreeWatermark.Remove(path, Logger.Log);
    }
}
