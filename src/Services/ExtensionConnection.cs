/*
 * Runs one browser-extension WebSocket session. RunAsync is the only reader: it handles the
 * pairing handshake and routes "result" messages, while SendCommandAsync registers a
 * TaskCompletionSource under a fresh id in _pending, sends the command and awaits that source.
 * When a pair token is set, the hello must carry client_nonce and extension_id, the server answers
 * with a random challenge nonce, and an auth message must carry the matching HMAC before _hello
 * completes true. Both send paths share _sendLock, and RunAsync must be running for
 * WaitForHelloAsync or any command to complete.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>浏览器扩展的 WebSocket 会话：发送指令并等待与指令 id 匹配的结果。</summary>
internal sealed class ExtensionConnection : IAsyncDisposable
{
    private readonly WebSocket _socket;
    private readonly string _pairToken;
    /// <summary>
    /// Keeps command sends and the challenge reply from the read loop from overlapping, since a
    /// WebSocket allows one send at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Commands waiting for a reply, keyed by their "cmd_N" id; an entry is removed either by the
    /// read loop when its result arrives or by the sender's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Completes true once pairing succeeds (or at hello when there is no token), and false on
    /// rejection or when the read loop exits; continuations run asynchronously so waiters do not
    /// run inline on the read loop.
    /// </summary>
    private readonly TaskCompletionSource<bool> _hello = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _nextID;
    private string? _serverNonce;
    private string? _clientNonce;
    private string? _extensionID;

    public ExtensionConnection(WebSocket socket, string? pairToken = null)
    {
        _socket = socket;
        // An empty token turns pairing off, so a bare hello is accepted.
        _pairToken = pairToken ?? "";
        ID = Guid.NewGuid().ToString("N");
    }

    public string ID { get; }
    public bool IsAlive => _socket.State == WebSocketState.Open;
    public void Abort() => _socket.Abort();

    /// <summary>等待扩展发来 hello（5 秒内）。</summary>
    public async Task<bool> WaitForHelloAsync(CancellationToken cancellationToken)
    {
        // WhenAny returns the delay task after 5 seconds, and also when the token is cancelled, so
        // both cases return false rather than throwing.
        var completed = await Task.WhenAny(_hello.Task, Task.Delay(TimeSpan.FromSeconds(5), cancellationToken)) == _hello.Task;
        // Even when hello finished first its result may be false, as set by RejectAsync or the
        // loop's finally.
        return completed && await _hello.Task;
    }

    private async Task SendEventAsync(object payload, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await _sendLock.WaitAsync(cancellationToken);
        try { await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken); }
        finally { _sendLock.Release(); }
    }

    private async Task RejectAsync(string reason)
    {
        _hello.TrySetResult(false);
        // Close failures are swallowed because the socket may already be closed or aborted; the
        // caller returns from the loop either way.
        try { await _socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None); }
        catch { }
    }

    private bool ValidHmac(string hmac)
    {
        // All three challenge parts must have been collected from a hello first, so an auth
        // without a preceding hello fails here.
        if (string.IsNullOrEmpty(_pairToken) || _serverNonce is null || _clientNonce is null || _extensionID is null) return false;
        using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(_pairToken));
        // The MAC covers "serverNonce:clientNonce:extensionId", is keyed by the UTF-8 pair token,
        // and is compared as Base64 text.
        var expected = Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes($"{_serverNonce}:{_clientNonce}:{_extensionID}")));
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var receivedBytes = Encoding.UTF8.GetBytes(hmac);
        // Length is checked first; FixedTimeEquals then compares without stopping at the first
        // differing byte.
        return expectedBytes.Length == receivedBytes.Length && CryptographicOperations.FixedTimeEquals(expectedBytes, receivedBytes);
    }

    /// <summary>读循环：匹配 result 并完成对应的挂起调用。连接关闭时把剩余挂起调用全部失败。</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Messages larger than 64 KB arrive in several frames and are joined in the MemoryStream
        // until EndOfMessage.
        var buffer = new byte[64 * 1024];
        try
        {
            while (_socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    // A close frame ends the loop; the finally block then fails the hello and
                    // every pending command.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // Invalid JSON throws here, which leaves the loop through the general catch and
                // fails every pending command with that exception.
                using var document = JsonDocument.Parse(message.ToArray());
                var root = document.RootElement;
                // Messages without a "type" property are ignored.
                if (!root.TryGetProperty("type", out var typeValue)) continue;
                if (typeValue.GetString() == "hello")
                {
                    if (string.IsNullOrEmpty(_pairToken))
                    {
                        _hello.TrySetResult(true);
                        continue;
                    }
                    // Both fields must be non-empty strings; otherwise the connection is closed
                    // with a policy violation.
                    if (!root.TryGetProperty("client_nonce", out var clientNonceValue) || !root.TryGetProperty("extension_id", out var extensionIdValue)
                        || clientNonceValue.GetString() is not { Length: > 0 } clientNonce || extensionIdValue.GetString() is not { Length: > 0 } extensionId)
                    {
                        await RejectAsync("missing pairing challenge fields");
                        return;
                    }
                    _clientNonce = clientNonce;
                    _extensionID = extensionId;
                    // 16 random bytes become a 32-character lowercase hex nonce, fresh for each
                    // hello.
                    _serverNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                    await SendEventAsync(new { type = "challenge", nonce = _serverNonce }, cancellationToken);
                    continue;
                }
                if (typeValue.GetString() == "auth")
                {
                    var hmac = root.TryGetProperty("hmac", out var hmacValue) ? hmacValue.GetString() : null;
                    if (hmac is null || !ValidHmac(hmac))
                    {
                        await RejectAsync("invalid pairing hmac");
                        return;
                    }
                    _hello.TrySetResult(true);
                    continue;
                }
                // A result whose id is unknown, for example one that already timed out and was
                // removed, is dropped silently.
                if (typeValue.GetString() == "result" && root.TryGetProperty("id", out var idValue)
                    && idValue.GetString() is { } id && _pending.TryRemove(id, out var slot))
                {
                    // Only a JSON true "ok" counts as success; a missing or non-boolean ok is
                    // treated as failure.
                    if (root.TryGetProperty("ok", out var okValue) && okValue.ValueKind == JsonValueKind.True)
                    {
                        // Clone is needed because the JsonDocument is disposed at the end of this
                        // iteration; a missing "result" yields a default JsonElement whose
                        // ValueKind is Undefined.
                        slot.TrySetResult(root.TryGetProperty("result", out var resultValue) ? resultValue.Clone() : default);
                    }
                    else
                    {
                        // The error code falls back to "" and the message to a fixed text when the
                        // error object or its fields are missing.
                        var error = root.TryGetProperty("error", out var errorValue) && errorValue.ValueKind == JsonValueKind.Object ? errorValue : default;
                        var code = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String
                            ? codeValue.GetString() ?? "" : "";
                        var text = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var messageValue)
                            ? messageValue.GetString() ?? "浏览器扩展执行失败" : "浏览器扩展执行失败";
                        slot.TrySetException(new ExtensionCommandException(code, text));
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Pending commands get the actual failure here, so the finally block then finds an
            // empty dictionary.
            foreach (var pending in _pending.Values) pending.TrySetException(ex);
            _pending.Clear();
        }
        finally
        {
            // Reached on every exit, so a hello waiter gets false if the session ends before
            // pairing; TrySetResult leaves an earlier true untouched.
            _hello.TrySetResult(false);
            // After a clean close or cancellation, still-pending commands fail with a disconnect
            // error.
            foreach (var pending in _pending.Values) pending.TrySetException(new InvalidOperationException("浏览器扩展已断开"));
            _pending.Clear();
        }
    }

    /// <summary>发送一条指令并等待结果，超时后放弃等待（扩展侧的工作可能已执行）。</summary>
    public Task<JsonElement> SendCommandAsync(string method, object? parameters, CancellationToken cancellationToken)
        => SendCommandAsync(method, parameters, TimeSpan.FromSeconds(30), cancellationToken);

    public async Task<JsonElement> SendCommandAsync(string method, object? parameters, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Interlocked gives each concurrent caller a distinct id, e.g. cmd_1 then cmd_2.
        var id = $"cmd_{Interlocked.Increment(ref _nextID)}";
        var pending = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a fast reply cannot arrive before its slot exists.
        _pending[id] = pending;
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { type = "command", id, method, @params = parameters });
        try
        {
            await _sendLock.WaitAsync(cancellationToken);
            try { await _socket.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken); }
            finally { _sendLock.Release(); }

            // WaitAsync throws TimeoutException when no reply comes within timeout; the extension
            // may still carry out the command.
            try { return await pending.Task.WaitAsync(timeout, cancellationToken); }
            catch (TimeoutException ex)
            {
                // The message names the method and the timeout rounded to whole seconds.
                throw new ExtensionCommandException("timeout", $"{method} 在 {timeout.TotalSeconds:0}s 内未返回：{ex.Message}");
            }
        }
        finally
        {
            // Removes the slot on every exit path (success, timeout, cancellation, send failure),
            // so a late result is ignored.
            _pending.TryRemove(id, out _);
        }
    }

    public void Dispose()
    {
        try
        {
            if (_socket.State == WebSocketState.Open)
                _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "client closed", CancellationToken.None).GetAwaiter().GetResult();
        }
        catch { }
        _socket.Dispose();
        _sendLock.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
