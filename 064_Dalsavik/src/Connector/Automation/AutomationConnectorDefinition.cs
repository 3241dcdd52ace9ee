/*
 * Describes the automation connector by overriding the base connector definition's properties with
 * fixed identifier, display, styling and description values, and declares it able to run in the
 * cloud.
 */
#nullable enable
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Automation;

public partial class AutomationConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "automation";
    public override string DisplayName => "Automation";
    public override string Icon => "⚙";
    public override string Color => "#b45309";
    public override string Description =>
        "Conditions, transforms, alerts, delays, and logging nodes for deterministic automation workflows.";
    /// <summary>
    /// Returns true unconditionally, so every instance reports cloud support.
    /// </summary>
    public override bool SupportsCloudExecution => true;
}
