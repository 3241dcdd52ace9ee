namespace Dalsavik.Api.Services.Export;

/// <summary>Non-secret workflow variable included in the export package.</summary>
public sealed class ExportedVariable
{
    /// <summary>
    /// WorkflowId ties the variable to its parent or child workflow within a package.
    /// </summary>
    public int    WorkflowId { get; init; }
    public string Key        { get; init; } = string.Empty;
    public string Value      { get; init; } = string.Empty;
}
