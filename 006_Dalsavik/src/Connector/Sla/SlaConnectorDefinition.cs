/*
 * Describes the SLA connector to the platform: its identity, its display metadata and three
 * capability contracts for starting, checking and escalating a timer. Each contract lists the
 * settings a node edits and the output fields its executor returns, so these strings must stay in
 * step with the executors' setting names and output members. No timer state is kept anywhere. The
 * deadline that startTimer produces has to be carried through the workflow and fed back into
 * checkTimer's deadline setting.
 */
using Dalsavik.Core.Connectors;
namespace Dalsavik.Connector.Sla;
/// <summary>
/// SLA / Escalation Timer — computes deadlines and breach status for a ticket,
/// approval, or ops item passing through the workflow. No third-party
/// dependency; does not persist state itself.
/// </summary>
public sealed class SlaConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This is the same "sla" value that every executor of this connector returns as its
    /// ConnectorId.
    /// </summary>
    public override string ConnectorId => "sla";
    public override string DisplayName => "SLA / Escalation Timer";
    public override string Icon => "⏱️";
    public override string Color => "#E67E22";
    public override string Description => "Computes SLA deadlines and breach/escalation status for a ticket, approval, or ops item passing through the workflow.";
    /// <summary>
    /// This fits the executors, which only read node settings and the clock and call no outside
    /// service.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The array is built anew on each read, and its CapabilityId values match the executors' own.
    /// The autoEscalate default of "true" for checkTimer lines up with its executor, which treats
    /// any value other than the exact string "false", unset included, as on. The Required
    /// escalateTo for escalateTimer is also enforced at run time, because that executor fails on
    /// blank input.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new CapabilityContract[]
    {
        new CapabilityContract
        {
            // durationMinutes is marked Required here, and the executor also fails on text, zero
            // or negative values. entityId and escalateTo are optional and come back as empty
            // strings when unset.
            CapabilityId = "startTimer", DisplayName = "Start SLA Timer", Icon = "▶️", Color = "#E67E22", Category = "business",
            CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Read,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = true,
            Description = "Computes an SLA deadline from a start time + duration. No storage — pass the deadline downstream (variable, ticket field, DB row) to track it.",
            Settings = new SettingDefinition[]
            {
                new() { Name = "entityId", Label = "Entity ID", Type = "text" },
                new() { Name = "durationMinutes", Label = "Duration (minutes)", Type = "number", Required = true },
                new() { Name = "escalateTo", Label = "Escalate To", Type = "text" }
            },
            OutputsSchema = new Dictionary<string, object?> { ["ok"] = "boolean — success flag", ["entityId"] = "string — passthrough of the entity this timer belongs to", ["startedAt"] = "string — ISO timestamp, now", ["deadline"] = "string — ISO timestamp, startedAt + durationMinutes", ["escalateTo"] = "string — passthrough of the configured escalation target", ["status"] = "string — running" }
        },
        new CapabilityContract
        {
            CapabilityId = "checkTimer", DisplayName = "Check SLA Timer", Icon = "🔍", Color = "#E67E22", Category = "business",
            CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Read,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = true,
            Description = "Compares a deadline (from a prior node, variable, or external record) against now. No storage — the deadline is supplied each run.",
            Settings = new SettingDefinition[]
            {
                new() { Name = "deadline", Label = "Deadline (ISO)", Type = "text", Required = true },
                new() { Name = "autoEscalate", Label = "Auto Escalate", Type = "toggle", DefaultValue = "true" }
            },
            OutputsSchema = new Dictionary<string, object?> { ["ok"] = "boolean — success flag", ["status"] = "string — running | breached | escalated", ["remainingMinutes"] = "number — minutes left, negative if overdue" }
        },
        new CapabilityContract
        {
            CapabilityId = "escalateTimer", DisplayName = "Escalate SLA Timer", Icon = "⚠️", Color = "#E67E22", Category = "business",
            CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Read,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = true,
            Description = "Formats an escalation payload (target + reason) to hand off to a messaging/ticketing node. No storage.",
            Settings = new SettingDefinition[]
            {
                new() { Name = "escalateTo", Label = "Escalate To", Type = "text", Required = true },
                new() { Name = "reason", Label = "Reason", Type = "text" }
            },
            OutputsSchema = new Dictionary<string, object?> { ["ok"] = "boolean — success flag", ["status"] = "string — escalated", ["escalateTo"] = "string — escalation target", ["reason"] = "string — passthrough reason" }
        }
    };
}
