namespace BriraTec.Core.Modules;

/// <summary>主界面 Tab 视图接口：上一个 Tab 可暴露“当前关键词 / 状态”。</summary>
public interface IHomeTabView
{
    /// <summary>
    /// The main window passes a search keyword to the tab.
    /// </summary>
    void SetKeyword(string keyword);
    /// <summary>
    /// The tab raises status text for the main window to show.
    /// </summary>
    event EventHandler<string>? StatusChanged;

    /// <summary>注入主窗口的内置对话框容器，供使用对话框的 Tab 控件使用。</summary>
    void AttachDialogHost(IDialogHost host);
}
