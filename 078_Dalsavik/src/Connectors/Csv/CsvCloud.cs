using Dalsavik.Core.Connectors;
using System.Linq;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Csv
{
    /// <summary>
    /// Parses CSV stream content for the cloud connector.
    /// </summary>
    public sealed class CsvCloudParseExecutor : Dalsavik.Connector.Csv.CsvStreamExecutorBase
    {
        /// <summary>
        /// Keeps the base ExecuteAsync, which routes to the parse path. The ids must match the
        /// cloud definition's "csvCloud" and "parse" entries.
        /// </summary>
        public override string ConnectorId  => "csvCloud";
        public override string CapabilityId => "parse";
    }
}

namespace Dalsavik.Connector.Csv
{
    /// <summary>
    /// Generates CSV from pipeline input for the cloud connector.
    /// </summary>
    public sealed class CsvCloudGenerateExecutor : CsvStreamExecutorBase
    {
        public override string ConnectorId  => "csvCloud";
        public override string CapabilityId => "generate";

        /// <summary>
        /// Without this override the base would run the parse path for a generate node.
        /// </summary>
        public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
            Core.Engine.ExecutionContext ctx, CancellationToken ct)
            => ExecuteGenerateAsync(node, ctx);
    }
}
