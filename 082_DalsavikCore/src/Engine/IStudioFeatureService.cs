namespace Dalsavik.Core.Engine;

/// <summary>
/// Reads and writes Studio feature flags. Flags live in the existing key/value
/// settings store with a <c>Features.</c> key prefix and explicit
/// <c>"true"</c>/<c>"false"</c> string values; a missing row is treated as
/// <c>false</c> so new installs default to disabled.
///
/// Toggling a flag only changes the persisted desired state — it does not
/// change which services the host actually starts. That requires an app
/// restart on the deployment. Subsystem composers that gate on a flag must
/// wrap their composition in <see cref="WaitUntilEnabledAsync"/> rather than
/// reading the flag during startup, otherwise toggling on/off requires a
/// second restart to take effect.
/// </summary>
public interface IStudioFeatureService
{
    /// <summary>
    /// Seeds missing feature rows with their environment-aware defaults. Idempotent:
    /// rows that already exist are not modified.
    /// </summary>
    Task EnsureSeededAsync(CancellationToken ct = default);

    /// <summary>
    /// Following the class rule, a missing row reads as false.
    /// </summary>
    Task<bool> IsEnabledAsync(string featureKey, CancellationToken ct = default);
    Task EnableAsync(string featureKey, CancellationToken ct = default);
    /// <summary>
    /// Disabling only changes the stored desired state. Services that are already running keep
    /// running until a restart.
    /// </summary>
    Task DisableAsync(string featureKey, CancellationToken ct = default);

    /// <summary>
    /// Suspends the caller until the flag transitions to <c>true</c>, polling
    /// the settings store with a short interval and respecting the cancellation
    /// token. Used by host services that need to wait for an operator to enable
    /// a flag and restart the app rather than triggering an immediate restart.
    /// </summary>
    Task WaitUntilEnabledAsync(string featureKey, CancellationToken ct = default);
}

/// <summary>
/// Known Studio feature keys. Use these constants instead of string literals
/// to avoid typos drifting from the keys composers actually subscribe to.
/// </summary>
public static class StudioFeatureKeys
{
    /// <summary>
    /// Every key keeps the Features. prefix the service expects for flag rows.
    /// </summary>
    public const string DeviceHealth      = "Features.DeviceHealth.Enabled";
    /// <summary>
    /// The broker and hub keys record a desired running state. The host acts on that state only
    /// after a restart.
    /// </summary>
    public const string MqttBroker        = "Features.MqttBroker.DesiredRunning";
    public const string ZigbeeHub         = "Features.ZigbeeHub.DesiredRunning";
    public const string AgentMonitoring   = "Features.AgentMonitoring.Enabled";
}
