/*
 * Drives the outbound-call API clients and OutboundCallViewModel against a TestHttpServer that
 * records each request and answers with canned JSON. Tests check both directions: the method,
 * path, query encoding, bearer header and body the clients send, and how responses and error
 * bodies map into result objects, display texts and CallJobApiException. Every client gets a token
 * provider that always yields "t1", so each request should carry "Bearer t1". The last test pins
 * down phone normalization and validation on CallJobApiClient.
 */
using System.Text.Json;
using Calnolin.Client.Models;
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;
using Xunit;

namespace Calnolin.Client.Tests;

/// <summary>The outbound page's clients: batch submit, job list, scripts, contacts, errors and phone rules.</summary>
public class OutboundApiTests
{
    /// <summary>
    /// One failed job reused in responses; its batch id contains a space to test URL encoding, and
    /// its last_error and script_version_id feed the display-text assertions.
    /// </summary>
    private const string Job = """{"id":"j1","phone_number":"13800138000","status":"failed","last_error":"dial_busy","script_version_id":42,"batch_id":"b 1","scheduled_at":"2026-01-01T00:00:00Z","created_at":"2026-01-01T00:00:00Z","updated_at":"2026-01-01T00:00:00Z"}""";

    private static Task<string> Token() => Task.FromResult("t1");

    [Fact]
    public async Task BatchSubmitSendsTheNumbersAndReadsTheResult()
    {
        using var server = new TestHttpServer(_ => new(200, $$"""{"batch_id":"b 1","accepted":1,"duplicates":1,"invalid":[{"phone_number":"+8613900139000","reason":"dnc"}],"jobs":[{{Job}}]}"""));
        using var client = new CallJobApiClient(server.ApiBase, Token);
        ICallJobApi api = client;

        // Two numbers and script version 42 with no preferred device; the body must send the
        // device as an explicit JSON null rather than omit it.
        var result = await api.CreateBatchAsync(new CallJobBatchSubmit(["13800138000", "+8613900139000"], 42, null));

        var request = server.Requests.Single();
        Assert.Equal(("POST", "/api/v1/call-jobs/batch", "Bearer t1"), (request.Method, request.PathAndQuery, request.Authorization));
        using var body = JsonDocument.Parse(request.Body);
        Assert.Equal(["13800138000", "+8613900139000"], body.RootElement.GetProperty("phone_numbers").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal(42, body.RootElement.GetProperty("script_version_id").GetInt64());
        Assert.Equal(JsonValueKind.Null, body.RootElement.GetProperty("preferred_device_id").ValueKind);
        Assert.Equal(("b 1", 1, 1, "j1"), (result.BatchId, result.Accepted, result.Duplicates, result.Jobs.Single().Id));
        var rejected = result.Invalid.Single();
        // The raw reason "dnc" must be turned into this display text by BatchRejectedItem.
        Assert.Equal("号码在勿扰名单中", new BatchRejectedItem(rejected.PhoneNumber, rejected.Reason).ReasonText);
    }

    [Fact]
    public async Task PastedNumbersGoOutAsABatchAndALatePollIsDroppedAfterSignOut()
    {
        // POST answers the batch submit; any other method answers the job poll with the same job.
        using var server = new TestHttpServer(r => r.Method == "POST"
            ? new(200, $$"""{"batch_id":"b 1","accepted":1,"duplicates":0,"invalid":[],"jobs":[{{Job}}]}""")
            : new(200, $$"""{"items":[{{Job}}]}"""));
        using var callJobs = new CallJobApiClient(server.ApiBase, Token);
        using var scripts = new ScriptApiClient(server.ApiBase, Token);
        using var contacts = new ContactApiClient(server.ApiBase, Token);
        using var devices = new DeviceApiClient(server.ApiBase, Token);
        var outbound = new OutboundCallViewModel(callJobs, scripts, contacts, devices, () => true);

        outbound.ImportText = "13800138000";
        // Parse runs before submit: the view model must turn ImportText into numbers before
        // SubmitBatchCommand has anything to send.
        await outbound.ParseImportCommand.ExecuteAsync(null);
        await outbound.SubmitBatchCommand.ExecuteAsync(null);
        Assert.Equal(("b 1", 1), (outbound.CurrentBatchId, outbound.BatchJobs.Count));

        // The poll is started and Reset is called before awaiting it, so a poll answer arriving
        // after sign-out must not restore the batch id or job list.
        var poll = outbound.PollPendingAsync();
        outbound.Reset();
        await poll;
        Assert.Equal((null, 0), (outbound.CurrentBatchId, outbound.BatchJobs.Count));
    }

    [Fact]
    public async Task BatchJobListAsksForItsBatch()
    {
        using var server = new TestHttpServer(_ => new(200, $$"""{"items":[{{Job}}]}"""));
        using var client = new CallJobApiClient(server.ApiBase, Token);

        var jobs = await ((ICallJobApi)client).ListAsync(batchId: "b 1");

        // The space in "b 1" must be encoded as %20 in the query string.
        Assert.Equal("/api/v1/call-jobs?batch_id=b%201", server.Requests.Single().PathAndQuery);
        // For status failed the expected status text is "呼叫失败", and for last_error dial_busy the
        // failure text is "对方忙线中".
        var row = new CallJobItem(jobs.Single(), "开场 · v3");
        Assert.Equal(("呼叫失败", "对方忙线中", 42L), (row.StatusText, row.FailureText, row.Model.ScriptVersionId));
    }

    [Fact]
    public async Task ScriptsComeWithTheirVersions()
    {
        // Requests ending in /versions get two versions; anything else gets the one-script page.
        using var server = new TestHttpServer(r => r.PathAndQuery.EndsWith("/versions")
            ? new(200, """{"items":[{"id":40,"version":1,"status":"published"},{"id":41,"version":2,"status":"draft"}]}""")
            : new(200, """{"items":[{"id":4,"name":"开场","status":"active"}],"total":1}"""));
        using var client = new ScriptApiClient(server.ApiBase, Token);
        IScriptApi api = client;

        var page = await api.ListAsync(1, 50, "active");
        // The version request uses the id read from the first page, so its path must contain 4.
        var versions = await api.ListVersionsAsync(page.Items.Single().Id);

        Assert.Equal(["/api/v1/scripts?page=1&page_size=50&status=active", "/api/v1/scripts/4/versions"], server.Requests.Select(r => r.PathAndQuery));
        Assert.Equal(("开场", 1), (page.Items[0].Name, page.Total));
        Assert.Equal([(40L, 1, "published"), (41L, 2, "draft")], versions.Select(v => (v.Id, v.Version, v.Status)));
    }

    [Fact]
    public async Task ContactListSearchesActiveContacts()
    {
        using var server = new TestHttpServer(_ => new(200, """{"items":[{"id":1,"name":"张三","phone_e164":"+8613800138000","dnc":true,"consent_marketing":true}],"total":21}"""));
        using var client = new ContactApiClient(server.ApiBase, Token);

        // The query " 张 " must be trimmed before encoding, so q carries only one percent-encoded
        // UTF-8 character, and status=active is added to the query.
        var page = await ((IContactApi)client).ListAsync(2, 20, " 张 ");

        Assert.Equal("/api/v1/contacts?page=2&page_size=20&status=active&q=%E5%BC%A0", server.Requests.Single().PathAndQuery);
        Assert.Equal((21, 2, 20), (page.Total, page.Page, page.PageSize));
        var contact = new ContactOption(page.Items.Single());
        // With dnc and consent_marketing both true, the expected consent text is "勿扰".
        Assert.Equal(("张三", "勿扰"), (contact.Name, contact.ConsentText));
        // The E.164 phone from a contact must pass the same check used for pasted numbers.
        Assert.True(CallJobApiClient.IsValidPhone(contact.Phone));
    }

    [Theory]
    [InlineData(400, """{"code":"INVALID_REQUEST","message":"单批最多 500 个号码"}""", "INVALID_REQUEST", "单批最多 500 个号码")]
    [InlineData(401, """{"code":"UNAUTHORIZED","message":"token expired"}""", "UNAUTHORIZED", "登录已过期，请重新登录")]
    [InlineData(502, "<html>bad gateway</html>", "502", "请求失败（HTTP 502）")]
    public async Task ServerErrorBecomesCallJobApiException(int status, string body, string code, string message)
    {
        using var server = new TestHttpServer(_ => new(status, body));
        using var client = new CallJobApiClient(server.ApiBase, Token);

        var error = await Assert.ThrowsAsync<CallJobApiException>(() => client.CreateBatchAsync(new CallJobBatchSubmit(["13800138000"], null, null)));

        Assert.Equal((code, message), (error.Code, error.Message));
    }

    [Theory]
    [InlineData("13800138000", "13800138000", true)]
    [InlineData(" 138-0013 8000 ", "13800138000", true)]
    [InlineData("+44 (20) 7946.0958", "+442079460958", true)]
    [InlineData("12800138000", "12800138000", false)]
    [InlineData("8613800138000", "8613800138000", false)]
    [InlineData("n/a", "", false)]
    public void PhoneRules(string raw, string normalized, bool valid)
    {
        Assert.Equal(normalized, CallJobApiClient.NormalizePhone(raw));
        Assert.Equal(valid, CallJobApiClient.IsValidPhone(raw));
    }
}
