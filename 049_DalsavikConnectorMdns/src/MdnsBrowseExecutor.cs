/*
 * Sends one mDNS PTR question for a service type to the IPv4 multicast group and lists each host
 * that answers before a time limit. ExecuteAsync reads the node settings and builds the packet
 * with BuildPtrQuery. It then receives on the socket until a linked token expires, handing each
 * packet to TryExtractFirstLabel for a name taken from the first PTR answer. Hosts are keyed by
 * sender IP address. The group is joined before sending and left in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Mdns;

/// <summary>
/// Browse capability for the mDNS device protocol.
/// Scans the local subnet for all hosts that respond to an mDNS service type query.
/// </summary>
public sealed class MdnsBrowseExecutor : CapabilityExecutor
{
    public override string ConnectorId => "mdns";
    public override string CapabilityId => "browse";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance       node,
        DeviceInstance     device,
        ExecutionContext    ctx,
        CancellationToken  ct)
    {
        var settings    = node.Settings;
        var serviceType = settings.GetValueOrDefault("serviceType")?.ToString() ?? string.Empty;
        // A missing or non-numeric value falls back to 5 seconds; zero or negative values pass
        // here and are raised to 1 second when the timeout is set.
        var waitSec     = int.TryParse(
            settings.GetValueOrDefault("waitSeconds")?.ToString(), out var w) ? w : 5;
        var iface       = settings.GetValueOrDefault("networkIface")?.ToString() ?? "0.0.0.0";

        if (string.IsNullOrWhiteSpace(serviceType))
        {
            Logger.LogWarning(
                "[mdns.browse] Missing serviceType for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Service type is required to perform an mDNS browse.");
        }

        // Simulation returns the same output shape with no hosts and a _simulated marker, and
        // opens no socket.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                serviceType,
                hostCount  = 0,
                hosts      = Array.Empty<object>(),
                _simulated = true
            });
        }

        // Both "_http._tcp" and "_http._tcp.local." become "_http._tcp.local". The trailing dot
        // added for the query is dropped again by the builder's empty-label filter.
        var queryName = serviceType.TrimEnd('.');
        if (!queryName.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            queryName += ".local";
        var query = BuildPtrQuery(queryName + ".");
        var multicast = IPAddress.Parse("224.0.0.251");
        var endpoint  = new IPEndPoint(multicast, 5353);
        var results   = new List<object>();
        var seen      = new HashSet<string>();

        using var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

        if (!IPAddress.TryParse(iface, out var localIface))
            localIface = IPAddress.Any;

        // The socket is bound to an OS-chosen port rather than 5353, so it only receives packets
        // sent to that port, meaning replies addressed back to the query's source.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        udp.JoinMulticastGroup(multicast, localIface);

        try
        {
            await udp.SendAsync(query, query.Length, endpoint);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The wait is at least one second. At expiry, or when the caller cancels, the pending
            // ReceiveAsync throws OperationCanceledException, which ends the loop.
            cts.CancelAfter(TimeSpan.FromSeconds(Math.Max(waitSec, 1)));

            while (!cts.Token.IsCancellationRequested)
            {
                try
                {
                    var result = await udp.ReceiveAsync(cts.Token);
                    var ip = result.RemoteEndPoint.Address.ToString();

                    // HashSet.Add returns false for an address already seen, so only the first
                    // reply from each host is kept, even if later packets carry other names.
                    if (!seen.Add(ip))
                        continue;

                    // This may be null, for example when the reply holds no PTR answer, and the
                    // host is still listed.
                    var serviceName = TryExtractFirstLabel(result.Buffer);
                    results.Add(new { ip, serviceName });
                }
                catch (OperationCanceledException ex)
                {
                    Logger.LogWarning(ex, "[{ConnectorId}.{CapabilityId}] Browse operation cancelled for node '{NodeId}'.", ConnectorId, CapabilityId, node.NodeId);
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Receive/parse error — continuing.", ConnectorId, CapabilityId);
                }
            }
        }
        finally
        {
            try
            {
                udp.DropMulticastGroup(multicast);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] DropMulticastGroup failed (best effort).", ConnectorId, CapabilityId);
            }
        }

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            serviceType,
            hostCount = results.Count,
            hosts     = results
        });
    }

    // ── Minimal DNS PTR query builder ─────────────────────────────────────

    private static byte[] BuildPtrQuery(string fqdn)
    {
        // Split FQDN into labels
        var labels = fqdn.Split('.', StringSplitOptions.None)
                         .Where(l => l.Length > 0)
                         .ToArray();

        // For example, "_http._tcp.local." gives labels encoded as 5 _http 4 _tcp 5 local 0 after
        // the 12-byte header, then 4 bytes of type and class, 34 bytes in all.
        using var ms = new System.IO.MemoryStream();
        using var bw = new System.IO.BinaryWriter(ms);

        // DNS header
        bw.Write((byte)0); bw.Write((byte)0); // TxID = 0
        bw.Write((byte)0); bw.Write((byte)0); // Flags = 0 (standard query)
        bw.Write((byte)0); bw.Write((byte)1); // QDCOUNT = 1
        bw.Write((byte)0); bw.Write((byte)0); // ANCOUNT
        bw.Write((byte)0); bw.Write((byte)0); // NSCOUNT
        bw.Write((byte)0); bw.Write((byte)0); // ARCOUNT

        // QNAME
        foreach (var label in labels)
        {
            var b = Encoding.ASCII.GetBytes(label);
            bw.Write((byte)b.Length);
            bw.Write(b);
        }
        bw.Write((byte)0); // end of QNAME

        // QTYPE = PTR (12), QCLASS = IN (1)
        bw.Write((byte)0); bw.Write((byte)12);
        bw.Write((byte)0); bw.Write((byte)1);

        return ms.ToArray();
    }

    /// <summary>
    /// Returns the first label of the PTR data in the first answer. Returns null for short
    /// packets, queries, non-PTR answers or any parse error.
    /// </summary>
    private string? TryExtractFirstLabel(byte[] data)
    {
        try
        {
            if (data.Length < 12) return null;

            // Header fields are big-endian. The top bit 0x8000 is the QR bit, which is set on
            // responses, so incoming queries are rejected.
            var flags = (data[2] << 8) | data[3];
            if ((flags & 0x8000) == 0) return null; // not a response

            var pos = 12;

            // Skip QDCOUNT questions
            var qdcount = (data[4] << 8) | data[5];
            // Each question name is walked label by label. A byte with the top two bits set is a
            // compression pointer, which ends the name in two bytes.
            for (var q = 0; q < qdcount && pos < data.Length; q++)
            {
                while (pos < data.Length && data[pos] != 0)
                {
                    if ((data[pos] & 0xC0) == 0xC0) break;
                    pos += data[pos] + 1;
                }
                if (pos < data.Length && (data[pos] & 0xC0) == 0xC0) { pos += 2; continue; }
                pos++; // end-of-name
                pos += 4; // QTYPE + QCLASS
            }

            // Skip the first answer's owner name, then TYPE, CLASS, TTL and RDLENGTH, so that
            // the position is at the PTR data (the instance name)
            var ancount = (data[6] << 8) | data[7];
            if (ancount == 0) return null;
            while (pos < data.Length && data[pos] != 0 && (data[pos] & 0xC0) != 0xC0)
                pos += data[pos] + 1;
            pos += (pos < data.Length && (data[pos] & 0xC0) == 0xC0) ? 2 : 1;
            // After the owner name come 10 fixed bytes: TYPE, CLASS, a 4-byte TTL and RDLENGTH.
            // TYPE must be 12 (PTR).
            if (pos + 10 > data.Length) return null;
            if (((data[pos] << 8) | data[pos + 1]) != 12) return null; // not a PTR answer
            // pos now points at the RDATA. If it starts with a pointer such as C0 0C, its low 14
            // bits give the offset (12 here), and only that one hop is taken.
            pos += 10;
            // Follow one compression pointer at the start of the PTR data
            if (pos + 1 < data.Length && (data[pos] & 0xC0) == 0xC0)
                pos = ((data[pos] & 0x3F) << 8) | data[pos + 1];

            // Extract the first label at the current position
            if (pos < data.Length && (data[pos] & 0xC0) == 0)
            {
                // Only a plain label (top bits 00) is read. Its length byte is consumed, then the
                // text is decoded as UTF-8 if it fits, e.g. "My Printer" from "My
                // Printer._http._tcp.local".
                var labelLen = data[pos++];
                if (labelLen > 0 && pos + labelLen <= data.Length)
                    return Encoding.UTF8.GetString(data, pos, labelLen);
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Label extraction failed.", ConnectorId, CapabilityId);
        }

        return null;
    }
}
