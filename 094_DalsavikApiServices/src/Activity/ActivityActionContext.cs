namespace Dalsavik.Api.Services.Activity;

/// <summary>
/// Collects one action's log entries. The entry list is guarded by a lock so concurrent request
/// threads can append to it.
/// </summary>
public sealed class ActivityActionContext
{
    private readonly List<ActivityLogEntry> _entries = new();
    private readonly object _lock = new();

    public string ActionId { get; }
    public string Label { get; }
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; private set; }
    public string? Outcome { get; private set; }

    public ActivityActionContext(string actionId, string label)
    {
        ActionId = actionId;
        Label    = label;
    }

    public void AddEntry(ActivityLogEntry entry)
    {
        lock (_lock)
            _entries.Add(entry);
    }

    public void Finish(string outcome)
    {
        FinishedAt = DateTimeOffset.UtcNow;
        Outcome    = outcome;
    }

    public IReadOnlyList<ActivityLogEntry> GetEntries()
    {
        // Returns a snapshot copy so callers can enumerate it while other threads keep adding
        // entries.
        lock (_lock)
            return [.. _entries];
    }
}
