/*
 * Drives a locally launched Edge or Chrome over the DevTools protocol as a browser provider.
 * ExecuteAsync takes a lock and makes sure the browser and socket are up. It then opens a tab,
 * hands file paths to an input, or runs the embedded page script with the command's arguments and
 * returns its result as JSON. Downloads are fetched inside the page and written to disk here.
 * Process, temporary profile, socket, session and message ids are shared across calls and touched
 * under the lock, except during disposal.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using static Calnolin.Client.Services.BrowserStepDescription;
using System.Text.Json.Serialization;

namespace Calnolin.Client.Services;

/// <summary>
/// 单客户端 CDP 浏览器 provider：首次使用时才启动 BrowserProviderSelector.FindBrowserExecutable 找到的 Edge/Chrome
/// （远程调试端口由浏览器在 127.0.0.1 上自选，临时用户目录，释放时关闭并删除），经 DevTools 协议
/// （浏览器级 WebSocket，flatten 会话）执行与扩展相同的命令；方法与结果见 BrowserTaskExecutor 的说明。
/// 页面内的元素命令由注入脚本完成，ref 是 page.snapshot 给可交互元素标上的 data-calnolin-ref。
/// </summary>
public sealed class CdpBrowserProvider : IBrowserProvider, IBrowserCommandProvider
{
    /// <summary>
    /// A function expression that RunPageScriptAsync calls by appending the JSON arguments in
    /// parentheses. Lookup prefers selector over ref, and each snapshot re-stamps refs from e1 in
    /// document order. dom.wait without a target sleeps value milliseconds (default 1000); with a
    /// target it polls every 100 ms up to 100 times. Failures come back as {error,message} objects
    /// rather than throws. dom.find returns the element itself, for use as a remote object.
    /// </summary>
    private const string PageScript = """
        (async (a) => {
          const find = () => a.selector ? document.querySelector(a.selector)
            : a.ref ? document.querySelector('[data-calnolin-ref="' + CSS.escape(a.ref) + '"]') : null;
          if (a.method === 'page.snapshot') {
            const lines = [];
            document.querySelectorAll('a,button,input,select,textarea,[role=button]').forEach((e, i) => {
              e.setAttribute('data-calnolin-ref', 'e' + (i + 1));
              const name = e.innerText || e.value || e.getAttribute('aria-label') || e.name || e.placeholder || '';
              lines.push('[e' + (i + 1) + '] ' + e.tagName.toLowerCase() + ' ' + name.replace(/\s+/g, ' ').trim().slice(0, 80));
            });
            return { url: location.href, title: document.title, text: (document.body ? document.body.innerText : '') + '\n' + lines.join('\n') };
          }
          if (a.method === 'dom.wait' && !a.selector && !a.ref) {
            await new Promise(r => setTimeout(r, Number(a.value) || 1000));
            return {};
          }
          let e = find() || (a.method === 'dom.press' ? document.activeElement : null);
          for (let i = 0; !e && a.method === 'dom.wait' && i < 100; i++) {
            await new Promise(r => setTimeout(r, 100));
            e = find();
          }
          if (a.method === 'dom.find') return e;
          const href = a.url || (e && (e.href || e.src));
          if (a.method === 'download' && href) {
            const response = await fetch(href, { credentials: 'include' });
            if (!response.ok) return { error: 'execution_failed', message: 'HTTP ' + response.status };
            const bytes = new Uint8Array(await response.arrayBuffer());
            let s = '';
            for (let i = 0; i < bytes.length; i += 0x8000) s += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
            return { name: new URL(href, location.href).pathname.split('/').pop() || 'download', data: btoa(s) };
          }
          if (!e) return { error: 'target_not_found', message: '找不到页面元素' };
          switch (a.method) {
            case 'dom.html': return { html: e.outerHTML, text: e.innerText };
            case 'dom.click': e.scrollIntoView({ block: 'center' }); e.click(); return {};
            case 'dom.fill':
            case 'dom.select':
              e.focus();
              e.value = a.value ?? '';
              e.dispatchEvent(new Event('input', { bubbles: true }));
              e.dispatchEvent(new Event('change', { bubbles: true }));
              return {};
            case 'dom.press':
              e.focus();
              for (const type of ['keydown', 'keyup']) e.dispatchEvent(new KeyboardEvent(type, { key: a.key, bubbles: true }));
              if (a.key === 'Enter' && e.form) e.form.requestSubmit();
              return {};
            case 'dom.assert':
              return a.value == null || (e.innerText || e.value || '').includes(a.value) ? {} : { error: 'state_changed', message: '页面内容与预期不符' };
            case 'dom.wait': return {};
          }
          return { error: 'execution_failed', message: '不支持的浏览器命令：' + a.method };
        })
        """;

    /// <summary>
    /// Null fields are left out, so a command with no session id is sent at browser level.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Process? _process;
    private string? _userDataDir;
    private ClientWebSocket? _socket;
    private string? _sessionId;
    private int _nextId;
    /// <summary>
    /// Local counter reported as tab_id, bumped for each tab opened; it is not a DevTools target
    /// id.
    /// </summary>
    private long _tabId;

    public async Task<BrowserNavigationResult> NavigateAsync(string url, CancellationToken cancellationToken)
    {
        // Only absolute http and https URLs pass, so about:, file: and relative addresses fail
        // before the browser is started.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("浏览器任务只支持 http/https URL");
        }

        var result = await ExecuteAsync("tab.open", new { url = uri.ToString() }, cancellationToken);
        return new BrowserNavigationResult(result.GetProperty("url").GetString() ?? uri.ToString(), result.GetProperty("title").GetString() ?? string.Empty, 0, result.GetProperty("tab_id").GetInt64());
    }

    public async Task<JsonElement> ExecuteAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        var args = JsonSerializer.SerializeToElement(parameters);
        // 与扩展相同：DOM 导出必须带 selector，且不能是整页根节点
        ExtensionBrowserProvider.RequireScopedHtml(method, args);

        // Runs one command at a time. The socket has a single reader that reads until the matching
        // id, so overlapping commands would consume each other's replies.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await EnsureStartedAsync(cancellationToken);
            if (method == "tab.open")
            {
                // tab.open always opens a new tab; earlier tabs stay open but are no longer
                // controlled.
                return await OpenTabAsync(args.GetProperty("url").GetString() ?? "about:blank", cancellationToken);
            }

            // Commands issued before any navigation run against a fresh blank tab.
            if (_sessionId is null)
            {
                await OpenTabAsync("about:blank", cancellationToken);
            }

            if (method == "input.setFiles")
            {
                var files = new List<string>();
                foreach (var file in args.GetProperty("files").EnumerateArray())
                {
                    // The extension bridge's upload checks (root, existence, size, readable).
                    files.Add((await LocalBrowserBridge.CheckUploadAsync(file.GetProperty("path").GetString() ?? string.Empty, ExtensionBrowserProvider.DefaultMaxUploadBytes)).FullPath);
                }
                // Evaluated with byValue false, so the result is a remote object whose objectId
                // DOM.setFileInputFiles can target. A null element carries no objectId.
                var element = await RunPageScriptAsync("dom.find", args, false, cancellationToken);
                if (!element.TryGetProperty("objectId", out var objectId))
                {
                    throw new BrowserStepException("target_not_found", "找不到上传控件");
                }
                // The checked full paths are sent, not the raw paths from the step.
                await SendAsync("DOM.setFileInputFiles", new { files, objectId = objectId.GetString() }, _sessionId, cancellationToken);
                return JsonSerializer.SerializeToElement(new { });
            }

            // Snapshot, dom commands and download all run through the page script; ValueOf turns
            // an {error} result into BrowserStepException.
            var value = ValueOf(await RunPageScriptAsync(method, args, true, cancellationToken));
            if (method == "download")
            {
                var saveAs = args.TryGetProperty("save_as", out var saveProp) ? saveProp.GetString() : null;
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(folder);
                // GetFileName keeps only the last segment, so save_as reports/q1.csv is saved as
                // q1.csv in Downloads. An existing file of that name is overwritten.
                var path = Path.Combine(folder, Path.GetFileName(string.IsNullOrWhiteSpace(saveAs) ? value.GetProperty("name").GetString()! : saveAs));
                await File.WriteAllBytesAsync(path, Convert.FromBase64String(value.GetProperty("data").GetString()!), cancellationToken);
                return JsonSerializer.SerializeToElement(new { path });
            }
            return value;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>新开一个标签页并接管它，随后的命令都作用于这个标签页。</summary>
    private async Task<JsonElement> OpenTabAsync(string url, CancellationToken cancellationToken)
    {
        // The target is created blank and navigated only after attaching, so the session exists
        // before the page starts loading.
        var target = await SendAsync("Target.createTarget", new { url = "about:blank" }, null, cancellationToken);
        // flatten delivers the tab's messages on the same browser socket tagged with sessionId,
        // which SendAsync then sets on each page command.
        var attached = await SendAsync("Target.attachToTarget", new { targetId = target.GetProperty("targetId").GetString(), flatten = true }, null, cancellationToken);
        _sessionId = attached.GetProperty("sessionId").GetString();
        _tabId++;
        if (url != "about:blank")
        {
            var navigation = await SendAsync("Page.navigate", new { url }, _sessionId, cancellationToken);
            if (navigation.TryGetProperty("errorText", out var errorText))
            {
                throw new BrowserStepException("execution_failed", errorText.GetString() ?? "页面打开失败");
            }
            // The blank page is itself complete, so the wait also requires the address to have moved on.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (ValueOf(await EvaluateAsync("location.href !== 'about:blank' && document.readyState === 'complete'", cancellationToken)).ValueKind == JsonValueKind.True)
                    {
                        break;
                    }
                }
                catch (BrowserStepException)
                {
                    // The old document's context can vanish mid-call while the new one commits.
                }
                // 300 attempts with 100 ms delays allow roughly 30 seconds plus evaluation time
                // for the page to load.
                if (attempt >= 300)
                {
                    throw new BrowserStepException("execution_failed", "页面加载超时");
                }
                await Task.Delay(100, cancellationToken);
            }
        }

        // URL and title are read after loading, so a redirect shows as its final address.
        var page = ValueOf(await EvaluateAsync("({ url: location.href, title: document.title })", cancellationToken));
        return JsonSerializer.SerializeToElement(new { url = page.GetProperty("url").GetString(), title = page.GetProperty("title").GetString(), tab_id = _tabId });
    }

    private Task<JsonElement> RunPageScriptAsync(string method, JsonElement args, bool byValue, CancellationToken cancellationToken)
    {
        var input = new
        {
            method,
            selector = ReadString(args, "selector"),
            @ref = ReadString(args, "ref"),
            value = ReadString(args, "value"),
            key = ReadString(args, "key"),
            url = ReadString(args, "url")
        };
        // The arguments are appended as a JSON object literal for the call; only these six fields
        // reach the script.
        return EvaluateAsync(PageScript + "(" + JsonSerializer.Serialize(input) + ")", cancellationToken, byValue);
    }

    /// <summary>在当前标签页求值，返回 CDP 的 RemoteObject。</summary>
    private async Task<JsonElement> EvaluateAsync(string expression, CancellationToken cancellationToken, bool byValue = true)
    {
        // awaitPromise makes evaluation wait for the async script to settle; returnByValue is
        // false only for dom.find.
        var response = await SendAsync("Runtime.evaluate", new { expression, returnByValue = byValue, awaitPromise = true }, _sessionId, cancellationToken);
        if (response.TryGetProperty("exceptionDetails", out var details))
        {
            var text = details.TryGetProperty("exception", out var exception) && exception.TryGetProperty("description", out var description)
                ? description.GetString() : null;
            throw new BrowserStepException("execution_failed", text ?? "页面脚本出错");
        }
        return response.GetProperty("result");
    }

    /// <summary>取出按值返回的结果；页面脚本报的 {error,message} 转成步骤错误。</summary>
    private static JsonElement ValueOf(JsonElement remoteObject)
    {
        // Only an object carrying an error field throws. A missing value yields a default element
        // whose ValueKind is Undefined.
        var value = remoteObject.TryGetProperty("value", out var v) ? v : default;
        if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("error", out var code))
        {
            throw new BrowserStepException(code.GetString() ?? string.Empty, ReadString(value, "message") ?? "浏览器执行失败");
        }
        return value;
    }

    /// <summary>发一条 CDP 命令并读到同 id 的回复为止（命令由 _lock 串行，事件被跳过）。</summary>
    private async Task<JsonElement> SendAsync(string method, object parameters, string? sessionId, CancellationToken cancellationToken)
    {
        var socket = _socket ?? throw new InvalidOperationException("浏览器未连接");
        var id = ++_nextId;
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters, sessionId }, WriteOptions);
        await socket.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken);
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                // Messages larger than the buffer arrive in several frames and are joined in the
                // memory stream until EndOfMessage.
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new InvalidOperationException("浏览器已关闭");
                }
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            using var document = JsonDocument.Parse(message.ToArray());
            var root = document.RootElement;
            // Events carry no id, and replies to other ids are skipped, so anything not answering
            // this command is discarded.
            if (!root.TryGetProperty("id", out var idValue) || idValue.GetInt32() != id)
            {
                continue;
            }
            if (root.TryGetProperty("error", out var error))
            {
                throw new BrowserStepException("execution_failed", ReadString(error, "message") ?? method);
            }
            // Clone is needed because the document is disposed when this loop iteration ends.
            return root.GetProperty("result").Clone();
        }
    }

    /// <summary>首次使用（或浏览器被关掉、连接断开）时启动浏览器并连上它的 DevTools 端点。</summary>
    private async Task EnsureStartedAsync(CancellationToken cancellationToken)
    {
        // An open socket means the browser is up. Otherwise the old socket and session are
        // dropped, and the process is restarted only if it has exited; a live process is just
        // reconnected through its port file.
        if (_socket is { State: WebSocketState.Open })
        {
            return;
        }

        _socket?.Dispose();
        _socket = null;
        _sessionId = null;
        if (_process is null || _process.HasExited)
        {
            // Also deletes the previous temporary profile before a new one is created.
            StopBrowser();
            var executable = BrowserProviderSelector.FindBrowserExecutable()
                ?? throw new InvalidOperationException("未找到 Edge/Chrome，可通过 CALNOLIN_BROWSER_EXE 指定浏览器");
            // Each launch gets a new random profile directory, so no cookies or state carry over
            // from an earlier run.
            _userDataDir = Path.Combine(Path.GetTempPath(), "calnolin-cdp-" + Guid.NewGuid().ToString("N"));
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Port 0 lets the browser pick a free port; it listens on 127.0.0.1 only.
            startInfo.ArgumentList.Add("--remote-debugging-port=0");
            startInfo.ArgumentList.Add("--user-data-dir=" + _userDataDir);
            startInfo.ArgumentList.Add("--no-first-run");
            if (!OperatingSystem.IsWindows())
            {
                // 只访问任务页面：不做后台联网、组件更新与同步。
                startInfo.ArgumentList.Add("--disable-background-networking");
                startInfo.ArgumentList.Add("--disable-component-update");
                startInfo.ArgumentList.Add("--disable-sync");
                // 没有图形会话时只能无头运行。
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
                {
                    startInfo.ArgumentList.Add("--headless");
                    startInfo.ArgumentList.Add("--disable-gpu");
                }
                // Chromium refuses to start its sandbox as root.
                if (Environment.UserName == "root")
                {
                    startInfo.ArgumentList.Add("--no-sandbox");
                }
            }
            startInfo.ArgumentList.Add("about:blank");
            _process = Process.Start(startInfo) ?? throw new InvalidOperationException("浏览器启动失败");
            // Redirected streams are drained asynchronously so the browser does not stall on a
            // full output pipe.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        // The browser writes the port it picked and the browser endpoint's path to DevToolsActivePort.
        var portFile = Path.Combine(_userDataDir!, "DevToolsActivePort");
        string[] lines = [];
        // Waits until the file has both lines and the second is non-empty, checking every 100 ms
        // up to 300 times (about 30 seconds), and fails early if the process exits.
        for (var attempt = 0; lines.Length < 2 || lines[1].Length == 0; attempt++)
        {
            if (_process.HasExited || attempt >= 300)
            {
                throw new InvalidOperationException("浏览器未能开启远程调试");
            }
            await Task.Delay(100, cancellationToken);
            try
            {
                lines = File.Exists(portFile) ? await File.ReadAllLinesAsync(portFile, cancellationToken) : [];
            }
            catch (IOException)
            {
                // Still being written.
            }
        }

        var socket = new ClientWebSocket();
        try
        {
            // Line one is the port and line two the endpoint path, which concatenate into the
            // WebSocket address.
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{lines[0].Trim()}{lines[1].Trim()}"), cancellationToken);
        }
        catch
        {
            // A failed connect disposes the socket, leaving _socket null so the next call retries.
            socket.Dispose();
            throw;
        }
        _socket = socket;
    }

    private void StopBrowser()
    {
        if (_process is not null)
        {
            try
            {
                // Waits up to five seconds for the browser to exit on its own, then kills the
                // whole process tree.
                if (!_process.WaitForExit(5000))
                {
                    _process.Kill(true);
                }
            }
            catch
            {
                // Already gone.
            }
            _process.Dispose();
            _process = null;
        }
        if (_userDataDir is not null)
        {
            // Deletion errors are ignored, so a directory still held by the browser is left behind
            // rather than failing shutdown.
            try { Directory.Delete(_userDataDir, true); } catch { }
            _userDataDir = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Browser.close is tried only on an open socket; StopBrowser then waits for the process or
        // kills it either way.
        if (_socket is { State: WebSocketState.Open })
        {
            try
            {
                // The browser may close the socket before it answers.
                await SendAsync("Browser.close", new { }, null, CancellationToken.None);
            }
            catch
            {
            }
        }
        _socket?.Dispose();
        _socket = null;
        StopBrowser();
        _lock.Dispose();
    }
}
