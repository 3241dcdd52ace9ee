namespace CanBusBridge.Core.Exceptions;

/// <summary>
/// Represents a transport-level CAN communication failure.
/// </summary>
public class CanBusTransportException : CanBusException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CanBusTransportException"/> class.
    /// </summary>
    /// <param name="message">Human-readable message.</param>
    /// <param name="interfaceName">Affected CAN interface name.</param>
    /// <param name="inner">Underlying exception.</param>
    public CanBusTransportException(string message, string? interfaceName = null, Exception? inner = null)
        : base(message, inner)
    {
        // Null when the failure is not tied to one interface; the not-found subclass always passes
        // the name it could not find, so catch sites can report it.
        InterfaceName = interfaceName;
    }

    /// <summary>
    /// Gets the affected interface name.
    /// </summary>
    public string? InterfaceName { get; }
}
