/*
 * Checks Modbus request records, throwing ModbusValidationException at the first failed rule, and
 * turns a host-discovery request into the addresses to probe. ExpandHosts validates first, then
 * either deduplicates the explicit host list or enumerates usable IPv4 addresses in the CIDR
 * range, capping both at MaxHosts.
 */
using System.Net;
using ModbusBridge.Core.Exceptions;
using ModbusBridge.Core.Models;

namespace ModbusBridge.Core.Validation;

public static class ModbusDiscoveryRequestValidator
{
    public static void Validate(ModbusHostDiscoveryRequest request)
    {
        if (request.Port is <= 0 or > 65535)
        {
            throw new ModbusValidationException("Port must be between 1 and 65535.");
        }

        // An empty Hosts list counts as absent.
        var hasExplicitHosts = request.Hosts is { Count: > 0 };
        var hasSubnet = !string.IsNullOrWhiteSpace(request.SubnetCidr);

        if (!hasExplicitHosts && !hasSubnet)
        {
            throw new ModbusValidationException("Hosts or SubnetCidr is required.");
        }

        if (hasExplicitHosts && hasSubnet)
        {
            throw new ModbusValidationException("Specify either Hosts or SubnetCidr, not both.");
        }

        if (request.MaxHosts is <= 0 or > 4096)
        {
            throw new ModbusValidationException("MaxHosts must be between 1 and 4096.");
        }
    }

    public static void Validate(ModbusSlaveDiscoveryRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Host))
        {
            throw new ModbusValidationException("Host is required.");
        }

        if (request.Port is <= 0 or > 65535)
        {
            throw new ModbusValidationException("Port must be between 1 and 65535.");
        }

        // Equal bounds are allowed and select a single unit ID.
        if (request.UnitIdStart > request.UnitIdEnd)
        {
            throw new ModbusValidationException("UnitIdStart must be <= UnitIdEnd.");
        }
    }

    public static void Validate(ModbusConnectionTestRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Host))
        {
            throw new ModbusValidationException("Host is required.");
        }

        if (request.Port is <= 0 or > 65535)
        {
            throw new ModbusValidationException("Port must be between 1 and 65535.");
        }
    }

    public static IReadOnlyList<string> ExpandHosts(ModbusHostDiscoveryRequest request)
    {
        Validate(request);

        if (request.Hosts is { Count: > 0 })
        {
            // Trimming comes before the case-insensitive Distinct, so " PLC1" and "plc1" collapse
            // into one entry; Take keeps the first MaxHosts in input order.
            return request.Hosts
                .Select(h => h.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(request.MaxHosts)
                .ToArray();
        }

        // Validate guarantees a non-blank SubnetCidr whenever Hosts is empty, so the
        // null-forgiving operator holds.
        return ExpandSubnet(request.SubnetCidr!.Trim(), request.MaxHosts);
    }

    private static IReadOnlyList<string> ExpandSubnet(string cidr, int maxHosts)
    {
        var parts = cidr.Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var network))
        {
            throw new ModbusValidationException($"Invalid SubnetCidr: {cidr}");
        }

        if (!int.TryParse(parts[1], out var prefix) || prefix is < 8 or > 30)
        {
            throw new ModbusValidationException("SubnetCidr prefix must be between /8 and /30.");
        }

        var bytes = network.GetAddressBytes();
        // Address bytes arrive in network order; reversing them on little-endian machines makes
        // the uint numerically equal to the address so masking works.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        var networkValue = BitConverter.ToUInt32(bytes, 0);
        var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        var networkStart = networkValue & mask;
        var networkEnd = networkStart | ~mask;

        var list = new List<string>();
        for (var value = networkStart + 1; value < networkEnd && list.Count < maxHosts; value++)
        {
            // Converted back to network order before building the IPAddress.
            var octets = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(octets);
            }

            list.Add(new IPAddress(octets).ToString());
        }

        return list;
    }
}
