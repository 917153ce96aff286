/*
 * Immutable positional records for device listings, revoke counts, membership state and redeem
 * results; MembershipStatusDto repeats MembershipSummary's five fields flat and adds activity,
 * remaining days and entitlements.
 */
using System;

namespace BriraTec.Modules.Account;

public sealed record DeviceSummaryDto(
    string DeviceId, string DeviceName, string Os, string AppVersion,
    string? LastIp, DateTime? FirstLoginAt, DateTime? LastSeenAt, bool Revoked, bool Current);

public sealed record RevokeOthersDto(int Count);

public sealed record MembershipSummary(
    bool Member, string Plan, DateTime? StartAt, DateTime? ExpiresAt, DateTime? ActivatedAt);

public sealed record EntitlementsDto(string[] Features, int BookmarkLimit);

public sealed record MembershipStatusDto(
    bool Member, string Plan, DateTime? StartAt, DateTime? ExpiresAt, DateTime? ActivatedAt,
    bool Active, int? RemainingDays, EntitlementsDto Entitlements);

/// <summary>
/// Unlike MembershipStatusDto, this nests the summary and lets entitlements and remaining days be
/// null.
/// </summary>
public sealed record RedeemResultDto(
    string Plan, MembershipSummary Membership, EntitlementsDto? Entitlements, int? RemainingDays);
