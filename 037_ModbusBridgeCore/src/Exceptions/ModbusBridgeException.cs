/*
 * Base bridge exception; the inner exception is optional and may be null.
 */
namespace ModbusBridge.Core.Exceptions;

public class ModbusBridgeException : Exception
{
    public ModbusBridgeException(string message, Exception? inner = null)
        : base(message, inner) { }
}
