/*
 * Runs the gRPC "call" capability for a workflow node. It reads endpoint, service, method, request
 * JSON, metadata JSON and a TLS flag from the node settings, checks them in order, and returns a
 * failed step at the first problem. Once validation passes, a dry run returns success without
 * contacting the server. Otherwise GrpcConnectionHelper.CallUnaryAsync makes the unary call, and
 * its result is wrapped together with the service and method names. An RpcException keeps its
 * status code and detail in the failure, and any other exception becomes the same user-facing
 * failure message.
 */
namespace Dalsavik.Connector.Grpc;

using Dalsavik.Connectors.Grpc;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using global::Grpc.Core;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

public sealed class GrpcCallExecutor : CapabilityExecutor
{
    public override string ConnectorId => "grpc";
    public override string CapabilityId => "call";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var endpoint = node.Settings.GetValueOrDefault("endpoint")?.ToString() ?? "";
        var service = node.Settings.GetValueOrDefault("service")?.ToString() ?? "";
        var method = node.Settings.GetValueOrDefault("method")?.ToString() ?? "";
        var requestPayload = node.Settings.GetValueOrDefault("requestPayload")?.ToString() ?? "{}";
        var metadataJson = node.Settings.GetValueOrDefault("metadata")?.ToString();
        // TLS is on unless the setting's string form is exactly "false", so a missing setting or
        // any other text, such as "true" or "no", keeps TLS enabled.
        var useTls = node.Settings.GetValueOrDefault("useTls")?.ToString() != "false";

        var input = ResolveInput(node, ctx);
        // The node input replaces the payload only when the setting exists but is blank, because a
        // missing setting already became "{}" above. For example, requestPayload "  " with an
        // input present sends input.ToString().
        if (string.IsNullOrWhiteSpace(requestPayload) && input != null)
        {
            requestPayload = input.ToString() ?? "{}";
        }

        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Endpoint is required.");
        }

        if (string.IsNullOrWhiteSpace(service))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Service Name is required.");
        }

        if (string.IsNullOrWhiteSpace(method))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Method Name is required.");
        }

        try
        {
            // The JSON is parsed only to validate it; the parsed value is discarded and the
            // original string is what CallUnaryAsync receives.
            JsonSerializer.Deserialize<JsonElement>(requestPayload);
        }
        catch (JsonException ex)
        {
            Logger.LogWarning(ex, "[grpc.call] Request JSON parse failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Request must be valid JSON.");
        }

        Dictionary<string, string>? metadata = null;

        if (!string.IsNullOrWhiteSpace(metadataJson))
        {
            try
            {
                // The metadata must be a JSON object whose values are all strings, so {"x":1}
                // throws JsonException and fails the step.
                metadata = JsonSerializer.Deserialize<Dictionary<string, string>>(metadataJson);
            }
            catch (JsonException ex)
            {
                Logger.LogWarning(ex, "[grpc.call] Metadata JSON parse failed for node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Metadata must be a valid JSON object.");
            }
        }

        // A dry run returns only after every validation check, so configuration errors still
        // surface, but no connection is made and response is null.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                response = (object?)null,
                service,
                method,
                dryRun = true
            });
        }

        try
        {
            var response = await GrpcConnectionHelper.CallUnaryAsync(
                endpoint, service, method, requestPayload, metadata, useTls, ct);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                response,
                service,
                method
            });
        }
        catch (RpcException ex)
        {
            // This handler runs before the general one, so the failure detail carries the gRPC
            // status as "StatusCode: detail".
            Logger.LogWarning(ex, "[grpc.call] gRPC call failed for node '{NodeId}' ({StatusCode}).",
                node.NodeId, ex.StatusCode);

            return FailUser(node,
                "Unable to complete the gRPC call. Check endpoint, service, method, and TLS settings.",
                ex,
                Microsoft.Extensions.Logging.LogLevel.Warning,
                $"{ex.StatusCode}: {ex.Status.Detail}");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[grpc.call] gRPC call failed for node '{NodeId}'.", node.NodeId);

            return FailUser(node,
                "Unable to complete the gRPC call. Check endpoint, service, method, and TLS settings.",
                ex,
                Microsoft.Extensions.Logging.LogLevel.Warning);
        }
    }
}
