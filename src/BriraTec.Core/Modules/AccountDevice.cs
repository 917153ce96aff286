/*
 * Plain data shapes for a user's registered devices. Each entry holds identity, platform, app
 * version, last IP, login times and revoked/current flags, and a list wrapper carries the device
 * limit.
 */
namespace BriraTec.Core.Modules;

public sealed class AccountDevice
{
    public string DeviceId { get; set; } = "";

    public string DeviceName { get; set; } = "";

    /// <summary>Windows | macOS | Linux | Android | iOS | harmony | Web</summary>
    public string Os { get; set; } = "";

    public string AppVersion { get; set; } = "";

    public string LastIp { get; set; } = "";

    public DateTime? FirstLoginAt { get; set; }

    public DateTime? LastSeenAt { get; set; }

    public bool Revoked { get; set; }

    /// <summary>是否为当前正在使用的设备（后端在设备列表接口返回）。</summary>
    public bool Current { get; set; }
}

public sealed class AccountDeviceList
{
    /// <summary>
    /// Stays 3 when the source gives no value.
    /// </summary>
    public int Limit { get; set; } = 3;

    public List<AccountDevice> Items { get; set; } = [];
}
