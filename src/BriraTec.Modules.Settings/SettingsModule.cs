/*
 * Registers a settings module that keeps the host from Initialize and builds a SettingsPanel with
 * it when asked for its main view.
 */
using System.Windows;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Settings;

[BriraTecModule(
    id: "settings",
    name: "设置",
    description: "热键与基础设置",
    version: "0.1.0",
    order: 100,
    Order = 99)]
public sealed class SettingsModule : ModuleBase
{
    private IModuleHost? _host;

    public override void Initialize(IModuleHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Call Initialize first, or _host is still null here.
    /// </summary>
    public override object CreateMainView() => new SettingsPanel(_host!);
}
