/*
 * Checks hosts found by an upstream scan against VulnerabilityDatabase and produces a
 * deduplicated, severity-ordered list of findings with per-severity counts. ExecuteAsync reads the
 * includeInfoLevel setting, resolves the node input and uses DeserializeHosts to rebuild
 * HostResult objects from JSON. It then collects the VulnerabilityDatabase.Evaluate results for
 * every host. Info findings are dropped unless enabled, the rest are sorted and deduplicated, and
 * both findings and hosts are returned in the step output. Mock mode returns fixed counts and
 * empty arrays before any input is read, while unreadable input or no hosts gives a failed
 * outcome.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System.Linq;
using System.Text.Json;

namespace Dalsavik.Connector.Security;

public sealed class VulnCheckExecutor : CapabilityExecutor
{
    public override string ConnectorId => "securityAudit";
    public override string CapabilityId => "vulnCheck";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // Only a setting whose string form is exactly lowercase "true" enables Info-level
        // findings; a missing setting leaves them off.
        var includeInfo = node.Settings.GetValueOrDefault("includeInfoLevel")?.ToString() == "true";

        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Mock)
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { Findings = Array.Empty<object>(), Hosts = Array.Empty<object>(),
                      Critical = 2, High = 3, Medium = 5, Low = 1, Total = 11,
                      SmtpEnabled = true, BruteForce = true }));
        }

        var input = ResolveInput(node, ctx);

        List<VulnerabilityDatabase.HostResult> hosts;
        try   { hosts = DeserializeHosts(input); }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[security.vulnCheck] Failed to read hosts from pipeline input for node '{NodeId}'.", node.NodeId);
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Could not read hosts from pipeline input. Connect this node to a networkScan output."));
        }

        if (hosts.Count == 0)
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "No hosts in input. Run a networkScan first."));

        var all = new List<VulnerabilityDatabase.FindingEntry>();
        foreach (var host in hosts)
        {
            var hostFindings = VulnerabilityDatabase.Evaluate(host);
            all.AddRange(hostFindings);
        }

        // Info findings are removed before counting, so Total leaves them out unless
        // includeInfoLevel is on.
        if (!includeInfo) all.RemoveAll(f => f.Severity == VulnerabilityDatabase.Severity.Info);

        // Sorting by descending Severity value must come before grouping: GroupBy keeps source
        // order within each group, so First() picks the entry with the highest Severity value for
        // each FindingId and HostIp pair.
        all.Sort((a, b) => b.Severity.CompareTo(a.Severity));
        all = all.GroupBy(f => (f.FindingId, f.HostIp)).Select(g => g.First()).ToList();

        int critical = all.Count(f => f.Severity == VulnerabilityDatabase.Severity.Critical);
        int high     = all.Count(f => f.Severity == VulnerabilityDatabase.Severity.High);
        int medium   = all.Count(f => f.Severity == VulnerabilityDatabase.Severity.Medium);
        int low      = all.Count(f => f.Severity == VulnerabilityDatabase.Severity.Low);

        Logger.LogInformation(
            "[securityAudit.vulnCheck] Evaluated {Hosts} hosts → {Total} findings (C:{C} H:{H} M:{M} L:{L}).",
            hosts.Count, all.Count, critical, high, medium, low);

        // Severity is emitted as its enum name, which SecurityScoreExecutor later parses back
        // case-insensitively from the serialized severity property.
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { Findings = all.Select(f => new { f.FindingId, f.HostIp, f.DeviceInstanceId,
                      Severity = f.Severity.ToString(), f.Category, f.Title, f.Description,
                      f.Recommendation, f.CveId, f.Port, f.ServiceBanner }),
                  Hosts = hosts.Select(h => new { h.Ip, h.Hostname, h.MacAddress, h.Vendor,
                      h.OpenPorts, h.Services, h.DeviceInstanceId }),
                  Critical = critical, High = high, Medium = medium, Low = low,
                  Total    = all.Count, SmtpEnabled = true }));
    }

    /// <summary>
    /// Accepts an object with a hosts array or a bare array; other shapes or null input give an
    /// empty list. Each host must have an ip property, since GetProperty throws when it is missing
    /// and the caller then fails the whole step.
    /// </summary>
    private static List<VulnerabilityDatabase.HostResult> DeserializeHosts(object? input)
    {
        if (input is null) return [];
        // Web options give the camelCase names read below (upstream steps return PascalCase objects).
        var json = input is string s ? s : JsonSerializer.Serialize(input, JsonSerializerOptions.Web);
        using var doc = JsonDocument.Parse(json);
        var root  = doc.RootElement;

        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("hosts", out var hArr))
        {
            if (root.ValueKind == JsonValueKind.Array) hArr = root;
            else return [];
        }

        var list = new List<VulnerabilityDatabase.HostResult>();
        foreach (var h in hArr.EnumerateArray())
        {
            var ip       = h.GetProperty("ip").GetString() ?? "";
            var ports    = new List<int>();
            // Port entries that are not 32-bit integers are skipped rather than failing the host.
            if (h.TryGetProperty("openPorts", out var pArr))
                foreach (var p in pArr.EnumerateArray())
                    if (p.TryGetInt32(out var n)) ports.Add(n);

            var services = new Dictionary<int, string>();
            // Service keys are JSON property names, so only names that parse as integers are kept;
            // for example, a key "443" maps to port 443 and a key "https" is dropped.
            if (h.TryGetProperty("services", out var sObj) && sObj.ValueKind == JsonValueKind.Object)
                foreach (var prop in sObj.EnumerateObject())
                    if (int.TryParse(prop.Name, out var key))
                        services[key] = prop.Value.GetString() ?? "";

            list.Add(new VulnerabilityDatabase.HostResult
            {
                Ip               = ip,
                Hostname         = h.TryGetProperty("hostname", out var a) ? a.GetString() : null,
                Vendor           = h.TryGetProperty("vendor", out var b) ? b.GetString() : null,
                Model            = h.TryGetProperty("model", out var c) ? c.GetString() : null,
                OpenPorts        = ports,
                Services         = services,
                DeviceInstanceId = h.TryGetProperty("deviceInstanceId", out var d) ? d.GetString() : null,
            });
        }
        return list;
    }
}
