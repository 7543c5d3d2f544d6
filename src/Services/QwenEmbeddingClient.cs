/*
 * Turns texts into embedding vectors through an OpenAI-compatible HTTP endpoint. The constructor
 * fixes the base address, key and model. EmbedAsync checks the base address against EndpointPolicy
 * on every call, then posts the texts in batches of ten and concatenates the returned vectors in
 * input order.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>
/// 通义千问文本向量（OpenAI 兼容接口）：<c>POST {base}/embeddings</c>，请求
/// <c>{"model","input":[...]}</c>，响应 <c>{"data":[{"embedding":[...],"index":n}]}</c>。
/// 基址取环境变量 CALNOLIN_QWEN_BASE_URL，默认 DashScope 兼容模式；基址不满足 EndpointPolicy
/// （非本机地址且非 HTTPS）时拒绝发送 API Key。每次请求最多 10 段文本（该接口的单次上限）。
/// </summary>
public sealed class QwenEmbeddingClient : IEmbeddingProvider
{
    public const string DefaultBaseUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1";
    public const string DefaultModel = "text-embedding-v3";
    private const int BatchSize = 10;

    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly string _model;

    /// <summary><paramref name="model"/> 为空时使用 text-embedding-v3。</summary>
    public QwenEmbeddingClient(string apiKey, string? model)
    {
        var baseUrl = Environment.GetEnvironmentVariable("CALNOLIN_QWEN_BASE_URL");
        _http = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            // The trailing slash makes the relative path "embeddings" extend the base path, so a
            // base ending in /v1 yields /v1/embeddings instead of replacing v1. A malformed
            // variable value makes the constructor throw.
            BaseAddress = new Uri((string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim()).TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60),
        };
        _apiKey = apiKey;
        _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
    }

    public async Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken = default)
    {
        // Checked before any request is built, so a refused base never receives the API key.
        if (_http.BaseAddress is null || !EndpointPolicy.Allows(_http.BaseAddress, "https", "http"))
        {
            throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        }

        var vectors = new List<float[]>(texts.Count);
        // Batches are sent one after another. 23 texts make requests of 10, 10 and 3, and an empty
        // list sends nothing and returns an empty result.
        foreach (var batch in texts.Chunk(BatchSize))
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "embeddings")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { model = _model, input = batch }), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            using var response = await _http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A failed batch throws at once, and vectors from earlier batches are not returned.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"向量服务请求失败（{(int)response.StatusCode}）：{ErrorMessage(body)}");
            }

            using var document = JsonDocument.Parse(body);
            // Ordered by "index", which says which input each vector belongs to.
            var data = document.RootElement.GetProperty("data").EnumerateArray()
                .OrderBy(item => item.GetProperty("index").GetInt32())
                .Select(item => item.GetProperty("embedding").EnumerateArray().Select(v => v.GetSingle()).ToArray())
                .ToList();
            // Indices restart in each batch, so sorting within the batch and then appending keeps
            // vectors aligned with the input texts.
            vectors.AddRange(data);
        }
        return vectors;
    }

    /// <summary>The OpenAI form <c>{"error":{"message"}}</c>, the flat <c>{"message"}</c>, or the body itself.</summary>
    private static string ErrorMessage(string body)
    {
        // A body that is not JSON falls through and is returned as it is. An "error" that is a
        // string rather than an object leaves the top-level message to be tried.
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object) root = error;
            if (root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String) return message.GetString()!;
        }
        catch (JsonException)
        {
        }
        return body;
    }
}
