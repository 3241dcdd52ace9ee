namespace CanBusBridge.Core.Models.Workflow;

/// <summary>
/// Represents a request to decode a CAN frame into logical values.
/// </summary>
public sealed record CanBusDecodeRequest
{
    /// <summary>
    /// CAN identifier.
    /// </summary>
    public required uint Id { get; init; }

    /// <summary>
    /// Hex payload.
    /// </summary>
    public required string DataHex { get; init; }

    /// <summary>
    /// Field schema used for decoding.
    /// </summary>
    public required IReadOnlyDictionary<string, CanBusPayloadFieldSchema> Schema { get; init; }
}
