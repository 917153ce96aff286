using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BriraTec.Modules.Account;

/// <summary>
/// Client of the account server's /api/v1 routes. Every call gives the server's envelope whatever the
/// HTTP status; a 401 without one becomes code 401; any other reply without one gives null; a server
/// that can't be reached throws.
/// </summary>
public sealed class AccountApiClient(string serverUrl) : IDisposable
{
    /// <summary>
    /// Web defaults: camelCase names, read case-insensitively, for both request bodies and
    /// envelopes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;
    private readonly string _baseUrl = serverUrl.Trim().TrimEnd('/') + "/api/v1";
    /// <summary>
    /// A request still running after 15 seconds throws, which callers treat as the server being
    /// unreachable.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public Task<ApiEnvelope<AuthResultDto>?> LoginAsync(string username, string password, DeviceContext device) =>
        SendAsync<AuthResultDto>(HttpMethod.Post, "/auth/login", null, new { username, password, device });

    public Task<ApiEnvelope<AuthResultDto>?> RegisterAsync(string username, string password, DeviceContext device, string phone) =>
        SendAsync<AuthResultDto>(HttpMethod.Post, "/auth/register", null, new { username, password, phone, device });

    public Task<ApiEnvelope<RedeemResultDto>?> RedeemAsync(string code, string token) =>
        SendAsync<RedeemResultDto>(HttpMethod.Post, "/membership/redeem", token, new { code });

    public Task<ApiEnvelope<MembershipStatusDto>?> GetMembershipAsync(string token) =>
        SendAsync<MembershipStatusDto>(HttpMethod.Get, "/membership", token);

    public Task<ApiEnvelope<UserProfileDto>?> GetProfileAsync(string token) =>
        SendAsync<UserProfileDto>(HttpMethod.Get, "/user/profile", token);

    public Task<ApiEnvelope<ProfileUpdateResultDto>?> UpdateProfileAsync(string token, string username, string phone,
        string nickname, string gender, string birthday, string region) =>
        SendAsync<ProfileUpdateResultDto>(HttpMethod.Put, "/user/profile", token,
            new { username, phone, nickname, gender, birthday, region });

    public Task<ApiEnvelope<ProfileUpdateResultDto>?> ChangePasswordAsync(string token, string currentPassword, string newPassword) =>
        SendAsync<ProfileUpdateResultDto>(HttpMethod.Post, "/user/password", token, new { currentPassword, newPassword });

    public Task<ApiEnvelope<DeviceListDto>?> GetDevicesAsync(string token) =>
        SendAsync<DeviceListDto>(HttpMethod.Get, "/devices", token);

    public Task<ApiEnvelope<JsonElement>?> RevokeDeviceAsync(string token, string deviceId) =>
        SendAsync<JsonElement>(HttpMethod.Post, $"/devices/{Uri.EscapeDataString(deviceId)}/revoke", token);

    public Task<ApiEnvelope<JsonElement>?> ForgetDeviceAsync(string token, string deviceId) =>
        SendAsync<JsonElement>(HttpMethod.Delete, $"/devices/{Uri.EscapeDataString(deviceId)}", token);

    public Task<ApiEnvelope<RevokeOthersDto>?> RevokeOtherDevicesAsync(string token) =>
        SendAsync<RevokeOthersDto>(HttpMethod.Post, "/devices/revoke-others", token);

    public Task<ApiEnvelope<JsonElement>?> ReportDeviceAsync(string token, DeviceContext device) =>
        SendAsync<JsonElement>(HttpMethod.Post, "/devices/report", token, device);

    private async Task<ApiEnvelope<T>?> SendAsync<T>(HttpMethod method, string path, string? token, object? body = null)
    {
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        // The body is read whatever the status, since the server's envelope can come with an error
        // status.
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            // 只有带 code 字段的 JSON 对象才算服务端信封
            using var doc = JsonDocument.Parse(text);
            // Non-JSON text, an empty body or an envelope of a mismatched shape throws
            // JsonException here and falls through to the status check below.
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("code", out _))
                return doc.RootElement.Deserialize<ApiEnvelope<T>>(Json);
        }
        catch (JsonException)
        {
        }
        // The made-up 401 envelope carries default Data, so callers check Code before Data.
        return response.StatusCode == HttpStatusCode.Unauthorized
            ? new ApiEnvelope<T>(401, "登录状态已失效，请重新登录", default!)
            : null;
    }

    public void Dispose() => _http.Dispose();
}
