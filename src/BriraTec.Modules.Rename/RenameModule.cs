/*
 * Registers itself as the host's batch rename service on Initialize and supplies the main panel
 * and home card. It opens windows in two ways: a single reused window, and a modal window owned by
 * the caller and preloaded with files. FeatureGate.Ensure guards both, and nothing opens when it
 * returns false.
 */
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Rename;

/// <summary>
/// 批量重命名模块。
/// </summary>
[BriraTecModule("rename", "批量重命名", "文件加前后缀、日期、序号、替换，可撤销", "0.1.0", 100, Order = 4)]
public sealed class RenameModule : ModuleBase, IBatchRenameService, IHomeCardProvider, IWindowModule
{
    private IModuleHost _host = null!;
    private RenameWindow? _window;

    public override void Initialize(IModuleHost host)
    {
        _host = host;
        host.BatchRename = this;
    }

    public override object CreateMainView() => new RenamePanel(_host.DataDirectory);

    /// <summary>窗口化入口；重复打开时复用同一窗口。</summary>
    public void OpenWindow(IModuleHost host)
    {
        // Keeps the host given to Initialize; the passed host is used only if none was set.
        _host ??= host;
        if (!FeatureGate.Ensure("rename", System.Windows.Application.Current?.MainWindow)) return;
        // An open window is restored and brought forward instead of creating a second one.
        if (_window is { IsLoaded: true })
        {
            if (_window.WindowState == System.Windows.WindowState.Minimized)
                _window.WindowState = System.Windows.WindowState.Normal;
            _window.Activate();
            return;
        }

        _window = new RenameWindow(_host.DataDirectory, () => _host?.ShowMainWindow())
        {
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
        };
        // Clearing the field on close lets the next call build a fresh window.
        _window.Closed += (_, _) => _window = null;
        _window.Show();
    }

    public HomeCardInfo GetHomeCard() =>
        new("🔄", "批量重命名", "批量改名，可撤销", 3, "#FFEC4899", "文件", "", "");

    public void Open(IEnumerable<string> filePaths, System.Windows.Window owner)
    {
        if (!FeatureGate.Ensure("rename", owner)) return;
        // Each call makes a new window that is not stored in _window and has no show-main-window
        // callback.
        var window = new RenameWindow(_host.DataDirectory, null) { Owner = owner };
        window.Panel.AddFiles(filePaths);
        window.ShowDialog();
    }
}
