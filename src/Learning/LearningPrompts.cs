/*
 * Keeps the system prompt for each learning feature: a built-in Chinese and English default,
 * picked by the UI language, and an optional user override from learning-prompts.json that wins
 * whenever it is not blank. The overrides are read once, when the type initializes, into a
 * dictionary guarded by a lock. Set, Reset and ResetAll change only that dictionary, so nothing
 * reaches disk until Save writes a snapshot of it. The With…Note helpers append the Markdown,
 * citation and bold-highlight notes to a finished system prompt, and skip a note the prompt
 * already contains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning;

/// <summary>功能提示词的集中管理：代码里的默认值 + 用户自定义覆盖（保存在 learning-prompts.json）。
/// 学习模块通过 <see cref="Get"/> 取提示词；改动通过 Set 记下、Save 写入文件。</summary>
public static class LearningPrompts
{
    // 提示词集中管理的功能标识（界面和存储用）
    public const string KeyMindmap = "mindmap";
    /// <summary>
    /// Each key is both the property name in the JSON override file and the value matched against
    /// PromptDef.Key in DefaultOf. If a value changes, an override saved under the old value is
    /// still loaded but is never found by Get.
    /// </summary>
    public const string KeySelectionAsk = "selectionask";
    public const string KeyRegionAsk = "regionask";
    /// <summary>
    /// The merge key has its own entry in All, so its override and default are independent of the
    /// plain mind-map prompt.
    /// </summary>
    public const string KeyMindmapMerge = "mindmapmerge";

    // Markdown 渲染规则附注：起效靠各功能调用方把它拼到系统提示词末尾（WithRenderNote）。
    private const string RenderNoteZh =
        "\n\n你的回答会按 Markdown 渲染显示：\n" +
        "- `### ` 小标题：显示为标题样式，适合给分成几部分的回答分节\n" +
        "- **粗体**：表示重点，会被醒目地标出来（彩色、荧光底或下划线），标得越少越醒目\n" +
        "- `行内代码`：用于代码、公式、变量名或需要原样呈现的术语\n" +
        "- `>` 引用：用于引述原文\n" +
        "按内容需要自己选用；不支持 HTML。";

    /// <summary>
    /// WithRenderNote searches for the trimmed text of both language versions. If either constant
    /// is edited, a stored override that still holds the old wording no longer matches, and the new
    /// note is appended after it.
    /// </summary>
    private const string RenderNoteEn =
        "\n\nYour answer is rendered as Markdown:\n" +
        "- `### ` subheadings are shown as headings — useful for splitting an answer into parts\n" +
        "- **bold** marks key points and is visually highlighted (color, highlighter or underline) — the fewer, the more they stand out\n" +
        "- `inline code` is for code, formulas, variable names or terms that must appear verbatim\n" +
        "- `>` quotes are for quoting the source text\n" +
        "Use them as the content calls for. HTML is not supported.";

    // 出处标记：对话里来自当前文档的内容带 【P页码】，模型可以把页码标回句末。
    // 和渲染附注一样靠各调用方拼进系统提示词（WithCitationNote）。
    private const string CitationNoteZh =
        "\n\n标注出处：对话里来自当前文档的内容都带着页码——引用的页面文字每页开头有【P页码】标记，选中的文字和截图的页码写在【来源】里。回答用到这些内容时，在相应句子末尾用同样的格式标出页码，如【P12】；连续几页写【P12-14】，不同的页分开写【P12】【P15】。标得克制：同一段里同一页只标一次；整个回答都出自同一页时，只在最关键的一两处标。只标确实依据的页，拿不准就不标，不要编造页码；上传的附件和你自己的知识不用标。界面会把标记显示成可点的页码，点了跳到那一页。";

    /// <summary>
    /// The leading blank lines are removed by Trim before the Contains check. A prompt that holds
    /// the note without them still counts as already having it.
    /// </summary>
    private const string CitationNoteEn =
        "\n\nCiting pages: content from the current document carries page numbers — quoted page text starts each page with a 【P<page>】 marker, and the page of selected text or a screenshot is given under [Source]. When your answer relies on such content, put the page at the end of the sentence in the same format, e.g. 【P12】; write a run of pages as 【P12-14】 and separate pages as 【P12】【P15】. Cite sparingly: at most once per page within a paragraph, and if the whole answer comes from a single page, cite it only at the one or two most important points. Only cite pages you actually used; if unsure, don't cite, and never make up page numbers. Uploaded attachments and your own knowledge need no citation. The app shows these markers as clickable page numbers that jump to the page.";

    // 「标出重点」提醒：让章节大纲 / 导图重点加粗。
    // 由各调用方拼进图生成的系统提示词（WithMindmapNote）。
    private const string MindmapNoteZh =
        "\n\n补充：导图会把 `**粗体**` 醒目地标成重点（彩色、荧光底或下划线），全文总览里每个分支下也只显示重点。请把本章最关键的概念、结论用 **粗体** 标出：全章 5～10 处，只标列表要点里的关键词，不要整行都加粗，也不要标在 `#`、`##`、`###` 标题上。标得越少越醒目。";

    /// <summary>
    /// Used when WithMindmapNote is called with merge false. Its Chinese counterpart asks for the
    /// same 5 to 10 bold keywords.
    /// </summary>
    private const string MindmapNoteEn =
        "\n\nAlso: the mind map highlights `**bold**` as key points (color, highlighter or underline), and the document overview shows only the key points under each branch. Mark the chapter's most important concepts and conclusions in **bold**: 5–10 places in the whole chapter, only keywords inside list items — never a whole line, and never on `#`, `##` or `###` headings. The fewer, the more they stand out.";

    /// <summary>
    /// The merge and non-merge note pairs are checked separately. A prompt that already holds the
    /// non-merge note still gets this merge note appended when merge is true.
    /// </summary>
    private const string MindmapMergeNoteZh =
        "\n\n补充：现有导图里的 `**粗体**` 是重点标记（可能是用户自己标的），原样保留；新补的内容里特别关键的概念也可以用 **粗体** 标出，但要少。";

    private const string MindmapMergeNoteEn =
        "\n\nAlso: `**bold**` in the existing map marks key points (possibly marked by the user) — keep it as is; in newly added content you may bold a few especially important concepts, sparingly.";

    // 大纲更新提示词：页面调整后增量更新（保留现有节点，只补/删与新页码对应的部分）
    public const string MindmapMergeDefault =
        "你是擅长结构化知识的学习助手。这份文档的这一章做过页面调整（插入了新页、删掉了一些页，或页面顺序 / 方向变了），用户会给你：本章【现有的思维导图 Markdown】（可能被用户手动改过）、本章【调整后的全部内容】、以及【变动过的页码】。\n" +
        "请在现有导图的基础上做增量更新，严格要求：\n" +
        "1. 现有节点的文字和层级尽量原样保留——它们可能是用户亲手改的，不要改写、合并或重新措辞。\n" +
        "2. 变动页里出现、而现有导图没有覆盖的新内容，按原有的组织方式补成新节点，放到最合适的位置。\n" +
        "3. 现有节点所讲的内容在调整后的章节里已经完全找不到（对应的页被删了），才删掉这些节点；拿不准就保留。\n" +
        "4. 只输出更新后的完整 Markdown 大纲本身，不要任何说明、前言或代码围栏（```）。\n" +
        "5. 格式与原导图一致：首行一个一级标题 `# `；`##`/`###` 逐级不跳级；列表每嵌套一层只多 2 个空格，禁止 Tab 和 4 空格缩进。\n" +
        "6. 原有的 `<!-- P页码 -->` 页码标记原样保留；新加的 `##`、`###` 标题也在行末按【P页码】标上起始页。\n" +
        "7. 不要臆造原文没有的内容。";

    // 框选截图提问（与「选中文字问答」同风格，只换对象）
    public const string RegionAskDefault =
        "用户会给你一张截自某个文档的图片（可能是文字、公式、图表、表格或手写），以及一个问题（问题可能为空）。请直接回答问题本身：需要时可以结合你自己的知识补充背景、举例或延伸，但不要臆造图中没有、你也不确定的内容；图中看不清的地方就说看不清。问题为空时，就讲清楚图中的内容是什么、它的含义和容易混淆的点。用简洁清晰的中文作答，内容多时分点。";

    // 选中文字直接提问的系统提示词。不同于翻译 / 解释，这条刻意**不限定「只讲这段文字里有的内容」**：
    // 读者选中一段话提问时，他要的往往是超出原文的解释，框得太死反而把自己堵住。
    public const string SelectionAskDefault =
        "用户会给你一段摘自某个文档的文字，以及一个问题（问题可能为空）。请直接回答问题本身：需要时可以结合你自己的知识补充背景、举例或延伸，不必局限于这段文字，但也不要臆造这段文字里没有、你也不确定的事实。问题为空时，就讲清楚这段文字在说什么。用简洁清晰的中文作答，内容多时分点，不要照抄原文。";

    // 图生成（按章节生成思维导图 Markdown 大纲）的系统提示词
    public const string MindmapDefault =
        "你是擅长结构化知识的学习助手。请把用户提供的文档章节内容，整理成一份用于思维导图的 Markdown 大纲，帮助学习者快速看清全貌。\n" +
        "严格要求：\n" +
        "1. 只输出 Markdown 大纲本身，不要任何前言、结语、说明或代码围栏(```）。\n" +
        "2. 第一行用一个一级标题 `# ` 作为本章主题（取章节标题或概括主旨）。\n" +
        "3. 层级只用两种方式表达，且必须规范：\n" +
        "   - 大的分支用标题：`##` 是第二层、`###` 是第三层，逐级递增、不要跳级（不能在 `#` 之后直接出现 `###`）。\n" +
        "   - 标题下更细的并列要点用 `-` 列表；列表若要再分子项，每往下嵌套一层，前面【严格只加 2 个空格】——第一层顶格 0 空格、第二层 2 空格、第三层 4 空格，以此类推。\n" +
        "   - 缩进只能用空格、禁止用 Tab；同一层的缩进必须完全一致；【绝对不要用 4 个空格来表示一层】，否则层级会解析错乱。\n" +
        "4. 每个节点尽量精炼（关键词/短语，不要整句长文），突出概念、要点、关系。\n" +
        "5. 覆盖章节主干，不要遗漏关键概念，也不要臆造原文没有的内容。\n" +
        "6. 原文每页开头标了【P页码】。每个 `##`、`###` 标题行末尾用 `<!-- P页码 -->` 标出这部分内容从第几页开始（如 `## 供需关系 <!-- P12 -->`）；列表要点不用标。\n" +
        "请严格照下面示例的缩进方式输出（每嵌套一层只多 2 个空格）：\n" +
        "# 章节主题\n" +
        "## 第一个大分支 <!-- P12 -->\n" +
        "- 要点一\n" +
        "- 要点二\n" +
        "  - 要点二的子项A\n" +
        "  - 要点二的子项B\n" +
        "    - 更细的子项\n" +
        "## 第二个大分支 <!-- P15 -->\n" +
        "### 第三层小标题 <!-- P16 -->\n" +
        "- 要点三\n" +
        "- 要点四";

    /// <summary>
    /// English defaults are returned by PromptDef.Default whenever IsChinese is false. Each one
    /// pairs with the Chinese constant of the same feature under one key.
    /// </summary>
    public const string MindmapMergeDefaultEn =
        "You are a learning assistant skilled at structuring knowledge. The pages of this chapter of the document have been adjusted (new pages inserted, some pages deleted, or page order / orientation changed). The user will give you: the chapter's [existing mind map Markdown] (possibly edited by hand), the chapter's [full content after the adjustment], and the [changed page numbers].\n" +
        "Update the existing mind map incrementally, strictly as follows:\n" +
        "1. Keep the text and hierarchy of existing nodes as they are — the user may have written them by hand; do not rewrite, merge or rephrase them.\n" +
        "2. New content that appears on the changed pages and is not covered by the existing map should be added as new nodes, following the existing organization, in the most suitable place.\n" +
        "3. Only delete existing nodes whose content can no longer be found anywhere in the adjusted chapter (their pages were deleted); when in doubt, keep them.\n" +
        "4. Output only the complete updated Markdown outline — no explanation, preface or code fences (```).\n" +
        "5. Keep the same format as the original map: a single level-1 heading `# ` on the first line; `##`/`###` without skipping levels; each nested list level adds exactly 2 spaces; no tabs or 4-space indentation.\n" +
        "6. Keep existing `<!-- P<page> -->` page markers as they are; new `##` / `###` headings also end with the start page from the 【P<page>】 markers.\n" +
        "7. Do not invent content that is not in the source.";

    /// <summary>
    /// This is shown and used only when the UI is English. A user override replaces it in both
    /// languages, since overrides are stored per key and not per language.
    /// </summary>
    public const string RegionAskDefaultEn =
        "The user will give you an image captured from a document (text, formulas, charts, tables or handwriting) and a question (possibly empty). Answer the question directly: where helpful, draw on your own knowledge to add background, examples or extensions, but do not invent content that is not in the image and that you are not sure of; if part of the image is unclear, say so. If the question is empty, explain what the image shows, what it means and what is easy to confuse. Answer in clear, concise English; use bullet points when there is a lot to cover.";

    /// <summary>
    /// Like the Chinese version, this deliberately allows answers that go beyond the passage.
    /// </summary>
    public const string SelectionAskDefaultEn =
        "The user will give you a passage from a document and a question (possibly empty). Answer the question directly: where helpful, draw on your own knowledge to add background, examples or extensions — you are not limited to the passage — but do not invent facts that are not in the passage and that you are not sure of. If the question is empty, explain what the passage is saying. Answer in clear, concise English; use bullet points when there is a lot to cover, and do not copy the passage verbatim.";

    /// <summary>
    /// It has an extra rule requiring English output, so its page-marker rule is number 7, where
    /// the Chinese default has it as number 6.
    /// </summary>
    public const string MindmapDefaultEn =
        "You are a learning assistant skilled at structuring knowledge. Turn the document chapter provided by the user into a Markdown outline for a mind map, so the learner can quickly see the big picture.\n" +
        "Strict requirements:\n" +
        "1. Output only the Markdown outline itself — no preface, conclusion, explanation or code fences (```).\n" +
        "2. The first line is a single level-1 heading `# ` giving the chapter's topic (the chapter title or a summary of its main idea).\n" +
        "3. Express hierarchy in only two ways, and do it consistently:\n" +
        "   - Major branches use headings: `##` is the second level, `###` the third; go down one level at a time, never skip (no `###` directly after `#`).\n" +
        "   - Finer parallel points under a heading use `-` lists; for sub-items, each deeper level adds [exactly 2 spaces] — level one at 0 spaces, level two at 2, level three at 4, and so on.\n" +
        "   - Indent with spaces only, never tabs; indentation within a level must be identical; [never use 4 spaces for one level], or the hierarchy will be parsed incorrectly.\n" +
        "4. Keep each node concise (keywords / short phrases, not long sentences), highlighting concepts, key points and relationships.\n" +
        "5. Cover the main body of the chapter without leaving out key concepts, and do not invent content that is not in the source.\n" +
        "6. Write the outline in English.\n" +
        "7. Each page of the source starts with a 【P<page>】 marker. End every `##` and `###` heading line with `<!-- P<page> -->` giving the page where that part starts (e.g. `## Supply and demand <!-- P12 -->`); list items need no marker.\n" +
        "Follow the indentation of this example exactly (each nested level adds only 2 spaces):\n" +
        "# Chapter topic\n" +
        "## First major branch <!-- P12 -->\n" +
        "- Point one\n" +
        "- Point two\n" +
        "  - Sub-item A of point two\n" +
        "  - Sub-item B of point two\n" +
        "    - A finer sub-item\n" +
        "## Second major branch <!-- P15 -->\n" +
        "### Third-level subheading <!-- P16 -->\n" +
        "- Point three\n" +
        "- Point four";

    /// <summary>把「Markdown 渲染」规则附注追加到系统提示词末尾。
    /// 已含任一语言版的附注（包括用户改过的 prompt）就原样返回；否则按界面语言追加。</summary>
    public static string WithRenderNote(string system)
    {
        // 含任一语言版的附注即视为已追加过
        foreach (var v in new[] { RenderNoteZh, RenderNoteEn })
            if (system.Contains(v.Trim(), StringComparison.Ordinal))
                return system;
        // When neither trimmed note is found, the note for the current UI language is appended,
        // blank lines included. The match is ordinal, so any change of spacing or wording inside
        // the note defeats it. The system string must not be null, because Contains is called on
        // it directly. Example: "Explain X." in the English UI becomes "Explain X.\n\nYour answer
        // is rendered as Markdown:…".
        return system + (TranslationSource.Instance.IsChinese ? RenderNoteZh : RenderNoteEn);
    }

    /// <summary>把「出处标记」规则附注追加到系统提示词末尾。
    /// 写法同 <see cref="WithRenderNote"/>。</summary>
    public static string WithCitationNote(string system)
    {
        // Either language counts. A prompt carrying the Chinese note is returned unchanged even in
        // an English session.
        foreach (var v in new[] { CitationNoteZh, CitationNoteEn })
            if (system.Contains(v.Trim(), StringComparison.Ordinal))
                return system;
        // Notes accumulate in the order callers apply the With… helpers. Each helper only tests
        // for its own note.
        return system + (TranslationSource.Instance.IsChinese ? CitationNoteZh : CitationNoteEn);
    }

    /// <summary>把「标出重点」规则附注追加到图生成的系统提示词末尾（写法同 
    /// <see cref="WithRenderNote"/>）。merge=true 用更新版附注（保留现有导图里的粗体）。
    /// </summary>
    public static string WithMindmapNote(string system, bool merge)
    {
        // The merge flag picks which note pair is both tested for and appended.
        var zh = merge ? MindmapMergeNoteZh : MindmapNoteZh;
        var en = merge ? MindmapMergeNoteEn : MindmapNoteEn;
        // Only the chosen pair is tested, in both languages, with the same trimmed ordinal match
        // as WithRenderNote.
        if (system.Contains(zh.Trim(), StringComparison.Ordinal)
            || system.Contains(en.Trim(), StringComparison.Ordinal))
            return system;
        return system + (TranslationSource.Instance.IsChinese ? zh : en);
    }

    /// <summary>给思维导图 Markdown 大纲加粗标出重点用的提示词（按界面语言）。</summary>
    public static string MindmapMarkPrompt => TranslationSource.Instance.IsChinese
        ? "用户会给你一份思维导图的 Markdown 大纲。请标出其中最关键的概念和结论：在原文上给它们加 `**粗体**`。\n" +
          "严格要求：\n" +
          "1. 除了加或去掉 `**`，一个字都不许改——不改措辞、不增删行、不调缩进和层级、不动 `<!-- P页码 -->` 标记、不动图片。\n" +
          "2. 全章标 5～10 处，只标列表要点里的关键词或短语，不要整行加粗，不要标在 `#`、`##`、`###` 标题上。\n" +
          "3. 原有的粗体是用户标的，保留。\n" +
          "4. 只输出改好的完整 Markdown，不要任何说明或代码围栏（```）。"
        : "The user will give you a mind map as a Markdown outline. Mark its most important concepts and conclusions by adding `**bold**` to the existing text.\n" +
          "Strict requirements:\n" +
          "1. Apart from adding or removing `**`, do not change a single character — no rewording, no added or removed lines, no changes to indentation or hierarchy, no changes to `<!-- P<page> -->` markers or images.\n" +
          "2. Mark 5–10 places in the whole chapter, only keywords or short phrases inside list items — never a whole line, and never on `#`, `##` or `###` headings.\n" +
          "3. Keep existing bold — the user marked it.\n" +
          "4. Output only the complete updated Markdown, with no explanation or code fences (```).";

    /// <summary>
    /// Describes one user-editable prompt. Key links it to the override dictionary, and Name and
    /// Hint are the display texts.
    /// </summary>
    public sealed class PromptDef
    {
        public string Key { get; init; } = "";
        public string Name { get; init; } = "";
        public string DefaultZh { get; init; } = "";
        public string DefaultEn { get; init; } = "";
        /// <summary>
        /// It has no initializer, so it stays null for an entry that does not set it.
        /// </summary>
        public string Hint { get; init; }
        /// <summary>
        /// This is re-evaluated on every read. After the UI language switches, Default, DefaultOf
        /// and Get follow without rebuilding All.
        /// </summary>
        public string Default => TranslationSource.Instance.IsChinese ? DefaultZh : DefaultEn;
    }

    /// <summary>
    /// Name and Hint are passed through Loc.T once, during static initialization. They keep the
    /// language that was active then, unlike Default. DefaultOf scans this array in order.
    /// </summary>
    public static readonly PromptDef[] All =
    {
        new()
        {
            Key = KeyMindmap,
            Name = PdfAnnotator.Localization.Loc.T("思维导图（章节大纲生成）"),
            DefaultZh = MindmapDefault,
            DefaultEn = MindmapDefaultEn,
            Hint = PdfAnnotator.Localization.Loc.T("需保留：只输出 Markdown 大纲、首行为一级标题，否则导图可能渲染异常。列表缩进必须每层 2 个空格（不能用 4 个空格或 Tab），否则子项层级会解析错乱。"),
        },
        new()
        {
            Key = KeyMindmapMerge,
            Name = PdfAnnotator.Localization.Loc.T("思维导图（页面调整后增量更新）"),
            DefaultZh = MindmapMergeDefault,
            DefaultEn = MindmapMergeDefaultEn,
            Hint = PdfAnnotator.Localization.Loc.T("页面调整后「更新导图」使用的提示词：保留现有节点，仅补充新内容、移除已删除页面的内容。输出格式要求同上。"),
        },
        new()
        {
            Key = KeySelectionAsk,
            Name = PdfAnnotator.Localization.Loc.T("选中文字提问 / 解释（阅读区气泡）"),
            DefaultZh = SelectionAskDefault,
            DefaultEn = SelectionAskDefaultEn,
            Hint = PdfAnnotator.Localization.Loc.T("这条刻意不限定「只讲文档原文」：选中一段话提问时，允许模型结合自身知识回答。"),
        },
        new()
        {
            Key = KeyRegionAsk,
            Name = PdfAnnotator.Localization.Loc.T("框选图片提问 / 解释（阅读区气泡，vision）"),
            DefaultZh = RegionAskDefault,
            DefaultEn = RegionAskDefaultEn,
            Hint = PdfAnnotator.Localization.Loc.T("框选问 AI 时使用的系统提示词，仅发送截图和输入的问题。"),
        },
    };

    // ── 用户自定义覆盖 ──────────────────────────────────────────
    private static readonly object _lock = new();
    /// <summary>
    /// This runs during type initialization, after _lock, so the dictionary exists before any
    /// public method uses it. Load never returns null, so later code does no null checks.
    /// </summary>
    private static Dictionary<string, string> _overrides = Load();

    /// <summary>
    /// The first entry in All with a matching key supplies the default for the current language. An
    /// unknown key yields "", so Get on such a key with no override returns an empty prompt.
    /// </summary>
    private static string DefaultOf(string key)
    {
        foreach (var d in All)
            if (d.Key == key) return d.Default;
        return "";
    }

    /// <summary>
    /// The path is rebuilt from AppPaths.DataDir on each access, by both Load and Save.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.DataDir, "learning-prompts.json");

    public static string Get(string key)
    {
        // An override that is empty or only whitespace counts as absent. For example, a stored "
        // " makes Get return the default. A real override is returned untrimmed.
        lock (_lock)
            return _overrides.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : DefaultOf(key);
    }

    public static bool IsCustomized(string key)
    {
        // The override is compared exactly with the current-language default. An override equal to
        // the Chinese default therefore reports as customized while the UI is English.
        lock (_lock)
            return _overrides.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) && v != DefaultOf(key);
    }

    /// <summary>value 为空或与默认值相同都视为「用默认」，移除覆盖项。</summary>
    public static void Set(string key, string value)
    {
        lock (_lock)
        {
            // The comparison is trimmed, so the default with an extra trailing newline still
            // removes the override. Only the default of the current UI language is compared. Any
            // other value is stored as given, untrimmed, and replaces an earlier one for the same
            // key.
            if (string.IsNullOrWhiteSpace(value) || value.Trim() == DefaultOf(key).Trim())
                _overrides.Remove(key);
            else
                _overrides[key] = value;
        }
    }

    /// <summary>
    /// Removing a missing key does nothing. Like Set, this changes memory only until Save.
    /// </summary>
    public static void Reset(string key)
    {
        lock (_lock)
            _overrides.Remove(key);
    }

    public static void ResetAll()
    {
        // After this, Save writes an empty JSON object, and every Get falls back to its default.
        lock (_lock)
            _overrides.Clear();
    }

    public static void Save()
    {
        try
        {
            Dictionary<string, string> copy;
            // Copying under the lock lets serialization and file I/O run without holding it, so
            // Get and Set are not blocked by disk writes.
            lock (_lock)
                copy = new Dictionary<string, string>(_overrides);
            // The data directory may not exist yet. The null-forgiving operator relies on FilePath
            // always having a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The whole file is overwritten with every current override, in indented JSON.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(copy, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Logger.Log($"[学习] 保存提示词失败: {ex.Message}"); }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file containing JSON null deserializes to null, which falls through to the
                // empty dictionary below.
                var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                if (d != null) return d;
            }
        }
        catch (Exception ex) { Logger.Log($"[学习] 加载提示词失败: {ex.Message}"); }
        // A missing file, a null result or any read or parse error all start with no overrides, so
        // every prompt uses its default.
        return new Dictionary<string, string>();
    }
}
