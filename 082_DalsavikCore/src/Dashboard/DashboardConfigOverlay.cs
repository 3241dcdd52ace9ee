namespace Dalsavik.Core.Dashboard;

/// <summary>
/// A set of user-supplied overrides for dashboard config fields.
/// </summary>
public sealed class DashboardConfigOverlay
{
    /// <summary>
    /// Version of the overlay format, "1.0" by default.
    /// </summary>
    public string SchemaVersion { get; init; } = "1.0";
    /// <summary>Field ID → string value representation (e.g. "true", "72", "hello").</summary>
    public Dictionary<string, string> Values { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>
/// The complete effective view for one dashboard: schema + overlay + resolved values.
/// Returned by the management API.
/// </summary>
public sealed class DashboardConfigView
{
    /// <summary>
    /// Defaults to an empty schema, never null.
    /// </summary>
    public DashboardConfigSchema Schema { get; init; } = new();
    /// <summary>
    /// Defaults to an empty overlay, never null.
    /// </summary>
    public DashboardConfigOverlay Overlay { get; init; } = new();
    /// <summary>Effective value per field after applying the overlay on top of base defaults.</summary>
    public Dictionary<string, string> EffectiveValues { get; init; } = new(StringComparer.Ordinal);
}
