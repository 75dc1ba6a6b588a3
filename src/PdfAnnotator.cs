/*
 * Holds the application's saved preferences and its language-model connection settings in one
 * object. Load reads settings.json, falling back to defaults when the file is missing or broken,
 * and then FinishLoad pulls the language-model fields from a separate llm-api.json, runs the
 * one-time color and toolbar migrations, and normalizes the skin. Save writes settings.json first
 * and llm-api.json second. Properties marked JsonIgnore go only into llm-api.json. When either
 * file throws an IOException on read, a private flag skips writing that file, so defaults do not
 * replace the other process's copy. ResolveLlm turns a feature key into a base URL, a decrypted
 * key and a model by way of routes, profiles and defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    // 文字符号类
    public class TextCharacter
    {
        public char Character { get; set; }
        /// <summary>
        /// WPF Rect from System.Windows, paired with the single character it encloses.
        /// </summary>
        public Rect Bounds { get; set; }
    }
    // 大模型服务商档案（多档案 / 多模型）
    public class LlmProfile
    {
        /// <summary>
        /// FindProfile matches on this name with an ordinal, case-sensitive compare, and routes and
        /// DefaultProfileName point to a profile only through this exact string.
        /// </summary>
        public string Name { get; set; } = "";                  // 档案名
        public string BaseUrl { get; set; } = "";               // API base（OpenAI 兼容）
        /// <summary>
        /// Base64 of DPAPI-protected bytes, read back only through UnprotectKey, which yields an
        /// empty string when decryption fails.
        /// </summary>
        public string ApiKeyProtected { get; set; } = "";       // DPAPI 保护后的 Key（仅当前 Windows 用户可解）
        /// <summary>
        /// ResolveLlm takes the first entry here when neither the route nor DefaultModel names a
        /// model.
        /// </summary>
        public List<string> Models { get; set; } = new();       // 可选模型列表
        public bool DisableThinking { get; set; } = true;       // 关闭深度思考
        public override string ToString() => Name;
    }

    // 功能路由：每个功能可指定档案 + 模型；ProfileName 为空表示用默认档案
    public class LlmRoute
    {
        /// <summary>
        /// ResolveLlm ignores a route whose ProfileName is blank, even if its Model is filled in.
        /// </summary>
        public string ProfileName { get; set; } = "";           // 档案名；空 = 用默认档案
        /// <summary>
        /// Blank falls back to DefaultModel, and if that is blank too, to the first model of the
        /// chosen profile.
        /// </summary>
        public string Model { get; set; } = "";                 // 空 = 用默认模型
    }

    // 解析后的实际参数（URL + 解密后的 Key + 模型）
    public readonly struct ResolvedLlm
    {
        /// <summary>
        /// Immutable result of ResolveLlm, holding the key already decrypted.
        /// </summary>
        public ResolvedLlm(string baseUrl, string apiKey, string model, bool disableThinking)
        { BaseUrl = baseUrl; ApiKey = apiKey; Model = model; DisableThinking = disableThinking; }
        public string BaseUrl { get; }
        public string ApiKey { get; }
        public string Model { get; }
        public bool DisableThinking { get; }
    }

    // 功能键：空串 = 默认
    public static class LlmFeatures
    {
        /// <summary>
        /// ResolveLlm skips the route lookup for an empty key and goes straight to the defaults.
        /// </summary>
        public const string Default = "";
        public const string Translation = "translation";
        public const string Mindmap = "mindmap";   // 思维导图与提纲共用
        public const string Tutor = "tutor";       // 选中文字问 AI
        public const string Vision = "vision";     // 截图走模型的视觉能力
        /// <summary>
        /// Key and display-name pairs with no entry for Default. Loc.T runs once, when the type is
        /// first initialized, so the names stay in the language that was active at that moment.
        /// </summary>
        public static readonly (string Key, string Name)[] All =
        {
            (Translation, Localization.Loc.T("翻译")),
            (Mindmap, Localization.Loc.T("思维导图")),
            (Tutor, Localization.Loc.T("选中文字问 AI")),
            (Vision, Localization.Loc.T("看图（框选问 AI、页面截图）")),
        };
    }

    /// <summary>
    /// System.Text.Json serializes the public instance properties into settings.json. Private
    /// fields, the static IsFreshInstall and JsonIgnore properties stay out of it, and the
    /// JsonIgnore ones are saved through LlmConfigFile.
    /// </summary>
    public class AppSettings
    {
        // 外观皮肤
        public const string DefaultSkin = "White";

        public bool PenUniform { get; set; } = false;
        public bool PenDirectInk { get; set; }
        // 打印转灰度
        public bool PrintGrayscale { get; set; } = false;
        // 荧光笔换色一次性迁移旗标
        public bool HighlighterLemonMigrated { get; set; } = false;
        // 画笔画直线开关
        public bool PenStraightLineMode { get; set; } = false;
        // 荧光笔画直线开关
        public bool HighlighterStraightLineMode { get; set; } = false;
        // 图章样式记忆
        public PdfAnnotator.Engine.StampSettings StampLast { get; set; } = null;
        public bool AskAiShowUsage { get; set; } = true;   // 问 AI 面板显示 token 统计（设置开关）
        public bool AskAiDocked { get; set; } = false;
        public bool AskAiSendImage { get; set; } = false;   // 问模型默认不带当前页截图（只送文字）

        // 上次检查更新时间
        public DateTimeOffset? LastUpdateCheck { get; set; }

        // 默认 PDF 阅读器说明标记
        public DateTimeOffset? DefaultPdfCheckedAt { get; set; }

        public bool LoginWithPassword { get; set; } = false;   // true = 登录页默认用密码登录

        public bool FirstRunLoginShown { get; set; } = false;   // 首屏登录页已看过
        public bool FirstRunGuideShown { get; set; } = false;   // 首次使用介绍页已看过

        /// <summary>
        /// No initializer: stays null unless the JSON supplies a list or something assigns one.
        /// </summary>
        public List<string> TipsShown { get; set; }   // 已显示过的提示
        public bool VerboseLog { get; set; } = false;   // 详细日志（默认关）
        /// <summary>
        /// Nullable: a fresh install sets false explicitly in Load, while an existing file without
        /// this field leaves it null.
        /// </summary>
        public bool? ToolbarUserPlaced { get; set; }   // true = 用户拖过工具栏，按用户位置放置
        public bool ToolbarCollapsed { get; set; } = false;   // 工具栏收起
        /// <summary>
        /// Four numbers, in the order left, top, width, height.
        /// </summary>
        public int[] WindowNormalRect { get; set; }            // 窗口常规态 {左,上,宽,高}（null 用初始值）
        public bool WindowMaximized { get; set; } = false;     // true = 关窗前是最大化
        /// <summary>
        /// MigrateMergedPen rewrites this list on every load that still contains the old id.
        /// </summary>
        public List<string> ToolbarPinned { get; set; }        // 钉在工具栏上的工具 id
        public bool OcrFastMode { get; set; } = false;   // true = OCR 用快速识别；false(默认) = 精准识别
        public bool FitPage { get; set; } = false;
        /// <summary>
        /// Saved in llm-api.json by SaveLlmConfig, not in settings.json, as are the other
        /// JsonIgnore members below.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool TranslationUseLlm { get; set; } = false;
        [System.Text.Json.Serialization.JsonIgnore]
        public bool LlmEnableVision { get; set; } = false;      // 视觉总开关：关掉只送文字

        public double PenThickness { get; set; } = 2.0;   // 画笔默认粗细 2px

        [System.Text.Json.Serialization.JsonIgnore]
        public string LlmEmbeddingModel { get; set; } = "";   // embedding 模型名（空 = 关闭）
        /// <summary>
        /// ClampInput treats zero or a negative value as "no limit". The value read from
        /// llm-api.json is not range-checked.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public int LlmMaxInputChars { get; set; } = 200_000;   // 单次发送最多几个字符：过长自动截断
        /// <summary>
        /// Not serialized itself. It reaches llm-api.json through the clamped LearningPassMark
        /// property.
        /// </summary>
        private int _learningPassMark = 60;   // 学习站及格分
        /// <summary>
        /// AddRecentColor moves a color to the front. MigrateAnnotationColors may rewrite the list
        /// at load.
        /// </summary>
        public List<string> PenRecentColors { get; set; } = AnnotationPalette.PenColors();   // 画笔最近使用

        public string PrintPrinter { get; set; } = "";                            // 打印机名（空 = 系统默认）
        /// <summary>
        /// Only "fit" and "custom" are named here. PrintCustomScale applies only with "custom".
        /// </summary>
        public string PrintScale { get; set; } = "fit";                           // fit = 适应可打印区 | custom = 自定义百分比
        public int PrintCustomScale { get; set; } = 100;                          // custom 时的百分比
        public string PrintOrientation { get; set; } = "auto";                    // auto = 随页 | portrait = 竖排 | landscape = 横排
        public bool PrintMarks { get; set; } = true;                              // 打批注：把当前批注一并画到纸上
        public bool PrintCollate { get; set; } = true;                            // 逐份

        public string StartupTool { get; set; } = "select";   // 起始工具
        /// <summary>
        /// ARGB hex. MigrateHighlighterDefault replaces the older default value once.
        /// </summary>
        public string HighlighterColor { get; set; } = "#FFFFE066";   // 荧光笔默认柠檬荧光黄
        public double HighlighterThickness { get; set; } = 20.0;      // 荧光笔默认 20px
        public List<string> HighlighterRecentColors { get; set; } = AnnotationPalette.HighlighterColors(); // 荧光笔最近使用
        public string RectColor { get; set; } = "#FFC8463A";   // 矩形当前色
        public double RectThickness { get; set; } = 2.0;                             // 默认 2px
        public string ShapeKind { get; set; } = "rect";                              // 形状种类
        // 矩形最近使用
        public List<string> RectRecentColors { get; set; } = AnnotationPalette.RectColors();
        // 扫描页模式
        public string ScanMode { get; set; } = "Enhance";
        public bool ScanGrid { get; set; } = true;   // 扫描页网格参考线
        // 广告清洗关键词：命中任一即清除（子串匹配，不区分大小写）
        public List<string> AdCleanKeywords { get; set; } = new List<string>();
        public TextBoxStyle TextBoxStyle { get; set; } = new TextBoxStyle();      // 文本框外观（边框/底色/圆角）

        public string Theme { get; set; } = "Light";
        public string ThemeMode { get; set; } = "";

        /// <summary>
        /// FinishLoad passes the loaded value through ThemeCatalog.Normalize.
        /// </summary>
        public string Skin { get; set; } = DefaultSkin;   // 皮肤
        /// <summary>
        /// A JSON null here becomes null, and FinishLoad replaces it with an empty dictionary.
        /// </summary>
        public Dictionary<string, string> ThemeAccents { get; set; } = new Dictionary<string, string>();
        public string AccentCustomColor { get; set; } = ""; // 自定义强调色

        public bool DarkInvertPages { get; set; } = true;  // 暗色主题下翻转页面（白纸变黑纸）
        public bool DarkKeepPhotos { get; set; } = true;   // 暗色翻转时保留图片原色

        public double UiScale { get; set; } = 1.0;         // 界面整体缩放（1.0 基准）
        public AiReplyStyleSettings AiReplyLook { get; set; } = new();  // AI 回答外观

        public string Language { get; set; } = "";          // 界面语言
        public string TranslateTo { get; set; } = "";       // 机器翻译目标语言
        public string BackupDirectory { get; set; } = "";   // 自动备份文件夹（空 = 用默认）

        public string SkippedUpdateVersion { get; set; } = "";   // 已确认跳过的版本号
        public bool DefaultPdfReminder { get; set; } = true;     // 默认 PDF 阅读器提示（默认开）
        public bool ShowSignatureStatus { get; set; } = true;
        public bool AnonymousStats { get; set; } = true;         // 发送匿名统计

        // 安装识别码
        public string InstallId { get; set; } = "";
        public string LastStatsPingDay { get; set; } = ""; // 上次发过匿名统计的日期

        // 工具栏位置与方向
        public double ToolbarLeft { get; set; } = 400;
        public double ToolbarTop { get; set; } = 10;
        public string ToolbarOrientation { get; set; } = "Vertical";
        public bool ToolbarAutoFade { get; set; } = true;  // 工具栏自动淡出，默认开

        // 阅读体验：自动铺满宽度 + 手动缩放倍率
        public bool AutoFitToWidth { get; set; } = true;
        public double ManualZoomLevel { get; set; } = 1.0; // 手动缩放倍率
        public bool IsFileBrowserVisible { get; set; } = true;  // 左侧文件列表栏显示/隐藏
        public string OutlineGenDefaultExclude { get; set; } = "";   // 提纲生成默认排除页
        public bool MindmapColorful { get; set; } = true;
        public bool MindmapAutoGrow { get; set; } = true;
        public bool MindmapFollowReading { get; set; } = true;
        /// <summary>
        /// Set only when reading llm-api.json throws IOException. From then on SaveLlmConfig
        /// returns without writing.
        /// </summary>
        private bool _llmUnreadable = false;   // llm-api.json 被别的进程占着：本窗口不回存
        /// <summary>
        /// Set only through the object initializer in Load's IOException branch. Save checks it
        /// before writing settings.json.
        /// </summary>
        private bool _settingsUnreadable = false;   // 启动时没读出 settings.json（被别的 OrchidNote 进程占着）：本窗口不回存
        /// <summary>
        /// Static, so it is neither serialized nor per instance. Load sets it to true only when
        /// settings.json does not exist.
        /// </summary>
        public static bool IsFreshInstall { get; private set; } = false;   // 这次启动是首次运行（settings.json 还不存在）

        [System.Text.Json.Serialization.JsonIgnore]      // 不进 settings.json，存在 llm-api.json
        public List<LlmProfile> LlmProfiles { get; set; } = new();  // 大模型服务商档案
        [System.Text.Json.Serialization.JsonIgnore]
        public string DefaultProfileName { get; set; } = "";   // 默认档案名
        [System.Text.Json.Serialization.JsonIgnore]
        public string DefaultModel { get; set; } = "";          // 默认模型
        [System.Text.Json.Serialization.JsonIgnore]
        public Dictionary<string, LlmRoute> LlmFeatureRoutes { get; set; } = new(); // 功能键 → 路由（档案 + 模型）
        [System.Text.Json.Serialization.JsonIgnore]
        public int LearningPassMark
        {
            get => _learningPassMark;
            // Clamped on every set, including the value loaded from llm-api.json: 0 becomes 1, 150
            // becomes 100.
            set => _learningPassMark = Math.Clamp(value, 1, 100);   // 学习站及格分（1~100）
        }
        [System.Text.Json.Serialization.JsonIgnore]
        public double SpeechRate   { get => _speechRate;   set => _speechRate = Math.Clamp(value, 0.5, 3.0); }   // 朗读语速倍率（0.5~3.0）
        private double _speechRate = 1.0;   // 朗读语速倍率

        public List<string> RecentFiles { get; set; } = new List<string>();
        public List<FavoriteFileInfo> FavoriteFiles { get; set; } = new List<FavoriteFileInfo>();

        public string ClampLlmInput(string? text) => ClampInput(text, LlmMaxInputChars);
        /// <summary>
        /// A null text becomes empty, and a non-positive maxChars returns the text unchanged. With
        /// maxChars 5, "abcdefgh" becomes "abcde" plus the localized notice, so the result is
        /// longer than maxChars.
        /// </summary>
        public static string ClampInput(string? text, int maxChars)
        {
            var s = text ?? string.Empty;
            if (maxChars <= 0 || s.Length <= maxChars) return s;
            return s.Substring(0, maxChars) + Loc.T("\n…(内容较长已截断，请基于以上部分概括全貌)");
        }

        // ===== 大模型 API 配置（Api Key DPAPI 加密存本机）=====
        private static string LlmConfigFilePath => Path.Combine(AppPaths.DataDir, "llm-api.json");

        // 解析入口：功能键为空 / 未知 / 路由字段为空 → 用默认档案 + 默认模型。
        // 返回 null = 档案不存在或 BaseUrl/模型缺失。
        public ResolvedLlm? ResolveLlm(string? featureKey)
        {
            var profileName = DefaultProfileName; var model = DefaultModel;
            if (!string.IsNullOrEmpty(featureKey) && LlmFeatureRoutes.TryGetValue(featureKey, out var route) && route != null && !string.IsNullOrWhiteSpace(route.ProfileName))
            {
                profileName = route.ProfileName;
                model = string.IsNullOrWhiteSpace(route.Model) ? DefaultModel : route.Model;
            }
            // An unknown or empty name falls back to the first profile, so a stale
            // DefaultProfileName still resolves while any profile exists.
            var p = FindProfile(profileName) ?? LlmProfiles.FirstOrDefault();
            if (p == null) return null;
            if (string.IsNullOrWhiteSpace(model)) model = p.Models.FirstOrDefault() ?? "";
            if (string.IsNullOrWhiteSpace(p.BaseUrl) || string.IsNullOrWhiteSpace(model)) return null;
            // The stored URL and the decrypted key go through OfficialAi.Resolve, and its two
            // outputs are what the result carries. A key that cannot be decrypted arrives there as
            // an empty string.
            var (baseUrl, apiKey) = PdfAnnotator.Licensing.OfficialAi.Resolve(p.BaseUrl, UnprotectKey(p.ApiKeyProtected));
            return new ResolvedLlm(baseUrl, apiKey, model, p.DisableThinking);
        }

        public bool IsLlmConfigured() => ResolveLlm(LlmFeatures.Default) != null;   // 默认档案可解析即视为已配好

        // API Key 用本机 DPAPI（当前 Windows 用户）保护
        public static string ProtectKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            // CurrentUser scope with no extra entropy, so only the same Windows user on this
            // machine can decrypt it. Base64 lets the bytes sit in JSON.
            return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }

        public static string UnprotectKey(string protectedKey)
        {
            if (string.IsNullOrEmpty(protectedKey)) return "";
            // Bad Base64, another user's blob or corrupted data all give "" instead of an
            // exception.
            try { return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(protectedKey), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }
        #region 加载设置

        internal static string SettingsFilePath => Path.Combine(AppPaths.DataDir, "settings.json");

        /// <summary>
        /// Three outcomes: the parsed file, defaults marked unreadable after an IOException, or
        /// defaults for a fresh install or any other failure. Every outcome passes through
        /// FinishLoad.
        /// </summary>
        public static AppSettings Load()
        {
            AppSettings settings;
            try
            {
                Logger.Log($"开始加载设置文件: {SettingsFilePath}");
                if (File.Exists(SettingsFilePath))
                {
                    string json;
                    try
                    {
                        json = SharedFile.ReadAllText(SettingsFilePath);
                    }
                    catch (IOException)
                    {
                        // 别的实例正占着文件：本窗口用默认设置、不回存
                        Logger.Log("settings.json 一直被别的 OrchidNote 进程占着，本窗口用默认设置、不回存");
                        var skipped = new AppSettings { _settingsUnreadable = true };
                        // FinishLoad still runs here, so llm-api.json is still read and the
                        // migrations still apply to the defaults.
                        skipped.FinishLoad();
                        return skipped;
                    }
                    Logger.Verbose($"文件内容长度: {json.Length} 字符");

                    // A JSON document of "null" gives defaults. Malformed JSON throws and is
                    // caught below, which leaves _settingsUnreadable false, so the next Save
                    // overwrites that file.
                    var loaded = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                    Logger.Log($"加载成功 - 最近文件数: {loaded.RecentFiles?.Count ?? 0}, 收藏文件数: {loaded.FavoriteFiles?.Count ?? 0}");
                    settings = loaded;
                }
                else
                {
                    Logger.Log("设置文件不存在，创建新设置");
                    IsFreshInstall = true;
                    // Differs from the property defaults: the toolbar counts as not user-placed,
                    // and marks save to "pdf" instead of "db".
                    settings = new AppSettings { ToolbarUserPlaced = false, MarksSaveMode = "pdf" };
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("加载设置失败", ex);
                settings = new AppSettings();   // 解析失败兜底
            }
            settings.FinishLoad();
            return settings;
        }

        private void FinishLoad()
        {
            // MigrateAnnotationColors runs before MigrateHighlighterDefault, so the highlighter
            // comparison sees colors that are already migrated.
            LoadLlmConfig();
            MigrateAnnotationColors();
            MigrateHighlighterDefault();
            MigrateMergedPen();
            Skin = ThemeCatalog.Normalize(Skin);
            if (ThemeAccents == null) ThemeAccents = new Dictionary<string, string>();
        }

        private void LoadLlmConfig()
        {
            try
            {
                // Without the file the profile list stays empty, so ResolveLlm returns null and
                // IsLlmConfigured is false.
                if (!File.Exists(LlmConfigFilePath)) return;
                string json;
                try
                {
                    json = SharedFile.ReadAllText(LlmConfigFilePath);
                }
                catch (IOException)
                {
                    _llmUnreadable = true;   // 被别的进程占着：本窗口不回存
                    // Rethrown so the outer catch logs it and leaves every language-model property
                    // at its default.
                    throw;
                }
                var cfg = JsonSerializer.Deserialize<LlmConfigFile>(json);
                if (cfg == null) return;

                TranslationUseLlm = cfg.TranslationUseLlm;
                LlmEnableVision = cfg.LlmEnableVision;
                LlmEmbeddingModel = cfg.LlmEmbeddingModel ?? "";
                // Assigned through the properties, so the pass mark and speech rate are clamped
                // here. The input limit is not.
                LlmMaxInputChars = cfg.LlmMaxInputChars;
                LearningPassMark = cfg.LearningPassMark;
                SpeechRate = cfg.SpeechRate;

                // A file missing "Version" still reads as 2 from the initializer, so in practice
                // an empty or absent profile list is what sends a file to MigrateV1.
                if (cfg.Version >= 2 && cfg.Profiles != null && cfg.Profiles.Count > 0)
                {
                    LlmProfiles = cfg.Profiles;
                    DefaultProfileName = cfg.DefaultProfileName ?? "";
                    DefaultModel = cfg.DefaultModel ?? "";
                    LlmFeatureRoutes = cfg.FeatureRoutes ?? new Dictionary<string, LlmRoute>();
                }
                else
                {
                    // 旧版单模型配置：转成一个「默认」档案后回存新格式
                    MigrateV1(cfg);
                    // Rewrites the file as version 2 right away. The old single-model fields are
                    // written as null because the new object never sets them.
                    SaveLlmConfig();
                }
            }
            catch (Exception ex) { Logger.Log($"加载大模型 API 配置失败: {ex.Message}"); }
        }

        /// <summary>
        /// Example: model "m" and vision model "v" give one profile with Models ["m","v"],
        /// DefaultModel "m" and a Vision route to "v". When the vision model equals "m", it is not
        /// listed twice and still gets the route. Nothing happens when both the URL and the model
        /// are blank.
        /// </summary>
        private void MigrateV1(LlmConfigFile cfg)
        {
            var baseUrl = cfg.LlmBaseUrl ?? "";
            var model = cfg.LlmModel ?? "";
            var visionModel = cfg.LlmVisionModel ?? "";
            if (string.IsNullOrWhiteSpace(baseUrl) && string.IsNullOrWhiteSpace(model)) return;

            var models = new List<string>();
            if (!string.IsNullOrWhiteSpace(model)) models.Add(model);
            if (!string.IsNullOrWhiteSpace(visionModel) && !models.Contains(visionModel)) models.Add(visionModel);

            var profile = new LlmProfile
            {
                Name = Loc.T("默认"),
                BaseUrl = baseUrl,
                ApiKeyProtected = cfg.LlmApiKeyProtected ?? "",
                Models = models,
                DisableThinking = cfg.LlmDisableThinking ?? true
            };
            LlmProfiles = new List<LlmProfile> { profile };
            DefaultProfileName = profile.Name;
            DefaultModel = model;
            LlmFeatureRoutes = new Dictionary<string, LlmRoute>();
            if (!string.IsNullOrWhiteSpace(visionModel))
                LlmFeatureRoutes[LlmFeatures.Vision] = new LlmRoute { ProfileName = profile.Name, Model = visionModel };
        }

        private void SaveLlmConfig()
        {
            // Prevents writing in-memory defaults over an llm-api.json that could not be read at
            // startup.
            if (_llmUnreadable) return;
            try
            {
                var cfg = new LlmConfigFile
                {
                    Version = 2,
                    Profiles = LlmProfiles,
                    DefaultProfileName = DefaultProfileName,
                    DefaultModel = DefaultModel,
                    FeatureRoutes = LlmFeatureRoutes,
                    TranslationUseLlm = TranslationUseLlm,
                    LlmEnableVision = LlmEnableVision,
                    LlmEmbeddingModel = LlmEmbeddingModel,
                    LlmMaxInputChars = LlmMaxInputChars,
                    LearningPassMark = LearningPassMark,
                    SpeechRate = SpeechRate
                };
                // The whole file is rewritten each time, and routes and profiles are stored as
                // they are in memory.
                SharedFile.WriteAllText(LlmConfigFilePath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { Logger.Log($"保存大模型 API 配置失败: {ex.Message}"); }
        }

        /// <summary>
        /// Null or empty gives null. With duplicate names, the first match in list order wins.
        /// </summary>
        public LlmProfile? FindProfile(string? name)
            => string.IsNullOrEmpty(name) ? (LlmProfile?)null : LlmProfiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));

        #endregion

        #region 保存设置

        public void Save()
        {
            // 启动时没读出 settings.json（被别的实例占着）：别拿默认设置覆盖别人的配置，本窗口不回存设置
            if (_settingsUnreadable) { Logger.Verbose("启动时没读出 settings.json，本窗口不回存设置"); SaveLlmConfig(); return; }

            try
            {
                Logger.Verbose($"开始保存设置到: {SettingsFilePath}");

                var directory = Path.GetDirectoryName(SettingsFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    Logger.Log($"创建目录: {directory}");
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                // Serializes this instance, so only the public non-JsonIgnore properties reach
                // settings.json.
                var json = JsonSerializer.Serialize(this, options);
                SharedFile.WriteAllText(SettingsFilePath, json);
                // Runs only after settings.json was written. If that write throws, the catch skips
                // this one too.
                SaveLlmConfig();

                Logger.Log($"设置已保存 - 最近文件数: {RecentFiles?.Count ?? 0}, 收藏文件数: {FavoriteFiles?.Count ?? 0}");
                Logger.Verbose($"文件大小: {new FileInfo(SettingsFilePath).Length} 字节");
            }
            catch (Exception ex)
            {
                Logger.LogError("保存设置失败", ex);
            }
        }

        #endregion

        #region 添加新的设置属性到 AppSettings 类及其加载保存方法

        /// <summary>
        /// Move-to-front list. [a,b,c,d] with c gives [c,a,b,d]. Adding e gives [e,a,b,c,d], then
        /// index 4 is dropped, leaving [e,a,b,c]. An unknown toolType or a null list changes
        /// nothing.
        /// </summary>
        public void AddRecentColor(string toolType, string colorName)
        {
            List<string>? list = toolType switch
            {
                "Pen" => PenRecentColors,
                "Highlighter" => HighlighterRecentColors,
                "Rect" => RectRecentColors,
                _ => null
            };

            if (list != null)
            {
                list.Remove(colorName);
                list.Insert(0, colorName);
                // Removes only one item, so a list that was already longer than five stays longer
                // than four.
                if (list.Count > 4) list.RemoveAt(4);
            }
        }
        public string PenColor { get; set; } = "#FFC8463A";


        /// <summary>
        /// The property default is "db", but a fresh install starts with "pdf" (see Load).
        /// </summary>
        public string MarksSaveMode { get; set; } = "db";          // "db" / "pdf" / "both"


        // ===== 数据迁移（旧颜色值迁移）=====
        private void MigrateAnnotationColors()
        {
            // AnnotationPalette.Migrate is applied to each single color and to each recent-color
            // list.
            PenColor = AnnotationPalette.Migrate(PenColor);
            HighlighterColor = AnnotationPalette.Migrate(HighlighterColor);
            RectColor = AnnotationPalette.Migrate(RectColor);
            PenRecentColors = AnnotationPalette.Migrate(PenRecentColors);
            HighlighterRecentColors = AnnotationPalette.Migrate(HighlighterRecentColors);
            RectRecentColors = AnnotationPalette.Migrate(RectRecentColors);
        }

        // 荧光笔默认换色：老默认 #FFC2410C → 柠檬荧光 #FFFFE066；
        // 旧的最近使用色整组换成新色板。旗标仅迁移一次，之后尊重用户选择。
        private void MigrateHighlighterDefault()
        {
            if (HighlighterLemonMigrated) return;
            // Set before the checks, so the migration runs once even when nothing matches. Save
            // makes it permanent.
            HighlighterLemonMigrated = true;
            if (string.Equals(HighlighterColor, "#FFC2410C", StringComparison.OrdinalIgnoreCase))
                HighlighterColor = "#FFFFE066";
            // The recent list is replaced only when it equals the legacy list in both content and
            // order, ignoring case.
            if (HighlighterRecentColors != null && HighlighterRecentColors.SequenceEqual(
                    AnnotationPalette.LegacyHighlighterToolColors(), StringComparer.OrdinalIgnoreCase))
                HighlighterRecentColors = AnnotationPalette.HighlighterColors();
        }

        // 旧 "crayon" 工具钉选迁到普通笔
        private void MigrateMergedPen()
        {
            if (ToolbarPinned == null || !ToolbarPinned.Contains("crayon")) return;
            // ["crayon","pen","x"] becomes ["pen","pen","x"], then Distinct keeps the first of
            // each, giving ["pen","x"].
            ToolbarPinned = ToolbarPinned.Select(id => id == "crayon" ? "pen" : id).Distinct().ToList();
        }

        #endregion

        // llm-api.json 文件结构（Version 2 = 多档案；旧版为单模型字段）
        private class LlmConfigFile
        {
            public bool TranslationUseLlm { get; set; }
            public bool LlmEnableVision { get; set; }
            /// <summary>
            /// This field and the other single-model fields are read only by MigrateV1.
            /// </summary>
            public string LlmBaseUrl { get; set; }
            public string LlmModel { get; set; }
            public string LlmApiKeyProtected { get; set; }
            public bool? LlmDisableThinking { get; set; }
            public string LlmVisionModel { get; set; }
            /// <summary>
            /// Also the value when the JSON lacks the field, so older files parse as version 2.
            /// </summary>
            public int Version { get; set; } = 2;
            public List<LlmProfile> Profiles { get; set; } = new List<LlmProfile>();
            public string DefaultProfileName { get; set; } = "";
            public string DefaultModel { get; set; } = "";
            public Dictionary<string, LlmRoute> FeatureRoutes { get; set; } = new Dictionary<string, LlmRoute>();
            public string LlmEmbeddingModel { get; set; } = "";
            /// <summary>
            /// These defaults apply when a file lacks the field, matching the defaults in
            /// AppSettings.
            /// </summary>
            public int LlmMaxInputChars { get; set; } = 200_000;
            public int LearningPassMark { get; set; } = 60;
            public double SpeechRate { get; set; } = 1.0;
        }
    }
        // 收藏条目元数据：收藏时间 + 文件路径
    public class FavoriteFileInfo
    {
        public DateTime FavoriteTime { get; set; }
        public string FilePath { get; set; } = "";
    }
}
