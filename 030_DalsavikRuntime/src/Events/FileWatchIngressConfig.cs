/*
 * Builds the file-watch ingress settings from the bundle manifest's routes followed by the routes
 * in the Runtime:FileWatch:Routes configuration section.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Dalsavik.Core.Events;

namespace Dalsavik.Runtime.Events;

public sealed class FileWatchIngressConfig
{
    public bool Enabled { get; init; }

    public IReadOnlyList<FileWatchRoute> Routes { get; init; } = System.Array.Empty<FileWatchRoute>();

    public static FileWatchIngressConfig Resolve(
        RuntimeBundleManifest bundle,
        IConfiguration configuration)
    {
        var disabled = string.Equals(
            configuration["Runtime:FileWatchIngressEnabled"],
            "false",
            System.StringComparison.OrdinalIgnoreCase);

        var routes = new List<FileWatchRoute>(bundle.FileWatchRoutes);
        var configSection = configuration.GetSection("Runtime:FileWatch:Routes");
        // Configuration routes are appended, not merged, so a path listed in both places gives two
        // routes.
        if (configSection.Exists())
        {
            foreach (var child in configSection.GetChildren())
            {
                var route = child.Get<FileWatchRoute>();
                if (route != null && !string.IsNullOrWhiteSpace(route.Path))
                    routes.Add(route);
            }
        }

        // Also drops bundle routes with a blank Path, since only configuration entries were
        // checked above.
        routes = routes.Where(r => !string.IsNullOrWhiteSpace(r.Path)).ToList();

        // Ingress runs only when it isn't switched off with "false" and at least one route
        // remains; the route list is kept even when ingress is disabled.
        return new FileWatchIngressConfig
        {
            Enabled = !disabled && routes.Count > 0,
            Routes = routes
        };
    }
}
