namespace Dalsavik.Api.Data.Audit;

/// <summary>A single immutable audit log entry.</summary>
public sealed class AuditEvent
{
    /// <summary>Auto-increment ID in SQLite.</summary>
    public long   Id           { get; init; }
    /// <summary>
    /// Defaults to the creation time of the object unless the caller sets it; reads replace it with
    /// the stored value.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    /// <summary>User who triggered the action.</summary>
    public string  UserId      { get; init; }
    /// <summary>
    /// Like the other optional strings, a null here is written as an empty string and read back
    /// that way.
    /// </summary>
    public string  UserRole    { get; init; }
    /// <summary>Action name.</summary>
    public required string Action { get; init; }
    /// <summary>Type of resource affected.</summary>
    public string ResourceType { get; init; }
    /// <summary>ID or name of the resource affected.</summary>
    public string ResourceId   { get; init; }
    /// <summary>Source IP address.</summary>
    public string IpAddress    { get; init; }
    /// <summary>Outcome of the action; defaults to "Success".</summary>
    public string Outcome      { get; init; } = "Success";
    /// <summary>Optional free-text detail.</summary>
    public string Detail       { get; init; }
}
