namespace Dalsavik.Connector.ServiceNow;

using System.Text.Json.Serialization;

/// <summary>
/// Source-generated JSON type info for ServiceNow DTOs.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ServiceNowEnvelope<ServiceNowRecord>))]
[JsonSerializable(typeof(ServiceNowListEnvelope<ServiceNowRecord>))]
[JsonSerializable(typeof(ServiceNowEnvelope<ServiceNowChangeRecord>))]
[JsonSerializable(typeof(ServiceNowListEnvelope<ServiceNowChangeRecord>))]
[JsonSerializable(typeof(ServiceNowEnvelope<ServiceNowAttachmentRecord>))]
[JsonSerializable(typeof(ServiceNowListEnvelope<ServiceNowAttachmentRecord>))]
[JsonSerializable(typeof(OAuthTokenResponse))]
[JsonSerializable(typeof(IncidentWritePayload))]
[JsonSerializable(typeof(ChangeWritePayload))]
[JsonSerializable(typeof(WorkNotePayload))]
public partial class ServiceNowJsonSerializerContext : JsonSerializerContext
{
}
