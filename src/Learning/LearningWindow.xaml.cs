/*
 * Window whose entire content is a LearningPanel passed in by the caller. DetachPanel lets that
 * panel be removed and reused after the window closes.
 */
using System.Windows;

namespace PdfAnnotator.Learning;

public partial class LearningWindow : Window
{
    private readonly LearningPanel _panel;
    public LearningWindow(LearningPanel panel)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this, null);
        _panel = panel;
        Content = panel;
    }

    /// <summary>主程序关闭时调用：把 panel 从本窗口摘下来，否则 panel 会随本窗口一起被销毁。</summary>
    public void DetachPanel()
    {
        if (Equals(Content, _panel)) Content = null;
    }
}
