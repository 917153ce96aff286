/*
 * Immutable records carry account data: device fingerprint inputs, the sign-in or registration
 * result with token, membership and entitlements, user profile fields, profile update results and
 * device lists. They hold no logic, and record equality compares them by value. MachineId defaults
 * to an empty string, and Profile and DeviceNotice default to null.
 */
namespace BriraTec.Modules.Account;

using System.Text.Json;

/// <summary>设备指纹上下文。</summary>
public sealed record DeviceContext(
    string DeviceId,
    string DeviceName,
    string Os,
    string AppVersion,
    string MachineId = "");

/// <summary>登录/注册成功响应。</summary>
public sealed record AuthResultDto(
    string Token,
    long UserId,
    string Username,
    MembershipSummary Membership,
    EntitlementsDto Entitlements,
    UserProfileDto? Profile = null,
    string? DeviceNotice = null);

/// <summary>用户资料。</summary>
public sealed record UserProfileDto(
    long UserId,
    string Username,
    string? Phone,
    string? Nickname,
    string? Gender,
    string? Birthday,
    string? Region,
    bool ProfileComplete,
    DateTime CreatedAt,
    DateTime? LastLoginAt);

/// <summary>
/// Returns a token together with the profile after an update.
/// </summary>
public sealed record ProfileUpdateResultDto(string Token, UserProfileDto Profile);

/// <summary>设备列表。</summary>
public sealed record DeviceListDto(int Limit, DeviceSummaryDto[] Items);
