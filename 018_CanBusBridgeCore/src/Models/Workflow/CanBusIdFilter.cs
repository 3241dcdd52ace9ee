namespace CanBusBridge.Core.Models.Workflow;

/// <summary>
/// Represents a CAN identifier filter.
/// </summary>
public sealed record CanBusIdFilter
{
    /// <summary>
    /// CAN identifier.
    /// </summary>
    public required uint Id { get; init; }

    /// <summary>
    /// Filter mask.
    /// </summary>
    public uint Mask { get; init; } = 0x7FF;

    /// <summary>
    /// Indicates whether the filter targets extended identifiers.
    /// </summary>
    public bool IsExtended { get; init; }
}
