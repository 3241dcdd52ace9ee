/*
 * Sends and receives single UDP datagrams over dual-mode IPv6 sockets, and turns socket errors and
 * cancellation into result records instead of exceptions. Each call creates its own socket through
 * the injected factory and disposes it before returning, so calls share no socket state. The
 * connect-request send validates the request and then hands off to the address-and-port send. The
 * receive binds the requested port, waits up to the request's timeout for one datagram, and copies
 * it out of a buffer sized by the options.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MatterBridge.Core.Logging;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Workflow;
using MatterBridge.Core.Validation;
using MatterBridge.Transport.SocketHelpers;

namespace MatterBridge.Transport.Bridges
{
	public sealed class MatterTransportBridge : IMatterTransportBridge
	{
		private readonly MatterTransportOptions _options;
		private readonly IUdpSocketFactory _socketFactory;
		private readonly IMatterLogger? _logger;

		public MatterTransportBridge(
			MatterTransportOptions? options = null,
			IUdpSocketFactory? socketFactory = null,
			IMatterLogger? logger = null)
		{
			// Missing options or a missing factory fall back to defaults, so of these fields only
			// the logger can be null.
			_options = options ?? new MatterTransportOptions();
			_socketFactory = socketFactory ?? new DefaultUdpSocketFactory();
			_logger = logger;
		}

		public Task<TransportResponse> SendAsync(
			MatterDeviceConnectRequest connect,
			ReadOnlyMemory<byte> payload,
			CancellationToken cancellationToken)
		{
			// Validation runs before the call is passed on, and the other overload then checks the
			// address and port again with its guards.
			MatterWorkflowRequestValidator.Validate(connect);

			return SendAsync(connect.Address, connect.Port, payload, cancellationToken);
		}

		public async Task<TransportResponse> SendAsync(
			IPAddress address,
			int port,
			ReadOnlyMemory<byte> payload,
			CancellationToken cancellationToken)
		{
			MatterGuard.AgainstNullAddress(address);
			MatterGuard.AgainstInvalidPort(port);
			// These guards and this cancellation check run outside the try block, so their
			// exceptions reach the caller instead of becoming a failed response.
			cancellationToken.ThrowIfCancellationRequested();

			// An empty payload gives a failed response with zero bytes sent, and no socket is
			// opened.
			if (payload.Length == 0)
			{
				return new TransportResponse(
					BytesSent: 0,
					SentAt: DateTimeOffset.UtcNow,
					IsSuccess: false,
					Error: "Payload is empty.");
			}

			var destination = new IPEndPoint(address, port);
			// The using declaration disposes this per-call socket when the method returns,
			// including after a caught failure.
			using var socket = _socketFactory.CreateDualModeUdpSocket();

			_logger.Trace(
				"transport.send",
				"Sending UDP payload.",
				new System.Collections.Generic.Dictionary<string, object?>
				{
					["address"] = address.ToString(),
					["port"] = port,
					["bytes"] = payload.Length
				});

			try
			{
				var sent = await socket.SendToAsync(
					payload,
					SocketFlags.None,
					destination,
					cancellationToken).ConfigureAwait(false);

				_logger.Debug(
					"transport.send",
					"UDP payload sent.",
					new System.Collections.Generic.Dictionary<string, object?>
					{
						["address"] = address.ToString(),
						["port"] = port,
						["bytesSent"] = sent
					});

				return new TransportResponse(sent, DateTimeOffset.UtcNow);
			}
			catch (OperationCanceledException ex)
			{
				_logger.Warning(
					"transport.send",
					"UDP send cancelled.",
					new System.Collections.Generic.Dictionary<string, object?>
					{
						["address"] = address.ToString(),
						["port"] = port
					},
					ex);

				return new TransportResponse(
					BytesSent: 0,
					SentAt: DateTimeOffset.UtcNow,
					IsSuccess: false,
					Error: ex.Message);
			}
			catch (SocketException ex)
			{
				// Socket errors are logged at error level and returned as a failed response, not
				// rethrown.
				_logger.Error(
					"transport.send",
					"UDP send failed.",
					ex,
					new System.Collections.Generic.Dictionary<string, object?>
					{
						["address"] = address.ToString(),
						["port"] = port
					});

				return new TransportResponse(
					BytesSent: 0,
					SentAt: DateTimeOffset.UtcNow,
					IsSuccess: false,
					Error: ex.Message);
			}
		}

		public async Task<TransportReceiveResult> ReceiveAsync(
			MatterTransportReceiveRequest request,
			CancellationToken cancellationToken)
		{
			MatterWorkflowRequestValidator.Validate(request);
			cancellationToken.ThrowIfCancellationRequested();

			// The linked source cancels on either the caller's token or the timeout. For example,
			// a 2-second timeout stops the receive after 2 seconds even if the caller never
			// cancels, and both cases end in the same catch.
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			linked.CancelAfter(request.Timeout);

			// Binding happens here, so only datagrams that arrive after this point and before the
			// timeout can be read. Reuse-address is requested so the bind can share the port.
			using var socket = _socketFactory.CreateBoundDualModeUdpSocket(request.ListenPort, true);
			// The buffer is 1280 bytes unless the options set another size, and a new one is
			// allocated for each call.
			var buffer = new byte[_options.ReceiveBufferSize];

			_logger.Trace(
				"transport.receive",
				"Waiting for UDP payload.",
				new System.Collections.Generic.Dictionary<string, object?>
				{
					["listenPort"] = request.ListenPort,
					["timeoutMs"] = (int)request.Timeout.TotalMilliseconds
				});

			try
			{
				// The IPv6Any endpoint only gives the address family for the sender endpoint, and
				// the real sender comes back in the result.
				var received = await socket.ReceiveFromAsync(
					buffer.AsMemory(),
					SocketFlags.None,
					new IPEndPoint(IPAddress.IPv6Any, 0),
					linked.Token).ConfigureAwait(false);

				// A zero-length datagram counts as a failure, and no sender details are reported.
				if (received.ReceivedBytes <= 0)
				{
					return new TransportReceiveResult(
						BytesReceived: 0,
						RemoteAddress: IPAddress.None,
						RemotePort: 0,
						Payload: ReadOnlyMemory<byte>.Empty,
						ReceivedAt: DateTimeOffset.UtcNow,
						IsSuccess: false,
						Error: "No data received.");
				}

				if (received.RemoteEndPoint is not IPEndPoint remote)
				{
					return new TransportReceiveResult(
						BytesReceived: 0,
						RemoteAddress: IPAddress.None,
						RemotePort: 0,
						Payload: ReadOnlyMemory<byte>.Empty,
						ReceivedAt: DateTimeOffset.UtcNow,
						IsSuccess: false,
						Error: "Remote endpoint is missing.");
				}

				// Only the received bytes are copied, so a 40-byte datagram in a 1280-byte buffer
				// gives a 40-byte payload.
				var payload = buffer.AsSpan(0, received.ReceivedBytes).ToArray();

				_logger.Debug(
					"transport.receive",
					"UDP payload received.",
					new System.Collections.Generic.Dictionary<string, object?>
					{
						["listenPort"] = request.ListenPort,
						["remoteAddress"] = remote.Address.ToString(),
						["remotePort"] = remote.Port,
						["bytesReceived"] = received.ReceivedBytes
					});

				return new TransportReceiveResult(
					BytesReceived: received.ReceivedBytes,
					RemoteAddress: remote.Address,
					RemotePort: remote.Port,
					Payload: payload,
					ReceivedAt: DateTimeOffset.UtcNow);
			}
			catch (OperationCanceledException)
			{
				// Timeout and caller cancellation can't be told apart here, and both return the
				// same fixed error text.
				_logger.Warning(
					"transport.receive",
					"UDP receive timed out or cancelled.",
					new System.Collections.Generic.Dictionary<string, object?>
					{
						["listenPort"] = request.ListenPort,
						["timeoutMs"] = (int)request.Timeout.TotalMilliseconds
					});

				return new TransportReceiveResult(
					BytesReceived: 0,
					RemoteAddress: IPAddress.None,
					RemotePort: 0,
					Payload: ReadOnlyMemory<byte>.Empty,
					ReceivedAt: DateTimeOffset.UtcNow,
					IsSuccess: false,
					Error: "Receive timed out or cancelled.");
			}
			catch (SocketException ex)
			{
				// Only socket errors raised while receiving land here. A failed bind throws from
				// the factory call before the try block and reaches the caller.
				_logger.Error(
					"transport.receive",
					"UDP receive failed.",
					ex,
					new System.Collections.Generic.Dictionary<string, object?>
					{
						["listenPort"] = request.ListenPort
					});

				return new TransportReceiveResult(
					BytesReceived: 0,
					RemoteAddress: IPAddress.None,
					RemotePort: 0,
					Payload: ReadOnlyMemory<byte>.Empty,
					ReceivedAt: DateTimeOffset.UtcNow,
					IsSuccess: false,
					Error: ex.Message);
			}
		}
	}
}
