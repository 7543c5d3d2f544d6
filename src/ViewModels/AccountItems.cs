/*
 * Records that wrap billing models for list binding, each exposing ready display text: amounts go
 * through BillingFormat.Money with their currency, order times are shown in local time as
 * "yyyy-MM-dd HH:mm", and statuses become Chinese labels.
 */
using Calnolin.Client.Models;

namespace Calnolin.Client.ViewModels;

/// <summary>套餐列表的一行；isCurrent 标出当前订阅的套餐。</summary>
public sealed record PlanItem(PlanVersion Model, bool IsCurrent)
{
    public string Name => Model.Name;
    public string PriceText => BillingFormat.Money(Model.PriceCents, Model.Currency);
}

/// <summary>订单列表的一行；只有待支付的订单可以继续支付。</summary>
public sealed record OrderRow(OrderItem Model)
{
    public long Id => Model.Id;
    public string OrderNo => Model.OrderNo;
    public string PlanName => Model.PlanName;
    public string AmountText => BillingFormat.Money(Model.AmountCents, Model.Currency);
    public string CreatedText => Model.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// Only the exact lower-case "pending" enables payment; every other status disables it.
    /// </summary>
    public bool CanPay => Model.Status == "pending";
    /// <summary>
    /// An unknown non-null status is shown as it stands.
    /// </summary>
    public string StatusText => Model.Status switch
    {
        "pending" => "待支付",
        "paid" => "已支付",
        "closed" => "已关闭",
        { } status => status,
    };
}
