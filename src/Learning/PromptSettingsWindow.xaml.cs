/*
 * Builds one editing card per definition in LearningPrompts.All. Each card has a multi-line box
 * preloaded with the current prompt and its own reset button. Edits live only in the boxes, keyed
 * by definition Key in _boxes. Save writes every box back through LearningPrompts.Set, persists
 * the prompts and closes with DialogResult true. Closing any other way discards the edits.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning;

public partial class PromptSettingsWindow : Window
{
    /// <summary>
    /// Maps each prompt Key to its box. With a duplicate Key, only the last card's box stays in the
    /// map, so reset and save act on that box.
    /// </summary>
    private readonly Dictionary<string, TextBox> _boxes = new();

    public PromptSettingsWindow()
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        BuildRows();
    }

    private void BuildRows()
    {
        foreach (var def in LearningPrompts.All)
        {
            // 卡片：名称 + 恢复默认 / 模板 / 说明
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 12),
            };
            card.SetResourceReference(Border.StyleProperty, "LearnCard");

            var panel = new StackPanel();

            var head = new DockPanel { LastChildFill = false };
            var name = new TextBlock
            {
                Text = def.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = DesignTokens.FontSizeBodyLarge,
                VerticalAlignment = VerticalAlignment.Center,
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
            DockPanel.SetDock(name, Dock.Left);
            head.Children.Add(name);

            var reset = new Button { Content = Loc.T("恢复默认"), Padding = new Thickness(10, 2, 10, 2) };
            DockPanel.SetDock(reset, Dock.Right);
            reset.Click += (_, _) => _boxes[def.Key].Text = def.Default;
            head.Children.Add(reset);

            panel.Children.Add(head);

            // The warning line is added only for definitions whose Hint is not empty.
            if (!string.IsNullOrEmpty(def.Hint))
            {
                var hint = new TextBlock
                {
                    Text = Loc.T("注意：") + def.Hint,
                    FontSize = DesignTokens.FontSizeCaption,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                hint.SetResourceReference(TextBlock.ForegroundProperty, "WarningColor");
                panel.Children.Add(hint);
            }

            // The box grows from 90 to 220 px in height and scrolls beyond that.
            var box = new TextBox
            {
                Text = LearningPrompts.Get(def.Key),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MinHeight = 90,
                MaxHeight = 220,
                Margin = new Thickness(0, 6, 0, 0),
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = DesignTokens.FontSizeBody,
            };
            _boxes[def.Key] = box;
            panel.Children.Add(box);

            card.Child = panel;
            Host.Children.Add(card);
        }
    }

    private void ResetAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var def in LearningPrompts.All)
            if (_boxes.TryGetValue(def.Key, out var box)) box.Text = def.Default;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var def in LearningPrompts.All)
            if (_boxes.TryGetValue(def.Key, out var box))
                LearningPrompts.Set(def.Key, box.Text);
        LearningPrompts.Save();
        // Setting DialogResult works only when the window was opened with ShowDialog; with Show it
        // throws.
        DialogResult = true;
        Close();
    }
}
