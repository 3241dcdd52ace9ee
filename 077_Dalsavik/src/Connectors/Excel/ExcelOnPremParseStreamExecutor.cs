/*
 * Binds the "excel" connector's parse capability to the base class's default ExecuteAsync, which
 * parses.
 */
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Excel
{
    public sealed class ExcelOnPremParseStreamExecutor : ExcelStreamExecutorBase
    {
        public override string ConnectorId => "excel";
        public override string CapabilityId => "parse";
    }
}
