namespace CanBusBridge.Core.Exceptions;

/// <summary>
/// Raised when the requested CAN interface cannot be found.
/// </summary>
public sealed class CanBusInterfaceNotFoundException : CanBusTransportException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CanBusInterfaceNotFoundException"/> class.
    /// </summary>
    /// <param name="interfaceName">Missing interface name.</param>
    public CanBusInterfaceNotFoundException(string interfaceName)
        : base($"CAN interface '{interfaceName}' was not found.", interfaceName)
    {
    }
}
