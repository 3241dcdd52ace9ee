/*
 * Describes a security-audit connector as metadata only: four capabilities (network scan,
 * vulnerability check, score and report), each with its ids, display strings, security level, user
 * settings and a description of its output fields. The capability descriptions suggest a chain:
 * scan hosts, check them for vulnerabilities, score the findings, then build a report. Nothing in
 * this class enforces that order. The Capabilities getter builds a new list on every read, while
 * the four output-schema dictionaries are static and shared by every list it returns.
 */
using System.Collections.Generic;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Security;

public sealed class SecurityAuditConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "securityAudit";
    public override string DisplayName => "Security Audit";
    public override string Icon => "🛡️";
    public override string Color => "#dc2626";
    public override string Description => "Scan the local network for IoT security issues — open ports, default credentials, known CVEs, insecure services. Generate professional reports with a 0-100 security score.";
    /// <summary>
    /// Connector-level cloud support is on, but networkScan explicitly sets CloudCompatible to
    /// false, because probing a local subnet needs a host on that network; the other three
    /// capabilities leave that property unset.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Expression-bodied, so each read allocates new contracts and setting definitions. The static
    /// schema fields it references are declared below, but static initialization finishes before
    /// any instance can read this property, so they are never null here.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // networkScan is the only SensitiveAction, and its description says operator approval
            // is required because it sends network traffic. All setting defaults are strings even
            // for numbers, such as portTimeoutMs "1500", so whatever reads them must parse them.
            // The subnet default "auto" differs from its CIDR placeholder, and customPorts has no
            // default, so an empty value stands for the default port set.
            CapabilityId = "networkScan",
            DisplayName = "Network Scan",
            Icon = "📡",
            Color = "#dc2626",
            Category = "security",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.SensitiveAction,
            CloudCompatible = false,
            HasInput = true,
            HasOutput = true,
            Description = "Scans the local network for active hosts, open ports, and running services. Requires operator approval because it generates network traffic.",
            Settings =
            [
                new SettingDefinition { Name = "subnet", Label = "Subnet (CIDR)", Type = "text", Placeholder = "192.168.1.0/24", DefaultValue = "auto" },
                new SettingDefinition { Name = "portTimeoutMs", Label = "Port Timeout (ms)", Type = "number", DefaultValue = "1500" },
                new SettingDefinition { Name = "customPorts", Label = "Custom Ports (comma-separated)", Type = "text", Placeholder = "Leave empty for default IoT ports" },
            ],
            OutputsSchema = ScanOutputs,
        },
        new CapabilityContract
        {
            CapabilityId = "vulnCheck",
            DisplayName = "Vulnerability Check",
            Icon = "🔍",
            Color = "#f59e0b",
            Category = "security",
            CapabilityType = CapabilityType.Query,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Evaluates hosts from a network scan against the built-in vulnerability database. Checks for default credentials, insecure services, known CVEs, and misconfiguration.",
            Settings =
            [
                new SettingDefinition { Name = "includeInfoLevel", Label = "Include informational findings", Type = "toggle", DefaultValue = "false" }
            ],
            OutputsSchema = VulnOutputs,
        },
        new CapabilityContract
        {
            CapabilityId = "getScore",
            DisplayName = "Security Score",
            Icon = "📊",
            Color = "#10b981",
            Category = "security",
            CapabilityType = CapabilityType.Query,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Calculates a 0-100 security score and letter grade from vulnerability findings.",
            Settings = System.Array.Empty<SettingDefinition>(),
            OutputsSchema = ScoreOutputs,
        },
        new CapabilityContract
        {
            CapabilityId = "generateReport",
            DisplayName = "Security Report",
            Icon = "📄",
            Color = "#7c3aed",
            Category = "security",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.StateChanging,
            HasInput = true,
            HasOutput = true,
            Description = "Generates a professional HTML security audit report from scan findings. The report includes executive summary, score, findings by severity, and vendor-specific recommendations. Open in a browser and print to PDF.",
            Settings =
            [
                new SettingDefinition { Name = "reportTitle", Label = "Report Title", Type = "text", DefaultValue = "Smart Home Security Audit" },
                new SettingDefinition { Name = "companyName", Label = "Company / Location Name", Type = "text", Placeholder = "My Home Network" },
                new SettingDefinition { Name = "outputPath", Label = "Save HTML to path (optional)", Type = "text", Placeholder = "Leave empty to return HTML in output only" },
            ],
            OutputsSchema = ReportOutputs,
        },
    ];

    /// <summary>
    /// Keys name output fields and values are plain "type — meaning" text rather than
    /// machine-checkable types; object? would allow other values, but only strings are used. The
    /// ok/error pair lets a failed scan still return a result.
    /// </summary>
    private static readonly Dictionary<string, object?> ScanOutputs = new()
    {
        ["hostsScanned"] = "number — total IPs probed",
        ["hostsAlive"] = "number — hosts that responded to ping",
        ["hosts"] = "array — list of discovered hosts with IP, open ports, services, vendor",
        ["findingsCount"] = "number — total vulnerability findings",
        ["subnet"] = "string — CIDR subnet scanned",
        ["ok"] = "boolean — true if scan completed without errors",
        ["error"] = "string | null — error message if scan failed"
    };

    /// <summary>
    /// Severity counts cover critical, high, medium and low, and totalCount can include findings
    /// outside those four, such as the informational ones that vulnerability check's
    /// includeInfoLevel toggle enables.
    /// </summary>
    private static readonly Dictionary<string, object?> VulnOutputs = new()
    {
        ["findings"] = "array — vulnerability findings sorted by severity",
        ["criticalCount"] = "number — critical severity findings",
        ["highCount"] = "number — high severity findings",
        ["mediumCount"] = "number — medium severity findings",
        ["lowCount"] = "number — low severity findings",
        ["totalCount"] = "number — total findings",
        ["ok"] = "boolean — true if check completed"
    };
    /// <summary>
    /// Grade bands are described as lower bounds, so for example a score of 75 maps to B and 74 to
    /// C. Anything under 40 is F, and 100 is the best possible score.
    /// </summary>
    private static readonly Dictionary<string, object?> ScoreOutputs = new()
    {
        ["score"] = "number — network security score 0 (worst) to 100 (best)",
        ["grade"] = "string — letter grade: A (90+), B (75+), C (60+), D (40+), F (<40)",
        ["criticalCount"] = "number — critical findings",
        ["highCount"] = "number — high findings",
        ["totalFindings"] = "number — total findings",
        ["ok"] = "boolean — true if score was calculated"
    };
    /// <summary>
    /// reportHtml is always part of the output, and generateReport's outputPath setting only adds
    /// saving a file, which is why that capability is StateChanging and not ReadOnly like the query
    /// capabilities.
    /// </summary>
    private static readonly Dictionary<string, object?> ReportOutputs = new()
    {
        ["reportHtml"] = "string — full HTML report content",
        ["score"] = "number — network security score",
        ["grade"] = "string — letter grade",
        ["findingsCount"] = "number — total findings in the report",
        ["generatedAt"] = "string — ISO 8601 timestamp of report generation",
        ["ok"] = "boolean — true if report was generated"
    };
}
