using System.Windows;

namespace BriraTec.Modules.Search;

public partial class SearchWindow : Window
{
    private readonly SearchModule _module;

    public SearchWindow(SearchModule module)
    {
        InitializeComponent();
        _module = module;
        // Each window builds its own SearchPanel around the one shared module instance.
        PanelHost.Content = new SearchPanel(module);
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // 先显示主界面再关闭本窗口
        _module.Host?.ShowMainWindow();
        Close();
    }
}
