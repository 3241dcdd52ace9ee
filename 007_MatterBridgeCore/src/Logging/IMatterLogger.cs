/*
 * Single-method sink that receives fully built log entries.
 */
namespace MatterBridge.Core.Logging;

public interface IMatterLogger
{
    void Log(MatterLogEntry entry);
}
