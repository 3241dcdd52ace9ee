/*
 * Holds a fixed, static set of twenty device profiles and answers lookups over them. The profiles
 * array is built once per process, and a case-insensitive dictionary keyed by profile id is
 * derived from it when the type is initialised. AllProfiles hands out the array itself, while
 * GetProfile goes through the dictionary. Every catalog instance therefore shares the same profile
 * objects. A new profile is added as an array entry, and its id must differ from every other id
 * even when case is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery;

/// <summary>
/// Provides the canonical list of built-in device profiles and resolves profiles by id.
///
/// Profiles are grouped by source/protocol category: the IoT home-automation types
/// (smart bulb/plug, sensors, meters, ESPHome and HomeKit devices), Matter devices, the
/// CAN-bus automotive nodes, the industrial Modbus nodes, and printers. The display
/// order is the insertion order of <c>_profiles</c>.
/// </summary>
public sealed class DeviceProfileCatalog : IDeviceProfileCatalog
{
    /// <summary>
    /// This field must stay declared above _index, because static field initialisers run in textual
    /// order and _index reads this array while it is built. Moved below, it would still be null
    /// when ToDictionary runs, and type initialisation would fail. Several profiles share the same
    /// capability list, and smart_plug and modbus_gateway share an icon, so only ProfileId tells
    /// them apart.
    /// </summary>
    private static readonly IReadOnlyList<DeviceProfile> _profiles = new[]
    {
        new DeviceProfile
        {
            // ProfileId is the lookup key. Two ids that differ only in case, such as "smart_bulb"
            // and "Smart_Bulb", would make the ToDictionary call below throw during type
            // initialisation, and then no catalog could be used at all.
            ProfileId    = "smart_bulb",
            DisplayName  = "Smart Bulb",
            Description  = "A controllable light bulb with on/off, dimming, and colour control.",
            Icon         = "💡",
            Capabilities = new[] { "switch_on", "switch_off", "toggle", "set_brightness", "set_color_temp", "set_color" }
        },
        new DeviceProfile
        {
            ProfileId    = "smart_plug",
            DisplayName  = "Smart Plug",
            Description  = "A controllable mains socket with on/off and optional energy monitoring.",
            Icon         = "🔌",
            Capabilities = new[] { "switch_on", "switch_off", "toggle", "energy_monitor" }
        },
        new DeviceProfile
        {
            ProfileId    = "temperature_sensor",
            DisplayName  = "Temperature Sensor",
            Description  = "Measures ambient temperature and reports it as a telemetry stream.",
            Icon         = "🌡",
            Capabilities = new[] { "read_sensor", "telemetry_stream" }
        },
        new DeviceProfile
        {
            ProfileId    = "humidity_sensor",
            DisplayName  = "Humidity Sensor",
            Description  = "Measures relative humidity and reports it as a telemetry stream.",
            Icon         = "💧",
            Capabilities = new[] { "read_sensor", "telemetry_stream" }
        },
        new DeviceProfile
        {
            ProfileId    = "motion_sensor",
            DisplayName  = "Motion Sensor",
            Description  = "Detects motion or presence and emits events.",
            Icon         = "🚶",
            Capabilities = new[] { "motion_detect", "telemetry_stream" }
        },
        new DeviceProfile
        {
            ProfileId    = "smart_meter",
            DisplayName  = "Smart Energy Meter",
            Description  = "Monitors energy consumption (watts, kWh) of connected loads.",
            Icon         = "⚡",
            Capabilities = new[] { "energy_monitor", "telemetry_stream" }
        },
        new DeviceProfile
        {
            ProfileId    = "environmental_sensor",
            DisplayName  = "Environmental Sensor",
            Description  = "Multi-parameter sensor (temperature, humidity, pressure, air quality).",
            Icon         = "🌱",
            Capabilities = new[] { "read_sensor", "telemetry_stream" }
        },
        new DeviceProfile
        {
            ProfileId    = "esphome_device",
            DisplayName  = "ESPHome Device",
            Description  = "A device running ESPHome firmware — may expose switches, sensors, or both.",
            Icon         = "🔧",
            Capabilities = new[] { "switch_on", "switch_off", "read_sensor" }
        },
        new DeviceProfile
        {
            ProfileId    = "homekit_device",
            DisplayName  = "Apple HomeKit Device",
            Description  = "An accessory advertised via HomeKit Accessory Protocol (HAP / mDNS).",
            Icon         = "🏠",
            Capabilities = new[] { "switch_on", "switch_off" }
        },
        // ── Matter (CSA) devices ──────────────────────────────────────────────
        new DeviceProfile
        {
            ProfileId    = "matter_device",
            DisplayName  = "Matter Device",
            Description  = "A commissioned Matter endpoint on the local network (UDP operational channel).",
            Icon         = "🧩",
            Capabilities = new[] { "switch_on", "switch_off", "toggle", "read_sensor", "telemetry_stream" }
        },
        new DeviceProfile
        {
            ProfileId    = "matter_commissionable",
            DisplayName  = "Matter (Commissioning)",
            Description  = "A Matter device in commissioning mode — ready to be paired to a fabric.",
            Icon         = "🔑",
            Capabilities = new[] { "read_sensor" }
        },
        new DeviceProfile
        {
            ProfileId    = "matter_border_router",
            DisplayName  = "Matter / Thread Border Router",
            Description  = "Infrastructure device bridging Thread or Wi-Fi Matter devices to the IP network.",
            Icon         = "🌐",
            Capabilities = new[] { "read_sensor", "telemetry_stream" }
        },
        // ── CAN bus devices ────────────────────────────────────────────────
        new DeviceProfile
        {
            ProfileId    = "can_engine_rpm",
            DisplayName  = "CAN Engine RPM",
            Description  = "Engine speed signal observed on the CAN bus (typical ID 0x180).",
            Icon         = "🏎",
            Capabilities = new[] { "read_sensor", "telemetry_stream" }
        },
        new DeviceProfile
        {
            ProfileId    = "can_vehicle_speed",
            DisplayName  = "CAN Vehicle Speed",
            Description  = "Vehicle speed signal observed on the CAN bus (typical ID 0x200).",
            Icon         = "🚗",
            Capabilities = new[] { "read_sensor", "telemetry_stream" }
        },
        new DeviceProfile
        {
            ProfileId    = "can_door_status",
            DisplayName  = "CAN Door Status",
            Description  = "Door lock/status signal observed on the CAN bus (typical ID 0x300).",
            Icon         = "🚪",
            Capabilities = new[] { "read_sensor", "open_close" }
        },
        new DeviceProfile
        {
            ProfileId    = "can_bus_node",
            DisplayName  = "CAN Bus Node",
            Description  = "A CAN identifier observed during passive discovery.",
            Icon         = "🚌",
            Capabilities = new[] { "read_sensor", "telemetry_stream" }
        },
        // ── Modbus TCP devices ─────────────────────────────────────────────
        new DeviceProfile
        {
            ProfileId    = "modbus_plc",
            DisplayName  = "Modbus TCP PLC",
            Description  = "A Modbus TCP endpoint (PLC or single-unit device) discovered on the LAN.",
            Icon         = "⚙",
            Capabilities = new[] { "read_sensor", "telemetry_stream" }
        },
        new DeviceProfile
        {
            ProfileId    = "modbus_gateway",
            DisplayName  = "Modbus TCP Gateway",
            Description  = "A Modbus TCP host with multiple responding unit IDs (multi-drop / gateway).",
            Icon         = "🔌",
            Capabilities = new[] { "read_sensor", "telemetry_stream" }
        },
        // ── Printer devices ────────────────────────────────────────────────
        new DeviceProfile
        {
            ProfileId    = "generic_printer",
            DisplayName  = "Printer",
            Description  = "A printer device available for printing documents, labels, or files.",
            Icon         = "🖨",
            Capabilities = new[] { "print", "read_printer_status" }
        },
        new DeviceProfile
        {
            ProfileId    = "aviation_printer",
            DisplayName  = "Aviation Printer",
            Description  = "A printer conforming to an aviation / IATA industry standard (e.g. BCBP boarding pass, ATB2 boarding card, bag tag printer).",
            Icon         = "✈️",
            Capabilities = new[] { "print", "read_printer_status" }
        },
    };

    /// <summary>
    /// The dictionary uses StringComparer.OrdinalIgnoreCase, so GetProfile("MODBUS_PLC") and
    /// GetProfile("modbus_plc") return the same profile, and no culture-specific casing rules
    /// apply. It holds the same profile references as _profiles.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DeviceProfile> _index =
        _profiles.ToDictionary(p => p.ProfileId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the shared array in its declared order, from smart_bulb through aviation_printer,
    /// with no filtering or sorting.
    /// </summary>
    public IReadOnlyList<DeviceProfile> AllProfiles => _profiles;

    /// <summary>
    /// Resolves the id through _index and returns null rather than throwing when nothing matches,
    /// for example for "smart_lock". A null profileId goes straight to Dictionary.TryGetValue,
    /// which throws ArgumentNullException.
    /// </summary>
    public DeviceProfile? GetProfile(string profileId)
        => _index.TryGetValue(profileId, out var p) ? p : null;
}
