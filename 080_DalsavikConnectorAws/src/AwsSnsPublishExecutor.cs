using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Amazon.SimpleNotificationService;
using Amazon.SimpleNotificationService.Model;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Aws;

/// <summary>
/// Publishes a message to an AWS SNS topic.
///
/// Settings:
///   region           — AWS region (e.g. <c>us-east-1</c>); required
///   topicArn         — ARN of the SNS topic; required
///   message          — message body to publish; required
///   subject          — optional SNS subject line
///   accessKeyId      — AWS access key ID; falls back to ambient credential chain if omitted
///   secretAccessKey  — AWS secret access key; falls back to ambient credential chain if omitted
///
/// Upstream body (<c>message</c>, <c>body</c>, or <c>content</c> key) is used when settings.Message is empty.
///
/// Outputs:
///   { messageId: "...", ok: true }
///
/// IAM minimum required action: sns:Publish
/// </summary>
public sealed class AwsSnsPublishExecutor : CapabilityExecutor
{
    /// <summary>
    /// These ids must equal the "aws" connector and "snsPublish" capability declared in
    /// AwsConnectorDefinition.
    /// </summary>
    public override string ConnectorId => "aws";
    public override string CapabilityId => "snsPublish";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx,
        CancellationToken ct)
    {
        var region          = node.Settings.GetValueOrDefault("region")?.ToString() ?? "";
        var accessKeyId     = node.Settings.GetValueOrDefault("accessKeyId")?.ToString();
        var secretAccessKey = node.Settings.GetValueOrDefault("secretAccessKey")?.ToString();
        var topicArn        = node.Settings.GetValueOrDefault("topicArn")?.ToString() ?? "";
        // Subject stays null when unset, so the publish request is sent without a subject.
        var subject         = node.Settings.GetValueOrDefault("subject")?.ToString();

        var input = ResolveInput(node, ctx);
        // Settings message wins; otherwise the upstream input is used whole if it is a non-blank
        // string, or its "message", "body" or "content" string field in that order.
        var message = AwsShared.CoalesceString(Logger,
            node.Settings.GetValueOrDefault("message")?.ToString(), input, "message", "body", "content");

        if (string.IsNullOrWhiteSpace(region))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "AWS Region is required.");
        if (string.IsNullOrWhiteSpace(topicArn))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Topic ARN is required.");
        // Message is checked after coalescing, so an empty setting is accepted when upstream
        // supplies one.
        if (string.IsNullOrWhiteSpace(message))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Message is required.");

        // Dry-run: skip real AWS call and return predicted outputs.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok        = true,
                messageId = string.Empty,
                dryRun    = true,
            });

        try
        {
            // Null credentials select the client constructor that uses the SDK's default
            // credential chain.
            var credentials = AwsClientFactory.BuildCredentials(accessKeyId, secretAccessKey);
            var endpoint    = AwsClientFactory.ResolveRegion(region);

            using var client = credentials != null
                ? new AmazonSimpleNotificationServiceClient(credentials, endpoint)
                : new AmazonSimpleNotificationServiceClient(endpoint);

            var request = new PublishRequest
            {
                TopicArn = topicArn,
                Message  = message,
                Subject  = subject,
            };

            // The returned MessageId is passed through as the step's "messageId" output.
            var response = await client.PublishAsync(request, ct);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok        = true,
                messageId = response.MessageId,
                input,
            });
        }
        catch (AmazonSimpleNotificationServiceException e)
        {
            // Only SNS service exceptions are caught; cancellation and other exceptions propagate
            // to the caller.
            Logger.LogError(e, "[aws.snsPublish] SNS Publish failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Unable to publish the message to SNS. Please verify the topic configuration or try again later.");
        }
    }
}
