/*
 * Sends one email through Yahoo SMTP. Node and device settings are merged and turned into send
 * options, which are paired with Yahoo SMTP defaults built from the username and app password,
 * with an optional host override. Dry runs return a fixed placeholder result without sending, and
 * any exception becomes a failed step carrying its message.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Yahoo;

public sealed class YahooOutboundSendEmailExecutor : CapabilityExecutor
{
    public override string ConnectorId => "yahooOutbound";
    public override string CapabilityId => "sendEmail";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = EmailExecutorHelpers.MergeSettings(node, device);
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return EmailExecutorHelpers.Ok(node, new { ok = true, messageId = "dry-run", dryRun = true });

        try
        {
            var send = GenericEmailConnectionBuilder.BuildSendOptions(settings);
            var smtp = ProviderMailDefaults.YahooSmtp(
                EmailExecutorHelpers.Require(settings, "username"),
                EmailExecutorHelpers.Require(settings, "appPassword"));
            // A missing smtpHost keeps the host from YahooSmtp, and the with copy changes only
            // Host.
            smtp = smtp with { Host = EmailExecutorHelpers.Get(settings, "smtpHost", smtp.Host) };

            var result = await SmtpEmailSender.SendAsync(smtp, send, ct).ConfigureAwait(false);
            return EmailExecutorHelpers.Ok(node, new { ok = result.Success, messageId = result.MessageId });
        }
        catch (Exception ex)
        {
            return EmailExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
