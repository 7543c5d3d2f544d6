/*
 * Keeps one browser-mcp child process running and exchanges newline-delimited JSON-RPC with it
 * over redirected stdin and stdout, so successive navigations reuse one session. NavigateAsync
 * checks the URL and takes the session lock. It then starts or restarts the process with its
 * initialize handshake, lists browsers, opens a tab in the first one and reads that tab's title.
 * Each tool call writes one request line with a fresh id and reads stdout until the line carrying
 * that id arrives, skipping every other message. Static helpers unwrap the tool payload and turn
 * missing fields into defaults or exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>WorkBuddy browser-mcp 的常驻 stdio 会话。</summary>
public sealed class BrowserMcpClient : IBrowserProvider, IAsyncDisposable
{
    /// <summary>
    /// The CALNOLIN_BROWSER_MCP variable, when set, wins over the per-user default path; neither is
    /// checked for existence here.
    /// </summary>
    public static string DefaultPath =>
        Environment.GetEnvironmentVariable("CALNOLIN_BROWSER_MCP") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".workbuddy", "native-runtimes", "browser-use", "browser-use", "bin", "browser-mcp.exe");

    /// <summary>
    /// The child process and its two pipes are replaced together in EnsureStartedAsync and stay
    /// null until the first navigation starts a session.
    /// </summary>
    private Process? _process;
    private StreamWriter? _stdin;
    private StreamReader? _stdout;
    /// <summary>
    /// Guards only the writing of one request line; reading responses is not covered by this lock.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    /// <summary>
    /// Held for a whole navigation, so the list, open and title calls of two tasks cannot
    /// interleave and neither task can read the other's responses.
    /// </summary>
    private readonly SemaphoreSlim _sessionLock = new(1, 1);
    /// <summary>
    /// Request ids start at 1 and keep counting when the process is replaced, so ids are not reset
    /// on restart.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Set only after the handshake completes; a start that fails part-way leaves it false, so the
    /// next call restarts the process.
    /// </summary>
    private bool _initialized;

    public async Task<BrowserNavigationResult> NavigateAsync(string url, CancellationToken cancellationToken)
    {
        // 任务协议已由客户端校验；MCP 调用必须串行，否则打开和读标题可能被其它任务交错。
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            throw new InvalidOperationException("浏览器任务只支持 http/https URL");
        }

        await _sessionLock.WaitAsync(cancellationToken);
        try
        {
            await EnsureStartedAsync(cancellationToken);
            var browsers = await CallToolAsync("browsers_list", new { }, cancellationToken);
            var browserId = FirstBrowserId(browsers) ?? throw new InvalidOperationException("没有已连接的浏览器扩展；请先在 WorkBuddy 中启用浏览器操控");
            var opened = await CallToolAsync("tabs_new", new { browser_id = browserId, url = uri.ToString() }, cancellationToken);
            // Later calls use the browser id that tabs_new reports, falling back to the one taken
            // from the browser list.
            var (openedBrowserId, tabId) = TabIdentity(opened, browserId);
            var title = await CallToolAsync("tab_title", new { browser_id = openedBrowserId, tab_id = tabId }, cancellationToken);
            return new BrowserNavigationResult(uri.ToString(), ExtractTitle(title), openedBrowserId, tabId);
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    private async Task EnsureStartedAsync(CancellationToken cancellationToken)
    {
        // A dead process, or one whose handshake never finished, forces a full restart and
        // handshake.
        if (_process is { HasExited: false } && _initialized)
        {
            return;
        }

        var path = DefaultPath;
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("未找到 browser-mcp.exe，可通过 CALNOLIN_BROWSER_MCP 指定路径", path);
        }

        // Both stdio streams use UTF-8 without a byte-order mark, so the first line written or
        // read is plain JSON.
        var startInfo = new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        // A process left by a dead or half-finished session is ended first, and the new one must
        // finish its own handshake.
        _initialized = false;
        if (_process is not null)
        {
            // Kill is wrapped because the process can exit between the HasExited check and the
            // call; the old handle is disposed either way.
            try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
            _process.Dispose();
        }
        _process = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动 browser-mcp.exe");
        _stdin = _process.StandardInput;
        _stdout = _process.StandardOutput;
        // stderr 必须由后台任务持续排空，避免 MCP 诊断日志填满 Windows 管道缓冲后导致会话假死。
        _ = _process.StandardError.ReadToEndAsync();

        var initId = NextId();
        // The @params member serializes as the JSON key params; the initialize reply is awaited
        // only as proof the server answered, and its content is not inspected.
        await SendAsync(new { jsonrpc = "2.0", id = initId, method = "initialize", @params = new { protocolVersion = "2024-11-05", capabilities = new { }, clientInfo = new { name = "calnolin-client", version = "0.1.0" } } }, cancellationToken);
        await ReadUntilIdAsync(initId, cancellationToken);
        // The initialized notification carries no id, so no reply is read for it.
        await SendAsync(new { jsonrpc = "2.0", method = "notifications/initialized" }, cancellationToken);
        _initialized = true;
    }

    private async Task<JsonElement> CallToolAsync(string name, object arguments, CancellationToken cancellationToken)
    {
        var id = NextId();
        // The id member's name becomes the JSON key, giving a line such as
        // {"jsonrpc":"2.0","id":3,"method":"tools/call","params":{...}}.
        await SendAsync(new { jsonrpc = "2.0", id, method = "tools/call", @params = new { name, arguments } }, cancellationToken);
        var response = await ReadUntilIdAsync(id, cancellationToken);
        // A response without result is a JSON-RPC error and is reported with the server's error
        // message when one is present.
        if (!response.TryGetProperty("result", out var result))
        {
            throw new InvalidOperationException(ReadRpcError(response));
        }
        if (result.TryGetProperty("isError", out var isError) && isError.GetBoolean())
        {
            throw new InvalidOperationException(ReadToolError(result));
        }
        // structuredContent takes precedence over text content; it belongs to the cloned response,
        // so it stays valid after the read.
        if (result.TryGetProperty("structuredContent", out var structured))
        {
            return structured;
        }
        // Otherwise the first content item's text is parsed as JSON and cloned before its document
        // is disposed; a null text parses as an empty object.
        if (result.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array && content.GetArrayLength() > 0 && content[0].TryGetProperty("text", out var text))
        {
            using var document = JsonDocument.Parse(text.GetString() ?? "{}");
            return document.RootElement.Clone();
        }
        return default;
    }

    private async Task SendAsync(object payload, CancellationToken cancellationToken)
    {
        await _requestLock.WaitAsync(cancellationToken);
        try
        {
            if (_stdin is null)
            {
                throw new InvalidOperationException("browser-mcp stdin 未初始化");
            }
            var json = JsonSerializer.Serialize(payload);
            // One serialized object per line is the framing ReadUntilIdAsync relies on, and the
            // flush pushes the line through the pipe at once.
            await _stdin.WriteLineAsync(json.AsMemory(), cancellationToken);
            await _stdin.FlushAsync(cancellationToken);
        }
        finally
        {
            _requestLock.Release();
        }
    }

    private async Task<JsonElement> ReadUntilIdAsync(int id, CancellationToken cancellationToken)
    {
        if (_stdout is null)
        {
            throw new InvalidOperationException("browser-mcp stdout 未初始化");
        }
        while (true)
        {
            // A null line means stdout has closed, which is reported as the process having exited.
            var line = await _stdout.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                throw new InvalidOperationException("browser-mcp 已退出");
            }
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            using var document = JsonDocument.Parse(line);
            var element = document.RootElement;
            // Only a numeric id equal to the awaited one ends the loop; notifications, string ids
            // and replies to other ids are read and dropped.
            if (element.TryGetProperty("id", out var messageId) && messageId.ValueKind == JsonValueKind.Number && messageId.TryGetInt32(out var value) && value == id)
            {
                // Cloned because the parsed document is disposed when this iteration ends.
                return element.Clone();
            }
        }
    }

    private int NextId() => ++_nextId;

    private static long? FirstBrowserId(JsonElement value)
    {
        // The payload must carry a non-empty result array, and only its first entry is used; a
        // missing or non-integer browser_id yields null, which NavigateAsync turns into the
        // no-extension error.
        if (!value.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
        {
            return null;
        }
        var first = result[0];
        return first.TryGetProperty("browser_id", out var id) && id.TryGetInt64(out var browserId) ? browserId : null;
    }

    private static (long BrowserId, long TabId) TabIdentity(JsonElement value, long fallbackBrowserId)
    {
        if (!value.TryGetProperty("result", out var result))
        {
            throw new InvalidOperationException("打开标签页失败");
        }
        // For example, result {"tab_id":7} with fallback 2 gives (2, 7), while a missing tab_id is
        // an error because the title call needs it.
        var browserId = result.TryGetProperty("browser_id", out var browser) && browser.TryGetInt64(out var parsedBrowser) ? parsedBrowser : fallbackBrowserId;
        if (!result.TryGetProperty("tab_id", out var tab) || !tab.TryGetInt64(out var tabId))
        {
            throw new InvalidOperationException("打开标签页未返回 tab_id");
        }
        return (browserId, tabId);
    }

    private static string ExtractTitle(JsonElement value)
    {
        // A missing result or title gives an empty title rather than an error, so the navigation
        // still succeeds.
        return value.TryGetProperty("result", out var result) && result.TryGetProperty("title", out var title) ? title.GetString() ?? string.Empty : string.Empty;
    }

    private static string ReadRpcError(JsonElement response)
    {
        return response.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var message)
            ? message.GetString() ?? "browser-mcp 调用失败"
            : "browser-mcp 调用失败";
    }

    private static string ReadToolError(JsonElement result)
    {
        // The message from structuredContent.error is preferred, then the first content text, then
        // a fixed fallback.
        if (result.TryGetProperty("structuredContent", out var structured) &&
            structured.TryGetProperty("error", out var error) &&
            error.TryGetProperty("message", out var message))
        {
            return message.GetString() ?? "浏览器操作失败";
        }
        if (result.TryGetProperty("content", out var content) &&
            content.ValueKind == JsonValueKind.Array &&
            content.GetArrayLength() > 0 &&
            content[0].TryGetProperty("text", out var text))
        {
            return text.GetString() ?? "浏览器操作失败";
        }
        return "浏览器操作失败";
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_stdin is not null)
            {
                // stdin is closed before the kill, and a failure in either step is swallowed so
                // that the handles and locks below are still disposed.
                await _stdin.DisposeAsync();
            }
            if (_process is { HasExited: false })
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            /* 忽略关闭阶段的异常。 */
        }
        _process?.Dispose();
        _requestLock.Dispose();
        _sessionLock.Dispose();
    }
}
