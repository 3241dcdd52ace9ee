namespace CanBusBridge.Core.Models.Workflow;

/// <summary>
/// Describes the logical layout and encoding rules of a CAN payload field.
/// </summary>
public sealed record CanBusPayloadFieldSchema
{
    /// <summary>
    /// Byte offset inside the payload.
    /// </summary>
    public required int Offset { get; init; }

    /// <summary>
    /// Number of bytes consumed by the field.
    /// </summary>
    public required int Length { get; init; }

    /// <summary>
    /// Logical field type.
    /// </summary>
    public required string Type { get; init; }

    /// <summary>
    /// Scale multiplier.
    /// </summary>
    public double Scale { get; init; } = 1.0;

    /// <summary>
    /// Offset added after scaling.
    /// </summary>
    public double OffsetValue { get; init; }

    /// <summary>
    /// Indicates whether multi-byte values are encoded in little-endian order.
    /// </summary>
    public bool LittleEndian { get; init; } = true;
}
