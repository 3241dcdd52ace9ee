using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using Microsoft.Extensions.DependencyInjection;
using Dalsavik.Stubs.ElasticsearchServer;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>elastic.* through the Elastic.Clients.Elasticsearch transport against the cluster stand-in.</summary>
public sealed class ElasticsearchTests : IDisposable
{
    private readonly EngineHarness _h = new();
    public void Dispose() => _h.Dispose();

    private static Dictionary<string, object?> At(ElasticsearchServer es, string key, params (string K, object? V)[] kv)
    {
        // maxRetryAttempts 0 makes a refused key fail at once instead of retrying. Every node uses
        // index "readings" unless a pair overrides it.
        var s = new Dictionary<string, object?> { ["url"] = es.BaseUrl, ["authenticationType"] = "ApiKey", ["apiKey"] = key, ["maxRetryAttempts"] = "0", ["index"] = "readings" };
        foreach (var (k, v) in kv) s[k] = v;
        return s;
    }

    [Fact]
    public async Task Index_search_aggregate_update_and_delete_documents()
    {
        await using var es = await ElasticsearchServer.StartAsync();
        var k = es.ApiKey;
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("elastic.createIndex", At(es, k)),
            ("elastic.indexDocument", At(es, k, ("id", "p1"), ("document", "{\"sensor\":\"t1\",\"value\":20}"))),
            ("elastic.bulkIndex", At(es, k, ("documents", "[{\"id\":\"p2\",\"document\":{\"sensor\":\"t1\",\"value\":30}},{\"id\":\"p3\",\"document\":{\"sensor\":\"t2\",\"value\":70}}]"))),
            ("elastic.updateDocument", At(es, k, ("id", "p1"), ("document", "{\"value\":25}"))),
            ("elastic.getDocument", At(es, k, ("id", "p1"))),
            ("elastic.searchDocuments", At(es, k, ("query", "{\"term\":{\"sensor\":\"t1\"}}"))),
            ("elastic.aggregateData", At(es, k, ("aggregation", "{\"avg_value\":{\"avg\":{\"field\":\"value\"}}}"), ("query", "{\"term\":{\"sensor\":\"t1\"}}"))),
            ("elastic.executeRawQuery", At(es, k, ("body", "{\"query\":{\"match_all\":{}},\"aggs\":{\"by_sensor\":{\"terms\":{\"field\":\"sensor\"}}}}"))),
            ("elastic.deleteDocument", At(es, k, ("id", "p3"))),
            ("elastic.healthCheck", At(es, k)),
            ("elastic.deleteIndex", At(es, k))), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.True(Out(ctx, "n1").GetProperty("acknowledged").GetBoolean());
        Assert.Equal(2, Out(ctx, "n3").GetProperty("successful").GetInt32());
        Assert.Equal("updated", Out(ctx, "n4").GetProperty("result").GetString());
        var doc = Out(ctx, "n5").GetProperty("document");
        Assert.Equal(("t1", 25), (doc.GetProperty("sensor").GetString(), doc.GetProperty("value").GetInt32()));
        // Sensor t1 matches p1 and p2: 2 hits.
        Assert.Equal(2, Out(ctx, "n6").GetProperty("totalHits").GetInt64());
        // Average of t1's values: (25 + 30) / 2 = 27.5.
        Assert.Equal(27.5, Out(ctx, "n7").GetProperty("aggregations").GetProperty("avg_value").GetProperty("value").GetDouble());
        var buckets = Out(ctx, "n8").GetProperty("aggregations").GetProperty("by_sensor").GetProperty("buckets");
        // Terms buckets come ordered by doc_count, so t1 with 2 comes before t2 with 1. p3 is only
        // deleted later, by n9.
        Assert.Equal(("t1", 2), (buckets[0].GetProperty("key").GetString(), buckets[0].GetProperty("doc_count").GetInt32()));
        Assert.Equal("deleted", Out(ctx, "n9").GetProperty("result").GetString());
        Assert.Equal("green", Out(ctx, "n10").GetProperty("status").GetString());
        Assert.True(Out(ctx, "n11").GetProperty("acknowledged").GetBoolean());
    }

    [Theory]
    [InlineData("elastic.newDocumentDetected")]
    [InlineData("elastic.scheduleSearch")]
    public async Task Trigger_polls_the_index_and_starts_a_run(string typeId)
    {
        await using var es = await ElasticsearchServer.StartAsync();
        // A document is indexed first so the poll has something to find.
        await _h.RunAsync(EngineHarness.Chain(("elastic.indexDocument",
            At(es, es.ApiKey, ("id", "a1"), ("document", "{\"ts\":1,\"event\":\"door-open\"}")))), new { });

        // As the trigger hosts do: find the trigger by type id, listen with the workflow's trigger
        // config, and run the workflow with each event's payload.
        var trigger = _h.Services.GetServices<ITrigger>().Single(t => t.TypeId == typeId);
        // Both pollInterval and interval are set, so one config serves either trigger type in the
        // theory.
        var config = new Dictionary<string, object> { ["url"] = es.BaseUrl, ["authenticationType"] = "ApiKey", ["apiKey"] = es.ApiKey,
            ["index"] = "readings", ["sortField"] = "ts", ["pollInterval"] = "200", ["interval"] = "200" };
        // The 10 s cap ends the listen if no event comes; first then stays null and the run below
        // throws.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        TriggerEvent? first = null;
        // Breaking after the first event stops the listen.
        await foreach (var evt in trigger.ListenAsync(config, cts.Token)) { first = evt; break; }
        // The chain's only node is the trigger type itself, fed the event payload, so n1's output
        // carries the document.
        var run = await _h.RunAsync(EngineHarness.Chain((typeId, new())), first!.Payload);
        Assert.Equal(WorkflowRunState.Completed, run.State);
        Assert.Contains("door-open", Out(run, "n1").GetRawText());
    }

    [Fact]
    public async Task Missing_document_and_refused_key_fail()
    {
        await using var es = await ElasticsearchServer.StartAsync();
        var missing = await RunOnceAsync(_h, EngineHarness.Chain(("elastic.getDocument", At(es, es.ApiKey, ("id", "none")))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, missing.State);
        var refused = await RunOnceAsync(_h, EngineHarness.Chain(("elastic.healthCheck", At(es, "wrong-key"))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, refused.State);
    }
}
