/*
 * Holds one device binding for an export package: its IDs, connector, display name and a free-form
 * configuration map. ExportManifest.Devices carries a list of these into the serialized manifest.
 */
namespace Dalsavik.Api.Services.Export;

/// <summary>Device binding included in the export package.</summary>
public sealed class ExportedDevice
{
    public string?                    ProfileId         { get; init; }
    public string?                    FirmwareAdapterId { get; init; }
    public string                     DeviceInstanceId  { get; init; } = string.Empty;
    public string                     ConnectorId       { get; init; } = string.Empty;
    public string                     DisplayName       { get; init; } = string.Empty;
    public Dictionary<string, object> Configuration     { get; init; } = new();
}
