namespace Dalsavik.Runtime.Security;

/// <summary>
/// Where and how this agent reports to a control plane. The <c>Runtime:</c> settings override
/// the bundle, which overrides the primary workflow's manifest.
/// </summary>
public sealed class AgentHeartbeatConfig
{
    public string? ControlPlaneUrl { get; init; }
    public string? AgentToken { get; init; }
    public string MonitoringTarget { get; init; } = "onprem";

    /// <summary>Heartbeats run only when a control plane URL is known.</summary>
    public bool IsEnabled => !string.IsNullOrWhiteSpace(ControlPlaneUrl);

    public bool IsCloud => string.Equals(MonitoringTarget, "cloud", StringComparison.OrdinalIgnoreCase);

    public static AgentHeartbeatConfig Resolve(RuntimeBundleManifest bundle, RuntimeManifest manifest, IConfiguration configuration)
    {
        static string? First(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
        return new AgentHeartbeatConfig
        {
            ControlPlaneUrl = First(configuration["Runtime:ControlPlaneUrl"], bundle.ControlPlaneUrl, manifest.ControlPlaneUrl)?.TrimEnd('/'),
            AgentToken = First(configuration["Runtime:AgentToken"], bundle.AgentToken, manifest.AgentToken),
            MonitoringTarget = First(configuration["Runtime:MonitoringTarget"], bundle.MonitoringTarget, manifest.MonitoringTarget) ?? "onprem",
        };
    }
}

/// <summary>Dashboard sign-in against the control plane: on when asked for and a control plane is set.</summary>
public sealed class RuntimeDashboardAuthConfig
{
    public bool Enabled { get; init; }
    public string ControlPlaneUrl { get; init; } = "";
    public bool IsCloud { get; init; }
    public string? CloudAuthUrl { get; init; }

    public static RuntimeDashboardAuthConfig Resolve(AgentHeartbeatConfig heartbeat, IConfiguration configuration) => new()
    {
        Enabled = configuration.GetValue("Runtime:DashboardAuthEnabled", false) && heartbeat.IsEnabled,
        ControlPlaneUrl = heartbeat.ControlPlaneUrl ?? "",
        IsCloud = heartbeat.IsCloud,
        CloudAuthUrl = string.IsNullOrWhiteSpace(configuration["Runtime:CloudAuthUrl"]) ? null : configuration["Runtime:CloudAuthUrl"]!.Trim().TrimEnd('/'),
    };
}

/// <summary>Links for account recovery on the control plane's web app.</summary>
public static class RuntimeAccountRecovery
{
    /// <summary>The web app that owns the account: the cloud sign-in address, else the control plane.</summary>
    public static string? ResolveCloudAppUrl(RuntimeDashboardAuthConfig config)
    {
        if (!config.Enabled) return null;
        var url = config.IsCloud ? config.ControlPlaneUrl : config.CloudAuthUrl ?? config.ControlPlaneUrl;
        return string.IsNullOrWhiteSpace(url) ? null : url.TrimEnd('/');
    }

    public static string? ResolveForgotPasswordUrl(RuntimeDashboardAuthConfig config) =>
        ResolveCloudAppUrl(config) is { } app ? app + "/forgot-password" : null;
}
