/*
 * Declares the cloud parse executor; it has no override, so the base ExecuteAsync routes every
 * call to ExecuteParseAsync.
 */
using Dalsavik.Connectors.Excel;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Excel
{
    public sealed class ExcelCloudParseExecutor : ExcelStreamExecutorBase
    {
        public override string ConnectorId => "excelCloud";
        public override string CapabilityId => "parse";
    }
}
