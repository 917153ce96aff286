namespace BriraTec.Core.Modules;

/// <summary>
/// Stored in MembershipInfo's JSON by value, so the order stays as it is.
/// </summary>
public enum MembershipPlan { None, Monthly, Yearly, Lifetime }
