using Dalsavik.Core.Engine;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>Short texts the dashboard shows beside steps and values.</summary>
public static class DashboardUiLabels
{
    /// <summary>Groups a node type by its prefix: trigger.*, logic, variables, else the connector id.</summary>
    public static string CategoryForNodeType(string nodeType)
    {
        if (string.IsNullOrWhiteSpace(nodeType)) return "Other";
        var prefix = nodeType.Split('.')[0];
        if (prefix.Equals("trigger", StringComparison.OrdinalIgnoreCase) || nodeType.Contains("trigger", StringComparison.OrdinalIgnoreCase))
            return "Triggers";
        if (nodeType.Contains("variable", StringComparison.OrdinalIgnoreCase))
            return "Values";
        if (prefix is "logic" or "flow" or "control" or "condition" or "loop" or "delay" or "transform")
            return "Logic";
        return prefix.Length == 0 ? "Other" : char.ToUpperInvariant(prefix[0]) + prefix[1..];
    }

    public static string SettingsFieldCount(int count) => count == 1 ? "1 setting" : $"{count} settings";

    public static string SettingsReadyDetail() => "No settings to change";

    public static string VariableOperation(string? operation) => operation switch
    {
        "read" => "Reads a value",
        "write" => "Writes a value",
        _ => "Uses a value",
    };
}

public static class DashboardNodeLabels
{
    /// <summary>The node's own label, else the registry's display name, else the node type.</summary>
    public static string StepLabel(INodeRegistry registry, string nodeType, string? label)
    {
        if (!string.IsNullOrWhiteSpace(label)) return label.Trim();
        var def = string.IsNullOrWhiteSpace(nodeType) ? null : registry.Get(nodeType);
        return !string.IsNullOrWhiteSpace(def?.DisplayName) ? def!.DisplayName : nodeType;
    }
}
