/*
 * Keeps the app's preferences in two JSON files under AppPaths.DataDir: settings.json holds the
 * serialized AppSettings object minus its JsonIgnore members, and llm-api.json holds AI connection
 * profiles, feature routes and a few AI-related numbers. Load reads settings.json first, falling
 * back to defaults when it is missing or unreadable. LoadLlmConfig then overlays llm-api.json,
 * converting an old single-connection file into one profile and rewriting it, and two migrations
 * then rewrite old colour values and pinned tool ids. Save writes settings.json and then
 * llm-api.json. ResolveLlm turns a feature key into a profile and model and decrypts that
 * profile's key into a ResolvedLlm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using PdfAnnotator.Annotations;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    // ---- AI API 配置 ----
    // 一个 profile 对应一个「服务商」：Base URL + 该商的 Key + 该商下的模型列表
    public class LlmProfile
    {
        public string Name { get; set; } = "";                 // 自定义名称，如「DeepSeek」
        public string BaseUrl { get; set; } = "";              // 例 https://api.siliconflow.cn/v1
        /// <summary>
        /// Holds the Base64 text produced by ProtectKey; an empty value means no key and resolves
        /// to an empty ApiKey rather than a failed resolve.
        /// </summary>
        public string ApiKeyProtected { get; set; } = "";      // DPAPI 加密后的 Key（本机账户绑定）
        /// <summary>
        /// ResolveLlm falls back to the first entry here when neither the feature route nor
        /// DefaultModel names a model.
        /// </summary>
        public List<string> Models { get; set; } = new();      // 该服务商上可选的模型名
        // 大模型常带「思考过程」（DeepSeek-R1 / Qwen3 等），关掉后更快更稳
        public bool DisableThinking { get; set; } = true;

        /// <summary>
        /// Returns Name, so a profile shows as its name wherever it is turned into text.
        /// </summary>
        public override string ToString() => Name;
    }

    // 某个功能具体用哪个 (profile, model)
    public class LlmRoute
    {
        /// <summary>
        /// A route whose ProfileName is empty or whitespace is ignored by ResolveLlm; an empty
        /// Model falls back to DefaultModel.
        /// </summary>
        public string ProfileName { get; set; } = "";
        public string Model { get; set; } = "";
    }

    // 解析后可安全调用的 AI 连接信息（Key 已明文解密，仅内存使用）
    public readonly struct ResolvedLlm
    {
        /// <summary>
        /// Carries the decrypted key in plain text, so values of this type should not be persisted.
        /// </summary>
        public ResolvedLlm(string baseUrl, string apiKey, string model, bool disableThinking)
        { BaseUrl = baseUrl; ApiKey = apiKey; Model = model; DisableThinking = disableThinking; }
        public string BaseUrl { get; }
        public string ApiKey { get; }
        public string Model { get; }
        public bool DisableThinking { get; }
    }

    // 功能键（写进 llm-api.json 的 FeatureRoutes，是稳定 API，不能随便改）
    public static class LlmFeatures
    {
        /// <summary>
        /// An empty key makes ResolveLlm skip the route lookup and use DefaultProfileName and
        /// DefaultModel directly.
        /// </summary>
        public const string Default = "";          // 默认（兜底）
        public const string Translation = "translation";
        public const string Mindmap = "mindmap";
        public const string Tutor = "tutor";
        public const string Vision = "vision";

        /// <summary>
        /// Labels are localized once when the type is initialized, so they keep the language active
        /// at first access; Default has no entry here.
        /// </summary>
        public static readonly (string Key, string Label)[] All =
        {
            (Translation, Loc.T("翻译")),
            (Mindmap, Loc.T("思维导图")),
            (Tutor, Loc.T("选中文字问 AI")),
            (Vision, Loc.T("Vision（框选发图 / 难页识别）")),
        };
    }

    /// <summary>
    /// System.Text.Json creates this through its parameterless constructor, so each property
    /// initializer is the value used for any key absent from settings.json.
    /// </summary>
    public class AppSettings
    {
        public bool PenUniform { get; set; } = false;
        public bool PenStraightLineMode { get; set; } = false; // 直线模式开关：Shift 画笔直线
        public bool HighlighterStraightLineMode { get; set; } = false; // 高亮直线模式开关：Shift 画直线
        public StampSettings StampLast { get; set; }          // 上次用的图章设置
        public DateTimeOffset? LastUpdateCheck { get; set; }  // 上次检查更新的时间（节流）
        public DateTimeOffset? DefaultPdfCheckedAt { get; set; }   // 上次检查「设为默认」的时间
        public bool LoginWithPassword { get; set; } = false;  // 登录对话框是否用密码登录
        public bool FirstRunLoginShown { get; set; } = false;
        public bool FirstRunGuideShown { get; set; } = false; // 首启动图文引导是否已显示过
        /// <summary>
        /// Has no initializer, so it is null whenever settings.json lacks the key.
        /// </summary>
        public List<string> TipsShown { get; set; }  // 已经看过的首次使用提示
        public bool VerboseLog { get; set; } = false;          // 设置里「记录详细日志」，默认关闭
        // 悬浮工具栏是否被用户摆过（拖过）
        public bool? ToolbarUserPlaced { get; set; }
        public bool ToolbarCollapsed { get; set; } = false;
        // 工具栏顶上常驻显示的工具 id 列表
        public List<string> ToolbarPinned { get; set; } = null;
        public bool OcrFastMode { get; set; } = false;         // 难页识别是否用更快的模式
        public bool FitPage { get; set; } = false;              // 阅读方式：false = 适合宽度；true = 整页可见
        // 以下开关存进 llm-api.json，不写进 settings.json
        [JsonIgnore]
        public bool TranslationUseLlm { get; set; } = false;
        [JsonIgnore]
        public bool LlmEnableVision { get; set; } = false;
        public bool AskAiShowUsage { get; set; } = true;       // 问 AI 气泡是否显示用量
        public string Language { get; set; } = "";              // 界面语言：空 = 跟随系统，否则是语言包名（如 "zh-CN"）
        public string Theme { get; set; } = "Light";            // 配色方案（旧键）
        public string ThemeMode { get; set; } = "";              // 配色模式：light / system / dark
        // 界面皮肤
        public string Skin { get; set; } = DefaultSkin;
        public const string DefaultSkin = "Claude";
        // 深色皮肤下是否保留照片 / PDF 原图原色
        public bool DarkKeepPhotos { get; set; } = true;
        public double UiScale { get; set; } = 1.0;              // 界面缩放倍数
        public AiReplyStyleSettings AiReplyLook { get; set; } = new AiReplyStyleSettings();
        public string BackupDirectory { get; set; } = "";       // 自动备份目录（空 = 系统 AppData）；用户可设为 OneDrive/坚果云同步目录
        public string SkippedUpdateVersion { get; set; } = ""; // 「跳过此版本」
        public bool DefaultPdfReminder { get; set; } = true;    // 打开 PDF 时提醒设为默认
        public bool ShowSignatureStatus { get; set; } = true;   // 是否显示签名状态
        public bool AnonymousStats { get; set; } = true;        // 匿名统计
        public string InstallId { get; set; } = "";             // 匿名安装标识（随机生成，不关联用户）
        public string LastStatsPingDay { get; set; } = "";      // 当日最早一次启动统计 UTC 日期（去重）
        public double ToolbarLeft { get; set; } = 400;  // 工具栏位置记忆
        public double ToolbarTop { get; set; } = 10;    // 工具栏位置记忆
        public string ToolbarOrientation { get; set; } = "Vertical"; // 工具栏方向记忆（Horizontal/Vertical）
        public bool ToolbarAutoFade { get; set; } = true;  // 自动隐藏开关
        public bool AutoFitToWidth { get; set; } = true;  // 文档加载后自动适应页面宽度（首次打开）
        public double ManualZoomLevel { get; set; } = 1.0;  // 记录手动缩放前的比例，用于「设为宽度」时恢复手动模式
        public bool IsFileBrowserVisible { get; set; } = true; // 文件浏览器显示状态
        public string OutlineGenDefaultExclude { get; set; } = ""; // 内容导航生成：默认排除说明
        public bool MindmapColorful { get; set; } = true; // 思维导图分支换色
        public bool MindmapAutoGrow { get; set; } = true; // 思维导图生成后自动往下长
        public bool MindmapFollowReading { get; set; } = true; // 阅读时思维导图跟随当前页节点
        /// <summary>
        /// A null in the file replaces this default, which is why Load and Save count recent and
        /// favorite files with null checks.
        /// </summary>
        public List<string> RecentFiles { get; set; } = new List<string>();
        public List<FavoriteFileInfo> FavoriteFiles { get; set; } = new List<FavoriteFileInfo>();
        public string ScanMode { get; set; } = "Enhance"; // 扫描增强的输出模式
        // 用户自定义的去广告关键词（内置关键词之外追加）
        public List<string> AdCleanKeywords { get; set; } = new List<string>();
        public TextBoxStyle TextBoxStyle { get; set; } = new TextBoxStyle();

        // 每种颜色的最近使用（最多保留 4 个）
        public List<string> PenRecentColors { get; set; } = Annotations.AnnotationPalette.PenColors();
        public List<string> HighlighterRecentColors { get; set; } = Annotations.AnnotationPalette.HighlighterColors();
        public List<string> RectRecentColors { get; set; } = Annotations.AnnotationPalette.RectColors();

        private static string LlmConfigFilePath =>
            Path.Combine(AppPaths.DataDir, "llm-api.json");

        // llm-api.json 读不出（被别的进程占着）时不回写，保留原文件内容
        private bool _llmConfigLoadFailed;

        /// <summary>
        /// Leaves every AI field at its default when the file is missing or deserializes to null;
        /// otherwise it copies the shared values and then either adopts v2 profiles or migrates.
        /// </summary>
        private void LoadLlmConfig()
        {
            try
            {
                if (!File.Exists(LlmConfigFilePath)) return;
                string json = File.ReadAllText(LlmConfigFilePath);
                var cfg = System.Text.Json.JsonSerializer.Deserialize<LlmConfigFile>(json);
                if (cfg == null) return;

                TranslationUseLlm = cfg.TranslationUseLlm;
                LlmEnableVision = cfg.LlmEnableVision;
                // Coalesced because an explicit null in the file would otherwise replace the empty
                // default.
                LlmEmbeddingModel = cfg.LlmEmbeddingModel ?? "";
                // Not range-checked; a value of zero or below turns off truncation in ClampInput.
                LlmMaxInputChars = cfg.LlmMaxInputChars;
                // The LearningPassMark and SpeechRate setters clamp whatever the file holds.
                LearningPassMark = cfg.LearningPassMark;
                SpeechRate = cfg.SpeechRate; // 本地朗读语速

                // Version defaults to 2 when the key is missing, so an old file is recognized by
                // an empty or absent Profiles list; a v2 file with no profiles also takes the
                // migration path.
                if (cfg.Version >= 2 && cfg.Profiles != null && cfg.Profiles.Count > 0)
                {
                    LlmProfiles = cfg.Profiles;
                    DefaultProfileName = cfg.DefaultProfileName ?? "";
                    DefaultModel = cfg.DefaultModel ?? "";
                    LlmFeatureRoutes = cfg.FeatureRoutes ?? new Dictionary<string, LlmRoute>();
                }
                else
                {
                    // Rewriting straight after migrating stores the file as Version 2 with a
                    // profile, so later loads take the first branch.
                    MigrateV1(cfg);
                    SaveLlmConfig();
                }
            }
            catch (Exception ex)
            {
                // A JsonException leaves the flag false, so the next save replaces an unparseable
                // file with the in-memory values; fields assigned before the failure keep their
                // new values.
                _llmConfigLoadFailed = ex is IOException;
                Logger.Log("加载大模型 API 配置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: LlmModel "a" and LlmVisionModel "b" give one profile with Models [a, b],
        /// DefaultModel "a" and a vision route to "b"; if both are "a", Models holds one entry and
        /// the vision route is still added.
        /// </summary>
        private void MigrateV1(LlmConfigFile cfg)
        {
            string baseUrl = cfg.LlmBaseUrl ?? "";
            string oldModel = cfg.LlmModel ?? "";
            string oldVision = cfg.LlmVisionModel ?? "";
            // Returning here leaves the profile list empty; the caller still saves, so the file
            // becomes an empty v2 config.
            if (string.IsNullOrWhiteSpace(baseUrl) && string.IsNullOrWhiteSpace(oldModel)) return; // 从未配置

            var models = new List<string>();
            if (!string.IsNullOrWhiteSpace(oldModel)) models.Add(oldModel);
            if (!string.IsNullOrWhiteSpace(oldVision) && !models.Contains(oldVision)) models.Add(oldVision);

            var profile = new LlmProfile
            {
                Name = Loc.T("默认"),
                BaseUrl = baseUrl,
                ApiKeyProtected = cfg.LlmApiKeyProtected ?? "",
                Models = models,
                DisableThinking = cfg.LlmDisableThinking ?? true,
            };
            LlmProfiles = new List<LlmProfile> { profile };
            DefaultProfileName = profile.Name;
            DefaultModel = oldModel;
            LlmFeatureRoutes = new Dictionary<string, LlmRoute>();
            if (!string.IsNullOrWhiteSpace(oldVision))
                LlmFeatureRoutes[LlmFeatures.Vision] = new LlmRoute { ProfileName = profile.Name, Model = oldVision };
        }

        /// <summary>
        /// Always writes Version 2; the old single-connection fields are never set here, so they
        /// are written as null. Failures are only logged, unlike Save, which also shows a message
        /// box.
        /// </summary>
        private void SaveLlmConfig()
        {
            if (_llmConfigLoadFailed) return;
            try
            {
                var cfg = new LlmConfigFile
                {
                    Version = 2,
                    TranslationUseLlm = TranslationUseLlm,
                    LlmEnableVision = LlmEnableVision,
                    Profiles = LlmProfiles,
                    DefaultProfileName = DefaultProfileName,
                    DefaultModel = DefaultModel,
                    FeatureRoutes = LlmFeatureRoutes,
                    LlmEmbeddingModel = LlmEmbeddingModel,
                    LlmMaxInputChars = LlmMaxInputChars,
                    LearningPassMark = LearningPassMark,
                    SpeechRate = SpeechRate, // 本地朗读语速
                };
                File.WriteAllText(LlmConfigFilePath, System.Text.Json.JsonSerializer.Serialize(cfg, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Logger.Log("保存大模型 API 配置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive; null or empty returns null, and with duplicate
        /// names the first profile wins.
        /// </summary>
        public LlmProfile FindProfile(string name)
            => string.IsNullOrEmpty(name) ? null : LlmProfiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));

        // 按功能解析实际用哪个 (baseUrl, apiKey, model)。功能没单独路由就用默认。
        public ResolvedLlm? ResolveLlm(string featureKey)
        {
            string profileName = DefaultProfileName;
            string model = DefaultModel;
            if (!string.IsNullOrEmpty(featureKey) &&
                LlmFeatureRoutes.TryGetValue(featureKey, out var route) && route != null && !string.IsNullOrWhiteSpace(route.ProfileName))
            {
                profileName = route.ProfileName;
                model = string.IsNullOrWhiteSpace(route.Model) ? DefaultModel : route.Model;
            }
            var profile = FindProfile(profileName)
                       ?? LlmProfiles.FirstOrDefault();
            if (profile == null) return null;
            // Checked after the profile is chosen, so this fallback uses the chosen profile's
            // first model.
            if (string.IsNullOrWhiteSpace(model)) model = profile.Models.FirstOrDefault() ?? "";
            if (string.IsNullOrWhiteSpace(profile.BaseUrl) || string.IsNullOrWhiteSpace(model)) return null;
            // A key that fails to decrypt becomes an empty string here, so a non-null result can
            // still carry no key.
            return new ResolvedLlm(profile.BaseUrl, UnprotectKey(profile.ApiKeyProtected), model, profile.DisableThinking);
        }

        /// <summary>
        /// Checks only the default route; a feature with its own route can still fail to resolve.
        /// </summary>
        public bool IsLlmConfigured() => ResolveLlm(LlmFeatures.Default) != null;

        // Key 用 Windows DPAPI（CurrentUser 范围）加密 → 只有本机本账户能解
        public static string ProtectKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            byte[] bytes = Encoding.UTF8.GetBytes(key);
            byte[] enc = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(enc);
        }
        /// <summary>
        /// Any failure, such as invalid Base64 or ciphertext from another account or machine,
        /// yields an empty string instead of an exception.
        /// </summary>
        public static string UnprotectKey(string protectedKey)
        {
            if (string.IsNullOrEmpty(protectedKey)) return "";
            try
            {
                byte[] enc = Convert.FromBase64String(protectedKey);
                byte[] dec = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return ""; }
        }

        private static string SettingsFilePath =>
            Path.Combine(AppPaths.DataDir, "settings.json");

        /// <summary>
        /// Order matters: the AI overlay must follow deserialization because it writes JsonIgnore
        /// properties on whichever instance was chosen, and both migrations act on that final
        /// instance.
        /// </summary>
        public static AppSettings Load()
        {
            AppSettings settings;
            try
            {
                Logger.Log($"开始加载设置文件: {SettingsFilePath}");
                if (File.Exists(SettingsFilePath))
                {
                    string json = File.ReadAllText(SettingsFilePath);
                    Logger.Verbose($"文件内容长度: {json.Length} 字符");

                    // A file containing only null deserializes to null, which is replaced with
                    // defaults.
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                    Logger.Log($"加载成功 - 最近文件数: {loaded.RecentFiles?.Count ?? 0}, 收藏文件数: {loaded.FavoriteFiles?.Count ?? 0}");
                    settings = loaded;
                }
                else
                {
                    Logger.Log("设置文件不存在，创建新设置");
                    settings = new AppSettings { ToolbarUserPlaced = false };
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("加载设置失败", ex);
                // On failure ToolbarUserPlaced stays null, unlike the missing-file case, which
                // sets it to false.
                settings = new AppSettings();
            }
            settings.LoadLlmConfig();
            settings.MigrateAnnotationColors();
            settings.MigrateMergedPen(); // 多支画笔合并为一支画笔后迁移
            return settings;
        }

        // 旧配色（米色/拿铁系高亮）→ 当前经典画笔配色；自定义色原样保留。
        private void MigrateAnnotationColors()
        {
            PenColor = Annotations.AnnotationPalette.Migrate(PenColor);
            HighlighterColor = Annotations.AnnotationPalette.Migrate(HighlighterColor);
            RectColor = Annotations.AnnotationPalette.Migrate(RectColor);
            PenRecentColors = Annotations.AnnotationPalette.Migrate(PenRecentColors);
            HighlighterRecentColors = Annotations.AnnotationPalette.Migrate(HighlighterRecentColors);
            RectRecentColors = Annotations.AnnotationPalette.Migrate(RectRecentColors);
        }

        // 多支画笔合并为一支画笔：
        // 旧 prefs 在 ToolbarPinned 里钉着 "crayon" 这种画笔型工具，改成 "pen"
        private void MigrateMergedPen()
        {
            // Example: [crayon, pen, text] maps to [pen, pen, text], and Distinct leaves [pen,
            // text] in first-seen order.
            if (ToolbarPinned == null || !ToolbarPinned.Contains("crayon")) return;
            ToolbarPinned = ToolbarPinned.Select(id => id == "crayon" ? "pen" : id).Distinct().ToList();
        }
        /// <summary>
        /// Creates the data directory if needed. If writing settings.json throws, control jumps to
        /// the catch before SaveLlmConfig, so llm-api.json is not written in that call.
        /// </summary>
        public void Save()
        {
            try
            {
                Logger.Verbose($"开始保存设置到: {SettingsFilePath}");

                string directory = Path.GetDirectoryName(SettingsFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    Logger.Log($"创建目录: {directory}");
                }

                var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                string json = System.Text.Json.JsonSerializer.Serialize(this, options);
                File.WriteAllText(SettingsFilePath, json);
                SaveLlmConfig();

                Logger.Log($"设置已保存 - 最近文件数: {RecentFiles?.Count ?? 0}, 收藏文件数: {FavoriteFiles?.Count ?? 0}");
                // Reads the size back from disk after the write, so this line can also throw into
                // the catch below.
                Logger.Verbose($"文件大小: {new FileInfo(SettingsFilePath).Length} 字节");
            }
            catch (Exception ex)
            {
                Logger.LogError("保存设置失败", ex);
                ThemedMessageBox.Show(Loc.F("保存设置失败: {0}\n路径: {1}\n\n详细信息请查看日志文件", ex.Message, SettingsFilePath), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---- 记录最近使用的颜色（每种最多保留 4 个）----
        public void AddRecentColor(string toolType, string colorName)
        {
            var list = toolType switch
            {
                "Pen" => PenRecentColors,
                "Highlighter" => HighlighterRecentColors,
                "Rect" => RectRecentColors,
                _ => null
            };
            if (list == null) return;
            list.Remove(colorName);
            list.Insert(0, colorName);
            if (list.Count > 4) list.RemoveAt(4);
        }

        /// <summary>
        /// These are stored in settings.json, and MigrateAnnotationColors rewrites them after each
        /// load.
        /// </summary>
        public string PenColor { get; set; } = "#FF1F1F1F";
        public double PenThickness { get; set; } = 2.0;
        public string HighlighterColor { get; set; } = "#FFFFE066";
        public double HighlighterThickness { get; set; } = 20.0;
        public string RectColor { get; set; } = "#FFC8463A";
        public double RectThickness { get; set; } = 2.0;
        // ---- v2 统一大模型配置（写进 llm-api.json）----
        [JsonIgnore]
        public List<LlmProfile> LlmProfiles { get; set; } = new List<LlmProfile>();
        [JsonIgnore]
        public string DefaultProfileName { get; set; } = "";
        [JsonIgnore]
        public string DefaultModel { get; set; } = "";
        [JsonIgnore]
        public Dictionary<string, LlmRoute> LlmFeatureRoutes { get; set; } = new Dictionary<string, LlmRoute>();
        [JsonIgnore]
        public string LlmEmbeddingModel { get; set; } = "";
        /// <summary>
        /// The limit ClampLlmInput applies; zero or below means no truncation.
        /// </summary>
        [JsonIgnore]
        public int LlmMaxInputChars { get; set; } = 200000;

        /// <summary>
        /// Shape of llm-api.json; the v1 fields are read only by MigrateV1.
        /// </summary>
        private class LlmConfigFile
        {
            public bool TranslationUseLlm { get; set; }
            public bool LlmEnableVision { get; set; } = false;

            // v1 旧格式的单连接字段，只在迁移时读取
            public string LlmBaseUrl { get; set; }
            public string LlmModel { get; set; }
            public string LlmApiKeyProtected { get; set; }
            public bool? LlmDisableThinking { get; set; }
            public string LlmVisionModel { get; set; }

            /// <summary>
            /// Because this defaults to 2, a file without a Version key is read as version 2.
            /// </summary>
            public int Version { get; set; } = 2;
            // 重构：一个连接 = 名字 + BaseURL + Key，再关联一组模型；
            // 不同功能可以用不同的连接 / 模型
            public List<LlmProfile> Profiles { get; set; } = new List<LlmProfile>();
            public string DefaultProfileName { get; set; } = "";
            public string DefaultModel { get; set; } = "";
            public Dictionary<string, LlmRoute> FeatureRoutes { get; set; } = new Dictionary<string, LlmRoute>();
            public string LlmEmbeddingModel { get; set; } = "";
            public int LlmMaxInputChars { get; set; } = 200000;
            // 答题通过分
            public int LearningPassMark { get; set; } = 60;
            // 本地 TTS 朗读语速（默认 1.0）
            public double SpeechRate { get; set; } = 1.0;
        }

        // 答题通过分（默认 60）写进 llm-api.json
        private int _learningPassMark = 60;

        [JsonIgnore]
        public int LearningPassMark // 区间校验
        {
            get => _learningPassMark;
            // Example: 0 becomes 1 and 150 becomes 100.
            set => _learningPassMark = Math.Clamp(value, 1, 100);
        }

        // 本地 TTS 朗读语速（写进 llm-api.json 的 SpeechRate）
        private double _speechRate = 1.0;

        [JsonIgnore]
        public double SpeechRate
        {
            get => _speechRate;
            // Example: 0.2 becomes 0.5 and 5 becomes 3.0.
            set => _speechRate = Math.Clamp(value, 0.5, 3.0);
        }
        // 截断前 maxChars 个字符（超长时追加截断说明）
        public string ClampLlmInput(string text)
        {
            return ClampInput(text, LlmMaxInputChars);
        }

        /// <summary>
        /// Null becomes an empty string. Example: maxChars 5 and "abcdefg" give "abcde" plus the
        /// localized notice; the notice is not counted, so the result is longer than maxChars.
        /// </summary>
        public static string ClampInput(string text, int maxChars)
        {
            string safe = text ?? string.Empty;
            if (maxChars <= 0 || safe.Length <= maxChars)
                return safe;
            return safe.Substring(0, maxChars) + Loc.T("\n…(内容较长已截断，请基于以上部分概括全貌)");
        }
    }

    public class FavoriteFileInfo
    {
        public string FilePath { get; set; } = "";
        /// <summary>
        /// Left at DateTime's default value when the file lacks the key.
        /// </summary>
        public DateTime FavoriteTime { get; set; }
    }
}
