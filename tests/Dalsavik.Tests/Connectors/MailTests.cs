using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Connectors;

/// <summary>
/// Email family (038 Generic, 039 iCloud, 052 Yahoo, 055 Gmail, 026 Outlook) against dovecot + postfix
/// on 127.0.0.1, set up by servers/mail-setup.sh (mailbox alice@dalsavik.test / secret).
/// </summary>
public class MailTests
{
    internal const string MailUser = "alice@dalsavik.test", Password = "secret";

    internal static JsonElement Out(ExecutionContext ctx, string node) => JsonSerializer.SerializeToElement(ctx.NodeOutputs[node]);

    /// <summary>Runs once, without the engine's retries, for error paths.</summary>
    internal static Task<ExecutionContext> RunOnce(EngineHarness h, string graph) =>
        h.Engine.RunAsync(h.Engine.ParseWorkflow(graph), null, new ExecutionPolicy { Retry = new RetryPolicy { MaxAttempts = 1 } });

    internal static void Completed(ExecutionContext ctx) => Assert.True(ctx.State == WorkflowRunState.Completed, $"{ctx.State}: {ctx.ErrorMessage} after {string.Join(",", ctx.NodeOutputs.Keys)}");

    internal static Dictionary<string, object?> S(params (string Key, object? Value)[] kv) => kv.ToDictionary(p => p.Key, p => p.Value);

    /// <summary>Reads the mailbox over plain IMAP until a message with the token arrives (postfix delivers asynchronously).</summary>
    internal static Task<JsonElement> ReadUntilAsync(EngineHarness h, string token, string protocol = "Imap", string port = "143") =>
        ReadUntilAsync(h, "genericInbound.readEmails", S(("readHost", "127.0.0.1"), ("readPort", port),
            ("readProtocol", protocol), ("readUseSsl", "false"), ("username", MailUser), ("password", Password), ("keywordFilter", token)));

    internal static async Task<JsonElement> ReadUntilAsync(EngineHarness h, string nodeType, Dictionary<string, object?> settings)
    {
        var graph = EngineHarness.Chain((nodeType, settings));
        for (var i = 0; i < 50; i++)
        {
            var ctx = await h.RunAsync(graph);
            Completed(ctx);
            var result = Out(ctx, "n1");
            if (result.GetProperty("totalMatched").GetInt32() > 0) return result;
            await Task.Delay(200);
        }
        throw new TimeoutException($"no mail with {settings["keywordFilter"]} arrived");
    }

    [Fact]
    public async Task Generic_send_over_smtp_is_read_back_over_imap_and_pop3()
    {
        using var h = new EngineHarness();
        var token = "gen-" + Guid.NewGuid().ToString("N")[..8];
        var send = await h.RunAsync(EngineHarness.Chain(("genericOutbound.sendEmail", S(("smtpHost", "127.0.0.1"), ("smtpPort", "25"),
            ("smtpUseStartTls", "false"), ("username", MailUser), ("password", Password), ("to", MailUser),
            ("subject", $"Invoice {token}"), ("bodyText", "amount 42"), ("priority", "High")))));
        Completed(send);
        Assert.True(Out(send, "n1").GetProperty("ok").GetBoolean());

        var mail = (await ReadUntilAsync(h, token)).GetProperty("emails")[0];
        Assert.Equal($"Invoice {token}", mail.GetProperty("subject").GetString());
        Assert.Equal("High", mail.GetProperty("priority").GetString());
        Assert.Contains("amount 42", mail.GetProperty("bodyText").GetString());
        var pop = (await ReadUntilAsync(h, token, "Pop3", "110")).GetProperty("emails")[0];
        Assert.Equal($"Invoice {token}", pop.GetProperty("subject").GetString());
    }

    [Fact]
    public async Task Generic_test_connection_checks_imap_login_and_smtp_login()
    {
        using var h = new EngineHarness();
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("genericInbound.testConnection", S(("readHost", "127.0.0.1"), ("readPort", "995"), ("readProtocol", "Pop3"), ("username", MailUser), ("password", Password))),
            ("genericOutbound.testConnection", S(("smtpHost", "127.0.0.1"), ("smtpPort", "25"), ("smtpUseStartTls", "false"), ("username", MailUser), ("password", Password)))));

        Completed(ctx);
        Assert.Equal("Pop3", Out(ctx, "n1").GetProperty("readProtocol").GetString());
        Assert.True(Out(ctx, "n2").GetProperty("smtpOk").GetBoolean());
    }

    [Fact]
    public async Task Generic_read_fails_the_run_on_a_refused_connection_and_on_missing_host()
    {
        using var h = new EngineHarness();
        var refused = await RunOnce(h, EngineHarness.Chain(("genericInbound.readEmails", S(("readHost", "127.0.0.1"), ("readPort", "1"),
            ("readUseSsl", "false"), ("username", MailUser), ("password", Password)))));
        Assert.NotEqual(WorkflowRunState.Completed, refused.State);
        Assert.Contains("refused", refused.ErrorMessage, StringComparison.OrdinalIgnoreCase);

        var noHost = await RunOnce(h, EngineHarness.Chain(("genericOutbound.sendEmail", S(("username", MailUser), ("password", Password), ("to", MailUser), ("subject", "x")))));
        Assert.NotEqual(WorkflowRunState.Completed, noHost.State);
        Assert.Contains("readHost/smtpHost (or host) is required.", noHost.ErrorMessage);
    }

    [Fact]
    public async Task Email_received_trigger_starts_a_run_with_the_new_mail()
    {
        using var h = new EngineHarness();
        var token = "trg-" + Guid.NewGuid().ToString("N")[..8];
        var send = await h.RunAsync(EngineHarness.Chain(("genericOutbound.sendEmail", S(("smtpHost", "127.0.0.1"), ("smtpPort", "25"),
            ("smtpUseStartTls", "false"), ("username", MailUser), ("password", Password), ("to", MailUser), ("subject", $"Order {token}")))));
        Completed(send);

        var graph = TriggerHost.Graph("trigger.emailReceived", S(("host", "127.0.0.1"), ("port", "993"), ("username", MailUser),
            ("password", Password), ("pollIntervalSeconds", "1"), ("subjectFilter", token)));
        var run = await TriggerHost.RunFirstEventAsync(h, graph, timeoutSeconds: 20);

        Completed(run);
        Assert.Equal($"Order {token}", Out(run, "start").GetProperty("subject").GetString());
    }

    /// <summary>The provider presets (implicit-TLS IMAP 993, STARTTLS SMTP 587) pointed at localhost by their host settings.</summary>
    [Theory]
    [InlineData("iCloud")]
    [InlineData("yahoo")]
    [InlineData("gmail")]
    public async Task Provider_preset_sends_over_starttls_and_reads_over_imaps(string provider)
    {
        using var h = new EngineHarness();
        var token = provider + "-" + Guid.NewGuid().ToString("N")[..8];
        var ctx = await h.RunAsync(EngineHarness.Chain(($"{provider}Outbound.sendEmail", S(("smtpHost", "localhost"),
            ("username", MailUser), ("appPassword", Password), ("to", MailUser), ("subject", $"Report {token}"), ("bodyText", "hello")))));
        Completed(ctx);
        Assert.True(Out(ctx, "n1").GetProperty("ok").GetBoolean());

        var mail = (await ReadUntilAsync(h, $"{provider}Inbound.readEmails", S(("imapHost", "localhost"), ("username", MailUser),
            ("appPassword", Password), ("keywordFilter", token)))).GetProperty("emails")[0];
        Assert.Equal($"Report {token}", mail.GetProperty("subject").GetString());
        Assert.Equal($"{provider}Inbound", mail.GetProperty("provider").GetString());
    }

    [Theory]
    [InlineData("iCloudInbound.readEmails")]
    [InlineData("yahooOutbound.sendEmail")]
    [InlineData("gmailInbound.readEmails")]
    public async Task Provider_step_fails_without_app_password(string nodeType)
    {
        using var h = new EngineHarness();
        var ctx = await RunOnce(h, EngineHarness.Chain((nodeType, S(("imapHost", "localhost"), ("smtpHost", "localhost"),
            ("username", MailUser), ("to", MailUser), ("subject", "x"), ("bodyText", "x")))));
        Assert.NotEqual(WorkflowRunState.Completed, ctx.State);
        Assert.Contains("appPassword is required.", ctx.ErrorMessage);
    }
}
