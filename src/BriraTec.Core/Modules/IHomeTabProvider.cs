namespace BriraTec.Core.Modules;

/// <summary>
/// 可选的 Tab 扩展点。
/// </summary>
public interface IHomeTabProvider
{
    /// <summary>
    /// Header text of the tab.
    /// </summary>
    string HomeTabTitle { get; }
    /// <summary>
    /// Tabs are ordered by this value.
    /// </summary>
    int HomeTabOrder { get; }

    /// <summary>
    /// 创建 Tab 正文视图（通常返回 WPF UserControl）。
    /// </summary>
    object CreateHomeTabView();
}
