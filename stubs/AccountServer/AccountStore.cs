using System.Text.Json;

namespace BriraTec.Stubs.AccountServer;

public sealed class User
{
    public long Id { get; init; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Gender { get; set; } = "";
    public string Birthday { get; set; } = "";
    public string Region { get; set; } = "";
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public DateTime? LastLoginAt { get; set; }
    public List<Device> Devices { get; } = [];
}

public sealed class Device
{
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; set; } = "";
    public string Os { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string? LastIp { get; set; }
    public DateTime FirstLoginAt { get; } = DateTime.UtcNow;
    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;
    public bool Revoked { get; set; }
}

public sealed record Session(User User, string DeviceId, string Token);

/// <summary>Users, tokens and devices in memory; one lock guards them all.</summary>
public sealed class AccountStore
{
    public const int DeviceLimit = 3;
    private static readonly string[] FreeFeatures = ["screenshot", "pin", "ocr", "texttool", "search", "theme", "manual", "notice"];
    private static readonly object Entitlements = new { features = FreeFeatures, bookmarkLimit = 0 };
    private readonly object _lock = new();
    private readonly List<User> _users = [];
    private readonly Dictionary<string, Session> _tokens = [];

    /// <summary>Every error report received, as sent.</summary>
    public List<JsonElement> ErrorReports { get; } = [];

    public Session? Find(string token)
    {
        lock (_lock) return _tokens.GetValueOrDefault(token);
    }

    public Reply Register(AuthRequest r, string? ip)
    {
        lock (_lock)
        {
            var name = r.Username?.Trim() ?? "";
            if (name.Length == 0 || string.IsNullOrEmpty(r.Password)) return new Reply(400, "请输入用户名和密码");
            if (string.IsNullOrWhiteSpace(r.Phone)) return new Reply(400, "请填写手机号");
            if (FindUser(name) is not null) return new Reply(409, "用户名已被占用");
            var user = new User { Id = _users.Count + 1, Username = name, Password = r.Password, Phone = r.Phone.Trim() };
            _users.Add(user);
            return StartSession(user, r.Device, ip);
        }
    }

    public Reply Login(AuthRequest r, string? ip)
    {
        lock (_lock)
        {
            var user = FindUser(r.Username?.Trim() ?? "");
            if (user is null || user.Password != r.Password) return new Reply(403, "用户名或密码错误");
            return StartSession(user, r.Device, ip);
        }
    }

    /// <summary>Never a member: the free features only.</summary>
    public static Reply Membership() => new(0, "ok", new { member = false, plan = "NONE", active = false, entitlements = Entitlements });

    public static object Profile(User u) => new
    {
        userId = u.Id, username = u.Username, phone = u.Phone, nickname = u.Nickname, gender = u.Gender,
        birthday = u.Birthday, region = u.Region, profileComplete = u.Phone.Length > 0,
        createdAt = u.CreatedAt, lastLoginAt = u.LastLoginAt
    };

    public Reply UpdateProfile(Session s, ProfileRequest r)
    {
        lock (_lock)
        {
            var name = r.Username?.Trim() ?? "";
            if (name.Length == 0) return new Reply(400, "请填写用户名");
            if (string.IsNullOrWhiteSpace(r.Phone)) return new Reply(400, "请填写手机号");
            var other = FindUser(name);
            if (other is not null && other != s.User) return new Reply(409, "用户名已被占用");
            var renamed = name != s.User.Username;
            (s.User.Username, s.User.Phone, s.User.Nickname) = (name, r.Phone.Trim(), r.Nickname?.Trim() ?? "");
            (s.User.Gender, s.User.Birthday, s.User.Region) = (r.Gender ?? "", r.Birthday ?? "", r.Region ?? "");
            // 用户名变了，令牌随之换新
            var token = renamed ? Reissue(s) : s.Token;
            return new Reply(0, "个人信息已更新", new { token, profile = Profile(s.User) });
        }
    }

    public Reply ChangePassword(Session s, PasswordRequest r)
    {
        lock (_lock)
        {
            if (s.User.Password != r.CurrentPassword) return new Reply(403, "当前密码不正确");
            var next = r.NewPassword ?? "";
            if (next.Length < 8 || !next.Any(char.IsAsciiLetter) || !next.Any(char.IsAsciiDigit))
                return new Reply(400, "新密码至少 8 位，且同时包含字母和数字");
            s.User.Password = next;
            return new Reply(0, "密码已修改", new { token = Reissue(s), profile = Profile(s.User) });
        }
    }

    public Reply Devices(Session s)
    {
        lock (_lock)
        {
            var items = s.User.Devices.Select(d => new
            {
                d.DeviceId, d.DeviceName, d.Os, d.AppVersion, d.LastIp, d.FirstLoginAt, d.LastSeenAt, d.Revoked,
                current = d.DeviceId == s.DeviceId
            }).ToArray();
            return new Reply(0, "ok", new { limit = DeviceLimit, items });
        }
    }

    public Reply Revoke(Session s, string id)
    {
        lock (_lock)
        {
            var device = s.User.Devices.Find(d => d.DeviceId == id);
            if (device is null) return new Reply(404, "设备不存在");
            RevokeDevice(s.User, device);
            return new Reply(0, "已下线");
        }
    }

    public Reply Forget(Session s, string id)
    {
        lock (_lock)
        {
            var device = s.User.Devices.Find(d => d.DeviceId == id);
            if (device is null) return new Reply(404, "设备不存在");
            if (!device.Revoked) return new Reply(409, "请先下线该设备");
            s.User.Devices.Remove(device);
            return new Reply(0, "已删除");
        }
    }

    public Reply RevokeOthers(Session s)
    {
        lock (_lock)
        {
            var others = s.User.Devices.Where(d => d.DeviceId != s.DeviceId && !d.Revoked).ToList();
            others.ForEach(d => RevokeDevice(s.User, d));
            return new Reply(0, "ok", new { count = others.Count });
        }
    }

    public Reply Report(Session s, DeviceInfo info, string? ip)
    {
        lock (_lock)
        {
            var device = s.User.Devices.Find(d => d.DeviceId == s.DeviceId);
            if (device is not null) Touch(device, info, ip);
            return new Reply(0, "ok");
        }
    }

    private User? FindUser(string name) =>
        _users.Find(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase));

    private Reply StartSession(User user, DeviceInfo? info, string? ip)
    {
        var id = info?.DeviceId?.Trim() ?? "";
        if (id.Length == 0) return new Reply(400, "缺少设备信息");
        var device = user.Devices.Find(d => d.DeviceId == id);
        if (device is not { Revoked: false } && user.Devices.Count(d => !d.Revoked) >= DeviceLimit)
            return new Reply(403, $"该账号已在 {DeviceLimit} 台设备上登录，请先在其它设备上下线");
        if (device is null) user.Devices.Add(device = new Device { DeviceId = id });
        device.Revoked = false;
        Touch(device, info!, ip);
        user.LastLoginAt = DateTime.UtcNow;
        return new Reply(0, "ok", new
        {
            token = NewToken(user, id), userId = user.Id, username = user.Username, entitlements = Entitlements,
            profile = Profile(user), membership = new { member = false, plan = "NONE" }
        });
    }

    private static void Touch(Device device, DeviceInfo info, string? ip)
    {
        device.DeviceName = info.DeviceName ?? device.DeviceName;
        device.Os = info.Os ?? device.Os;
        device.AppVersion = info.AppVersion ?? device.AppVersion;
        device.LastIp = ip;
        device.LastSeenAt = DateTime.UtcNow;
    }

    private void RevokeDevice(User user, Device device)
    {
        device.Revoked = true;
        foreach (var s in _tokens.Values.Where(s => s.User == user && s.DeviceId == device.DeviceId).ToList())
            _tokens.Remove(s.Token);
    }

    private string Reissue(Session s)
    {
        _tokens.Remove(s.Token);
        return NewToken(s.User, s.DeviceId);
    }

    private string NewToken(User user, string deviceId)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        _tokens[token] = new Session(user, deviceId, token);
        return token;
    }
}
