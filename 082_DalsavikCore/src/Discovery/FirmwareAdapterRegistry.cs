using Dalsavik.Core.Discovery;

namespace Dalsavik.Core.Discovery;

/// <summary>Translates semantic device commands into firmware-specific commands.</summary>
public interface IFirmwareAdapter
{
    string AdapterId { get; }
    string DisplayName { get; }
    string Description { get; }
    string Icon { get; }
    IReadOnlyList<string> SupportedProtocols { get; }
    IReadOnlyList<string> SupportedCommands { get; }
    /// <summary>
    /// Returns a result object rather than null, so unsupported commands are reported through the
    /// result.
    /// </summary>
    FirmwareCommandResult Resolve(string semanticCommandId, string deviceAddress, IReadOnlyDictionary<string, string> deviceMetadata);
}

/// <summary>
/// Central registry of firmware adapters.
/// Consumers (connectors, execution engine) look up commands through the registry.
/// </summary>
public interface IFirmwareAdapterRegistry
{
    /// <summary>
    /// GetAdapter returns null for unknown ids.
    /// </summary>
    IReadOnlyList<IFirmwareAdapter> AllAdapters { get; }
    IFirmwareAdapter? GetAdapter(string adapterId);
    /// <summary>
    /// May return an empty list when no adapter supports the protocol.
    /// </summary>
    IReadOnlyList<IFirmwareAdapter> GetAdaptersForProtocol(string protocol);
}
