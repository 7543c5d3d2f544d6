/*
 * Fetches the device line list from "devices" with a bearer token, after checking the base address
 * against EndpointPolicy. A non-success response becomes the exception built by
 * VoiceApiClient.ParseError.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 线路达标表 API 客户端。
/// 基址不满足 EndpointPolicy（非本机地址且非 HTTPS）时拒绝发送 Token。
/// </summary>
public sealed class DeviceApiClient : IDeviceApi, IDisposable
{
    private readonly HttpClient _http;
    private readonly Func<Task<string>> _accessToken;

    /// <summary>
    /// 便捷构造：内部创建无代理的 HttpClient。
    /// </summary>
    public DeviceApiClient(string apiBase, Func<Task<string>> accessToken)
        : this(new Uri(apiBase.TrimEnd('/') + "/"), accessToken, new HttpClientHandler { UseProxy = false })
    {
    }

    /// <summary>
    /// 主构造：由调用方注入 HttpClient 的 BaseAddress 与消息 Handler（便于测试）。
    /// </summary>
    public DeviceApiClient(Uri baseUri, Func<Task<string>> accessToken, HttpMessageHandler handler)
    {
        _http = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(15),
        };
        _accessToken = accessToken;
    }

    /// <summary>
    /// 拉取线路达标表（GET devices）。
    /// </summary>
    public async Task<IReadOnlyList<DeviceLine>> ListAsync(CancellationToken cancellationToken)
    {
        // Checked before the token delegate runs, so no token is requested for a disallowed base.
        if (_http.BaseAddress is null || !EndpointPolicy.Allows(_http.BaseAddress, "https", "http"))
        {
            throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, "devices");
        var token = await _accessToken();
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw VoiceApiClient.ParseError(body, response.StatusCode);
        }

        using var document = JsonDocument.Parse(body);
        // A missing or non-array "items" returns an empty list rather than throwing.
        if (!document.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<DeviceLine>();
        }

        // Uses default serializer options, and JSON null entries are dropped.
        return items.EnumerateArray()
            .Select(item => JsonSerializer.Deserialize<DeviceLine>(item))
            .Where(item => item is not null)
            .Select(item => item!)
            .ToList();
    }

    public void Dispose() => _http.Dispose();
}
