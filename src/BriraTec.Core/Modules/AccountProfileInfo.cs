/*
 * Mutable holder for an account's profile: numeric user id, several text fields kept as strings
 * (birthday included), a completeness flag, and creation and last-login times.
 */
namespace BriraTec.Core.Modules;

public sealed class AccountProfileInfo
{
    public long UserId { get; set; }

    public string Username { get; set; } = "";

    public string Phone { get; set; } = "";

    public string Nickname { get; set; } = "";

    public string Gender { get; set; } = "";

    public string Birthday { get; set; } = "";

    public string Region { get; set; } = "";

    public bool ProfileComplete { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? LastLoginAt { get; set; }
}
