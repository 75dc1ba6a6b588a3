using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using PdfAnnotator.Localization;
using PdfAnnotator.Models;
using PdfAnnotator.ScreenshotLine;
using PdfAnnotator.Settings;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator;

public partial class MainWindow : Window
{
	private void BuildGeneralSettings(SettingsBuilder b)
	{
		// The empty code stands for "follow system". The getter maps a null Language to "" so it
		// selects this entry.
		List<(string, string)> list = new List<(string, string)> { ("", Loc.T("跟随系统")) };
		list.AddRange(TranslationSource.SupportedLanguages.Select(((string Code, string Name) l) => (l.Code, l.Name)));
		b.Choice("language", "语言 / Language", Loc.T("切换后部分文字要重启 OrchidNote 才更新"), list, () => _settings.Language ?? "", SetLanguage, combo: true);
		b.Choice("imagePdfSize", Loc.T("图片转 PDF 页面大小"), Loc.T("资源管理器右键「转换为 PDF」、拖图片合并时用"), ImagePdfSize.Modes.Select((string m) => (m, ImagePdfSize.Name(m))).ToList(), () => ImagePdfSize.Mode, delegate(string m)
		{
			ImagePdfSize.Mode = m;
		}, combo: true);
		// Default-app status and its reminder are shown only when the app is registered as a PDF
		// handler. Windows must be asked to make it the default through system settings; it cannot
		// be set from here.
		if (DefaultPdfApp.IsRegistered)
		{
			if (DefaultPdfApp.IsDefault)
			{
				b.Info("defaultPdf", Loc.T("默认 PDF 程序"), Loc.T("已是默认"), Loc.T("双击 PDF 文件用 OrchidNote 打开"));
			}
			else
			{
				b.Buttons("defaultPdf", Loc.T("默认 PDF 程序"), Loc.T("双击 PDF 现在不是用 OrchidNote 打开；Windows 要在系统设置里由你自己选"), (Loc.T("设为默认"), new Action(DefaultPdfApp.OpenSystemSettings)));
			}
			b.Toggle("defaultPdfReminder", Loc.T("不是默认时提醒"), Loc.T("每月启动时检查一次"), () => _settings.DefaultPdfReminder, delegate(bool v)
			{
				_settings.DefaultPdfReminder = v;
				SettingsManager.Save();
			});
		}
		// Under the mock entitlement source there is no stats toggle, and the account page shows
		// only the plan.
		if (!Licensing.Entitlements.IsMockSource)
		{
			b.Toggle("stats", Loc.T("发送匿名使用统计"), Loc.T("每天一次，只发送随机安装编号、版本号、界面语言和是否已登录，不含文件、笔记或账号信息"), () => _settings.AnonymousStats, delegate(bool v)
			{
				_settings.AnonymousStats = v;
				SettingsManager.Save();
			});
		}
		b.Toggle("verboseLog", Loc.T("详细日志"), Loc.T("排查问题时打开，日志会写得更细；重启 OrchidNote 后生效"), () => _settings.VerboseLog, delegate(bool v)
		{
			_settings.VerboseLog = v;
			SettingsManager.Save();
		});
	}

#if REPEAT // BuildAppearanceSettings(SettingsBuilder): built from MainWindow.AppearanceSettings.cs
	private void BuildAppearanceSettings(SettingsBuilder b)
	{
		b.Choice("theme", Loc.T("主题"), Loc.T("跟随日出日落按电脑的时区估算，白天用白天模式，日落后换夜间模式"), new List<(string, string)>
		{
			("Light", Loc.T("白天")),
			("Dark", Loc.T("夜间")),
			("Sun", Loc.T("跟随日出日落")),
			("System", Loc.T("跟随系统"))
		}, () => ThemeAuto.ModeOf(_settings), ChooseThemeMode, Loc.T("也可以：工具栏上的白天 / 夜间按钮"));
		b.Choice("skin", Loc.T("配色风格"), Loc.T("叠在白天 / 夜间主题上的一套颜色"), App.Skins.Select((string s) => (s, s)).ToList(), () => _settings.Skin, ChooseSkin, null, custom: true);
		b.Toggle("darkKeepPhotos", Loc.T("夜间模式照片不反色"), Loc.T("照片只压暗不反色，线稿、扫描页照常反色"), () => _settings.DarkKeepPhotos, delegate(bool v)
		{
			_settings.DarkKeepPhotos = v;
			SettingsManager.Save();
			// Pages that are already open are refreshed so the photo setting applies without
			// reopening the document.
			foreach (PdfPageViewModel page in _pages)
			{
				page.RefreshPhotoSetting();
			}
		});
		b.Choice("uiScale", Loc.T("界面缩放"), Loc.T("只缩放工具栏、侧栏、面板、菜单和对话框，页面大小不变；打开着的对话框重开后生效"), UiScale.Steps.Select((double s) => (s, UiScale.Name(s))).ToList(), () => UiScale.Value, delegate(double s)
		{
			_settings.UiScale = s;
			SettingsManager.Save();
			UiScale.Apply(s);
		});
		b.Section(Loc.T("工具栏"));
		b.Toggle("toolbarFade", Loc.T("阅读时工具栏自动变淡"), Loc.T("鼠标离开工具栏一会儿后变淡，靠近时恢复"), () => _settings.ToolbarAutoFade, delegate(bool v)
		{
			_settings.ToolbarAutoFade = v;
			SettingsManager.Save();
			// When auto-fade is turned off, a toolbar that is currently faded is restored at once;
			// otherwise it would stay faded.
			if (!v)
			{
				SetToolbarFaded(on: false);
			}
		}, Loc.T("也可以：工具栏「⋯」菜单"));
		b.Buttons("toolbarReset", Loc.T("工具栏恢复默认"), Loc.T("按钮回到默认布局，位置回到阅读区左边"), (Loc.T("恢复默认"), delegate
		{
			ResetToolbarLayout();
			Toast.Success(Loc.T("工具栏已恢复默认"));
		}));
	}
#endif

#if REPEAT // BuildReadingSettings(SettingsBuilder): built from MainWindow.AppearanceSettings.cs
	private void BuildReadingSettings(SettingsBuilder b)
	{
		b.Choice("zoomMode", Loc.T("页面缩放"), Loc.T("固定比例在右下角缩放胶囊上选，Ctrl + 滚轮也能缩放"), new List<(string, string)>
		{
			("width", Loc.T("适合宽度")),
			("page", Loc.T("适合页面")),
			("manual", Loc.T("固定比例"))
		}, () => _autoFitToWidth ? "width" : (_fitPage ? "page" : "manual"), delegate(string v)
		{
			switch (v)
			{
			case "width":
				SetFitMode(toWidth: true);
				break;
			case "page":
				SetFitMode(toWidth: false, page: true);
				break;
			default:
				SetFitMode(toWidth: false);
				break;
			}
		}, Loc.T("也可以：右键右下角的缩放胶囊"));
		b.Toggle("signatureStatus", Loc.T("显示数字签名状态"), Loc.T("打开带数字签名的 PDF 时，右上角显示一个小盾牌：绿色有效、黄色有疑问、红色无效，点开看详情"), () => _settings.ShowSignatureStatus, SetShowSignatureStatus);
		b.Section(Loc.T("标记工具"));
		b.Choice("penStyle", Loc.T("笔的笔触"), Loc.T("钢笔随压力出粗细、线条顺滑；签字笔粗细均匀"), new List<(bool, string)>
		{
			(false, Loc.T("钢笔")),
			(true, Loc.T("签字笔"))
		}, () => _penUniform, delegate(bool v)
		{
			// The field, the saved setting and the toolbar radio button are all updated together
			// so the three stay in step.
			_penUniform = v;
			_settings.PenUniform = v;
			SaveSettings();
			UpdateInkMode();
			(v ? PenGelStyle : PenFountainStyle).IsChecked = true;
		}, Loc.T("也可以：笔的选项面板"));
	}
#endif

	private void BuildTranslateSettings(SettingsBuilder b)
	{
		b.Choice("translateEngine", Loc.T("翻译引擎"), Loc.T("整页翻译和选中文字翻译都用它"), new List<(bool, string)>
		{
			(false, Loc.T("本地离线翻译（免费，不联网）")),
			(true, Loc.T("大模型 API 翻译（质量更高，需联网）"))
		}, () => _settings.TranslationUseLlm, delegate(bool useLlm)
		{
			// Switching to the LLM engine needs the "ai_byok" entitlement and a configured LLM. If
			// either check fails, or the setup dialog is cancelled, the engine is not changed.
			// Navigating back to this page re-reads the getter, so the choice control shows the
			// engine still in use.
			if (useLlm && (!Licensing.Entitlements.Require("ai_byok", this) || (!IsLlmConfigured() && !ShowLlmSettingsDialog(returnToTask: true))))
			{
				_settingsWindow?.Navigate("translate");
			}
			else
			{
				SetTranslationEngine(useLlm);
			}
		});
		b.Buttons("localModels", Loc.T("本地模型"), Loc.T("离线翻译、版面识别用的模型：下载、删除、看占用空间"), (Loc.T("管理"), delegate
		{
			ModelManagerWindow.Show(this);
		}));
	}

#if REPEAT // BuildOcrSettings(SettingsBuilder): built from MainWindow.AppearanceSettings.cs
	private void BuildOcrSettings(SettingsBuilder b)
	{
		b.Choice("ocrMode", Loc.T("扫描页识别"), Loc.T("快速：只用 Windows 自带识别，几乎不占电脑；高精度：后台再用 PaddleOCR 精确识别一遍"), new List<(bool, string)>
		{
			(true, Loc.T("快速")),
			(false, Loc.T("高精度"))
		}, () => _ocrManager?.FastMode ?? _settings.OcrFastMode, delegate(bool fast)
		{
			_settings.OcrFastMode = fast;
			_settings.Save();
			SetOcrFastMode(fast);
		}, Loc.T("也可以：右键左下角的页码（还能暂停识别、看进度）"));
		if (ModelCatalog.Layout.IsInstalled)
		{
			b.Info("ocrLayout", Loc.T("版面识别组件"), Loc.T("已安装"), Loc.T("分辨标题、正文、分栏和图表，让识别出的文字按阅读顺序排列"));
		}
		else
		{
			b.Buttons("ocrLayout", Loc.T("版面识别组件"), Loc.T("分辨标题、正文、分栏和图表，让识别出的文字按阅读顺序排列；较大，不随安装包带"), (Loc.T("下载"), delegate
			{
				OcrDownloadLayout_Click(this, new RoutedEventArgs());
				// Re-navigating rebuilds the page, so after the download starts the row reflects
				// the new install state.
				_settingsWindow?.Navigate("ocr");
			}));
		}
	}
#endif

#if REPEAT // BuildAiSettings(SettingsBuilder): built from MainWindow.AppearanceSettings.cs
	private void BuildAiSettings(SettingsBuilder b)
	{
		string model = _settings.ResolveLlm("tutor")?.Model;
		// The description shows the model resolved for "tutor". A null model is treated as not
		// configured.
		b.Buttons("llm", Loc.T("大模型 API"), (model == null) ? Loc.T("还没有配置：选一个服务商、粘贴 Key 就能用") : Loc.F("现在用的是 {0}", model), (Loc.T("设置"), delegate
		{
			LlmApiSettings_Click(this, new RoutedEventArgs());
			// The page is rebuilt after the dialog so the row's text shows the newly configured
			// model.
			_settingsWindow?.Navigate("ai");
		}));
		b.Buttons("aiReplyStyle", Loc.T("AI 回复样式"), Loc.T("回答里标题、重点、行内代码的颜色，重点用颜色、荧光底还是下划线"), (Loc.T("设置"), delegate
		{
			AiReplyStyleWindow.Open(this);
		}));
		b.Buttons("prompts", Loc.T("提示词和快捷按钮"), Loc.T("各项 AI 功能的系统提示词，问 AI 面板上的现成问题按钮"), (Loc.T("编辑"), delegate
		{
			ProvideAskPanel().OpenPromptSettings();
		}));
		b.Toggle("askUsage", Loc.T("回答下显示 token 用量"), Loc.T("服务商报的实数，没报时是本地估算"), () => _settings.AskAiShowUsage, delegate(bool v)
		{
			_settings.AskAiShowUsage = v;
			SettingsManager.Save();
		}, Loc.T("也可以：问 AI 面板的模型菜单"));
		b.Buttons("llmLog", Loc.T("AI 收发记录"), Loc.T("每次发给 AI 的内容和返回的内容"), (Loc.T("查看"), delegate
		{
			ProvideAskPanel().OpenLlmHistory();
		}));
	}
#endif

	private void BuildScreenshotSettings(SettingsBuilder b)
	{
		b.Toggle("lineEnabled", Loc.T("启用晾图架"), Loc.T("截图挂在屏幕顶边，鼠标在顶边中间停一下就滑下来：单击截图弹出问 AI、识别文字、复制、钉在屏幕上等按钮"), () => ScreenshotLineHost.Enabled, delegate(bool v)
		{
			ScreenshotLineHost.SetEnabled(v);
			// Refresh is needed because the rest of this page is built only when the shelf is
			// enabled, so toggling must rebuild the section.
			b.Refresh();
		});
		// When the shelf is disabled, its hotkey, size and folder options are hidden rather than
		// shown greyed out.
		if (!ScreenshotLineHost.Enabled)
		{
			b.Note(Loc.T("启用后可以设截图快捷键、图片大小等。"));
			return;
		}
		// The "no hotkey" entry uses an empty code, and the getter maps a null hotkey to "" so it
		// matches that entry.
		List<(string, string)> list = new List<(string, string)>(LineHotKey.CapturePresets.Select((string k) => (k, k)))
		{
			("", Loc.T("不用快捷键"))
		};
		b.Choice("lineHotKey", Loc.T("截图快捷键"), Loc.T("显示 / 收起晾图架是 Ctrl+Alt+T"), list, () => ScreenshotLineHost.CaptureHotKey ?? "", ScreenshotLineHost.SetCaptureHotKey, combo: true);
		foreach (ScreenshotLineHost.Option option in ScreenshotLineHost.Options())
		{
			// This copies the loop variable so each toggle's Get and Set stay bound to their own
			// option.
			ScreenshotLineHost.Option o = option;
			b.Toggle("line-" + option.Header, option.Header, option.Tip, o.Get, o.Set);
		}
		b.Toggle("lineNewOnRight", Loc.T("新图挂在右边"), null, () => ScreenshotLineHost.NewOnRight, ScreenshotLineHost.SetNewOnRight);
		b.Choice("lineSize", Loc.T("图片大小"), null, LineWindow.Sizes.Select((string s) => (s, LineWindow.SizeName(s))).ToList(), () => ScreenshotLineHost.ItemSize, ScreenshotLineHost.SetItemSize);
		b.Buttons("lineFolder", Loc.T("截图文件夹"), null, (Loc.T("打开"), ScreenshotLineHost.OpenFolder));
		b.Note(Loc.T("晾绳样式等在晾图架的右键菜单里。"));
	}

	private void BuildDataSettings(SettingsBuilder b)
	{
		(string name, DateTime time) tuple = LocalBackup.List().FirstOrDefault();
		b.Info("lastBackup", Loc.T("上次备份"), (tuple.name == null) ? Loc.T("还没有备份") : tuple.time.ToString("yyyy-MM-dd HH:mm"), Loc.T("每天自动备份标记库和学习库，保留近 7 份 + 4 周每周一份"));
		b.Buttons("backupNow", Loc.T("立即备份"), null, (Loc.T("备份"), delegate
		{
			BackupNow();
			// Refreshing after the backup or a folder change updates the last-backup time and the
			// backup path shown on this page.
			b.Refresh();
		}));
		b.Buttons("backupFolder", Loc.T("备份位置"), LocalBackup.Directory, (Loc.T("打开"), OpenBackupFolder), (Loc.T("更改"), delegate
		{
			ChangeBackupFolder();
			b.Refresh();
		}));
		b.Buttons("restore", Loc.T("从备份恢复"), Loc.T("恢复前会先把现在的数据另存一份"), (Loc.T("恢复"), RestoreFromBackup));
	}

	private void BuildAccountSettings(SettingsBuilder b)
	{
		if (Licensing.Entitlements.IsMockSource)
		{
			b.Info("plan", Loc.T("套餐"), PlanText());
			b.Note(Loc.T("账号服务还没接入，本机功能都能直接用。"));
			return;
		}
		b.Info("plan", Loc.T("套餐"), PlanText());
		if (!Licensing.Account.IsLoggedIn)
		{
			b.Buttons("login", Loc.T("登录"), Loc.T("用邮箱验证码登录，没有账号会自动注册；AI 功能登录后免费使用"), (Loc.T("登录"), delegate
			{
				if (LoginWindow.ShowLogin(this))
				{
					Toast.Success(Loc.F("已登录 {0}", Licensing.Account.Email));
				}
				b.Refresh();
			}));
			return;
		}
		b.Custom("displayName", Loc.T("称呼"), Loc.T("显示在侧栏左下角，跨设备同步"), delegate
		{
			TextBox box = new TextBox
			{
				Text = (Licensing.Account.DisplayName ?? ""),
				Width = 220.0,
				HorizontalAlignment = HorizontalAlignment.Left
			};
			// This handler is async, so focus can move again before the server replies. On failure
			// the revert uses whatever DisplayName holds at that moment.
			box.LostKeyboardFocus += async delegate
			{
				string newName = box.Text.Trim();
				// An empty name, or one unchanged after trimming, is not sent. The box reverts to
				// the stored name, so blank input never clears the display name on the server.
				if (newName.Length == 0 || newName == Licensing.Account.DisplayName)
				{
					box.Text = Licensing.Account.DisplayName ?? "";
				}
				else
				{
					// The stored name is restored only on failure. On success the box keeps the
					// trimmed text the user typed.
					Licensing.ApiResult r = await Licensing.Account.SetDisplayNameAsync(newName);
					if (!r.Ok)
					{
						Toast.Show(r.Message ?? Loc.T("修改称呼失败"), ToastKind.Warning);
						box.Text = Licensing.Account.DisplayName ?? "";
					}
				}
			};
			box.KeyDown += delegate(object _, KeyEventArgs e)
			{
				if (e.Key == Key.Return)
				{
					// Enter clears keyboard focus, which raises LostKeyboardFocus and runs the
					// save above. Enter and clicking away therefore share one save path.
					Keyboard.ClearFocus();
				}
			};
			return box;
		});
		b.Buttons("password", Loc.T("登录密码"), Loc.T("设了密码可以不用验证码登录"), (Loc.T("设置"), async delegate
		{
			await SetPasswordWindow.ShowAsync(this);
		}));
		string plan = Licensing.Entitlements.Current.Plan;
		// Both "pro" and "pro_ai" count as Pro. "local" is neither Pro nor offered an upgrade, so
		// it gets neither the upgrade button nor the manage-subscription button.
		bool isPro = plan == "pro" || plan == "pro_ai";
		if (!isPro && plan != "local")
		{
			b.Buttons("upgrade", Loc.T("升级到 Pro"), null, (Loc.T("升级"), delegate
			{
				UpgradeWindow.ShowUpgrade(this);
				b.Refresh();
			}));
		}
		if (isPro)
		{
			b.Buttons("manage", Loc.T("管理订阅"), null, (Loc.T("管理"), delegate
			{
				UserMenuManage_Click(this, new RoutedEventArgs());
			}));
		}
		b.Buttons("logout", Loc.T("退出登录"), Loc.T("退出后会员功能和 AI 要重新登录才能用，标记和笔记不受影响"), (Loc.T("退出"), async delegate
		{
			if (await SignOutAsync()) b.Refresh();
		}));
	}

	private string PlanText()
	{
		string plan = Licensing.Entitlements.Current.Plan;
		string text = ((plan == "dev") ? Loc.T("开发模式 · 全部功能开放") : Licensing.Billing.PlanName(plan));
		// The day count is added only for a trial plan that has an end date; a trial with no
		// PeriodEnd shows just the plan name.
		if (plan == "trial" && Licensing.Entitlements.Current.PeriodEnd.HasValue)
		{
			DateTimeOffset date = Licensing.Entitlements.Current.PeriodEnd.GetValueOrDefault();
			// Clamped to at least 1, so a trial that has already ended but still reads "trial"
			// shows "1 day left" rather than zero or a negative count. Ceiling turns a partial day
			// into a whole one: with 2.1 days left it shows 3.
			text = Loc.F("{0} · 剩 {1} 天", text, Math.Max(1, (int)Math.Ceiling((date - DateTimeOffset.UtcNow).TotalDays)));
		}
		string email = Licensing.Account.Email;
		if (email == null)
		{
			return text;
		}
		return text + " · " + email;
	}
}
