/*
 * Writes one point to InfluxDB, built from structured settings or taken from an explicit
 * line-protocol string. Connection settings are read and validated first. The step's resolved
 * input is then passed to BuildLineProtocol as the fallback value, and a Test run returns the line
 * that would have been sent. Otherwise the line is posted through an InfluxDbHttpHelper client,
 * and failures are logged here and returned as fixed messages through Fail.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.InfluxDb;

/// <summary>
/// Writes a data point to InfluxDB 2.x (<c>POST /api/v2/write?bucket=&amp;precision=</c>).
/// Supports explicit line-protocol, or builds a point from measurement/field/tags settings.
/// </summary>
public sealed class InfluxDbWritePointExecutor : CapabilityExecutor
{
    public override string ConnectorId => "influxdb";
    public override string CapabilityId => "writePoint";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var baseUrl   = InfluxDbHttpHelper.S(node, "url", "");
        var token     = InfluxDbHttpHelper.S(node, "token", "");
        var org       = InfluxDbHttpHelper.S(node, "org", "");
        var bucket    = InfluxDbHttpHelper.S(node, "bucket", "");
        // precision must match the unit of any timestamp: timestamp 123 with "s" means 123 seconds
        // after the epoch, and with "ns" it means 123 nanoseconds.
        var precision = InfluxDbHttpHelper.S(node, "precision", "s");

        if (string.IsNullOrWhiteSpace(baseUrl)) return Fail(node, "InfluxDB URL is required.");
        if (string.IsNullOrWhiteSpace(token))   return Fail(node, "API token is required.");
        if (string.IsNullOrWhiteSpace(org))     return Fail(node, "Organization is required.");
        if (string.IsNullOrWhiteSpace(bucket))  return Fail(node, "Bucket is required.");

        // The value ResolveInput returns is used only when the value setting is blank.
        var input = ResolveInput(node, ctx);
        var line  = InfluxDbHttpHelper.BuildLineProtocol(node, input);
        if (string.IsNullOrWhiteSpace(line))
            return Fail(node, "Line protocol or measurement + value is required.");

        // Falls back to 10000 ms, matching the setting's default.
        var timeoutMs = InfluxDbHttpHelper.TimeoutMs(node, "timeoutMs", 10000);

        // Runs after the line is built, so a missing measurement or value still fails in Test mode
        // and the mock shows the exact payload.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return Ok(node, new { ok = true, bucket, lineProtocol = line, mock = true });

        var path    = $"/api/v2/write?org={Uri.EscapeDataString(org)}&bucket={Uri.EscapeDataString(bucket)}&precision={Uri.EscapeDataString(precision)}";
        using var http = InfluxDbHttpHelper.CreateClient(baseUrl, token, timeoutMs);
        using var content = new StringContent(line, Encoding.UTF8, "text/plain");
        try
        {
            using var resp = await http.PostAsync(path, content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            // Unlike the other two executors, an error status does not go to FailHttp. The body,
            // cut to 500 characters by Truncate, goes only to the log, and the step gets a fixed
            // message.
            if (!resp.IsSuccessStatusCode)
            {
                Logger.LogWarning(
                    "[influxdb.write] InfluxDB write failed for node '{NodeId}' ({StatusCode}): {Body}",
                    node.NodeId, (int)resp.StatusCode, Truncate(body));
                return Fail(node, "InfluxDB write failed. The server returned an error.");
            }

            return Ok(node, new { ok = true, bucket, lineProtocol = line });
        }
        catch (TaskCanceledException ex)
        {
            // Cancellation through ct also arrives here and is reported as a timeout.
            Logger.LogWarning(ex, "[influxdb.write] InfluxDB write timed out for node '{NodeId}'.", node.NodeId);
            return Fail(node, "InfluxDB write timed out. The operation took too long to complete.");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[influxdb.write] InfluxDB write error for node '{NodeId}'.", node.NodeId);
            return Fail(node, "InfluxDB write error. The write operation could not be completed.");
        }
    }

    private static string Truncate(string s)
        => s.Length <= 500 ? s : s[..500];

    private static StepOutcome Ok(NodeInstance n, object output) =>
        StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);

    private static StepOutcome Fail(NodeInstance n, string msg) =>
        StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}
