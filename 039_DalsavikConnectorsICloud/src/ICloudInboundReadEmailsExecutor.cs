/*
 * Runs the readEmails action. It merges node and device settings and builds read options with
 * INBOX as the default folder. It then reads over IMAP through ImapEmailReader and maps the result
 * into the step output with ToOutput.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.ICloud;

/// <summary>IMAP read via <see cref="ImapEmailReader"/>.</summary>
public sealed class ICloudInboundReadEmailsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "iCloudInbound";

    public override string CapabilityId => "readEmails";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = EmailExecutorHelpers.MergeSettings(node, device);
        var read = EmailExecutorHelpers.BuildReadOptions(settings, "INBOX");

        // The dry-run check comes after the read options are built, so the preview can report the
        // resolved folder. No IMAP connection is made.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return EmailExecutorHelpers.Ok(
                node,
                EmailExecutorHelpers.DryRunPayload("iCloudInbound", read.Folder));

        // Only the connection setup and the read are guarded here. Exceptions from MergeSettings
        // or BuildReadOptions above are not caught.
        try
        {
            // iCloud host and port defaults are supplied here; the account name, app password and
            // an optional imapHost override come from settings.
            var opts = ProviderMailDefaults.ICloudImap(
                EmailExecutorHelpers.Require(settings, "username"),
                EmailExecutorHelpers.Require(settings, "appPassword"));
            // The with expression copies the options and replaces only Host, passing the current
            // opts.Host as the fallback when imapHost is read.
            opts = opts with { Host = EmailExecutorHelpers.Get(settings, "imapHost", opts.Host) };

            var result = await ImapEmailReader.ReadAsync(opts, read, "iCloudInbound", ct)
                .ConfigureAwait(false);

            return EmailExecutorHelpers.Ok(node, EmailExecutorHelpers.ToOutput(result));
        }
        catch (Exception ex)
        {
            // Any exception inside the try becomes a failed step carrying only the exception
            // message.
            return EmailExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
