/*
 * Wraps the creative-job HTTP API: it submits product images as multipart jobs, lists and fetches
 * jobs and gallery items, toggles sharing, and downloads finished results. Every API call goes
 * through SendAsync, which checks the base address against EndpointPolicy, attaches a freshly
 * requested bearer token and an optional idempotency key. The response then goes through
 * ReadAsync, which returns the body on success or throws a CreativeApiException built by
 * ParseError and Describe. Job-returning calls expect the job under a "job" property, and
 * page-returning calls fall back to the request values when the server omits fields. Local checks
 * in Validate run before any file is opened or request sent.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 产品创意（AI 视频/图片生成）API 客户端。
/// 生成走异步任务：提交后返回 job，可再按 ID 查询任务状态。
/// 基址不满足 EndpointPolicy（非本机地址且非 HTTPS）时拒绝发送 Token。
/// </summary>
public sealed class CreativeApiClient : ICreativeApi, IDisposable
{
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes, compared against the file length before upload. The
    /// texts in Validate and Describe say "10 MB", so change them together with this value.
    /// </summary>
    public const long MaxImageBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Compared against string.Length, which counts UTF-16 code units. A 100-character name passes
    /// and 101 fails, and the same limit applies to ProductName and Slogan separately.
    /// </summary>
    public const int MaxTextLength = 100;
    /// <summary>
    /// Maps an extension to the upload Content-Type, ignoring case, so ".PNG" matches. Validate
    /// checks the key first because the indexer in SubmitAsync would throw KeyNotFoundException for an
    /// unlisted extension.
    /// </summary>
    private static readonly Dictionary<string, string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".bmp"] = "image/bmp", [".webp"] = "image/webp",
    };
    /// <summary>
    /// Allowed values for Goal, checked only when Kind is "video". A null Goal is never contained,
    /// so video submissions must name one.
    /// </summary>
    private static readonly string[] VideoGoals = { "product_opening", "creative_scene" };
    private static readonly string[] Styles = { "minimal_premium", "warm_lifestyle", "tech", "vibrant_commerce" };
    /// <summary>
    /// Default options shared by every deserialization in this class, so all models are parsed with
    /// the same rules.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new();
    private readonly HttpClient _http;
    private readonly Func<Task<string>> _accessToken;
    private readonly Uri _baseUri;

    /// <summary>
    /// 便捷构造：内部创建无代理的 HttpClient。
    /// </summary>
    public CreativeApiClient(string apiBase, Func<Task<string>> accessToken)
        : this(new Uri(apiBase.TrimEnd('/') + "/"), accessToken, new HttpClientHandler { UseProxy = false })
    {
    }

    /// <summary>
    /// 主构造：由调用方注入 HttpClient 的 BaseAddress 与消息 Handler（便于测试）。
    /// </summary>
    public CreativeApiClient(Uri baseUri, Func<Task<string>> accessToken, HttpMessageHandler handler)
    {
        // Kept apart from HttpClient.BaseAddress so ResolveResultUrl can resolve relative result
        // links against the same base.
        _baseUri = baseUri;
        _http = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(120),
        };
        _accessToken = accessToken;
    }

    /// <summary>创建生成任务（multipart）。</summary>
    public async Task<CreativeJob> SubmitAsync(CreativeSubmit submit, string? idempotencyKey, CancellationToken cancellationToken)
    {
        // Runs before the file is opened, so a missing, oversized or unsupported image fails
        // without any network traffic.
        Validate(submit);
        using var content = new MultipartFormDataContent();
        // The stream stays open until the method returns, which covers the whole upload; disposing
        // it earlier would break sending the content.
        await using var imageStream = File.OpenRead(submit.ImagePath);
        var image = new StreamContent(imageStream);
        // The indexer cannot miss here because Validate already rejected extensions absent from
        // ImageTypes.
        image.Headers.ContentType = new MediaTypeHeaderValue(ImageTypes[Path.GetExtension(submit.ImagePath)]);
        content.Add(image, "file", Path.GetFileName(submit.ImagePath));
        content.Add(new StringContent(submit.Kind, Encoding.UTF8), "kind");
        if (!string.IsNullOrEmpty(submit.Goal))
        {
            content.Add(new StringContent(submit.Goal, Encoding.UTF8), "goal");
        }

        content.Add(new StringContent(submit.Style, Encoding.UTF8), "style");
        if (!string.IsNullOrEmpty(submit.ProductName))
        {
            content.Add(new StringContent(submit.ProductName, Encoding.UTF8), "product_name");
        }

        if (!string.IsNullOrEmpty(submit.Slogan))
        {
            content.Add(new StringContent(submit.Slogan, Encoding.UTF8), "slogan");
        }

        if (submit.RefSource is not null)
        {
            content.Add(new StringContent(submit.RefSource, Encoding.UTF8), "ref_source");
            // Validate requires RefSource and RefId to be both set or both null, so RefId has a
            // value whenever RefSource is present.
            content.Add(new StringContent(submit.RefId!.Value.ToString(), Encoding.UTF8), "ref_id");
        }

        using var response = await SendAsync(HttpMethod.Post, "creative/jobs", content, idempotencyKey, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        return ParseJob(document.RootElement);
    }

    public async Task<CreativeJobPage> ListAsync(int page, int pageSize, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, $"creative/jobs?page={page}&page_size={pageSize}", null, null, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        var root = document.RootElement;
        // JSON null entries in "items" deserialize to null and are dropped. A missing or non-array
        // "items" gives an empty page.
        var items = root.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => JsonSerializer.Deserialize<CreativeJob>(item, JsonOptions)).Where(item => item is not null).Select(item => item!).ToList()
            : new List<CreativeJob>();
        // Absent or non-integer fields fall back to local values. For example, a response with
        // three items and no "total" yields total 3, and page and page_size fall back to the
        // arguments passed in.
        return new CreativeJobPage(
            items,
            root.TryGetProperty("total", out var total) && total.TryGetInt64(out var totalValue) ? totalValue : items.Count,
            root.TryGetProperty("page", out var currentPage) && currentPage.TryGetInt32(out var pageValue) ? pageValue : page,
            root.TryGetProperty("page_size", out var size) && size.TryGetInt32(out var sizeValue) ? sizeValue : pageSize);
    }

    public async Task<CreativeJob> GetAsync(long id, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, $"creative/jobs/{id}", null, null, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        return ParseJob(document.RootElement);
    }

    public async Task<CreativeResultUrl> GetResultUrlAsync(long id, CancellationToken cancellationToken)
    {
        // Uses POST rather than GET; the reply is deserialized directly from the root, unlike job
        // calls that unwrap "job".
        using var response = await SendAsync(HttpMethod.Post, $"creative/jobs/{id}/result-url", null, null, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        return JsonSerializer.Deserialize<CreativeResultUrl>(document.RootElement, JsonOptions)
            ?? throw new CreativeApiException("INTERNAL_ERROR", "服务端返回了空的下载地址");
    }

    /// <summary>跟随签名下载链接把成品写入目标路径（签名链接自带鉴权，不附加 API Token）。</summary>
    public async Task DownloadResultAsync(string signedUrl, string destinationPath, CancellationToken cancellationToken)
    {
        // This checks the resolved download URI itself, not the API base. A result hosted on
        // another server must therefore also pass the HTTPS-or-loopback rule.
        var uri = ResolveResultUrl(signedUrl);
        if (!EndpointPolicy.Allows(uri, "https", "http"))
        {
            throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        }

        // Built directly instead of through SendAsync, so no Authorization or idempotency header
        // is attached to the signed link.
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // ResponseHeadersRead lets the status be checked before the body is pulled, and the body
        // is then streamed to disk rather than buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // 必须在写入任何字节之前判定：失败响应体（小 JSON 错误或 HTML）的内容不定
        if (!response.IsSuccessStatusCode)
        {
            throw ParseError(await response.Content.ReadAsStringAsync(cancellationToken), response.StatusCode);
        }

        // Created only after a success status, so a failed download never creates or truncates the
        // destination file. An existing file is overwritten.
        await using var target = File.Create(destinationPath);
        await response.Content.CopyToAsync(target, cancellationToken);
    }

    public Uri ResolveResultUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(_baseUri, url); // 相对路径按 API 基址解析（本地模式 /v1/files/...）
    }

    // ---------- 案例库（登录后公开/审核通过的成品只读列表，可作参考素材） ----------

    /// <summary>分页读取案例库成品（可按 video/image 筛选）。</summary>
    public async Task<GalleryPage> ListGalleryAsync(int page, int pageSize, string? kind, CancellationToken cancellationToken)
    {
        // Rejected locally before any request. Because only null, "video" and "image" pass, the
        // value can be appended to the query without escaping.
        if (kind is not (null or "video" or "image"))
        {
            throw new CreativeApiException("INVALID_REQUEST", "案例筛选类型不正确");
        }

        var path = $"creative/gallery?page={page}&page_size={pageSize}" + (kind is null ? "" : $"&kind={kind}");
        using var response = await SendAsync(HttpMethod.Get, path, null, null, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        var root = document.RootElement;
        var items = root.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => JsonSerializer.Deserialize<GalleryItem>(item, JsonOptions)).Where(item => item is not null).Select(item => item!).ToList()
            : new List<GalleryItem>();
        return new GalleryPage(
            items,
            root.TryGetProperty("total", out var total) && total.TryGetInt32(out var totalValue) ? totalValue : items.Count,
            root.TryGetProperty("page", out var currentPage) && currentPage.TryGetInt32(out var pageValue) ? pageValue : page,
            root.TryGetProperty("page_size", out var size) && size.TryGetInt32(out var sizeValue) ? sizeValue : pageSize);
    }

    /// <summary>取案例素材临时预览 URL。</summary>
    public async Task<CreativeResultUrl> GetGalleryPreviewUrlAsync(string source, long id, CancellationToken cancellationToken)
    {
        // Only these two sources are accepted, matching the values Validate allows for RefSource;
        // the value becomes a path segment.
        if (source is not ("template" or "job"))
        {
            throw new CreativeApiException("INVALID_REQUEST", "参考素材来源不正确");
        }

        using var response = await SendAsync(HttpMethod.Get, $"creative/gallery/{source}/{id}/preview-url", null, null, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        return JsonSerializer.Deserialize<CreativeResultUrl>(document.RootElement, JsonOptions)
            ?? throw new CreativeApiException("INTERNAL_ERROR", "服务端返回了空的预览地址");
    }

    /// <summary>分享/取消分享。分享需同时提交 consent=true，否则不发起请求。</summary>
    public async Task<CreativeJob> ShareAsync(long id, bool shared, bool consent, CancellationToken cancellationToken)
    {
        // Unsharing needs no consent. Sharing without consent throws before a token is requested
        // or a request is sent.
        if (shared && !consent)
        {
            throw new CreativeApiException("INVALID_REQUEST", "分享作品前需要确认授权");
        }

        // The anonymous type keeps its lowercase member names, so the body is, for example,
        // {"shared":true,"consent":true}.
        using var content = new StringContent(JsonSerializer.Serialize(new { shared, consent }), Encoding.UTF8, "application/json");
        using var response = await SendAsync(HttpMethod.Post, $"creative/jobs/{id}/share", content, null, cancellationToken);
        using var document = JsonDocument.Parse(await ReadAsync(response, cancellationToken));
        return ParseJob(document.RootElement);
    }

    private static void Validate(CreativeSubmit submit)
    {
        // Existence is checked first because reading Length on a missing file would throw
        // FileNotFoundException instead of the friendly error.
        var file = new FileInfo(submit.ImagePath);
        if (!file.Exists)
        {
            throw new CreativeApiException("INVALID_REQUEST", "产品图不存在，请重新选择");
        }

        if (file.Length > MaxImageBytes)
        {
            throw new CreativeApiException("IMAGE_TOO_LARGE", "产品图不能超过 10 MB");
        }

        if (!ImageTypes.ContainsKey(Path.GetExtension(submit.ImagePath)))
        {
            throw new CreativeApiException("INVALID_REQUEST", "仅支持 JPG / JPEG / PNG / BMP / WEBP 图片");
        }

        if (submit.Kind is not ("video" or "image"))
        {
            throw new CreativeApiException("INVALID_REQUEST", "生成类型不正确");
        }

        // Goal is only required for video. For image jobs a non-empty Goal is still sent by
        // SubmitAsync without being checked against VideoGoals.
        if (submit.Kind == "video" && !VideoGoals.Contains(submit.Goal))
        {
            throw new CreativeApiException("INVALID_REQUEST", "请选择视频目标（产品实拍开场 / 创意场景）");
        }

        if (!Styles.Contains(submit.Style))
        {
            throw new CreativeApiException("INVALID_REQUEST", "请选择风格");
        }

        if ((submit.ProductName?.Length ?? 0) > MaxTextLength || (submit.Slogan?.Length ?? 0) > MaxTextLength)
        {
            throw new CreativeApiException("INVALID_REQUEST", $"产品名和标语不能超过 {MaxTextLength} 字");
        }

        // Exactly one of the two being set is rejected, which lets SubmitAsync dereference RefId
        // whenever RefSource is present.
        if ((submit.RefSource is null) != (submit.RefId is null))
        {
            throw new CreativeApiException("INVALID_REQUEST", "参考素材来源与 ID 必须成对提供");
        }

        if (submit.RefSource is not (null or "template" or "job"))
        {
            throw new CreativeApiException("INVALID_REQUEST", "参考素材来源不正确");
        }

        // A zero or negative ID is rejected; any positive long passes.
        if (submit.RefId is { } refId && refId <= 0)
        {
            throw new CreativeApiException("INVALID_REQUEST", "参考素材 ID 不正确");
        }
    }

    private static CreativeJob ParseJob(JsonElement root)
    {
        // A missing "job" property and a JSON null under it both raise the same INTERNAL_ERROR
        // exception.
        if (!root.TryGetProperty("job", out var element))
        {
            throw new CreativeApiException("INTERNAL_ERROR", "服务端返回了空的任务数据");
        }

        return JsonSerializer.Deserialize<CreativeJob>(element, JsonOptions)
            ?? throw new CreativeApiException("INTERNAL_ERROR", "服务端返回了空的任务数据");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, string? idempotencyKey, CancellationToken cancellationToken)
    {
        // Runs before the token delegate is invoked, so for a disallowed base no token is
        // requested or sent.
        if (_http.BaseAddress is null || !EndpointPolicy.Allows(_http.BaseAddress, "https", "http"))
        {
            throw new InvalidOperationException("非本机地址必须使用 HTTPS");
        }

        using var request = new HttpRequestMessage(method, path) { Content = content };
        // The delegate is awaited on every request, so a refreshed token is picked up without
        // rebuilding the client. A blank token sends the request with no Authorization header.
        var token = await _accessToken();
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (!string.IsNullOrEmpty(idempotencyKey))
        {
            // TryAddWithoutValidation skips header-format checks; an empty or null key omits the
            // header entirely.
            request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        }

        return await _http.SendAsync(request, cancellationToken);
    }

    private static async Task<string> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read even on failure, because ParseError needs it to extract the server's
        // code and message.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return body;
        }

        throw ParseError(body, response.StatusCode);
    }

    public static CreativeApiException ParseError(string body, HttpStatusCode statusCode)
    {
        // Starts from the numeric status, so a 404 with an HTML body stays code "404" and message
        // "". Describe then yields "请求失败（HTTP 404）".
        var code = ((int)statusCode).ToString();
        var message = "";
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("code", out var codeElement))
                {
                    // A JSON "code" string replaces the numeric default, and a JSON null keeps it.
                    code = codeElement.GetString() ?? code;
                }

                if (document.RootElement.TryGetProperty("message", out var messageElement))
                {
                    message = messageElement.GetString() ?? "";
                }
            }
        }
        catch (JsonException)
        {
        }

        return new CreativeApiException(code, Describe(code, message, statusCode));
    }

    private static string Describe(string code, string message, HttpStatusCode statusCode)
    {
        // Known codes map to fixed texts regardless of status. Only INVALID_REQUEST prefers the
        // server message, and a 401 with an unknown code becomes the re-login text.
        return code switch
        {
            "creative_quota_exceeded" => "创意生成配额不足，请升级套餐或等下月额度刷新",
            "SUBSCRIPTION_EXPIRED" => "订阅已失效，请先购买或续费套餐",
            "CREATIVE_JOB_NOT_FOUND" => "任务不存在，可能已被删除",
            "CREATIVE_JOB_KEY_TAKEN" => "幂等键已被占用，请更换后重试",
            "CREATIVE_RESULT_NOT_READY" => "结果还没有生成，请稍后再试",
            "CREATIVE_LINK_INVALID" => "下载链接无效或已过期，请重新获取",
            "CREATIVE_RESULT_NOT_FOUND" => "生成结果文件不存在，可能已被清理",
            "CREATIVE_REF_NOT_AVAILABLE" => "该案例素材暂不可用作参考，请更换后重试",
            "IMAGE_TOO_LARGE" => "产品图不能超过 10 MB",
            "INVALID_REQUEST" => string.IsNullOrEmpty(message) ? "请求参数不正确" : message,
            _ => statusCode == HttpStatusCode.Unauthorized
                ? "登录已过期，请重新登录"
                : (string.IsNullOrEmpty(message) ? $"请求失败（HTTP {(int)statusCode}）" : "请求失败：" + message),
        };
    }

    public void Dispose()
    {
        // HttpClient built with only a handler also disposes that handler, including one injected
        // by a caller.
        _http.Dispose();
    }
}
