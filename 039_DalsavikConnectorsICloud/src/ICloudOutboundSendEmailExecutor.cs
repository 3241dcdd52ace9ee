/*
 * Runs the sendEmail action. It merges node and device settings and builds the message with
 * GenericEmailConnectionBuilder. It then layers iCloud SMTP defaults under any smtpHost override
 * and sends through SmtpEmailSender. The result is reported as an ok flag and a message id.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.ICloud;

/// <summary>SMTP send via <see cref="SmtpEmailSender"/>.</summary>
public sealed class ICloudOutboundSendEmailExecutor : CapabilityExecutor
{
    public override string ConnectorId => "iCloudOutbound";

    public override string CapabilityId => "sendEmail";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = EmailExecutorHelpers.MergeSettings(node, device);

        // A dry run returns ok with the messageId dry-run and sends nothing.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return EmailExecutorHelpers.Ok(node, new { ok = true, messageId = "dry-run", _dryRun = true });

        try
        {
            // Unlike the read executor, building the message is inside the try, so errors from
            // BuildSendOptions also become failed steps.
            var message = GenericEmailConnectionBuilder.BuildSendOptions(settings);
            // The account name, app password and an optional smtpHost override are taken from
            // settings; the port and TLS mode come from the iCloud defaults.
            var smtp = ProviderMailDefaults.ICloudSmtp(
                EmailExecutorHelpers.Require(settings, "username"),
                EmailExecutorHelpers.Require(settings, "appPassword"));
            smtp = smtp with { Host = EmailExecutorHelpers.Get(settings, "smtpHost", smtp.Host) };

            var result = await SmtpEmailSender.SendAsync(smtp, message, ct).ConfigureAwait(false);

            // The step is reported as Ok even when Success is false, with ok carrying false.
            // MessageId may be null.
            return EmailExecutorHelpers.Ok(node, new { ok = result.Success, messageId = result.MessageId });
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed step holding only its message.
            return EmailExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
