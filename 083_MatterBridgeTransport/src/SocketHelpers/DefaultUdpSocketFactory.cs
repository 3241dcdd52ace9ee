/*
 * Builds IPv6 UDP sockets with dual mode on, so they can also reach IPv4 endpoints, and can bind
 * them to a port on all interfaces.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace MatterBridge.Transport.SocketHelpers
{
	public sealed class DefaultUdpSocketFactory : IUdpSocketFactory
	{
		public Socket CreateDualModeUdpSocket()
		{
			return new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp)
			{
				DualMode = true
			};
		}

		public Socket CreateBoundDualModeUdpSocket(int port, bool reuseAddress = true)
		{
			// Port 0 passes this check and lets the operating system choose a port, while 65536
			// throws.
			if (port < 0 || port > ushort.MaxValue)
				throw new ArgumentOutOfRangeException(nameof(port));

			var socket = CreateDualModeUdpSocket();

			if (reuseAddress)
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

			socket.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
			return socket;
		}
	}
}
