/*
 * Stacks a PasswordBox and a TextBox in one Grid cell with an eye button over their right end, and
 * shows one of them at a time. Only the visible box takes edits, and SetRevealed copies its text
 * into the other box at each switch. The _syncing flag keeps those internal copies, and the two
 * writes in the Password setter, from raising PasswordChanged, so listeners hear once per user
 * edit and once per Password assignment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 带可见性切换的密码输入框：右侧眼睛按钮切换显隐。
/// 显示明文时换用等高的
/// TextBox，内容双向同步，输入法与 PasswordBox 一样关闭——
/// 令牌/密码本来就不交给输入法。
/// </summary>
public sealed class PasswordField : Grid
{
    private readonly PasswordBox _hidden;
    private readonly TextBox _shown;
    private readonly Button _toggle;
    private readonly System.Windows.Shapes.Path _glyph;

    private bool _revealed;
    private bool _syncing;

    public event EventHandler? PasswordChanged;

    public PasswordField()
    {
        _hidden = new PasswordBox();
        _shown = new TextBox { Visibility = Visibility.Collapsed };
        // The right padding of 34 keeps text clear of the toggle button that lies over the box's
        // right end.
        var padding = new System.Windows.Thickness(8, 6, 34, 6);
        _hidden.SetResourceReference(StyleProperty, "LearnPasswordBox");
        _hidden.Padding = padding;
        _shown.SetResourceReference(StyleProperty, "LearnTextBox");
        _shown.Padding = padding;
        InputMethod.SetIsInputMethodEnabled(_shown, false);

        _hidden.PasswordChanged += (_, _) => Changed();
        _shown.TextChanged += (_, _) => Changed();

        _glyph = new System.Windows.Shapes.Path
        {
            Width = 16, Height = 16, Margin = new System.Windows.Thickness(-1)
        };
        _glyph.SetResourceReference(StyleProperty, "LearnIconPath");
        // The button is not focusable, so clicking it leaves keyboard focus in the input, and
        // SetRevealed can then pass that focus to the other box.
        _toggle = new Button
        {
            Content = _glyph, Padding = new System.Windows.Thickness(5), MinWidth = 0,
            Focusable = false, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 4, 0)
        };
        _toggle.SetResourceReference(StyleProperty, "LearnIconButton");
        _toggle.Click += (_, _) => SetRevealed(!_revealed);

        Children.Add(_hidden);
        Children.Add(_shown);
        // Added last so the button draws above both inputs.
        Children.Add(_toggle);
        UpdateToggle();
    }

    /// <summary>当前输入的密码；显示/隐藏只影响 UI 显示。</summary>
    public string Password
    {
        // Reads the visible box, because the hidden one is only brought up to date on the next
        // switch.
        get => _revealed ? _shown.Text : _hidden.Password;
        set
        {
            _syncing = true;
            _hidden.Password = value;
            _shown.Text = value;
            _syncing = false;
            // One notification follows, even when the value equals the current text.
            Changed();
        }
    }

    /// <summary>
    /// 占位文案（PasswordBox 与 TextBox 各设一份，两种显示状态下都生效）。
    /// </summary>
    public string PlaceholderText
    {
        get => Placeholder.GetText(_hidden);
        set
        {
            Placeholder.SetText(_hidden, value);
            Placeholder.SetText(_shown, value);
        }
    }

    private Control Input => _revealed ? _shown : _hidden;

    /// <summary>把键盘焦点给当前可见的输入框。</summary>
    public void FocusInput() => Input.Focus();

    /// <summary>全选当前可见输入框的文字。</summary>
    public void SelectAll()
    {
        if (_revealed) _shown.SelectAll(); else _hidden.SelectAll();
    }

    private void SetRevealed(bool revealed)
    {
        // Focus is checked before the visibility change, because collapsing the focused box drops
        // its focus.
        bool hadFocus = _hidden.IsKeyboardFocusWithin || _shown.IsKeyboardFocusWithin;
        _syncing = true;
        if (revealed) _shown.Text = _hidden.Password;
        else _hidden.Password = _shown.Text;
        _syncing = false;

        _revealed = revealed;
        _shown.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
        _hidden.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
        UpdateToggle();

        if (hadFocus)
        {
            // Visibility.Collapsed 的控件不可获得焦点，切换时必须把焦点交给新框，
            // 明文框光标放到末尾，否则键盘用户切换显隐后无法继续输入。
            Input.Focus();
            if (revealed) _shown.CaretIndex = _shown.Text.Length;
        }
    }

    private void UpdateToggle()
    {
        // The icon shows the action the button will take: EyeIcon while hidden, EyeOffIcon while
        // revealed. FindResource throws if the key is missing.
        _glyph.Data = (Geometry)Application.Current.FindResource(
            _revealed ? "EyeOffIcon" : "EyeIcon");
        _toggle.ToolTip = _revealed ? Loc.T("隐藏密码") : Loc.T("显示密码");
    }

    private void Changed()
    {
        if (_syncing) return;
        PasswordChanged?.Invoke(this, EventArgs.Empty);
    }
}
