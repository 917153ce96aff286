/*
 * Drives a four-tab network window: SetActiveTab switches panel visibility and button colours, and
 * each tab's handlers hand the probing to NetworkProbe, then bind the returned rows to a list and
 * write summary text. A single _busy flag is checked first by the refresh, diagnostic and scan
 * handlers, so a second click while one of them is awaiting returns early. Port rows are cached in
 * _allPorts and filtered again locally on every keystroke without reading them again. Each copy
 * button formats the currently bound rows or the diagnostic log as text and passes it to Copy,
 * which retries the clipboard.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BriraTec.Modules.Tools;

/// <summary>
/// 网络工具箱：① 本机在线情况（只读，每张网卡都列出来）② 端口占用（netstat -ano）
/// ③ 网络诊断（ping / DNS 解析 / TCP 探测端口 / tracert 路径跟踪）
/// ④ 局域网设备（同网段 Ping + ARP 收集 IP/MAC/主机名，Ping 成功的开机）。
/// 只读信息 + 本机诊断，不修改任何网络设置；采集走后台线程。
/// </summary>
public partial class NetworkToolboxWindow : Window
{
    /// <summary>
    /// Invoked, when given, just before Close in OnBackClick; with null, Back only closes the
    /// window.
    /// </summary>
    private readonly Action? _onBack;
    /// <summary>
    /// Unfiltered port list from the last read; ApplyPortFilter always filters from this, and an
    /// empty list is what makes opening the ports tab start a read.
    /// </summary>
    private List<PortRow> _allPorts = new();
    /// <summary>
    /// Shared across all tabs rather than per tab, and cleared in finally blocks so an exception
    /// cannot leave it set.
    /// </summary>
    private bool _busy;

    public NetworkToolboxWindow(Action? onBack = null)
    {
        InitializeComponent();
        _onBack = onBack;
        HostBox.Text = "www.baidu.com";
        PortBox.Text = "443";
        // The first adapter read waits for Loaded, so the window is already shown while the probe
        // runs.
        Loaded += async (_, _) =>
        {
            SetActiveTab("overview");
            await LoadOverviewAsync();
        };
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        _onBack?.Invoke();
        Close();
    }

    private void OnTabOverviewClick(object sender, RoutedEventArgs e)
    {
        SetActiveTab("overview");
    }

    private void OnTabPortsClick(object sender, RoutedEventArgs e)
    {
        SetActiveTab("ports");
    }

    private void OnTabDiagClick(object sender, RoutedEventArgs e)
    {
        SetActiveTab("diag");
    }

    private void OnTabLanClick(object sender, RoutedEventArgs e)
    {
        SetActiveTab("lan");
    }

    private void SetActiveTab(string tab)
    {
        OverviewPanel.Visibility = tab == "overview" ? Visibility.Visible : Visibility.Collapsed;
        PortsPanel.Visibility = tab == "ports" ? Visibility.Visible : Visibility.Collapsed;
        DiagPanel.Visibility = tab == "diag" ? Visibility.Visible : Visibility.Collapsed;
        LanPanel.Visibility = tab == "lan" ? Visibility.Visible : Visibility.Collapsed;

        // Brushes are looked up by key on each call; FindResource throws if a key is absent from
        // the window and application resources.
        var active = (Brush)FindResource("AccentBrush");
        var normal = (Brush)FindResource("SurfaceAltBrush");
        foreach (var (button, name) in new[]
                 {
                     (TabOverviewButton, "overview"), (TabPortsButton, "ports"),
                     (TabDiagButton, "diag"), (TabLanButton, "lan")
                 })
        {
            var lit = name == tab;
            button.Background = lit ? active : normal;
            button.Foreground = lit ? Brushes.White : (Brush)FindResource("TextPrimary");
        }

        // Ports are read on the first visit only; once rows exist, returning to the tab keeps the
        // cached list until Refresh. If a read returned no rows, every visit reads again.
        if (tab == "ports" && _allPorts.Count == 0)
        {
            _ = LoadPortsAsync();
        }

        // The default branch counts whatever AdapterList holds, so before the first overview load
        // it reports 0 adapters.
        StatusText.Text = tab switch
        {
            "ports" => "端口占用来自 netstat -ano；进程名读不到时会显示「—」（系统进程需要管理员权限）。",
            "diag" => "诊断只读取结果，不会改动网络；域名解析走系统 DNS。",
            "lan" => "扫描方式：对同网段地址逐个 Ping + 读取 ARP 表，不会主动登录或探测对端服务。",
            _ => $"已读取 {(AdapterList.ItemsSource as List<AdapterRow>)?.Count ?? 0} 张网卡（{DateTime.Now:HH:mm:ss}）。只读信息，不会改动网络设置。"
        };
    }

    private async Task LoadOverviewAsync()
    {
        OverviewSummary.Text = "正在读取…";
        // Task.Run keeps the adapter probe off the UI thread; the await resumes on the UI thread,
        // so binding ItemsSource next is allowed.
        var rows = await Task.Run(NetworkProbe.Adapters);
        AdapterList.ItemsSource = rows;

        // The status, "—" and type strings must equal what NetworkProbe.Adapters writes, or no
        // adapter counts as connected. Loopback is always up, so it is left out of the count.
        var connected = rows.Where(r => r.Status == "已连接" && r.Ipv4 != "—" && r.Type != "Loopback").ToList();
        var ips = connected.Select(r => r.Ipv4).ToList();
        OverviewSummary.Text = connected.Count == 0
            ? $"本机名 {Dns.GetHostName()}：没有已连接的网络（笔记本可能没插网线也没连 Wi-Fi）"
            : $"本机名 {Dns.GetHostName()} · 内网 IP {(ips.Count > 0 ? string.Join(" / ", ips) : "—")} · 共 {rows.Count} 张网卡";
        StatusText.Text = $"已读取 {rows.Count} 张网卡（{DateTime.Now:HH:mm:ss}）。只读信息，不会改动网络设置。";
    }

    private async void OnRefreshOverviewClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            await LoadOverviewAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private void OnCopyOverviewClick(object sender, RoutedEventArgs e)
    {
        // Copies what is bound, so before the first load (ItemsSource null) it reports that there
        // is nothing to copy.
        var rows = AdapterList.ItemsSource as List<AdapterRow> ?? new List<AdapterRow>();
        if (rows.Count == 0)
        {
            StatusText.Text = "还没有可复制的内容。";
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"本机名：{Dns.GetHostName()}");
        sb.AppendLine($"时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        foreach (var r in rows)
        {
            sb.AppendLine($"[{r.Name}] {r.Status} / {r.Type}");
            sb.AppendLine($"  IPv4：{r.Ipv4}    掩码：{r.Mask}");
            sb.AppendLine($"  网关：{r.Gateway}    DNS：{r.Dns}");
            sb.AppendLine($"  MAC：{r.Mac}    速率：{r.Speed}");
        }

        Copy(sb.ToString(), "网络概览");
    }

    private async Task LoadPortsAsync()
    {
        PortsSummary.Text = "正在读取…";
        // The awaited result replaces the whole cache before the current filter text is applied to
        // it.
        _allPorts = await NetworkProbe.PortsAsync();
        ApplyPortFilter();
    }

    private async void OnRefreshPortsClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            await LoadPortsAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private void OnPortFilterChanged(object sender, TextChangedEventArgs e)
    {
        ApplyPortFilter();
    }

    private void ApplyPortFilter()
    {
        var words = PortFilter.Text.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var shown = words.Length == 0
            ? _allPorts
            : _allPorts.Where(row => words.All(word => Matches(row, word))).ToList();
        PortList.ItemsSource = shown;

        // Counted over the filtered rows, not the full cache.
        var listening = shown.Count(r => r.State.Equals("LISTENING", StringComparison.OrdinalIgnoreCase));
        PortsSummary.Text = words.Length == 0
            ? $"共 {shown.Count} 条连接，其中监听中 {listening} 条"
            : $"匹配 {shown.Count} 条（总共 {_allPorts.Count} 条）";
        StatusText.Text = "端口占用来自 netstat -ano；进程名读不到时会显示「—」（系统进程需要管理员权限）。";
    }

    /// <summary>
    /// Case-insensitive substring test against six columns; a word only has to occur in one of
    /// them.
    /// </summary>
    private static bool Matches(PortRow row, string word)
    {
        return row.Protocol.Contains(word, StringComparison.OrdinalIgnoreCase)
               || row.Local.Contains(word, StringComparison.OrdinalIgnoreCase)
               || row.Remote.Contains(word, StringComparison.OrdinalIgnoreCase)
               || row.State.Contains(word, StringComparison.OrdinalIgnoreCase)
               || row.Pid.Contains(word, StringComparison.OrdinalIgnoreCase)
               || row.Process.Contains(word, StringComparison.OrdinalIgnoreCase);
    }

    private void OnCopyPortsClick(object sender, RoutedEventArgs e)
    {
        var rows = PortList.ItemsSource as List<PortRow> ?? new List<PortRow>();
        if (rows.Count == 0)
        {
            StatusText.Text = "还没有可复制的内容。";
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"端口占用（{DateTime.Now:yyyy-MM-dd HH:mm:ss}，共 {rows.Count} 条）");
        foreach (var r in rows)
        {
            // Left-aligned fixed widths; a longer value pushes the following columns right instead
            // of being cut.
            sb.AppendLine($"{r.Protocol,-4} {r.Local,-24} {r.Remote,-24} {r.State,-14} {r.Pid,-7} {r.Process}");
        }

        Copy(sb.ToString(), "端口占用");
    }

    private async void OnPingClick(object sender, RoutedEventArgs e)
    {
        var host = HostBox.Text.Trim();
        if (host.Length == 0)
        {
            StatusText.Text = "先填要诊断的域名或 IP。";
            return;
        }

        // The probe is wrapped in a lambda so RunDiagAsync can refuse it while busy before any
        // work starts.
        await RunDiagAsync("Ping " + host, () => NetworkProbe.PingAsync(host, 4));
    }

    private async void OnDnsClick(object sender, RoutedEventArgs e)
    {
        var host = HostBox.Text.Trim();
        if (host.Length == 0)
        {
            StatusText.Text = "先填要解析的域名或 IP。";
            return;
        }

        await RunDiagAsync("DNS 解析 " + host, () => NetworkProbe.DnsAsync(host));
    }

    private async void OnTcpTestClick(object sender, RoutedEventArgs e)
    {
        var host = HostBox.Text.Trim();
        // Rejects an empty host, non-numeric text and out-of-range ports, so "0" and "70000" both
        // stop here.
        if (host.Length == 0 || !int.TryParse(PortBox.Text.Trim(), out var port) || port is <= 0 or > 65535)
        {
            StatusText.Text = "端口测试需要「域名/IP」+「端口」（1~65535）。";
            return;
        }

        await RunDiagAsync($"TCP 端口测试 {host}:{port}", () => NetworkProbe.TcpAsync(host, port, 3000));
    }

    private async void OnTracertClick(object sender, RoutedEventArgs e)
    {
        var host = HostBox.Text.Trim();
        if (host.Length == 0)
        {
            StatusText.Text = "先填要跟踪的域名或 IP。";
            return;
        }

        await RunDiagAsync("路由跟踪 " + host, () => NetworkProbe.TracertAsync(host, 15));
    }

    /// <summary>
    /// Writes a timestamped header, then either the result or the exception message, to the log.
    /// Exceptions from the probe land in the log instead of escaping the async void handlers.
    /// </summary>
    private async Task RunDiagAsync(string title, Func<Task<string>> action)
    {
        if (_busy)
        {
            StatusText.Text = "上一条诊断还在跑，等它结束再点。";
            return;
        }

        _busy = true;
        StatusText.Text = "正在执行：" + title + "…";
        LogBox.AppendText($"=== {title}   {DateTime.Now:HH:mm:ss} ===\r\n");
        LogBox.ScrollToEnd();
        try
        {
            var result = await action();
            LogBox.AppendText(result + "\r\n");
        }
        catch (Exception ex)
        {
            LogBox.AppendText("执行失败：" + ex.Message + "\r\n");
        }
        finally
        {
            // Cleared before the status update so a new diagnostic can start as soon as this one
            // ends.
            _busy = false;
            LogBox.ScrollToEnd();
            // Reported even when the probe failed; the failure itself appears only in the log.
            StatusText.Text = "执行完成：" + title;
        }
    }

    private void OnClearDiagClick(object sender, RoutedEventArgs e)
    {
        LogBox.Clear();
        StatusText.Text = "已清空诊断结果。";
    }

    private void OnCopyDiagClick(object sender, RoutedEventArgs e)
    {
        if (LogBox.Text.Length == 0)
        {
            StatusText.Text = "还没有可复制的内容。";
            return;
        }

        Copy(LogBox.Text, "诊断结果");
    }

    private async void OnScanLanClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            StatusText.Text = "上一轮扫描还在跑，等它结束再点。";
            return;
        }

        // Checked before _busy is set, so this early return leaves nothing to reset.
        var local = NetworkProbe.LocalIpv4();
        if (local is not { } ipInfo)
        {
            LanSummary.Text = "没有活动的内网网卡，先连上网络再扫。";
            return;
        }

        _busy = true;
        ScanButton.IsEnabled = false;
        LanSummary.Text = $"正在扫描 {ipInfo.Item1} 所在网段…";
        try
        {
            // A Progress created on the UI thread posts its callbacks back to that thread, so
            // reports from the scan may update LanSummary directly.
            var progress = new Progress<int>(percent => LanSummary.Text = $"正在扫描 {ipInfo.Item1} 所在网段… {percent}%");
            var rows = await NetworkProbe.ScanLanAsync(progress, 700);
            LanList.ItemsSource = rows;
            LanSummary.Text = rows.Count == 0
                ? $"网段里没有发现其它设备（本机 {ipInfo.Item1}）。"
                : $"发现 {rows.Count} 台在线设备（本机 {ipInfo.Item1}）。";
            StatusText.Text = "扫描方式：对同网段地址逐个 Ping + 读取 ARP 表，不会主动登录或探测对端服务。";
        }
        catch (Exception ex)
        {
            // A failed scan leaves the previous results bound in LanList and only changes the
            // summary.
            LanSummary.Text = "扫描失败：" + ex.Message;
        }
        finally
        {
            _busy = false;
            ScanButton.IsEnabled = true;
        }
    }

    private void OnCopyLanClick(object sender, RoutedEventArgs e)
    {
        var rows = LanList.ItemsSource as List<LanRow> ?? new List<LanRow>();
        if (rows.Count == 0)
        {
            StatusText.Text = "还没有可复制的内容，先点「扫描局域网」。";
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"局域网在线设备（{DateTime.Now:yyyy-MM-dd HH:mm:ss}，共 {rows.Count} 台）");
        // Tab-separated so the columns split when pasted into a spreadsheet.
        sb.AppendLine("IP 地址\tMAC 地址\t延迟\t设备名");
        foreach (var r in rows)
        {
            sb.AppendLine($"{r.Ip}\t{r.Mac}\t{r.Delay}\t{r.Host}");
        }

        Copy(sb.ToString(), "局域网设备");
    }

    private void Copy(string text, string what)
    {
        // Clipboard.SetText throws when another process holds the clipboard open; this tries three
        // times with 40 ms pauses on the UI thread, then reports failure.
        for (var i = 0; i < 3; i++)
        {
            try
            {
                Clipboard.SetText(text);
                StatusText.Text = "已复制" + what + "到剪贴板。";
                return;
            }
            catch
            {
                Thread.Sleep(40);
            }
        }

        StatusText.Text = "复制失败：剪贴板被别的程序占着，稍后再试。";
    }
}
