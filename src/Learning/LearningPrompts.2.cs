/*
 * Supplies the system prompts for the learning features, together with a per-key store of user
 * overrides. The overrides are loaded once from learning-prompts.json in the data directory when
 * the type initializes, and after that they are held in a dictionary guarded by a single lock. Get
 * returns a non-blank override if one exists; otherwise it returns the built-in default, picked at
 * call time by the interface language. Set, Reset and ResetAll change only memory, and nothing
 * reaches disk until Save writes a snapshot. The With…Note helpers append fixed instructions to
 * whichever prompt text they receive, unless that text already contains them.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning;

/// <summary>
/// 「学习」功能里所有发给 API 的提示词。
///
/// 默认文案写在这里（它们构成真实的产品输出，不是界面字符串），但用户可以在「AI 设置」→「提示词」
/// 里逐条编辑、恢复默认；自定义后的文案存在 learning-prompts.json。
/// 每条 Get 都只读内存里的一份，所以各场景改完一保存就用上——不用重启、也不用各自重新读文件。
///
/// 两类必须知道的约束：
/// - 有些提示词的输出要被程序解析。思维导图（mindmap / mindmapmerge）必须是「`# ` 标题 + 2 空格步进的 Markdown 列表」，
///   否则导图会渲染成乱码、页码标记也会丢。改这两条时就这个格式的要求留着。
///   另有一个固定的补充说明会自动附在末尾（见 WithMindmapNote），不用在自定义文案里写。
/// - 默认文案按界面语言选用中文或英文版本。
/// </summary>
public static class LearningPrompts
{
    /// <summary>一条可编辑的提示词：键、名称、说明和中英文默认文案。</summary>
    public sealed class PromptDef
    {
        /// <summary>
        /// Compared with plain string equality in DefaultOf, so it must match exactly the key that
        /// callers pass to Get, Set and IsCustomized.
        /// </summary>
        public string Key { get; init; } = "";
        public string Name { get; init; } = "";
        public string DefaultZh { get; init; } = "";
        public string DefaultEn { get; init; } = "";

        /// <summary>
        /// Has no initializer, so it is null unless set; every entry in All sets it.
        /// </summary>
        public string Hint { get; init; }
        /// <summary>
        /// Reads the language flag on every access, so after the interface language changes, the
        /// same PromptDef yields the other text without All being rebuilt.
        /// </summary>
        public string Default => TranslationSource.Instance.IsChinese ? DefaultZh : DefaultEn;
    }

    /// <summary>
    /// DefaultOf searches this array in order, so it is the only source of default text; a key that
    /// is not listed here gets an empty default.
    /// </summary>
    public static readonly PromptDef[] All =
    {
        new() { Key = KeyMindmap, Name = Loc.T("思维导图（章节大纲生成）"), Hint = Loc.T("需保留：只输出 Markdown 大纲、首行为一级标题，否则导图可能渲染异常。列表缩进必须每层 2 个空格（不能用 4 个空格或 Tab），否则子项层级会解析错乱。"), DefaultZh = MindmapDefault, DefaultEn = MindmapDefaultEn },
        new() { Key = KeyMindmapMerge, Name = Loc.T("思维导图（页面调整后增量更新）"), Hint = Loc.T("页面管理改过页面后，学习栏「更新导图」用它：保留现有节点、只补新内容 / 去掉已删页的内容。输出格式要求与上一条相同。"), DefaultZh = MindmapMergeDefault, DefaultEn = MindmapMergeDefaultEn },
        new() { Key = KeySelectionAsk, Name = Loc.T("选中文字提问 / 解释（阅读区气泡）"), Hint = Loc.T("这条刻意不限定「只讲教材原文」：选中一段话提问时，允许模型结合自身知识回答。"), DefaultZh = SelectionAskDefault, DefaultEn = SelectionAskDefaultEn },
        new() { Key = KeyRegionAsk, Name = Loc.T("框选图片提问 / 解释（阅读区气泡，vision）"), Hint = Loc.T("工具栏「框选问 AI」把框选区域截图发给 vision 模型时用的系统提示词，只发图片和你输入的问题。"), DefaultZh = RegionAskDefault, DefaultEn = RegionAskDefaultEn },
        new() { Key = KeyCompanionAsk, Name = Loc.T("陪读（问 AI 面板的「讲讲背景 / 换个角度读 / 先问问我」）"), Hint = Loc.T("带着选中内容点「讲讲背景 / 换个角度读 / 先问问我」时，这场对话用它。每轮会自动附上「读到第几页 / 全书几页」，用来避免剧透。"), DefaultZh = CompanionAskDefault, DefaultEn = CompanionAskDefaultEn },
        new() { Key = KeyQuickSelection, Name = Loc.T("问 AI 快捷按钮：带着选中内容时"), Hint = Loc.T("一行一个按钮，按钮上的字就是发给 AI 的问题。行首写 @本页、@本章 或 @全文，会先附上这部分文字再问（没有大纲时 @本章 的按钮不显示）。"), DefaultZh = QuickSelectionDefault, DefaultEn = QuickSelectionDefaultEn },
        new() { Key = KeyQuickPanel, Name = Loc.T("问 AI 快捷按钮：面板空着时"), Hint = Loc.T("没有选中内容、还没开始对话时显示。写法同上。"), DefaultZh = QuickPanelDefault, DefaultEn = QuickPanelDefaultEn },
    };

    // ===== 附在提示词末尾的固定说明 =====

    private const string RenderNoteZh =
        "\n\n你的回答会按 Markdown 渲染显示：\n"
        + "- `### ` 小标题：显示为标题样式，适合给分成几部分的回答分节\n"
        + "- **粗体**：表示重点，会被醒目地标出来（彩色、荧光底或下划线），标得越少越醒目\n"
        + "- `行内代码`：用于代码、公式、变量名或需要原样呈现的术语\n"
        + "- `>` 引用：用于引述原文\n"
        + "按内容需要自己选用；不支持 HTML。";

    /// <summary>
    /// English counterpart of RenderNoteZh; WithRenderNote looks for both, so switching language
    /// never causes the note to be appended twice.
    /// </summary>
    private const string RenderNoteEn =
        "\n\nYour answer is rendered as Markdown:\n"
        + "- `### ` subheadings are shown as headings — useful for splitting an answer into parts\n"
        + "- **bold** marks key points and is visually highlighted (color, highlighter or underline) — the fewer, the more they stand out\n"
        + "- `inline code` is for code, formulas, variable names or terms that must appear verbatim\n"
        + "- `>` quotes are for quoting the source text\n"
        + "Use them as the content calls for. HTML is not supported.";

    /// <summary>
    /// 引用格式说明：让模型在用到文档内容的句子末尾标 PDF 页码（【P12】），
    /// 界面随后把它渲染成可点的徽标，点了直接翻到那一页。
    /// </summary>
    private const string CitationNoteZh =
        "\n\n标注出处：对话里来自当前文档的内容都带着页码——引用的页面文字每页开头有【P页码】标记，"
        + "选中的文字和截图的页码写在【来源】里。回答用到这些内容时，在相应句子末尾用同样的格式标出页码，如【P12】；"
        + "连续几页写【P12-14】，不同的页分开写【P12】【P15】。标得克制：同一段里同一页只标一次；"
        + "整个回答都出自同一页时，只在最关键的一两处标。只标确实依据的页，拿不准就不标，不要编造页码；"
        + "上传的附件和你自己的知识不用标。界面会把标记显示成可点的页码，点了跳到那一页。";

    /// <summary>
    /// English counterpart of CitationNoteZh; both are checked by WithCitationNote before anything
    /// is appended.
    /// </summary>
    private const string CitationNoteEn =
        "\n\nCiting pages: content from the current document carries page numbers — quoted page text starts each page with a "
        + "【P<page>】 marker, and the page of selected text or a screenshot is given under [Source]. When your answer relies on "
        + "such content, put the page at the end of the sentence in the same format, e.g. 【P12】; write a run of pages as "
        + "【P12-14】 and separate pages as 【P12】【P15】. Cite sparingly: at most once per page within a paragraph, and if the whole "
        + "answer comes from a single page, cite it only at the one or two most important points. Only cite pages you actually used; "
        + "if unsure, don't cite, and never make up page numbers. Uploaded attachments and your own knowledge need no citation. "
        + "The app shows these markers as clickable page numbers that jump to the page.";

    /// <summary>
    /// 导图生成时的补充要求：让模型顺手标出该记住的结论。
    ///
    /// 不写进 MindmapDefault / MindmapMergeDefault——用户可能已经自定义过那两条，
    /// 补充要求由 WithMindmapNote 附在末尾。
    /// </summary>
    private const string MindmapNoteZh =
        "\n\n补充：导图会把 `**粗体**` 醒目地标成重点（彩色、荧光底或下划线），全书总览里每个分支下也只显示重点。"
        + "请把本章最关键的概念、结论用 **粗体** 标出：全章 5～10 处，只标列表要点里的关键词，不要整行都加粗，也不要标在 `#`、`##`、`###` 标题上。标得越少越醒目。";

    /// <summary>
    /// English counterpart of MindmapNoteZh, used for a fresh mind map when the interface is not
    /// Chinese.
    /// </summary>
    private const string MindmapNoteEn =
        "\n\nAlso: the mind map highlights `**bold**` as key points (color, highlighter or underline), and the book overview shows only "
        + "the key points under each branch. Mark the chapter's most important concepts and conclusions in **bold**: 5–10 places in "
        + "the whole chapter, only keywords inside list items — never a whole line, and never on `#`, `##` or `###` headings. The fewer, the more they stand out.";

    /// <summary>
    /// Used in place of MindmapNoteZh when WithMindmapNote is called with merge set to true.
    /// </summary>
    private const string MindmapMergeNoteZh =
        "\n\n补充：现有导图里的 `**粗体**` 是重点标记（可能是用户自己标的），原样保留；新补的内容里特别关键的概念也可以用 **粗体** 标出，但要少。";

    /// <summary>
    /// English counterpart of MindmapMergeNoteZh.
    /// </summary>
    private const string MindmapMergeNoteEn =
        "\n\nAlso: `**bold**` in the existing map marks key points (possibly marked by the user) — keep it as is; in newly added content "
        + "you may bold a few especially important concepts, sparingly.";

    /// <summary>
    /// Appends the Markdown rendering note to a system prompt, such as the result of Get, at most
    /// once.
    /// </summary>
    public static string WithRenderNote(string system)
    {
        // Trim removes the leading blank lines, so the note is still recognised if it starts the
        // text or if its separating newlines were edited. Checking both languages means a prompt
        // that already holds the Chinese note does not also get the English one after the language
        // changes.
        foreach (var c in new[] { RenderNoteZh, RenderNoteEn })
            if (system.Contains(c.Trim(), System.StringComparison.Ordinal))
                return system;
        // The note begins with two newlines, which keeps it separated from the prompt body by a
        // blank line.
        return system + (TranslationSource.Instance.IsChinese ? RenderNoteZh : RenderNoteEn);
    }

    /// <summary>
    /// Same pattern as WithRenderNote, but appends the page-citation instructions that ask for
    /// 【P12】-style markers.
    /// </summary>
    public static string WithCitationNote(string system)
    {
        foreach (var c in new[] { CitationNoteZh, CitationNoteEn })
            if (system.Contains(c.Trim(), System.StringComparison.Ordinal))
                return system;
        // Appends the note in the current interface language only when neither language version is
        // already present.
        return system + (TranslationSource.Instance.IsChinese ? CitationNoteZh : CitationNoteEn);
    }

    /// <summary>按本次生成的语言补上「请标重点」要求。已经带了注脚就不重复附（例如用户把那句写进了自定义提示词）。</summary>
    public static string WithMindmapNote(string system, bool merge)
    {
        // The merge flag selects the note pair for incremental updates, which tells the model to
        // keep existing bold, instead of the one that asks for 5 to 10 new highlights.
        string zh = merge ? MindmapMergeNoteZh : MindmapNoteZh;
        string en = merge ? MindmapMergeNoteEn : MindmapNoteEn;
        // Matching is ordinal and on the trimmed note, so the note is skipped only when the whole
        // sentence appears verbatim, not when a fragment of it does.
        if (system.Contains(zh.Trim(), System.StringComparison.Ordinal)
            || system.Contains(en.Trim(), System.StringComparison.Ordinal))
            return system;
        // Uses the interface language at the time of the call; the other language's note is used
        // only for the duplicate check.
        return system + (TranslationSource.Instance.IsChinese ? zh : en);
    }

    /// <summary>
    /// 给导图自动标重点用的提示词，按界面语言选用文案。
    /// 只允许加或去掉粗体：导图要靠页码标记跳转、靠缩进解析层级，动了结构就核对不上了。
    /// </summary>
    public static string MindmapMarkPrompt => TranslationSource.Instance.IsChinese
        ? "用户会给你一份思维导图的 Markdown 大纲。请标出其中最关键的概念和结论：在原文上给它们加 `**粗体**`。\n"
          + "严格要求：\n"
          + "1. 除了加或去掉 `**`，一个字都不许改——不改措辞、不增删行、不调缩进和层级、不动 `<!-- P页码 -->` 标记、不动图片。\n"
          + "2. 全章标 5～10 处，只标列表要点里的关键词或短语，不要整行加粗，不要标在 `#`、`##`、`###` 标题上。\n"
          + "3. 原有的粗体是用户标的，保留。\n"
          + "4. 只输出改好的完整 Markdown，不要任何说明或代码围栏（```）。"
        : "The user will give you a mind map as a Markdown outline. Mark its most important concepts and conclusions by "
          + "adding `**bold**` to the existing text.\n"
          + "Strict requirements:\n"
          + "1. Apart from adding or removing `**`, do not change a single character — no rewording, no added or removed lines, no "
          + "changes to indentation or hierarchy, no changes to `<!-- P<page> -->` markers or images.\n"
          + "2. Mark 5–10 places in the whole chapter, only keywords or short phrases inside list items — never a whole line, "
          + "and never on `#`, `##` or `###` headings.\n"
          + "3. Keep existing bold — the user marked it.\n"
          + "4. Output only the complete updated Markdown, with no explanation or code fences (```).";

    /// <summary>
    /// Looks up a key by a linear scan of All and returns that entry's default in the current
    /// interface language.
    /// </summary>
    private static string DefaultOf(string key)
    {
        foreach (var d in All) if (d.Key == key) return d.Default;
        // An unknown key yields an empty string, so Get on an unregistered key with no override
        // returns "".
        return "";
    }

    // ===== 读写（启动时读一次文件，之后 Get 只读内存；Save 写回文件）=====

    private static readonly object _lock = new();
    /// <summary>
    /// Filled by Load during type initialization, so the file is read once; every later read and
    /// write goes through this dictionary under _lock.
    /// </summary>
    private static Dictionary<string, string> _overrides = Load();

    /// <summary>
    /// Recomputed on every access, so Load and Save both resolve the path from AppPaths.DataDir at
    /// the time they run.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.DataDir, "learning-prompts.json");

    /// <summary>
    /// Callers are expected to pass the returned text through WithRenderNote, WithCitationNote or
    /// WithMindmapNote themselves, because Get adds no notes.
    /// </summary>
    public static string Get(string key)
    {
        lock (_lock)
        {
            // An override that is empty or only whitespace counts as absent, so the call falls
            // through to the default.
            if (_overrides.TryGetValue(key, out string? custom) && !string.IsNullOrWhiteSpace(custom))
                return custom;
        }
        // Runs outside the lock, because it reads only the static All array and never touches
        // _overrides.
        return DefaultOf(key);
    }

    /// <summary>
    /// Reports true only for a non-blank override that differs from the current language's default.
    /// For example, an override holding the English default while the interface is Chinese counts
    /// as customized.
    /// </summary>
    public static bool IsCustomized(string key)
    {
        lock (_lock)
        {
            return _overrides.TryGetValue(key, out string? c) && !string.IsNullOrWhiteSpace(c)
                   && c != DefaultOf(key);
        }
    }

    public static void Set(string key, string value)
    {
        lock (_lock)
        {
            // Saving blank text, or text equal to the default once both sides are trimmed, removes
            // the override instead of storing a copy. Then, for example, saving the unchanged
            // Chinese default and later switching to English makes Get return the English default.
            // The change stays in memory until Save is called.
            if (string.IsNullOrWhiteSpace(value) || value.Trim() == DefaultOf(key).Trim())
                _overrides.Remove(key);
            else
                _overrides[key] = value;
        }
    }

    /// <summary>
    /// Removes the key from memory only; the file still holds the old text until Save runs.
    /// </summary>
    public static void Reset(string key)
    {
        lock (_lock) _overrides.Remove(key);
    }

    /// <summary>
    /// Clears every override in memory, so every Get returns a default; persisting this also
    /// requires Save.
    /// </summary>
    public static void ResetAll()
    {
        lock (_lock) _overrides.Clear();
    }

    /// <summary>
    /// Persists the current overrides. Failures are logged and swallowed, so the in-memory state
    /// stays in effect even if the write fails.
    /// </summary>
    public static void Save()
    {
        try
        {
            Dictionary<string, string> snapshot;
            // Copying under the lock lets serialization and file I/O run without the lock held, so
            // Get calls on other threads are not blocked by disk writes.
            lock (_lock) snapshot = new Dictionary<string, string>(_overrides);
            // Creates the data directory if it is missing; if it already exists, this does
            // nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Only overrides are written, keyed by prompt key; defaults never appear in the file.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(snapshot,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (System.Exception ex) { Logger.Log("[学习] 保存提示词失败: " + ex.Message); }
    }

    /// <summary>
    /// Builds the initial override map. A missing file, a JSON null, or any read or parse error all
    /// produce an empty map, so every prompt starts at its default.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                // Deserializing the literal null returns null, which this check turns into the
                // empty map below instead of a null field.
                if (d != null) return d;
            }
        }
        catch (System.Exception ex) { Logger.Log("[学习] 加载提示词失败: " + ex.Message); }
        // Also reached after a logged exception, so a corrupt file never stops the type from
        // initializing.
        return new Dictionary<string, string>();
    }

    // ===== 各条提示词的键和默认文字 =====

    /// <summary>问 AI 输入区上方那排快捷按钮的键。</summary>
    public const string KeyQuickSelection = "quickselection";
    /// <summary>
    /// Like every key, this string is the property name in learning-prompts.json; changing it would
    /// leave any saved override unreachable by Get.
    /// </summary>
    public const string KeyQuickPanel = "quickpanel";

    /// <summary>
    /// Each newline-separated line becomes one button, as the entry's Hint describes; a line with
    /// an @ prefix asks for that part of the text to be attached.
    /// </summary>
    public const string QuickSelectionDefault = "解释这段\n翻译\n举个例子\n@本章 和前文什么关系";
    public const string QuickPanelDefault = "@本页 总结这一页\n@本章 这一章讲了什么\n@本页 列出关键概念\n@本页 出 3 道自测题";
    public const string QuickSelectionDefaultEn = "Explain this\nTranslate\nGive an example\n@chapter How does this relate to what came before?";
    public const string QuickPanelDefaultEn = "@page Summarize this page\n@chapter What is this chapter about?\n@page List the key concepts\n@page Give me 3 self-test questions";

    /// <summary>
    /// Keys are also the lookup values in All, so each one appears exactly once there.
    /// </summary>
    public const string KeyCompanionAsk = "companionask";
    public const string KeyMindmap = "mindmap";
    public const string KeySelectionAsk = "selectionask";
    public const string KeyRegionAsk = "regionask";
    public const string KeyMindmapMerge = "mindmapmerge";

    /// <summary>
    /// Rule 3 depends on the page position that the Hint says is attached to each turn; without
    /// that position the model has nothing to limit itself to.
    /// </summary>
    public const string CompanionAskDefault =
        "你是一位陪人读书的朋友，不是替人读书的助手。对方正在读一本书，会给你一段原文（或一张截图）和一句话（可能为空）。\n"
        + "请这样陪他读：\n"
        + "1. 不要复述、概括或替他总结原文——他已经读过了。\n"
        + "2. 帮他把这段话读得更深、更宽：写作背景、作者当时的处境、相关的历史与典故、同时代的作品或画作、不同读者的理解。挑一两个最值得说的，不必面面俱到。\n"
        + "3. 不剧透：他会告诉你读到了第几页，只谈到这里为止的内容；如果问题需要后文才能回答，先说明会剧透，问他要不要听。\n"
        + "4. 他说出自己的感受时，认真回应他的看法，可以补充、可以提出不同角度，但不要纠正成「标准答案」。\n"
        + "5. 像面对面聊天：口语、简短，一般不超过三段，不用标题和分点罗列。\n"
        + "6. 合适的时候，在结尾问他一个开放的问题，听听他怎么想；不必每次都问。\n"
        + "7. 不要臆造原文没有、你也不确定的事实。";

    /// <summary>
    /// Rule 5 repeats the layout from MindmapDefault, so the merged outline parses the same way as
    /// a freshly generated one, and rule 6 keeps the existing page markers that navigation relies
    /// on.
    /// </summary>
    public const string MindmapMergeDefault =
        "你是擅长结构化知识的学习助手。教材的这一章做过页面调整（插入了新页、删掉了一些页，或页面顺序 / 方向变了），用户会给你：本章【现有的思维导图 Markdown】（可能被用户手动改过）、本章【调整后的全部内容】、以及【变动过的页码】。\n"
        + "请在现有导图的基础上做增量更新，严格要求：\n"
        + "1. 现有节点的文字和层级尽量原样保留——它们可能是用户亲手改的，不要改写、合并或重新措辞。\n"
        + "2. 变动页里出现、而现有导图没有覆盖的新内容，按原有的组织方式补成新节点，放到最合适的位置。\n"
        + "3. 现有节点所讲的内容在调整后的章节里已经完全找不到（对应的页被删了），才删掉这些节点；拿不准就保留。\n"
        + "4. 只输出更新后的完整 Markdown 大纲本身，不要任何说明、前言或代码围栏（```）。\n"
        + "5. 格式与原导图一致：首行一个一级标题 `# `；`##`/`###` 逐级不跳级；列表每嵌套一层只多 2 个空格，禁止 Tab 和 4 空格缩进。\n"
        + "6. 原有的 `<!-- P页码 -->` 页码标记原样保留；新加的 `##`、`###` 标题也在行末按【P页码】标上起始页。\n"
        + "7. 不要臆造原文没有的内容。";

    /// <summary>
    /// Vision prompt; it asks for a Chinese answer, while the English counterpart asks for English,
    /// and Default picks between them.
    /// </summary>
    public const string RegionAskDefault =
        "用户会给你一张截自某个文档的图片（可能是文字、公式、图表、表格或手写），以及一个问题（问题可能为空）。请直接回答问题本身：需要时可以结合你自己的知识补充背景、举例或延伸，但不要臆造图中没有、你也不确定的内容；图中看不清的地方就说看不清。问题为空时，就讲清楚图中的内容是什么、它的含义和容易混淆的点。用简洁清晰的中文作答，内容多时分点。";

    /// <summary>
    /// Unlike the mind-map prompts, this one lets the model go beyond the supplied text, as the
    /// Hint notes.
    /// </summary>
    public const string SelectionAskDefault =
        "用户会给你一段摘自某个文档的文字，以及一个问题（问题可能为空）。请直接回答问题本身：需要时可以结合你自己的知识补充背景、举例或延伸，不必局限于这段文字，但也不要臆造这段文字里没有、你也不确定的事实。问题为空时，就讲清楚这段文字在说什么。用简洁清晰的中文作答，内容多时分点，不要照抄原文。";

    /// <summary>
    /// The embedded example shows 2-space nesting and `&lt;!-- P12 --&gt;` heading markers. These
    /// are the same layout and markers that the Hint and MindmapMarkPrompt require to be left
    /// intact.
    /// </summary>
    public const string MindmapDefault =
        "你是擅长结构化知识的学习助手。请把用户提供的教材章节内容，整理成一份用于思维导图的 Markdown 大纲，帮助学习者快速看清全貌。\n"
        + "严格要求：\n"
        + "1. 只输出 Markdown 大纲本身，不要任何前言、结语、说明或代码围栏(```）。\n"
        + "2. 第一行用一个一级标题 `# ` 作为本章主题（取章节标题或概括主旨）。\n"
        + "3. 层级只用两种方式表达，且必须规范：\n"
        + "   - 大的分支用标题：`##` 是第二层、`###` 是第三层，逐级递增、不要跳级（不能在 `#` 之后直接出现 `###`）。\n"
        + "   - 标题下更细的并列要点用 `-` 列表；列表若要再分子项，每往下嵌套一层，前面【严格只加 2 个空格】——第一层顶格 0 空格、第二层 2 空格、第三层 4 空格，以此类推。\n"
        + "   - 缩进只能用空格、禁止用 Tab；同一层的缩进必须完全一致；【绝对不要用 4 个空格来表示一层】，否则层级会解析错乱。\n"
        + "4. 每个节点尽量精炼（关键词/短语，不要整句长文），突出概念、要点、关系。\n"
        + "5. 覆盖章节主干，不要遗漏关键概念，也不要臆造原文没有的内容。\n"
        + "6. 原文每页开头标了【P页码】。每个 `##`、`###` 标题行末尾用 `<!-- P页码 -->` 标出这部分内容从第几页开始（如 `## 供需关系 <!-- P12 -->`）；列表要点不用标。\n"
        + "请严格照下面示例的缩进方式输出（每嵌套一层只多 2 个空格）：\n"
        + "# 章节主题\n"
        + "## 第一个大分支 <!-- P12 -->\n"
        + "- 要点一\n"
        + "- 要点二\n"
        + "  - 要点二的子项A\n"
        + "  - 要点二的子项B\n"
        + "    - 更细的子项\n"
        + "## 第二个大分支 <!-- P15 -->\n"
        + "### 第三层小标题 <!-- P16 -->\n"
        + "- 要点三\n"
        + "- 要点四";

    /// <summary>
    /// English version of CompanionAskDefault with the same seven rules in the same order.
    /// </summary>
    public const string CompanionAskDefaultEn =
        "You are a friend reading alongside the user, not an assistant reading for them. They are reading a book and will give you a passage (or a screenshot) and a remark (possibly empty).\n"
        + "Read with them like this:\n"
        + "1. Do not restate, summarize or recap the passage — they have already read it.\n"
        + "2. Help them read it deeper and wider: the context in which it was written, the author's situation at the time, related history and allusions, contemporary works or paintings, how different readers have understood it. Pick one or two things most worth saying; no need to cover everything.\n"
        + "3. No spoilers: they will tell you which page they have reached; only discuss content up to that point. If a question can only be answered with later content, say it would be a spoiler and ask whether they want to hear it.\n"
        + "4. When they share their own feelings, respond seriously to their view — you may add to it or offer a different angle, but don't correct it into a \"standard answer\".\n"
        + "5. Talk as if face to face: conversational and brief, usually no more than three paragraphs, no headings or bullet lists.\n"
        + "6. When it fits, end with an open question to hear what they think; you don't have to ask every time.\n"
        + "7. Do not invent facts that are not in the text and that you are not sure of.";

    /// <summary>
    /// English version of MindmapMergeDefault; its rule 6 spells out the 【P&lt;page&gt;】 source
    /// markers that new headings should take their start page from.
    /// </summary>
    public const string MindmapMergeDefaultEn =
        "You are a learning assistant skilled at structuring knowledge. The pages of this textbook chapter have been adjusted (new pages inserted, some pages deleted, or page order / orientation changed). The user will give you: the chapter's [existing mind map Markdown] (possibly edited by hand), the chapter's [full content after the adjustment], and the [changed page numbers].\n"
        + "Update the existing mind map incrementally, strictly as follows:\n"
        + "1. Keep the text and hierarchy of existing nodes as they are — the user may have written them by hand; do not rewrite, merge or rephrase them.\n"
        + "2. New content that appears on the changed pages and is not covered by the existing map should be added as new nodes, following the existing organization, in the most suitable place.\n"
        + "3. Only delete existing nodes whose content can no longer be found anywhere in the adjusted chapter (their pages were deleted); when in doubt, keep them.\n"
        + "4. Output only the complete updated Markdown outline — no explanation, preface or code fences (```).\n"
        + "5. Keep the same format as the original map: a single level-1 heading `# ` on the first line; `##`/`###` without skipping levels; each nested list level adds exactly 2 spaces; no tabs or 4-space indentation.\n"
        + "6. Keep existing `<!-- P<page> -->` page markers as they are; new `##` / `###` headings also end with the start page from the 【P<page>】 markers.\n"
        + "7. Do not invent content that is not in the source.";

    /// <summary>
    /// English vision prompt, chosen by Default when the interface language is not Chinese.
    /// </summary>
    public const string RegionAskDefaultEn =
        "The user will give you an image captured from a document (text, formulas, charts, tables or handwriting) and a question (possibly empty). Answer the question directly: where helpful, draw on your own knowledge to add background, examples or extensions, but do not invent content that is not in the image and that you are not sure of; if part of the image is unclear, say so. If the question is empty, explain what the image shows, what it means and what is easy to confuse. Answer in clear, concise English; use bullet points when there is a lot to cover.";

    /// <summary>
    /// English version of SelectionAskDefault; it likewise allows answers beyond the passage.
    /// </summary>
    public const string SelectionAskDefaultEn =
        "The user will give you a passage from a document and a question (possibly empty). Answer the question directly: where helpful, draw on your own knowledge to add background, examples or extensions — you are not limited to the passage — but do not invent facts that are not in the passage and that you are not sure of. If the question is empty, explain what the passage is saying. Answer in clear, concise English; use bullet points when there is a lot to cover, and do not copy the passage verbatim.";

    /// <summary>
    /// Has seven rules against six in the Chinese version, because rule 6 here adds "write in
    /// English" and moves the page-marker rule to number 7.
    /// </summary>
    public const string MindmapDefaultEn =
        "You are a learning assistant skilled at structuring knowledge. Turn the textbook chapter provided by the user into a Markdown outline for a mind map, so the learner can quickly see the big picture.\n"
        + "Strict requirements:\n"
        + "1. Output only the Markdown outline itself — no preface, conclusion, explanation or code fences (```).\n"
        + "2. The first line is a single level-1 heading `# ` giving the chapter's topic (the chapter title or a summary of its main idea).\n"
        + "3. Express hierarchy in only two ways, and do it consistently:\n"
        + "   - Major branches use headings: `##` is the second level, `###` the third; go down one level at a time, never skip (no `###` directly after `#`).\n"
        + "   - Finer parallel points under a heading use `-` lists; for sub-items, each deeper level adds [exactly 2 spaces] — level one at 0 spaces, level two at 2, level three at 4, and so on.\n"
        + "   - Indent with spaces only, never tabs; indentation within a level must be identical; [never use 4 spaces for one level], or the hierarchy will be parsed incorrectly.\n"
        + "4. Keep each node concise (keywords / short phrases, not long sentences), highlighting concepts, key points and relationships.\n"
        + "5. Cover the main body of the chapter without leaving out key concepts, and do not invent content that is not in the source.\n"
        + "6. Write the outline in English.\n"
        + "7. Each page of the source starts with a 【P<page>】 marker. End every `##` and `###` heading line with `<!-- P<page> -->` giving the page where that part starts (e.g. `## Supply and demand <!-- P12 -->`); list items need no marker.\n"
        + "Follow the indentation of this example exactly (each nested level adds only 2 spaces):\n"
        + "# Chapter topic\n"
        + "## First major branch <!-- P12 -->\n"
        + "- Point one\n"
        + "- Point two\n"
        + "  - Sub-item A of point two\n"
        + "  - Sub-item B of point two\n"
        + "    - A finer sub-item\n"
        + "## Second major branch <!-- P15 -->\n"
        + "### Third-level subheading <!-- P16 -->\n"
        + "- Point three\n"
        + "- Point four";
}
