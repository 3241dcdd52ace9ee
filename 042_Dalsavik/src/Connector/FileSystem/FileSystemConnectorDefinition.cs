using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.FileSystem;

/// <summary>
/// Local file and serial-port I/O on the machine that runs the workflow (on-prem only):
/// filesystem.readFile, filesystem.writeFile and the legacy filesystem.readSerial.
/// </summary>
public sealed class FileSystemConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "filesystem";
    public override string DisplayName => "File System";
    public override string Icon => "📁";
    public override string Color => "#059669";
    public override string Description => "Read and write local files, or read a serial port (COM/ttyUSB).";

    private static SettingDefinition Encoding => new()
    {
        Name = "encoding", Label = "Encoding", Type = "select", DefaultValue = "utf-8",
        Options = [new() { Value = "utf-8", Label = "UTF-8" }, new() { Value = "utf-16", Label = "UTF-16" },
                   new() { Value = "ascii", Label = "ASCII" }, new() { Value = "latin1", Label = "Latin-1" }]
    };

    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            CapabilityId = "readFile", DisplayName = "Read File", Icon = "📄", Category = "integration",
            CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Read, CloudCompatible = false,
            IsSideEffectFree = true,
            Description = "Reads a text file; for a folder, the newest file matching the filter.",
            Settings =
            [
                new() { Name = "path", Label = "File or folder path", Type = "text", Required = true, Placeholder = "{{filePath}}" },
                Encoding,
                new() { Name = "filter", Label = "File filter (folder only)", Type = "text", DefaultValue = "*.*" }
            ],
            OutputsSchema = new() { ["path"] = "string", ["fileName"] = "string", ["content"] = "string", ["size"] = "number" }
        },
        new()
        {
            CapabilityId = "writeFile", DisplayName = "Write File", Icon = "💾", Category = "integration",
            CapabilityType = CapabilityType.Persistence, SecurityLevel = SecurityLevel.Write, CloudCompatible = false,
            Description = "Writes or appends text to a file; empty content writes the step input.",
            Settings =
            [
                new() { Name = "path", Label = "File path", Type = "text", Required = true },
                new() { Name = "content", Label = "Content", Type = "textarea" },
                Encoding,
                new() { Name = "append", Label = "Append", Type = "toggle", DefaultValue = "false" }
            ],
            OutputsSchema = new() { ["path"] = "string", ["bytesWritten"] = "number", ["appended"] = "boolean" }
        },
        new()
        {
            CapabilityId = "readSerial", DisplayName = "Read Serial Port", Icon = "🔌", Category = "integration",
            CapabilityType = CapabilityType.Read, SecurityLevel = SecurityLevel.Read, CloudCompatible = false,
            Description = "Legacy RS-232 read; use Serial Bus for new workflows.",
            Settings =
            [
                new() { Name = "port", Label = "Port", Type = "text", Required = true, Placeholder = "/dev/ttyUSB0" },
                new() { Name = "baudRate", Label = "Baud rate", Type = "number", DefaultValue = "9600" },
                new() { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "3000" },
                new()
                {
                    Name = "readMode", Label = "Read mode", Type = "select", DefaultValue = "line",
                    Options = [new() { Value = "line", Label = "Line" }, new() { Value = "all", Label = "All available" }]
                }
            ],
            OutputsSchema = new() { ["port"] = "string", ["payload"] = "string", ["hex"] = "string" }
        }
    ];
}
