/*
 * Describes the mDNS connector to the host: its identity, its look, and its two capabilities,
 * browse and resolve, each with the settings a node can fill in. The capability ids match those of
 * MdnsBrowseExecutor and MdnsResolveExecutor, and the setting names are the exact keys those
 * executors read from node settings. Renaming either side breaks the link.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Mdns;

public sealed class MdnsConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId  => "mdns";
    public override string DisplayName  => "mDNS / DNS-SD";
    public override string Icon         => "🔎";
    public override string Color        => "#10b981";
    public override string Description  =>
        "Discover and query zero-configuration services on the local network via mDNS/DNS-SD.";

    /// <summary>
    /// The expression-bodied getter builds a new list and new contracts on every access.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // When waitSeconds is missing or not a number, the browse executor falls back to 5,
            // matching the DefaultValue below. networkIface exists only here, since resolve always
            // joins the group on all interfaces.
            CapabilityId  = "browse",
            DisplayName   = "Browse Services",
            Icon          = "📡",
            Color         = "#10b981",
            Category      = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.None,
            HasInput       = true,
            HasOutput      = true,
            Description    = "Browses mDNS for all instances of a given service type and returns the list.",
            Settings       =
            [
                new SettingDefinition
                {
                    // Browse appends ".local" only when it is missing, so both this placeholder
                    // form and "_http._tcp" work.
                    Name        = "serviceType",
                    Label       = "Service Type",
                    Type        = "text",
                    Required    = true,
                    Placeholder = "_http._tcp.local"
                },
                new SettingDefinition
                {
                    Name         = "waitSeconds",
                    Label        = "Browse Duration (s)",
                    Type         = "number",
                    DefaultValue = "5"
                },
                new SettingDefinition
                {
                    Name        = "networkIface",
                    Label       = "Network Interface (IP)",
                    Type        = "text",
                    Placeholder = "0.0.0.0 (all)"
                }
            ]
        },
        new()
        {
            CapabilityId  = "resolve",
            DisplayName   = "Resolve Service",
            Icon          = "📍",
            Color         = "#059669",
            Category      = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.None,
            HasInput       = true,
            HasOutput      = true,
            Description    = "Resolves a specific mDNS service instance to its IP, port, and TXT records.",
            Settings       =
            [
                new SettingDefinition
                {
                    Name        = "instanceName",
                    Label       = "Instance Name",
                    Type        = "text",
                    Required    = true,
                    Placeholder = "My Printer._http._tcp.local"
                },
                new SettingDefinition
                {
                    Name         = "waitSeconds",
                    Label        = "Resolve Timeout (s)",
                    Type         = "number",
                    DefaultValue = "3"
                }
            ]
        }
    ];
}
