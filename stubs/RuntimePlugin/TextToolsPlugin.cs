// Stands in for a customer's custom connector plugin, the kind dropped into the Runtime's
// plugins/custom folder: one connector ("textTools") with one capability ("reverse") that returns
// the reversed text of its "text" setting.
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Stubs.RuntimePlugin;

public sealed class TextToolsConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "textTools";
    public override string DisplayName => "Text Tools (plugin)";
    public override string Icon => "🔤";
    public override string Color => "#0ea5e9";
    public override string Description => "Custom plugin: small text operations.";

    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            CapabilityId = "reverse",
            DisplayName = "Reverse Text",
            Description = "Returns the text setting reversed.",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = true,
            HasOutput = true,
            Settings = [new SettingDefinition { Name = "text", Label = "Text", Type = "text", Required = true }],
        },
    ];
}

public sealed class ReverseTextExecutor : CapabilityExecutor
{
    public override string ConnectorId => "textTools";
    public override string CapabilityId => "reverse";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var text = node.Settings.GetValueOrDefault("text")?.ToString() ?? "";
        if (text.Length == 0)
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Text is required."));
        var chars = text.ToCharArray();
        Array.Reverse(chars);
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { reversed = new string(chars) }));
    }
}
