/*
 * Sends one message to an Amazon SQS queue as a workflow step. Region, optional access keys, queue
 * URL, delay and message text come from the node's settings. The message text and the node's
 * resolved input go to AwsShared.CoalesceString with the field names message, body and content to
 * produce the body. Settings are validated first, dry runs stop before any client is built, and
 * only then is a client created and the message sent.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.SQS;
using Amazon.SQS.Model;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Aws;

public sealed class AwsSqsSendMessageExecutor : CapabilityExecutor
{
    public override string ConnectorId => "aws";
    public override string CapabilityId => "sqsSendMessage";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var region    = node.Settings.GetValueOrDefault("region")?.ToString() ?? "";
        var accessKey = node.Settings.GetValueOrDefault("accessKeyId")?.ToString();
        var secretKey = node.Settings.GetValueOrDefault("secretAccessKey")?.ToString();
        var queueUrl  = node.Settings.GetValueOrDefault("queueUrl")?.ToString() ?? "";
        // A delaySeconds value that is not plain integer text, such as "5s", becomes null, and the
        // request then sends 0.
        var delay = int.TryParse(node.Settings.GetValueOrDefault("delaySeconds")?.ToString(), out var d)
            ? d : (int?)null;
        object? input = ResolveInput(node, ctx);
        var body = AwsShared.CoalesceString(Logger, node.Settings.GetValueOrDefault("message")?.ToString(), input, "message", "body", "content");

        // The checks run before the dry-run test, so a dry run still fails on a missing setting;
        // the first missing one is the one reported.
        if (string.IsNullOrWhiteSpace(region))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "AWS Region is required.");
        if (string.IsNullOrWhiteSpace(queueUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Queue URL is required.");
        if (string.IsNullOrWhiteSpace(body))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Message is required.");

        // A dry run reports success with an empty MessageId and never contacts AWS.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { Sent = true, MessageId = "", DryRun = true });

        try
        {
            var credentials  = AwsClientFactory.BuildCredentials(accessKey, secretKey);
            var regionEp     = AwsClientFactory.ResolveRegion(region);
            // The using declaration disposes the client when the method returns, after the awaited
            // send.
            using var client = credentials is not null
                ? new AmazonSQSClient(credentials, regionEp)
                : new AmazonSQSClient(regionEp);  // Default credential chain

            var request = new SendMessageRequest
            {
                QueueUrl     = queueUrl,
                MessageBody  = body,
                DelaySeconds = delay ?? 0
            };
            var response = await client.SendMessageAsync(request, ct);
            // The MessageId comes from the SQS response, and the resolved input is echoed
            // alongside it.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { Sent = true, MessageId = response.MessageId, Input = input });
        }
        catch (AmazonSQSException ex)
        {
            // Only SQS service errors are caught here; any other exception, including
            // cancellation, reaches the caller.
            Logger.LogWarning(ex, "[aws.sqsSendMessage] SQS SendMessage failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to send the SQS message. Verify the queue URL, credentials, and message body.", ex);
        }
    }
}
