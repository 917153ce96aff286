using System.Text.Json;

namespace BriraTec.Stubs.AccountServer;

/// <summary>The stand-in's routes under /api/v1; every reply is {code, message, data}.</summary>
public static class AccountServerApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Services.AddSingleton<AccountStore>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<AccountStore>();
        var api = app.MapGroup("/api/v1");

        api.MapPost("/auth/register", (AuthRequest r, HttpContext c) => Send(store.Register(r, Ip(c))));
        api.MapPost("/auth/login", (AuthRequest r, HttpContext c) => Send(store.Login(r, Ip(c))));
        api.MapGet("/membership", (HttpContext c) => Authed(c, _ => AccountStore.Membership()));
        api.MapPost("/membership/redeem", (RedeemRequest r, HttpContext c) =>
            Authed(c, _ => new Reply(403, "激活码无效或已被使用")));
        api.MapGet("/user/profile", (HttpContext c) => Authed(c, s => new Reply(0, "ok", AccountStore.Profile(s.User))));
        api.MapPut("/user/profile", (ProfileRequest r, HttpContext c) => Authed(c, s => store.UpdateProfile(s, r)));
        api.MapPost("/user/password", (PasswordRequest r, HttpContext c) => Authed(c, s => store.ChangePassword(s, r)));
        api.MapGet("/devices", (HttpContext c) => Authed(c, store.Devices));
        api.MapPost("/devices/revoke-others", (HttpContext c) => Authed(c, store.RevokeOthers));
        api.MapPost("/devices/report", (DeviceInfo d, HttpContext c) => Authed(c, s => store.Report(s, d, Ip(c))));
        api.MapPost("/devices/{id}/revoke", (string id, HttpContext c) => Authed(c, s => store.Revoke(s, id)));
        api.MapDelete("/devices/{id}", (string id, HttpContext c) => Authed(c, s => store.Forget(s, id)));
        api.MapPost("/report/error", (JsonElement report) =>
        {
            lock (store.ErrorReports) store.ErrorReports.Add(report);
            return Send(new Reply(0, "已收到"));
        });
        return app;

        IResult Authed(HttpContext c, Func<Session, Reply> action)
        {
            var header = c.Request.Headers.Authorization.ToString();
            var session = header.StartsWith("Bearer ", StringComparison.Ordinal) ? store.Find(header[7..].Trim()) : null;
            return Send(session is null ? new Reply(401, "登录状态已失效，请重新登录") : action(session));
        }
    }

    private static string? Ip(HttpContext c) => c.Connection.RemoteIpAddress?.ToString();

    private static IResult Send(Reply reply) => Results.Json(reply, statusCode: reply.Code == 0 ? 200 : reply.Code);
}

public sealed record Reply(int Code, string Message, object? Data = null);
public sealed record DeviceInfo(string? DeviceId, string? DeviceName, string? Os, string? AppVersion, string? MachineId);
public sealed record AuthRequest(string? Username, string? Password, string? Phone, DeviceInfo? Device);
public sealed record ProfileRequest(string? Username, string? Phone, string? Nickname, string? Gender, string? Birthday, string? Region);
public sealed record PasswordRequest(string? CurrentPassword, string? NewPassword);
public sealed record RedeemRequest(string? Code);
