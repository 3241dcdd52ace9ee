/*
 * Uploads a file, supplied as base64 text in the node's settings, as an attachment to a record.
 * The table defaults to incident and the MIME type to application/octet-stream. The record id,
 * file name and content are checked in that order, so only the first missing one is reported.
 * Simulation returns a dry-run result before any decoding or client call. Live runs decode the
 * text, wrap the bytes in a memory stream and upload them, turning API and other exceptions into
 * failed outcomes.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.ServiceNow;

public sealed class ServiceNowUploadAttachmentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "serviceNow";
    public override string CapabilityId => "uploadAttachment";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var tableName = ServiceNowHttpHelper.GetSetting(node, "tableName", "incident");
        var tableSysId = ServiceNowHttpHelper.GetSetting(node, "tableSysId", null);
        var fileName = ServiceNowHttpHelper.GetSetting(node, "fileName", null);
        var contentBase64 = ServiceNowHttpHelper.GetSetting(node, "contentBase64", null);
        var contentType = ServiceNowHttpHelper.GetSetting(node, "contentType", "application/octet-stream");

        if (string.IsNullOrWhiteSpace(tableSysId))
        {
            return ServiceNowHttpHelper.Fail(node, "tableSysId is required.");
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return ServiceNowHttpHelper.Fail(node, "fileName is required.");
        }

        if (string.IsNullOrWhiteSpace(contentBase64))
        {
            return ServiceNowHttpHelper.Fail(node, "contentBase64 is required.");
        }

        // This returns before decoding, so in simulation contentBase64 only has to be non-blank;
        // malformed base64 is caught only in live runs.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return ServiceNowHttpHelper.DryRun(node, new { simulated = true, attachment = fileName, written = true });
        }

        byte[] bytes;
        try
        {
            // Malformed input throws FormatException, for example "abc", whose length is not a
            // multiple of four; the catch below turns that into an ordinary failure.
            bytes = Convert.FromBase64String(contentBase64);
        }
        catch (FormatException)
        {
            return ServiceNowHttpHelper.Fail(node, "contentBase64 is not valid base64.");
        }

        try
        {
            using var client = ServiceNowHttpHelper.CreateClient(ServiceNowHttpHelper.BuildOptions(node, device));
            // The stream and client are disposed when the try block exits, after the awaited
            // upload has finished reading them.
            await using var stream = new MemoryStream(bytes);
            var uploaded = await client.UploadAttachmentAsync(
                new UploadAttachmentRequest
                {
                    TableName = tableName,
                    TableSysId = tableSysId,
                    FileName = fileName,
                    Content = stream,
                    ContentType = contentType,
                },
                ct).ConfigureAwait(false);

            // The returned id and file name are the values from the upload response, not the
            // node's settings.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                simulated = false,
                attachmentSysId = uploaded.SysId,
                fileName = uploaded.FileName,
            });
        }
        catch (ServiceNowApiException ex)
        {
            return ServiceNowHttpHelper.FailApi(this, node, ex);
        }
        catch (Exception ex)
        {
            return ServiceNowHttpHelper.FailUnexpected(this, node, ex);
        }
    }
}
