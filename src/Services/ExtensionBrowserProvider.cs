using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Calnolin.Client.Services;

/// <summary>
/// 本地 WebSocket 桥接扩展浏览器 Provider；监听 127.0.0.1:17891，扩展连入后处理命令
/// </summary>
public sealed class ExtensionBrowserProvider : IBrowserCommandProvider, IBrowserProvider, IAsyncDisposable
{
    /// <summary>
    /// 默认单文件上传上限（20 MB）
    /// </summary>
    public const long DefaultMaxUploadBytes = 20L * 1024 * 1024;

    /// <summary>
    /// Every operation below is delegated to this bridge, so the provider itself keeps no state
    /// beyond it.
    /// </summary>
    private readonly LocalBrowserBridge _bridge;

    /// <summary>
    /// 创建扩展浏览器 Provider
    /// </summary>
    /// <param name="port">监听端口</param>
    /// <param name="pairToken">配对令牌</param>
    /// <param name="maxUploadBytes">单文件上传上限</param>
    public ExtensionBrowserProvider(int port = 17891, string? pairToken = null, long maxUploadBytes = DefaultMaxUploadBytes)
    {
        // The bridge is only constructed here and does not bind the port until StartAsync is
        // called.
        _bridge = new LocalBrowserBridge(port, pairToken, maxUploadBytes);
    }

    /// <summary>
    /// 扩展是否已连接
    /// </summary>
    public bool IsConnected => _bridge.ConnectionCount > 0;

    /// <summary>
    /// 连接状态变更
    /// </summary>
    public event Action? ConnectionChanged
    {
        // Handlers attach directly to the bridge event. They may run on a thread-pool continuation
        // when a connection ends, not only on the caller's thread.
        add => _bridge.ConnectionsChanged += value;
        remove => _bridge.ConnectionsChanged -= value;
    }

    /// <summary>
    /// 端口（环境变量覆盖）
    /// </summary>
    public static int DefaultPort
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("CALNOLIN_BROWSER_PORT");
            // Falls back to 17891 when the variable is unset, not an integer or outside 1..65535;
            // for example "abc", "0" and "70000" all give 17891.
            return int.TryParse(raw, out var port) && port is > 0 and < 65536 ? port : 17891;
        }
    }

    /// <summary>
    /// 用指定端口探测扩展是否真的在线（临时监听一次超时即释放）
    /// </summary>
    /// <param name="port">监听端口</param>
    /// <param name="pairToken">配对令牌</param>
    /// <param name="timeout">探测超时</param>
    /// <returns>扩展是否在超时内连接上</returns>
    public static async Task<bool> ProbeConnectedAsync(int port, string? pairToken, TimeSpan timeout)
    {
        // Any failure returns false, including a port that cannot be bound and the connection
        // timeout.
        try
        {
            // A separate throwaway instance with the default upload limit, so the probe shares no
            // listener or connections with a running provider.
            var probe = new ExtensionBrowserProvider(port, pairToken);
            try
            {
                await probe._bridge.StartAsync(CancellationToken.None);
                await probe._bridge.WaitForConnectionAsync(timeout, CancellationToken.None);
                return true;
            }
            finally
            {
                // Disposal runs in finally, so the port is released on success and on timeout
                // alike.
                await probe.DisposeAsync();
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 启动监听
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default) => _bridge.StartAsync(cancellationToken);

    /// <summary>
    /// 执行浏览器命令
    /// </summary>
    public async Task<JsonElement> ExecuteAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        // Parameters become a JsonElement first, because both the HTML check and the upload
        // rewrite inspect and rebuild JSON properties.
        var payload = JsonSerializer.SerializeToElement(parameters);
        RequireScopedHtml(method, payload);

        if (method == "input.setFiles")
        {
            // Files are registered before any connection exists, so each URL's 60-second validity
            // starts here and must cover the wait below plus the extension's fetch.
            payload = await _bridge.RegisterUploadsAsync(payload, cancellationToken);
        }

        // StartAsync returns at once if the listener is already running, so calling it on every
        // command is cheap.
        await _bridge.StartAsync(cancellationToken);
        // Waits at most 5 seconds for a live connection, then WaitForConnectionAsync throws
        // TimeoutException.
        var connection = await _bridge.WaitForConnectionAsync(TimeSpan.FromSeconds(5), cancellationToken);
        return await connection.SendCommandAsync(method, payload, TimeoutFor(method), cancellationToken);
    }

    /// <summary>
    /// DOM 导出必须带 selector，且不能是整页根节点
    /// </summary>
    internal static void RequireScopedHtml(string method, JsonElement payload)
    {
        if (method == "dom.html")
        {
            // A missing selector or a non-string value both end up rejected; GetString on a number
            // throws instead of returning null.
            var selector = payload.TryGetProperty("selector", out var selProp) ? selProp.GetString() : null;
            if (string.IsNullOrWhiteSpace(selector) || selector.Equals("body", StringComparison.OrdinalIgnoreCase)
                || selector.Equals("html", StringComparison.OrdinalIgnoreCase))
            {
                // The comparison is exact apart from case, so "BODY" and "Html" are rejected while
                // any other selector passes.
                throw new InvalidOperationException("full-page html is disabled; use a scoped selector");
            }
        }
    }

    /// <summary>
    /// 各浏览器命令的执行超时（等上传 / 等下载的命令要远大于默认 30s）
    /// </summary>
    /// <param name="method">命令方法</param>
    /// <returns>超时时间</returns>
    private static TimeSpan TimeoutFor(string method) => method switch
    {
        "input.setFiles" => TimeSpan.FromSeconds(120),
        "download" => TimeSpan.FromSeconds(150),
        _ => TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// 导航
    /// </summary>
    public async Task<BrowserNavigationResult> NavigateAsync(string url, CancellationToken cancellationToken)
    {
        // Relative URLs and schemes other than http and https, such as file or javascript, are
        // refused before anything is sent.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("浏览器任务只支持 http/https URL");
        }

        var result = await ExecuteAsync("tab.open", new { url = uri.ToString() }, cancellationToken);
        // Each field falls back when the reply lacks it: the URL falls back to the requested one,
        // the title to empty and the tab id to 0.
        var resultUrl = result.TryGetProperty("url", out var urlProp) ? urlProp.GetString() ?? uri.ToString() : uri.ToString();
        var title = result.TryGetProperty("title", out var titleProp) ? titleProp.GetString() ?? string.Empty : string.Empty;
        var tabId = result.TryGetProperty("tab_id", out var tabProp) && tabProp.TryGetInt64(out var id) ? id : 0L;
        // The third argument is always 0 here, since the reply is not read for it.
        return new BrowserNavigationResult(resultUrl, title, 0, tabId);
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public ValueTask DisposeAsync() => _bridge.DisposeAsync();
}

/// <summary>
/// 本地 WebSocket 桥接
/// </summary>
internal sealed class LocalBrowserBridge : IAsyncDisposable
{
    /// <summary>
    /// The 64 hex characters of the token follow this prefix; AcceptLoopAsync strips it with the
    /// same constant.
    /// </summary>
    private const string UploadPathPrefix = "/upload/";
    private readonly int _port;
    /// <summary>
    /// Normalised in the constructor: blank becomes null, anything else is trimmed. It is then
    /// handed to each ExtensionConnection.
    /// </summary>
    private readonly string? _pairToken;
    private readonly long _maxUploadBytes;
    /// <summary>
    /// Serialises listener creation so that concurrent StartAsync calls create only one listener.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    /// <summary>
    /// Keyed by connection ID. After each accepted hello the loop clears it, so at most one
    /// registered connection remains.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExtensionConnection> _connections = new();
    /// <summary>
    /// Keyed by the hex download token; entries leave when fetched or when a later registration
    /// purges expired ones.
    /// </summary>
    private readonly ConcurrentDictionary<string, UploadEntry> _uploads = new();
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptTask;

    /// <summary>活跃连接数</summary>
    public int ConnectionCount => _connections.Values.Count(connection => connection.IsAlive);

    /// <summary>连接状态变更</summary>
    public event Action? ConnectionsChanged;

    public LocalBrowserBridge(int port, string? pairToken = null, long maxUploadBytes = ExtensionBrowserProvider.DefaultMaxUploadBytes)
    {
        _port = port;
        _pairToken = string.IsNullOrWhiteSpace(pairToken) ? null : pairToken.Trim();
        _maxUploadBytes = maxUploadBytes;
    }

    /// <summary>
    /// 把 setFiles 步骤的本地路径注册成 127.0.0.1 下载 URL，供扩展拉取
    /// </summary>
    /// <param name="payload">原始参数（files 为含 path 的对象数组）</param>
    /// <param name="cancellationToken">取消</param>
    /// <returns>改写后的参数（files 为含 url/name/mime/size 的对象数组）</returns>
    public async Task<JsonElement> RegisterUploadsAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("files", out var filesProp)
            || filesProp.ValueKind != JsonValueKind.Array)
        {
            // A payload that is not an object, or whose files property is missing or not an array,
            // is rejected before any file is touched.
            throw new BrowserStepException("BROWSER_STEP_INVALID", "upload step requires files");
        }

        var rebuilt = new Dictionary<string, object?>();
        foreach (var property in payload.EnumerateObject())
        {
            if (property.Name != "files")
            {
                // Every other property is carried over unchanged, so only files is rewritten in
                // the returned payload.
                rebuilt[property.Name] = JsonSerializer.Deserialize<object?>(property.Value);
            }
        }

        var entries = new List<object?>();
        foreach (var item in filesProp.EnumerateArray())
        {
            var path = item.TryGetProperty("path", out var pathProp) && pathProp.ValueKind == JsonValueKind.String
                ? pathProp.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(path))
            {
                // Each array item needs a non-blank string path; an item without one aborts the
                // whole step. Items registered before it stay in the map until fetched or expired.
                throw new BrowserStepException("BROWSER_STEP_INVALID", "upload step requires a local file path");
            }

            var entry = await RegisterUploadAsync(path, cancellationToken);
            // The outgoing file object carries url, name, mime and size; the local path itself is
            // not sent.
            entries.Add(new { url = entry.URL, name = entry.Name, mime = entry.Mime, size = entry.Size });
        }

        rebuilt["files"] = entries;
        return JsonSerializer.SerializeToElement(rebuilt);
    }

    /// <summary>
    /// 校验文件并生成一次性 127.0.0.1 下载 URL（60 秒内有效，下载一次即释放）
    /// </summary>
    /// <param name="localPath">本地文件路径</param>
    /// <param name="cancellationToken">取消</param>
    /// <returns>上传登记项</returns>
    public async Task<UploadEntry> RegisterUploadAsync(string localPath, CancellationToken cancellationToken)
    {
        var (fullPath, size) = await CheckUploadAsync(localPath, _maxUploadBytes);
        // 32 random bytes give a 64-character lowercase hex token, the exact length
        // ServeUploadAsync requires.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var now = DateTimeOffset.UtcNow;
        // Expired entries are swept only here, on the next registration; there is no timer.
        foreach (var stale in _uploads.Where(item => item.Value.ExpiresAt <= now).Select(item => item.Key).ToArray())
        {
            _uploads.TryRemove(stale, out _);
        }

        var entry = new UploadEntry(
            Path: fullPath,
            Name: Path.GetFileName(fullPath),
            Mime: MimeFor(fullPath),
            Size: size,
            URL: $"http://127.0.0.1:{_port}{UploadPathPrefix}{token}",
            ExpiresAt: now.AddSeconds(60));
        // Tokens are random and new each time, so registering the same path twice yields two
        // independent URLs.
        _uploads[token] = entry;
        return entry;
    }

    /// <summary>
    /// 校验上传文件（路径有效、位于允许目录、存在、不超上限、可读），返回完整路径与大小
    /// </summary>
    internal static async Task<(string FullPath, long Size)> CheckUploadAsync(string localPath, long maxUploadBytes)
    {
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(localPath);
        }
        catch (Exception exception)
        {
            // GetFullPath resolves relative paths against the current directory; malformed paths
            // map to the same code as a missing file.
            throw new BrowserStepException("BROWSER_UPLOAD_FILE_MISSING", "上传文件路径无效：" + exception.Message);
        }

        // The root check runs before the existence check, so a path outside the allowed roots
        // reports PATH_DENIED whether or not it exists.
        if (!IsUploadPathAllowed(fullPath))
        {
            throw new BrowserStepException("BROWSER_UPLOAD_PATH_DENIED", "上传文件不在允许的目录内（CALNOLIN_BROWSER_UPLOAD_ROOT）");
        }

        if (!File.Exists(fullPath))
        {
            throw new BrowserStepException("BROWSER_UPLOAD_FILE_MISSING", "上传文件不存在：" + Path.GetFileName(fullPath));
        }

        var size = new FileInfo(fullPath).Length;
        if (size > maxUploadBytes)
        {
            // The limit is shown in whole megabytes by integer division: the default 20971520
            // bytes shows as 20 MB.
            throw new BrowserStepException("BROWSER_UPLOAD_TOO_LARGE", $"上传文件超过上限 {maxUploadBytes / 1048576} MB：{Path.GetFileName(fullPath)}");
        }

        try
        {
            // Opening and immediately closing the file proves it is readable now; the actual read
            // happens later when the extension fetches it.
            await using var probe = File.OpenRead(fullPath);
        }
        catch (Exception exception)
        {
            throw new BrowserStepException("BROWSER_UPLOAD_FILE_MISSING", "上传文件无法读取：" + exception.Message);
        }

        return (fullPath, size);
    }

    /// <summary>
    /// 上传允许目录校验：env CALNOLIN_BROWSER_UPLOAD_ROOT 设置（分号分隔）时，文件必须位于其中一个目录内；未设置则放行
    /// </summary>
    /// <param name="fullPath">绝对路径</param>
    /// <returns>是否允许</returns>
    private static bool IsUploadPathAllowed(string fullPath)
    {
        var roots = Environment.GetEnvironmentVariable("CALNOLIN_BROWSER_UPLOAD_ROOT");
        if (string.IsNullOrWhiteSpace(roots))
        {
            return true;
        }

        // Trailing separators are removed from both sides, so "C:\Data\" and "C:\Data" compare as
        // equal.
        var normalized = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For example, "C:\Data; D:\Out" yields two roots; empty segments and surrounding spaces
        // are dropped.
        foreach (var root in roots.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string rootFull;
            try
            {
                rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                // A root that cannot be resolved is skipped rather than failing the check, so only
                // the remaining roots apply.
                continue;
            }

            if (normalized.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 按扩展名给常见业务文件一个 MIME
    /// </summary>
    /// <param name="path">文件路径</param>
    /// <returns>MIME</returns>
    private static string MimeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".csv" => "text/csv",
        ".txt" => "text/plain",
        ".json" => "application/json",
        ".zip" => "application/zip",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".mp4" => "video/mp4",
        ".mp3" => "audio/mpeg",
        _ => "application/octet-stream"
    };

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A fast path without the lock; the second check after WaitAsync covers two callers racing
        // past this one.
        if (_listener != null)
        {
            return;
        }

        await _startLock.WaitAsync(cancellationToken);
        try
        {
            if (_listener != null)
            {
                return;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            listener.Start();
            _listener = listener;
            _cts = new CancellationTokenSource();
            // The accept loop is not awaited here; DisposeAsync awaits it after cancelling the
            // token.
            _acceptTask = AcceptLoopAsync(listener, _cts.Token);
        }
        finally
        {
            _startLock.Release();
        }
    }

    public async Task<ExtensionConnection> WaitForConnectionAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Returns the first live connection. After the replacement logic in the accept loop,
            // that is normally the newest one.
            foreach (var connection in _connections.Values)
            {
                if (connection.IsAlive)
                {
                    return connection;
                }
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                throw new TimeoutException("浏览器扩展未连接；请确认扩展已安装并允许连接 127.0.0.1:17891");
            }

            // Polls every 100 ms until a connection is live or the deadline passes; cancellation
            // ends the wait with an exception.
            await Task.Delay(100, cancellationToken);
        }
    }

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // Stopping the listener or cancelling the token both end the loop through the
                // catch clauses below.
                context = await listener.GetContextAsync().WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (HttpListenerException)
            {
                break;
            }

            var path = context.Request.Url?.AbsolutePath ?? "";
            if (!context.Request.IsWebSocketRequest
                && context.Request.HttpMethod is "GET" or "HEAD"
                && path.StartsWith(UploadPathPrefix, StringComparison.Ordinal))
            {
                // Upload downloads are served inline and awaited, so no new request is accepted
                // until the file has been sent.
                await ServeUploadAsync(context, path[UploadPathPrefix.Length..]);
                continue;
            }

            // Anything that is neither an upload fetch nor a WebSocket upgrade on exactly /browser
            // gets 404.
            if (!context.Request.IsWebSocketRequest || !path.Equals("/browser", StringComparison.Ordinal))
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
                continue;
            }

            // 网页（http/https 等来源）不得连入；只收扩展来源（chrome-extension:// 等）或不带 Origin 的本机程序
            if (context.Request.Headers["Origin"] is { } origin
                && !(Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.Scheme.EndsWith("-extension", StringComparison.OrdinalIgnoreCase)))
            {
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.Close();
                continue;
            }

            HttpListenerWebSocketContext webSocketContext;
            try
            {
                webSocketContext = await context.AcceptWebSocketAsync(subProtocol: null);
            }
            catch
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                context.Response.Close();
                continue;
            }

            var connection = new ExtensionConnection(webSocketContext.WebSocket, _pairToken);
            // The continuation removes the connection and raises the event whenever RunAsync ends,
            // including for connections that never completed the hello.
            _ = connection.RunAsync(cancellationToken).ContinueWith(task =>
            {
                connection.Dispose();
                _connections.TryRemove(connection.ID, out _);
                ConnectionsChanged?.Invoke();
            }, TaskScheduler.Default);

            // The loop blocks here until the hello completes or fails, so no other client is
            // accepted in the meantime.
            if (!await connection.WaitForHelloAsync(cancellationToken))
            {
                connection.Dispose();
                continue;
            }

            // 后连覆盖先连（关闭旧连接，避免僵尸连接收走命令）
            foreach (var old in _connections.Values)
            {
                _connections.TryRemove(old.ID, out _);
                old.Abort();
            }

            // The new connection is added only after older ones are removed and aborted, so
            // commands cannot reach a replaced connection.
            _connections[connection.ID] = connection;
            ConnectionsChanged?.Invoke();
        }
    }

    /// <summary>
    /// 按一次性令牌输出已登记的上传文件（取走即失效，过期返回 410）
    /// </summary>
    /// <param name="context">请求上下文</param>
    /// <param name="token">下载令牌</param>
    private async Task ServeUploadAsync(HttpListenerContext context, string token)
    {
        var response = context.Response;
        // Any origin may read the response; the 64-character unguessable token is the only gate on
        // a download.
        response.Headers["Access-Control-Allow-Origin"] = "*";
        response.Headers["Cache-Control"] = "no-store";
        // TryRemove consumes the token before the expiry check. A repeated request therefore gets
        // 404, and an expired one gets 410 only the first time.
        if (token.Length != 64 || !_uploads.TryRemove(token, out var entry))
        {
            response.StatusCode = (int)HttpStatusCode.NotFound;
            response.Close();
            return;
        }

        if (entry.ExpiresAt < DateTimeOffset.UtcNow)
        {
            response.StatusCode = (int)HttpStatusCode.Gone;
            response.Close();
            return;
        }

        try
        {
            var stream = File.OpenRead(entry.Path);
            response.StatusCode = (int)HttpStatusCode.OK;
            response.ContentType = entry.Mime;
            response.ContentLength64 = stream.Length;
            // Double quotes are stripped from the name so it cannot close the quoted filename
            // early.
            response.Headers["Content-Disposition"] = "attachment; filename=\"" + entry.Name.Replace("\"", string.Empty) + "\"";
            if (context.Request.HttpMethod == "HEAD")
            {
                // HEAD returns the same status and headers, including the length, without sending
                // the body.
                stream.Dispose();
                response.Close();
                return;
            }

            try
            {
                await stream.CopyToAsync(response.OutputStream);
            }
            finally
            {
                stream.Dispose();
            }

            response.Close();
        }
        catch (Exception)
        {
            try
            {
                // If headers are already sent, setting the status or closing can throw, and the
                // connection is aborted instead.
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.Close();
            }
            catch
            {
                response.Abort();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first and then stop the listener, so a pending GetContextAsync ends and the
        // accept loop exits.
        _cts?.Cancel();
        _listener?.Stop();
        _listener?.Close();
        foreach (var connection in _connections.Values)
        {
            connection.Dispose();
        }

        if (_acceptTask != null)
        {
            // Errors from the loop are swallowed so disposal always finishes and frees the token
            // source and lock.
            try { await _acceptTask; } catch { }
        }

        _cts?.Dispose();
        _startLock.Dispose();
    }

    /// <summary>
    /// 一次性上传登记项
    /// </summary>
    internal sealed record UploadEntry(string Path, string Name, string Mime, long Size, string URL, DateTimeOffset ExpiresAt);
}
