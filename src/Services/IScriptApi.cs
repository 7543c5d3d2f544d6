/*
 * Declares cancellable async calls for listing scripts and their versions.
 */
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 厂商侧剧本 API 的客户端抽象。
/// </summary>
public interface IScriptApi
{
    Task<ScriptPage> ListAsync(int page, int pageSize, string status, CancellationToken cancellationToken = default);
    /// <summary>
    /// Versions are fetched per script id, separately from the paged listing.
    /// </summary>
    Task<IReadOnlyList<ScriptVersionDetail>> ListVersionsAsync(long scriptId, CancellationToken cancellationToken = default);
}
