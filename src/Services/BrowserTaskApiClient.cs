/*
 * Sends cancel requests for browser tasks to a control API and turns failures into readable
 * messages. The constructor fixes the base address and client settings once. CancelAsync checks
 * the endpoint, then posts an empty JSON object with an optional bearer token. On a non-success
 * status it passes the response body to ReadError to build the exception text.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>浏览器任务控制 HTTP 客户端。</summary>
public sealed class BrowserTaskApiClient : IDisposable
{
    private readonly HttpClient _http;

    public BrowserTaskApiClient(string apiBase)
    {
        // Requests go out directly, bypassing any proxy, and time out after 15 seconds.
        _http = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            BaseAddress = new Uri(apiBase.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    /// <summary>POST browser/tasks/{taskId}/cancel；token 为空时由服务端认证结果拒绝。</summary>
    public async Task CancelAsync(string taskId, string? accessToken, CancellationToken cancellationToken = default)
    {
        if (_http.BaseAddress is null || !EndpointPolicy.Allows(_http.BaseAddress, "https", "http"))
        {
            throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        }
        // taskId is escaped as a single path segment, so a/b is sent as a%2Fb and cannot alter the
        // route.
        using var request = new HttpRequestMessage(HttpMethod.Post, "browser/tasks/" + Uri.EscapeDataString(taskId) + "/cancel")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
        // A blank token sends no Authorization header at all.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        using var response = await _http.SendAsync(request, cancellationToken);
        // The body is read before the status check because the error text is built from it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadError(body, response.StatusCode));
        }
    }

    private static string ReadError(string body, System.Net.HttpStatusCode statusCode)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("code", out var codeElement))
            {
                var message = document.RootElement.TryGetProperty("message", out var messageElement)
                    ? messageElement.GetString()
                    : null;
                var code = codeElement.GetString();
                // The two known codes map to fixed user-facing messages and ignore the server's
                // message.
                if (code == "TASK_NOT_CANCELLABLE") return "任务已结束，无需停止";
                if (code == "TASK_NOT_FOUND") return "服务端找不到该任务";
                // Other codes are joined with the message, so code X with message Y gives "X: Y";
                // with no message the code alone is used, or the HTTP status if the code is null.
                return string.IsNullOrEmpty(message) ? code ?? $"HTTP {(int)statusCode}" : $"{code}: {message}";
            }
        }
        catch (JsonException)
        {
            /* 非 JSON 错误响应使用状态码。 */
        }
        // Reached for non-JSON bodies and for JSON without a code property, such as a plain-text
        // 502 page.
        return $"停止失败：HTTP {(int)statusCode}";
    }

    public void Dispose() => _http.Dispose();
}
