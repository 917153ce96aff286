namespace BriraTec.Modules.Tools;

/// <summary>One adapter in the overview; a value the system doesn't give shows "—".</summary>
public sealed class AdapterRow
{
    public string Name { get; init; } = "—";
    public string Status { get; init; } = "—";
    public string Type { get; init; } = "—";
    public string Ipv4 { get; init; } = "—";
    public string Mask { get; init; } = "—";
    public string Gateway { get; init; } = "—";
    public string Dns { get; init; } = "—";
    public string Mac { get; init; } = "—";
    public string Speed { get; init; } = "—";
}

/// <summary>One netstat line; LocalPort is the sort key (-1 when the endpoint has no port).</summary>
public sealed class PortRow
{
    public string Protocol { get; init; } = "—";
    public string Local { get; init; } = "—";
    public string Remote { get; init; } = "—";
    public string State { get; init; } = "—";
    public string Pid { get; init; } = "—";
    public int LocalPort { get; init; }
    public string Process { get; set; } = "—";
}

/// <summary>One device that answered the LAN ping; Mac and Host are filled in afterwards from ARP and reverse DNS.</summary>
public sealed class LanRow
{
    public string Ip { get; init; } = "—";
    public string Delay { get; init; } = "—";
    public string Mac { get; set; } = "—";
    public string Host { get; set; } = "—";
}
