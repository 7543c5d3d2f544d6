using Calnolin.Client.Models;
using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

public class CreativeApiClientTests
{
    [Fact]
    public async Task SubmittedJobResultIsDownloaded()
    {
        var image = Path.Combine(Path.GetTempPath(), $"calnolin-image-{Guid.NewGuid():N}.png");
        var target = image + ".result.png";
        File.WriteAllBytes(image, [137, 80, 78, 71]);
        using var server = new TestHttpServer(r => r.PathAndQuery switch
        {
            "/api/v1/creative/jobs" => new(200, """{"job":{"id":9,"kind":"image","style":"tech","status":"queued","quota_cost":1,"created_at":"2026-01-01T00:00:00Z"}}"""),
            // A relative link resolves against the API base (off Windows, Uri reads a rooted "/…" as a file: URI).
            "/api/v1/creative/jobs/9/result-url" => new(200, """{"url":"files/9.png","expires_at":"2099-01-01T00:00:00Z"}"""),
            "/api/v1/files/9.png" => new(200, "PNGDATA", "image/png"),
            _ => new(404, "{}"),
        });
        using var client = new CreativeApiClient(server.ApiBase, () => Task.FromResult("t1"));
        ICreativeApi api = client;

        var job = await api.SubmitAsync(new CreativeSubmit(image, "image", "", "tech", "Cup"), "key-1");
        var result = await api.GetResultUrlAsync(job.Id);
        await api.DownloadResultAsync(result.Url, target);

        var submit = server.Requests[0];
        Assert.Equal(("POST", "Bearer t1"), (submit.Method, submit.Authorization));
        Assert.StartsWith("multipart/form-data", submit.ContentType);
        Assert.Contains("name=kind", submit.Body);
        Assert.Contains("name=product_name", submit.Body);
        Assert.DoesNotContain("name=goal", submit.Body);
        Assert.Equal((9L, "queued"), (job.Id, job.Status));
        Assert.Equal("PNGDATA", File.ReadAllText(target));
        File.Delete(image);
        File.Delete(target);
    }

    [Fact]
    public async Task ErrorBodyGivesItsText()
    {
        using var server = new TestHttpServer(_ => new(402, """{"code":"creative_quota_exceeded","message":"quota"}"""));
        using var client = new CreativeApiClient(server.ApiBase, () => Task.FromResult("t1"));

        var error = await Assert.ThrowsAsync<CreativeApiException>(() => ((ICreativeApi)client).ListAsync(1, 20));

        Assert.Equal(("creative_quota_exceeded", "创意生成配额不足，请升级套餐或等下月额度刷新"), (error.Code, error.Message));
    }
}
