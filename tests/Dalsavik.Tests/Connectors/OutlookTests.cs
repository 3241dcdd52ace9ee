using Dalsavik.Core.Engine;
using Dalsavik.Stubs.GraphMail;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.MailTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>026 Outlook over Microsoft Graph (stubs/GraphMail) and over SMTP/IMAP (dovecot + postfix).</summary>
public class OutlookTests
{
    private static Dictionary<string, object?> Graph(GraphMailServer graph, string secret) => S(("tenantId", "contoso"),
        ("clientId", "app-1"), ("clientSecret", secret), ("mailboxUser", "ops@contoso.test"),
        ("graphBaseUrl", graph.BaseUrl), ("loginBaseUrl", graph.BaseUrl));

    [Fact]
    public async Task Graph_send_then_read_marks_the_mail_read()
    {
        await using var graph = await GraphMailServer.StartAsync("app-1", "s3cret");
        using var h = new EngineHarness();
        var send = Graph(graph, "s3cret");
        foreach (var (k, v) in S(("to", "ops@contoso.test"), ("subject", "Disk full on srv-7"), ("bodyText", "95% used"), ("priority", "High")))
            send[k] = v;
        var read = Graph(graph, "s3cret");
        read["unreadOnly"] = "true";
        read["markAsRead"] = "true";

        var ctx = await h.RunAsync(EngineHarness.Chain(("outlookOutbound.sendEmail", send), ("outlookInbound.readEmails", read)));

        Completed(ctx);
        Assert.True(Out(ctx, "n1").GetProperty("ok").GetBoolean());
        var mail = Out(ctx, "n2").GetProperty("emails")[0];
        Assert.Equal("Disk full on srv-7", mail.GetProperty("subject").GetString());
        Assert.Equal(3, mail.GetProperty("priorityRank").GetInt32());
        Assert.Equal("95% used", mail.GetProperty("bodyText").GetString());
        Assert.True(graph.Inboxes["ops@contoso.test"][0]["isRead"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Smtp_send_and_imap_read_through_the_office365_presets()
    {
        using var h = new EngineHarness();
        var token = "outlook-" + Guid.NewGuid().ToString("N")[..8];
        var send = await h.RunAsync(EngineHarness.Chain(("outlookOutbound.sendEmail", S(("sendMethod", "Smtp"), ("smtpHost", "localhost"),
            ("mailboxUser", MailUser), ("password", Password), ("to", MailUser), ("subject", $"Ticket {token}"), ("bodyText", "x")))));
        Completed(send);

        var mail = (await ReadUntilAsync(h, "outlookInbound.readEmails", S(("readMethod", "Imap"), ("imapHost", "localhost"),
            ("mailboxUser", MailUser), ("password", Password), ("keywordFilter", token)))).GetProperty("emails")[0];
        Assert.Equal($"Ticket {token}", mail.GetProperty("subject").GetString());
    }

    [Fact]
    public async Task Graph_read_fails_when_the_token_is_refused()
    {
        await using var graph = await GraphMailServer.StartAsync("app-1", "s3cret");
        using var h = new EngineHarness();
        var ctx = await RunOnce(h, EngineHarness.Chain(("outlookInbound.readEmails", Graph(graph, "wrong"))));
        Assert.NotEqual(WorkflowRunState.Completed, ctx.State);
        Assert.Contains("401", ctx.ErrorMessage);
    }
}
