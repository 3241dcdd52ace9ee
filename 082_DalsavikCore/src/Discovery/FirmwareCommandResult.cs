namespace Dalsavik.Core.Discovery;

/// <summary>Typed result from a device command generator.</summary>
public sealed class FirmwareCommandResult
{
    /// <summary>Recommended Dalsavik node type to use (e.g. "firmata-gpio" or "joystick-gpio").</summary>
    public string NodeType { get; init; } = string.Empty;

    /// <summary>Pre-filled settings override for the node.</summary>
    public IReadOnlyDictionary<string, object> Settings { get; init; }
        = new Dictionary<string, object>();

    /// <summary>Optional label suggestion for the device name field in the wizard.</summary>
    public string? SuggestedLabel { get; init; }
}
