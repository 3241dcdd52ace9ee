/*
 * Creates the UDP sockets that the transport bridge sends and receives on.
 */
using System.Net.Sockets;

namespace MatterBridge.Transport.SocketHelpers
{
	public interface IUdpSocketFactory
	{
		Socket CreateDualModeUdpSocket();

		Socket CreateBoundDualModeUdpSocket(int port, bool reuseAddress = true);
	}
}
