namespace CanBusBridge.Protocol.Filters;

/// <summary>
/// An acceptance filter applied to CAN socket traffic: a message with CAN-ID <c>x</c> passes if
/// <c>(x &amp; Mask) == (Id &amp; Mask)</c>. Standard/extended is matched via <see cref="IsExtended"/>.
/// </summary>
public sealed record CanSocketFilter(uint Id, uint Mask, bool IsExtended);
