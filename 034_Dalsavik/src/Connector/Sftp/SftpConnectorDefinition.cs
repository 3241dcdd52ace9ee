/*
 * Describes the SFTP connector to the platform: its identity and display metadata, plus two
 * capability contracts, one for reading and one for writing. Each contract's settings list
 * declares the keys the executors later look up by name in node settings. Both lists spread the
 * shared connection settings first, so host, port, username and password stay identical across
 * read and write.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Sftp;

public class SftpConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// "sftp" is the same string both executors return from ConnectorId, and the capability ids
    /// below match their CapabilityId values, so renaming one side alone breaks the match.
    /// </summary>
    public override string ConnectorId => "sftp";
    public override string DisplayName => "SFTP";
    public override string Icon => "📁";
    public override string Color => "#0ea5e9";
    public override string Description => "Read and write files on remote servers via SFTP (SSH File Transfer Protocol).";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Static and shared, so both capability lists reuse the same connection setting objects. Port
    /// is not required and defaults to "22", which matches the executors' fallback when the
    /// resolved port does not parse as an integer.
    /// </summary>
    private static readonly SettingDefinition[] ConnectionSettings =
    [
        new() { Name = "host", Label = "Host", Type = "text", Required = true, Placeholder = "sftp.example.com" },
        new() { Name = "port", Label = "Port", Type = "number", DefaultValue = "22" },
        new() { Name = "username", Label = "Username", Type = "text", Required = true, Placeholder = "deploy" },
        new() { Name = "password", Label = "Password", Type = "text", Required = true, IsSecret = true }
    ];

    /// <summary>
    /// Expression-bodied, so each read of this property builds a new list and new contract objects;
    /// only the connection settings are shared between reads.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Setting names in this contract, such as remotePath, filter and encoding, are the
            // exact keys SftpReadExecutor reads. The encoding values must match the strings its
            // GetEncoding switch recognises, and any other value silently becomes UTF-8.
            CapabilityId = "sftpRead",
            DisplayName = "SFTP Read File",
            Icon = "📥",
            Color = "#0ea5e9",
            Category = "action",
            CapabilityType = CapabilityType.SideEffect,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Downloads and reads one or more files from a remote SFTP server.",
            Settings =
            [
                .. ConnectionSettings,
                new SettingDefinition { Name = "remotePath", Label = "Remote Path", Type = "text", Required = true, Placeholder = "/data/reports" },
                new SettingDefinition { Name = "filter", Label = "File Filter", Type = "text", DefaultValue = "*.*", Placeholder = "*.csv" },
                new SettingDefinition
                {
                    Name = "encoding", Label = "Encoding", Type = "select", DefaultValue = "utf-8",
                    Options = [
                        new SettingOption { Value = "utf-8", Label = "UTF-8" },
                        new SettingOption { Value = "utf-16", Label = "UTF-16" },
                        new SettingOption { Value = "ascii", Label = "ASCII" },
                        new SettingOption { Value = "latin1", Label = "Latin-1" }
                    ]
                }
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "sftpWrite",
            DisplayName = "SFTP Write File",
            Icon = "📤",
            Color = "#0ea5e9",
            Category = "action",
            CapabilityType = CapabilityType.SideEffect,
            SecurityLevel = SecurityLevel.Write,
            HasInput = true,
            HasOutput = true,
            Description = "Uploads content to a file on a remote SFTP server. Uses pipeline input if content is empty.",
            Settings =
            [
                .. ConnectionSettings,
                new SettingDefinition { Name = "remotePath", Label = "Remote File Path", Type = "text", Required = true, Placeholder = "/data/output/result.json" },
                new SettingDefinition { Name = "content", Label = "Content", Type = "textarea", Placeholder = "Leave empty to write pipeline input" },
                new SettingDefinition
                {
                    Name = "encoding", Label = "Encoding", Type = "select", DefaultValue = "utf-8",
                    Options = [
                        new SettingOption { Value = "utf-8", Label = "UTF-8" },
                        new SettingOption { Value = "utf-16", Label = "UTF-16" },
                        new SettingOption { Value = "ascii", Label = "ASCII" }
                    ]
                },
                new SettingDefinition { Name = "append", Label = "Append Mode", Type = "toggle", DefaultValue = "false" }
            ]
        }
    ];
}
