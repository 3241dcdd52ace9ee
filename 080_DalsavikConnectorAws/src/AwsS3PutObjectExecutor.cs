using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Amazon.S3;
using Amazon.S3.Model;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Aws;

/// <summary>
/// AWS S3 Put Object capability.
///
/// Settings:
///   region           — AWS region (e.g. <c>us-east-1</c>); required
///   bucketName       — target S3 bucket name; required
///   key              — object key (path within bucket); required
///   content          — object body to upload; required
///   contentType      — MIME content type (default <c>text/plain</c>)
///   accessKeyId      — AWS access key ID; falls back to ambient credential chain if omitted
///   secretAccessKey  — AWS secret access key; falls back to ambient credential chain if omitted
///
/// Upstream body (<c>content</c> or <c>body</c> key) is used when settings.Content is empty.
///
/// Outputs:
///   { bucket: "...", key: "...", etag: "...", ok: true }
/// </summary>
public sealed class AwsS3PutObjectExecutor : CapabilityExecutor
{
    /// <summary>
    /// These ids must equal the "aws" connector and "s3PutObject" capability declared in
    /// AwsConnectorDefinition.
    /// </summary>
    public override string ConnectorId => "aws";
    public override string CapabilityId => "s3PutObject";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx,
        CancellationToken ct)
    {
        var region          = node.Settings.GetValueOrDefault("region")?.ToString() ?? "";
        var accessKeyId     = node.Settings.GetValueOrDefault("accessKeyId")?.ToString();
        var secretAccessKey = node.Settings.GetValueOrDefault("secretAccessKey")?.ToString();
        var bucketName      = node.Settings.GetValueOrDefault("bucketName")?.ToString() ?? "";
        var key             = node.Settings.GetValueOrDefault("key")?.ToString() ?? "";
        // A missing setting falls back to "text/plain", matching the default declared in the
        // definition.
        var contentType     = node.Settings.GetValueOrDefault("contentType")?.ToString() ?? "text/plain";

        // Resolve upstream body before nullability checks — upstream input may supply content.
        var input = ResolveInput(node, ctx);
        // Settings content wins; otherwise the upstream input is used whole if it is a non-blank
        // string, or its "content" then "body" string field.
        var content = AwsShared.CoalesceString(Logger,
            node.Settings.GetValueOrDefault("content")?.ToString(), input, "content", "body");

        // Checks run in this order and return the first failure, so only one missing field is
        // reported per run.
        if (string.IsNullOrWhiteSpace(region))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "AWS Region is required.");
        if (string.IsNullOrWhiteSpace(bucketName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Bucket Name is required.");
        if (string.IsNullOrWhiteSpace(key))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Object Key is required.");
        // Content is checked after coalescing, so an empty content setting is accepted when
        // upstream supplies it.
        if (string.IsNullOrWhiteSpace(content))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Content is required.");

        // Dry-run: skip real AWS call and return predicted outputs.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok     = true,
                bucket = bucketName,
                key,
                etag   = string.Empty,
                dryRun = true,
            });

        try
        {
            // Null credentials select the client constructor that uses the SDK's default
            // credential chain.
            var credentials = AwsClientFactory.BuildCredentials(accessKeyId, secretAccessKey);
            var endpoint    = AwsClientFactory.ResolveRegion(region);

            using var client = credentials != null
                ? new AmazonS3Client(credentials, endpoint)
                : new AmazonS3Client(endpoint);

            // ContentBody takes the coalesced text as the whole object body; the object is written
            // under exactly this key.
            var request = new PutObjectRequest
            {
                BucketName  = bucketName,
                Key         = key,
                ContentBody = content,
                ContentType = contentType,
            };

            var response = await client.PutObjectAsync(request, ct);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok     = true,
                bucket = bucketName,
                key,
                etag   = response.ETag,
                input,
            });
        }
        catch (AmazonS3Exception e)
        {
            // Only S3 service exceptions are caught; cancellation and other exceptions propagate
            // to the caller.
            Logger.LogError(e, "[aws.s3PutObject] S3 PutObject failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Unable to upload the object to S3. Please verify the bucket configuration or try again later.");
        }
    }
}
