using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Amazon.Lambda;
using Amazon.Lambda.Model;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Aws;

/// <summary>
/// Invokes an AWS Lambda function.
///
/// Settings:
///   region           — AWS region (e.g. <c>us-east-1</c>); required
///   functionName     — Name or ARN of the Lambda function to invoke; required
///   accessKeyId      — AWS access key ID; falls back to ambient credential chain if omitted
///   secretAccessKey  — AWS secret access key; falls back to ambient credential chain if omitted
///   payload          — JSON string payload sent to the function (default <c>{}</c>)
///   invocationType   — <c>RequestResponse</c> (synchronous, default) or <c>Event</c> (async)
///
/// Upstream body (<c>payload</c>, <c>body</c>, or <c>content</c> key) is used when settings.Payload is empty.
///
/// Outputs:
///   { statusCode: N, payload: "...", ok: true }
///
/// IAM minimum required action: lambda:InvokeFunction
///
/// Note: For <c>Event</c> invocations the function is asynchronous and the response
/// will contain an empty payload. FunctionError is still checked for validation errors.
/// </summary>
public sealed class AwsLambdaInvokeExecutor : CapabilityExecutor
{
    /// <summary>
    /// These ids must equal the "aws" connector and "lambdaInvoke" capability declared in
    /// AwsConnectorDefinition.
    /// </summary>
    public override string ConnectorId => "aws";
    public override string CapabilityId => "lambdaInvoke";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx,
        CancellationToken ct)
    {
        var region          = node.Settings.GetValueOrDefault("region")?.ToString() ?? "";
        var accessKeyId     = node.Settings.GetValueOrDefault("accessKeyId")?.ToString();
        var secretAccessKey = node.Settings.GetValueOrDefault("secretAccessKey")?.ToString();
        var functionName    = node.Settings.GetValueOrDefault("functionName")?.ToString() ?? "";
        var invocationType  = node.Settings.GetValueOrDefault("invocationType")?.ToString() ?? "RequestResponse";

        var input = ResolveInput(node, ctx);
        // Settings payload wins; otherwise the upstream input is used whole if it is a non-blank
        // string, or its "payload", "body" or "content" string field in that order.
        var payload = AwsShared.CoalesceString(Logger,
            node.Settings.GetValueOrDefault("payload")?.ToString(), input, "payload", "body", "content");

        // Unlike S3 and SNS, an empty payload is not an error; it becomes an empty JSON object.
        if (string.IsNullOrWhiteSpace(payload)) payload = "{}";

        // Required fields are checked before the dry-run branch, so a dry run still fails on
        // missing configuration.
        if (string.IsNullOrWhiteSpace(region))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "AWS Region is required.");
        if (string.IsNullOrWhiteSpace(functionName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Function Name is required.");

        // Dry-run: skip real AWS call and return predicted outputs.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok         = true,
                statusCode = 0,
                payload    = string.Empty,
                dryRun     = true,
            });

        try
        {
            // Null credentials select the client constructor that uses the SDK's default
            // credential chain.
            var credentials = AwsClientFactory.BuildCredentials(accessKeyId, secretAccessKey);
            var endpoint    = AwsClientFactory.ResolveRegion(region);

            // The client is created per execution and disposed when the method returns.
            using var client = credentials != null
                ? new AmazonLambdaClient(credentials, endpoint)
                : new AmazonLambdaClient(endpoint);

            var request = new InvokeRequest
            {
                FunctionName   = functionName,
                Payload        = payload,
                InvocationType = invocationType == "Event"
                    ? InvocationType.Event
                    : InvocationType.RequestResponse,
            };

            // A function that throws still succeeds at the HTTP level; its failure shows up in
            // FunctionError, checked below.
            var response = await client.InvokeAsync(request, ct);

            // Read the response payload stream.
            string responsePayload = string.Empty;
            if (response.Payload != null)
            {
                using var reader = new StreamReader(response.Payload);
                // The stream is read before the FunctionError check so it is disposed on both
                // paths.
                responsePayload = await reader.ReadToEndAsync(ct);
            }

            // Check for function-level errors reported by Lambda (not HTTP errors).
            if (!string.IsNullOrEmpty(response.FunctionError))
            {
                Logger.LogWarning(
                    "[aws.lambdaInvoke] Lambda function error for node '{NodeId}': {FunctionError}",
                    node.NodeId, response.FunctionError);
                // The raw FunctionError goes only into the technical detail and log; the user
                // sees a generic message.
                return FailUser(node,
                    "The Lambda function returned an error. Check function logs for details.",
                    level: LogLevel.Warning,
                    technicalDetail: response.FunctionError);
            }

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok         = true,
                statusCode = response.StatusCode,
                payload    = responsePayload,
                input,
            });
        }
        catch (AmazonLambdaException e)
        {
            // Only Lambda service exceptions are caught; cancellation and other exceptions
            // propagate to the caller.
            Logger.LogError(e, "[aws.lambdaInvoke] Lambda Invoke failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Unable to invoke the Lambda function. Please verify the configuration or try again later.");
        }
    }
}
