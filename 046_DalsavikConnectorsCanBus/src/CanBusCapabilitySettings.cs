/*
 * Builds the setting lists that each CAN capability exposes by composing shared groups: an
 * interface group, a frame filter group, and then fields specific to one capability appended after
 * them. Every method builds new lists on each call. Where groups are combined, the order is always
 * interface fields, then filter fields, then extras. Defaults are given as strings, even for
 * number and boolean fields.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.CanBus;

internal static class CanBusCapabilitySettings
{
    /// <summary>
    /// This group holds the interface name and the simulation switch. Only the interface entry
    /// takes the required flag, and every caller in this class passes true.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> InterfaceSettings(bool required = true) =>
    [
        new SettingDefinition { Name = "interface", Label = "CAN interface", Type = "text", Required = required },
        new SettingDefinition { Name = "forceSimulation", Label = "Force simulation (Windows/tests)", Type = "boolean", DefaultValue = "false" }
    ];

    /// <summary>
    /// These filters apply to incoming frames. idFilters expects a JSON array typed into a textarea
    /// and has no default. The boolean switches default to extended IDs on, and remote frames and
    /// CAN-FD off.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> FilterSettings() =>
    [
        new SettingDefinition { Name = "idFilters", Label = "ID filters (JSON array)", Type = "textarea" },
        new SettingDefinition { Name = "acceptExtendedIds", Label = "Accept extended IDs", Type = "boolean", DefaultValue = "true" },
        new SettingDefinition { Name = "acceptRemoteFrames", Label = "Accept remote frames", Type = "boolean", DefaultValue = "false" },
        new SettingDefinition { Name = "useCanFd", Label = "Use CAN-FD", Type = "boolean", DefaultValue = "false" }
    ];

    public static IReadOnlyList<SettingDefinition> ListenSettings()
    {
        // Concat followed by ToList copies both shared groups into a mutable list, so the fields
        // that only listening uses can be appended after them.
        var items = InterfaceSettings(true).Concat(FilterSettings()).ToList();
        items.Add(new SettingDefinition { Name = "receiveBufferSize", Label = "Receive buffer size", Type = "number", DefaultValue = "4096" });
        items.Add(new SettingDefinition { Name = "receiveQueueCapacity", Label = "Receive queue capacity", Type = "number", DefaultValue = "1024" });
        // The reconnect delay defaults to 1000 ms. The next entry is a separate upper limit that
        // defaults to 30000 ms.
        items.Add(new SettingDefinition { Name = "reconnectDelayMs", Label = "Reconnect delay (ms)", Type = "number", DefaultValue = "1000" });
        items.Add(new SettingDefinition { Name = "maxReconnectDelayMs", Label = "Max reconnect delay (ms)", Type = "number", DefaultValue = "30000" });
        return items;
    }

    public static IReadOnlyList<SettingDefinition> SendSettings()
    {
        // Send takes the interface group but no filter group. useCanFd, which otherwise comes from
        // the filters, is therefore added directly below, so each name still appears once.
        var items = InterfaceSettings(true).ToList();
        // The ID is a text field so that it can hold decimal or 0x hex, for example 291 or 0x123
        // for the same identifier.
        items.Add(new SettingDefinition { Name = "id", Label = "CAN ID (decimal or 0x hex)", Type = "text", Required = true });
        items.Add(new SettingDefinition { Name = "dataHex", Label = "Data (hex)", Type = "text", Required = true });
        items.Add(new SettingDefinition { Name = "isExtended", Label = "Extended frame", Type = "boolean", DefaultValue = "false" });
        items.Add(new SettingDefinition { Name = "isRemote", Label = "Remote frame", Type = "boolean", DefaultValue = "false" });
        items.Add(new SettingDefinition { Name = "useCanFd", Label = "Use CAN-FD", Type = "boolean", DefaultValue = "false" });
        return items;
    }

    public static IReadOnlyList<SettingDefinition> ReceiveSettings()
    {
        var items = InterfaceSettings(true).Concat(FilterSettings()).ToList();
        // The timeout is both required and defaulted to 1000 ms, so a form can prefill it.
        items.Add(new SettingDefinition { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "1000", Required = true });
        return items;
    }

    /// <summary>
    /// Encode and decode carry no interface group. Both require the JSON payload schema, and
    /// encode's payload length defaults to 8 bytes.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> EncodeSettings() =>
    [
        new SettingDefinition { Name = "payloadSchema", Label = "Payload schema (JSON)", Type = "textarea", Required = true },
        new SettingDefinition { Name = "payloadLength", Label = "Payload length (bytes)", Type = "number", DefaultValue = "8" }
    ];

    /// <summary>
    /// Here id and dataHex are optional, unlike in SendSettings, where both are required.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> DecodeSettings() =>
    [
        new SettingDefinition { Name = "payloadSchema", Label = "Payload schema (JSON)", Type = "textarea", Required = true },
        new SettingDefinition { Name = "id", Label = "CAN ID", Type = "text" },
        new SettingDefinition { Name = "dataHex", Label = "Data (hex)", Type = "text" }
    ];

    /// <summary>
    /// Interface discovery has no interface field. interfaceNames is an optional JSON array that
    /// acts as a name filter.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> DiscoverInterfaceSettings() =>
    [
        new SettingDefinition { Name = "includeVirtualInterfaces", Label = "Include virtual interfaces", Type = "boolean", DefaultValue = "true" },
        new SettingDefinition { Name = "includeDownInterfaces", Label = "Include down interfaces", Type = "boolean", DefaultValue = "false" },
        new SettingDefinition { Name = "interfaceNames", Label = "Filter names (JSON array, optional)", Type = "textarea" }
    ];

    public static IReadOnlyList<SettingDefinition> DiscoverDeviceSettings()
    {
        var items = InterfaceSettings(true).Concat(FilterSettings()).ToList();
        // Passive listening is required and defaults to 5000 ms.
        items.Add(new SettingDefinition { Name = "passiveListenDurationMs", Label = "Passive listen duration (ms)", Type = "number", DefaultValue = "5000", Required = true });
        return items;
    }
}
