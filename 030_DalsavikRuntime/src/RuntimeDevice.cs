using System.Collections.Generic;

namespace Dalsavik.Runtime;

/// <summary>
/// A device entry carried by the runtime manifest.
/// </summary>
public sealed class RuntimeDevice
{
	public string? ProfileId         { get; init; }
	public string? FirmwareAdapterId { get; init; }
	public string DeviceInstanceId   { get; init; } = string.Empty;
	public string ConnectorId        { get; init; } = string.Empty;
	public string DisplayName        { get; init; } = string.Empty;
	/// <summary>
	/// Values are typed as object. Readers convert them with ToString before parsing.
	/// </summary>
	public Dictionary<string, object> Configuration { get; init; } = new();
}
