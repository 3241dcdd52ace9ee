/*
 * Adapts a caller-supplied callback into an IMatterLogger and forwards each entry synchronously; a
 * null callback or a null entry throws.
 */
namespace MatterBridge.Core.Logging;

using System;

using MatterBridge.Core.Logging;

public sealed class DelegateMatterLogger : IMatterLogger
{
    private readonly Action<MatterLogEntry> _callback;

    public DelegateMatterLogger(Action<MatterLogEntry> callback)
    {
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
    }

    public void Log(MatterLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        _callback(entry);
    }
}
