/*
 * Holds the executors for the two inbound Outlook capabilities. The read action merges node and
 * device settings and builds the read options. It then either returns a dry-run placeholder or
 * dispatches to the IMAP or Graph reader, and turns the result or any exception into a step
 * outcome. The trigger executor reads no mail itself; it passes through the payload it resolves
 * for the node.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Outlook;

public sealed class OutlookInboundReadEmailsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "outlookInbound";
    public override string CapabilityId => "readEmails";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = EmailExecutorHelpers.MergeSettings(node, device);
        var options = EmailExecutorHelpers.BuildReadOptions(s, "inbox");
        var method = EmailExecutorHelpers.Get(s, "readMethod", "Graph");

        // Dry runs return before any Require call, so missing credentials do not fail a dry run
        // and no server is contacted.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
        {
            return EmailExecutorHelpers.Ok(node, EmailExecutorHelpers.DryRunPayload("outlookInbound", options.Folder));
        }

        try
        {
            EmailReadResult readResult;
            // Only "Imap", in any letter case, selects IMAP; "Graph", an empty value or any other
            // string goes to Graph.
            if (string.Equals(method, "Imap", StringComparison.OrdinalIgnoreCase))
            {
                // On IMAP, mailboxUser serves as the login name, and port and TLS come from the
                // provider defaults (imapHost may override the host).
                var imap = ProviderMailDefaults.OutlookImap(
                    EmailExecutorHelpers.Require(s, "mailboxUser"),
                    EmailExecutorHelpers.Require(s, "password"));
                // The with expression copies the provider defaults and replaces only Host. An
                // imapHost setting overrides the host; otherwise the default host stays.
                readResult = await ImapEmailReader.ReadAsync(
                    imap with { Host = EmailExecutorHelpers.Get(s, "imapHost", imap.Host) },
                    options,
                    "outlookInbound",
                    ct).ConfigureAwait(false);
            }
            else
            {
                readResult = await GraphEmailReader.ReadAsync(
                    new GraphConnectionOptions
                    {
                        TenantId = EmailExecutorHelpers.Require(s, "tenantId"),
                        ClientId = EmailExecutorHelpers.Require(s, "clientId"),
                        ClientSecret = EmailExecutorHelpers.Require(s, "clientSecret"),
                        MailboxUser = EmailExecutorHelpers.Require(s, "mailboxUser"),
                        GraphBaseUrl = EmailExecutorHelpers.Get(s, "graphBaseUrl", "https://graph.microsoft.com"),
                        LoginBaseUrl = EmailExecutorHelpers.Get(s, "loginBaseUrl", "https://login.microsoftonline.com")
                    },
                    options,
                    ct).ConfigureAwait(false);
            }

            return EmailExecutorHelpers.Ok(node, EmailExecutorHelpers.ToOutput(readResult));
        }
        catch (Exception ex)
        {
            // Catching Exception also turns cancellation into a failed step, and only the
            // exception's message text is kept.
            return EmailExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

/// <summary>
/// Completes the emailReceived trigger step. A dry run yields an empty email marked triggered;
/// otherwise a null resolved input fails the step, and any other value becomes the output
/// unchanged.
/// </summary>
public sealed class OutlookInboundEmailReceivedExecutor : CapabilityExecutor
{
    public override string ConnectorId => "outlookInbound";
    public override string CapabilityId => "emailReceived";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
        {
            return Task.FromResult(EmailExecutorHelpers.Ok(node, new { email = new { }, triggered = true }));
        }

        var input = ResolveInput(node, ctx);
        return Task.FromResult(input == null
            ? EmailExecutorHelpers.Fail(node, "Trigger payload is missing.")
            : EmailExecutorHelpers.Ok(node, input));
    }
}
