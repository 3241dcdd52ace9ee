/*
 * Sealed subtype of the bridge exception that forwards a message and an optional inner exception.
 */
namespace ModbusBridge.Core.Exceptions;

public sealed class ModbusDiscoveryException : ModbusBridgeException
{
    public ModbusDiscoveryException(string message, Exception? inner = null)
        : base(message, inner) { }
}
