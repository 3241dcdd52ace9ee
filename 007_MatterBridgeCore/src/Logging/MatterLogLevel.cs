/*
 * Severity levels numbered 0 to 5 from Trace to Critical, so a numeric comparison follows
 * severity.
 */
namespace MatterBridge.Core.Logging;

public enum MatterLogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical,
}
