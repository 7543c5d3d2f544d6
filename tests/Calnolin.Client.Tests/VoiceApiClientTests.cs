/*
 * Tests VoiceApiClient against a TestHttpServer. Creating a voice must POST a multipart form to
 * /api/v1/voices with the bearer token, sending the sample file as audio/wav, and the returned
 * JSON must map to Id and Status. An error response must become a VoiceApiException whose Code is
 * the server's code and whose Message is client text chosen for that code.
 */
using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

public class VoiceApiClientTests
{
    [Fact]
    public async Task CloneUploadsTheRecording()
    {
        var sample = Path.Combine(Path.GetTempPath(), $"calnolin-voice-{Guid.NewGuid():N}.wav");
        // Three bytes suffice, since the test checks only the part's content type, not the audio
        // itself.
        File.WriteAllBytes(sample, [1, 2, 3]);
        using var server = new TestHttpServer(_ => new(200, """{"id":5,"name":"Amy","provider_voice_id":"pv5","target_model":"m","status":"deploying","active":false,"created_at":"2026-01-01T00:00:00Z"}"""));
        using var client = new VoiceApiClient(server.ApiBase, () => Task.FromResult("t1"));

        var voice = await ((IVoiceApi)client).CreateAsync("Amy", sample);

        var request = server.Requests.Single();
        Assert.Equal(("POST", "/api/v1/voices", "Bearer t1"), (request.Method, request.PathAndQuery, request.Authorization));
        Assert.StartsWith("multipart/form-data", request.ContentType);
        Assert.Contains("Content-Type: audio/wav", request.Body);
        Assert.Equal((5L, "deploying"), (voice.Id, voice.Status));
        File.Delete(sample);
    }

    [Fact]
    public async Task ErrorBodyGivesItsText()
    {
        using var server = new TestHttpServer(_ => new(409, """{"code":"VOICE_LIMIT_EXCEEDED","message":"limit"}"""));
        using var client = new VoiceApiClient(server.ApiBase, () => Task.FromResult("t1"));

        var error = await Assert.ThrowsAsync<VoiceApiException>(() => ((IVoiceApi)client).ListAsync());

        // The server's message "limit" must be replaced by the client text for
        // VOICE_LIMIT_EXCEEDED.
        Assert.Equal(("VOICE_LIMIT_EXCEEDED", "音色数量已达上限（10 个），请先删除不用的音色"), (error.Code, error.Message));
    }
}
