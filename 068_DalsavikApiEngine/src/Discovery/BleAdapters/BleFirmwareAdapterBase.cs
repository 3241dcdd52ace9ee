/*
 * Turns a semantic command id such as "switch_on" into a workflow node type plus a settings
 * dictionary for one BLE device. Each concrete adapter hands a GATT profile to the constructor.
 * Resolve asks that profile for the operation, service, characteristic, payload and encoding, then
 * maps the operation to a bluetooth node type. It also builds a label from a fixed text table and
 * the device's friendly name or address.
 */
using Dalsavik.Core.Discovery;
using Dalsavik.Core.Discovery.Bluetooth;

namespace Dalsavik.Api.Engine.Discovery.BleAdapters;

/// <summary>
/// Base class for BLE firmware adapters.
/// Translates semantic command IDs into generic NodeType + Settings
/// using a pluggable <see cref="IBleGattProfile"/>.
/// </summary>
public abstract class BleFirmwareAdapterBase : IFirmwareAdapter
{
    private readonly IBleGattProfile _profile;

    protected BleFirmwareAdapterBase(IBleGattProfile profile)
    {
        _profile = profile;
    }

    public abstract string AdapterId     { get; }
    public abstract string DisplayName   { get; }
    public abstract string Description   { get; }
    public abstract string Icon          { get; }

    /// <summary>BLE adapters serve the "ble" protocol only.</summary>
    public IReadOnlyList<string> SupportedProtocols { get; } = ["ble"];

    /// <summary>
    /// The adapter advertises exactly the commands its profile lists, so the two stay in step
    /// without a second list.
    /// </summary>
    public IReadOnlyList<string> SupportedCommands => _profile.SupportedCommands;

    // ------------------------------------------------------------------ resolution

    public FirmwareCommandResult? Resolve(
        string semanticCommandId, string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        var cmd = _profile.Resolve(semanticCommandId);
        // A command the profile does not know yields null rather than an exception, so the caller
        // can try another adapter or skip the command.
        if (cmd == null) return null;

        // Map abstract BLE operation → node type
        var nodeType = cmd.Operation switch
        {
            BleOperation.Write     => "bluetooth.writeCharacteristic",
            BleOperation.Read      => "bluetooth.readCharacteristic",
            BleOperation.Subscribe => "bluetooth.subscribeCharacteristic",
            _ => throw new InvalidOperationException($"Unknown BleOperation value: {cmd.Operation}"),
        };

        // The timeout is fixed at 10000 ms for every command and is stored as a string, like the
        // other values.
        var settings = new Dictionary<string, object?>
        {
            ["deviceAddress"]       = deviceAddress,
            ["serviceUuid"]         = cmd.ServiceUuid,
            ["characteristicUuid"]  = cmd.CharacteristicUuid,
            ["encoding"]            = cmd.Encoding,
            ["timeoutMs"]           = "10000",
        };

        // Reads and subscriptions carry no payload, so the value key is left out rather than set
        // to null.
        if (cmd.ValueHex != null)
            settings["value"] = cmd.ValueHex;

        deviceMetadata.TryGetValue("friendlyName", out var friendly);
        // A missing or empty friendlyName falls back to the device address.
        var deviceLabel = !string.IsNullOrEmpty(friendly) ? friendly : deviceAddress;

        // Example: "switch_on" on a device whose friendlyName is "Desk Lamp" gives the label "Turn
        // On — Desk Lamp".
        return new FirmwareCommandResult
        {
            NodeType       = nodeType,
            SuggestedLabel = SemanticLabel(semanticCommandId) + " — " + deviceLabel,
            Settings       = settings,
        };
    }

    /// <summary>
    /// Ids not in this table are shown verbatim, so "custom_cmd" stays "custom_cmd".
    /// </summary>
    private static string SemanticLabel(string id) => id switch
    {
        "switch_on"       => "Turn On",
        "switch_off"      => "Turn Off",
        "toggle"          => "Toggle",
        "set_brightness"  => "Set Brightness",
        "read_sensor"     => "Read State",
        "telemetry_stream" => "Subscribe Telemetry",
        "energy_monitor"  => "Read Energy",
        "motion_detect"   => "Subscribe Motion",
        _                 => id,
    };
}
