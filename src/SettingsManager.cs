/*
 * Loads one shared AppSettings lazily and routes saving and reloading through one lock. Reload
 * swaps in a new object, so callers still holding an earlier Instance keep the old one.
 */
namespace PdfAnnotator;

/// <summary>
/// 全局设置管理器
/// 使用单例模式，确保整个应用程序只有一个设置实例
/// 避免多个窗口各自加载设置导致的不一致问题
/// </summary>
public static class SettingsManager
{
    private static readonly object _lock = new object();
    private static AppSettings? _instance;
    
    /// <summary>
    /// 获取全局设置实例（线程安全）
    /// </summary>
    public static AppSettings Instance
    {
        get
        {
            // The outer check skips locking once settings are loaded; the inner one stops two
            // threads that both saw null from loading twice.
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = AppSettings.Load();
                    }
                }
            }
            return _instance;
        }
    }
    
    /// <summary>
    /// 保存设置到文件
    /// </summary>
    public static void Save()
    {
        lock (_lock)
        {
            // Does nothing if Instance was never read.
            _instance?.Save();
        }
    }
    
    /// <summary>
    /// 重新加载设置（用于外部修改后刷新）
    /// </summary>
    public static void Reload()
    {
        lock (_lock)
        {
            _instance = AppSettings.Load();
        }
    }
}
