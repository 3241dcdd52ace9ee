/*
 * Turns vulnerability-scan output into a standalone HTML security report, and can also write that
 * report to a file under the worker's reports directory. ExecuteAsync reads the node settings and
 * resolves the step input. In dry-run mode it returns a fixed preview. Otherwise ParseInput turns
 * the input into finding and host lists, the score and grade are taken from the input or computed,
 * and GenerateHtml renders the page. The file is written only after the requested path passes the
 * relative-path and containment checks. The returned result carries the HTML, score, grade and
 * finding count.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Security;

public sealed class SecurityReportExecutor : CapabilityExecutor
{
    public override string ConnectorId => "securityAudit";
    public override string CapabilityId => "generateReport";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        // Each setting falls back to a default when it is absent or null. A non-string setting is
        // used through its ToString text.
        var reportTitle = node.Settings.GetValueOrDefault("reportTitle")?.ToString() ?? "Smart Home Security Audit";
        var companyName = node.Settings.GetValueOrDefault("companyName")?.ToString() ?? "Network";
        // No default here: a null or blank outputPath means the report is returned but not written
        // to disk.
        var outputPath = node.Settings.GetValueOrDefault("outputPath")?.ToString();

        // The resolved input feeds both ParseInput and the score check below, so it is resolved
        // once and reused.
        var input = ResolveInput(node, ctx);

        // Dry-run
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { reportPreview = "<html><body><h1>[DRY-RUN] Security Report Preview</h1></body></html>",
                      score = 72, grade = "C", findingsCount = 8, generatedAt = DateTime.UtcNow.ToString("O"),
                      dryRun = true, realDevice = true });

        // Parse vulnerability data from input
        var (findings, hosts) = ParseInput(input);

        // Null input, or input without a "findings" array, ends up here, so the step fails rather
        // than producing an empty report. Dry-run returns before this check and so never fails on
        // missing findings.
        if (findings.Count == 0)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "No findings in input. Connect this node to a vulnCheck output.");

        // Calculate score
        int score;
        string grade;

        // A precomputed score is used only when the input is a JsonElement whose "score" is an
        // integer. A fractional or string score, or input of any other object type, falls through
        // to recalculation even if it has a score.
        if (input is JsonElement je && je.TryGetProperty("score", out var se) && se.TryGetInt32(out var s))
        {
            score = s;
            // The grade is taken as given, with no check that it matches the score. A missing
            // grade becomes "?", which GenerateHtml colours like an F.
            grade = je.TryGetProperty("grade", out var g) ? g.GetString() ?? "?" : "?";
        }
        else
        {
            score = VulnerabilityDatabase.CalculateScore(findings);
            // Bands are 90+ A, 75–89 B, 60–74 C, 40–59 D, otherwise F. For example, 72 fails the
            // 90 and 75 tests, passes 60, and gives "C".
            grade = score >= 90 ? "A" : score >= 75 ? "B" : score >= 60 ? "C" : score >= 40 ? "D" : "F";
        }

        // One timestamp is captured so that the HTML header and the returned generatedAt show the
        // same instant.
        var generatedAt = DateTime.UtcNow;
        var html = GenerateHtml(reportTitle, companyName, generatedAt, score, grade, findings, hosts);

        // Save to file if requested
        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            // Prevent path traversal: reject absolute paths and any ".." segments.
            if (Path.IsPathRooted(outputPath) || outputPath.Contains("..") || (outputPath.Contains('\\') && outputPath.IndexOf(':') >= 0))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "outputPath must be a relative path without '..' segments. Absolute paths are not allowed.");

            // Resolve inside the worker's reports/ directory and confirm containment.
            var reportsRoot = Path.Combine(AppContext.BaseDirectory, "reports");
            // GetFullPath collapses the combined path into its final form before the containment
            // test. For example, "audits/home.html" becomes the base directory plus
            // reports/audits/home.html.
            var candidateFullPath = Path.GetFullPath(Path.Combine(reportsRoot, outputPath));
            if (!candidateFullPath.StartsWith(reportsRoot, StringComparison.OrdinalIgnoreCase))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "outputPath resolves outside the allowed reports directory.");

            try
            {
                // Creating the parent directory lets nested relative paths such as
                // "a/b/report.html" work on the first run. CreateDirectory does nothing when the
                // directory already exists.
                var dir = Path.GetDirectoryName(candidateFullPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                // WriteAllTextAsync creates the file or overwrites an existing one. The
                // cancellation token can abort the write, which then lands in the catch below.
                await File.WriteAllTextAsync(candidateFullPath, html, ct);
                Logger.LogInformation("[securityAudit.generateReport] Report saved to {Path}.", candidateFullPath);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "[securityAudit.generateReport] Failed to save report to {Path}.", candidateFullPath);
                // A failed save fails the whole step, and the generated HTML is not returned.
                return FailUser(node, "Report was generated but could not be saved. Check the output path and permissions.", ex, LogLevel.Warning);
            }
        }

        // The HTML is returned whether or not it was also saved, so later steps can use it
        // directly.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { reportHtml = html, score, grade, findingsCount = findings.Count,
                  generatedAt = generatedAt.ToString("O"), realDevice = true });
    }

    /// <summary>
    /// Returns empty lists for null input, and for input without "findings" or "hosts" arrays. Each
    /// field is copied out of the JSON into plain strings and ints while the document is still
    /// alive.
    /// </summary>
    private static (List<VulnerabilityDatabase.FindingEntry> findings, List<HostSummary> hosts) ParseInput(object? input)
    {
        if (input is null) return ([], []);

        // A string input is treated as JSON text. Any other object is serialized first, so both
        // shapes go through the same JsonDocument path.
        // Web options give the camelCase names read below (upstream steps return PascalCase objects).
        var json = input is string s ? s : JsonSerializer.Serialize(input, JsonSerializerOptions.Web);
        // JsonDocument.Parse throws on text that is not valid JSON, and nothing in this method
        // catches that.
        using var doc = JsonDocument.Parse(json);
        // Elements taken from root are valid only until doc is disposed at the end of the method,
        // which is why every value is copied into new objects below.
        var root = doc.RootElement;

        var findings = new List<VulnerabilityDatabase.FindingEntry>();
        var hosts = new List<HostSummary>();

        if (root.TryGetProperty("findings", out var fa) && fa.ValueKind == JsonValueKind.Array)
            foreach (var f in fa.EnumerateArray())
            {
                // Parsing ignores case, and a missing severity is read as "Medium". An
                // unrecognised name makes TryParse fail, so sev keeps the enum's default value. A
                // numeric string is accepted as the enum's underlying number.
                _ = Enum.TryParse<VulnerabilityDatabase.Severity>(
                    f.TryGetProperty("severity", out var sv) ? sv.GetString() : "Medium", true, out var sev);
                // Missing text fields become empty strings, while CveId and Port stay null.
                // GenerateHtml relies on those nulls to leave out the CVE and port badges.
                findings.Add(new VulnerabilityDatabase.FindingEntry
                {
                    FindingId = f.TryGetProperty("findingId", out var fid) ? fid.GetString() ?? "" : "",
                    HostIp = f.TryGetProperty("hostIp", out var hip) ? hip.GetString() ?? "" : "",
                    Severity = sev,
                    Category = f.TryGetProperty("category", out var cat) ? cat.GetString() ?? "" : "",
                    Title = f.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                    Description = f.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                    Recommendation = f.TryGetProperty("recommendation", out var r) ? r.GetString() ?? "" : "",
                    CveId = f.TryGetProperty("cveId", out var cv) ? cv.GetString() : null,
                    Port = f.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : null,
                });
            }

        // Hosts are optional. With none, the report simply has no host table.
        if (root.TryGetProperty("hosts", out var ha) && ha.ValueKind == JsonValueKind.Array)
            foreach (var h in ha.EnumerateArray())
            {
                var ports = new List<int>();
                // Port entries that are not 32-bit integers are skipped silently. A host without
                // "openPorts" gets an empty list.
                if (h.TryGetProperty("openPorts", out var pa)) foreach (var p in pa.EnumerateArray()) if (p.TryGetInt32(out var pt)) ports.Add(pt);
                // A missing IP becomes an empty string. A missing vendor stays null and is shown
                // as "Unknown" in the table.
                hosts.Add(new HostSummary(h.TryGetProperty("ip", out var ip) ? ip.GetString() ?? "" : "",
                    h.TryGetProperty("vendor", out var v) ? v.GetString() : null, ports));
            }

        return (findings, hosts);
    }

    private sealed record HostSummary(string Ip, string? Vendor, List<int> OpenPorts);

    /// <summary>
    /// Builds the complete page as one string with inline styles, so it can be opened or printed
    /// without external files. Titles, names, hosts and finding text pass through Esc before
    /// insertion; numbers and the dates are formatted directly.
    /// </summary>
    private static string GenerateHtml(string title, string companyName, DateTime generatedAt, int score, string grade,
        List<VulnerabilityDatabase.FindingEntry> findings, List<HostSummary> hosts)
    {
        // Only these four severities get a summary box. A finding with any other severity still
        // appears in the list and the total, but in no box.
        var criticals = findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.Critical);
        var highs = findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.High);
        var mediums = findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.Medium);
        var lows = findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.Low);

        // Any grade other than A to D, including "F" and "?", falls to the last colour.
        var gradeColor = grade switch { "A" => "#10b981", "B" => "#3b82f6", "C" => "#f59e0b", "D" => "#f97316", _ => "#ef4444" };

        var findingsHtml = string.Join("\n", findings.Select(f =>
        {
            var sevColor = f.Severity switch
            {
                VulnerabilityDatabase.Severity.Critical => "#ef4444",
                VulnerabilityDatabase.Severity.High => "#f97316",
                VulnerabilityDatabase.Severity.Medium => "#f59e0b",
                VulnerabilityDatabase.Severity.Low => "#3b82f6",
                _ => "#6b7280"
            };
            // The CVE badge is left out only when CveId is null. An empty string still renders an
            // empty badge.
            var cveDisplay = f.CveId is not null ? $"<span style=\"background:#fef2f2;color:#991b1b;padding:2px 6px;border-radius:4px;font-size:12px;\">{Esc(f.CveId)}</span>" : "";
            // The port is an int, so it is interpolated without escaping.
            var portDisplay = f.Port.HasValue ? $"<span style=\"background:#f0fdf4;color:#166534;padding:2px 6px;border-radius:4px;font-size:12px;\">Port {f.Port}</span>" : "";

            // A single-$ raw literal treats single braces as interpolation. That works here only
            // because this fragment's styles are in attributes, which need no literal braces.
            return $"""
            <div style="border:1px solid #e5e7eb;border-left:4px solid {sevColor};border-radius:8px;padding:16px;margin-bottom:12px;">
                <div style="display:flex;align-items:center;gap:8px;margin-bottom:8px;">
                    <span style="background:{sevColor};color:white;padding:2px 8px;border-radius:4px;font-size:12px;font-weight:600;">{f.Severity}</span>
                    <span style="font-weight:600;font-size:15px;">{Esc(f.Title)}</span>
                    {cveDisplay} {portDisplay}
                </div>
                <div style="color:#374151;font-size:14px;margin-bottom:8px;">
                    <strong>Host:</strong> {Esc(f.HostIp)} &nbsp;|&nbsp; <strong>Category:</strong> {Esc(f.Category)}
                </div>
                <div style="color:#4b5563;font-size:13px;margin-bottom:8px;">{Esc(f.Description)}</div>
                <div style="background:#f0fdf4;border-radius:6px;padding:10px;font-size:13px;">
                    <strong style="color:#166534;">✅ Recommendation:</strong> {Esc(f.Recommendation)}
                </div>
            </div>
            """;
        }));

        // Ports are listed comma-separated in the order they appeared in the input.
        var hostsHtml = hosts.Count > 0
            ? $"<h2 style=\"margin-top:32px;\">Host Inventory</h2><table style=\"width:100%;border-collapse:collapse;font-size:14px;\"><tr style=\"background:#f9fafb;\"><th style=\"text-align:left;padding:8px;border-bottom:2px solid #e5e7eb;\">IP Address</th><th style=\"text-align:left;padding:8px;border-bottom:2px solid #e5e7eb;\">Vendor</th><th style=\"text-align:left;padding:8px;border-bottom:2px solid #e5e7eb;\">Open Ports</th></tr>{string.Join("", hosts.Select(h => $"<tr><td style=\"padding:8px;border-bottom:1px solid #f3f4f6;\">{Esc(h.Ip)}</td><td style=\"padding:8px;border-bottom:1px solid #f3f4f6;\">{Esc(h.Vendor ?? "Unknown")}</td><td style=\"padding:8px;border-bottom:1px solid #f3f4f6;\">{string.Join(", ", h.OpenPorts)}</td></tr>"))}</table>"
            : "";

        // The $$ prefix makes single braces literal, so the CSS rules keep their braces, while
        // double braces interpolate values. The time is labelled UTC because generatedAt comes
        // from DateTime.UtcNow.
        return $$"""
        <!DOCTYPE html>
        <html lang="en">
        <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>{{Esc(title)}}</title>
            <style>
                * { margin: 0; padding: 0; box-sizing: border-box; }
                body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; color: #1f2937; line-height: 1.5; padding: 40px; max-width: 900px; margin: 0 auto; }
                @media print { body { padding: 20px; } .no-print { display: none; } }
                h1 { font-size: 28px; margin-bottom: 4px; }
                h2 { font-size: 20px; color: #374151; margin-bottom: 16px; }
                .meta { color: #6b7280; font-size: 14px; margin-bottom: 24px; }
                .score-card { display: flex; align-items: center; gap: 24px; background: #f9fafb; border-radius: 12px; padding: 24px; margin-bottom: 32px; }
                .score-circle { width: 100px; height: 100px; border-radius: 50%; display: flex; flex-direction: column; align-items: center; justify-content: center; color: white; font-weight: 700; }
                .score-number { font-size: 36px; line-height: 1; }
                .score-label { font-size: 12px; opacity: 0.9; }
                .stats { display: grid; grid-template-columns: repeat(4, 1fr); gap: 12px; flex: 1; }
                .stat { text-align: center; padding: 8px; border-radius: 8px; background: white; border: 1px solid #e5e7eb; }
                .stat-num { font-size: 24px; font-weight: 700; }
                .stat-label { font-size: 11px; color: #6b7280; text-transform: uppercase; }
            </style>
        </head>
        <body>
            <h1>🛡️ {{Esc(title)}}</h1>
            <div class="meta">
                {{Esc(companyName)}} &nbsp;|&nbsp; Generated: {{generatedAt:yyyy-MM-dd HH:mm}} UTC &nbsp;|&nbsp; Powered by Dalsavik Security Auditor
            </div>

            <div class="score-card">
                <div class="score-circle" style="background:{{gradeColor}};">
                    <div class="score-number">{{score}}</div>
                    <div class="score-label">/ 100</div>
                </div>
                <div style="flex:1;">
                    <div style="font-size:22px;font-weight:600;margin-bottom:8px;">
                        Grade: <span style="color:{{gradeColor}};font-size:28px;">{{grade}}</span>
                    </div>
                    <div class="stats">
                        <div class="stat"><div class="stat-num" style="color:#ef4444;">{{criticals}}</div><div class="stat-label">Critical</div></div>
                        <div class="stat"><div class="stat-num" style="color:#f97316;">{{highs}}</div><div class="stat-label">High</div></div>
                        <div class="stat"><div class="stat-num" style="color:#f59e0b;">{{mediums}}</div><div class="stat-label">Medium</div></div>
                        <div class="stat"><div class="stat-num" style="color:#3b82f6;">{{lows}}</div><div class="stat-label">Low</div></div>
                    </div>
                </div>
            </div>

            <h2>Findings ({{findings.Count}} total)</h2>
            {{findingsHtml}}

            {{hostsHtml}}

            <div style="margin-top:40px;padding-top:16px;border-top:1px solid #e5e7eb;color:#9ca3af;font-size:12px;">
                This report was generated automatically by Dalsavik Security Auditor.
                It is based on passive network scanning and a curated vulnerability database.
                No credentials were sent and no exploits were attempted.
                For a comprehensive security assessment, consult a qualified security professional.
            </div>
        </body>
        </html>
        """;
    }

    /// <summary>
    /// Null becomes an empty string before encoding. HtmlEncode turns characters such as &lt;,
    /// &gt;, &amp; and quotes into entities, so input text cannot add markup to the page.
    /// </summary>
    private static string Esc(string? s) => WebUtility.HtmlEncode(s ?? "");
}
