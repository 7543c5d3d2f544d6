/*
 * Answers server tool calls by running read-only searches over the local knowledge, product and
 * media libraries. RegisterAsync advertises the fixed tool table through the injected send
 * delegate. HandleAsync reads the tool name and arguments from an incoming envelope, validates the
 * arguments with the static helpers, calls the matching LocalLibraryService search and reshapes
 * each hit into snake_case fields. It then replies under the same request id. Bad input and
 * library exceptions alike become error replies, and every outcome is also reported through the
 * status callback.
 */
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>
/// 服务端可调用的本地工具：在本机的知识库、产品库、素材库里只读搜索。
/// </summary>
/// <remarks>
/// Messages go in ServerConnection's envelope <c>{version, type, request_id, data}</c>:
/// <list type="bullet">
/// <item>client → server <c>tool.register</c>, request_id a new id, data
/// <c>{"tools":[{"name","description","parameters":&lt;JSON schema object&gt;}]}</c>, after every connect;</item>
/// <item>server → client <c>tool.call</c>, data <c>{"name":string,"arguments":{...}}</c>;</item>
/// <item>client → server <c>tool.result</c> with the call's request_id, data <c>{"ok":true,"result":&lt;value&gt;}</c>
/// or <c>{"ok":false,"error":{"code":string,"message":string}}</c>, code <c>unknown_tool</c>,
/// <c>invalid_arguments</c> or <c>tool_failed</c> (the library threw).</item>
/// </list>
/// Tools (limit 1-50, default 10), each answering an array:
/// <c>knowledge_search {query, limit?}</c> → <c>[{score, document_id, title, source, text}]</c>;
/// <c>product_search {account_id, query, limit?}</c> → <c>[{id, sku, name, price_cents, stock, category, attributes}]</c>,
/// products being kept per account; <c>media_search {query, limit?}</c> → <c>[{id, name, path, mime, tags, description}]</c>.
/// </remarks>
public sealed class LocalToolService
{
    private const int DefaultLimit = 10;
    private const int MaxLimit = 50;

    /// <summary>
    /// One schema object is shared by every tool's limit property, so the advertised range stays
    /// tied to MaxLimit, which Count enforces.
    /// </summary>
    private static readonly object Limit = new { type = "integer", minimum = 1, maximum = MaxLimit, description = "最多返回条数，默认 10" };

    /// <summary>
    /// These anonymous objects are serialized as the tool.register payload. Each parameters value
    /// is a JSON schema whose required list matches the arguments the handler rejects when missing.
    /// </summary>
    private static readonly object[] Tools =
    [
        new
        {
            name = "knowledge_search",
            description = "搜索用户本机知识库中的文档片段",
            parameters = new
            {
                type = "object",
                properties = new { query = new { type = "string", description = "搜索词" }, limit = Limit },
                required = new[] { "query" },
            },
        },
        new
        {
            name = "product_search",
            description = "按名称、SKU、分类或属性搜索用户本机产品库中某账户的产品（价格单位为分）",
            parameters = new
            {
                type = "object",
                properties = new
                {
                    account_id = new { type = "integer", description = "产品所属账户" },
                    query = new { type = "string", description = "搜索词" },
                    limit = Limit,
                },
                required = new[] { "account_id", "query" },
            },
        },
        new
        {
            name = "media_search",
            description = "按名称、标签或描述搜索用户本机素材库中的图片与视频",
            parameters = new
            {
                type = "object",
                properties = new { query = new { type = "string", description = "搜索词" }, limit = Limit },
                required = new[] { "query" },
            },
        },
    ];

    /// <summary>
    /// Called as (message type, request id, data, token) to put a message on the server connection.
    /// </summary>
    private readonly Func<string, string, object, CancellationToken, Task> _send;
    private readonly Action<string> _setStatus;
    private readonly LocalLibraryService _library;

    public LocalToolService(Func<string, string, object, CancellationToken, Task> send, Action<string> setStatus, LocalLibraryService library)
    {
        _send = send;
        _setStatus = setStatus;
        _library = library;
    }

    /// <summary>向服务端登记本地工具列表。</summary>
    public Task RegisterAsync() =>
        _send("tool.register", Guid.NewGuid().ToString("N"), new { tools = Tools }, CancellationToken.None);

    /// <summary>执行一次 tool.call，并以同一 request_id 回复 tool.result。</summary>
    public async Task HandleAsync(ServerEnvelope envelope)
    {
        object reply;
        // A missing or non-string name becomes an empty string, which falls to the switch's
        // default arm and yields unknown_tool.
        var name = envelope.Data.ValueKind == JsonValueKind.Object && envelope.Data.TryGetProperty("name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String
            ? nameElement.GetString()!
            : "";
        // Without an arguments property this is a default JsonElement of kind Undefined, so Query
        // and AccountId then throw invalid_arguments.
        var arguments = envelope.Data.ValueKind == JsonValueKind.Object && envelope.Data.TryGetProperty("arguments", out var argumentsElement) ? argumentsElement : default;
        try
        {
            // Arguments are read in call order, so for product_search an invalid account_id is
            // reported before an invalid query or limit. Product attributes are parsed back from
            // their stored JSON text so they go out as a nested object, not a string. Text that
            // fails to parse throws here and is reported as tool_failed.
            object[] result = name switch
            {
                "knowledge_search" => (await _library.SearchKnowledgeAsync(Query(arguments), Count(arguments)))
                    .Select(h => new { score = h.Score, document_id = h.DocumentId, title = h.Title, source = h.Source, text = h.Text })
                    .ToArray(),
                "product_search" => (await _library.SearchProductsAsync(AccountId(arguments), Query(arguments), Count(arguments)))
                    .Select(p => new
                    {
                        id = p.Id, sku = p.Sku, name = p.Name, price_cents = p.PriceCents, stock = p.Stock, category = p.Category,
                        attributes = JsonSerializer.Deserialize<JsonElement>(p.AttributesJson),
                    })
                    .ToArray(),
                "media_search" => (await _library.SearchMediaAsync(Query(arguments), Count(arguments)))
                    .Select(m => new { id = m.Id, name = m.Name, path = m.Path, mime = m.Mime, tags = m.Tags, description = m.Description })
                    .ToArray(),
                _ => throw new ToolException("unknown_tool", $"未知的本地工具：{name}"),
            };
            reply = new { ok = true, result };
            _setStatus($"本地工具 {name}：返回 {result.Length} 条");
        }
        catch (Exception ex)
        {
            // Only ToolException carries its own code. Any other exception, such as one thrown by
            // the library, is sent as tool_failed with its message.
            var code = ex is ToolException tool ? tool.Code : "tool_failed";
            reply = new { ok = false, error = new { code, message = ex.Message } };
            _setStatus($"本地工具 {name} 失败：{ex.Message}");
        }
        // This runs after both branches, so every call gets exactly one tool.result. An exception
        // from sending itself is not caught here and reaches the caller.
        await _send("tool.result", envelope.RequestId, reply, CancellationToken.None);
    }

    /// <summary>
    /// Trims the query and rejects a missing, non-string or whitespace-only value. "  " gives
    /// invalid_arguments, while " shoes " searches for "shoes".
    /// </summary>
    private static string Query(JsonElement arguments) =>
        arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("query", out var query) && query.ValueKind == JsonValueKind.String && query.GetString()!.Trim().Length > 0
            ? query.GetString()!.Trim()
            : throw new ToolException("invalid_arguments", "query 须为非空字符串");

    /// <summary>
    /// Accepts only a JSON number that fits in a long. A value of 1.5, a string "7" or a missing
    /// account_id all give invalid_arguments.
    /// </summary>
    private static long AccountId(JsonElement arguments) =>
        arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("account_id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var value)
            ? value
            : throw new ToolException("invalid_arguments", "account_id 须为整数");

    /// <summary>
    /// A missing or null limit gives 10. Any other value must be an integer from 1 to 50, so 0, 51,
    /// 2.5 and "5" are rejected rather than clamped.
    /// </summary>
    private static int Count(JsonElement arguments)
    {
        if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty("limit", out var limit) || limit.ValueKind == JsonValueKind.Null)
            return DefaultLimit;
        return limit.ValueKind == JsonValueKind.Number && limit.TryGetInt32(out var value) && value is >= 1 and <= MaxLimit
            ? value
            : throw new ToolException("invalid_arguments", $"limit 须为 1 到 {MaxLimit} 的整数");
    }

    /// <summary>
    /// Carries the code placed in the error reply; its message becomes the reply's message.
    /// </summary>
    private sealed class ToolException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }
}
