/*
 * Checks MediaHttp.DownloadToTempFileAsync against a local TestHttpServer. A 200 response lands in
 * a temp file with the requested extension, and a 404 throws HttpRequestException without leaving
 * a file behind.
 */
using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

public class MediaHttpTests
{
    [Fact]
    public async Task DownloadWritesATempFile()
    {
        using var server = new TestHttpServer(_ => new(200, "clip", "video/mp4"));

        var path = await MediaHttp.DownloadToTempFileAsync(new Uri(server.BaseUrl + "files/1.mp4"), ".mp4");

        Assert.Equal(("clip", ".mp4"), (File.ReadAllText(path), Path.GetExtension(path)));
        MediaHttp.TryDelete(path);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task FailedDownloadLeavesNoFile()
    {
        using var server = new TestHttpServer(_ => new(404, "missing", "text/plain"));
        // A random extension makes the temp-directory scan match only files this download could
        // have created.
        var extension = $".x{Guid.NewGuid():N}";

        await Assert.ThrowsAsync<HttpRequestException>(() => MediaHttp.DownloadToTempFileAsync(new Uri(server.BaseUrl + "files/2.mp4"), extension));

        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "*" + extension));
    }
}
