/*
 * Turns a batch of texts into float vectors in one asynchronous call.
 */
namespace Calnolin.Client.Services;

/// <summary>
/// 文本向量化服务：每段文本一个向量，顺序与输入一致。
/// </summary>
public interface IEmbeddingProvider
{
    Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken = default);
}
