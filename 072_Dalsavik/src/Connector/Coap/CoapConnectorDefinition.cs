/*
 * Describes the "coap" connector: its display metadata and three capabilities, discover, get and
 * put, each with the settings form a user fills in. The CoAP executors read these same setting
 * names from node.Settings. Their fallbacks repeat the defaults given here: port 5683, and a
 * timeout of 3000 ms, or 5000 ms for put. A changed default has to be changed in both places. Put
 * is the only capability that writes to a device, and the only one marked Review rather than Safe.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Coap;

/// <summary>
/// Defines the CoAP connector and its capabilities.
/// CoAP (Constrained Application Protocol) is a compact REST protocol over UDP,
/// commonly used as an alternative to MQTT for constrained IoT networks.
/// </summary>
public sealed class CoapConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The discover, get and put executors each return this same "coap" string as ConnectorId, and
    /// the CapabilityId listed below.
    /// </summary>
    public override string ConnectorId => "coap";
    public override string DisplayName => "CoAP";
    public override string Icon => "📦";
    public override string Color => "#84cc16";
    public override string Description =>
        "Communicate with CoAP (Constrained Application Protocol) IoT devices over UDP.";

    /// <summary>
    /// This is expression-bodied with a collection expression, so every read of Capabilities builds
    /// new contract, setting and option objects rather than returning one shared list.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // The three capability ids, discover, get and put, are the executors' CapabilityId
            // values. Setting names such as host, port, path, payload, contentType and timeoutMs
            // are the keys those executors look up. The numbers 0, 50 and 60 in the content-format
            // labels are the Content-Format codes the put executor sends.
            CapabilityId   = "discover",
            DisplayName    = "Discover Resources",
            Icon           = "🔍",
            Color          = "#84cc16",
            Category       = "action",
            CapabilityType = CapabilityType.DeviceAction,
            SecurityLevel  = SecurityLevel.Safe,
            HasInput       = true,
            HasOutput      = true,
            Description    = "Fetches /.well-known/core to enumerate available resources on a CoAP device.",
            Settings =
            [
                new() { Name = "host",      Label = "Device Host / IP", Type = "text",   Required = true, Placeholder = "192.168.1.50" },
                new() { Name = "port",      Label = "CoAP Port",        Type = "number", DefaultValue = "5683" },
                new() { Name = "timeoutMs", Label = "Timeout (ms)",     Type = "number", DefaultValue = "3000" },
            ]
        },
        new()
        {
            CapabilityId   = "get",
            DisplayName    = "CoAP GET",
            Icon           = "📥",
            Color          = "#65a30d",
            Category       = "action",
            CapabilityType = CapabilityType.DeviceAction,
            SecurityLevel  = SecurityLevel.Safe,
            HasInput       = true,
            HasOutput      = true,
            Description    = "Sends a CoAP GET request to read a resource value.",
            Settings =
            [
                new() { Name = "host",      Label = "Device Host / IP", Type = "text",     Required = true, Placeholder = "192.168.1.50" },
                new() { Name = "port",      Label = "CoAP Port",        Type = "number",   DefaultValue = "5683" },
                new() { Name = "path",      Label = "Resource Path",    Type = "text",     Required = true, Placeholder = "/sensors/temperature" },
                new() { Name = "timeoutMs", Label = "Timeout (ms)",     Type = "number",   DefaultValue = "3000" },
            ]
        },
        new()
        {
            CapabilityId   = "put",
            DisplayName    = "CoAP PUT",
            Icon           = "✏",
            Color          = "#eab308",
            Category       = "action",
            CapabilityType = CapabilityType.DeviceAction,
            SecurityLevel  = SecurityLevel.Review,
            HasInput       = true,
            HasOutput      = true,
            Description    = "Sends a CoAP PUT request to update a resource value.",
            Settings =
            [
                new() { Name = "host",        Label = "Device Host / IP", Type = "text",     Required = true, Placeholder = "192.168.1.50" },
                new() { Name = "port",        Label = "CoAP Port",        Type = "number",   DefaultValue = "5683" },
                new() { Name = "path",        Label = "Resource Path",    Type = "text",     Required = true,  Placeholder = "/actuators/led" },
                new() { Name = "payload",     Label = "Payload",          Type = "textarea", Placeholder = "1" },
                new() { Name = "contentType", Label = "Content-Format",   Type = "select",   DefaultValue = "text/plain",
                    Options =
                    [
                        new() { Value = "text/plain",        Label = "text/plain (0)"     },
                        new() { Value = "application/json",  Label = "application/json (50)" },
                        new() { Value = "application/cbor",  Label = "application/cbor (60)" },
                    ]
                },
                new() { Name = "timeoutMs",   Label = "Timeout (ms)",     Type = "number",   DefaultValue = "5000" },
            ]
        },
    ];
}
