/*
 * Defines the JSON shapes for orders, purchasable plan versions, the current subscription and its
 * per-period usage, bound by snake_case names through System.Text.Json attributes, plus static
 * helpers that turn these values into display text. Amounts travel as integer minor units with a
 * currency code, and Money converts the pair into a string. Entitlements stay as raw JsonElement
 * values, so Long and Flag check each value's JSON kind when read instead of the deserializer
 * fixing one type per key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calnolin.Client.Models;

/// <summary>一笔订单。</summary>
public sealed record OrderItem(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("order_no")] string OrderNo,
    [property: JsonPropertyName("plan_name")] string PlanName,
    [property: JsonPropertyName("amount_cents")] long AmountCents,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);

/// <summary>计费相关的服务端字段解释。</summary>
public static class BillingFormat
{
    /// <summary>金额：cents 是最小货币单位（国内支付按「元」），展示为「49 元」。
    /// 未知币种按原样附一个空格。</summary>
    public static string Money(long cents, string currency)
        => $"{cents / 100d:0.##}{CurrencySymbol(currency)}";

    /// <summary>
    /// The match ignores case, so "cny", "RMB" and "usd" are recognised; an unknown code keeps its
    /// original casing after the space, e.g. Money(1999, "eur") gives "19.99 eur".
    /// </summary>
    private static string CurrencySymbol(string currency) => currency.ToUpperInvariant() switch
    {
        "CNY" or "RMB" => " 元",
        "USD" => " $",
        _ => " " + currency,
    };

    /// <summary>从权益快照取数值型权益（配额/上限）；键或值缺失时返回 null（视作无此权益）。</summary>
    public static long? Long(Dictionary<string, JsonElement>? entitlements, string key)
    {
        // Each check short-circuits the next, so a null dictionary, a missing key, a non-number
        // such as a string or true, and a number that is fractional or outside the Int64 range
        // (for example 1.5) all fall through to null.
        if (entitlements is null
            || !entitlements.TryGetValue(key, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var n))
        {
            // Null means "no such entitlement", which callers must keep distinct from an explicit
            // 0 limit.
            return null;
        }
        // Reached only for a whole JSON number within the Int64 range, e.g. 30 gives 30.
        return n;
    }

    /// <summary>权益是否开启（无此权益 = false）。</summary>
    public static bool Flag(Dictionary<string, JsonElement>? entitlements, string key)
        => entitlements is not null
           && entitlements.TryGetValue(key, out var value)
           && (value.ValueKind == JsonValueKind.True
               || (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n) && n == 1));
}

/// <summary>可购买的套餐版本。</summary>
public sealed record PlanVersion(
    [property: JsonPropertyName("plan_id")] long PlanId,
    [property: JsonPropertyName("version_id")] long VersionId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("price_cents")] long PriceCents,
    [property: JsonPropertyName("currency")] string Currency);

/// <summary>当前订阅；entitlements 是权益快照（creative_video_monthly 等）。</summary>
public sealed record SubscriptionInfo(
    [property: JsonPropertyName("plan_name")] string PlanName,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("usage")] SubscriptionUsage? Usage,
    [property: JsonPropertyName("entitlements")] Dictionary<string, JsonElement>? Entitlements);

/// <summary>本计费周期的用量；remaining 为 null 表示服务端未给出。</summary>
public sealed record SubscriptionUsage(
    [property: JsonPropertyName("call_seconds")] long CallSeconds,
    [property: JsonPropertyName("included_call_minutes")] long? IncludedCallMinutes,
    [property: JsonPropertyName("remaining_call_seconds")] long? RemainingCallSeconds,
    [property: JsonPropertyName("call_count")] long CallCount,
    [property: JsonPropertyName("period_start")] DateTimeOffset PeriodStart,
    [property: JsonPropertyName("period_end")] DateTimeOffset PeriodEnd,
    [property: JsonPropertyName("creative_video_used")] long? CreativeVideoUsed,
    [property: JsonPropertyName("creative_image_used")] long? CreativeImageUsed,
    [property: JsonPropertyName("creative_video_remaining")] long? CreativeVideoRemaining,
    [property: JsonPropertyName("creative_image_remaining")] long? CreativeImageRemaining);
