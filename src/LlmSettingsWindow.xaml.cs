/*
 * Edits the app's language-model settings on working copies and writes them back to the shared
 * AppSettings when saved. A quick-setup path lets the user pick a provider card from the catalog
 * and paste a key. It then tests a text call and an optional image call, and turns a passing text
 * test into a profile, the default model and routes. A profile editor changes connection profiles
 * and their model lists, and a routing tab gives each feature its own profile and model or leaves
 * it on the default. All three paths share _profiles, _routes, _defaultProfileName and
 * _defaultModel, and the editor pushes renames and deletions into the default and the routes.
 * _loading silences selection handlers while code fills controls, and CommitEditor runs before the
 * editor is reloaded or profile names are read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PdfAnnotator.Licensing;
using PdfAnnotator.Learning;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>大模型设置窗口：管理连接档案、配置功能路由。</summary>
public partial class LlmSettingsWindow : Window
{
    /// <summary>点击确定后是否保存了有效配置（供调用方判断）。</summary>
    public bool ConfigSaved { get; private set; }

    /// <summary>
    /// 从任务页（判断题/选择题）跳来时为 true：填完后露出「回到刚才的题目」，
    /// 做完之后用户是回去做题、不是被晾在一个空白配置页。
    /// </summary>
    public bool ReturnToTask { get; init; }

    /// <summary>打开时直接停在「功能调用路由」页（设置里「翻译用的模型」跳来时）。</summary>
    public bool OpenOnRouting { init { if (value) MainTabs.SelectedItem = RoutingTab; } }

    /// <summary>
    /// Sentinel first item of every route profile combo; choosing it removes that feature's entry
    /// from _routes, so the feature uses the default profile and model.
    /// </summary>
    private const string FollowDefault = "（跟随默认）";

    /// <summary>
    /// Shared settings object; only TrySaveConfig writes into it.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly List<LlmProfile> _profiles;
    private readonly Dictionary<string, LlmRoute> _routes;
    private string _defaultProfileName;
    private string _defaultModel;

    /// <summary>
    /// Profile whose values the editor controls currently show; CommitEditor writes back into it,
    /// and it is null when the editor is empty and disabled.
    /// </summary>
    private LlmProfile? _editing;
    /// <summary>
    /// True while code is filling controls, so selection handlers that would commit the editor or
    /// rewrite routes return at once.
    /// </summary>
    private bool _loading;

    private record Preset(string Name, string BaseUrl, string Model);

    /// <summary>
    /// Entries for the editor's preset combo, added in this order so that PresetCombo.SelectedIndex
    /// is also an index into this array; the last entry has an empty URL and model, so choosing it
    /// only acts as a hint.
    /// </summary>
    private static readonly Preset[] Presets =
    {
        new("DeepSeek", "https://api.deepseek.com/v1", "deepseek-chat"),
        new(Loc.T("Kimi（月之暗面）"), "https://api.moonshot.cn/v1", "kimi-latest"),
        new(Loc.T("通义千问（阿里云）"), "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-plus"),
        new(Loc.T("智谱 GLM"), "https://open.bigmodel.cn/api/paas/v4", "glm-4-flash"),
        new("OpenAI", "https://api.openai.com/v1", "gpt-4o-mini"),
        new(Loc.T("Gemini（谷歌）"), "https://generativelanguage.googleapis.com/v1beta/openai", "gemini-2.5-flash"),
        new(Loc.T("Ollama（本地）"), "http://localhost:11434/v1", "qwen2.5:7b"),
        new(Loc.T("自定义"), "", ""),
    };

    /// <summary>
    /// Green for passed tests and amber for warnings; failures use Firebrick instead.
    /// </summary>
    private static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(46, 158, 91));
    private static readonly Brush WarnBrush = new SolidColorBrush(Color.FromRgb(200, 134, 26));

    public LlmSettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        _settings = settings;
        // Profiles are cloned and routes copied so edits stay out of _settings until TrySaveConfig
        // assigns these collections back; after a save, _settings holds these same list and
        // dictionary instances.
        _profiles = settings.LlmProfiles.Select(Clone).ToList();
        _routes = settings.LlmFeatureRoutes.ToDictionary(kv => kv.Key,
            kv => new LlmRoute { ProfileName = kv.Value.ProfileName, Model = kv.Value.Model });
        _defaultProfileName = settings.DefaultProfileName ?? "";
        _defaultModel = settings.DefaultModel ?? "";

        foreach (var p in Presets) PresetCombo.Items.Add(p.Name);
        EnableVisionCheck.IsChecked = settings.LlmEnableVision;
        // These text boxes are parsed back in TrySaveConfig; invalid input there leaves the stored
        // number unchanged.
        MaxCharsBox.Text = settings.LlmMaxInputChars.ToString();
        EmbeddingBox.Text = settings.LlmEmbeddingModel ?? "";
        PassMarkBox.Text = settings.LearningPassMark.ToString();

        // Selects the default profile by name; RefreshProfileList falls back to the first profile
        // when the name matches none.
        RefreshProfileList(_defaultProfileName);
        if (ProfileList.SelectedItem is null && _profiles.Count > 0) ProfileList.SelectedIndex = 0;
        // Quick setup is initialised after the profile list because card preselection reads
        // _profiles and _defaultProfileName.
        InitQuickSetup();
    }

    /// <summary>
    /// The model list is copied, with null treated as empty, so adding or removing models on the
    /// copy leaves the settings' own list untouched; the key stays in protected form.
    /// </summary>
    private static LlmProfile Clone(LlmProfile p) => new()
    {
        Name = p.Name, BaseUrl = p.BaseUrl, ApiKeyProtected = p.ApiKeyProtected,
        Models = new List<string>(p.Models ?? new List<string>()), DisableThinking = p.DisableThinking,
    };

    // ---------------- 第一步：一键上手（只操心 API Key 和模型） ----------------

    private static readonly System.Text.RegularExpressions.Regex KeyLikeRx =
        new(@"^[A-Za-z0-9_\-\.:]{20,200}$");

    /// <summary>
    /// UI language passed to the catalog's NameFor/NoteFor to pick provider and model labels.
    /// </summary>
    private static string Language => PdfAnnotator.Localization.TranslationSource.Instance.CurrentLanguage;

    /// <summary>
    /// Provider card currently selected in quick setup; the async handlers compare against it after
    /// each await and discard results for a provider the user has already left.
    /// </summary>
    private LlmProviderEntry? _quickProvider;
    /// <summary>
    /// One entry per built card, so SelectProvider can restyle every card when the selection moves.
    /// </summary>
    private readonly List<(LlmProviderEntry provider, Border card)> _providerCards = new();
    /// <summary>
    /// Tag of the "no image" vision item; because it is empty, SelectedModel returning "" for the
    /// vision combo means the image test is skipped.
    /// </summary>
    private const string NoVisionTag = "";   // 下拉框里「不用看图」那一项

    private void InitQuickSetup()
    {
        // Runs every time the window regains focus; TryPickKeyFromClipboard does nothing unless
        // QuickKeyLink_Click armed _awaitingKey.
        Activated += (_, _) => TryPickKeyFromClipboard();
        BuildProviderCards(LlmProviderCatalogService.Current);
        // Cards are first built from the cached catalog; the refresh is fire-and-forget and
        // rebuilds the cards only if it reports new data.
        _ = RefreshCatalogAsync();
    }

    /// <summary>远程目录里新出的服务商，静默补进列表（已选的那家保持选中）。</summary>
    private async Task RefreshCatalogAsync()
    {
        if (!await LlmProviderCatalogService.RefreshAsync()) return;
        // The provider is kept by Id, not by reference, because the rebuild uses the refreshed
        // catalog's entries; with nothing selected, keep is null and BuildProviderCards applies
        // its own default choice.
        var keep = _quickProvider?.Id;
        BuildProviderCards(LlmProviderCatalogService.Current, keep);
    }

    private static bool SameUrl(string a, string b) =>
        string.Equals((a ?? "").Trim().TrimEnd('/'), (b ?? "").Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The profile belongs to a provider when base URLs match; profile names play no part, and the
    /// first match wins.
    /// </summary>
    private LlmProfile? ProfileFor(LlmProviderEntry provider) =>
        _profiles.FirstOrDefault(p => SameUrl(p.BaseUrl, provider.BaseUrl));

    /// <summary>
    /// Rebuilds all cards grouped by region, then selects selectId or, when it is null, a card
    /// derived from the current state.
    /// </summary>
    private void BuildProviderCards(LlmProviderCatalog catalog, string? selectId = null)
    {
        ProviderHost.Children.Clear();
        _providerCards.Clear();
        if (selectId is null)
        {
            // A default profile selects the catalog provider with the same base URL; if no
            // provider matches, nothing is selected.
            var current = _profiles.FirstOrDefault(p => p.Name == _defaultProfileName);
            if (current is not null)
                selectId = catalog.Providers.FirstOrDefault(p => SameUrl(p.BaseUrl, current.BaseUrl))?.Id;
            else if (_profiles.Count == 0)
            {
                // 第一次配的人，按界面语言推荐：中文界面就给国内的，否则给海外的。
                var region = TranslationSource.Instance.IsChinese ? "cn" : "global";
                // Only with zero profiles is a card suggested: the first in the language's region,
                // else the first provider at all. When profiles exist but none is the default,
                // nothing is selected.
                selectId = (catalog.Providers.FirstOrDefault(p => p.Region == region) ?? catalog.Providers.FirstOrDefault())?.Id;
            }
        }

        // GroupBy keeps regions in the order they first appear in the catalog, and providers keep
        // catalog order inside each group.
        foreach (var group in catalog.Providers.GroupBy(p => p.Region))
        {
            var title = group.Key switch
            {
                "cn" => Loc.T("国内服务商"),
                "global" => Loc.T("海外服务商（需要能访问海外网络）"),
                "local" => Loc.T("本机"),
                _ => Loc.T("其他"),
            };
            var head = new TextBlock
            {
                Text = title,
                FontSize = DesignTokens.FontSizeCaption,
                Margin = new Thickness(0, 2, 0, 4),
            };
            head.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            ProviderHost.Children.Add(head);

            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var provider in group)
            {
                var card = BuildProviderCard(provider);
                row.Children.Add(card);
                _providerCards.Add((provider, card));
            }
            ProviderHost.Children.Add(row);
        }

        // An id absent from the catalog leaves quick setup disabled until the user clicks a card.
        var select = catalog.Providers.FirstOrDefault(p => p.Id == selectId);
        if (select is not null) SelectProvider(select);
        else
        {
            _quickProvider = null;
            QuickSetupPanel.IsEnabled = false;
        }
    }

    private Border BuildProviderCard(LlmProviderEntry provider)
    {
        var name = new TextBlock
        {
            Text = provider.NameFor(Language),
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");

        var note = new TextBlock
        {
            Text = provider.NoteFor(Language),
            FontSize = DesignTokens.FontSizeCaption,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");

        var content = new StackPanel();
        content.Children.Add(name);
        content.Children.Add(note);

        var card = new Border
        {
            Width = 186,
            MinHeight = 54,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = DesignTokens.RadiusLarge,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent,
            Child = content,
            ToolTip = provider.BaseUrl,
        };
        card.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
        // Clicking a card selects it and refills the key and model controls from any profile with
        // that base URL.
        card.MouseLeftButtonUp += (_, _) => SelectProvider(provider);
        // Hover only recolours cards that are not selected, so entering or leaving the selected
        // card never overwrites its focus border.
        card.MouseEnter += (_, _) =>
        {
            if (!ReferenceEquals(_quickProvider, provider))
                card.SetResourceReference(Border.BorderBrushProperty, "FocusBorderColor");
        };
        card.MouseLeave += (_, _) =>
        {
            if (!ReferenceEquals(_quickProvider, provider))
                card.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
        };
        return card;
    }

    /// <summary>
    /// Marks one card as selected and resets every other card to the plain border and transparent
    /// background before filling the key and model controls.
    /// </summary>
    private void SelectProvider(LlmProviderEntry provider)
    {
        _quickProvider = provider;
        foreach (var (p, card) in _providerCards)
        {
            var selected = ReferenceEquals(p, provider);
            card.SetResourceReference(Border.BorderBrushProperty, selected ? "FocusBorderColor" : "BorderColor");
            if (selected)
                card.SetResourceReference(Border.BackgroundProperty, "RowSelectedColor");
            else
                card.Background = Brushes.Transparent;
        }
        QuickSetupPanel.IsEnabled = true;

        // 本机不须 Key（填了也无妨）
        QuickKeyRow.Visibility = provider.NoKey ? Visibility.Collapsed : Visibility.Visible;
        // Without the key row the model step becomes step 2, so the title's number follows the key
        // row's visibility.
        QuickModelTitle.Text = provider.NoKey
            ? Loc.T("2. 模型（要先在 Ollama 里下载好）")
            : Loc.T("3. 模型（已按推荐选好，一般不用改）");
        // The link is disabled when the catalog gives no key URL for this provider.
        QuickKeyLink.IsEnabled = provider.KeyUrl.Length > 0;

        var profile = ProfileFor(provider);
        // Reuses the key already saved in a matching profile; a provider with no profile starts
        // with an empty key box.
        QuickKeyBox.Password = profile is not null ? AppSettings.UnprotectKey(profile.ApiKeyProtected) : "";

        // 文字模型：若它已在用，就选中它；否则选推荐的。
        string? chat = profile is not null && profile.Name == _defaultProfileName ? _defaultModel : null;
        // 看图模型：档案里能列出来的，优先用档案里那个
        string? vision = profile is not null && _routes.TryGetValue("vision", out var r) && r?.ProfileName == profile.Name
            ? r.Model : null;
        // Passing null for chat or vision selects the catalog's recommended model; the chat model
        // is kept only when this profile is the default, and the vision model only when the
        // "vision" route points at this profile.
        FillQuickModels(provider, provider.Models.Select(m => m.Id), chat, vision);

        // Results of a previous provider's tests are cleared so they are not read as this
        // provider's.
        QuickTextResult.Text = QuickImageResult.Text = QuickDoneText.Text = "";
        QuickStartButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 已知模型带说明（推荐/适合什么），其他的（获取到的）也列出来但不带说明 ——
    /// 大部分是文字模型，是不是能看图测一次才知道。
    /// </summary>
    private void FillQuickModels(LlmProviderEntry provider, IEnumerable<string> ids, string? selectChat, string? selectVision)
    {
        // Catalog models keyed case-insensitively, so a fetched "Model-A" picks up the note of a
        // known "model-a".
        var known = provider.Models.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);
        // Case-insensitive de-duplication keeps the first spelling; with known ids listed first,
        // catalog spellings win over fetched ones.
        var all = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        QuickChatCombo.Items.Clear();
        foreach (var id in all)
        {
            known.TryGetValue(id, out var m);
            var note = m is null ? "" : ReferenceEquals(m, provider.ChatModel) ? Loc.T("推荐") : m.NoteFor(Language);
            QuickChatCombo.Items.Add(ModelItem(id, note));
        }
        // 推荐的永远在，哪怕档案里暂时没把它带回来
        SelectModel(QuickChatCombo, selectChat ?? provider.ChatModel.Id);

        QuickVisionCombo.Items.Clear();
        // 先列它「确定能看图」的；
        // 排在它们后面的是「不知道能不能看图」的。
        var visionIds = provider.Models.Where(m => m.Vision).Select(m => m.Id)
            .Concat(all.Where(id => !known.ContainsKey(id)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Vision list order: catalog models marked as vision, then ids the catalog does not know,
        // then the "no image" item; known text-only models are left out.
        foreach (var id in visionIds)
        {
            known.TryGetValue(id, out var m);
            var note = m is null ? Loc.T("未知，测试后知道") : ReferenceEquals(m, provider.VisionModel) ? Loc.T("推荐") : m.NoteFor(Language);
            QuickVisionCombo.Items.Add(ModelItem(id, note));
        }
        QuickVisionCombo.Items.Add(ModelItem(NoVisionTag, "", Loc.T("不用看图")));
        // An empty selectVision is not null, so a previous "no image" choice stays selected rather
        // than switching to the recommended vision model.
        SelectModel(QuickVisionCombo, selectVision ?? provider.VisionModel?.Id ?? NoVisionTag);

        // The hint appears only when the catalog lists no vision model for this provider.
        QuickVisionHint.Text = provider.VisionModel is null
            ? Loc.T("这家没有能看图的模型：框选问 AI、整页截图会用不了，可以另配一家看图。")
            : "";
    }

    /// <summary>
    /// Tag keeps the raw model id that SelectedModel returns, while the content shows display text
    /// plus an optional greyed note after three spaces.
    /// </summary>
    private static ComboBoxItem ModelItem(string id, string note, string? display = null)
    {
        var text = new TextBlock();
        text.Inlines.Add(new Run(display ?? id));
        if (note.Length > 0)
        {
            var run = new Run("   " + note);
            run.SetResourceReference(TextElement.ForegroundProperty, "SecondaryTextColor");
            text.Inlines.Add(run);
        }
        return new ComboBoxItem { Content = text, Tag = id };
    }

    /// <summary>
    /// Matches Tag case-insensitively and falls back to the first item, so a model missing from the
    /// list selects the top entry; an empty combo ends with no selection.
    /// </summary>
    private static void SelectModel(ComboBox combo, string id)
    {
        var item = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, id, StringComparison.OrdinalIgnoreCase))
            ?? combo.Items.OfType<ComboBoxItem>().FirstOrDefault();
        combo.SelectedItem = item;
    }

    /// <summary>
    /// Returns "" when nothing is selected or the tag is not a string.
    /// </summary>
    private static string SelectedModel(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Set when the key page is opened in the browser and cleared only after a key is taken from
    /// the clipboard, so later focus changes do not overwrite a typed key.
    /// </summary>
    private bool _awaitingKey;

    private void QuickKeyLink_Click(object sender, RoutedEventArgs e)
    {
        var url = _quickProvider?.KeyUrl;
        if (url is not { Length: > 0 }) return;
        _awaitingKey = true;
        // UseShellExecute opens the URL in the default browser; failures are logged and the window
        // carries on.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Logger.Log($"[大模型设置] 打开 {url} 失败: {ex.Message}"); }
    }

    /// <summary>
    /// 用户点了「获取 API Key」、到浏览器里复制完切回来时，顺手把剪贴板里的
    /// 那串 Key 填进去；剪贴板里装的常常不是 Key（一张图、一段别的文字），先确认「像不像」。
    /// 填完直接连一次：他已经绕出去一趟了，不该再让他点第二下。
    /// </summary>
    private void TryPickKeyFromClipboard()
    {
        // Acts only after the key link was used, for a provider that needs a key, and only while
        // the key box is still empty.
        if (!_awaitingKey || _quickProvider is null || _quickProvider.NoKey || QuickKeyBox.Password.Length > 0) return;
        string? text;
        try { text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : null; }
        catch { return; }   // 剪贴板被别的程序占着时会抛异常，算了
        // Accepts only a single token of 20 to 200 letters, digits, '_', '-', '.' or ':', so
        // images, sentences or multi-line text are ignored.
        if (text is null || !KeyLikeRx.IsMatch(text)) return;

        _awaitingKey = false;
        QuickKeyBox.Password = text;
        ShowQuick(QuickTextResult, Loc.T("已从剪贴板填入 API Key"), ok: true);
        // Runs the same connection test as the button, using the models already selected.
        QuickConnect_Click(QuickConnectButton, new RoutedEventArgs());
    }

    /// <summary>
    /// DialogResult stays unset, so OnClosing saves the configuration again on the way out.
    /// </summary>
    private void QuickStart_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Asks the provider for its model list and merges it into both combos while keeping the
    /// current choices.
    /// </summary>
    private async void QuickMoreModels_Click(object sender, RoutedEventArgs e)
    {
        var provider = _quickProvider;
        if (provider is null) return;
        var key = QuickKeyBox.Password.Trim();
        if (!provider.NoKey && key.Length == 0)
        {
            ShowQuick(QuickTextResult, Loc.T("先填 API Key，才能向服务商要模型列表"), ok: false);
            return;
        }
        ShowQuick(QuickTextResult, Loc.T("正在获取模型列表…"), ok: null);
        var fetched = await LlmConnectionTester.ListModelsAsync(provider.BaseUrl, key);
        // The provider is captured before the await; if another card was selected meanwhile, the
        // list belongs to the old provider and is dropped.
        if (!ReferenceEquals(_quickProvider, provider)) return;   // 这期间用户换了一家，结果作废

        if (fetched is null || fetched.Count == 0)
        {
            ShowQuick(QuickTextResult, Loc.T("没拿到模型列表（Key 不对，或者这家不提供列表）"), ok: false);
            return;
        }
        var chat = SelectedModel(QuickChatCombo);
        var vision = SelectedModel(QuickVisionCombo);
        // Catalog ids come first so known models keep their notes and positions; fetched ids
        // follow, and the current chat and vision choices are kept.
        FillQuickModels(provider, provider.Models.Select(m => m.Id).Concat(fetched), chat, vision);
        ShowQuick(QuickTextResult, Loc.F("获取到 {0} 个模型，已加进下拉框", fetched.Count), ok: true);
    }

    /// <summary>
    /// Order: check key, test text, create or update the profile, optionally test and route vision,
    /// then refresh the editor and save; a failed text test stops before anything changes.
    /// </summary>
    private async void QuickConnect_Click(object sender, RoutedEventArgs e)
    {
        var provider = _quickProvider;
        if (provider is null) return;
        var key = QuickKeyBox.Password.Trim();
        var chat = SelectedModel(QuickChatCombo);
        var vision = SelectedModel(QuickVisionCombo);

        if (!provider.NoKey && key.Length == 0)
        {
            ShowQuick(QuickTextResult, Loc.T("请先粘贴 API Key（点「去获取 API Key」到服务商网站创建）"), ok: false);
            QuickKeyBox.Focus();
            return;
        }
        // An empty chat selection returns silently; the combo falls back to its first item, so
        // this is reached only when it has no items.
        if (chat.Length == 0) return;

        // The button stays disabled during the awaits so a second click cannot start a parallel
        // test; finally re-enables it on every return path.
        QuickConnectButton.IsEnabled = false;
        QuickImageResult.Text = QuickDoneText.Text = "";
        QuickStartButton.Visibility = Visibility.Collapsed;
        try
        {
            ShowQuick(QuickTextResult, Loc.T("正在测试文字…"), ok: null);
            var textResult = await LlmConnectionTester.TestTextAsync(provider.BaseUrl, key, chat, provider.DisableThinking);
            // After every await, results for a provider the user has already left are discarded
            // before they can touch profiles.
            if (!ReferenceEquals(_quickProvider, provider)) return;   // 这期间换了一家，结果作废
            ShowQuick(QuickTextResult, (textResult.Ok ? "✓ " : "✗ ") + textResult.Message, ok: textResult.Ok);
            if (!textResult.Ok) return;

            // The profile is created after the text test passes but before the image test, so a
            // failing image test still leaves a usable default.
            var profile = ApplyQuickProfile(provider, key, chat);
            var visionOk = false;
            if (vision.Length > 0)
            {
                ShowQuick(QuickImageResult, Loc.T("正在测试看图…"), ok: null);
                var visionResult = await LlmConnectionTester.TestImageAsync(provider.BaseUrl, key, vision);
                if (!ReferenceEquals(_quickProvider, provider)) return;
                visionOk = visionResult.Ok;
                ShowQuick(QuickImageResult, (visionResult.Ok ? "✓ " : "⚠ ") + visionResult.Message, ok: visionResult.Ok, warn: !visionResult.Ok);
                // 文字通了就够让这个档案当默认；看图没过再另外配一家就行（要求用户先选定
                // 「全部通起来才算数」，会把整件事的门槛垫到最高的那一步）
                if (visionResult.Ok) ApplyQuickVision(profile, vision);
            }

            // Reselecting and reloading make the editor show the quick-setup profile, and
            // TrySaveConfig writes it to disk straight away.
            RefreshProfileList(profile.Name);
            LoadEditor(profile);
            TrySaveConfig();

            // The done message says text-only when an image model was chosen but its test failed;
            // choosing "no image" counts as complete.
            QuickDoneText.Text = visionOk || vision.Length == 0
                ? Loc.F("已保存，现在用的是「{0}」。问 AI、翻译、思维导图都会用它。", profile.Name)
                : Loc.F("已保存，文字功能可以用了（「{0}」）。看图没通过，框选问 AI 暂时用不了，可以换一个看图模型再测。", profile.Name);
            // The button that returns to the task is only offered when the window was opened from
            // a task page.
            if (ReturnToTask)
            {
                QuickStartButton.Visibility = Visibility.Visible;
                QuickStartButton.Focus();
            }
            QuickDoneText.BringIntoView();
        }
        finally { QuickConnectButton.IsEnabled = true; }
    }

    /// <summary>落成一个档案：文字模型即默认模型；能看图就顺便把看图路由也配上。</summary>
    private LlmProfile ApplyQuickProfile(LlmProviderEntry provider, string key, string chat)
    {
        // Commits pending editor edits first, because LoadEditor later reloads the editor and
        // would otherwise discard them.
        CommitEditor();
        var profile = ProfileFor(provider);
        if (profile is null)
        {
            // A new profile is named after the provider, with a number appended on collision by
            // UniqueName.
            profile = new LlmProfile
            {
                Name = UniqueName(provider.NameFor(Language)),
                BaseUrl = provider.BaseUrl,
                DisableThinking = provider.DisableThinking,
            };
            _profiles.Add(profile);
        }
        profile.ApiKeyProtected = AppSettings.ProtectKey(key);
        // The chat model is put at the top of the profile's list if it is not already there; an
        // existing entry keeps its position.
        if (!profile.Models.Contains(chat)) profile.Models.Insert(0, chat);
        _defaultProfileName = profile.Name;
        _defaultModel = chat;
        // Besides the default, the "tutor" feature route is pointed at this profile and chat
        // model.
        _routes["tutor"] = new LlmRoute { ProfileName = profile.Name, Model = chat };
        return profile;
    }

    /// <summary>
    /// Adds the vision model to the end of the profile's list, routes the "vision" feature to it
    /// and ticks the vision checkbox so TrySaveConfig stores vision as enabled.
    /// </summary>
    private void ApplyQuickVision(LlmProfile profile, string vision)
    {
        if (!profile.Models.Contains(vision)) profile.Models.Add(vision);
        _routes["vision"] = new LlmRoute { ProfileName = profile.Name, Model = vision };
        EnableVisionCheck.IsChecked = true;
    }

    /// <summary>
    /// ok null means in progress and uses the theme's secondary colour; warn takes precedence over
    /// ok, otherwise true is green and false red.
    /// </summary>
    private void ShowQuick(TextBlock target, string text, bool? ok, bool warn = false)
    {
        target.Text = text;
        if (ok is null) { target.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor"); return; }
        target.Foreground = warn ? WarnBrush : (ok == true ? OkBrush : Brushes.Firebrick);
    }

    // ---------------- 编辑器 ----------------

    private void RefreshProfileList(string? selectName = null)
    {
        // Without an explicit name, the currently selected profile stays selected.
        selectName ??= (ProfileList.SelectedItem as LlmProfile)?.Name;
        _loading = true;
        // Resetting to null before reassigning forces the list to re-read _profiles, which is the
        // same list instance; _loading keeps the resulting selection events from committing or
        // reloading.
        ProfileList.ItemsSource = null;
        ProfileList.ItemsSource = _profiles;
        var target = _profiles.FirstOrDefault(p => p.Name == selectName) ?? _profiles.FirstOrDefault();
        ProfileList.SelectedItem = target;
        _loading = false;
        // The editor reloads only when the selected profile changes, so reselecting the profile
        // being edited keeps its controls as they are.
        if (!ReferenceEquals(target, _editing)) LoadEditor(target);
    }

    private void ProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // The outgoing profile's edits are committed before the editor switches to the new
        // selection.
        CommitEditor();
        LoadEditor(ProfileList.SelectedItem as LlmProfile);
    }

    private void LoadEditor(LlmProfile? p)
    {
        _editing = p;
        // _loading stops the preset and model combo handlers from acting on values being loaded.
        _loading = true;
        ProfileEditor.IsEnabled = p != null;
        if (p == null)
        {
            NameBox.Text = UrlBox.Text = ModelInput.Text = "";
            KeyBox.Password = "";
            ModelList.ItemsSource = null;
            // An empty editor shows "disable thinking" checked, matching the default for new
            // profiles.
            NoThinkCheck.IsChecked = true;
            PresetCombo.SelectedIndex = -1;
        }
        else
        {
            NameBox.Text = p.Name;
            UrlBox.Text = p.BaseUrl;
            KeyBox.Password = AppSettings.UnprotectKey(p.ApiKeyProtected);
            NoThinkCheck.IsChecked = p.DisableThinking;
            RefreshModelList();
            // Presets match by exact case-insensitive URL (no trailing-slash tolerance); the
            // custom preset has an empty URL and so never matches, leaving the combo blank.
            var preset = Presets.FirstOrDefault(pr => pr.BaseUrl.Length > 0 && string.Equals(pr.BaseUrl, p.BaseUrl, StringComparison.OrdinalIgnoreCase));
            PresetCombo.SelectedIndex = preset != null ? Array.IndexOf(Presets, preset) : -1;
        }
        TestResultText.Text = "";
        _loading = false;
    }

    /// <summary>把编辑器里的当前值写回 _editing（不改变集合归属）。</summary>
    private void CommitEditor()
    {
        if (_editing is null) return;
        var newName = NameBox.Text.Trim();
        // Renames only to a non-empty name no other profile uses; otherwise the old name is kept
        // without a message here, and NameBox_LostFocus handles the warning.
        if (newName.Length > 0 && newName != _editing.Name && _profiles.All(p => ReferenceEquals(p, _editing) || p.Name != newName))
            RenameEditing(newName);
        _editing.BaseUrl = UrlBox.Text.Trim();
        // The key is stored protected; AppSettings.ProtectKey is called on every commit, even when
        // the key has not changed.
        _editing.ApiKeyProtected = AppSettings.ProtectKey(KeyBox.Password.Trim());
        _editing.DisableThinking = NoThinkCheck.IsChecked == true;
    }

    private void AddProfile_Click(object sender, RoutedEventArgs e)
    {
        CommitEditor();
        var name = UniqueName(Loc.T("新档案"));
        var p = new LlmProfile { Name = name, DisableThinking = true };
        _profiles.Add(p);
        // The first profile ever added becomes the default automatically.
        if (_profiles.Count == 1) _defaultProfileName = name;
        RefreshProfileList(name);
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        var gone = _editing.Name;
        // Only an explicit OK deletes.
        if (ThemedMessageBox.Show(Loc.F("删除档案「{0}」？引用它的功能路由会回退到「跟随默认」。", gone), Loc.T("删除档案"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        _profiles.Remove(_editing);
        // Routes that used the deleted profile are removed, so those features follow the default
        // again.
        foreach (var key in _routes.Where(kv => kv.Value.ProfileName == gone).Select(kv => kv.Key).ToList())
            _routes.Remove(key);
        if (_defaultProfileName == gone)
        {
            // The default moves to the first remaining profile, or "" if none is left, and its
            // model is cleared.
            _defaultProfileName = _profiles.FirstOrDefault()?.Name ?? "";
            _defaultModel = "";
        }
        // _editing is cleared before the refresh so no commit writes the deleted profile's
        // controls anywhere.
        _editing = null;
        RefreshProfileList();
    }

    /// <summary>
    /// Appends numbers from 2 with no separator: if "Name" and "Name2" exist, the result is
    /// "Name3".
    /// </summary>
    private string UniqueName(string baseName)
    {
        if (_profiles.All(p => p.Name != baseName)) return baseName;
        for (int i = 2; ; i++)
        {
            var n = $"{baseName}{i}";
            if (_profiles.All(p => p.Name != n)) return n;
        }
    }

    private void NameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading || _editing is null) return;
        var newName = NameBox.Text.Trim();
        if (newName.Length == 0 || newName == _editing.Name) return;
        // A duplicate name is refused with a warning and the box is restored, so names stay unique
        // across _profiles.
        if (_profiles.Any(p => !ReferenceEquals(p, _editing) && p.Name == newName))
        {
            ThemedMessageBox.Show(Loc.T("已有同名档案，请换一个名字。"), Loc.T("重命名"), MessageBoxButton.OK, MessageBoxImage.Warning);
            NameBox.Text = _editing.Name;
            return;
        }
        RenameEditing(newName);
        RefreshProfileList(newName);
    }

    /// <summary>
    /// Renames _editing (which must not be null) and carries the new name into the default profile
    /// name and every route that used the old one.
    /// </summary>
    private void RenameEditing(string newName)
    {
        var old = _editing!.Name;
        _editing.Name = newName;
        if (_defaultProfileName == old) _defaultProfileName = newName;
        foreach (var r in _routes.Values.Where(r => r.ProfileName == old)) r.ProfileName = newName;
    }

    private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events during loading, with no profile being edited, or when the selection was
        // cleared.
        if (_loading || _editing is null || PresetCombo.SelectedIndex < 0) return;
        var p = Presets[PresetCombo.SelectedIndex];
        if (p.BaseUrl.Length == 0) return;   // 选「自定义」仅作提示
        // Only the URL box changes; the profile's BaseUrl is updated at the next CommitEditor.
        UrlBox.Text = p.BaseUrl;
        // Auto-renaming happens only for empty names or names still starting with the new-profile
        // label, so a name the user chose is kept.
        if (string.IsNullOrWhiteSpace(NameBox.Text) || NameBox.Text.StartsWith(Loc.T("新档案")))
        {
            var n = UniqueName(p.Name);
            NameBox.Text = n;
            RenameEditing(n);
        }
        // The preset's model is added only when missing, then selected, which also copies it into
        // the model input.
        if (p.Model.Length > 0 && !_editing.Models.Contains(p.Model))
        {
            _editing.Models.Add(p.Model);
            RefreshModelList();
            ModelList.SelectedItem = p.Model;
        }
        // Refreshes the list so a changed name shows; the profile stays selected, so the editor is
        // not reloaded.
        RefreshProfileList(_editing.Name);
    }

    private void RefreshModelList()
    {
        // Null first forces the list to re-read the same Models instance after it was changed in
        // place.
        ModelList.ItemsSource = null;
        ModelList.ItemsSource = _editing?.Models;
    }

    private void ModelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Copies the selected model into the input box so it can be edited and applied with
        // UpdateModel.
        if (ModelList.SelectedItem is string m) ModelInput.Text = m;
    }

    private void AddModel_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        var m = ModelInput.Text.Trim();
        if (m.Length == 0) return;
        // An existing model (case-sensitive match) is just selected again instead of being added
        // twice.
        if (_editing.Models.Contains(m))
        {
            ModelList.SelectedItem = m;
            return;
        }
        _editing.Models.Add(m);
        RefreshModelList();
        ModelList.SelectedItem = m;
        ModelInput.Clear();
    }

    private void UpdateModel_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        if (ModelList.SelectedItem is not string old) return;
        var m = ModelInput.Text.Trim();
        if (m.Length == 0 || m == old) return;
        // Replacing at the same index keeps the model's position in the list.
        var idx = _editing.Models.IndexOf(old);
        if (idx < 0) return;
        _editing.Models[idx] = m;
        // The default model and routes that named the old model are moved to the new name so they
        // do not point at a model that no longer exists.
        if (_defaultProfileName == _editing.Name && _defaultModel == old) _defaultModel = m;
        foreach (var r in _routes.Values.Where(r => r.ProfileName == _editing.Name && r.Model == old)) r.Model = m;
        RefreshModelList();
        ModelList.SelectedItem = m;
    }

    private void DeleteModel_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        if (ModelList.SelectedItem is not string m) return;
        _editing.Models.Remove(m);
        // Deleting the default model leaves the default profile with no model; routes using it are
        // removed, so those features follow the default.
        if (_defaultProfileName == _editing.Name && _defaultModel == m) _defaultModel = "";
        foreach (var key in _routes.Where(kv => kv.Value.ProfileName == _editing.Name && kv.Value.Model == m).Select(kv => kv.Key).ToList())
            _routes.Remove(key);
        RefreshModelList();
        ModelInput.Clear();
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        // Tests the editor's current values directly, without committing them first.
        var baseUrl = UrlBox.Text.Trim();
        // Model choice order: selected list item, then the input box text, then the profile's
        // first model.
        var model = ModelList.SelectedItem as string ?? "";
        if (string.IsNullOrEmpty(model)) model = ModelInput.Text.Trim();
        if (string.IsNullOrEmpty(model)) model = _editing?.Models.FirstOrDefault() ?? "";
        if (baseUrl.Length == 0 || model.Length == 0)
        {
            ShowTestResult(Loc.T("请先填 BaseURL，并在模型列表里选/加一个模型"), false);
            return;
        }
        TestButton.IsEnabled = false;
        var key = KeyBox.Password.Trim();
        try
        {
            ShowTestResult(Loc.F("正在用「{0}」测试文字…", model), true);
            var textResult = await LlmConnectionTester.TestTextAsync(baseUrl, key, model, NoThinkCheck.IsChecked == true);
            if (!textResult.Ok)
            {
                ShowTestResult("✗ " + textResult.Message, false);
                return;
            }

            // After a passing text test the configuration is saved, which also commits the editor.
            TrySaveConfig();
            ShowTestResult("✓ " + textResult.Message + "\n" + Loc.T("正在测试看图…"), true);
            // The image test uses the same model; failing it is shown as a warning rather than an
            // error.
            var visionResult = await LlmConnectionTester.TestImageAsync(baseUrl, key, model);
            TestResultText.Inlines.Clear();
            TestResultText.Inlines.Add(new Run("✓ " + textResult.Message + "\n") { Foreground = OkBrush });
            TestResultText.Inlines.Add(new Run((visionResult.Ok ? "✓ " : "⚠ ") + visionResult.Message)
            {
                Foreground = visionResult.Ok ? OkBrush : WarnBrush,
            });
        }
        finally { TestButton.IsEnabled = true; }
    }

    private void ShowTestResult(string text, bool ok)
    {
        TestResultText.Text = text;
        TestResultText.Foreground = ok ? OkBrush : Brushes.Firebrick;
    }

    // ---------------- 功能路由页 ----------------

    /// <summary>只有切到「功能调用路由」页时才重建（拿当前个人档案）。</summary>
    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from combos and lists inside the tabs, so only events raised
        // by the tab control itself count.
        if (e.Source != MainTabs) return;
        if (ReferenceEquals(MainTabs.SelectedItem, RoutingTab))
        {
            // Commits the editor first so the routing tab sees current profile names and model
            // lists.
            CommitEditor();
            BuildRoutingTab();
        }
    }

    private List<string> ProfileNames() => _profiles.Select(p => p.Name).ToList();

    private void BuildRoutingTab()
    {
        // _loading keeps the default combos' handlers from overwriting the default while their
        // items and selection are set.
        _loading = true;
        DefaultProfileCombo.ItemsSource = ProfileNames();
        // A default naming no existing profile shows as an empty selection.
        DefaultProfileCombo.SelectedItem = _profiles.Any(p => p.Name == _defaultProfileName) ? _defaultProfileName : null;
        FillModelCombo(DefaultModelCombo, _defaultProfileName, _defaultModel);

        RouteHost.Children.Clear();
        _routeRows.Clear();
        foreach (var (key, label) in LlmFeatures.All)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelText = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(labelText, 0);
            grid.Children.Add(labelText);

            var profCombo = new ComboBox { Margin = new Thickness(0, 0, 6, 0) };
            profCombo.Items.Add(FollowDefault);
            foreach (var n in ProfileNames()) profCombo.Items.Add(n);

            var modelCombo = new ComboBox();
            // A route whose profile no longer exists is shown as following the default, though its
            // entry stays in _routes until the row is changed.
            if (_routes.TryGetValue(key, out var route) && route != null && _profiles.Any(p => p.Name == route.ProfileName))
            {
                profCombo.SelectedItem = route.ProfileName;
                FillModelCombo(modelCombo, route.ProfileName, route.Model);
            }
            else
            {
                profCombo.SelectedIndex = 0;
                // Following the default leaves the row's model combo disabled.
                modelCombo.IsEnabled = false;
            }

            var fk = key;
            // The handlers are attached after the initial selection, so building the row does not
            // write back into _routes.
            profCombo.SelectionChanged += (_, _) => RouteProfileChanged(fk, profCombo, modelCombo);
            modelCombo.SelectionChanged += (_, _) => RouteModelChanged(fk, profCombo, modelCombo);
            Grid.SetColumn(profCombo, 1);
            Grid.SetColumn(modelCombo, 2);
            grid.Children.Add(profCombo);
            grid.Children.Add(modelCombo);
            RouteHost.Children.Add(grid);
            _routeRows.Add((key, profCombo, modelCombo));
        }
        _loading = false;
    }

    private void FillModelCombo(ComboBox combo, string profileName, string? selectModel)
    {
        // Disables the combo when the profile is missing; otherwise lists a copy of its models and
        // selects selectModel if present, else the first model, or nothing when the list is empty.
        var profile = _profiles.FirstOrDefault(x => x.Name == profileName);
        combo.ItemsSource = null;
        combo.IsEnabled = profile != null;
        if (profile == null) return;
        combo.ItemsSource = new List<string>(profile.Models);
        combo.SelectedItem = profile.Models.Contains(selectModel ?? "") ? selectModel : profile.Models.FirstOrDefault();
    }

    private void DefaultProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Switching the default profile selects its first model, because null is passed, and
        // stores that as the default model.
        _defaultProfileName = DefaultProfileCombo.SelectedItem as string ?? "";
        // _loading stops DefaultModelCombo's handler from firing while the combo is refilled; the
        // default model is read afterwards.
        _loading = true;
        FillModelCombo(DefaultModelCombo, _defaultProfileName, null);
        _loading = false;
        _defaultModel = DefaultModelCombo.SelectedItem as string ?? "";
    }

    private void DefaultModelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _defaultModel = DefaultModelCombo.SelectedItem as string ?? "";
    }

    private void RouteProfileChanged(string key, ComboBox prof, ComboBox model)
    {
        if (_loading) return;
        // A cleared selection is treated like the follow-default item.
        var name = prof.SelectedItem as string ?? FollowDefault;
        if (name == FollowDefault)
        {
            // Removing the route makes the feature use the default; the disabled model combo is
            // cleared under _loading so RouteModelChanged does not run.
            _routes.Remove(key);
            _loading = true;
            model.ItemsSource = null;
            model.IsEnabled = false;
            _loading = false;
        }
        else
        {
            _loading = true;
            FillModelCombo(model, name, null);
            _loading = false;
            // The new route takes the profile's first model, or "" if the profile has none.
            _routes[key] = new LlmRoute { ProfileName = name, Model = model.SelectedItem as string ?? "" };
        }
    }

    private void RouteModelChanged(string key, ComboBox prof, ComboBox model)
    {
        if (_loading) return;
        var name = prof.SelectedItem as string ?? FollowDefault;
        // Model changes on a row that follows the default are ignored.
        if (name == FollowDefault) return;
        _routes[key] = new LlmRoute { ProfileName = name, Model = model.SelectedItem as string ?? "" };
    }

    /// <summary>
    /// One entry per feature row, cleared and refilled each time BuildRoutingTab runs.
    /// </summary>
    private readonly List<(string key, ComboBox prof, ComboBox model)> _routeRows = new();

    // ---------------- 确定/取消 ----------------

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        TrySaveConfig();
        // Setting DialogResult closes the window; OnClosing then skips its own save because
        // DialogResult is true.
        DialogResult = true;
    }

    /// <summary>保存到磁盘。</summary>
    private bool TrySaveConfig()
    {
        // CommitEditor runs first so the profile being edited reaches disk.
        CommitEditor();
        _settings.LlmProfiles = _profiles;
        _settings.DefaultProfileName = _defaultProfileName;
        _settings.DefaultModel = _defaultModel;
        _settings.LlmFeatureRoutes = _routes;
        _settings.LlmEnableVision = EnableVisionCheck.IsChecked == true;
        _settings.LlmEmbeddingModel = EmbeddingBox.Text.Trim();
        // Only non-negative whole numbers replace the stored limit; the pass mark accepts any
        // whole number.
        if (int.TryParse(MaxCharsBox.Text.Trim(), out var mc) && mc >= 0)
            _settings.LlmMaxInputChars = mc;
        if (int.TryParse(PassMarkBox.Text.Trim(), out var pm))
            _settings.LearningPassMark = pm;
        _settings.Save();
        // ConfigSaved reflects whether the saved settings count as configured, not just that a
        // save happened.
        ConfigSaved = _settings.IsLlmConfigured();
        return true;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing without the save button, including the quick-setup start button or the title
        // bar, still saves the current configuration.
        if (DialogResult != true) TrySaveConfig();
        base.OnClosing(e);
    }
}
