/*
 * Immutable input with two required strings, SysId and WorkNotes, set when the record is created.
 */
namespace Dalsavik.Connector.ServiceNow;

public sealed record AddWorkNoteRequest
{
    public required string SysId { get; init; }

    public required string WorkNotes { get; init; }
}
