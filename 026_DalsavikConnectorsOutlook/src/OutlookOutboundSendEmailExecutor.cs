/*
 * Runs the Outlook "sendEmail" step by choosing SMTP or Microsoft Graph transport from the merged
 * node and device settings. Both paths share one set of send options built from those settings.
 * Any exception thrown while building options, reading required settings or sending becomes a
 * failed step carrying the exception message, so the step does not throw to its caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Outlook;


public sealed class OutlookOutboundSendEmailExecutor : CapabilityExecutor
{
    public override string ConnectorId => "outlookOutbound";
    public override string CapabilityId => "sendEmail";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = EmailExecutorHelpers.MergeSettings(node, device);

        // Only "Smtp", in any letter case, selects SMTP. Every other value, including a typo,
        // falls through to the Graph branch.
        var sendMethod = EmailExecutorHelpers.Get(s, "sendMethod", "Graph");

        // The dry-run check comes before any Require call, so a dry run succeeds even when
        // credentials are missing, and it reports ok = true.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
            return EmailExecutorHelpers.Ok(node, new { ok = true, messageId = "dry-run", dryRun = true });

        try
        {
            var sendOptions = GenericEmailConnectionBuilder.BuildSendOptions(s);

            EmailSendResult result;
            if (string.Equals(sendMethod, "Smtp", StringComparison.OrdinalIgnoreCase))
            {
                var smtp = ProviderMailDefaults.OutlookSmtp(
                    EmailExecutorHelpers.Require(s, "mailboxUser"),
                    EmailExecutorHelpers.Require(s, "password"));
                // Only the host can be overridden here. Port 587 and STARTTLS from the Outlook
                // defaults stay as they are, and the with expression yields a changed copy of the
                // options.
                smtp = smtp with { Host = EmailExecutorHelpers.Get(s, "smtpHost", smtp.Host) };
                result = await SmtpEmailSender.SendAsync(smtp, sendOptions, ct).ConfigureAwait(false);
            }
            else
            {
                // The Graph base and login URLs default to the public Microsoft cloud endpoints,
                // and either can be replaced through settings.
                var conn = new GraphConnectionOptions
                {
                    TenantId     = EmailExecutorHelpers.Require(s, "tenantId"),
                    ClientId     = EmailExecutorHelpers.Require(s, "clientId"),
                    ClientSecret = EmailExecutorHelpers.Require(s, "clientSecret"),
                    MailboxUser  = EmailExecutorHelpers.Require(s, "mailboxUser"),
                    GraphBaseUrl = EmailExecutorHelpers.Get(s, "graphBaseUrl", "https://graph.microsoft.com"),
                    LoginBaseUrl = EmailExecutorHelpers.Get(s, "loginBaseUrl", "https://login.microsoftonline.com"),
                };
                result = await GraphEmailSender.SendAsync(conn, sendOptions, ct).ConfigureAwait(false);
            }

            // The ok flag comes from the sender's own result, so a sender that returns Success =
            // false yields an Ok outcome whose ok is false.
            return EmailExecutorHelpers.Ok(node, new { ok = result.Success, messageId = result.MessageId });
        }
        catch (Exception ex)
        {
            // Only the message text is passed on, so the stack trace and exception type do not
            // reach the outcome.
            return EmailExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
