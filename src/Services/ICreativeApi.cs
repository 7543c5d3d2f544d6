/*
 * Client contract for creative generation jobs: submit one with an optional idempotency key, page
 * through jobs and fetch one, get a result URL, and download from a signed URL to a local path.
 * The gallery members page through cases, optionally filtered by kind, and get a preview URL by
 * source and id. ShareAsync sets a job's shared flag together with a consent flag.
 */
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 服务端创意生成 API 的客户端抽象（任务、结果、案例库、分享）。
/// </summary>
public interface ICreativeApi
{
    Task<CreativeJob> SubmitAsync(CreativeSubmit submit, string? idempotencyKey, CancellationToken cancellationToken = default);

    Task<CreativeJobPage> ListAsync(int page, int pageSize, CancellationToken cancellationToken = default);

    Task<CreativeJob> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<CreativeResultUrl> GetResultUrlAsync(long id, CancellationToken cancellationToken = default);

    Task DownloadResultAsync(string signedUrl, string destinationPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous, unlike the others: it only turns a result URL string into a Uri.
    /// </summary>
    Uri ResolveResultUrl(string url);

    Task<GalleryPage> ListGalleryAsync(int page, int pageSize, string? kind, CancellationToken cancellationToken = default);

    Task<CreativeResultUrl> GetGalleryPreviewUrlAsync(string source, long id, CancellationToken cancellationToken = default);

    Task<CreativeJob> ShareAsync(long id, bool shared, bool consent, CancellationToken cancellationToken = default);
}
