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
    /// <summary>Trigger config as JSON (object or JSON string); stored as TriggerConfigJson.</summary>
    public System.Text.Json.JsonElement? TriggerConfig   { get; set; }
    /// <summary>Execution policy as JSON (object or JSON string); stored as ExecutionPolicyJson.</summary>
    public System.Text.Json.JsonElement? ExecutionPolicy { get; set; }
}
