/*
 * Sealed subtype with a message-only constructor, so its inner exception is always null.
 */
namespace ModbusBridge.Core.Exceptions;

public sealed class ModbusValidationException : ModbusBridgeException
{
    public ModbusValidationException(string message)
        : base(message) { }
}
