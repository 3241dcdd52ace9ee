namespace Dalsavik.Core.Persistence;

/// <summary>Sentinel workflow id for installation-wide variable rows (shared across all site workflows in this database).</summary>
public static class GlobalVariableScope
{
    /// <summary>
    /// No real workflow may use id 0, or its variables would mix with the installation-wide rows.
    /// </summary>
    public const int WorkflowId = 0;
}
