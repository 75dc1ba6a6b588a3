using System;
using System.Linq;
namespace PdfAnnotator.Settings
{
    /// <summary>
    /// 设置窗口里的一页。
    /// </summary>
    public sealed class SettingsPage
    {
        /// <summary>
        /// Values are stored as given, with no checks. Group is set separately through init.
        /// </summary>
        public SettingsPage(string id, string title, string iconKey, Action<SettingsBuilder> build)
        {
            Id = id;
            Title = title;
            IconKey = iconKey;
            Build = build;
        }

        /// <summary>页面的标识</summary>
        public string Id { get; }

        /// <summary>侧栏和检索结果里看到的名字</summary>
        public string Title { get; }

        /// <summary>侧栏图标。只记名字，画的时候去资源里找。</summary>
        public string IconKey { get; }

        /// <summary>
        /// The page keeps only this callback. Its rows come from running it with a SettingsBuilder.
        /// </summary>
        public Action<SettingsBuilder> Build { get; }

        /// <summary>侧栏分组标题</summary>
        public string? Group { get; init; }
    }

    /// <summary>
    /// 这一项在搜索里显示成什么样。
    /// </summary>
    public sealed record SettingsEntry(
        string PageId,      // 点击结果时跳到哪一页
        string PageTitle,
        string RowId,
        string Title,
        string Description)
    {
        /// <summary>What the palette runs for this row: flips a toggle, or presses a row's only button; null for other rows.</summary>
        public Action? Set { get; init; }

        /// <summary>Every word has to appear somewhere in the page's title, the row's title or its description.</summary>
        public static bool Matches(string[] words, string pageTitle, string? title, string? description)
        {
            // Joining with "\n" stops a word from matching across two fields. Null parts add
            // nothing. Because the page title is included, a word found there matches every row of
            // that page.
            var text = pageTitle + "\n" + title + "\n" + description;
            return words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
        }
    }
}
