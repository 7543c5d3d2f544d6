/*
 * Exercises CreativeApiClient and the creative view models against a TestHttpServer that routes by
 * path. The tests cover a multipart job submit followed by fetching and downloading the result.
 * They cover the chat flow from start to confirm, including a retry of an earlier failure, gallery
 * loads that a filter change or reset takes over, and mapping an error code to a message.
 */
using Calnolin.Client.Models;
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;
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
        // Submit returns job 9 and the result URL is relative. Any other path is a 404.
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
        // The submit is authorized with the token from the factory passed to the client.
        Assert.Equal(("POST", "Bearer t1"), (submit.Method, submit.Authorization));
        Assert.StartsWith("multipart/form-data", submit.ContentType);
        Assert.Contains("name=kind", submit.Body);
        Assert.Contains("name=product_name", submit.Body);
        // The form carries kind and product_name but no goal field.
        Assert.DoesNotContain("name=goal", submit.Body);
        Assert.Equal((9L, "queued"), (job.Id, job.Status));
        // The downloaded file holds exactly the bytes served at the resolved link.
        Assert.Equal("PNGDATA", File.ReadAllText(target));
        File.Delete(image);
        File.Delete(target);
    }

    [Fact]
    public async Task ChatFreeImageUploadThenConfirmSubmitsAJob()
    {
        var image = Path.Combine(Path.GetTempPath(), $"calnolin-chat-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(image, [137, 80, 78, 71]);
        using var server = new TestHttpServer(r => r.PathAndQuery switch
        {
            "/api/v1/creative/jobs" => new(200, """{"job":{"id":9,"kind":"image","style":"tech","status":"queued","quota_cost":1,"created_at":"2026-01-01T00:00:00Z"}}"""),
            "/api/v1/billing/subscription" => new(200, """{"subscription":null}"""),
            _ => new(404, "{}"),
        });
        using var api = new CreativeApiClient(server.ApiBase, () => Task.FromResult("t1"));
        using var billing = new BillingApiClient(server.ApiBase, () => Task.FromResult("t1"));
        var engine = new CreativeViewModel(api, billing, () => true);
        var chat = engine.Chat;
        chat.PickImageRequested += () => chat.AcceptImage(image); // as CreativeChatPanel answers it

        // Walks the chat as a user would: start, choose the image kind, take the first style,
        // upload, confirm. Each step acts on the newest message.
        await chat.StartFreeCommand.ExecuteAsync(null);
        await chat.ChooseKindCommand.ExecuteAsync(chat.Messages[^1].KindChips.Single(c => c.Key == "image"));
        await chat.SelectStyleCommand.ExecuteAsync(chat.Messages[^1].StyleChips[0]);
        var card = chat.Messages[^1];
        await chat.UploadCommand.ExecuteAsync(card);
        await chat.ConfirmCommand.ExecuteAsync(card);

        // Exactly one job POST results.
        Assert.Equal("POST", Assert.Single(server.Requests, r => r.PathAndQuery == "/api/v1/creative/jobs").Method);
        Assert.Equal(9, Assert.Single(engine.Jobs).Id);
        // After confirming, the newest message is the task card.
        Assert.Equal("task", chat.Messages[^1].Kind);
        File.Delete(image);
    }

    [Fact]
    public async Task RetryingAnOldFailureClosesTheOpenConfirmCard()
    {
        var image = Path.Combine(Path.GetTempPath(), $"calnolin-chat-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(image, [137, 80, 78, 71]);
        var posts = 0;
        using var server = new TestHttpServer(r => r.PathAndQuery switch
        {
            "/api/v1/creative/jobs" => ++posts == 1
                ? new(500, """{"code":"INTERNAL_ERROR","message":"busy"}""")
                : new(200, $$$"""{"job":{"id":{{{posts}}},"kind":"image","style":"tech","status":"queued","quota_cost":1,"created_at":"2026-01-01T00:00:00Z"}}"""),
            "/api/v1/billing/subscription" => new(200, """{"subscription":null}"""),
            _ => new(404, "{}"),
        });
        using var api = new CreativeApiClient(server.ApiBase, () => Task.FromResult("t1"));
        using var billing = new BillingApiClient(server.ApiBase, () => Task.FromResult("t1"));
        var engine = new CreativeViewModel(api, billing, () => true);
        var chat = engine.Chat;
        chat.PickImageRequested += () => chat.AcceptImage(image);
        // Repeats the chat flow up to the upload and returns the card that is waiting for
        // confirmation.
        async Task<CreativeChatMessage> OpenCardAsync()
        {
            await chat.StartFreeCommand.ExecuteAsync(null);
            await chat.ChooseKindCommand.ExecuteAsync(chat.Messages[^1].KindChips.Single(c => c.Key == "image"));
            await chat.SelectStyleCommand.ExecuteAsync(chat.Messages[^1].StyleChips[0]);
            var card = chat.Messages[^1];
            await chat.UploadCommand.ExecuteAsync(card);
            return card;
        }

        // The first confirm hits the 500, leaving a failure message as the newest message.
        await chat.ConfirmCommand.ExecuteAsync(await OpenCardAsync());
        var failed = chat.Messages[^1];
        var open = await OpenCardAsync();
        // Retrying the old failure submits again, and post 2 yields job 2.
        await chat.RetryCommand.ExecuteAsync(failed);
        await chat.ConfirmCommand.ExecuteAsync(open);

        // The retry deactivated the open card, so confirming it sends nothing: still two posts and
        // only job 2.
        Assert.Equal((2, false), (posts, open.IsActive));
        Assert.Equal(2, Assert.Single(engine.Jobs).Id);
        File.Delete(image);
    }

    [Fact]
    public async Task GalleryFilterAndResetTakeOverALoadInFlight()
    {
        var previewing = false;
        using var server = new TestHttpServer(r =>
        {
            // Preview-link requests set the flag and stall 300 ms, holding the first load in
            // flight.
            if (r.PathAndQuery.Contains("/preview-url")) { previewing = true; Thread.Sleep(300); }
            var kind = r.PathAndQuery.Contains("kind=video") ? "video" : "image";
            // One body serves both list and preview requests. It holds a single item whose kind
            // follows the kind=video query, plus a url field.
            return new(200, $$"""{"items":[{"source":"template","id":1,"kind":"{{kind}}","title":"{{kind}}","can_generate":true,"created_at":"2026-01-01T00:00:00Z"}],"total":1,"url":"files/1.png"}""");
        });
        using var api = new CreativeApiClient(server.ApiBase, () => Task.FromResult("t1"));
        var gallery = new CreativeGalleryViewModel(api, () => true);

        var load = gallery.LoadAsync(true);
        // Waits until the first load has reached its preview requests.
        for (var i = 0; i < 100 && !Volatile.Read(ref previewing); i++) await Task.Delay(20);
        // Changing the filter mid-load starts a new load. The older image result must not replace
        // the video items.
        gallery.KindFilter = "video";
        await load;
        for (var i = 0; i < 100 && gallery.IsLoading; i++) await Task.Delay(20);
        Assert.Equal("video", Assert.Single(gallery.Items).Title);

        load = gallery.LoadAsync(true);
        // Reset during a load leaves the gallery empty and not loading once that load ends.
        gallery.Reset();
        await load;
        Assert.Equal((0, 0, false), (gallery.Items.Count, gallery.Total, gallery.IsLoading));
    }

    [Fact]
    public async Task ErrorBodyGivesItsText()
    {
        using var server = new TestHttpServer(_ => new(402, """{"code":"creative_quota_exceeded","message":"quota"}"""));
        using var client = new CreativeApiClient(server.ApiBase, () => Task.FromResult("t1"));

        var error = await Assert.ThrowsAsync<CreativeApiException>(() => ((ICreativeApi)client).ListAsync(1, 20));

        // The client keeps the server's code and replaces the body's message with its own text for
        // that code.
        Assert.Equal(("creative_quota_exceeded", "创意生成配额不足，请升级套餐或等下月额度刷新"), (error.Code, error.Message));
    }
}
