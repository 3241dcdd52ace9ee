namespace Dalsavik.Api.Data;

/// <summary>
/// A ready-made workflow graph that can be used as a starting point for a new workflow.
/// </summary>
public class WorkflowTemplate
{
    public int    Id          { get; set; }
    public string Name        { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category    { get; set; } = "General";
    public bool   OnPremOnly  { get; set; }
    public string GraphJson   { get; set; } = "{}";
    /// <summary>
    /// Default is the UTC time when the object was created, kept as round-trip "O" text like the
    /// schedule timestamps.
    /// </summary>
    public string CreatedAt   { get; set; } = DateTime.UtcNow.ToString("O");
}
