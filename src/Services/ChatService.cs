/*
 * Sends one chat message, with earlier turns, to the backend's chat endpoint and returns the reply
 * text. ReplyAsync posts a JSON body with message and history fields under a bearer token. A
 * non-success status becomes an InvalidOperationException carrying the server's message field or a
 * fallback text.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;
public sealed record ChatTurn(string Role, string Content);

public sealed class ChatService
{
    private readonly HttpClient _http;

    public ChatService(string baseUrl) => _http = new HttpClient
    {
        BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(60)
    };

    public async Task<string> ReplyAsync(string accessToken, string message, IReadOnlyList<ChatTurn> history, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "chat")
        {
            Content = JsonContent.Create(new { message, history })
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(content));
        using var document = JsonDocument.Parse(content);
        // A missing or null reply property yields the fallback text instead of throwing; a success
        // body that is not JSON makes Parse throw JsonException.
        return document.RootElement.TryGetProperty("reply", out var reply) ? reply.GetString() ?? "AI 没有返回内容" : "AI 没有返回内容";
    }

    private static string ReadError(string content)
    {
        try
        {
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.TryGetProperty("message", out var msg)) return msg.GetString() ?? "AI 对话失败";
        }
        catch (JsonException) { }
        // Reached when the body is not JSON or has no message property.
        return "AI 对话失败";
    }
}
