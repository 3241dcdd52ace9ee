using MatterBridge.Core.Common;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Thread;
using MatterBridge.Core.Models.Workflow;
using MatterBridge.Discovery.DnsSd;
using MatterBridge.Discovery.Srp;
using MatterBridge.Discovery.Thread;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace MatterBridge.Discovery.Bridges
{
    /// <summary>
    /// Configuration for commissionable + operational discovery with optional SRP DNS-SD resolution
    /// and optional Thread dataset enrichment during discovery.
    /// </summary>
    public sealed record MatterDiscoveryOptions
    {
        private readonly IReadOnlyList<string> _serviceQueries;
        private readonly ISrpResolver? _srpResolver;
        private readonly IThreadMetadataProvider? _threadMetadataProvider;
        private readonly bool _enableThreadDiscovery;
        private readonly IReadOnlyList<string> _threadServiceQueries;
        private readonly IThreadBorderRouterGateway? _threadBorderRouterGateway;
        private readonly IThreadOperationalDatasetParser? _threadOperationalDatasetParser;
        private readonly OtBorderRouterRestOptions? _otBorderRouterRest;

        /// <summary>
        /// Gets the mDNS service types to query. Defaults to the protocol-standard Matter commissionable and operational names.
        /// </summary>
        public IReadOnlyList<string> ServiceQueries
        {
            get => _serviceQueries;
            init => _serviceQueries = value;
        }

        /// <summary>
        /// Gets the optional SRP DNS-SD resolver used to enrich discovery results with TXT records beyond plain mDNS browsing.
        /// </summary>
        public ISrpResolver? SrpResolver
        {
            get => _srpResolver;
            init => _srpResolver = value;
        }

        /// <summary>
        /// Gets the optional metadata provider used to enrich discovered devices with Thread/OpenThread metadata.
        /// </summary>
        public IThreadMetadataProvider? ThreadMetadataProvider
        {
            get => _threadMetadataProvider;
            init => _threadMetadataProvider = value;
        }

        /// <summary>
        /// Gets a value indicating whether Thread-specific service discovery should be performed in addition to the
        /// standard Matter commissionable/operational queries.
        /// </summary>
        public bool EnableThreadDiscovery
        {
            get => _enableThreadDiscovery;
            init => _enableThreadDiscovery = value;
        }

        /// <summary>
        /// Gets additional DNS-SD queries performed to find Thread network advertisements.
        /// These are merged into <see cref="ServiceQueries"/> when <see cref="EnableThreadDiscovery"/> is true.
        /// When empty, the standard Thread mDNS queries are used.
        /// </summary>
        public IReadOnlyList<string> ThreadServiceQueries
        {
            get => _threadServiceQueries;
            init => _threadServiceQueries = value;
        }

        /// <summary>
        /// Gets the optional gateway used to fetch active/pending operational datasets from Border Routers.
        /// </summary>
        public IThreadBorderRouterGateway? ThreadBorderRouterGateway
        {
            get => _threadBorderRouterGateway;
            init => _threadBorderRouterGateway = value;
        }

        /// <summary>
        /// Gets the optional parser used to decode raw TLVs into <see cref="ThreadOperationalDataset"/> instances.
        /// </summary>
        public IThreadOperationalDatasetParser? ThreadOperationalDatasetParser
        {
            get => _threadOperationalDatasetParser;
            init => _threadOperationalDatasetParser = value;
        }

        /// <summary>
        /// Gets the optional HTTP-based Border Router gateway settings.
        /// </summary>
        public OtBorderRouterRestOptions? OtBorderRouterRest
        {
            get => _otBorderRouterRest;
            init => _otBorderRouterRest = value;
        }

        /// <summary>
        /// Creates a new instance of <see cref="MatterDiscoveryOptions"/>.
        /// </summary>
        public MatterDiscoveryOptions()
        {
            // Only ServiceQueries gets a default here; ThreadServiceQueries stays unset, so
            // Normalize must treat a null or empty Thread list as "use the defaults".
            _serviceQueries = MatterProtocolDefaults.MatterServiceQueries;
        }
    }

    /// <summary>
    /// Normalizes discovery options: merges Thread queries and resolves the border router gateway.
    /// </summary>
    internal static class MatterDiscoveryOptionsValidator
    {
        public static MatterDiscoveryOptions Normalize(MatterDiscoveryOptions? options)
        {
            // A null options object is treated like a default one, so callers never have to supply
            // it.
            options ??= new MatterDiscoveryOptions();

            // A null or empty list falls back to the standard queries, so discovery never runs
            // with nothing to browse. The list is copied so the caller's list is never changed.
            var serviceQueries = options.ServiceQueries is { Count: > 0 }
                ? options.ServiceQueries.ToList()
                : MatterProtocolDefaults.MatterServiceQueries.ToList();

            if (options.EnableThreadDiscovery)
            {
                // This falls back to the standard Thread queries when the custom list is null or
                // empty, as the property documentation promises.
                var threadQueries = options.ThreadServiceQueries is { Count: > 0 }
                    ? options.ThreadServiceQueries
                    : MatterProtocolDefaults.ThreadServiceQueries;

                foreach (var query in threadQueries)
                {
                    // Blank entries are skipped, and duplicates are compared case-insensitively.
                    // For example, with "_MESHCOP._udp.local" already present,
                    // "_meshcop._udp.local" is not added. The existing entries keep their order
                    // and new ones are appended.
                    if (!string.IsNullOrWhiteSpace(query) &&
                        !serviceQueries.Contains(query, StringComparer.OrdinalIgnoreCase))
                    {
                        serviceQueries.Add(query);
                    }
                }
            }

            // This returns a copy, so the caller's instance stays unchanged. The merged queries
            // are stored as an array, so later changes to the working list cannot leak into the
            // result.
            return options with
            {
                ServiceQueries = serviceQueries.ToArray(),
                ThreadBorderRouterGateway = ResolveBorderRouterGateway(options)
            };
        }

        private static IThreadBorderRouterGateway? ResolveBorderRouterGateway(MatterDiscoveryOptions options)
        {
            // A gateway the caller supplies explicitly always wins, even when Thread discovery is
            // disabled.
            if (options.ThreadBorderRouterGateway is not null)
            {
                return options.ThreadBorderRouterGateway;
            }

            // A default gateway is built only when Thread discovery is enabled; otherwise the
            // result stays null.
            if (!options.EnableThreadDiscovery)
            {
                return null;
            }

            // Default composite: OTBR REST (when configured) + TXT fallback.
            if (options.OtBorderRouterRest is not null)
            {
                // The REST gateway is listed before the TXT-record gateway, so it is consulted
                // first; keep this order if the list is changed.
                return new CompositeThreadBorderRouterGateway(new IThreadBorderRouterGateway[]
                {
                    new OtBorderRouterRestGateway(options.OtBorderRouterRest),
                    new TxtRecordThreadBorderRouterGateway()
                });
            }

            // Without REST settings, only the TXT-record gateway is used.
            return new TxtRecordThreadBorderRouterGateway();
        }
    }

    /// <summary>
    /// Contract for Matter commissionable + operational discovery.
    /// </summary>
    public interface IMatterDiscoveryBridge
    {
        Task<List<MatterDeviceDiscovered>> DiscoverDevicesAsync(
            MatterDiscoveryRequest request,
            CancellationToken cancellationToken);
    }
}
