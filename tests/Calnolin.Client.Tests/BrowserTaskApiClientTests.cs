/*
 * Checks BrowserTaskApiClient against a local TestHttpServer. A cancel goes out as a POST carrying
 * the bearer token, with the task id escaped into the path. An error reply's code becomes the
 * exception message.
 */
using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

public class BrowserTaskApiClientTests
{
    [Fact]
    public async Task CancelPostsToTheTask()
    {
        using var server = new TestHttpServer(_ => new(200, "{}"));
        using var client = new BrowserTaskApiClient(server.ApiBase);

        await client.CancelAsync("task/1", "t1");

        var request = server.Requests.Single();
        // The slash in "task/1" is sent as %2F, so the id stays a single path segment.
        Assert.Equal(("POST", "/api/v1/browser/tasks/task%2F1/cancel", "Bearer t1"), (request.Method, request.PathAndQuery, request.Authorization));
    }

    [Fact]
    public async Task ErrorBodyGivesItsText()
    {
        using var server = new TestHttpServer(_ => new(409, """{"code":"TASK_NOT_CANCELLABLE","message":"finished"}"""));
        using var client = new BrowserTaskApiClient(server.ApiBase);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.CancelAsync("t9", "t1"));

        // The expected text is the client's own wording for TASK_NOT_CANCELLABLE, not the body's
        // "finished" message.
        Assert.Equal("任务已结束，无需停止", error.Message);
    }
}
