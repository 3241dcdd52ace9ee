using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Dashboard;

/// <summary>
/// One configurable field derived from a workflow node's schema.
/// </summary>
public sealed class DashboardConfigField
{
    /// <summary>Workflow ID this field belongs to.</summary>
    public int WorkflowId { get; init; }
    /// <summary>Node ID as stored in the workflow JSON.</summary>
    public string NodeId { get; init; } = string.Empty;
    /// <summary>Node type identifier (e.g. "notify", "fan-control").</summary>
    public string NodeType { get; init; } = string.Empty;
    /// <summary>Human-readable label from the node instance, or the node type if none.</summary>
    public string NodeLabel { get; init; } = string.Empty;
    /// <summary>Setting property name.</summary>
    public string SettingKey { get; init; } = string.Empty;
    /// <summary>
    /// Full JSON Schema property fragment for this field:
    /// <c>{ "type": "...", "description": "...", "enum": [...], "minimum": N, "maximum": N,
    ///      "runtimeConfigurable": true, "uiType": "..." }</c>
    /// </summary>
    public Dictionary<string, object> Schema { get; init; } = new();
    /// <summary>Default value from the instance settings JSON or the node definition.</summary>
    public object? DefaultValue { get; init; }
    /// <summary>Current value loaded from the instance settings JSON.</summary>
    public object? CurrentValue { get; init; }

    /// <summary>
    /// Stable identifier used as the key in <see cref="DashboardConfigOverlay.Values"/>.
    /// Format: <c>{WorkflowId}:{NodeId}:{SettingKey}</c>
    /// </summary>
    public string FieldId => $"{WorkflowId}:{NodeId}:{SettingKey}";
}

/// <summary>
/// Envelope for a complete dashboard configuration schema.
/// </summary>
public sealed class DashboardConfigSchema
{
    /// <summary>
    /// Version string of the schema format, "1.0" by default.
    /// </summary>
    public string SchemaVersion { get; init; } = "1.0";
    /// <summary>All configurable fields across the dashboard's associated workflows.</summary>
    public List<DashboardConfigField> Fields { get; init; } = new();
}
