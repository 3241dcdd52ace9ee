/*
 * Keeps running statistics of a number taken from each step input and returns the count, sum, min,
 * max, average and last value after every execution. ExecuteAsync reads the settings and extracts
 * the number through ExtractNumber. It then finds or creates the AggState for the workflow and
 * node in a process-wide dictionary, updates it under that state's own lock, and can clear it
 * after a set count. EvictQuarterOfStates trims the dictionary once it passes MaxStates, so
 * accumulated totals can disappear between executions.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Automation executor for '<c>aggregator</c>' — accumulates numeric values over multiple executions and emits
/// running totals, averages, min and max.
/// </summary>
public sealed class AggregatorExecutor : CapabilityExecutor
{
    // Bounded so workflows running forever with fresh node IDs cannot grow this dictionary without limit.
    // When the cap is exceeded, a quarter of the entries are evicted in a single pass.
    private const int MaxStates = 5_000;

    /// <summary>
    /// Static, so totals persist across executions for the life of the process; keys have the form
    /// "workflowId:nodeId".
    /// </summary>
    private static readonly ConcurrentDictionary<string, AggState> _states = new();

    /// <inheritdoc/>
    public override string ConnectorId => "automation";

    /// <inheritdoc/>
    public override string CapabilityId => "aggregator";

    /// <inheritdoc/>
    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        Dictionary<string, object?> settings = node.Settings;
        string fieldPath = settings.GetValueOrDefault("fieldPath")?.ToString() ?? string.Empty;
        // A missing, non-numeric, zero or negative resetAfter yields 0, which turns resetting off.
        int resetAfter = int.TryParse(settings.GetValueOrDefault("resetAfter")?.ToString(), out int ra) && ra > 0 ? ra : 0;

        object? input = ResolveInput(node, ctx);

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // A dry run returns zeroed figures and never reads or changes the stored state.
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { count = 0, sum = 0, min = 0, max = 0, avg = 0, last = 0, fieldPath, dryRun = true, input }));
        }

        double? raw = ExtractNumber(input, fieldPath);
        if (raw == null)
        {
            // A non-numeric input still returns Ok with an error field instead of failing the
            // step, and it is not counted.
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { error = "Could not extract numeric value", fieldPath, input }));
        }

        if (_states.Count > MaxStates)
        {
            EvictQuarterOfStates();
        }

        string stateKey = $"{ctx.WorkflowId}:{node.NodeId}";
        // Under contention GetOrAdd may build more than one AggState, but only one is stored, and
        // every update goes through that instance's lock.
        AggState state = _states.GetOrAdd(stateKey, _ => new AggState());
        lock (state.Lock)
        {
            state.Count++;
            state.Sum += raw.Value;
            // Min and Max start at the extreme doubles, so the first value sets both; a first
            // value of 7 gives min 7 and max 7.
            if (raw.Value < state.Min)
            {
                state.Min = raw.Value;
            }

            if (raw.Value > state.Max)
            {
                state.Max = raw.Value;
            }

            state.Last = raw.Value;
            // The snapshot is taken before any reset, so it includes the triggering value; with
            // resetAfter 3 and values 2, 4 and 6, the third call returns count 3, sum 12 and avg
            // 4, and the fourth call starts again from count 1.
            var result = new
            {
                count = state.Count,
                sum = state.Sum,
                min = state.Min,
                max = state.Max,
                avg = state.Sum / state.Count,
                last = state.Last,
                fieldPath,
                input = input,
            };

            if (resetAfter > 0 && state.Count >= resetAfter)
            {
                state.Reset();
            }

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result));
        }
    }

    /// <summary>
    /// Returns the number at fieldPath inside the input, or null when the input is null, a path
    /// step is missing, the value is not numeric, or the JSON does not parse.
    /// </summary>
    private double? ExtractNumber(object? input, string fieldPath)
    {
        if (input == null)
        {
            return null;
        }

        try
        {
            // A string input is parsed as JSON text itself, so "42" reads as a number, while plain
            // non-JSON text throws and ends as null.
            string json = input is string s ? s : JsonSerializer.Serialize(input);
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement el = doc.RootElement;
            if (!string.IsNullOrEmpty(fieldPath))
            {
                // Each dot-separated part must name a property of an object; for example,
                // "reading.value" on {"reading":{"value":3.5}} yields 3.5.
                foreach (string part in fieldPath.Split('.'))
                {
                    if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(part, out JsonElement child))
                    {
                        el = child;
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out double d))
            {
                return d;
            }

            // Fallback for numbers stored as JSON strings, e.g. "\"42.5\"" becomes 42.5.
            if (double.TryParse(el.GetRawText().Trim('"'), System.Globalization.CultureInfo.InvariantCulture, out double d2))
            {
                return d2;
            }
        }
        catch (JsonException jex)
        {
            // Parse failures are logged only at debug level and fall through to null.
            Logger.LogDebug(jex, "[automation.aggregator] Numeric field parse failed.");
        }

        return null;
    }

    /// <summary>
    /// Removes a quarter of the tracked aggregation states in a single O(n) pass, keeping the dictionary below the cap.
    /// </summary>
    private static void EvictQuarterOfStates()
    {
        // With 5,001 entries, 1,250 are removed; which keys go depends on the dictionary's
        // enumeration order, and a removed node starts again from zero.
        int toRemove = _states.Count / 4;
        // The keys are copied to a list before removal begins.
        foreach (string key in _states.Keys.Take(toRemove).ToList())
        {
            _states.TryRemove(key, out _);
        }
    }

    private sealed class AggState
    {
        /// <summary>
        /// A lock per state lets different nodes update at the same time while keeping each node's
        /// fields consistent.
        /// </summary>
        public readonly object Lock = new();
        public int Count;
        public double Sum;
        public double Min = double.MaxValue;
        public double Max = double.MinValue;
        public double Last;

        public void Reset()
        {
            this.Count = 0;
            this.Sum = 0;
            this.Min = double.MaxValue;
            this.Max = double.MinValue;
            this.Last = 0;
        }
    }
}
