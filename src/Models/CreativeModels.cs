using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Calnolin.Client.Models;

/// <summary>提交创作请求。</summary>
/// <param name="ImagePath">本地图片路径</param>
/// <param name="ProductName">产品名</param>
/// <param name="Slogan">Slogan</param>
/// <param name="RefSource">引用来源："videos" | "assets"。</param>
public sealed record CreativeSubmit(
    string ImagePath,
    string Kind,
    string Goal,
    string Style,
    string? ProductName = null,
    string? Slogan = null,
    string? RefSource = null,
    long? RefId = null);

/// <summary>单条素材的下载地址，附带过期时间与可选的封面地址。</summary>
public sealed record CreativeResultUrl(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("poster_url")] string? PosterUrl = "");

/// <summary>创作配额计算。</summary>
public static class CreativeQuota
{
    /// <summary>单条视频硬上限（秒）。</summary>
    public const int MaxVideoSeconds = 30;

    /// <summary>1 次 video 配额 = 5 秒视频。</summary>
    public const int SecondsPerCost = 5;

    /// <summary>video 任务的配额成本（秒 → 次数，向上取整）。</summary>
    public static int VideoCost(int durationSeconds)
        => durationSeconds <= 0 ? 0 : (int)Math.Ceiling(durationSeconds / (double)SecondsPerCost);

    /// <summary>剩余配额能撑的视频总秒数（上限 30s），用作时长滑块的可用范围。</summary>
    public static int MaxVideoSecondsFor(long remainingCount)
        => (int)Math.Clamp(remainingCount * SecondsPerCost, 0L, MaxVideoSeconds);

    /// <summary>剩余配额：服务端直接给的 remaining 优先，否则用 Monthly − Used 兜底；皆无则 null。</summary>
    public static long? Remaining(long? monthly, long? used, long? remaining)
        => remaining ?? (monthly is { } m
            ? Math.Max(0L, m - (used ?? 0L))
            : (long?)null);

    /// <summary>参考重生的配额成本：坯时长 + 5 秒输出，按 5s 块计价。</summary>
    public static int RefVideoCost(int templateSeconds)
        => VideoCost(templateSeconds + SecondsPerCost);

    /// <summary>参考重生的最大输出秒数：硬上限减坯时长 与 (剩余额度×5−坯时长) 取小，0 表示无可用输出。</summary>
    public static int RefMaxOutput(int templateSeconds, long remainingCount)
        => (int)Math.Max(0L, Math.Min(MaxVideoSeconds - templateSeconds, remainingCount * SecondsPerCost - templateSeconds));
}
