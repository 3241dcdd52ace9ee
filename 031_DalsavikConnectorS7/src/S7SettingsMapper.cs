/**
 * Dalsavik openflow — module S7SettingsMapper
 *
 * Role: Maps string-value settings from NodeInstance to S7.Net types
 * Exports: S7SettingsMapper (internal static class)
 * Depends on: S7.Net (S7.Net.CpuType)
 * Consumed by: S7ReadTagExecutor.cs, S7WriteTagExecutor.cs
 *
 * Security:  classification:normal. Parses only non-credential config
 *            values. No secrets logged or exposed.
 */

using S7.Net;

namespace Dalsavik.Connector.S7;

/// <summary>
/// Pure, static helpers for mapping string settings to S7.Net enum values.
/// Kept internal so the compiler enforces no accidental public surface.
/// </summary>
internal static class S7SettingsMapper
{
    /// <summary>
    /// Parses the CPU type setting into the S7.Net <see cref="CpuType"/> enum.
    /// Defaults to <see cref="CpuType.S71200"/> for unrecognised or absent values.
    /// </summary>
    public static CpuType ParseCpuType(string? value) => value switch
    {
        "S7200" => CpuType.S7200,
        "S7300" => CpuType.S7300,
        "S7400" => CpuType.S7400,
        "S71200" => CpuType.S71200,
        "S71500" => CpuType.S71500,
        _ => CpuType.S71200
    };
}
