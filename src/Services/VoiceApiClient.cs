/*
 * Talks to the REST voice endpoints: it lists custom voices, reads the preset catalog, selects a
 * preset, uploads a sample, toggles a voice active and deletes one. Every call goes through the
 * private SendAsync, which checks the base address and adds a bearer token fetched for that
 * request. Then ReadAsync either returns the body or throws a VoiceApiException built by
 * ParseError. JSON responses are parsed with JsonDocument and the needed parts are deserialized
 * into the model types. Bad local samples are rejected with the same exception type before any
 * request is sent.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Text.Json;
using Calnolin.Client.Models;
using System.Linq;

namespace Calnolin.Client.Services;

/// <summary>语音接口的业务错误，code 直接来自服务端。</summary>
public sealed class VoiceApiException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Holds the server's code, the HTTP status as digits such as "503" when the body has none, or
    /// a code set locally by CreateAsync.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// 用户音色的 REST 客户端。非本机地址必须使用 HTTPS，
/// 否则会在发送前被拒绝。
/// </summary>
public sealed class VoiceApiClient : IVoiceApi, IDisposable
{
    /// <summary>客户端先行拒绝超过上限的文件，省一次上传。</summary>
    public const long MaxSampleBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Maps an extension to its upload Content-Type, ignoring case, so ".WAV" also matches; any
    /// other extension is rejected before upload.
    /// </summary>
    private static readonly Dictionary<string, string> SampleTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".wav"] = "audio/wav",
        [".mp3"] = "audio/mpeg",
        [".m4a"] = "audio/mp4",
    };

    /// <summary>
    /// Default options: no naming policy, and property names match case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new();

    private readonly HttpClient _http;
    /// <summary>
    /// Called before every request, so a refreshed token is used; an empty or whitespace token
    /// sends no Authorization header.
    /// </summary>
    private readonly Func<Task<string>> _accessToken;

    public VoiceApiClient(string apiBase, Func<Task<string>> accessToken)
        : this(new Uri(apiBase.TrimEnd('/') + "/"), accessToken,
            new HttpClientHandler { UseProxy = false })
    {
    }

    public VoiceApiClient(Uri baseUri, Func<Task<string>> accessToken, HttpMessageHandler handler)
    {
        // The client takes ownership of the handler and disposes it with itself; the 60-second
        // timeout also covers sample uploads.
        _http = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(60),
        };
        _accessToken = accessToken;
    }

    public async Task<IReadOnlyList<CustomVoice>> ListAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "voices", null, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        // A missing or non-array "items" gives an empty list, and JSON null entries are dropped.
        if (document.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            return items.EnumerateArray()
                .Select(item => item.Deserialize<CustomVoice>(JsonOptions))
                .Where(item => item is not null)
                .Select(item => item!)
                .ToList();
        return Array.Empty<CustomVoice>();
    }

    public async Task<VoiceCatalog> PresetsAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "voices/presets", null, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        var items = document.RootElement.TryGetProperty("items", out var element) && element.ValueKind == JsonValueKind.Array
            ? element.EnumerateArray().Select(item => item.Deserialize<PresetVoice>(JsonOptions)).Where(item => item is not null).Select(item => item!).ToList()
            : new List<PresetVoice>();
        // A missing or null "selected" becomes an empty string.
        var selected = document.RootElement.TryGetProperty("selected", out var selectedValue)
            ? selectedValue.GetString() ?? ""
            : "";
        return new VoiceCatalog(items, selected);
    }

    public async Task SetPresetAsync(string voiceId, CancellationToken cancellationToken)
    {
        using var content = new StringContent(JsonSerializer.Serialize(new { voice_id = voiceId }), Encoding.UTF8, "application/json");
        using var response = await SendAsync(HttpMethod.Put, "voice-preset", content, cancellationToken);
        // The body is read only so that a failure status throws.
        await ReadAsync(response, cancellationToken);
    }

    /// <summary>直接上传本地录音。</summary>
    public async Task<CustomVoice> CreateAsync(string name, string samplePath, CancellationToken cancellationToken)
    {
        var file = new FileInfo(samplePath);
        if (!file.Exists)
            throw new VoiceApiException("INVALID_REQUEST", "录音文件不存在，请重新选择");
        // The limit is inclusive: exactly 10,485,760 bytes passes. Size is checked before the
        // extension, so a 12 MB .txt file reports SAMPLE_TOO_LARGE.
        if (file.Length > MaxSampleBytes)
            throw new VoiceApiException("SAMPLE_TOO_LARGE", "录音文件不能超过 10 MB");
        if (!SampleTypes.TryGetValue(Path.GetExtension(samplePath), out var mimeType))
            throw new VoiceApiException("INVALID_REQUEST", "仅支持 WAV / MP3 / M4A 录音");

        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(name, Encoding.UTF8), "name");
        // The stream belongs to the multipart content and is closed when that content is disposed.
        var fileContent = new StreamContent(File.OpenRead(samplePath));
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        content.Add(fileContent, "file", Path.GetFileName(samplePath));

        using var response = await SendAsync(HttpMethod.Post, "voices", content, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        // A literal null body becomes an INTERNAL_ERROR exception instead of a null result.
        return document.RootElement.Deserialize<CustomVoice>(JsonOptions)
            ?? throw new VoiceApiException("INTERNAL_ERROR", "服务端返回了空的音色数据");
    }

    public async Task<CustomVoice> SetActiveAsync(long id, bool active, CancellationToken cancellationToken)
    {
        using var content = new StringContent(JsonSerializer.Serialize(new { active }), Encoding.UTF8, "application/json");
        using var response = await SendAsync(HttpMethod.Put, $"voices/{id}", content, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        return document.RootElement.Deserialize<CustomVoice>(JsonOptions)
            ?? throw new VoiceApiException("INTERNAL_ERROR", "服务端返回了空的音色数据");
    }

    public async Task DeleteAsync(long id, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"voices/{id}", null, cancellationToken);
        await ReadAsync(response, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        var baseUri = _http.BaseAddress;
        // Checked on every call, before the token is fetched.
        if (baseUri is null || !EndpointPolicy.Allows(baseUri, "https", "http"))
            throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        using var request = new HttpRequestMessage(method, path) { Content = content };
        var token = await _accessToken();
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Transport failures and timeouts surface as the HttpClient's own exceptions, not as
        // VoiceApiException.
        return await _http.SendAsync(request, cancellationToken);
    }

    private static async Task<string> ReadAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read before the status is checked, so error bodies can be parsed.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode)
            return body;
        throw ParseError(body, response.StatusCode);
    }

    /// <summary>
    /// A body that is not JSON, or not an object, keeps the numeric status as the code; for
    /// example, a 503 with an HTML body gives code "503" and the text for HTTP 503.
    /// </summary>
    public static VoiceApiException ParseError(string body, HttpStatusCode statusCode)
    {
        var code = ((int)statusCode).ToString();
        var message = "";
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("code", out var codeElement))
                    code = codeElement.GetString() ?? code;
                if (document.RootElement.TryGetProperty("message", out var messageElement))
                    message = messageElement.GetString() ?? "";
            }
        }
        catch (JsonException)
        {
        }

        // A recognized code picks its text whatever the status is. Only unknown codes fall back to
        // the status: 401 gives the expired-login text, otherwise the server message or the status
        // number is shown. VOICE_SAMPLE_REJECTED rewrites the provider's English phrases into a
        // hint to re-record.
        return new VoiceApiException(code, Describe(code, message, statusCode));
    }

    /// <summary>
    /// 面向小白的文案。服务端返回的阿里云原始 message 信息量低且
    /// 夹杂英文，不能直接抛给用户。
    /// </summary>
    private static string Describe(string code, string message, HttpStatusCode statusCode) => code switch
    {
        "VOICE_LIMIT_EXCEEDED" => "音色数量已达上限（10 个），请先删除不用的音色",
        "VOICE_SAMPLE_REJECTED" => "录音未通过审核："
            + message.Replace("voice sample rejected by provider", "请换一段更清晰、只有本人说话的录音")
                .Replace("voice sample rejected: ", string.Empty),
        "VOICE_NOT_READY" => "音色还在审核中，通过后才能启用",
        "UPSTREAM_ERROR" => "阿里云音色服务暂时不可用，请稍后重试",
        "SAMPLE_TOO_LARGE" => "录音文件不能超过 10 MB",
        "VOICE_NOT_FOUND" => "音色不存在，可能已被删除",
        "INVALID_REQUEST" => string.IsNullOrEmpty(message) ? "请求参数不正确" : message,
        _ => statusCode == HttpStatusCode.Unauthorized
            ? "登录已过期，请重新登录"
            : string.IsNullOrEmpty(message)
                ? $"请求失败（HTTP {(int)statusCode}）"
                : "请求失败：" + message,
    };

    /// <summary>
    /// Also disposes the handler passed to the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
