/*
 * Contract for recording agent activity events and reading them back, either the most recent ones
 * or those since a given UTC time.
 */
namespace Dalsavik.Core.Engine;

public interface IAgentActivityStore
{
    void Record(string agentId, string eventType, string message, string severity, long? commandId = null, string? jobId = null, DateTime? timestamp = null);
    IReadOnlyList<AgentActivityEntry> GetRecent(string agentId, int limit = 100);
    IReadOnlyList<AgentActivityEntry> GetSince(string agentId, DateTime sinceUtc, int limit = 10000);
}
