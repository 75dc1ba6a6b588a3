/*
 * Shows help in a single window. The first Show creates it, and later calls only navigate and
 * bring it forward. The Closed handler clears the static reference, so the next Show builds a new
 * window. Fill rebuilds the left list in one of two ways: as the grouped table of contents, or as
 * search hits filtered on full article text. Selecting an entry whose Tag is a string renders that
 * topic through ShowTopic. _current remembers the shown topic so that a rebuild can select it
 * again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PdfAnnotator.Help;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Holds the one open help window; it is null whenever none is open.
    /// </summary>
    private static HelpWindow? _open;

    /// <summary>打开（若已开则只切换主题）。topic 为空打开目录首页。</summary>
    public static void Show(Window? owner, string? topic = null)
    {
        if (_open == null)
        {
            _open = new HelpWindow();
            // The owner is attached only when it is loaded, because WPF rejects an owner window
            // that has not been shown.
            if (owner is { IsLoaded: true }) _open.Owner = owner;
            _open.Closed += (_, _) => _open = null;
            // Navigating before Show means the requested or first topic is already selected when
            // the window appears.
            _open.Navigate(topic ?? HelpTopics.All[0].Id);
            _open.Show();
        }
        else
        {
            if (topic != null) _open.Navigate(topic);
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
        }
    }

    private string _current = "";

    public HelpWindow()
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        // Builds the grouped table of contents. Nothing is selected yet because _current is still
        // empty.
        Fill(null);
    }

    public void Navigate(string id)
    {
        // Ids that are not in HelpTopics.All are ignored, leaving the current view unchanged.
        if (HelpTopics.All.All(t => t.Id != id)) return;
        if (SearchBox.Text.Length > 0) SearchBox.Text = ""; // 搜索态下目录可能滤掉了目标主题
        var item = TopicList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == id);
        if (item != null) TopicList.SelectedItem = item;
        else ShowTopic(id); // 搜索过滤掉的主题，直接显示
    }

    private void Fill(string[]? tokens)
    {
        TopicList.Items.Clear();
        string? group = null;
        foreach (var t in HelpTopics.All)
        {
            if (tokens != null)
            {
                // 文章原文里找，而不是标题——用户搜的是「怎么做」不是「目录里叫什么」
                var hay = HelpTopics.Read(t.Id);
                // Every token must occur, ignoring case. For example, "ocr export" keeps only
                // articles that contain both words.
                if (!tokens.All(k => hay.Contains(k, StringComparison.OrdinalIgnoreCase))) continue;
            }

            // Group headers appear only outside search. A new header starts whenever the group
            // changes, so each group's topics must be listed together in All.
            if (tokens == null && t.Group != group)
            {
                group = t.Group;
                var header = new TextBlock
                {
                    Text = HelpTopics.GroupName(t.Group),
                    FontSize = DesignTokens.FontSizeCaption,
                    Margin = new Thickness(4, TopicList.Items.Count == 0 ? 6 : 14, 0, 2),
                };
                header.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
                TopicList.Items.Add(new ListBoxItem
                {
                    Content = header,
                    IsEnabled = false,
                    Focusable = false,
                    Padding = new Thickness(0),
                });
            }

            var title = new TextBlock
            {
                Text = HelpTopics.Title(t.Id),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
            TopicList.Items.Add(new ListBoxItem
            {
                Content = title,
                Tag = t.Id,
            });
        }

        // The list can be empty only during a search, because without tokens every topic adds an
        // item.
        if (tokens != null && TopicList.Items.Count == 0)
        {
            var noHit = new TextBlock
            {
                Text = Localization.Loc.T("没有找到"),
                Margin = new Thickness(6, 8, 0, 0),
            };
            noHit.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            TopicList.Items.Add(new ListBoxItem { Content = noHit, IsEnabled = false });
        }

        // 当前主题仍在列表中则保持选中
        var cur = TopicList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == _current);
        // Setting SelectedItem raises TopicList_SelectionChanged, which renders the topic again.
        if (cur != null) TopicList.SelectedItem = cur;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var tokens = SearchBox.Text.Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Text made only of spaces counts as no search and restores the grouped list.
        Fill(tokens.Length > 0 ? tokens : null);
        if (tokens.Length > 0)
        {
            // 搜索态自动看第一篇命中
            var first = TopicList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is string);
            if (first != null) TopicList.SelectedItem = first;
        }
    }

    // Esc：有搜索词时先清空，没有搜索词时关窗
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && SearchBox.Text.Length > 0)
        {
            SearchBox.Text = "";
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Headers and the no-hit row have no Tag, so selecting them leaves the article unchanged.
        if (TopicList.SelectedItem is ListBoxItem { Tag: string id }) ShowTopic(id);
    }

    private void ShowTopic(string id)
    {
        _current = id;
        MarkdownRenderer.Render(Article, HelpTopics.Read(id), scroll: false);
        // Each topic opens scrolled to its top instead of at the previous article's offset.
        Article.ScrollToHome();
    }
}
