/*
 * Appends one row per run to a log file, as JSON Lines or as quoted CSV, built from the node's
 * resolved input. The input is made into a string and parsed as JSON. The comma-separated "fields"
 * setting picks which top-level properties to keep; when it is empty, every property of the parsed
 * object is kept. If the input is not valid JSON, the raw string is stored under "data" instead.
 * Simulation returns before any directory or file is touched. Other errors during writing are
 * logged and returned as a user-facing failure.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

public sealed class DataLoggerExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "dataLogger";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;

        var filePath = s.GetValueOrDefault("filePath")?.ToString();
        if (string.IsNullOrWhiteSpace(filePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Log file path is required.");

        // Only the exact value "jsonl" selects JSON Lines; "csv", "CSV" or any other text falls
        // through to the CSV branch.
        var format = s.GetValueOrDefault("format")?.ToString() ?? "csv";
        var fieldsStr = s.GetValueOrDefault("fields")?.ToString() ?? string.Empty;
        // Blank entries are dropped and spaces trimmed, so "a, b,,c" gives ["a","b","c"].
        var fields = fieldsStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var input = ResolveInput(node, ctx);
        var timestamp = DateTime.UtcNow;
        // A string input is used as-is so that JSON text can be parsed below; any other value is
        // serialized first.
        var inputStr = (input as string) ?? JsonSerializer.Serialize(input);

        // Create the output directory if it doesn't exist.
        var dir = Path.GetDirectoryName(filePath);

        if (ctx.ExecutionMode == ExecutionMode.Simulation)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                filePath,
                rowsWritten = 0,
                format,
                simulated = true
            });

        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        try
        {
            if (format == "jsonl")
            {
                var row = new Dictionary<string, object?>
                {
                    ["timestamp"] = timestamp,
                };

                try
                {
                    var parsed = System.Text.Json.JsonDocument.Parse(inputStr).RootElement;
                    foreach (var field in fields.Length > 0
                        ? fields
                        : parsed.EnumerateObject().Select(p => p.Name))
                    {
                        // Requested fields missing from the input are left out of the JSON row,
                        // while the CSV branch writes them as empty strings.
                        if (parsed.TryGetProperty(field, out var val))
                            row[field] = val.ToString();
                    }
                }
                catch (System.Text.Json.JsonException ex2)
                {
                    Logger.LogDebug(ex2, "[automation.dataLogger] Row JSON parse failed — storing raw string.");
                    row["data"] = inputStr;
                }

                // Each row is one JSON object followed by "\n", which keeps the file valid JSON
                // Lines.
                await File.AppendAllTextAsync(filePath,
                    JsonSerializer.Serialize(row) + "\n", ct);
            }
            else
            {
                // csv
                var row = new Dictionary<string, string>
                {
                    ["timestamp"] = timestamp.ToString("o"),
                };

                try
                {
                    var parsed = System.Text.Json.JsonDocument.Parse(inputStr).RootElement;
                    foreach (var field in fields.Length > 0
                        ? fields
                        : parsed.EnumerateObject().Select(p => p.Name))
                    {
                        row[field] = parsed.TryGetProperty(field, out var val)
                            ? val.ToString()
                            : string.Empty;
                    }
                }
                catch (System.Text.Json.JsonException ex3)
                {
                    Logger.LogDebug(ex3, "[automation.dataLogger] Row JSON parse failed — storing raw string.");
                    row["data"] = inputStr;
                }

                // The header is written only when the file does not exist before this append, so
                // it matches the keys of the first row ever written.
                var isNewFile = !File.Exists(filePath);
                var sb = new System.Text.StringBuilder();
                if (isNewFile)
                    sb.AppendLine(string.Join(",", row.Keys));
                // Every value is wrapped in double quotes with inner quotes doubled, so say "x"
                // becomes "say ""x""". Header keys are written unquoted.
                sb.AppendLine(string.Join(",", row.Values.Select(v => "\"" + v.Replace("\"", "\"\"") + "\"")));
                await File.AppendAllTextAsync(filePath, sb.ToString(), ct);
            }


            // The result echoes the timestamp and the input rather than a row count.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                filePath,
                format,
                timestamp,
                input,
            });
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[automation.dataLogger] Data logger failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to write log data. Check the file path, format, and permissions.", ex, LogLevel.Warning);
        }
    }
}
