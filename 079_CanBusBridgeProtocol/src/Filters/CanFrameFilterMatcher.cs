/*
 * Decides whether a frame passes: remote and extended frames are rejected unless they are
 * accepted, an empty filter set admits the rest, and otherwise a filter of the same format must
 * match.
 */
using CanBusBridge.Protocol.Frames;

namespace CanBusBridge.Protocol.Filters;

/// <summary>Determines whether a raw frame passes an (empty-means-no-filtering) acceptance filter set.</summary>
public static class CanFrameFilterMatcher
{
    public static bool Matches(
        RawCanFrame frame,
        IReadOnlyList<CanSocketFilter> filters,
        bool acceptExtendedIds,
        bool acceptRemoteFrames)
    {
        if (frame.IsRemote && !acceptRemoteFrames) return false;
        if (frame.IsExtended && !acceptExtendedIds) return false;
        if (filters.Count == 0) return true;

        foreach (var filter in filters)
        {
            if (filter.IsExtended != frame.IsExtended) continue;
            // Bits outside the mask are ignored: Id 0x100 with mask 0x700 passes 0x1A5, since
            // 0x1A5 & 0x700 = 0x100.
            if (((frame.Id & filter.Mask) == (filter.Id & filter.Mask))) return true;
        }

        return false;
    }
}
