/*
 * Runs the barcodeParse capability. It pulls a barcode string from the node's pipeline input by a
 * dot-separated field path and fails the step if none is found. Otherwise it returns the
 * detector's format, checksum, check digit, country and prefix results.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Barcode;

public sealed class BarcodeParseExecutor : CapabilityExecutor
{
    public override string ConnectorId => "barcode";
    public override string CapabilityId => "barcodeParse";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var input = ResolveInput(node, ctx);
        // A missing setting falls back to the path "barcode", matching the declared default.
        var barcodeField = node.Settings.GetValueOrDefault("barcodeField")?.ToString() ?? "barcode";

        var barcode = ExtractField(input, barcodeField);
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"No barcode value found at field '{barcodeField}' in pipeline input."));
        }

        // Detect must run first because each later call is driven by its format key.
        var format = BarcodeFormatDetector.Detect(barcode);
        var isValid = BarcodeFormatDetector.ValidateChecksum(barcode, format);
        var checkDigit = BarcodeFormatDetector.GetCheckDigit(barcode, format);
        var country = BarcodeFormatDetector.GetCountry(barcode, format);
        var prefix = BarcodeFormatDetector.GetPrefix(barcode, format);

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            raw = barcode,
            format,
            isValid,
            checkDigit,
            country,
            prefix,
            payload = barcode,
        }));
    }

    private string? ExtractField(object? input, string fieldPath)
    {
        if (input == null || string.IsNullOrWhiteSpace(fieldPath)) return null;

        try
        {
            // String input is treated as JSON text, so a bare barcode string either parses as a
            // number or fails, and both cases yield null. Other objects are serialized first.
            var json = input as string ?? JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            var element = doc.RootElement;

            foreach (var part in fieldPath.Split('.'))
            {
                // Only nested objects are walked, as in "item.code". An array or a missing key
                // anywhere along the path yields null.
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(part, out element)) return null;
            }

            // Called while the document is still undisposed. A string element comes back unquoted,
            // and a number comes back as its raw text.
            return element.ToString();
        }
        catch (JsonException ex)
        {
            // JSON parse / property-path failure means "no barcode found at
            // this field path" — the caller turns that into a Fail step.
            // Log at Debug so operators see why parsing dead-ended.
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] ExtractField failed for path '{FieldPath}'.",
                ConnectorId, CapabilityId, fieldPath);
            return null;
        }
    }
}
