namespace CanBusBridge.Core.Logging;

/// <summary>
/// Severity levels used by the CanBusBridge logging contract.
/// </summary>
public enum CanBusLogLevel
{
    /// <summary>
    /// Detailed trace information.
    /// </summary>
    Trace = 0,

    /// <summary>
    /// Diagnostic information useful for debugging.
    /// </summary>
    Debug = 1,

    /// <summary>
    /// General operational information.
    /// </summary>
    Information = 2,

    /// <summary>
    /// Non-fatal problem that deserves attention.
    /// </summary>
    Warning = 3,

    /// <summary>
    /// Failure that affects a specific operation.
    /// </summary>
    Error = 4,
}
