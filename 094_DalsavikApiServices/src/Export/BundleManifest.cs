using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Events;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Self-contained runtime bundle that packages one or more workflow definitions
/// alongside all their referenced device connectors.
///
/// Serialised as <c>runtime-bundle-manifest.nodpkg</c> inside the installer
/// deployment package root.
///
/// ── Validation Limits ──────────────────────────────────────────────────────
///   Maximum 10 workflows per bundle (enforced by <see cref="BundleExportService"/>).
///   Warning threshold: >5 workflows.
/// </summary>
public sealed class BundleManifest
{
    /// <summary>Current bundle schema version.</summary>
    public const string CurrentSchemaVersion = "2.0";

    /// <summary>Bundle schema version.</summary>
    public string SchemaVersion { get; init; } = "2.0";

    /// <summary>Standard filename written in the installer deployment package root.</summary>
    public const string FileName = "runtime-bundle-manifest.nodpkg";

    /// <summary>Unique bundle identifier.</summary>
    public string BundleId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>Operator-assigned name for this bundle.</summary>
    public string BundleName { get; init; } = string.Empty;

    /// <summary>UTC time this bundle manifest was produced.</summary>
    public DateTime ExportedAt { get; init; }

    /// <summary>Who produced this export.</summary>
    public string? ExportedBy { get; init; } = "system";

    // ── Contents ─────────────────────────────────────────────────────────────

    /// <summary>All workflow definitions included in this bundle (1–10).</summary>
    public List<ExportManifest> Workflows { get; init; } = new();

    /// <summary>
    /// De-duplicated device configs shared across all workflows in this bundle.
    /// Key = <see cref="ExportedDevice.DeviceInstanceId"/>.
    /// </summary>
    public List<ExportedDevice> SharedDevices { get; init; } = new();

    /// <summary>
    /// Dashboard port that the runtime will serve at startup.
    /// Defaults to 9090.
    /// </summary>
    public int DashboardPort { get; init; } = 9090;

    /// <summary>
    /// Pre-issued JWT the bundle uses to authenticate outbound telemetry to the control plane.
    /// Nullable — catalog bundles carry no token.
    /// </summary>
    public string? AgentToken { get; init; }

    /// <summary>JWT <c>jti</c> identifying <see cref="AgentToken"/>.</summary>
    public string? AgentTokenId { get; init; }

    /// <summary>"userOwned" | "catalogClaimable".</summary>
    public string BindingMode { get; init; } = "userOwned";  // "userOwned" | "catalogClaimable"

    /// <summary>Stable UUID for catalog packages (set when BindingMode = catalogClaimable).</summary>
    public string? PackageId { get; init; }

    /// <summary>
    /// Absolute URL of the control plane this bundle should report to.
    /// </summary>
    public string? ControlPlaneUrl { get; init; }

    /// <summary>
    /// Monitoring destination compiled into this bundle at export time.
    /// </summary>
    public string MonitoringTarget { get; init; } = "onprem";

    /// <summary>Validation and ingress warnings for this bundle. Per-workflow entries are prefixed with <c>[WorkflowName]</c>.</summary>
    public List<string> Warnings { get; init; } = new();

    /// <summary>MQTT broker host for Zigbee2MQTT and Z-Wave connectors (derived from control plane URL).</summary>
    public string? MqttBrokerHost { get; init; }

    /// <summary>MQTT broker port for Zigbee2MQTT and Z-Wave connectors (from config, default 1883).</summary>
    public int MqttBrokerPort { get; init; } = 1883;

    /// <summary>Z-Wave JS UI HTTP API base URL (derived from MQTT broker host + configured port).</summary>
    public string? ZWaveApiUrl { get; init; }

    /// <summary>Routing intent for external event publishers (HTTP/MQTT/file watch).</summary>
    public List<EventRouteRule> EventRoutes { get; init; } = new();

    /// <summary>Declarative file-watch routing rules.</summary>
    public List<FileWatchRoute> FileWatchRoutes { get; init; } = new();

    // ── Serialisation ─────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented        = true,
    };

    /// <summary>
    /// The same options are used by Deserialize, so camelCase names round-trip; constants such as
    /// MaxWorkflows and FileName are not written, only public properties.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this, _opts);

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into an exception, so callers always
    /// get an instance. Property names match case-sensitively, so a PascalCase "BundleName" key is
    /// ignored. Absent properties keep their initializer values: a file without "dashboardPort"
    /// reads back 9090, and one without "bundleId" gets a freshly generated ID.
    /// </summary>
    public static BundleManifest Deserialize(string json) =>
        JsonSerializer.Deserialize<BundleManifest>(json, _opts)
        ?? throw new InvalidOperationException("Bundle manifest deserialized to null.");

    // ── Validation constants ──────────────────────────────────────────────────

    /// <summary>Maximum number of workflows allowed in a single bundle.</summary>
    public const int MaxWorkflows = 10;

    /// <summary>Soft limit — a warning is logged above this threshold.</summary>
    public const int WarnThreshold = 5;
}
