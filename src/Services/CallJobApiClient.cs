/*
 * REST client for outbound call jobs. ListAsync and CreateBatchAsync both go through SendAsync,
 * which enforces the endpoint policy and attaches a bearer token, then through ReadAsync, which
 * returns the body on success or throws the server's error as CallJobApiException. Static helpers
 * normalise raw phone input and test it against a fixed pattern.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 外呼任务 REST 客户端（路径相对 API 基址）：
/// <list type="bullet">
/// <item><c>GET call-jobs?batch_id={id}</c>（batchId 为空时不带查询）→ <c>{"items":[CallJob…]}</c></item>
/// <item><c>POST call-jobs/batch</c>，JSON 体为 <see cref="CallJobBatchSubmit"/>
/// （<c>{"phone_numbers":[…],"script_version_id":n|null,"preferred_device_id":null}</c>）→ 根对象即
/// <see cref="CallJobBatchResult"/>（<c>batch_id, accepted, duplicates, invalid:[{phone_number,reason}], jobs:[CallJob]</c>）</item>
/// <item>错误体 <c>{"code","message"}</c>；被拒原因与失败原因取 OutboundText 所列的标识。</item>
/// </list>
/// 基址不满足 EndpointPolicy（非本机地址且非 HTTPS）时拒绝发送 Token。
/// </summary>
public sealed partial class CallJobApiClient : ICallJobApi, IDisposable
{
    private readonly HttpClient _http;
    private readonly Func<Task<string>> _accessToken;

    /// <summary>
    /// A trailing slash is added so relative paths such as call-jobs append to the base instead of
    /// replacing its last segment; a base ending in api becomes api/.
    /// </summary>
    public CallJobApiClient(string apiBase, Func<Task<string>> accessToken)
        : this(new Uri(apiBase.TrimEnd('/') + "/"), accessToken, new HttpClientHandler { UseProxy = false })
    {
    }

    public CallJobApiClient(Uri baseUri, Func<Task<string>> accessToken, HttpMessageHandler handler)
    {
        // One HttpClient per instance; the 30-second timeout covers each send, including buffering
        // the response body.
        _http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(30) };
        _accessToken = accessToken;
    }

    /// <summary>拉取外呼任务（GET call-jobs），可按批次过滤。</summary>
    public async Task<IReadOnlyList<CallJob>> ListAsync(string? batchId = null, CancellationToken cancellationToken = default)
    {
        // Only null skips the filter; any other id is escaped into the query string.
        var path = batchId is null ? "call-jobs" : "call-jobs?batch_id=" + Uri.EscapeDataString(batchId);
        using var response = await SendAsync(HttpMethod.Get, path, null, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        if (!document.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<CallJob>();
        }

        // Items that deserialise to null are dropped rather than returned as null entries.
        return items.EnumerateArray()
            .Select(item => JsonSerializer.Deserialize<CallJob>(item))
            .Where(item => item is not null)
            .Select(item => item!)
            .ToList();
    }

    /// <summary>批量提交外呼（POST call-jobs/batch）。</summary>
    public async Task<CallJobBatchResult> CreateBatchAsync(CallJobBatchSubmit submit, CancellationToken cancellationToken = default)
    {
        using var content = new StringContent(JsonSerializer.Serialize(submit), Encoding.UTF8, "application/json");
        using var response = await SendAsync(HttpMethod.Post, "call-jobs/batch", content, cancellationToken);
        // Non-success statuses throw in ReadAsync before any deserialisation.
        return JsonSerializer.Deserialize<CallJobBatchResult>(await ReadAsync(response, cancellationToken))!;
    }

    /// <summary>号码规则：手机号（1 开头 11 位）或 + 开头的国际号码（E.164，最多 15 位数字）。先按 NormalizePhone 规整。</summary>
    public static bool IsValidPhone(string phone) => ValidPhone().IsMatch(NormalizePhone(phone));

    /// <summary>去掉首尾空白与号码内的空格、横线、点和括号；不含数字时得到空串。</summary>
    public static string NormalizePhone(string raw)
    {
        // For example, (138) 0000-0000 becomes 13800000000. Full-width parentheses are stripped
        // too. Input made only of separators becomes empty, which IsValidPhone rejects.
        var phone = PhoneNoise().Replace(raw, string.Empty);
        return phone.Any(char.IsDigit) ? phone : string.Empty;
    }

    /// <summary>The flat {code, message} body, worded as VoiceApiClient words it.</summary>
    public static CallJobApiException ParseError(string body, HttpStatusCode statusCode)
    {
        // Only code and message are carried over into the call-job exception type.
        var error = VoiceApiClient.ParseError(body, statusCode);
        return new CallJobApiException(error.Code, error.Message);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        // Checked before the token is fetched, so a refused base never sees the token.
        if (_http.BaseAddress is null || !EndpointPolicy.Allows(_http.BaseAddress, "https", "http")) throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        using var request = new HttpRequestMessage(method, path) { Content = content };
        // The token is fetched per request, so a refreshed token is used without rebuilding the
        // client. A blank token sends the request with no Authorization header.
        var token = await _accessToken();
        if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(request, cancellationToken);
    }

    private static async Task<string> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode) return body;
        throw ParseError(body, response.StatusCode);
    }

    /// <summary>
    /// Also disposes the handler passed to the constructor, since HttpClient(handler) owns it by
    /// default.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Accepts 1, then a digit 3 to 9, then nine more digits (11 in all); or + followed by a
    /// non-zero digit and 6 to 14 more, so 7 to 15 digits.
    /// </summary>
    [GeneratedRegex(@"^(1[3-9]\d{9}|\+[1-9]\d{6,14})$")]
    private static partial Regex ValidPhone();

    [GeneratedRegex(@"[\s\-\.\(\)（）]")]
    private static partial Regex PhoneNoise();
}
