/*
 * Gives the automation connector definition an empty parameterless constructor.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Automation;

public partial class AutomationConnectorDefinition : DeviceConnectorDefinition {
    public AutomationConnectorDefinition() {
    }
}
