using System.Net;
using System.Net.Sockets;

namespace MatterBridge.Discovery.Mdns;

/// <summary>
/// UDP socket bound (shared, SO_REUSEADDR) to the mDNS port and joined to the multicast group;
/// queries go to the group, answers are read one datagram at a time.
/// </summary>
public sealed class MdnsMulticastClient : IDisposable
{
    private readonly UdpClient _client;
    private readonly IPEndPoint _group;

    private MdnsMulticastClient(UdpClient client, IPEndPoint group)
    {
        _client = client;
        _group = group;
    }

    public static MdnsMulticastClient Create(int port, IPAddress multicastGroup, IReadOnlyList<IPAddress>? joinAddresses)
    {
        var client = new UdpClient(multicastGroup.AddressFamily);
        try
        {
            // Reuse must be set before Bind so that other mDNS listeners on the host can share the
            // port.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(
                multicastGroup.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, port));
            // Joins the group on each given local address; when none are given, it joins on the
            // default interface.
            if (joinAddresses is { Count: > 0 })
            {
                foreach (var local in joinAddresses)
                {
                    client.JoinMulticastGroup(multicastGroup, local);
                }
            }
            else
            {
                client.JoinMulticastGroup(multicastGroup);
            }

            // Loopback is on, so answers from services on this same host are received too.
            client.MulticastLoopback = true;
            return new MdnsMulticastClient(client, new IPEndPoint(multicastGroup, port));
        }
        catch
        {
            // A failed setup disposes the socket before rethrowing, so a half-built client never
            // keeps the port bound.
            client.Dispose();
            throw;
        }
    }

    public async Task SendQueryAsync(byte[] query, CancellationToken cancellationToken)
        => await _client.SendAsync(query, _group, cancellationToken).ConfigureAwait(false);

    public Task<UdpReceiveResult> ReceiveAsync(CancellationToken cancellationToken)
        => _client.ReceiveAsync(cancellationToken).AsTask();

    public void Dispose() => _client.Dispose();
}
