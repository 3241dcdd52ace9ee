/*
 * Runs a Flux query against InfluxDB and returns the CSV body with a rough row count. Settings are
 * validated in the order url, token, org, flux, and the first blank one ends the step through
 * Fail. In Test mode a mock is returned before any client exists. Otherwise the query is posted to
 * the org-scoped path. A non-success status goes to FailHttp, a TaskCanceledException is reported
 * as a timeout, and any other exception goes to FailUser.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.InfluxDb;

/// <summary>
/// Executes a Flux query against InfluxDB 2.x (<c>POST /api/v2/query</c>)
/// and returns the CSV response body in <c>output.data</c>.
/// </summary>
public sealed class InfluxDbQueryFluxExecutor : CapabilityExecutor
{
    public override string ConnectorId => "influxdb";
    public override string CapabilityId => "queryFlux";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var baseUrl = InfluxDbHttpHelper.S(node, "url", "");
        var token   = InfluxDbHttpHelper.S(node, "token", "");
        var org     = InfluxDbHttpHelper.S(node, "org", "");
        var flux    = InfluxDbHttpHelper.S(node, "flux", "");

        if (string.IsNullOrWhiteSpace(baseUrl)) return Fail(node, "InfluxDB URL is required.");
        if (string.IsNullOrWhiteSpace(token))   return Fail(node, "API token is required.");
        if (string.IsNullOrWhiteSpace(org))     return Fail(node, "Organization is required.");
        if (string.IsNullOrWhiteSpace(flux))    return Fail(node, "Flux query is required.");

        // Falls back to 15000 ms, not the 10000 shown as the setting's default, when timeoutMs is
        // absent or not a positive integer.
        var timeoutMs = InfluxDbHttpHelper.TimeoutMs(node, "timeoutMs", 15000);

        if (ctx.ExecutionMode == ExecutionMode.Test)
            return Ok(node, new { ok = true, data = "", rowCount = 0, flux, mock = true });

        var path    = $"/api/v2/query?org={Uri.EscapeDataString(org)}";
        using var http = InfluxDbHttpHelper.CreateClient(baseUrl, token, timeoutMs);
        // Clearing first leaves application/csv as the only Accept value on this client.
        http.DefaultRequestHeaders.Accept.Clear();
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/csv"));

        // application/vnd.flux sends the raw query text as the body rather than a JSON wrapper.
        using var content = new StringContent(flux, Encoding.UTF8, "application/vnd.flux");
        try
        {
            using var resp = await http.PostAsync(path, content, ct);
            // The body is read before the status check so FailHttp receives the server's error
            // text.
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                Logger.LogWarning(
                    "[influxdb.queryFlux] HTTP {StatusCode} for node '{NodeId}'.",
                    (int)resp.StatusCode, node.NodeId);
                return FailHttp(node, resp.StatusCode, body,
                    HttpUserMessage(resp.StatusCode, "run the InfluxDB Flux query"));
            }

            var rowCount = CountCsvRows(body);
            return Ok(node, new { ok = true, data = body, rowCount, flux });
        }
        catch (TaskCanceledException ex)
        {
            // HttpClient's own timeout and cancellation through ct both surface as
            // TaskCanceledException, so both are reported as a timeout.
            Logger.LogWarning(ex, "[influxdb.queryFlux] Query timed out for node '{NodeId}'.", node.NodeId);
            return Fail(node, "InfluxDB query timed out.");
        }
        catch (Exception ex)
        {
            return FailUser(node,
                "Unable to run the InfluxDB Flux query. Check URL, token, org, and query.",
                ex, LogLevel.Warning);
        }
    }

    /// <summary>
    /// Counts non-blank lines that do not start with '#', then drops one for the header. For
    /// example, two annotation lines, a header and three records give 4 − 1 = 3. Trim strips the
    /// '\r' of CRLF lines, and Math.Max keeps an annotation-only body at 0. Repeated headers in a
    /// multi-table response are counted as rows.
    /// </summary>
    private static int CountCsvRows(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return 0;
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var dataRows = 0;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            if (trimmed.StartsWith('#')) continue;
            dataRows++;
        }

        return Math.Max(0, dataRows - 1);
    }

    private static string Truncate(string s)
        => s.Length <= 500 ? s : s[..500];

    private static StepOutcome Ok(NodeInstance n, object output) =>
        StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);

    private static StepOutcome Fail(NodeInstance n, string msg) =>
        StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}
