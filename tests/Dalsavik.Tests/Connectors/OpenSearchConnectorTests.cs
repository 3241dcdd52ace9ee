using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using Dalsavik.Stubs.OpenSearchServer;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.DependencyInjection;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Connectors;

/// <summary>OpenSearch (032) against the REST stand-in in stubs/OpenSearchServer.</summary>
public class OpenSearchConnectorTests
{
    /// <summary>
    /// Each step authenticates with Basic credentials that match StartAsync. maxRetryAttempts 0
    /// makes a failure surface at once rather than after retries. Pairs passed in overwrite these
    /// keys, such as password or url.
    /// </summary>
    private static Dictionary<string, object?> Node(OpenSearchServer os, params (string K, object? V)[] settings)
    {
        var d = new Dictionary<string, object?> { ["url"] = os.BaseUrl, ["authenticationType"] = "Basic", ["username"] = "admin", ["password"] = "admin-pw", ["maxRetryAttempts"] = "0" };
        foreach (var (k, v) in settings) d[k] = v;
        return d;
    }

    private static async Task<OpenSearchServer> StartAsync()
    {
        var os = await OpenSearchServer.StartAsync();
        // These credentials must match Node's username and password; the bad-credentials test
        // depends on changing only one side.
        os.BasicCredentials = "admin:admin-pw";
        return os;
    }

    /// <summary>
    /// Two boiler rows (71.5, 74.5) and one chiller row (6.0). Several expected values come from
    /// them: temp &gt;= 70 hits r1 and r2, the boiler maximum is 74.5, and the mean is (71.5 + 74.5
    /// + 6.0) / 3 ≈ 50.67.
    /// </summary>
    private const string Readings = """
        [{"id":"r1","document":{"sensor":"boiler","temp":71.5,"@timestamp":"2026-01-01T00:00:01Z"}},
         {"id":"r2","document":{"sensor":"boiler","temp":74.5,"@timestamp":"2026-01-01T00:00:02Z"}},
         {"id":"r3","document":{"sensor":"chiller","temp":6.0,"@timestamp":"2026-01-01T00:00:03Z"}}]
        """;

    [Fact]
    public async Task IndexAdmin_CreateStatsTemplatesHealthDelete()
    {
        await using var os = await StartAsync();
        using var h = new EngineHarness();

        // The order matters. The template is deleted before the server's templates are checked,
        // and the index is deleted before indexExists, so n8 must report false.
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("openSearch.createIndex", Node(os, ("index", "plant"), ("mappings", """{"properties":{"temp":{"type":"float"}}}"""))),
            ("openSearch.bulkIndex", Node(os, ("index", "plant"), ("documents", Readings))),
            ("openSearch.getIndexStatistics", Node(os, ("index", "plant"))),
            ("openSearch.createIndexTemplate", Node(os, ("name", "plant-tpl"), ("template", """{"index_patterns":["plant-*"]}"""))),
            ("openSearch.deleteIndexTemplate", Node(os, ("name", "plant-tpl"))),
            ("openSearch.getClusterHealth", Node(os)),
            ("openSearch.deleteIndex", Node(os, ("index", "plant"))),
            ("openSearch.indexExists", Node(os, ("index", "plant")))));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.True(ctx.Out("n1").GetProperty("acknowledged").GetBoolean());
        Assert.Equal(3, ctx.Out("n2").GetProperty("successful").GetInt32());
        // DocumentCount 3 expects the statistics to see the bulk-indexed documents straight away,
        // with no refresh step in between.
        Assert.Equal(3, ctx.Out("n3").GetProperty("DocumentCount").GetInt64());
        Assert.True(ctx.Out("n5").GetProperty("acknowledged").GetBoolean());
        Assert.Empty(os.Templates);
        Assert.Equal("green", ctx.Out("n6").GetProperty("Status").GetString());
        Assert.Equal(1, ctx.Out("n6").GetProperty("ActiveShards").GetInt32());
        Assert.False(ctx.Out("n8").GetProperty("Exists").GetBoolean());
        Assert.False(os.HasIndex("plant"));
    }

    [Fact]
    public async Task Documents_IndexGetUpdateDelete()
    {
        await using var os = await StartAsync();
        using var h = new EngineHarness();

        // n4 has no id, so the server generates one. The test reads it back from n4's output to
        // look up the stored document.
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("openSearch.indexDocument", Node(os, ("index", "orders"), ("id", "o-1"), ("document", """{"item":"valve","qty":2}"""))),
            ("openSearch.updateDocument", Node(os, ("index", "orders"), ("id", "o-1"), ("document", """{"qty":5}"""))),
            ("openSearch.getDocument", Node(os, ("index", "orders"), ("id", "o-1"))),
            ("openSearch.indexDocument", Node(os, ("index", "orders"), ("document", """{"item":"pump","qty":1}"""))),
            ("openSearch.deleteDocument", Node(os, ("index", "orders"), ("id", "o-1")))));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("created", ctx.Out("n1").GetProperty("result").GetString());
        Assert.Equal("updated", ctx.Out("n2").GetProperty("result").GetString());
        var doc = ctx.Out("n3").GetProperty("Document");
        Assert.Equal("valve", doc.GetProperty("item").GetString());
        // The update is partial: item is kept from the original document while qty changes from 2
        // to 5.
        Assert.Equal(5, doc.GetProperty("qty").GetInt32());
        var generatedId = ctx.Out("n4").GetProperty("id").GetString()!;
        Assert.Equal("pump", os.GetDocument("orders", generatedId)!["item"]!.GetValue<string>());
        Assert.Equal("deleted", ctx.Out("n5").GetProperty("result").GetString());
        Assert.Null(os.GetDocument("orders", "o-1"));
    }

    [Fact]
    public async Task Search_QueryDsl_And_Aggregations()
    {
        await using var os = await StartAsync();
        using var h = new EngineHarness();

        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("openSearch.bulkIndex", Node(os, ("index", "plant"), ("documents", Readings))),
            ("openSearch.searchDocuments", Node(os, ("index", "plant"), ("query", """{"range":{"temp":{"gte":70}}}"""), ("size", "10"))),
            ("openSearch.executeQueryDsl", Node(os, ("index", "plant"),
                ("query", """{"query":{"term":{"sensor":"boiler"}},"aggs":{"peak":{"max":{"field":"temp"}}}}"""))),
            ("openSearch.aggregateData", Node(os, ("index", "plant"), ("aggregation", """{"per_sensor":{"terms":{"field":"sensor"}},"mean":{"avg":{"field":"temp"}}}""")))));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var search = ctx.Out("n2");
        Assert.Equal(2, search.GetProperty("totalHits").GetInt64());
        // Order() is applied because the order of hits is not part of what is asserted.
        Assert.Equal(["r1", "r2"], search.GetProperty("documents").EnumerateArray().Select(d => d.GetProperty("id").GetString()).Order());
        var dsl = ctx.Out("n3");
        Assert.Equal(2, dsl.GetProperty("totalHits").GetInt64());
        Assert.Equal(74.5, dsl.GetProperty("aggregations").GetProperty("peak").GetProperty("value").GetDouble());
        var aggs = ctx.Out("n4").GetProperty("aggregations");
        // With precision 2, both 50.666 and 152/3 = 50.6667 round to 50.67.
        Assert.Equal(50.666, aggs.GetProperty("mean").GetProperty("value").GetDouble(), 2);
        // Terms buckets come highest doc_count first, so boiler (2 rows) comes before chiller (1
        // row).
        var top = aggs.GetProperty("per_sensor").GetProperty("buckets")[0];
        Assert.Equal("boiler", top.GetProperty("key").GetString());
        Assert.Equal(2, top.GetProperty("doc_count").GetInt32());
    }

    /// <summary>Listens as the trigger host does and runs the workflow for the first event.</summary>
    private static async Task<ExecutionContext> FirstRunAsync(EngineHarness h, string typeId, Dictionary<string, object?> settings)
    {
        // The JSON round trip turns the settings into the Dictionary<string, object> that
        // ListenAsync takes; its values arrive as JsonElement.
        var trigger = h.Services.GetServices<ITrigger>().Single(t => t.TypeId == typeId);
        var config = JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(settings))!;
        var graph = JsonSerializer.Serialize(new
        {
            nodes = new[] { new { id = "t", data = new { nodeType = typeId, label = "t", settings } } },
            edges = Array.Empty<object>(),
        });
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Only the first event is used. If none arrives within 10 s, the token ends the listen and
        // the throw below is reached.
        await foreach (var evt in trigger.ListenAsync(config, cts.Token))
            return await h.Engine.RunAsync(h.Engine.ParseWorkflow(graph), evt.Payload, new ExecutionPolicy(), evt.EventId);
        throw new InvalidOperationException("The trigger ended without an event.");
    }

    [Fact]
    public async Task NewDocumentsTrigger_StartsARunPerNewDocument()
    {
        await using var os = await StartAsync();
        using var h = new EngineHarness();
        // The documents are indexed before the trigger starts listening. r3, the only chiller row,
        // is still expected as the first new document.
        await h.RunAsync(EngineHarness.Chain(("openSearch.bulkIndex", Node(os, ("index", "plant"), ("documents", Readings)))));

        var ctx = await FirstRunAsync(h, "openSearch.newDocumentsDetected",
            Node(os, ("index", "plant"), ("pollInterval", "100"), ("query", """{"term":{"sensor":"chiller"}}""")));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var output = ctx.Out("t");
        Assert.Equal("r3", output.GetProperty("documentId").GetString());
        Assert.Equal(6.0, output.GetProperty("document").GetProperty("temp").GetDouble());
    }

    [Fact]
    public async Task AlertAndScheduleTriggers_StartRunsFromQueryResults()
    {
        await using var os = await StartAsync();
        using var h = new EngineHarness();
        await h.RunAsync(EngineHarness.Chain(("openSearch.bulkIndex", Node(os, ("index", "plant"), ("documents", Readings)))));

        // Two boiler hits is more than the threshold of 1, so the alert fires and reports count 2.
        var alert = await FirstRunAsync(h, "openSearch.alertTrigger",
            Node(os, ("index", "plant"), ("pollInterval", "100"), ("countGreaterThan", "1"), ("query", """{"term":{"sensor":"boiler"}}""")));
        Assert.Equal(WorkflowRunState.Completed, alert.State);
        Assert.Equal(2, alert.Out("t").GetProperty("count").GetInt64());

        // The match on chiller finds a single document, r3.
        var scheduled = await FirstRunAsync(h, "openSearch.scheduleSearch",
            Node(os, ("index", "plant"), ("interval", "100"), ("query", """{"match":{"sensor":"chiller"}}""")));
        Assert.Equal(WorkflowRunState.Completed, scheduled.State);
        Assert.Equal(1, scheduled.Out("t").GetProperty("totalHits").GetInt64());
    }

    [Fact]
    public async Task BadCredentials_MissingDocument_And_Unreachable_FailTheStep()
    {
        await using var os = await StartAsync();
        using var h = new EngineHarness();

        // All three failures reuse one harness. RunOnceAsync makes each one end dead-lettered
        // rather than retried.
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("openSearch.getClusterHealth", Node(os, ("password", "wrong")))));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);

        ctx = await h.RunOnceAsync(EngineHarness.Chain(("openSearch.getDocument", Node(os, ("index", "orders"), ("id", "nope")))));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("not found", ctx.ErrorMessage);

        // Port 1 on loopback refuses the connection, which produces the "Unable to reach" error.
        ctx = await h.RunOnceAsync(EngineHarness.Chain(("openSearch.getClusterHealth", Node(os, ("url", "http://127.0.0.1:1")))));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("Unable to reach", ctx.ErrorMessage);
    }
}
