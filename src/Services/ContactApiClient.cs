/*
 * Fetches pages of active contacts over HTTP for IContactApi. ListAsync builds the query path.
 * SendAsync checks the base address with EndpointPolicy and attaches a bearer token fetched from
 * the supplied delegate on every request. ReadAsync returns the body, or throws the exception
 * built by CallJobApiClient.ParseError. The client owns its HttpClient and releases it in Dispose.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

public sealed class ContactApiClient : IContactApi, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new();
    private readonly HttpClient _http;
    private readonly Func<Task<string>> _accessToken;

    /// <summary>
    /// Adds a trailing slash so relative paths append to the base, and turns off the proxy; the
    /// other constructor accepts any handler.
    /// </summary>
    public ContactApiClient(string apiBase, Func<Task<string>> accessToken) : this(new Uri(apiBase.TrimEnd('/') + "/"), accessToken, new HttpClientHandler { UseProxy = false }) { }

    public ContactApiClient(Uri baseUri, Func<Task<string>> accessToken, HttpMessageHandler handler)
    {
        _http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(30) };
        _accessToken = accessToken;
    }

    public async Task<ContactPage> ListAsync(int page, int pageSize, string? query, CancellationToken cancellationToken)
    {
        // A blank query adds no q parameter; otherwise it is trimmed and escaped, so " a b "
        // becomes "&q=a%20b".
        var path = $"contacts?page={page}&page_size={pageSize}&status=active" + (string.IsNullOrWhiteSpace(query) ? string.Empty : "&q=" + Uri.EscapeDataString(query.Trim()));
        using var response = await SendAsync(HttpMethod.Get, path, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        var root = document.RootElement;
        // If items is absent or not an array, the list is empty; elements that deserialize to null
        // are dropped.
        var items = root.TryGetProperty("items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array
            ? itemsElement.EnumerateArray().Select(item => JsonSerializer.Deserialize<ContactItem>(item, JsonOptions)).Where(item => item is not null).Select(item => item!).ToList()
            : [];
        // A missing or non-integer total falls back to the item count, and page and page_size fall
        // back to the requested values.
        return new ContactPage(items,
            root.TryGetProperty("total", out var total) && total.TryGetInt32(out var totalValue) ? totalValue : items.Count,
            root.TryGetProperty("page", out var currentPage) && currentPage.TryGetInt32(out var pageValue) ? pageValue : page,
            root.TryGetProperty("page_size", out var size) && size.TryGetInt32(out var sizeValue) ? sizeValue : pageSize);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        // This check runs before the token delegate, so a rejected address never triggers a token
        // fetch.
        if (_http.BaseAddress is null || !EndpointPolicy.Allows(_http.BaseAddress, "https", "http")) throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        using var request = new HttpRequestMessage(method, path);
        var token = await _accessToken();
        // A blank token sends the request with no Authorization header.
        if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(request, cancellationToken);
    }

    private static async Task<string> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode) return content;
        throw CallJobApiClient.ParseError(content, response.StatusCode);
    }

    public void Dispose() => _http.Dispose();
}
