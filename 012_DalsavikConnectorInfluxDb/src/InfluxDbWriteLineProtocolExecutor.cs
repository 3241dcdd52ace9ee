/*
 * Sends a user-supplied line-protocol payload to InfluxDB unchanged. Settings are read raw from
 * node.Settings and validated in the order url, token, org, bucket, lineProtocol. A Test run
 * returns a mock before any request. Otherwise the payload is posted to an absolute write URL
 * built from the base URL. Success returns the HTTP status, error statuses go to FailHttp and
 * exceptions go to FailUser.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.InfluxDb;

/// <summary>
/// Writes a line protocol payload to InfluxDB 2.x
/// (<c>POST /api/v2/write?bucket=...&amp;precision=...</c>).
/// </summary>
public sealed class InfluxDbWriteLineProtocolExecutor : CapabilityExecutor
{
    public override string ConnectorId => "influxdb";
    public override string CapabilityId => "writeLineProtocol";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        // Uses the indexer (precision excepted), not GetValueOrDefault, and values are not
        // trimmed, unlike the helper-based executors.
        var url        = node.Settings["url"]?.ToString();
        var token      = node.Settings["token"]?.ToString();
        var org        = node.Settings["org"]?.ToString();
        var bucket     = node.Settings["bucket"]?.ToString();
        var lineProto  = node.Settings["lineProtocol"]?.ToString();
        // A missing or null precision becomes "ns", the same default the definition shows.
        var precision  = node.Settings.GetValueOrDefault("precision")?.ToString() ?? "ns";

        if (string.IsNullOrWhiteSpace(url))   return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "InfluxDB URL is required.");
        if (string.IsNullOrWhiteSpace(token)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Token is required.");
        if (string.IsNullOrWhiteSpace(org))   return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Organization is required.");
        if (string.IsNullOrWhiteSpace(bucket)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Bucket is required.");
        if (string.IsNullOrWhiteSpace(lineProto)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Line protocol is required.");

        // statusCode 0 in the mock marks that no request was sent.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { success = true, statusCode = 0, bucket, mock = true });

        var baseUrl = url.TrimEnd('/');
        var endpoint = $"{baseUrl}/api/v2/write?org={Uri.EscapeDataString(org)}&bucket={Uri.EscapeDataString(bucket)}&precision={Uri.EscapeDataString(precision)}";
        using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false);
        // Uses the same "Token <token>" form that CreateClient sets, added here as a raw header.
        http.DefaultRequestHeaders.Add("Authorization", "Token " + token);
        using var content = new StringContent(lineProto, Encoding.UTF8, "text/plain");

        try
        {
            using var resp = await http.PostAsync(endpoint, content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body,
                    HttpUserMessage(resp.StatusCode, "write data to InfluxDB"));
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { success = true, statusCode = (int)resp.StatusCode, bucket });
        }
        catch (Exception ex)
        {
            // Timeouts also land here, with this same message, because there is no separate
            // TaskCanceledException branch.
            return FailUser(node,
                "Unable to write data to InfluxDB. Check the URL, token, organization, and bucket settings.",
                ex, LogLevel.Warning);
        }
    }
}
