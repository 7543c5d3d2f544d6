/*
 * Client contract for call jobs: list them, optionally narrowed to one batch, and submit a batch,
 * which returns a batch result.
 */
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 服务端外呼任务 API 的客户端抽象。
/// </summary>
public interface ICallJobApi
{
    Task<IReadOnlyList<CallJob>> ListAsync(string? batchId = null, CancellationToken cancellationToken = default);

    Task<CallJobBatchResult> CreateBatchAsync(CallJobBatchSubmit submit, CancellationToken cancellationToken = default);
}
