/*
 * Manages the signed-in account for the host: Initialize restores the session, membership, feature
 * list and profile from the "account" settings section, then keeps them in step with the account
 * server through AccountApiClient. Server calls mostly follow one pattern: a null response or an
 * exception marks the module offline, code 401 ends the session, any other non-zero code only
 * marks the server reachable and returns its message, and success marks the session verified and
 * applies the returned data. Applied data is written back to settings, so a later start can keep
 * working offline for up to seven days after the last verification. Initialize must run first,
 * because until then the client is null and every operation returns early. Three events tell
 * listeners when login state, membership or features change.
 */
using System.IO;
using System.Text.Json;
using BriraTec.Core.Modules;
using BriraTec.Core.Security;
using BriraTec.Core.Storage;

namespace BriraTec.Modules.Account;

[BriraTecModule("account", "账号会员", "登录、激活码与会员状态", "0.3.0", 100, Order = 3)]
public sealed class AccountModule : ModuleBase, IAccountService, IDisposable
{
    public const string DefaultServerUrl = "https://api.service.example";

    /// <summary>
    /// Keys under the "account" settings section. The token is stored through SecretProtector;
    /// membership, features and profile are stored as JSON, and the verification time as a
    /// round-trip "o" string.
    /// </summary>
    private const string KeyServerUrl = "serverUrl";
    private const string KeyToken = "token";
    private const string KeyUsername = "username";
    private const string KeyDeviceId = "deviceId";
    private const string KeyVerifiedAt = "verifiedAtUtc";
    private const string KeyFeatures = "features";
    private const string KeyBookmarkLimit = "bookmarkLimit";
    private const string KeyMembership = "membership";
    private const string KeyMachineId = "machineId";
    private const string KeyProfile = "profile";

    /// <summary>
    /// How long a stored session stays usable without a successful server call, measured from
    /// _verifiedAtUtc in IsOfflineExpired; a session last verified eight days ago needs login again
    /// even though the token is kept.
    /// </summary>
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    private IModuleHost? _host;
    private AccountApiClient? _client;
    private Timer? _versionReportTimer;
    private string _serverUrl = DefaultServerUrl;
    private string? _token;
    private string? _username;
    private string _deviceId = "";
    private DateTime _verifiedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Starts as the free list and is rebuilt by ApplyEntitlements whenever membership or server
    /// entitlements change.
    /// </summary>
    private IReadOnlyList<string> _features = AccountFeatures.Free;
    /// <summary>
    /// Zero for non-members; ApplyEntitlements raises it to 5000 for an active member when no
    /// positive limit was restored or sent.
    /// </summary>
    private int _bookmarkLimit;
    /// <summary>
    /// Starts optimistic and only changes after a server call; it feeds IsOnline and SyncEnabled
    /// and never clears the stored session by itself.
    /// </summary>
    private bool _online = true;
    /// <summary>
    /// Set only when the stored machine fingerprint differs from this machine's; ApplySession
    /// clears it after the next successful sign-in.
    /// </summary>
    private bool _machineChanged;
    private string _machineId = "";
    /// <summary>
    /// Null until restored or fetched; while logged in, a null profile makes NeedsProfileCompletion
    /// true.
    /// </summary>
    private AccountProfileInfo? _profile;

    internal IModuleHost? Host => _host;

    public IReadOnlyList<string> Features => _features;

    public int BookmarkLimit => _bookmarkLimit;

    /// <summary>服务器绑定的设备 ID。</summary>
    public string DeviceId => _deviceId;

    public string? Token => _token;

    public string ServerUrl => _serverUrl;

    public AccountModule()
    {
    }

    public MembershipInfo CurrentMembership { get; private set; } = MembershipInfo.None;

    public bool IsOnline => _online;

    public bool IsLoggedIn => !string.IsNullOrEmpty(_token);

    public string? Username => _username;

    /// <summary>
    /// True when logged in and the profile is missing or its ProfileComplete is false or null.
    /// </summary>
    public bool NeedsProfileCompletion => IsLoggedIn && _profile?.ProfileComplete != true;

    public string ProfileCompletionMessage =>
        NeedsProfileCompletion ? "请前往「账号与会员 → 账号」完善手机号和个人信息，以便后续找回或重置密码。" : "";

    public bool LastActivationSucceeded { get; private set; }

    public bool LastProfileUpdateSucceeded { get; private set; }

    public bool SyncEnabled => _online && IsLoggedIn && HasFeature("bookmarks");

    /// <summary>
    /// Having a token is not enough: a token whose last verification is older than OfflineGrace, or
    /// was never recorded, also requires login.
    /// </summary>
    public bool NeedsLogin => !IsLoggedIn || IsOfflineExpired;

    public string LoginGateMessage
    {
        get
        {
            // The machine-change message is checked first because the change also removed the
            // token, and it should win over the generic not-logged-in message.
            if (_machineChanged) return "为了账号安全，请在这台电脑上重新登录。";
            if (!IsLoggedIn) return "请先登录 BriraTec 账号后再使用。";
            if (IsOfflineExpired) return "登录状态已过期，请联网后重新登录。";
            return "";
        }
    }

    /// <summary>
    /// MinValue means never verified or cleared by ClearSession, so a restored token with no usable
    /// stored verification time counts as expired.
    /// </summary>
    private bool IsOfflineExpired =>
        _verifiedAtUtc == DateTime.MinValue || DateTime.UtcNow - _verifiedAtUtc > OfflineGrace;

    public event EventHandler? MembershipChanged;

    public event EventHandler? LoginStateChanged;

    public event EventHandler? FeaturesChanged;

    public override void Initialize(IModuleHost host)
    {
        _host = host;
        // Registers itself as the host's account service before reading any settings.
        host.Account = this;

        // 服务器地址取自设置（空值或旧的本地占位地址回退为默认地址）；仅在设置值不一致时回写一次。
        _serverUrl = NormalizeServerUrl(host.Settings.Get("account", KeyServerUrl, "") ?? "");
        // The raw setting is read again and compared with the normalized value, so settings are
        // written only when normalization changed something, for example an empty setting replaced
        // by the default URL.
        if (!string.Equals(host.Settings.Get("account", KeyServerUrl, ""), _serverUrl, StringComparison.Ordinal))
            host.Settings.Set("account", KeyServerUrl, _serverUrl);

        // The client is built once with the normalized URL; a later change to the setting takes
        // effect only on the next Initialize.
        _client = new AccountApiClient(_serverUrl);

        // 设备标识随设置持久化，缺失时生成新的标识。
        _deviceId = host.Settings.Get("account", KeyDeviceId, "");
        if (string.IsNullOrWhiteSpace(_deviceId))
        {
            _deviceId = Guid.NewGuid().ToString("N");
            host.Settings.Set("account", KeyDeviceId, _deviceId);
        }

        // 本机指纹：数据目录一旦换到另一台电脑，指纹对不上，登录态作废（防止拷贝目录复制授权）
        _machineId = MachineIdentity.Fingerprint;
        var savedMachineId = host.Settings.Get("account", KeyMachineId, "");
        // No saved fingerprint means this data directory is seen for the first time, so the
        // current one is simply recorded.
        if (savedMachineId.Length == 0)
        {
            host.Settings.Set("account", KeyMachineId, _machineId);
        }
        else if (!string.Equals(savedMachineId, _machineId, StringComparison.Ordinal))
        {
            // On a mismatch the session keys are removed and a new device ID is made, so the
            // server sees this computer as a new device. Stored features and bookmark limit stay,
            // but ApplyEntitlements below resets them because the membership now loads as None.
            host.Settings.Set("account", KeyMachineId, _machineId);
            host.Settings.Remove("account", KeyToken);
            host.Settings.Remove("account", KeyUsername);
            host.Settings.Remove("account", KeyVerifiedAt);
            host.Settings.Remove("account", KeyMembership);
            _deviceId = Guid.NewGuid().ToString("N");
            host.Settings.Set("account", KeyDeviceId, _deviceId);
            _machineChanged = true;
            host.Logger.Warn("数据目录来自另一台电脑（本机指纹不匹配）：已清空登录态并要求重新登录。");
        }

        // These reads come after the fingerprint check, so keys removed above are read as missing.
        _token = SecretProtector.Unprotect(host.Settings.Get("account", KeyToken, ""));
        _username = host.Settings.Get("account", KeyUsername, "");
        _verifiedAtUtc = ParseUtc(host.Settings.Get("account", KeyVerifiedAt, ""));
        _features = ParseFeatures(host.Settings.Get("account", KeyFeatures, ""));
        _bookmarkLimit = host.Settings.Get("account", KeyBookmarkLimit, 0);
        _profile = ParseProfile(host.Settings.Get("account", KeyProfile, ""));

        // Membership must be loaded before ApplyEntitlements, since entitlements are derived from
        // CurrentMembership; restored features survive only for an active member.
        LoadMembership();
        ApplyEntitlements();

        if (IsLoggedIn)
        {
            // Started without awaiting; both calls catch their own exceptions, and their results
            // reach listeners through the events.
            _ = RefreshAccountAsync();
            _ = ReportDeviceAsync();
        }

        // Every 30 minutes, first after 30 minutes, the device is reported again while logged in;
        // the callback runs on a thread-pool thread and the timer is disposed in Dispose.
        _versionReportTimer = new Timer(_ =>
        {
            if (IsLoggedIn) _ = ReportDeviceAsync();
        }, null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30));
    }

    public override object? CreateMainView() => new AccountPanel(this);

    public async Task<string> LoginAsync(string username, string password)
    {
        if (_client is null) return "账号服务未初始化";
        // The username is trimmed before sending but the password is sent exactly as typed.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return "请输入用户名和密码";

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the state changes and
            // events that follow run there, such as on a UI thread.
            var response = await _client.LoginAsync(username.Trim(), password, BuildDevice()).ConfigureAwait(true);
            if (response is null)
            {
                MarkOffline();
                return "无法连接服务器";
            }

            // The server answered, so it is reachable; the stored session is left as it was.
            if (response.Code != 0)
            {
                MarkReachable();
                return response.Message ?? "登录失败";
            }

            if (response.Data is null)
                return "登录失败：服务器未返回令牌";

            // Verification is recorded before ApplySession raises LoginStateChanged, so listeners
            // reading NeedsLogin already see it as false.
            MarkVerified();
            ApplySession(response.Data);
            // The device notice is appended on its own line only when the server sent a non-blank
            // one.
            var notice = string.IsNullOrWhiteSpace(response.Data.DeviceNotice) ? "" : $"\n{response.Data.DeviceNotice}";
            return $"登录成功，欢迎 {_username}{notice}";
        }
        catch (Exception ex)
        {
            // Any exception from the call, not only network errors, is reported as a connection
            // failure and marks the module offline.
            MarkOffline();
            return $"无法连接服务器：{ex.Message}";
        }
    }

    public async Task<string> RegisterAsync(string username, string password, string phone)
    {
        if (_client is null) return "账号服务未初始化";
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return "请输入用户名和密码";
        // Unlike login, registration also requires a phone number, which is trimmed before
        // sending.
        if (string.IsNullOrWhiteSpace(phone))
            return "请填写手机号";

        try
        {
            // 注册直接获得 token，并且只发起一次本机登录；设备上限届满时服务端会拒绝创建账号，
            // 避免“注册成功、自动登录失败”后重复创建账号的风险。
            var response = await _client.RegisterAsync(username.Trim(), password, BuildDevice(), phone.Trim()).ConfigureAwait(true);
            if (response is null)
            {
                MarkOffline();
                return "无法连接服务器";
            }

            if (response.Code != 0)
            {
                MarkReachable();
                return response.Message ?? "注册失败";
            }

            // 兼容旧服务端：若仍只返回成功消息，则保留旧的显式登录路径。
            if (response.Data is null)
                return "注册成功，请登录";

            MarkVerified();
            ApplySession(response.Data);
            var notice = string.IsNullOrWhiteSpace(response.Data.DeviceNotice) ? "" : $"\n{response.Data.DeviceNotice}";
            return $"注册成功，已自动登录（{_username}）{notice}";
        }
        catch (Exception ex)
        {
            MarkOffline();
            return $"无法连接服务器：{ex.Message}";
        }
    }

    public async Task<string> RedeemActivationCodeAsync(string code)
    {
        // Reset before any early return, so a failed or refused attempt never leaves true from an
        // earlier success.
        LastActivationSucceeded = false;
        if (_client is null) return "账号服务未初始化";
        if (!IsLoggedIn) return "请先登录后再兑换激活码";

        try
        {
            // A null code is sent as an empty string; the token is non-null here because
            // IsLoggedIn was checked.
            var response = await _client.RedeemAsync((code ?? "").Trim(), _token!).ConfigureAwait(true);
            if (response is null)
            {
                MarkOffline();
                return "无法连接服务器";
            }

            // 401 is tested before the general non-zero case, so a rejected token ends the session
            // instead of only showing a message.
            if (response.Code == 401)
            {
                EndSession();
                return "登录状态已失效，请重新登录";
            }

            if (response.Code != 0)
            {
                MarkReachable();
                return response.Message ?? "兑换失败";
            }

            MarkVerified();
            // Membership is replaced only when the response carries one; entitlements are applied
            // even when null, which still reruns ApplyEntitlements.
            if (response.Data?.Membership is not null)
                ApplyMembership(ToMembershipInfo(response.Data.Membership));
            ApplyServerEntitlements(response.Data?.Entitlements);
            LastActivationSucceeded = true;
            return response.Message ?? "兑换成功";
        }
        catch (Exception ex)
        {
            MarkOffline();
            return $"无法连接服务器：{ex.Message}";
        }
    }

    public async Task<AccountProfileInfo?> GetProfileAsync()
    {
        // Without a client or login, the cached profile (possibly null) is returned without a
        // server call.
        if (_client is null || !IsLoggedIn) return _profile;
        try
        {
            var response = await _client.GetProfileAsync(_token!).ConfigureAwait(true);
            if (response is null)
            {
                MarkOffline();
                return _profile;
            }
            if (response.Code == 401)
            {
                EndSession();
                // Null after 401 because EndSession has already cleared the cached profile.
                return null;
            }
            // A server error or missing data keeps the cached profile instead of clearing it.
            if (response.Code != 0 || response.Data is null)
            {
                MarkReachable();
                return _profile;
            }

            MarkVerified();
            ApplyProfile(ToProfileInfo(response.Data));
            return _profile;
        }
        catch (Exception ex)
        {
            MarkOffline();
            _host?.Logger.Warn($"读取个人资料失败：{ex.Message}");
            return _profile;
        }
    }

    public async Task<string> UpdateProfileAsync(
        string username, string phone, string nickname,
        string gender, string birthday, string region)
    {
        // Reset first so a caller reading it after any early return sees false.
        LastProfileUpdateSucceeded = false;
        if (_client is null || !IsLoggedIn) return "请先登录";
        username = username.Trim();
        if (username.Length == 0) return "请填写用户名";
        // Checked before the request, so the server never accepts a rename whose local data files
        // could not be moved without overwriting existing ones.
        if (!CanMoveLocalUserData(username))
            return "本机已存在这个用户名对应的数据文件，请换一个用户名后重试";

        try
        {
            var response = await _client.UpdateProfileAsync(
                _token!,
                username,
                phone.Trim(),
                nickname.Trim(),
                gender,
                birthday.Trim(),
                region.Trim()).ConfigureAwait(true);
            if (response is null)
            {
                MarkOffline();
                return "无法连接服务器";
            }
            if (response.Code == 401)
            {
                EndSession();
                return "登录状态已失效，请重新登录";
            }
            if (response.Code != 0 || response.Data is null)
            {
                MarkReachable();
                return response.Message ?? "保存失败";
            }

            // The old name is captured before ApplyProfile and the assignment below overwrite
            // _username.
            var oldUsername = _username ?? "";
            var profile = ToProfileInfo(response.Data.Profile);
            // Files are moved to the name the server returned, which is the name the new token
            // belongs to.
            MoveLocalUserData(oldUsername, profile.Username);
            // 用户名会改变 JWT subject，必须同步替换本机令牌和用户名。
            _token = response.Data.Token;
            _username = profile.Username;
            _host?.Settings.Set("account", KeyToken, SecretProtector.Protect(_token));
            _host?.Settings.Set("account", KeyUsername, _username);
            MarkVerified();
            ApplyProfile(profile);
            // Raised because the username shown to listeners has changed.
            LoginStateChanged?.Invoke(this, EventArgs.Empty);
            LastProfileUpdateSucceeded = true;
            return response.Message ?? "个人信息已更新";
        }
        catch (Exception ex)
        {
            MarkOffline();
            return $"无法连接服务器：{ex.Message}";
        }
    }

    public async Task<string> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        if (_client is null || !IsLoggedIn) return "请先登录";
        if (string.IsNullOrEmpty(currentPassword)) return "请输入当前密码";
        // New passwords need at least 8 characters, an ASCII letter and an ASCII digit: "abcdefgh"
        // fails for lack of a digit, "abc12345" passes; non-ASCII letters do not count.
        if (newPassword.Length < 8 ||
            !newPassword.Any(char.IsAsciiLetter) ||
            !newPassword.Any(char.IsAsciiDigit))
            return "新密码至少 8 位，且同时包含字母和数字";

        try
        {
            var response = await _client.ChangePasswordAsync(_token!, currentPassword, newPassword).ConfigureAwait(true);
            if (response is null)
            {
                MarkOffline();
                return "无法连接服务器";
            }
            if (response.Code == 401)
            {
                EndSession();
                return "登录状态已失效，请重新登录";
            }
            if (response.Code != 0 || response.Data is null)
            {
                MarkReachable();
                return response.Message ?? "密码修改失败";
            }

            // The stored token is replaced with the one returned alongside the changed password.
            _token = response.Data.Token;
            _host?.Settings.Set("account", KeyToken, SecretProtector.Protect(_token));
            MarkVerified();
            ApplyProfile(ToProfileInfo(response.Data.Profile));
            return response.Message ?? "密码已修改";
        }
        catch (Exception ex)
        {
            MarkOffline();
            return $"无法连接服务器：{ex.Message}";
        }
    }

    /// <summary>
    /// Logging out goes through EndSession, so the host is also asked to return to the login panel.
    /// </summary>
    public void Logout() => EndSession();

    public async Task<AccountDeviceList?> GetDevicesAsync()
    {
        if (_client is null || !IsLoggedIn) return null;
        try
        {
            var response = await _client.GetDevicesAsync(_token!).ConfigureAwait(true);
            if (response is null) { MarkOffline(); return null; }
            if (response.Code == 401) { EndSession(); return null; }
            if (response.Code != 0) { MarkReachable(); return null; }

            MarkVerified();
            // A missing or non-positive limit falls back to 3: a limit of 0 becomes 3, while 5
            // stays 5.
            var result = new AccountDeviceList { Limit = response.Data?.Limit is > 0 ? response.Data.Limit : 3 };
            // A missing item list yields an empty list, and blank device names are shown as an
            // unknown device.
            foreach (var item in response.Data?.Items ?? Array.Empty<DeviceSummaryDto>())
            {
                result.Items.Add(new AccountDevice
                {
                    DeviceId = item.DeviceId,
                    DeviceName = string.IsNullOrWhiteSpace(item.DeviceName) ? "未知设备" : item.DeviceName,
                    Os = item.Os,
                    AppVersion = item.AppVersion,
                    LastIp = item.LastIp,
                    FirstLoginAt = item.FirstLoginAt,
                    LastSeenAt = item.LastSeenAt,
                    Revoked = item.Revoked,
                    Current = item.Current
                });
            }
            return result;
        }
        catch (Exception ex)
        {
            MarkOffline();
            _host?.Logger.Warn($"获取登录设备失败：{ex.Message}");
            return null;
        }
    }

    public async Task<string> RevokeDeviceAsync(string deviceId)
    {
        if (_client is null || !IsLoggedIn) return "请先登录";
        if (string.IsNullOrWhiteSpace(deviceId)) return "缺少设备标识";
        try
        {
            var response = await _client.RevokeDeviceAsync(_token!, deviceId).ConfigureAwait(true);
            if (response is null) { MarkOffline(); return "无法连接服务器"; }
            if (response.Code == 401) { EndSession(); return "登录状态已失效，请重新登录"; }
            if (response.Code != 0) { MarkReachable(); return response.Message ?? "下线失败"; }
            // 下线的是本机：服务端已作废本机令牌，本机随即退出登录。
            if (string.Equals(deviceId, _deviceId, StringComparison.Ordinal))
            {
                EndSession();
                return "本机已下线，请重新登录";
            }
            MarkVerified();
            return "该设备已下线";
        }
        catch (Exception ex) { MarkOffline(); return $"无法连接服务器：{ex.Message}"; }
    }

    public async Task<string> ForgetDeviceAsync(string deviceId)
    {
        if (_client is null || !IsLoggedIn) return "请先登录";
        if (string.IsNullOrWhiteSpace(deviceId)) return "缺少设备标识";
        try
        {
            var response = await _client.ForgetDeviceAsync(_token!, deviceId).ConfigureAwait(true);
            if (response is null) { MarkOffline(); return "无法连接服务器"; }
            if (response.Code == 401) { EndSession(); return "登录状态已失效，请重新登录"; }
            if (response.Code != 0) { MarkReachable(); return response.Message ?? "删除失败"; }
            MarkVerified();
            return "已删除该设备记录";
        }
        catch (Exception ex) { MarkOffline(); return $"无法连接服务器：{ex.Message}"; }
    }

    public async Task<string> RevokeOtherDevicesAsync()
    {
        if (_client is null || !IsLoggedIn) return "请先登录";
        try
        {
            var response = await _client.RevokeOtherDevicesAsync(_token!).ConfigureAwait(true);
            if (response is null) { MarkOffline(); return "无法连接服务器"; }
            if (response.Code == 401) { EndSession(); return "登录状态已失效，请重新登录"; }
            if (response.Code != 0) { MarkReachable(); return response.Message ?? "操作失败"; }
            MarkVerified();
            // A missing count is treated as zero, which selects the no-other-devices message.
            var count = response.Data?.Count ?? 0;
            return count == 0 ? "没有其它在线设备" : $"已下线其它 {count} 台设备";
        }
        catch (Exception ex) { MarkOffline(); return $"无法连接服务器：{ex.Message}"; }
    }

    public async Task<string> RefreshAccountAsync()
    {
        if (_client is null || !IsLoggedIn) return "请先登录";

        try
        {
            var response = await _client.GetMembershipAsync(_token!).ConfigureAwait(true);
            if (response is null)
            {
                MarkOffline();
                return "无法连接服务器";
            }

            if (response.Code == 401)
            {
                EndSession();
                return "登录状态已失效，请重新登录";
            }

            if (response.Code != 0)
            {
                MarkReachable();
                return response.Message ?? "刷新失败";
            }

            MarkVerified();
            if (response.Data is not null)
                ApplyMembership(ToMembershipInfo(response.Data));
            ApplyServerEntitlements(response.Data?.Entitlements);
            return "已同步";
        }
        catch (Exception ex)
        {
            MarkOffline();
            return $"无法连接服务器：{ex.Message}";
        }
    }

    /// <summary>
    /// Kept as a second entry point; it runs exactly the same refresh.
    /// </summary>
    internal Task RefreshMembershipAsync() => RefreshAccountAsync();

    internal async Task ReportDeviceAsync()
    {
        // Fire-and-forget: the response is ignored and every exception is swallowed, so reporting
        // never changes online state or the session.
        if (_client is null || !IsLoggedIn) return;
        try
        {
            await _client.ReportDeviceAsync(_token!, BuildDevice()).ConfigureAwait(true);
        }
        catch
        {
            // 设备上报失败不打断主业务流程。
        }
    }

    private void ApplySession(AuthResultDto data)
    {
        _token = data.Token;
        _username = data.Username;
        // A sign-in on this machine settles the machine change, so the gate message no longer
        // names it.
        _machineChanged = false;
        // The token is stored through SecretProtector; the in-memory copy stays plain for API
        // calls.
        _host?.Settings.Set("account", KeyToken, SecretProtector.Protect(data.Token));
        _host?.Settings.Set("account", KeyUsername, data.Username);
        if (data.Membership is not null)
            ApplyMembership(ToMembershipInfo(data.Membership));
        // Entitlements are applied after membership so ApplyEntitlements judges them against the
        // new membership.
        ApplyServerEntitlements(data.Entitlements);
        if (data.Profile is not null)
            ApplyProfile(ToProfileInfo(data.Profile));
        _online = true;
        LoginStateChanged?.Invoke(this, EventArgs.Empty);
        // Reports this device right away after each sign-in instead of waiting for the timer.
        _ = ReportDeviceAsync();
    }

    private void EndSession()
    {
        // Clears local state and raises its events before the host is asked to show the login
        // panel.
        ClearSession();
        // 会话失效：不论当前停在哪个模块，都回到账号面板引导重新登录。
        _host?.RequestRelogin();
    }

    private void ClearSession()
    {
        _token = null;
        _username = null;
        // Resetting the time makes IsOfflineExpired true, matching the missing token.
        _verifiedAtUtc = DateTime.MinValue;
        _host?.Settings.Remove("account", KeyToken);
        _host?.Settings.Remove("account", KeyUsername);
        _host?.Settings.Remove("account", KeyVerifiedAt);
        CurrentMembership = MembershipInfo.None;
        _host?.Settings.Remove("account", KeyMembership);
        _host?.Settings.Remove("account", KeyProfile);
        _profile = null;
        // Runs after membership is set to None, so features drop to the free list and the bookmark
        // limit to 0.
        ApplyEntitlements();
        MembershipChanged?.Invoke(this, EventArgs.Empty);
        LoginStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void MarkReachable()
    {
        _online = true;
    }

    private void MarkVerified()
    {
        _online = true;
        _verifiedAtUtc = DateTime.UtcNow;
        // Saved with the round-trip "o" format so ParseUtc restores the same UTC instant on the
        // next start.
        _host?.Settings.Set("account", KeyVerifiedAt, _verifiedAtUtc.ToString("o"));
    }

    /// <summary>
    /// Keeps token, membership and verification time, so NeedsLogin turns true only when the grace
    /// period runs out.
    /// </summary>
    private void MarkOffline()
    {
        _online = false;
        // 保留上次会员权益与令牌，待恢复联网后再刷新。
    }

    internal void LoadMembership()
    {
        // Without a host nothing is read and no event is raised.
        if (_host is null) return;
        var json = _host.Settings.Get("account", KeyMembership, "");
        // An empty setting returns without raising MembershipChanged; a stored value raises it
        // even when it fails to parse.
        if (string.IsNullOrWhiteSpace(json))
        {
            CurrentMembership = MembershipInfo.None;
            return;
        }

        try
        {
            var info = JsonSerializer.Deserialize<MembershipInfo>(json);
            CurrentMembership = info ?? MembershipInfo.None;
        }
        catch
        {
            // Unreadable JSON falls back to no membership instead of failing startup.
            CurrentMembership = MembershipInfo.None;
        }

        MembershipChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyMembership(MembershipInfo info)
    {
        CurrentMembership = info;
        // Persisted as JSON so LoadMembership can restore it on the next start, then entitlements
        // are recomputed.
        _host?.Settings.Set("account", KeyMembership, JsonSerializer.Serialize(info));
        ApplyEntitlements();
        MembershipChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyProfile(AccountProfileInfo profile)
    {
        _profile = profile;
        // A blank username in the profile leaves the current username untouched.
        if (!string.IsNullOrWhiteSpace(profile.Username))
        {
            _username = profile.Username;
            _host?.Settings.Set("account", KeyUsername, profile.Username);
        }
        _host?.Settings.Set("account", KeyProfile, JsonSerializer.Serialize(profile));
    }

    private void ApplyServerEntitlements(EntitlementsDto? entitlements)
    {
        // A missing or empty feature list keeps the previous features; only a non-empty list
        // replaces and persists them.
        if (entitlements?.Features is { Length: > 0 })
        {
            _features = entitlements.Features;
            _host?.Settings.Set("account", KeyFeatures, JsonSerializer.Serialize(entitlements.Features));
        }

        // A negative limit is ignored and zero is accepted; ApplyEntitlements later turns zero
        // into 5000 for an active member.
        if (entitlements is not null && entitlements.BookmarkLimit >= 0)
        {
            _bookmarkLimit = entitlements.BookmarkLimit;
            _host?.Settings.Set("account", KeyBookmarkLimit, entitlements.BookmarkLimit);
        }

        // Always reapplied, so without an active membership the server's features and limit are
        // overridden by the free list and 0, although the stored values stay in settings.
        ApplyEntitlements();
    }

    /// <summary>
    /// 按会员有效性收敛权益。
    /// </summary>
    private void ApplyEntitlements()
    {
        if (CurrentMembership.IsActive)
        {
            // Only the count is compared, not the contents: a list with fewer items than the
            // member list is replaced by it, a list as long or longer is kept.
            _features = _features.Count >= AccountFeatures.Member.Length
                ? _features
                : AccountFeatures.Member;
            // Zero or negative becomes 5000 for members.
            if (_bookmarkLimit <= 0)
                _bookmarkLimit = 5000;
        }
        else
        {
            _features = AccountFeatures.Free;
            _bookmarkLimit = 0;
        }

        // Raised on every call, even when nothing changed.
        FeaturesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Matches case-insensitively, so "Bookmarks" and "bookmarks" are the same; an empty name is
    /// never granted.
    /// </summary>
    public bool HasFeature(string feature) =>
        !string.IsNullOrEmpty(feature) && _features.Contains(feature, StringComparer.OrdinalIgnoreCase);

    private DeviceContext BuildDevice() =>
        new(_deviceId, Environment.MachineName, $"Windows {Environment.OSVersion.Version}", AppVersionText(), _machineId);

    /// <summary>
    /// 取程序文件版本的前三段作为上报的版本号；取不到时退回程序集版本。
    /// </summary>
    private static string AppVersionText()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
            {
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(processPath).FileVersion;
                if (!string.IsNullOrWhiteSpace(fileVersion))
                {
                    var segments = fileVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);
                    if (segments.Length >= 3)
                        return string.Join('.', segments.Take(3));
                }
            }
        }
        catch
        {
        }

        // Uses the entry assembly, or this module's assembly when there is none, and "0.0.0" when
        // no version is available.
        return (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(AccountModule).Assembly)
            .GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static string NormalizeServerUrl(string saved)
    {
        // Trimmed first, so a value of only spaces counts as empty.
        var value = (saved ?? "").Trim();

        // 空值或历史误设的本地占位地址回退为默认服务器地址。
        if (value.Length == 0 ||
            value.Contains("127.0.0.1:8080", StringComparison.Ordinal) ||
            value.Contains("127.0.0.1:5080", StringComparison.Ordinal))
            return DefaultServerUrl;

        return value;
    }

    private static DateTime ParseUtc(string text)
    {
        // Empty or unreadable text gives MinValue, which IsOfflineExpired treats as never
        // verified.
        if (!DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out var value))
            return DateTime.MinValue;
        // Converted to UTC so comparisons with DateTime.UtcNow hold whatever kind the text
        // carried.
        return value.ToUniversalTime();
    }

    private static IReadOnlyList<string> ParseFeatures(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return AccountFeatures.Free;
        try
        {
            var items = JsonSerializer.Deserialize<string[]>(json);
            // Null, empty or unreadable JSON all yield the free list.
            return items is { Length: > 0 } ? items : AccountFeatures.Free;
        }
        catch
        {
            return AccountFeatures.Free;
        }
    }

    /// <summary>
    /// Both overloads map the same four fields; they differ only in the DTO type the server returns
    /// for login, activation and refresh.
    /// </summary>
    private static MembershipInfo ToMembershipInfo(MembershipSummary dto) =>
        new()
        {
            IsMember = dto.Member,
            Plan = ToPlan(dto.Plan),
            ActivatedAt = dto.ActivatedAt,
            ExpiresAt = dto.ExpiresAt
        };

    private static MembershipInfo ToMembershipInfo(MembershipStatusDto dto) =>
        new()
        {
            IsMember = dto.Member,
            Plan = ToPlan(dto.Plan),
            ActivatedAt = dto.ActivatedAt,
            ExpiresAt = dto.ExpiresAt
        };

    /// <summary>
    /// Missing optional text fields become empty strings so views need no null checks.
    /// </summary>
    private static AccountProfileInfo ToProfileInfo(UserProfileDto dto) =>
        new()
        {
            UserId = dto.UserId,
            Username = dto.Username,
            Phone = dto.Phone ?? "",
            Nickname = dto.Nickname ?? "",
            Gender = dto.Gender ?? "",
            Birthday = dto.Birthday ?? "",
            Region = dto.Region ?? "",
            ProfileComplete = dto.ProfileComplete,
            CreatedAt = dto.CreatedAt,
            LastLoginAt = dto.LastLoginAt
        };

    /// <summary>
    /// Case-insensitive: "yearly" and "YEARLY" both map to Yearly, while null or an unknown plan
    /// gives None.
    /// </summary>
    private static MembershipPlan ToPlan(string? plan) =>
        plan?.ToUpperInvariant() switch
        {
            "MONTHLY" => MembershipPlan.Monthly,
            "YEARLY" => MembershipPlan.Yearly,
            "LIFETIME" => MembershipPlan.Lifetime,
            _ => MembershipPlan.None
        };

    private static AccountProfileInfo? ParseProfile(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Unreadable JSON gives null, which leaves the profile counted as incomplete.
        try { return JsonSerializer.Deserialize<AccountProfileInfo>(json); }
        catch { return null; }
    }

    /// <summary>
    /// 服务端以用户名作为账号标识与 JWT subject；收藏和快捷操作的文件名又来自用户名。
    /// 只有目标文件不存在时才移动，避免把原先不同身份的数据悄悄合并。
    /// </summary>
    private bool CanMoveLocalUserData(string newUsername)
    {
        // Names go through the same sanitizing as the data file names; equal results, ignoring
        // case, need no move.
        var oldName = UserDataFile.Sanitize(_username ?? "");
        var newName = UserDataFile.Sanitize(newUsername);
        if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            return true;

        foreach (var prefix in new[] { "bookmarks", "quick-actions" })
        {
            var oldPath = Path.Combine(_host?.DataDirectory ?? "", prefix + "." + oldName + ".json");
            var newPath = Path.Combine(_host?.DataDirectory ?? "", prefix + "." + newName + ".json");
            // Blocked only when both the old and the new file exist, for example when both names
            // already have a bookmarks file; a missing old file never blocks.
            if (File.Exists(oldPath) && File.Exists(newPath))
                return false;
        }
        return true;
    }

    private void MoveLocalUserData(string oldUsername, string newUsername)
    {
        // Nothing is moved without a data directory or with either name blank.
        if (string.IsNullOrWhiteSpace(_host?.DataDirectory) || string.IsNullOrWhiteSpace(oldUsername) ||
            string.IsNullOrWhiteSpace(newUsername))
            return;
        var oldName = UserDataFile.Sanitize(oldUsername);
        var newName = UserDataFile.Sanitize(newUsername);
        if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            return;
        foreach (var prefix in new[] { "bookmarks", "quick-actions" })
        {
            var oldPath = Path.Combine(_host!.DataDirectory!, prefix + "." + oldName + ".json");
            var newPath = Path.Combine(_host.DataDirectory!, prefix + "." + newName + ".json");
            // Skips a prefix whose source is missing or whose target already exists, so no file is
            // overwritten.
            if (!File.Exists(oldPath) || File.Exists(newPath))
                continue;
            // A failed move is logged and the loop continues with the next prefix.
            try { File.Move(oldPath, newPath); }
            catch (Exception ex) { _host.Logger.Warn($"用户名修改后迁移本地文件失败：{oldPath} → {newPath}｜{ex.Message}"); }
        }
    }

    public void Dispose()
    {
        // The timer is stopped first so it starts no new reports; fields are nulled so later calls
        // see no client and return early.
        _versionReportTimer?.Dispose();
        _versionReportTimer = null;
        _client?.Dispose();
        _client = null;
    }
}
