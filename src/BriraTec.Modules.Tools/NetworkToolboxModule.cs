/*
 * Registers the network toolbox with the host. At startup it binds the "nettools.open" hotkey; it
 * also supplies a home card and opens a single toolbox window on demand. OpenWindow reuses the
 * window while it is loaded, restoring it if minimized. The Closed handler clears the reference,
 * so the next call creates a fresh window.
 */
using System.Windows;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Tools;

/// <summary>
/// 网络工具箱模块：把本机的网络状态翻成人话。
///
/// 全部走系统自带命令（netstat / arp）和 .NET 自带的网络 API（Ping / Dns / NetworkInterface），不装任何第三方包。
///
/// ⚠ 扫描: 局域网扫描会对同网段的 254 个 IP 各发一个 ping。开着防火墙的设备可能扫不到，是正常现象。
/// </summary>
[BriraTecModule("nettools", "网络工具箱", "本机网络概览 / 端口占用 / 连通性诊断 / 局域网设备", "1.0.0", 100, Order = 9)]
public sealed class NetworkToolboxModule : ModuleBase, IHomeCardProvider, IWindowModule
{
    private IModuleHost? _host;
    private NetworkToolboxWindow? _window;

    public override void Initialize(IModuleHost host)
    {
        _host = host;
        host.Hotkeys.Register("nettools.open", "网络工具箱");
        // The handler checks the id, so presses of other hotkeys raised on the same event are
        // ignored.
        host.Hotkeys.HotkeyPressed += (_, e) =>
        {
            if (e.HotkeyId == "nettools.open") OpenWindow(host);
        };
    }

    public override object? CreateMainView() => null;

    public HomeCardInfo GetHomeCard() => new(
        Icon: "🛰",
        Title: "网络工具箱",
        Description: "看网卡 / 查端口占用 / 连通性诊断 / 局域网设备",
        Order: 9,
        Color: "#FF10B981",
        Category: "系统",
        Hotkey: "",
        Glyph: "");

    public void OpenWindow(IModuleHost host)
    {
        _host ??= host;
        if (_window is { IsLoaded: true })
        {
            if (_window.WindowState == WindowState.Minimized)
                _window.WindowState = WindowState.Normal;
            _window.Activate();
            return;
        }

        // The window receives host.ShowMainWindow as a delegate it can call later.
        _window = new NetworkToolboxWindow(host.ShowMainWindow);
        _window.Closed += (_, _) => _window = null;
        _window.Show();
        _window.Activate();
    }
}
