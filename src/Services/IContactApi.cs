using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 服务端联系人 API 的客户端抽象。
/// </summary>
public interface IContactApi
{
    Task<ContactPage> ListAsync(int page, int pageSize, string? query, CancellationToken cancellationToken = default);
}
