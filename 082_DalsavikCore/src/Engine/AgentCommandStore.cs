/*
 * Declares the agent lifecycle status enum, whose aliases fold names such as Busy, Healthy and
 * Error onto six base states. It also declares the contract for a per-agent command queue:
 * enqueue, fetch pending, mark picked up and complete.
 */
using System.Collections.Concurrent;

namespace Dalsavik.Core.Engine;

/// <summary>Lifecycle state for an agent process row.</summary>
public enum AgentStatus { Starting, Idle, Running, Degraded, Paused, Offline, Busy = Running, Executing = Running, Healthy = Idle, Stopped = Offline, Error = Degraded }
public interface IAgentCommandStore
{
    long Enqueue(string agentId, string commandType, string payload, string? createdByUserId = null);
    IReadOnlyList<AgentCommand> GetPending(string agentId, int limit = 10);
    void MarkPickedUp(long commandId);
    void Complete(long commandId, bool success, string message);
    IReadOnlyList<AgentCommand> GetRecent(string agentId, int limit = 50);
    void ReleaseIncompleteShutdowns(string agentId);
    void CancelPendingLifecycleCommands(string agentId, string keepCommandType);
}
