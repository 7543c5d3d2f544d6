/*
 * Calls the authenticated billing endpoints for plans, orders, subscription and payment links.
 * Every request fetches an access token through the supplied delegate and sends it as a Bearer
 * header. Each response goes through ReadAsync, which throws the shared API error for non-success
 * statuses. Otherwise it returns a parsed JsonDocument that the caller disposes. List endpoints
 * read an "items" array, and single values are read from named properties.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>Authenticated billing API client.</summary>
public sealed class BillingApiClient : IBillingApi, IDisposable
{
    private readonly HttpClient _http;
    private readonly Func<Task<string?>> _accessToken;

    /// <summary>
    /// The convenience constructor disables any system proxy, while the other accepts a
    /// caller-supplied handler.
    /// </summary>
    public BillingApiClient(string apiBase, Func<Task<string?>> accessToken)
        : this(new Uri(apiBase.TrimEnd('/') + "/"), accessToken, new HttpClientHandler { UseProxy = false })
    { }

    public BillingApiClient(Uri baseUri, Func<Task<string?>> accessToken, HttpMessageHandler handler)
    {
        _http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(15) };
        _accessToken = accessToken;
    }

    public Task<IReadOnlyList<PlanVersion>> ListPlansAsync(CancellationToken cancellationToken) => ListAsync<PlanVersion>("billing/plans", cancellationToken);

    public Task<IReadOnlyList<OrderItem>> ListOrdersAsync(CancellationToken cancellationToken) => ListAsync<OrderItem>("billing/orders?limit=20", cancellationToken);

    public async Task<SubscriptionInfo?> GetSubscriptionAsync(CancellationToken cancellationToken)
    {
        using var document = await GetAsync("billing/subscription", cancellationToken);
        // Returns null when "subscription" is absent or not an object, for example JSON null.
        return document.RootElement.TryGetProperty("subscription", out var value) && value.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<SubscriptionInfo>(value)
            : null;
    }

    public async Task<OrderItem> CreateOrderAsync(long planVersionId, CancellationToken cancellationToken)
    {
        // Builds its own request instead of using GetAsync because it needs a JSON body.
        using var request = new HttpRequestMessage(HttpMethod.Post, "billing/orders");
        request.Headers.Authorization = await AuthorizationAsync();
        request.Content = JsonContent.Create(new { plan_version_id = planVersionId });
        using var response = await _http.SendAsync(request, cancellationToken);
        using var document = await ReadAsync(response, cancellationToken);
        return JsonSerializer.Deserialize<OrderItem>(document.RootElement) ?? throw new InvalidOperationException("服务端未返回订单");
    }

    public async Task<string> PayAsync(long orderId, CancellationToken cancellationToken)
    {
        // Payment is requested with a POST and must answer with a string "pay_url", otherwise it
        // throws.
        using var document = await GetAsync($"billing/orders/{orderId}/pay", cancellationToken, HttpMethod.Post);
        return document.RootElement.TryGetProperty("pay_url", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? throw new InvalidOperationException("服务端未返回支付地址")
            : throw new InvalidOperationException("服务端未返回支付地址");
    }

    private async Task<IReadOnlyList<T>> ListAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var document = await GetAsync(path, cancellationToken);
        // A missing or non-array "items" yields an empty list, and null entries are dropped. For
        // example, [ {...}, null ] gives one item.
        return document.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray().Select(item => JsonSerializer.Deserialize<T>(item)).Where(item => item is not null).Select(item => item!).ToList()
            : Array.Empty<T>();
    }

    private async Task<JsonDocument> GetAsync(string path, CancellationToken cancellationToken, HttpMethod? method = null)
    {
        // The endpoint check runs before each request, so a disallowed base address fails before
        // any token is sent.
        if (_http.BaseAddress is null || !EndpointPolicy.Allows(_http.BaseAddress, "https", "http")) throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        using var request = new HttpRequestMessage(method ?? HttpMethod.Get, path);
        request.Headers.Authorization = await AuthorizationAsync();
        using var response = await _http.SendAsync(request, cancellationToken);
        return await ReadAsync(response, cancellationToken);
    }

    private async Task<AuthenticationHeaderValue?> AuthorizationAsync()
    {
        // The delegate is awaited per request so a refreshed token is picked up. An empty token
        // still yields a Bearer header with no parameter.
        var token = await _accessToken();
        return string.IsNullOrWhiteSpace(token) ? new AuthenticationHeaderValue("Bearer") : new AuthenticationHeaderValue("Bearer", token);
    }

    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw VoiceApiClient.ParseError(content, response.StatusCode);
        return JsonDocument.Parse(content);
    }

    public void Dispose() => _http.Dispose();
}
