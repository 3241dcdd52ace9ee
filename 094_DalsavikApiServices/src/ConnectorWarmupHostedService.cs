using Microsoft.Extensions.Hosting;
using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Services;

/// <summary>
/// Prefetches connector definitions and built-in executor registration at startup so the
/// first Canvas / Add Node browser request does not have to wait for it.
/// </summary>
public sealed class ConnectorWarmupHostedService : IHostedService
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<ConnectorWarmupHostedService> _log;

    public ConnectorWarmupHostedService(IServiceProvider sp, ILogger<ConnectorWarmupHostedService> log)
    {
        _sp = sp;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Fire-and-forget so host startup is not blocked; CancellationToken.None means shutdown
        // does not cancel warmup.
        _ = Task.Run(WarmAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Despite its name this runs synchronously inside Task.Run.
    /// </summary>
    private void WarmAsync()
    {
        try
        {
            if (_sp.GetService(typeof(BuiltInConnectorCatalog)) is BuiltInConnectorCatalog cat)
                cat.WarmDefinitions();

            // Resolve the node registry and executor resolver once so they are built ahead of time.
            _ = _sp.GetService(typeof(INodeRegistry));
            // Results are discarded; only the side effect of building the singletons matters.
            _ = _sp.GetService(typeof(ICapabilityExecutorResolver));

            _log.LogInformation("[Startup] Connector catalog warmed.");
        }
        catch (Exception ex)
        {
            // Failure only costs latency, since the services are built lazily on first real
            // request anyway.
            _log.LogWarning(ex, "[Startup] Connector warmup failed — first UI request will retry.");
        }
    }
}
