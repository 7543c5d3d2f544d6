using System;
using System.Text.Json.Serialization;

namespace Calnolin.Client.Models;

/// <summary>
/// C# members can be renamed freely, but the JSON key strings must match the backend.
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
/// Phone maps to "phone_number". A missing script_version_id or batch_id gives null. Missing string
/// fields can also deserialize as null despite their non-nullable types.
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
/// Unlike the records above, this has no JsonPropertyName attributes, so its JSON names depend on
/// the serializer options used when it is sent.
/// </summary>
public sealed record CallJobSubmit(
    string PhoneNumber,
    long? ScriptVersionId = null,
    string? PreferredDeviceId = null,
    long? CustomerId = null,
    int? Priority = null);
