/*
 * Starts ExtensionBrowserProvider's local WebSocket bridge on a random port. A connection that
 * sends a web page's Origin is refused. A client without one is accepted and answers the tab.open
 * command that a navigation sends.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

/// <summary>The local bridge that the browser extension connects to.</summary>
public class ExtensionBrowserProviderTests
{
    [Fact]
    public async Task AWebPageIsRefusedAndTheExtensionOpensTheTab()
    {
        int port;
        ExtensionBrowserProvider provider;
        // After twenty failed attempts the HttpListenerException is rethrown instead of caught.
        for (var attempt = 0; ; attempt++)
        {
            // A port that is taken is tried again with another, as TestHttpServer does.
            port = Random.Shared.Next(20000, 60000);
            provider = new ExtensionBrowserProvider(port);
            try { await provider.StartAsync(); break; }
            catch (HttpListenerException) when (attempt < 20) { await provider.DisposeAsync(); }
        }
        // The provider that started is disposed when the test ends.
        await using var started = provider;
        var bridge = new Uri($"ws://127.0.0.1:{port}/browser");

        using var page = new ClientWebSocket();
        // A page in the browser would send its site's Origin, and the handshake for that is
        // rejected.
        page.Options.SetRequestHeader("Origin", "http://site.example");
        await Assert.ThrowsAsync<WebSocketException>(() => page.ConnectAsync(bridge, default));

        using var extension = new ClientWebSocket();
        // With no Origin header the connection is accepted, and it announces itself with a hello
        // message.
        await extension.ConnectAsync(bridge, default);
        await extension.SendAsync("""{"type":"hello"}"""u8.ToArray(), WebSocketMessageType.Text, true, default);
        var navigate = provider.NavigateAsync("http://127.0.0.1:8000/", default);
        var buffer = new byte[4096];
        // The command is read in a single receive into a 4096-byte buffer.
        var received = await extension.ReceiveAsync(buffer, default);
        using var command = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
        Assert.Equal("tab.open", command.RootElement.GetProperty("method").GetString());
        // The reply echoes the command's id with ok true. Its title and tab_id become the
        // navigation result's Title and TabId.
        var reply = $$$"""{"type":"result","id":"{{{command.RootElement.GetProperty("id").GetString()}}}","ok":true,"result":{"title":"Home","tab_id":3}}""";
        await extension.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, default);

        var result = await navigate;
        Assert.Equal(("http://127.0.0.1:8000/", "Home", 3L), (result.Url, result.Title, result.TabId));
    }
}
