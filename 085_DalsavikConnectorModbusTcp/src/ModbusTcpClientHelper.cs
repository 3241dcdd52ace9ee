/*
 * Turns node settings into connection parameters and a zero-based address, opens a new Modbus TCP
 * connection for each request, performs one read or write, and wraps the result as a step outcome.
 * ExecuteRequestAsync drives the flow. It parses every setting first, and in dry-run mode it
 * returns those values without touching the network. Otherwise WithClientAsync resolves the host,
 * connects and hands the client to the chosen operation. Register reads are decoded through
 * DecodeRegisters and GetInt32 according to dataType and wordOrder. InvalidOperationException
 * messages become plain failures, and any other exception gets a generic user-facing failure.
 */
using System.Net;
using System.Net.Sockets;
using FluentModbus;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.ModbusTcp;

internal static class ModbusTcpClientHelper
{
    /// <summary>
    /// The host falls back from node settings to device configuration and then to loopback. Port,
    /// unit ID and timeout come only from settings and fall back to 502, 1 and 3000 ms when missing
    /// or unparseable; for example unitId "300" fails byte parsing and becomes 1.
    /// </summary>
    internal static ModbusTcpConnectionSettings Parse(
        IReadOnlyDictionary<string, object> settings, DeviceInstance device)
    {
        var host = settings.GetValueOrDefault("host")?.ToString()
            ?? device.Configuration.GetValueOrDefault("host")?.ToString()
            ?? "127.0.0.1";
        var port = int.TryParse(settings.GetValueOrDefault("port")?.ToString(), out var p) ? p : 502;
        var unitId = byte.TryParse(settings.GetValueOrDefault("unitId")?.ToString(), out var u) ? u : (byte)1;
        var timeout = int.TryParse(settings.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 3000;
        var endian = settings.GetValueOrDefault("endianness")?.ToString()?.ToLowerInvariant();
        // Only "little" or "littleendian", in any case, select little endian; a missing or
        // unrecognised value gives big endian.
        var endianness = endian is "little" or "littleendian" ? ModbusEndianness.LittleEndian : ModbusEndianness.BigEndian;
        return new ModbusTcpConnectionSettings(host, port, unitId, timeout, endianness);
    }

    /// <summary>
    /// A plain value in 0–10000 is taken as a zero-based address as is, so only larger values reach
    /// the reference-style mapping below.
    /// </summary>
    internal static ushort ParseStartAddress(IReadOnlyDictionary<string, object> settings)
    {
        // For example "40001" parses as a ushort but is not below 10001, so it falls through to
        // the reference mapping and becomes 0, while "10000" stays 10000.
        if (ushort.TryParse(settings.GetValueOrDefault("startAddress")?.ToString(), out var addr) && addr < 10001)
            return addr;
        // Accept common Modbus-style references like 40001/30001/10001.
        if (int.TryParse(settings.GetValueOrDefault("startAddress")?.ToString(), out var reference))
        {
            // Bases are checked from highest down so that a 4xxxx reference is not mapped against
            // the 30001 base; "40010" gives 9 and "30005" gives 4.
            if (reference >= 40001) return (ushort)(reference - 40001);
            if (reference >= 30001) return (ushort)(reference - 30001);
            if (reference >= 10001) return (ushort)(reference - 10001);
            if (reference >= 1 && reference <= 9999) return (ushort)(reference - 1);
        }
        // Non-numeric, negative or missing values end up at address 0.
        return 0;
    }

    internal static ushort ParseCount(IReadOnlyDictionary<string, object> settings, ushort defaultCount = 1)
    {
        // "0" parses and is passed through as a count of 0; only a missing or unparseable value
        // uses the default.
        return ushort.TryParse(settings.GetValueOrDefault("count")?.ToString(), out var c) ? c : defaultCount;
    }

    internal static Task<T> WithClientAsync<T>(
        ModbusTcpConnectionSettings cfg,
        Func<ModbusTcpClient, T> action,
        CancellationToken ct)
    {
        // Task.Run moves the synchronous FluentModbus calls off the caller. The token is checked
        // before the task starts and during DNS lookup, but not during connect or the action.
        return Task.Run(async () =>
        {
            if (!IPAddress.TryParse(cfg.Host, out var ip))
            {
                var addresses = await Dns.GetHostAddressesAsync(cfg.Host, ct);
                // An IPv4 address is preferred, then any address; an empty result throws
                // InvalidOperationException, which ExecuteRequestAsync reports with its message.
                ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                    ?? addresses.FirstOrDefault()
                    ?? throw new InvalidOperationException($"Cannot resolve host '{cfg.Host}'.");
            }

            // The client is disposed as soon as the action returns, so the action must finish all
            // I/O and copy its results, as the ToArray calls do, before returning.
            using var client = new ModbusTcpClient();
            client.ReadTimeout = cfg.TimeoutMs;
            client.WriteTimeout = cfg.TimeoutMs;
            // The endianness given here controls how FluentModbus converts register values on this
            // connection.
            client.Connect(new IPEndPoint(ip, cfg.Port), cfg.Endianness);
            return action(client);
        }, ct);
    }

    internal static object DecodeRegisters(ushort[] registers, string? dataType, string? wordOrder)
    {
        // An empty read yields an empty array rather than a decoded value.
        if (registers.Length == 0) return Array.Empty<ushort>();
        var dt = dataType?.ToLowerInvariant() ?? "raw";
        if (dt is "raw" or "registers" || registers.Length < 1 && dt != "bool")
            return registers;

        // Single-register types look only at registers[0], so 0xFFFF as int16 gives -1. The 32-bit
        // types need two registers; with only one, they fall to the last arm and the raw array is
        // returned.
        return dt switch
        {
            "uint16" or "uint" => registers[0],
            "int16" or "int" => unchecked((short)registers[0]),
            "bool" => registers[0] != 0,
            "float" or "float32" when registers.Length >= 2 =>
                BitConverter.Int32BitsToSingle(GetInt32(registers, wordOrder)),
            "uint32" when registers.Length >= 2 =>
                unchecked((uint)GetInt32(registers, wordOrder)),
            "int32" when registers.Length >= 2 =>
                GetInt32(registers, wordOrder),
            _ => registers
        };
    }

    /// <summary>
    /// Builds a 32-bit value from the first two registers. For [0x1234, 0x5678], the default order
    /// gives 0x12345678, "cdab" gives 0x56781234 and "little" gives 0x34127856.
    /// </summary>
    private static int GetInt32(ushort[] registers, string? wordOrder)
    {
        // The default "bigEndian" is not lowercased, but it still lands in the final else, like
        // any unrecognised name.
        var order = wordOrder?.ToLowerInvariant() ?? "bigEndian";
        byte b0, b1, b2, b3;
        // Word-swapped order takes the high word from the second register.
        if (order is "wordswap" or "midlittle" or "cdab")
        {
            b0 = unchecked((byte)(registers[1] >> 8));
            b1 = unchecked((byte)(registers[1] & 0xFF));
            b2 = unchecked((byte)(registers[0] >> 8));
            b3 = unchecked((byte)(registers[0] & 0xFF));
        }
        else if (order is "little" or "littleendian")
        {
            b0 = unchecked((byte)(registers[0] & 0xFF));
            b1 = unchecked((byte)(registers[0] >> 8));
            b2 = unchecked((byte)(registers[1] & 0xFF));
            b3 = unchecked((byte)(registers[1] >> 8));
        }
        else // big endian word order (default AB CD)
        {
            b0 = unchecked((byte)(registers[0] >> 8));
            b1 = unchecked((byte)(registers[0] & 0xFF));
            b2 = unchecked((byte)(registers[1] >> 8));
            b3 = unchecked((byte)(registers[1] & 0xFF));
        }

        // b0..b3 run from the most significant byte down, so they are reversed for BitConverter
        // on a little-endian host.
        return BitConverter.ToInt32(new[] { b3, b2, b1, b0 }, 0);
    }

    internal static StepOutcome DryRunOk(NodeInstance node, object payload) =>
        StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload);

    /// <summary>
    /// An explicit operation setting wins after trimming. Otherwise, a node type such as
    /// "modbusTcp.readCoils" yields "readCoils", and anything else reads holding registers.
    /// </summary>
    internal static string ResolveOperation(NodeInstance node)
    {
        var op = node.Settings.GetValueOrDefault("operation")?.ToString();
        if (!string.IsNullOrWhiteSpace(op)) return op.Trim();
        if (node.NodeType.StartsWith("modbusTcp.", StringComparison.OrdinalIgnoreCase))
            return node.NodeType[10..];
        return "readHoldingRegisters";
    }

    internal static async Task<StepOutcome> ExecuteRequestAsync(
        CapabilityExecutor executor,
        NodeInstance node,
        DeviceInstance device,
        ExecutionMode mode,
        CancellationToken ct)
    {
        // These parsers use TryParse with defaults and do not throw, so dry runs report the same
        // resolved values a live run would use. Write values are parsed only in the live branch,
        // so a dry run does not validate them.
        var cfg = Parse(node.Settings, device);
        var operation = ResolveOperation(node);
        var start = ParseStartAddress(node.Settings);
        var count = ParseCount(node.Settings);
        var dataType = node.Settings.GetValueOrDefault("dataType")?.ToString();
        var wordOrder = node.Settings.GetValueOrDefault("wordOrder")?.ToString();

        if (mode == ExecutionMode.DryRun)
            return DryRunOk(node, new
            {
                host = cfg.Host,
                port = cfg.Port,
                unitId = cfg.UnitId,
                operation,
                startAddress = start,
                count,
                dryRun = true
            });

        try
        {
            return await WithClientAsync(cfg, client =>
            {
                // An unrecognised operation throws InvalidOperationException inside the task; the
                // await rethrows it and the first catch reports it.
                object resultPayload = operation switch
                {
                    "readCoils" => new
                    {
                        host = cfg.Host,
                        operation,
                        startAddress = start,
                        count,
                        coils = client.ReadCoils(cfg.UnitId, start, count).ToArray()
                    },
                    "readDiscreteInputs" => new
                    {
                        host = cfg.Host,
                        operation,
                        startAddress = start,
                        count,
                        inputs = client.ReadDiscreteInputs(cfg.UnitId, start, count).ToArray()
                    },
                    "readInputRegisters" => BuildRegisterReadResult(
                        cfg.Host, operation, start, count,
                        client.ReadInputRegisters<ushort>(cfg.UnitId, start, count).ToArray(),
                        dataType, wordOrder),
                    "readHoldingRegisters" => BuildRegisterReadResult(
                        cfg.Host, operation, start, count,
                        client.ReadHoldingRegisters<ushort>(cfg.UnitId, start, count).ToArray(),
                        dataType, wordOrder),
                    "writeSingleCoil" => WriteSingleCoil(client, cfg, start, node.Settings),
                    "writeSingleRegister" => WriteSingleRegister(client, cfg, start, node.Settings),
                    "writeMultipleRegisters" => WriteMultipleRegisters(client, cfg, start, node.Settings),
                    _ => throw new InvalidOperationException($"Unknown Modbus operation '{operation}'.")
                };

                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, resultPayload);
            }, ct);
        }
        catch (InvalidOperationException iex)
        {
            // This catch covers an unknown operation, an unresolvable host and an empty FC16 value
            // list, and the exception message goes straight into the failure.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, iex.Message);
        }
        catch (Exception ex)
        {
            // Everything else, including FormatException from write-value parsing, socket errors
            // and timeouts, gets this generic message, with the exception passed to FailUser.
            return ExecutorOutcomeHelper.FailUser(executor.Logger, executor.ConnectorId, executor.CapabilityId, node,
                "Unable to complete the Modbus request. Check host, port, unit ID, and register addresses.", ex);
        }
    }

    /// <summary>
    /// Both the raw register array and the decoded form are returned, so callers can inspect either
    /// one.
    /// </summary>
    private static object BuildRegisterReadResult(
        string host, string operation, ushort start, ushort count,
        ushort[] registers, string? dataType, string? wordOrder) =>
        new
        {
            host,
            operation,
            startAddress = start,
            count,
            registers,
            values = DecodeRegisters(registers, dataType, wordOrder)
        };

    private static object WriteSingleCoil(
        ModbusTcpClient client, ModbusTcpConnectionSettings cfg, ushort address,
        IReadOnlyDictionary<string, object> settings)
    {
        // writeValue takes precedence over value; when both are missing, the coil is set on.
        var raw = settings.GetValueOrDefault("writeValue")?.ToString()
            ?? settings.GetValueOrDefault("value")?.ToString()
            ?? "true";
        // Only "true" in any case or "1" mean on, so "on", "yes" or "0" all write false.
        var value = raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1";
        client.WriteSingleCoil(cfg.UnitId, address, value);
        return new { host = cfg.Host, operation = "writeSingleCoil", address, value };
    }

    private static object WriteSingleRegister(
        ModbusTcpClient client, ModbusTcpConnectionSettings cfg, ushort address,
        IReadOnlyDictionary<string, object> settings)
    {
        var raw = settings.GetValueOrDefault("writeValue")?.ToString()
            ?? settings.GetValueOrDefault("value")?.ToString();
        // A missing value, a negative number or anything above 65535 fails parsing. The resulting
        // FormatException reaches the generic catch rather than the message-passing one.
        if (!ushort.TryParse(raw, out var value))
            throw new FormatException("Write value must be 0–65535.");
        client.WriteSingleRegister(cfg.UnitId, address, value);
        return new { host = cfg.Host, operation = "writeSingleRegister", address, value };
    }

    private static object WriteMultipleRegisters(
        ModbusTcpClient client, ModbusTcpConnectionSettings cfg, ushort start,
        IReadOnlyDictionary<string, object> settings)
    {
        var raw = settings.GetValueOrDefault("writeValues")?.ToString()
            ?? settings.GetValueOrDefault("values")?.ToString()
            ?? string.Empty;
        // "10, 20,,30" becomes [10, 20, 30] because empty entries are dropped and spaces are
        // trimmed. Any non-ushort entry throws FormatException, and an empty string yields no
        // values, which the check below rejects.
        var values = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(v => ushort.TryParse(v, out var u)
                ? u
                : throw new FormatException($"Invalid register value '{v}'."))
            .ToArray();
        if (values.Length == 0)
            throw new InvalidOperationException("At least one register value is required for FC16.");
        client.WriteMultipleRegisters<ushort>(cfg.UnitId, start, values);
        return new { host = cfg.Host, operation = "writeMultipleRegisters", startAddress = start, values };
    }
}
