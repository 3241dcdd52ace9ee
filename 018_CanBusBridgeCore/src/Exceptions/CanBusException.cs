namespace CanBusBridge.Core.Exceptions;

/// <summary>
/// Base exception for all CanBusBridge failures.
/// </summary>
public class CanBusException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CanBusException"/> class.
    /// </summary>
    /// <param name="message">Human-readable message.</param>
    public CanBusException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CanBusException"/> class.
    /// </summary>
    /// <param name="message">Human-readable message.</param>
    /// <param name="inner">Underlying exception.</param>
    public CanBusException(string message, Exception inner) : base(message, inner)
    {
    }
}
