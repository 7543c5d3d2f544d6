/*
 * Describes creative job list rows and the paged wrapper around them, read from JSON through the
 * property names on each parameter. The trailing parameters (shared, featured, ref source and id,
 * poster URL) have defaults, so a response without those keys still deserializes, giving false,
 * null or an empty poster URL. Lifecycle timestamps after creation are nullable, so a job that has
 * not started or ended has no value for them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Calnolin.Client.Models;

/// <summary>一条创作任务（列表行）。</summary>
public sealed record CreativeJob(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("job_key")] string JobKey,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("goal")] string Goal,
    [property: JsonPropertyName("style")] string Style,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("duration_seconds")] int? DurationSeconds,
    [property: JsonPropertyName("quota_cost")] int QuotaCost,
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("error_message")] string? ErrorMessage,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("started_at")] DateTimeOffset? StartedAt,
    [property: JsonPropertyName("ended_at")] DateTimeOffset? EndedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("has_result")] bool HasResult,
    [property: JsonPropertyName("shared")] bool Shared = false,
    [property: JsonPropertyName("featured")] bool Featured = false,
    [property: JsonPropertyName("ref_source")] string? RefSource = null,
    [property: JsonPropertyName("ref_id")] long? RefId = null,
    [property: JsonPropertyName("poster_url")] string PosterUrl = "");

/// <summary>
/// Wraps one list response: Items holds the rows, while Total, Page and PageSize hold the server's
/// paging fields, with Total as a long so that a count above the int range still fits.
/// </summary>
public sealed record CreativeJobPage(
    [property: JsonPropertyName("items")] IReadOnlyList<CreativeJob> Items,
    [property: JsonPropertyName("total")] long Total,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("page_size")] int PageSize);
