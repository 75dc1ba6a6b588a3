using System.Windows;
using System.Windows.Controls;

namespace PdfAnnotator;

/// Placeholder text shown while a text box is empty; styles read the attached
/// Text and IsEmpty properties.
public static class Placeholder
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Placeholder), new PropertyMetadata(string.Empty, OnTextChanged));

    public static readonly DependencyProperty IsEmptyProperty =
        DependencyProperty.RegisterAttached("IsEmpty", typeof(bool), typeof(Placeholder), new PropertyMetadata(true));

    public static string GetText(DependencyObject obj) => (string)obj.GetValue(TextProperty);
    public static void SetText(DependencyObject obj, string value) => obj.SetValue(TextProperty, value);
    public static bool GetIsEmpty(DependencyObject obj) => (bool)obj.GetValue(IsEmptyProperty);
    public static void SetIsEmpty(DependencyObject obj, bool value) => obj.SetValue(IsEmptyProperty, value);

    /// PasswordBox raises PasswordChanged but binds nothing, so an empty
    /// trigger could never switch back; hold its length in IsEmpty instead.
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only password boxes need tracking; other controls are left alone and IsEmpty keeps its
        // default of true.
        if (d is not PasswordBox password) return;
        // Removing first makes repeated Text changes leave exactly one handler attached.
        password.PasswordChanged -= PasswordBox_PasswordChanged;
        password.PasswordChanged += PasswordBox_PasswordChanged;
        // Set now so a box that already holds a password does not show the placeholder before its
        // first change.
        SetIsEmpty(password, password.Password.Length == 0);
    }

    private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        SetIsEmpty(box, box.Password.Length == 0);
    }
}
