/*
 * Executor for readEmails. It merges node and device settings, turns them into read options and a
 * protocol choice, then calls the POP3 or IMAP reader and converts that reader's result into the
 * step output. An exception thrown inside the try block becomes a failed step carrying the
 * exception message.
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
    /// <summary>Reads inbound email via generic IMAP or POP3 using node settings.</summary>
    public sealed class GenericInboundReadEmailsExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "genericInbound";
        public override string CapabilityId => "readEmails";

        public override async Task<StepOutcome> ExecuteAsync(
            NodeInstance node,
            DeviceInstance device,
            ExecutionContext ctx,
            CancellationToken ct)
        {
            var settings = EmailExecutorHelpers.MergeSettings(node, device);
            // The second argument is this connector's folder default, and the resolved
            // options.Folder is what the dry run reports back.
            var options = EmailExecutorHelpers.BuildReadOptions(settings, "INBOX");
            var protocol = GenericEmailConnectionBuilder.ParseInboundProtocol(settings);

            // Settings, options and protocol are resolved before this check, so a dry run still
            // does all the parsing but never builds or opens a connection.
            if (ctx.ExecutionMode == ExecutionMode.DryRun)
            {
                return EmailExecutorHelpers.Ok(node,
                    EmailExecutorHelpers.DryRunPayload("genericInbound", options.Folder));
            }

            try
            {
                // Only an explicit Pop3 protocol takes the POP3 branch, and every other parsed
                // value falls to IMAP. Only the connection for the chosen branch is built, so
                // settings errors in the other builder are never hit.
                var result = protocol == EmailInboundProtocol.Pop3
                    ? await Pop3EmailReader.ReadAsync(
                            GenericEmailConnectionBuilder.BuildPop3(settings), options,
                            "genericInbound", ct).ConfigureAwait(false)
                    : await ImapEmailReader.ReadAsync(
                            GenericEmailConnectionBuilder.BuildImap(settings), options,
                            "genericInbound", ct).ConfigureAwait(false);

                return EmailExecutorHelpers.Ok(node, EmailExecutorHelpers.ToOutput(result));
            }
            catch (Exception ex)
            {
                return EmailExecutorHelpers.Fail(node, ex.Message);
            }
        }
    }
}
