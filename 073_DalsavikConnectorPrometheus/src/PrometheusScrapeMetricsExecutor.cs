/*
 * Fetches a metrics endpoint over HTTP for a workflow node and returns the response body unparsed,
 * as text. The URL is checked first, and build mode returns empty placeholder strings without a
 * request. Otherwise a single GET is made, and non-success statuses, timeouts and other exceptions
 * become failed outcomes.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Prometheus;

public sealed class PrometheusScrapeMetricsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "prometheus";

    public override string CapabilityId => "scrapeMetrics";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        // The URL is used exactly as given, with no trimming and no path appended.
        var url = PrometheusHttpHelper.S(node, "url", "");
        if (string.IsNullOrWhiteSpace(url))
        {
            return Fail(node, "Metrics URL is required.");
        }

        // The default passed here is 5000 ms, half of the PromQL executor's default.
        var timeoutMs = PrometheusHttpHelper.TimeoutMs(node, "timeoutMs", 5000);

        if (ctx.ExecutionMode == ExecutionMode.Build)
        {
            return Ok(node, new
            {
                ok = true,
                metrics = "",
                raw = "",
                url,
                buildMode = true
            });
        }

        using var http = PrometheusHttpHelper.CreateClient(timeoutMs);
        // Text is requested because the body is returned as-is rather than parsed as JSON.
        PrometheusHttpHelper.AcceptText(http);

        try
        {
            using var response = await http.GetAsync(url, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                return FailHttp(node, response.StatusCode, raw,
                    HttpUserMessage(response.StatusCode, "scrape Prometheus metrics"));
            }

            // The same body is exposed under both metrics and raw.
            return Ok(node, new
            {
                ok = true,
                metrics = raw,
                raw,
                url
            });
        }
        catch (TaskCanceledException)
        {
            // An HTTP client timeout surfaces as TaskCanceledException, which is caught ahead of
            // the general handler to give a timeout-specific message.
            return Fail(node, "Metrics scrape timed out.");
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to scrape Prometheus metrics. Check the URL and connection.", ex, LogLevel.Warning);
        }
    }

    private static StepOutcome Ok(NodeInstance n, object output) =>
        StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);

    private static StepOutcome Fail(NodeInstance n, string msg) =>
        StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}
