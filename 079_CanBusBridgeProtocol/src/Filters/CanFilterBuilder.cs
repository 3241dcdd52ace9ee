/*
 * Builds socket filters from ID filters; null or empty input yields an empty set, which the
 * matcher treats as accept-all.
 */
using CanBusBridge.Core.Models.Workflow;

namespace CanBusBridge.Protocol.Filters;

/// <summary>Converts <see cref="CanBusIdFilter"/> inputs into enforceable <see cref="CanSocketFilter"/> values.</summary>
public static class CanFilterBuilder
{
    private const uint MaskStandard = 0x7FF;
    private const uint MaskExtended = 0x1FFFFFFF;

    public static IReadOnlyList<CanSocketFilter> Build(IReadOnlyList<CanBusIdFilter>? filters, bool acceptExtendedIds)
    {
        if (filters is null or { Count: 0 })
            return Array.Empty<CanSocketFilter>();

        return filters
            .Select(f => new CanSocketFilter(
                f.Id,
                f.Mask == 0
                    ? (f.IsExtended ? MaskExtended : MaskStandard)
                    : f.Mask,
                f.IsExtended & acceptExtendedIds))
            .ToArray();
    }
}
