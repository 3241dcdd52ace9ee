/*
 * Holds one discovery run's state: a 32-digit hyphenless GUID id and UTC start time set at
 * creation, plus stop time, state, error and devices filled in later.
 */
using System.Collections.Concurrent;

namespace Dalsavik.Core.Discovery;

public sealed class DiscoverySession
{
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    public DateTime? StoppedAt { get; set; }
    public DiscoverySessionState State { get; set; }
    public string? Error { get; set; }
    public List<string> Protocols { get; init; } = [];
    public Dictionary<string, DiscoveredDevice> Devices { get; } = new();
}
