/*
 * Turns a node's loosely typed settings into serial port parameters and runs one read or write on
 * a port that is opened for that call. ExecuteAsync parses the settings and picks the operation.
 * In plan-only mode it returns a dry-run result; otherwise it opens the port on a thread-pool
 * thread and hands it to Read or Write. For RS485 with automatic RTS direction, RTS is raised only
 * while bytes are sent and lowered for receiving, with configurable delays around the transmit.
 * Reads and writes both report the bytes they moved as space-separated hex next to the result.
 */
namespace Dalsavik.Connector.SerialBus;

using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Connector.FileSystem;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

internal static class SerialBusClientHelper
{
    /// <summary>
    /// Missing or unparsable values fall back to defaults: 9600 baud, 8 data bits, no parity, one
    /// stop bit and a 3000 ms timeout. String options are lowercased but not trimmed.
    /// </summary>
    internal static SerialBusSettings Parse(IReadOnlyDictionary<string, object?> settings)
    {
        var parityRaw = settings.GetValueOrDefault("parity")?.ToString();
        // Matching ignores case, so "even" and "EVEN" both give Parity.Even. Anything unrecognised
        // gives Parity.None.
        Parity parity = Enum.TryParse<Parity>(parityRaw, true, out var p) ? p : Parity.None;

        var stopRaw = settings.GetValueOrDefault("stopBits")?.ToString();
        // Only the exact strings "Two" or "2" select two stop bits. Every other value, including
        // "two", gives one.
        var stopBits = stopRaw is "Two" or "2" ? StopBits.Two : StopBits.One;

        // byteCount is clamped to 1..4096, so 0 becomes 1 and 10000 becomes 4096. A non-numeric
        // value gives 64.
        return new SerialBusSettings(
            Port: settings.GetValueOrDefault("port")?.ToString() ?? "",
            Interface: (settings.GetValueOrDefault("interface")?.ToString() ?? "rs232").ToLowerInvariant(),
            Operation: (settings.GetValueOrDefault("operation")?.ToString() ?? "read").ToLowerInvariant(),
            BaudRate: int.TryParse(settings.GetValueOrDefault("baudRate")?.ToString(), out var baud) ? baud : 9600,
            Parity: parity,
            DataBits: int.TryParse(settings.GetValueOrDefault("dataBits")?.ToString(), out var db) ? db : 8,
            StopBits: stopBits,
            ReadMode: settings.GetValueOrDefault("readMode")?.ToString()?.ToLowerInvariant() ?? "line",
            ByteCount: int.TryParse(settings.GetValueOrDefault("byteCount")?.ToString(), out var bc) ? Math.Clamp(bc, 1, 4096) : 64,
            NewLine: UnescapeNewLine(settings.GetValueOrDefault("newLine")?.ToString() ?? "\n"),
            PayloadEncoding: settings.GetValueOrDefault("payloadEncoding")?.ToString()?.ToLowerInvariant() ?? "utf8",
            WriteData: settings.GetValueOrDefault("writeData")?.ToString(),
            TimeoutMs: int.TryParse(settings.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 3000,
            RtsDirection: settings.GetValueOrDefault("rtsDirection")?.ToString()?.ToLowerInvariant() ?? "auto",
            PreTransmitMs: int.TryParse(settings.GetValueOrDefault("preTransmitMs")?.ToString(), out var pre) ? pre : 5,
            PostTransmitMs: int.TryParse(settings.GetValueOrDefault("postTransmitMs")?.ToString(), out var post) ? post : 10);
    }

    /// <summary>
    /// A non-blank operation setting is trimmed and lowercased. When it is blank the result is
    /// "read".
    /// </summary>
    internal static string ResolveOperation(NodeInstance node)
    {
        var explicitOp = node.Settings.GetValueOrDefault("operation")?.ToString();
        if (!string.IsNullOrWhiteSpace(explicitOp))
            return explicitOp.Trim().ToLowerInvariant();

        return node.NodeType.Equals("filesystem.readSerial", StringComparison.OrdinalIgnoreCase)
            ? "read"
            : "read";
    }

    internal static Task<StepOutcome> ExecuteAsync(
        CapabilityExecutor executor,
        NodeInstance node,
        ExecutionContext ctx,
        CancellationToken ct,
        string? legacyInterface = null,
        object? pipelineInput = null)
    {
        var cfg = Parse(node.Settings);

        // A legacy interface overrides the configured interface and forces a read, whatever the
        // operation setting says.
        if (!string.IsNullOrEmpty(legacyInterface))
            cfg = cfg with { Interface = legacyInterface, Operation = "read" };

        var operation = string.IsNullOrEmpty(legacyInterface) ? ResolveOperation(node) : cfg.Operation;
        // An unrecognised operation falls back to the parsed setting. Any value that is still not
        // "write" ends up in Read.
        if (operation is not ("read" or "write"))
            operation = cfg.Operation;

        // The port is checked before the plan-only branch, so a dry run without a port also fails.
        if (string.IsNullOrWhiteSpace(cfg.Port))
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Serial port is required."));

        // Plan-only mode reports success with zero bytes and never opens the port.
        if (ctx.ExecutionMode == ExecutionMode.PlanOnly)
        {
            return Task.FromResult(StepOutcome.Ok(
                node.NodeId,
                node.NodeType,
                node.Label,
                new
                {
                    port = cfg.Port,
                    iface = cfg.Interface,
                    operation,
                    status = "success",
                    bytesTransferred = 0,
                    executedAt = DateTime.UtcNow,
                    dryRun = true,
                }));
        }

        // SerialPort calls block, so the work runs on the thread pool. The token only stops the
        // task from starting; it does not interrupt a read or write already in progress.
        return Task.Run(() =>
        {
            try
            {
                // The port is disposed when the delegate returns or throws, so each call opens and
                // releases it.
                using var sp = CreatePort(cfg);
                sp.Open();

                // Sets the line direction up front for RS485 auto mode. Read and Write set it
                // again themselves.
                if (cfg.Interface == "rs485" && cfg.RtsDirection == "auto")
                    sp.RtsEnable = operation == "write";

                if (operation == "write")
                    return Write(node, cfg, sp, pipelineInput);

                return Read(node, cfg, sp);
            }
            catch (Exception ex) when (ex is InvalidOperationException)
            {
                // For InvalidOperationException, the exception's own message becomes the failure
                // text.
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception, such as a timeout, access error or bad hex payload, is
                // reported with a generic message, and the exception is passed to the shared
                // helper.
                return ExecutorOutcomeHelper.FailUser(
                    executor.Logger,
                    executor.ConnectorId,
                    executor.CapabilityId,
                    node,
                    "Unable to complete the serial bus operation. Check the port, wiring, and communication settings.",
                    ex);
            }
        }, ct);
    }

    /// <summary>
    /// The UTF-8 encoding governs how ReadLine decodes text and matches NewLine. Byte-array writes
    /// do not use it.
    /// </summary>
    private static SerialPort CreatePort(SerialBusSettings cfg) => new(
        portName: cfg.Port,
        baudRate: cfg.BaudRate,
        parity: cfg.Parity,
        dataBits: cfg.DataBits,
        stopBits: cfg.StopBits)
    {
        ReadTimeout = cfg.TimeoutMs,
        WriteTimeout = cfg.TimeoutMs,
        NewLine = cfg.NewLine,
        Encoding = Encoding.UTF8,
    };

    private static StepOutcome Read(NodeInstance node, SerialBusSettings cfg, SerialPort sp)
    {
        if (cfg.Interface == "rs485" && cfg.RtsDirection == "auto")
            sp.RtsEnable = false;

        string data;
        byte[]? raw = null;

        // Unknown read modes fall through to the default line branch.
        switch (cfg.ReadMode)
        {
            case "all":
                raw = ReadAllBytes(sp);
                // Only "hex" changes the returned text. "ascii" and "utf8" both decode as UTF-8.
                data = FormatBytes(raw, cfg.PayloadEncoding);
                break;
            case "bytes":
                raw = ReadExactBytes(sp, cfg.ByteCount);
                data = FormatBytes(raw, cfg.PayloadEncoding);
                break;
            default:
                // ReadLine waits up to the read timeout and returns the text without the
                // terminator, so hex shows the line re-encoded as UTF-8, not the exact bytes
                // received.
                data = sp.ReadLine();
                raw = Encoding.UTF8.GetBytes(data);
                break;
        }

        return StepOutcome.Ok(
            node.NodeId,
            node.NodeType,
            node.Label,
            new
            {
                port = cfg.Port,
                iface = cfg.Interface,
                operation = "read",
                data,
                hex = raw is null ? null : ToHex(raw),
                executedAt = DateTime.UtcNow,
            });
    }

    private static StepOutcome Write(NodeInstance node, SerialBusSettings cfg, SerialPort sp, object? pipelineInput)
    {
        var payload = ResolveWritePayload(cfg, pipelineInput);
        var bytes = DecodePayload(payload, cfg.PayloadEncoding);

        if (cfg.Interface == "rs485" && cfg.RtsDirection == "auto")
        {
            // RTS is raised and held for the pre-transmit delay before the first byte is sent.
            sp.RtsEnable = true;
            if (cfg.PreTransmitMs > 0)
                Thread.Sleep(cfg.PreTransmitMs);
        }

        sp.Write(bytes, 0, bytes.Length);
        // The flush and the post-transmit delay come before RTS is lowered, so the final bytes are
        // sent while RTS is still high.
        sp.BaseStream.Flush();

        if (cfg.Interface == "rs485" && cfg.RtsDirection == "auto")
        {
            if (cfg.PostTransmitMs > 0)
                Thread.Sleep(cfg.PostTransmitMs);
            sp.RtsEnable = false;
        }

        return StepOutcome.Ok(
            node.NodeId,
            node.NodeType,
            node.Label,
            new
            {
                port = cfg.Port,
                iface = cfg.Interface,
                operation = "write",
                bytesWritten = bytes.Length,
                hex = ToHex(bytes),
                executedAt = DateTime.UtcNow,
            });
    }

    private static string? ResolveWritePayload(SerialBusSettings cfg, object? pipelineInput)
    {
        // A non-blank writeData setting takes priority over pipeline input.
        if (!string.IsNullOrWhiteSpace(cfg.WriteData))
            return cfg.WriteData;

        // With no payload at all, zero bytes are written.
        if (pipelineInput is null) return null;
        if (pipelineInput is string s) return s;
        // A JSON string element is unwrapped to its text. Other values, including JSON objects,
        // are sent as their serialized JSON.
        if (pipelineInput is JsonElement je && je.ValueKind == JsonValueKind.String)
            return je.GetString();

        return JsonSerializer.Serialize(pipelineInput);
    }

    private static byte[] DecodePayload(string? payload, string encoding)
    {
        payload ??= string.Empty;
        if (encoding == "hex")
        {
            // Separators and 0x prefixes (in either case) are stripped, so "0x01, 0x03" becomes
            // "0103" and decodes to bytes 01 03.
            var clean = payload.Replace("0x", "", StringComparison.OrdinalIgnoreCase)
                .Replace(" ", "")
                .Replace("-", "")
                .Replace(",", "");
            // An odd digit count, or a pair that is not hex, throws FormatException, which
            // ExecuteAsync reports through its generic failure path.
            if (clean.Length % 2 != 0)
                throw new FormatException("Hex payload must have an even number of digits.");
            var bytes = new byte[clean.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(clean.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        if (encoding == "ascii")
            return Encoding.ASCII.GetBytes(payload);

        return Encoding.UTF8.GetBytes(payload);
    }

    private static byte[] ReadAllBytes(SerialPort sp)
    {
        // Waits for the read timeout or 200 ms, whichever is shorter (200 ms when the timeout is
        // infinite), then takes whatever has arrived. A 3000 ms timeout waits 200 ms; a 50 ms
        // timeout waits 50 ms.
        Thread.Sleep(sp.ReadTimeout == SerialPort.InfiniteTimeout ? 200 : Math.Min(sp.ReadTimeout, 200));
        var available = sp.BytesToRead;
        // Returns an empty array instead of blocking when nothing is buffered.
        if (available <= 0)
            return [];
        var buffer = new byte[available];
        sp.Read(buffer, 0, buffer.Length);
        return buffer;
    }

    private static byte[] ReadExactBytes(SerialPort sp, int count)
    {
        var buffer = new byte[count];
        var offset = 0;
        while (offset < count)
        {
            // SerialPort.Read returns as soon as some bytes are available, so the loop keeps going
            // until count bytes are collected. If none arrive within the read timeout it throws
            // TimeoutException.
            var read = sp.Read(buffer, offset, count - offset);
            if (read <= 0)
                break;
            offset += read;
        }

        // A short read is trimmed so the array length matches the bytes actually received.
        if (offset < count)
            Array.Resize(ref buffer, offset);

        return buffer;
    }

    private static string FormatBytes(byte[] bytes, string encoding)
        => encoding == "hex" ? ToHex(bytes) : Encoding.UTF8.GetString(bytes);

    /// <summary>
    /// Bytes 1 and 255 give "01 FF".
    /// </summary>
    private static string ToHex(byte[] bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Turns typed escape sequences into control characters, so a setting of backslash-r
    /// backslash-n becomes CR LF. Other text is left as it is.
    /// </summary>
    private static string UnescapeNewLine(string value) =>
        value.Replace("\\r", "\r", StringComparison.Ordinal).Replace("\\n", "\n", StringComparison.Ordinal);
}
