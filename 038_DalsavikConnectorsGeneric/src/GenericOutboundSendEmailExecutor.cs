/*
 * Executor for sendEmail. It merges node and device settings, builds send options and an SMTP
 * connection from them, sends the message and maps the sender's result to ok and messageId. A dry
 * run returns a fixed success with messageId "dry-run".
 */
#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Generic
{
    /// <summary>Sends email via generic SMTP using node settings and priority.</summary>
    public sealed class GenericOutboundSendEmailExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "genericOutbound";
        public override string CapabilityId => "sendEmail";

        public override async Task<StepOutcome> ExecuteAsync(
            NodeInstance node,
            DeviceInstance device,
            ExecutionContext ctx,
            CancellationToken ct)
        {
            var settings = EmailExecutorHelpers.MergeSettings(node, device);

            // Send options are built after this check, unlike in the read executor, so a dry run
            // can succeed with settings that would make option building throw.
            if (ctx.ExecutionMode == ExecutionMode.DryRun)
                return EmailExecutorHelpers.Ok(node, new { ok = true, messageId = "dry-run", dryRun = true });

            try
            {
                var options = GenericEmailConnectionBuilder.BuildSendOptions(settings);
                var result = await SmtpEmailSender.SendAsync(
                    GenericEmailConnectionBuilder.BuildSmtp(settings), options, ct).ConfigureAwait(false);
                // The step is reported as OK even when result.Success is false; the sender's
                // outcome appears only in the ok field.
                return EmailExecutorHelpers.Ok(node, new
                {
                    ok = result.Success,
                    messageId = result.MessageId
                });
            }
            catch (Exception ex)
            {
                // Exceptions from option building, connection building or sending all end here as
                // a failed step with the exception message.
                return EmailExecutorHelpers.Fail(node, ex.Message);
            }
        }
    }
}
