using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Text.Json;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// automation.logToFile
///
/// Appends a single line to a log file each time the node runs.
/// Creates the directory if it doesn't exist and rotates the file
/// once it grows beyond the size limit.
///
/// INPUT:
///   - Entire JSON input is written as a JSON string on each line
///   - Optionally specify a field path to write just one field value
///
/// OUTPUT:
///   filePath     — full resolved absolute path that was written to
///   format       — the line format that was used
///   timestamp    — UTC time of the write
///   input        — the node input
///
/// SETTINGS:
///   filePath         string — path to the log file (required, supports globals);
///                             must resolve under the app's logs or data folder
///   messageField     string — JSON field path to write as the line (default: whole input, supports globals)
///   format           string — text | json | csv (default: text)
///   includeTimestamp bool   — prefix each line with an ISO-8601 UTC timestamp (default: true)
///   maxSizeMb        double — rotate the file once it exceeds this size (default: 10)
///   maxFiles         int    — number of rotated files to keep (default: 5)
///
/// EXAMPLE:
///   filePath: "./logs/transactions.log"
///   messageField: "reference"
///   format: "text"
/// </summary>
public sealed class LogToFileExecutor : CapabilityExecutor
{
    // ── Writer identity ───────────────────────────────────────────────────────
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "logToFile";

    // ── Execute ───────────────────────────────────────────────────────────────
    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var input    = ResolveInput(node, ctx);

        // ── Required settings ─────────────────────────────────────────────────
        var filePath = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("filePath")?.ToString(), input, ctx, ct) ?? string.Empty;
        var format   = settings.GetValueOrDefault("format")?.ToString() ?? "text";
        // Unparsable, zero or negative sizes fall back to 10 MB, so the rotation threshold is
        // always positive.
        var maxSize     = double.TryParse(settings.GetValueOrDefault("maxSizeMb")?.ToString(), out var ms) && ms > 0 ? ms : 10.0;
        // Values of zero or below fall back to 5, so rotation always keeps at least one older
        // file.
        var maxFiles    = int.TryParse(settings.GetValueOrDefault("maxFiles")?.ToString(), out var mf) && mf > 0 ? mf : 5;
        // Only the exact string "false" turns the timestamp off; any other value, including
        // "False", keeps it on.
        var timestamp   = settings.GetValueOrDefault("includeTimestamp")?.ToString() != "false";
        var messageField = await ResolveSettingWithGlobalVariablesAsync(settings.GetValueOrDefault("messageField")?.ToString(), input, ctx, ct) ?? string.Empty;

        if (string.IsNullOrWhiteSpace(filePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "LogToFile: 'filePath' is required.");

        // ── Path safety guard ─────────────────────────────────────────────────
        filePath = Path.GetFullPath(filePath);
        var allowedBase = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "logs"));
        // Also allow writes under the app data dir
        var dataBase = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "data"));
        // Appending the separator stops a sibling folder such as "logs2" from passing as "logs".
        // The base folder itself never matches, so the file must sit below it.
        if (!filePath.StartsWith(allowedBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            !filePath.StartsWith(dataBase + Path.DirectorySeparatorChar,    StringComparison.OrdinalIgnoreCase))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"LogToFile: path must be under '{allowedBase}' or '{dataBase}'. Got: '{filePath}'");

        // ── Dry-run ───────────────────────────────────────────────────────────
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                { filePath, format, maxSizeMb = maxSize, maxFiles, DryRun = true, input });

        // ── Format the log line ───────────────────────────────────────────────
        try
        {
            // The line is built outside the lock so that serialisation does not hold up other
            // writers.
            var line = FormatMessage(input, messageField, format, timestamp);

            // ── Write to file ─────────────────────────────────────────────────
            lock (_fileLock)
            {
                // Ensure directory exists
                var dir = Path.GetDirectoryName(filePath);
                // The path has already been made absolute and checked, so the directory is
                // normally present and is created only on the first write.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Rotation check
                if (File.Exists(filePath) && new FileInfo(filePath).Length > maxSize * 1024 * 1024)
                    RotateFiles(filePath, maxFiles);
                // Each call opens and closes the file, so nothing stays open between runs, and the
                // lock keeps appends from two runs from interleaving.
                File.AppendAllText(filePath, line + Environment.NewLine);
            }

            // This timestamp is taken again after the write, so it can differ slightly from the
            // one written in the line.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { filePath, format, timestamp = DateTime.UtcNow, input });
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "[LogToFile] Failed to write to {Path}", filePath);
            // The caller gets a generic message, and the exception detail goes only to the log
            // above.
            return FailUser(node, "Unable to write to the log file. Check file path and permissions.", ex);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private string FormatMessage(object? input, string messageField, string format, bool includeTimestamp)
    {
        // Extract the message value
        string message = "";
        // A field that is missing or not reachable yields an empty message rather than a failure.
        if (!string.IsNullOrEmpty(messageField))
        {
            message = ExtractField(input, messageField) ?? "";
        }
        else
        {
            // A string input is written as it is; any other value is serialised, and a null input
            // is written as "{}".
            message = input is string s ? s : JsonSerializer.Serialize(input ?? new { });
        }

        var prefix = includeTimestamp ? DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + " | " : "";

        // Any format other than json or csv, including a misspelled one, is written as text.
        return format switch
        {
            "json" => JsonSerializer.Serialize(new { timestamp = includeTimestamp ? DateTime.UtcNow.ToString("O") : null, message }),
            "csv"  => (includeTimestamp ? DateTime.UtcNow.ToString("O") + "," : "") + "\"" + message.Replace("\"", "\"\"") + "\"",
            _      => prefix + message
        };
    }

    private string? ExtractField(object? input, string fieldPath)
    {
        if (input == null) return null;
        try
        {
            // A string input is parsed as JSON, so a plain non-JSON string makes the lookup return
            // null.
            var jsonStr = input is string s ? s : JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(jsonStr);
            var el = doc.RootElement;
            foreach (var key in fieldPath.Split('.'))
            {
                // The path is split on dots only, so a key that itself contains a dot cannot be
                // reached.
                if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(key, out var prop))
                    return null;
                el = prop;
            }
            // A string value comes back without quotes, while objects and arrays come back as raw
            // JSON text.
            return el.ToString();
        }
        catch (JsonException ex) { Logger?.LogDebug(ex, "[automation.logToFile] Field extraction JSON parse failed."); return null; }
    }

    /// <summary>
    /// The lock is static, so every instance and every target file share one write lock in this
    /// process.
    /// </summary>
    private static readonly object _fileLock = new();

    private static void RotateFiles(string filePath, int maxFiles)
    {
        // Shift existing rotated files up by one, delete the oldest
        var lastFile = $"{filePath}.{maxFiles}";
        // The oldest file, numbered maxFiles, is removed first to make room for the shift.
        if (File.Exists(lastFile))
            File.Delete(lastFile);

        // Files are moved from the highest number down so that no move lands on a file that has
        // not been moved yet. With maxFiles 3, .2 becomes .3 and then .1 becomes .2.
        for (int i = maxFiles - 1; i >= 1; i--)
        {
            var currentFile = $"{filePath}.{i}";
            var nextFile = $"{filePath}.{i + 1}";
            if (File.Exists(currentFile))
                File.Move(currentFile, nextFile);
        }

        // Rename current file to .1
        var firstRotated = $"{filePath}.1";
        // After this the next append creates a new, empty file at the original path.
        File.Move(filePath, firstRotated);
    }
}
