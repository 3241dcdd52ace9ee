namespace Dalsavik.Api.Models;

public class RunWorkflowRequest
{
    /// <summary>
    /// The run is real unless the caller sets DryRun. RuntimeParams values may be null.
    /// </summary>
    public bool DryRun { get; set; } = false;
    public Dictionary<string, object?> RuntimeParams { get; set; } = new();
    /// <summary>Payload handed to a manual trigger of an active workflow (a JSON object).</summary>
    public System.Text.Json.JsonElement? TriggerPayload { get; set; }
}
