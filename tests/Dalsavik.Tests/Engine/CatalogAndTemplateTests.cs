using System.Text.Json;
using Dalsavik.Core.Templates;
using Dalsavik.Core.Triggers;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Engine;

public class CatalogAndTemplateTests
{
    [Fact]
    public void Node_catalog_lists_connectors_found_by_assembly_name_with_their_settings_schema()
    {
        using var h = new EngineHarness();

        var cron = h.Registry.Get("trigger.cron");

        Assert.NotNull(cron);
        Assert.Equal("trigger", cron!.ConnectorId);
        // The schema holds plain CLR objects, so "properties" is a dictionary and "required" is
        // any enumerable.
        var properties = (Dictionary<string, object>)cron.SettingsSchema["properties"];
        Assert.Contains("expression", properties.Keys);
        Assert.Contains("expression", ((System.Collections.IEnumerable)cron.SettingsSchema["required"]).Cast<object>().Select(o => o.ToString()));
        // Every start node the trigger definition declares has its executor.
        var executors = h.Services.GetRequiredService<Dalsavik.Connectors.Infrastructure.BuiltInConnectorCatalog>().GetExecutorKeys(h.Services);
        foreach (var def in h.Registry.GetAll().Where(d => d.ConnectorId == "trigger"))
            Assert.Contains(def.NodeType, executors);
    }

    [Fact]
    public void Built_in_templates_build_and_validate()
    {
        using var h = new EngineHarness();

        // Template ids must be unique.
        Assert.Equal(BuiltInTemplates.All.Count, BuiltInTemplates.All.Select(t => t.Id).Distinct().Count());
        foreach (var template in BuiltInTemplates.All)
        {
            var workflow = h.Engine.ParseWorkflow(template.GraphJson);
            Assert.NotEmpty(workflow.Edges);
            Assert.Empty(h.Registry.ValidateWorkflow(workflow));
        }
    }

    [Fact]
    public void Trigger_config_derived_from_the_graph_has_the_shape_the_trigger_hosts_read()
    {
        var graph = EngineHarness.Chain();
        // The node setting is named cronExpression, but the derived config must carry it as
        // "expression" under the CronTrigger type.
        graph = graph.Replace("trigger.manual", "trigger.cron").Replace("\"settings\":{}", "\"settings\":{\"cronExpression\":\"*/5 * * * *\"}");

        // The stored "{}" names no trigger, so the config is derived from the graph.
        using var doc = JsonDocument.Parse(GraphTriggerConfigDeriver.Resolve("{}", graph)!);

        Assert.Equal("CronTrigger", doc.RootElement.GetProperty("typeId").GetString());
        Assert.Equal("*/5 * * * *", doc.RootElement.GetProperty("config").GetProperty("expression").GetString());
        // A stored config that names its trigger is kept as it is.
        const string stored = """{"typeId":"WebhookTrigger","config":{"token":"t"}}""";
        Assert.Equal(stored, GraphTriggerConfigDeriver.Resolve(stored, graph));
    }
}
