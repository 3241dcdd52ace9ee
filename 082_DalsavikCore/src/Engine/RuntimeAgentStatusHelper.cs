namespace Dalsavik.Core.Engine;

/// <summary>
/// Computes the effective status of a <see cref="RuntimeAgentInfo"/> based on
/// its last-heartbeat timestamp. An agent that hasn't heartbeated in
/// <see cref="OfflineThreshold"/> is reported as <see cref="AgentStatus.Offline"/>
/// regardless of what it last claimed, so the Studio dashboard surfaces
/// dropped / killed processes without requiring a graceful shutdown event.
/// </summary>
public static class RuntimeAgentStatusHelper
{
    /// <summary>
    /// Default staleness threshold — three times the heartbeat interval (30s)
    /// to avoid false-positive Offline on a single missed tick.
    /// </summary>
    public static readonly TimeSpan OfflineThreshold = TimeSpan.FromSeconds(90);

    /// <summary>True when the agent has not heartbeated within <see cref="OfflineThreshold"/>.</summary>
    public static bool IsStale(DateTime lastHeartbeatAt)
        => StudioDateTime.IsOlderThan(lastHeartbeatAt, OfflineThreshold);

    /// <summary>Returns <see cref="AgentStatus.Offline"/> for stale agents, otherwise the agent's last reported status.</summary>
    public static AgentStatus GetEffectiveStatus(RuntimeAgentInfo agent)
    {
        // Staleness overrides any reported status, so an agent last seen Running still shows
        // Offline after 90 s of silence.
        if (IsStale(agent.LastHeartbeatAt))
            return AgentStatus.Offline;
        // Within the threshold the agent's own claim is returned unchanged.
        return agent.Status;
    }
}
