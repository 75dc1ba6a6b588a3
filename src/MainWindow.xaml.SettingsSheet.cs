/*
 * Fills the About section of the settings sheet with the running version and button rows for
 * updates, help, the guide, the shortcut sheet and the about dialog.
 */
using PdfAnnotator.Localization;
using PdfAnnotator.Settings;
using PdfAnnotator.Updates;
using System.Windows;
namespace PdfAnnotator
{
    public partial class MainWindow
    {
        private void BuildAboutSettings(SettingsBuilder b)
        {
            b.Info("version", Loc.T("版本"), UpdateService.CurrentVersion.ToString());
            // The last-check time appears only once a check has been recorded. The button reuses
            // the menu handler with a fresh RoutedEventArgs.
            b.Buttons("checkUpdate", Loc.T("检查更新"), _settings.LastUpdateCheck is { } last ? Loc.F("上次检查：{0:yyyy-MM-dd HH:mm}", last.LocalDateTime) : null,
                (Loc.T("检查"), () => UserMenuCheckUpdate_Click(this, new RoutedEventArgs())));
            b.Buttons("help", Loc.T("帮助手册"), Loc.T("每个功能一篇说明，可以搜索；按 F1 也能打开"),
                (Loc.T("打开"), () => OpenHelp()));
            b.Buttons("guide", Loc.T("上手指南"), Loc.T("四页的 PDF，边读边试：高亮、框选问 AI、快捷键"),
                (Loc.T("打开"), () => { OpenGuide(); Activate(); }));
            b.Buttons("shortcuts", Loc.T("快捷键"), Loc.T("所有快捷键一张表；在阅读窗口按 ? 也能打开"),
                (Loc.T("查看"), () => Shortcuts.ShowSheet(this)));
            b.Buttons("about", Loc.T("关于 OrchidNote"), Loc.T("版本、开源组件和许可"),
                (Loc.T("打开"), ShowAboutDialog));
        }

    }
}
