/*
 * Tests two tool services. NetworkProbe runs only against loopback; the tests check the text lines
 * it returns for TCP, ping and DNS, and its adapter list. PowerScheduleService is checked for its
 * fixed +8 offset and its action names. It is also checked for its JSON file of pending schedules,
 * which drops past entries and sorts by time, and for failing without changes when the task
 * scheduler cannot be reached.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BriraTec.Modules.Tools;

namespace BriraTec.Tests.Tools;

/// <summary>Only 127.0.0.0/8 and localhost: never the LAN scan, never a public host.</summary>
public class NetworkProbeTests
{
    [Fact]
    public async Task TcpToALoopbackPortIsOpenWithAListenerAndRefusedWithout()
    {
        // Port 0 lets the system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            Assert.StartsWith($"127.0.0.1:{port} 可以连接", await NetworkProbe.TcpAsync("127.0.0.1", port));
        }
        finally
        {
            listener.Stop();
        }

        // After Stop nothing listens, so the same port is refused.
        Assert.StartsWith($"127.0.0.1:{port} 连接失败", await NetworkProbe.TcpAsync("127.0.0.1", port));
    }

    [Fact]
    public async Task PingAndDnsOfLoopbackGiveTheirResultLines()
    {
        var ping = await NetworkProbe.PingAsync("127.0.0.1", 2);
        Assert.Contains("来自 127.0.0.1 的回复", ping);
        // Both pings to loopback must come back.
        Assert.Contains("发送 = 2，接收 = 2，丢失 = 0", ping);

        var dns = await NetworkProbe.DnsAsync("localhost");
        Assert.StartsWith("解析 localhost：", dns);
        // "(InterNetwork" also matches InterNetworkV6, so either address family passes.
        Assert.Matches(@"  (127\.0\.0\.1|::1)   \(InterNetwork", dns);
    }

    [Fact]
    public void AdaptersListTheLoopbackWithItsAddress()
    {
        // Assert.Single fails unless exactly one adapter reports the Loopback type.
        var loopback = Assert.Single(NetworkProbe.Adapters(), r => r.Type == "Loopback");
        Assert.Equal("127.0.0.1", loopback.Ipv4);
        Assert.Equal("255.0.0.0", loopback.Mask);
    }
}

public class PowerScheduleTests
{
    private static readonly TimeSpan Beijing = TimeSpan.FromHours(8);

    /// <summary>
    /// Writes the file directly with default JsonSerializer settings, bypassing the service.
    /// </summary>
    private static void WriteSchedules(string dataDirectory, params PowerSchedule[] items) =>
        File.WriteAllText(Path.Combine(dataDirectory, "power-schedules.json"), JsonSerializer.Serialize(items));

    [Fact]
    public void BeijingTimesAreAtPlusEightWhateverTheZoneOrKind()
    {
        foreach (var kind in new[] { DateTimeKind.Local, DateTimeKind.Utc, DateTimeKind.Unspecified })
        {
            // Only the date part is taken, whatever the Kind, and its time is replaced, so 23:59
            // with 00:30 gives 00:30 of the same day, not the next.
            var at = PowerScheduleService.FromBeijing(new DateTime(2026, 12, 31, 23, 59, 0, kind), new TimeOnly(0, 30));
            Assert.Equal((new DateTime(2026, 12, 31, 0, 30, 0), Beijing), (at.DateTime, at.Offset));
        }

        var now = PowerScheduleService.NowInBeijing();
        Assert.Equal(Beijing, now.Offset);
        // The offset only changes how the time reads; the instant must match UtcNow within five
        // seconds.
        Assert.True((now - DateTimeOffset.UtcNow).Duration() < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void ActionsStartWithSleepAndShowTheirChineseNames()
    {
        // Sleep is the zero value.
        Assert.Equal(PowerActionKind.Sleep, default);
        // GetValues yields declaration order, so this fixes both the order and the three names.
        Assert.Equal(["睡眠", "关机", "重启"], Enum.GetValues<PowerActionKind>().Select(PowerScheduleService.DisplayAction));
    }

    [Fact]
    public void SavedSchedulesListSoonestFirstAndPastOnesAreDroppedFromTheFile()
    {
        using var host = new TestHost();
        var now = DateTimeOffset.UtcNow;
        var later = new PowerSchedule("later", now.AddHours(2), PowerActionKind.Restart);
        // Stored at +8 while later is at UTC, so sorting must compare instants, not clock
        // readings.
        var sooner = new PowerSchedule("sooner", now.AddHours(1).ToOffset(Beijing), PowerActionKind.Shutdown);
        WriteSchedules(host.DataDirectory, later, new PowerSchedule("past", now.AddMinutes(-1), PowerActionKind.Sleep), sooner);

        // Listing drops the past entry and puts sooner before later, though the file holds later
        // first.
        Assert.Equal([sooner, later], new PowerScheduleService(host.DataDirectory).List());
        // Listing rewrote the file without the past entry.
        Assert.DoesNotContain("past", File.ReadAllText(Path.Combine(host.DataDirectory, "power-schedules.json")));
        // A second service over the rewritten file lists the same two.
        Assert.Equal([sooner, later], new PowerScheduleService(host.DataDirectory).List());
    }

    [Fact]
    public async Task WithoutTheTaskSchedulerCreateAndCancelThrowAMessageAndChangeNothing()
    {
        // 在 Windows 上这会真的写进任务计划
        if (OperatingSystem.IsWindows()) return;
        using var host = new TestHost();
        var service = new PowerScheduleService(host.DataDirectory);

        // Creating must throw, and no schedule is stored.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.CreateAsync(PowerScheduleService.NowInBeijing().AddHours(1), PowerActionKind.Shutdown));
        Assert.StartsWith("无法连接 Windows 任务计划", error.Message);
        Assert.Empty(service.List());

        var pending = new PowerSchedule("kept", DateTimeOffset.UtcNow.AddHours(1), PowerActionKind.Sleep);
        WriteSchedules(host.DataDirectory, pending);
        // Cancelling fails the same way and keeps the pending entry.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CancelAsync(pending));
        Assert.Equal([pending], service.List());
    }
}
