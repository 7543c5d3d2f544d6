/*
 * Client contract that lists the server's lines as device line records.
 */
using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 服务端线路（设备）API 的客户端抽象。
/// </summary>
public interface IDeviceApi
{
    Task<IReadOnlyList<DeviceLine>> ListAsync(CancellationToken cancellationToken = default);
}
