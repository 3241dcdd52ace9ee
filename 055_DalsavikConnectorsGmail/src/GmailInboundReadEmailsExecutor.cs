/*
 * Runs the readEmails step. It merges node and device settings and builds read options with INBOX
 * as the fallback folder. It then reads over IMAP with Gmail defaults and converts the reader's
 * result into step output.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Gmail;

public sealed class GmailInboundReadEmailsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "gmailInbound";
    public override string CapabilityId => "readEmails";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var merged = EmailExecutorHelpers.MergeSettings(node, device);
        var options = EmailExecutorHelpers.BuildReadOptions(merged, "INBOX");

        // A dry run returns after the options are built, so it reports the folder those settings
        // resolve to without opening a connection.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return EmailExecutorHelpers.Ok(node,
                EmailExecutorHelpers.DryRunPayload("gmailInbound", options.Folder));
        }

        try
        {
            var imap = ProviderMailDefaults.GmailImap(
                EmailExecutorHelpers.Require(merged, "username"),
                EmailExecutorHelpers.Require(merged, "appPassword"));
            // The host comes from the imapHost setting, and the Gmail default host is the fallback
            // passed to Get. The other connection values stay as the Gmail defaults.
            var result = await ImapEmailReader.ReadAsync(
                imap with { Host = EmailExecutorHelpers.Get(merged, "imapHost", imap.Host) },
                options, "gmailInbound", ct).ConfigureAwait(false);

            return EmailExecutorHelpers.Ok(node, EmailExecutorHelpers.ToOutput(result));
        }
        catch (Exception ex)
        {
            // Any exception raised in the try block, from the setting lookups through the IMAP
            // read, becomes a failed outcome that carries its message.
            return EmailExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
