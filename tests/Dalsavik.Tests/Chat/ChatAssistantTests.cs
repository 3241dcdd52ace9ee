using Dalsavik.Api.Data;
using Dalsavik.MachineLearning.Chat;
using Dalsavik.MachineLearning.Chat.Ai;
using Dalsavik.MachineLearning.Chat.Deployment;
using Dalsavik.MachineLearning.Chat.Models;
using Dalsavik.MachineLearning.Chat.Templates;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Chat;

/// <summary>
/// The Workflow AI chat as the Api wires it: AddDalsavikApiServices (094), the
/// Api data stores (091) and the on-prem deployment profile (068), over the engine harness. No model file.
/// </summary>
public sealed class ChatAssistantTests : IDisposable
{
    private readonly EngineHarness _h;

    public ChatAssistantTests()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["WorkflowAi:ModelsDirectory"] = Path.Combine(Path.GetTempPath(), "dalsavik-no-ai-" + Guid.NewGuid().ToString("N")),
            ["WorkflowAi:AllowBootstrapDownload"] = "false",
        }).Build();
        _h = new EngineHarness(services =>
        {
            services.AddDalsavikApiData();
            services.AddSingleton<Dalsavik.Core.Deployment.IDeploymentProfile, Dalsavik.Core.Deployment.OnPremDeploymentProfile>();
            Dalsavik.Api.Services.ApiServicesServiceCollectionExtensions.AddDalsavikApiServices(services, configuration);
        });
    }

    public void Dispose() => _h.Dispose();

    private T Get<T>() where T : notnull => _h.Services.GetRequiredService<T>();

    [Fact]
    public async Task Request_is_asked_for_its_slots_and_the_confirmation_builds_a_graph_that_validates()
    {
        var chat = Get<ConversationManager>();
        var session = new ConversationSession();

        var first = await chat.ProcessMessageAsync("monitor temperature on COM3 and send a webhook when above 30", session);
        var second = await chat.ProcessMessageAsync("http://127.0.0.1:9000/hook", session);
        var preview = await chat.ProcessMessageAsync("send HTTP webhook", session);
        var confirm = await chat.ProcessMessageAsync("Yes, generate it", session);

        Assert.Equal("webhook_url", first.MissingSlot);
        Assert.Equal("output_destination", second.MissingSlot);
        Assert.True(preview.ReadyToGenerate && confirm.ReadyToGenerate);
        Assert.Equal(("http://127.0.0.1:9000/hook", "http"), (session.Slots.WebhookUrl, session.Slots.OutputType));
        Assert.Equal(4, session.TurnCount);
        Assert.Contains("WebhookUrl", ConversationManager.GetFilledSlotNames(session.Slots));

        // What the Api's ChatController does on a confirmed message.
        Assert.True(session.IntentConfidence >= 0.7f && session.IsComplete, $"confidence {session.IntentConfidence}");
        var guard = Get<WorkflowDeploymentGuard>();
        Assert.False(guard.ValidateSlots(session.Slots).IsBlocked);
        var graph = Get<WorkflowGraphBuilder>().Build(session);
        Assert.False(guard.ValidateGraph(graph).IsBlocked);
        Assert.Equal(preview.GraphPreview!.Nodes.Select(n => n.Type), graph.Nodes.Select(n => n.Data.AdaptorId));
        Assert.Contains(graph.Nodes, n => n.Data.AdaptorId == "http.postRequest");
        Assert.Equal(graph.Nodes.Count - 1, graph.Edges.Count);
    }

    [Fact]
    public async Task Help_question_is_answered_from_the_knowledge_base()
    {
        var reply = await Get<ConversationManager>().ProcessMessageAsync("what is modbus?", new ConversationSession());

        Assert.True(reply.IsInformational);
        Assert.Contains("Modbus TCP", reply.Message);
    }

    [Fact]
    public async Task Template_request_gets_recommendations()
    {
        var session = new ConversationSession();
        var reply = await Get<ConversationManager>().ProcessMessageAsync("find a template for routing files by type", session);

        Assert.NotEmpty(reply.RecommendedTemplates);
        Assert.Equal(reply.RecommendedTemplates.Select(t => t.Id), session.LastRecommendedTemplateIds);
    }

    [Fact]
    public async Task Ai_status_reports_no_model_and_bootstrap_without_downloads_fails()
    {
        var status = Get<IStudioLanguageModel>().GetStatus();
        var bootstrap = await Get<WorkflowAiBootstrapper>().EnsureDefaultModelAsync();

        Assert.False(status.Available);
        Assert.StartsWith("No Workflow AI model file", status.Message);
        Assert.False(bootstrap.Success);
        Assert.Contains("AllowBootstrapDownload=false", bootstrap.Error);
    }
}
