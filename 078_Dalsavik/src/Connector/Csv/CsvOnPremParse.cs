/*
 * Binds the stream parse and generate logic of CsvStreamExecutorBase to the on-premises csv
 * connector; the parse executor keeps the base ExecuteAsync.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Csv;

public sealed class CsvOnPremParseStreamExecutor : CsvStreamExecutorBase
{
    public override string ConnectorId  => "csv";
    public override string CapabilityId => "parse";
}

public sealed class CsvOnPremGenerateStreamExecutor : CsvStreamExecutorBase
{
    public override string ConnectorId  => "csv";
    public override string CapabilityId => "generate";

    /// <summary>
    /// Overrides the base default, which parses, so that this executor generates instead.
    /// </summary>
    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        Core.Engine.ExecutionContext ctx, CancellationToken ct)
        => ExecuteGenerateAsync(node, ctx);
}
