/*
 * Resolves one mDNS service instance by sending a single ANY-type question for its full name, then
 * reading replies until both an address and a port are known or a time limit passes. ExecuteAsync
 * owns the socket and the receive loop. Each packet goes to ParseResponse, which fills the
 * address, port and TXT map through ref parameters and a shared dictionary, so values found in
 * separate packets add up. SkipName steps over encoded names, and BuildAnyQuery produces the
 * question that is sent.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Mdns;

/// <summary>
/// Resolve capability for the mDNS device protocol.
/// Resolves a named service instance to its IP address and port via mDNS SRV + A lookup.
/// </summary>
public sealed class MdnsResolveExecutor : CapabilityExecutor
{
    public override string ConnectorId => "mdns";
    public override string CapabilityId => "resolve";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance       node,
        DeviceInstance     device,
        ExecutionContext    ctx,
        CancellationToken  ct)
    {
        var settings     = node.Settings;
        var instanceName = settings.GetValueOrDefault("instanceName")?.ToString()?.Trim() ?? string.Empty;
        // A missing, non-numeric, zero or negative value falls back to 3 seconds.
        var waitSec      = int.TryParse(
            settings.GetValueOrDefault("waitSeconds")?.ToString(), out var w) && w > 0 ? w : 3;

        if (string.IsNullOrWhiteSpace(instanceName))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "instanceName is required.");
        }

        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                instanceName,
                resolved  = false,
                ipAddress = (string?)null,
                port      = (int?)null,
                txtRecords = new Dictionary<string, string>(),
                _simulated = true
            });
        }

        // Send an mDNS ANY query to the multicast group and parse responses.
        var query = BuildAnyQuery(instanceName.TrimEnd('.') + ".");
        var multicast = IPAddress.Parse("224.0.0.251");
        var endpoint  = new IPEndPoint(multicast, 5353);

        string? resolvedIp    = null;
        int?    resolvedPort  = null;
        // Keys compare case-insensitively, so TXT keys that differ only in case share one entry,
        // and the last one seen wins.
        var     txt           = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        using var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Because of the OS-chosen port, only replies sent back to that port arrive. Unlike
        // browse, the group is always joined on IPAddress.Any.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        udp.JoinMulticastGroup(multicast, IPAddress.Any);

        try
        {
            await udp.SendAsync(query, query.Length, endpoint);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(Math.Max(waitSec, 1)));

            while (!cts.Token.IsCancellationRequested)
            {
                try
                {
                    var result = await udp.ReceiveAsync(cts.Token);
                    // Values accumulate across packets: an A record from one reply and an SRV port
                    // from another together satisfy the check below.
                    ParseResponse(result.Buffer, result.RemoteEndPoint, ref resolvedIp, ref resolvedPort, txt);

                    if (resolvedIp != null && resolvedPort != null)
                        break;
                }
                catch (OperationCanceledException ex)
                {
                    Logger.LogWarning(ex, "[{ConnectorId}.{CapabilityId}] Resolve operation cancelled for node '{NodeId}'.", ConnectorId, CapabilityId, node.NodeId);
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Malformed mDNS packet — ignoring.", ConnectorId, CapabilityId);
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

        // resolved depends only on the address, so a reply carrying an address but no SRV record
        // gives resolved true with a null port.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            instanceName,
            resolved   = resolvedIp != null,
            ipAddress  = resolvedIp,
            port       = resolvedPort,
            txtRecords = txt
        });
    }

    /// <summary>
    /// Skips the question section, then walks every record in the answer, authority and additional
    /// sections. It keeps the first A address, the first SRV port and every TXT pair. Owner names
    /// are skipped, not compared, so matching records from any responder's packet are taken.
    /// </summary>
    private void ParseResponse(byte[] data, IPEndPoint remote,
        ref string? ip, ref int? port, Dictionary<string, string> txt)
    {
        try
        {
            if (data.Length < 12) return;
            var flags = (data[2] << 8) | data[3];
            if ((flags & 0x8000) == 0) return; // not a response

            var qdcount  = (data[4]  << 8) | data[5];
            var ancount  = (data[6]  << 8) | data[7];
            var nscount  = (data[8]  << 8) | data[9];
            var arcount  = (data[10] << 8) | data[11];
            var pos      = 12;

            // Skip questions
            for (var i = 0; i < qdcount && pos < data.Length; i++)
                pos = SkipName(data, pos) + 4;

            // Read answers
            var total = ancount + nscount + arcount;
            for (var rec = 0; rec < total && pos + 10 < data.Length; rec++)
            {
                pos = SkipName(data, pos);
                if (pos + 10 > data.Length) break;

                var rtype  = (data[pos] << 8) | data[pos + 1];
                // RDLENGTH sits at offset 8 of the fixed part, after TYPE, CLASS and the 4-byte
                // TTL. Class and TTL are not checked.
                var rdlen  = (data[pos + 8] << 8) | data[pos + 9];
                pos += 10;

                if (pos + rdlen > data.Length) break;

                switch (rtype)
                {
                    case 1: // A
                        if (rdlen == 4 && ip == null)
                            ip = $"{data[pos]}.{data[pos+1]}.{data[pos+2]}.{data[pos+3]}";
                        break;

                    case 28: // AAAA
                        // The IPv6 bytes are not decoded. The sender's address is used instead,
                        // but only while no address has been set.
                        if (ip == null) ip = remote.Address.ToString();
                        break;

                    case 33: // SRV — port at pos+4
                        // SRV data is priority, weight and port as two bytes each, then the target
                        // name, so the port is at bytes 4 and 5; for example 1F 90 gives 8080.
                        if (rdlen >= 6 && port == null)
                            port = (data[pos + 4] << 8) | data[pos + 5];
                        break;

                    case 16: // TXT
                        // TXT data is a run of length-prefixed strings. "path=/x" stores key
                        // "path" with value "/x". Entries without '=' or starting with '=' are
                        // skipped, and a length that runs past the record stops parsing.
                        var end = pos + rdlen;
                        var tPos = pos;
                        while (tPos < end)
                        {
                            var tlen = data[tPos++];
                            if (tPos + tlen > end) break;
                            var entry = System.Text.Encoding.UTF8.GetString(data, tPos, tlen);
                            var eq    = entry.IndexOf('=');
                            if (eq > 0) txt[entry[..eq]] = entry[(eq + 1)..];
                            tPos += tlen;
                        }
                        break;
                }

                pos += rdlen;
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Malformed mDNS response — ignoring.", ConnectorId, CapabilityId);
        }

        // Fallback: use responder IP if port known but no A record
        if (ip == null && port != null)
            ip = remote.Address.ToString();
    }

    /// <summary>
    /// Returns the offset just past an encoded name: after the zero terminator, or two bytes after
    /// a pointer, which is not followed. For example, at 12 with 5 "local" 0, it jumps to 18, sees
    /// 0 and returns 19. On a truncated packet the result can reach or pass data.Length.
    /// </summary>
    private static int SkipName(byte[] data, int pos)
    {
        while (pos < data.Length)
        {
            var b = data[pos];
            if (b == 0) return pos + 1;
            if ((b & 0xC0) == 0xC0) return pos + 2;
            pos += b + 1;
        }
        return pos;
    }

    /// <summary>
    /// Same layout as the browse query except QTYPE 255, which asks for every record type of the
    /// name. Empty labels from the trailing dot are dropped.
    /// </summary>
    private static byte[] BuildAnyQuery(string fqdn)
    {
        var labels = fqdn.Split('.', StringSplitOptions.None).Where(l => l.Length > 0).ToArray();
        using var ms = new System.IO.MemoryStream();
        using var bw = new System.IO.BinaryWriter(ms);

        bw.Write((byte)0); bw.Write((byte)0); // TxID
        bw.Write((byte)0); bw.Write((byte)0); // Flags = standard query
        bw.Write((byte)0); bw.Write((byte)1); // QDCOUNT = 1
        bw.Write((byte)0); bw.Write((byte)0); // ANCOUNT
        bw.Write((byte)0); bw.Write((byte)0); // NSCOUNT
        bw.Write((byte)0); bw.Write((byte)0); // ARCOUNT

        foreach (var label in labels)
        {
            var b = System.Text.Encoding.ASCII.GetBytes(label);
            bw.Write((byte)b.Length);
            bw.Write(b);
        }
        bw.Write((byte)0);

        bw.Write((byte)0); bw.Write((byte)255); // QTYPE = ANY
        bw.Write((byte)0); bw.Write((byte)1);   // QCLASS = IN

        return ms.ToArray();
    }
}
