/*
 * Holds settings values in init-only properties, so they are set once in an object initializer and
 * not changed afterwards. The class has no behaviour of its own.
 */
namespace Dalsavik.Api.Services.Export;

public sealed class RuntimeExportedAppsettings
{
    /// <summary>
    /// The null! default only silences nullable warnings and is not checked at runtime, so a caller
    /// that skips this property leaves it null.
    /// </summary>
    public string ControlPlaneUrl { get; init; } = null!;

    public string? CloudAuthUrl { get; init; }

    public string AgentToken { get; init; } = null!;

    public string MonitoringTarget { get; init; } = null!;

    public string MqttBrokerHost { get; init; } = null!;

    /// <summary>
    /// Used unless the initializer sets it; 1883 is the standard unencrypted MQTT port.
    /// </summary>
    public int MqttBrokerPort { get; init; } = 1883;

    public string DashboardActionToken { get; init; } = null!;

    public bool DashboardAuthEnabled { get; init; }

    public bool IncludeApprovalSupport { get; init; }

    public bool ApprovalAlertsEnabled { get; init; }

    public string? ApprovalAlertsWebhookUrl { get; init; }

    public string? ApprovalAlertsPublicDashboardUrl { get; init; }

    public string ApprovalAlertsWebhookPlatform { get; init; } = "teams";

    public string? MemoryVaultOllamaMode { get; init; }

    public string? MemoryVaultOllamaBaseUrl { get; init; }

    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? MemoryVaultSearchOnly { get; init; }

    public string? MemoryVaultLandingOllamaUrl { get; init; }
}
