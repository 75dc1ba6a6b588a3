/*
 * Describes one settings group page by its stable id, title, icon key and a callback that fills a
 * SettingsBuilder, and pairs each searchable row with the page that holds it.
 */
using System;

namespace PdfAnnotator.Settings;

/// <summary>
/// "设置"的一个分组页。
/// </summary>
public sealed class SettingsPage
{
    public SettingsPage(string id, string title, string iconKey, Action<SettingsBuilder> build)
    {
        Id = id;
        Title = title;
        IconKey = iconKey;
        Build = build;
    }

    /// <summary>稳定标识，搜索结果靠它定位回这一页。</summary>
    public string Id { get; }

    /// <summary>页标题。</summary>
    public string Title { get; }

    /// <summary>导航列左侧的小图标。</summary>
    public string IconKey { get; }

    /// <summary>
    /// The page only stores this callback and never runs it; rows appear only when a caller invokes
    /// it with a builder.
    /// </summary>
    public Action<SettingsBuilder> Build { get; }
}

/// <summary>
/// 搜索用的一条索引：哪一项、在哪一页。
/// </summary>
public sealed record SettingsEntry(
    string PageId,
    string PageTitle,
    string RowId,
    string Title,
    string Description);
