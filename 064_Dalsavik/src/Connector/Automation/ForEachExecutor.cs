using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Iterates over an array from the upstream value using an embedded child workflow.
/// Each item is processed through the child workflow's node graph sequentially
/// (or concurrently up to <c>maxConcurrency</c>).
/// Returns a summary object with per-item results.
/// </summary>
public sealed class ForEachExecutor : CapabilityExecutor
{
    /// <summary>Maximum nesting depth for recursive ForEach calls.</summary>
    private const int MaxRecursionDepth = 5;

    private readonly ISubWorkflowProvider _provider;
    private readonly Lazy<IExecutionEngine> _engine;

    /// <summary>Per-async-flow recursion depth counter.</summary>
    private static readonly AsyncLocal<int> _depth = new();

    /// <summary>
    /// Initializes a new instance of <see cref="ForEachExecutor"/>.
    /// </summary>
    public ForEachExecutor(ISubWorkflowProvider provider, Lazy<IExecutionEngine> engine)
    {
        _provider = provider;
        _engine = engine;
    }

    /// <inheritdoc />
    public override string ConnectorId => "automation";
    /// <inheritdoc />
    public override string CapabilityId => "forEach";

    /// <inheritdoc />
    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        // Recursion guard
        int depth = _depth.Value;
        // A ForEach whose child contains another ForEach runs nested in the same async flow, so
        // the depth counts nesting; at 5 the sixth level fails instead of running.
        if (depth >= MaxRecursionDepth)
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"ForEach: recursion limit ({MaxRecursionDepth}) reached.");
        }

        var s = node.Settings;
        // An empty or whitespace-only inputField falls back to "files"; the value is trimmed
        // before use.
        string inputField = s.GetValueOrDefault("inputField")?.ToString()?.Trim() is { Length: > 0 } f
            ? f
            : "files";
        string? childIdStr = s.GetValueOrDefault("childWorkflowId") is { } cValue ? cValue.ToString() : null;
        string itemField = s.GetValueOrDefault("itemField")?.ToString()?.Trim() ?? string.Empty;
        // Only the exact string "true" turns this on; any other value, including "True", leaves it
        // off.
        bool continueOnError = s.GetValueOrDefault("continueOnError")?.ToString() == "true";
        // Results are collected unless the setting is exactly "false".
        bool collectResults = s.GetValueOrDefault("collectResults")?.ToString() != "false";
        // Unparsable input means 1 (sequential); parsed values are clamped, so 0 becomes 1 and 20
        // becomes 8.
        int maxConcurrency = int.TryParse(
                s.GetValueOrDefault("maxConcurrency")?.ToString(), out int mc)
            ? Math.Clamp(mc, 1, 8) : 1;
        // Unparsable input means 200 items; parsed values are clamped to 1..1000.
        int maxItems = int.TryParse(
                s.GetValueOrDefault("maxItems")?.ToString(), out int maxI)
            ? Math.Clamp(maxI, 1, 1000) : 200;

        // Missing, non-numeric, zero and negative ids all fail here before any input is read.
        if (!int.TryParse(childIdStr, out int childId) || childId <= 0)
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "ForEach: 'childWorkflowId' is not configured. " +
                "Set it in the node's Inspector panel.");
        }

        // Resolve the upstream array
        object? input = ResolveInput(node, ctx);
        List<object?> items = ExtractArray(input, inputField);

        // An empty or unresolvable array succeeds with zero counts instead of failing, and the
        // child workflow is never loaded.
        if (items.Count == 0)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                results = Array.Empty<object>(),
                succeeded = 0,
                failed = 0,
                total = 0,
                inputField,
            });
        }

        if (items.Count > maxItems)
        {
            Logger.LogWarning(
                "ForEach: array '{Field}' has {Count} items; capped at {Max}.",
                inputField, items.Count, maxItems);
            // Items past the cap are dropped silently apart from the warning; total reports the
            // capped count.
            items = items.Take(maxItems).ToList();
        }

        // Load the child workflow
        string? childJson = await _provider.GetGraphJsonAsync(childId, ct);
        if (childJson is null)
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"ForEach: child workflow #{childId} not found.");
        }

        WorkflowDefinition childDef;
        try
        {
            // The engine is resolved lazily here, after the cheap checks have passed.
            childDef = _engine.Value.ParseWorkflow(childJson);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[automation.forEach] Failed to parse child workflow #{ChildId} for node '{NodeId}'.", childId, node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Unable to parse the child workflow. Check the workflow definition.");
        }

        var results = new List<object?>(items.Count);
        int successCount = 0, failureCount = 0;

        // The depth is raised only around the child runs and restored in finally, so an early
        // return or exception never leaves the counter raised for later runs in this flow.
        _depth.Value = depth + 1;
        try
        {
            if (maxConcurrency <= 1)
            {
                // Sequential execution
                for (int i = 0; i < items.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    var (result, ok) = await RunChildAsync(
                        childDef, childId, items[i], i, itemField, ctx, node.NodeId, ct);

                    // Counts and results are updated before the stop check, so the failing item is
                    // included in the failure response.
                    if (ok) successCount++; else failureCount++;
                    if (collectResults) results.Add(result);

                    if (!ok && !continueOnError)
                    {
                        return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                            $"ForEach: item[{i}] failed and continueOnError=false. " +
                            $"Processed {i + 1}/{items.Count} items.");
                    }
                }
            }
            else
            {
                // Concurrent execution with SemaphoreSlim.
                // Wrapped in `using` so the semaphore and the linked token source
                // are disposed on every exit path (early return, exception, or
                // normal completion).
                using var sem = new SemaphoreSlim(maxConcurrency, maxConcurrency);
                // Cancelling this source stops the remaining siblings without cancelling the
                // caller's token.
                using var failFast = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var runCt = failFast.Token;

                // One task per item starts at once; the semaphore, not the loop, limits how many
                // child runs are in flight.
                var tasks = new Task<(object? result, bool ok, int index)>[items.Count];
                int firstFailureIndex = -1;

                for (int i = 0; i < items.Count; i++)
                {
                    int idx = i;
                    object? item = items[i];
                    tasks[i] = RunParallelItemAsync(sem, childDef, childId, item, idx,
                        itemField, ctx, node.NodeId, continueOnError, failFast, runCt);
                }

                // Every task returns a tuple instead of throwing for failures, so WhenAll waits
                // for all of them, including those cancelled by fail-fast.
                var completed = await Task.WhenAll(tasks);

                // Sort by original index to preserve input order
                foreach (var (result, ok, idx) in completed.OrderBy(t => t.index))
                {
                    if (ok) successCount++; else failureCount++;
                    if (collectResults) results.Add(result);

                    // Sibling items cancelled by fail-fast also count as failures, so failed can
                    // exceed the number of items whose child run actually failed.
                    if (!ok && firstFailureIndex < 0)
                        firstFailureIndex = idx;
                }

                // With fail-fast every item is counted as processed because all tasks completed,
                // either by running or by being cancelled.
                if (failureCount > 0 && !continueOnError)
                {
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                        firstFailureIndex >= 0
                            ? $"ForEach: item[{firstFailureIndex}] failed and continueOnError=false. " +
                              $"Processed {items.Count}/{items.Count} items."
                            : $"ForEach: {failureCount}/{items.Count} items failed and continueOnError=false.");
                }
            }
        }
        finally
        {
            _depth.Value = depth;
        }

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            results    = collectResults ? (object)results : Array.Empty<object>(),
            succeeded  = successCount,
            failed     = failureCount,
            total      = items.Count,
            inputField,
        });
    }

    private async Task<(object? result, bool ok, int index)> RunParallelItemAsync(
        SemaphoreSlim sem,
        WorkflowDefinition childDef,
        int childId,
        object? item,
        int index,
        string itemField,
        ExecutionContext ctx,
        string nodeId,
        bool continueOnError,
        CancellationTokenSource failFast,
        CancellationToken runCt)
    {
        // Acquire with the linked token so that WaitAsync wakes up promptly
        // when failFast is signalled by a sibling — even if no task currently
        // holds the semaphore. A wait cancelled that way yields a "Cancelled"
        // result instead of faulting the whole batch.
        try
        {
            // If the wait is cancelled the semaphore was never taken, so this path returns before
            // the finally that releases it.
            await sem.WaitAsync(runCt);
        }
        catch (OperationCanceledException) when (failFast.IsCancellationRequested)
        {
            return (new { index, item, result = (object?)null, state = "Cancelled", error = "Cancelled after a sibling item failed." }, false, index);
        }
        try
        {
            var (r, ok) = await RunChildAsync(childDef, childId, item, index, itemField, ctx, nodeId, runCt);
            // Only the first failure matters; later calls to Cancel on an already cancelled source
            // have no further effect.
            if (!ok && !continueOnError)
                failFast.Cancel();
            return (r, ok, index);
        }
        catch (OperationCanceledException) when (failFast.IsCancellationRequested)
        {
            // Another item failed and fail-fast kicked in
            return (new { index, item, result = (object?)null, state = "Cancelled", error = "Cancelled after a sibling item failed." }, false, index);
        }
        finally
        {
            // Reached only after a successful wait, which keeps acquire and release counts equal.
            sem.Release();
        }
    }

    // ── Child execution ───────────────────────────────────────────────

    /// <summary>
    /// Runs the child workflow for a single item.
    /// Returns a result summary and a success flag.
    /// </summary>
    private async Task<(object? result, bool ok)> RunChildAsync(
        WorkflowDefinition childDef,
        int childId,
        object? item,
        int index,
        string itemField,
        ExecutionContext parentCtx,
        string nodeId,
        CancellationToken ct)
    {
        // Build seed data: wrap the item under a named field if itemField is set,
        // otherwise pass the item directly as the seed.
        object? seedData;
        // For example, with itemField "file" the item x becomes the seed { "file": x }.
        if (!string.IsNullOrWhiteSpace(itemField))
        {
            var wrapped = new Dictionary<string, object?>();
            wrapped[itemField] = item;
            seedData = wrapped;
        }
        else
        {
            seedData = item;
        }

        try
        {
            // A single attempt per item; the idempotency key is unique per item, for example
            // "r1:forEach:n3:4" for item 4.
            var childCtx = await _engine.Value.RunAsync(
                childDef,
                seedData,
                new ExecutionPolicy
                {
                    Retry = new RetryPolicy { MaxAttempts = 1 },
                    Mode = parentCtx.ExecutionMode,
                },
                idempotencyKey: $"{parentCtx.RunId}:forEach:{nodeId}:{index}",
                ct);

            // Take the last node's output as the item result
            object? itemResult = childCtx.NodeOutputs.Count > 0
                ? childCtx.NodeOutputs.Values.LastOrDefault()
                : null;

            var outcome = new
            {
                index,
                item,
                result = itemResult,
                state  = childCtx.State.ToString(),
                error  = (string?)null,
            };

            // Any state other than Completed counts as a failure even when no exception was
            // thrown.
            return (outcome, childCtx.State == WorkflowRunState.Completed);
        }
        catch (Exception ex)
        {
            // Exception details stay in the log; the per-item result carries only a generic
            // message.
            Logger.LogWarning(ex, "ForEach: child workflow #{Id} failed for item[{Index}].", childId, index);
            return (new
            {
                index,
                item,
                result = (object?)null,
                state  = "Failed",
                error  = "Child workflow failed. Check the child workflow logs for details.",
            }, false);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Extracts an array from the input value using the given dot-delimited field path.
    /// Non-string input is serialized with camelCase naming so camelCase paths from
    /// upstream nodes (e.g. "files") resolve even when the original model type defines
    /// those properties in PascalCase (e.g. "Files").
    /// </summary>
    private List<object?> ExtractArray(object? input, string fieldPath)
    {
        // Null input, a missing path segment, a non-array target and unparsable JSON all give an
        // empty list, which the caller reports as success with zero items.
        if (input is null) return new();

        try
        {
            // String input is parsed as JSON text, not serialized as a JSON string literal.
            string json = input as string ?? JsonSerializer.Serialize(input, _jsonOpts);
            using var doc = JsonDocument.Parse(json);
            JsonElement el = doc.RootElement;

            // Navigate every segment of the path.
            foreach (string seg in fieldPath.Split('.'))
            {
                if (el.ValueKind != JsonValueKind.Object) return new();
                if (!el.TryGetProperty(seg, out el)) return new();
            }

            if (el.ValueKind != JsonValueKind.Array) return new();

            // Each element is cloned because the document is disposed when this method returns.
            return el.EnumerateArray()
                     .Select(e => (object?)e.Clone())
                     .ToList();
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.forEach] Input collection parse failed — returning empty list.");
            return new();
        }
    }
}
