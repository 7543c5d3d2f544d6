using Calnolin.Client.Models;

namespace Calnolin.Client.Services;

/// <summary>
/// 服务端计费 API 的客户端抽象（套餐、订阅、订单、支付）。
/// </summary>
public interface IBillingApi
{
    Task<IReadOnlyList<PlanVersion>> ListPlansAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OrderItem>> ListOrdersAsync(CancellationToken cancellationToken = default);

    Task<SubscriptionInfo?> GetSubscriptionAsync(CancellationToken cancellationToken = default);

    Task<OrderItem> CreateOrderAsync(long planVersionId, CancellationToken cancellationToken = default);

    /// <summary>Returns the payment page URL for the order.</summary>
    Task<string> PayAsync(long orderId, CancellationToken cancellationToken = default);
}
