/*
 * Immutable membership snapshot whose IsActive and DisplayText are worked out on every read
 * against the local clock.
 */
namespace BriraTec.Core.Modules;

public sealed class MembershipInfo
{
    public bool IsMember { get; init; }
    public MembershipPlan Plan { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public DateTime? ActivatedAt { get; init; }

    /// <summary>会员是否有效（未过期）。</summary>
    public bool IsActive =>
        IsMember && (Plan == MembershipPlan.Lifetime || (ExpiresAt.HasValue && ExpiresAt.Value > DateTime.Now));

    /// <summary>
    /// A lifetime plan is active whatever ExpiresAt holds. Any other plan needs an ExpiresAt later
    /// than now, so a null expiry shows "未开通".
    /// </summary>
    public string DisplayText =>
        IsActive ? (Plan == MembershipPlan.Lifetime ? "永久会员" : $"会员（至 {ExpiresAt:yyyy-MM-dd}）") : "未开通";

    /// <summary>
    /// Shared inactive instance; init-only properties keep it unchanged.
    /// </summary>
    public static readonly MembershipInfo None = new() { IsMember = false, Plan = MembershipPlan.None };
}
