/*
 * Incident input: Title is required, Urgency and Impact default to "2" unless set, and Description
 * is optional.
 */
namespace Dalsavik.Connector.ServiceNow;

public sealed record CreateIncidentRequest
{
    public required string Title { get; init; }

    public string? Description { get; init; }

    public string? Urgency { get; init; } = "2";

    public string? Impact { get; init; } = "2";
}
