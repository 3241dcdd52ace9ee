namespace CanBusBridge.Core.Exceptions;

/// <summary>
/// Raised when payload encoding or decoding fails.
/// </summary>
public sealed class CanBusPayloadCodecException : CanBusException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CanBusPayloadCodecException"/> class.
    /// </summary>
    /// <param name="message">Codec failure description.</param>
    public CanBusPayloadCodecException(string message) : base(message)
    {
    }
}
