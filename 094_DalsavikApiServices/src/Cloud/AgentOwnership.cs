using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Services.Cloud;

/// <summary>Owner ids the cloud mirror uses.</summary>
public static class CloudAuthDefaults
{
    /// <summary>Owner of agent rows that belong to the Cloud account itself, not to a local user.</summary>
    public const string SystemOwnerId = "system";
}

/// <summary>Agent rows left behind when a runtime moved to another control plane.</summary>
public static class RuntimeAgentRelocation
{
    /// <summary>
    /// A system-owned row whose runtime stopped heart-beating here: it now reports elsewhere
    /// (e.g. the cloud), so the local copy is stale and is not counted.
    /// </summary>
    public static bool IsStaleWrongLocalCloudId(RuntimeAgentInfo agent) =>
        string.Equals(agent.OwnerId, CloudAuthDefaults.SystemOwnerId, StringComparison.Ordinal)
        && RuntimeAgentStatusHelper.IsStale(agent.LastHeartbeatAt);
}
