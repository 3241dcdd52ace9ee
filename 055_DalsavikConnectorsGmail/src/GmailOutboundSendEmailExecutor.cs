/*
 * Runs the sendEmail step. It merges settings, builds send options and requires a body. It then
 * gives Gmail SMTP defaults, with an optional host override, to the SMTP sender and reports its
 * success flag and message id.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Gmail;

public sealed class GmailOutboundSendEmailExecutor : CapabilityExecutor
{
    public override string ConnectorId => "gmailOutbound";
    public override string CapabilityId => "sendEmail";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var merged = EmailExecutorHelpers.MergeSettings(node, device);

        // A dry run returns before any send options are built, so its fixed result does not depend
        // on the message settings.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return EmailExecutorHelpers.Ok(node, new { ok = true, messageId = "dry-run", dryRun = true });
        }

        try
        {
            var options = GenericEmailConnectionBuilder.BuildSendOptions(merged);
            // The body check runs before the credentials are looked up and before any connection
            // is made.
            if (string.IsNullOrWhiteSpace(options.BodyText) && string.IsNullOrWhiteSpace(options.BodyHtml))
            {
                return EmailExecutorHelpers.Fail(node, "bodyText or bodyHtml is required.");
            }

            var smtp = ProviderMailDefaults.GmailSmtp(
                EmailExecutorHelpers.Require(merged, "username"),
                EmailExecutorHelpers.Require(merged, "appPassword"));
            var result = await SmtpEmailSender.SendAsync(
                smtp with { Host = EmailExecutorHelpers.Get(merged, "smtpHost", smtp.Host) },
                options, ct).ConfigureAwait(false);

            // ok mirrors result.Success. A send that returns unsuccessfully without throwing still
            // yields a successful step, with ok set to false.
            return EmailExecutorHelpers.Ok(node, new { ok = result.Success, messageId = result.MessageId });
        }
        catch (Exception ex)
        {
            // Exceptions from option building, setting lookups or the send all become a failed
            // outcome that carries their message.
            return EmailExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
