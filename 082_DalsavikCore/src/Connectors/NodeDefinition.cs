namespace Dalsavik.Core.Connectors;

/// <summary>A node type in the catalog: one capability of one connector, as the registry lists it.</summary>
public class NodeDefinition
{
    /// <summary>
    /// Every string starts empty and every collection starts as a new empty instance, so a
    /// definition that sets only a few properties has no null members unless one is assigned null.
    /// </summary>
    public string NodeType { get; set; } = string.Empty;
    public string ConnectorId { get; set; } = string.Empty;
    public string ConnectorName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ExecutionHandler { get; set; } = string.Empty;
    public CapabilityType CapabilityType { get; set; }
    public SecurityLevel SecurityLevel { get; set; }
    public bool HasInput { get; set; }
    public bool HasOutput { get; set; }
    public bool IsSideEffectFree { get; set; }
    public bool MaintainsState { get; set; }
    public bool RequiresArming { get; set; }
    public bool CloudCompatible { get; set; }
    /// <summary>
    /// Enabled is the only flag that starts true; every other flag starts false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool IsCustom { get; set; }
    public int OutputBranches { get; set; }
    public List<SettingDefinition> Settings { get; set; } = new();
    public Dictionary<string, object> SettingsSchema { get; set; } = new();
    public Dictionary<string, object> InputsSchema { get; set; } = new();
    public Dictionary<string, object> OutputsSchema { get; set; } = new();
    public List<string> Preconditions { get; set; } = new();
    public List<string> SupportedProtocols { get; set; } = new();
    public List<string> SupportedCapabilities { get; set; } = new();

    /// <summary>Dangerous and ArmedRequired nodes wait for operator approval before they run.</summary>
    public bool RequiresApproval => SecurityLevel is SecurityLevel.Dangerous or SecurityLevel.ArmedRequired;
}
