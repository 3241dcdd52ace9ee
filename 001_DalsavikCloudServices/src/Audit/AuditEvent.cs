/*
 * Record of one audited action: who did it, on which resource, from which IP and with what result.
 */
namespace Dalsavik.Cloud.Services.Audit;

public sealed class AuditEvent
{
    public long          Id           { get; init; }
    /// <summary>
    /// Defaults to the UTC creation time unless it is set.
    /// </summary>
    public DateTime      TimestampUtc { get; init; } = DateTime.UtcNow;
    public string?       UserId       { get; init; }
    public string?       UserRole     { get; init; }
    public required string Action     { get; init; }
    public string?       ResourceType { get; init; }
    public string?       ResourceId   { get; init; }
    /// <summary>
    /// Defaults to Success, so failures must set it explicitly.
    /// </summary>
    public string        Outcome      { get; init; } = "Success";
    public string?       IpAddress    { get; init; }
    public string?       Detail       { get; init; }
}
