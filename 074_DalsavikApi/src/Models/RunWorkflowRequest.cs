namespace Dalsavik.Api.Models;

public class RunWorkflowRequest
{
    /// <summary>
    /// The run is real unless the caller sets DryRun. RuntimeParams values may be null.
    /// </summary>
    public bool DryRun { get; set; } = false;
    public Dictionary<string, object?> RuntimeParams { get; set; } = new();
}
