namespace Dalsavik.Runtime;

/// <summary>
/// Describes which HTTP endpoints the runtime successfully bound after collision
/// detection and fallback. Receipt/stdout reporting should surface the actual
/// ports so operators don't chase "expected port 8765, saw 8767" after a fallback.
/// </summary>
public sealed class RuntimeEndpointInfo
{
    /// <summary>Port the runtime tried first (per manifest/CLI/env).</summary>
    public int PreferredDashboardPort { get; init; }

    /// <summary>Dashboard/webhook port the runtime actually bound (may differ after fallback).</summary>
    public int DashboardPort { get; init; }

    /// <summary>True when <see cref="DashboardPort"/> differs from <see cref="PreferredDashboardPort"/>.</summary>
    public bool UsedFallback => DashboardPort != PreferredDashboardPort;
}
