/*
 * Registers a Modbus TCP device connector with the platform by publishing its identity, display
 * metadata and three capability contracts: a combined read/write request, a unit-ID scan on one
 * host, and a one-register connection test. Each contract lists the settings a node can carry,
 * with their types, defaults and select options. The executors look these settings up by the same
 * names. Every capability is marked not cloud compatible, and the connector as a whole reports no
 * cloud execution support, so these actions are meant to run on the local runtime.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ModbusTcp;

public sealed class ModbusTcpConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Every executor in the other files returns this same "modbusTcp" string, which is how each
    /// one is tied to this definition.
    /// </summary>
    public override string ConnectorId => "modbusTcp";

    public override string DisplayName => "Modbus TCP";

    public override string Icon => "⚙";

    public override string Color => "#0d9488";

    public override string Description =>
        "Read and write PLC registers and coils over Modbus TCP (port 502). On-prem / runtime only.";

    /// <summary>
    /// This connector-level flag is false, and CloudCompatible is also false on each of the three
    /// capabilities below.
    /// </summary>
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// Because the property is expression-bodied, a fresh list of contracts and settings is built
    /// on every read, so callers cannot change a shared instance.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // "request" matches ModbusTcpRequestExecutor.CapabilityId. It is marked Restricted,
            // unlike the two Safe probes below, because its operation list includes writes.
            CapabilityId = "request",
            DisplayName = "Modbus TCP Request",
            Icon = "⚙",
            Color = Color,
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Restricted,
            HasInput = true,
            HasOutput = true,
            CloudCompatible = false,
            Description =
                "Single Modbus TCP node: select read or write operation, memory area, address, and values.",
            SupportedProtocols = ["modbus"],
            SupportedCapabilities = ["read_sensor", "telemetry_stream"],
            Settings =
            [
                new SettingDefinition { Name = "host", Label = "IP Address / Host", Type = "text", Required = true, Placeholder = "192.168.1.10" },
                new SettingDefinition { Name = "port", Label = "Port", Type = "number", DefaultValue = "502" },
                new SettingDefinition { Name = "unitId", Label = "Unit ID / Slave ID", Type = "number", DefaultValue = "1" },
                new SettingDefinition { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "3000" },
                new SettingDefinition
                {
                    Name = "endianness",
                    Label = "Register Byte Order",
                    Type = "select",
                    DefaultValue = "bigEndian",
                    Options =
                    [
                        new SettingOption { Value = "bigEndian", Label = "Big-endian (Modbus standard)" },
                        new SettingOption { Value = "littleEndian", Label = "Little-endian" }
                    ]
                },
                new SettingDefinition
                {
                    Name = "operation",
                    Label = "Operation",
                    Type = "select",
                    DefaultValue = "readHoldingRegisters",
                    Options =
                    [
                        new SettingOption { Value = "readCoils", Label = "Read coils (0xxxx / FC1)" },
                        new SettingOption { Value = "readDiscreteInputs", Label = "Read discrete inputs (1xxxx / FC2)" },
                        new SettingOption { Value = "readHoldingRegisters", Label = "Read holding registers (4xxxx / FC3)" },
                        new SettingOption { Value = "readInputRegisters", Label = "Read input registers (3xxxx / FC4)" },
                        new SettingOption { Value = "writeSingleCoil", Label = "Write single coil (FC5)" },
                        new SettingOption { Value = "writeSingleRegister", Label = "Write single register (FC6)" },
                        new SettingOption { Value = "writeMultipleRegisters", Label = "Write multiple registers (FC16)" }
                    ]
                },
                new SettingDefinition { Name = "startAddress", Label = "Start Address", Type = "number", Required = true, Placeholder = "0 or 40001" },
                new SettingDefinition { Name = "count", Label = "Count (reads)", Type = "number", DefaultValue = "1" },
                new SettingDefinition
                {
                    Name = "dataType",
                    Label = "Decode As (register reads)",
                    Type = "select",
                    DefaultValue = "raw",
                    Options =
                    [
                        new SettingOption { Value = "raw", Label = "Raw register array" },
                        new SettingOption { Value = "uint16", Label = "UInt16" },
                        new SettingOption { Value = "int16", Label = "Int16" },
                        new SettingOption { Value = "uint32", Label = "UInt32 (2 registers)" },
                        new SettingOption { Value = "int32", Label = "Int32 (2 registers)" },
                        new SettingOption { Value = "float32", Label = "Float32 (2 registers)" }
                    ]
                },
                new SettingDefinition
                {
                    Name = "wordOrder",
                    Label = "32-bit Word Order",
                    Type = "select",
                    DefaultValue = "bigEndian",
                    Options =
                    [
                        new SettingOption { Value = "bigEndian", Label = "AB CD (big-endian)" },
                        new SettingOption { Value = "littleEndian", Label = "BA DC (little-endian)" },
                        new SettingOption { Value = "wordSwap", Label = "CD AB (word-swapped)" }
                    ]
                },
                new SettingDefinition { Name = "writeValue", Label = "Write Value", Type = "text", Placeholder = "true/false or 0–65535" },
                new SettingDefinition { Name = "writeValues", Label = "Write Values (FC16)", Type = "text", Placeholder = "100,200,300" }
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "discoverSlaves",
            DisplayName = "Discover Modbus Slaves",
            Icon = "🔍",
            Color = Color,
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = false,
            HasOutput = true,
            CloudCompatible = false,
            Description =
                "Scan unit IDs on a known Modbus TCP host (FC3 probe). " +
                "Subnet-wide host discovery stays in the Discovery panel.",
            SupportedProtocols = ["modbus"],
            Settings =
            [
                new SettingDefinition { Name = "host", Label = "IP Address / Host", Type = "text", Required = true, Placeholder = "192.168.1.10" },
                new SettingDefinition { Name = "port", Label = "Port", Type = "number", DefaultValue = "502" },
                new SettingDefinition { Name = "unitIdStart", Label = "Unit ID start", Type = "number", DefaultValue = "1" },
                new SettingDefinition { Name = "unitIdEnd", Label = "Unit ID end", Type = "number", DefaultValue = "32" },
                new SettingDefinition { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "2000" }
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "testConnection",
            DisplayName = "Test Modbus Connection",
            Icon = "✅",
            Color = Color,
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = false,
            HasOutput = true,
            CloudCompatible = false,
            Description = "Protocol-level Modbus TCP test (FC3) for a host and unit ID.",
            SupportedProtocols = ["modbus"],
            Settings =
            [
                new SettingDefinition { Name = "host", Label = "IP Address / Host", Type = "text", Required = true, Placeholder = "192.168.1.10" },
                new SettingDefinition { Name = "port", Label = "Port", Type = "number", DefaultValue = "502" },
                new SettingDefinition { Name = "unitId", Label = "Unit ID / Slave ID", Type = "number", DefaultValue = "1" },
                new SettingDefinition { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "2000" },
                new SettingDefinition { Name = "probeRegisterAddress", Label = "Probe register address", Type = "number", DefaultValue = "0" }
            ]
        }
    ];
}
