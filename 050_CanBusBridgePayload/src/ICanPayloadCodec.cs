using System.Collections.Generic;
using CanBusBridge.Core.Models.Workflow;

namespace CanBusBridge.Payload;

/// <summary>
/// Encode and Decode are meant to round-trip through the same schema, up to the rounding and
/// clamping applied on encode.
/// </summary>
public interface ICanPayloadCodec
{
    /// <summary>Encodes a CAN payload using the declared field schema, returns hex.</summary>
    string Encode(CanBusEncodeRequest request);

    /// <summary>
    /// Returns one entry per schema field, keyed by field name.
    /// </summary>
    IReadOnlyDictionary<string, object?> Decode(CanBusDecodeRequest request);
}
