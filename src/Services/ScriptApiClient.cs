/*
 * Reads scripts and their versions from the REST API using a bearer token. Both queries go through
 * GetAsync, which enforces EndpointPolicy and fetches the token anew for every request. Any
 * non-success response becomes the exception built by CallJobApiClient.ParseError.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 剧本 REST 客户端（路径相对 API 基址）：
/// <list type="bullet">
/// <item><c>GET scripts?page=&amp;page_size=&amp;status=</c> → <c>{"items":[{"id","name","status"}],"total":n}</c></item>
/// <item><c>GET scripts/{id}/versions</c> → <c>{"items":[{"id","version","status"}]}</c></item>
/// <item>错误体 <c>{"code","message"}</c>，经 <see cref="CallJobApiClient.ParseError"/> 转为 CallJobApiException。</item>
/// </list>
/// 基址不满足 EndpointPolicy（非本机地址且非 HTTPS）时拒绝发送 Token。
/// </summary>
public sealed class ScriptApiClient : IScriptApi, IDisposable
{
    private readonly HttpClient _http;
    private readonly Func<Task<string>> _accessToken;

    /// <summary>
    /// Appends one trailing slash so relative paths such as "scripts" extend the base path rather
    /// than replacing its last segment.
    /// </summary>
    public ScriptApiClient(string apiBase, Func<Task<string>> accessToken)
        : this(new Uri(apiBase.TrimEnd('/') + "/"), accessToken, new HttpClientHandler { UseProxy = false })
    {
    }

    public ScriptApiClient(Uri baseUri, Func<Task<string>> accessToken, HttpMessageHandler handler)
    {
        // This HttpClient owns the handler, so Dispose releases both.
        _http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(30) };
        _accessToken = accessToken;
    }

    /// <summary>分页列出剧本（GET scripts）。</summary>
    public async Task<ScriptPage> ListAsync(int page, int pageSize, string status, CancellationToken cancellationToken = default)
    {
        // Only status is escaped. Page and pageSize are integers and go into the query unchanged.
        var body = await GetAsync($"scripts?page={page}&page_size={pageSize}&status={Uri.EscapeDataString(status)}", cancellationToken);
        return JsonSerializer.Deserialize<ScriptPage>(body)!;
    }

    /// <summary>列出一个剧本的全部版本（GET scripts/{id}/versions）。</summary>
    public async Task<IReadOnlyList<ScriptVersionDetail>> ListVersionsAsync(long scriptId, CancellationToken cancellationToken = default)
    {
        using var document = JsonDocument.Parse(await GetAsync($"scripts/{scriptId}/versions", cancellationToken));
        // A body without an items array yields an empty list instead of an error, and JSON null
        // entries are skipped.
        if (!document.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<ScriptVersionDetail>();
        }

        return items.EnumerateArray()
            .Select(item => JsonSerializer.Deserialize<ScriptVersionDetail>(item))
            .Where(item => item is not null)
            .Select(item => item!)
            .ToList();
    }

    private async Task<string> GetAsync(string path, CancellationToken cancellationToken)
    {
        // Checked before the token is fetched, so a refused base never sees the token.
        if (_http.BaseAddress is null || !EndpointPolicy.Allows(_http.BaseAddress, "https", "http")) throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        var token = await _accessToken();
        // An empty or whitespace token sends the request without an Authorization header.
        if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken);
        // The body is read before the status check so the error parser receives it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode) return body;
        throw CallJobApiClient.ParseError(body, response.StatusCode);
    }

    public void Dispose() => _http.Dispose();
}
