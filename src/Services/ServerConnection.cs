/*
 * Keeps one authenticated websocket to the server, turns each incoming text message into a
 * ServerEnvelope and raises EnvelopeReceived, and sends outgoing JSON envelopes. ConnectAsync
 * closes any earlier connection, then starts a background receive loop on the new socket. The loop
 * raises Disconnected once when it ends without being cancelled. Connect and close are serialized
 * by one lock and sends by another, so a reconnect and a send can overlap but two sends cannot.
 * CloseCoreAsync cancels the loop before tearing the socket down, so a requested close raises no
 * Disconnected.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
namespace Calnolin.Client.Services;

/// <summary>
/// Data is a clone that outlives the parsed message; it is a default JsonElement when the message
/// has no "data" property.
/// </summary>
public sealed record ServerEnvelope(string Type, string RequestId, JsonElement Data);

public sealed class ServerConnection : IAsyncDisposable
{
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;
    /// <summary>
    /// ClientWebSocket allows only one send in flight, so this lock keeps the frames of two
    /// concurrent messages from interleaving.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Guards _socket, _receiveCts and _receiveTask, so that connect and close never run at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    public event EventHandler<ServerEnvelope>? EnvelopeReceived;
    public event EventHandler<string>? Disconnected;
    /// <summary>
    /// Read without the lifecycle lock, so the result can be stale by the time the caller acts on
    /// it.
    /// </summary>
    public bool IsConnected => _socket?.State == WebSocketState.Open;
    public async Task ConnectAsync(Uri endpoint, string accessToken, CancellationToken cancellationToken)
    {
        await _lifecycleLock.WaitAsync(cancellationToken);
        try
        {
            // Tears down the previous socket and waits for its loop, so at most one connection and
            // one receive loop exist at a time.
            await CloseCoreAsync();
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            // If the handshake fails, the new socket is disposed and the fields stay null from the
            // close above.
            try { await socket.ConnectAsync(endpoint, cancellationToken); }
            catch { socket.Dispose(); throw; }
            _socket = socket;
            _receiveCts = new CancellationTokenSource();
            // The loop is started but not awaited; its task is kept so CloseCoreAsync can wait for
            // it. It gets the socket as an argument instead of reading _socket.
            _receiveTask = ReceiveLoopAsync(socket, _receiveCts.Token);
        }
        finally { _lifecycleLock.Release(); }
    }
    public async Task SendAsync(string type, string? requestId, object? data, CancellationToken cancellationToken)
    {
        // Reads _socket once into a local, so a concurrent close that nulls the field cannot cause
        // a null dereference partway through the method.
        var socket = _socket ?? throw new InvalidOperationException("server websocket is not connected");
        if (socket.State != WebSocketState.Open) throw new InvalidOperationException("server websocket is not connected");
        // Wire shape: version "v1", type, request_id (written as null when absent), data.
        var envelope = new { version = "v1", type, request_id = requestId, data };
        var payload = JsonSerializer.SerializeToUtf8Bytes(envelope);
        await _sendLock.WaitAsync(cancellationToken);
        try { await socket.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken); }
        finally { _sendLock.Release(); }
    }
    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Messages larger than 16 KB arrive over several reads; for example, a 40 KB message takes
        // three reads of 16, 16 and 8 KB, gathered into one stream.
        var chunk = new byte[16 * 1024];
        bool disconnectReported = false;
        try
        {
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), cancellationToken);
                    // A close frame ends the loop; the finally block then reports "server
                    // websocket closed" unless the close was requested.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    // Binary frames are read but dropped, so an all-binary message leaves the
                    // stream empty and is skipped just below.
                    if (result.MessageType != WebSocketMessageType.Binary) message.Write(chunk, 0, result.Count);
                }
                while (!result.EndOfMessage);
                if (message.Length == 0) continue;
                // Malformed JSON, or a "type" that is neither a string nor null, throws here; the
                // general catch then ends the loop and reports Disconnected.
                using var document = JsonDocument.Parse(message.ToArray());
                var root = document.RootElement;
                if (!root.TryGetProperty("type", out var typeValue)) continue;
                string type = typeValue.GetString() ?? string.Empty;
                string? requestId = null;
                if (root.TryGetProperty("request_id", out var requestValue)) requestId = requestValue.GetString();
                JsonElement data = root.TryGetProperty("data", out var dataValue) ? dataValue.Clone() : default;
                // Handlers run on the receive loop itself; a handler that throws ends the loop the
                // same way.
                EnvelopeReceived?.Invoke(this, new ServerEnvelope(type, requestId, data));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Marks the disconnect as reported so the finally block does not raise a second event.
            disconnectReported = true;
            Disconnected?.Invoke(this, exception.Message);
        }
        finally
        {
            // Cancellation means CloseCoreAsync asked for the stop, so no event is raised.
            if (!disconnectReported && !cancellationToken.IsCancellationRequested)
                Disconnected?.Invoke(this, "server websocket closed");
        }
    }
    public async Task CloseAsync()
    {
        await _lifecycleLock.WaitAsync();
        try { await CloseCoreAsync(); }
        finally { _lifecycleLock.Release(); }
    }

    private async Task CloseCoreAsync()
    {
        // Cancelling first makes the loop's end count as requested and stops any pending
        // ReceiveAsync.
        _receiveCts?.Cancel();
        if (_socket is not null)
        {
            try
            {
                if (_socket.State == WebSocketState.Open)
                {
                    // Bounds the close handshake at 5 seconds so an unresponsive server cannot
                    // stall a close or a reconnect; any error is ignored.
                    using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "client closing", closeTimeout.Token);
                }
            }
            catch { }
            _socket.Dispose();
            _socket = null;
        }
        // Waits for the loop to finish before its token source is disposed; loop exceptions are
        // ignored here.
        if (_receiveTask is not null) { try { await _receiveTask; } catch { } _receiveTask = null; }
        _receiveCts?.Dispose();
        _receiveCts = null;
    }
    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        // Disposed only after CloseAsync has released the lifecycle lock.
        _lifecycleLock.Dispose();
        _sendLock.Dispose();
    }
}
