/*
 * Contract for the signed-in account. It exposes membership, features and bookmark limit, device
 * identity, token, server address, online and sync state, and whether login or profile completion
 * is required. Async calls cover login, registration, activation codes, profile and password
 * changes, and device listing and revocation. Most of them return a string; the profile and device
 * queries return nullable objects. Three events announce changes to features, membership and login
 * state.
 */
namespace BriraTec.Core.Modules;

public interface IAccountService
{
    MembershipInfo CurrentMembership { get; }
    bool IsLoggedIn { get; }
    string? Username { get; }
    bool NeedsProfileCompletion { get; }
    string ProfileCompletionMessage { get; }
    IReadOnlyList<string> Features { get; }
    int BookmarkLimit { get; }
    bool HasFeature(string feature);
    string DeviceId { get; }
    string? Token { get; }
    string ServerUrl { get; }
    bool IsOnline { get; }
    bool SyncEnabled { get; }
    bool NeedsLogin { get; }
    string LoginGateMessage { get; }
    event EventHandler FeaturesChanged;
    event EventHandler MembershipChanged;
    event EventHandler LoginStateChanged;
    Task<string> LoginAsync(string username, string password);
    Task<string> RegisterAsync(string username, string password, string phone);
    Task<string> RedeemActivationCodeAsync(string code);
    Task<AccountProfileInfo?> GetProfileAsync();
    Task<string> UpdateProfileAsync(string username, string phone, string nickname, string gender, string birthday, string region);
    Task<string> ChangePasswordAsync(string currentPassword, string newPassword);
    void Logout();
    Task<AccountDeviceList?> GetDevicesAsync();
    Task<string> RevokeDeviceAsync(string deviceId);
    Task<string> ForgetDeviceAsync(string deviceId);
    Task<string> RevokeOtherDevicesAsync();
}
