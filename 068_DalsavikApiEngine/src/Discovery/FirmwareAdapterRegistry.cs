/*
 * Holds the firmware adapters in registration order and offers lookup by id or by protocol.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery;

/// <summary>Concrete firmware adapter registry.</summary>
public sealed class FirmwareAdapterRegistry : IFirmwareAdapterRegistry
{
    private readonly IReadOnlyList<IFirmwareAdapter> _adapters;
    private readonly IReadOnlyDictionary<string, IFirmwareAdapter> _byId;

    public FirmwareAdapterRegistry(IEnumerable<IFirmwareAdapter> adapters)
    {
        var list = adapters.ToList();
        _adapters = list;
        // Ids are matched ignoring case, so two adapters whose ids differ only in case make
        // ToDictionary throw at construction.
        _byId = list.ToDictionary(a => a.AdapterId, StringComparer.OrdinalIgnoreCase);
    }

    public IFirmwareAdapter? GetAdapter(string adapterId)
        => _byId.TryGetValue(adapterId, out var a) ? a : null;

    /// <summary>
    /// Protocol matching also ignores case, and results keep registration order.
    /// </summary>
    public IReadOnlyList<IFirmwareAdapter> GetAdaptersForProtocol(string protocol)
        => _adapters.Where(a => a.SupportedProtocols.Any(p => p.Equals(protocol, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

    public IReadOnlyList<IFirmwareAdapter> AllAdapters => _adapters;
}
