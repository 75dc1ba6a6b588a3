using System.Windows;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// 학습 도구 패널을 독립 창으로 띄운다. 창을 닫거나 전환할 때는
    /// DetachPanel로 컨텐츠만 분리해 패널을 보존한다.
    /// </summary>
    public partial class LearningWindow : Window
    {
        private readonly LearningPanel _panel;

        public LearningWindow(LearningPanel panel)
        {
            InitializeComponent();
            WindowChromeHelper.Attach(this, null);
            _panel = panel;
            // The window does not own the panel; the same instance outlives the window.
            Content = panel;
        }

        /// <summary>창 컨텐츠에서 패널을 뗀다. 이미 다른 자식으로 옮겨졌으면 아무것도 하지 않는다.</summary>
        public void DetachPanel()
        {
            // Clearing Content releases the panel's logical parent so it can be added elsewhere;
            // skipped when the window no longer holds this panel, so another parent isn't
            // disturbed.
            if (Equals(Content, _panel)) Content = null;
        }
    }
}
