/*
 * Defines immutable records and record structs that carry the client's display data: theme
 * palettes, hero slides with their media and navigation targets, plans, posts, FAQs, page info and
 * gallery results. Slide nests HeroMedia and an optional NavAction, and FaqGroup nests FaqItem
 * lists. Only the gallery records have JsonPropertyName attributes, which map snake_case JSON
 * fields such as "duration_seconds" so they can be deserialized from server responses.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Calnolin.Client.Models;

/// <summary>
/// Hero 段支持多种输入源：
///  - <see cref="File"/>：本地文件（Wpf.Ui 的 IconSource 没有"位图源"，自渲染）
///  - <see cref="Override"/>：直接渲染一个 Lucide path 字符串，避免依赖 Wpf.Ui
/// 当图标尚未初始化时，所有字段保持空，Hero 退化为纯文字模式。
/// </summary>
public readonly record struct HeroMedia(string File = "", string Override = "") {
    /// <summary>
    /// Uses IsNullOrWhiteSpace because default(HeroMedia) leaves Override null rather than "", and
    /// whitespace-only paths must also count as no override.
    /// </summary>
    public bool HasOverride => !string.IsNullOrWhiteSpace(Override);
}

/// <summary>
/// Value equality compares every field, so two themes with the same Key but different colors or
/// ChipPrefix are unequal.
/// </summary>
public readonly record struct Theme(
    string Key,
    string Name,
    Color Bg1, Color Bg2,
    Color Surface,
    Color Stroke,
    Color Text1, Color Text2, Color Text3,
    Color Accent, Color On,
    Color WarnWash,
    string ChipPrefix
);

/// <summary>点击后跳切到左侧导航的某个页面（Hero 顶部 chip + 底部 CTA 用）。</summary>
public readonly record struct NavAction(string Page, string Label);

public sealed record Feature(string Title, string Description);

/// <summary>
/// Secondary is a nullable struct; null means the slide shows no secondary navigation action.
/// </summary>
public sealed record Slide(
    string Image,
    string Eyebrow,
    string Headline,
    HeroMedia Media,
    NavAction? Secondary = null);

public sealed record Step(string Number, string Title, string Description);

/// <summary>
/// Price and PriceNote are display strings and are never parsed as numbers.
/// </summary>
public sealed record Plan(
    string Id,
    string Name,
    string Tagline,
    string Price,
    string? PriceNote,
    IReadOnlyList<string> Features,
    bool Featured,
    bool ComingSoon);

public sealed record Stat(string Value, string Label);

public sealed record Use(string Category, string Description);
public sealed record Video(string Url, string Platform, string Title);

/// <summary>
/// Date and ReadTime are kept as plain text, so no date sorting or formatting happens here.
/// </summary>
public sealed record Post(
    string Id,
    string Title,
    string Excerpt,
    string Date,
    string ReadTime,
    string Category,
    IReadOnlyList<string> Tags,
    IReadOnlyList<string> Body);

public sealed record FaqItem(string Question, string Answer);
public sealed record FaqGroup(string Title, IReadOnlyList<FaqItem> Items);

public sealed record PageInfo(string Id, string Title, string Lead, string Icon);

/// <summary>一条创作的浏览结果。以图发视频（Source=Videos）可直接回填；AI 生图（Assets）保存到电脑。</summary>
public sealed record GalleryItem(
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("style")] string? Style,
    [property: JsonPropertyName("goal")] string? Goal,
    [property: JsonPropertyName("duration_seconds")] int? DurationSeconds,
    [property: JsonPropertyName("can_generate")] bool CanGenerate,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("featured")] bool Featured = false,
    [property: JsonPropertyName("poster_url")] string? PosterUrl = "");

/// <summary>
/// Total, Page and PageSize are taken as the server sends them, with no range checks.
/// </summary>
public sealed record GalleryPage(
    [property: JsonPropertyName("items")] IReadOnlyList<GalleryItem> Items,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("page_size")] int PageSize);
