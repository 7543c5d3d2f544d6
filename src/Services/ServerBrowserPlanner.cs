/*
 * Sends a browser task's goal, current page and finished steps to the server's planning endpoint
 * and returns the one next action the server picks. The constructor fixes the base address and
 * timeout once. Each PlanAsync call then checks that address with EndpointPolicy, builds the JSON
 * body, adds a bearer token read fresh from the delegate, and either deserialises the response's
 * action or throws with text built by ReadError. The instance owns its HttpClient, so Dispose ends
 * all use of it.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>
/// 浏览器任务的服务端规划器：把目标与当前页面交给服务端，取回下一步动作。
/// <para>
/// REST：<c>POST browser/tasks/{task_id}/plan</c>（task_id 经 Uri.EscapeDataString），
/// <c>Authorization: Bearer &lt;access_token&gt;</c>（token 为空时不带），Content-Type application/json，请求体：
/// <code>
/// {"goal":"…","step":3,"url":"https://…","title":"…","content":"页面快照文本（≤ 8000 字符）",
///  "history":[{"step":1,"action":"navigate","description":"跳转到 example.com","output":""}]}
/// </code>
/// step 是要规划的步号（从 1 起）；content 是 page.snapshot 的 text，截到 8000 字符；history 是本次执行中
/// 已完成的各步（output 是该步读到的文本，截到 1000 字符，没有则为空串）。
/// 成功（2xx）响应体：
/// <code>
/// {"action":{"action":"click","ref":"e3","selector":null,"value":null,"key":null,"url":null,"reason":"…","summary":null}}
/// </code>
/// action 取 BrowserStepDescription 的动作名（navigate/upload/download/click/fill/select/press/assert/extract/snapshot/wait），
/// 或 <c>done</c> 表示计划完成（summary 作为任务结果文本）；缺省字段可省略。
/// 失败：非 2xx，错误体为扁平的 <c>{"code","message"}</c>。
/// </para>
/// </summary>
public sealed class ServerBrowserPlanner : IDisposable
{
    /// <summary>页面快照送给服务端前截断的长度。</summary>
    public const int MaxContentChars = 8000;

    /// <summary>
    /// Web defaults match response keys to properties without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// The delegate is called on every request, so a token renewed after construction is used by
    /// the next plan.
    /// </summary>
    private readonly Func<string?> _accessToken;

    public ServerBrowserPlanner(string apiBase, Func<string?> accessToken)
    {
        // Planning waits on the server's model, so the timeout is longer than the control calls'.
        _http = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            BaseAddress = new Uri(apiBase.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60)
        };
        _accessToken = accessToken;
    }

    /// <summary>请求第 step 步的动作；Done 为 true 时计划结束。</summary>
    public async Task<BrowserPlanResult> PlanAsync(
        string taskId, string goal, int step, string url, string title, string content,
        IReadOnlyList<object> history, CancellationToken cancellationToken)
    {
        // This is checked on every call, before any body is built or sent.
        if (_http.BaseAddress is null || !EndpointPolicy.Allows(_http.BaseAddress, "https", "http"))
        {
            throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        }

        // The body is serialised with default options, so these names go out exactly as written,
        // and each history item is written by its runtime type.
        var body = new
        {
            goal,
            step,
            url,
            title,
            content = content.Length > MaxContentChars ? content[..MaxContentChars] : content,
            history
        };
        // Escaping keeps the task id inside one path segment: "a/b" is sent as "a%2Fb".
        using var request = new HttpRequestMessage(HttpMethod.Post, "browser/tasks/" + Uri.EscapeDataString(taskId) + "/plan")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        var token = _accessToken();
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        using var response = await _http.SendAsync(request, cancellationToken);
        // The body is read before the status check so that a failure can report the server's own
        // code and message.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadError(text, response.StatusCode));
        }

        // A body without "action" throws KeyNotFoundException, and a body that is not JSON throws
        // JsonException. An action of JSON null becomes an empty BrowserPlanAction.
        using var document = JsonDocument.Parse(text);
        var action = document.RootElement.GetProperty("action").Deserialize<BrowserPlanAction>(ReadOptions) ?? new BrowserPlanAction();
        return new BrowserPlanResult { Action = action };
    }

    /// <summary>
    /// Turns an error body into a message. {"code":"X","message":"m"} gives "X: m", and a string
    /// code with no or empty message gives just "X". A body that is not JSON, or has no code, gives
    /// the generic text with the numeric status, such as HTTP 502.
    /// </summary>
    private static string ReadError(string body, System.Net.HttpStatusCode statusCode)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("code", out var code))
            {
                var message = document.RootElement.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null;
                return string.IsNullOrEmpty(message) ? code.GetString() ?? $"HTTP {(int)statusCode}" : $"{code.GetString()}: {message}";
            }
        }
        catch (JsonException)
        {
            /* 非 JSON 错误响应使用状态码。 */
        }
        return $"浏览器任务规划失败：HTTP {(int)statusCode}";
    }

    public void Dispose() => _http.Dispose();
}
