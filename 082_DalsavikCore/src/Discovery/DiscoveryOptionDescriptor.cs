namespace Dalsavik.Core.Discovery;

/// <summary>Describes a user-configurable option for a device command generator.</summary>
public sealed class DiscoveryOptionDescriptor
{
    /// <summary>
    /// Key under which the user's chosen value for this option is stored.
    /// </summary>
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "text" when a descriptor does not name an input type.
    /// </summary>
    public string Type { get; init; } = "text";
    public string? Default { get; init; }
    public string? Placeholder { get; init; }
    public bool Required { get; init; }
}
