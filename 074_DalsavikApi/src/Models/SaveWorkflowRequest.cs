namespace Dalsavik.Api.Models;

public class SaveWorkflowRequest
{
    /// <summary>
    /// Omitted fields fall back to "Untitled Workflow", "{}" and a non-dry run.
    /// </summary>
    public int? Id           { get; set; }
    public string Name       { get; set; } = "Untitled Workflow";
    public string GraphJson  { get; set; } = "{}";
    public bool DryRun       { get; set; } = false;
}
