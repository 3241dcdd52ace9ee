/*
 * Request body holding execution-policy and trigger settings as raw JSON strings, each defaulting
 * to an empty JSON object.
 */
namespace Dalsavik.Api.Models;

public class ActivateWorkflowRequest
{
    public string ExecutionPolicyJson { get; set; } = "{}";
    public string TriggerConfigJson { get; set; } = "{}";
}
