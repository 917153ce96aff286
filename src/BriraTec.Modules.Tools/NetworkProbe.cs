/*
 * Collects local network information for display, using .NET network APIs and the text output of
 * netstat.exe and arp.exe. Each public method stands alone and returns either rows or a
 * ready-to-show text report. Failures of single pings, lookups and commands are written into the
 * report or become "—" placeholders instead of being thrown. The LAN scan chains several of them:
 * LocalIpv4 picks the subnet, parallel pings find live hosts, ArpAsync adds MAC addresses and
 * reverse DNS adds host names. RunAsync is the shared helper that captures a command's output.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace BriraTec.Modules.Tools;

/// <summary>本机网络探针：网卡清单、端口占用、连通性诊断、局域网设备扫描。全部用系统自带命令，零依赖。</summary>
internal static class NetworkProbe
{
    #region 网卡

    /// <summary>
    /// Builds one row per interface, including interfaces that are down and loopback ones; each row
    /// takes only the first IPv4 unicast address and the first IPv4 gateway, and missing values
    /// become "—".
    /// </summary>
    public static List<AdapterRow> Adapters()
    {
        var rows = new List<AdapterRow>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var props = nic.GetIPProperties();
            var ipv4 = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            var gw = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
            var dns = props.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
            // An empty byte array, as on loopback, shows "—"; otherwise the bytes become
            // colon-separated hex pairs such as 00:1A:2B:3C:4D:5E. Speed is in bits per second, so
            // 1_000_000_000 shows as "1000 Mbps".
            var mac = nic.GetPhysicalAddress().GetAddressBytes();
            rows.Add(new AdapterRow
            {
                Name = nic.Name,
                Status = nic.OperationalStatus == OperationalStatus.Up ? "已连接" : nic.OperationalStatus == OperationalStatus.Down ? "未连接" : nic.OperationalStatus.ToString(),
                Type = nic.NetworkInterfaceType.ToString(),
                Ipv4 = ipv4?.Address.ToString() ?? "—",
                Mask = MaskText(ipv4?.IPv4Mask),
                Gateway = gw?.Address.ToString() ?? "—",
                Dns = dns.Count > 0 ? string.Join(", ", dns) : "—",
                Mac = mac is { Length: > 0 } ? string.Join(":", mac.Select(b => b.ToString("X2"))) : "—",
                Speed = nic.Speed > 0 ? $"{Math.Round(nic.Speed / 1_000_000.0)} Mbps" : "—",
            });
        }
        // Connected adapters come first, because true sorts above false in descending order; ties
        // are then ordered by name using the current culture.
        return rows.OrderByDescending(r => r.Status == "已连接").ThenBy(r => r.Name, StringComparer.CurrentCulture).ToList();
    }

    private static string MaskText(IPAddress? mask) => mask?.ToString() ?? "—";

    /// <summary>第一块已联网、有 IPv4 的网卡——局域网扫描的落点。没有就返回 null。</summary>
    public static (IPAddress ip, IPAddress mask)? LocalIpv4()
    {
        // Returns the first match in enumeration order, skipping adapters that are not Up and
        // loopback ones; an address without a mask is also skipped, because the scan needs the
        // mask.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            var uni = nic.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask != null);
            if (uni != null)
                return (uni.Address, uni.IPv4Mask!);
        }
        return null;
    }
    #endregion

    #region 端口 / 连接

    /// <summary>
    /// Runs netstat -ano and turns each TCP or UDP line into a row; header lines and other lines
    /// fail the protocol check and are skipped. Process names are looked up by PID through a cache
    /// that lasts only for this call.
    /// </summary>
    public static async Task<List<PortRow>> PortsAsync()
    {
        var raw = await RunAsync("netstat.exe", "-ano");
        var rows = new List<PortRow>();
        var procCache = new Dictionary<int, string>();
        foreach (var lineRaw in raw.Split('\n'))
        {
            var line = lineRaw.Trim();
            if (line.Length == 0) continue;
            var parts = Regex.Split(line, @"\s+");
            if (parts.Length < 4) continue;
            var proto = parts[0].ToUpperInvariant();
            if (proto != "TCP" && proto != "UDP") continue;
            bool tcp = proto == "TCP";
            var local = parts[1];
            var remote = parts[2];
            var state = tcp && parts.Length >= 5 ? parts[3] : "—";
            // A TCP row with fewer than five parts gets an empty PID, which fails int.TryParse and
            // leaves Process as "—".
            var pidText = tcp ? (parts.Length >= 5 ? parts[4] : "") : parts[^1];
            var row = new PortRow
            {
                Protocol = proto,
                Local = local,
                Remote = tcp ? remote : "*:*",
                State = state,
                Pid = pidText,
                LocalPort = ExtractPort(local),
            };
            row.Process = int.TryParse(pidText, out var pid) ? ResolveProcess(pid, procCache) : "—";
            rows.Add(row);
        }
        // Listening sockets come first, then rows are ordered by local port; a row whose port
        // could not be read has -1 and sorts first in its group.
        return rows.OrderByDescending(r => r.State.Equals("LISTENING", StringComparison.OrdinalIgnoreCase))
                   .ThenBy(r => r.LocalPort).ToList();
    }

    /// <summary>
    /// Uses the last colon, so an IPv6 endpoint such as "[::]:135" still gives 135; "*:*" leaves
    /// "*", which does not parse and gives -1.
    /// </summary>
    private static int ExtractPort(string endpoint)
    {
        int i = endpoint.LastIndexOf(':');
        return i >= 0 && int.TryParse(endpoint[(i + 1)..], out var p) ? p : -1;
    }

    /// <summary>系统进程（csrss、svchost）里会反复出现——缓存名字，不反复查句柄。</summary>
    private static string ResolveProcess(int pid, Dictionary<int, string> cache)
    {
        // Failures are cached too, so a PID that cannot be opened is tried only once per netstat
        // pass.
        if (cache.TryGetValue(pid, out var name)) return name;
        try
        {
            using var proc = Process.GetProcessById(pid);
            name = proc.ProcessName;
        }
        catch
        {
            // The process may have exited or be inaccessible; either way the row shows "—".
            name = "—";
        }
        cache[pid] = name;
        return name;
    }
    #endregion

    #region 连通性诊断

    /// <summary>
    /// Sends count pings one after another with a 2000 ms timeout each; a non-Success reply and a
    /// thrown exception both count as lost.
    /// </summary>
    public static async Task<string> PingAsync(string host, int count = 4)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"正在 Ping {host}（{count} 次）：");
        var times = new List<long>();
        int lost = 0;
        using var ping = new Ping();
        for (int i = 0; i < count; i++)
        {
            try
            {
                var reply = await ping.SendPingAsync(host, 2000);
                if (reply.Status == IPStatus.Success)
                {
                    times.Add(reply.RoundtripTime);
                    // A reply's Options can be null, and then TTL is printed as 0.
                    builder.AppendLine($"  来自 {reply.Address} 的回复：时间 {reply.RoundtripTime} ms  TTL={reply.Options?.Ttl ?? 0}");
                }
                else
                {
                    lost++;
                    builder.AppendLine($"  请求失败：{reply.Status}");
                }
            }
            catch (Exception ex)
            {
                lost++;
                builder.AppendLine($"  请求失败：{ex.Message}");
            }
            // Pauses between pings but not after the last one.
            if (i < count - 1) await Task.Delay(220);
        }
        builder.AppendLine();
        // Statistics need at least one reply. For example, times of 10, 14 and 13 ms give min 10,
        // max 14 and average 12 (12.33 rounded).
        if (times.Count > 0)
        {
            builder.AppendLine($"{host} 的 Ping 统计：");
            builder.AppendLine($"  发送 = {count}，接收 = {times.Count}，丢失 = {lost}");
            builder.AppendLine($"  最短 = {times.Min()} ms，最长 = {times.Max()} ms，平均 = {Math.Round(times.Average())} ms");
        }
        else
        {
            builder.AppendLine($"{host} 完全无响应（对方可能开了防火墙，或 IP 不存在）。");
        }
        return builder.ToString();
    }

    /// <summary>
    /// The forward lookup is written first; a failure there does not stop the reverse lookup below.
    /// </summary>
    public static async Task<string> DnsAsync(string host)
    {
        var builder = new StringBuilder();
        try
        {
            var addrs = await Dns.GetHostAddressesAsync(host);
            builder.AppendLine($"解析 {host}：");
            if (addrs.Length == 0) builder.AppendLine("  （没有结果）");
            foreach (var a in addrs)
                builder.AppendLine($"  {a}   ({a.AddressFamily})");
        }
        catch (Exception ex)
        {
            builder.AppendLine($"解析 {host} 失败：{ex.Message}");
        }
        // 输入的是 IP 时顺手做一次反向解析
        if (IPAddress.TryParse(host, out var ip))
        {
            try
            {
                var entry = await Dns.GetHostEntryAsync(ip);
                builder.AppendLine($"反向解析 {host}：{entry.HostName}");
            }
            catch (Exception ex)
            {
                builder.AppendLine($"反向解析 {host} 失败：{ex.Message}");
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Races the connect against Task.Delay(timeoutMs); whichever finishes first decides between
    /// the timeout message and awaiting the connect.
    /// </summary>
    public static async Task<string> TcpAsync(string host, int port, int timeoutMs = 3000)
    {
        using var client = new TcpClient();
        var sw = Stopwatch.StartNew();
        try
        {
            var task = client.ConnectAsync(host, port);
            var done = await Task.WhenAny(task, Task.Delay(timeoutMs));
            sw.Stop();
            if (done != task)
                return $"{host}:{port} 连接超时（>{timeoutMs} ms）";
            // Awaiting the finished task rethrows a connection error, such as a refusal, into the
            // catch below, which reports the elapsed time.
            await task;
            return $"{host}:{port} 可以连接，耗时 {sw.ElapsedMilliseconds} ms";
        }
        catch (Exception ex)
        {
            sw.Stop();
            return $"{host}:{port} 连接失败：{ex.Message}（{sw.ElapsedMilliseconds} ms）";
        }
    }

    /// <summary>逐跳打印路由。每一跳向目标发一个小 Ping，TTL 从 1 开始往外爬——
    /// 中间路由器回 TtlExpired，最后到达目标那一跳回 Success。默认最多 15 跳，单跳超时 900 ms。</summary>
    public static async Task<string> TracertAsync(string host, int maxHops = 15)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"跟踪到 {host} 的路由，最多 {maxHops} 跳：");
        // 目标是域名时，先解析一次给个参照
        try
        {
            // Only an IPv4 result is shown; a failed lookup is ignored here, because the pings
            // below report their own errors.
            var resolved = (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (resolved != null)
                builder.AppendLine($"  （{host} 解析为 {resolved}）");
        }
        catch { }

        using var ping = new Ping();
        for (int ttl = 1; ttl <= maxHops; ttl++)
        {
            // The second argument sets don't-fragment. TTL grows by one on each pass, so each
            // router along the path answers in turn.
            var options = new PingOptions(ttl, true);
            PingReply reply;
            try
            {
                // Each hop sends a 32-byte zero payload with a 900 ms timeout; a thrown error is
                // printed and tracing moves on to the next TTL.
                reply = await ping.SendPingAsync(host, 900, new byte[32], options);
            }
            catch (Exception ex)
            {
                builder.AppendLine($"  {ttl,2}  失败：{ex.Message}");
                continue;
            }
            if (reply.Status == IPStatus.Success)
            {
                builder.AppendLine($"  {ttl,2}  {reply.Address}    {reply.RoundtripTime} ms   ← 已到达");
                break;
            }
            // Any other status, or an expiry without an address, is shown as a timed-out hop.
            if (reply.Status == IPStatus.TtlExpired && reply.Address != null)
            {
                builder.AppendLine($"  {ttl,2}  {reply.Address}    {reply.RoundtripTime} ms");
            }
            else
            {
                builder.AppendLine($"  {ttl,2}  请求超时（{reply.Status}）");
            }
        }
        return builder.ToString();
    }

    #endregion

    #region 局域网

    /// <summary>解析 arp -a 里的 IPv4 → MAC。*-* 那种没解析出来的自然不会命中正则，直接丢掉。</summary>
    public static async Task<Dictionary<string, string>> ArpAsync()
    {
        var raw = await RunAsync("arp.exe", "-a");
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var rx = new Regex(@"(\d{1,3}(?:\.\d{1,3}){3})\s+([0-9a-fA-F]{2}(?:-[0-9a-fA-F]{2}){5})");
        foreach (Match m in rx.Matches(raw))
            map[m.Groups[1].Value] = m.Groups[2].Value.Replace('-', ':').ToUpperInvariant();
        return map;
    }

    /// <summary>扫本机所在子网的 254 个 IP——同时发 ping、再读 ARP 表找每个 IP 对应的 MAC。
    /// 信号来自两个端：ping 成功 = 设备真的在；ARP 表里有 = 这个 IP 最近跟本机说过话。</summary>
    public static async Task<List<LanRow>> ScanLanAsync(IProgress<int>? progress = null, int timeoutMs = 700)
    {
        // Without an up, non-loopback adapter that has an IPv4 address and mask, the scan returns
        // an empty list.
        var local = LocalIpv4();
        if (local is not { } found) return new List<LanRow>();
        var (ip, mask) = found;
        var ipBytes = ip.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        var targets = new List<IPAddress>();
        for (int n = 1; n <= 254; n++)
        {
            var candidate = new byte[] { ipBytes[0], ipBytes[1], ipBytes[2], (byte)n };
            bool sameSubnet = true;
            for (int k = 0; k < 4; k++)
                if ((candidate[k] & maskBytes[k]) != (ipBytes[k] & maskBytes[k])) { sameSubnet = false; break; }
            if (sameSubnet)
                targets.Add(new IPAddress(candidate));
        }
        var results = new List<LanRow>();
        int done = 0;
        // 并发上限 48：扫 254 个主机，并发太高会让本机网卡的出站队列打满，反而变慢
        using var gate = new SemaphoreSlim(48);
        // Every target gets its own task and its own Ping instance, but the semaphore lets only 48
        // of them ping at once.
        await Task.WhenAll(targets.Select(async target =>
        {
            await gate.WaitAsync();
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(target, timeoutMs);
                if (reply.Status == IPStatus.Success)
                {
                    var row = new LanRow { Ip = target.ToString(), Delay = $"{reply.RoundtripTime} ms" };
                    // The lambdas complete on different threads, so additions to the shared list
                    // are locked.
                    lock (results) results.Add(row);
                }
            }
            catch { }
            finally
            {
                gate.Release();
                // Progress is reported for every target whatever the outcome, in whole percent:
                // the 127th of 254 targets to finish reports 50.
                progress?.Report(Interlocked.Increment(ref done) * 100 / Math.Max(1, targets.Count));
            }
        }));

        // The ARP table is read after all pings finish, so it includes entries the pings just
        // created.
        var arp = await ArpAsync();
        foreach (var row in results)
            if (arp.TryGetValue(row.Ip, out var mac))
                row.Mac = mac;

        // Results are sorted by the last octet only.
        var ordered = results.OrderBy(r => IPAddress.Parse(r.Ip).GetAddressBytes()[3]).ToList();
        // Reverse lookups run one at a time and only for the first 16 hosts in that order; a host
        // name equal to the IP adds nothing and is skipped.
        foreach (var row in ordered.Take(16))
        {
            try
            {
                var entry = await Dns.GetHostEntryAsync(row.Ip);
                if (!string.IsNullOrWhiteSpace(entry.HostName) && entry.HostName != row.Ip)
                    row.Host = entry.HostName;
            }
            catch { }
        }
        return ordered;
    }

    #endregion

    #region 进程运行

    /// <summary>
    /// Starts the command hidden, with both streams redirected and decoded as ASCII. Stdout is
    /// returned when it is non-empty, otherwise stderr; a failure to start becomes an error message
    /// instead of an exception.
    /// </summary>
    private static async Task<string> RunAsync(string fileName, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.ASCII,
                StandardErrorEncoding = Encoding.ASCII,
            };
            using var process = Process.Start(psi);
            // Process.Start can return null when no new process is started; callers then get an
            // empty string and parse nothing.
            if (process == null) return "";
            var output = await process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return output.Length > 0 ? output : error;
        }
        catch (Exception ex)
        {
            return $"执行 {fileName} 失败：{ex.Message}";
        }
    }
    #endregion
}
