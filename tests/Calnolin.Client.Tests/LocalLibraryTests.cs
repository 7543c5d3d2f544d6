/*
 * Drives the local library through KnowledgeViewModel, ProductViewModel and MediaLibraryViewModel
 * over one LocalLibraryService whose database lives in a fresh temp folder. Knowledge tests import
 * txt, docx and pdf files, replace a reimported file, search short and long terms, and delete.
 * Product tests cover per-account saves, duplicate SKUs, categories, attribute search and CSV
 * import. Media tests cover tags, skipped duplicates, and removal that keeps the file. Further
 * tests check that a monitored folder survives reopening the database, that clearing the watch
 * stops imports, that embeddings add similarity ranking, and how QwenEmbeddingClient batches
 * requests.
 */
using System.IO.Compression;
using System.Text.Json;
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Calnolin.Client.Tests;

/// <summary>The local library through the view models, joined as MainViewModel joins them.</summary>
public class LocalLibraryTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a class instance per test, so every test gets its own folder and database.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("calnolin-library-").FullName;
    private readonly LocalLibraryService _library;

    /// <summary>
    /// Built without an embedding provider.
    /// </summary>
    public LocalLibraryTests() => _library = new LocalLibraryService(DbPath, null);

    private string DbPath => Path.Combine(_dir, "library.db");

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The service is disposed before the folder is deleted, so the database file is no longer
        // held open.
        await _library.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task KnowledgeImportsTxtDocxPdfFindsEachAndDeletesOne()
    {
        var txt = Write("茶叶.txt", "本店主营手工红茶，产地福建。");
        var docx = Path.Combine(_dir, "礼盒.docx");
        // A minimal docx: a zip with only word/document.xml holding one paragraph.
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
                         "<w:p><w:r><w:t>中秋绿茶礼盒</w:t></w:r></w:p></w:body></w:document>");
        var pdf = Path.Combine(_dir, "invoice.pdf");
        // A one-page PDF with a single word in Helvetica, built with PdfPig.
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4).AddText("pumpkin", 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(pdf, builder.Build());

        var vm = new KnowledgeViewModel(_library);
        await vm.IngestFilesAsync([txt, docx, pdf]);
        // Counts stay at three documents and three chunks, one chunk per file.
        await vm.IngestFilesAsync([txt]); // a file imported again replaces its document
        Assert.False(vm.StatusIsError, vm.StatusMessage);
        Assert.Equal((3, 3L), (vm.Documents.Count, vm.ChunkCount));

        // "红茶" is shorter than a trigram, "绿茶礼盒" is not: both kinds of term are found.
        foreach (var (query, title) in new[] { ("红茶", "茶叶.txt"), ("绿茶礼盒", "礼盒.docx"), ("pumpkin", "invoice.pdf") })
        {
            vm.SearchQuery = query;
            await vm.SearchCommand.ExecuteAsync(null);
            Assert.Equal(title, Assert.Single(vm.SearchResults).Title);
        }

        // Deleting a document also clears results that came from it.
        await vm.DeleteDocumentCommand.ExecuteAsync(vm.Documents.Single(d => d.Title == "invoice.pdf"));
        Assert.Empty(vm.SearchResults);
        Assert.Equal((2, 2L), (vm.Documents.Count, vm.ChunkCount));
        await vm.DisposeAsync();
    }

    [Fact]
    public async Task ProductsSaveListByCategorySearchDeleteAndRefuseDuplicateSku()
    {
        var vm = new ProductViewModel(_library, () => 7);
        // The account comes from the factory, 7 here. A null result means the save succeeded.
        Assert.Null(await vm.SaveProductAsync(new LocalProduct { Sku = "BT-01", Name = "蓝牙耳机", Category = "数码", PriceCents = 19900, Stock = 5, AttributesJson = JsonSerializer.Serialize(new Dictionary<string, string> { ["颜色"] = "象牙白" }) }, false));
        Assert.Null(await vm.SaveProductAsync(new LocalProduct { Sku = "TEA-01", Name = "红茶", Category = "茶叶" }, false));
        // The SKU is compared after trimming, so " BT-01 " clashes with BT-01 and the error
        // message is returned.
        Assert.Equal("SKU「BT-01」已存在", await vm.SaveProductAsync(new LocalProduct { Sku = " BT-01 ", Name = "另一个" }, false));
        var tea = vm.Products.Single(p => p.Sku == "TEA-01");
        // Saving with the existing Id and true edits TEA-01 in place and leaves the count at two.
        Assert.Null(await vm.SaveProductAsync(new LocalProduct { Id = tea.Id, AccountId = 7, Sku = "TEA-01", Name = "正山小种", Category = "茶叶" }, true));
        Assert.Equal(2, vm.TotalCount);
        Assert.Equal(["数码", "茶叶"], vm.Categories);

        await vm.SelectCategoryAsync("茶叶");
        Assert.Equal("正山小种", Assert.Single(vm.Products).Name);

        // Account 8 sees none of account 7's products.
        var other = new ProductViewModel(_library, () => 8);
        await other.LoadAllAsync();
        Assert.Empty(other.Products);

        foreach (var query in new[] { "耳机", "象牙白" }) // the name, an attribute
        {
            vm.SearchQuery = query;
            await vm.SearchCommand.ExecuteAsync(null);
            Assert.Equal("BT-01", Assert.Single(vm.SearchResults).Product.Sku);
        }
        await vm.DeleteProductCommand.ExecuteAsync(vm.SearchResults[0].Product);
        Assert.Empty(vm.SearchResults);
        // A null category shows every product again. Only TEA-01 remains.
        await vm.SelectCategoryAsync(null);
        Assert.Equal("TEA-01", Assert.Single(vm.Products).Sku);
    }

    [Fact]
    public async Task MediaAddTagSearchAndRemoveKeepsTheFile()
    {
        var jpg = Write("poster.jpg", "x");
        var vm = new MediaLibraryViewModel(_library);
        await vm.IngestFilesAsync([jpg, Write("clip.mp4", "x")]);
        // The same path imported again is skipped, so the count stays at two.
        await vm.IngestFilesAsync([jpg]); // already in the library: skipped
        Assert.Equal(2, vm.MediaCount);

        // The tag text mixes a full-width comma and a semicolon and repeats 促销. It is saved as two
        // distinct tags.
        Assert.Null(await vm.SaveAssetAsync(vm.MediaDocuments.Single(m => m.Name == "poster.jpg"), "夏季海报", "促销，夏季; 促销", "主图"));
        vm.SearchQuery = "促销";
        await vm.SearchCommand.ExecuteAsync(null);
        var hit = Assert.Single(vm.SearchResults);
        Assert.Equal(["促销", "夏季"], hit.Tags);

        await vm.DeleteMediaCommand.ExecuteAsync(hit);
        Assert.Empty(vm.SearchResults);
        Assert.Equal(1, vm.MediaCount);
        // Removing the asset leaves the file on disk.
        Assert.True(File.Exists(jpg));
        await vm.DisposeAsync();
    }

    [Fact]
    public async Task CsvImportReportsTheBadRowAndStoresTheRest()
    {
        // The first row has a quoted name containing a comma. The 红茶 row's price is not a number.
        // The last row has a ¥ prefix and an empty stock. The header is row 1, so the bad row is
        // row 3.
        var csv = Write("products.csv", "名称,SKU,价格,库存,分类,颜色\r\n\"耳机, 蓝牙\",BT-01,199.00,5,数码,白\r\n红茶,TEA-01,abc,1,茶叶,\r\n绿茶,TEA-02,¥35.5,,茶叶,\r\n");
        var vm = new ProductViewModel(_library, () => 7);
        await vm.ImportTableAsync(csv);
        var result = vm.ImportResult!;
        Assert.Equal((3, 2, 0, 1), (result.Total, result.Created, result.Updated, result.Failed));
        Assert.Equal("第 3 行：价格「abc」无效", Assert.Single(result.Errors));
        Assert.Equal("导入完成，1 行失败", vm.ErrorMessage);
        var phone = vm.Products.Single(p => p.Sku == "BT-01");
        // 199.00 is stored as 19900 cents. The extra 颜色 column becomes an attribute.
        Assert.Equal(("耳机, 蓝牙", 19900L, 5, "数码"), (phone.Name, phone.PriceCents, phone.Stock, phone.Category));
        Assert.Equal("白", JsonSerializer.Deserialize<Dictionary<string, string>>(phone.AttributesJson)!["颜色"]);
        // ¥35.5 becomes 3550 cents.
        Assert.Equal(3550, vm.Products.Single(p => p.Sku == "TEA-02").PriceCents);

        await vm.ImportTableAsync(csv, "促销"); // the same SKUs again, with a category override
        // The two good SKUs already exist, so they are updated. The category override moves both
        // into 促销.
        Assert.Equal((0, 2), (vm.ImportResult!.Created, vm.ImportResult.Updated));
        Assert.Equal(["促销"], vm.Categories);
    }

    [Fact]
    public async Task FolderSettingIsKeptByANewServiceOnTheSameFile()
    {
        var watched = Directory.CreateDirectory(Path.Combine(_dir, "watched")).FullName;
        var first = new KnowledgeViewModel(_library);
        await first.SelectMonitoredFolderAsync(watched);
        // Both the view model and the service are disposed, so the reopened service starts from
        // the file alone.
        await first.DisposeAsync();
        await _library.DisposeAsync();

        await using var reopened = new LocalLibraryService(DbPath, null);
        var initialization = reopened.InitializeAsync(); // not awaited first, as MainViewModel starts it
        var second = new KnowledgeViewModel(reopened);
        // The view model loads while initialization may still be running and must still see the
        // stored folder.
        await second.LoadAllAsync();
        await initialization;
        Assert.Equal(watched, second.MonitoredFolder);
        await second.DisposeAsync();
    }

    [Fact]
    public async Task StoppingTheWatchStopsImportsFromThatFolder()
    {
        var watched = Directory.CreateDirectory(Path.Combine(_dir, "watched")).FullName;
        // The file is written before watching starts and is still imported; Changed signals that.
        File.WriteAllText(Path.Combine(watched, "a.jpg"), "x");
        var vm = new MediaLibraryViewModel(_library);
        var imported = new TaskCompletionSource();
        vm.Changed += () => imported.TrySetResult();
        await vm.SelectMonitoredFolderAsync(watched);
        await imported.Task.WaitAsync(TimeSpan.FromSeconds(10));

        await vm.ClearMonitoredFolderCommand.ExecuteAsync(null);
        File.WriteAllText(Path.Combine(watched, "b.jpg"), "x");
        await Task.Delay(3000); // past the monitor's two-second batch
        // Only a.jpg is in the library. b.jpg arrived after the watch was cleared.
        Assert.Equal(1, (await _library.CountsAsync()).MediaAssets);
        await vm.DisposeAsync();
    }

    /// <summary>One dimension per keyword, so "猫" texts lie close to each other.</summary>
    private sealed class KeywordEmbeddings : IEmbeddingProvider
    {
        /// <summary>
        /// Counts texts embedded, so the test can tell whether chunks were sent.
        /// </summary>
        public int Embedded;

        public Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken = default)
        {
            Embedded += texts.Count;
            // The constant third component keeps every vector non-zero, even for text with neither
            // keyword.
            return Task.FromResult<IReadOnlyList<float[]>>(texts.Select(t => new[] { t.Contains('猫') ? 1f : 0f, t.Contains('狗') ? 1f : 0f, 0.1f }).ToList());
        }
    }

    [Fact]
    public async Task WithAProviderChunksAreEmbeddedAndSearchAlsoRanksBySimilarity()
    {
        var provider = new KeywordEmbeddings();
        await using var library = new LocalLibraryService(Path.Combine(_dir, "vectors.db"), provider);
        var vm = new KnowledgeViewModel(library);
        await vm.IngestFilesAsync([Write("cat.txt", "猫咪喜欢晒太阳"), Write("dog.txt", "狗狗喜欢跑步")]);
        // Two files of one chunk each give two embedded texts.
        Assert.Equal(2, provider.Embedded);

        // "小猫" is in neither text; "跑步" is, and the text match ranks first.
        foreach (var (query, title) in new[] { ("小猫", "cat.txt"), ("跑步", "dog.txt") })
        {
            vm.SearchQuery = query;
            await vm.SearchCommand.ExecuteAsync(null);
            Assert.Equal(title, vm.SearchResults[0].Title);
        }
        await vm.DisposeAsync();
    }

    [Fact]
    public async Task QwenClientPostsBatchesOfTenAndOrdersVectorsByIndex()
    {
        // Each input's vector is its length, and the data comes back in reverse order with each
        // index. Only ordering by index restores the input order.
        using var server = new TestHttpServer(request =>
        {
            var input = JsonDocument.Parse(request.Body).RootElement.GetProperty("input").EnumerateArray().Select(e => e.GetString()!).ToList();
            var data = input.Select((text, index) => new { embedding = new[] { (float)text.Length }, index }).Reverse();
            return new TestHttpServer.Response(200, JsonSerializer.Serialize(new { data }));
        });
        Environment.SetEnvironmentVariable("CALNOLIN_QWEN_BASE_URL", server.BaseUrl + "compatible-mode/v1");
        QwenEmbeddingClient client;
        // The base URL is read while the client is built, so the variable is cleared right after.
        try { client = new QwenEmbeddingClient("sk-test", null); }
        finally { Environment.SetEnvironmentVariable("CALNOLIN_QWEN_BASE_URL", null); }

        // Twelve texts of lengths 1 to 12 go out as a batch of ten and a batch of two.
        var vectors = await client.EmbedAsync(Enumerable.Range(1, 12).Select(n => new string('字', n)).ToList());
        Assert.Equal(Enumerable.Range(1, 12).Select(n => (float)n), vectors.Select(v => v[0]));
        Assert.Equal(2, server.Requests.Count);
        Assert.All(server.Requests, r => Assert.Equal(("POST", "/compatible-mode/v1/embeddings", "Bearer sk-test"), (r.Method, r.PathAndQuery, r.Authorization)));
        // The first batch names the model text-embedding-v3.
        Assert.Equal("text-embedding-v3", JsonDocument.Parse(server.Requests[0].Body).RootElement.GetProperty("model").GetString());
    }
}
