/*
 * Declares how a workflow graph is parsed from JSON and run, then how a paused run is picked up
 * again by run id: after an approval, as a plain continuation, or when a named event arrives. Each
 * run or resume call returns an ExecutionContext, and RunAsync alone takes the trigger payload,
 * policy and optional idempotency key.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

public interface IExecutionEngine
{
    WorkflowDefinition ParseWorkflow(string graphJson);

    Task<ExecutionContext> RunAsync(
        WorkflowDefinition workflow,
        object? triggerPayload,
        ExecutionPolicy policy,
        string? idempotencyKey = null,
        CancellationToken ct = default);

    Task<ExecutionContext> ResumeAsync(
        string runId,
        string approvedByNodeId,
        string operatorId,
        string? comment = null,
        string operatorRole = "",
        CancellationToken ct = default);

    Task<ExecutionContext> ContinueAsync(
        Connectors.WorkflowDefinition workflow,
        string runId,
        CancellationToken ct = default);

    Task<ExecutionContext> ResumeWithEventAsync(
        string runId,
        string eventName,
        object? eventPayload,
        CancellationToken ct = default);
}
