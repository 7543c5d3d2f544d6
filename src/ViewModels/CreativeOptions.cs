using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Calnolin.Client.Models;

namespace Calnolin.Client.ViewModels;

/// <summary>
/// ToString returns the label so list controls display it without a template.
/// </summary>
public sealed record CreativeOption(string Key, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Ordered option lists and label lookups for the creation form.</summary>
public static class CreativeOptions
{
    /// <summary>
    /// Array order is the order shown in the form.
    /// </summary>
    public static IReadOnlyList<CreativeOption> Goals { get; } = new[]
    {
        new CreativeOption("product_opening", "产品实拍开场"),
        new CreativeOption("creative_scene", "创意场景"),
    };

    public static IReadOnlyList<CreativeOption> Styles { get; } = new[]
    {
        new CreativeOption("minimal_premium", "极简高级"),
        new CreativeOption("warm_lifestyle", "暖调生活"),
        new CreativeOption("tech", "科技感"),
        new CreativeOption("vibrant_commerce", "活力电商"),
    };

    /// <summary>
    /// An unknown key falls back to the key itself, so unrecognised server values show raw instead
    /// of blank.
    /// </summary>
    public static string GoalLabel(string key) => Goals.FirstOrDefault(option => option.Key == key)?.Label ?? key;
    public static string StyleLabel(string key) => Styles.FirstOrDefault(option => option.Key == key)?.Label ?? key;
}

/// <summary>One row of the my-job history list. Holds the server job plus the
/// resolved poster URI.</summary>
public sealed record CreativeJobItem(CreativeJob Model, System.Uri? PosterUri = null)
{
    public long Id => Model.Id;
    public bool IsPending => Model.Status is "queued" or "running";
    public bool IsFailed => Model.Status == "failed";
    public bool IsVideo => Model.Kind == "video";
    public bool CanViewResult => Model.Status == "succeeded" && Model.HasResult;
    /// <summary>
    /// Same condition as CanViewResult: only succeeded jobs that have a result.
    /// </summary>
    public bool CanShare => Model.Status == "succeeded" && Model.HasResult;
    public bool IsShared => Model.Shared;
    public string ShareText => IsShared ? "取消分享" : "分享到广场";
    /// <summary>
    /// Unrecognised statuses are shown as the raw server string.
    /// </summary>
    public string StatusText => Model.Status switch
    {
        "queued" => "排队中",
        "running" => "生成中…",
        "succeeded" => "已完成",
        "failed" => "失败",
        _ => Model.Status,
    };
    public string KindText => IsVideo ? "视频" : "图片";
    public string StyleText => CreativeOptions.StyleLabel(Model.Style);
    /// <summary>Secondary caption under the title so the user can tell the generation
    /// type at a glance: video renders show the marketing goal AND the color style
    /// ("视频 · 产品实拍开场 · 极简高级"); image renders only have a color style.</summary>
    public string DetailText => IsVideo && Model.Goal.Length > 0
        ? $"{KindText} · {CreativeOptions.GoalLabel(Model.Goal)} · {StyleText}"
        : $"{KindText} · {StyleText}";
    public string DurationText => Model.DurationSeconds is { } value ? $"{value} 秒" : "—";
    public string CostText => $"扣 {Model.QuotaCost} 次";
    /// <summary>
    /// Converted to local time. The format has no year.
    /// </summary>
    public string CreatedText => Model.CreatedAt.ToLocalTime().ToString("MM-dd HH:mm");
    /// <summary>
    /// Empty unless failed. Prefers the message, then the error code, then a generic retry hint.
    /// </summary>
    public string FailureText => Model.Status == "failed"
        ? (string.IsNullOrEmpty(Model.ErrorMessage) ? (Model.ErrorCode ?? "生成失败，请稍后重试") : Model.ErrorMessage!)
        : string.Empty;
}
