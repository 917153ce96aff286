using System.Windows;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Tools;

/// <summary>定时电源模块：首页卡片打开 ScheduledPowerWindow，按北京时间或延迟睡眠 / 关机 / 重启。</summary>
[BriraTecModule("power", "定时电源", "按北京时间或延迟定时睡眠 / 关机 / 重启", "1.0.0", 100, Order = 10)]
public sealed class ScheduledPowerModule : ModuleBase, IHomeCardProvider, IWindowModule
{
    private ScheduledPowerWindow? _window;

    // 没有热键也不提供服务：宿主只在打开窗口时用到，由 OpenWindow 传入
    public override void Initialize(IModuleHost host) { }

    public override object? CreateMainView() => null;

    public HomeCardInfo GetHomeCard() => new(
        Icon: "⏻",
        Title: "定时电源",
        Description: "按北京时间或延迟定时睡眠 / 关机 / 重启",
        Order: 10,
        Color: "#FFF59E0B",
        Category: "系统");

    /// <summary>At most one window, as in NetworkToolboxModule: a second call brings the open one back.</summary>
    public void OpenWindow(IModuleHost host)
    {
        if (_window is { IsLoaded: true })
        {
            if (_window.WindowState == WindowState.Minimized)
                _window.WindowState = WindowState.Normal;
            _window.Activate();
            return;
        }

        _window = new ScheduledPowerWindow(host);
        _window.Closed += (_, _) => _window = null;
        _window.Show();
        _window.Activate();
    }
}
