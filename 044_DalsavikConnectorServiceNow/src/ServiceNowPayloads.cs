namespace Dalsavik.Connector.ServiceNow;

using System.Text.Json.Serialization;

/// <summary>JSON body for Table API POST/PATCH on <c>/api/now/table/incident</c>.</summary>
public sealed record IncidentWritePayload
{
    /// <summary>
    /// Every property is a non-nullable string with no ignore condition, so an unset one is still
    /// written to the body as JSON null.
    /// </summary>
    [JsonPropertyName("short_description")]
    public string ShortDescription { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; }

    [JsonPropertyName("urgency")]
    public string Urgency { get; init; }

    [JsonPropertyName("impact")]
    public string Impact { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; }

    /// <summary>
    /// On PATCH this is the text added to the incident's notes, not a replacement for existing
    /// notes.
    /// </summary>
    [JsonPropertyName("work_notes")]
    public string WorkNotes { get; init; }
}

/// <summary>JSON body for Table API POST on <c>/api/now/table/change_request</c>.</summary>
public sealed record ChangeWritePayload
{
    [JsonPropertyName("short_description")]
    public string ShortDescription { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; }

    [JsonPropertyName("risk")]
    public string Risk { get; init; }

    /// <summary>
    /// The JSON name is "type", while the C# property keeps the name Type.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; }
}

/// <summary>JSON body for appending work notes on incident or change_request <c>PATCH</c>.</summary>
public sealed record WorkNotePayload
{
    /// <summary>
    /// This record holds only work_notes, so a PATCH with it names no other field of the record.
    /// </summary>
    [JsonPropertyName("work_notes")]
    public string WorkNotes { get; init; }
}
