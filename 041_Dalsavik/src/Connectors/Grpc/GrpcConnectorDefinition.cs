/*
 * Describes the gRPC connector to the platform as a single "call" capability. Its setting names
 * are the keys GrpcCallExecutor reads, so renaming a setting here means renaming the matching key
 * there. The definition declares only metadata, such as labels, defaults, security level and
 * output schema, and contains no call logic.
 */
namespace Dalsavik.Connectors.Grpc;

using Dalsavik.Core.Connectors;

public sealed class GrpcConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Matches GrpcCallExecutor.ConnectorId, just as the capability id "call" below matches its
    /// CapabilityId.
    /// </summary>
    public override string ConnectorId => "grpc";
    public override string DisplayName => "gRPC";
    public override string Icon => "⚙️";
    public override string Color => "#2b6cb0";
    public override string Description => "Call a unary gRPC method on a remote service.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The output schema lists response and ok, both set by the executor's success outcome. ok is
    /// always true there, because every failure returns StepOutcome.Fail instead.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // IsSideEffectFree false and SecurityLevel.Network below describe an outbound call to
            // a remote server whose effects are not visible locally.
            CapabilityId = "call",
            DisplayName = "gRPC Call",
            Icon = "⚙️",
            Color = "#2b6cb0",
            Category = "integration",
            CapabilityType = CapabilityType.ExternalIo,
            SecurityLevel = SecurityLevel.Network,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = true,
            Description = "Invokes a unary gRPC method (service + method) on a host:port endpoint.",
            Settings =
            [
                new SettingDefinition
                {
                    // Marking endpoint, service and method as Required affects the settings form
                    // only, and the executor still checks each one itself at run time.
                    // requestPayload defaults to "{}" and useTls to "true", which match the
                    // fallbacks the executor applies.
                    Name = "endpoint",
                    Label = "Endpoint (host:port)",
                    Type = "text",
                    Required = true
                },
                new SettingDefinition
                {
                    Name = "service",
                    Label = "Service Name",
                    Type = "text",
                    Required = true
                },
                new SettingDefinition
                {
                    Name = "method",
                    Label = "Method Name",
                    Type = "text",
                    Required = true
                },
                new SettingDefinition
                {
                    Name = "requestPayload",
                    Label = "Request (JSON)",
                    Type = "textarea",
                    DefaultValue = "{}"
                },
                new SettingDefinition
                {
                    Name = "metadata",
                    Label = "Metadata (JSON)",
                    Type = "textarea"
                },
                new SettingDefinition
                {
                    Name = "useTls",
                    Label = "Use TLS",
                    Type = "toggle",
                    DefaultValue = "true"
                }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["response"] = "object — deserialized gRPC response message",
                ["ok"] = "boolean — success flag"
            }
        }
    ];
}
