namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Converts the monitoring target between its enum value and its manifest string.
/// </summary>
public static class ExportMonitoringTargetHelper
{
    public const string OnPremValue = "onprem";
    public const string CloudValue  = "cloud";

    /// <summary>
    /// Any value other than "cloud" after trim and lowercasing, including null or empty, maps to
    /// OnPrem.
    /// </summary>
    public static ExportMonitoringTarget Parse(string? raw) =>
        raw?.Trim().ToLowerInvariant() == CloudValue
            ? ExportMonitoringTarget.Cloud
            : ExportMonitoringTarget.OnPrem;

    /// <summary>
    /// Round-trips with Parse: Cloud gives "cloud", everything else "onprem".
    /// </summary>
    public static string ToManifestValue(ExportMonitoringTarget target) =>
        target == ExportMonitoringTarget.Cloud ? CloudValue : OnPremValue;
}
