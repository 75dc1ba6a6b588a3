using System.ComponentModel;

namespace PdfAnnotator;

/// <summary>
/// 全局主题状态：主窗口切换亮 / 暗时写 <see cref="IsDarkTheme"/>，各图层监听
/// <see cref="PropertyChanged"/> 跟着换色。<see cref="InvertPages"/>：暗色且设置里开着「页面反色」。
/// </summary>
public sealed class ThemeManager : INotifyPropertyChanged
{
    public static ThemeManager Instance { get; } = new();

    private bool _isDarkTheme;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        set
        {
            if (_isDarkTheme == value) return;
            _isDarkTheme = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDarkTheme)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InvertPages)));
        }
    }

    public bool InvertPages => _isDarkTheme && SettingsManager.Instance.DarkInvertPages;
}
