/*
 * Fetches media from plain URLs with one shared HttpClient, which bypasses proxies and allows five
 * minutes per request. Content goes either into memory or into a uniquely named temp file.
 */
namespace Calnolin.Client.Services;

/// <summary>
/// 下载结果、案例预览与封面等签名 URL 的媒体内容（普通 GET，不带登录凭据）。
/// </summary>
public static class MediaHttp
{
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromMinutes(5) };

    public static async Task<byte[]> GetBytesAsync(Uri uri, CancellationToken cancellationToken)
    {
        // Buffers the whole body in memory. A non-success status throws before any content is
        // read.
        using var response = await Http.GetAsync(uri, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>Downloads to a new temp file with the given extension and returns its path; a failed download leaves no file.</summary>
    public static async Task<string> DownloadToTempFileAsync(Uri uri, string extension, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(Path.GetTempPath(), $"calnolin-{Guid.NewGuid():N}{extension}");
        try
        {
            // Reading only the headers first lets the body stream straight to disk instead of
            // being buffered.
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = File.Create(path);
            await source.CopyToAsync(target, cancellationToken);
            return path;
        }
        catch
        {
            // The streams are disposed as the try block exits, before this runs, so the partial
            // file is closed and can be deleted. File.Delete does not fail when the file was never
            // created.
            TryDelete(path);
            throw;
        }
    }

    public static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
