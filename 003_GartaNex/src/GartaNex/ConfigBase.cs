using System.Windows.Forms;

namespace GartaNex
{
    /// <summary>
    /// 配置对话框的页签契约：标题、页签内容、切换到本页时的刷新回调。
    /// </summary>
    public interface IGartaNexTab
    {
        string Title { get; }

        Control CreateContent();

        /// <summary>
        /// This runs on every switch to the tab, so the refresh must be safe to repeat.
        /// </summary>
        void OnTabShown();
    }
}
