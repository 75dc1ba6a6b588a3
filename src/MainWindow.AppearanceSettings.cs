using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using PdfAnnotator.Localization;
using PdfAnnotator.Licensing;
using PdfAnnotator.Models;
using PdfAnnotator.Settings;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        // ── 头部分组：设置里每一项各占一块 ────────────────────────
#if REPEAT // BuildGeneralSettings(SettingsBuilder): built from MainWindow.GeneralSettings.cs
        void BuildGeneralSettings(SettingsBuilder b)
        {
            // The empty value means "follow the system". The getter maps a null Language to "" so
            // that this entry is the one selected.
            var langs = new List<(string Val, string Label)> { ("", Loc.T("跟随系统")) };
            langs.AddRange(TranslationSource.SupportedLanguages.Select(l => (l.Code, l.Name)));
            b.Choice("language", "语言 / Language", null, langs,
                     () => _settings.Language ?? "", SetLanguage, combo: true);

            b.Choice("imagePdfSize", Loc.T("图片转 PDF 页面大小"),
                     null,
                     ImagePdfSize.Modes.Select(m => (m, ImagePdfSize.Name(m))).ToList(),
                     () => ImagePdfSize.Mode, m => ImagePdfSize.Mode = m, combo: true);

            // Both the default-app row and the reminder toggle appear only when the app is
            // registered.
            if (DefaultPdfApp.IsRegistered)
            {
                if (DefaultPdfApp.IsDefault)
                    b.Info("defaultPdf", Loc.T("默认 PDF 程序"), Loc.T("已是默认"));
                else
                    b.Buttons("defaultPdf", Loc.T("默认 PDF 程序"), Loc.T("在 Windows 设置中选择 OrchidNote"),
                              (Loc.T("设为默认"), DefaultPdfApp.OpenSystemSettings));

                b.Toggle("defaultPdfReminder", Loc.T("不是默认时提醒"),
                         get: () => _settings.DefaultPdfReminder,
                         set: v => { _settings.DefaultPdfReminder = v; SettingsManager.Save(); });
            }

            // The stats toggle is hidden under the mock entitlement source, and the account page
            // shows a development notice in that case.
            if (!Entitlements.IsMockSource)
                b.Toggle("stats", Loc.T("发送匿名使用统计"),
                         Loc.T("不含文件、笔记和账号信息"),
                         () => _settings.AnonymousStats,
                         v => { _settings.AnonymousStats = v; SettingsManager.Save(); });

            b.Toggle("verboseLog", Loc.T("详细日志"),
                     Loc.T("重启后生效"),
                     () => _settings.VerboseLog,
                     v => { _settings.VerboseLog = v; SettingsManager.Save(); });
        }
#endif

        void BuildAppearanceSettings(SettingsBuilder b)
        {
            // 主题决定能选哪些皮肤：先选明暗，再选皮肤。
            b.Choice(
                "theme", Loc.T("白天 / 夜间"),
                null,
                new List<(string, string)>
                {
                    ("Light", Loc.T("白天")),
                    ("Dark",  Loc.T("夜间")),
                    ("Sun",   Loc.T("跟随日出日落")),
                    ("System",Loc.T("跟随系统")),
                },
                () => ThemeAuto.ModeOf(_settings),
                v => { ChooseThemeMode(v); b.Refresh(); });

            // The skin cards depend on _isDarkTheme, which is why a theme change above calls
            // Refresh to rebuild this list.
            b.Block("skin", Loc.T("主题"), null,
                    () => ThemePicker.Cards(_settings.Skin, _isDarkTheme,
                                            id => { ChooseSkin(id); b.Refresh(); }));

            b.Custom("accent", Loc.T("强调色"), null, () =>
            {
                // Collects the colours of the page-related brushes in the current resources and
                // passes them to Swatches. Missing keys come back as null, and OfType drops those
                // along with any brush that is not a SolidColorBrush.
                var usedByPageColor = new[] { "BackgroundColor", "SurfaceColor", "ScrollViewerBackground" }
                    .Select(k => TryFindResource(k)).OfType<SolidColorBrush>().Select(br => br.Color).ToList();
                return ThemePicker.Swatches(
                    _settings.Skin, ThemeCatalog.AccentOf(_settings.Skin), _isDarkTheme,
                    usedByPageColor, _settings.AccentCustomColor,
                    v => { ChooseAccent(v); b.Refresh(); },
                    () => { if (PickCustomAccent(b.Owner)) b.Refresh(); });
            });

            b.Toggle("darkInvertPages", Loc.T("夜间模式页面反色"), null,
                     get: () => _settings.DarkInvertPages,
                     set: v => { SetDarkInvertPages(v); b.Refresh(); });

            // 照片不反色依赖反色本身——没反色就没有照片可保护。
            if (_settings.DarkInvertPages)
                b.Toggle("darkKeepPhotos", Loc.T("夜间模式照片不反色"), null,
                         get: () => _settings.DarkKeepPhotos,
                         set: v =>
                         {
                             _settings.DarkKeepPhotos = v;
                             SettingsManager.Save();
                             // Each open page applies the new photo setting right away instead of
                             // waiting for a re-render.
                             foreach (var p in _pages) p.RefreshPhotoSetting();
                         });

            b.Choice("uiScale", Loc.T("界面缩放"), Loc.T("不影响页面大小"),
                     UiScale.Steps.Select(s => (s, UiScale.Name(s))).ToList(),
                     () => UiScale.Value, s =>
                     {
                         _settings.UiScale = s;
                         SettingsManager.Save();
                         // The scale is saved before it is applied, so the stored value matches
                         // the interface even if applying it fails.
                         UiScale.Apply(s);
                     });

            b.Section(Loc.T("工具栏"));
            b.Toggle("toolbarFade", Loc.T("阅读时工具栏自动变淡"), null,
                     get: () => _settings.ToolbarAutoFade,
                     set: v =>
                     {
                         _settings.ToolbarAutoFade = v;
                         SettingsManager.Save();
                         if (!v) SetToolbarFaded(false);   // 关掉就立刻醒过来
                     });
            b.Buttons("toolbarButtons", Loc.T("工具栏上放哪些功能"), null,
                      (Loc.T("自定义工具栏"), () => OpenToolbarWindow(null)));
            b.Buttons("toolbarReset", Loc.T("工具栏恢复默认"), null,
                      (Loc.T("恢复默认"), () => ResetToolbarLayout()));
        }

        void BuildReadingSettings(SettingsBuilder b)
        {
            // 缩放是互斥的三选一。
            b.Choice("zoomMode", Loc.T("页面缩放"), null,
                     new List<(string, string)> { ("width", Loc.T("适合宽度")), ("page", Loc.T("适合页面")), ("manual", Loc.T("固定比例")) },
                     () => _autoFitToWidth ? "width" : _fitPage ? "page" : "manual",
                     v =>
                     {
                         // Every branch passes both flags, so the three modes stay mutually
                         // exclusive.
                         if (v == "width") SetFitMode(fitWidth: true, fitPage: false);
                         else if (v == "page") SetFitMode(fitWidth: false, fitPage: true);
                         else SetFitMode(fitWidth: false, fitPage: false);
                     });

            b.Toggle("signatureStatus", Loc.T("显示数字签名状态"), null,
                     get: () => _settings.ShowSignatureStatus,
                     set: SetShowSignatureStatus);

            b.Section(Loc.T("标记工具"));
            b.Choice("marksSaveMode", Loc.T("标记保存方式"), Loc.T("写入时机：切换文档、关闭程序、Ctrl+S"),
                     new List<(string, string)> { ("db", Loc.T("仅保存在 OrchidNote")), ("pdf", Loc.T("同时写入 PDF 文件")) },
                     () => _settings.MarksSaveMode == "pdf" ? "pdf" : "db",
                     v =>
                     {
                         _settings.MarksSaveMode = v;
                         SaveSettings();
                         // Switching to "pdf" marks the marks as dirty, so marks that already
                         // exist are also written into the file at the next write point.
                         if (v == "pdf") _marksPdfDirty = true;
                     });
            b.Choice("startupTool", Loc.T("新文档默认工具"),
                     Loc.T("打开过的文档沿用上次的工具"),
                     new List<(string, string)> { ("select", Loc.T("选字")), ("highlighter", Loc.T("荧光笔")), ("pen", Loc.T("笔")) },
                     () => _settings.StartupTool is "highlighter" or "pen" ? _settings.StartupTool : "select",
                     v =>
                     {
                         _settings.StartupTool = v;
                         SaveSettings();
                     });
            b.Choice("penStyle", Loc.T("笔的笔触"), null,
                     new List<(bool, string)> { (false, Loc.T("钢笔")), (true, Loc.T("签字笔")) },
                     () => _penUniform,
                     v =>
                     {
                         _penUniform = v;
                         _settings.PenUniform = v;
                         SaveSettings();
                         UpdateInkMode();
                         (v ? (System.Windows.Controls.Primitives.ToggleButton)PenGelStyle : PenFountainStyle).IsChecked = true;
                     });
            b.Toggle("penDirectInk", Loc.T("触控笔直接书写"),
                     Loc.T("选择或移动工具下，笔尖落在页面上即可书写"),
                     () => _penDirectInk,
                     v =>
                     {
                         _penDirectInk = v;
                         _settings.PenDirectInk = v;
                         SaveSettings();
                     });
        }

        void BuildOcrSettings(SettingsBuilder b)
        {
            b.Choice("ocrMode", Loc.T("扫描页识别"), Loc.T("高精度识别更准确，但占用更多 CPU"),
                     new List<(bool, string)> { (true, Loc.T("快速")), (false, Loc.T("高精度")) },
                     () => _ocrManager?.FastMode ?? _settings.OcrFastMode,
                     fast =>
                     {
                         _settings.OcrFastMode = fast;
                         _settings.Save();
                         SetOcrFastMode(fast);
                     });

            if (ModelCatalog.Layout.IsInstalled)
                b.Info("ocrLayout", Loc.T("版面识别组件"), Loc.T("已安装"), Loc.T("使识别出的文字按阅读顺序排列"));
            else
                b.Buttons("ocrLayout", Loc.T("版面识别组件"), Loc.T("使识别出的文字按阅读顺序排列"),
                          (Loc.T("下载"), () => { OcrDownloadLayout_Click(this, new RoutedEventArgs()); _settingsWindow?.Navigate("ocr"); }));

            b.Buttons("localModels", Loc.T("本地模型"), null,
                      (Loc.T("管理"), () => Models.ModelManagerWindow.Show(this)));

        }

        void BuildAiSettings(SettingsBuilder b)
        {
            // A null result or a null model is shown as "未配置".
            var summary = _settings.ResolveLlm("tutor");
            var apiModel = summary?.Model;
            b.Buttons("llm", Loc.T("大模型 API"),
                apiModel == null ? Loc.T("未配置") : Loc.F("当前使用：{0}", apiModel),
                (Loc.T("设置"), () => { LlmApiSettings_Click(this, new RoutedEventArgs()); _settingsWindow?.Navigate("ai"); }));

            var translateSummary = _settings.ResolveLlm("translation");
            var translateModel = translateSummary?.Model;
            b.Buttons("translateModel", Loc.T("翻译用的模型"),
                      translateModel == null ? Loc.T("未配置") : Loc.F("当前使用：{0}", translateModel),
                      (Loc.T("设置"), () => { OpenLlmSettings(routing: true); _settingsWindow?.Navigate("ai"); }));

            // The empty value means "follow the UI language". A null TranslateTo is shown as this
            // entry.
            var langs = new System.Collections.Generic.List<(string Val, string Label)> { ("", Loc.T("跟随界面语言")) };
            langs.AddRange(TranslationLanguages.All.Select(l => (l.Code, l.Name)));
            b.Choice("translateTo", Loc.T("翻译成"), null, langs,
                     () => _settings.TranslateTo ?? "", SetTranslateTo, combo: true);

            b.Buttons("aiReplyStyle", Loc.T("AI 回复样式"), null,
                      (Loc.T("设置"), () =>
                      {
                          AiReplyStyleWindow.Open(this);
                      }));

            b.Buttons("prompts", Loc.T("提示词"), null,
                      (Loc.T("编辑"), () => ProvideAskPanel().OpenPromptSettings()));
            b.Toggle("askUsage", Loc.T("回答下显示 token 用量"), null,
                     get: () => _settings.AskAiShowUsage,
                     set: v => { _settings.AskAiShowUsage = v; SettingsManager.Save(); });
            b.Buttons("llmLog", Loc.T("AI 收发记录"), null,
                      (Loc.T("查看"), () => ProvideAskPanel().OpenLlmHistory()));
        }

#if REPEAT // BuildScreenshotSettings(SettingsBuilder): built from MainWindow.GeneralSettings.cs
        void BuildScreenshotSettings(SettingsBuilder b)
        {
            b.Toggle("lineEnabled", Loc.T("启用晾图架"),
                     Loc.T("截图悬挂在屏幕顶部，按 Ctrl+Alt+T 显示或收起"),
                     () => ScreenshotLine.ScreenshotLineHost.Enabled,
                     v =>
                     {
                         ScreenshotLine.ScreenshotLineHost.SetEnabled(v);
                         b.Refresh();
                     });
            // When the hanger is off, none of the settings below are built. The toggle above calls
            // Refresh, so turning it on rebuilds the page and brings them back.
            if (!ScreenshotLine.ScreenshotLineHost.Enabled) return;

            b.Choice("lineHotKey", Loc.T("截图快捷键"), null,
                     new List<(string Val, string Label)>(ScreenshotLine.LineHotKey.CapturePresets
                                                             .Select(k => (k, k)))
                         { ("", Loc.T("不使用快捷键")) },
                     () => ScreenshotLine.ScreenshotLineHost.CaptureHotKey ?? "",
                     ScreenshotLine.ScreenshotLineHost.SetCaptureHotKey, combo: true);

            foreach (var o in ScreenshotLine.ScreenshotLineHost.Options())
            {
                var opt = o;
                // The key is built from the header, so each option needs a distinct header to keep
                // the keys unique.
                b.Toggle("line-" + o.Header, o.Header, o.Tip, opt.Get, opt.Set);
            }
            b.Toggle("lineNewOnRight", Loc.T("新图挂在右边"),
                     get: () => ScreenshotLine.ScreenshotLineHost.NewOnRight,
                     set: ScreenshotLine.ScreenshotLineHost.SetNewOnRight);
            b.Choice("lineSize", Loc.T("图片大小"),
                     null, ScreenshotLine.LineWindow.Sizes.Select(s => (s, ScreenshotLine.LineWindow.SizeName(s))).ToList(),
                     () => ScreenshotLine.ScreenshotLineHost.ItemSize,
                     ScreenshotLine.ScreenshotLineHost.SetItemSize);
            b.Buttons("lineFolder", Loc.T("截图文件夹"), null,
                      (Loc.T("打开"), ScreenshotLine.ScreenshotLineHost.OpenFolder));
        }
#endif

#if REPEAT // BuildDataSettings(SettingsBuilder): built from MainWindow.GeneralSettings.cs
        void BuildDataSettings(SettingsBuilder b)
        {
            // On an empty list FirstOrDefault returns the default entry, whose File is null, so
            // the row shows "暂无备份". Only the first entry returned by List is shown.
            var last = LocalBackup.List().FirstOrDefault();
            b.Info("lastBackup", Loc.T("上次备份"),
                   last.File is null ? Loc.T("暂无备份") : last.Created.ToString("yyyy-MM-dd HH:mm"),
                   Loc.T("每天自动备份"));
            b.Buttons("backupNow", Loc.T("立即备份"), null,
                      (Loc.T("备份"), () => { BackupNow(); b.Refresh(); }));
            b.Buttons("backupFolder", Loc.T("备份位置"), LocalBackup.Directory,
                      (Loc.T("打开"), OpenBackupFolder),
                      (Loc.T("更改"), () => { ChangeBackupFolder(); b.Refresh(); }));
            b.Buttons("restore", Loc.T("从备份恢复"), null,
                      (Loc.T("恢复"), RestoreFromBackup));
        }
#endif

#if REPEAT // BuildAccountSettings(SettingsBuilder): built from MainWindow.GeneralSettings.cs
        void BuildAccountSettings(SettingsBuilder b)
        {
            var e = Entitlements.Current;
            // With the mock source, only the plan summary is shown. Login and account rows are
            // skipped.
            if (Entitlements.IsMockSource)
            {
                b.Summary("plan", Loc.T("套餐"), null, Loc.T("开发模式"),
                          null, Loc.T("账号服务暂未开放，本机功能均可正常使用。"), null);
                return;
            }

            // ── 名片 ────────────────────────────────────────
            if (!Account.IsLoggedIn)
            {
                // Store 订阅不需要先登录。
                var storeActive = StoreBilling.IsProActive;
                // Even when signed out, an active Store subscription still shows its tier and
                // expiry.
                b.Summary("login", Loc.T("登录"), null, Loc.T("未登录"),
                          storeActive ? " · " + Billing.TierName(e) : null,
                          storeActive
                              ? Loc.T("已通过 Microsoft Store 订阅")
                              : Loc.T("新邮箱将自动注册账号"),
                          storeActive ? Billing.ExpiryText(e) : null,
                          (Loc.T("登录"),
                          () =>
                          {
                              LoginWindow.ShowLogin(this);
                              // Refresh runs after the login window returns, so the page switches
                              // to the signed-in layout when login succeeded.
                              b.Refresh();
                          }));
                return;
            }

            var display = Account.DisplayName ?? "";

            var trail = new (string, Action)[]
            {
                (Loc.T("升级"),
                () => { UpgradeWindow.ShowUpgrade(this); b.Refresh(); }),
            };
            b.Summary("plan", Loc.T("套餐"),
                      FirstTextElement(display).ToUpperInvariant(), display,
                      " · " + Billing.TierName(e), Account.Email,
                      Billing.ExpiryText(e), trail);
            b.Custom("displayName", Loc.T("称呼"), null, () =>
            {
                var box = new TextBox { Text = Account.DisplayName ?? "", Width = 220,
                                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                box.LostKeyboardFocus += async (_, _) =>
                {
                    var v = box.Text.Trim();
                    // Input that is blank after trimming, or equal to the current name, sends
                    // nothing and restores the box.
                    if (v.Length == 0 || v == Account.DisplayName) { box.Text = Account.DisplayName ?? ""; return; }
                    var r = await Account.SetDisplayNameAsync(v);
                    if (!r.Ok)
                    {
                        Toast.Show(r.Message ?? Loc.T("修改称呼失败"), ToastKind.Warning);
                        // On failure, the box goes back to the name the account still holds.
                        box.Text = Account.DisplayName ?? "";
                    }
                    else b.Refresh();
                };
                // Clearing focus raises LostKeyboardFocus, so pressing Enter saves the same way as
                // leaving the box.
                box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Keyboard.ClearFocus(); };
                return box;
            });
            b.Buttons("password", Loc.T("登录密码"), null,
                      (Loc.T("设置"), async () => await SetPasswordWindow.ShowAsync(this)));
            b.Buttons("logout", Loc.T("退出登录"), null,
                      (Loc.T("退出"), async () =>
                      {
                          // The page is rebuilt only when sign-out reports success.
                          if (await SignOutAsync()) b.Refresh();
                      }));
        }
#endif

    }
}
