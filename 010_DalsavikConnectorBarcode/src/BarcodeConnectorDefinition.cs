/*
 * Declares the barcode connector's metadata and its three capabilities: reading one scan, a
 * trigger that fires for each scan, and parsing a barcode string already in the pipeline. None of
 * it talks to hardware. Each capability carries only display data, a settings form and an output
 * schema. The read and trigger capabilities share one set of serial connection settings, while
 * parsing needs only a field path. The parse output keys are the ones BarcodeParseExecutor
 * returns, and that executor reports the same connector and capability ids as are declared here.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Barcode;

public class BarcodeConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Kept identical to the ConnectorId that BarcodeParseExecutor reports.
    /// </summary>
    public override string ConnectorId => "barcode";
    public override string DisplayName => "Barcode Scanner";
    public override string Icon => "📟";
    public override string Color => "#10b981";
    public override string Description => "Read, parse, and trigger workflows from barcode scanners connected via serial port (USB HID / COM / ttyUSB).";

    /// <summary>
    /// Port, baud rate, delimiter and timeout fields shared by the read and trigger capabilities.
    /// Defaults are strings, so 9600 and 5000 reach consumers as text. The delimiter default is the
    /// two characters backslash and n, not a newline character.
    /// </summary>
    private static readonly SettingDefinition[] ConnectionSettings =
    [
        new() { Name = "port", Label = "Serial Port", Type = "text", Required = true, Placeholder = "COM3 or /dev/ttyUSB0" },
        new() { Name = "baudRate", Label = "Baud Rate", Type = "number", DefaultValue = "9600" },
        new() { Name = "delimiter", Label = "Line Delimiter", Type = "text", DefaultValue = "\\n", Placeholder = "\\n (Enter)" },
        new() { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "5000" }
    ];

    /// <summary>
    /// Expression-bodied, so every read of Capabilities builds a fresh list. Each capability's
    /// Settings gets its own collection, holding the shared connection entries followed by any
    /// extras.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // barcodeRead adds trimming and an expected-format choice to the connection settings.
            // Six of its option values (ean13, ean8, upc, code128, code39, qr) are spelled like
            // the keys BarcodeFormatDetector.Detect returns. Its timestamp output is readAt, while
            // the trigger's is scannedAt, so downstream mappings must use the right name.
            CapabilityId = "barcodeRead",
            DisplayName = "Read Barcode",
            Icon = "📟",
            Color = "#10b981",
            Category = "action",
            CapabilityType = CapabilityType.DeviceCommand,
            SecurityLevel = SecurityLevel.SafeRead,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Reads a single barcode from a serial-connected scanner. Waits until a complete scan is received or timeout expires.",
            Settings =
            [
                ..ConnectionSettings,
                new() { Name = "trimWhitespace", Label = "Trim Whitespace", Type = "toggle", DefaultValue = "true" },
                new() {
                    Name = "expectedFormat", Label = "Expected Format", Type = "select", DefaultValue = "any",
                    Options =
                    [
                        new() { Value = "any", Label = "Any format" },
                        new() { Value = "ean13", Label = "EAN-13" },
                        new() { Value = "ean8", Label = "EAN-8" },
                        new() { Value = "upc", Label = "UPC-A" },
                        new() { Value = "code128", Label = "Code 128" },
                        new() { Value = "code39", Label = "Code 39" },
                        new() { Value = "qr", Label = "QR Code" },
                        new() { Value = "datamatrix", Label = "Data Matrix" }
                    ]
                },
            ],
            OutputsSchema = new() {
                ["barcode"] = "string — the scanned barcode value",
                ["format"] = "string — detected barcode format (ean13, code128, etc.)",
                ["readAt"] = "string — ISO-8601 timestamp",
                ["port"] = "string — serial port used",
            },
        },
        new()
        {
            CapabilityId = "barcodeScanTrigger",
            DisplayName = "Barcode Scan Trigger",
            Icon = "📟",
            Color = "#10b981",
            Category = "trigger",
            CapabilityType = CapabilityType.Trigger,
            HasInput = false,
            HasOutput = true,
            Description = "Continuously listens on a serial port for barcode scans and fires a trigger event for each complete scan.",
            Settings = [..ConnectionSettings.ToArray()],
            OutputsSchema = new() {
                ["barcode"] = "string — the scanned barcode value",
                ["scannedAt"] = "string — ISO-8601 timestamp",
                ["port"] = "string — serial port used",
            },
        },
        new()
        {
            CapabilityId = "barcodeParse",
            DisplayName = "Parse Barcode",
            Icon = "🔎",
            Color = "#10b981",
            Category = "action",
            CapabilityType = CapabilityType.DeviceCommand,
            SecurityLevel = SecurityLevel.SafeRead,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Parses a barcode string to detect its format (EAN-13, EAN-8, UPC-A, Code 39, Code 128, QR), validate checksums, and extract structured data.",
            Settings =
            [
                new() { Name = "barcodeField", Label = "Barcode Field", Type = "text", DefaultValue = "barcode", Placeholder = "barcode — field path in pipeline input containing the barcode string" },
            ],
            OutputsSchema = new() {
                ["raw"] = "string — original barcode string",
                ["format"] = "string — detected format (ean13, ean8, upc, code39, code128, qr)",
                ["isValid"] = "boolean — true if checksum is valid (for EAN/UPC)",
                ["checkDigit"] = "string — the check digit (for EAN/UPC)",
                ["country"] = "string — GS1 country/region prefix (for EAN/UPC)",
                ["prefix"] = "string — GS1 prefix digits",
                ["payload"] = "string — barcode content (same as raw for 1D, decoded data for QR/DataMatrix)",
            },
        },
    ];
}
