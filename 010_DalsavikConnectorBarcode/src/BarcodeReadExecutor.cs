/*
 * Reads one barcode from a serial port as a workflow step. Settings are parsed with defaults, and
 * Verify mode returns a fixed sample without touching hardware. Otherwise a single line is read,
 * optionally trimmed, classified by BarcodeFormatDetector and checked against the expected format.
 * Read timeouts and other failures become failed outcomes with user-facing messages, while the
 * exception details go to the logger.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.IO.Ports;

namespace Dalsavik.Connector.Barcode;

public sealed class BarcodeReadExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "barcode";
    public override string CapabilityId => "barcodeRead";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s           = node.Settings;
        var input       = ResolveInput(node, ctx);
        // The raw port setting is resolved together with the node input and the execution context
        // before it is used.
        var port        = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("port")?.ToString(), input, ctx, ct);
        // Missing or non-numeric values fall back to 9600 baud and a 5000 ms read timeout.
        var baudRate    = int.TryParse(s.GetValueOrDefault("baudRate")?.ToString(), out var br) ? br : 9600;
        var timeoutMs   = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var to) ? to : 5000;
        // Trimming stays on unless the setting is exactly the string "false", so a missing
        // setting, "False" or "no" all leave it enabled.
        var trimWs      = s.GetValueOrDefault("trimWhitespace")?.ToString() != "false";
        var expectedFmt = s.GetValueOrDefault("expectedFormat")?.ToString() ?? "any";

        // This check runs before the Verify branch, so even a dry run fails when no port is
        // configured.
        if (string.IsNullOrWhiteSpace(port))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Serial port is required.");

        // Verify mode returns a fixed sample marked synthetic and never opens the port.
        if (ctx.ExecutionMode == ExecutionMode.Verify)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { barcode = "5901234123457", format = "ean13", scannedAt = DateTime.UtcNow, port, synthetic = true });

        try
        {
            // Barcode scanners typically emulate a serial port or appear as HID.
            // We open the serial port and wait for a line (CR/LF terminated).
            using var serial = new SerialPort(port, baudRate)
            {
                ReadTimeout = timeoutMs
            };

            serial.Open();
            var line = serial.ReadLine(); // blocks until \n or timeout
            serial.Close();

            if (trimWs) line = line.Trim();

            var detected = BarcodeFormatDetector.Detect(line);

            // The comparison is ordinal and case-sensitive, and "any" (also the default) skips it
            // entirely.
            if (expectedFmt != "any" && detected != expectedFmt)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Expected format '{expectedFmt}' but scanned barcode appears to be '{detected}'.");

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { barcode = line, format = detected, scannedAt = DateTime.UtcNow, port });
        }
        catch (TimeoutException ex)
        {
            // A read that receives no newline within timeoutMs lands here and is logged as a
            // warning rather than an error.
            Logger.LogWarning(ex, "[barcode.barcodeRead] Barcode read timeout on port '{Port}' after {Timeout}ms for node '{NodeId}'.", port, timeoutMs, node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "No barcode was detected in time. Please check the scanner and try again.");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[barcode.barcodeRead] Barcode read failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unable to read a barcode from the serial port. Please check the device connection and settings.");
        }
    }
}
