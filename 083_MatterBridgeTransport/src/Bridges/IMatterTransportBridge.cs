/*
 * Defines the UDP transport contract: send a payload to a raw address and port or to a validated
 * connect request, and wait for one datagram on a listen port.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Workflow;

namespace MatterBridge.Transport.Bridges
{
	public interface IMatterTransportBridge
	{
		Task<TransportResponse> SendAsync(IPAddress address, int port, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);

		Task<TransportResponse> SendAsync(MatterDeviceConnectRequest connect, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);

		Task<TransportReceiveResult> ReceiveAsync(MatterTransportReceiveRequest request, CancellationToken cancellationToken);
	}
}
