using System.ComponentModel;

namespace PdfAnnotator;

/// <summary>
/// 全局主题状态：主窗口切换亮 / 暗时写 <see cref="IsDarkTheme"/>，各图层监听
/// <see cref="PropertyChanged"/> 跟着换色。<see cref="InvertPages"/>：暗色且设置里开着「页面反色」。
/// </summary>
public sealed class ThemeManager : INotifyPropertyChanged
{
    public static ThemeManager Instance { get; } = new();

    private bool _isDarkTheme, _invertPages;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>每次写入都核对 <see cref="InvertPages"/>：只翻了「页面反色」开关、主题没变时，反色的图层也要跟上。</summary>
    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        set
        {
            if (_isDarkTheme != value)
            {
                _isDarkTheme = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDarkTheme)));
            }
            if (_invertPages == InvertPages) return;
            _invertPages = InvertPages;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InvertPages)));
        }
    }

    public bool InvertPages => _isDarkTheme && SettingsManager.Instance.DarkInvertPages;
}
