/*
 * Tracks runtime agents from their heartbeats, optionally scoped to an owner user id; recording a
 * heartbeat or sweeping stale agents offline reports each agent's previous status.
 */
namespace Dalsavik.Core.Engine;

public interface IRuntimeAgentRegistry
{
    (RuntimeAgentInfo Agent, bool StatusChanged, AgentStatus OldStatus)
        RecordHeartbeat(RuntimeAgentHeartbeat heartbeat, string? ownerId = null);
    IReadOnlyList<RuntimeAgentInfo> GetAll(string? ownerUserId = null);
    RuntimeAgentInfo? Get(string agentId, string? ownerUserId = null);
    IReadOnlyList<(RuntimeAgentInfo Agent, AgentStatus OldStatus)> MarkStaleAgentsOffline(TimeSpan threshold);
    bool Remove(string agentId, string? ownerUserId = null);
}
