/*
 * Drives AccountModule against an in-process account server, covering sign-up and login,
 * membership, profile and password changes, devices, a saved token checked at start, server
 * addresses and error reports. xunit gives the class one AccountServerFixture, so all tests share
 * one server and one AccountStore, and tests that register use random names. Start saves the
 * server URL into the host's settings before Initialize, so a module talks to the fixture unless
 * it is given another address.
 */
using System.Net;
using System.Net.Sockets;
using BriraTec.Core.Diagnostics;
using BriraTec.Core.Modules;
using BriraTec.Core.Security;
using BriraTec.Modules.Account;
using BriraTec.Stubs.AccountServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace BriraTec.Tests.Account;

/// <summary>The account server stand-in, in-process on 127.0.0.1 with a free port.</summary>
public sealed class AccountServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, and warning-level logging keeps test output short.
    /// </summary>
    public WebApplication App { get; } =
        AccountServerApp.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    public string Url => App.Urls.First();
    public AccountStore Store => App.Services.GetRequiredService<AccountStore>();
    public Task InitializeAsync() => App.StartAsync();
    public Task DisposeAsync() => App.DisposeAsync().AsTask();

    /// <summary>A 127.0.0.1 address where nothing listens.</summary>
    public static string DeadUrl()
    {
        // Port 0 makes the OS hand out a free port, and stopping the listener at once frees it
        // again, so the returned URL has no server behind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }
}

public class AccountJobTests(AccountServerFixture server) : IClassFixture<AccountServerFixture>
{
    private const string Password = "abc12345";
    private const string Phone = "13800000000";

    /// <summary>
    /// Fresh names keep tests on the shared server clear of the store's case-insensitive
    /// duplicate-name check, which answers 409.
    /// </summary>
    private static string NewName() => "u" + Guid.NewGuid().ToString("N")[..10];

    private AccountModule Start(TestHost host, string? serverUrl = null, AccountModule? module = null)
    {
        host.Settings.Set("account", "serverUrl", serverUrl ?? server.Url);
        module ??= new AccountModule();
        module.Initialize(host);
        return module;
    }

    /// <summary>
    /// The store's Register opens a session for the new user at once, so the returned module is
    /// already signed in.
    /// </summary>
    private async Task<(AccountModule Module, string Name)> RegisterAsync(TestHost host)
    {
        var module = Start(host);
        var name = NewName();
        Assert.StartsWith("注册成功", await module.RegisterAsync(name, Password, Phone));
        return (module, name);
    }

    [Fact]
    public async Task RegisterThenLogInAgainAfterLogout()
    {
        using var host = new TestHost();
        var (module, name) = await RegisterAsync(host);
        module.Logout();
        Assert.Equal(1, host.ReloginRequests);

        Assert.Equal("用户名或密码错误", await module.LoginAsync(name, "wrong-1"));
        Assert.True(module.NeedsLogin);
        // The store's Login would answer a blank name as a wrong name or password, so this text
        // comes from the module's own check.
        Assert.Equal("请输入用户名和密码", await module.LoginAsync("  ", Password));
        Assert.StartsWith("登录成功", await module.LoginAsync(name, Password));
        Assert.False(module.NeedsLogin);
        Assert.Equal(name, module.Username);
        // 注册时已给手机号：资料算完整，不再提示补全
        Assert.False(module.NeedsProfileCompletion);
    }

    [Fact]
    public async Task AnActivationCodeIsRefusedAndTheFeaturesStayFree()
    {
        using var host = new TestHost();
        var (module, _) = await RegisterAsync(host);

        // The store's Membership() always reports member false and plan NONE, so the module keeps
        // the free feature set.
        Assert.Equal("激活码无效或已被使用", await module.RedeemActivationCodeAsync("ABCD-EFGH"));
        Assert.False(module.LastActivationSucceeded);
        Assert.Equal("已同步", await module.RefreshAccountAsync());
        Assert.Equal("未开通", module.CurrentMembership.DisplayText);
        Assert.Equal(AccountFeatures.Free, module.Features);
    }

    [Fact]
    public async Task ARenameReplacesTheTokenAndMovesTheUsersFiles()
    {
        using var host = new TestHost();
        var (module, name) = await RegisterAsync(host);
        Assert.Equal(Phone, (await module.GetProfileAsync())!.Phone);
        string File(string user) => Path.Combine(host.DataDirectory, $"bookmarks.{user}.json");
        System.IO.File.WriteAllText(File(name), "[]");
        var token = module.Token;
        var newName = NewName();

        // A changed user name makes the store's UpdateProfile drop the old token and issue a new
        // one, so the module's token must change; the bookmarks file follows the new name.
        Assert.Equal("个人信息已更新", await module.UpdateProfileAsync(newName, Phone, "小明", "男", "2000-01-01", "北京"));
        Assert.NotEqual(token, module.Token);
        Assert.Equal(newName, module.Username);
        Assert.False(System.IO.File.Exists(File(name)));
        Assert.True(System.IO.File.Exists(File(newName)));
        Assert.False(module.NeedsProfileCompletion);

        // 新旧用户名的本地文件都在时，改名在调用服务器之前就被拒绝
        System.IO.File.WriteAllText(File(name), "[]");
        Assert.StartsWith("本机已存在", await module.UpdateProfileAsync(name, Phone, "小明", "男", "2000-01-01", "北京"));
        // The server still holds the first new name, so the refused rename never reached it.
        Assert.Equal(newName, (await module.GetProfileAsync())!.Username);
    }

    [Fact]
    public async Task ThePasswordRuleComesFirstAndAGoodChangeKeepsTheSession()
    {
        using var host = new TestHost();
        var (module, name) = await RegisterAsync(host);
        const string rule = "新密码至少 8 位，且同时包含字母和数字";
        // 当前密码错误本会被服务器拒绝：规则提示说明没有发出请求
        Assert.Equal(rule, await module.ChangePasswordAsync("wrong-1", "abcdefgh"));
        Assert.Equal(rule, await module.ChangePasswordAsync("wrong-1", "12345678"));
        Assert.Equal(rule, await module.ChangePasswordAsync("wrong-1", "abc1234"));
        // "newpass99" passes the rule, so only this call reaches the store, which rejects the
        // wrong current password with 403.
        Assert.Equal("当前密码不正确", await module.ChangePasswordAsync("wrong-1", "newpass99"));
        var token = module.Token;

        // The store's ChangePassword swaps the session token, and the refresh that follows can
        // only succeed if the module took the new one.
        Assert.Equal("密码已修改", await module.ChangePasswordAsync(Password, "newpass99"));
        Assert.NotEqual(token, module.Token);
        Assert.Equal("已同步", await module.RefreshAccountAsync());
        module.Logout();
        Assert.StartsWith("登录成功", await module.LoginAsync(name, "newpass99"));
    }

    [Fact]
    public async Task DevicesMarkThisOneAndRevokingItSignsThisMachineOut()
    {
        using var first = new TestHost();
        var (_, name) = await RegisterAsync(first);
        using var host = new TestHost();
        // A second host signs in to the same account as a second device, which stays within
        // DeviceLimit's three.
        var module = Start(host);
        Assert.StartsWith("登录成功", await module.LoginAsync(name, Password));

        var list = await module.GetDevicesAsync();
        Assert.Equal(2, list!.Items.Count);
        Assert.Equal(module.DeviceId, Assert.Single(list.Items, d => d.Current).DeviceId);
        Assert.Equal("已下线其它 1 台设备", await module.RevokeOtherDevicesAsync());
        // Revoking the module's own device deletes the token it holds, so it signs out and asks
        // once for a new login.
        Assert.Equal("本机已下线，请重新登录", await module.RevokeDeviceAsync(module.DeviceId));
        Assert.False(module.IsLoggedIn);
        Assert.Equal(1, host.ReloginRequests);
    }

    [Fact]
    public async Task ATokenTheServerNoLongerKnowsEndsTheSessionAtStart()
    {
        using var host = new TestHost();
        // An encrypted token, a username and a fresh verification time make the module count as
        // logged in right after Initialize.
        host.Settings.Set("account", "token", SecretProtector.Protect("a-token-the-server-never-issued"));
        host.Settings.Set("account", "username", "ghost");
        host.Settings.Set("account", "verifiedAtUtc", DateTime.UtcNow.ToString("o"));
        var module = Start(host);
        Assert.True(module.IsLoggedIn);

        // Polls for up to 200 × 25 ms = 5 s. The store's Find gives null for a token it never
        // issued, so the module signs out and clears the saved token.
        for (var i = 0; i < 200 && host.ReloginRequests == 0; i++) await Task.Delay(25);
        Assert.Equal(1, host.ReloginRequests);
        Assert.False(module.IsLoggedIn);
        Assert.Equal("", host.Settings.Get("account", "token", ""));
    }

    [Fact]
    public async Task ADataFolderFromAnotherMachineStartsSignedOut()
    {
        using var host = new TestHost();
        var (module, name) = await RegisterAsync(host);
        // The saved token differs from the module's because it is kept encrypted, yet a new module
        // on the same settings reads the same token back.
        host.ReloadSettings();
        Assert.NotEqual(module.Token, host.Settings.Get("account", "token", ""));
        Assert.Equal(module.Token, Start(host).Token);

        // 不换设置实例：上一个模块的后台刷新正在写文件时，新实例可能读到半截的文件
        host.Settings.Set("account", "machineId", "another-machine");
        var moved = Start(host);
        Assert.False(moved.IsLoggedIn);
        Assert.Equal("为了账号安全，请在这台电脑上重新登录。", moved.LoginGateMessage);
        Assert.NotEqual(module.DeviceId, moved.DeviceId);

        // 指纹相同但令牌是别处加密的：读作未登录，不抛异常
        host.Settings.Set("account", "token", Convert.ToBase64String(new byte[48]));
        host.Settings.Set("account", "username", name);
        Assert.False(Start(host).IsLoggedIn);
    }

    [Fact]
    public async Task TheServerSettingIsReadAndAnUnreachableServerIsOffline()
    {
        using var host = new TestHost();
        // This address is swapped for DefaultServerUrl, which is also saved back to the settings.
        Assert.Equal(AccountModule.DefaultServerUrl, Start(host, "http://127.0.0.1:8080").ServerUrl);
        Assert.Equal(AccountModule.DefaultServerUrl, host.Settings.Get("account", "serverUrl", ""));

        // 不带信封的回复（404）和连不上的服务器都算离线
        var module = Start(host, server.Url + "/nowhere");
        Assert.Equal("无法连接服务器", await module.LoginAsync("someone", Password));
        Assert.False(module.IsOnline);
        Assert.StartsWith("无法连接服务器：", await Start(host, AccountServerFixture.DeadUrl()).LoginAsync("someone", Password));
    }

    [Fact]
    public async Task AnErrorReportReachesTheServerOrGivesFalse()
    {
        var message = "崩溃-" + Guid.NewGuid().ToString("N");
        Assert.True(await ErrorReporter.SendAsync(server.Url, "1.0.0", "dev", null, "crash", "test", message));
        lock (server.Store.ErrorReports)
            Assert.Contains(server.Store.ErrorReports, r => r.GetProperty("message").GetString() == message);

        Assert.False(await ErrorReporter.SendAsync(server.Url + "/nowhere", "1.0.0", "dev", null, "crash", "test", message));
        Assert.False(await ErrorReporter.SendAsync(AccountServerFixture.DeadUrl(), "1.0.0", "dev", null, "crash", "test", message));
    }
}
