/*
 * Declares the serial bus connector: its identity, display metadata and a single request
 * capability with its list of settings. The setting names and option values are the keys and
 * strings that SerialBusClientHelper.Parse reads, so renaming one here without changing the parser
 * leaves that setting at its parser default. Cloud execution is switched off both for the
 * connector and for the capability.
 */
namespace Dalsavik.Connector.SerialBus;

using Dalsavik.Core.Connectors;

/// <summary>
/// Holds metadata only; reading and writing happen in SerialBusRequestExecutor and
/// SerialBusClientHelper.
/// </summary>
public sealed class SerialBusConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Same string as SerialBusRequestExecutor.ConnectorId.
    /// </summary>
    public override string ConnectorId => "serialBus";
    public override string DisplayName => "Serial Bus (RS232/RS485)";
    public override string Icon => "🔌";
    public override string Color => "#6366f1";
    public override string Description =>
        "Read or write over RS232 or RS485 serial ports (COM/ttyUSB). On-prem / runtime only.";
    /// <summary>
    /// Cloud execution is disabled here and again on the capability through CloudCompatible =
    /// false.
    /// </summary>
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// Exactly one capability is exposed. Both read and write go through it, chosen by the
    /// operation setting.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Same id as SerialBusRequestExecutor.CapabilityId.
            CapabilityId = "request",
            DisplayName = "Serial Request",
            Icon = "🔌",
            Color = "#6366f1",
            Category = "action",
            CapabilityType = CapabilityType.Request,
            SecurityLevel = SecurityLevel.Elevated,
            HasInput = true,
            HasOutput = true,
            CloudCompatible = false,
            Description = "Single serial node: RS232 or RS485, read or write, with baud/parity and optional RTS direction control.",
            Settings =
            [
                new SettingDefinition
                {
                    // Option values must match Parse. Parity options parse into Parity ignoring
                    // case. For stopBits, "One" gives one stop bit only through the parser's
                    // fallback, while "Two" is matched by name. readMode "line" is handled by
                    // Read's default branch. The baud and data bit lists are only suggestions,
                    // since Parse accepts any integer. The newLine default is the two characters
                    // backslash and n, which the helper turns into a real line feed. The ascii
                    // encoding affects writes only; reads decode as UTF-8 unless hex is chosen. An
                    // rtsDirection other than auto skips all RTS handling, including both delays,
                    // which apply only to rs485.
                    Name = "interface",
                    Label = "Interface",
                    Type = "select",
                    DefaultValue = "rs232",
                    Options =
                    [
                        new() { Value = "rs232", Label = "RS232 (point-to-point)" },
                        new() { Value = "rs485", Label = "RS485 (half-duplex bus)" },
                    ],
                },
                new SettingDefinition
                {
                    Name = "operation",
                    Label = "Operation",
                    Type = "select",
                    DefaultValue = "read",
                    Options =
                    [
                        new() { Value = "read", Label = "Read" },
                        new() { Value = "write", Label = "Write" },
                    ],
                },
                new SettingDefinition { Name = "port", Label = "Port", Type = "text", Required = true, Placeholder = "COM3 or /dev/ttyUSB0" },
                new SettingDefinition
                {
                    Name = "baudRate",
                    Label = "Baud Rate",
                    Type = "select",
                    DefaultValue = "9600",
                    Options =
                    [
                        new() { Value = "1200", Label = "1200" },
                        new() { Value = "2400", Label = "2400" },
                        new() { Value = "4800", Label = "4800" },
                        new() { Value = "9600", Label = "9600" },
                        new() { Value = "19200", Label = "19200" },
                        new() { Value = "38400", Label = "38400" },
                        new() { Value = "57600", Label = "57600" },
                        new() { Value = "115200", Label = "115200" },
                    ],
                },
                new SettingDefinition
                {
                    Name = "parity",
                    Label = "Parity",
                    Type = "select",
                    DefaultValue = "None",
                    Options =
                    [
                        new() { Value = "None", Label = "None" },
                        new() { Value = "Even", Label = "Even" },
                        new() { Value = "Odd", Label = "Odd" },
                    ],
                },
                new SettingDefinition
                {
                    Name = "dataBits",
                    Label = "Data Bits",
                    Type = "select",
                    DefaultValue = "8",
                    Options =
                    [
                        new() { Value = "7", Label = "7" },
                        new() { Value = "8", Label = "8" },
                    ],
                },
                new SettingDefinition
                {
                    Name = "stopBits",
                    Label = "Stop Bits",
                    Type = "select",
                    DefaultValue = "One",
                    Options =
                    [
                        new() { Value = "One", Label = "1" },
                        new() { Value = "Two", Label = "2" },
                    ],
                },
                new SettingDefinition
                {
                    Name = "readMode",
                    Label = "Read Mode",
                    Type = "select",
                    DefaultValue = "line",
                    Options =
                    [
                        new() { Value = "line", Label = "Single line (ReadLine)" },
                        new() { Value = "all", Label = "All available bytes" },
                        new() { Value = "bytes", Label = "Fixed byte count" },
                    ],
                },
                new SettingDefinition { Name = "byteCount", Label = "Byte Count (fixed read)", Type = "number", DefaultValue = "64" },
                new SettingDefinition { Name = "newLine", Label = "Line Terminator", Type = "text", DefaultValue = "\\n", Placeholder = "\\n or \\r\\n" },
                new SettingDefinition
                {
                    Name = "payloadEncoding",
                    Label = "Payload Encoding",
                    Type = "select",
                    DefaultValue = "utf8",
                    Options =
                    [
                        new() { Value = "utf8", Label = "UTF-8 text" },
                        new() { Value = "ascii", Label = "ASCII text" },
                        new() { Value = "hex", Label = "Hex bytes (e.g. 01 03 00 00)" },
                    ],
                },
                new SettingDefinition { Name = "writeData", Label = "Write Payload", Type = "textarea", Placeholder = "Text or hex — leave empty to use pipeline input" },
                new SettingDefinition { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "3000" },
                new SettingDefinition
                {
                    Name = "rtsDirection",
                    Label = "RS485 RTS Direction",
                    Type = "select",
                    DefaultValue = "auto",
                    Options =
                    [
                        new() { Value = "auto", Label = "Auto (RTS high on TX, low on RX)" },
                        new() { Value = "none", Label = "None (adapter handles direction)" },
                    ],
                },
                new SettingDefinition { Name = "preTransmitMs", Label = "Pre-transmit delay (ms)", Type = "number", DefaultValue = "5" },
                new SettingDefinition { Name = "postTransmitMs", Label = "Post-transmit delay (ms)", Type = "number", DefaultValue = "10" },
            ],
        },
    ];
}
