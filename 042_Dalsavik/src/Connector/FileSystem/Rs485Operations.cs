/*
 * Runs one serial read or write for a workflow node over RS-232 or RS-485. Parse turns the node's
 * loose settings into a SerialBusSettings record with defaults, and ExecuteAsync picks the
 * operation, short-circuits preview runs, then opens the port on a worker task and dispatches to
 * Write or Read. For RS-485 with "auto" direction, RTS is raised around the transmit window and
 * dropped for receiving. Payloads are decoded from hex, ascii or UTF-8 text before sending, and
 * received bytes are returned as text plus a space-separated hex dump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.FileSystem;

/// <summary>
/// Resolved serial port settings for an rs232/rs485 read or write.
/// </summary>
public sealed record SerialBusSettings(
    string Port,
    string Interface,
    string Operation,
    int BaudRate,
    Parity Parity,
    int DataBits,
    StopBits StopBits,
    string ReadMode,
    int ByteCount,
    string NewLine,
    string PayloadEncoding,
    string? WriteData,
    int TimeoutMs,
    string RtsDirection,
    int PreTransmitMs,
    int PostTransmitMs);

// ---------------------------------------------------------------------------
// Shared settings resolution and port helpers.
// ---------------------------------------------------------------------------

internal static class SerialBusClientHelper
{
    // Settings -> SerialBusSettings.
    internal static SerialBusSettings Parse(IReadOnlyDictionary<string, object?> settings)
    {
        // Parity matches case-insensitively, so "even" or "Even" both work; any unrecognised or
        // missing value falls back to no parity.
        var parity = Enum.TryParse<Parity>(settings.GetValueOrDefault("parity")?.ToString(), true, out var pv) ? pv : Parity.None;
        // Only "Two" or "2" select two stop bits; anything else, such as "1.5", silently becomes
        // one stop bit.
        var stopBits = settings.GetValueOrDefault("stopBits")?.ToString() switch
        {
            "Two" or "2" => StopBits.Two,
            _ => StopBits.One
        };

        // Interface, operation, read mode, encoding and RTS direction are lower-cased here so
        // later string comparisons can be exact. ByteCount is clamped, e.g. 10000 becomes 4096 and
        // 0 becomes 1.
        return new SerialBusSettings(
            Port: settings.GetValueOrDefault("port")?.ToString() ?? "",
            Interface: (settings.GetValueOrDefault("interface")?.ToString() ?? "rs232").ToLowerInvariant(),
            Operation: (settings.GetValueOrDefault("operation")?.ToString() ?? "read").ToLowerInvariant(),
            BaudRate: int.TryParse(settings.GetValueOrDefault("baudRate")?.ToString(), out var b) ? b : 9600,
            Parity: parity,
            DataBits: int.TryParse(settings.GetValueOrDefault("dataBits")?.ToString(), out var d) ? d : 8,
            StopBits: stopBits,
            ReadMode: settings.GetValueOrDefault("readMode")?.ToString()?.ToLowerInvariant() ?? "line",
            ByteCount: int.TryParse(settings.GetValueOrDefault("byteCount")?.ToString(), out var bc) ? Math.Clamp(bc, 1, 4096) : 64,
            NewLine: UnescapeNewLine(settings.GetValueOrDefault("newLine")?.ToString() ?? "\n"),
            PayloadEncoding: settings.GetValueOrDefault("payloadEncoding")?.ToString()?.ToLowerInvariant() ?? "utf8",
            WriteData: settings.GetValueOrDefault("writeData")?.ToString(),
            TimeoutMs: int.TryParse(settings.GetValueOrDefault("timeoutMs")?.ToString(), out var to) ? to : 3000,
            RtsDirection: settings.GetValueOrDefault("rtsDirection")?.ToString()?.ToLowerInvariant() ?? "auto",
            PreTransmitMs: int.TryParse(settings.GetValueOrDefault("preTransmitMs")?.ToString(), out var pre) ? pre : 5,
            PostTransmitMs: int.TryParse(settings.GetValueOrDefault("postTransmitMs")?.ToString(), out var post) ? post : 10);
    }

    /// <summary>
    /// Resolves the read-or-write operation from the node's "operation" setting,
    /// falling back to "read" when none is set.
    /// </summary>
    internal static string ResolveOperation(NodeInstance node)
    {
        var operation = node.Settings.GetValueOrDefault("operation")?.ToString();
        // Unlike Parse, this trims the value, so " Write " resolves to "write" here while
        // cfg.Operation keeps the padding.
        if (!string.IsNullOrWhiteSpace(operation))
            return operation.Trim().ToLowerInvariant();

        return "read";
    }

    // Opens the port, then Write() or Read() within the task.
    internal static Task<StepOutcome> ExecuteAsync(
        CapabilityExecutor executor,
        NodeInstance node,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct,
        string? legacyInterface = null,
        object? pipelineInput = null)
    {
        var cfg = Parse(node.Settings);
        // A legacy interface overrides the configured one and forces a read, regardless of the
        // node's operation setting.
        if (!string.IsNullOrEmpty(legacyInterface))
            cfg = cfg with { Interface = legacyInterface, Operation = "read" };

        var operation = string.IsNullOrEmpty(legacyInterface) ? ResolveOperation(node) : cfg.Operation;
        var operationValid = operation is "read" or "write";
        if (!operationValid)
            operation = cfg.Operation;

        if (string.IsNullOrWhiteSpace(cfg.Port))
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Serial port is required."));

        // Preview returns a read-or-write shaped result with an empty payload and zero bytes sent,
        // so downstream nodes can be wired without hardware.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Preview)
        {
            // Preview does not open the serial port.
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { port = cfg.Port, physicalInterface = cfg.Interface, operation, payload = string.Empty, bytesSent = 0, timestamp = DateTime.UtcNow, preview = true }));
        }

        // The port work is blocking, so it runs on a thread-pool task; the token only stops the
        // task from starting if it is already cancelled.
        return Task.Run(() =>
        {
            try
            {
                // The using disposes the port when the task ends, so each call opens and closes
                // it.
                using var sp = CreatePort(cfg);
                sp.Open();
                if (cfg.Interface == "rs485" && cfg.RtsDirection == "auto")
                    sp.RtsEnable = operation == "write";

                return operation == "write" ? Write(node, cfg, sp, pipelineInput) : Read(node, cfg, sp);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException messages become the failure text directly; every other
                // exception, including timeouts and hex FormatExceptions, gets the generic message
                // below and is passed to FailUser with the logger at Warning level.
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, ex.Message);
            }
            catch (Exception ex)
            {
                return ExecutorOutcomeHelper.FailUser(executor.Logger, executor.ConnectorId, executor.CapabilityId, node, "Unable to complete the serial bus operation. Check the port, wiring, and communication settings.", ex, LogLevel.Warning, null);
            }
        }, ct);
    }

    /// <summary>
    /// Encoding is fixed to UTF-8 for ReadLine, independent of PayloadEncoding, which only affects
    /// the byte conversions in this class.
    /// </summary>
    private static SerialPort CreatePort(SerialBusSettings cfg) => new(cfg.Port, cfg.BaudRate, cfg.Parity, cfg.DataBits, cfg.StopBits)
    {
        ReadTimeout = cfg.TimeoutMs,
        WriteTimeout = cfg.TimeoutMs,
        NewLine = cfg.NewLine,
        Encoding = Encoding.UTF8
    };

    private static StepOutcome Read(NodeInstance node, SerialBusSettings cfg, SerialPort sp)
    {
        // Drops RTS so an auto-direction RS-485 transceiver is in receive mode before waiting for
        // data.
        if (cfg.Interface == "rs485" && cfg.RtsDirection == "auto")
            sp.RtsEnable = false;

        string payload;
        byte[]? rawBytes = null;

        switch (cfg.ReadMode)
        {
            case "all":
                rawBytes = ReadAllBytes(sp);
                payload = FormatBytes(rawBytes, cfg.PayloadEncoding);
                break;
            case "bytes":
                rawBytes = ReadExactBytes(sp, cfg.ByteCount);
                payload = FormatBytes(rawBytes, cfg.PayloadEncoding);
                break;
            // Unknown read modes fall into line mode. ReadLine strips the NewLine sequence, so the
            // hex dump covers only the line's text re-encoded as UTF-8.
            default:
                payload = sp.ReadLine();
                rawBytes = Encoding.UTF8.GetBytes(payload);
                break;
        }

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            port = cfg.Port,
            physicalInterface = cfg.Interface,
            operation = "read",
            payload,
            hex = rawBytes is null ? null : ToHex(rawBytes),
            timestamp = DateTime.UtcNow
        });
    }

    private static StepOutcome Write(NodeInstance node, SerialBusSettings cfg, SerialPort sp, object? pipelineInput)
    {
        var payload = ResolveWritePayload(cfg, pipelineInput);
        var bytes = DecodePayload(payload, cfg.PayloadEncoding);

        // RTS is raised, then the pre-transmit delay (default 5 ms) gives the driver time to
        // switch before the first byte.
        if (cfg.Interface == "rs485" && cfg.RtsDirection == "auto")
        {
            sp.RtsEnable = true; // transmit enable on RTS
            if (cfg.PreTransmitMs > 0) Thread.Sleep(cfg.PreTransmitMs);
        }

        sp.Write(bytes, 0, bytes.Length);
        // Flushing before the post-transmit delay (default 10 ms) lets the last bytes leave the
        // line before RTS is dropped and the bus released.
        sp.BaseStream.Flush();

        if (cfg.Interface == "rs485" && cfg.RtsDirection == "auto")
        {
            if (cfg.PostTransmitMs > 0) Thread.Sleep(cfg.PostTransmitMs);
            sp.RtsEnable = false; // release bus
        }

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            port = cfg.Port,
            physicalInterface = cfg.Interface,
            operation = "write",
            bytesSent = bytes.Length,
            hex = ToHex(bytes),
            timestamp = DateTime.UtcNow
        });
    }

    private static string? ResolveWritePayload(SerialBusSettings cfg, object? pipelineInput)
    {
        // Configured writeData wins; whitespace-only writeData falls through to the pipeline
        // input.
        if (!string.IsNullOrWhiteSpace(cfg.WriteData))
            return cfg.WriteData;

        if (pipelineInput is null)
            return null;

        // Strings and JSON string elements are sent as-is; any other input, such as an object or
        // JSON number, is sent as its JSON text.
        return pipelineInput switch
        {
            string s => s,
            JsonElement je when je.ValueKind == JsonValueKind.String => je.GetString(),
            _ => System.Text.Json.JsonSerializer.Serialize(pipelineInput)
        };
    }

    private static byte[] DecodePayload(string? payload, string encoding)
    {
        // A null payload becomes empty, so a write with no data sends zero bytes and still
        // succeeds.
        payload ??= string.Empty;
        if (encoding == "hex")
        {
            // Prefixes and separators are stripped before pairing digits, e.g. "0x01, 0x02"
            // becomes "0102" and decodes to bytes 01 02; "ABC" has odd length and throws.
            var cleaned = payload.Replace("0x", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "").Replace("-", "").Replace(",", "");
            if (cleaned.Length % 2 != 0)
                throw new FormatException("Hex payload must have an even number of digits.");
            var b = new byte[cleaned.Length / 2];
            for (var i = 0; i < b.Length; i++)
                b[i] = byte.Parse(cleaned.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return b;
        }
        return encoding == "ascii" ? Encoding.ASCII.GetBytes(payload) : Encoding.UTF8.GetBytes(payload);
    }

    private static byte[] ReadAllBytes(SerialPort sp)
    {
        // Waits the read timeout capped at 200 ms (200 when infinite), e.g. 3000 ms waits 200 and
        // 50 ms waits 50, then takes whatever is buffered.
        Thread.Sleep(sp.ReadTimeout == SerialPort.InfiniteTimeout ? 200 : Math.Min(sp.ReadTimeout, 200));
        var n = sp.BytesToRead;
        if (n <= 0) return [];
        var buffer = new byte[n];
        sp.Read(buffer, 0, buffer.Length);
        return buffer;
    }

    private static byte[] ReadExactBytes(SerialPort sp, int count)
    {
        var buffer = new byte[count];
        var read = 0;
        // Loops because one Read can return fewer bytes than asked; a short result is trimmed to
        // the bytes actually received.
        while (read < count)
        {
            var r = sp.Read(buffer, read, count - read);
            if (r <= 0) break;
            read += r;
        }
        if (read < count)
            Array.Resize(ref buffer, read);
        return buffer;
    }

    private static string FormatBytes(byte[] bytes, string encoding)
        => encoding == "hex" ? ToHex(bytes) : Encoding.UTF8.GetString(bytes);

    /// <summary>
    /// Produces upper-case byte pairs separated by spaces, e.g. bytes 0A and FF give "0A FF".
    /// </summary>
    private static string ToHex(byte[] bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Turns the literal two-character sequences backslash-r and backslash-n from settings into
    /// real CR and LF, e.g. "\r\n" typed as text becomes CR LF.
    /// </summary>
    private static string UnescapeNewLine(string value) => value.Replace(@"\r", "\r", StringComparison.Ordinal).Replace(@"\n", "\n", StringComparison.Ordinal);
}
