/*
 * Defines immutable records that carry agent, voice, contact, device, script and outbound-call
 * data as JSON through System.Text.Json. Most positional parameters carry a JsonPropertyName
 * attribute that maps a snake_case key onto a PascalCase property, so renaming a property in C#
 * leaves the wire format unchanged. CallJobSubmit, ContactPage and VoiceCatalog have no such
 * attributes, so their JSON names follow the serializer's naming policy. Batch submission goes out
 * as CallJobBatchSubmit and comes back as CallJobBatchResult, which nests CallJob and
 * CallJobRejected lists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Calnolin.Client.Models;

/// <summary>
/// A custom voice with two separate flags, a free-form Status string and an Active boolean, plus
/// ProviderVoiceId and TargetModel strings that are passed through unparsed.
/// </summary>
public sealed record CustomVoice(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("provider_voice_id")] string ProviderVoiceId,
    [property: JsonPropertyName("target_model")] string TargetModel,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);

/// <summary>
/// Phone is exposed under a C# name that differs from its JSON key phone_number, so code reading
/// the JSON should use that key. ScriptVersionId and BatchId are the only optional parameters, and
/// they default to null when the payload omits them. PreferredDeviceId and DeviceId are separate
/// fields, so a job can carry a requested line and an assigned line that differ.
/// </summary>
public sealed record CallJob(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("phone_number")] string Phone,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("call_id")] string CallId,
    [property: JsonPropertyName("contact_id")] long ContactId,
    [property: JsonPropertyName("call_task_id")] long CallTaskId,
    [property: JsonPropertyName("customer_id")] long CustomerId,
    [property: JsonPropertyName("preferred_device_id")] string PreferredDeviceId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("priority")] int Priority,
    [property: JsonPropertyName("attempts")] int Attempts,
    [property: JsonPropertyName("last_error")] string LastError,
    [property: JsonPropertyName("scheduled_at")] DateTimeOffset ScheduledAt,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("script_version_id")] long? ScriptVersionId = null,
    [property: JsonPropertyName("batch_id")] string? BatchId = null);

/// <summary>
/// Has no JsonPropertyName attributes, so PhoneNumber serializes under whatever the configured
/// naming policy produces, not necessarily phone_number. Only PhoneNumber is required, and every
/// other field defaults to null.
/// </summary>
public sealed record CallJobSubmit(
    string PhoneNumber,
    long? ScriptVersionId = null,
    string? PreferredDeviceId = null,
    long? CustomerId = null,
    int? Priority = null);

/// <summary>一位联系人（phone_e164 为 E.164 号码；dnc = 勿扰）。</summary>
public sealed record ContactItem(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("phone_e164")] string PhoneE164,
    [property: JsonPropertyName("dnc")] bool Dnc,
    [property: JsonPropertyName("consent_marketing")] bool ConsentMarketing);

/// <summary>
/// Has no JsonPropertyName attributes, so matching lower-case keys depends on the serializer
/// options. Total is stored separately from Items and is not derived from its count.
/// </summary>
public sealed record ContactPage(IReadOnlyList<ContactItem> Items, int Total, int Page, int PageSize);

/// <summary>一条线路（设备）的在线与通话状态。</summary>
public sealed record DeviceLine(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("call_state")] string CallState,
    [property: JsonPropertyName("caller_phone")] string? CallerPhone);

/// <summary>内置 TTS 音色。</summary>
public sealed record PresetVoice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("gender")] string Gender,
    [property: JsonPropertyName("traits")] string Traits,
    [property: JsonPropertyName("scenes")] string Scenes);

/// <summary>内置音色目录与当前选中的音色 id。</summary>
public sealed record VoiceCatalog(IReadOnlyList<PresetVoice> Items, string Selected);

/// <summary>
/// Total comes from the JSON and is kept apart from Items.Count.
/// </summary>
public sealed record ScriptPage(
    [property: JsonPropertyName("items")] IReadOnlyList<ScriptSummary> Items,
    [property: JsonPropertyName("total")] int Total);

/// <summary>
/// Status here is the script's own status, stored as an unparsed string. The publish rule in
/// ScriptVersionDetail applies to versions, not to this summary.
/// </summary>
public sealed record ScriptSummary(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status);

/// <summary>剧本的一个版本；只有 status = published 的版本可用于外呼。</summary>
public sealed record ScriptVersionDetail(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("status")] string Status);

/// <summary>批量外呼提交；一批最多 500 个号码。</summary>
public sealed record CallJobBatchSubmit(
    [property: JsonPropertyName("phone_numbers")] IReadOnlyList<string> PhoneNumbers,
    [property: JsonPropertyName("script_version_id")] long? ScriptVersionId,
    [property: JsonPropertyName("preferred_device_id")] string? PreferredDeviceId);

/// <summary>批量提交的结果：受理数、服务端去重数、被拒号码与已建任务。</summary>
public sealed record CallJobBatchResult(
    [property: JsonPropertyName("batch_id")] string BatchId,
    [property: JsonPropertyName("accepted")] int Accepted,
    [property: JsonPropertyName("duplicates")] int Duplicates,
    [property: JsonPropertyName("invalid")] IReadOnlyList<CallJobRejected> Invalid,
    [property: JsonPropertyName("jobs")] IReadOnlyList<CallJob> Jobs);

/// <summary>被拒的号码；reason 如 invalid_format、duplicate、dnc。</summary>
public sealed record CallJobRejected(
    [property: JsonPropertyName("phone_number")] string PhoneNumber,
    [property: JsonPropertyName("reason")] string Reason);
