/*
 * Executor for the inbound testConnection capability. It parses the protocol from the merged
 * settings and passes it, with an IMAP and a POP3 connection built from the same settings, to the
 * shared connection tester. On success it returns readOk and the protocol the tester reports. A
 * failed read or an exception fails the step with the tester's error or the exception message.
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
    /// <summary>Validates generic inbound IMAP/POP3 credentials and connectivity.</summary>
    public sealed class GenericInboundTestConnectionExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "genericInbound";
        public override string CapabilityId => "testConnection";

        public override async Task<StepOutcome> ExecuteAsync(
            NodeInstance node,
            DeviceInstance device,
            ExecutionContext ctx,
            CancellationToken ct)
        {
            var settings = EmailExecutorHelpers.MergeSettings(node, device);
            var protocol = GenericEmailConnectionBuilder.ParseInboundProtocol(settings);

            // The dry-run output reports the locally parsed protocol and adds smtpSkipped, a key
            // the live path does not emit.
            if (ctx.ExecutionMode == ExecutionMode.DryRun)
            {
                return EmailExecutorHelpers.Ok(node, new
                {
                    readOk = true,
                    readProtocol = protocol.ToString(),
                    smtpSkipped = true
                });
            }

            try
            {
                // The fourth argument is null because this connector defines no outbound settings,
                // and only the read fields of the result are inspected below.
                var result = await EmailConnectionTester.TestAsync(
                    protocol,
                    GenericEmailConnectionBuilder.BuildImap(settings),
                    GenericEmailConnectionBuilder.BuildPop3(settings),
                    null,
                    ct).ConfigureAwait(false);

                // When the tester reports a failed read without an error message, the fixed text
                // "Inbound connection failed." is used instead.
                return result.ReadOk
                    ? EmailExecutorHelpers.Ok(node, new
                    {
                        readOk = true,
                        readProtocol = result.ReadProtocol
                    })
                    : EmailExecutorHelpers.Fail(node, result.ReadError ?? "Inbound connection failed.");
            }
            catch (Exception ex)
            {
                return EmailExecutorHelpers.Fail(node, ex.Message);
            }
        }
    }
}
