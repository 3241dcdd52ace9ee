/*
 * Handles the "testConnection" capability of the "genericOutbound" connector by checking SMTP
 * connectivity. Node and device settings are merged first. In dry-run mode it reports success
 * without touching the network; otherwise it builds SMTP options and passes them to
 * EmailConnectionTester with no inbound side. Any exception becomes a failed step outcome.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Generic;

public sealed class GenericOutboundTestConnectionExecutor : CapabilityExecutor
{
    public override string ConnectorId => "genericOutbound";
    public override string CapabilityId => "testConnection";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = EmailExecutorHelpers.MergeSettings(node, device);

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return EmailExecutorHelpers.Ok(node, new { smtpOk = true, dryRun = true });

        try
        {
            // Only the SMTP argument is supplied and the two inbound arguments are null, so only
            // SmtpOk and SmtpError are read from the result.
            var result = await EmailConnectionTester.TestAsync(
                EmailInboundProtocol.Imap,
                null,
                null,
                GenericEmailConnectionBuilder.BuildSmtp(settings),
                ct).ConfigureAwait(false);

            return result.SmtpOk
                ? EmailExecutorHelpers.Ok(node, new { smtpOk = true })
                : EmailExecutorHelpers.Fail(node, result.SmtpError ?? "SMTP connection failed.");
        }
        catch (Exception ex)
        {
            // Cancellation is caught here too, so a cancelled test ends as a failed outcome
            // carrying the exception message rather than propagating.
            return EmailExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
