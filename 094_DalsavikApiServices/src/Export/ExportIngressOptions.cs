using Dalsavik.Core.Events;

namespace Dalsavik.Api.Services.Export;

/// <summary>Event routes and file watch routes handled by an exported runtime.</summary>
public sealed class ExportIngressOptions
{
    /// <summary>
    /// Null means not configured. Serialization treats an empty list the same as null.
    /// </summary>
    public List<EventRouteRule>? EventRoutes { get; set; }
    public List<FileWatchRoute>? FileWatchRoutes { get; set; }
}
