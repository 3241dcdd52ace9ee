/*
 * Decodes one raw DNS message and folds its records into a DnsParseState. After the 12-byte header
 * it skips the questions, then walks the answer, authority and additional records as one sequence.
 * PTR, SRV, TXT, A and AAAA records update the instance, host port, TXT and host address maps;
 * other types are skipped. A truncated or malformed record stops parsing, and records applied
 * before it stay in the state. Names are decoded with compression-pointer support against the
 * whole message.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using MatterBridge.Core.Models;

namespace MatterBridge.Discovery.DnsSd;

public sealed class DnsPacketParser
{
    public void Parse(ReadOnlySpan<byte> buffer, DnsParseState state, IReadOnlyDictionary<string, string> serviceTypes)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(serviceTypes);

        // Header counts sit at offsets 4, 6, 8 and 10 as big-endian 16-bit values, so anything
        // shorter than 12 bytes is ignored.
        if (buffer.Length < 12)
        {
            return;
        }

        var questionCount = BinaryPrimitives.ReadUInt16BigEndian(buffer.Slice(4, 2));
        var answerCount = BinaryPrimitives.ReadUInt16BigEndian(buffer.Slice(6, 2));
        var authorityCount = BinaryPrimitives.ReadUInt16BigEndian(buffer.Slice(8, 2));
        var additionalCount = BinaryPrimitives.ReadUInt16BigEndian(buffer.Slice(10, 2));

        var offset = 12;
        for (var i = 0; i < questionCount; i++)
        {
            if (!TryReadDnsName(buffer, ref offset, out _))
            {
                return;
            }

            // Skips QTYPE and QCLASS (two bytes each) after the question name.
            offset += 4;
            if (offset > buffer.Length)
            {
                return;
            }
        }

        // The sum of three ushort counts is an int, so it cannot overflow; the buffer checks end
        // the loop early.
        var recordCount = answerCount + authorityCount + additionalCount;
        for (var r = 0; r < recordCount; r++)
        {
            if (!TryReadDnsName(buffer, ref offset, out var recordName))
            {
                return;
            }

            // Fixed record fields after the name: type (2), class (2), TTL (4) and RDLENGTH (2);
            // class and TTL are read past unused.
            if (offset + 10 > buffer.Length)
            {
                return;
            }

            var type = BinaryPrimitives.ReadUInt16BigEndian(buffer.Slice(offset, 2));
            var rdLength = BinaryPrimitives.ReadUInt16BigEndian(buffer.Slice(offset + 8, 2));
            offset += 10;

            if (offset + rdLength > buffer.Length)
            {
                return;
            }

            var rData = buffer.Slice(offset, rdLength);
            offset += rdLength;

            // Passes the whole buffer and the offset just past RDATA, because PTR and SRV names
            // inside RDATA may point elsewhere in the message; handlers subtract rdLength to get
            // back to RDATA's start.
            ApplyRecord(type, rdLength, buffer, offset, rData, recordName, state, serviceTypes);
        }
    }

    private static void ApplyRecord(
        ushort type,
        int rdLength,
        ReadOnlySpan<byte> buffer,
        int offsetAfterRecord,
        ReadOnlySpan<byte> rData,
        string name,
        DnsParseState state,
        IReadOnlyDictionary<string, string> serviceTypes)
    {
        switch (type)
        {
            case 12: // PTR
                if (rdLength <= 0)
                {
                    break;
                }

                ApplyPtrRecord(buffer, offsetAfterRecord - rdLength, state, serviceTypes);
                break;

            case 33: // SRV
                // SRV RDATA begins with priority, weight and port (two bytes each) before the
                // target name.
                if (rdLength < 6)
                {
                    break;
                }

                ApplySrvRecord(buffer, offsetAfterRecord, rdLength, rData, name, state, serviceTypes);
                break;

            case 16: // TXT
                ApplyTxtRecord(name, rData, state);
                break;

            case 28: // AAAA
                if (rdLength != 16)
                {
                    break;
                }

                // Addresses are keyed by owner name, one per host, so when a host gets both A and
                // AAAA answers the record parsed last wins.
                state.HostAddresses[name ?? string.Empty] = new IPAddress(rData);
                break;

            case 1: // A
                if (rdLength != 4)
                {
                    break;
                }

                state.HostAddresses[name ?? string.Empty] = new IPAddress(rData);
                break;
        }
    }

    /// <summary>
    /// The PTR target is the instance name. A placeholder with empty host and port 0 is added only
    /// if absent, so SRV data already recorded for that instance is never overwritten.
    /// </summary>
    private static void ApplyPtrRecord(
        ReadOnlySpan<byte> buffer,
        int rdataOffset,
        DnsParseState state,
        IReadOnlyDictionary<string, string> serviceTypes)
    {
        var offset = rdataOffset;
        if (!TryReadDnsName(buffer, ref offset, out var instanceName) || string.IsNullOrWhiteSpace(instanceName))
        {
            return;
        }

        var serviceType = ResolveServiceType(instanceName, serviceTypes);
        if (!state.Instances.ContainsKey(instanceName))
        {
            state.Instances[instanceName] = new MatterDeviceDiscovered(
                serviceType,
                instanceName,
                string.Empty,
                null,
                0,
                null,
                null);
        }
    }

    private static void ApplySrvRecord(
        ReadOnlySpan<byte> buffer,
        int offsetAfterRecord,
        int rdLength,
        ReadOnlySpan<byte> rData,
        string name,
        DnsParseState state,
        IReadOnlyDictionary<string, string> serviceTypes)
    {
        // The port is at RDATA bytes 4–5; the target name starts six bytes into RDATA.
        var port = BinaryPrimitives.ReadUInt16BigEndian(rData.Slice(4, 2));
        var targetOffset = offsetAfterRecord - rdLength + 6;
        // The return value is not checked: on failure targetHost is null, and the instance keeps
        // its existing host name or gets an empty one.
        TryReadDnsName(buffer, ref targetOffset, out var targetHost);

        if (!string.IsNullOrWhiteSpace(targetHost))
        {
            state.HostPorts[targetHost] = port;
        }

        var instanceName = name ?? string.Empty;
        var serviceType = ResolveServiceType(instanceName, serviceTypes);
        var existing = state.Instances.GetValueOrDefault(instanceName);
        // Port and service type are always replaced, for example SRV "Node._matter._tcp.local"
        // with port 5540 and target "abc.local" sets HostPorts["abc.local"]=5540 and that
        // instance's host.
        state.Instances[instanceName] = existing is not null
            ? existing with
            {
                HostName = targetHost ?? existing.HostName,
                Port = port,
                ServiceType = serviceType
            }
            : new MatterDeviceDiscovered(serviceType, instanceName, targetHost ?? string.Empty, null, port, null, null);
    }

    private static void ApplyTxtRecord(string name, ReadOnlySpan<byte> rData, DnsParseState state)
    {
        var instanceName = name ?? string.Empty;
        // Repeated TXT records for one owner name merge into the same map, and later keys
        // overwrite earlier ones.
        if (!state.HostTxt.TryGetValue(instanceName, out var txtMap))
        {
            txtMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            state.HostTxt[instanceName] = txtMap;
        }

        ParseTxtRecords(rData, txtMap);
    }

    /// <summary>
    /// Returns the first key in dictionary order that the name ends with, for example
    /// "X._matterc._udp.local" matches "_matterc._udp.local"; otherwise it falls back to
    /// "_matter._tcp.local".
    /// </summary>
    private static string ResolveServiceType(string instanceName, IReadOnlyDictionary<string, string> serviceTypes)
    {
        foreach (var serviceType in serviceTypes.Keys)
        {
            if (instanceName.EndsWith(serviceType, StringComparison.OrdinalIgnoreCase))
            {
                return serviceType;
            }
        }

        return "_matter._tcp.local";
    }

    private static void ParseTxtRecords(ReadOnlySpan<byte> rData, Dictionary<string, string> output)
    {
        var offset = 0;
        while (offset < rData.Length)
        {
            var length = rData[offset++];
            // Each TXT string is length-prefixed; a zero length or one that runs past RDATA ends
            // parsing of that record.
            if (length == 0 || offset + length > rData.Length)
            {
                break;
            }

            var entry = Encoding.UTF8.GetString(rData.Slice(offset, length));
            offset += length;

            var equalsIndex = entry.IndexOf('=');
            // Splits at the first '=', so "D=840" maps D to "840". A bare "key" or an entry
            // starting with '=' is stored whole with an empty value.
            if (equalsIndex > 0)
            {
                output[entry[..equalsIndex]] = entry[(equalsIndex + 1)..];
            }
            else if (entry.Length > 0)
            {
                output[entry] = string.Empty;
            }
        }
    }

    /// <summary>
    /// On success, offset advances past the terminating zero, or past the first two-byte pointer
    /// when one is followed; bytes reached through pointers do not move it. Returns false on
    /// truncation or more than eight jumps, which stops pointer loops.
    /// </summary>
    private static bool TryReadDnsName(ReadOnlySpan<byte> message, ref int offset, out string? name)
    {
        name = null;
        if (offset >= message.Length)
        {
            return false;
        }

        var labels = new List<string>();
        var jumps = 0;
        var pointer = offset;
        var usedJump = false;

        while (pointer < message.Length)
        {
            var length = message[pointer++];
            if (length == 0)
            {
                if (!usedJump)
                {
                    offset = pointer;
                }

                name = string.Join('.', labels);
                return true;
            }

            if ((length & 0xC0) == 0xC0)
            {
                if (pointer >= message.Length || ++jumps > 8)
                {
                    return false;
                }

                // A pointer is two bytes whose top two bits are set; the remaining 14 bits give
                // the target offset, so C0 0C jumps to offset 12.
                var nextOffset = ((length & 0x3F) << 8) | message[pointer++];
                if (!usedJump)
                {
                    offset = pointer;
                }

                pointer = nextOffset;
                usedJump = true;
                continue;
            }

            if (pointer + length > message.Length)
            {
                return false;
            }

            labels.Add(Encoding.ASCII.GetString(message.Slice(pointer, length)));
            pointer += length;
        }

        return false;
    }
}
