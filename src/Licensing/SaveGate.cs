/*
 * Decides how a save proceeds when an edit used a feature that may need a Pro entitlement: clean,
 * with a footer line of text on each page, or cancelled. Ask repeats its checks after a successful
 * login or upgrade. Finish then applies or removes that footer on the already-written file. Text
 * builds the footer from the website host.
 */
using System.Windows;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Licensing
{
    public static class SaveGate
    {
        public static string Text
        {
            get
            {
                // Used when WebsiteUrl cannot be parsed as a URI.
                string host = "syrevo.com";
                try
                {
                    host = new Uri(Account.WebsiteUrl).Host.Replace("www.", "");
                }
                catch { }
                return "Edited with SyreVo · " + host;
            }
        }

        /// <summary>
        /// Proceed and Save are aliases of None, so Finish leaves such files untouched.
        /// </summary>
        public enum Mode
        {
            Clean,
            Watermark,
            Cancel,
            None,
            // Saves that skip the gate (rotation only, signatures only) leave the file as written.
            Proceed = None,
            Save = None
        }

        public static Mode Ask(string feature, Window? owner)
        {
            // The loop is left only by a return. A successful login or upgrade goes round again so
            // the entitlement is re-checked.
            while (true)
            {
                if (Entitlements.Has(feature)) return Mode.Clean;
                owner ??= Application.Current?.MainWindow;
                string name = Loc.T(FeatureKeys.NameOf(feature));
                // With mock entitlements there is no login prompt or upgrade choice; the dialog
                // only offers saving with the footer or cancelling.
                bool live = !Entitlements.IsMockSource;
                bool logged = Account.IsLoggedIn;

                if (live && !logged)
                {
                    var r = ThemedMessageBox.Show(owner,
                        Loc.F("保存经「{0}」修改的文件需要登录账号。\n\n" +
                              "新账号可免费试用 Pro 版 30 天，试用期间保存不带小字；免费版保存时每页右下角附一行小字「{1}」。", name, Text),
                        Loc.T("保存"), MessageBoxButton.OKCancel, MessageBoxImage.Information,
                        Loc.T("登录"));
                    // A cancelled dialog or failed login cancels the save.
                    if (r == MessageBoxResult.OK && LoginWindow.ShowLogin(owner)) continue;
                    return Mode.Cancel;
                }

                string upsell = live ? Loc.T("升级 Pro 版后保存不带小字，已保存的文件重新保存即可去除。") : "";
                var result = ThemedMessageBox.Show(owner,
                    Loc.F("「{0}」为 Pro 版功能。文件可正常保存，每页右下角将附一行小字「{1}」。\n\n{2}", name, Text, upsell).TrimEnd(),
                    Loc.T("保存"),
                    live ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel,
                    MessageBoxImage.Information,
                    live ? Loc.T("升级 Pro") : Loc.T("带小字保存"),
                    live ? Loc.T("带小字保存") : null);

                if (!live)
                    return result == MessageBoxResult.OK ? Mode.Watermark : Mode.Cancel;

                // In live mode Yes means upgrade and No means save with the footer; anything else
                // cancels.
                if (result == MessageBoxResult.No) return Mode.Watermark;
                if (result != MessageBoxResult.Yes) return Mode.Cancel;

                // If the upgrade fails or does not grant this feature, the dialogs are shown
                // again.
                if (UpgradeWindow.ShowUpgrade(owner) && Entitlements.Has(feature))
                    return Mode.Clean;
            }
        }

        /// <summary>
        /// Clean removes a footer left by an earlier footer-marked save of the same file; None and
        /// its aliases change nothing.
        /// </summary>
        public static void Finish(string path, Mode mode)
        {
            if (mode == Mode.Watermark)
                Engine.FreeWatermark.Apply(path, Text, Logger.Log);
            else if (mode == Mode.Clean)
                Engine.FreeWatermark.Remove(path, Logger.Log);
        }
    }
}
