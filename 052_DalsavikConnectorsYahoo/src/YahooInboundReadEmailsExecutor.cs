/*
 * Runs the readEmails capability. It merges node and device settings and builds read options with
 * INBOX as the default folder. It then either returns a dry-run payload without touching the
 * network or reads mail through ImapEmailReader. Any exception during the read becomes a failed
 * step carrying the exception message.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Yahoo;

public sealed class YahooInboundReadEmailsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "yahooInbound";

    public override string CapabilityId => "readEmails";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = EmailExecutorHelpers.MergeSettings(node, device);
        var options = EmailExecutorHelpers.BuildReadOptions(settings, "INBOX");

        // The dry run returns before credentials are required, so a missing username or
        // appPassword does not fail it.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return EmailExecutorHelpers.Ok(node, EmailExecutorHelpers.DryRunPayload(
                "yahooInbound", options.Folder));
        }

        try
        {
            var connection = ProviderMailDefaults.YahooImap(
                EmailExecutorHelpers.Require(settings, "username"),
                EmailExecutorHelpers.Require(settings, "appPassword"));
            // The imapHost setting replaces only the host; the port and implicit SSL stay as
            // YahooImap set them.
            connection = connection with { Host = EmailExecutorHelpers.Get(settings, "imapHost", connection.Host) };
            var result = await ImapEmailReader.ReadAsync(connection, options, "yahooInbound", ct).ConfigureAwait(false);
            return EmailExecutorHelpers.Ok(node, EmailExecutorHelpers.ToOutput(result));
        }
        catch (Exception ex)
        {
            // This also catches failures from Require when a credential setting is missing.
            return EmailExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
