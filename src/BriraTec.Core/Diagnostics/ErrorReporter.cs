/*
 * Sends client error reports as JSON POST requests to the server's /api/v1/report/error endpoint.
 * ReportAsync is the fire-and-forget entry: it skips blank server URLs and caps reports per
 * process. SendAsync skips the cap and returns whether the send succeeded. Both funnel into
 * PostAsync, which builds the payload, adds an optional bearer token and turns any failure into
 * false. All calls share one HttpClient with an 8-second timeout and one static counter.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BriraTec.Core.Diagnostics;

/// <summary>
/// 客户端错误上报器。失败静默丢弃、绝不影响主流程。
/// 每次进程运行最多上报 MaxPerRun 条（防刷）。
/// </summary>
public static class ErrorReporter
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private const int MaxPerRun = 5;
    /// <summary>
    /// Counts calls to ReportAsync that reached the cap check. It is incremented atomically, so
    /// concurrent callers cannot slip past the cap, and nothing here resets it.
    /// </summary>
    private static int _sent;

    public static string OsDescription => Environment.OSVersion.VersionString;

    /// <summary>发送错误报告，失败静默。</summary>
    public static Task ReportAsync(string? serverUrl, string appVersion, string deviceId, string? username,
        string kind, string? source, string message, string? stack = null, string? token = null)
    {
        if (string.IsNullOrWhiteSpace(serverUrl)) return Task.CompletedTask;
        // The counter goes up before sending, so the sixth call and every later one return at once
        // even if earlier posts failed. Blank URLs return before this line and do not use up the
        // quota.
        if (Interlocked.Increment(ref _sent) > MaxPerRun) return Task.CompletedTask;
        return PostAsync(serverUrl, appVersion, deviceId, username, kind, source, message, stack, token);
    }

    /// <summary>发送并返回是否成功（供测试环节使用）。</summary>
    public static Task<bool> SendAsync(string? serverUrl, string appVersion, string deviceId, string? username,
        string kind, string? source, string message, string? stack = null, string? token = null)
    {
        if (string.IsNullOrWhiteSpace(serverUrl)) return Task.FromResult(false);
        return PostAsync(serverUrl, appVersion, deviceId, username, kind, source, message, stack, token);
    }

    /// <summary>
    /// Never throws: a non-success status or any failure gives false.
    /// </summary>
    private static async Task<bool> PostAsync(string serverUrl, string appVersion, string deviceId, string? username,
        string kind, string? source, string message, string? stack, string? token)
    {
        try
        {
            // Trims whitespace and trailing slashes so that exactly one '/' sits before "api"
            // whether or not the configured URL ended in a slash.
            var baseUrl = serverUrl.Trim().TrimEnd('/');
            // Default serializer options keep the anonymous member names as written, which are
            // camelCase here. clientTime is local time with its offset in round-trip ISO 8601
            // form.
            var payload = JsonSerializer.Serialize(new
            {
                appVersion,
                deviceId,
                username,
                kind,
                source,
                message = Truncate(message, 1000),
                stack = Truncate(stack, 4000),
                os = OsDescription,
                clientTime = DateTimeOffset.Now.ToString("o")
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/report/error");
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(token))
            {
                // The Authorization header is set only for a non-empty token; otherwise the report
                // goes out without it.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            // The 8-second timeout surfaces as an exception, which the catch below turns into
            // false.
            using var resp = await Http.SendAsync(request).ConfigureAwait(false);
            return resp.IsSuccessStatusCode; // 响应体忽略
        }
        catch
        {
            // 上报失败不影响主流程
            return false;
        }
    }

    /// <summary>
    /// Null and empty values pass through unchanged. Anything else keeps at most maxLength UTF-16
    /// chars, so a 1500-char message keeps its first 1000.
    /// </summary>
    private static string? Truncate(string? value, int maxLength) =>
        string.IsNullOrEmpty(value) ? value : (value.Length <= maxLength ? value : value[..maxLength]);
}
