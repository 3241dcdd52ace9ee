/*
 * Turns a list of vulnerability findings from the pipeline input into one security score and
 * letter grade for a workflow node. ExecuteAsync resolves the node's input and hands it to
 * DeserializeFindings, which rebuilds FindingEntry objects from JSON. It then passes them to
 * VulnerabilityDatabase.CalculateScore and counts the critical and high findings. In mock mode it
 * returns fixed figures without reading the findings. Unreadable input or an empty list ends the
 * step with a failed outcome instead of a score.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System.Linq;
using System.Text.Json;

namespace Dalsavik.Connector.Security;

public sealed class SecurityScoreExecutor : CapabilityExecutor
{
    public override string ConnectorId => "securityAudit";
    public override string CapabilityId => "getScore";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // Input is resolved before the mock check, so mock runs still call ResolveInput.
        var input = ResolveInput(node, ctx);

        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Mock)
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { Score = 72, Grade = "C", Critical = 1, High = 2, Total = 8, ScoreCalculated = true, SmtpEnabled = true }));
        }

        List<VulnerabilityDatabase.FindingEntry> findings;
        try   { findings = DeserializeFindings(input); }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[security.securityScore] Failed to read findings from input for node '{NodeId}'.", node.NodeId);
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Could not read findings from input. Connect this node to a vulnCheck output."));
        }

        if (findings.Count == 0)
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "No findings in input. Connect this node to a vulnCheck output."));

        int score = VulnerabilityDatabase.CalculateScore(findings);
        // Grade bands are 90 and up A, 75 B, 60 C, 40 D and anything lower F; for example, 72
        // fails the 90 and 75 tests and passes 60, giving C.
        string grade = score >= 90 ? "A" : score >= 75 ? "B" : score >= 60 ? "C" : score >= 40 ? "D" : "F";

        int critical = findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.Critical);
        int high     = findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.High);

        Logger.LogInformation("[securityAudit.getScore] Score={Score} Grade={Grade} ({Total} findings).",
            score, grade, findings.Count);

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { Score = score, Grade = grade,
                  Critical = critical, High = high, Total = findings.Count,
                  ScoreCalculated = true }));
    }

    /// <summary>
    /// Accepts either an object with a findings array or a bare array; any other JSON shape, or
    /// null input, yields an empty list, which the caller reports as a failure. Malformed JSON, or
    /// a non-string value in a string field, throws, and the caller turns that into a failed
    /// outcome.
    /// </summary>
    private static List<VulnerabilityDatabase.FindingEntry> DeserializeFindings(object? input)
    {
        if (input is null) return [];
        // Web options give the camelCase names read below (upstream steps return PascalCase objects).
        var json = input is string s ? s : JsonSerializer.Serialize(input, JsonSerializerOptions.Web);
        using var doc = JsonDocument.Parse(json);
        var root  = doc.RootElement;

        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("findings", out var arr))
        {
            if (root.ValueKind == JsonValueKind.Array) arr = root;
            else return [];
        }

        var list = new List<VulnerabilityDatabase.FindingEntry>();
        foreach (var f in arr.EnumerateArray())
        {
            // A missing severity falls back to Medium; an unrecognised name leaves sev at the
            // enum's default value because the TryParse result is ignored.
            var sevRaw = f.TryGetProperty("severity", out var e) ? e.GetString() : "Medium";
            Enum.TryParse<VulnerabilityDatabase.Severity>(sevRaw, true, out var sev);
            // Missing string fields become empty strings, while CveId and Port stay null when
            // absent; Port is read only when it is a JSON number.
            list.Add(new VulnerabilityDatabase.FindingEntry
            {
                FindingId      = f.TryGetProperty("findingId", out var a) ? a.GetString() ?? "" : "",
                HostIp         = f.TryGetProperty("hostIp", out var b) ? b.GetString() ?? "" : "",
                Severity       = sev,
                Category       = f.TryGetProperty("category", out var c) ? c.GetString() ?? "" : "",
                Title          = f.TryGetProperty("title", out var d) ? d.GetString() ?? "" : "",
                Description    = f.TryGetProperty("description", out var ee) ? ee.GetString() ?? "" : "",
                Recommendation = f.TryGetProperty("recommendation", out var ff) ? ff.GetString() ?? "" : "",
                CveId          = f.TryGetProperty("cveId", out var gg) ? gg.GetString() : null,
                Port           = f.TryGetProperty("port", out var hh) && hh.ValueKind == JsonValueKind.Number ? hh.GetInt32() : null,
            });
        }
        return list;
    }
}
