/*
 * Incident update input: SysId is required, and every other field is nullable, so any of them may
 * be left unset.
 */
namespace Dalsavik.Connector.ServiceNow;

public sealed record UpdateIncidentRequest
{
    public required string SysId { get; init; }

    public string? State { get; init; }

    public string? ShortDescription { get; init; }

    public string? Description { get; init; }

    public string? Urgency { get; init; }

    public string? Impact { get; init; }
}
