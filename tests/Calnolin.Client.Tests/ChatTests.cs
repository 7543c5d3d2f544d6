/*
 * Runs ChatViewModel against a TestHttpServer and a ChatHistoryStore file in the temp folder. The
 * first test sends three turns, one of which fails. It checks what is sent as history, then
 * reopens the file in a new view model and checks the restored bubbles. The second test checks
 * that a note added before stored sessions load does not overwrite them.
 */
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;
using Xunit;

namespace Calnolin.Client.Tests;

public class ChatTests
{
    [Fact]
    public async Task ExchangeIsSavedAndReopened()
    {
        var path = Path.Combine(Path.GetTempPath(), $"calnolin-chat-{Guid.NewGuid():N}.json");
        // Any request whose message is "boom" gets a 502 with an error body. Every other request
        // gets the reply "hello".
        using var server = new TestHttpServer(r => r.Body.Contains("\"message\":\"boom\"")
            ? new(502, """{"code":"UPSTREAM_ERROR","message":"模型不可用"}""")
            : new(200, """{"reply":"hello"}"""));
        // Its first value, a1, is the access token sent as Bearer a1.
        var pair = new TokenPair("a1", "r1", DateTimeOffset.UtcNow.AddHours(1), 7, 3, "owner");
        var chat = new ChatViewModel(new ChatService(server.ApiBase), () => pair, new ChatHistoryStore(path));

        foreach (var text in new[] { "hi", "boom", "again" })
        {
            chat.Input = text;
            await chat.SendCommand.ExecuteAsync(null);
        }

        // The failed turn is shown and saved, but never sent back as history.
        Assert.Equal(("/api/v1/chat", "Bearer a1"), (server.Requests[0].PathAndQuery, server.Requests[0].Authorization));
        Assert.Contains("""
            "history":[{"role":"user","content":"hi"},{"role":"assistant","content":"hello"},{"role":"user","content":"boom"}]
            """, server.Requests[2].Body);
        var reopened = new ChatViewModel(new ChatService(server.ApiBase), () => pair, new ChatHistoryStore(path));
        // Sessions load in the background, so this polls for up to about two seconds.
        for (var i = 0; i < 100 && reopened.Sessions.Count == 0; i++) await Task.Delay(20);
        var session = Assert.Single(reopened.Sessions);
        await reopened.OpenSessionCommand.ExecuteAsync(session);
        Assert.Equal("hi", session.Title);
        // The failed turn comes back as a bubble with the client's prefix and the server's
        // message. Its Failed flag survives the reload.
        Assert.Equal(["hi", "hello", "boom", "这次没有连接成功：模型不可用", "again", "hello"], reopened.Bubbles.Select(b => b.Content));
        Assert.True(reopened.Bubbles[3].Failed);
        File.Delete(path);
    }

    [Fact]
    public async Task ANoteBeforeTheHistoryHasLoadedKeepsTheStoredSessions()
    {
        var path = Path.Combine(Path.GetTempPath(), $"calnolin-chat-{Guid.NewGuid():N}.json");
        var now = DateTimeOffset.Now;
        // Seeds the file with one stored session.
        await new ChatHistoryStore(path).SaveAsync([new ChatSessionRecord("old", "hi", now, now, [new("user", "hi", now, false)])]);
        // No token and an unreachable server: only the local note and the store are involved.
        var chat = new ChatViewModel(new ChatService("http://127.0.0.1:9/api/v1"), () => null, new ChatHistoryStore(path));

        chat.AppendAssistantNote("note");

        // Waits until the stored session and the note's new session are both listed. The file must
        // then hold both.
        for (var i = 0; i < 100 && chat.Sessions.Count < 2; i++) await Task.Delay(20);
        Assert.Equal(2, (await new ChatHistoryStore(path).LoadAsync()).Count);
        File.Delete(path);
    }
}
