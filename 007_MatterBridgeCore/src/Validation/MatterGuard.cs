namespace MatterBridge.Core.Validation;

using System.Net;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Workflow;

/// <summary>
/// Defines argument and state validation helpers for Matter commissioning models.
/// </summary>
public static class MatterGuard
{
    /// <summary>
    /// Ensures an <see cref="IPAddress"/> is non-null and not a "none" address.
    /// </summary>
    /// <param name="address">Address candidate.</param>
    /// <param name="paramName">Caller argument name.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="address"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown when address is <see cref="IPAddress.None"/> or <see cref="IPAddress.IPv6None"/>.</exception>
    public static void AgainstNullAddress(IPAddress address, string paramName = "address")
    {
        // The null check must come first because Equals is called on the address below.
        ArgumentNullException.ThrowIfNull(address, paramName);

        if (address.Equals(IPAddress.None) || address.Equals(IPAddress.IPv6None))
        {
            throw new ArgumentException("Address must be a valid remote endpoint.", paramName);
        }
    }

    /// <summary>
    /// Ensures a network port is valid for transport operations.
    /// </summary>
    /// <param name="port">Port number.</param>
    /// <param name="paramName">Caller argument name.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when port is out of range [0, 65535].</exception>
    public static void AgainstInvalidPort(int port, string paramName = "port")
    {
        // Both bounds are inclusive: 0 and 65535 are valid, while -1 and 65536 throw.
        if (port is < 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(paramName, port, "Port is out of range.");
        }
    }

    /// <summary>
    /// Ensures a message context is non-null and all required transport metadata exists.
    /// </summary>
    /// <param name="context">Context candidate.</param>
    /// <param name="paramName">Caller argument name.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="context"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown when context fields are missing.</exception>
    public static void AgainstNullMessageContext(MatterMessageContext context, string paramName = "context")
    {
        ArgumentNullException.ThrowIfNull(context, paramName);

        // Session is checked before exchange, so a context missing both reports only the session.
        if (context.Session is null)
        {
            throw new ArgumentException("Message context must include a session.", paramName);
        }

        if (context.Exchange is null)
        {
            throw new ArgumentException("Message context must include an exchange.", paramName);
        }
    }

    /// <summary>
    /// Validates that a discovery result contains enough connectivity information.
    /// </summary>
    /// <param name="device">Discovered device.</param>
    /// <returns>True if endpoint data can be used by commissioning orchestration.</returns>
    public static bool IsConnectable(MatterDeviceDiscovered device)
    {
        // Stricter than the port guard: port 0 counts as not connectable here. This check returns
        // false instead of throwing, and it reads device without a null check.
        return device.Address is not null && device.Port > 0;
    }

    /// <summary>
    /// Validates request endpoint required by connect and receive APIs.
    /// </summary>
    /// <param name="address">Remote address.</param>
    /// <param name="port">Remote/local port.</param>
    /// <param name="paramPrefix">Caller argument prefix name.</param>
    public static void AgainstMissingNetworkEndpoint(IPAddress address, int port, string paramPrefix = "request")
    {
        // The prefix is joined to each field name, so with the default the errors name
        // "request.Address" or "request.Port".
        AgainstNullAddress(address, paramPrefix + ".Address");
        AgainstInvalidPort(port, paramPrefix + ".Port");
    }

    /// <summary>
    /// Validates timeout inputs for transport request structures.
    /// </summary>
    /// <param name="timeout">Timeout used by async commissioning transport operations.</param>
    /// <param name="paramName">Caller argument name.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when timeout is less than or equal to zero.</exception>
    public static void AgainstInvalidTimeout(TimeSpan timeout, string paramName = "timeout")
    {
        // TimeSpan.Zero is rejected along with negative spans; one tick is the smallest value that
        // passes.
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(paramName, timeout, "Timeout must be greater than zero.");
        }
    }
}
