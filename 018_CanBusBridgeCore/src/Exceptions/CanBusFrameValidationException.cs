namespace CanBusBridge.Core.Exceptions;

/// <summary>
/// Raised when a CAN frame fails local validation requirements.
/// </summary>
public sealed class CanBusFrameValidationException : CanBusException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CanBusFrameValidationException"/> class.
    /// </summary>
    /// <param name="message">Validation failure description.</param>
    public CanBusFrameValidationException(string message) : base(message)
    {
    }
}
