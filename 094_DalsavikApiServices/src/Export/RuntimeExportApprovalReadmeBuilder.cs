/*
 * Writes the operator-approval section of an exported agent's README into a caller-supplied
 * StringBuilder, putting the dashboard port into every URL and adding a warning line only when the
 * package has dangerous nodes; with approval support off it writes nothing.
 */
using System.Text;

namespace Dalsavik.Api.Services.Export;

/// <summary>Operator approval instructions appended to agent ZIP README.txt.</summary>
public static class RuntimeExportApprovalReadmeBuilder
{
    public static void AppendSection(
        StringBuilder sb,
        int dashboardPort,
        bool hasDangerousNodes,
        bool includeApprovalSupport)
    {
        // Returning before any write leaves the builder untouched, so callers can invoke this
        // unconditionally.
        if (!includeApprovalSupport)
            return;

        sb.AppendLine("── Operator approval (runtime agent) ────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  When a workflow hits a Dangerous step, the run pauses until someone");
        sb.AppendLine("  approves it on the built-in dashboard:");
        sb.AppendLine();
        sb.AppendLine($"    http://localhost:{dashboardPort}/");
        sb.AppendLine($"    http://<machine-ip>:{dashboardPort}/compact   (tablet / small screen)");
        sb.AppendLine();
        sb.AppendLine("  Business approvals (purchase orders, access requests):");
        sb.AppendLine($"    http://localhost:{dashboardPort}/approvals");
        sb.AppendLine();
        sb.AppendLine("  In Studio, open Activity → Jobs → Approvals for workflows running in Studio.");
        sb.AppendLine("  For exported agents, use the dashboard above or monitor from the Agents tab.");
        sb.AppendLine();

        if (hasDangerousNodes)
        {
            sb.AppendLine("  ⚠ This package contains Dangerous nodes — approval will be required at runtime.");
            sb.AppendLine();
        }

        // These remote-access lines appear whether or not dangerous nodes exist.
        sb.AppendLine("  Remote approve/arm from LAN:");
        sb.AppendLine("    • DashboardActionToken is set automatically from the export agent token.");
        // <machine-ip> and <token> stay as literal placeholders for the reader to replace.
        sb.AppendLine($"    • Open once: http://<machine-ip>:{dashboardPort}/?accessToken=<token>");
        sb.AppendLine($"    • Or use SSH tunnel: ssh -L {dashboardPort}:localhost:{dashboardPort} user@host");
        sb.AppendLine();
        sb.AppendLine("  Armed Required nodes:");
        sb.AppendLine("    • Approve first, then Arm with a different operator name + confirmation text.");
        sb.AppendLine();
    }
}
