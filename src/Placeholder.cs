/*
 * Stores a placeholder string on any element as an attached Text property. For a PasswordBox only,
 * it also keeps an attached IsEmpty flag current by listening to PasswordChanged from the moment
 * Text is set.
 */
using System.Windows;
using System.Windows.Controls;

namespace PdfAnnotator;

/// <summary>
/// 输入框的水印占位文案。PasswordBox 的 PasswordChanged
/// 不走依赖属性通知，靠订阅事件把密码是否为空写进 IsEmpty 附加属性。
/// </summary>
public static class Placeholder
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(Placeholder),
            new PropertyMetadata(string.Empty, OnTextChanged));

    public static readonly DependencyProperty IsEmptyProperty =
        DependencyProperty.RegisterAttached(
            "IsEmpty", typeof(bool), typeof(Placeholder),
            new PropertyMetadata(true));

    public static string GetText(DependencyObject obj) => (string)obj.GetValue(TextProperty);
    public static void SetText(DependencyObject obj, string value) => obj.SetValue(TextProperty, value);
    public static bool GetIsEmpty(DependencyObject obj) => (bool)obj.GetValue(IsEmptyProperty);
    public static void SetIsEmpty(DependencyObject obj, bool value) => obj.SetValue(IsEmptyProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        // Removing before adding keeps a single subscription when Text is set repeatedly on the
        // same box.
        box.PasswordChanged -= PasswordBox_PasswordChanged;
        box.PasswordChanged += PasswordBox_PasswordChanged;
        // Seeds the flag right away, since the box may already hold a password.
        SetIsEmpty(box, box.Password.Length == 0);
    }

    private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        SetIsEmpty(box, box.Password.Length == 0);
    }
}
