/*
 * Classifies a discovered network or bus device in two independent ways: TryMap picks a device
 * profile from the injected catalogue, and TryDetectAdapterId picks an adapter id from hard-coded
 * keyword checks. TryMap first asks MatterProfileMapping about Matter devices, then walks the
 * static Rules table top to bottom, then falls back to fixed profiles for CAN-bus and Modbus. Both
 * methods read device metadata through ResolveField, which understands the "friendlyName" and
 * "meta:<key>" selectors. The catalogue is the only instance state; the rule table is static and
 * shared by all instances.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery;

/// <summary>
/// Maps discovery results to catalogue profile ids.
/// </summary>
public sealed class DeviceProfileMapper : IDeviceProfileMapper
{
    /// <summary>
    /// Used only to turn a chosen profile id into a DeviceProfile; the mapper never checks that an
    /// id exists in it, so whatever GetProfile gives for an unknown id is what TryMap returns.
    /// </summary>
    private readonly IDeviceProfileCatalog _catalog;

    public DeviceProfileMapper(IDeviceProfileCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>
    /// Returns the profile from the first source that answers, in fixed order: Matter mapping, then
    /// the Rules table, then the CAN-bus/Modbus fallbacks, otherwise null. Example: an "ssdp"
    /// device whose server metadata reads "Linux UPnP Philips hue" hits the first SSDP rule and
    /// yields "smart_bulb" without any later rule being tried.
    /// </summary>
    public DeviceProfile? TryMap(DiscoveredDevice device)
    {
        // Matter devices get the dedicated mapping first; when it yields no id the device is not
        // rejected but continues into the generic "matter" rules below (DT TXT values, service
        // type, border-router flag, name keywords).
        if (device.Protocol.Equals("matter", StringComparison.OrdinalIgnoreCase))
        {
            // The resolved id goes straight to the catalogue, bypassing the Rules table entirely.
            var matterProfileId = MatterProfileMapping.ResolveProfileId(device);
            // A null id here means only that the Matter mapping had no answer, not that the device
            // is unmappable.
            if (matterProfileId is not null)
                return _catalog.GetProfile(matterProfileId);
        }

        var protocol = device.Protocol;

        // Rule order matters because the first match wins, so for one protocol a keyword placed
        // higher takes priority over any later one. Example: MQTT topic prefix
        // "garden/light_switch" matches "light" before "switch" and maps to smart_bulb, not
        // smart_plug.
        foreach (var rule in Rules)
        {
            // Protocol comparison ignores case, so "MQTT" and "mqtt" devices share the same rules;
            // rules for other protocols are skipped without reading any field.
            if (!protocol.Equals(rule.Protocol, StringComparison.OrdinalIgnoreCase))
                continue;

            // A selector ResolveField does not understand, or a metadata key the device lacks,
            // gives null and the rule is simply skipped.
            var candidate = ResolveField(device, rule.FieldSelector);
            // The test is a case-insensitive substring check, not equality: a friendlyName
            // "Kitchen HUE Bridge" satisfies the SSDP "hue" rule.
            if (candidate is not null
                && candidate.Contains(rule.Contains, StringComparison.OrdinalIgnoreCase))
            {
                return _catalog.GetProfile(rule.TargetProfileId);
            }
        }

        // Fallback: protocol-only mappings for controller-owned devices.
        if (device.Protocol.Equals("canbus", StringComparison.OrdinalIgnoreCase))
            return _catalog.GetProfile("can_bus_node");
        // Together with the canbus check above, this runs only after no table rule matched, so
        // CAN-bus and Modbus devices always receive some profile from the catalogue.
        if (device.Protocol.Equals("modbus", StringComparison.OrdinalIgnoreCase))
            return _catalog.GetProfile("modbus_plc");

        // Every other protocol without a rule hit ends here, including tuya, printer, mqtt, mdns
        // and bluetooth devices with no matching keyword, and protocols absent from the table.
        return null;
    }

    /// <summary>
    /// Reads one device field named by a rule selector. Exactly "friendlyName" (case-sensitive)
    /// returns FriendlyName; a selector starting with "meta:" (prefix compared ignoring case) looks
    /// up the remainder as a metadata key; anything else gives null.
    /// </summary>
    private static string? ResolveField(DiscoveredDevice device, string selector)
    {
        if (selector == "friendlyName") return device.FriendlyName;
        if (selector.StartsWith("meta:", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the five-character "meta:" prefix and keeps everything after it, including
            // further colons: "meta:txt:DT" looks up the key "txt:DT".
            var key = selector[5..];
            // A missing key gives null, which callers treat as no match; whether key lookup
            // ignores case depends on the Metadata dictionary's comparer.
            return device.Metadata.TryGetValue(key, out var value) ? value : null;
        }
        return null;
    }

    /// <summary>
    /// Chooses the adapter id for a device independently of TryMap and the Rules table, using
    /// per-protocol checks where the first true check wins; null means no adapter applies.
    /// Protocols without a branch, such as "tuya", get null even though TryMap has profile rules
    /// for them.
    /// </summary>
    public string? TryDetectAdapterId(DiscoveredDevice device)
    {
        // Lowering once lets every branch below use exact string comparisons.
        var proto = device.Protocol.ToLowerInvariant();

        // SSDP and HTTP share the same vendor checks on the server metadata and the friendly name;
        // missing values become empty strings so every Contains simply fails.
        if (proto is "ssdp" or "http")
        {
            var server = ResolveField(device, "meta:server") ?? "";
            var friendly = device.FriendlyName ?? "";
            // Vendors are checked in the order tasmota, shelly, esphome, hue, so a name containing
            // both "shelly" and "hue" selects shelly_http.
            if (server.Contains("tasmota", StringComparison.OrdinalIgnoreCase) ||
                friendly.Contains("tasmota", StringComparison.OrdinalIgnoreCase))
                return "tasmota_mqtt";
            if (server.Contains("shelly", StringComparison.OrdinalIgnoreCase) ||
                friendly.Contains("shelly", StringComparison.OrdinalIgnoreCase))
                return "shelly_http";
            // The same ESPHome hit gives the HTTP adapter for http devices but the MQTT adapter
            // for SSDP devices.
            if (server.Contains("esphome", StringComparison.OrdinalIgnoreCase) ||
                server.Contains("espressif", StringComparison.OrdinalIgnoreCase) ||
                friendly.Contains("esphome", StringComparison.OrdinalIgnoreCase))
                return proto == "http" ? "esphome_http" : "esphome_mqtt";
            // With no vendor hit, http devices still get generic_http while SSDP devices get null.
            if (server.Contains("philips hue", StringComparison.OrdinalIgnoreCase) ||
                server.Contains("hue", StringComparison.OrdinalIgnoreCase) ||
                friendly.Contains("hue", StringComparison.OrdinalIgnoreCase))
                return "hue_http";
            // Generic HTTP REST fallback for HTTP devices
            return proto == "http" ? "generic_http" : null;
        }
        // MQTT devices always get an adapter: a recognised topic prefix picks a specific one, and
        // anything else, including a missing prefix read as empty, ends at generic_mqtt.
        if (proto == "mqtt")
        {
            var topicPrefix = ResolveField(device, "meta:topicPrefix") ?? "";
            if (topicPrefix.Contains("tasmota", StringComparison.OrdinalIgnoreCase))
                return "tasmota_mqtt";
            if (topicPrefix.Contains("zigbee2mqtt", StringComparison.OrdinalIgnoreCase))
                return "zigbee_z2m";
            if (topicPrefix.Contains("esphome", StringComparison.OrdinalIgnoreCase))
                return "esphome_mqtt";
            if (topicPrefix.Contains("homeassistant", StringComparison.OrdinalIgnoreCase))
                return "generic_mqtt";
            // Generic MQTT fallback
            return "generic_mqtt";
        }
        // The friendly name is read as the mDNS service type, so "_esphome" in it selects the
        // ESPHome HTTP adapter; every other mDNS device, printers included, gets generic_http.
        if (proto == "mdns")
        {
            var svcType = ResolveField(device, "friendlyName") ?? "";
            if (svcType.Contains("_esphome", StringComparison.OrdinalIgnoreCase))
                return "esphome_http";
            // Generic HTTP fallback for any mDNS device
            return "generic_http";
        }
        // Protocols with a single adapter map directly without reading any field; coap reuses the
        // generic HTTP adapter.
        if (proto == "zigbee")     return "zigbee_z2m";  // generic Zigbee coordinator bridge
        if (proto == "matter")     return "matter_udp";
        if (proto == "canbus")     return "canbus_socketcan";
        if (proto == "modbus")     return "modbus_tcp";
        if (proto == "coap")       return "generic_http";
        // Printers are given no adapter here even though TryMap has printer profiles for them.
        if (proto == "printer")    return null;
        // Checks run sensor, then bulb, then plug, testing service UUID substrings and, for bulbs
        // and plugs, name keywords; the first hit wins. Example: a device advertising "ffe0" and
        // named "Smart Plug" becomes ble_smart_bulb because the bulb check comes first. Anything
        // else gets ble_generic.
        if (proto == "bluetooth")
        {
            var svcUuids = ResolveField(device, "meta:serviceUuids") ?? string.Empty;
            var name     = device.FriendlyName ?? string.Empty;
            if (svcUuids.Contains("181a", StringComparison.OrdinalIgnoreCase) ||
                svcUuids.Contains("1809", StringComparison.OrdinalIgnoreCase))
                return "ble_sensor";   // environmental / health sensor
            if (svcUuids.Contains("ffe0", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("bulb",  StringComparison.OrdinalIgnoreCase) ||
                name.Contains("lamp",  StringComparison.OrdinalIgnoreCase) ||
                name.Contains("light", StringComparison.OrdinalIgnoreCase))
                return "ble_smart_bulb";
            if (svcUuids.Contains("fff0", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("plug",   StringComparison.OrdinalIgnoreCase) ||
                name.Contains("socket", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("outlet", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("relay",  StringComparison.OrdinalIgnoreCase))
                return "ble_smart_plug";
            return "ble_generic";    // fallback
        }

        // Any protocol not handled above, after lower-casing, gets no adapter.
        return null;
    }

    // (protocol, fieldSelector, containsSubstring, targetProfileId)
    // fieldSelector "friendlyName" reads DiscoveredDevice.FriendlyName; "meta:<key>" reads Metadata[<key>].
    private sealed record Rule(string Protocol, string FieldSelector, string Contains, string TargetProfileId);

    /// <summary>
    /// Read by TryMap from top to bottom, each entry as protocol, selector, keyword and profile id.
    /// Within one protocol an earlier entry shadows a later one for any device both would match, so
    /// a new rule placed below a broader keyword of the same protocol never fires for devices that
    /// already hit the broader one. Several keywords appear under more than one selector so a
    /// device can match on whichever field it exposes.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        // SSDP — Hue
        new Rule("ssdp", "meta:server", "philips hue", "smart_bulb"),
        new Rule("ssdp", "friendlyName", "hue", "smart_bulb"),
        new Rule("ssdp", "meta:server", "hue", "smart_bulb"),
        new Rule("ssdp", "meta:st", "lighting", "smart_bulb"),
        // SSDP — Wemo
        new Rule("ssdp", "meta:server", "wemo", "smart_plug"),
        new Rule("ssdp", "friendlyName", "wemo", "smart_plug"),
        // SSDP — Shelly
        new Rule("ssdp", "meta:server", "shelly", "smart_plug"),
        new Rule("ssdp", "friendlyName", "shelly", "smart_plug"),
        // SSDP — Tasmota
        new Rule("ssdp", "meta:server", "tasmota", "smart_plug"),
        // HTTP probe hints
        new Rule("http", "friendlyName", "tasmota", "smart_plug"),
        new Rule("http", "friendlyName", "shelly", "smart_plug"),
        new Rule("http", "friendlyName", "wemo", "smart_plug"),
        new Rule("http", "friendlyName", "hue", "smart_bulb"),
        new Rule("http", "friendlyName", "esphome", "esphome_device"),
        new Rule("http", "friendlyName", "espressif", "esphome_device"),

        // MQTT topic prefix heuristics
        new Rule("mqtt", "meta:topicPrefix", "light", "smart_bulb"),
        new Rule("mqtt", "meta:topicPrefix", "bulb", "smart_bulb"),
        new Rule("mqtt", "meta:topicPrefix", "lamp", "smart_bulb"),
        new Rule("mqtt", "meta:topicPrefix", "plug", "smart_plug"),
        new Rule("mqtt", "meta:topicPrefix", "switch", "smart_plug"),
        new Rule("mqtt", "meta:topicPrefix", "socket", "smart_plug"),
        new Rule("mqtt", "meta:topicPrefix", "outlet", "smart_plug"),
        new Rule("mqtt", "meta:topicPrefix", "humidity", "humidity_sensor"),
        new Rule("mqtt", "meta:topicPrefix", "humi", "humidity_sensor"),
        new Rule("mqtt", "meta:topicPrefix", "temperature", "temperature_sensor"),
        new Rule("mqtt", "meta:topicPrefix", "temp", "temperature_sensor"),
        new Rule("mqtt", "meta:topicPrefix", "motion", "motion_sensor"),
        new Rule("mqtt", "meta:topicPrefix", "pir", "motion_sensor"),
        new Rule("mqtt", "meta:topicPrefix", "presence", "motion_sensor"),
        new Rule("mqtt", "meta:topicPrefix", "energy", "smart_meter"),
        new Rule("mqtt", "meta:topicPrefix", "power", "smart_meter"),
        new Rule("mqtt", "meta:topicPrefix", "watt", "smart_meter"),
        new Rule("mqtt", "meta:topicPrefix", "meter", "smart_meter"),
        new Rule("mqtt", "meta:topicPrefix", "sensor", "environmental_sensor"),

        // Bluetooth — by service UUID or friendly name
        new Rule("bluetooth", "meta:serviceUuids", "181a", "environmental_sensor"), // Environmental Sensing
        new Rule("bluetooth", "meta:serviceUuids", "1809", "temperature_sensor"),   // Health Thermometer
        new Rule("bluetooth", "meta:serviceUuids", "ffe0", "smart_bulb"),           // Common BLE bulb profile
        new Rule("bluetooth", "meta:serviceUuids", "fff0", "smart_plug"),           // Common BLE plug profile
        new Rule("bluetooth", "friendlyName", "bulb",    "smart_bulb"),
        new Rule("bluetooth", "friendlyName", "lamp",    "smart_bulb"),
        new Rule("bluetooth", "friendlyName", "light",   "smart_bulb"),
        new Rule("bluetooth", "friendlyName", "plug",    "smart_plug"),
        new Rule("bluetooth", "friendlyName", "socket",  "smart_plug"),
        new Rule("bluetooth", "friendlyName", "outlet",  "smart_plug"),
        new Rule("bluetooth", "friendlyName", "relay",   "smart_plug"),
        new Rule("bluetooth", "friendlyName", "therm",   "temperature_sensor"),
        new Rule("bluetooth", "friendlyName", "temp",    "temperature_sensor"),
        new Rule("bluetooth", "friendlyName", "humi",    "humidity_sensor"),
        new Rule("bluetooth", "friendlyName", "motion",  "motion_sensor"),
        new Rule("bluetooth", "friendlyName", "pir",     "motion_sensor"),

        // mDNS service type friendlyName keywords
        new Rule("mdns", "friendlyName", "_hap",        "homekit_device"),    // HomeKit/HAP accessory
        new Rule("mdns", "friendlyName", "_esphome",    "esphome_device"),    // ESPHome native API
        new Rule("mdns", "friendlyName", "_esphomelib", "esphome_device"),

        // mDNS printer service types — IP:port printers (Wi-Fi, Ethernet, multi-function)
        new Rule("mdns", "friendlyName", "_ipp",         "generic_printer"),   // Internet Printing Protocol
        new Rule("mdns", "friendlyName", "_ipps",        "generic_printer"),   // IPP over SSL/TLS
        new Rule("mdns", "friendlyName", "_pdl",         "generic_printer"),   // HP Page Description Language
        new Rule("mdns", "friendlyName", "_printer",     "generic_printer"),   // LPD (printer daemon)
        new Rule("mdns", "friendlyName", "_hpjetdirect", "generic_printer"),   // HP JetDirect RAW TCP

        // mDNS printer friendlyName keywords — brand names appearing in device names
        new Rule("mdns", "friendlyName", "printer",      "generic_printer"),
        new Rule("mdns", "friendlyName", "hp laserjet",  "generic_printer"),
        new Rule("mdns", "friendlyName", "hp officejet", "generic_printer"),
        new Rule("mdns", "friendlyName", "hp deskjet",   "generic_printer"),
        new Rule("mdns", "friendlyName", "epson",        "generic_printer"),
        new Rule("mdns", "friendlyName", "canon",        "generic_printer"),
        new Rule("mdns", "friendlyName", "brother",      "generic_printer"),
        new Rule("mdns", "friendlyName", "lexmark",      "generic_printer"),
        new Rule("mdns", "friendlyName", "xerox",        "generic_printer"),
        new Rule("mdns", "friendlyName", "ricoh",        "generic_printer"),

        // mDNS label printers (Zebra, DataMax, Eltron)
        new Rule("mdns", "friendlyName", "zebra",        "generic_printer"),
        new Rule("mdns", "friendlyName", "datamax",      "aviation_printer"),
        new Rule("mdns", "friendlyName", "eltron",       "aviation_printer"),

        // Printer (TCP 9100 raw / USB VID) — printerSubType from engine scanner
        new Rule("printer", "meta:printerSubType", "aviation",        "aviation_printer"),
        new Rule("printer", "meta:printerSubType", "OS",              "generic_printer"),
        new Rule("printer", "meta:printerSubType", "Serial",          "generic_printer"),
        // Printer by friendlyName keyword fallback
        new Rule("printer", "friendlyName", "datamax",   "aviation_printer"),
        new Rule("printer", "friendlyName", "eltron",    "aviation_printer"),
        new Rule("printer", "friendlyName", "ips",       "aviation_printer"),
        new Rule("printer", "friendlyName", "atb",       "aviation_printer"),
        new Rule("printer", "friendlyName", "bcbp",      "aviation_printer"),
        new Rule("printer", "friendlyName", "baggage",   "aviation_printer"),
        new Rule("printer", "friendlyName", "boarding",  "aviation_printer"),
        new Rule("printer", "friendlyName", "zebra zd",  "generic_printer"),
        new Rule("printer", "friendlyName", "zebra", "generic_printer"),
        new Rule("printer", "friendlyName", "hp ", "generic_printer"),
        new Rule("printer", "friendlyName", "epson", "generic_printer"),
        new Rule("printer", "friendlyName", "canon", "generic_printer"),
        new Rule("printer", "friendlyName", "brother", "generic_printer"),
        new Rule("printer", "friendlyName", "lexmark", "generic_printer"),
        new Rule("printer", "friendlyName", "xerox", "generic_printer"),
        new Rule("printer", "friendlyName", "ricoh", "generic_printer"),

        // Tuya LAN
        new Rule("tuya", "friendlyName", "bulb",   "smart_bulb"),
        new Rule("tuya", "friendlyName", "lamp",   "smart_bulb"),
        new Rule("tuya", "friendlyName", "light",  "smart_bulb"),
        new Rule("tuya", "friendlyName", "plug",   "smart_plug"),
        new Rule("tuya", "friendlyName", "socket", "smart_plug"),
        new Rule("tuya", "friendlyName", "outlet", "smart_plug"),
        new Rule("tuya", "friendlyName", "switch", "smart_plug"),
        new Rule("tuya", "friendlyName", "relay",  "smart_plug"),
        new Rule("tuya", "friendlyName", "motion", "motion_sensor"),
        new Rule("tuya", "friendlyName", "pir",    "motion_sensor"),
        new Rule("tuya", "friendlyName", "temp",   "temperature_sensor"),
        new Rule("tuya", "friendlyName", "humi",   "humidity_sensor"),

        // Matter — device-type IDs from uint16 TXT (CSA DCL)
        // Lights 0x0100, 0x0101, 0x010C, 0x010D; plug-in units 0x010A, 0x010B
        new Rule("matter", "meta:txt:DT", "256", "smart_bulb"),
        new Rule("matter", "meta:txt:DT", "257", "smart_bulb"),
        new Rule("matter", "meta:txt:DT", "268", "smart_bulb"), // 0x010C colour temperature light
        new Rule("matter", "meta:txt:DT", "269", "smart_bulb"), // 0x010D extended colour light
        new Rule("matter", "meta:txt:DT", "266", "smart_plug"),
        new Rule("matter", "meta:txt:DT", "267", "smart_plug"),
        // Sensors 0x0302 occupancy, 0x0306 temperature, 0x0307 humidity
        new Rule("matter", "meta:txt:DT", "770", "motion_sensor"),
        new Rule("matter", "meta:txt:DT", "775", "temperature_sensor"),
        new Rule("matter", "meta:txt:DT", "776", "humidity_sensor"),
        // Fallbacks when DT TXT is absent
        new Rule("matter", "meta:serviceType", "_matterc", "matter_commissionable"),
        new Rule("matter", "meta:isThreadBorderRouter", "true", "matter_border_router"),
        new Rule("matter", "friendlyName", "bulb", "smart_bulb"),
        new Rule("matter", "friendlyName", "lamp", "smart_bulb"),
        new Rule("matter", "friendlyName", "light", "smart_bulb"),
        new Rule("matter", "friendlyName", "plug", "smart_plug"),
        new Rule("matter", "friendlyName", "socket", "smart_plug"),
        new Rule("matter", "friendlyName", "motion", "motion_sensor"),
        new Rule("matter", "friendlyName", "border", "matter_border_router"),

        // CAN-bus — match by CAN ID decimal/hex or friendly name keys
        new Rule("canbus", "meta:canId", "384", "can_engine_rpm"),      // 0x180 engine RPM
        new Rule("canbus", "meta:canId", "512", "can_vehicle_speed"),   // 0x200 vehicle speed
        new Rule("canbus", "meta:canId", "768", "can_door_status"),     // 0x300 door status
        new Rule("canbus", "meta:canIdHex", "0x180", "can_engine_rpm"),
        new Rule("canbus", "meta:canIdHex", "0x200", "can_vehicle_speed"),
        new Rule("canbus", "meta:canIdHex", "0x300", "can_door_status"),
        new Rule("canbus", "meta:signal", "rpm",   "can_engine_rpm"),
        new Rule("canbus", "meta:signal", "speed", "can_vehicle_speed"),
        new Rule("canbus", "meta:signal", "doors", "can_door_status"),
        new Rule("canbus", "friendlyName", "rpm",   "can_engine_rpm"),
        new Rule("canbus", "friendlyName", "speed", "can_vehicle_speed"),
        new Rule("canbus", "friendlyName", "door",  "can_door_status"),

        // Modbus — deviceClass from connectionString parse
        new Rule("modbus", "meta:deviceClass", "gateway", "modbus_gateway"),
        new Rule("modbus", "meta:deviceClass", "plc",     "modbus_plc"),
    ];
}
