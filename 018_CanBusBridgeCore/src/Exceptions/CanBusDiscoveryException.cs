namespace CanBusBridge.Core.Exceptions;

/// <summary>
/// Raised when interface discovery cannot be completed.
/// </summary>
public sealed class CanBusDiscoveryException : CanBusException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CanBusDiscoveryException"/> class.
    /// </summary>
    /// <param name="message">Discovery failure description.</param>
    /// <param name="inner">Underlying exception.</param>
    public CanBusDiscoveryException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
