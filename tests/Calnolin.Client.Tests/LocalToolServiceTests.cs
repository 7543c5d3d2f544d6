/*
 * Exercises LocalToolService against a real LocalLibraryService whose database lives in a fresh
 * temp directory, capturing each outgoing message instead of sending it. Each test drives the
 * service, either by registering or by handing it a tool.call envelope, then inspects the single
 * captured message. Payloads are round-tripped through JsonSerializer, so assertions read JSON
 * properties rather than objects. xUnit builds a new instance per test, so every test gets its own
 * directory, library and capture list, and DisposeAsync tears them down.
 */
using System.Text.Json;
using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

public class LocalToolServiceTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calnolin-tools-").FullName;
    private readonly LocalLibraryService _library;
    /// <summary>
    /// Every message the service sends, in order; tests take exactly one entry, so a service that
    /// sent extra messages would fail them.
    /// </summary>
    private readonly List<(string Type, string RequestId, JsonElement Data)> _sent = [];
    private readonly LocalToolService _tools;

    public LocalToolServiceTests()
    {
        _library = new LocalLibraryService(Path.Combine(_dir, "library.db"), null);
        // Data goes through JSON as ServerConnection would send it.
        _tools = new LocalToolService((type, requestId, data, _) =>
        {
            // Serializing here lets the assertions read the payload by its JSON property names.
            _sent.Add((type, requestId, JsonSerializer.SerializeToElement(data)));
            return Task.CompletedTask;
        }, _ => { }, _library);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The library is disposed before the recursive delete, which then removes the database
        // file and any imported files with the directory.
        await _library.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private async Task<JsonElement> CallAsync(string json)
    {
        // Wraps the raw JSON as a tool.call envelope with the fixed request id "req-1"; the single
        // reply must be a tool.result echoing that id.
        await _tools.HandleAsync(new ServerEnvelope("tool.call", "req-1", JsonDocument.Parse(json).RootElement));
        var (type, requestId, data) = Assert.Single(_sent);
        Assert.Equal(("tool.result", "req-1"), (type, requestId));
        return data;
    }

    [Fact]
    public async Task RegisterSendsTheToolList()
    {
        await _tools.RegisterAsync();
        var (type, requestId, data) = Assert.Single(_sent);
        Assert.Equal("tool.register", type);
        Assert.False(string.IsNullOrEmpty(requestId));
        var tools = data.GetProperty("tools").EnumerateArray().ToList();
        // Order matters: the tools must be registered in exactly this sequence, each with an
        // object-typed parameters schema.
        Assert.Equal(["knowledge_search", "product_search", "media_search"], tools.Select(t => t.GetProperty("name").GetString()));
        Assert.All(tools, t => Assert.Equal("object", t.GetProperty("parameters").GetProperty("type").GetString()));
    }

    [Fact]
    public async Task KnowledgeSearchAnswersWithTheHitsOfAnImportedDocument()
    {
        // A non-ASCII file name and content check that the title and text survive import and
        // search unchanged.
        var path = Path.Combine(_dir, "售后.txt");
        File.WriteAllText(path, "七天无理由退货，运费由买家承担。");
        await _library.ImportKnowledgeFileAsync(path);

        var data = await CallAsync("""{"name":"knowledge_search","arguments":{"query":"退货"}}""");
        Assert.True(data.GetProperty("ok").GetBoolean());
        var hit = Assert.Single(data.GetProperty("result").EnumerateArray());
        Assert.Equal("售后.txt", hit.GetProperty("title").GetString());
        Assert.Contains("七天无理由退货", hit.GetProperty("text").GetString());
    }

    [Fact]
    public async Task ProductSearchAnswersForTheGivenAccountOnly()
    {
        // The same name and price are stored under two accounts; only the account 2 product may
        // come back, so product_search must filter by account_id.
        foreach (var account in new long[] { 1, 2 })
            await _library.UpsertProductAsync(new LocalProduct { AccountId = account, Sku = $"TEA-{account}", Name = "红茶", PriceCents = 3500 });

        var data = await CallAsync("""{"name":"product_search","arguments":{"account_id":2,"query":"红茶","limit":5}}""");
        var product = Assert.Single(data.GetProperty("result").EnumerateArray());
        Assert.Equal(("TEA-2", 3500), (product.GetProperty("sku").GetString(), product.GetProperty("price_cents").GetInt32()));
    }

    [Theory]
    [InlineData("""{"name":"delete_everything","arguments":{}}""", "unknown_tool")]
    [InlineData("""{"name":"product_search","arguments":{"query":"红茶"}}""", "invalid_arguments")]
    [InlineData("""{"name":"media_search","arguments":{"query":"海报","limit":0}}""", "invalid_arguments")]
    public async Task BadCallsAreAnsweredWithAnError(string call, string code)
    {
        var data = await CallAsync(call);
        Assert.False(data.GetProperty("ok").GetBoolean());
        Assert.Equal(code, data.GetProperty("error").GetProperty("code").GetString());
    }
}
