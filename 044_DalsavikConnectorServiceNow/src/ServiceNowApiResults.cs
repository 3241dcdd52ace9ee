/*
 * Immutable records that System.Text.Json fills from ServiceNow response bodies, mapping
 * snake_case keys to properties through JsonPropertyName. A caller deserializes
 * ServiceNowEnvelope<T> with T set to one row type and reads Result; init-only setters fix the
 * values once deserialization ends.
 */
namespace Dalsavik.Connector.ServiceNow;

using System.Text.Json.Serialization;

/// <summary>Incident Table API <c>result</c> body (POST/PATCH/GET).</summary>
public sealed record ServiceNowRecord
{
    [JsonPropertyName("sys_id")]
    public string SysId { get; init; }

    [JsonPropertyName("number")]
    public string Number { get; init; }

    [JsonPropertyName("short_description")]
    public string ShortDescription { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; }

    /// <summary>
    /// State, urgency and impact stay raw strings, and no conversion to numbers or enums happens
    /// here.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; init; }

    [JsonPropertyName("urgency")]
    public string Urgency { get; init; }

    [JsonPropertyName("impact")]
    public string Impact { get; init; }

    [JsonPropertyName("work_notes")]
    public string WorkNotes { get; init; }
}

/// <summary>Change request Table API <c>result</c> row.</summary>
public sealed record ServiceNowChangeRecord
{
    [JsonPropertyName("sys_id")]
    public string SysId { get; init; }

    [JsonPropertyName("number")]
    public string Number { get; init; }

    [JsonPropertyName("short_description")]
    public string ShortDescription { get; init; }

    [JsonPropertyName("risk")]
    public string Risk { get; init; }

    [JsonPropertyName("type")]
    public string Type { get; init; }
}

/// <summary>Attachment API <c>result</c> row for upload (multipart) and metadata.</summary>
public sealed record ServiceNowAttachmentRecord
{
    [JsonPropertyName("sys_id")]
    public string SysId { get; init; }

    [JsonPropertyName("file_name")]
    public string FileName { get; init; }

    [JsonPropertyName("content_type")]
    public string ContentType { get; init; }

    /// <summary>
    /// As a long, size_bytes must arrive as a JSON number under default options; a quoted value
    /// throws unless the options allow reading numbers from strings.
    /// </summary>
    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; }
}

/// <summary>Generic Table API envelope when the body is <c>{"result":{...}}</c>.</summary>
public sealed record ServiceNowEnvelope<T>
{
    /// <summary>
    /// Has no JsonPropertyName, so binding the lowercase result key depends on case-insensitive or
    /// camelCase serializer options.
    /// </summary>
    public T Result { get; init; }
}
