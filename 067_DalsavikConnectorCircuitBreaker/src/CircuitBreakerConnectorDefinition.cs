/*
 * Describes the circuit breaker connector and its two capabilities: guard, which checks a named
 * circuit before a step runs, and recordResult, which feeds the step's success or failure back
 * into that circuit. The setting names declared here are the keys the executors read from node
 * settings. The defaults of 5 and 30 match the fallbacks the executors use when a value is missing
 * or not an integer. The pair works together when a guard precedes the risky step and a
 * recordResult follows it with the same key, since both resolve the same shared record.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.CircuitBreaker;

/// <summary>
/// Holds metadata only; the circuit logic lives in the guard and recordResult executors and the
/// shared store.
/// </summary>
public sealed class CircuitBreakerConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This is the same string that both executors report as their ConnectorId.
    /// </summary>
    public override string ConnectorId => "circuitBreaker";
    public override string DisplayName => "Circuit Breaker";
    public override string Icon => "⚡";
    public override string Color => "#dc2626";
    public override string Description => "Guards workflow steps against repeatedly calling an unstable endpoint.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The property is expression-bodied, so a fresh list and fresh contracts are built on every
    /// read.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // The capability is marked not side-effect free, which is consistent with its
            // executor: checking can change shared state, because an Open circuit whose open
            // duration has elapsed is switched to HalfOpen.
            CapabilityId = "guard",
            DisplayName = "Circuit Guard",
            Icon = "🛡️",
            Color = "#dc2626",
            Category = "flow-control",
            CapabilityType = CapabilityType.Condition,
            SecurityLevel = SecurityLevel.Read,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = true,
            Description = "Blocks execution when the named circuit is open; allows it through otherwise.",
            Settings =
            [
                new SettingDefinition { Name = "key", Label = "Circuit Key", Type = "text", Required = true },
                new SettingDefinition { Name = "failureThreshold", Label = "Failure Threshold", Type = "number", DefaultValue = "5" },
                new SettingDefinition { Name = "openDurationSeconds", Label = "Open Duration (seconds)", Type = "number", DefaultValue = "30" }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["allowed"] = "boolean — whether the call is allowed to proceed",
                ["state"] = "string — Closed, Open, or HalfOpen",
                ["failureCount"] = "number — current consecutive failure count",
                ["ok"] = "boolean — success flag"
            }
        },
        new()
        {
            CapabilityId = "recordResult",
            DisplayName = "Record Result",
            Icon = "📊",
            Color = "#dc2626",
            Category = "flow-control",
            CapabilityType = CapabilityType.Condition,
            SecurityLevel = SecurityLevel.Read,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = true,
            Description = "Reports the outcome of a guarded call back to the circuit, updating its state.",
            Settings =
            [
                new SettingDefinition { Name = "key", Label = "Circuit Key", Type = "text", Required = true },
                new SettingDefinition { Name = "outcome", Label = "Outcome", Type = "select", Required = true,
                    Options =
                    [
                        new SettingOption { Value = "success", Label = "Success" },
                        new SettingOption { Value = "failure", Label = "Failure" }
                    ] },
                new SettingDefinition { Name = "failureThreshold", Label = "Failure Threshold", Type = "number", DefaultValue = "5" }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["state"] = "string — Closed, Open, or HalfOpen after recording",
                ["failureCount"] = "number — current consecutive failure count",
                ["ok"] = "boolean — success flag"
            }
        }
    ];
}
