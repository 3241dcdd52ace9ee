using System.Runtime.CompilerServices;
using CanBusBridge.Core.Exceptions;
using CanBusBridge.Core.Logging;
using CanBusBridge.Core.Models;
using CanBusBridge.Core.Models.Workflow;
using CanBusBridge.Core.Validation;
using CanBusBridge.Protocol.Codecs;
using CanBusBridge.Protocol.Filters;
using CanBusBridge.Transport.Abstractions;

namespace CanBusBridge.Transport;

/// <summary>One-shot send and receive, each on its own socket.</summary>
public sealed class CanBusTransportBridge
{
    private readonly ICanSocketAdapterFactory _factory;

    public CanBusTransportBridge(ICanSocketAdapterFactory factory) => _factory = factory;

    public async Task<CanBusSendResult> SendAsync(CanBusSendRequest request, CancellationToken cancellationToken)
    {
        var frame = CanMessageMapper.FromSendRequest(request);
        await using var socket = _factory.Create();
        await socket.OpenAsync(request.InterfaceName, new CanSocketOpenOptions { UseCanFd = request.UseCanFd }, cancellationToken).ConfigureAwait(false);
        await socket.SendAsync(frame, cancellationToken).ConfigureAwait(false);
        return CanBusSendResult.Success(CanMessageMapper.ToMessage(frame, request.InterfaceName));
    }

    /// <summary>Waits for the first frame passing the filters; a timeout is a failed result, not an exception.</summary>
    public async Task<CanBusReceiveResult> ReceiveAsync(CanBusReceiveRequest request, CancellationToken cancellationToken)
    {
        CanBusWorkflowRequestValidator.Validate(request);
        await using var socket = _factory.Create();
        await socket.OpenAsync(request.InterfaceName, new CanSocketOpenOptions
        {
            Filters = CanFilterBuilder.Build(request.IdFilters, request.AcceptExtendedIds),
            AcceptExtendedIds = request.AcceptExtendedIds,
            AcceptRemoteFrames = request.AcceptRemoteFrames,
            UseCanFd = request.UseCanFd,
        }, cancellationToken).ConfigureAwait(false);

        var frame = await socket.TryReceiveAsync(request.Timeout, cancellationToken).ConfigureAwait(false);
        return frame is null
            ? CanBusReceiveResult.Fail($"No CAN frame received on {request.InterfaceName} within {request.Timeout.TotalMilliseconds:0} ms.", "timeout")
            : CanBusReceiveResult.Success(CanMessageMapper.ToMessage(frame, request.InterfaceName));
    }
}

/// <summary>Long-running listen: yields every matching frame; retries opening the socket with backoff.</summary>
public sealed class CanBusListener
{
    private readonly ICanSocketAdapterFactory _factory;
    private readonly ICanBusLogger _logger;

    public CanBusListener(ICanSocketAdapterFactory factory, ICanBusLogger? logger = null)
    {
        _factory = factory;
        _logger = logger ?? NullCanBusLogger.Instance;
    }

    public async IAsyncEnumerable<CanBusMessage> ListenAsync(
        CanBusListenRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        CanBusWorkflowRequestValidator.Validate(request);
        var options = new CanSocketOpenOptions
        {
            Filters = CanFilterBuilder.Build(request.IdFilters, request.AcceptExtendedIds),
            AcceptExtendedIds = request.AcceptExtendedIds,
            AcceptRemoteFrames = request.AcceptRemoteFrames,
            UseCanFd = request.UseCanFd,
        };
        TimeSpan delay = request.ReconnectDelay;

        while (!cancellationToken.IsCancellationRequested)
        {
            ICanSocketAdapter socket = _factory.Create();
            try
            {
                try
                {
                    await socket.OpenAsync(request.InterfaceName, options, cancellationToken).ConfigureAwait(false);
                }
                catch (CanBusTransportException ex)
                {
                    _logger.Log(new CanBusLogEntry(DateTimeOffset.UtcNow, CanBusLogLevel.Warning, "can.listen", ex.Message));
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, request.MaxReconnectDelay.Ticks));
                    continue;
                }

                delay = request.ReconnectDelay;
                while (!cancellationToken.IsCancellationRequested)
                {
                    var frame = await socket.TryReceiveAsync(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
                    if (frame is not null)
                    {
                        yield return CanMessageMapper.ToMessage(frame, request.InterfaceName);
                    }
                }
            }
            finally
            {
                await socket.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
