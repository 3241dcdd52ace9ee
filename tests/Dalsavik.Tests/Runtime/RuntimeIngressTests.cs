using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MQTTnet;

namespace Dalsavik.Tests.Runtime;

/// <summary>Event, MQTT, file-watch, webhook and Stripe ingress, and business approvals, against the shared Runtime.</summary>
[Collection("runtime")]
public sealed class RuntimeIngressTests(RuntimeFixture fx)
{
    private RuntimeHost Host => fx.Host;

    [Fact]
    public async Task EventIngress_StartsARun_AndResumeContinuesTheWaitingRun()
    {
        var runId = await fx.StartRunAsync(4, new { order = "A-100" });
        // A wrong event name is refused with 409 once the run waits for its own event.
        await RuntimeHost.EventuallyAsync(async () =>
        {
            using var wrongEvent = await Host.Http.PostAsync("/api/agent/resume", RuntimeFixture.JsonContent(new { runId, eventName = "other.event" }));
            var body = await wrongEvent.Content.ReadAsStringAsync();
            return wrongEvent.StatusCode == HttpStatusCode.Conflict && body.Contains("waiting for event") ? body : null;
        });
        using (var unknownRun = await Host.Http.PostAsync("/api/agent/resume", RuntimeFixture.JsonContent(new { runId = "no-such-run", eventName = "payment.received" })))
            Assert.Equal(HttpStatusCode.NotFound, unknownRun.StatusCode);
        using (var noEvent = await Host.Http.PostAsync("/api/agent/resume", RuntimeFixture.JsonContent(new { runId })))
            Assert.Equal(HttpStatusCode.BadRequest, noEvent.StatusCode);

        using (var resume = await Host.Http.PostAsync("/api/agent/resume", RuntimeFixture.JsonContent(new { runId, eventName = "payment.received", workflowId = 4 })))
            Assert.Equal(HttpStatusCode.Accepted, resume.StatusCode);
        var steps = await Host.StepsAsync(runId, 3);
        Assert.Contains(steps.EnumerateArray(), s => s.GetProperty("output").GetString()!.Contains("\"key\":\"paid\""));
    }

    [Fact]
    public async Task EventIngress_FromANonLoopbackAddressWithoutToken_IsRefused()
    {
        var lanUrl = Dalsavik.Runtime.RuntimeNetworkHelper.BuildDashboardUrl(Host.Port);
        // Without a non-loopback interface there is no other address to call from.
        if (lanUrl.Contains("127.0.0.1")) return;
        using var http = new HttpClient();
        using var resp = await http.PostAsync(lanUrl + "/api/agent/event", RuntimeFixture.JsonContent(new { workflowId = 1 }));
        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
        using var unknown = await Host.Http.PostAsync("/api/agent/event", RuntimeFixture.JsonContent(new { workflowId = 99 }));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task MqttIngress_EventStartsARun_AndCommandRunsLocally()
    {
        using var client = new MqttClientFactory().CreateMqttClient();
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).WithClientId("rt-test-" + Guid.NewGuid().ToString("N")).Build());
        var results = new List<string>();
        client.ApplicationMessageReceivedAsync += e => { lock (results) results.Add(e.ApplicationMessage.ConvertPayloadToString()); return Task.CompletedTask; };
        await client.SubscribeAsync(fx.MqttTopicBase + "/command/result");
        await RuntimeHost.EventuallyAsync(async () =>
            (await Host.Http.GetStringAsync("/connections")).Contains("Listening") ? "ok" : null);

        var before = (await Host.GetJsonAsync("/api/jobs")).EnumerateArray().Select(j => j.GetProperty("jobId").GetString()).ToHashSet();
        await client.PublishStringAsync(fx.MqttTopicBase + "/event", JsonSerializer.Serialize(new { workflowId = 1, payload = new { source = "mqtt-test" } }));
        await client.PublishStringAsync(fx.MqttTopicBase + "/command", "{\"type\":\"dryrun\"}");
        await client.PublishStringAsync(fx.MqttTopicBase + "/command", "{\"type\":\"approve\"}");

        var replies = await RuntimeHost.EventuallyAsync(() => Task.FromResult(results.Count >= 2 ? results.ToList() : null));
        Assert.Contains(replies, r => r.Contains("\"success\":true") && r.Contains("Dry run started"));
        Assert.Contains(replies, r => r.Contains("\"success\":false") && r.Contains("not accepted over ingress"));
        await RuntimeHost.EventuallyAsync(async () =>
        {
            foreach (var j in (await Host.GetJsonAsync("/api/jobs")).EnumerateArray())
            {
                var id = j.GetProperty("jobId").GetString()!;
                if (before.Contains(id)) continue;
                var steps = await Host.GetJsonAsync($"/api/steps/{id}");
                if (steps.GetArrayLength() > 0 && steps[0].GetProperty("output").GetString()!.Contains("mqtt-test")) return id;
            }
            return null;
        });
        await client.DisconnectAsync();
    }

    [Fact]
    public async Task FileWatch_DroppedFileStartsARun()
    {
        var before = (await Host.GetJsonAsync("/api/jobs")).EnumerateArray().Select(j => j.GetProperty("jobId").GetString()).ToHashSet();
        var name = $"drop-{Guid.NewGuid():N}.csv";
        await File.WriteAllTextAsync(Path.Combine(fx.WatchDir, name), "a,b\n1,2\n");
        var job = await Host.WaitForJobAsync(j => !before.Contains(j.GetProperty("jobId").GetString()));
        var steps = await Host.StepsAsync(job.GetProperty("jobId").GetString()!, 1);
        Assert.Contains(name, steps[0].GetProperty("output").GetString());
    }

    [Fact]
    public async Task WebhookListener_RightTokenRunsTheWorkflow_WrongTokenIsRefused()
    {
        using var http = new HttpClient();
        var url = $"http://localhost:{fx.WebhookPort}/webhook/orders";
        using (var wrong = await http.PostAsync($"{url}/not-the-token", RuntimeFixture.JsonContent(new { id = 1 })))
            Assert.Equal(HttpStatusCode.NotFound, wrong.StatusCode);
        using (var right = await http.PostAsync($"{url}/{RuntimeFixture.WebhookToken}", RuntimeFixture.JsonContent(new { orderId = "W-7" })))
            Assert.True(right.IsSuccessStatusCode, $"webhook -> {(int)right.StatusCode}");
        await AssertVariableSetAsync("orderSeen");
    }

    [Fact]
    public async Task StripeWebhook_SignedEventRunsTheWorkflow_BadSignatureDoesNot()
    {
        var body = JsonSerializer.Serialize(new { id = "evt_1", type = "payment_intent.succeeded", data = new { @object = new { id = "pi_1", amount = 500 } } });
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var sig = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(RuntimeFixture.StripeSecret), Encoding.UTF8.GetBytes($"{ts}.{body}")));

        var bad = await PostStripeAsync(body, $"t={ts},v1={new string('0', 64)}");
        Assert.Equal(0, bad.GetProperty("workflowsTriggered").GetInt32());
        using (var missing = await Host.Http.PostAsync("/webhooks/stripe", new StringContent(body, Encoding.UTF8, "application/json")))
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);

        var good = await PostStripeAsync(body, $"t={ts},v1={sig}");
        Assert.Equal(2, good.GetProperty("workflowsTriggered").GetInt32());
        // Workflows 5 and 8 share the secret; each stores its own value.
        foreach (var (node, key) in new[] { ("5:s1", "stripeSeen"), ("8:s1", "stripeSeenToo") })
            await RuntimeHost.EventuallyAsync(async () => (await Host.Http.GetStringAsync($"/settings?tab=values&node={node}"))
                .Contains($"<td class=\"mono\">{key}</td>") ? "ok" : null);
    }

    [Fact]
    public async Task BusinessApprovals_ListedAndDecided_FromApiAndPage()
    {
        await fx.StartRunAsync(3);
        await fx.StartRunAsync(3);
        var pending = await RuntimeHost.EventuallyAsync(async () =>
        {
            var list = await Host.GetJsonAsync($"/api/business-approvals?approver={Uri.EscapeDataString(fx.Approver)}");
            return list.GetArrayLength() == 2 ? list.EnumerateArray().Select(a => a.GetProperty("approvalId").GetString()!).ToList() : null;
        });
        Assert.Contains("Buy a laptop", await Host.Http.GetStringAsync("/approvals?status=pending"));

        using (var stranger = await Host.Http.PostAsync($"/api/business-approvals/{pending[0]}/decide",
                   RuntimeFixture.JsonContent(new { decision = "approved", decidedBy = "mallory@example.com" })))
            Assert.Equal(HttpStatusCode.Conflict, stranger.StatusCode);
        using (var ok = await Host.Http.PostAsync($"/api/business-approvals/{pending[0]}/decide",
                   RuntimeFixture.JsonContent(new { decision = "approved", decidedBy = fx.Approver, comments = "fine" })))
            Assert.Equal("approved", JsonDocument.Parse(await ok.Content.ReadAsStringAsync()).RootElement.GetProperty("status").GetString());

        var page = await Host.PostFormAsync("/approvals/decide",
            new() { ["approvalId"] = pending[1], ["decision"] = "rejected", ["actingAs"] = fx.Approver, ["comments"] = "no" }, "/approvals");
        Assert.Contains("Approval rejected", page);
        Assert.Equal("rejected", (await Host.GetJsonAsync($"/api/business-approvals/{pending[1]}")).GetProperty("status").GetString());
    }

    private async Task<JsonElement> PostStripeAsync(string body, string signature)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/webhooks/stripe") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        req.Headers.Add("Stripe-Signature", signature);
        using var resp = await Host.Http.SendAsync(req);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    /// <summary>The trigger workflows end in a variable write; the stored value shows on the Settings values tab.</summary>
    private async Task AssertVariableSetAsync(string key) =>
        await RuntimeHost.EventuallyAsync(async () =>
            (await Host.Http.GetStringAsync("/settings?tab=values&node=__other__")).Contains($">{key}<") ? "ok" : null);
}
