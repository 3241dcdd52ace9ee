/*
 * Shared step logic for the sound-alert capabilities. It reads alertType, message and repeat from
 * the settings, using the subclass's default type when alertType is missing, and returns them with
 * a UTC timestamp and the resolved input. No sound is played here, and dry runs behave the same as
 * real runs.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.Automation
{
    public abstract class SoundAlertExecutorBase : CapabilityExecutor
    {
        public override string ConnectorId => "automation";
        protected virtual string DefaultAlertType => "info";
        public override Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance? device,
            Core.Engine.ExecutionContext ctx, CancellationToken ct)
        {
            var s = node.Settings;
            var alertType = s.GetValueOrDefault("alertType")?.ToString() ?? DefaultAlertType;
            var message   = s.GetValueOrDefault("message")?.ToString() ?? "";
            // A missing, non-numeric, zero or negative repeat becomes 1.
            var repeat    = int.TryParse(s.GetValueOrDefault("repeat")?.ToString(), out var r) && r > 0 ? r : 1;
            var input     = ResolveInput(node, ctx);
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { alertType, message, repeat, playedAt = DateTime.UtcNow, input }));
        }
    }
}
