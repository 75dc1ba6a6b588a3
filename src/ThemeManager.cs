using System.ComponentModel;

namespace PdfAnnotator
{
    /// <summary>
    /// 当前主题的全局状态：窗口切换亮 / 暗时写 <see cref="IsDarkTheme"/>，页面层听 PropertyChanged 换色。
    /// </summary>
    public sealed class ThemeManager : INotifyPropertyChanged
    {
        public static ThemeManager Instance { get; } = new();

        private bool _isDarkTheme;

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

        /// <summary>暗色主题下且设置里开着「页面反色」时，页面按反色显示。</summary>
        public bool InvertPages => _isDarkTheme && SettingsManager.Instance.DarkInvertPages;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
