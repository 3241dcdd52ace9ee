/*
 * Runs one replay pass of undelivered bus messages when the host starts background services, then
 * finishes. Any failure, cancellation included, is logged as a warning and swallowed, so replay
 * problems never stop the host.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Api.Engine;

/// <summary>
/// Replays undelivered trigger events from the durable message bus as a background service.
/// </summary>
public sealed class MessageBusReplayService : BackgroundService
{
    private readonly DurableMessageBus _bus;
    private readonly ILogger<MessageBusReplayService> _logger;

    public MessageBusReplayService(DurableMessageBus bus, ILogger<MessageBusReplayService> logger)
    {
        _bus = bus;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _bus.ReplayUndeliveredAsync(stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MessageBusReplayService: replay failed — continuing startup without replay.");
        }
    }
}
