namespace CanBusBridge.Core.Models.Workflow;

/// <summary>
/// Represents a request to encode field values into a CAN payload.
/// </summary>
public sealed record CanBusEncodeRequest
{
    /// <summary>
    /// Values to encode, keyed by schema field name.
    /// </summary>
    public required IReadOnlyDictionary<string, object> Values { get; init; }

    /// <summary>
    /// Field schema used for encoding.
    /// </summary>
    public required IReadOnlyDictionary<string, CanBusPayloadFieldSchema> Schema { get; init; }

    /// <summary>
    /// Requested payload length in bytes.
    /// </summary>
    public int PayloadLength { get; init; } = 8;
}
